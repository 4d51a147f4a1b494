/*
 * ParticleSpline reads Time as particle age and uses Before and After as Bezier handles.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    [DisallowMultipleComponent]
    public class ParticleSplineNode : MonoBehaviour
    {
        public Transform Before;
        public Transform After;
        
        public float Time;
    }
}
