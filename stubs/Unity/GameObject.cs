// Stand-in for the Unity engine's GameObject: a named, layered object holding components, active
// or not. Plain, lets the plug-in run; not the engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        // Every live GameObject, in creation order: the loop and FindObjectsByType walk it.
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        // The object a component being constructed belongs to (read by Component's constructor).
        [ThreadStatic] internal static GameObject s_pending;

        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        internal int m_layer;
        internal string m_tag = "Untagged";
        internal bool m_dontDestroy;

        public GameObject(string name)
            : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            m_name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            GameObject prev = s_pending;
            s_pending = this;
            try
            {
                m_transform = rect ? new RectTransform() : new Transform();
            }
            finally
            {
                s_pending = prev;
            }
            m_components.Add(m_transform);
            s_all.Add(this);
            foreach (Type t in components)
            {
                if (typeof(Transform).IsAssignableFrom(t)) continue;
                AddComponent(t);
            }
        }

        public Transform transform => m_transform;

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent)
                    if (!t.m_gameObject.m_activeSelf) return false;
                return true;
            }
        }

        public int layer
        {
            get => m_layer;
            // Unity accepts only layers 0 to 31 and reports an error for any other value, but this
            // stub stores any int as it is.
            set => m_layer = value;
        }

        public string tag
        {
            get => m_tag;
            // Setting a tag that is not defined in the project throws in Unity, but this stub
            // stores any string, including one that was never defined.
            set => m_tag = value;
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            bool now = activeInHierarchy;
            if (was == now) return;
            if (now) Activate();
            else Deactivate();
        }

        // ----- components -----

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType)) return m_transform;
            GameObject prev = s_pending;
            s_pending = this;
            Component c;
            try
            {
                c = (Component)Activator.CreateInstance(componentType, true);
            }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            finally
            {
                s_pending = prev;
            }
            c.m_gameObject = this;
            m_components.Add(c);
            if (activeInHierarchy) Loop.Wake(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
                if (!c.m_destroyed && c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
                if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in m_components)
                if (!c.m_destroyed && c is T t) found.Add(t);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (GameObject go in Subtree(includeInactive))
            {
                T t = go.GetComponent<T>();
                if (t != null) return t;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            foreach (GameObject go in Subtree(includeInactive))
                found.AddRange(go.GetComponents<T>());
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                GameObject go = t.m_gameObject;
                if (!go.activeInHierarchy) continue;
                T found = go.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        // ----- engine bookkeeping -----

        // This object and everything under it, depth first; inactive ones only when asked.
        internal List<GameObject> Subtree(bool includeInactive)
        {
            var list = new List<GameObject>();
            if (includeInactive || activeInHierarchy) Collect(this, includeInactive, list);
            return list;
        }

        private static void Collect(GameObject go, bool includeInactive, List<GameObject> list)
        {
            list.Add(go);
            foreach (Transform child in go.m_transform.m_children.ToArray())
                if (includeInactive || child.m_gameObject.m_activeSelf)
                    Collect(child.m_gameObject, includeInactive, list);
        }

        // Runs Awake/OnEnable on everything under here that is now active in the hierarchy.
        internal void Activate()
        {
            foreach (GameObject go in Subtree(false))
            {
                if (go.m_destroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.m_components.ToArray())
                    if (!c.m_destroyed && go.activeInHierarchy) Loop.Wake(c);
            }
        }

        // Runs OnDisable (and stops coroutines) on everything under here that was active before.
        internal void Deactivate()
        {
            foreach (GameObject go in Subtree(true))
            {
                foreach (Component c in go.m_components.ToArray())
                {
                    if (c is MonoBehaviour mb) mb.StopAllRoutines();
                    if (c.m_enabledCalled)
                    {
                        c.m_enabledCalled = false;
                        Loop.Send(c, "OnDisable");
                    }
                }
            }
        }
    }
}
