// Stand-in for uGUI's graphics (not Unity's code): Graphic, Text, Image, RawImage, RectMask2D, Outline, and the font and text enums. Nothing is drawn; they hold what they show.
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public sealed class Font : Object
    {
        private Font() { }
    }

    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1 }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }
}

namespace UnityEngine.UI
{
    // A raycast target when raycastTarget is set: the event system hits it inside its rect.
    public abstract class Graphic : UIBehaviour
    {
        private Color m_color = Color.white;

        public Color color { get { return m_color; } set { m_color = value; } }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    public class Text : Graphic
    {
        private string m_text = string.Empty;

        public string text
        {
            get { return m_text; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_text = value ?? string.Empty; }
        }

        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public bool supportRichText { get; set; } = true;

        // No font is rasterized: the widest line is estimated at 0.55 em a character (bold 0.6).
        public float preferredWidth
        {
            get
            {
                string s = supportRichText ? Regex.Replace(m_text, "</?(b|i|color|size|material|quad)(=[^>]*)?>", string.Empty) : m_text;
                int widest = 0;
                foreach (string line in s.Split('\n')) if (line.Length > widest) widest = line.Length;
                return widest * fontSize * (fontStyle == FontStyle.Bold ? 0.6f : 0.55f);
            }
        }
    }

    public class Image : Graphic
    {
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    // Clips its children: the event system hits nothing of the subtree outside this rect, and
    // the screen listing leaves out what lies outside it.
    public class RectMask2D : UIBehaviour
    {
    }

    public class Outline : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }
}
