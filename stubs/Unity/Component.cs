// Stand-in for the Unity engine's components, behaviours and coroutines: plain, lets the plug-in
// run; not the engine.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        // Engine bookkeeping, never copied by Instantiate.
        internal GameObject m_gameObject;
        internal bool m_awoken;
        internal bool m_started;
        internal bool m_enabledCalled;

        public Component()
        {
            m_gameObject = GameObject.s_pending;
        }

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject?.m_transform;

        public T GetComponent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }

        public Component GetComponent(Type type)
        {
            return m_gameObject.GetComponent(type);
        }

        public T[] GetComponents<T>()
        {
            return m_gameObject.GetComponents<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return m_gameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return m_gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return m_gameObject.GetComponentInParent<T>();
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_destroyed || m_gameObject == null || !m_awoken || !m_gameObject.activeInHierarchy) return;
                if (value && !m_enabledCalled)
                {
                    m_enabledCalled = true;
                    Loop.Send(this, "OnEnable");
                }
                else if (!value && m_enabledCalled)
                {
                    m_enabledCalled = false;
                    Loop.Send(this, "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => m_enabled && !m_destroyed && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        // This behaviour's running coroutines (engine bookkeeping).
        internal List<Coroutine> m_routines;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_destroyed || m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                // Unity logs this message as an error in its own log, while this stub prints it to
                // standard error. In both cases no coroutine is created and null is returned.
                System.Console.Error.WriteLine("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            (m_routines ??= new List<Coroutine>()).Add(c);
            Loop.s_routines.Add(c);
            // Runs to its first yield at once.
            c.Advance();
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null || routine.m_owner != this) return;
            routine.Finish();
        }

        internal void StopAllRoutines()
        {
            if (m_routines == null) return;
            foreach (Coroutine c in m_routines.ToArray()) c.Finish();
        }
    }

    // A running coroutine: a stack of routines (nested IEnumerator yields run as sub-routines)
    // and what it waits for.
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        internal int m_frame = -1;
        // What the routine waits for: null (next frame), a time on one of the clocks, or another
        // coroutine.
        internal double m_until;
        internal bool m_realtime;
        internal Coroutine m_waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }

        internal void Finish()
        {
            m_done = true;
            m_owner.m_routines?.Remove(this);
            Loop.s_routines.Remove(this);
        }

        internal bool Ready()
        {
            if (m_waitFor != null) return m_waitFor.m_done;
            double now = m_realtime ? Loop.s_realtime : Loop.s_time;
            return now >= m_until - 1e-6;
        }

        // Runs the routine until it yields something to wait for, or ends.
        internal void Advance()
        {
            m_frame = Loop.s_frame;
            m_waitFor = null;
            m_until = 0;
            m_realtime = false;
            while (!m_done)
            {
                IEnumerator top = m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Loop.Report(e);
                    Finish();
                    return;
                }
                if (m_done) return;
                if (!more)
                {
                    m_stack.Pop();
                    if (m_stack.Count == 0)
                    {
                        Finish();
                        return;
                    }
                    continue;
                }
                object y = top.Current;
                switch (y)
                {
                    case IEnumerator sub:
                        m_stack.Push(sub);
                        continue;
                    case WaitForSeconds w:
                        m_until = Loop.s_time + w.m_seconds;
                        return;
                    case WaitForSecondsRealtime r:
                        m_realtime = true;
                        m_until = Loop.s_realtime + r.m_time;
                        return;
                    case Coroutine other:
                        if (!other.m_done) m_waitFor = other;
                        return;
                    // Unity treats some yields specially: WaitForEndOfFrame resumes after the
                    // current frame is rendered, and WaitForFixedUpdate resumes after the next
                    // physics step. This stub gives them, like any other unknown yield, the same
                    // one-frame wait as null.
                    default:
                        // null and anything else: the next frame.
                        m_until = Loop.s_time;
                        return;
                }
            }
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds)
        {
            m_seconds = seconds;
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float m_time;

        public WaitForSecondsRealtime(float time)
        {
            m_time = time;
        }
    }
}
