using UnityEngine;
using UnityEngine.UI;
using BrisaTec;


namespace BrisaTec.Ccg {
public class DeckEditorLayout : MonoBehaviour {
    public RawImage LeftCenterDivider;
    public RawImage RightCenterDivider;


    void tileDivider(RawImage tileableDiv)
    {
        if (tileableDiv != null)
        {
            RectTransform xform = tileableDiv.GetComponent<RectTransform>();

            if (XDebug.Verify(xform != null))
            {
                float x = xform.sizeDelta.x;
                float y = xform.sizeDelta.y;
                // UV width x/y repeats the texture once per height-sized square, so 200x10 gives
                // 20 repeats; heights below 1 fall back to a single repeat to avoid dividing by
                // zero.
                tileableDiv.uvRect = new Rect(0, 0, y >= 1 ? x / y : 1, 1);
            }
        }
    }


    /// <summary>
    /// Unity calls this when the rect's size changes, so both dividers re-tile on every resize.
    /// </summary>
    public void OnRectTransformDimensionsChange() {
        tileDivider(LeftCenterDivider);
        tileDivider(RightCenterDivider);
    }
}


}
