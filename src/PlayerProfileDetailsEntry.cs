/*
 * Holds inspector references for one profile detail row: its label, its value and a mouse-over
 * component.
 */
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
    public class PlayerProfileDetailsEntry : MonoBehaviour {
        public Text Label = null;
        public Text Value = null;
        public MouseOver MouseOver = null;
    }
}
