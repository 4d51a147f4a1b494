/*
 * Declares a selectable proxy bound to XButton, with no members of its own.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
    public class ProxyButtonSelectable : ProxySelectable<XButton> {
    }
}
