/*
 * Wraps an XButton instance held through ProxyPrefabBase and mirrors the proxy's serialized
 * settings onto it: text, casing and localization, font sizing, tooltip, navigation and events.
 * The text and sizing setters store the value and then re-apply it to whichever legacy Text,
 * TextMeshPro or TypogenicText components sit under the instance. The tooltip setters write
 * straight through to the instance as well. InitializeInstance pushes the stored settings onto a
 * new instance, and RefreshProxyInstance rebuilds the instance while carrying over handlers,
 * interactability, tooltip and hotkey state assigned at run time. Static Verify helpers check for
 * a null button before configuring one.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
    [ExecuteInEditMode]
    public class ProxyButton : ProxyPrefabBase<XButton>, IRefreshText {
        /// <summary>
        /// Changing casing re-runs RefreshText so the shown string updates at once; before an
        /// instance exists, RefreshText does nothing and the value is only stored.
        /// </summary>
        public bool CapitalizeText {
            get => _CapitalizeText;
            set {
                _CapitalizeText = value;
                RefreshText();
            }
        }

        /// <summary>
        /// Toggling localization re-runs RefreshText; when it is on, _Text is resolved through
        /// Localization.Get rather than shown as is.
        /// </summary>
        public bool LocalizeText {
            get => _LocalizeText;
            set {
                _LocalizeText = value;
                RefreshText();
            }
        }

        /// <summary>
        /// Holds the raw string, which is a localization key when LocalizeText is set; the
        /// displayed text is derived from it in RefreshText.
        /// </summary>
        public string Text {
            get => _Text;
            set {
                _Text = value;
                RefreshText();
            }
        }

        /// <summary>
        /// Unlike the text setters, the tooltip settings are stored and also written directly to
        /// Instance, and InitializeInstance copies the stored values to each new instance.
        /// </summary>
        public string Tooltip {
            get => _Tooltip;
            set {
                _Tooltip = value;
                Instance.Tooltip = value;
            }
        }

        public Vector2 TooltipBias {
            get => _TooltipBias;
            set {
                _TooltipBias = value;
                Instance.TooltipBias = value;
            }
        }

        public bool IsTooltipShownWhenNotInteractable {
            get => _IsTooltipShownWhenNotInteractable;
            set {
                _IsTooltipShownWhenNotInteractable = value;
                Instance.IsTooltipShownWhenNotInteractable = value;
            }
        }

        /// <summary>
        /// Each sizing setter re-runs updateTextProperties, so all text components under the
        /// instance pick up the new value together.
        /// </summary>
        public bool BestFit {
            get => _BestFit;
            set {
                _BestFit = value;
                updateTextProperties();
            }
        }

        public float FontSize {
            get => _FontSize;
            set {
                _FontSize = value;
                updateTextProperties();
            }
        }

        /// <summary>
        /// Backed by _MinFontSize; it is only applied when best fit is on and MaxFontSize is above
        /// zero.
        /// </summary>
        public float MinResizeFontSize {
            get => _MinFontSize;
            set {
                _MinFontSize = value;
                updateTextProperties();
            }
        }

        public float MaxFontSize {
            get => _MaxFontSize;
            set {
                _MaxFontSize = value;
                updateTextProperties();
            }
        }

        /// <summary>
        /// Either navigation setter forwards both neighbours to ProxySelectable.UpdateNavigation,
        /// so changing one re-applies the pair.
        /// </summary>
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

        /// <summary>
        /// Handed to Instance.AddEvents only in InitializeInstance, so replacing it here reaches
        /// the next instance, not the current one.
        /// </summary>
        public InteractableEvents Events {
            get => events;
            set => events = value;
        }

        /// <summary>
        /// No backing field: the state lives on the instance, and RefreshProxyInstance copies it
        /// across when the instance is rebuilt.
        /// </summary>
        public bool Interactable {
            get => Instance.Interactable;
            set => Instance.Interactable = value;
        }

        /// <summary>
        /// Applies the stored sizing to the first active legacy Text, TextMeshProUGUI and
        /// TypogenicText found under the instance, and any of them may be absent. A font size of
        /// zero or less leaves each component's own size untouched.
        /// </summary>
        private void updateTextProperties() {
            if (IsInstantiated && Instance.gameObject != null) {
                Text textComponent = Instance.gameObject.GetComponentInChildren<UnityEngine.UI.Text>();
                if (textComponent != null) {
                    // Legacy Text takes whole sizes, so a FontSize of 17.8 becomes 17 here, while
                    // TextMeshPro below receives 17.8.
                    if (_FontSize > 0) {
                        textComponent.fontSize = (int)_FontSize;
                    }

                    textComponent.resizeTextForBestFit = _BestFit;
                    if (_BestFit) {
                        // With MaxFontSize at 0, the component keeps its existing min/max range
                        // even though best fit is switched on.
                        if (_MaxFontSize > 0) {
                            textComponent.resizeTextMinSize = (int)_MinFontSize;
                            textComponent.resizeTextMaxSize = (int)_MaxFontSize;
                        }

                        // With best fit on, vertical overflow on the legacy Text is set to
                        // Overflow; with it off, lines that don't fit are truncated.
                        textComponent.verticalOverflow = VerticalWrapMode.Overflow;
                    } else {
                        textComponent.verticalOverflow = VerticalWrapMode.Truncate;
                    }
                }

                TMPro.TextMeshProUGUI textMeshProTextComponent =
                    Instance.gameObject.GetComponentInChildren<TMPro.TextMeshProUGUI>();
                if (textMeshProTextComponent != null) {
                    if (_FontSize > 0) {
                        textMeshProTextComponent.fontSize = _FontSize;
                    }

                    // The same flags drive TextMeshPro auto sizing, and its min/max range is set
                    // under the same MaxFontSize condition.
                    textMeshProTextComponent.enableAutoSizing = _BestFit;
                    if (_BestFit) {
                        if (_MaxFontSize > 0) {
                            textMeshProTextComponent.fontSizeMin = _MinFontSize;
                            textMeshProTextComponent.fontSizeMax = _MaxFontSize;
                        }

                        textMeshProTextComponent.overflowMode = TMPro.TextOverflowModes.Truncate;
                    } else {
                        textMeshProTextComponent.overflowMode = TMPro.TextOverflowModes.Overflow;
                    }
                }

                TypogenicText typogenicTextComponent =
                    Instance.gameObject.GetComponentInChildren<TypogenicText>();
                // TypogenicText only receives the size; best fit and the size range are not
                // applied to it.
                if (typogenicTextComponent != null && _FontSize > 0) {
                    typogenicTextComponent.Size = _FontSize;
                }
            }
        }

        /// <summary>
        /// Derives the displayed string from _Text and pushes the same result to each supported
        /// text component found. For example, with LocalizeText and CapitalizeText both on, the key
        /// is first resolved through Localization.Get and the result is then upper-cased. A null or
        /// empty _Text skips the lookup.
        /// </summary>
        public void RefreshText() {
            if (IsInstantiated) {
                string localizedText = (LocalizeText && !string.IsNullOrEmpty(_Text))
                    ? Localization.Get(_Text)
                    : _Text;
                if (_CapitalizeText) {
                    localizedText = localizedText.ToUpper();
                }

                Text textComponent =
                    Instance.gameObject.GetComponentInChildren<UnityEngine.UI.Text>();
                if (textComponent != null) {
                    textComponent.text = localizedText;
                }

                TMPro.TextMeshProUGUI textMeshProTextComponent =
                    Instance.gameObject.GetComponentInChildren<TMPro.TextMeshProUGUI>();
                if (textMeshProTextComponent != null) {
                    textMeshProTextComponent.text = localizedText;
                }

                TypogenicText typogenicTextComponent =
                    Instance.gameObject.GetComponentInChildren<TypogenicText>();
                if (typogenicTextComponent != null) {
                    typogenicTextComponent.Text = localizedText;
                }
            }
        }

        private void UpdateNavigation() {
            // The argument order is next before previous.
            ProxySelectable.UpdateNavigation(this, _NavigationNext, _NavigationPrevious);
        }

        /// <summary>
        /// Rebuilds the instance. Values set on the old instance at run time (handlers,
        /// interactability, tooltip, hotkey) are captured first because DestroyInstance discards
        /// that instance. They are restored only if an instance existed before the rebuild and one
        /// exists after it.
        /// </summary>
        public override void RefreshProxyInstance() {
            UnityAction<BaseEventData> submitAction = null;
            UnityAction<BaseEventData> selectAction = null;
            UnityAction<BaseEventData> deselectAction = null;
            UnityAction<PointerEventData> clickAction = null;
            UnityAction<PointerEventData> pointerEnterAction = null;
            UnityAction<PointerEventData> pointerExitAction = null;
            UnityAction<PointerEventData> pointerDownAction = null;

            string tooltip = null;
            Vector2 tooltipBias = Vector2.zero;
            bool isTooltipShownWhenNotInteractable = false;

            bool isInteractable = true;
            string hotkeyBinding = null;
            Sprite hotkeyHint = null;

            bool wasInstantiated = IsInstantiated;
            if (wasInstantiated) {
                isInteractable = Instance.interactable;
                submitAction = Instance.submitAction;
                selectAction = Instance.selectAction;
                deselectAction = Instance.deselectAction;
                clickAction = Instance.clickAction;
                pointerEnterAction = Instance.pointerEnterAction;
                pointerExitAction = Instance.pointerExitAction;
                pointerDownAction = Instance.pointerDownAction;
                tooltip = Instance.Tooltip;
                tooltipBias = Instance.TooltipBias;
                isTooltipShownWhenNotInteractable = Instance.IsTooltipShownWhenNotInteractable;
                hotkeyBinding = Instance.HotkeyBinding;
                hotkeyHint = Instance.HotkeyHint != null
                    ? Instance.HotkeyHint.sprite
                    : null;
            }

            DestroyInstance();
            CreateProxyInstance();
            if (IsInstantiated && wasInstantiated) {
                Instance.interactable = isInteractable;
                // Null handlers are skipped, so the new instance keeps whatever handler it starts
                // with for that event.
                if (submitAction != null) {
                    Instance.SetSubmitAction(submitAction);
                }

                if (selectAction != null) {
                    Instance.SetSelectAction(selectAction);
                }

                if (deselectAction != null) {
                    Instance.SetDeselectAction(deselectAction);
                }

                if (clickAction != null) {
                    Instance.SetClickAction(clickAction);
                }

                if (pointerEnterAction != null) {
                    Instance.SetPointerEnterAction(pointerEnterAction);
                }

                if (pointerExitAction != null) {
                    Instance.SetPointerExitAction(pointerExitAction);
                }

                if (pointerDownAction != null) {
                    Instance.SetPointerDownAction(pointerDownAction);
                }

                // The tooltip values are restored even when null, replacing whatever the new
                // instance was given.
                Instance.Tooltip = tooltip;
                Instance.TooltipBias = tooltipBias;
                Instance.IsTooltipShownWhenNotInteractable = isTooltipShownWhenNotInteractable;
                Instance.HotkeyBinding = hotkeyBinding;
                // The hotkey sprite is only restored when the new instance also has a HotkeyHint
                // image.
                if (Instance.HotkeyHint != null) {
                    Instance.HotkeyHint.sprite = hotkeyHint;
                }
            }
        }

        /// <summary>
        /// After base setup, pushes every stored setting onto the new instance. Text sizing runs
        /// before RefreshText, and the serialized events are added to the instance here.
        /// </summary>
        protected override void InitializeInstance(GameObject proxyInstance) {
            base.InitializeInstance(proxyInstance);
            if (IsInstantiated) {
                Instance.AddEvents(events);
                updateTextProperties();
                RefreshText();
                UpdateNavigation();
                Instance.Tooltip = _Tooltip;
                Instance.TooltipBias = _TooltipBias;
                Instance.IsTooltipShownWhenNotInteractable = _IsTooltipShownWhenNotInteractable;
            }
        }

        public void SetButtonClickHandler(UnityAction clickHandler) {
            // Does nothing when no instance exists.
            Instance?.SetClickAction(clickHandler);
        }

        /// <summary>
        /// Verify and set the button action for mouse left click.
        /// </summary>
        /// <param name="button">UI button instance.</param>
        /// <param name="clickHandler">The handler function for button click action.</param>
        /// <returns>true if success, otherwise false</returns>
        public static bool VerifySetButtonClickHandler(
            ProxyButton button, UnityAction clickHandler) {
            // When XDebug.Verify rejects a null button, nothing is set and false is returned.
            if (XDebug.Verify(button != null)) {
                button.Instance.SetClickAction(clickHandler);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes through the instance's Interactable property and returns false when the button is
        /// null.
        /// </summary>
        public static bool VerifySetButtonInteractable(ProxyButton button, bool value) {
            if (XDebug.Verify(button != null)) {
                button.Instance.Interactable = value;
                return true;
            }

            return false;
        }

        public static void VerifySetButtonActive(ProxyButton button, bool value) {
            if (XDebug.Verify(button != null)) {
                // Acts on the proxy component's own GameObject rather than on Instance.
                button.gameObject.SetActive(value);
            }
        }

        public static void VerifySetButtonText(ProxyButton button, string text) {
            if (XDebug.Verify(button != null)) {
                // Goes through the Text property, so RefreshText re-applies localization and
                // casing to the new string.
                button.Text = text;
            }
        }

        public static bool VerifySetButtonHotkeyBinding(
            ProxyButton button, int controllerIndex, InputController.EGamepadInput gamepadInput) {
            if (XDebug.Verify(button != null)) {
                // The virtual input name is built from the controller index and the gamepad input,
                // and the instance receives both the name and the raw input.
                button.Instance.SetHotkeyBinding(
                    InputController.GetVirtualInputName(controllerIndex, gamepadInput),
                    gamepadInput);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Verify and set the button action to open given URL.
        /// </summary>
        /// <param name="button">UI button instance.</param>
        /// <param name="url">URL string.</param>
        public static void VerifySetOpenUrl(ProxyButton button, string url) {
            // The URL is captured when the handler is set and is opened through ClientController
            // on every click.
            VerifySetButtonClickHandler(button, () => {
                GlobalSingleton<ClientController>.Instance.OpenUrl(url);
            });
        }

        /// <summary>
        /// Verify and set the button action to open URL returned by given getter.
        /// </summary>
        /// <param name="button">UI button instance.</param>
        /// <param name="getUrl">URL getter.</param>
        public static void VerifySetOpenUrl(ProxyButton button, Func<string> getUrl) {
            // A null getter is rejected before any handler is attached. The getter itself runs on
            // each click, so the opened URL can differ between clicks.
            if (XDebug.Verify(getUrl != null)) {
                VerifySetButtonClickHandler(button, () => {
                    GlobalSingleton<ClientController>.Instance.OpenUrl(getUrl());
                });
            }
        }

        /// <summary>
        /// Verify and set the button action to open given URL.
        /// </summary>
        /// <param name="button">XUI button instance.</param>
        /// <param name="url">URL string.</param>
        public static void VerifySetOpenUrl(XButton button, string url) {
            // Same behaviour as the ProxyButton overload, but the handler is attached to an
            // XButton through XButton.VerifySetClickAction.
            XButton.VerifySetClickAction(button, () => {
                GlobalSingleton<ClientController>.Instance.OpenUrl(url);
            });
        }

        /// <summary>
        /// Verify and set the button action to open URL returned by given getter.
        /// </summary>
        /// <param name="button">XUI button instance.</param>
        /// <param name="getUrl">URL getter.</param>
        public static void VerifySetOpenUrl(XButton button, Func<string> getUrl) {
            if (XDebug.Verify(getUrl != null)) {
                XButton.VerifySetClickAction(button, () => {
                    GlobalSingleton<ClientController>.Instance.OpenUrl(getUrl());
                });
            }
        }
        
        /// <summary>
        /// By default the text is both capitalized and localized.
        /// </summary>
        [SerializeField] private bool _CapitalizeText = true;
        [SerializeField] private bool _LocalizeText = true;
        [SerializeField] [TextArea(3, 10)]
        private string _Text;
        [SerializeField] private string _Tooltip;
        [SerializeField] private Vector2 _TooltipBias;
        [SerializeField] private bool _IsTooltipShownWhenNotInteractable;

        /// <summary>
        /// Best fit is on by default. Font sizes of 0 leave the component's own size and range in
        /// place.
        /// </summary>
        [SerializeField] private bool _BestFit = true;
        [SerializeField] private float _FontSize;
        [SerializeField] private float _MinFontSize;
        [SerializeField] private float _MaxFontSize;

        /// <summary>
        /// Assigning these public fields directly bypasses UpdateNavigation, unlike the properties
        /// above.
        /// </summary>
        [SerializeField] public Selectable _NavigationPrevious;
        [SerializeField] public Selectable _NavigationNext;

        [SerializeField] private InteractableEvents events;
    }
}
