/*
 * Selectable proxy specialized for XInputField, with no members of its own.
 */
using UnityEngine;

namespace BrisaTec.Ccg {
public class ProxyInputFieldSelectable : BrisaTec.Util.ProxySelectable<BrisaTec.Util.XInputField> {}

}
