/*
 * Holds a dialogue portrait, prompt and response buttons and texts, three by default; Hide
 * deactivates the object.
 */
using UnityEngine;

using UnityEngine.UI;

using BrisaTec;

using BrisaTec.Util;


namespace BrisaTec.Ccg
{
    public class DialogueUi : MonoBehaviour
    {
        public Image portrait;
        public Text prompt;
        public Button[] responseButtons = new Button[3];
        public Text[] responseText = new Text[3];

        public void Hide()
        {
            gameObject.SetActive(false);
        }
    }
}
