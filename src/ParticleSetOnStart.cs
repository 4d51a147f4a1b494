/*
 * On Start, rewrites the particles already alive in the assigned ParticleSystem. It can randomize
 * remaining lifetime, scale velocity by a random factor and override start color, then it removes
 * this component so the work runs once.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class ParticleSetOnStart : MonoBehaviour
    {
        public ParticleSystem ParticleSystem;

        public bool LifetimeAffected;
        public float LifetimeMin;
        public float LifetimeMax;

        public bool VelocityMultiplierAffected;
        public float VelocityMultiplierMin;
        public float VelocityMultiplierMax;

        public bool ColorAffected;
        public Color ColorOverride;

        public void Start()
        {

            if (ParticleSystem != null)
            {
                // The array is sized to the count at Start, so only particles emitted before this
                // point are changed.
                ParticleSystem.Particle[] particles = new ParticleSystem.Particle[ParticleSystem.particleCount];

                ParticleSystem.GetParticles(particles);

                for (int i =0; i < particles.Length; i++)
                {
                    if (LifetimeAffected)
                    {
                        particles[i].remainingLifetime = UnityEngine.Random.Range(LifetimeMin, LifetimeMax);
                    }

                    if (VelocityMultiplierAffected)
                    {
                        // Each particle draws its own factor. For example, a velocity of (0, 2, 0)
                        // with a factor of 1.5 becomes (0, 3, 0).
                        particles[i].velocity = particles[i].velocity * UnityEngine.Random.Range(VelocityMultiplierMin, VelocityMultiplierMax);
                    }

                    if (ColorAffected)
                    {
                        particles[i].startColor = ColorOverride;
                    }
                }

                ParticleSystem.SetParticles(particles, particles.Length);
            }

            Destroy(this);
        }
    }
}
