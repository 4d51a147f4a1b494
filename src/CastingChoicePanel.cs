/*
 * Modal panel that asks the player to pick one of several casting choices. Show builds the option
 * table on first use, reuses child buttons and instantiates more, hides spares, sizes the panel
 * and enters the CastingChoice modal state. If that state ends without a click, the callback gets
 * CastingChoice.None.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UI = UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class CastingChoicePanel : Util.XPanel
	{
		public RectTransform	TitleRect;
		public UI.Text			Title;
		public RectTransform	ButtonsPanel;
		public CastingChoiceButton ButtonPrefab;
		public Sprite[]			Sprites;
		
		public float TitleHeight	= 112f;
		public float ButtonHeight	= 80f;

		private const float	DefaultButtonSpacing = 24f;

		public class ChoiceData
		{
			public string	StringKey;
			public Sprite	Icon;
			public Color	Color = Color.white;
		}
		public Dictionary<CastingChoice, ChoiceData>	Lookup;

		Action<CastingChoice>	callback;

		public void Show(string title, List<CastingChoice> options, Action<CastingChoice> callback)
		{
			// At least two options, a title, a buttons panel and a callback are required;
			// otherwise nothing is shown.
			if (!XDebug.Verify(!string.IsNullOrEmpty(title) && ButtonsPanel != null && options != null && options.Count > 1 && callback != null))
			{
				return;
			}

			initLookup();
			Title.text = title;
			this.callback = callback;

			// Buttons already under ButtonsPanel are reused in order before any new ones are
			// created.
			CastingChoiceButton[] buttons = ButtonsPanel.GetComponentsInChildren<CastingChoiceButton>();

			//	Reuse existing buttons
			int optionIndex = 0;
			for (; optionIndex < Math.Min(buttons.Length, options.Count); ++optionIndex)
			{
				buttons[optionIndex].Init(this, options[optionIndex], delegate(CastingChoice opt) {onClickButton(opt);});
			}

			//	Create any additional buttons
			for (; optionIndex < options.Count; ++optionIndex)
			{
				CastingChoiceButton button = Instantiate(ButtonPrefab, ButtonsPanel);
				button.Init(this, options[optionIndex], delegate(CastingChoice opt) {onClickButton(opt);});
			}

			//	Turn off any extra buttons
			for (; optionIndex < buttons.Length; ++optionIndex)
			{
				buttons[optionIndex].gameObject.SetActive(false);
			}

			// Example: 3 options with spacing 24 give 112 + 240 + 48 = 400.
			Height = TitleHeight + options.Count * ButtonHeight + (options.Count - 1) * ButtonSpacing;
			ModalStates.Instance.Set(ModalState.CastingChoice, null, onModalStateEnd);
			base.Show(false);
		}

		void onClickButton(CastingChoice option)
		{
			// The stored callback is cleared before the modal state, so if clearing runs
			// onModalStateEnd it does not also report None.
			Action<CastingChoice> callback = this.callback;
			this.callback = null;
			ModalStates.Instance.Clear(ModalState.CastingChoice);

			if (callback != null)
			{
				callback(option);
			}
		}

		void onModalStateEnd()
		{
			Hide(false);

			if (callback != null)
			{
				callback(CastingChoice.None);
			}
		}

		void initLookup()
		{
			if (Lookup == null)
			{
				Lookup = new Dictionary<CastingChoice, ChoiceData>();

				// Left and Right are icon-only green entries; every other enum value gets a
				// "CastingChoice.<name>" string key and no icon.
				Lookup[CastingChoice.Left] = new ChoiceData

				{
					StringKey = null,
					Icon = getIconByName("option_left"),
					Color = new Color32(0, 173, 30, 255),
				};

				Lookup[CastingChoice.Right] = new ChoiceData
				{
					StringKey = null,
					Icon = getIconByName("option_right"),
					Color = new Color32(0, 173, 30, 255),
				};

				foreach (CastingChoice choice in Enum.GetValues(typeof(CastingChoice)))
				{
					//	Ignore choices that were explicitly defined above
					if (Lookup.ContainsKey(choice))
					{
						continue;
					}

					ChoiceData choiceData = new ChoiceData
					{
						StringKey = string.Format("CastingChoice.{0}", choice)
					};
					Lookup.Add(choice, choiceData);
				}
			}
		}

		/// <summary>
		/// Linear search of Sprites by name; a missing name logs a warning and yields null, which
		/// hides the icon.
		/// </summary>
		Sprite getIconByName(string name)
		{
			foreach (Sprite sprite in Sprites)
			{
				if (sprite.name == name)
				{
					return sprite;
				}
			}
			XDebug.LogWarning(string.Format("Missing sprite: {0}", name));
			return null;
		}

		/// <summary>
		/// Spacing is read from the buttons panel's VerticalLayoutGroup so the height matches the
		/// layout, falling back to 24.
		/// </summary>
		float ButtonSpacing
		{
			get
			{
				if (!XDebug.Verify(ButtonsPanel != null))
				{
					return DefaultButtonSpacing;
				}

				UI.VerticalLayoutGroup verticalLayoutGroup = ButtonsPanel.GetComponent<UI.VerticalLayoutGroup>();
				if (!XDebug.Verify(verticalLayoutGroup != null))
				{
					return DefaultButtonSpacing;
				}

				return verticalLayoutGroup.spacing;
			}
		}
	}
}
