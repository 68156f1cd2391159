/*
 * Builds the studio's uGUI elements from code: coloured rectangles, text labels, icon images and
 * buttons. Text sizes pass through StudioTypography.Normalize, and all text shares one lazily
 * loaded built-in font. Helpers set RectTransform anchors for fixed top-left placement, full
 * stretching, or top and bottom bands. Every button made here also reports its clicks to
 * WorkspaceCanvasModule.CaptureShortcutButton.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ValheimAxiom.UI.Studio
{
    internal static class StudioUIFactory
    {
        private static Font _font;

        /// <summary>
        /// Loaded on first use and cached; Arial.ttf is tried only when LegacyRuntime.ttf yields
        /// null.
        /// </summary>
        public static Font Font
        {
            get
            {
                if (_font == null)
                {
                    _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                    if (_font == null) _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
                }
                return _font;
            }
        }

        public static GameObject CreateRect(string name, Transform parent, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            // Passing false keeps local layout values instead of preserving the world position
            // under the new parent.
            go.transform.SetParent(parent, false);
            go.GetComponent<Image>().color = color;
            return go;
        }

        public static Text CreateText(string name, Transform parent, string value, int size, Color color, TextAnchor anchor = TextAnchor.MiddleLeft)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var text = go.GetComponent<Text>();
            StudioLanguage.Register(text);
            text.font = Font;
            text.text = value;
            // Requested sizes are remapped, e.g. 11 becomes 14.
            text.fontSize = StudioTypography.Normalize(size);
            text.color = color;
            text.alignment = anchor;
            text.lineSpacing = 1.12f;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            // Labels take no raycasts, so clicks reach the button or panel beneath them.
            text.raycastTarget = false;
            return text;
        }

        public static RawImage CreateIconImage(string name, Transform parent, Texture2D texture, float x, float y, float size, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(RawImage));
            go.transform.SetParent(parent, false);
            // Places a square icon at x, y from the parent's top-left corner.
            SetTopLeft(go.GetComponent<RectTransform>(), x, y, size, size);
            var image = go.GetComponent<RawImage>();
            image.texture = texture;
            image.color = color;
            image.raycastTarget = false;
            return image;
        }
        public static Button CreateButton(string name, Transform parent, string label, int size, Color background, Color textColor)
        {
            var go = CreateRect(name, parent, background);
            var button = go.AddComponent<Button>();
            // Added before any listener the caller adds, so this call runs ahead of those on each
            // click.
            button.onClick.AddListener(() => WorkspaceCanvasModule.CaptureShortcutButton(button));
            var colors = button.colors;
            colors.normalColor = background;
            // Hover moves 85% of the way toward the palette hover colour, and disabled keeps the
            // background RGB at 40% opacity.
            colors.highlightedColor = Color.Lerp(background, StudioPalette.ButtonHover, 0.85f);
            colors.pressedColor = StudioPalette.AccentSoft;
            colors.selectedColor = StudioPalette.AccentSoft;
            colors.disabledColor = new Color(background.r, background.g, background.b, 0.4f);
            colors.colorMultiplier = 1f;
            button.colors = colors;
            var text = CreateText("Label", go.transform, label, size, textColor, TextAnchor.MiddleCenter);
            text.fontStyle = FontStyle.Normal;
            // Best fit lets long labels shrink down to 9 but never grow past the normalized size.
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 9;
            text.resizeTextMaxSize = text.fontSize;
            Stretch(text.rectTransform, 0f, 0f, 0f, 0f);
            return button;
        }

        /// <summary>
        /// Anchors and pivot sit at the parent's top-left and y counts downward, so x 10, y 20
        /// places the rect 10 right of and 20 below that corner.
        /// </summary>
        public static void SetTopLeft(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Fills the parent minus the given insets; positive values move each edge inward, which is
        /// why right and top are negated.
        /// </summary>
        public static void Stretch(RectTransform rect, float left = 0f, float top = 0f, float right = 0f, float bottom = 0f)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-right, -top);
        }

        /// <summary>
        /// Full-width band of the given height along the parent's top edge.
        /// </summary>
        public static void AnchorTop(RectTransform rect, float height)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.offsetMin = new Vector2(0f, -height);
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Same as AnchorTop, but along the bottom edge.
        /// </summary>
        public static void AnchorBottom(RectTransform rect, float height)
        {
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = new Vector2(0f, height);
        }
    }
}
