// Engine stand-in: a particle system. Nothing is simulated or emitted: it keeps its settings and the particles the
// code sets with SetParticles.
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public sealed class ParticleSystem : Component
    {
        Particle[] m_Particles = new Particle[0];
        internal int m_MaxParticles = 1000;
        internal ParticleSystemSimulationSpace m_SimulationSpace;
        internal MinMaxGradient m_StartColor = new MinMaxGradient(Color.white);
        internal bool m_ColorBySpeedEnabled;
        internal MinMaxGradient m_ColorBySpeed = new MinMaxGradient(Color.white);

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public uint randomSeed { get; set; }
        }

        // A gradient setting given as one colour or two (the gradients themselves are not kept).
        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this() { this.color = color; colorMin = color; colorMax = color; }

            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        // Module handles: writing through a copy changes the system.
        public struct MainModule
        {
            readonly ParticleSystem m_System;
            internal MainModule(ParticleSystem system) { m_System = system; }

            public int maxParticles { get => m_System.m_MaxParticles; set => m_System.m_MaxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => m_System.m_SimulationSpace; set => m_System.m_SimulationSpace = value; }
            public MinMaxGradient startColor { get => m_System.m_StartColor; set => m_System.m_StartColor = value; }
        }

        public struct ColorBySpeedModule
        {
            readonly ParticleSystem m_System;
            internal ColorBySpeedModule(ParticleSystem system) { m_System = system; }

            public bool enabled { get => m_System.m_ColorBySpeedEnabled; set => m_System.m_ColorBySpeedEnabled = value; }
            public MinMaxGradient color { get => m_System.m_ColorBySpeed; set => m_System.m_ColorBySpeed = value; }
        }

        public MainModule main => new MainModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);

        public bool isPlaying { get; private set; }
        public int particleCount => m_Particles.Length;

        public void Play()
        {
            isPlaying = true;
            foreach (ParticleSystem child in Children()) child.isPlaying = true;
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            // With StopEmitting the particles stay until they are cleared, since nothing ages them
            // here, whereas in Unity they live out their remaining lifetime.
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) m_Particles = new Particle[0];
            if (withChildren) foreach (ParticleSystem child in Children()) child.Stop(false, stopBehavior);
        }

        ParticleSystem[] Children() => Array.FindAll(GetComponentsInChildren<ParticleSystem>(true), p => p != this);

        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, m_Particles.Length);
            Array.Copy(m_Particles, particles, n);
            return n;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            size = Math.Min(Math.Min(size, particles.Length), m_MaxParticles);
            m_Particles = new Particle[Math.Max(0, size)];
            Array.Copy(particles, m_Particles, m_Particles.Length);
        }
    }
}
