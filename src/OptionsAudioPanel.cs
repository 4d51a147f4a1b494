/*
 * Binds each configured audio channel to a volume slider and a mute toggle. The controls start
 * from the values in the SettingsController singleton, and changes are written back to it. init
 * runs from Start, drops misconfigured entries and attaches the listeners. restoreVolumeDefaults
 * resets the controller and then refreshes every control while ignoreChanges is set, so the
 * refresh is not written back as user edits. The settings are saved to the controller only when
 * the panel is disabled.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
    public class OptionsAudioPanel : XPanel {
        #region Nested Types

        /// <summary>
        /// One channel's inspector wiring: the slider's container object, its mute toggle and the
        /// channel it controls.
        /// </summary>
        [Serializable]
        public class AudioSetting {
            public GameObject SliderObject;
            public ProxyToggle Toggle;
            public SettingsController.EAudio AudioEnum;
            /// <summary>
            /// Not serialized; init fills it from SliderObject, so it stays null until Start has
            /// run.
            /// </summary>
            [NonSerialized]
            public Slider Slider;
        }

        #endregion

        #region Member Fields

        public List<AudioSetting> Settings = new List<AudioSetting>();

        /// <summary>
        /// When true ignore updates to settings cause we are in mass update mode.
        /// </summary>
        private bool ignoreChanges;

        #endregion

        #region External Links

        public Toggle ClosedCaptionToggle;
        public ProxyButton RestoreDefaultsButton;

        #endregion

        #region Unity Hooks Up

        protected override void Start() {
            init();
        }

        private void init() {
            //load AudioSettings refs
            for (int i = Settings.Count - 1; i >= 0; i--) {
                var setting = Settings[i];

                // An entry missing its container object or toggle is removed, because the handlers
                // and restoreVolumeDefaults dereference both without further checks.
                if (!XDebug.Verify(setting != null &&
                                   setting.SliderObject != null &&
                                   setting.Toggle != null)) {
                    Settings.RemoveAt(i);
                    continue;
                }

                setting.Slider = setting.SliderObject.GetComponentInChildrenCreateProxies<Slider>();

                if (!XDebug.Verify(setting.Slider != null)) {
                    Settings.RemoveAt(i);
                    continue;
                }

                var sliderText = setting.SliderObject.GetComponentInChildren<Text>();
                // A missing label is reported but does not remove the entry; only the label text
                // is skipped.
                if (XDebug.Verify(sliderText != null)) {
                    sliderText.text = Localization.Get(SettingsController.GetAudioSliderName(setting.AudioEnum));
                }

                setting.Slider.value = GlobalSingleton<SettingsController>.Instance.GetVolume(setting.AudioEnum, false);
                // A muted channel shows its stored volume but cannot be dragged.
                setting.Slider.interactable = !GlobalSingleton<SettingsController>.Instance.GetMute(setting.AudioEnum);

                // setting is declared inside the loop, so each lambda captures its own entry
                // rather than the last one.
                setting.Slider.onValueChanged.AddListener(value => onVolumeSliderChanged(setting, value));

                setting.Toggle.isOn = GlobalSingleton<SettingsController>.Instance.GetMute(setting.AudioEnum);
                setting.Toggle.SetValueChanged(value => onMuteToggleChanged(setting, value));
            }

            if (XDebug.Verify(ClosedCaptionToggle != null)) {
                ClosedCaptionToggle.isOn = GlobalSingleton<SettingsController>.Instance.ClosedCaption;
            }

            if (XDebug.Verify(RestoreDefaultsButton != null)) {
                RestoreDefaultsButton.Events.onSelect.AddListener(x => restoreVolumeDefaults());
            }
        }

        private void restoreVolumeDefaults() {
            GlobalSingleton<SettingsController>.Instance.RestoreVolumeDefaults();
            // Set after the controller reset, so the slider and toggle updates below change only
            // the display, and any change callbacks they fire return early.
            ignoreChanges = true;
            
            for (int i = Settings.Count - 1; i >= 0; i--) {
                var setting = Settings[i];
                setting.Slider.value = GlobalSingleton<SettingsController>.Instance.GetVolume(setting.AudioEnum, false);
                setting.Slider.interactable = !GlobalSingleton<SettingsController>.Instance.GetMute(setting.AudioEnum);
                setting.Toggle.isOn = GlobalSingleton<SettingsController>.Instance.GetMute(setting.AudioEnum);
            }
            
            ignoreChanges = false;
        }

        /// <summary>
        /// Persisting here means that edits made while the panel was open are saved once it is
        /// disabled.
        /// </summary>
        protected override void OnDisable() {
            base.OnDisable();
            applySettings();
        }

        private void applySettings() {
            GlobalSingleton<SettingsController>.Instance.Save();
        }

        private void onVolumeSliderChanged(AudioSetting setting, float value) {
            if (ignoreChanges) return;
            GlobalSingleton<SettingsController>.Instance.SetVolume(setting.AudioEnum, value);
        }

        private void onMuteToggleChanged(AudioSetting setting, bool value) {
            if (ignoreChanges) return;
            GlobalSingleton<SettingsController>.Instance.SetMute(setting.AudioEnum, value);
            ignoreChanges = true;
            // Mirrors the rule set in init: a muted channel's slider is not interactive.
            setting.Slider.interactable = !value;
            ignoreChanges = false;
        }
        #endregion
    }
}
