// Stands in for the Unity engine: Coroutine and the yield instructions (WaitForSeconds,
// WaitForSecondsRealtime, WaitForEndOfFrame) that PlayerLoopHost understands.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    /// <summary>
    /// Unity derives WaitForSecondsRealtime from CustomYieldInstruction, an IEnumerator it polls
    /// through keepWaiting. Here it is a plain YieldInstruction that only SetWait recognises.
    /// </summary>
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSecondsRealtime(float time)
        {
            m_Seconds = time;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// <summary>A running coroutine: a stack of enumerators (nested IEnumerator yields) and what it waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait
        {
            NextFrame,
            ScaledTime,
            UnscaledTime,
            EndOfFrame,
            Operation,
            OtherCoroutine
        }

        internal readonly MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal Wait m_Wait;
        internal int m_WaitFrame;
        internal float m_WaitUntil;
        internal AsyncOperation m_WaitOperation;
        internal Coroutine m_WaitCoroutine;
        internal bool m_Finished;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Stack.Push(routine);
        }

        internal void Stop()
        {
            m_Finished = true;
            m_Stack.Clear();
        }

        /// <summary>True when what the coroutine waits for has come (checked by the frame loop).</summary>
        internal bool IsReady(bool endOfFrame)
        {
            if (m_Wait == Wait.EndOfFrame)
            {
                return endOfFrame;
            }
            if (endOfFrame || PlayerLoopHost.s_FrameCount <= m_WaitFrame)
            {
                return false;
            }
            switch (m_Wait)
            {
                case Wait.ScaledTime:
                    return Time.time >= m_WaitUntil;
                case Wait.UnscaledTime:
                    return Time.unscaledTime >= m_WaitUntil;
                case Wait.Operation:
                    return m_WaitOperation.isDone;
                case Wait.OtherCoroutine:
                    return m_WaitCoroutine.m_Finished;
                default:
                    return true;
            }
        }

        /// <summary>Runs the coroutine until its next yield and records what that yield waits for.</summary>
        internal void Step()
        {
            while (!m_Finished)
            {
                if (m_Stack.Count == 0)
                {
                    m_Finished = true;
                    return;
                }
                IEnumerator top = m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    m_Finished = true;
                    m_Stack.Clear();
                    Debug.LogException(e);
                    return;
                }
                if (m_Finished)
                {
                    return;
                }
                if (!moved)
                {
                    m_Stack.Pop();
                    continue;
                }
                object current = top.Current;
                IEnumerator nested = current as IEnumerator;
                if (nested != null)
                {
                    m_Stack.Push(nested);
                    continue;
                }
                SetWait(current);
                return;
            }
        }

        private void SetWait(object current)
        {
            m_WaitFrame = PlayerLoopHost.s_FrameCount;
            if (current is WaitForSeconds seconds)
            {
                m_Wait = Wait.ScaledTime;
                m_WaitUntil = Time.time + seconds.m_Seconds;
            }
            else if (current is WaitForSecondsRealtime realtime)
            {
                m_Wait = Wait.UnscaledTime;
                m_WaitUntil = Time.unscaledTime + realtime.m_Seconds;
            }
            else if (current is WaitForEndOfFrame)
            {
                m_Wait = Wait.EndOfFrame;
            }
            else if (current is AsyncOperation operation)
            {
                m_Wait = Wait.Operation;
                m_WaitOperation = operation;
            }
            else if (current is Coroutine other)
            {
                m_Wait = Wait.OtherCoroutine;
                m_WaitCoroutine = other;
            }
            else
            {
                m_Wait = Wait.NextFrame;
            }
        }
    }
}
