// Stand-in for UnityEngine's GameObject, Component and Behaviour (not Unity's code): components, activity, lookup.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Only Sphere and Cube exist here; Unity's PrimitiveType also has Capsule, Cylinder, Plane and
    /// Quad.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Cube = 3 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        internal bool m_dontDestroyOnLoad;
        private string m_tag = "Untagged";

        public GameObject(string name) : this(name, typeof(Transform), false) { }

        public GameObject(string name, params Type[] components) : this(name, typeof(Transform), false)
        {
            foreach (Type t in components) AddComponent(t);
        }

        internal GameObject(string name, Type transformType, bool unused)
        {
            this.name = name;
            m_transform = (Transform)Activator.CreateInstance(transformType, true);
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
        }

        public Transform transform { get { return m_transform; } }
        public GameObject gameObject { get { return this; } }
        /// <summary>
        /// Any int is kept here, while Unity accepts only layers 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is taken as the tag here, whereas Unity throws for a tag that is not defined.
        /// </summary>
        public string tag { get { return m_tag; } set { m_tag = value ?? "Untagged"; } }
        /// <summary>
        /// Compares the text only; Unity also reports an error when the tag is not defined.
        /// </summary>
        public bool CompareTag(string tag) { return m_tag == tag; }
        public Scene scene { get { return m_destroyed ? default(Scene) : new Scene(transform.root.gameObject.m_dontDestroyOnLoad ? Scene.DontDestroyHandle : Scene.MainHandle); } }

        public bool activeSelf { get { return m_activeSelf; } }
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent) if (!t.m_gameObject.m_activeSelf) return false;
                return !m_destroyed;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            m_activeSelf = value;
            Engine.RefreshTree(this);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type componentType)
        {
            // Calls on a destroyed object return quietly here, here with null, whereas Unity
            // throws a MissingReferenceException.
            if (m_destroyed) return null;
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_transform)) return m_transform;
                ReplaceTransform(componentType);
                return m_transform;
            }
            Component c = AttachComponent(componentType);
            Engine.Refresh(c);
            return c;
        }

        // Adds without running the life cycle (Instantiate runs it once the copy is placed).
        internal Component AttachComponent(Type componentType)
        {
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            Engine.Register(c);
            return c;
        }

        private void ReplaceTransform(Type type)
        {
            Transform old = m_transform;
            Transform n = (Transform)Activator.CreateInstance(type, true);
            n.m_gameObject = this;
            n.m_localPosition = old.m_localPosition; n.m_localRotation = old.m_localRotation; n.m_localScale = old.m_localScale;
            n.m_parent = old.m_parent;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = n;
            foreach (Transform child in old.m_children) { child.m_parent = n; n.m_children.Add(child); }
            old.m_children.Clear();
            old.m_parent = null;
            m_components[m_components.IndexOf(old)] = n;
            m_transform = n;
            Engine.MarkDestroyed(old);
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components) if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> l = new List<T>();
            foreach (Component c in m_components) if (!c.m_destroyed && c is T t) l.Add(t);
            return l.ToArray();
        }


        private void CollectInChildren(Type type, bool includeInactive, List<Component> results, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_components)
            {
                if (!c.m_destroyed && type.IsInstanceOfType(c)) { results.Add(c); if (firstOnly) return; }
            }
            foreach (Transform child in m_transform.m_children)
            {
                child.m_gameObject.CollectInChildren(type, includeInactive, results, firstOnly);
                if (firstOnly && results.Count > 0) return;
            }
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            List<Component> l = new List<Component>();
            CollectInChildren(type, includeInactive, l, true);
            return l.Count > 0 ? l[0] : null;
        }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { List<T> l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            List<Component> l = new List<Component>();
            CollectInChildren(typeof(T), includeInactive, l, false);
            results.Clear();
            foreach (Component c in l) results.Add((T)(object)c);
        }

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                GameObject go = t.m_gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                Component c = go.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive) { return (T)(object)GetComponentInParent(typeof(T), includeInactive); }


        // ---- static lookup ----
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            foreach (Object o in s_live.Values)
            {
                if (!(o is GameObject go) || go.m_destroyed || !go.activeInHierarchy) continue;
                if (name.IndexOf('/') < 0) { if (go.name == name) return go; continue; }
                string path = name.TrimStart('/');
                if (go.transform.m_parent != null) continue;
                if (path == go.name) return go;
                if (path.StartsWith(go.name + "/"))
                {
                    Transform t = go.transform.Find(path.Substring(go.name.Length + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            Primitives.Build(go, type);
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken, m_started, m_live;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject?.m_transform; } }
        internal override string GetName() { return m_gameObject != null ? m_gameObject.name : base.GetName(); }
        internal override void SetName(string value) { if (m_gameObject != null) m_gameObject.name = value; else base.SetName(value); }
        public string tag { get { return m_gameObject.tag; } set { m_gameObject.tag = value; } }
        public bool CompareTag(string tag) { return m_gameObject.CompareTag(tag); }

        // Whether the component counts as enabled for the life cycle (Behaviour.enabled).
        internal virtual bool IsEnabledForLifeCycle { get { return true; } }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return m_gameObject.GetComponent(type); }
        public T[] GetComponents<T>() { return m_gameObject.GetComponents<T>(); }
        public Component GetComponentInChildren(Type type, bool includeInactive) { return m_gameObject.GetComponentInChildren(type, includeInactive); }
        public T GetComponentInChildren<T>() { return m_gameObject.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return m_gameObject.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { m_gameObject.GetComponentsInChildren(includeInactive, results); }
        public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(); }
        public T GetComponentInParent<T>(bool includeInactive) { return m_gameObject.GetComponentInParent<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (!m_destroyed) Engine.Refresh(this);
            }
        }

        public bool isActiveAndEnabled { get { return m_enabled && !m_destroyed && m_gameObject != null && m_gameObject.activeInHierarchy; } }

        internal override bool IsEnabledForLifeCycle { get { return m_enabled; } }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Scene holds only a handle here, with no name, path or root objects as in Unity.
    /// </summary>
    public struct Scene
    {
        internal const int MainHandle = 1, DontDestroyHandle = 2;
        private readonly int m_handle;
        internal Scene(int handle) { m_handle = handle; }
        public bool IsValid() { return m_handle != 0; }
    }
}
