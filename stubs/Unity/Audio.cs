// Stand-in for the Unity engine's audio: plain, lets the plug-in run; not the engine. Nothing is
// heard: a clip holds its samples, a source keeps its clip, settings and playing state, and a clip
// that does not loop ends after its length on the game clock.
using System;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2
    }

    public enum AudioSourceCurveType
    {
        CustomRolloff = 0
    }

    public class AudioClip : Object
    {
        private int m_Samples;
        private int m_Channels;
        private int m_Frequency;
        private float[] m_Data;

        private AudioClip()
        {
        }

        // Seconds: samples per channel over the frequency.
        public float length { get { return m_Frequency <= 0 ? 0f : (float)m_Samples / m_Frequency; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip { name = name, m_Samples = lengthSamples, m_Channels = channels, m_Frequency = frequency, m_Data = new float[lengthSamples * channels] };
        }

        // Writes interleaved samples from offsetSamples on; false when they do not fit.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0) return false;
            int start = offsetSamples * m_Channels;
            if (start + data.Length > m_Data.Length) return false;
            Array.Copy(data, 0, m_Data, start, data.Length);
            return true;
        }
    }

    public class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
    }

    public class AudioSource : Behaviour
    {
        private AudioClip m_Clip;
        private AudioMixerGroup m_OutputAudioMixerGroup;
        private AudioRolloffMode m_RolloffMode = AudioRolloffMode.Logarithmic;
        private AnimationCurve m_CustomRolloff;
        private bool m_IgnoreListenerPause;
        private bool m_Loop;
        private bool m_Mute;
        private bool m_PlayOnAwake = true;
        private float m_DopplerLevel = 1f;
        private float m_MaxDistance = 500f;
        private float m_MinDistance = 1f;
        private float m_Pitch = 1f;
        private float m_SpatialBlend;
        private float m_Spread;
        private float m_Volume = 1f;
        // Playing state: the clip position at m_PlayedAt on the game clock.
        private bool m_Playing;
        private float m_PlayedAt;
        private float m_StartPosition;

        public AudioClip clip { get { return m_Clip; } set { m_Clip = value; } }
        public AudioMixerGroup outputAudioMixerGroup { get { return m_OutputAudioMixerGroup; } set { m_OutputAudioMixerGroup = value; } }
        public AudioRolloffMode rolloffMode { get { return m_RolloffMode; } set { m_RolloffMode = value; } }
        public bool ignoreListenerPause { get { return m_IgnoreListenerPause; } set { m_IgnoreListenerPause = value; } }
        public bool mute { get { return m_Mute; } set { m_Mute = value; } }
        public bool playOnAwake { get { return m_PlayOnAwake; } set { m_PlayOnAwake = value; } }
        public float dopplerLevel { get { return m_DopplerLevel; } set { m_DopplerLevel = Math.Clamp(value, 0f, 5f); } }
        public float maxDistance { get { return m_MaxDistance; } set { m_MaxDistance = value; } }
        public float minDistance { get { return m_MinDistance; } set { m_MinDistance = Math.Max(0f, value); } }
        public float spatialBlend { get { return m_SpatialBlend; } set { m_SpatialBlend = Math.Clamp(value, 0f, 1f); } }
        public float spread { get { return m_Spread; } set { m_Spread = Math.Clamp(value, 0f, 360f); } }
        public float volume { get { return m_Volume; } set { m_Volume = Math.Clamp(value, 0f, 1f); } }

        public bool loop
        {
            get { return m_Loop; }
            set { time = time; m_Loop = value; }
        }

        public float pitch
        {
            get { return m_Pitch; }
            set { time = time; m_Pitch = Math.Clamp(value, -3f, 3f); }
        }

        // True from Play until Stop, or until a clip that does not loop has run out.
        public bool isPlaying
        {
            get
            {
                if (!m_Playing) return false;
                if (m_Loop) return true;
                float p = Position();
                if (p >= m_Clip.length || p < 0f)
                {
                    m_Playing = false;
                    m_StartPosition = 0f;
                }
                return m_Playing;
            }
        }

        // The playback position in seconds within the clip.
        public float time
        {
            get
            {
                if (m_Clip == null || !isPlaying) return m_StartPosition;
                float len = m_Clip.length;
                float p = Position();
                return m_Loop && len > 0f ? ((p % len) + len) % len : Math.Clamp(p, 0f, len);
            }
            set
            {
                float len = m_Clip == null ? 0f : m_Clip.length;
                m_StartPosition = Math.Clamp(value, 0f, len);
                m_PlayedAt = Time.time;
            }
        }

        private float Position()
        {
            return m_StartPosition + (Time.time - m_PlayedAt) * m_Pitch;
        }

        private void OnEnable()
        {
            if (m_PlayOnAwake && m_Clip != null) Play();
        }

        private void OnDisable()
        {
            m_Playing = false;
            m_StartPosition = 0f;
        }

        // A disabled source, or one without a clip, does not play.
        public void Play()
        {
            if (m_Clip == null || !isActiveAndEnabled) return;
            m_Playing = true;
            m_StartPosition = m_Pitch < 0f ? m_Clip.length : 0f;
            m_PlayedAt = Time.time;
        }

        public void Stop()
        {
            m_Playing = false;
            m_StartPosition = 0f;
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            m_CustomRolloff = curve;
        }

        // The engine's own curve (full volume falling to none) until one is set.
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type)
        {
            return m_CustomRolloff ?? new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
