// Stand-in for the Unity engine's Transform and RectTransform: parent, children and the local and
// world pose, with real TRS math. Plain (no UI layout engine), lets the plug-in run; not the engine.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        // Engine bookkeeping: the hierarchy and the local pose.
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        internal Transform()
        {
        }

        // ----- hierarchy -----

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_parent != null) t = t.m_parent;
                return t;
            }
        }

        public int childCount => m_children.Count;

        public Transform GetChild(int index)
        {
            return m_children[index];
        }

        /// <summary>
        /// Unity's own enumerator reads GetChild by index as it moves on, so it sees children added
        /// or removed during the walk; this stub walks a copy taken when the walk starts.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            // A snapshot, so destroying children while walking them is safe.
            return new List<Transform>(m_children).GetEnumerator();
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.m_children)
                {
                    if (c.m_gameObject.m_name == part)
                    {
                        next = c;
                        break;
                    }
                }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public void SetParent(Transform p)
        {
            SetParent(p, true);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_parent) return;
            for (Transform t = parent; t != null; t = t.m_parent)
                if (t == this) return; // would make a loop
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            bool was = m_gameObject.activeInHierarchy;
            AttachTo(parent);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = parent == null ? Vector3.one : parent.lossyScale;
                m_localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            bool now = m_gameObject.activeInHierarchy;
            if (was != now)
            {
                if (now) m_gameObject.Activate();
                else m_gameObject.Deactivate();
            }
        }

        // Moves this transform under p (null: a root) keeping the local pose; no messages.
        internal void AttachTo(Transform p)
        {
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
        }

        public void SetAsLastSibling()
        {
            // On a root this does nothing, unlike Unity, where SetAsLastSibling moves a root
            // object to the end of its scene's root list.
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Add(this);
        }

        // ----- pose -----

        public Vector3 localPosition
        {
            get => m_localPosition;
            set => m_localPosition = value;
        }

        public Quaternion localRotation
        {
            get => m_localRotation;
            set => m_localRotation = value.Normalized();
        }

        public Vector3 localScale
        {
            get => m_localScale;
            set => m_localScale = value;
        }

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = (m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value).Normalized();
        }

        public Vector3 lossyScale
        {
            get
            {
                if (m_parent == null) return m_localScale;
                Vector3 p = m_parent.lossyScale;
                return new Vector3(p.x * m_localScale.x, p.y * m_localScale.y, p.z * m_localScale.z);
            }
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 s = new Vector3(position.x * m_localScale.x, position.y * m_localScale.y, position.z * m_localScale.z);
            Vector3 inParent = m_localPosition + m_localRotation * s;
            return m_parent == null ? inParent : m_parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 inParent = m_parent == null ? position : m_parent.InverseTransformPoint(position);
            Vector3 r = Quaternion.Inverse(m_localRotation) * (inParent - m_localPosition);
            return new Vector3(Div(r.x, m_localScale.x), Div(r.y, m_localScale.y), Div(r.z, m_localScale.z));
        }

        private static float Div(float a, float b)
        {
            return b == 0f ? 0f : a / b;
        }
    }

    public sealed class RectTransform : Transform
    {
        // Stored as set; no layout engine.
        private Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_anchoredPosition;
        private Vector2 m_sizeDelta = new Vector2(100f, 100f);
        private Vector2 m_pivot = new Vector2(0.5f, 0.5f);

        internal RectTransform()
        {
        }

        public Vector2 anchorMin
        {
            get => m_anchorMin;
            set => m_anchorMin = value;
        }

        public Vector2 anchorMax
        {
            get => m_anchorMax;
            set => m_anchorMax = value;
        }

        public Vector2 anchoredPosition
        {
            get => m_anchoredPosition;
            set => m_anchoredPosition = value;
        }

        public Vector2 sizeDelta
        {
            get => m_sizeDelta;
            set => m_sizeDelta = value;
        }

        public Vector2 pivot
        {
            get => m_pivot;
            set => m_pivot = value;
        }

        // The lower left corner relative to the anchors, as the engine defines it.
        public Vector2 offsetMin
        {
            get => new Vector2(m_anchoredPosition.x - m_sizeDelta.x * m_pivot.x, m_anchoredPosition.y - m_sizeDelta.y * m_pivot.y);
            set
            {
                Vector2 d = value - offsetMin;
                m_sizeDelta = m_sizeDelta - d;
                m_anchoredPosition = m_anchoredPosition + new Vector2(d.x * (1f - m_pivot.x), d.y * (1f - m_pivot.y));
            }
        }

        // The upper right corner relative to the anchors.
        public Vector2 offsetMax
        {
            get => new Vector2(m_anchoredPosition.x + m_sizeDelta.x * (1f - m_pivot.x), m_anchoredPosition.y + m_sizeDelta.y * (1f - m_pivot.y));
            set
            {
                Vector2 d = value - offsetMax;
                m_sizeDelta = m_sizeDelta + d;
                m_anchoredPosition = m_anchoredPosition + new Vector2(d.x * m_pivot.x, d.y * m_pivot.y);
            }
        }

        // Plain: the size is the size delta (no parent stretch), placed around the pivot.
        public Rect rect => new Rect(-m_pivot.x * m_sizeDelta.x, -m_pivot.y * m_sizeDelta.y, m_sizeDelta.x, m_sizeDelta.y);
    }
}
