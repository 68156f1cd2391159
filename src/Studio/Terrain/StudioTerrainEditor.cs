/*
 * Turns mouse input over the game viewport into terrain edits and draws the brush outline and a
 * ground grid around the cursor. Each frame, Update finds the ground point under the cursor, moves
 * the grid there or to the viewport centre, applies scroll-wheel size and strength changes, and
 * then runs the stroke state machine. Strokes go through ValheimTerrainBridge, bracketed by
 * BeginTerrainUndoStroke and EndTerrainUndoStroke so one press and release forms a single undo
 * step. A separate option hides building renderers and remembers their prior state so it can be
 * restored.
 */
using System.Collections.Generic;
using UnityEngine;
using ValheimAxiom.Core;
using ValheimAxiom.UI;
using ValheimAxiom.UI.Studio;

namespace ValheimAxiom.Studio.Terrain
{
    /// <summary>
    /// Leichter In-Game-Gelaendepinsel.
    ///
    /// - Brush folgt dem Boden unter dem Mauszeiger
    /// - links anheben/absenken/glatten/nivellieren/graben
    /// </summary>
    public sealed class StudioTerrainEditor : EditorModule
    {
        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed editor.
        /// </summary>
        public static StudioTerrainEditor Instance { get; private set; }

        private const float MinStrokeInterval = 0.05f;

        /// <summary>
        /// Selects which bridge call TryApplyStroke makes and which preview colour is used.
        /// </summary>
        private StudioTerrainBrushMode _mode;
        private StudioTerrainBrushShape _brushShape;
        /// <summary>
        /// Brush radius in metres, used by every circle and square brush and by the circle dig. It
        /// is clamped to 1..16 by SetRadius.
        /// </summary>
        private float _radius = 8f;
        private float _riseAmount = 1f;
        private float _lowerAmount = 1f;
        /// <summary>
        /// NaN means "sample on first application". It is set at each mouse press and then holds
        /// one height for the whole stroke.
        /// </summary>
        private float _flattenUseSampleHeight = float.NaN;
        private float _digDepth = 2f;
        /// <summary>
        /// Width and length apply only to the rectangular dig. The square smooth, raise, lower and
        /// flatten brushes use twice _radius instead.
        /// </summary>
        private float _digWidth = 8f;
        private float _digLength = 8f;
        private bool _active;
        /// <summary>
        /// True between a press that began inside the viewport and its release. A button already
        /// held when the cursor enters the viewport does not start painting.
        /// </summary>
        private bool _strokeActive;
        /// <summary>
        /// Dig only: set on press and cleared by leaving the viewport or changing mode, so only an
        /// armed release digs.
        /// </summary>
        private bool _digArmed;
        /// <summary>
        /// Earliest unscaled time at which a held stroke may apply again.
        /// </summary>
        private float _nextStrokeTime;
        private Vector3 _previewCenter;
        private bool _hasPreviewCenter;
        private float _lastApplyTime;
        private bool _gridVisible = true;
        private float _gridCellSize = 2f;
        private float _gridExtent = 24f;
        private Vector3 _gridCenter;
        private bool _hasGridCenter;
        private Color _gridColor = new Color(0.42f, 0.67f, 0.92f, 0.5f);
        private readonly StudioTerrainGridVisualizer _gridVisualizer = new StudioTerrainGridVisualizer();

        private static Texture2D _lineTex;

        /// <summary>
        /// Seconds between applications while the button is held, with no clamp. At the default
        /// 0.15 s, a held brush applies about 6.7 times per second, and at 0 it applies every
        /// frame.
        /// </summary>
        public float StrokeInterval = 0.15f;

        /// <summary> Feinere Steuerung: kleinere Steps, langsameres Scrollen </summary>
        public bool FineControl = false;

        /// <summary> Einzelklick-Modus: eine Aktion pro Mausklick, kein Halten. </summary>
        public bool SingleClick = false;

        /// <summary> Nivellieren-Modus: hält eine feste Zielhöhe. </summary>
        public bool FixedFlattenHeight = false;

