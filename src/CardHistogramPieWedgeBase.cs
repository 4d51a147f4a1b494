/*
 * Shared layout for one pie wedge: Init colours, rotates and fills a radial image, then places a
 * label at the wedge's middle angle. It pushes the label outward until it misses every rectangle
 * already in labelPositions, then records its own rectangle there.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
    public class CardHistogramPieWedgeBase : MonoBehaviour
    {
        public Image Wedge;
        public RectTransform Label;
        public Text Text;  

        private const int MAX_RETRIES = 20;
        private const float LABEL_X_PADDING = 4;
        private const float LABEL_Y_PADDING = 4;
        private const float LABEL_RETRY_PIXEL_ADJUSTMENT = 10;

        protected void Init(Color color, float rotation, float arc, Vector2 labelSize, float leftAdj, string labelText, List<Rect> labelPositions)
        {
            if (!XDebug.Verify(Wedge != null)) { return; }

            // Set colors
            Wedge.color = color;

            // rotation and arc are fractions of a full turn; the negative z angle turns the image
            // clockwise, so rotation 0.25 gives -90 degrees.
            float angle = -XMath.Clamp(rotation * 360, 0f, 360f);
            Wedge.transform.localEulerAngles = new Vector3(0, 0, angle);
            
            arc = XMath.Clamp(arc, 0f, 1f);
            Wedge.fillAmount = arc;

            if (!XDebug.Verify(Label != null && Text != null)) { return; }

            RectTransform localAnchor = GetComponent<RectTransform>();
            if (!XDebug.Verify(localAnchor != null)) { return; }

            float radius = Wedge.rectTransform.rect.width * 0.5f;
            // Midpoint angle measured from +x, with rotation 0 at the top running clockwise:
            // rotation 0 and arc 0.5 give 90 - 90 = 0, placing the label to the right at (radius,
            // 0).
            float theta = (90 - (rotation * 360 + arc * 360 * 0.5f)) * Mathf.Deg2Rad;
            float cosTheta = (float)Mathf.Cos(theta);
            float sinTheta = (float)Mathf.Sin(theta);
            Vector2 offsetPosition = Vector2.zero;
            Rect wholeLabel = Rect.zero;

            for (int retry = 0; retry < MAX_RETRIES; ++retry)
            {
                float x = cosTheta * radius;
                float y = sinTheta * radius;
                // Labels more than 10 pixels off an axis move a further labelSize outward on that
                // side (callers pass half sizes), and left-side labels also get leftAdj.
                float labelX = x > 10 ? labelSize.x : (x < -10 ? -labelSize.x : 0);
                float labelY = y > 10 ? labelSize.y : (y < -10 ? -labelSize.y : 0);

                if (x < -10)
                {
                    labelX += leftAdj;
                }
                offsetPosition = new Vector2(x + labelX, y + labelY);
                // The rectangle uses the wedge's anchored position plus the offset as its corner
                // and 4 pixels of padding each way, so rectangles from sibling wedges share one
                // frame.
                wholeLabel = new Rect(localAnchor.anchoredPosition + offsetPosition, new Vector2(labelSize.x + LABEL_X_PADDING, labelSize.y + LABEL_Y_PADDING));
                if (!checkOverlap(wholeLabel, labelPositions))
                {
                    break;
                }
                // Each overlap pushes the label 10 pixels further out; after 20 tries the last
                // position is kept even if it still overlaps.
                radius += LABEL_RETRY_PIXEL_ADJUSTMENT;
            }

            Label.anchoredPosition = offsetPosition;
            labelPositions.Add(wholeLabel);
            Text.text = labelText;
        }

        private bool checkOverlap(Rect label, List<Rect> labelPositions)
        {
            foreach (Rect otherPos in labelPositions)
            {
                if (label.Overlaps(otherPos))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
