// Engine stand-in: a sound source. There is no audio device: it keeps its settings, and while "playing" its time
// runs until the clip's length (a looping clip runs until stopped).
namespace UnityEngine
{
    public sealed class AudioSource : Behaviour
    {
        float m_Time;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }
        public bool isPlaying { get; private set; }

        public float time
        {
            get => m_Time;
            set => m_Time = clip == null ? 0f : Mathf.Clamp(value, 0f, clip.length);
        }

        public void Play()
        {
            if (clip == null) return;
            isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = false;
            m_Time = 0f;
        }

        void Update()
        {
            if (!isPlaying || clip == null) return;
            m_Time += Time.deltaTime * Mathf.Abs(pitch);
            if (m_Time < clip.length) return;
            if (loop && clip.length > 0f) m_Time %= clip.length;
            else Stop();
        }
    }
}
