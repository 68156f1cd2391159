/*
 * Static settings and commands of the Studio selection, move, rotation, build and environment
 * tools, called from UI and hotkeys, plus the blueprint capture preview room. Most members are
 * static. They store values in static fields and forward to the single Instance only when it
 * exists, so they can be called before the module is created; without an Instance they only keep
 * the setting or return a default. Setters clamp their inputs, and toggles that switch a mode off
 * also end any drag or gizmo belonging to it. BeginBlueprintCaptureStudio clones the selection's
 * renderers into an isolated layer at a fixed origin, sizes a room around them and points the
 * camera there. Messages go through Log or LogClick, which filter by DebugLogging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;
using ValheimAxiom.Core;
using ValheimAxiom.Studio.Selection;
using ValheimAxiom.UI.Studio;
using Object = UnityEngine.Object;

namespace ValheimAxiom.Studio.Selection
{
    public sealed partial class StudioSelectionHover : EditorModule
    {
        /// <summary>
        /// Returns true when something was dismissed and false when no placement, pending build
        /// move, repeat placement or paste move was active. With no Instance, only the static
        /// placement flag can be active, and it is cleared through ClearBuildPlacementPrefab.
        /// </summary>
        public static bool TryDismissActiveBuildPlacement()
        {
            if (Instance == null)
            {
                if (!_buildPlacementActive)
                    return false;
                ClearBuildPlacementPrefab();
                return true;
            }

            // These flags are read once up front, so every branch below acts on the state at entry
            // rather than on what the teardown calls leave behind.
            bool wasDirectMoveDragging = Instance._directMoveDragging;
            bool wasBuildMovePending = Instance._activeBuildMovePending;
            // A repeat placement only counts when the running direct move came from a paste.
            bool hadRepeatPlacement = Instance._activeDirectMoveFromPaste && Instance._quickPickRepeatActive;

            bool hadPasteMove = Instance._activeDirectMoveFromPaste;
            List<GameObject> pasteStagedObjectsForCleanup = null;

            // The staged paste objects are captured while the direct move is still running, before
            // EndDirectMove ends it; they are deleted further down.
            if (hadPasteMove)
                pasteStagedObjectsForCleanup = Instance.CaptureActiveDirectMoveStagedObjects();

            if (!_buildPlacementActive && !wasBuildMovePending && !hadRepeatPlacement && !hadPasteMove)
                return false;

            if (wasDirectMoveDragging)
                Instance.EndDirectMove(false);

            // A pending build move is cancelled as a whole. Otherwise the pasted or repeated
            // staged objects are deleted without an undo entry and the selection is cleared.
            if (wasBuildMovePending)
                Instance.CancelActiveBuildMoveObject(true, true);
            else if (hadRepeatPlacement || hadPasteMove)
            {
                Instance.FastDeleteSelectedStagedObjectsNoUndo(pasteStagedObjectsForCleanup);
                Instance.ClearSelection();
            }

            Instance.ClearQuickPickRepeatState();

            // Placement fields are reset only when no build move was pending. After cancelling a
            // pending move, the active build prefab and its names stay as they were.
            if (!wasBuildMovePending)
            {
                _buildPlacementActive = false;
                _activeBuildPlacementIsVegetation = false;
                _activeBuildPrefabName = string.Empty;
                _activeBuildDisplayName = string.Empty;
                Instance._buildAwaitMouseReleaseAfterCommit = false;
                Instance._buildSuppressConfirmUntilMouseUp = false;
            }

            // Switching to Select goes through OnToolModeChanged, which commits open move or
            // rotation drags and hides both gizmos, even before the explicit hide calls below.
            SetToolMode(StudioToolMode.Select);
            Instance.HideMoveGizmo();
            Instance.HideRotationGizmo();
            WorkspaceCanvasModule.NotifyBuildMaterialSelectionDismissed();

            LogClick("Build: Vorschau verworfen (−). Objekt entfernt – Baumenü bleibt offen.");
            return true;
        }
        public static StudioToolMode ToolMode { get { return _toolMode; } }

        public static void SetSelectionRangeMeters(float meters)
        {
            // With no Instance the range is not stored anywhere; the setter clamps it to 1–1000 m.
            if (Instance != null)
                Instance.SelectionRange = meters;
        }

        public static void SetToolMode(StudioToolMode mode)
        {
            // The mode is kept in a static field, so it holds even while no Instance exists.
            _toolMode = mode;
            if (Instance != null)
                Instance.OnToolModeChanged();
        }

        /// <summary>
        /// Leaving Move commits a running gizmo drag and turns rotation mode off, so no drag or
        /// ring carries over into Select. A box selection in progress is dropped with its preview.
        /// </summary>
        private void OnToolModeChanged()
        {
            if (_toolMode != StudioToolMode.Move)
            {
                if (_moveDragging)
                    EndMoveDrag(true);
                if (_rotationDragging)
                    EndRotationDrag(true);
                _rotationMode = false;
                HideMoveGizmo();
                HideRotationGizmo();
            }

            // The selection mouse state and the box preview are reset on every mode change,
            // including Move to Move.
            _leftMouseSelectionDown = false;
            _dragSelecting = false;
            ClearDragPreviewVisuals();
        }

        private static bool IsDragSelectThroughDepthActive()
        {
            // Box selection reaches through depth while the setting is on, or while Z or Y is
            // held.
            if (DragSelectThroughObjects)
                return true;

            return Input.GetKey(KeyCode.Z) || Input.GetKey(KeyCode.Y);
        }

        public static int PolygonSelectionPointCount
        {
            get { return _polygonSelectionPointCount; }
            // Values outside the allowed minimum and maximum are pulled to the nearest bound.
            set { _polygonSelectionPointCount = Mathf.Clamp(value, PolygonSelectionPointMinimum, PolygonSelectionPointMaximum); }
        }

        public static void SetPolygonSelectionPointCount(int count)
        {
            PolygonSelectionPointCount = count;
        }

        public static void SetFourPointSelectionMode(bool enabled)
        {
            FourPointSelectionMode = enabled;
            // Collected points are cleared whether the mode is switched on or off, so no
            // half-built point set carries over.
            if (Instance != null)
                Instance.ClearFourPointSelectionState();
            LogClick(enabled
                ? "Punkt-Selektion: AN. " + PolygonSelectionPointCount + " Snappunkte umschließen eine 3D-Box (Geometrie-Ecken). H friert Snappunkte ein, Q/E oder LMB wählen, Enter = Auswahl anwenden (ab 4 Punkten), Ctrl+Z = letzter Punkt weg."
                : "Punkt-Selektion: AUS.");
        }

        public static void ToggleFourPointSelectionMode()
        {
            SetFourPointSelectionMode(!FourPointSelectionMode);
        }

        public static bool DeleteLastFourPointSelectionPoint()
        {
            // False without an Instance or when no point could be removed.
            return Instance != null && Instance.RemoveLastFourPointSelectionPoint(true);
        }

        /// <summary>
        /// Destruction is blocked for exactly those pieces whose support is forced.
        /// </summary>
        internal static bool ShouldBlockWearNTearDestruction(WearNTear wear)
        {
            return ShouldForceWearSupport(wear);
        }

        internal static bool ShouldForceWearSupport(WearNTear wear)
        {
            if (wear == null)
                return false;

            // Pieces are matched by Unity instance ID, either in the static forced set or in the
            // module's held set. A null piece is never forced.
            int instanceId = wear.GetInstanceID();
            if (_forcedStructuralSupportIds.Contains(instanceId))
                return true;

            if (Instance != null && Instance._editorHeldStructuralIds.Contains(instanceId))
                return true;

            return false;
        }
        private static void RegisterForcedStructuralSupport(WearNTear wear)
        {
            if (wear == null)
                return;

            int instanceId = wear.GetInstanceID();
            // The ID is registered before the fields are written, so ShouldForceWearSupport
            // reports the piece even if a write below throws. Those exceptions are swallowed, and
            // fields that do not exist are left alone.
            _forcedStructuralSupportIds.Add(instanceId);

            try
            {
                ClaimWearOwnership(wear);
                SetFloatFieldIfExists(typeof(WearNTear), wear, "m_support", 1f);
                SetFloatFieldIfExists(typeof(WearNTear), wear, "m_supportValue", 1f);
                SetBoolFieldIfExists(typeof(WearNTear), wear, "m_supported", true);
                SetBoolFieldIfExists(typeof(WearNTear), wear, "m_supportCheck", false);
            }
            catch
            {
            }
        }

        private static void Log(string message)
        {
            // Log prints only while DebugLogging is on.
            if (!DebugLogging)
                return;

            UnityEngine.Debug.Log("[AxiomHover] " + message);
        }

        private static void LogClick(string message)
        {
            string hotKey;
            // LogClick prints every message except the frequent ones recognised by
            // TryGetHotClickLogKey; those print only while DebugLogging is on. The key returned is
            // not used here.
            if (!DebugLogging && TryGetHotClickLogKey(message, out hotKey))
                return;

            UnityEngine.Debug.Log("[AxiomHover] " + message);
        }

        /// <summary>
        /// Matches a message by case-insensitive prefix and returns a short key for it. For
        /// example, "Click: wall" yields "click-select". "Alt+Click:" does not start with "Click:",
        /// so it needs its own check. Null or empty messages return false with an empty key.
        /// </summary>
        private static bool TryGetHotClickLogKey(string message, out string key)
        {
            key = string.Empty;
            if (string.IsNullOrEmpty(message))
                return false;

            if (message.StartsWith("Move G: Q/E active source snap", StringComparison.OrdinalIgnoreCase))
            {
                key = "move-snap-cycle";
                return true;
            }

            if (message.StartsWith("Move rotate:", StringComparison.OrdinalIgnoreCase))
            {
                key = "move-rotate";
                return true;
            }

            if (message.StartsWith("Move G: direct move armed", StringComparison.OrdinalIgnoreCase))
            {
                key = "direct-move-armed";
                return true;
            }

            if (message.StartsWith("Paste: pasted", StringComparison.OrdinalIgnoreCase))
            {
                key = "paste-start";
                return true;
            }

            if (message.StartsWith("Build: confirmed", StringComparison.OrdinalIgnoreCase))
            {
                key = "build-confirm";
                return true;
            }

            if (message.StartsWith("Move G: UI/QE Source-Snap", StringComparison.OrdinalIgnoreCase))
            {
                key = "move-ui-snap-cycle";
                return true;
            }

            if (message.StartsWith("Click:", StringComparison.OrdinalIgnoreCase))
            {
                key = "click-select";
                return true;
            }

            if (message.StartsWith("Alt+Click:", StringComparison.OrdinalIgnoreCase))
            {
                key = "alt-click-select";
                return true;
            }

            return false;
        }

        public static int UndoHistoryLimit { get { return _undoHistoryLimit; } }

        public static void SetUndoHistoryLimit(int value)
        {
            // Clamped to 1 up to MaxUndoHistoryLimit. The existing stack is trimmed at once, so a
            // lowered limit applies straight away.
            _undoHistoryLimit = Mathf.Clamp(value, 1, MaxUndoHistoryLimit);
            if (Instance != null)
                Instance.TrimDeleteUndoStack();
        }
        public static bool MoveSnapToObject { get { return _moveSnapToObject; } }
        public static bool BuildVanillaSnapEnabled { get { return _buildVanillaSnapEnabled; } }

        public static void ToggleBuildVanillaSnapMode()
        {
            _buildVanillaSnapEnabled = !_buildVanillaSnapEnabled;

            // While a build move is pending, the source snap index, snap cycle and last target are
            // reset, so the next snap is chosen from scratch under the new mode.
            if (Instance != null && Instance._activeBuildMovePending)
            {
                Instance._directMoveSourceSnapIndex = -1;
                Instance._directMoveSnapCycle = 0;
                Instance._directMoveLastSnapTargetId = 0;
            }
        }

        public static bool MoveSnapAxisX { get { return _moveSnapAxisX; } }
        public static bool MoveSnapAxisY { get { return _moveSnapAxisY; } }
        public static bool MoveSnapAxisZ { get { return _moveSnapAxisZ; } }

        public static int MoveSourceSnapCount
        {
            get
            {
                if (Instance == null)
                    return 0;

                // The cache is refreshed before reading, so the UI never counts stale offsets.
                // Without an Instance the count is 0.
                Instance.EnsureSourceSnapCacheForUi();
                return Instance._directMoveSourceSnapOffsets.Count;
            }
        }

        public static int MoveSourceSnapActiveIndex
        {
            get
            {
                // -1 means no active source snap, and it is also the value returned without an
                // Instance.
                if (Instance == null)
                    return -1;

                Instance.EnsureSourceSnapCacheForUi();
                return Instance._directMoveSourceSnapIndex;
            }
        }

        public static void CycleMoveSourceSnapForUi(int direction)
        {
            if (Instance == null)
                return;

            Instance.EnsureSourceSnapCacheForUi();
            Instance.CycleSourceSnapForUi(direction);
        }

        public static void SetMoveSourceSnapForUi(int index)
        {
            if (Instance == null)
                return;

            Instance.EnsureSourceSnapCacheForUi();
            Instance.SetDirectMoveSourceSnapIndex(index, true);
        }

        public static bool MoveSourceSnapPickerModeActive
        {
            get { return Instance != null && Instance._directMoveSourceSnapPickerModeActive; }
        }

        public static void ToggleMoveSourceSnapPickerMode()
        {
            if (Instance == null)
                return;

            Instance.SetDirectMoveSourceSnapPickerMode(!Instance._directMoveSourceSnapPickerModeActive, true);
        }

        public static string GetMoveSourceSnapPickerModeLabel()
        {
            return MoveSourceSnapPickerModeActive ? "Punkt-Snap Quelle→Ziel (4): AN" : "Punkt-Snap Quelle→Ziel (4): AUS";
        }

        /// <summary>
        /// Gives one letter per axis: M when the offset is within 0.05 of zero, otherwise a letter
        /// for its sign. An offset of (-0.5, 0.02, 1) gives "LMV". An index out of range gives an
        /// empty string.
        /// </summary>
        public static string GetMoveSourceSnapShortLabel(int index)
        {
            if (Instance == null)
                return string.Empty;

            Instance.EnsureSourceSnapCacheForUi();
            if (index < 0 || index >= Instance._directMoveSourceSnapOffsets.Count)
                return string.Empty;

            Vector3 offset = Instance._directMoveSourceSnapOffsets[index];
            string left = Mathf.Abs(offset.x) < 0.05f ? "M" : (offset.x < 0f ? "L" : "R");
            string up = Mathf.Abs(offset.y) < 0.05f ? "M" : (offset.y < 0f ? "U" : "O");
            string fore = Mathf.Abs(offset.z) < 0.05f ? "M" : (offset.z < 0f ? "H" : "V");
            return left + up + fore;
        }

        /// <summary>
        /// Builds "count:active:start:" followed by three letters and ";" for each visible offset,
        /// so the UI can compare strings to see whether its buttons need rebuilding. With 10
        /// offsets, 4 buttons and a start of 8, the start is clamped to 6 and entries 6 to 9 are
        /// listed. At most 64 entries are ever listed, and without an Instance the result is
        /// "0:-1".
        /// </summary>
        public static string GetMoveSourceSnapUiSignature(int startIndex, int maxButtons)
        {
            if (Instance == null)
                return "0:-1";

            Instance.EnsureSourceSnapCacheForUi();
            int count = Instance._directMoveSourceSnapOffsets.Count;
            int activeIndex = Instance._directMoveSourceSnapIndex;
            int visibleCount = Mathf.Clamp(maxButtons, 0, Mathf.Min(count, 64));
            int safeStart = Mathf.Clamp(startIndex, 0, Mathf.Max(0, count - visibleCount));

            StringBuilder sb = new StringBuilder(48 + visibleCount * 8);
            sb.Append(count).Append(':').Append(activeIndex).Append(':').Append(safeStart).Append(':');
            for (int i = safeStart; i < Mathf.Min(count, safeStart + visibleCount); i++)
            {
                Vector3 offset = Instance._directMoveSourceSnapOffsets[i];
                sb.Append(Mathf.Abs(offset.x) < 0.05f ? 'M' : offset.x < 0f ? 'L' : 'R');
                sb.Append(Mathf.Abs(offset.y) < 0.05f ? 'M' : offset.y < 0f ? 'U' : 'O');
                sb.Append(Mathf.Abs(offset.z) < 0.05f ? 'M' : offset.z < 0f ? 'H' : 'V');
                sb.Append(';');
            }

            return sb.ToString();
        }

        public static bool MoveFreePlacement { get { return _moveFreePlacement; } }
        public static bool PasteAtOriginalLocation { get { return _pasteAtOriginalLocation; } }
        public static string PasteLocationLabel { get { return _pasteAtOriginalLocation ? "ORIGINAL" : "MAUS"; } }
        public static float RotationStepDegrees { get { return _rotationStepDegrees; } }
        public static bool RotationWheelEnabled { get { return _rotationWheelEnabled; } }
        public static bool RotationGizmoEnabled { get { return _rotationGizmoEnabled; } }
        public static bool RotationDragSnapToStep { get { return _rotationDragSnapToStep; } }

        /// <summary>
        /// True during a direct move drag, a pending build move, a rotation drag, a move gizmo drag
        /// or a box selection.
        /// </summary>
        public static bool IsHotManipulating
        {
            get
            {
                return Instance != null && (
                    Instance._directMoveDragging ||
                    Instance._activeBuildMovePending ||
                    Instance._rotationDragging ||
                    Instance._moveDragging ||
                    Instance._dragSelecting);
            }
        }

        public static bool IsPastePlacementPreviewActive
        {
            get { return Instance != null && Instance._directMoveDragging && Instance._activeDirectMoveFromPaste; }
        }

        public static void FinalizeDeferredEditorObjectsForWorldSave()
        {
            if (Instance == null) return;
            // Flushes deferred editor persistence, telling it whether the editor is active.
            Instance.FlushDeferredEditorPersistence(EditorState.IsActive);
        }

        public static bool EditorTimeOverride
        {
            get
            {
                float timeOfDay;
                // Reflects whether StudioWorldEnvironment currently supplies a time, not the
                // _editorTimeOverride field.
                return StudioWorldEnvironment.TryGetTime(out timeOfDay);
            }
        }

        public static float EditorDayFraction
        {
            get
            {
                float timeOfDay;
                if (StudioWorldEnvironment.TryGetTime(out timeOfDay))
                    return timeOfDay;
                // The environment's time comes first, then the game's day fraction from EnvMan,
                // and only then the stored fraction.
                return EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : _editorDayFraction;
            }
        }

        public static string EditorTimeLabel
        {
            get { return FormatEditorTimeLabel(EditorDayFraction, EditorTimeOverride); }
        }

        public static string EditorWeatherLabel
        {
            get { return StudioWorldEnvironment.Weather; }
        }

        public static bool ShouldAllowEnvManTickInEditorForWeather()
        {
            // The weather and audio ticks are both allowed exactly while the editor is active.
            return ShouldAllowEnvManTickInEditor();
        }

        public static bool ShouldAllowAudioManTickInEditorForWeather()
        {
            return ShouldAllowEnvManTickInEditor();
        }

        private static bool ShouldUseRealValheimEnvironment()
        {
            // "Ruhiger Raum" ist nur ein optischer Editor-Override. Tag/Nacht,
            // Sonne und Wetterlogik bleiben auch im Studio Valheim-nah aktiv.
            return !_editorVisualPreviewEnabled;
        }

        private static bool ShouldAllowEnvManTickInEditor()
        {
            return EditorState.IsActive;
        }

        private static bool IsEditorWeatherForced()
        {
            // Weather counts as forced for any non-empty mode other than "Auto", compared without
            // regard to case.
            return !string.IsNullOrEmpty(_editorWeatherMode) &&
                !string.Equals(_editorWeatherMode, "Auto", StringComparison.OrdinalIgnoreCase);
        }

        public static void ToggleMoveSnapToObject()
        {
            SetMoveSnapToObject(!_moveSnapToObject);
        }

        private static void SetMoveSnapToObject(bool enabled)
        {
            _moveSnapToObject = enabled;
            // Turning object snapping on always turns free placement off. Turning it off drops the
            // pinned snap reference.
            if (enabled)
                _moveFreePlacement = false;

            if (!enabled && Instance != null)
                Instance.ClearDirectMovePinnedSnapReference();
        }

        public static void ToggleMoveSnapAxisX()
        {
            _moveSnapAxisX = !_moveSnapAxisX;
        }

        public static void ToggleMoveSnapAxisY()
        {
            _moveSnapAxisY = !_moveSnapAxisY;
        }

        public static void ToggleMoveSnapAxisZ()
        {
            _moveSnapAxisZ = !_moveSnapAxisZ;
        }

        public static void ToggleMoveFreePlacement()
        {
            // After this toggle, free placement and object snapping are always opposite.
            _moveFreePlacement = !_moveFreePlacement;
            SetMoveSnapToObject(!_moveFreePlacement);
        }

        public static void TogglePasteAtOriginalLocation()
        {
            _pasteAtOriginalLocation = !_pasteAtOriginalLocation;
        }

        public static void SetPasteAtOriginalLocation(bool enabled)
        {
            _pasteAtOriginalLocation = enabled;
        }

        public static void AdjustRotationStep(int direction)
        {
            // Steps the rotation increment by one whole degree up or down, within the clamped
            // range.
            SetRotationStepDegrees(_rotationStepDegrees + (direction >= 0 ? 1f : -1f));
        }

        public static void SetRotationStepDegrees(float degrees)
        {
            // NaN or infinity falls back to the vanilla step. Other values are rounded to whole
            // degrees before clamping, so 14.6 becomes 15.
            if (float.IsNaN(degrees) || float.IsInfinity(degrees))
                degrees = VanillaBuildRotationStepDegrees;
            _rotationStepDegrees = Mathf.Clamp(Mathf.Round(degrees), RotationStepMinDegrees, RotationStepMaxDegrees);
        }

        public static void ToggleRotationWheelEnabled()
        {
            _rotationWheelEnabled = !_rotationWheelEnabled;
        }

        public static void ToggleRotationGizmoEnabled()
        {
            _rotationGizmoEnabled = !_rotationGizmoEnabled;
            // Turning the gizmo off ends a running rotation drag with false, unlike
            // OnToolModeChanged, which passes true.
            if (!_rotationGizmoEnabled && Instance != null)
            {
                if (Instance._rotationDragging)
                    Instance.EndRotationDrag(false);
                Instance._rotationMode = false;
                Instance.HideRotationGizmo();
            }
        }

        public static void ToggleRotationDragSnapToStep()
        {
            _rotationDragSnapToStep = !_rotationDragSnapToStep;
        }

        public static bool WorldTimePaused { get { return _worldTimePaused; } }

        public static void PauseWorldTime()
        {
            // The flag is set even if Game.Pause throws; the failure is only logged as a warning.
            // Resume works the same way.
            _worldTimePaused = true;
            try { Game.Pause(); }
            catch (Exception ex) { Debug.LogWarning("[AxiomHover] Could not pause Valheim world: " + ex.Message); }
        }

        public static void ResumeWorldTime()
        {
            _worldTimePaused = false;
            try { Game.Unpause(); }
            catch (Exception ex) { Debug.LogWarning("[AxiomHover] Could not resume Valheim world: " + ex.Message); }
        }

        public static void ToggleEditorTimeOverride()
        {
            // The current fraction is stored before the flip, so the override starts from the time
            // shown at that moment.
            _editorDayFraction = EditorDayFraction;
            _editorTimeOverride = !EditorTimeOverride;
            ApplyEditorTimeNow();
        }

        public static void AdjustEditorDayFraction(float delta)
        {
            // Mathf.Repeat wraps the value into [0,1): 0.9 + 0.25 gives 0.15. Any adjustment also
            // switches the override on.
            _editorDayFraction = Mathf.Repeat(EditorDayFraction + delta, 1f);
            _editorTimeOverride = true;
            ApplyEditorTimeNow();
        }

        public static void SetEditorDayFraction(float fraction)
        {
            _editorDayFraction = Mathf.Repeat(fraction, 1f);
            _editorTimeOverride = true;
            ApplyEditorTimeNow();
        }

        public static void SetEditorWeatherMode(string mode)
        {
            // Null, empty or unknown modes become "Auto". A known mode is stored with the casing
            // it was given.
            if (string.IsNullOrEmpty(mode)) mode = "Auto";
            if (!string.Equals(mode, "Auto", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(mode, "Klar", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(mode, "Nebel", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(mode, "Regen", StringComparison.OrdinalIgnoreCase))
                mode = "Auto";
            _editorWeatherMode = mode;
            ApplyEditorWeatherNow();
            LogClick("Editor-Wetter gesetzt: " + mode + ".");
        }

        public static void SetEditorVisualPreviewEnabled(bool enabled)
        {
            _editorVisualPreviewEnabled = enabled;
        }

        public GameObject HoveredObject { get { return _hoveredObject; } }

        public float SelectionRange
        {
            get { return _selectionRange; }
            // The range is clamped to 1–1000 m.
            set { _selectionRange = Mathf.Clamp(value, 1f, 1000f); }
        }

        /// <summary>
        /// The ray length of hover, click and box selection; the default range before the module
        /// exists.
        /// </summary>
        public static float SelectionRangeMaxDistanceMeters
        {
            get { return Instance != null ? Instance.SelectionRange : SelectionRangeDefault; }
        }

        /// <summary>
        /// Screenshot mode stops Update and hides the gizmos; the selection highlights are taken
        /// down at once so they stay out of the picture, and RefreshSelection puts them back after
        /// the mode ends.
        /// </summary>
        public void SetScreenshotMode(bool active)
        {
            _screenshotMode = active;
            if (active)
            {
                ClearDragPreviewVisuals();
                ClearSelectionVisuals();
            }
        }

        public int SelectedCount { get { return _selectedTargets.Count; } }
        public bool HasClipboard { get { return _clipboardObjects.Count > 0; } }

        /// <summary>
        /// Tries a blueprints folder under the game root's BepInEx config first, then one under
        /// Application.persistentDataPath, and finally one under the user's personal folder. An
        /// exception in one step falls through to the next.
        /// </summary>
        public static string GetDefaultBlueprintFolder()
        {
            try
            {
                string root = Paths.GameRootPath;
                if (!string.IsNullOrEmpty(root))
                    return Path.Combine(root, "BepInEx", "config", "PlanBuild", "blueprints");
            }
            catch
            {
            }

            try
            {
                string baseDir = Application.persistentDataPath;
                if (string.IsNullOrEmpty(baseDir))
                    baseDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                return Path.Combine(baseDir, "ValheimStudio", "Blueprints");
            }
            catch
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ValheimStudio", "Blueprints");
            }
        }

        public bool IsBlueprintCaptureStudioActive()
        {
            return _blueprintCaptureStudioActive;
        }

        public bool BeginBlueprintCaptureStudio(Camera camera)
        {
            try
            {
                // Any previous studio is ended first, so calling this twice does not stack rooms.
                // The selection is refreshed and its highlights removed before cloning.
                EndBlueprintCaptureStudio(camera);
                RefreshSelection();
                ClearSelectionVisuals(true);
                SelectionGlow.ClearAll();

                // Returns false without building anything when nothing is selected.
                if (_selectedTargets == null || _selectedTargets.Count == 0)
                {
                    LogClick("Blueprint-Studio: keine Auswahl vorhanden.");
                    return false;
                }

                CacheBlueprintCaptureStudioSelectionSnapshot();

                _blueprintCaptureStudioRoot = new GameObject("AxiomBlueprintCaptureStudioRoot");
                _blueprintCaptureStudioRoot.layer = BlueprintCaptureStudioLayer;
                _blueprintCaptureStudioRoot.transform.position = BlueprintCaptureStudioOrigin;

                // Der raumhohe Raum und helle Füllstrahler liegen im selben Layer wie die
                // Preview. Die Kamera rendert diesen Layer allein, aber ein geschlossener
                // Cube sorgt zusätzlich dafür, dass kein Weltobjekt sichtbar hineinragt.
                _blueprintCaptureStudioRoomRoot = new GameObject("AxiomBlueprintCaptureStudioRoom");
                _blueprintCaptureStudioRoomRoot.layer = BlueprintCaptureStudioLayer;
                _blueprintCaptureStudioRoomRoot.transform.SetParent(_blueprintCaptureStudioRoot.transform, false);

                _blueprintCaptureStudioObjectRoot = new GameObject("AxiomBlueprintCaptureStudioObjectRoot");
                _blueprintCaptureStudioObjectRoot.layer = BlueprintCaptureStudioLayer;
                _blueprintCaptureStudioObjectRoot.transform.SetParent(_blueprintCaptureStudioRoot.transform, false);
                _blueprintCaptureStudioObjectRoot.transform.position = BlueprintCaptureStudioOrigin;

                Vector3 bakeCenter = Vector3.zero;
                GameObject anchor = _blueprintCaptureStudioSelectionFocusAnchor;
                bool anchorSelected = false;
                Vector3 anchorCenter = Vector3.zero;
                // The focus anchor is used only when it is among the selected targets. Otherwise
                // anchorSelected stays false and anchorCenter stays at zero.
                if (anchor != null)
                {
                    for (int i = 0; i < _selectedTargets.Count; i++)
                    {
                        if (_selectedTargets[i].GameObject == anchor)
                        {
                            anchorSelected = true;
                            anchorCenter = GetObjectBoundsCenter(anchor);
                            break;
                        }
                    }
                }

                // The bake centre is the plain average of the bounds centres of the valid targets.
                // Targets at (0,0,0) and (10,0,4) give (5,0,2).
                int contributingTargets = 0;
                for (int i = 0; i < _selectedTargets.Count; i++)
                {
                    HoverTarget target = _selectedTargets[i];
                    if (!target.IsValid || target.GameObject == null)
                        continue;

                    bakeCenter += GetObjectBoundsCenter(target.GameObject);
                    contributingTargets++;
                }

                // Returns false when no valid target remains; the roots created above are not
                // removed here.
                if (contributingTargets == 0)
                    return false;

                bakeCenter /= contributingTargets;
                _blueprintCaptureStudioSourceOrigin = bakeCenter;
                _blueprintCaptureStudioSourceOriginValid = true;

                HashSet<int> copiedCharacters = new HashSet<int>();
                int copiedRendererCount = 0;
                int copiedTargetCount = 0;
                _blueprintCaptureStudioWorldBakedRendererCount = 0;

                int spatiallyFilteredRendererCount = 0;
                int oversizedRendererCount = 0;
                Bounds sourceRenderBounds = new Bounds();
                bool hasSourceRenderBounds = false;

                for (int i = 0; i < _selectedTargets.Count; i++)
                {
                    HoverTarget target = _selectedTargets[i];
                    if (!target.IsValid || target.GameObject == null)
                        continue;

                    // Die Preview bleibt bewusst im baublen Nahbereich des Anchors.
                    // Weit entfernte Such-, Editor- oder PlanBuild-Ergebnisse werden
                    // weder als Kandidat noch für die Preview-Bounds berücksichtigt.
                    if (anchorSelected &&
                        (GetObjectBoundsCenter(target.GameObject) - anchorCenter).sqrMagnitude > 6400f)
                        continue;

                    // A target that fails to clone is logged and skipped, so the rest of the
                    // selection still reaches the preview.
                    try
                    {
                        copiedRendererCount += CreateBlueprintCaptureStudioRenderClones(
                            target.GameObject,
                            bakeCenter,
                            copiedCharacters,
                            anchorCenter,
                            anchorSelected,
                            ref spatiallyFilteredRendererCount,
                            ref oversizedRendererCount,
                            ref sourceRenderBounds,
                            ref hasSourceRenderBounds);
                        copiedTargetCount++;
                    }
                    catch (Exception ex)
                    {
                        LogClick("Blueprint-Studio: Objekt konnte nicht in den Preview-Raum geklont werden: " + ex.Message);
                    }
                }

                Vector3 focusPoint = BlueprintCaptureStudioOrigin + new Vector3(0f, 1f, 0f);
                Bounds renderBounds = new Bounds(BlueprintCaptureStudioOrigin + new Vector3(0f, 1f, 0f), Vector3.one * 2f);
                bool hasRenderBounds = false;
                // The render bounds are the union of every enabled cloned renderer that is not a
                // studio helper object. With none, a 2 m cube centred 1 m above the origin is
                // used.
                if (_blueprintCaptureStudioObjectRoot != null)
                {
                    Renderer[] copiedRenderers = _blueprintCaptureStudioObjectRoot.GetComponentsInChildren<Renderer>(true);
                    for (int i = 0; i < copiedRenderers.Length; i++)
                    {
                        Renderer renderer = copiedRenderers[i];
                        if (renderer == null || !renderer.enabled || IsBlueprintCaptureStudioHelperObject(renderer.gameObject))
                            continue;

                        if (!hasRenderBounds)
                        {
                            renderBounds = renderer.bounds;
                            hasRenderBounds = true;
                        }
                        else
                        {
                            renderBounds.Encapsulate(renderer.bounds);
                        }
                    }
                }

                if (!hasRenderBounds)
                    renderBounds = new Bounds(BlueprintCaptureStudioOrigin + new Vector3(0f, 1f, 0f), Vector3.one * 2f);
                else
                    focusPoint = renderBounds.center;

                _blueprintCaptureStudioFocusPoint = focusPoint;
                LogClick("Blueprint-Studio-Diagnose: " +
                    _selectedTargets.Count + " ausgewählte Bauteile, " +
                    copiedTargetCount + " Preview-Bauteile im " +
                    (anchorSelected
                        ? BlueprintCaptureStudioPreviewNeighborhoodRadius.ToString("F0") + " m"
                        : "gesamten") +
                    " Umkreis, " +
                    copiedRendererCount + " Renderer geklont, " +
                    _blueprintCaptureStudioWorldBakedRendererCount +
                    " mit Weltmatrix entzerrt, " +
                    spatiallyFilteredRendererCount + " Renderer räumlich gefiltert (davon " +
                    oversizedRendererCount + " über " +
                    BlueprintCaptureStudioMaxPreviewRendererExtent.ToString("F0") +
                    " m), Ausgangsgrenzen " +
                    (hasSourceRenderBounds ? FormatVectorShort(sourceRenderBounds.size) : "n/a") +
                    ", Preview-Grenzen " + FormatVectorShort(renderBounds.size) +
                    ".");

                // The radius is the bounds' half-diagonal plus the offset to the focus; the offset
                // is zero when the focus is the bounds centre. With extents (3,2,4) the radius is
                // about 5.39, giving a minimum distance of 6.57, a maximum of 37.7 and a start
                // distance of 17.5.
                _blueprintCaptureStudioObjectRadius = Mathf.Max(
                    1.1f,
                    renderBounds.extents.magnitude + Vector3.Distance(renderBounds.center, focusPoint));
                _blueprintCaptureStudioMinDistance = Mathf.Max(1.75f, _blueprintCaptureStudioObjectRadius * 1.22f);
                _blueprintCaptureStudioMaxDistance = Mathf.Max(
                    _blueprintCaptureStudioMinDistance + 4f,
                    _blueprintCaptureStudioObjectRadius * 7f);
                _blueprintCaptureStudioCameraDistance = Mathf.Clamp(
                    _blueprintCaptureStudioObjectRadius * 3.25f,
                    _blueprintCaptureStudioMinDistance,
                    _blueprintCaptureStudioMaxDistance);
                _blueprintCaptureStudioTargetCameraDistance = _blueprintCaptureStudioCameraDistance;
                _blueprintCaptureStudioSmoothedCameraDistance = _blueprintCaptureStudioCameraDistance;
                // Every studio session starts from the same look angles, with the smoothed angles
                // and distance already at their targets so the camera does not ease in.
                _blueprintCaptureStudioLookAngles = new Vector2(18f, -28f);
                _blueprintCaptureStudioSmoothedLookAngles = _blueprintCaptureStudioLookAngles;
                BuildBlueprintCaptureStudioRoom(_blueprintCaptureStudioRoomRoot.transform, _blueprintCaptureStudioFocusPoint, _blueprintCaptureStudioObjectRadius);

                if (camera != null)
                {
                    // The camera's previous settings are stored and flagged as saved before they
                    // are changed. The camera then renders only the studio layer on a white
                    // background.
                    _blueprintCaptureStudioCameraSavedPosition = camera.transform.position;
                    _blueprintCaptureStudioCameraSavedRotation = camera.transform.rotation;
                    _blueprintCaptureStudioCameraSavedFov = camera.fieldOfView;
                    _blueprintCaptureStudioCameraSavedClearFlags = camera.clearFlags;
                    _blueprintCaptureStudioCameraSavedBackground = camera.backgroundColor;
                    _blueprintCaptureStudioCameraSavedCullingMask = camera.cullingMask;
                    _blueprintCaptureStudioCameraSaved = true;
                    camera.clearFlags = CameraClearFlags.SolidColor;
                    camera.backgroundColor = Color.white;
                    // Nur die isolierte Preview-Ebene zeigen.
                    camera.cullingMask = 1 << BlueprintCaptureStudioLayer;
                    camera.fieldOfView = 42f;
                    _blueprintCaptureStudioCamera = camera;
                    AttachBlueprintCaptureStudioCameraStabilizer(camera);
                    ApplyBlueprintCaptureStudioCameraTransform(camera, true);
                }

                // The active flag is set only after every step has succeeded. Any exception ends
                // the studio again and returns false.
                _blueprintCaptureStudioActive = true;
                LogClick("Blueprint-Studio: weißer Preview-Raum geöffnet. Objekt ist fixiert, nur die Kamera bewegt sich.");
                return true;
            }
            catch (Exception ex)
            {
                LogClick("Blueprint-Studio: Start fehlgeschlagen: " + ex.Message);
                EndBlueprintCaptureStudio(camera);
                return false;
            }
        }

        /// <summary>
        /// Robuste Blueprint-Preview-Mitte: komponentenweiser Median der Zentren.
        /// </summary>
        private static Vector3 GetRobustBlueprintFocusCenter(List<Vector3> centers)
        {
            if (centers == null || centers.Count == 0)
                return Vector3.zero;

            float[] xs = new float[centers.Count];
            float[] ys = new float[centers.Count];
            float[] zs = new float[centers.Count];
            for (int i = 0; i < centers.Count; i++)
            {
                xs[i] = centers[i].x;
                ys[i] = centers[i].y;
                zs[i] = centers[i].z;
            }

            Array.Sort(xs);
            Array.Sort(ys);
            Array.Sort(zs);

            return new Vector3(GetBlueprintMedian(xs), GetBlueprintMedian(ys), GetBlueprintMedian(zs));
        }

        /// <summary>
        /// Median der Zentren im Umkreis des Ankers; bei zu wenigen nahen Zentren
        /// bleibt der Anker selbst die Mitte.
        /// </summary>
        private static Vector3 GetRobustBlueprintFocusCenterNearAnchor(
            List<Vector3> centers, Vector3 anchorCenter)
        {
            if (centers == null || centers.Count == 0)
                return anchorCenter;

            // 3600 is 60 squared, so only centres within 60 m of the anchor count as near.
            float radiusSqr = 3600f;
            List<Vector3> near = new List<Vector3>();
            for (int i = 0; i < centers.Count; i++)
            {
                if ((centers[i] - anchorCenter).sqrMagnitude <= radiusSqr)
                    near.Add(centers[i]);
            }

            // Kaum nahe Assets: keinen Schätzwert ableiten, den wirklichen Anker behalten.
            if (near.Count < 4)
                return anchorCenter;

            return GetRobustBlueprintFocusCenter(near);
        }

        /// <summary>
        /// An odd count returns the middle value; an even count averages the two middle values, so
        /// [1,2,5,8] gives 3.5. An empty array gives 0.
        /// </summary>
        private static float GetBlueprintMedian(float[] sortedValues)
        {
            if (sortedValues == null || sortedValues.Length == 0)
                return 0f;

            int mid = sortedValues.Length / 2;
            if ((sortedValues.Length & 1) != 0)
                return sortedValues[mid];

            return (sortedValues[mid - 1] + sortedValues[mid]) * 0.5f;
        }
    }
}
