// Stand-in for UnityEngine's immediate-mode GUI (not Unity's code): GUI state, styles and skins; drawing calls show nothing
// but the labels of the latest frame's OnGUI pass are kept for the host's screen listing (EventSystem.ActiveTexts).
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUIContent
    {
        private GUIContent() { }
        public static readonly GUIContent none = new GUIContent();
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        internal GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; internal set; } = new GUIStyleState();
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; } = new GUIStyle { normal = new GUIStyleState { textColor = Color.white } };
    }

    public static class GUI
    {
        private static GUISkin s_skin;

        static GUI() { Host.Resetting += Reset; Reset(); }

        private static readonly List<string> s_labels = new List<string>();
        private static int s_labelFrame = -1;

        private static void Reset() { color = Color.white; matrix = Matrix4x4.identity; s_labels.Clear(); s_labelFrame = -1; }

        public static Color color { get; set; }
        public static Matrix4x4 matrix { get; set; }

        public static GUISkin skin
        {
            get
            {
                if (s_skin == null) s_skin = new GUISkin { name = "DefaultSkin" };
                return s_skin;
            }
        }

        public static void Label(Rect position, string text) { Record(position, text); }
        public static void Label(Rect position, string text, GUIStyle style) { Record(position, text); }
        public static void Box(Rect position, GUIContent content) { }
        public static void DrawTexture(Rect position, Texture image) { }

        // A visible, on-screen label of this frame; the first label of a new frame drops the last frame's.
        private static void Record(Rect position, string text)
        {
            if (s_labelFrame != Time.frameCount) { s_labels.Clear(); s_labelFrame = Time.frameCount; }
            if (!string.IsNullOrEmpty(text) && color.a > 0f && position.Overlaps(new Rect(0f, 0f, Screen.width, Screen.height))) s_labels.Add(text);
        }

        // The labels drawn in the current frame's OnGUI pass, in drawing order.
        internal static List<string> DrawnLabels() { return s_labelFrame == Time.frameCount ? new List<string>(s_labels) : new List<string>(); }
    }

    public static class GUIUtility
    {
        // Turns what follows by angle degrees around a point of the GUI (y down).
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 p = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            GUI.matrix = Matrix4x4.Translate(p) * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, angle)) * Matrix4x4.Translate(-p) * GUI.matrix;
        }
    }
}
