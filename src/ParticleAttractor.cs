/*
 * Pulls a particle system's live particles toward a target each frame. The goal is the target
 * point itself or, when TargetRadius is non-zero, the nearest point on a ring around it whose axis
 * runs from the target toward the system. Update copies particles into a reused buffer, adds a
 * spring and a damping term to each velocity, and writes them back. Particles that come within
 * TargetDistanceMin are ended.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
  public class ParticleAttractor : MonoBehaviour
  {
    public ParticleSystem ParticleSystem;
    public Transform Target;
    public float TargetRadius;
    public float SpringConstantMin;
    public float SpringConstantMax;
    public float DampingMin;
    public float DampingMax;
    public float TargetDistanceMin;
    public bool SizeAsMass;
    private ParticleSystem.Particle[] particles;

    private void Start()
    {
      this.Initialize();
    }

    public void Initialize()
    {
      if ((Object) this.ParticleSystem == (Object) null)
        return;
      // The buffer only grows, and only when it is smaller than maxParticles.
      if (this.particles == null || this.particles.Length < this.ParticleSystem.main.maxParticles)
        this.particles = new ParticleSystem.Particle[this.ParticleSystem.main.maxParticles];
    }

    public void Update()
    {
      if (!this.ParticleSystem.ExistsInScene<ParticleSystem>())
        return;
      Rng random = new Rng(0U);
      int count;
      if ((count = this.ParticleSystem.GetParticles(this.particles)) <= 0)
        return;
      if (Mathf.Approximately(this.TargetRadius, 0.0f))
      {
        for (int index = 0; index < count; ++index)
          this.UpdateParticle(random, ref this.particles[index], this.Target.position);
      }
      else
      {
        Vector3 circleNormal = this.ParticleSystem.transform.position - this.Target.position;
        for (int index = 0; index < count; ++index)
        {
          Vector3 targetPosition = ParticleAttractor.PointClosestToCircle(this.Target.position, circleNormal.normalized, this.TargetRadius, this.particles[index].position);
          this.UpdateParticle(random, ref this.particles[index], targetPosition);
        }
      }
      this.ParticleSystem.SetParticles(this.particles, count);
    }

    private void UpdateParticle(Rng rng, ref ParticleSystem.Particle particle, Vector3 targetPosition)
    {
      // Local-space particles store positions relative to the system, so the world target is
      // converted to match.
      if (this.ParticleSystem.main.simulationSpace == ParticleSystemSimulationSpace.Local)
        targetPosition = this.ParticleSystem.transform.InverseTransformPoint(targetPosition);
      Vector3 offset = particle.position - targetPosition;
      if ((double) offset.sqrMagnitude > (double) this.TargetDistanceMin * (double) this.TargetDistanceMin)
      {
        float springConstant = ParticleAttractor.RandomRange(rng, particle.randomSeed, this.SpringConstantMin, this.SpringConstantMax);
        // A pull proportional to distance from the target, scaled by frame time.
        Vector3 springForce = (-offset * springConstant) * Time.deltaTime;
        float damping = ParticleAttractor.RandomRange(rng, particle.randomSeed, this.DampingMin, this.DampingMax);
        Vector3 dampingForce = (-particle.velocity * damping) * Time.deltaTime;
        particle.velocity += springForce;
        // A damping step longer than the velocity would reverse it. For example, speed 1 with
        // damping 3 and deltaTime 0.5 gives a step of 1.5, so the velocity is zeroed instead.
        if ((double) particle.velocity.sqrMagnitude < (double) dampingForce.sqrMagnitude)
          particle.velocity = Vector3.zero;
        else
          particle.velocity += dampingForce;
      }
      else
        particle.remainingLifetime = 0.0f;
    }

    private static Vector3 PointClosestToCircle(
      Vector3 circleCenter,
      Vector3 circleNormal,
      float circleRadius,
      Vector3 p)
    {
      Vector3 offset = p - circleCenter;
      // Removes the component of p's offset along the normal, leaving its direction within the
      // circle's plane. With the centre at the origin, normal (0,0,1), radius 2 and p (3,4,5), b
      // is (3,4,0) and the result is (1.2,1.6,0).
      Vector3 b = offset - circleNormal * Vector3.Dot(circleNormal, offset);
      // A point on the axis has no in-plane direction, so a perpendicular is made by crossing the
      // normal with up or right.
      if (b == Vector3.zero)
        b = (double) Mathf.Abs(circleNormal.x) >= (double) Mathf.Abs(circleNormal.y) ? Vector3.Cross(circleNormal, Vector3.up) : Vector3.Cross(circleNormal, Vector3.right);
      return b * circleRadius / b.magnitude + circleCenter;
    }

    private static float RandomRange(Rng rng, uint seed, float min, float max)
    {
      // Reseeded from the particle's own randomSeed before each draw, so the value is keyed to
      // that particle rather than to the order of draws.
      rng.seed = seed;
      return min + rng.GenerateSingle(max - min);
    }
  }
}
