/*
 * Controls a tutorial message box. It shows up to one of four direction arrows under its Layout
 * child and fades the box in and out through a LerpToggleCanvasGroup. It also reads and writes the
 * alignment and text of the first Text found in its children. Show and Hide work on the same
 * canvas group toggle. Hide runs its callback when the fade-out finishes, or at once if the box is
 * already off.
 */
using System;
using BrisaTec.Util;
using BrisaTec;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
  public class TutorialInfoBox : MonoBehaviour
  {
    private void Awake()
    {
    }

    void Start()
    { }

    /// <summary>
    /// Maps one direction to the four-flag overload, lighting at most one arrow. An enum value not
    /// listed here leaves the arrows as they are.
    /// </summary>
    public void SetActiveArrows(TutorialHintInfoArrow arrowDir)
    {
      switch (arrowDir)
      {
        case TutorialHintInfoArrow.None: SetActiveArrows(false, false, false, false); break;
        case TutorialHintInfoArrow.Up: SetActiveArrows(true, false, false, false); break;
        case TutorialHintInfoArrow.Down: SetActiveArrows(false, true, false, false); break;
        case TutorialHintInfoArrow.Left: SetActiveArrows(false, false, true, false); break;
        case TutorialHintInfoArrow.Right: SetActiveArrows(false, false, false, true); break;
      }
    }

    public void SetActiveArrows(bool upArrow, bool downArrow, bool leftArrow, bool rightArrow)
    {
      // Children are looked up by name on every call, so the box needs a Layout child with
      // ArrowUp, ArrowDown, ArrowLeft and ArrowRight under it.
      Transform layout = transform.Find("Layout");

      Transform upArrowTransform = layout.Find("ArrowUp");
      Transform downArrowTransform = layout.Find("ArrowDown");
      Transform leftArrowTransform = layout.Find("ArrowLeft");
      Transform rightArrowTransform = layout.Find("ArrowRight");

      upArrowTransform.gameObject.SetActive(upArrow);
      downArrowTransform.gameObject.SetActive(downArrow);
      leftArrowTransform.gameObject.SetActive(leftArrow);
      rightArrowTransform.gameObject.SetActive(rightArrow);
    }

    public void Show(float delay = 0f)
    {
      var lerpToggle = GetComponent<LerpToggleCanvasGroup>();
      if (XDebug.Verify(lerpToggle != null))
      {
        // Snapping to 0 first makes every Show fade in from fully hidden, even when the box was
        // already visible.
        lerpToggle.SnapTo(0f);
        if (delay == 0f)
        {
          lerpToggle.IsOn = true;
        }
        else
        {
          // With a delay, the box stays at 0 until the delayed action turns it on.
          lerpToggle.DoAfterDelay(delay, () =>
          {
            lerpToggle.IsOn = true;
          });
        }
      }
    }

    public void Hide(Action onComplete = null)
    {
      var lerpToggle = GetComponent<LerpToggleCanvasGroup>();
      if (XDebug.Verify(lerpToggle != null))
      {
        // Only a box that is on needs a fade-out. Otherwise the callback runs right away.
        if (lerpToggle.IsOn == true)
        {
          lerpToggle.SetIsOnWithComplete(false, (s, a) =>
          {
            if (onComplete != null) { onComplete(); }
          });
        }
        else
        {
          if (onComplete != null) { onComplete(); }
        }
      }
    }

    public TextAlignment Alignment
    {
      get
      {
        var t = GetComponentInChildren<Text>();
        if (XDebug.Verify(t != null))
        {
          // Each vertical row maps to its horizontal alignment. A missing Text or any other anchor
          // gives Center.
          switch (t.alignment)
          {
            case TextAnchor.UpperLeft:
            case TextAnchor.MiddleLeft:
            case TextAnchor.LowerLeft:
              return TextAlignment.Left;

            case TextAnchor.UpperCenter:
            case TextAnchor.MiddleCenter:
            case TextAnchor.LowerCenter:
              return TextAlignment.Center;

            case TextAnchor.UpperRight:
            case TextAnchor.MiddleRight:
            case TextAnchor.LowerRight:
              return TextAlignment.Right;
          }
        }
        return TextAlignment.Center;
      }
      set
      {
        var t = GetComponentInChildren<Text>();
        if (XDebug.Verify(t != null))
        {
          switch (value)
          {
            // Writing always picks the middle row, so the vertical part of the anchor is lost. For
            // example, Left sets MiddleLeft, which reads back as Left.
            case TextAlignment.Left: t.alignment = TextAnchor.MiddleLeft; break;
            case TextAlignment.Center: t.alignment = TextAnchor.MiddleCenter; break;
            case TextAlignment.Right: t.alignment = TextAnchor.MiddleRight; break;
          }
        }
      }
    }

    public string Text
    {
      get
      {
        var t = GetComponentInChildren<Text>();
        if (XDebug.Verify(t != null))
        {
          // Returns the stored text, which is the rich-text conversion of the value that was set,
          // so it may differ from that value.
          return t.text;
        }
        return string.Empty;
      }
      set
      {
        var t = GetComponentInChildren<Text>();
        if (XDebug.Verify(t != null))
        {
          // Converted before storing, so callers can pass plain tutorial markup.
          t.text = TutorialController.ConvertToRichText(value);
        }
      }
    }

  } // public class TutorialInfoBox : MonoBehaviour
}
