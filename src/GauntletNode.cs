/*
 * Serves as a scroll-list item for one gauntlet stage. It wraps a button, an art image, a label
 * and three status icons, and passes interactability and click actions on to the button. Activate
 * scrolls the item into view, then blinks its highlight before running a callback. Hovering shows
 * the highlight only while the button is interactable.
 */
using System;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace BrisaTec.Ccg
{
	public class GauntletNode : XScrollListItem
	{
		public XButtonExtender Button;
		public RawImage Image;
		public RectTransform DoneIcon;
		public RectTransform WonIcon;
		public RectTransform LoseIcon;

		public enum IconStyle
		{ None = 0, Done, Won, Lose, }

		/// <summary>
		/// The base Init is not called; only the list, value, label text and hidden highlight are
		/// set here.
		/// </summary>
		public override void Init(XScrollList scrollList, string text, int value)
		{
			ScrollList = scrollList;
			Value = value;
			if (Label != null)
			{
				Label.Text = text;
			}
			if (Highlight != null)
			{
				Highlight.Hide();
			}
		}

		/// <summary>
		/// The getter reads the button state. The setter updates both the base and the button, and
		/// does nothing at all when Button is missing.
		/// </summary>
		public override bool Interactable
		{
			get
			{
				if (!XDebug.Verify(Button != null))
				{
					return false;
				}
				return Button.Interactable;
			}
			set
			{
				if (!XDebug.Verify(Button != null))
				{
					return;
				}
				base.Interactable = value;
				Button.Interactable = value;
			}
		}

		public void SetClickAction(UnityAction action)
		{
			if (!XDebug.Verify(Button != null))
			{
				return;
			}
			Button.SetClickAction(action);
		}

		public void SetImage(Texture2D texture)
		{
			if (!XDebug.Verify(Image != null))
			{
				return;
			}
			Image.texture = texture;
			// The texture-only overload derives the UV rect with a fixed 1.2 factor; the GUID
			// overload asks the art database by GUID instead.
			Image.uvRect = ArtDatabase.Instance.GetUVRect(texture, 1.2f);
		}

		public void SetImage(GUID guid)
		{
			// A missing image, an invalid GUID or a texture that fails to load is reported by
			// Verify and leaves the current image in place.
			if (!XDebug.Verify(Image != null && guid != GUID.Invalid))
			{
				return;
			}
			var texture = CardUtil.LoadTexture(guid, ArtTextureQuality.Default);
			if (!XDebug.Verify(texture != null))
			{
				return;
			}
			Image.texture = texture;
			Image.uvRect = ArtDatabase.Instance.GetUVRect(guid, texture);
		}

		public void SetLabel(string text)
		{
			if (!XDebug.Verify(Label != null))
			{
				return;
			}
			Label.Text = text;
		}

		public void SetLabelFontSize(int fontSize, int maxFontSize)
		{
			if (!XDebug.Verify(Label != null))
			{
				return;
			}
			Label.FontSize = fontSize;
			Label.MaxFontSize = maxFontSize;
		}

		/// <summary>
		/// At most one icon is active; None hides all three.
		/// </summary>
		public void SetIcon(IconStyle iconStyle)
		{
			if (XDebug.Verify(DoneIcon != null))
			{
				DoneIcon.gameObject.SetActive(iconStyle == IconStyle.Done);
			}
			if (XDebug.Verify(LoseIcon != null))
			{
				LoseIcon.gameObject.SetActive(iconStyle == IconStyle.Lose);
			}
			if (XDebug.Verify(WonIcon != null))
			{
				WonIcon.gameObject.SetActive(iconStyle == IconStyle.Won);
			}
		}

		public void Activate(Action action)
		{
			if (!XDebug.Verify(ScrollList != null))
			{
				return;
			}
			// Blinking starts only after the 0.25 s scroll has finished.
			ScrollList.ScrollIntoView(this, 0.25f, () => {
				updateBlink(4, action);
			});
		}

		public override void OnPointerEnter(PointerEventData eventData)
		{
			if (Highlight != null && Button != null && Button.Interactable)
			{
				Highlight.Show();
			}
		}

		public override void OnPointerExit(PointerEventData eventData)
		{
			if (Highlight != null)
			{
				Highlight.Hide();
			}
		}

		/// <summary>
		/// Each step lasts 0.25 s; an even count hides the highlight and an odd count shows it.
		/// Starting from 4 gives hide, show, hide, show, hide, and the action runs at count 0 about
		/// one second later with the highlight hidden.
		/// </summary>
		void updateBlink(int count, Action action)
		{
			if (XDebug.Verify(Highlight != null))
			{
				if (count % 2 == 0)
				{
					Highlight.Hide();
				}
				else
				{
					Highlight.Show();
				}
			}
			if (count == 0)
			{
				if (XDebug.Verify(action != null))
				{
					action();
				}
			}
			else
			{
				MonoBehaviourUtil.DoAfterDelay(this, 0.25f, () => {
					// The pre-decrement lowers the captured count before the next step reads it,
					// so the chain ends at zero.
					updateBlink(--count, action);
				});
			}
		}
	}
}
