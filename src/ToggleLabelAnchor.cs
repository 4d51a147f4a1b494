using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Toggle label is actually a field text component
  /// anchored and sized to the so called toggle box value.
  /// 
  /// Both components share the same unobvious origin point,
  /// although toggle box is generally set to anchor left,
  /// and field box is generally set to stretch. Furthermore,
  /// the field box should be anchored left or right of the
  /// toggle box, to avoid overlap. The size of the field box
  /// is not preserved at design time, because of the linear
  /// relationship. So the uniform gap between the two labels
  /// has to be upkeept at run and play time.
  /// </summary>
  [ExecuteInEditMode]
  public class ToggleLabelAnchor : MonoBehaviour
  {
    /// <summary>
    /// Right places the label to the right of the box, Left to its left.
    /// </summary>
    public LabelAnchor Anchor = LabelAnchor.Right;
    public RectTransform AnchorTransform;
    public float Padding;

    /// <summary>
    /// Cached own rect transform.
    /// </summary>
    RectTransform rectTransform;

    public enum LabelAnchor
    {
      Left,
      Right,
    }

    /// <summary>
    /// Unity Behaviors start up.
    /// </summary>
    void Awake()
    {
      rectTransform = GetComponent<RectTransform>();
    }

    /// <summary>
    /// Unity Behaviors start up.
    /// </summary>
    public void Start()
    {
      updateAnchor();
    }

    /// <summary>
    /// Update anchoring each frame.
    /// </summary>
    public void Update()
    {
      // Runs every frame, in the editor too, because the box width can change without notice and
      // the gap must stay fixed.
      updateAnchor();
    }

    /// <summary>
    /// Update anchoring in game.
    /// </summary>
    private void updateAnchor()
    {
      // Reset placement to box.
      if (Anchor == LabelAnchor.Right)
      {
        // Poor rectangle or toggle anchor field results in box at anchored position.
        float distanceToAnchor = 0;
        if (AnchorTransform != null)
        {
          // The gap is the box width plus padding; a 20 wide box with padding 5 moves the label
          // edge in by 25.
          distanceToAnchor = AnchorTransform.sizeDelta.x + Padding;
        }

        // Modify the left and right.
        rectTransform.offsetMin = new Vector2(distanceToAnchor, rectTransform.offsetMin.y);
        // The far edge is pinned back to the parent edge, so the label fills the rest of the
        // stretch.
        rectTransform.offsetMax = new Vector2(0, rectTransform.offsetMax.y);
      }
      else
      {
        float distanceToAnchor = 0;
        if (AnchorTransform != null)
        {
          distanceToAnchor = AnchorTransform.sizeDelta.x + Padding;
        }

        // Modify the left and right.
        rectTransform.offsetMin = new Vector2(0, rectTransform.offsetMin.y);
        // Negative because offsetMax counts inward from the right edge.
        rectTransform.offsetMax = new Vector2(-distanceToAnchor, rectTransform.offsetMax.y);
      }
    }
  }
}
