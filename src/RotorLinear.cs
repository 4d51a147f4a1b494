/*
 * Spins its transform about Axis at RotationsPerMinute; 30 RPM turns 180 degrees per second.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
  public class RotorLinear : MonoBehaviour
  {
    public float RotationsPerMinute;
    public Vector3 Axis;

    void Update()
    {
      float degreesPerFrame = RotationsPerMinute / 60 * 360;
      transform.Rotate(Axis, degreesPerFrame * Time.deltaTime);
    }
  }
}
