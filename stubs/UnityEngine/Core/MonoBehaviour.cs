// Stand-in for Unity's UnityEngine.MonoBehaviour (stubs/UnityEngine/Core): messages by reflection (see Engine), Invoke, coroutines.
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;

        public void Invoke(string methodName, float time) { Engine.AddInvoke(this, methodName, time); }
        public void CancelInvoke(string methodName) { Engine.s_invokes.RemoveAll(i => i.m_owner == this && i.m_method == methodName); }
        public bool IsInvoking(string methodName) { return Engine.s_invokes.Exists(i => i.m_owner == this && i.m_method == methodName); }

        public Coroutine StartCoroutine(IEnumerator routine) { return Engine.StartCoroutine(this, routine, null); }

        public Coroutine StartCoroutine(string methodName)
        {
            var method = Engine.FindMethod(GetType(), methodName, 0);
            if (method == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
            return Engine.StartCoroutine(this, (IEnumerator)method.Invoke(this, null), methodName);
        }

        public void StopCoroutine(IEnumerator routine) { Engine.StopCoroutines(c => c.m_owner == this && c.m_root == routine); }
        public void StopCoroutine(string methodName) { Engine.StopCoroutines(c => c.m_owner == this && c.m_methodName == methodName); }
        public void StopAllCoroutines() { Engine.StopCoroutines(c => c.m_owner == this); }

        public static void print(object message) { Debug.Log(message); }
    }
}
