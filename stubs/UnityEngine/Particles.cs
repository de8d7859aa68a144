// Stand-in for the Unity engine (UnityEngine): ParticleSystem, its modules, Particle and ParticleSystemRenderer.
// Nothing is simulated: settings and set particles are held, play state is read lazily from Time.time.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class ParticleSystem : Component
    {
        float m_Duration = 5f, m_SimulationSpeed = 1f;
        bool m_Loop = true;
        int m_MaxParticles = 1000;
        MinMaxCurve m_StartSpeed = 5f, m_RateOverTime = 10f;
        Mesh m_ShapeMesh;
        Vector3 m_ShapeScale = Vector3.one;
        [NonSerialized] bool m_Playing;
        [NonSerialized] float m_PlayTime;
        [NonSerialized] List<Particle> m_Particles;

        List<Particle> Alive => m_Particles ??= new List<Particle>();

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        /// <summary>True from Play until main.duration (scaled by simulationSpeed) has run out, unless looping, or until Stop.</summary>
        public bool isPlaying => m_Playing && (m_Loop || (Time.time - m_PlayTime) * m_SimulationSpeed < m_Duration);

        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this };

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
                if (!ps.isPlaying) { ps.m_Playing = true; ps.m_PlayTime = Time.time; }
        }

        public void Stop(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) ps.m_Playing = false;
        }

        public void Clear(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) ps.Alive.Clear();
        }

        /// <summary>
        /// Particles set here are only stored: they never move, age or die. Unity would go on
        /// simulating them on later frames.
        /// </summary>
        public void SetParticles(Particle[] particles, int size = -1)
        {
            if (size < 0 || size > particles.Length) size = particles.Length;
            Alive.Clear();
            for (int i = 0; i < size && i < m_MaxParticles; i++) Alive.Add(particles[i]);
        }

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem owner) { s = owner; }
            public float duration { get => s.m_Duration; set => s.m_Duration = value; }
            public bool loop { get => s.m_Loop; set => s.m_Loop = value; }
            public MinMaxCurve startSpeed { get => s.m_StartSpeed; set => s.m_StartSpeed = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem owner) { s = owner; }
            public MinMaxCurve rateOverTime { get => s.m_RateOverTime; set => s.m_RateOverTime = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem owner) { s = owner; }
            public Mesh mesh { get => s.m_ShapeMesh; set => s.m_ShapeMesh = value; }
            public Vector3 scale { get => s.m_ShapeScale; set => s.m_ShapeScale = value; }
        }

        /// <summary>
        /// Only constant values are held. Unity's MinMaxCurve also has a mode, curves and a curve
        /// multiplier, none of which exist here.
        /// </summary>
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct Particle
        {
            public Vector3 position, rotation3D, startSize3D;
            public Color32 startColor;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer { }
}
