/*
 * Extends the shared history card display with a raw-image portrait field, and otherwise reuses
 * its icon, caption and pointer handling.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using BrisaTec;
using BrisaTec.Util;
namespace BrisaTec.Ccg
{
	public class VisualHistoryPortrait :VisualHistoryCardBase,IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
		public RawImage Portrait;
    }
}