        /// <summary> Die vom Benutzer festgehaltene Zielhöhe für den Nivelliermodus. </summary>
        public float FlattenHeight = 0f;

        public bool IsActive
        {
            get { return _active; }
        }

        public StudioTerrainBrushMode Mode
        {
            get { return _mode; }
        }

        public StudioTerrainBrushShape BrushShape
        {
            get { return _brushShape; }
        }

        public float Radius
        {
            get { return _radius; }
        }

        public float RiseAmount
        {
            get { return _riseAmount; }
        }

        public float LowerAmount
        {
            get { return _lowerAmount; }
        }

        public float DigDepth
        {
            get { return _digDepth; }
        }

        public float DigWidth
        {
            get { return _digWidth; }
        }

        public float DigLength
        {
            get { return _digLength; }
        }

        public bool GridVisible
        {
            get { return _gridVisible; }
        }

        public float GridCellSize
        {
            get { return _gridCellSize; }
        }

        public float GridExtent
        {
            get { return _gridExtent; }
        }

        public Color GridColor
        {
            get { return _gridColor; }
        }

        public StudioTerrainEditor()
        {
            Instance = this;
        }

        /// <summary>
        /// Ignores repeated calls with the same value. Otherwise it first ends any open undo stroke
        /// and clears the cursor state, then switches the module on or off.
        /// </summary>
        public void SetActive(bool active)
        {
            if (_active == active) return;
            _active = active;
            ResetTransientState();

            if (active) Enable();
            else Disable();
        }

        private void ResetTransientState()
        {
            // Ends the open undo stroke before the flags are cleared, so a press that is
            // interrupted still closes its undo step.
            FinishTerrainUndoStroke();
            _strokeActive = false;
            _digArmed = false;
            _hasPreviewCenter = false;
            _hasGridCenter = false;
            _nextStrokeTime = 0f;
        }

        /// <summary>
        /// Also restores hidden buildings, which turns HideBuildings off, and destroys the grid
        /// visualizer's objects.
        /// </summary>
        protected override void OnDisable()
        {
            ResetTransientState();
            RestoreBuildingVisibility();
            _gridVisualizer.Destroy();
            base.OnDisable();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            _gridVisualizer.SetVisible(_gridVisible);
        }

        /// <summary>
        /// Clears the stroke and dig flags but leaves the undo stroke open. Terrain does not change
        /// again until the next press.
        /// </summary>
        public void SetMode(StudioTerrainBrushMode mode)
        {
            _mode = mode;
            _strokeActive = false;
            _digArmed = false;
        }

        public void SetBrushShape(StudioTerrainBrushShape shape)
        {
            _brushShape = shape;
        }

        public void SetRadius(float meters)
        {
            _radius = Mathf.Clamp(meters, 1f, 16f);
        }

        /// <summary>
        /// For example, a 30 m request stores 20 m.
        /// </summary>
        public void SetRiseAmount(float meters)
        {
            // The lower bound is a minimum height of 0.05 m, so
            // the amount is never zero or negative. Rise allows up to 20 m per application.
            _riseAmount = Mathf.Clamp(meters, 0.05f, 20f);
        }

        public void SetLowerAmount(float meters)
        {
            _lowerAmount = Mathf.Clamp(meters, 0.05f, 2f);
        }

        public void SetDigDepth(float meters)
        {
            _digDepth = Mathf.Clamp(meters, 0.05f, 2f);
        }

        public void SetDigWidth(float meters)
        {
            _digWidth = Mathf.Clamp(meters, 1f, 16f);
        }

        public void SetDigLength(float meters)
        {
            _digLength = Mathf.Clamp(meters, 1f, 16f);
        }

        /// <summary>
        /// Sets length equal to width. A separately chosen length is replaced: width 8 and length
        /// 12, scrolled up one notch, become 9 by 9.
        /// </summary>
        public void SetDigSquareSize(float meters)
        {
            _digWidth = Mathf.Clamp(meters, 1f, 16f);
            _digLength = _digWidth;
        }

