// Stand-in for the Unity engine (UnityEngine): ParticleSystem, its modules, Particle and ParticleSystemRenderer.
// Nothing is simulated: settings and set particles are held, play state is read lazily from Time.time.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class ParticleSystem : Component
    {
        float m_Duration = 5f, m_SimulationSpeed = 1f, m_ShapeRadius = 1f;
        bool m_Loop = true, m_EmissionEnabled = true, m_ShapeEnabled = true;
        int m_MaxParticles = 1000;
        MinMaxCurve m_StartSpeed = 5f, m_StartSize = 1f, m_StartLifetime = 5f, m_RateOverTime = 10f;
        MinMaxGradient m_StartColor = Color.white;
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
        public bool isStopped => !isPlaying;
        public int particleCount => Alive.Count;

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

        public void Emit(int count)
        {
            for (int i = 0; i < count && Alive.Count < m_MaxParticles; i++)
            {
                Particle p = new Particle { position = transform.position, velocity = transform.forward * m_StartSpeed.constant,
                    startColor = m_StartColor.color, startSize = m_StartSize.constant, startLifetime = m_StartLifetime.constant };
                p.remainingLifetime = p.startLifetime;
                Alive.Add(p);
            }
        }

        public void SetParticles(Particle[] particles, int size = -1)
        {
            if (size < 0 || size > particles.Length) size = particles.Length;
            Alive.Clear();
            for (int i = 0; i < size && i < m_MaxParticles; i++) Alive.Add(particles[i]);
        }

        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, Alive.Count);
            Alive.CopyTo(0, particles, 0, n);
            return n;
        }

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem owner) { s = owner; }
            public float duration { get => s.m_Duration; set => s.m_Duration = value; }
            public bool loop { get => s.m_Loop; set => s.m_Loop = value; }
            public MinMaxGradient startColor { get => s.m_StartColor; set => s.m_StartColor = value; }
            public MinMaxCurve startSize { get => s.m_StartSize; set => s.m_StartSize = value; }
            public MinMaxCurve startSpeed { get => s.m_StartSpeed; set => s.m_StartSpeed = value; }
            public MinMaxCurve startLifetime { get => s.m_StartLifetime; set => s.m_StartLifetime = value; }
            public float simulationSpeed { get => s.m_SimulationSpeed; set => s.m_SimulationSpeed = value; }
            public int maxParticles { get => s.m_MaxParticles; set => s.m_MaxParticles = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem owner) { s = owner; }
            public bool enabled { get => s.m_EmissionEnabled; set => s.m_EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.m_RateOverTime; set => s.m_RateOverTime = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem owner) { s = owner; }
            public bool enabled { get => s.m_ShapeEnabled; set => s.m_ShapeEnabled = value; }
            public Mesh mesh { get => s.m_ShapeMesh; set => s.m_ShapeMesh = value; }
            public Vector3 scale { get => s.m_ShapeScale; set => s.m_ShapeScale = value; }
            public float radius { get => s.m_ShapeRadius; set => s.m_ShapeRadius = value; }
        }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Particle
        {
            public Vector3 position, velocity, rotation3D, startSize3D;
            public Color32 startColor;
            public float startLifetime, remainingLifetime;
            public float rotation { get => rotation3D.z; set => rotation3D = new Vector3(0f, 0f, value); }
            public float startSize { get => startSize3D.x; set => startSize3D = new Vector3(value, value, value); }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer { }
}
