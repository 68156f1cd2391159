// Stand-in for uGUI's event system (not Unity's code): raycasting the canvases' graphics under the mouse and sending pointer, drag, scroll and selection events.
//
// Host helpers (for the example program and the tests):
//   public static bool EventSystem.ClickElement(string label)
//     Finds an active, interactable UI element whose Text label or whose GameObject name equals
//     label, exactly, and clicks it at the centre of its rect: pointer down, up and click with
//     the left button, sent the way a mouse click on it is sent. A label belongs to the first
//     clickable object at or above it, else to the clickable object laid over it (a button
//     stretched over its row). Among several matches the first in hierarchy order that is not
//     covered by another element wins. Returns false when nothing matches.
//   public static bool EventSystem.TypeText(string text)
//     Types text into the focused InputField (the selected one) as keys would: characters its
//     content type accepts are appended, '\b' deletes the last one, '\n' ends a single-line edit
//     (onEndEdit). The text is all selected when the field is activated, so the first character
//     replaces it. Returns false when no InputField is focused.
//   public static IEnumerable<string> EventSystem.ActiveTexts()
//     The non-empty texts of the active, enabled Text components of the enabled canvases, in
//     hierarchy order (canvases by sortingOrder), leaving out texts that are transparent, clipped
//     away by a RectMask2D or off screen; then the labels the immediate-mode GUI drew in the last frame.
// Keys typed through Host.KeyDown reach the focused InputField too: it reads Input.inputString
// in its Update (letters, digits, Backspace, Return; Escape cancels), see InputField.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    // The uGUI base. Life cycle methods are declared by the classes that need them, so plain
    // graphics stay out of the per-frame loop.
    public abstract class UIBehaviour : MonoBehaviour
    {
        internal bool IsActive() { return isActiveAndEnabled; }
    }

    public class BaseEventData
    {
        internal readonly EventSystem m_system;
        internal bool m_used;

        public BaseEventData(EventSystem eventSystem) { m_system = eventSystem; }

        public void Use() { m_used = true; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        internal Vector2 pressPosition;
        internal RaycastResult pointerCurrentRaycast, pointerPressRaycast;
        internal GameObject pointerPress, pointerDrag;
        internal bool eligibleForClick, dragging, useDragThreshold;

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }

        // The camera of the canvas pressed on (none for an overlay canvas).
        public Camera pressEventCamera { get { return EventSystem.CameraOf(pointerPressRaycast.canvas); } }
    }

    public struct RaycastResult
    {
        internal Canvas canvas;
        internal int depth;

        public GameObject gameObject { get; set; }
    }

    // Sends an event to the enabled handlers on an object, or on the first of its parents that
    // has one; a handler's exception is reported and the others still run.
    internal static class ExecuteEvents
    {
        internal static bool Execute<T>(GameObject target, BaseEventData data, Action<T, BaseEventData> call) where T : class, IEventSystemHandler
        {
            if (Object.IsNull(target) || !target.activeInHierarchy) return false;
            List<T> handlers = new List<T>();
            foreach (Component c in target.m_components.ToArray()) if (Sends(c) && c is T h) handlers.Add(h);
            foreach (T h in handlers)
            {
                try { call(h, data); }
                catch (Exception e) { Host.Report(e); }
            }
            return handlers.Count > 0;
        }

        internal static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData data, Action<T, BaseEventData> call) where T : class, IEventSystemHandler
        {
            for (Transform t = Object.IsNull(root) ? null : root.transform; t != null; t = t.parent)
                if (Execute(t.gameObject, data, call)) return t.gameObject;
            return null;
        }

        internal static GameObject GetEventHandler<T>(GameObject root) where T : class, IEventSystemHandler
        {
            for (Transform t = Object.IsNull(root) ? null : root.transform; t != null; t = t.parent)
                if (Has<T>(t.gameObject)) return t.gameObject;
            return null;
        }

        internal static bool Has<T>(GameObject go) where T : class
        {
            if (!go.activeInHierarchy) return false;
            foreach (Component c in go.m_components) if (c is T && Sends(c)) return true;
            return false;
        }

        private static bool Sends(Component c) { return !c.m_destroyed && (!(c is Behaviour b) || b.isActiveAndEnabled); }
    }

    // The one current event system processes the mouse each frame: it raycasts the graphics of
    // the enabled root canvases that have a GraphicRaycaster (topmost: highest sortingOrder, then
    // last in hierarchy order), and sends pointer down/up/click, begin/drag/end drag (after 10
    // pixels, at once for sliders and scrollbars) and scroll to the first handler up the parents.
    // A press on something that does not take the selection deselects the selected object.
    public class EventSystem : UIBehaviour
    {
        private const float DragThreshold = 10f;
        internal static readonly List<EventSystem> s_systems = new List<EventSystem>();

        private GameObject m_selected;
        private bool m_selecting;
        private readonly PointerEventData[] m_buttons = new PointerEventData[3];
        private Vector2 m_lastPosition;
        private bool m_hasLastPosition;

        public static EventSystem current { get { return s_systems.Count > 0 ? s_systems[0] : null; } }

        public GameObject currentSelectedGameObject { get { return m_selected; } }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (m_selecting) { Debug.LogError("Attempting to select " + (selected == null ? "null" : selected.name) + " while already selecting an object."); return; }
            m_selecting = true;
            try
            {
                if (selected == m_selected) return;
                BaseEventData data = new BaseEventData(this);
                GameObject old = m_selected;
                ExecuteEvents.Execute<IDeselectHandler>(old, data, (h, e) => h.OnDeselect(e));
                m_selected = selected;
                ExecuteEvents.Execute<ISelectHandler>(selected, data, (h, e) => h.OnSelect(e));
            }
            finally { m_selecting = false; }
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            Raycast(eventData.position, raycastResults);
        }

        private void OnEnable() { s_systems.Add(this); }
        private void OnDisable() { s_systems.Remove(this); }

        private void Update()
        {
            if (current != this) return;
            Canvas.ForceUpdateCanvases();
            Vector2 pos = Input.mousePosition;
            List<RaycastResult> hits = new List<RaycastResult>();
            Raycast(pos, hits);
            RaycastResult top = hits.Count > 0 ? hits[0] : default(RaycastResult);
            Vector2 delta = m_hasLastPosition ? pos - m_lastPosition : Vector2.zero;
            m_lastPosition = pos;
            m_hasLastPosition = true;
            for (int b = 0; b < 3; b++)
            {
                PointerEventData d = m_buttons[b] ?? (m_buttons[b] = new PointerEventData(this) { button = (PointerEventData.InputButton)b });
                d.position = pos;
                d.delta = delta;
                d.scrollDelta = Vector2.zero;
                d.pointerCurrentRaycast = top;
                d.m_used = false;
                if (Input.GetMouseButtonDown(b)) Press(this, d, top.gameObject);
                if (Input.GetMouseButton(b)) Drag(d);
                if (Input.GetMouseButtonUp(b)) Release(d, top.gameObject);
            }
            Vector2 scroll = Input.mouseScrollDelta;
            if (scroll.sqrMagnitude > 0f)
            {
                PointerEventData d = m_buttons[0];
                d.scrollDelta = scroll;
                ExecuteEvents.ExecuteHierarchy<IScrollHandler>(ExecuteEvents.GetEventHandler<IScrollHandler>(top.gameObject), d, (h, e) => h.OnScroll((PointerEventData)e));
            }
        }

        private static void Press(EventSystem system, PointerEventData d, GameObject over)
        {
            d.m_used = false;
            d.eligibleForClick = true;
            d.dragging = false;
            d.delta = Vector2.zero;
            d.pressPosition = d.position;
            d.pointerPressRaycast = d.pointerCurrentRaycast;
            if (system != null && ExecuteEvents.GetEventHandler<ISelectHandler>(over) != system.m_selected) system.SetSelectedGameObject(null);
            GameObject press = ExecuteEvents.ExecuteHierarchy<IPointerDownHandler>(over, d, (h, e) => h.OnPointerDown((PointerEventData)e));
            if (press == null) press = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
            d.pointerPress = press;
            d.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(over);
            d.useDragThreshold = !(d.pointerDrag != null && d.pointerDrag.GetComponent<Selectable>() is Selectable s && s.DragsAtOnce);
        }

        private static void Drag(PointerEventData d)
        {
            if (d.pointerDrag == null || d.delta.sqrMagnitude <= 0f) return;
            if (!d.dragging)
            {
                float threshold = d.useDragThreshold ? DragThreshold : 0f;
                if ((d.position - d.pressPosition).sqrMagnitude < threshold * threshold) return;
                ExecuteEvents.Execute<IBeginDragHandler>(d.pointerDrag, d, (h, e) => h.OnBeginDrag((PointerEventData)e));
                d.dragging = true;
            }
            if (d.pointerPress != d.pointerDrag)
            {
                ExecuteEvents.Execute<IPointerUpHandler>(d.pointerPress, d, (h, e) => h.OnPointerUp((PointerEventData)e));
                d.eligibleForClick = false;
                d.pointerPress = null;
            }
            ExecuteEvents.Execute<IDragHandler>(d.pointerDrag, d, (h, e) => h.OnDrag((PointerEventData)e));
        }

        private static void Release(PointerEventData d, GameObject over)
        {
            ExecuteEvents.Execute<IPointerUpHandler>(d.pointerPress, d, (h, e) => h.OnPointerUp((PointerEventData)e));
            GameObject clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
            if (d.pointerPress != null && d.pointerPress == clickHandler && d.eligibleForClick)
                ExecuteEvents.Execute<IPointerClickHandler>(d.pointerPress, d, (h, e) => h.OnPointerClick((PointerEventData)e));
            if (d.pointerDrag != null && d.dragging)
                ExecuteEvents.Execute<IEndDragHandler>(d.pointerDrag, d, (h, e) => h.OnEndDrag((PointerEventData)e));
            d.eligibleForClick = false;
            d.pointerPress = null;
            d.pointerDrag = null;
            d.dragging = false;
        }

        internal static Camera CameraOf(Canvas canvas)
        {
            return canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        }

        // ---- raycasting ----

        // The enabled root canvases in drawing order: lower sortingOrder first.
        private static List<Canvas> RootCanvases(bool withRaycaster)
        {
            List<Canvas> l = new List<Canvas>();
            foreach (Canvas c in Canvas.s_enabled)
            {
                if (!c.isActiveAndEnabled || !c.isRootCanvas) continue;
                if (withRaycaster && !(c.GetComponent<GraphicRaycaster>() is GraphicRaycaster r && r.isActiveAndEnabled)) continue;
                l.Add(c);
            }
            Canvas[] sorted = l.ToArray();
            int[] keys = Array.ConvertAll(sorted, c => c.sortingOrder);
            Array.Sort(keys, sorted);
            l.Clear();
            l.AddRange(sorted);
            return l;
        }

        private static void Raycast(Vector2 screen, List<RaycastResult> results)
        {
            int first = results.Count, depth = 0;
            foreach (Canvas c in RootCanvases(true))
            {
                Transform t = c.transform, parent = t.parent;
                Vector3 world = new Vector3(screen.x, screen.y, 0f);
                Collect(t, parent == null ? world : parent.InverseTransformPoint(world), default(Rect), screen, c, CameraOf(c), results, ref depth);
            }
            results.Sort(first, results.Count - first, Comparer<RaycastResult>.Create((a, b) => b.depth.CompareTo(a.depth)));
        }

        // Walks down with the point in each parent's local space and the parent's rect (overlay
        // canvases); a camera canvas tests each rect through its camera.
        private static void Collect(Transform t, Vector3 point, Rect parentRect, Vector2 screen, Canvas canvas, Camera cam, List<RaycastResult> results, ref int depth)
        {
            GameObject go = t.gameObject;
            if (!go.activeSelf) return;
            Vector3 q = Quaternion.Inverse(t.localRotation) * (point - t.localPosition);
            Vector3 s = t.localScale;
            point = new Vector3(s.x == 0f ? 0f : q.x / s.x, s.y == 0f ? 0f : q.y / s.y, s.z == 0f ? 0f : q.z / s.z);
            RectTransform rt = t as RectTransform;
            Rect r = rt != null ? rt.RectIn(parentRect) : default(Rect);
            bool inside = rt != null && (cam == null ? r.Contains((Vector2)point) : RectTransformUtility.RectangleContainsScreenPoint(rt, screen, cam));
            RectMask2D mask = go.GetComponent<RectMask2D>();
            if (mask != null && mask.enabled && rt != null && !inside) return;
            Graphic g = go.GetComponent<Graphic>();
            if (g != null && g.enabled && g.raycastTarget && inside)
                results.Add(new RaycastResult { gameObject = go, canvas = canvas, depth = depth });
            depth++;
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), point, r, screen, canvas, cam, results, ref depth);
        }

        // ---- host helpers ----

        public static bool ClickElement(string label)
        {
            Canvas.ForceUpdateCanvases();
            List<GameObject> matches = new List<GameObject>(), targets = new List<GameObject>();
            foreach (Canvas c in RootCanvases(false)) FindMatches(c.transform, label, matches);
            foreach (GameObject match in matches)
            {
                GameObject t = TargetFor(match);
                if (t != null && !targets.Contains(t)) targets.Add(t);
            }
            if (targets.Count == 0) return false;
            GameObject target = targets[0];
            foreach (GameObject candidate in targets)
            {
                List<RaycastResult> hits = new List<RaycastResult>();
                Raycast(Centre(candidate), hits);
                if (hits.Count > 0 && hits[0].gameObject.transform.IsChildOf(candidate.transform)) { target = candidate; break; }
            }
            EventSystem system = current;
            PointerEventData d = new PointerEventData(system) { button = PointerEventData.InputButton.Left, position = Centre(target) };
            d.pointerCurrentRaycast = new RaycastResult { gameObject = target, canvas = target.GetComponentInParent<Canvas>() };
            Press(system, d, target);
            Release(d, target);
            return true;
        }

        private static void FindMatches(Transform t, string label, List<GameObject> matches)
        {
            GameObject go = t.gameObject;
            if (!go.activeSelf) return;
            Text text = go.GetComponent<Text>();
            if (go.name == label || text != null && text.enabled && text.text == label) matches.Add(go);
            for (int i = 0; i < t.childCount; i++) FindMatches(t.GetChild(i), label, matches);
        }

        // The element a label or name belongs to, as a click on its centre reaches it: going up
        // from it, the first object with a pointer down or click handler, or else the topmost such
        // object in that level's subtree whose rect holds the label's centre (a button laid over
        // its row or tile); none when that is a Selectable that is not interactable.
        private static GameObject TargetFor(GameObject match)
        {
            bool rect = match.transform is RectTransform;
            Vector2 centre = rect ? Centre(match) : Vector2.zero;
            for (Transform a = match.transform; a != null; a = a.parent)
            {
                if (IsClickable(a.gameObject)) return Interactable(a.gameObject);
                GameObject best = null;
                if (rect) FindClickableAt(a, centre, ref best);
                if (best != null) return Interactable(best);
                if (a.GetComponent<Canvas>() != null) break;
            }
            return null;
        }

        private static void FindClickableAt(Transform t, Vector2 screen, ref GameObject best)
        {
            if (!t.gameObject.activeSelf) return;
            if (IsClickable(t.gameObject) && t is RectTransform rt && RectTransformUtility.RectangleContainsScreenPoint(rt, screen, null)) best = t.gameObject;
            for (int i = 0; i < t.childCount; i++) FindClickableAt(t.GetChild(i), screen, ref best);
        }

        private static bool IsClickable(GameObject go)
        {
            return ExecuteEvents.Has<IPointerClickHandler>(go) || ExecuteEvents.Has<IPointerDownHandler>(go);
        }

        private static GameObject Interactable(GameObject go)
        {
            Selectable s = go.GetComponent<Selectable>();
            return s != null && s.isActiveAndEnabled && !s.interactable ? null : go;
        }

        private static Vector2 Centre(GameObject go)
        {
            if (!(go.transform is RectTransform rt)) return go.transform.position;
            Rect r = ScreenRect(rt);
            return r.center;
        }

        private static Rect ScreenRect(RectTransform rt)
        {
            Vector3[] c = new Vector3[4];
            rt.GetWorldCorners(c);
            float x0 = c[0].x, x1 = c[0].x, y0 = c[0].y, y1 = c[0].y;
            for (int i = 1; i < 4; i++) { x0 = Mathf.Min(x0, c[i].x); x1 = Mathf.Max(x1, c[i].x); y0 = Mathf.Min(y0, c[i].y); y1 = Mathf.Max(y1, c[i].y); }
            return Rect.MinMaxRect(x0, y0, x1, y1);
        }

        public static bool TypeText(string text)
        {
            EventSystem system = current;
            GameObject selected = system == null ? null : system.m_selected;
            InputField input = selected == null ? null : selected.GetComponent<InputField>();
            if (input == null || !input.isFocused) return false;
            input.Type(text);
            return true;
        }

        public static IEnumerable<string> ActiveTexts()
        {
            Canvas.ForceUpdateCanvases();
            List<string> texts = new List<string>();
            foreach (Canvas c in RootCanvases(false)) CollectTexts(c.transform, new Rect(0f, 0f, Screen.width, Screen.height), texts);
            // The immediate-mode GUI draws over the canvases.
            texts.AddRange(GUI.DrawnLabels());
            return texts;
        }

        private static void CollectTexts(Transform t, Rect clip, List<string> texts)
        {
            GameObject go = t.gameObject;
            if (!go.activeSelf) return;
            RectTransform rt = t as RectTransform;
            RectMask2D mask = go.GetComponent<RectMask2D>();
            if (mask != null && mask.enabled && rt != null)
            {
                Rect r = ScreenRect(rt);
                clip = Rect.MinMaxRect(Mathf.Max(clip.xMin, r.xMin), Mathf.Max(clip.yMin, r.yMin), Mathf.Min(clip.xMax, r.xMax), Mathf.Min(clip.yMax, r.yMax));
                if (clip.width <= 0f || clip.height <= 0f) return;
            }
            Text text = go.GetComponent<Text>();
            if (text != null && text.enabled && text.text.Length > 0 && text.color.a > 0f && rt != null && ScreenRect(rt).Overlaps(clip)) texts.Add(text.text);
            for (int i = 0; i < t.childCount; i++) CollectTexts(t.GetChild(i), clip, texts);
        }
    }

    internal static class UiStatics
    {
        // Host.Reset forgets the canvases and event systems with everything else.
#pragma warning disable CA2255
        [ModuleInitializer]
        internal static void Init() { Host.Resetting += () => { Canvas.s_enabled.Clear(); EventSystem.s_systems.Clear(); }; }
#pragma warning restore CA2255
    }

    // Processing is done by the EventSystem itself; this marks the usual companion component.
    public class StandaloneInputModule : UIBehaviour { }

    public enum EventTriggerType { PointerClick = 4 }

    public class EventTrigger : MonoBehaviour, IPointerClickHandler
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers { get; set; } = new List<Entry>();

        public void OnPointerClick(PointerEventData eventData)
        {
            foreach (Entry entry in triggers.ToArray()) if (entry != null && entry.eventID == EventTriggerType.PointerClick && entry.callback != null) entry.callback.Invoke(eventData);
        }
    }
}
