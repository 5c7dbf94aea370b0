// Stand-in for UnityEngine.AudioSource, AudioClip and AudioListener, written for this project: no sound
// is made; a source holds its settings and plays a clip for the clip's length (unscaled time) unless looped.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        /// <summary>A silent clip of lengthSamples / frequency seconds (how a test makes a clip to play).</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, length = frequency > 0 ? (float)lengthSamples / frequency : 0f };
    }

    public sealed class AudioListener : Behaviour
    {
        /// <summary>The mixed output: silence, as no sound is made.</summary>
        public static void GetOutputData(float[] samples, int channel) => System.Array.Clear(samples);
    }

    [CopiedOnInstantiate]
    public sealed class AudioSource : Behaviour
    {
        bool m_Playing;
        float m_StartedAt;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }

        /// <summary>False once a clip that does not loop has run its length (at the current pitch).</summary>
        public bool isPlaying => m_Playing && clip && (loop || (Time.unscaledTime - m_StartedAt) * Mathf.Abs(pitch) < clip.length);

        public void Play()
        {
            if (!isActiveAndEnabled || !clip) return;
            m_Playing = true;
            m_StartedAt = Time.unscaledTime;
        }
        public void Stop() => m_Playing = false;

        void OnEnable() { if (playOnAwake) Play(); }
        void OnDisable() => Stop();
    }
}
