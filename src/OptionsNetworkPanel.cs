/*
 * Lets the player choose between standalone play with a local profile and a server connection, and
 * edit the server address. Show fills the controls from ClientController and saved prefs and
 * registers their handlers. Any edit sets HasServerSettingChanged, whose setter enables the apply
 * button. applySettings pushes the choices to ClientController and reloads the main menu.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
	public class OptionsNetworkPanel : XPanel {
		public ProxyToggle StandAloneToggle;
		public UnityEngine.UI.Dropdown StandAloneProfileDropdown;
		public ProxyButton ApplyButton;
		public CanvasGroup ServerGroup;
		public InputField ServerField;
		public ProxyToggle SendClientPingsToggle;

		/// <summary>
		/// -1 means no dropdown entry matched the saved PlayerName, so any valid selection counts
		/// as a new profile.
		/// </summary>
		private int currentStandAlonePlayerIndex = -1;
		private bool _hasServerSettingChanged = false;

		protected override void Awake() {
			base.Awake();

			ProxyButton.VerifySetButtonClickHandler(ApplyButton, applySettings);
			ProxyButton.VerifySetButtonInteractable(ApplyButton, false);
		}

		public override void Show(bool immediate = false) {
			base.Show(immediate);

			if (XDebug.Verify(StandAloneToggle != null && ServerField != null)) {
				StandAloneToggle.SetValueChanged((bool val) => {
					onStandaloneValueChanged(val);
				});
				StandAloneToggle.isOn = ClientController.Instance.IsStandAlone;

				ServerField.text = ClientController.Instance.ServerAddress;
				// Listeners are cleared first because Show runs on every opening and would
				// otherwise stack handlers.
				ServerField.onValueChanged.RemoveAllListeners();
				ServerField.onValueChanged.AddListener((string value) => {
					onServerFieldValueChanged(value);
				});

				string defaultPlayerName = PlayerPrefs.GetString("PlayerName");
				currentStandAlonePlayerIndex = -1;
				if (!String.IsNullOrEmpty(defaultPlayerName)) {
					for (int i = 0; i < StandAloneProfileDropdown.options.Count; i++) {
						if (StandAloneProfileDropdown.options[i].text == defaultPlayerName) {
							StandAloneProfileDropdown.value = i;
							currentStandAlonePlayerIndex = i;
							break;
						}
					}
				}
			}

			// Reset last, after the controls above were set in code, so opening the panel leaves
			// apply disabled.
			HasServerSettingChanged = false;
		}

		public override void Hide(bool immediate = false) {
			base.Hide(immediate);
		}

		/// <summary>
		/// Does nothing without a MainMenu2 or a pending change. An empty server field keeps the
		/// old address. A changed profile is saved to PlayerName and logged in before its index is
		/// recorded, so the same pick is not applied twice.
		/// </summary>
		void applySettings() {
			if (!XDebug.Verify(MainMenu2.IsInstantiated)) {
				return;
			}

			if (HasServerSettingChanged) {
				ClientController.Instance.CancelConnectAndLogin();

				ClientController.Instance.SetStandAlone(StandAloneToggle.isOn);

				if (!StandAloneToggle.isOn && !String.IsNullOrEmpty(ServerField.text)) {
					ClientController.Instance.SetServerAddress(ServerField.text);
				}

				if (ClientController.Instance.IsStandAlone &&
					StandAloneProfileDropdown != null &&
					StandAloneProfileDropdown.options != null &&
					StandAloneProfileDropdown.value < StandAloneProfileDropdown.options.Count &&
					StandAloneProfileDropdown.value != currentStandAlonePlayerIndex) {
					UnityEngine.UI.Dropdown.OptionData selectedProfile = StandAloneProfileDropdown.options[StandAloneProfileDropdown.value];
					PlayerPrefs.SetString("PlayerName", selectedProfile.text);
					MainMenu2.Instance.onLogin(false);
					currentStandAlonePlayerIndex = StandAloneProfileDropdown.value;
				}
				if (HasServerSettingChanged) {
					HasServerSettingChanged = false;
					ClientController.Instance.LoadMainMenu();
				} else if (ClientController.Instance.IsStandAlone) {
					MainMenu2.Instance.PopPanel(EPanel.Login, false, false);
				}
			}
		}

		private void onStandaloneValueChanged(bool value) {
			if(XDebug.Verify(ServerField != null && ServerGroup != null)) {
				// Only one of the profile dropdown and the server group is shown at a time.
				StandAloneProfileDropdown.gameObject.SetActive(value);
				ServerGroup.gameObject.SetActive(!value);
			}
			HasServerSettingChanged = true;
		}

		private void onServerFieldValueChanged(string value) {
			HasServerSettingChanged = true;
		}

		/// <summary>
		/// The setter keeps the apply button's interactable state equal to the flag.
		/// </summary>
		public bool HasServerSettingChanged {
			get {
				return _hasServerSettingChanged;
			}

			set {
				_hasServerSettingChanged = value;
				ProxyButton.VerifySetButtonInteractable(ApplyButton, _hasServerSettingChanged);
			}
		}
	}
}
