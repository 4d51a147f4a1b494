/*
 * Declares a selectable proxy bound to UnityEngine.UI.Dropdown, adding no members.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
    public class ProxyDropdownSelectable : ProxySelectable<UnityEngine.UI.Dropdown> {
    }
}
