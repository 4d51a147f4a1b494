/*
 * Shows a history entry as an icon and a caption, hiding whichever one is not supplied, and
 * receives pointer enter, exit and click events.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using BrisaTec;
using BrisaTec.Util;
namespace BrisaTec.Ccg
{
	public class VisualHistoryCardBase :MonoBehaviour,IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
		public Image Icon;
		public Text Text;
		public void OnPointerEnter(PointerEventData eventData) {
			
		}

		public void OnPointerExit(PointerEventData eventData) {

		}

		public void OnPointerClick(PointerEventData eventData) {

		}

		/// <summary>
		/// Icon and text are set independently, so a sprite with null text shows only the icon, and
		/// null for both hides both.
		/// </summary>
		public void SetIconOrText(Sprite icon,string text) {
			if (icon != null && XDebug.Verify(Icon!=null))
			{
				Icon.SetGameObjectActive(true);
				Icon.sprite = icon;
			}
			else
			{
				Icon.SetGameObjectActive(false);
			}

			if (text != null && XDebug.Verify(Text!=null))
			{
				Text.SetGameObjectActive(true);
				Text.text = text;
			}
			else
			{
				Text.SetGameObjectActive(false);
			}

		}
	}
}
