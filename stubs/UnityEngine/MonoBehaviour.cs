// Stand-in for Unity: MonoBehaviour coroutines run as the engine runs them, and one extra call,
// PlayFrames, that plays the engine's frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly IEnumerator m_Routine;
        private object m_Wait;
        internal bool m_Done;

        internal Coroutine(IEnumerator routine)
        {
            m_Routine = routine;
        }

        /// <summary>
        /// A coroutine or a WWW or an async request is waited on until done; anything else
        /// (null, WaitForEndOfFrame) waits one frame.
        /// </summary>
        internal bool Waiting
        {
            get
            {
                switch (m_Wait)
                {
                    case Coroutine c: return !c.m_Done;
                    case WWW w: return !w.isDone;
                    case AsyncOperation a: return !a.isDone;
                    default: return false;
                }
            }
        }

        internal void Step()
        {
            try
            {
                if (m_Routine.MoveNext())
                {
                    m_Wait = m_Routine.Current;
                }
                else
                {
                    m_Done = true;
                }
            }
            catch
            {
                m_Done = true;
                throw;
            }
        }
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<Coroutine> s_Running = new List<Coroutine>();

        /// <summary>
        /// Runs the routine to its first yield at once, as the engine does.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            s_Running.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        /// <summary>
        /// Plays frames until no coroutine is left and returns how many it played; past frameCap
        /// it throws. An exception inside a coroutine comes out of here.
        /// </summary>
        public static int PlayFrames(int frameCap = 100000)
        {
            int frames = 0;
            while (s_Running.Count > 0)
            {
                if (++frames > frameCap)
                {
                    s_Running.Clear();
                    throw new TimeoutException("coroutines still running after " + frameCap + " frames");
                }
                Thread.Sleep(1);
                foreach (Coroutine coroutine in s_Running.ToArray())
                {
                    if (!coroutine.m_Done && !coroutine.Waiting)
                    {
                        coroutine.Step();
                    }
                }
                s_Running.RemoveAll(c => c.m_Done);
            }
            return frames;
        }
    }
}
