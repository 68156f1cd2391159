/*
 * Draws the editor's immediate-mode GUI while visible: a tool bar, a main settings and selection
 * window, a right panel filled by BuildPiecesBrowser, and a small software cursor. Each OnGUI pass
 * builds styles once, right-aligns the right panel when needed, lays out the three windows,
 * applies their resize handles and publishes the final rects through static properties.
 * IsMouseOverEditorGui tests the mouse against those published rects. Visibility is static state
 * that EditorInput also reads. The panels read and write state on other components' singletons
 * directly, and config toggles are saved as soon as they change.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimAxiom
{
    public sealed class EditorWindow : MonoBehaviour
    {
        /// <summary>
        /// Static, so EditorInput and other components can read visibility without holding a
        /// reference to this component.
        /// </summary>
        private static bool _visible;
        public static bool IsVisible => _visible;

        /// <summary>
        /// Rects use GUI coordinates with the origin at the top left; GUI.Window updates them on
        /// drag and ResizeHandle on resize.
        /// </summary>
        private Rect _toolbarRect = new Rect(8f, 28f, 112f, 500f);
        private Rect _mainRect = new Rect(128f, 28f, 310f, 250f);
        /// <summary>
        /// An x of 0 triggers the right-alignment in OnGUI on the first visible pass.
        /// </summary>
        private Rect _rightRect = new Rect(0f, 70f, 330f, 640f);

        private Vector2 _toolbarScroll;
        private Vector2 _mainScroll;

        /// <summary>
        /// Holds the last message set by a build-rule toggle, shown at the bottom of the main
        /// window.
        /// </summary>
        private string _status = "Bereit";

        /// <summary>
        /// Styles and textures are built lazily in EnsureStyles, because GUI.skin can only be read
        /// inside OnGUI.
        /// </summary>
        private GUIStyle _window;
        private GUIStyle _button;
        private GUIStyle _activeButton;
        private GUIStyle _title;
        private GUIStyle _section;
        private Texture2D _bg;
        private Texture2D _panel;
        private Texture2D _blue;
        private Texture2D _cursor;

        /// <summary>
        /// Copies of the rects as of the last OnGUI pass; they keep their last values while the
        /// editor is hidden.
        /// </summary>
        public static Rect CurrentMainRect { get; private set; }
        public static Rect CurrentToolbarRect { get; private set; }
        public static Rect CurrentRightRect { get; private set; }

        public static bool IsMouseOverEditorGui
        {
            get
            {
                if (!_visible)
                    return false;

                // The mouse position is flipped into GUI coordinates first: with a screen height
                // of 1080, a mouse y of 100 becomes 980.
                return CurrentMainRect.Contains(EventSafeMousePosition()) ||
                       CurrentToolbarRect.Contains(EventSafeMousePosition()) ||
                       CurrentRightRect.Contains(EventSafeMousePosition());
            }
        }

        public static void SetVisible(bool visible)
        {
            _visible = visible;
        }

        private static Vector2 EventSafeMousePosition()
        {
            // Input.mousePosition has its origin at the bottom left, while GUI rects use the top
            // left, so y is flipped.
            return new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        }

        private void OnGUI()
        {
            if (!_visible)
                return;

            EnsureStyles();

            if (BuilderMode.Instance != null)
            {
                // Called on every GUI event while visible, so the editor cursor is reapplied
                // continually.
                BuilderMode.Instance.ForceEditorCursor();
            }

            // Moves the panel when it sits at or left of 0 or within 60 px of the right edge: on a
            // 1920 px screen a 330 px panel goes to x = 1920 - 330 - 8 = 1582.
            if (_rightRect.x <= 0f || _rightRect.x > Screen.width - 60)
            {
                _rightRect.x = Screen.width - _rightRect.width - 8f;
            }

            // Each window needs its own id so Unity keeps their drag and focus state apart; titles
            // are empty because each window draws its own heading.
            _toolbarRect = GUI.Window(934200, _toolbarRect, DrawToolbar, "", _window);
            _mainRect = GUI.Window(934201, _mainRect, DrawWindow, "", _window);
            _rightRect = GUI.Window(934202, _rightRect, DrawRightPanel, "", _window);

            // Handles are drawn in screen space after the windows, at each rect's bottom-right
            // corner; heights are capped at 20 px less than the screen height.
            _toolbarRect = ResizeHandle(_toolbarRect, 88f, 250f, 170f, Screen.height - 20);
            _mainRect = ResizeHandle(_mainRect, 280f, 150f, 520f, Screen.height - 20);
            _rightRect = ResizeHandle(_rightRect, 260f, 260f, 540f, Screen.height - 20);

            CurrentToolbarRect = _toolbarRect;
            CurrentMainRect = _mainRect;
            CurrentRightRect = _rightRect;

            // Draws an 8 by 8 white square with its top-left corner at the pointer.
            DrawSoftwareCursor();
        }

        private void EnsureStyles()
        {
            // _window serves as the sentinel: every style and texture is created in the same pass,
            // so one check covers them all.
            if (_window != null)
                return;

            _bg = MakeTex(new Color(0.018f, 0.020f, 0.024f, 0.96f));
            _panel = MakeTex(new Color(0.050f, 0.055f, 0.065f, 0.98f));
            _blue = MakeTex(new Color(0.080f, 0.250f, 0.580f, 1.0f));
            _cursor = MakeTex(Color.white);

            _window = new GUIStyle(GUI.skin.window);
            _window.normal.background = _bg;
            _window.padding = new RectOffset(8, 8, 8, 8);
            _window.normal.textColor = Color.white;

            _button = new GUIStyle(GUI.skin.button);
            _button.normal.textColor = Color.white;
            _button.hover.textColor = Color.white;
            _button.fontSize = 12;

            _activeButton = new GUIStyle(_button);
            _activeButton.normal.background = _blue;
            _activeButton.hover.background = _blue;
            _activeButton.active.background = _blue;

            _title = new GUIStyle(GUI.skin.label);
            _title.fontSize = 18;
            _title.normal.textColor = Color.white;

            _section = new GUIStyle(GUI.skin.box);
            _section.normal.background = _panel;
            _section.normal.textColor = Color.white;
            _section.padding = new RectOffset(8, 8, 8, 8);
        }

        /// <summary>
        /// Builds a 1 by 1 texture that GUI styles stretch as a solid background; Apply uploads the
        /// pixel so it can be drawn.
        /// </summary>
        private static Texture2D MakeTex(Color c)
        {
            Texture2D t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        private void DrawSoftwareCursor()
        {
            Vector2 m = EventSafeMousePosition();
            GUI.DrawTexture(new Rect(m.x, m.y, 8f, 8f), _cursor);
        }

        /// <summary>
        /// Without an EditorInput only the title is drawn; the early return also skips the drag
        /// strip, so the tool bar cannot be moved then.
        /// </summary>
        private void DrawToolbar(int id)
        {
            EditorInput input = EditorInput.Instance;

            GUILayout.Label("AXIOM", _title);

            if (input == null)
            {
                GUILayout.Label("Input fehlt");
                return;
            }

            _toolbarScroll = GUILayout.BeginScrollView(_toolbarScroll);

            DrawToolButton(input, EditorTool.Select, "Select");

            GUILayout.Space(8);
            GUILayout.Label("Bauen");
            DrawToolButton(input, EditorTool.PlacePiece, "Teil");

            GUILayout.Space(8);
            GUILayout.Label("Formen");
            DrawToolButton(input, EditorTool.ShapeSquare, "Quadrat");
            DrawToolButton(input, EditorTool.ShapeCircle, "Kreis");

            GUILayout.Space(8);
            GUILayout.Label("Transform");
            DrawToolButton(input, EditorTool.Move, "Move");
            DrawToolButton(input, EditorTool.Rotate, "Rotate");
            DrawToolButton(input, EditorTool.Scale, "Scale");

            GUILayout.Space(8);
            GUILayout.Label("Welt");
            DrawToolButton(input, EditorTool.Terrain, "Terrain");
            DrawToolButton(input, EditorTool.Paint, "Paint");
            DrawToolButton(input, EditorTool.Blueprint, "Blueprint");
            DrawToolButton(input, EditorTool.Settings, "Prefs");

            GUILayout.EndScrollView();
            // Only the top 18 px strip drags the window; the large width covers any window width.
            GUI.DragWindow(new Rect(0, 0, 10000, 18));
        }

        private void DrawToolButton(EditorInput input, EditorTool tool, string label)
        {
            // The button of the current tool is drawn with the blue _activeButton style.
            bool selected = input.CurrentTool == tool;

            if (GUILayout.Button(label, selected ? _activeButton : _button, GUILayout.Height(32)))
                input.SetTool(tool);
        }

        private void DrawWindow(int id)
        {
            GUILayout.Label("Valheim Editor", _title);

            _mainScroll = GUILayout.BeginScrollView(_mainScroll);

            EditorInput input = EditorInput.Instance;
            BuilderMode mode = BuilderMode.Instance;

            if (mode != null)
            {
                GUILayout.Label("Baumodus: " + (mode.IsActive ? "AKTIV" : "AUS"));
            }

            if (input != null)
            {
                GUILayout.Label("Tool: " + input.CurrentTool.ToString());
            }

            if (mode != null)
            {
                GUILayout.Label(mode.StatusText);
            }

            // Sections are drawn in this order inside one scroll view; each section hides itself
            // when its component is missing, except the selection box.
            DrawBuildRuleToggles();
            DrawSnapSettings();

            DrawPiecePlacement();
            DrawShapeBuilder();
            DrawObjectSelection();

            GUILayout.Label("Status: " + _status);

            GUILayout.EndScrollView();
            GUI.DragWindow(new Rect(0, 0, 10000, 18));
        }

        private void DrawRightPanel(int id)
        {
            BuildPiecesBrowser browser = BuildPiecesBrowser.Instance;
            // The browser draws its own content inside this window; without it the panel stays
            // empty but can still be dragged.
            if (browser != null)
                browser.DrawBrowser();

            GUI.DragWindow(new Rect(0, 0, 10000, 18));
        }

        private void DrawBuildRuleToggles()
        {
            GUILayout.BeginVertical(_section);

            // Turning vanilla rules on disables the three free-build toggles below without
            // changing their stored values.
            bool oldUseVanilla = Plugin.RespectVanillaBuildRules.Value;
            bool newUseVanilla = GUILayout.Toggle(oldUseVanilla, "Vanilla-Bauregeln");
            if (newUseVanilla != oldUseVanilla)
            {
                Plugin.RespectVanillaBuildRules.Value = newUseVanilla;
                Plugin.SaveConfigNow();
                _status = newUseVanilla ? "Vanilla-Bauregeln: AN" : "FreeBuild: AN";
            }

            // The scope restores the previous GUI.enabled on dispose, so an outer disabled state
            // is kept after the block.
            using (new GuiEnabledScope(!Plugin.RespectVanillaBuildRules.Value))
            {
                UpdateToggle("Keine Stabilität", Plugin.NoStability, "No Stability");
                UpdateToggle("Buildhöhe ignorieren", Plugin.IgnoreHeightLimit, "Buildhöhe ignorieren");
                UpdateToggle("Material ignorieren", Plugin.FreeRequirements, "Free Requirements");
            }

            GUILayout.EndVertical();
        }

        private void DrawSnapSettings()
        {
            SnapSystem snap = SnapSystem.Instance;
            if (snap == null)
                return;

            GUILayout.BeginVertical(_section);
            GUILayout.Label("Snapping");

            // Snap values are written to SnapSystem on every GUI pass and are not saved to the
            // config.
            snap.SnapEnabled = GUILayout.Toggle(snap.SnapEnabled, "Snappoints benutzen");
            snap.SnapRadius = GUILayout.HorizontalSlider(snap.SnapRadius, 0.15f, 2f);
            GUILayout.Label("Radius: " + snap.SnapRadius.ToString("0.00") + "m");
            GUILayout.Label(snap.StatusText);

            GUILayout.EndVertical();
        }

        private void UpdateToggle(string label, ConfigEntry<bool> entry, string statusLabel)
        {
            bool oldB = entry.Value;
            bool newB = GUILayout.Toggle(oldB, label);
            if (newB != oldB)
            {
                entry.Value = newB;
                Plugin.SaveConfigNow();
                _status = statusLabel + ": " + (newB ? "AN" : "AUS");
            }
        }

        private void DrawShapeBuilder()
        {
            SquareBuilder builder = SquareBuilder.Instance;
            if (builder == null)
                return;

            GUILayout.BeginVertical(_section);

            GUILayout.Label("Formen");
            GUILayout.Label("LMB baut, Mausrad Größe");

            // Sliders return floats, so size and height are rounded to whole numbers: 4.6 becomes
            // 5.
            builder.SquareSize = Mathf.RoundToInt(GUILayout.HorizontalSlider(builder.SquareSize, 1f, 30f));
            GUILayout.Label("Radius/Größe: " + builder.SquareSize);

            builder.SquareHeight = Mathf.RoundToInt(GUILayout.HorizontalSlider(builder.SquareHeight, 1f, 20f));
            GUILayout.Label("Höhe: " + builder.SquareHeight);

            builder.PieceSpacing = GUILayout.HorizontalSlider(builder.PieceSpacing, 0.5f, 4f);
            GUILayout.Label("Abstand: " + builder.PieceSpacing.ToString("0.0"));

            GUILayout.Label(builder.StatusText);

            GUILayout.EndVertical();
        }

        private void DrawPiecePlacement()
        {
            PiecePlacement placement = PiecePlacement.Instance;
            if (placement == null)
                return;

            GUILayout.BeginVertical(_section);

            GUILayout.Label("Platzieren");
            GUILayout.Label("LMB platziert, Mausrad rotiert");

            // The label shows the rotation from before this pass's slider change.
            GUILayout.Label("Rotation: " + placement.RotationY.ToString("0") + "°");

            placement.RotationY = GUILayout.HorizontalSlider(placement.RotationY, 0f, 360f);

            GUILayout.Label(placement.StatusText);

            GUILayout.EndVertical();
        }

        private void DrawObjectSelection()
        {
            GUILayout.BeginVertical(_section);

            GUILayout.Label("Selection");

            ObjectSelection sel = ObjectSelection.Instance;
            // The selection box is always drawn; with no component or no selected object it shows
            // only a placeholder line.
            if (sel == null || sel.SelectedObject == null)
            {
                GUILayout.Label("Kein Objekt ausgewählt.");
            }
            else
            {
                Vector3 p = sel.GetSelectedPosition();
                Vector3 r = sel.GetSelectedRotationEuler();
                Vector3 s = sel.GetSelectedScale();

                GUILayout.Label("Name: " + sel.GetSelectedName());
                GUILayout.Label(string.Format("Pos: {0:0.00}, {1:0.00}, {2:0.00}", p.x, p.y, p.z));
                GUILayout.Label(string.Format("Rot: {0:0}, {1:0}, {2:0}", r.x, r.y, r.z));
                GUILayout.Label(string.Format("Scale: {0:0.00}, {1:0.00}, {2:0.00}", s.x, s.y, s.z));

                GUILayout.BeginHorizontal();
                // Each nudge button moves the selection 0.25 along one axis.
                if (GUILayout.Button("X-"))
                    sel.Nudge(new Vector3(-0.25f, 0f, 0f));
                if (GUILayout.Button("X+"))
                    sel.Nudge(new Vector3(0.25f, 0f, 0f));
                if (GUILayout.Button("Y-"))
                    sel.Nudge(new Vector3(0f, -0.25f, 0f));
                if (GUILayout.Button("Y+"))
                    sel.Nudge(new Vector3(0f, 0.25f, 0f));
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Z-"))
                    sel.Nudge(new Vector3(0f, 0f, -0.25f));
                if (GUILayout.Button("Z+"))
                    sel.Nudge(new Vector3(0f, 0f, 0.25f));
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Rot -15"))
                    sel.RotateY(-15f);
                if (GUILayout.Button("Rot +15"))
                    sel.RotateY(15f);
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Scale -"))
                    sel.ScaleUniform(0.9f);
                if (GUILayout.Button("Scale +"))
                    sel.ScaleUniform(1.1f);
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Delete"))
                    sel.DeleteSelected();
                if (GUILayout.Button("Clear"))
                    sel.ClearSelection();
                GUILayout.EndHorizontal();
            }

            // Status text is shown even when nothing is selected.
            if (sel != null && !string.IsNullOrEmpty(sel.StatusText))
            {
                GUILayout.Label(sel.StatusText);
            }

            GUILayout.EndVertical();
        }

        /// <summary>
        /// Resizes only while a MouseDrag event lands on the 18 px corner handle: width 310 dragged
        /// by 20 becomes 330, inside the main window's 280 to 520 range. A fast drag that leaves
        /// the handle area stops resizing.
        /// </summary>
        private static Rect ResizeHandle(Rect rect, float minW, float minH, float maxW, float maxH)
        {
            Rect handle = new Rect(rect.xMax - 18f, rect.yMax - 18f, 18f, 18f);
            GUI.Label(handle, "◢");

            Event e = Event.current;
            if (e != null && e.type == EventType.MouseDrag && handle.Contains(e.mousePosition))
            {
                rect.width = Mathf.Clamp(rect.width + e.delta.x, minW, maxW);
                rect.height = Mathf.Clamp(rect.height + e.delta.y, minH, maxH);
                e.Use();
            }

            return rect;
        }

        /// <summary>
        /// Sets GUI.enabled for the length of a using block and restores the earlier value on
        /// dispose.
        /// </summary>
        private sealed class GuiEnabledScope : System.IDisposable
        {
            private readonly bool _old;

            public GuiEnabledScope(bool enabled)
            {
                _old = GUI.enabled;
                GUI.enabled = enabled;
            }

            public void Dispose()
            {
                GUI.enabled = _old;
            }
        }
    }
}
