/*
 * Fills in one wedge of the card-type pie with its colour from CardHistogramPieType, the type's
 * icon and an "x" count label placed by the base class.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
    public class CardHistogramPieWedgeType : CardHistogramPieWedgeBase
    {
        public Image Icon;

        public void Init(CardHistogramPieType pie, CardHistogramPieType.WedgeData wedgeData, float rotation, float arc, List<Rect> labelPositions)
        {
            if (!XDebug.Verify(Wedge != null)) { return; }

            // Set colors
            Color color = CardHistogramPieType.GetWedgeColor(wedgeData);

            initIcon(wedgeData);

            // Half of the configured width and height is passed on, as the gem wedge also does.
            float labelWidth = CardHistogramPieType.LabelWidth * 0.5f;
            float labelHeight = CardHistogramPieType.LabelHeight * 0.5f;
            string labelText = string.Format("x{0}", wedgeData.count);
            Init(color, rotation, arc, new Vector2(labelWidth, labelHeight), CardHistogramPieType.LeftAdj, labelText, labelPositions);
        }

        /// <summary>
        /// A missing icon, table or sprite, or an out-of-range type, leaves Icon's current sprite
        /// in place.
        /// </summary>
        private void initIcon(CardHistogramPieType.WedgeData wedgeData)
        {
            if (!XDebug.Verify(Icon != null && wedgeData != null && (int)wedgeData.type < CardHistogramPieType.NUM_CARD_TYPES)) { return; }

            Sprite[] typeIcons = GameDatabase.UiData.CardTypeIcons;
            if (!XDebug.Verify(typeIcons != null && (int)wedgeData.type < typeIcons.Length)) { return; }

            if (XDebug.Verify(typeIcons[(int)wedgeData.type] != null))
            {
                Icon.sprite = typeIcons[(int)wedgeData.type];
            }
        }
    }
}
