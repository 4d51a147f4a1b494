/*
 * One option button in the casting choice panel. Init shows it, sets label and icon from the
 * panel's Lookup entry for the option, and routes clicks to the callback with that option;
 * disabling removes the click handler.
 */
using System;
using UnityEngine;
using UI = UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class CastingChoiceButton : MonoBehaviour
	{
		public ProxyButton ProxyButton;
		public UI.Image Icon;

		public Util.XButton Button
		{
			get {return this.ProxyButton.Instance;}
		}

		public void Init(CastingChoicePanel panel, CastingChoice option, Action<CastingChoice> callback)
		{
			if (!XDebug.Verify(panel != null && panel.Lookup != null && this.ProxyButton != null && callback != null))
			{
				return;
			}

			gameObject.SetActive(true);

			// The option must be in Lookup, since Dictionary indexing throws on a missing key.
			CastingChoicePanel.ChoiceData choiceData = panel.Lookup[option];
			// A null key, as for the icon-only entries, gives an empty label.
			this.ProxyButton.Text = string.IsNullOrEmpty(choiceData.StringKey) ? "" : Localization.Get(choiceData.StringKey);

			if (XDebug.Verify(Icon != null))
			{
				Icon.gameObject.SetActive(choiceData.Icon != null);
				if (choiceData.Icon != null)
				{
					Icon.sprite = choiceData.Icon;
					Icon.color = choiceData.Color;
				}
			}

			this.ProxyButton.SetButtonClickHandler(delegate
			{
				callback(option);
			});
		}

		public void OnDisable()
		{
			if (XDebug.Verify(this.ProxyButton != null))
			{
				this.ProxyButton.SetButtonClickHandler(null);
			}
		}
	}
}
