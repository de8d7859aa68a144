// Stand-in for the Unity engine (UnityEngine): AudioClip, AudioSource and Animator. No sound is made and no
// animation runs: a source keeps its play position from Time.unscaledTime (audio ignores timeScale), an Animator records its state.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        float m_Pitch = 1f;
        // m_From: position when the current run began at m_At; m_Cue: where the next Play starts.
        [NonSerialized] bool m_Playing;
        [NonSerialized] float m_From, m_At, m_Cue;

        static float Now => Time.unscaledTime;
        float Raw => m_From + (Now - m_At) * m_Pitch;

        void Refresh()
        {
            if (m_Playing && !loop && (clip == null || Raw >= clip.length)) { m_Playing = false; m_Cue = 0f; }
        }

        /// <summary>True from Play until Stop or until the clip's length has played (scaled by pitch) unless looping.</summary>
        public bool isPlaying { get { Refresh(); return m_Playing; } }

        public float time
        {
            get
            {
                Refresh();
                if (m_Playing) return loop && clip != null && clip.length > 0f ? Raw % clip.length : Raw;
                return m_Cue;
            }
            set { m_Cue = value; if (m_Playing) { m_From = value; m_At = Now; } }
        }

        public float pitch
        {
            get => m_Pitch;
            set { Refresh(); if (m_Playing) { m_From = Raw; m_At = Now; } m_Pitch = value; }
        }

        public void Play()
        {
            if (clip == null) return;
            m_Playing = true; m_From = m_Cue; m_Cue = 0f; m_At = Now;
        }

        public void Stop() { m_Playing = false; m_Cue = 0f; }
    }

    public sealed class Animator : Behaviour
    {
        /// <summary>The state last started by Play (stand-in only; Unity has no such member).</summary>
        [field: NonSerialized] public string currentStateName { get; private set; }
        [field: NonSerialized] public float currentNormalizedTime { get; private set; }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            currentStateName = stateName;
            currentNormalizedTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
        }
    }
}
