/*
 * Holds references to a guide entry's text and background image for other code to fill.
 */
using BrisaTec;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class GuideEntry : MonoBehaviour
	{
		public TMP_Text Text;
		public RawImage BackgroundImage;
	}
}
