// Stand-in for Unity's AudioSource and AudioClip (stubs/UnityEngine): nothing is heard; a playing source runs on game time for its clip's length.
using System;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        [SerializeField] private float m_Length;

        public float length { get { return m_Length; } set { m_Length = value; } }
    }

    public class AudioSource : Behaviour
    {
        [SerializeField] private AudioClip m_audioClip;
        [NonSerialized] private float? m_playStartedAt;

        public AudioClip clip { get { return m_audioClip; } set { m_audioClip = value; } }

        public float time => isPlaying ? Time.time - m_playStartedAt.Value : 0f;

        public bool isPlaying => m_playStartedAt.HasValue && m_audioClip != null && Time.time - m_playStartedAt.Value < m_audioClip.length;

        public void Play() { m_playStartedAt = Time.time; }

        public void Stop() { m_playStartedAt = null; }
    }
}
