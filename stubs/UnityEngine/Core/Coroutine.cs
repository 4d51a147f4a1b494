// Engine stand-in: coroutines and the instructions they yield; the player loop resumes them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Routine;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;

        // What the coroutine waits for.
        internal int m_ReadyFrame;
        internal float m_ResumeTime = float.NegativeInfinity;
        internal bool m_EndOfFrame;
        internal Coroutine m_WaitCoroutine;
        internal AsyncOperation m_WaitOperation;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Routine = routine;
            m_Stack.Push(routine);
        }

        internal void Stop()
        {
            m_Done = true;
            m_Stack.Clear();
        }

        internal bool Ready(bool endOfFrame)
        {
            if (m_Done || m_EndOfFrame != endOfFrame) return false;
            if (endOfFrame) return true;
            if (Time.frameCount < m_ReadyFrame || Time.time < m_ResumeTime) return false;
            if (m_WaitCoroutine != null && !m_WaitCoroutine.m_Done) return false;
            if (m_WaitOperation != null && !m_WaitOperation.isDone) return false;
            return true;
        }

        // Runs the coroutine up to its next yield.
        internal void Step()
        {
            m_EndOfFrame = false;
            m_WaitCoroutine = null;
            m_WaitOperation = null;
            m_ResumeTime = float.NegativeInfinity;
            while (!m_Done)
            {
                IEnumerator top = m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (m_Done) return;
                if (!moved)
                {
                    m_Stack.Pop();
                    if (m_Stack.Count == 0) { m_Done = true; return; }
                    continue;
                }
                object current = top.Current;
                // Whatever it waits for, a coroutine resumes in a later frame.
                m_ReadyFrame = Time.frameCount + 1;
                switch (current)
                {
                    case IEnumerator nested:
                        m_Stack.Push(nested);
                        continue;
                    case WaitForSeconds wait:
                        m_ResumeTime = Time.time + wait.m_Seconds;
                        return;
                    case WaitForEndOfFrame _:
                        m_EndOfFrame = true;
                        return;
                    case Coroutine other:
                        m_WaitCoroutine = other;
                        return;
                    case AsyncOperation operation:
                        m_WaitOperation = operation;
                        return;
                    default:
                        return;
                }
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    // There is no physics step here: the coroutine resumes in the next frame.
    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    // Waits while keepWaiting is true; checked once a frame.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntilTime = -1f;

        /// <summary>
        /// The wait is fixed at construction here, while Unity's class also exposes it as a
        /// settable waitTime.
        /// </summary>
        readonly float m_WaitTime;

        public WaitForSecondsRealtime(float time) { m_WaitTime = time; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntilTime < 0f) m_WaitUntilTime = Time.realtimeSinceStartup + m_WaitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntilTime;
                if (!wait) m_WaitUntilTime = -1f;
                return wait;
            }
        }

        public override void Reset() => m_WaitUntilTime = -1f;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;

        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }

        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;

        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }

        public override bool keepWaiting => m_Predicate();
    }

    // An operation that finishes in a later frame (scene loads, web requests, bundle loads).
    public class AsyncOperation : YieldInstruction
    {
        bool m_IsDone;
        Action<AsyncOperation> m_Completed;

        public bool isDone => m_IsDone;
        public float progress { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (m_IsDone) value(this); else m_Completed += value;
            }
            remove => m_Completed -= value;
        }

        // Called by the player loop once a frame until it returns true.
        internal Func<AsyncOperation, bool> m_Poll;

        internal void Finish()
        {
            if (m_IsDone) return;
            m_IsDone = true;
            progress = 1f;
            m_Completed?.Invoke(this);
        }
    }
}
