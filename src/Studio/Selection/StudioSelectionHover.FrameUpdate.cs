/*
 * Drives the editor's per-frame hover, selection and manipulation work, and holds the module's
 * shared state: hit buffers, target caches, undo and redo stacks, snap caches and tool session
 * data. Update runs only a teardown while the editor is inactive. Otherwise it finds the object
 * under the cursor with a series of offset raycasts and falls back to projected renderer bounds.
 * It then offers input to rotation, direct move, build placement and selection, in that order,
 * with the first handler that claims the frame stopping the rest. LateRefresh repeats only the
 * hover, selection and gizmo refresh, without reading input. OnDisable and
 * CancelTransientPlacementBeforeEditorDeactivation undo any unplaced paste or pending build move
 * before the tools are torn down.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using ValheimAxiom.Core;

namespace ValheimAxiom.Studio.Selection
{
    public sealed partial class StudioSelectionHover : EditorModule
    {
        /// <summary>
        /// Frame counters start at -1, which Time.frameCount never reaches, so no frame counts as
        /// already handled before the first real one.
        /// </summary>
        private int _lastBuildPlacementFrame = -1;

        private Vector3 _lastBuildSourceSnapOffset = Vector3.zero;

        private int _lastBuildSourceSnapIndex = -1;

        private string _lastBuildSourceSnapPrefabName = string.Empty;

        private Vector3 _lastPasteSourceSnapOffset = Vector3.zero;

        private string _lastPasteSourceSnapSignature = string.Empty;

        private Quaternion _lastPasteRotationDelta = Quaternion.identity;

        private string _lastPasteRotationSignature = string.Empty;

        private Quaternion _activePasteAppliedRotationDelta = Quaternion.identity;

        private string _activeClipboardMemorySignature = string.Empty;

        private string _pendingPasteSnapMemorySignature = string.Empty;

        private readonly List<Mesh> _blueprintGhostMeshes = new List<Mesh>();

        private readonly List<Material> _blueprintGhostMaterials = new List<Material>();

        private readonly Dictionary<int, Material> _blueprintGhostMaterialCache = new Dictionary<int, Material>();

        private readonly List<Vector3> _blueprintGhostLocalSnapOffsets = new List<Vector3>(256);

        private Quaternion _selectionAxisAnchorRotation = Quaternion.identity;

        private string _activeDirectMoveSnapSignature = string.Empty;

        private string _quickPickRepeatLabel = string.Empty;

        private string _quickPickRepeatPrefabName = string.Empty;

        /// <summary>
        /// The polygon-selection lists are created with PolygonSelectionPointMaximum capacity, so
        /// they do not grow while a full set of points is gathered.
        /// </summary>
        private readonly List<Vector3> _fourPointSelectionPoints = new List<Vector3>(PolygonSelectionPointMaximum);

        private readonly List<HoverTarget> _fourPointSelectionBuffer = new List<HoverTarget>(512);

        private readonly List<HoverTarget> _fourPointSelectionAnchorTargets = new List<HoverTarget>(PolygonSelectionPointMaximum);

        private readonly List<GameObject> _fourPointSelectionPlacedMarkers = new List<GameObject>(PolygonSelectionPointMaximum);

        private readonly List<Vector3> _fourPointSelectionHoverSnapPoints = new List<Vector3>(32);

        private readonly List<GameObject> _fourPointSelectionHoverSnapMarkers = new List<GameObject>(32);

        /// <summary>
        /// Raycast buffer used by RaycastNonAllocGrowing. It starts at InitialMaxHits and is
        /// replaced with a larger array whenever a cast fills it, up to MaxMaxHits. Code that reads
        /// hits must take this field after the cast, not hold an older array.
        /// </summary>
        private RaycastHit[] _hits = new RaycastHit[InitialMaxHits];

        private RaycastHit[] _placementHits = new RaycastHit[128];

        private Collider[] _snapTargetOverlapHits = new Collider[384];

        private readonly HashSet<int> _snapTargetIdScratch = new HashSet<int>();

        /// <summary>
        /// Sized to MaxMaxHits, the cap _hits can grow to, so it can index every hit the buffer can
        /// ever hold.
        /// </summary>
        private readonly int[] _hitOrder = new int[MaxMaxHits];

        private readonly HitDistanceComparer _hitDistanceComparer = new HitDistanceComparer();

        /// <summary>
        /// Lookups from collider instance id to resolved target, kept so that repeated raycasts
        /// over the same colliders do not resolve them again.
        /// </summary>
        private readonly Dictionary<int, HoverTarget> _colliderTargetCache = new Dictionary<int, HoverTarget>(768);

        private readonly Dictionary<int, float> _supportPreparedAt = new Dictionary<int, float>(2048);

        /// <summary>
        /// Used as the maximum distance of every selection raycast and, plus two units, as the
        /// depth limit in the renderer-bounds fallback.
        /// </summary>
        private float _selectionRange = SelectionRangeDefault;

        private Renderer[] _hoveredRenderers = new Renderer[0];

        private readonly List<HoverTarget> _selectedTargets = new List<HoverTarget>(64);

        private readonly Dictionary<int, float> _selectionHighlightRefreshedAt = new Dictionary<int, float>(256);

        private readonly List<HoverTarget> _dragSelectionBuffer = new List<HoverTarget>(256);

        private readonly List<HoverTarget> _dragPreviewTargets = new List<HoverTarget>(256);

        private readonly List<HoverTarget> _dragPreviewSuppressedSelection = new List<HoverTarget>(256);

        private readonly Dictionary<int, HoverTarget> _dragCollectTargetScratch = new Dictionary<int, HoverTarget>(512);

        private readonly Dictionary<int, HoverTarget> _resolveTargetCacheScratch = new Dictionary<int, HoverTarget>(1024);

        private readonly List<Renderer> _rendererFallbackScratch = new List<Renderer>(4096);

        /// <summary>
        /// Delete and move batches are kept in separate stacks. The UndoActionType stacks next to
        /// them record the kind of each step.
        /// </summary>
        private readonly Stack<DeletedSelectionBatch> _deleteUndoStack = new Stack<DeletedSelectionBatch>();

        private readonly Stack<MoveSelectionBatch> _moveUndoStack = new Stack<MoveSelectionBatch>();

        private readonly Stack<UndoActionType> _undoActionStack = new Stack<UndoActionType>();

        private readonly Stack<DeletedSelectionBatch> _deleteRedoStack = new Stack<DeletedSelectionBatch>();

        private readonly Stack<MoveSelectionBatch> _moveRedoStack = new Stack<MoveSelectionBatch>();

        private readonly Stack<UndoActionType> _redoActionStack = new Stack<UndoActionType>();

        private int _lastDeleteShortcutFrame = -1;

        private int _lastUndoShortcutFrame = -1;

        private int _lastRedoShortcutFrame = -1;

        private readonly List<MoveObjectState> _moveDragStartStates = new List<MoveObjectState>(64);

        private readonly List<MoveSnapTarget> _moveSnapTargets = new List<MoveSnapTarget>(512);

        private readonly List<Vector3> _moveDragSourceSnapOffsets = new List<Vector3>(128);

        private readonly List<MoveObjectState> _directMoveStartStates = new List<MoveObjectState>(64);

        private int _directMoveSourceSnapIndex = -1;

        private int _buildAutoTargetSnapIndex = -1;

        /// <summary>
        /// A ConditionalWeakTable does not keep its GameObject keys alive: an anchor entry goes
        /// away once its object is collected, with no explicit removal.
        /// </summary>
        private readonly ConditionalWeakTable<GameObject, ConnectedRotationAnchor> _connectedRotationAnchors = new ConditionalWeakTable<GameObject, ConnectedRotationAnchor>();

        private readonly List<Vector3> _directMoveTargetSnapPoints = new List<Vector3>(64);

        private readonly List<GameObject> _directMoveTargetSnapMarkers = new List<GameObject>(64);

        private readonly List<GameObject> _directMoveSourceSnapMarkers = new List<GameObject>(128);

        /// <summary>
        /// Starts true so the first use of the source snap markers builds them.
        /// </summary>
        private bool _directMoveSourceSnapBatchNeedsRebuild = true;

        private readonly List<Vector3> _directMoveSourceSnapOffsets = new List<Vector3>(128);

        private readonly List<Vector3> _sourceSnapScratchPoints = new List<Vector3>(64);

        private readonly List<Vector3> _targetSnapScratchPoints = new List<Vector3>(64);

        private readonly List<Vector3> _cornerSnapScratchPoints = new List<Vector3>(64);

        private readonly List<int> _sourceSnapOrderScratch = new List<int>(128);

        private int _lastSourceSnapUiRefreshFrame = -1;

        private int _lastSnapInfosFrame = -1;

        private int _lastSnapInfosCount = -1;

        /// <summary>
        /// -999 and the NaN center act as "nothing cached" markers. NaN components compare unequal
        /// to any real position, so the first comparison cannot match.
        /// </summary>
        private int _lastSnapInfosActive = -999;

        private Vector3 _lastSnapInfosCenter = new Vector3(float.NaN, float.NaN, float.NaN);

        /// <summary>
        /// Starts empty rather than null, so code reading the cached snap infos needs no null
        /// check.
        /// </summary>
        private SourceSnapInfo[] _cachedDirectMoveSourceSnapInfos = new SourceSnapInfo[0];

        private int _lastSelectionRefreshFrame = -1;

        private readonly List<MoveObjectState> _rotationDragStartStates = new List<MoveObjectState>(64);

        private readonly List<ClipboardObjectState> _clipboardObjects = new List<ClipboardObjectState>(64);

        private readonly List<WearNTear> _pendingPasteSupportRefresh = new List<WearNTear>(128);

        private readonly List<EditorHeldStructuralState> _editorHeldStructural = new List<EditorHeldStructuralState>(128);

        private readonly HashSet<int> _editorHeldStructuralIds = new HashSet<int>();

        private readonly List<GameObject> _deferredEditorPersistObjects = new List<GameObject>(256);

        private readonly HashSet<int> _deferredEditorPersistObjectIds = new HashSet<int>();

        /// <summary>
        /// Filled by RefreshRendererFallbackCache. While it is empty, FindRendererTargetUnderMouse
        /// gives up at once.
        /// </summary>
        private Renderer[] _rendererFallbackCache = new Renderer[0];

        /// <summary>
        /// Frame number for which _cachedPlayer was last fetched. -1 forces a fetch on the first
        /// BeginFrameCache.
        /// </summary>
        private int _cachedFrame = -1;

        private readonly List<GameObject> _extrudePreviewObjects = new List<GameObject>(128);

        private readonly List<ExtrudeSourceState> _extrudeCachedSources = new List<ExtrudeSourceState>(64);

        private string _extrudeSessionSignature = string.Empty;

        private string _extrudeSourceSignature = string.Empty;

        private readonly Transform[] _extrudeGizmoDirectionLabels = new Transform[ExtrudeDirectionCount];

        private Vector3 _extrudeLastStepSizes = Vector3.one;

        private Quaternion _extrudeAxisRotation = Quaternion.identity;

        private Vector3 _extrudeReferenceStepSize = Vector3.one * 2f;

        /// <summary>
        /// Written as System.Random because UnityEngine also defines a Random type, and both
        /// namespaces are imported here.
        /// </summary>
        private readonly System.Random _vegetationRandom = new System.Random();

        public StudioSelectionHover()
        {
            // Instance points at the most recently constructed module, so constructing a second
            // one replaces the first as the shared reference.
            Instance = this;
            CacheVanillaMembers();
            LogClick("DeleteV7 true no-drop ZDO delete undo-respawn loaded.");
            LogClick("MoveGizmo v4.4 stable-start + real Piece snap diagnostics loaded.");
            LogClick("Sprint4.6 editor-held structural integrity + F8 release recalculation loaded.");
            LogClick("Sprint4.7 vanilla placement bridge + deterministic group anchors loaded.");
            LogClick("Sprint4.9 selected-only structural guard + corner-to-corner snap loaded.");
            LogClick("Sprint4.11 camera-relative vanilla corner snap + blue forced support loaded.");
            LogClick("Sprint4.73 select menu + optional snap numbers tutorial loaded.");
        }

        public override void Update()
        {
            // While the editor is inactive, this teardown runs again on every frame. Each step
            // finishes transient tools and hides gizmos, so nothing left from editing stays
            // visible.
            if (!EditorState.IsActive)
            {
                // The brush result is not checked here: the brush still gets its update while the
                // editor is off, but cannot claim the frame.
                UpdateVegetationBrush();
                CancelTransientPlacementBeforeEditorDeactivation();
                if (ExtrudeToolActive)
                {
                    EndExtrudeSession(false);
                }
                ReleaseEditorHeldStructuralIntegrity();
                ClearHover();
                if (_rotationDragging)
                {
                    EndRotationDrag(false);
                }
                HideMoveGizmo();
                HideRotationGizmo();
                HideExtrudeGizmo();
                return;
            }
            // During blueprint capture or screenshot mode, structural highlights are suspended
            // instead of ticked, so they do not appear in the captured image.
            if (_blueprintCaptureStudioActive || _screenshotMode)
            {
                StudioStructuralIntegrityPreview.SuspendHighlights();
            }
            else
            {
                StudioStructuralIntegrityPreview.Tick();
            }
            // Blueprint capture returns before any gizmo handling. Screenshot mode below also
            // hides all three gizmos first.
            if (_blueprintCaptureStudioActive)
            {
                return;
            }
            if (_screenshotMode)
            {
                HideMoveGizmo();
                HideRotationGizmo();
                HideExtrudeGizmo();
                return;
            }
            // An active vegetation brush takes the whole frame, so hover search and the other
            // tools get no input.
            if (UpdateVegetationBrush())
            {
                return;
            }
            // Fetches the local player once per frame before the shortcut handlers and tools below
            // may need it.
            BeginFrameCache();
            HandleMoveSnapToggleShortcut();
            if (UI.Studio.StudioShortcutBindings.IsShortcutDown("Rotate"))
            {
                ToggleRotationModeFromShortcut();
            }
            // Dismissal is offered only while a placement-like action is live: build placement, a
            // pending build move, quick-pick repeat, or a direct move dragged from a paste.
            // Because && binds tighter than ||, the last two terms form a single condition. A
            // successful dismiss ends the frame.
            if (BuildPlacementActive || _activeBuildMovePending || _quickPickRepeatActive || _directMoveDragging && _activeDirectMoveFromPaste)
            {
                if (GetBuildDismissShortcutDown() && TryDismissActiveBuildPlacement())
                {
                    return;
                }
            }
            // Falls back to Camera.main when the host has no active camera. The result can still
            // be null: the target search below checks for that, but the gizmo updates are still
            // passed the camera as it is.
            Camera activeCamera = global::ValheimAxiom.Core.EditorHost.ActiveCamera;
            if (activeCamera == null)
            {
                activeCamera = Camera.main;
            }
            // O clears the whole selection only when the pointer is not over UI and no direct move
            // is in progress. The log line records how many targets were dropped.
            if (_selectedTargets.Count > 0 && !_directMoveDragging && !IsPointerBlockedByUi() && GetPlainKeyDown(KeyCode.O, "o"))
            {
                int selectedCount = _selectedTargets.Count;
                ClearSelection();
                LogClick("O: " + selectedCount + " ausgewählte Objekt(e) abgewählt.");
                return;
            }
            // While the viewport is being navigated and nothing is being actively manipulated,
            // only the display is refreshed: no target search, no shortcuts below and no tool
            // input, so camera movement does not change the hover or the selection.
            if (global::ValheimAxiom.UI.Studio.WorkspaceCanvasModule.IsViewportNavigationActive() && !IsHotManipulating)
            {
                RefreshHover();
                RefreshSelection();
                RefreshDirectMovePinnedSnapTargetHighlight();
                UpdateMoveGizmo(activeCamera);
                UpdateRotationGizmo(activeCamera);
                UpdateExtrudeTool(activeCamera);
                return;
            }
            // Q and E step backward and forward through the selection's source snap points. The
            // cache is built first so the step has points to work with. E is ignored while the
            // extrude tool is active.
            if (!_directMoveDragging && _selectedTargets.Count > 0 && !IsPointerBlockedByUi())
            {
                if (GetPlainKeyDown(KeyCode.Q, "q"))
                {
                    EnsureSourceSnapCacheForUi();
                    CycleSourceSnapForUi(-1);
                    return;
                }
                if (!ExtrudeToolActive && GetPlainKeyDown(KeyCode.E, "e"))
                {
                    EnsureSourceSnapCacheForUi();
                    CycleSourceSnapForUi(1);
                    return;
                }
            }
            if (HandleQuickPickBuildMaterial(activeCamera))
            {
                return;
            }
            HoverTarget target = default(HoverTarget);
            bool hasTarget = false;
            // No hover search runs during build placement or a direct move drag, so the dragged or
            // placed object cannot become the hover target under the cursor.
            bool placementOrDragActive = _buildPlacementActive || _directMoveDragging;
            if (!placementOrDragActive && activeCamera != null)
            {
                hasTarget = FindTargetUnderMouse(activeCamera, out target);
            }
            // There are three hover outcomes. A hit replaces the hover and records the time. A
            // miss while the cursor still lies over the hovered object's visuals extends the grace
            // window to now plus MissGraceSeconds. Otherwise the hover is cleared once the window
            // has passed, or at once during placement or drag. A brief raycast miss at time t on a
            // still-covered object therefore keeps the hover until at least t + MissGraceSeconds.
            if (hasTarget)
            {
                _lastValidTarget = target;
                _lastValidTargetTime = Time.unscaledTime;
                SetHover(target);
            }
            else if (!placementOrDragActive && _hoveredTarget.IsValid && activeCamera != null && IsCursorStillVisuallyOnHoveredObject(activeCamera))
            {
                _keepHoverUntil = Time.unscaledTime + MissGraceSeconds;
            }
            else if (placementOrDragActive || Time.unscaledTime > _keepHoverUntil)
            {
                SetHover(default(HoverTarget));
            }
            ApplyEditorVisualPreviewIfNeeded();
            UpdateEditorHeldStructuralProtectionThrottled();
            UpdatePendingPasteSupportRefresh();
            // The snap pivot picker, when it consumes the click, ends the frame before any gizmo
            // or selection handler can also act on it.
            if (HandleRotationSnapPivotPicker(activeCamera))
            {
                return;
            }
            // Input has a fixed priority: rotation gizmo, then direct move, then build placement,
            // then plain selection. Each later handler runs only if none before it claimed the
            // frame, so a single click never both drags and selects.
            bool rotationHandled = HandleRotationGizmoInput(activeCamera);
            bool directMoveHandled = false;
            if (!rotationHandled)
            {
                directMoveHandled = HandleDirectMoveInput(activeCamera);
            }
            bool buildPlacementHandled = false;
            if (!rotationHandled && !directMoveHandled)
            {
                buildPlacementHandled = HandleBuildPlacementInput(activeCamera);
            }
            if (!rotationHandled && !directMoveHandled && !buildPlacementHandled)
            {
                // Selection gets an empty target when nothing was hit, so a click on empty space
                // reaches the handler as a miss and not as the last hovered object.
                HandleSelectionInput(hasTarget ? target : default(HoverTarget), activeCamera);
            }
            RefreshHover();
            // Selection visuals are not refreshed while a direct move drag or a pending build move
            // is live, because the selected objects are being repositioned during that time.
            if (!_directMoveDragging && !_activeBuildMovePending)
            {
                RefreshSelection();
            }
            RefreshDirectMovePinnedSnapTargetHighlight();
            // The extrude tool replaces the move and rotation gizmos while it is active. It is
            // still updated every frame, so it can hide or close its own gizmo.
            if (ExtrudeToolActive)
            {
                HideMoveGizmo();
                HideRotationGizmo();
            }
            else
            {
                UpdateMoveGizmo(activeCamera);
                UpdateRotationGizmo(activeCamera);
            }
            UpdateExtrudeTool(activeCamera);
        }

        /// <summary>
        /// Reruns the display half of Update (hover, selection, pinned snap highlight, gizmos)
        /// without reading input, so visuals match object positions changed later in the frame. It
        /// does nothing while the editor is inactive.
        /// </summary>
        public void LateRefresh()
        {
            if (!EditorState.IsActive)
            {
                return;
            }
            if (_screenshotMode)
            {
                HideMoveGizmo();
                HideRotationGizmo();
                HideExtrudeGizmo();
                return;
            }
            // While the vegetation brush owns the workspace, all gizmos are kept hidden, matching
            // Update, where an active brush consumes the frame.
            if (VegetationBrushEnabled && global::ValheimAxiom.UI.Studio.WorkspaceCanvasModule.IsVegetationBrushContextActive)
            {
                HideMoveGizmo();
                HideRotationGizmo();
                HideExtrudeGizmo();
                return;
            }
            // A second call in the same frame finds _cachedFrame already current and does not
            // fetch the player again.
            BeginFrameCache();
            Camera camera = (global::ValheimAxiom.Core.EditorHost.ActiveCamera != null) ? global::ValheimAxiom.Core.EditorHost.ActiveCamera : Camera.main;
            if (global::ValheimAxiom.UI.Studio.WorkspaceCanvasModule.IsViewportNavigationActive() && !IsHotManipulating)
            {
                RefreshHover();
                RefreshSelection();
                RefreshDirectMovePinnedSnapTargetHighlight();
                UpdateMoveGizmo(camera);
                UpdateRotationGizmo(camera);
                UpdateExtrudeTool(camera);
                return;
            }
            RefreshHover();
            if (!_activeBuildMovePending && !_directMoveDragging)
            {
                RefreshSelection();
            }
            RefreshDirectMovePinnedSnapTargetHighlight();
            if (ExtrudeToolActive)
            {
                HideMoveGizmo();
                HideRotationGizmo();
            }
            else
            {
                UpdateMoveGizmo(camera);
                UpdateRotationGizmo(camera);
            }
            UpdateExtrudeTool(camera);
        }

        /// <summary>
        /// Unlike the inactive path in Update, this destroys the gizmos and clears every selection
        /// glow instead of hiding them, and it also resets the editor environment overrides.
        /// </summary>
        protected override void OnDisable()
        {
            DestroyVegetationBrush();
            CancelTransientPlacementBeforeEditorDeactivation();
            ReleaseEditorHeldStructuralIntegrity();
            ResetEditorEnvironmentOverrides();
            ClearHover();
            if (_rotationDragging)
            {
                EndRotationDrag(false);
            }
            ClearDirectMovePinnedSnapReference();
            DestroyMoveGizmo();
            DestroyRotationGizmo();
            SelectionGlow.ClearAll();
        }

        /// <summary>
        /// Must run before the editor turns off, so that a paste that was never placed does not
        /// stay in the world as staged objects.
        /// </summary>
        internal void CancelTransientPlacementBeforeEditorDeactivation()
        {
            // The pending flag and the staged paste objects are captured before EndDirectMove
            // runs, so the cleanup below acts on the state as it was before the drag ended.
            bool activeBuildMovePending = _activeBuildMovePending;
            // A paste not yet placed is dropped, as Escape drops it, whether or not it repeats.
            bool pasteActive = _activeDirectMoveFromPaste;
            List<GameObject> stagedObjects = pasteActive ? CaptureActiveDirectMoveStagedObjects() : null;
            if (_directMoveDragging)
            {
                EndDirectMove(false);
            }
            if (activeBuildMovePending)
            {
                // A pending build move is cancelled through its own path; otherwise the
                // staged paste objects are deleted without undo and the tool returns to Select.
                CancelActiveBuildMoveObject(true, true);
            }
            else if (pasteActive)
            {
                FastDeleteSelectedStagedObjectsNoUndo(stagedObjects);
                SetToolMode(StudioToolMode.Select);
            }
            // Quick-pick repeat and the pinned snap reference are cleared on every path, including
            // when nothing was pending.
            ClearQuickPickRepeatState();
            ClearDirectMovePinnedSnapReference();
        }

        /// <summary>
        /// Caches the local player per frame number, so Update and LateRefresh share a single
        /// lookup per frame.
        /// </summary>
        private void BeginFrameCache()
        {
            int frameCount = Time.frameCount;
            if (_cachedFrame != frameCount)
            {
                _cachedFrame = frameCount;
                _cachedPlayer = GetLocalPlayer();
            }
        }

        /// <summary>
        /// Tries each offset in PixelOffsets around the cursor in turn and stops at the first
        /// offset that yields a valid target. Only index 0 is traced in detail. If every ray misses
        /// and world-object selection is allowed, renderer bounds projected to the screen are tried
        /// as a last resort.
        /// </summary>
        private bool FindTargetUnderMouse(Camera camera, out HoverTarget target)
        {
            Vector3 mousePosition = Input.mousePosition;
            for (int i = 0; i < PixelOffsets.Length; i++)
            {
                Vector2 offset = PixelOffsets[i];
                // The mouse z is kept unchanged. Only x and y are shifted by the offset.
                Vector3 screenPoint = new Vector3(mousePosition.x + offset.x, mousePosition.y + offset.y, mousePosition.z);
                if (TryRaycastScreenPoint(camera, screenPoint, out target, i == 0))
                {
                    if (i > 0)
                    {
                        Log("Found target via pixel-fan offset #" + i + " (" + offset + "), exact pixel missed.");
                    }
                    return true;
                }
            }
            if (global::ValheimAxiom.UI.Studio.WorkspaceCanvasModule.IsWorldObjectSelectionAllowed() && FindRendererTargetUnderMouse(camera, out target))
            {
                Log("Found target via renderer-bounds fallback: " + target.GameObject.name);
                return true;
            }
            Log("FindTargetUnderMouse: ALL pixel-fan attempts (" + PixelOffsets.Length + ") failed. No target this frame.");
            target = default(HoverTarget);
            return false;
        }

        private bool TryRaycastScreenPoint(Camera camera, Vector3 screenPoint, out HoverTarget target, bool verbose)
        {
            return TryRaycastScreenPoint(camera, screenPoint, out target, verbose, ignoreActivePlacement: false);
        }

        /// <summary>
        /// Casts one ray through the screen point and picks the nearest usable target among its
        /// hits. ignoreActivePlacement is passed through to the placement-blocker filter.
        /// </summary>
        private bool TryRaycastScreenPoint(Camera camera, Vector3 screenPoint, out HoverTarget target, bool verbose, bool ignoreActivePlacement)
        {
            target = default(HoverTarget);
            Ray ray = camera.ScreenPointToRay(screenPoint);
            int hitCount = RaycastNonAllocGrowing(ray);
            if (verbose)
            {
                Log("Raycast at " + screenPoint + ": hitCount=" + hitCount + ", range=" + _selectionRange);
            }
            if (hitCount <= 0)
            {
                return false;
            }
            // _hits is read after the cast on purpose, because RaycastNonAllocGrowing may have
            // replaced the array.
            return PickClosestTarget(_hits, hitCount, out target, verbose, ignoreActivePlacement);
        }

        /// <summary>
        /// Casts against all layers (mask -1), ignoring triggers, up to _selectionRange. A full
        /// buffer may mean hits were cut off, so the buffer doubles (capped at MaxMaxHits) and the
        /// cast repeats. With a 64-slot buffer and 70 colliders on the ray, the first cast returns
        /// 64, the buffer becomes 128, and the recast returns 70, which ends the loop. Once at the
        /// cap, the loop ends even if the buffer is full.
        /// </summary>
        private int RaycastNonAllocGrowing(Ray ray)
        {
            int hitCount = Physics.RaycastNonAlloc(ray, _hits, _selectionRange, -1, QueryTriggerInteraction.Ignore);
            while (hitCount >= _hits.Length && _hits.Length < MaxMaxHits)
            {
                int newSize = Mathf.Min(_hits.Length * 2, MaxMaxHits);
                _hits = new RaycastHit[newSize];
                hitCount = Physics.RaycastNonAlloc(ray, _hits, _selectionRange, -1, QueryTriggerInteraction.Ignore);
            }
            return hitCount;
        }

        private bool PickClosestTarget(RaycastHit[] hits, int hitCount, out HoverTarget target, bool verbose)
        {
            return PickClosestTarget(hits, hitCount, out target, verbose, ignoreActivePlacement: false);
        }

        /// <summary>
        /// RaycastNonAlloc hits are not sorted by distance, so this scans every hit and keeps the
        /// nearest one that passes all filters. A hit must be strictly closer to replace the
        /// current best, so the first of two equally distant hits wins.
        /// </summary>
        private bool PickClosestTarget(RaycastHit[] hits, int hitCount, out HoverTarget target, bool verbose, bool ignoreActivePlacement)
        {
            target = default(HoverTarget);
            if (hits == null || hitCount <= 0)
            {
                return false;
            }
            // Guards against a count larger than the array, so the loop cannot index past its end.
            if (hitCount > hits.Length)
            {
                hitCount = hits.Length;
            }
            float closestDistance = float.MaxValue;
            HoverTarget bestTarget = default(HoverTarget);
            Collider bestCollider = null;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = hits[i];
                Collider hitCollider = hit.collider;
                // The distance test comes before target resolution, so hits farther than the
                // current best are dropped without a cache lookup. Soft-deleted objects and move
                // gizmo parts are never picked.
                if (!(hitCollider == null) && !hitCollider.isTrigger && !(hit.distance >= closestDistance) && !IsSoftDeletedObject(hitCollider.gameObject) && !IsMoveGizmoObject(hitCollider.gameObject))
                {
                    HoverTarget cachedTargetFromCollider = GetCachedTargetFromCollider(hitCollider);
                    if (!cachedTargetFromCollider.IsValid)
                    {
                        if (_clickDiagnosticActive && DebugLogging)
                        {
                            LogClick("  -> click hit '" + hitCollider.name + "' resolved to INVALID HoverTarget. Skipping.");
                        }
                        continue;
                    }
                    // A collider that resolves to a target with no usable visual or selection
                    // anchor is skipped, so a nearer invisible collider cannot hide a visible
                    // object behind it.
                    if (!IsHighlightableCandidate(cachedTargetFromCollider))
                    {
                        if (_clickDiagnosticActive && DebugLogging)
                        {
                            LogClick("  -> click hit '" + hitCollider.name + "' resolved to '" + cachedTargetFromCollider.GameObject.name + "' but has no usable visual/selection anchor. Skipping invisible generic collider.");
                        }
                        continue;
                    }
                    if (ShouldRaycastIgnorePlacementBlocker(cachedTargetFromCollider, ignoreActivePlacement))
                    {
                        continue;
                    }
                    closestDistance = hit.distance;
                    bestTarget = cachedTargetFromCollider;
                    bestCollider = hitCollider;
                }
            }
            if (bestTarget.IsValid)
            {
                if (verbose && DebugLogging)
                {
                    Log("  -> SELECTED target: " + bestTarget.GameObject.name + " (Piece=" + ((bestTarget.Piece != null) ? bestTarget.Piece.name : "null") + ", WearNTear=" + ((bestTarget.WearNTear != null) ? "yes" : "no") + ")");
                }
                if (_clickDiagnosticActive && DebugLogging && bestCollider != null)
                {
                    LogClick("  -> CLICK SELECTED ray target: " + bestTarget.GameObject.name + " (Piece=" + ((bestTarget.Piece != null) ? bestTarget.Piece.name : "null") + ", WearNTear=" + ((bestTarget.WearNTear != null) ? "yes" : "no") + ", collider=" + bestCollider.name + ", layer=" + LayerMask.LayerToName(bestCollider.gameObject.layer) + ")");
                }
                target = bestTarget;
                return true;
            }
            if (verbose && DebugLogging)
            {
                Log("  -> No valid (non-trigger, resolvable) hit found among " + hitCount + " hits.");
            }
            return false;
        }

        private bool FindClickTarget(Camera camera, out HoverTarget target)
        {
            return FindClickTarget(camera, out target, ignoreActivePlacement: false);
        }

        /// <summary>
        /// Same search as hover, but it uses ClickPixelOffsets, with tracing off. Its renderer
        /// fallback is not gated on world-object selection being allowed. With
        /// ignoreActivePlacement set, a fallback target that ShouldIgnoreForMiddleClickPick rejects
        /// counts as no target.
        /// </summary>
        private bool FindClickTarget(Camera camera, out HoverTarget target, bool ignoreActivePlacement)
        {
            target = default(HoverTarget);
            if (camera == null)
            {
                return false;
            }
            Vector3 mousePosition = Input.mousePosition;
            for (int i = 0; i < ClickPixelOffsets.Length; i++)
            {
                Vector2 offset = ClickPixelOffsets[i];
                Vector3 screenPoint = new Vector3(mousePosition.x + offset.x, mousePosition.y + offset.y, mousePosition.z);
                if (TryRaycastScreenPoint(camera, screenPoint, out target, verbose: false, ignoreActivePlacement))
                {
                    return true;
                }
            }
            if (FindRendererTargetUnderMouse(camera, out target) && (!ignoreActivePlacement || !ShouldIgnoreForMiddleClickPick(target)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Picks an object by projecting each cached renderer's bounds to screen space and testing
        /// whether the cursor falls inside the padded rectangle. Among the renderers that contain
        /// the cursor, the lowest score wins.
        /// </summary>
        private bool FindRendererTargetUnderMouse(Camera camera, out HoverTarget target)
        {
            target = default(HoverTarget);
            if (camera == null)
            {
                return false;
            }
            RefreshRendererFallbackCache();
            if (_rendererFallbackCache == null || _rendererFallbackCache.Length == 0)
            {
                return false;
            }
            Vector3 mousePosition = Input.mousePosition;
            HoverTarget result = default(HoverTarget);
            float bestScore = float.MaxValue;
            for (int i = 0; i < _rendererFallbackCache.Length; i++)
            {
                Renderer renderer = _rendererFallbackCache[i];
                if (!IsUsableRendererFallbackCandidate(renderer))
                {
                    continue;
                }
                Bounds bounds = renderer.bounds;
                Vector3 extents = bounds.extents;
                // Renderers larger than RendererFallbackMaxExtent on any axis are skipped, so
                // large objects whose screen rectangles cover most of the view cannot claim the
                // cursor.
                if (extents.x > RendererFallbackMaxExtent || extents.y > RendererFallbackMaxExtent || extents.z > RendererFallbackMaxExtent)
                {
                    continue;
                }
                Vector3 screenCenter = camera.WorldToScreenPoint(bounds.center);
                // WorldToScreenPoint z is the depth in front of the camera. Centers behind or
                // almost at the camera, or more than two units past _selectionRange, are rejected.
                if (!(screenCenter.z <= 0.01f) && !(screenCenter.z > _selectionRange + 2f))
                {
                    bool anyProjectedVertex = false;
                    float left = float.MaxValue;
                    float bottom = float.MaxValue;
                    float right = float.MinValue;
                    float top = float.MinValue;
                    AddBoundsToScreenRect(camera, bounds, ref anyProjectedVertex, ref left, ref bottom, ref right, ref top);
                    // Padding widens the rectangle on every side by RendererFallbackPaddingPixels,
                    // so thin objects can still be picked near their edge.
                    if (anyProjectedVertex && !(mousePosition.x < left - RendererFallbackPaddingPixels) && !(mousePosition.x > right + RendererFallbackPaddingPixels) && !(mousePosition.y < bottom - RendererFallbackPaddingPixels) && !(mousePosition.y > top + RendererFallbackPaddingPixels))
                    {
                        HoverTarget hoverTarget = ResolveTargetFromTransform(renderer.transform);
                        if (hoverTarget.IsValid)
                        {
                            // Score is depth plus 0.004 per pixel between the cursor and the
                            // projected center, minus 0.35 for pieces or WearNTear objects.
                            // Example: a piece at depth 10 whose center is 100 px away scores 10 +
                            // 0.4 - 0.35 = 10.05. A plain object at depth 9.9 and 20 px away
                            // scores 9.9 + 0.08 = 9.98, so it wins. Each 250 px of screen distance
                            // costs as much as one unit of depth.
                            float structureBias = ((hoverTarget.WearNTear != null) || (hoverTarget.Piece != null)) ? (-0.35f) : 0f;
                            float screenDistance = Vector2.Distance(new Vector2(mousePosition.x, mousePosition.y), new Vector2(screenCenter.x, screenCenter.y));
                            float score = screenCenter.z + screenDistance * 0.004f + structureBias;
                            if (score < bestScore)
                            {
                                bestScore = score;
                                result = hoverTarget;
                            }
                        }
                    }
                }
            }
            if (!result.IsValid)
            {
                return false;
            }
            target = result;
            return true;
        }
    }
}
