// Stand-in for UnityEngine's Object (not Unity's code): identity, null-on-destroy, Instantiate as a deep copy, Destroy, Find.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int s_nextId;
        // Every live object by instance id (id order = creation order).
        internal static readonly SortedDictionary<int, Object> s_live = new SortedDictionary<int, Object>();

        private readonly int m_id;
        private string m_name;
        internal bool m_destroyed;

        public Object()
        {
            m_id = ++s_nextId;
            s_live[m_id] = this;
        }

        public string name { get { return GetName(); } set { SetName(value); } }
        internal virtual string GetName() { return m_name ?? ""; }
        internal virtual void SetName(string value) { m_name = value; }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return m_id; }

        public override int GetHashCode() { return m_id; }

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && m_destroyed;
        }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        internal static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.m_destroyed; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static implicit operator bool(Object o) { return !IsNull(o); }

        // ---- Destroy ----
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            Engine.QueueDestroy(obj, Time.time + Math.Max(0f, t));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) Engine.DestroyNow(obj); }

        /// <summary>
        /// Unity applies this only to a root GameObject or a component on one and logs a warning
        /// otherwise; this stub instead marks the root of whatever hierarchy the target sits in.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_dontDestroyOnLoad = true;
        }

        // ---- Find ----
        internal static List<Object> FindAll(Type type, bool includeInactive)
        {
            List<Object> result = new List<Object>();
            foreach (Object o in s_live.Values)
            {
                if (o.m_destroyed || !type.IsInstanceOfType(o)) continue;
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (!includeInactive && go != null && !go.activeInHierarchy) continue;
                result.Add(o);
            }
            return result;
        }

        private static T[] Cast<T>(List<Object> list)
        {
            T[] a = new T[list.Count];
            for (int i = 0; i < a.Length; i++) a[i] = (T)(object)list[i];
            return a;
        }

        public static Object[] FindObjectsOfType(Type type) { return FindAll(type, false).ToArray(); }
        public static T[] FindObjectsOfType<T>() where T : Object { return Cast<T>(FindAll(typeof(T), false)); }
        /// <summary>
        /// The sort mode is ignored, so results always come in instance id order, which here is
        /// creation order.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object { return Cast<T>(FindAll(typeof(T), false)); }
        public static Object FindObjectOfType(Type type) { List<Object> l = FindAll(type, false); return l.Count > 0 ? l[0] : null; }
        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object { return (T)Cloner.Clone(original, null, false, null, null); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Cloner.Clone(original, parent, false, null, null); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Cloner.Clone(original, parent, worldPositionStays, null, null); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Cloner.Clone(original, null, true, position, rotation); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object { return (T)Cloner.Clone(original, parent, true, position, rotation); }
    }

    // Deep copy for Instantiate: GameObject hierarchies with their components, or a single asset object.
    // Fields of the engine's own types (this assembly) are all copied; fields of other assemblies' types
    // follow the serialization rule (public or [SerializeField], not [NonSerialized], not readonly, no
    // delegates). Arrays, lists and [Serializable] classes are copied by value; references to objects
    // inside the copied hierarchy point to their copies.
    internal static class Cloner
    {
        private static readonly Assembly s_engine = typeof(Object).Assembly;
        private static readonly Dictionary<Type, List<FieldInfo>> s_fields = new Dictionary<Type, List<FieldInfo>>();

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                Object copy = (Object)Create(original.GetType());
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                return copy;
            }

            Dictionary<object, object> m = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            List<(Component src, Component dst)> pairs = new List<(Component, Component)>();
            GameObject root = CopyTree(srcGo, m, pairs);
            bool active = root.m_activeSelf;
            root.m_activeSelf = false; // no life cycle until the copy is placed
            root.name = srcGo.name + "(Clone)";
            foreach ((Component src, Component dst) in pairs) CopyFields(src, dst, m);

            Transform t = root.transform, st = srcGo.transform;
            if (position.HasValue)
            {
                if (parent != null) t.SetParent(parent, false);
                t.SetPositionAndRotation(position.Value, rotation.Value);
            }
            else if (parent != null)
            {
                if (worldStays) { t.SetParent(parent, false); t.SetPositionAndRotation(st.position, st.rotation); }
                else t.SetParent(parent, false);
            }
            else { t.localPosition = st.position; t.localRotation = st.rotation; }

            root.m_activeSelf = active;
            Engine.RefreshTree(root);
            if (original is Component oc) return (Object)m[oc];
            return root;
        }

        private static GameObject CopyTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            GameObject dst = new GameObject(src.name, src.transform.GetType(), false);
            dst.m_activeSelf = src.m_activeSelf;
            dst.layer = src.layer;
            dst.tag = src.tag;
            dst.hideFlags = src.hideFlags;
            map[src] = dst;
            Transform st = src.transform, dt = dst.transform;
            dt.m_localPosition = st.m_localPosition; dt.m_localRotation = st.m_localRotation; dt.m_localScale = st.m_localScale;
            map[st] = dt;
            pairs.Add((st, dt));
            foreach (Component c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                Component n = dst.AttachComponent(c.GetType());
                if (c is Behaviour b) ((Behaviour)n).m_enabled = b.m_enabled;
                map[c] = n;
                pairs.Add((c, n));
            }
            foreach (Transform child in st.m_children.ToArray())
            {
                GameObject cc = CopyTree(child.gameObject, map, pairs);
                cc.transform.SetParentRaw(dt);
            }
            return dst;
        }

        private static object Create(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }

        private static bool IsCoreType(Type t)
        {
            return t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(GameObject);
        }

        private static List<FieldInfo> Fields(Type type)
        {
            if (s_fields.TryGetValue(type, out List<FieldInfo> list)) return list;
            list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object) && !IsCoreType(t); t = t.BaseType)
            {
                bool engine = t.Assembly == s_engine;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (!engine)
                    {
                        if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                        if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    }
                    list.Add(f);
                }
            }
            s_fields[type] = list;
            return list;
        }

        private static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in Fields(src.GetType())) f.SetValue(dst, CopyValue(f.GetValue(src), map));
        }

        private static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
            Type t = v.GetType();
            if (t.IsValueType || v is string || v is Type || v is Delegate) return v;
            bool corelib = t.Assembly == typeof(object).Assembly;
            // Reusing a copy already made keeps shared references shared: two fields that point to
            // one list get one shared copy. Unity copies plain serialized classes by value, so
            // each field would get its own copy.
            if (map.TryGetValue(v, out object seen)) return seen;
            if (v is Array a)
            {
                Array na = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map), i);
                return na;
            }
            // A core-library object other than List<>, such as a Dictionary or HashSet, is given
            // to the copy by reference, so the original and the copy share it. Unity does not copy
            // such fields, so there the copy keeps the value its own initialisers give.
            if (corelib && !(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))) return v;
            if (corelib)
            {
                IList nl = (IList)Activator.CreateInstance(t);
                map[v] = nl;
                foreach (object e in (IList)v) nl.Add(CopyValue(e, map));
                return nl;
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) || t.Assembly == s_engine)
            {
                object n = Create(t);
                map[v] = n;
                CopyFields(v, n, map);
                return n;
            }
            // An object of a class without [Serializable] is also shared with the copy. Unity
            // leaves such a field out of the copy.
            return v;
        }
    }
}
