// Stand-in for UnityEngine's RectTransform, RectTransformUtility and Canvas (not Unity's code): anchor math and the screen-sized root canvas.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    // The rect comes from the parent's rect, the anchors, the pivot and sizeDelta; the local
    // position is the pivot placed at the anchors plus anchoredPosition. Every change pushes the
    // new local positions down the subtree, so the Transform world math (TransformPoint,
    // position, GetWorldCorners) stays right. A root canvas's rect is the screen divided by its
    // scale factor, placed at the screen's pixels (overlay canvas: world = screen pixels).
    public sealed class RectTransform : Transform
    {
        [SerializeField] private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchoredPosition = Vector2.zero;
        [SerializeField] private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        private Vector2 m_applied;
        private bool m_hasApplied;

        private RectTransform() { }

        public Vector2 anchorMin { get { return m_AnchorMin; } set { m_AnchorMin = value; Apply(); } }
        public Vector2 anchorMax { get { return m_AnchorMax; } set { m_AnchorMax = value; Apply(); } }
        public Vector2 pivot { get { return m_Pivot; } set { m_Pivot = value; Apply(); } }
        public Vector2 anchoredPosition { get { Adopt(); return m_AnchoredPosition; } set { m_AnchoredPosition = value; Apply(); } }
        public Vector2 sizeDelta { get { return m_SizeDelta; } set { m_SizeDelta = value; Apply(); } }

        public Vector2 offsetMin
        {
            get { Adopt(); return m_AnchoredPosition - m_SizeDelta * m_Pivot; }
            set
            {
                Vector2 d = value - offsetMin;
                m_SizeDelta -= d;
                m_AnchoredPosition += d * (Vector2.one - m_Pivot);
                Apply();
            }
        }

        public Vector2 offsetMax
        {
            get { Adopt(); return m_AnchoredPosition + m_SizeDelta * (Vector2.one - m_Pivot); }
            set
            {
                Vector2 d = value - offsetMax;
                m_SizeDelta += d;
                m_AnchoredPosition += d * m_Pivot;
                Apply();
            }
        }

        public Rect rect { get { return RectIn(ParentRect()); } }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements."); return; }
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        private Rect ParentRect()
        {
            return m_parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
        }

        // The canvas that sizes this rect to the screen: a root, non-world-space canvas on this object.
        private Canvas DrivingCanvas()
        {
            if (m_gameObject == null) return null;
            Canvas c = m_gameObject.GetComponent<Canvas>();
            return c != null && c.renderMode != RenderMode.WorldSpace && c.isRootCanvas ? c : null;
        }

        // The rect given the parent's rect (the event system walks down with it).
        internal Rect RectIn(Rect parentRect) { return DrivingCanvas() is Canvas c ? Centred(new Vector2(Screen.width, Screen.height) / c.ScaleFactor) : RectWithin(parentRect); }

        private Rect RectWithin(Rect parentRect) { return Centred(parentRect.size * (m_AnchorMax - m_AnchorMin) + m_SizeDelta); }

        private Rect Centred(Vector2 size) { return new Rect(-(size * m_Pivot), size); }

        private Vector2 AnchorReference(Rect parentRect)
        {
            Vector2 a = m_AnchorMin + (m_AnchorMax - m_AnchorMin) * m_Pivot;
            return parentRect.position + parentRect.size * a;
        }

        // A local position written through the Transform (e.g. SetParent keeping the world
        // position) becomes the new anchoredPosition.
        private void Adopt() { Adopt(null); }

        private void Adopt(Rect? parentRect)
        {
            if (!m_hasApplied || (Vector2)m_localPosition == m_applied || DrivingCanvas() != null) return;
            m_AnchoredPosition = (Vector2)m_localPosition - AnchorReference(parentRect ?? ParentRect());
            m_applied = m_localPosition;
        }

        internal override void OnParentChanged() { Apply(); }

        internal void Apply() { ApplyWithin(ParentRect()); }

        private void ApplyWithin(Rect parentRect)
        {
            Canvas c = DrivingCanvas();
            Rect own;
            if (c != null)
            {
                float s = c.ScaleFactor;
                Vector3 ps = m_parent == null ? Vector3.one : m_parent.lossyScale;
                m_localScale = new Vector3(ps.x == 0f ? s : s / ps.x, ps.y == 0f ? s : s / ps.y, ps.z == 0f ? s : s / ps.z);
                position = new Vector3(m_Pivot.x * Screen.width, m_Pivot.y * Screen.height, m_parent == null ? 0f : m_parent.position.z);
                own = rect;
            }
            else
            {
                Adopt(parentRect);
                Vector2 p = AnchorReference(parentRect) + m_AnchoredPosition;
                m_localPosition = new Vector3(p.x, p.y, m_localPosition.z);
                own = RectWithin(parentRect);
            }
            m_applied = m_localPosition;
            m_hasApplied = true;
            foreach (Transform child in m_children) if (child is RectTransform rt) rt.ApplyWithin(own);
        }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorld(rect, screenPoint, cam, out Vector3 world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return rect != null && ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
        }

        // Without a camera the screen pixel is the world point (overlay); with one, the camera
        // ray through the pixel meets the rect's plane.
        private static bool ScreenPointToWorld(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 world)
        {
            world = Vector3.zero;
            if (rect == null) return false;
            Vector3 origin = rect.position;
            Ray ray = cam == null ? new Ray(new Vector3(screenPoint.x, screenPoint.y, origin.z - 1000f), Vector3.forward) : cam.ScreenPointToRay(screenPoint);
            Plane plane = new Plane(rect.rotation * Vector3.back, origin);
            if (!plane.Raycast(ray, out float enter)) return false;
            world = ray.GetPoint(enter);
            return true;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class Canvas : Behaviour
    {
        internal static readonly List<Canvas> s_enabled = new List<Canvas>();
        private Vector3 m_appliedScreen = new Vector3(-1f, -1f, -1f);

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }

        internal bool isRootCanvas
        {
            get
            {
                for (Transform t = transform.parent; t != null; t = t.parent) if (t.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }

        internal float ScaleFactor
        {
            get
            {
                CanvasScaler scaler = GetComponent<CanvasScaler>();
                return scaler != null && scaler.enabled ? scaler.Scale() : 1f;
            }
        }

        // The layout is kept current as it changes; this only follows a changed screen size or scale.
        public static void ForceUpdateCanvases() { foreach (Canvas c in s_enabled.ToArray()) c.Refresh(false); }

        internal void Refresh(bool force)
        {
            Vector3 key = new Vector3(Screen.width, Screen.height, ScaleFactor);
            if (!force && key == m_appliedScreen) return;
            m_appliedScreen = key;
            if (transform is RectTransform rt) rt.Apply();
        }

        private void Awake()
        {
            if (!(transform is RectTransform)) gameObject.AddComponent<RectTransform>();
        }

        private void OnEnable() { s_enabled.Add(this); Refresh(true); }
        private void OnDisable() { s_enabled.Remove(this); }
        private void Update() { Refresh(false); }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1 }

        private ScaleMode m_mode;
        private Vector2 m_reference = new Vector2(800f, 600f);
        private float m_match;

        public ScaleMode uiScaleMode { get { return m_mode; } set { m_mode = value; Changed(); } }
        public Vector2 referenceResolution { get { return m_reference; } set { m_reference = value; Changed(); } }
        public float matchWidthOrHeight { get { return m_match; } set { m_match = value; Changed(); } }

        // Scale with screen size blends the width and height ratios in log space.
        internal float Scale()
        {
            if (m_mode != ScaleMode.ScaleWithScreenSize || m_reference.x <= 0f || m_reference.y <= 0f) return 1f;
            float w = (float)System.Math.Log2(Screen.width / m_reference.x);
            float h = (float)System.Math.Log2(Screen.height / m_reference.y);
            return Mathf.Pow(2f, Mathf.Lerp(w, h, m_match));
        }

        private void Changed() { Canvas c = GetComponent<Canvas>(); if (c != null) c.Refresh(false); }
    }

    // Marks a canvas whose graphics the event system raycasts.
    public class GraphicRaycaster : EventSystems.UIBehaviour { }
}
