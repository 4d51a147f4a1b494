/*
 * Internal sort order for cycling icons: standard action, then move action, then energy.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
  internal enum CreatureCyclingIconSortOrder
  {
    StandardAction,
    MoveAction,
    Energy
  }
}
