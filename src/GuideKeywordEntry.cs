/*
 * Fills one glossary row with a keyword's name, description and icon. For eligible players it also
 * shows a footer toggle that reads and writes a per-ability tooltip setting on ClientController.
 * Init stores the ability GUID and refreshes the footer, and OnEnable refreshes it again so the
 * toggle matches the stored setting whenever the row becomes active.
 */
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
	public class GuideKeywordEntry : MonoBehaviour {

		public TMP_Text Name;
		public TMP_Text Description;
		public Image Icon;
		public RectTransform Footer;
		public ProxyToggle Toggle;
		public MouseOver MouseOver;

		private GUID abilityGuid;

		public void Init(string name, string description, Sprite icon, GUID abilityGuid) {
			this.abilityGuid = abilityGuid;

			if (XDebug.Verify(Name != null && !string.IsNullOrEmpty(name))) {
				Name.text = name;
			}
			if (XDebug.Verify(Description != null && !string.IsNullOrEmpty(description))) {
				Description.text = description;
			}
			if (XDebug.Verify(Icon != null)) {
				Icon.sprite = icon;
				// An Image with no sprite would draw as a plain rectangle, so it is hidden
				// instead.
				Icon.enabled = Icon.sprite != null;
			}

			refreshToggle();
		}

		private void refreshToggle() {
			if (XDebug.Verify(Footer != null)) {
				var showFooter = false;
				// The footer appears only when the GUID is valid, player data is loaded, the
				// player level is at least 10, and the ability has a non-empty tooltip key.
				if (abilityGuid != GUID.Invalid && ClientController.IsInstantiated && ClientController.Instance.HasPlayerData && ClientController.Instance.PlayerLevel >= 10) {
					var cardAbilityData = CardAbilityDatabase.Instance.GetCardAbilityData(abilityGuid);
					if (XDebug.Verify(cardAbilityData != null)) {
						showFooter = !string.IsNullOrEmpty(cardAbilityData.tooltip);
					}
				}
				MonoBehaviourUtil.SetGameObjectActive(Footer, showFooter);

				if (showFooter) {
					if (XDebug.Verify(Toggle != null)) {
						Toggle.isOn = ClientController.Instance.GetShowAbilityTooltip(abilityGuid);
						Toggle.SetValueChanged(onClickToggle);
					}
					if (XDebug.Verify(MouseOver != null)) {
						MouseOver.PopulateValues = setToggleMouseOver;
					}
				}
			}
		}

		private void OnEnable() {
			refreshToggle();
		}

		private void onClickToggle(bool value) {
			ClientController.Instance.SetShowAbilityTooltip(abilityGuid, value);
		}

		private void setToggleMouseOver(UITooltip tooltip) {
			if (tooltip != null && XDebug.Verify(!string.IsNullOrEmpty(MouseOver.MouseOverString))) {
				tooltip.SetValues(Localization.Get(MouseOver.MouseOverString), TextAnchor.MiddleCenter);
			}
		}
	}
}
