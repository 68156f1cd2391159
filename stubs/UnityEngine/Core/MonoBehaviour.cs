// Stand-in for UnityEngine's MonoBehaviour and coroutines (not Unity's code), with the engine loop that drives them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            if (m_destroyed || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine co = new Coroutine(this, routine);
            Engine.s_coroutines.Add(co);
            co.Step();
            return co;
        }

        /// <summary>
        /// Internal here, though StopAllCoroutines is public in Unity, so plugin code cannot call
        /// it on this stub.
        /// </summary>
        internal void StopAllCoroutines()
        {
            foreach (Coroutine co in Engine.s_coroutines) if (co.m_owner == this) co.m_done = true;
        }

        /// <summary>
        /// A name that matches no parameterless method is dropped silently when due, whereas Unity
        /// reports that the method couldn't be called.
        /// </summary>
        public void Invoke(string methodName, float time) { Engine.s_invokes.Add(new Engine.PendingInvoke { Owner = this, Method = methodName, At = Time.time + time }); }

        /// <summary>
        /// CancelInvoke() without a name is internal here but public in Unity.
        /// </summary>
        internal void CancelInvoke() { Engine.s_invokes.RemoveAll(i => i.Owner == this); }

        public void CancelInvoke(string methodName) { Engine.s_invokes.RemoveAll(i => i.Owner == this && i.Method == methodName); }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal int m_yieldFrame;
        internal bool m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_stack.Push(routine); }

        // Runs the routine up to its next yield.
        internal void Step()
        {
            while (!m_done)
            {
                if (Object.IsNull(m_owner)) { m_done = true; return; }
                IEnumerator top = m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Host.Report(e); m_done = true; return; }
                if (!moved)
                {
                    m_stack.Pop();
                    if (m_stack.Count == 0) m_done = true;
                    continue;
                }
                // A yielded IEnumerator runs nested; anything else waits for the next frame.
                if (top.Current is IEnumerator nested) { m_stack.Push(nested); continue; }
                m_yieldFrame = Time.frameCount;
                return;
            }
        }
    }

    // The engine loop: life cycle messages found by reflection on any component type, the frame
    // phases, deferred destroys, invokes and coroutines.
    internal static class Engine
    {
        internal sealed class LifeCycle
        {
            internal MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnGUI, OnDisable, OnDestroy;
            internal bool Any;
        }

        internal struct PendingInvoke { internal MonoBehaviour Owner; internal string Method; internal float At; }

        private static readonly Dictionary<Type, LifeCycle> s_life = new Dictionary<Type, LifeCycle>();
        internal static readonly List<Component> s_components = new List<Component>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static readonly List<PendingInvoke> s_invokes = new List<PendingInvoke>();
        private static readonly List<KeyValuePair<Object, float>> s_destroyQueue = new List<KeyValuePair<Object, float>>();
        private static float s_fixedAccumulator;

        internal static MethodInfo FindMethod(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        internal static LifeCycle Life(Type type)
        {
            if (s_life.TryGetValue(type, out LifeCycle l)) return l;
            l = new LifeCycle
            {
                Awake = FindMethod(type, "Awake"), OnEnable = FindMethod(type, "OnEnable"), Start = FindMethod(type, "Start"),
                Update = FindMethod(type, "Update"), LateUpdate = FindMethod(type, "LateUpdate"), FixedUpdate = FindMethod(type, "FixedUpdate"),
                OnGUI = FindMethod(type, "OnGUI"), OnDisable = FindMethod(type, "OnDisable"), OnDestroy = FindMethod(type, "OnDestroy"),
            };
            l.Any = l.Awake != null || l.OnEnable != null || l.Start != null || l.Update != null || l.LateUpdate != null
                || l.FixedUpdate != null || l.OnGUI != null || l.OnDisable != null || l.OnDestroy != null;
            s_life[type] = l;
            return l;
        }

        internal static void Register(Component c) { if (Life(c.GetType()).Any) s_components.Add(c); }

        internal static void Call(Component c, MethodInfo m)
        {
            if (m == null) return;
            try
            {
                object r = m.Invoke(c, null);
                // Any life cycle or invoked method that returns an IEnumerator starts a coroutine
                // here; Unity does so for Start but not for Awake or Update.
                if (r is IEnumerator e && c is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Host.Report(e.InnerException ?? e); }
        }

        // Brings one component's Awake/OnEnable/OnDisable state in line with its object's activity.
        internal static void Refresh(Component c)
        {
            if (c.m_destroyed || c.m_gameObject == null) return;
            LifeCycle life = Life(c.GetType());
            bool active = c.m_gameObject.activeInHierarchy;
            if (active && !c.m_awoken)
            {
                c.m_awoken = true;
                Call(c, life.Awake);
                if (c.m_destroyed) return;
                active = c.m_gameObject.activeInHierarchy;
            }
            bool want = active && c.IsEnabledForLifeCycle;
            if (want && !c.m_live) { c.m_live = true; Call(c, life.OnEnable); }
            else if (!want && c.m_live) { c.m_live = false; Call(c, life.OnDisable); }
            if (!active && c is MonoBehaviour mb) mb.StopAllCoroutines();
        }

        internal static void RefreshTree(GameObject go)
        {
            if (go == null || go.m_destroyed) return;
            foreach (Component c in go.m_components.ToArray()) Refresh(c);
            foreach (Transform child in go.m_transform.m_children.ToArray()) RefreshTree(child.m_gameObject);
        }

        // ---- destroy ----
        internal static void QueueDestroy(Object o, float at) { s_destroyQueue.Add(new KeyValuePair<Object, float>(o, at)); }

        internal static void DestroyNow(Object o)
        {
            if (o.m_destroyed) return;
            if (o is GameObject go)
            {
                DisableTree(go);
                DestroyTree(go);
                Transform t = go.m_transform;
                if (t.m_parent != null) { t.m_parent.m_children.Remove(t); t.m_parent = null; }
            }
            else if (o is Transform) Debug.LogWarning("Destroying the transform component is not allowed.");
            else if (o is Component c)
            {
                if (c.m_live) { c.m_live = false; Call(c, Life(c.GetType()).OnDisable); }
                if (c.m_awoken) Call(c, Life(c.GetType()).OnDestroy);
                c.m_gameObject?.m_components.Remove(c);
                MarkDestroyed(c);
            }
            else MarkDestroyed(o);
        }

        private static void DisableTree(GameObject go)
        {
            foreach (Component c in go.m_components.ToArray())
                if (c.m_live && !c.m_destroyed) { c.m_live = false; Call(c, Life(c.GetType()).OnDisable); }
            foreach (Transform child in go.m_transform.m_children.ToArray()) DisableTree(child.m_gameObject);
        }

        private static void DestroyTree(GameObject go)
        {
            if (go.m_destroyed) return;
            foreach (Component c in go.m_components.ToArray())
            {
                if (c.m_destroyed) continue;
                if (c.m_awoken) Call(c, Life(c.GetType()).OnDestroy);
                MarkDestroyed(c);
            }
            foreach (Transform child in go.m_transform.m_children.ToArray()) DestroyTree(child.m_gameObject);
            MarkDestroyed(go);
        }

        internal static void MarkDestroyed(Object o)
        {
            o.m_destroyed = true;
            Object.s_live.Remove(o.GetInstanceID());
            if (o is MonoBehaviour mb) { mb.StopAllCoroutines(); mb.CancelInvoke(); }
        }

        private static void RunDestroyQueue()
        {
            for (int pass = 0; pass < 16 && s_destroyQueue.Count > 0; pass++)
            {
                List<KeyValuePair<Object, float>> due = s_destroyQueue.FindAll(p => p.Value <= Time.time);
                if (due.Count == 0) return;
                s_destroyQueue.RemoveAll(p => p.Value <= Time.time);
                foreach (KeyValuePair<Object, float> p in due) if (!p.Key.m_destroyed) DestroyNow(p.Key);
            }
        }

        // ---- frame ----
        private static Component[] Live()
        {
            s_components.RemoveAll(c => c.m_destroyed);
            return s_components.ToArray();
        }

        // Resumes the coroutines that yielded in an earlier frame (after Update).
        private static void RunCoroutines()
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_done) continue;
                if (Object.IsNull(co.m_owner) || !co.m_owner.m_gameObject.activeInHierarchy) { co.m_done = true; continue; }
                if (co.m_yieldFrame != Time.frameCount) co.Step();
            }
            s_coroutines.RemoveAll(co => co.m_done);
        }

        internal static void RunFrame()
        {
            foreach (Component c in Live())
                if (c.m_live && !c.m_started && !c.m_destroyed) { c.m_started = true; Call(c, Life(c.GetType()).Start); }

            // Fixed steps catch up with game time, at most a third of a second per frame.
            s_fixedAccumulator = Math.Min(s_fixedAccumulator + Time.deltaTime, 1f / 3f);
            Time.s_inFixedStep = true;
            while (s_fixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
            {
                s_fixedAccumulator -= Time.fixedDeltaTime;
                foreach (Component c in Live()) if (c.m_live && c.m_started && !c.m_destroyed) Call(c, Life(c.GetType()).FixedUpdate);
            }
            Time.s_inFixedStep = false;

            foreach (Component c in Live()) if (c.m_live && c.m_started && !c.m_destroyed) Call(c, Life(c.GetType()).Update);
            RunCoroutines();
            RunInvokes();
            foreach (Component c in Live()) if (c.m_live && c.m_started && !c.m_destroyed) Call(c, Life(c.GetType()).LateUpdate);

            // OnGUI runs once per frame here; Unity calls it for each GUI event, often several
            // times a frame.
            foreach (Component c in Live()) if (c.m_live && !c.m_destroyed) Call(c, Life(c.GetType()).OnGUI);

            RunDestroyQueue();
        }

        private static void RunInvokes()
        {
            List<PendingInvoke> due = s_invokes.FindAll(i => i.At <= Time.time);
            s_invokes.RemoveAll(i => i.At <= Time.time);
            foreach (PendingInvoke i in due)
            {
                if (Object.IsNull(i.Owner)) continue;
                Call(i.Owner, FindMethod(i.Owner.GetType(), i.Method));
            }
        }

        // Destroys every object and forgets all pending work (Host.Reset).
        internal static void Clear()
        {
            // OnDestroy may make new objects: repeat a few times.
            for (int pass = 0; pass < 4 && Object.s_live.Count > 0; pass++)
            {
                foreach (Object o in new List<Object>(Object.s_live.Values))
                    if (o is GameObject go && !go.m_destroyed && go.m_transform.m_parent == null) DestroyNow(go);
                foreach (Object o in new List<Object>(Object.s_live.Values)) if (!o.m_destroyed) DestroyNow(o);
            }
            Object.s_live.Clear();
            s_components.Clear();
            s_coroutines.Clear();
            s_invokes.Clear();
            s_destroyQueue.Clear();
            s_fixedAccumulator = 0f;
        }
    }
}
