// Stand-in for Unity's Animator (stubs/UnityEngine): keeps the parameters the code sets and the state last played; there is no controller or state machine, so no transition ever runs.
// The one clip its controller would play is named in the prefab: enabling the Animator plays it on game time, and each of its events goes to the GameObject once.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        internal object value;
    }

    public struct AnimatorStateInfo
    {
        private readonly string m_name;

        internal AnimatorStateInfo(string name) { m_name = name; }

        public bool IsName(string name) { return m_name == name; }
    }

    public class Animator : Behaviour
    {
        private static readonly List<string> s_hashedNames = new List<string>();
        private readonly List<AnimatorControllerParameter> m_parameters = new List<AnimatorControllerParameter>();
        private string m_stateName;
        [SerializeField] private AnimationClip m_Clip;
        private float m_playedAt;
        private int m_eventsSent;

        public static int StringToHash(string name)
        {
            if (!s_hashedNames.Contains(name)) s_hashedNames.Add(name);
            return s_hashedNames.IndexOf(name) + 1;
        }

        public bool isInitialized => isActiveAndEnabled;

        public int layerCount => 1;

        // The parameters are those that the code has set so far.
        public AnimatorControllerParameter[] parameters => m_parameters.ToArray();

        public void SetTrigger(string name) { set(name, AnimatorControllerParameterType.Trigger, true); }

        public void ResetTrigger(string name) { set(name, AnimatorControllerParameterType.Trigger, false); }

        public void SetBool(string name, bool value) { set(name, AnimatorControllerParameterType.Bool, value); }

        public bool GetBool(string name) { return m_parameters.FirstOrDefault(parameter => parameter.name == name)?.value as bool? ?? false; }

        public void SetFloat(int id, float value) { set(s_hashedNames[id - 1], AnimatorControllerParameterType.Float, value); }

        public void Play(string stateName) { m_stateName = stateName; }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { return new AnimatorStateInfo(m_stateName); }

        public bool IsInTransition(int layerIndex) { return false; }

        private void OnEnable()
        {
            m_playedAt = Time.time;
            m_eventsSent = 0;
        }

        // Unity's animation update (after Update): the events whose time has come, in time order, as SendMessage(functionName, intParameter).
        internal void SendClipEvents()
        {
            if (m_Clip == null) return;
            AnimationEvent[] events = m_Clip.events.OrderBy(clipEvent => clipEvent.time).ToArray();
            while (m_on && m_eventsSent < events.Length && events[m_eventsSent].time <= Time.time - m_playedAt)
            {
                AnimationEvent clipEvent = events[m_eventsSent++];
                foreach (MonoBehaviour behaviour in gameObject.GetComponents<MonoBehaviour>()) Engine.Send(behaviour, clipEvent.functionName, clipEvent.intParameter, true);
            }
        }

        private void set(string name, AnimatorControllerParameterType type, object value)
        {
            AnimatorControllerParameter parameter = m_parameters.FirstOrDefault(existing => existing.name == name);
            if (parameter == null) m_parameters.Add(parameter = new AnimatorControllerParameter { name = name, type = type });
            parameter.value = value;
        }
    }
}
