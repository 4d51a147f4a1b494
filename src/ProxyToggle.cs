/*
 * Wraps an instantiated toggle prefab and holds its label text, text styling, button layout,
 * navigation and change events in serialized fields on the proxy. Setters store their value and
 * push it through RefreshText, RefreshLayout or UpdateNavigation, which do nothing until an
 * instance exists. InitializeInstance then applies the Defaults, layout, text and navigation, in
 * that order. Value changes on the instance are forwarded into the proxy's own events, where
 * SetValueChanged keeps at most one code-supplied listener. RefreshProxyInstance rebuilds the
 * instance and keeps its group, interactable state, on state and change event.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg {

[ExecuteInEditMode]
public class ProxyToggle : ProxyPrefabBase<XToggle>, IRefreshText {

    [Serializable]
    public class ToggleEvents {
        public Toggle.ToggleEvent onValueChanged = new Toggle.ToggleEvent();
    }

    [Serializable]
    public struct DefaultFields {
        public ToggleGroup group;
        public bool interactable;
        public bool isOn;
    }

    /// <summary>
    /// Starting values for a fresh instance. interactable is set to true because the bool default
    /// would otherwise leave new toggles non-interactable.
    /// </summary>
    [SerializeField]
    private DefaultFields Defaults = new DefaultFields {
        interactable = true,
    };

    [SerializeField]
    private bool _CapitalizeText;
    [SerializeField]
    [TextArea(3,10)]
    public string _Text;
    [SerializeField]
    private bool _LocalizeText = true;

    [SerializeField]
    public int _TextSize;
    [SerializeField]
    public bool _TextSizeBestFit = true;
    /// <summary>
    /// Best-fit bounds. They are written to the text components only when _TextSizeBestFitMax is
    /// above zero.
    /// </summary>
    [SerializeField]
    public int _TextSizeBestFitMin;
    [SerializeField]
    public int _TextSizeBestFitMax;

    /// <summary>
    /// Styling that has an Affected flag is applied only while the flag is on. Otherwise the
    /// prefab's own wrapping and colour stay untouched.
    /// </summary>
    [SerializeField]
    public bool _WordWrapAffected;
    /// <summary>
    /// Any value above zero turns on horizontal wrapping for UI Text. The raw value is passed to a
    /// TypogenicText as its wrap setting.
    /// </summary>
    [SerializeField]
    public float _WordWrap;

    [SerializeField]
    public bool _TextColorAffected;
    [SerializeField]
    public Color _TextColor;

    public enum LayoutStyle {
        Left,
        Right,
    }
    [SerializeField]
    public LayoutStyle _Layout;
    
    /// <summary>
    /// NaN means no override. Any other number replaces the vertical component of the button rect's
    /// offsetMin in RefreshLayout.
    /// </summary>
    [SerializeField]
    public float _ButtonOffsetMinOverride = float.NaN;

    [SerializeField]
    public Selectable _NavigationPrevious;
    [SerializeField]
    public Selectable _NavigationNext;

    /// <summary>
    /// Remembers the one listener that SetValueChanged added to events, so it can be removed before
    /// another is set.
    /// </summary>
    internal UnityEngine.Events.UnityAction<bool> onValueChangedAction;

    [SerializeField]
    private ToggleEvents events;

    ////////////////////////////////////////
    //// Properties ////////////////////////
        
    public ToggleGroup group {
        // These pass straight through to the instance and so need one to exist. Defaults is what
        // seeds them on a new instance.
        get => Instance.group;
        set => Instance.group = value;
    }
    public bool interactable {
        get => this.Instance.interactable;
        set => this.Instance.interactable = value;
    }
    public bool isOn {
        get => Instance.isOn;
        set => Instance.isOn = value;
    }
    public UnityEngine.UI.Image Icon {
        get => Instance.Icon;
        set => Instance.Icon = value;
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
    public string Text {
        get => _Text;
        set {
            _Text = value;
            RefreshText();
        }
    }
    public int TextSize {
        get => _TextSize;
        set {
            _TextSize = value;
            RefreshText();
        }
    }
    public bool TextSizeBestFit {
        get => _TextSizeBestFit;
        set {
            _TextSizeBestFit = value;
            RefreshText();
        }
    }
    public int TextSizeBestFitMin {
        get => _TextSizeBestFitMin;
        set {
            _TextSizeBestFitMin = value;
            RefreshText();
        }
    }
    public int TextSizeBestFitMax {
        get => _TextSizeBestFitMax;
        set {
            _TextSizeBestFitMax = value;
            RefreshText();
        }
    }
    public bool WordWrapAffected {
        get => _WordWrapAffected;
        set {
            _WordWrapAffected = value;
            RefreshText();
        }
    }
    public float WordWrap {
        get => _WordWrap;
        set {
            _WordWrap = value;
            RefreshText();
        }
    }
    public bool TextColorAffected {
        get => _TextColorAffected;
        set {
            _TextColorAffected = value;
            RefreshText();
        }
    }
    public Color TextColor {
        get => _TextColor;
        set {
            _TextColor = value;
            RefreshText();
        }
    }
    public LayoutStyle Layout {
        get => _Layout;
        set {
            _Layout = value;
            RefreshLayout();
        }
    }
    public float ButtonOffsetMinOverride {
        get => _ButtonOffsetMinOverride;
        set {
            _ButtonOffsetMinOverride = value;
            RefreshLayout();
        }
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
    public ToggleEvents Events {
        get => events;
        set => events = value;
    }

    ////////////////////////////////////////
    //// Refresh ///////////////////////////

    public void RefreshText()
    {
        if (!IsInstantiated) return;
        // Null or empty text skips localization, so no empty key is looked up.
        var text = LocalizeText && !string.IsNullOrEmpty(_Text) ?
            Localization.Get(_Text) : _Text;
        if (_CapitalizeText) text = text.ToUpper();
        
        // The true argument includes inactive children, so Text objects hidden at refresh time
        // still receive the label and styling.
        foreach (var component in Instance.gameObject.GetComponentsInChildren<UnityEngine.UI.Text>(true)) {
            // Zero is applied as a font size here. Only a negative TextSize keeps each component's
            // own size.
            if (TextSize >= 0) component.fontSize = TextSize;
            
            component.resizeTextForBestFit = TextSizeBestFit;
            if (TextSizeBestFit) {
                if (TextSizeBestFitMax > 0) {
                    component.resizeTextMinSize = TextSizeBestFitMin;
                    component.resizeTextMaxSize = TextSizeBestFitMax;
                }
                component.verticalOverflow = VerticalWrapMode.Truncate;
            } else {
                component.verticalOverflow = VerticalWrapMode.Overflow;
            }
            
            component.text = text;
            if (TextColorAffected) component.color = TextColor;
            // For example, a WordWrap of 0 or -1 gives Overflow, and 0.5 gives Wrap.
            if (WordWrapAffected) component.horizontalOverflow =
                WordWrap > 0 ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
        }
        // Only the first TypogenicText found is updated, and only its top-left colour is set.
        var typogenic = Instance.gameObject.GetComponentInChildren<TypogenicText>();
        if (typogenic != null) {
            typogenic.Text = text;
            if (TextSize >= 0) typogenic.Size = TextSize;
            if (TextColorAffected) typogenic.ColorTopLeft = TextColor;
            if (WordWrapAffected) typogenic.WordWrap = WordWrap;
        }
    }

    private void RefreshLayout()
    {
        if (!IsInstantiated) return;
        // Layout needs the fitter, its RectTransform, the label anchor and a Text. If any of them
        // is missing, nothing changes.
        var fitter = Instance.gameObject.GetComponentInChildren<UnityEngine.UI.AspectRatioFitter>();
        if (fitter != null) {
            var fitRt = fitter.GetComponent<RectTransform>();
            var anchor = Instance.gameObject.GetComponentInChildren<ToggleLabelAnchor>();
            var text = Instance.gameObject.GetComponentInChildren<Text>();
            if (fitRt != null && anchor != null && text != null) {
                // Left layout pins the button box to the left edge, with anchors at x 0 stretched
                // from bottom to top. The label is placed to its right and aligned left.
                if (Layout == LayoutStyle.Left) {
                    fitRt.pivot = new Vector2(0f, 0.5f);
                    fitRt.anchorMin = new Vector2(0f, 0f);
                    fitRt.anchorMax = new Vector2(0f, 1f);
                    fitRt.anchoredPosition = new Vector2(0f, 0f);
                    anchor.Anchor = ToggleLabelAnchor.LabelAnchor.Right;
                    text.alignment = TextAnchor.MiddleLeft;
                }
                else {
                    // Right layout mirrors this. Anchors at x 1 pin the box to the right edge, and
                    // the label sits to its left, aligned right.
                    fitRt.pivot = new Vector2(1f, 0.5f);
                    fitRt.anchorMin = new Vector2(1f, 0f);
                    fitRt.anchorMax = new Vector2(1f, 1f);
                    fitRt.anchoredPosition = new Vector2(1f, 0f);
                    anchor.Anchor = ToggleLabelAnchor.LabelAnchor.Left;
                    text.alignment = TextAnchor.MiddleRight;
                }
                if (!float.IsNaN(ButtonOffsetMinOverride)) {
                    // Only the vertical part of offsetMin changes. The horizontal offset is kept
                    // as it was.
                    fitRt.offsetMin = new Vector2(fitRt.offsetMin.x, ButtonOffsetMinOverride);
                }
            }
        }
    }
    
    private void UpdateNavigation()
    {
        ProxySelectable.UpdateNavigation(this, _NavigationNext, _NavigationPrevious);
    }
    
    private void updateInstanceFromDefaults()
    {
        // Called from InitializeInstance, so each new instance starts from the serialized
        // Defaults.
        if (!IsInstantiated) return;
        Instance.group = Defaults.group;
        this.Instance.interactable = Defaults.interactable;
        Instance.isOn = Defaults.isOn;
    }

    public override void RefreshProxyInstance()
    {
        // The locals start from Defaults and are overwritten from the live instance when one
        // exists. That state is read before DestroyInstance runs.
        Toggle.ToggleEvent oldEvent = null;
        ToggleGroup group = Defaults.group;
        bool interactable = Defaults.interactable;
        bool isOn = Defaults.isOn;
        bool hadInstance = IsInstantiated;
        if (IsInstantiated) {
            group = Instance.group;
            interactable = this.Instance.interactable;
            isOn = Instance.isOn;
            oldEvent = Instance.onValueChanged;
        }

        DestroyInstance();
        CreateProxyInstance();

        // The restore runs after CreateProxyInstance, so the old instance's group, interactable
        // state, isOn and event object replace what the new instance was given.
        if (IsInstantiated && hadInstance) {
            Instance.group = group;
            this.Instance.interactable = interactable;
            Instance.isOn = isOn;
            // The whole ToggleEvent object is reassigned, which carries over every listener the
            // old instance held.
            if (oldEvent != null) Instance.onValueChanged = oldEvent;
        }
    }

    protected override void InitializeInstance(GameObject proxyInstance)
    {
        base.InitializeInstance(proxyInstance);
        if (IsInstantiated) {
            // The instance's changes are forwarded into events, which belongs to the proxy.
            // Listeners registered there therefore do not depend on any one instance.
            Instance.onValueChanged.AddListener(events.onValueChanged.Invoke);
            updateInstanceFromDefaults();
            RefreshLayout();
            RefreshText();
            UpdateNavigation();
        }
    }

    public void SetValueChanged(UnityEngine.Events.UnityAction<bool> action)
    {
        // For example, SetValueChanged(a) followed by SetValueChanged(b) leaves only b on events.
        // SetValueChanged(null) just removes the current listener.
        if (onValueChangedAction != null) {
            events.onValueChanged.RemoveListener(onValueChangedAction);
            onValueChangedAction = null;
        }
        if (action != null) {
            onValueChangedAction = action;
            events.onValueChanged.AddListener(onValueChangedAction);
        }
    }

    ////////////////////////////////////////
    //// Safety API ////////////////////////
    
    public static bool VerifySetValueChangedAction(ProxyToggle toggle, UnityEngine.Events.UnityAction<bool> action)
    {
        // A null proxy is rejected through XDebug.Verify. The boolean helpers return false in that
        // case.
        if (!XDebug.Verify(toggle != null, default(ParamGuard))) return false;
        toggle.SetValueChanged(action);
        return true;
    }

    public static bool VerifySetInteractable(ProxyToggle toggle, bool value)
    {
        if (!XDebug.Verify(toggle != null, default(ParamGuard))) return false;
        toggle.Instance.interactable = value;
        return true;
    }
    
    public static void VerifySetActive(ProxyToggle toggle, bool value)
    {
        if (!XDebug.Verify(toggle != null, default(ParamGuard))) return;
        toggle.gameObject.SetActive(value);
    }
    
    public static void VerifySetOn(ProxyToggle toggle, bool value)
    {
        if (!XDebug.Verify(toggle != null, default(ParamGuard))) return;
        // This goes through the isOn property, so the instance must exist.
        toggle.isOn = value;
    }
}

}
