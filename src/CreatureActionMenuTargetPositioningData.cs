/*
 * Serializable radius and wedge angle in degrees for positioning action menu targets.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
  [System.Serializable]
  public struct CreatureActionMenuTargetPositioningData
  {
    public float Radius;
    public float WedgeDegrees;
  }
}