        /// <summary>
        /// Takes effect on the next Update, through UpdateTerrainGrid.
        /// </summary>
        public void SetGridVisible(bool visible)
        {
            _gridVisible = visible;
        }

        public void SetGridCellSize(float meters)
        {
            _gridCellSize = Mathf.Clamp(meters, 1f, 8f);
        }

        public void SetGridExtent(float meters)
        {
            _gridExtent = Mathf.Clamp(meters, 16f, 64f);
        }

        /// <summary>
        /// Alpha is kept at 0.1 or more, so the colour alone cannot make the grid fully
        /// transparent.
        /// </summary>
        public void SetGridColor(Color color)
        {
            color.r = Mathf.Clamp01(color.r);
            color.g = Mathf.Clamp01(color.g);
            color.b = Mathf.Clamp01(color.b);
            color.a = Mathf.Clamp(color.a, 0.1f, 1f);
            _gridColor = color;
        }

        /// <summary>
        /// Case-insensitive match against the terrain tool names. Null or empty returns false.
        /// </summary>
        public static bool IsTerrainToolLabel(string label)
        {
            if (string.IsNullOrEmpty(label)) return false;
            return label.Equals("Terrain", System.StringComparison.OrdinalIgnoreCase)
                || label.Equals("Smooth", System.StringComparison.OrdinalIgnoreCase)
                || label.Equals("Raise", System.StringComparison.OrdinalIgnoreCase)
                || label.Equals("Rise", System.StringComparison.OrdinalIgnoreCase)
                || label.Equals("Lower", System.StringComparison.OrdinalIgnoreCase)
                || label.Equals("Level", System.StringComparison.OrdinalIgnoreCase)
                || label.Equals("Flatten", System.StringComparison.OrdinalIgnoreCase)
                || label.Equals("Dig", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "Terrain", "Smooth", null and any unrecognised label all fall through to Smooth.
        /// </summary>
        public static StudioTerrainBrushMode ModeFromToolLabel(string label)
        {
            if (string.Equals(label, "Raise", System.StringComparison.OrdinalIgnoreCase) || string.Equals(label, "Rise", System.StringComparison.OrdinalIgnoreCase))
                return StudioTerrainBrushMode.Rise;
            if (string.Equals(label, "Lower", System.StringComparison.OrdinalIgnoreCase))
                return StudioTerrainBrushMode.Lower;
            if (string.Equals(label, "Level", System.StringComparison.OrdinalIgnoreCase) || string.Equals(label, "Flatten", System.StringComparison.OrdinalIgnoreCase))
                return StudioTerrainBrushMode.Flatten;
            if (string.Equals(label, "Dig", System.StringComparison.OrdinalIgnoreCase))
                return StudioTerrainBrushMode.Dig;
            return StudioTerrainBrushMode.Smooth;
        }

        /// <summary>
        /// The surface-painting modes get German display names and the height modes English ones.
        /// Any mode not listed, Smooth included, shows as "Smooth".
        /// </summary>
        public static string ModeLabel(StudioTerrainBrushMode mode)
        {
            switch (mode)
            {
                case StudioTerrainBrushMode.RemoveGrass: return "Gras entfernen";
                case StudioTerrainBrushMode.RestoreGrass: return "Gras wiederherstellen";
                case StudioTerrainBrushMode.DirtPath: return "Erdweg";
                case StudioTerrainBrushMode.StonePath: return "Steinpflaster";
                case StudioTerrainBrushMode.Cultivate: return "Kultivierter Boden";
                case StudioTerrainBrushMode.ResetSurface: return "Natürlicher Boden";
                case StudioTerrainBrushMode.Rise: return "Rise";
                case StudioTerrainBrushMode.Lower: return "Lower";
                case StudioTerrainBrushMode.Flatten: return "Flatten";
                case StudioTerrainBrushMode.Dig: return "Dig";
                default: return "Smooth";
            }
        }

        /// <summary>
        /// The order matters. The preview centre must be known before the grid is placed and before
        /// scroll input is read, and building visibility is rescanned first. Nothing runs while a
        /// text field or modal UI has focus, so typing never edits terrain.
        /// </summary>
        public override void Update()
        {
            if (!_active || !EditorState.IsActive) return;
            WorkspaceCanvasModule.RefreshViewportScreenRectIfNeeded();
            if (WorkspaceCanvasModule.IsTextInputActive() || WorkspaceCanvasModule.IsModalUiOpen) return;

            // Prefers the editor host's camera and falls back to the main camera.
            Camera camera = EditorHost.ActiveCamera != null ? EditorHost.ActiveCamera : Camera.main;
            if (camera == null) return;

            UpdateBuildingVisibility();
            RefreshPreviewCenter(camera);
            RefreshGridCenter(camera);
            UpdateTerrainGrid();
            HandleScrollAdjustments();
            HandleStrokeInput(camera);
        }

        /// <summary>
        /// Draws only when the cursor currently hits ground inside the viewport.
        /// </summary>
        public override void OnGUI()
        {
            if (!_active || !_hasPreviewCenter) return;

            Camera camera = EditorHost.ActiveCamera != null ? EditorHost.ActiveCamera : Camera.main;
            if (camera == null) return;

            DrawBrushPreview(camera);
        }

        /// <summary>
        /// Hides the grid when it is switched off or no centre could be found. Otherwise it
        /// reconfigures and recentres it every frame.
        /// </summary>
        private void UpdateTerrainGrid()
        {
            if (!_gridVisible || !_hasGridCenter)
            {
                _gridVisualizer.SetVisible(false);
                return;
            }

            _gridVisualizer.SetVisible(true);
            _gridVisualizer.Configure(_gridCellSize, _gridExtent, _gridColor);
            _gridVisualizer.UpdateGrid(_gridCenter);
        }

        /// <summary>
        /// The brush position comes from a ground raycast under the cursor. A hit also recentres
        /// the grid, and a miss or a cursor over studio UI clears the preview.
        /// </summary>
        private void RefreshPreviewCenter(Camera camera)
        {
            if (WorkspaceCanvasModule.IsMouseOverStudioUi() || !WorkspaceCanvasModule.IsMouseInsideViewportFrame())
            {
                _hasPreviewCenter = false;
                return;
            }

            Vector3 center;
            Vector3 groundNormal;
            if (!ValheimTerrainBridge.TryGetGroundPoint(camera, out center, out groundNormal))
            {
                _hasPreviewCenter = false;
                return;
            }

            _previewCenter = center;
            _hasPreviewCenter = true;
            _gridCenter = center;
            _hasGridCenter = true;
        }

        /// <summary>
        /// Follows the cursor when possible. Otherwise it uses the ground point at the viewport
        /// centre, and if neither exists the grid is hidden.
        /// </summary>
        private void RefreshGridCenter(Camera camera)
        {
            if (_hasPreviewCenter)
            {
                _gridCenter = _previewCenter;
                _hasGridCenter = true;
                return;
            }

            // Ohne Vorschau-Position: Grid-Zentrum aus der Viewport-Mitte.
            Vector3 viewportCenter;
            if (ValheimTerrainBridge.TryGetViewportCenterGroundPoint(camera, out viewportCenter))
            {
                _gridCenter = viewportCenter;
                _hasGridCenter = true;
                return;
            }
            _hasGridCenter = false;
        }

        /// <summary>
        /// Scrolling only works while the cursor is over ground. Fine control divides each notch by
        /// ten, so a notch gives 0.1 and still passes the 0.01 dead zone.
        /// </summary>
        private void HandleScrollAdjustments()
        {
            if (!_hasPreviewCenter || WorkspaceCanvasModule.IsMouseOverStudioUi()) return;

            float delta = Input.mouseScrollDelta.y * (FineControl ? 0.1f : 1f);
            if (Mathf.Abs(delta) < 0.01f) return;

            // Ctrl changes strength in steps of 0.25 m per notch, or 0.025 m with fine control.
            // Holding Ctrl in Smooth, Flatten or the surface modes changes nothing and also blocks
            // radius scrolling.
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            {
                // Ctrl+Scroll = Stärke bzw. Dig-Tiefe ändern.
                if (_mode == StudioTerrainBrushMode.Rise)
                {
                    // For example, 1 m scrolled up two notches becomes 1.5 m, then SetRiseAmount
                    // clamps it.
                    SetRiseAmount(_riseAmount + (delta * 0.25f));
                    WorkspaceCanvasModule.RefreshTerrainToolUiIfActive();
                }
                else if (_mode == StudioTerrainBrushMode.Lower)
                {
                    SetLowerAmount(_lowerAmount + (delta * 0.25f));
                    WorkspaceCanvasModule.RefreshTerrainToolUiIfActive();
                }
                else if (_mode == StudioTerrainBrushMode.Dig)
                {
                    SetDigDepth(_digDepth + (delta * 0.25f));
                    WorkspaceCanvasModule.RefreshTerrainToolUiIfActive();
                }
                return;
            }

            // Radius-Scroll (ohne Ctrl).
            if (_mode == StudioTerrainBrushMode.Dig)
            {
                if (_brushShape == StudioTerrainBrushShape.Circle)
                {
                    SetRadius(_radius + (delta * 1f));
                    WorkspaceCanvasModule.RefreshTerrainToolUiIfActive();
                }
                else if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    // Shift+Scroll ändert die Kantenlänge des Quadrats.
                    if (_brushShape == StudioTerrainBrushShape.Square)
                        SetDigSquareSize(_digWidth + (delta * 1f));
                    else
                        SetRadius(_radius + (delta * 1f));
                    WorkspaceCanvasModule.RefreshTerrainToolUiIfActive();
                }
                else if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                {
                    SetDigSquareSize(_digWidth + (delta * 1f));
                    WorkspaceCanvasModule.RefreshTerrainToolUiIfActive();
                }
                else
                {
                    SetDigSquareSize(_digWidth + (delta * 1f));
                    WorkspaceCanvasModule.RefreshTerrainToolUiIfActive();
                }
            }
            else
            {
                // Non-dig modes always scroll the radius. For example, 8 m plus one fine notch
                // becomes 8.1 m.
                SetRadius(_radius + (delta * 1f));
                WorkspaceCanvasModule.RefreshTerrainToolUiIfActive();
            }
        }

        /// <summary>
        /// Runs two state machines. Dig applies once on release, while all other modes apply at
        /// press and then repeat at the stroke interval while the button is held.
        /// </summary>
        private void HandleStrokeInput(Camera camera)
        {
            // Leaving the viewport or hovering studio UI closes the undo stroke and disarms a
            // pending dig, so releasing over the UI digs nothing.
            if (WorkspaceCanvasModule.IsMouseOverStudioUi() || !WorkspaceCanvasModule.IsMouseInsideViewportFrame())
            {
                // Maus ausserhalb des Viewports – Stroke schließt sauber ab.
                FinishTerrainUndoStroke();
                _strokeActive = false;
                _digArmed = false;
                return;
            }

            if (_mode == StudioTerrainBrushMode.Dig)
            {
                // A press opens the undo stroke and arms the dig. Nothing changes until release.
                if (Input.GetMouseButtonDown(0))
                {
                    ValheimTerrainBridge.BeginTerrainUndoStroke();
                    _strokeActive = true;
                    _digArmed = true;
                }
                else if (Input.GetMouseButtonUp(0) && _strokeActive && _digArmed)
                {
                    // The dig lands at the ground point under the cursor at release, not at the
                    // press point, and force skips the rate limit.
                    TryApplyStroke(camera, force: true);
                    FinishTerrainUndoStroke();
                    _strokeActive = false;
                    _digArmed = false;
                }
                else if (!Input.GetMouseButton(0))
                {
                    // Clears state on every frame that the button is not held.
                    FinishTerrainUndoStroke();
                    _strokeActive = false;
                    _digArmed = false;
                }
                return;
            }

            if (Input.GetMouseButtonDown(0))
            {
                // The ground under the cursor is affected immediately on press, without waiting
                // for the interval.
                ValheimTerrainBridge.BeginTerrainUndoStroke();
                _strokeActive = true;
                _nextStrokeTime = 0f;
                // Fixed mode levels to FlattenHeight. Otherwise NaN makes the first application
                // sample the ground height under the cursor and keep it for the stroke.
                _flattenUseSampleHeight = FixedFlattenHeight ? FlattenHeight : float.NaN;
                TryApplyStroke(camera, force: true);
            }
            else if (Input.GetMouseButton(0) && _strokeActive)
            {
                // Single-click mode stops here, so a held button adds nothing after the first
                // application.
                if (!SingleClick && Time.unscaledTime >= _nextStrokeTime)
                    TryApplyStroke(camera, force: false);
            }
            else if (Input.GetMouseButtonUp(0))
            {
                FinishTerrainUndoStroke();
                _strokeActive = false;
            }
        }

        private static void FinishTerrainUndoStroke()
        {
            ValheimTerrainBridge.EndTerrainUndoStroke();
        }

        /// <summary>
        /// Raycasts the ground again rather than using _previewCenter. If no ground is hit it
        /// returns before the timer is set, so the next frame retries.
        /// </summary>
        private void TryApplyStroke(Camera camera, bool force)
        {
            if (!force && Time.unscaledTime < _nextStrokeTime)
                return;

            Vector3 center;
            Vector3 groundNormal;
            if (!ValheimTerrainBridge.TryGetGroundPoint(camera, out center, out groundNormal))
                return;

            bool applied = false;
            switch (_mode)
            {
                case StudioTerrainBrushMode.RemoveGrass:
                case StudioTerrainBrushMode.RestoreGrass:
                case StudioTerrainBrushMode.DirtPath:
                case StudioTerrainBrushMode.StonePath:
                case StudioTerrainBrushMode.Cultivate:
                case StudioTerrainBrushMode.ResetSurface:
                    // The surface modes pass their own mode value to one paint call, so adding a
                    // surface mode needs a case here and in ModeLabel.
                    applied = ValheimTerrainBridge.PaintSurface(center, _radius, _brushShape == StudioTerrainBrushShape.Square, _mode);
                    break;
                case StudioTerrainBrushMode.Rise:
                    // Fine control scales the applied amount, not the stored one. For example, 1 m
                    // becomes 0.1 m per application.
                    applied = ValheimTerrainBridge.ApplyRaise(center, _radius, _riseAmount * (FineControl ? 0.1f : 1f), _brushShape == StudioTerrainBrushShape.Square);
                    break;
                case StudioTerrainBrushMode.Lower:
                    applied = ValheimTerrainBridge.ApplyLower(center, _radius, _lowerAmount * (FineControl ? 0.1f : 1f), _brushShape == StudioTerrainBrushShape.Square);
                    break;
                case StudioTerrainBrushMode.Flatten:
                    if (float.IsNaN(_flattenUseSampleHeight))
                        _flattenUseSampleHeight = ValheimTerrainBridge.SampleGroundHeight(center);
                    applied = ValheimTerrainBridge.ApplyFlatten(center, _radius, _flattenUseSampleHeight, _brushShape == StudioTerrainBrushShape.Square);
                    break;
                case StudioTerrainBrushMode.Dig:
                    // A circle dig uses the brush radius, and any other shape digs a width by
                    // length rectangle.
                    applied = _brushShape == StudioTerrainBrushShape.Circle
                        ? ValheimTerrainBridge.ApplyDigCircle(center, _radius, _digDepth)
                        : ValheimTerrainBridge.ApplyDigRectangle(center, _digWidth, _digLength, _digDepth);
                    break;
                default:
                    applied = ValheimTerrainBridge.ApplySmooth(center, _radius, _brushShape == StudioTerrainBrushShape.Square);
                    break;
            }

            // The timer advances even when the bridge reports no change. For example, a click at t
            // = 10.00 allows the next held application at 10.15.
            _nextStrokeTime = Time.unscaledTime + StrokeInterval;
            if (applied)
            {
                _lastApplyTime = Time.unscaledTime;
                // Rebuilds the grid so it follows the edited surface.
                _gridVisualizer.Invalidate();
            }
        }

        /// <summary>
        /// Each height mode has its own colour, and every other mode shares the blue one.
        /// </summary>
        private void DrawBrushPreview(Camera camera)
        {
            Color color = _mode == StudioTerrainBrushMode.Rise ? new Color(0.35f, 0.82f, 0.42f, 0.85f)
                : _mode == StudioTerrainBrushMode.Lower ? new Color(0.82f, 0.45f, 0.28f, 0.85f)
                : _mode == StudioTerrainBrushMode.Flatten ? new Color(0.95f, 0.78f, 0.28f, 0.85f)
                : _mode == StudioTerrainBrushMode.Dig ? new Color(0.92f, 0.38f, 0.28f, 0.85f)
                : new Color(0.42f, 0.72f, 0.95f, 0.85f);

            if (_mode == StudioTerrainBrushMode.Dig)
            {
                if (_brushShape == StudioTerrainBrushShape.Circle)
                    DrawWorldCirclePreview(camera, _previewCenter, _radius, color);
                else
                    DrawWorldRectPreview(camera, _previewCenter, _digWidth, _digLength, color);
                return;
            }

            if (_brushShape == StudioTerrainBrushShape.Square)
            {
                // A square brush covers twice the radius per side. For example, radius 8 gives a
                // 16 m square.
                DrawWorldRectPreview(camera, _previewCenter, _radius * 2f, _radius * 2f, color);
                return;
            }

            DrawWorldCirclePreview(camera, _previewCenter, _radius, color);
        }

        /// <summary>
        /// Draws a horizontal polygon at the centre's height, so on slopes it passes above or below
        /// the ground. The loop runs to i equal to Segments, giving 49 points whose last equals the
        /// first and closes the ring.
        /// </summary>
        private static void DrawWorldCirclePreview(Camera camera, Vector3 center, float radius, Color color)
        {
            const int Segments = 48;
            Vector3 previous = Vector3.zero;
            bool hasPrevious = false;
            for (int i = 0; i <= Segments; i++)
            {
                float angle = (Mathf.PI * 2f) * i / Segments;
                float x = center.x + (Mathf.Cos(angle) * radius);
                float z = center.z + (Mathf.Sin(angle) * radius);
                float y = center.y;

                Vector3 point = new Vector3(x, y, z);
                if (hasPrevious) DrawWorldLine(camera, previous, point, color);
                previous = point;
                hasPrevious = true;
            }
        }

        /// <summary>
        /// The corners are axis-aligned in world X and Z, matching width along X and length along
        /// Z.
        /// </summary>
        private static void DrawWorldRectPreview(Camera camera, Vector3 center, float width, float length, Color color)
        {
            float halfWidth = width * 0.5f;
            float halfLength = length * 0.5f;

            Vector3 tl = GroundPoint(center.x - halfWidth, center.z - halfLength, center.y);
            Vector3 tr = GroundPoint(center.x + halfWidth, center.z - halfLength, center.y);
            Vector3 br = GroundPoint(center.x + halfWidth, center.z + halfLength, center.y);
            Vector3 bl = GroundPoint(center.x - halfWidth, center.z + halfLength, center.y);

            DrawWorldLine(camera, tl, tr, color);
            DrawWorldLine(camera, tr, br, color);
            DrawWorldLine(camera, br, bl, color);
            DrawWorldLine(camera, bl, tl, color);
        }

        /// <summary>
        /// Uses the given height unchanged. No terrain is sampled.
        /// </summary>
        private static Vector3 GroundPoint(float x, float z, float fallbackY)
        {
            return new Vector3(x, fallbackY, z);
        }

        private static void DrawWorldLine(Camera camera, Vector3 worldStart, Vector3 worldEnd, Color color)
        {
            Vector3 screenStart = camera.WorldToScreenPoint(worldStart);
            Vector3 screenEnd = camera.WorldToScreenPoint(worldEnd);
            // Skips any segment with an endpoint behind the camera or almost at it, since such
            // projections would be mirrored.
            if (screenStart.z <= 0.01f || screenEnd.z <= 0.01f) return;

            // WorldToScreenPoint measures y from the bottom and IMGUI measures it from the top, so
            // y is flipped.
            float y1 = Screen.height - screenStart.y;
            float y2 = Screen.height - screenEnd.y;
            DrawScreenLine(new Vector2(screenStart.x, y1), new Vector2(screenEnd.x, y2), color);
        }

        /// <summary>
        /// Draws a 2-pixel-tall texture rectangle from p1 with the line's length, rotated about p1
        /// to point at p2. For example, p1 (0,0) and p2 (0,10) give 90 degrees and length 10, a
        /// line straight down.
        /// </summary>
        private static void DrawScreenLine(Vector2 p1, Vector2 p2, Color color)
        {
            if (_lineTex == null)
            {
                // Built once and shared. The white pixel is tinted through GUI.color, and
                // HideAndDontSave keeps it out of the hierarchy, scene saves and unused-asset
                // unloading.
                _lineTex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _lineTex.SetPixel(0, 0, Color.white);
                _lineTex.Apply(false, false);
                _lineTex.hideFlags = HideFlags.HideAndDontSave;
            }

            Matrix4x4 oldMatrix = GUI.matrix;
            Color oldColor = GUI.color;
            float angle = Mathf.Atan2(p2.y - p1.y, p2.x - p1.x) * Mathf.Rad2Deg;
            float length = Vector2.Distance(p1, p2);
            GUI.color = color;
            GUIUtility.RotateAroundPivot(angle, p1);
            GUI.DrawTexture(new Rect(p1.x, p1.y, length, 2f), _lineTex);
            // Restores the matrix and colour so other IMGUI drawing this frame is unaffected.
            GUI.matrix = oldMatrix;
            GUI.color = oldColor;
        }

        // Gebäude ausblenden
        public bool HideBuildings { get; private set; }
        private float _nextBuildingScan;
        /// <summary>
        /// Maps each hidden renderer to its forceRenderingOff value before hiding, so restoring
        /// does not reveal renderers that were already forced off.
        /// </summary>
        private readonly Dictionary<Renderer, bool> _hiddenBuildings =
            new Dictionary<Renderer, bool>();

        public void SetHideBuildings(bool hide)
        {
            HideBuildings = hide;
            if (!hide)
            {
                RestoreBuildingVisibility();
            }
            else
            {
                // Zeroing the timer makes the next scan run immediately.
                _nextBuildingScan = 0f;
                UpdateBuildingVisibility();
            }
        }

        private void UpdateBuildingVisibility()
        {
            if (!HideBuildings) return;
            // Scans at most every 0.5 s, so buildings that appear later are hidden within about
            // half a second. It runs only while the editor updates.
            if (Time.unscaledTime < _nextBuildingScan) return;
            _nextBuildingScan = Time.unscaledTime + 0.5f;

            Piece[] pieces = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None);
            for (int i = 0; i < pieces.Length; i++)
            {
                Piece piece = pieces[i];
                // Includes inactive children, so objects enabled later are already hidden.
                Renderer[] renderers = piece.GetComponentsInChildren<Renderer>(true);
                for (int j = 0; j < renderers.Length; j++)
                {
                    Renderer renderer = renderers[j];
                    if (renderer == null) continue;
                    // Only the first sighting records the original value. Later scans would
                    // otherwise record the forced true.
                    if (!_hiddenBuildings.ContainsKey(renderer))
                        _hiddenBuildings.Add(renderer, renderer.forceRenderingOff);
                    renderer.forceRenderingOff = true;
                }
            }
        }

        private void RestoreBuildingVisibility()
        {
            foreach (var kvp in _hiddenBuildings)
            {
                // Skips renderers destroyed since they were hidden.
                if (kvp.Key != null)
                    kvp.Key.forceRenderingOff = kvp.Value;
            }
            _hiddenBuildings.Clear();
            // Turns the option off, so disabling the module also ends building hiding.
            HideBuildings = false;
        }
    }
}
