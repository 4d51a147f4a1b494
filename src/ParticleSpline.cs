using UnityEngine;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [RequireComponent(typeof (ParticleSystem))]
    [DisallowMultipleComponent]
    [ExecuteInEditMode]
    public class ParticleSpline : MonoBehaviour
    {
        public List<ParticleSplineNode> Nodes;

        private ParticleSystem ParticleSystem;
        private ParticleSystem.Particle[] Particles;


        // Use this for initialization
        void Start()
        {
            ParticleSystem = GetComponent<ParticleSystem>();
        }

        // Update is called once per frame
        void Update()
        {
            if (Nodes != null && Nodes.Count > 1 && ParticleSystem != null)
            {
                // Reallocate the particle system is the max particle count was changed
                if (Particles == null || Particles.Length < ParticleSystem.main.maxParticles)
                {
                    // Grows the array only when it is too small. It never shrinks.
                    Particles = new ParticleSystem.Particle[ParticleSystem.main.maxParticles];
                }

                // Get all the particles
                int count = ParticleSystem.GetParticles(Particles);

                for (int i = 0; i < count; ++i)
                {
                    // Solve for the particle life first

                    // Flush the particle if it's lifetime is more than the splin's lifetime
                    Particles[i].remainingLifetime = Mathf.Min(Particles[i].remainingLifetime, Nodes[Nodes.Count - 1].Time);

                    // Calculate the lifetime of that particle so far, kind of the inverse of the remainingLifetime value
                    float currentLifetime = Mathf.Min(Particles[i].startLifetime, Nodes[Nodes.Count - 1].Time) - Particles[i].remainingLifetime;

                    // Search for it's current node between?
                    int foundIndex = 0;
                    // This picks the segment whose end Time is the first one at or above the
                    // particle's age. It stops at the last segment, so the index never runs past
                    // Nodes.Count - 2.
                    while (foundIndex < Nodes.Count - 2 && Nodes[foundIndex + 1] != null && currentLifetime > Nodes[foundIndex + 1].Time)
                    {
                        ++foundIndex;
                    }

                    // Get the interpolated time for this current particle
                    float t = (currentLifetime - Nodes[foundIndex].Time) / (Nodes[foundIndex + 1].Time - Nodes[foundIndex].Time);

                    // Local-space particles need the node positions converted into this
                    // transform's space.
                    if (ParticleSystem.main.simulationSpace == ParticleSystemSimulationSpace.Local)
                    {
                        // Set the new position
                        Particles[i].position =
                            Util.Bezier.Bezier3(t, 
                                                transform.InverseTransformPoint(Nodes[foundIndex].transform.position), 
                                                transform.InverseTransformPoint(Nodes[foundIndex].After.transform.position), 
                                                transform.InverseTransformPoint(Nodes[foundIndex + 1].Before.transform.position),
                                                transform.InverseTransformPoint(Nodes[foundIndex + 1].transform.position));
                    }
                    else
                    {
                        // Set the new position
                        Particles[i].position =
                            Util.Bezier.Bezier3(t,
                                Nodes[foundIndex].transform.position,
                                Nodes[foundIndex].After.transform.position,
                                Nodes[foundIndex + 1].Before.transform.position,
                                Nodes[foundIndex + 1].transform.position);
                    }
                }

                // Reset the particles
                ParticleSystem.SetParticles(Particles, count);
            }
        }
    }
}
