// Stand-in for the Unity engine's base object: names, null-when-destroyed, Instantiate, Destroy
// and finding objects. Plain, lets the plug-in run; not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Copying, null tests and finding objects imitate the engine: an object marked destroyed
    /// equals null and tests false, and Instantiate copies a whole GameObject tree by reflection
    /// through Cloner, with references into the tree pointed at the copies. FindObjectsByType
    /// ignores its sort mode, so InstanceID gives no sorting here, unlike Unity, which sorts the
    /// result by instance ID when asked to.
    /// </summary>
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1,
    }

    public class Object
    {
        // Engine bookkeeping: set by Destroy, read by == and the bool conversion.
        internal bool m_destroyed;
        internal string m_name;

        public string name
        {
            get
            {
                // A component answers with its object's name, as in the engine.
                if (this is Component c && c.m_gameObject != null) return c.m_gameObject.m_name;
                return m_name;
            }
            set
            {
                if (this is Component c && c.m_gameObject != null) c.m_gameObject.m_name = value;
                else m_name = value;
            }
        }

        // ----- null checks: a destroyed object compares equal to null -----

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.m_destroyed;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public static implicit operator bool(Object exists)
        {
            return !IsNull(exists);
        }

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && IsNull(this);
        }

        public override int GetHashCode()
        {
            return RuntimeHelpers.GetHashCode(this);
        }

        public override string ToString()
        {
            return IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";
        }

        // ----- Instantiate -----

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, parent, false, default, default);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Clone(original, null, false, default, default);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Clone(original, null, true, position, rotation);
        }

        // ----- Destroy -----

        public static void Destroy(Object obj)
        {
            Loop.DestroyLater(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            Loop.DestroyLater(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            Loop.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.m_gameObject;
            if (go == null) return;
            // This marks the root of whatever hierarchy the target sits in, unlike Unity, which
            // applies DontDestroyOnLoad only to root GameObjects or components on them and gives a
            // warning for any other object.
            go.transform.root.gameObject.m_dontDestroy = true;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (go.m_destroyed || !go.activeInHierarchy) continue;
                if (go is T g) { found.Add(g); continue; }
                foreach (Component c in go.m_components)
                    if (!c.m_destroyed && c is T t) found.Add(t);
            }
            return found.ToArray();
        }
    }

    // Copies an object tree the way Instantiate does: every GameObject and component of the tree,
    // field by field, with references into the tree pointed at the copies.
    internal static class Cloner
    {
        // Fields declared on these classes are engine bookkeeping, set up by hand here.
        private static readonly HashSet<Type> Engine = new HashSet<Type>
        {
            typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform),
        };

        private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Clone(Object original, Transform parent, bool placed, Vector3 position, Quaternion rotation)
        {
            if (ReferenceEquals(original, null) || original.m_destroyed)
                throw new ArgumentException("The Object you want to instantiate is null.");

            GameObject srcRoot = original as GameObject ?? (original as Component)?.m_gameObject;
            if (srcRoot == null)
            {
                // A plain asset (material, texture...): a field-by-field copy.
                var copy = (Object)RuntimeHelpers.GetUninitializedObject(original.GetType());
                var amap = new Dictionary<object, object>(ReferenceEqualityComparer.Instance) { [original] = copy };
                CopyFields(original, copy, original.GetType(), amap, false);
                copy.m_destroyed = false;
                copy.m_name = original.m_name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(GameObject src, GameObject dst)>();
            Build(srcRoot, null, map, pairs);
            GameObject dstRoot = pairs[0].dst;
            dstRoot.m_name = srcRoot.m_name + "(Clone)";

            // Components: every field, references into the tree remapped.
            foreach (var (src, dst) in pairs)
            {
                for (int i = 0; i < src.m_components.Count; i++)
                {
                    Component a = src.m_components[i];
                    Component b = (Component)map[a];
                    if (a is Behaviour ab) ((Behaviour)b).m_enabled = ab.m_enabled;
                    // Every instance field declared below the engine classes is copied, private
                    // and unserialized ones included, unlike Unity, whose Instantiate copies only
                    // serialized fields.
                    CopyFields(a, b, a.GetType(), map, true);
                }
            }

            // Where the root goes.
            Transform st = srcRoot.transform, dt = dstRoot.transform;
            if (placed)
            {
                dt.SetPositionAndRotation(position, rotation);
            }
            else if (parent != null)
            {
                dt.AttachTo(parent);
            }
            else
            {
                dt.SetPositionAndRotation(st.position, st.rotation);
            }

            // The copies wake as the engine wakes them: those active in the hierarchy, now.
            if (dstRoot.activeInHierarchy) dstRoot.Activate();

            return (Object)map[original];
        }

        private static void Build(GameObject src, Transform dstParent, Dictionary<object, object> map,
            List<(GameObject, GameObject)> pairs)
        {
            var dst = new GameObject(src.m_name, src.transform.GetType());
            dst.m_activeSelf = src.m_activeSelf;
            dst.m_layer = src.m_layer;
            dst.m_tag = src.m_tag;
            map[src] = dst;
            pairs.Add((src, dst));

            Transform st = src.transform, dt = dst.transform;
            map[st] = dt;
            dt.m_localPosition = st.m_localPosition;
            dt.m_localRotation = st.m_localRotation;
            dt.m_localScale = st.m_localScale;
            if (dstParent != null) dt.AttachTo(dstParent);

            foreach (Component c in src.m_components)
            {
                if (c is Transform) continue;
                var copy = (Component)RuntimeHelpers.GetUninitializedObject(c.GetType());
                copy.m_gameObject = dst;
                dst.m_components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in st.m_children)
                Build(child.m_gameObject, dt, map, pairs);
        }

        private static void CopyFields(object src, object dst, Type type, Dictionary<object, object> map, bool skipEngine)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                if (skipEngine && Engine.Contains(t)) continue;
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    if (f.IsLiteral) continue;
                    f.SetValue(dst, Remap(f.GetValue(src), map));
                }
            }
        }

        private static bool IsSystem(Type t)
        {
            string a = t.Assembly.GetName().Name;
            return a.StartsWith("System") || a.StartsWith("Microsoft") || a == "mscorlib" || a == "netstandard";
        }

        // A field's value in the copy: tree members become their copies, arrays and lists are copied
        // with their elements remapped, the game's own [Serializable] data classes and structs are
        // copied member by member; everything else is shared as it is.
        private static object Remap(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out object m) ? m : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate) return v;
            if (map.TryGetValue(v, out object done)) return done;

            if (t.IsArray)
            {
                var arr = (Array)v;
                if (arr.Rank != 1) return arr.Clone();
                Array copy = Array.CreateInstance(t.GetElementType(), arr.Length);
                map[v] = copy;
                for (int i = 0; i < arr.Length; i++) copy.SetValue(Remap(arr.GetValue(i), map), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)v;
                var copy = (IList)Activator.CreateInstance(t, list.Count);
                map[v] = copy;
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            if (IsSystem(t)) return v;
            if (t.IsValueType)
            {
                object box = RuntimeHelpers.GetUninitializedObject(t);
                CopyFields(v, box, t, map, false);
                return box;
            }
            if (t.IsDefined(typeof(SerializableAttribute), false))
            {
                object copy = RuntimeHelpers.GetUninitializedObject(t);
                // Registering the copy before its fields are filled keeps an object that two
                // fields share as one shared copy, unlike Unity, where a plain serializable class
                // referenced from two fields is copied twice as two separate objects.
                map[v] = copy;
                CopyFields(v, copy, t, map, false);
                return copy;
            }
            return v;
        }
    }
}
