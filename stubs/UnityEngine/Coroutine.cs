// Stand-in for the Unity engine: Coroutine and the yield instructions (WaitForSeconds waits game time, WaitForSecondsRealtime
// real time, null or any other value one frame; a nested IEnumerator runs inside its parent).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_until = -1f;
        private readonly float m_waitTime;
        public WaitForSecondsRealtime(float time) { m_waitTime = time; }

        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0f) m_until = Time.realtimeSinceStartup + m_waitTime;
                if (Time.realtimeSinceStartup < m_until) return true;
                m_until = -1f;
                return false;
            }
        }
    }

    // Every operation here completes at once.
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Unity's AsyncOperation stays unfinished while its work runs and offers isDone, progress,
        /// allowSceneActivation and a completed event; here there is only this internal flag, which
        /// Coroutine.IsWaiting reads to decide whether a yielding coroutine keeps waiting.
        /// </summary>
        internal bool m_isDone = true;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_root;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        internal int m_lastStepFrame = -1;
        private float m_resumeAt = float.NegativeInfinity;
        private object m_waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_root = routine;
            m_stack.Push(routine);
        }

        internal void Stop()
        {
            m_done = true;
            m_stack.Clear();
        }

        internal bool IsWaiting()
        {
            if (Time.time < m_resumeAt) return true;
            if (m_waitFor is Coroutine c) return !c.m_done;
            if (m_waitFor is AsyncOperation op) return !op.m_isDone;
            return false;
        }

        // Runs the routine up to its next yield.
        internal void Advance()
        {
            m_lastStepFrame = Time.frameCount;
            m_resumeAt = float.NegativeInfinity;
            m_waitFor = null;
            while (!m_done && m_stack.Count > 0)
            {
                IEnumerator top = m_stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, m_owner);
                    Stop();
                    return;
                }
                if (m_done) return;
                if (!moved)
                {
                    m_stack.Pop();
                    continue;
                }
                object current = top.Current;
                switch (current)
                {
                    case WaitForSeconds w: m_resumeAt = Time.time + w.m_Seconds; return;
                    case Coroutine c: m_waitFor = c; return;
                    case AsyncOperation op: m_waitFor = op; return;
                    case IEnumerator nested:
                        if (nested is CustomYieldInstruction cy && !cy.keepWaiting) continue;
                        m_stack.Push(nested);
                        if (nested is CustomYieldInstruction) return;
                        continue;
                    default: return;
                }
            }
            m_done = true;
        }
    }
}
