// Stand-in for UnityEngine's runtime statics (not Unity's code): Time, Input, Cursor, Screen, Application, Debug, Resources, LayerMask, and the host driver.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    // The host's side (example program, tests): runs frames and feeds input.
    public static class Host
    {
        // Exceptions thrown by life cycle messages, coroutines and invokes (also logged, as the engine does).
        public static readonly List<Exception> Exceptions = new List<Exception>();
        // Folder under which Application's paths live.
        public static string DataRoot { get; set; } = Path.Combine(Path.GetTempPath(), "unity-standin");

        // Raised by Reset so other stand-in parts of this assembly clear their statics.
        internal static event Action Resetting;

        internal static void Report(Exception e) { Exceptions.Add(e); Debug.LogException(e); }

        // One frame: input edges, Start, FixedUpdate steps, Update, coroutines, invokes, LateUpdate, OnGUI, deferred Destroy.
        public static void Frame(float dt)
        {
            Time.BeginFrame(dt);
            Input.BeginFrame();
            Engine.RunFrame();
        }

        public static void KeyDown(KeyCode key) { Input.s_queue.Add(new KeyValuePair<KeyCode, bool>(key, true)); }
        public static void KeyUp(KeyCode key) { Input.s_queue.Add(new KeyValuePair<KeyCode, bool>(key, false)); }
        // Screen pixels, origin bottom-left.
        public static void MouseMove(float x, float y) { Input.s_mousePosition = new Vector3(x, y, 0f); }
        public static void MouseButton(int button, bool down) { if (down) KeyDown(KeyCode.Mouse0 + button); else KeyUp(KeyCode.Mouse0 + button); }
        // Wheel notches (positive = away from the user), seen as Input.mouseScrollDelta.y in the next frame.
        public static void Scroll(float delta) { Input.s_pendingScroll += delta; }
        // What Resources.Load(path) returns.
        public static void RegisterResource(string path, Object asset) { Resources.s_registered[path] = asset; }

        // Destroys every object and resets Time (but its clocks), Input, Screen, Cursor and the other statics.
        public static void Reset()
        {
            Engine.Clear();
            Time.Reset();
            Input.Reset();
            Screen.width = 1920; Screen.height = 1080;
            Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
            Resources.s_registered.Clear();
            Resources.s_builtin.Clear();
            Resetting?.Invoke();
            Exceptions.Clear();
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        private static float s_deltaTime;
        internal static bool s_inFixedStep;
        // Inside FixedUpdate the step length, as the engine does.
        public static float deltaTime { get { return s_inFixedStep ? fixedDeltaTime : s_deltaTime; } private set { s_deltaTime = value; } }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// Unity lets scripts read and set fixedDeltaTime; here it is internal, so only this
        /// assembly can.
        /// </summary>
        internal static float fixedDeltaTime { get; set; } = 0.02f;

        /// <summary>
        /// Unity caps deltaTime at maximumDeltaTime; here dt is used as given. realtimeSinceStartup
        /// advances only by the dt the host passes, not with wall-clock time as in Unity.
        /// </summary>
        internal static void BeginFrame(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
        }

        internal static void Reset()
        {
            // The clocks keep running: they count from the process's start, as the project's statics do.
            deltaTime = unscaledDeltaTime = 0f;
            s_inFixedStep = false;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }

    public static class Input
    {
        internal static readonly List<KeyValuePair<KeyCode, bool>> s_queue = new List<KeyValuePair<KeyCode, bool>>();
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();
        internal static Vector3 s_mousePosition;
        private static Vector3 s_lastFrameMouse;
        private static float s_dx, s_dy, s_scroll;
        internal static float s_pendingScroll;
        private static string s_inputString = "";

        // Applies the queued edges. A key that already changed this frame keeps its later events for
        // the next frames, so a press and release between two frames is seen down for one frame.
        internal static void BeginFrame()
        {
            s_down.Clear(); s_up.Clear();
            HashSet<KeyCode> changed = new HashSet<KeyCode>();
            List<KeyValuePair<KeyCode, bool>> later = new List<KeyValuePair<KeyCode, bool>>();
            StringBuilder typed = new StringBuilder();
            foreach (KeyValuePair<KeyCode, bool> e in s_queue)
            {
                if (changed.Contains(e.Key)) { later.Add(e); continue; }
                if (e.Value && s_held.Add(e.Key)) { s_down.Add(e.Key); changed.Add(e.Key); Type(typed, e.Key); }
                else if (!e.Value && s_held.Remove(e.Key)) { s_up.Add(e.Key); changed.Add(e.Key); }
            }
            s_queue.Clear();
            s_queue.AddRange(later);
            s_inputString = typed.ToString();
            s_dx = s_mousePosition.x - s_lastFrameMouse.x;
            s_dy = s_mousePosition.y - s_lastFrameMouse.y;
            s_lastFrameMouse = s_mousePosition;
            s_scroll = s_pendingScroll;
            s_pendingScroll = 0f;
        }

        /// <summary>
        /// While Shift is held, digit and sign keys add nothing here, whereas Unity's inputString
        /// carries the shifted character.
        /// </summary>
        private static void Type(StringBuilder sb, KeyCode k)
        {
            bool shift = s_held.Contains(KeyCode.LeftShift) || s_held.Contains(KeyCode.RightShift);
            if (k >= KeyCode.A && k <= KeyCode.Z) sb.Append(shift ? char.ToUpperInvariant((char)k) : (char)k);
            else if (k >= KeyCode.Space && k <= KeyCode.BackQuote && !shift) sb.Append((char)k);
            else if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9) sb.Append((char)('0' + (k - KeyCode.Keypad0)));
            else if (k == KeyCode.KeypadMinus) sb.Append('-');
            else if (k == KeyCode.KeypadPeriod) sb.Append('.');
            else if (k == KeyCode.Backspace) sb.Append('\b');
            else if (k == KeyCode.Return || k == KeyCode.KeypadEnter) sb.Append('\n');
        }

        internal static void Reset()
        {
            s_queue.Clear(); s_held.Clear(); s_down.Clear(); s_up.Clear();
            s_mousePosition = s_lastFrameMouse = Vector3.zero;
            s_dx = s_dy = s_scroll = s_pendingScroll = 0f;
            s_inputString = "";
        }

        public static bool GetKey(KeyCode key) { return s_held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return s_down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return s_up.Contains(key); }
        public static bool GetKeyDown(string name) { return s_down.Contains(KeyByName(name)); }

        // Key names: the typed character for letters, digits and signs, lower-case words otherwise.
        private static KeyCode KeyByName(string name)
        {
            // Only the names below are known; other names Unity accepts, such as function keys or
            // "mouse 0", throw here.
            if (name != null && name.Length == 1 && name[0] > ' ' && name[0] < 127) return (KeyCode)char.ToLowerInvariant(name[0]);
            switch (name)
            {
                case "space": return KeyCode.Space;
                case "return": return KeyCode.Return;
                case "escape": return KeyCode.Escape;
                case "backspace": return KeyCode.Backspace;
                case "tab": return KeyCode.Tab;
                case "delete": return KeyCode.Delete;
                case "up": return KeyCode.UpArrow;
                case "down": return KeyCode.DownArrow;
                case "left": return KeyCode.LeftArrow;
                case "right": return KeyCode.RightArrow;
                case "left shift": return KeyCode.LeftShift;
                case "right shift": return KeyCode.RightShift;
                case "left ctrl": return KeyCode.LeftControl;
                case "right ctrl": return KeyCode.RightControl;
                case "left alt": return KeyCode.LeftAlt;
                case "right alt": return KeyCode.RightAlt;
                case "[-]": return KeyCode.KeypadMinus;
                case "enter": return KeyCode.KeypadEnter;
            }
            throw new ArgumentException("Input Key named: " + name + " is unknown");
        }
        public static bool GetMouseButton(int button) { return s_held.Contains(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return s_down.Contains(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return s_up.Contains(KeyCode.Mouse0 + button); }
        public static Vector3 mousePosition { get { return s_mousePosition; } }
        /// <summary>
        /// x is always 0 here; Unity reports horizontal scrolling in it.
        /// </summary>
        public static Vector2 mouseScrollDelta { get { return new Vector2(0f, s_scroll); } }
        public static string inputString { get { return s_inputString; } }

        // Mouse axes: 0.1 per pixel moved since the last frame; the wheel axis 0.1 per notch.
        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X": return s_dx * 0.1f;
                case "Mouse Y": return s_dy * 0.1f;
                case "Mouse ScrollWheel": return s_scroll * 0.1f;
                // Only the three mouse axes exist. Axes from Unity's default input settings, such
                // as Horizontal, Vertical or Fire1, throw here.
                default: throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }

        public static float GetAxis(string axisName) { return GetAxisRaw(axisName); }
    }

    public enum CursorLockMode { None = 0, Locked = 1 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size stays fixed at 1920 by 1080 unless set from this assembly, whereas Unity
        /// reports the real window size.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class Application
    {
        /// <summary>
        /// The folder lies under Host.DataRoot, not in Unity's per-platform location.
        /// </summary>
        public static string persistentDataPath { get { return Dir("persistent"); } }

        private static string Dir(string sub)
        {
            string p = Path.Combine(Host.DataRoot, sub);
            Directory.CreateDirectory(p);
            return p;
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Every level goes to standard error with a text prefix. No context object or stack trace
        /// is kept, unlike Unity's console.
        /// </summary>
        public static void Log(object message) { Console.Error.WriteLine(message); }
        public static void LogWarning(object message) { Console.Error.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }
        internal static void LogException(Exception exception) { Console.Error.WriteLine("Exception: " + exception); }
    }

    public sealed class TextAsset : Object
    {
        private readonly string m_text;
        public TextAsset(string text) { m_text = text ?? ""; }
        public string text { get { return m_text; } }
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> s_registered = new Dictionary<string, Object>();
        internal static readonly Dictionary<string, Object> s_builtin = new Dictionary<string, Object>();

        /// <summary>
        /// Only objects the host registered are found; nothing is loaded from Resources folders as
        /// in Unity.
        /// </summary>
        public static Object Load(string path) { return s_registered.TryGetValue(path, out Object o) && o != null ? o : null; }

        // The engine's built-in assets: one instance per type and path, named after the path.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            string key = typeof(T).FullName + "|" + path;
            if (s_builtin.TryGetValue(key, out Object o) && o != null) return (T)o;
            T made = (T)Activator.CreateInstance(typeof(T), true);
            made.name = path;
            s_builtin[key] = made;
            return made;
        }

        /// <summary>
        /// Only objects made in this process count; Unity also returns loaded assets and objects
        /// that are not in any scene.
        /// </summary>
        public static Object[] FindObjectsOfTypeAll(Type type) { return Object.FindAll(type, true).ToArray(); }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<Object> l = Object.FindAll(typeof(T), true);
            T[] a = new T[l.Count];
            for (int i = 0; i < a.Length; i++) a[i] = (T)l[i];
            return a;
        }
    }

    public struct LayerMask
    {
        // The layers the project and its stand-ins name.
        private static readonly string[] s_names = BuildNames();

        private static string[] BuildNames()
        {
            string[] n = new string[32];
            n[0] = "Default"; n[1] = "TransparentFX"; n[2] = "Ignore Raycast"; n[4] = "Water"; n[5] = "UI";
            n[8] = "terrain"; n[9] = "piece"; n[10] = "static_solid"; n[11] = "Default_small";
            return n;
        }

        public static int NameToLayer(string layerName) { return layerName == null ? -1 : Array.IndexOf(s_names, layerName); }

        public static string LayerToName(int layer) { return layer >= 0 && layer < 32 ? s_names[layer] ?? "" : ""; }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    // Meshes and colliders of GameObject.CreatePrimitive, through the other stand-in parts by type name.
    internal static class Primitives
    {
        private static Type T(string name) { return typeof(Object).Assembly.GetType("UnityEngine." + name); }

        private static void Set(object target, string member, object value)
        {
            if (target == null) return;
            Type t = target.GetType();
            System.Reflection.PropertyInfo p = t.GetProperty(member);
            if (p != null && p.CanWrite) { p.SetValue(target, value); return; }
            t.GetField(member)?.SetValue(target, value);
        }

        internal static void Build(GameObject go, PrimitiveType type)
        {
            Type meshType = T("Mesh");
            if (meshType != null)
            {
                Object mesh = (Object)Activator.CreateInstance(meshType, true);
                mesh.name = type.ToString();
                List<Vector3> v = new List<Vector3>();
                List<int> tri = new List<int>();
                if (type == PrimitiveType.Cube) Cube(v, tri); else Sphere(v, tri);
                Set(mesh, "vertices", v.ToArray());
                Set(mesh, "triangles", tri.ToArray());
                meshType.GetMethod("RecalculateBounds", Type.EmptyTypes)?.Invoke(mesh, null);
                meshType.GetMethod("RecalculateNormals", Type.EmptyTypes)?.Invoke(mesh, null);
                Type filter = T("MeshFilter");
                if (filter != null) Set(go.AddComponent(filter), "sharedMesh", mesh);
            }
            Type renderer = T("MeshRenderer");
            // Unity's CreatePrimitive also gives the renderer the default material; no material is
            // set here.
            if (renderer != null) go.AddComponent(renderer);
            Type collider = T(type == PrimitiveType.Cube ? "BoxCollider" : "SphereCollider");
            if (collider != null) go.AddComponent(collider);
        }

        private static void Cube(List<Vector3> v, List<int> tri)
        {
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            for (int a = 0; a < 3; a++)
            {
                Vector3 n = axes[a], u = axes[(a + 1) % 3], w = axes[(a + 2) % 3];
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    int b = v.Count;
                    Vector3 c = n * (0.5f * sign);
                    v.Add(c - u * 0.5f - w * 0.5f); v.Add(c + u * 0.5f - w * 0.5f); v.Add(c + u * 0.5f + w * 0.5f); v.Add(c - u * 0.5f + w * 0.5f);
                    if (sign > 0) tri.AddRange(new[] { b, b + 2, b + 1, b, b + 3, b + 2 });
                    else tri.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
                }
            }
        }

        private static void Sphere(List<Vector3> v, List<int> tri)
        {
            const int lon = 16, lat = 8;
            for (int i = 0; i <= lat; i++)
            {
                double th = Math.PI * i / lat;
                for (int j = 0; j <= lon; j++)
                {
                    double ph = 2 * Math.PI * j / lon;
                    v.Add(new Vector3((float)(0.5 * Math.Sin(th) * Math.Cos(ph)), (float)(0.5 * Math.Cos(th)), (float)(0.5 * Math.Sin(th) * Math.Sin(ph))));
                }
            }
            for (int i = 0; i < lat; i++)
                for (int j = 0; j < lon; j++)
                {
                    int a = i * (lon + 1) + j, b = a + lon + 1;
                    tri.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
        }
    }
}
