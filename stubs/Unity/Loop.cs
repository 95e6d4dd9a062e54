// Stand-in for the Unity engine's player loop, clock and application: frames are run on request
// (Loop is the stand-in's own frame clock). Plain, lets the plug-in run; not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // Stand-in only: runs frames of the engine loop.
    public static class Loop
    {
        public const float FrameTime = 1f / 30f;

        // The clocks (game time and real time run together here) and the frame count.
        internal static double s_time;
        internal static double s_realtime;
        internal static int s_frame;
        internal static float s_delta;

        internal static readonly List<Coroutine> s_routines = new List<Coroutine>();
        private static readonly List<(Object obj, double due)> s_pendingDestroy = new List<(Object, double)>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        public static event Action FrameStart;
        public static event Action FrameEnd;

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) Frame();
        }

        public static void Seconds(float seconds)
        {
            if (seconds <= 0f) return;
            Step((int)Math.Ceiling(seconds / FrameTime - 1e-4));
        }

        public static void UnloadScene()
        {
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (go.m_destroyed || go.m_transform.m_parent != null || go.m_dontDestroy) continue;
                DestroyNow(go);
            }
        }

        private static void Frame()
        {
            // Destroy calls made between frames take effect before the next frame runs.
            CarryOutDestroys();
            s_frame++;
            s_time += FrameTime;
            s_realtime += FrameTime;
            s_delta = FrameTime;
            Raise(FrameStart);

            // Who runs this frame: a snapshot, so adding or destroying during the frame is safe.
            var comps = new List<Component>();
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (go.m_destroyed || !go.activeInHierarchy) continue;
                comps.AddRange(go.m_components);
            }

            foreach (Component c in comps)
            {
                if (!Runs(c) || c.m_started || !c.m_awoken) continue;
                c.m_started = true;
                object r = Send(c, "Start");
                if (r is IEnumerator routine && c is MonoBehaviour mb && Runs(c)) mb.StartCoroutine(routine);
            }
            foreach (Component c in comps)
                if (c.m_started && Runs(c)) Send(c, "Update");
            foreach (Component c in comps)
                if (c.m_started && Runs(c)) Send(c, "LateUpdate");

            // Coroutines resume here only after every LateUpdate has run, unlike Unity, where a
            // coroutine waiting on yield null resumes after Update and before LateUpdate.
            foreach (Coroutine r in s_routines.ToArray())
            {
                if (r.m_done || r.m_frame == s_frame) continue;
                MonoBehaviour owner = r.m_owner;
                if (owner.m_destroyed || owner.m_gameObject == null || !owner.m_gameObject.activeInHierarchy)
                {
                    r.Finish();
                    continue;
                }
                if (r.Ready()) r.Advance();
            }

            CarryOutDestroys();

            Raise(FrameEnd);
        }

        private static void CarryOutDestroys()
        {
            foreach (var (obj, due) in s_pendingDestroy.ToArray())
            {
                if (due > s_time + 1e-6) continue;
                s_pendingDestroy.Remove((obj, due));
                DestroyNow(obj);
            }
        }

        private static void Raise(Action a)
        {
            if (a == null) return;
            foreach (Action h in a.GetInvocationList())
            {
                try
                {
                    h();
                }
                catch (Exception e)
                {
                    Report(e);
                }
            }
        }

        // An enabled behaviour (or any other component) on a live object active in the hierarchy.
        private static bool Runs(Component c)
        {
            if (c.m_destroyed || c.m_gameObject == null || c.m_gameObject.m_destroyed) return false;
            if (c is Behaviour b && !b.m_enabled) return false;
            return c.m_gameObject.activeInHierarchy;
        }

        // ----- messages -----

        // Awake (once), then OnEnable when enabled: for a component whose object is active.
        internal static void Wake(Component c)
        {
            if (!c.m_awoken)
            {
                c.m_awoken = true;
                Send(c, "Awake");
            }
            if (c.m_destroyed || c.m_enabledCalled || c.m_gameObject == null || !c.m_gameObject.activeInHierarchy) return;
            if (c is Behaviour b && !b.m_enabled) return;
            c.m_enabledCalled = true;
            Send(c, "OnEnable");
        }

        // Calls the message method by name, whatever its visibility; exceptions are logged.
        internal static object Send(Component c, string message)
        {
            MethodInfo m = Find(c.GetType(), message);
            if (m == null) return null;
            try
            {
                return m.Invoke(c, null);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                Report(e.InnerException);
            }
            catch (Exception e)
            {
                Report(e);
            }
            return null;
        }

        private static MethodInfo Find(Type type, string message)
        {
            lock (s_messages)
            {
                if (s_messages.TryGetValue((type, message), out MethodInfo found)) return found;
                MethodInfo m = null;
                for (Type t = type; t != null && m == null; t = t.BaseType)
                {
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                s_messages[(type, message)] = m;
                return m;
            }
        }

        internal static void Report(Exception e)
        {
            System.Console.Error.WriteLine(e.ToString());
        }

        // ----- destroying -----

        internal static void DestroyLater(Object obj, float t)
        {
            if (ReferenceEquals(obj, null) || obj.m_destroyed) return;
            s_pendingDestroy.Add((obj, s_time + Math.Max(0f, t)));
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                List<GameObject> all = go.Subtree(true);
                foreach (GameObject g in all)
                {
                    foreach (Component c in g.m_components.ToArray())
                    {
                        if (c is MonoBehaviour mb) mb.StopAllRoutines();
                        if (c.m_enabledCalled)
                        {
                            c.m_enabledCalled = false;
                            Send(c, "OnDisable");
                        }
                    }
                }
                foreach (GameObject g in all)
                {
                    foreach (Component c in g.m_components.ToArray())
                    {
                        if (c.m_awoken && !c.m_destroyed) Send(c, "OnDestroy");
                        c.m_destroyed = true;
                    }
                    g.m_destroyed = true;
                    GameObject.s_all.Remove(g);
                }
                go.m_transform.AttachTo(null);
                return;
            }
            if (obj is Component comp)
            {
                if (comp is Transform)
                {
                    System.Console.Error.WriteLine("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    return;
                }
                if (comp is MonoBehaviour mb) mb.StopAllRoutines();
                if (comp.m_enabledCalled)
                {
                    comp.m_enabledCalled = false;
                    Send(comp, "OnDisable");
                }
                if (comp.m_awoken) Send(comp, "OnDestroy");
                comp.m_destroyed = true;
                comp.m_gameObject?.m_components.Remove(comp);
                return;
            }
            obj.m_destroyed = true;
        }
    }

    public static class Time
    {
        public static float time => (float)Loop.s_time;

        /// <summary>
        /// This is always FrameTime, 1/30 of a second, however frames are stepped, unlike Unity,
        /// where it is the measured length of the last frame.
        /// </summary>
        public static float deltaTime => Loop.s_delta;

        /// <summary>
        /// This stub has no time scale, so unscaledTime always equals time, while in Unity the two
        /// drift apart whenever the time scale is not 1.
        /// </summary>
        public static float unscaledTime => (float)Loop.s_time;

        public static float unscaledDeltaTime => Loop.s_delta;

        /// <summary>
        /// This moves only by FrameTime on each stepped frame and stands still between frames,
        /// unlike Unity, where it follows the wall clock even within a frame.
        /// </summary>
        public static float realtimeSinceStartup => (float)Loop.s_realtime;

        public static int frameCount => Loop.s_frame;
    }

    /// <summary>
    /// isBatchMode is fixed at false here, while Unity returns true when the player was started in
    /// batch mode.
    /// </summary>
    public static class Application
    {
        // A player's game, with its sounds: not a dedicated server's batch mode.
        public static bool isBatchMode => false;
    }
}
