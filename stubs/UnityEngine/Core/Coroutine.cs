// Stand-in for Unity's coroutine types (stubs/UnityEngine/Core): Coroutine, YieldInstruction, WaitForSeconds, WaitForEndOfFrame, WaitWhile.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitWhile : IEnumerator
    {
        readonly Func<bool> m_predicate;
        public WaitWhile(Func<bool> predicate) { m_predicate = predicate; }
        public object Current => null;
        public bool MoveNext() { return m_predicate(); }
        public void Reset() { }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_root;
        internal string m_methodName;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal float m_resumeTime;
        internal int m_yieldFrame;
        internal bool m_done;

        internal bool Ready(bool endOfFrame)
        {
            if (m_wait is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame) return false;
            if (m_wait is WaitForSeconds) return Time.time >= m_resumeTime;
            if (m_wait is Coroutine other) return other.m_done;
            return Time.frameCount > m_yieldFrame;
        }

        // Runs the routine up to its next yield; a yielded IEnumerator runs nested at once, as Unity does.
        internal void Step()
        {
            while (m_stack.Count > 0)
            {
                var routine = m_stack.Peek();
                bool moved;
                try { moved = routine.MoveNext(); }
                catch (Exception e) { Engine.Report(e); moved = false; m_stack.Clear(); }
                if (m_done) return;
                if (!moved) { if (m_stack.Count > 0) m_stack.Pop(); continue; }
                m_wait = routine.Current;
                if (m_wait is IEnumerator nested) { m_stack.Push(nested); continue; }
                m_yieldFrame = Time.frameCount;
                if (m_wait is WaitForSeconds wait) m_resumeTime = Time.time + wait.m_seconds;
                return;
            }
            m_done = true;
            Engine.Finished(this);
        }
    }
}
