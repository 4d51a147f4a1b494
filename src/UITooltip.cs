/*
 * A UI tooltip that fades in and out through a LerpToggle and reports each finished fade through
 * OnFade. SetBias places it, and clampToScreen then pushes it back inside the screen margins taken
 * from TooltipManager<UITooltip>. The clamp runs again whenever the tooltip's size changes while
 * it is active.
 */
using System;
using BrisaTec;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
public class UITooltip : MonoBehaviour, ITooltip {
    public Action<bool> OnFade { get; set; }

    public Text Text;
    public LerpToggleBase LerpToggle;
    public LayoutElement TextLayoutElement;
    protected Vector3 Bias;

    // Fade in and out is hooked up to UI hover now
    public void FadeIn() {
        // The object is activated before fading in so the toggle can run; FadeOut leaves it
        // active.
        this.gameObject.SetActive(true);
        if (XDebug.Verify(this.LerpToggle != null)) {
            this.LerpToggle.SetIsOnWithComplete(true, this.OnFadeComplete);
        }
    }
    public void FadeOut() {
        if (XDebug.Verify(this.LerpToggle != null)) {
            this.LerpToggle.SetIsOnWithComplete(false, this.OnFadeComplete);
        }
    }

    protected void OnFadeComplete(object sender, LerpCompleteArgs args) {
        // Passes the toggle's final state to OnFade when a listener is set: true after FadeIn,
        // false after FadeOut.
        this.OnFade?.Invoke(args.IsOn);
    }

    public void Destroy() {
        GameObject.Destroy(this.gameObject);
    }

    public virtual void SetBias(Vector3 bias) {
        this.Bias = bias;
        this.clampToScreen();
    }

    public bool SetValues(string text, TextAnchor alignment) {
        if (XDebug.Verify(this.Text != null)) {
            this.Text.text = text;
            this.Text.alignment = alignment;
        }
        // Returns true even when Text is missing.
        return true;
    }

    public void SetPreferredSize(float? width, float? height) {
        if (XDebug.Verify(this.TextLayoutElement != null)) {
            // Null maps to -1, which LayoutElement treats as no preferred size.
            this.TextLayoutElement.preferredWidth = width ?? -1;
            this.TextLayoutElement.preferredHeight = height ?? -1;
        }
    }

    protected void clampToScreen() {
        if (!XDebug.Verify(this.transform.parent != null)) {
            return;
        }

        // GetComponentInParent starts at the parent itself, so this is the nearest RectTransform
        // at or above it.
        RectTransform parent = this.transform.parent.GetComponentInParent<RectTransform>();
        if (parent == null) {
            return;
        }

        RectTransform rectComponent = this.GetComponent<RectTransform>();
        if (!XDebug.Verify(rectComponent != null)) {
            return;
        }

        this.transform.localPosition = this.Bias;
        rectComponent.anchoredPosition = this.Bias;

        RectOffset margins = TooltipManager<UITooltip>.GetMargins();
        Vector2 bottomLeft = new Vector2(margins.left, margins.bottom);
        Vector2 topRight = new Vector2(Screen.width - margins.right, Screen.height - margins.top);
        Vector2 minScreen;
        Vector2 maxScreen;
        // NOTE: We use the main camera since our tooltip ui canvas does not have a camera. Doesn't work if tooltip ui canvas is on overlay.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, bottomLeft, Camera.main, out minScreen);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, topRight, Camera.main, out maxScreen);

        minScreen -= parent.rect.position;
        maxScreen -= parent.rect.position;

        Vector2 adjust = Vector2.zero;

        Rect rect = rectComponent.rect;
        rect.position += rectComponent.anchoredPosition;

        // X bounds
        if (rect.xMin < minScreen.x) {
            adjust.x += minScreen.x - rect.xMin;
        } else if (rect.xMax > maxScreen.x) {
            adjust.x -= rect.xMax - maxScreen.x;
        }

        // Y bounds
        if (rect.yMax > maxScreen.y) {
            adjust.y -= rect.yMax - maxScreen.y;
        } else if (rect.yMin < minScreen.y) {
            adjust.y += minScreen.y - rect.yMin;
        }

        if (adjust != Vector2.zero) {
            rectComponent.anchoredPosition += adjust;
        }
    }

    protected void OnRectTransformDimensionsChange() {
        // Clamps again when a text or layout change resizes an active tooltip.
        if (this.gameObject.activeSelf) {
            this.clampToScreen();
        }
    }
}
}
