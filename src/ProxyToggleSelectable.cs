/*
 * Selectable proxy specialized for XToggle, with no members of its own.
 */
using UnityEngine;

namespace BrisaTec.Ccg {
public class ProxyToggleSelectable : BrisaTec.Util.ProxySelectable<BrisaTec.Util.XToggle> {}

}
