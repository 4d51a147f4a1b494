/*
 * Adds a raw-image field to the shared history card display behaviour.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class VisualHistoryCard :VisualHistoryCardBase{
		public RawImage Image;
    }
}
