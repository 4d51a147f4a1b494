/*
 * Wraps an instantiated input field prefab behind serialized settings, so that text, placeholder,
 * styling and navigation can be set before or after the instance exists. Each property setter
 * stores its value in a serialized field and then pushes it to the instance through
 * UpdateInstance, RefreshText, UpdateText or UpdateNavigation, which all return early while
 * nothing is instantiated. InitializeInstance replays the stored settings onto a new instance.
 * RefreshProxyInstance rebuilds the instance and carries over its listeners and current text. The
 * static Verify helpers reject a null proxy before reaching into its instance.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg {

[ExecuteInEditMode]
public class ProxyInputField : ProxyPrefabBase<XInputField>, IRefreshText {

    /// <summary>
    /// Text put into the field when an instance is set up. It is treated as a localization key when
    /// LocalizeText is on and the value is not empty.
    /// </summary>
    [SerializeField]
    [TextArea(3, 10)]
    private string _InitialText;

    /// <summary>
    /// Placeholder source string. It goes through Localization.Get when LocalizePlaceholder is on
    /// and is upper-cased when CapitalizeText is on.
    /// </summary>
    [SerializeField]
    [TextArea(3, 10)]
    private string _PlaceholderText;

    [SerializeField]
    private bool _CapitalizeText = true;
    [SerializeField]
    private bool _LocalizePlaceholder = true;
    [SerializeField]
    private bool _LocalizeText = true;

    [SerializeField]
    private bool _BestFit;
    [SerializeField]
    private float _FontSize;
    /// <summary>
    /// Lower bound for best fit. It is written to the text component only when _MaxFontSize is
    /// above zero.
    /// </summary>
    [SerializeField]
    private float _MinFontSize;
    [SerializeField]
    private float _MaxFontSize;
    [SerializeField]
    private bool _EnableClearTextButton;
    [SerializeField]
    private InputField.CharacterValidation _CharacterValidation;
    [SerializeField]
    private InputField.ContentType _ContentType;
    [SerializeField]
    private TextAnchor _TextAnchor = TextAnchor.MiddleLeft;

    /// <summary>
    /// Passed to the instance through AddEvents only in InitializeInstance, so replacing it through
    /// Events while an instance is live does not rewire that instance.
    /// </summary>
    [SerializeField]
    private XInputFieldEvents events;

    [SerializeField]
    public Selectable _NavigationPrevious;
    [SerializeField]
    public Selectable _NavigationNext;
    
    ////////////////////////////////////////
    //// Properties ////////////////////////
    
    public bool CapitalizeText {
        get => _CapitalizeText;
        set {
            _CapitalizeText = value;
            RefreshText();
        }
    }
    public bool LocalizePlaceholder {
        get => _LocalizePlaceholder;
        set {
            _LocalizePlaceholder = value;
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

    public string Text {
        get {
            // Before instantiation this returns the stored initial text. Afterwards it reads the
            // live field, which holds the localized display value rather than the key.
            if (!IsInstantiated) return _InitialText;
            return Instance.text;
        }
        set {
            // While an instance exists, _InitialText is left unchanged and only the live field is
            // updated through UpdateText.
            if (!IsInstantiated) _InitialText = value;
            UpdateText(value, LocalizeText);
        }
    }
    public string PlaceholderText {
        get => _PlaceholderText;
        set {
            _PlaceholderText = value;
            RefreshText();
        }
    }

    public bool BestFit {
        get => _BestFit;
        set {
            _BestFit = value;
            UpdateInstance();
        }
    }
    public float FontSize {
        get => _FontSize;
        set {
            _FontSize = value;
            UpdateInstance();
        }
    }
    public float MinResizeFontSize {
        get => _MinFontSize;
        set {
            _MinFontSize = value;
            UpdateInstance();
        }
    }
    public float MaxFontSize {
        get => _MaxFontSize;
        set {
            _MaxFontSize = value;
            UpdateInstance();
        }
    }
    public bool EnableClearTextButton {
        get => _EnableClearTextButton;
        set {
            _EnableClearTextButton = value;
            UpdateInstance();
        }
    }
    public InputField.CharacterValidation CharacterValidation {
        get => _CharacterValidation;
        set {
            _CharacterValidation = value;
            UpdateInstance();
        }
    }
    public InputField.ContentType ContentType {
        get => _ContentType;
        set {
            _ContentType = value;
            UpdateInstance();
        }
    }
    public TextAnchor TextAnchor {
        get {
            // Once instantiated, this reports the live alignment of the text component instead of
            // the serialized value.
            if (!IsInstantiated) return _TextAnchor;
            return Instance.InputField.textComponent.alignment;
        }
        set {
            _TextAnchor = value;
            UpdateInstance();
        }
    }
    
    public XInputFieldEvents Events {
        get => events;
        set => events = value;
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

    ////////////////////////////////////////
    //// Refresh ///////////////////////////
    
    private void UpdateInstance()
    {
        if (!IsInstantiated) return;
        var textComponent = Instance.InputField.textComponent;
        if (textComponent != null) {
            // A size of zero or less keeps the prefab's own font size. A fractional size is
            // truncated by the cast, so 14.7 becomes 14.
            if (_FontSize > 0) textComponent.fontSize = (int)_FontSize;
            
            textComponent.resizeTextForBestFit = _BestFit;
            if (_BestFit) {
                // The min/max range is written only when _MaxFontSize is above zero. With best fit
                // on and a max of 0, the prefab's existing range stays in use.
                if (_MaxFontSize > 0) {
                    textComponent.resizeTextMinSize = (int)_MinFontSize;
                    textComponent.resizeTextMaxSize = (int)_MaxFontSize;
                }
                // Best fit shrinks text to fit the rect, so vertical overflow is truncated.
                // Without best fit, text may run past the rect vertically.
                textComponent.verticalOverflow = VerticalWrapMode.Truncate;
            } else {
                textComponent.verticalOverflow = VerticalWrapMode.Overflow;
            }
            
            textComponent.alignment = _TextAnchor;
        }
        var placeholderComponent = Instance.InputField.placeholder;
        if (placeholderComponent != null) {
            // GetComponentInChildren also checks the placeholder object itself. A Text on the
            // placeholder or under it gets the same size and alignment as the input text, so the
            // two line up.
            var text = placeholderComponent.gameObject.GetComponentInChildren<Text>();
            if (text != null) {
                if (_FontSize > 0) text.fontSize = (int)_FontSize;
                text.alignment = _TextAnchor;
            }
        }

        Instance.characterValidation = CharacterValidation;
        Instance.contentType = ContentType;

        Instance.EnableClearTextButton = EnableClearTextButton;
    }
    private void UpdateNavigation()
    {
        if (!IsInstantiated) return;
        var input = Instance.InputField;
        if (input != null) {
            var nav = input.gameObject.GetComponent<UiNavigation>();
            // Gets the navigation component or adds one, so repeated calls reuse a single
            // component instead of stacking new ones.
            if (nav == null) nav = input.gameObject.AddComponent<UiNavigation>();
            nav.Next = NavigationNext;
            nav.Previous = NavigationPrevious;
        }
    }

    public void RefreshText()
    {
        if (!IsInstantiated) return;
        // Only the placeholder is localized and capitalized here. The main text goes through
        // UpdateText, which localizes but never capitalizes.
        var placeholderText = LocalizePlaceholder ?
            Localization.Get(PlaceholderText) : PlaceholderText;
        if (_CapitalizeText) placeholderText = placeholderText.ToUpper();
        if (Instance != null && Instance.placeholder != null &&
            Instance.placeholder.gameObject != null)
        {
            var component = Instance.placeholder.gameObject.GetComponent<Text>();
            if (component != null) component.text = placeholderText;
        }
    }
    private void UpdateText(string value, bool localizeText)
    {
        if (!IsInstantiated) return;
        // Null or empty values skip localization and are assigned as they are, so clearing the
        // field never looks up an empty key.
        Instance.text = localizeText && !string.IsNullOrEmpty(value) ?
            Localization.Get(value) : value;
    }

    public override void RefreshProxyInstance()
    {
        // Listeners and text are captured before DestroyInstance because they come from the
        // instance being replaced.
        InputField.OnChangeEvent onValueChanged = null;
        InputField.OnValidateInput onValidateInput = null;
        InputField.SubmitEvent onEndEdit = null;
        string oldText = null;
        bool hadInstance = IsInstantiated;
        if (IsInstantiated) {
            onValueChanged = Instance.onValueChanged;
            onValidateInput = Instance.onValidateInput;
            onEndEdit = Instance.onEndEdit;
            oldText = Instance.text;
        }

        DestroyInstance();
        CreateProxyInstance();

        // Restoring only when an instance existed before lets a first creation keep the values
        // derived from the serialized fields.
        if (IsInstantiated && hadInstance) {
            if (onValueChanged != null) Instance.onValueChanged = onValueChanged;
            if (onValidateInput != null) Instance.onValidateInput = onValidateInput;
            if (onEndEdit != null) Instance.onEndEdit = onEndEdit;
            // The captured text is already the displayed value, so it is restored without
            // localization. Passing it through Localization.Get again would treat display text as
            // a key.
            UpdateText(oldText, false);
        }
    }
    
    protected override void InitializeInstance(GameObject proxyInstance)
    {
        base.InitializeInstance(proxyInstance);
        if (IsInstantiated) {
            // Events are attached first, then styling, then the initial text, the placeholder and
            // the navigation links.
            Instance.AddEvents(events);
            UpdateInstance();
            UpdateText(_InitialText, LocalizeText);
            RefreshText();
            UpdateNavigation();
        }
    }

    ////////////////////////////////////////
    //// Safety API ////////////////////////
    
    public static bool VerifySetButtonInteractable(ProxyInputField input, bool value)
    {
        // Each Verify helper returns early when the proxy is null. The boolean helpers report that
        // case with false.
        if (!XDebug.Verify(input != null, default(ParamGuard))) return false;
        input.Instance.interactable = value;
        return true;
    }

    public static void VerifySetButtonActive(ProxyInputField input, bool value)
    {
        if (!XDebug.Verify(input != null, default(ParamGuard))) return;
        // Activates or deactivates the proxy's own GameObject rather than the instance's.
        input.gameObject.SetActive(value);
    }

    public static void VerifySetEndEditHandler(ProxyInputField input, UnityEngine.Events.UnityAction<string> handler)
    {
        if (!XDebug.Verify(input != null, default(ParamGuard))) return;
        // RemoveAllListeners clears only listeners added from code. The handler therefore replaces
        // earlier code-added handlers, while listeners set in the inspector still fire.
        input.Instance.onEndEdit.RemoveAllListeners();
        input.Instance.onEndEdit.AddListener(handler);
    }

    public static void VerifySetValueChangedHandler(ProxyInputField input, UnityEngine.Events.UnityAction<string> handler)
    {
        if (!XDebug.Verify(input != null, default(ParamGuard))) return;
        input.Instance.onValueChanged.RemoveAllListeners();
        input.Instance.onValueChanged.AddListener(handler);
    }
}

}
