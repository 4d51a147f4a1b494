/*
 * Wraps a UI Dropdown instance and fills it from serialized option data, localizing and
 * upper-casing each option's text as configured. InitializeInstance forwards the instance's
 * onValueChanged to the serialized events and rebuilds the instance's options from Options. It
 * then refreshes text and navigation. RefreshText later rewrites the option text in place, pairing
 * entries by index, and SetValueChanged keeps a single handler on the serialized event.
 * RefreshProxyInstance recreates the instance while keeping its onValueChanged event object.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.UI;
using DropdownEvent = UnityEngine.UI.Dropdown.DropdownEvent;

namespace BrisaTec.Ccg {
    [ExecuteInEditMode]
    public class ProxyDropdown : ProxyPrefabBase<Dropdown>, IRefreshText {
        /// <summary>
        /// Reads and writes the instance directly; nothing is stored on the proxy.
        /// </summary>
        public bool interactable {
            get => Instance.interactable;
            set => Instance.interactable = value;
        }

        public bool CapitalizeText {
            get => _CapitalizeText;
            set {
                _CapitalizeText = value;
                RefreshText();
            }
        }

        public bool LocalizeText {
            get => _LocalizeText;
            set {
                _LocalizeText = value;
                RefreshText();
            }
        }

        /// <summary>
        /// Setting Options only re-runs RefreshText and does not rebuild the instance's option
        /// list, so the counts must already match for the new text to show.
        /// </summary>
        public List<UnityEngine.UI.Dropdown.OptionData> Options {
            get => _Options;
            set {
                _Options = value;
                RefreshText();
            }
        }

        public int Value {
            get => Instance.value;
            set => Instance.value = value;
        }

        public Selectable NavigationPrevious {
            get => _NavigationPrevious;
            set {
                _NavigationPrevious = value;
                UpdateNavigation();
            }
        }

        public Selectable NavigationNext {
            get => _NavigationNext;
            set {
                _NavigationNext = value;
                UpdateNavigation();
            }
        }

        public EventClass Events {
            get => events;
            set => events = value;
        }

        private void UpdateToggle() {
        }

        /// <summary>
        /// Works only when the stored and instance option counts match; for example, 4 stored
        /// options against 3 in the dropdown updates nothing. Each entry starts from the raw stored
        /// text, so repeated calls never localize or upper-case twice, and RefreshShownValue then
        /// updates the caption.
        /// </summary>
        public void RefreshText() {
            if (IsInstantiated) {
                if (XDebug.Verify(_Options.Count == Instance.options.Count)) {
                    for (int i = 0; i < _Options.Count; ++i) {
                        UnityEngine.UI.Dropdown.OptionData src = _Options[i];
                        UnityEngine.UI.Dropdown.OptionData dest = Instance.options[i];
                        dest.image = src.image;
                        dest.text = ProcessText(src.text);
                    }

                    Instance.RefreshShownValue();
                }
            }
        }

        /// <summary>
        /// Resolves rawText through Localization.Get when localization is on and the text is
        /// non-empty, then upper-cases the result if CapitalizeText is set.
        /// </summary>
        private string ProcessText(string rawText) {
            string outputText = (LocalizeText && !string.IsNullOrEmpty(rawText))
                ? Localization.Get(rawText)
                : rawText;
            if (_CapitalizeText) {
                outputText = outputText.ToUpper();
            }

            return outputText;
        }

        private void UpdateNavigation() {
            // The argument order is next before previous.
            ProxySelectable.UpdateNavigation(this, _NavigationNext, _NavigationPrevious);
        }

        private void updateInstanceFromDefaults() {
        }

        /// <summary>
        /// Keeps the old instance's onValueChanged event object and assigns it to the new instance,
        /// so listeners added to it at run time carry over after the rebuild.
        /// </summary>
        public override void RefreshProxyInstance() {
            DropdownEvent onValueChanged = null;
            bool wasInstantiated = IsInstantiated;
            if (wasInstantiated) {
                onValueChanged = Instance.onValueChanged;
            }

            DestroyInstance();
            CreateProxyInstance();
            if (IsInstantiated && wasInstantiated) {
                if (onValueChanged != null) {
                    Instance.onValueChanged = onValueChanged;
                }
            }
        }

        protected override void InitializeInstance(GameObject proxyInstance) {
            base.InitializeInstance(proxyInstance);
            if (IsInstantiated) {
                // The instance's event is forwarded to the serialized events, which is where
                // SetValueChanged registers handlers.
                Instance.onValueChanged.AddListener(events.onValueChanged.Invoke);
                // The instance's own options are replaced by processed copies of Options, and each
                // option keeps its image.
                Instance.ClearOptions();

                List<UnityEngine.UI.Dropdown.OptionData> options =
                    new List<UnityEngine.UI.Dropdown.OptionData>();
                foreach (UnityEngine.UI.Dropdown.OptionData option in Options) {
                    options.Add(new UnityEngine.UI.Dropdown.OptionData(
                        ProcessText(option.text), option.image));
                }

                Instance.AddOptions(options);

                updateInstanceFromDefaults();
                RefreshText();
                UpdateNavigation();
            }
        }

        public void SetValueChanged(UnityAction<int> action) {
            // Keeps one handler registered: setting A then B leaves only B, and passing null
            // removes the current handler without adding another.
            if (onValueChangedAction != null) {
                events.onValueChanged.RemoveListener(onValueChangedAction);
                onValueChangedAction = null;
            }

            if (action != null) {
                this.onValueChangedAction = action;
                events.onValueChanged.AddListener(this.onValueChangedAction);
            }
        }

        /// <summary>
        /// Verify and set the dropdown value changed handler.
        /// </summary>
        /// <param name="dropdown">UI dropdown instance.</param>
        /// <param name="action">The handler function for value changed.</param>
        /// <returns>true if success, otherwise false</returns>
        public static bool VerifySetValueChangedAction(
            ProxyDropdown dropdown, UnityAction<int> action) {
            // A null dropdown fails XDebug.Verify and yields false with no change.
            if (XDebug.Verify(dropdown != null)) {
                dropdown.SetValueChanged(action);
                return true;
            }

            return false;
        }

        public static bool VerifySetInteractable(ProxyDropdown dropdown, bool value) {
            if (XDebug.Verify(dropdown != null)) {
                dropdown.Instance.interactable = value;
                return true;
            }

            return false;
        }

        public static void VerifySetActive(ProxyDropdown dropdown, bool value) {
            if (XDebug.Verify(dropdown != null)) {
                // Acts on the proxy component's own GameObject rather than on Instance.
                dropdown.gameObject.SetActive(value);
            }
        }

        [Serializable]
        public class EventClass {
            public DropdownEvent onValueChanged = new DropdownEvent();
        }

        /// <summary>
        /// Unlike ProxyButton, capitalization is off by default here.
        /// </summary>
        [SerializeField]
        private bool _CapitalizeText;

        [SerializeField]
        private bool _LocalizeText = true;

        [SerializeField]
        public List<UnityEngine.UI.Dropdown.OptionData> _Options;

        [SerializeField]
        public Selectable _NavigationPrevious;

        [SerializeField]
        public Selectable _NavigationNext;

        [SerializeField]
        private EventClass events;

        /// <summary>
        /// Holds the handler last added by SetValueChanged, so the next call can remove it.
        /// </summary>
        internal UnityAction<int> onValueChangedAction;
    }
}
