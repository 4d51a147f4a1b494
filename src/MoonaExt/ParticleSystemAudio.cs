using BrisaTec;
using Moona;
using UnityEngine;

namespace MoonaExt
{
  /// <summary>
  /// Plugin for Unity ParticleSystem class that allows playing a sound on particle spawn and on particle death.
  /// Name of the component does not reflect the fact that it is Moona MSound that actually plays the sound.
  /// Usage: add this component to some Unity ParticleSystem.
  /// </summary>
  [RequireComponent(typeof(ParticleSystem))]
  public class ParticleSystemAudio : MonoBehaviour
  {
    public MSound ParticleSpawnSound;
    public MSound ParticleDeathSound;

    private bool SpawnPlay2d = true;
    private bool DeathPlay2d = true;

    ParticleSystem myParticleSystem;

    void Awake()
    {
      myParticleSystem = GetComponent<ParticleSystem>();
      if (null == myParticleSystem)
      {
        Debug.LogError("ParticleSystemAudio: missing ParticleSystem!", this);
      }
    }

    /// <summary>
    /// Starts at zero, so particles already alive on the first frame are not counted as dead.
    /// </summary>
    int prevFrameParticleCount;

    ParticleSystem.Particle[] particleBuffer;

    void LateUpdate()
    {
      if (null == myParticleSystem)
        return;

      int numNewParticles = computeCountOfParticlesSpawnedThisFrame();
      // Particles alive last frame plus those spawned, minus those alive now: 10 before, 3
      // spawned, 11 now gives 2 dead.
      int numDeadParticles = prevFrameParticleCount + numNewParticles - myParticleSystem.particleCount;
      prevFrameParticleCount = myParticleSystem.particleCount;

      // At most one sound per frame, however many particles spawned or died.
      if (numNewParticles > 0)
      {
        if (this.SpawnPlay2d)
        {
          ParticleSpawnSound?.Play2D(0.0f, -1F, 1.0F, 0.0F);
        }
        else
        {
          ParticleSpawnSound?.Play(this.transform);
        }

      }

      if (numDeadParticles > 0)
      {
        if (this.DeathPlay2d)
        {
          ParticleDeathSound?.Play2D(0.0f, -1F, 1.0F, 0.0F);
        }
        else
        {
          ParticleDeathSound?.Play(this.transform);
        }
      }
    }

    int computeCountOfParticlesSpawnedThisFrame()
    {
      int numParticles = myParticleSystem.particleCount;
      // The buffer only grows and is reused, so frames rarely allocate.
      if (null == particleBuffer || particleBuffer.Length < numParticles)
        particleBuffer = new ParticleSystem.Particle[numParticles];
      myParticleSystem.GetParticles(particleBuffer);
      int count = 0;
      for (int i = 0; i < numParticles; ++i)
      {
        var lifetime = particleBuffer[i];
        // A particle counts as new when its age is at most this frame's delta time.
        if (lifetime.startLifetime - lifetime.remainingLifetime <= Time.deltaTime)
          ++count;
      }

      return count;
    }

  }
}
