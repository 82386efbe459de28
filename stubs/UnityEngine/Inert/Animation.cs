// Stand-in for Unity's legacy Animation, AnimationState, AnimationClip and AnimationEvent (stubs/UnityEngine): nothing moves; a played state runs on game time for its clip's length, so isPlaying ends as in Unity.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Loop = 2, ClampForever = 8 }

    public enum AnimationBlendMode { Blend = 0 }

    public class AnimationEvent
    {
        public string functionName;
        public int intParameter;
        public float time;
    }

    public class AnimationClip : Object
    {
        [SerializeField] private float m_Length;
        [SerializeField] private WrapMode m_WrapMode;
        /// <summary>
        /// Events are only stored; Unity calls each event's functionName on the object when
        /// playback passes its time, but nothing here invokes them.
        /// </summary>
        [SerializeField] private AnimationEvent[] m_Events = new AnimationEvent[0];

        public float length { get { return m_Length; } set { m_Length = value; } }

        public WrapMode wrapMode { get { return m_WrapMode; } set { m_WrapMode = value; } }

        public AnimationEvent[] events { get { return (AnimationEvent[])m_Events.Clone(); } set { m_Events = (AnimationEvent[])value.Clone(); } }
    }

    public class AnimationState
    {
        private readonly Animation m_animation;
        private bool m_enabled;
        private float m_time, m_timeSetAt;
        private WrapMode m_wrapMode;

        internal AnimationState(Animation animation, AnimationClip clip)
        {
            m_animation = animation;
            this.clip = clip;
            m_wrapMode = clip.wrapMode;
        }

        public AnimationClip clip { get; }
        public string name => clip.name;
        public float length => clip.length;
        public float speed { get; set; } = 1f;
        public float weight { get; set; }
        public int layer { get; set; }
        public AnimationBlendMode blendMode { get; set; }

        public WrapMode wrapMode
        {
            get { return m_wrapMode == WrapMode.Default ? m_animation.wrapMode : m_wrapMode; }
            set { m_wrapMode = value; }
        }

        public float time
        {
            get { return m_enabled ? m_time + (Time.time - m_timeSetAt) * speed : m_time; }
            set { m_time = value; m_timeSetAt = Time.time; }
        }

        public bool enabled
        {
            get { return m_enabled; }
            set { m_time = time; m_timeSetAt = Time.time; m_enabled = value; }
        }

        internal bool playing
        {
            get
            {
                if (!m_enabled) return false;
                if (wrapMode == WrapMode.Loop || wrapMode == WrapMode.ClampForever) return true;
                if (time < length) return true;
                enabled = false;
                return false;
            }
        }
    }

    public class Animation : Behaviour, IEnumerable
    {
        [SerializeField] private AnimationClip m_Animation;
        [SerializeField] private AnimationClip[] m_Animations = new AnimationClip[0];
        [SerializeField] private WrapMode m_WrapMode;
        private readonly List<AnimationState> m_states = new List<AnimationState>();

        public AnimationClip clip { get { return m_Animation; } set { m_Animation = value; } }

        public WrapMode wrapMode { get { return m_WrapMode; } set { m_WrapMode = value; } }

        public bool isPlaying => states.Any(state => state.playing);

        public AnimationState this[string name] => states.FirstOrDefault(state => state.name == name);

        public AnimationClip GetClip(string name) { return this[name]?.clip; }

        public bool Play() { return m_Animation != null && Play(m_Animation.name); }

        public bool Play(string animation)
        {
            AnimationState played = this[animation];
            if (played == null) return false;
            foreach (AnimationState state in states.Where(state => state.layer == played.layer)) state.enabled = false;
            played.time = 0f;
            played.weight = 1f;
            played.enabled = true;
            return true;
        }

        /// <summary>
        /// fadeLength is ignored and the weight jumps to targetWeight, while Unity fades it over
        /// fadeLength seconds.
        /// </summary>
        public void Blend(string animation, float targetWeight, float fadeLength)
        {
            AnimationState state = this[animation];
            if (state == null) return;
            state.weight = targetWeight;
            if (!state.enabled) { state.time = 0f; state.enabled = true; }
        }

        public void Stop()
        {
            foreach (AnimationState state in states) stop(state);
        }

        public void Stop(string name)
        {
            AnimationState state = this[name];
            if (state != null) stop(state);
        }

        /// <summary>
        /// Empty here; Unity applies the current state of every enabled animation to the object.
        /// </summary>
        public void Sample()
        {
        }

        public IEnumerator GetEnumerator() { return states.GetEnumerator(); }

        private static void stop(AnimationState state)
        {
            state.enabled = false;
            state.time = 0f;
        }

        private List<AnimationState> states
        {
            get
            {
                if (m_states.Count == 0)
                {
                    foreach (AnimationClip clip in m_Animations.Append(m_Animation))
                        if (clip != null && !m_states.Any(state => state.name == clip.name)) m_states.Add(new AnimationState(this, clip));
                }
                return m_states;
            }
        }
    }
}
