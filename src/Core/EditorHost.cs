/*
 * Hosts the in-game world editor on a Unity MonoBehaviour. The right Shift key toggles it, and the
 * first entry runs a warm-up coroutine that builds the workspace canvas and preloads catalogs
 * before EnterEditor. While the editor is active, the frame callbacks keep the local player frozen
 * and drive a separate fly camera. They also forward input to the selection hover, terrain editor
 * and canvas, throttle inspector refreshes, run timed quick saves and keep the game's HUD and
 * build menus hidden. Game types such as ZNet, Game, Player, GameCamera and Hud are reached by
 * reflection through cached lookups, so a missing member is skipped instead of throwing. Changes
 * made on entry are recorded in fields: disabled camera behaviours, hidden UI objects, the saved
 * camera distance and field of view, and the disabled Player component. ExitEditor undoes them,
 * finalizes deferred objects and saves, then reattaches the game camera to the player over several
 * frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using ValheimAxiom.Studio.Selection;
using ValheimAxiom.Studio.Terrain;
using ValheimAxiom.UI.Studio;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimAxiom.Core
{
    public sealed class EditorHost : MonoBehaviour
    {
        /// <summary>
        /// Created lazily by EnsureWorkspaceCanvas during the warm-up or on entry, so it is null
        /// before the first warm-up; the uses below guard against null.
        /// </summary>
        private WorkspaceCanvasModule _workspaceCanvas;
        private StudioSelectionHover _selectionHover;
        private StudioTerrainEditor _terrainEditor;
        /// <summary>
        /// _gameCamera is the Camera.main found at entry, and it stays disabled while editing
        /// except in the real-game-look viewport. _editorCamera lives on _editorCameraObject, a new
        /// object created on each entry and destroyed on exit.
        /// </summary>
        private Camera _gameCamera;
        private Camera _editorCamera;
        private GameObject _editorCameraObject;
        /// <summary>
        /// Player lock state captured by LockPlayer. FreezePlayerInPlace writes the stored pose
        /// back every frame. The Player component is kept with its prior enabled flag, so
        /// UnlockPlayer restores that flag instead of force-enabling the component.
        /// </summary>
        private Transform _lockedPlayerTransform;
        private Rigidbody _lockedPlayerRigidbody;
        private Behaviour _lockedPlayerBehaviour;
        private bool _lockedPlayerBehaviourWasEnabled;
        private Vector3 _lockedPlayerPosition;
        private Quaternion _lockedPlayerRotation;
        private string _statusText = "Bereit";
        /// <summary>
        /// Only behaviours that were enabled at the moment they were disabled are stored. Restoring
        /// sets each of them back to enabled and leaves ones that were already off untouched.
        /// </summary>
        private readonly List<DisabledBehaviourState> _disabledCameraBehaviours = new List<DisabledBehaviourState>();
        /// <summary>
        /// Each game UI object hidden by HideGameObject appears once, with its activeSelf from the
        /// first time it was hidden; RestoreValheimHud writes that value back.
        /// </summary>
        private readonly List<HiddenGameUiState> _hiddenGameUiObjects = new List<HiddenGameUiState>();
        /// <summary>
        /// _mouseLook and _mousePan latch on a right or middle button press outside the studio UI
        /// and clear on release. _yaw and _pitch are the fly camera's Euler angles in degrees, and
        /// mouse look keeps pitch within -85..85.
        /// </summary>
        private bool _mouseLook;
        private bool _mousePan;
        private float _yaw;
        private float _pitch;
        /// <summary>
        /// Deadlines in unscaled time: the HUD is re-hidden every 1 s, build menus are closed every
        /// 0.25 s, and the selection UI is refreshed on SelectionUiRefreshInterval. Setting the
        /// selection deadline to 0 forces a refresh on the next throttled pass.
        /// </summary>
        private float _nextHudRefreshTime;
        private float _nextBuildMenuCloseTime;
        private float _nextSelectionUiRefreshTime;
        private const float SelectionUiRefreshInterval = 0.25f;
        /// <summary>
        /// _screenshotSettingsOpen is only true together with _screenshotMode.
        /// _realGameLookViewport switches rendering from the editor camera to the game camera,
        /// which then follows the editor camera's pose.
        /// </summary>
        private bool _screenshotMode;
        private bool _screenshotSettingsOpen;
        private bool _realGameLookViewport;
        /// <summary>
        /// Process-wide reflection results for GameCamera fields, filled once by
        /// CacheGameCameraFields. A null entry means the field was not found, and callers skip it.
        /// </summary>
        private static FieldInfo _gameCameraDistanceField;
        private static FieldInfo _gameCameraMinDistanceField;
        private static FieldInfo _gameCameraFovField;
        private static FieldInfo _gameCameraCameraField;
        private static FieldInfo _gameCameraSkyCameraField;
        private static bool _gameCameraFieldsResolved;
        /// <summary>
        /// Keyed by assembly-qualified type name plus field name. A null value is cached as well,
        /// so a missing field is searched for only once.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> _gameCameraFieldCache =
            new Dictionary<string, FieldInfo>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by full type name and member name for FindFieldNoWarn and FindZeroArgMethodNoWarn.
        /// Null results are cached too, so the repeated HUD and build-menu lookups of absent
        /// members do not walk the type hierarchy again.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> _fieldCache = new Dictionary<string, FieldInfo>(128);
        private static readonly Dictionary<string, MethodInfo> _methodCache = new Dictionary<string, MethodInfo>(128);
        /// <summary>
        /// -1 marks that nothing is saved. The first SaveGameCameraStateIfNeeded after that stores
        /// the live values, and the restore methods write them back and reset the marker to -1.
        /// </summary>
        private float _savedGameCameraDistance = -1f;
        private float _savedGameCameraFov = -1f;

        /// <summary>
        /// While true, A and the left arrow do not move the fly camera left; UpdateEditorFlyCamera
        /// clears the flag as soon as A is not held.
        /// </summary>
        private bool _suppressCameraLeftUntilAReleased;

        /// <summary>
        /// Deadline in unscaled seconds for the next timed quick save, plus the interval it was
        /// armed with. A changed interval, or a deadline of 0 or less, re-arms the timer instead of
        /// saving.
        /// </summary>
        private float _nextEditorQuickSaveTime;
        private int _lastEditorQuickSaveIntervalMinutes;

        /// <summary>
        /// Warm-up state. _editorWarmupProgress is the target set by the coroutine, and
        /// _editorWarmupDisplayedProgress chases it in Update so the bar moves smoothly.
        /// _editorWarmupComplete lets later toggles skip the warm-up.
        /// </summary>
        private bool _editorWarmupComplete;
        private bool _editorWarmupRunning;
        private float _editorWarmupProgress;
        private float _editorWarmupDisplayedProgress;
        private string _editorWarmupMessage = string.Empty;

        /// <summary>
        /// Set in Awake, so the most recently awakened host is the one other code reaches.
        /// </summary>
        public static EditorHost Instance { get; private set; }
        /// <summary>
        /// The camera other code treats as the view: the editor camera in fly mode, the game camera
        /// in the real-game-look viewport, and whatever Camera.main returns after exit.
        /// </summary>
        public static Camera ActiveCamera { get; private set; }

        /// <summary>
        /// The hover and terrain editor are built here, while the canvas is built later inside the
        /// warm-up or on entry.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            _selectionHover = new StudioSelectionHover();
            _terrainEditor = new StudioTerrainEditor();
        }

        /// <summary>
        /// Idempotent. The first call builds the canvas, subscribes the six request handlers that
        /// OnDestroy later removes, and starts the canvas hidden until EnterEditor shows it.
        /// </summary>
        private void EnsureWorkspaceCanvas()
        {
            if (_workspaceCanvas != null)
                return;

            _workspaceCanvas = new WorkspaceCanvasModule();
            _workspaceCanvas.Initialize(transform);
            _workspaceCanvas.DeleteSelectionRequested += HandleDeleteSelectionRequested;
            _workspaceCanvas.DeselectSelectionRequested += HandleDeselectSelectionRequested;
            _workspaceCanvas.RepairSelectionRequested += HandleRepairSelectionRequested;
            _workspaceCanvas.CreateBlueprintRequested += HandleCreateBlueprintRequested;
            _workspaceCanvas.CreateBlueprintPreviewRequested += HandleCreateBlueprintPreviewRequested;
            _workspaceCanvas.PlaceBlueprintRequested += HandlePlaceBlueprintRequested;
            _workspaceCanvas.SetVisible(false);
        }

        private void Update()
        {
            // Moves the displayed value toward the target at 1.8 units per unscaled second, so a
            // jump from 0.58 to 1.0 takes about 0.23 s on screen. This runs before the IsActive
            // check because the warm-up happens while the editor is still inactive.
            if (_editorWarmupRunning)
            {
                _editorWarmupDisplayedProgress = Mathf.MoveTowards(
                    _editorWarmupDisplayedProgress,
                    _editorWarmupProgress,
                    Time.unscaledDeltaTime * 1.8f);
            }

            // Handled before the active check so that the toggle key can also start the editor.
            HandleToggleInput();

            if (!EditorState.IsActive)
                return;

            // Cursor and player pose are reapplied every frame, so any change made elsewhere since
            // the last frame is overwritten; LateUpdate and FixedUpdate do the same.
            ApplyEditorCursorPolicy();
            FreezePlayerInPlace();
            // Runs before the screenshot branch so that F8 and F9 are read in both normal and
            // screenshot mode.
            HandleScreenshotModeInput();

            // In screenshot mode only the cursor, the screenshot field of view and the fly camera
            // are updated. Selection, terrain, quick save and the HUD timers are skipped until the
            // mode ends. While the settings panel is closed, the cursor is hidden but left
            // unlocked.
            if (_screenshotMode)
            {
                if (_screenshotSettingsOpen)
                    ForceEditorCursor();
                else
                {
                    Cursor.visible = false;
                    Cursor.lockState = CursorLockMode.None;
                }

                ApplyScreenshotCameraFieldOfView();
                UpdateEditorFlyCamera();
                if (_realGameLookViewport)
                    SyncGameCameraFromEditorFlyRig();
                return;
            }

            _workspaceCanvas?.HandleViewModeShortcutInput();

            bool textInputActive = WorkspaceCanvasModule.IsTextInputActive();
            bool blueprintCaptureStudio = _selectionHover != null
                && _selectionHover.IsBlueprintCaptureStudioActive();

            // While a text field has focus, camera movement, shortcuts and hover updates are
            // skipped so typed keys do not fly the camera. Terrain, throttled UI and quick save
            // below still run.
            if (!textInputActive)
            {
                // The blueprint capture studio takes over the frame: the canvas handles it with
                // the active camera, and none of the editor's own camera or selection input runs.
                if (blueprintCaptureStudio)
                {
                    Camera captureCamera = ActiveCamera != null ? ActiveCamera : Camera.main;
                    _workspaceCanvas?.HandleBlueprintCaptureStudioFrame(_selectionHover, captureCamera);
                }
                else if (_realGameLookViewport)
                {
                    // In the real-game-look viewport the fly controls still move the editor
                    // camera, and the game camera is synced to it before the hover update runs in
                    // the same frame.
                    HandleSelectionShortcuts();
                    HandleWorkspaceShortcuts();
                    UpdateEditorFlyCamera();
                    SyncGameCameraFromEditorFlyRig();
                    _selectionHover?.Update();
                }
                else
                {
                    HandleSelectionShortcuts();
                    HandleWorkspaceShortcuts();
                    UpdateEditorFlyCamera();
                    _selectionHover?.Update();
                }
            }
            _terrainEditor?.Update();
            UpdateSelectionUiThrottled();
            UpdateEditorQuickSave();

            // Build menus are closed every 0.25 s and the HUD is re-hidden every second, rather
            // than once, so UI shown again since the last pass is hidden again.
            float now = Time.unscaledTime;
            if (now >= _nextBuildMenuCloseTime)
            {
                CloseVanillaBuildMenus();
                _nextBuildMenuCloseTime = now + 0.25f;
            }

            if (now >= _nextHudRefreshTime)
            {
                HideValheimHud();
                _nextHudRefreshTime = now + 1f;
            }
        }

        /// <summary>
        /// Runs after all Update calls of the frame and reapplies the cursor and the frozen player
        /// pose; in screenshot mode nothing else happens here.
        /// </summary>
        private void LateUpdate()
        {
            if (!EditorState.IsActive)
                return;

            if (_screenshotMode)
            {
                if (_screenshotSettingsOpen)
                    ForceEditorCursor();
                else
                {
                    Cursor.visible = false;
                    Cursor.lockState = CursorLockMode.None;
                }
                FreezePlayerInPlace();
                return;
            }

            ApplyEditorCursorPolicy();
            FreezePlayerInPlace();

            bool blueprintCaptureStudio = _selectionHover != null
                && _selectionHover.IsBlueprintCaptureStudioActive();

            // LateRefresh is skipped entirely in the capture studio and in the real-game-look
            // viewport.
            if (!blueprintCaptureStudio && !_realGameLookViewport)
            {
                // LateRefresh bei laufender Kamera-Navigation ueberspringen,
                // ausser waehrend aktiver Objekt-Bewegung.
                if (!WorkspaceCanvasModule.IsViewportNavigationActive() ||
                    StudioSelectionHover.IsHotManipulating)
                {
                    _selectionHover?.LateRefresh();
                }
            }
        }

        private void ApplyEditorCursorPolicy()
        {
            ForceEditorCursor();
        }

        /// <summary>
        /// Writes the stored player pose back on each physics step as well, not only once per
        /// rendered frame.
        /// </summary>
        private void FixedUpdate()
        {
            if (!EditorState.IsActive)
                return;

            FreezePlayerInPlace();
        }

        /// <summary>
        /// During the warm-up only the progress overlay is drawn. Terrain GUI and structural
        /// integrity numbers are not drawn while inactive or in screenshot mode, which keeps them
        /// out of screenshots.
        /// </summary>
        private void OnGUI()
        {
            if (_editorWarmupRunning)
            {
                DrawEditorWarmupOverlay();
                return;
            }

            if (!EditorState.IsActive || _screenshotMode)
                return;

            _terrainEditor?.OnGUI();
            StudioStructuralIntegrityPreview.DrawNumbers(ActiveCamera != null ? ActiveCamera : Camera.main);
        }


        /// <summary>
        /// Immediate-mode overlay: a 68% opaque black box dims the screen, and a centred panel 520
        /// px wide (screen width minus 40 on narrow screens) shows a title, the step message, a bar
        /// and a percentage. For example, a 520 px panel gives a 472 px bar. At 0.5 displayed
        /// progress the fill is (472 - 4) * 0.5 = 234 px, inset 2 px on each side, and at 0 it is
        /// still 3 px wide.
        /// </summary>
        private void DrawEditorWarmupOverlay()
        {
            float width = Mathf.Min(520f, Screen.width - 40f);
            float height = 142f;
            Rect rect = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);

            // GUI.color tints all later GUI drawing, so it is saved here and put back after each
            // tinted draw.
            Color oldColor = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.68f);
            GUI.Box(new Rect(0f, 0f, Screen.width, Screen.height), GUIContent.none);
            GUI.color = oldColor;

            GUI.Box(rect, GUIContent.none);
            GUI.Label(new Rect(rect.x + 24f, rect.y + 20f, rect.width - 48f, 28f), "Valheim Axiom wird vorbereitet");
            GUI.Label(new Rect(rect.x + 24f, rect.y + 52f, rect.width - 48f, 22f), _editorWarmupMessage);

            Rect barBack = new Rect(rect.x + 24f, rect.y + 86f, rect.width - 48f, 20f);
            GUI.color = new Color(0.035f, 0.045f, 0.06f, 1f);
            GUI.DrawTexture(barBack, Texture2D.whiteTexture);

            Rect barFill = barBack;
            barFill.width = Mathf.Max(3f, (barBack.width - 4f) * Mathf.Clamp01(_editorWarmupDisplayedProgress));
            barFill.x += 2f;
            barFill.y += 2f;
            barFill.height -= 4f;
            GUI.color = new Color(1f, 0.32f, 0.035f, 1f);
            GUI.DrawTexture(barFill, Texture2D.whiteTexture);
            GUI.color = oldColor;

            GUI.Label(new Rect(rect.x + 24f, rect.y + 110f, rect.width - 48f, 20f), Mathf.RoundToInt(_editorWarmupDisplayedProgress * 100f).ToString() + "%");
        }

        /// <summary>
        /// Warm-up coroutine that spreads setup over frames. First, 24 frames ramp the target from
        /// 0.02 to 0.22; frame 12 gives 0.12. The canvas is then built at 0.30, and each of the
        /// five build categories adds 0.14 / 5 = 0.028, taking the target from 0.44 up to 0.58.
        /// Finally the vegetation preload is started before the target jumps to 1. Failures in the
        /// setup steps are logged and skipped, so they do not block entry.
        /// </summary>
        private IEnumerator WarmupEditorAndEnter()
        {
            _editorWarmupRunning = true;
            _editorWarmupDisplayedProgress = 0f;
            _editorWarmupProgress = 0.02f;
            _editorWarmupMessage = "Editor-Ressourcen werden vorbereitet ...";

            for (int frame = 1; frame <= 24; frame++)
            {
                _editorWarmupProgress = Mathf.Lerp(0.02f, 0.22f, frame / 24f);
                yield return null;
            }

            _editorWarmupProgress = 0.30f;
            _editorWarmupMessage = "Baue die Editor-Oberflaeche auf ...";
            yield return null;
            try
            {
                EnsureWorkspaceCanvas();
                ValheimAxiom.Studio.Selection.SelectionGlow.CleanupOrphans();
            }
            catch (Exception ex)
            {
                Debug.LogError("[Valheim Axiom] Editor-Oberflaeche konnte nicht vorbereitet werden: " + ex);
            }

            _editorWarmupProgress = 0.44f;
            _editorWarmupMessage = "Lese Bauteile und Editor-Kataloge ein ...";
            yield return null;
            string[] buildCategories = { "Holz", "Stein", "Metall", "Möbel", "Sonstiges" };
            for (int i = 0; i < buildCategories.Length; i++)
            {
                try
                {
                    WorkspaceCanvasModule.PreloadRuntimeBuildCatalogCategory(buildCategories[i]);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[Valheim Axiom] Build-Katalog teilweise uebersprungen: " + ex.GetType().Name + ": " + ex.Message);
                }
                _editorWarmupProgress = 0.44f + 0.14f * ((i + 1f) / buildCategories.Length);
                yield return null;
            }

            try
            {
                WorkspaceCanvasModule.BeginRuntimeVegetationCatalogPreload();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Valheim Axiom] Katalog-Vorbereitung teilweise uebersprungen: " + ex.GetType().Name + ": " + ex.Message);
            }

            _editorWarmupProgress = 1f;
            _editorWarmupMessage = "Editor bereit";
            // Entry waits until the displayed bar has reached at least 0.995, which the overlay
            // shows as 100%, before the overlay is removed.
            while (_editorWarmupDisplayedProgress < 0.995f)
                yield return null;

            // Marked complete before EnterEditor, so later right-Shift presses enter directly
            // without another warm-up.
            _editorWarmupComplete = true;
            _editorWarmupRunning = false;
            EnterEditor();
        }

        /// <summary>
        /// When the canvas reports that it handled a global shortcut, the inspector and selection
        /// rectangle are refreshed at once, and the throttle deadline is reset to 0.
        /// </summary>
        private void HandleWorkspaceShortcuts()
        {
            if (WorkspaceCanvasModule.IsTextInputActive())
                return;

            if (_workspaceCanvas == null)
                return;

            if (_workspaceCanvas.HandleGlobalShortcutInput())
            {
                _nextSelectionUiRefreshTime = 0f;
                UpdateWorkspaceSelectionInspector();
                UpdateWorkspaceSelectionRectangle();
            }
        }

        /// <summary>
        /// Shortcuts are checked in the order deselect, copy, paste, delete, and the first match
        /// ends the method, so one frame acts on at most one of them. A shortcut the canvas already
        /// handled this frame is ignored here.
        /// </summary>
        private void HandleSelectionShortcuts()
        {
            if (_workspaceCanvas != null && _workspaceCanvas.HasHandledCustomShortcutThisFrame)
                return;

            if (WorkspaceCanvasModule.IsTextInputActive())
                return;

            if (_selectionHover == null)
                return;

            // The deselect key is consumed even with nothing selected, so it cannot fall through
            // to the copy, paste or delete checks.
            if (GetDeselectShortcutDown())
            {
                if (_selectionHover.SelectedCount > 0)
                {
                    _selectionHover.DeselectAllFromShortcut();
                    _suppressCameraLeftUntilAReleased = false;
                    _nextSelectionUiRefreshTime = 0f;
                    UpdateWorkspaceSelectionInspector();
                    UpdateWorkspaceSelectionRectangle();
                }
                return;
            }

            if (GetCopyShortcutDown())
            {
                _selectionHover.CopySelectionToClipboard();
                _nextSelectionUiRefreshTime = 0f;
                UpdateWorkspaceSelectionInspector();
                UpdateWorkspaceSelectionRectangle();
                return;
            }

            if (GetPasteShortcutDown())
            {
                // Pasting starts a move of the pasted objects with the active camera, falling back
                // to Camera.main when ActiveCamera is null.
                Camera inputCamera = ActiveCamera != null ? ActiveCamera : Camera.main;
                _selectionHover.PasteClipboardAndStartMove(inputCamera);
                _nextSelectionUiRefreshTime = 0f;
                UpdateWorkspaceSelectionInspector();
                UpdateWorkspaceSelectionRectangle();
                return;
            }

            if (GetDeleteShortcutDown())
            {
                _selectionHover.DeleteSelection();
                _nextSelectionUiRefreshTime = 0f;
                UpdateWorkspaceSelectionInspector();
                UpdateWorkspaceSelectionRectangle();
            }
        }


        /// <summary>
        /// Deselect counts only as a bare key: holding any Ctrl, Cmd, Alt or Shift key returns
        /// false, and so does a focused uGUI InputField. Errors from the event system are swallowed
        /// and treated as no focused field.
        /// </summary>
        private static bool GetDeselectShortcutDown()
        {
            bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool command = Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (control || command || alt || shift)
                return false;

            try
            {
                EventSystem eventSystem = EventSystem.current;
                if (eventSystem != null && eventSystem.currentSelectedGameObject != null
                    && eventSystem.currentSelectedGameObject.GetComponent<InputField>() != null)
                    return false;
            }
            catch
            {
            }

            return StudioShortcutBindings.IsShortcutDown("Deselect");
        }

        /// <summary>
        /// Copy requires Ctrl or Cmd to be held; the key that completes the shortcut comes from
        /// StudioShortcutBindings.
        /// </summary>
        private static bool GetCopyShortcutDown()
        {
            bool command = Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
            bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (!command && !control)
                return false;

            return StudioShortcutBindings.IsShortcutDown("Copy");
        }

        /// <summary>
        /// Paste uses the same Ctrl or Cmd requirement as copy.
        /// </summary>
        private static bool GetPasteShortcutDown()
        {
            bool command = Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
            bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (!command && !control)
                return false;

            return StudioShortcutBindings.IsShortcutDown("Paste");
        }

        /// <summary>
        /// Delete is rejected while Ctrl or Cmd is held, but Alt and Shift are allowed.
        /// </summary>
        private static bool GetDeleteShortcutDown()
        {
            bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool command = Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
            if (control || command)
                return false;

            return StudioShortcutBindings.IsShortcutDown("Delete");
        }

        private static bool SafeGetKeyDown(string keyName)
        {
            try
            {
                return Input.GetKeyDown(keyName);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decides per frame how much selection UI to rebuild: nothing except the timer during
        /// navigation and manipulation, the drag rectangle on every frame while dragging, and
        /// otherwise the inspector and rectangle every 0.25 s.
        /// </summary>
        private void UpdateSelectionUiThrottled()
        {
            bool dragSelecting = _selectionHover != null && _selectionHover.IsDragSelecting;
            // While the viewport is being navigated with no drag selection or manipulation
            // running, decorations are suspended and the next refresh is pushed 0.2 s past now on
            // every call. The inspector therefore updates only after navigation has stopped for
            // about 0.2 s.
            if (WorkspaceCanvasModule.IsViewportNavigationActive() && !dragSelecting && !StudioSelectionHover.IsHotManipulating)
            {
                if (_workspaceCanvas != null)
                    _workspaceCanvas.SuspendViewportDecorationsForNavigation();
                _nextSelectionUiRefreshTime = Time.unscaledTime + 0.20f;
                return;
            }

            // The drag rectangle follows the mouse on every frame, without throttling.
            if (dragSelecting)
                UpdateWorkspaceSelectionRectangle();

            // Während Objekt-Bewegung KEIN Inspector-Neuaufbau.
            if (_selectionHover != null && StudioSelectionHover.IsHotManipulating && !dragSelecting)
            {
                // Nothing is refreshed during manipulation; the deadline only advances in 0.35 s
                // steps, so the first regular refresh after manipulation ends comes within 0.35 s.
                if (Time.unscaledTime < _nextSelectionUiRefreshTime)
                    return;
                _nextSelectionUiRefreshTime = Time.unscaledTime + 0.35f;
                return;
            }

            // Regular path. The rectangle is skipped while dragging because it was already updated
            // above.
            if (Time.unscaledTime < _nextSelectionUiRefreshTime)
                return;

            UpdateWorkspaceSelectionInspector();
            if (!dragSelecting)
                UpdateWorkspaceSelectionRectangle();

            _nextSelectionUiRefreshTime = Time.unscaledTime + SelectionUiRefreshInterval;
        }

        /// <summary>
        /// Example: an interval of 5 minutes gives 300 s. The first call after entry, or after the
        /// interval setting changes, only arms the deadline. A save that falls due during
        /// manipulation is postponed by 15 s. Every attempt, failed or not, schedules the next one
        /// 300 s later. An interval of 0 or less disables timed saves.
        /// </summary>
        private void UpdateEditorQuickSave()
        {
            if (!EditorState.IsActive)
                return;

            int intervalMinutes = WorkspaceCanvasModule.EditorQuickSaveIntervalMinutes;
            if (intervalMinutes <= 0)
                return;

            float now = Time.unscaledTime;
            float intervalSeconds = intervalMinutes * 60f;

            // An interval changed in the canvas takes effect by restarting the countdown from now,
            // not by shortening or extending the running one.
            if (_lastEditorQuickSaveIntervalMinutes != intervalMinutes || _nextEditorQuickSaveTime <= 0f)
            {
                _lastEditorQuickSaveIntervalMinutes = intervalMinutes;
                _nextEditorQuickSaveTime = now + intervalSeconds;
                return;
            }

            if (now < _nextEditorQuickSaveTime)
                return;

            if (StudioSelectionHover.IsHotManipulating)
            {
                _nextEditorQuickSaveTime = now + 15f;
                return;
            }

            string error;
            bool saved = TryEditorQuickSave(out error);
            _nextEditorQuickSaveTime = now + intervalSeconds;

            if (_workspaceCanvas != null)
            {
                if (saved)
                    _workspaceCanvas.SetStatus("Editor-Quicksave gespeichert. Nächster Autosave in " + WorkspaceCanvasModule.FormatEditorQuickSaveInterval(intervalMinutes) + ".");
                else
                    _workspaceCanvas.SetStatus("Editor-Quicksave fehlgeschlagen" + (string.IsNullOrEmpty(error) ? "." : ": " + error));
            }
        }

        /// <summary>
        /// Saves through game singletons found by name: ZNet with the first callable save method
        /// from a fixed list, and Game via SavePlayerProfile. Success of either counts as success
        /// and clears the error. Otherwise the ZNet error wins over the Game error, and a generic
        /// message is used when neither reported one.
        /// </summary>
        private static bool TryEditorQuickSave(out string error)
        {
            error = string.Empty;

            try
            {
                // WARUM: deferred platzierte Objekte vor dem Speichern finalisieren, damit sie mitgesichert werden.
                StudioSelectionHover.FinalizeDeferredEditorObjectsForWorldSave();
                bool any = false;
                Type znetType = AccessTools.TypeByName("ZNet");
                object znet = znetType != null ? GetSingletonInstanceNoWarn(znetType) : null;
                if (znet != null && TryInvokeFirstSaveMethod(znet, znetType, out error))
                    any = true;

                Type gameType = AccessTools.TypeByName("Game");
                object game = gameType != null ? GetSingletonInstanceNoWarn(gameType) : null;
                if (game != null)
                {
                    string gameSaveError;
                    if (TryInvokeNamedSaveMethod(game, gameType, "SavePlayerProfile", out gameSaveError))
                        any = true;
                    else if (string.IsNullOrEmpty(error))
                        error = gameSaveError;
                }

                if (any)
                {
                    error = string.Empty;
                    return true;
                }

                if (string.IsNullOrEmpty(error))
                    error = "keine passende Valheim-Save-Methode gefunden";
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Tries the names in order and stops at the first successful call. For example, if Save
        /// throws, SaveWorld is tried next, and so on down the list.
        /// </summary>
        private static bool TryInvokeFirstSaveMethod(object instance, Type type, out string error)
        {
            error = string.Empty;
            string[] names =
            {
                "Save",
                "SaveWorld",
                "SaveWorldThread",
                "SaveWorldThreaded",
                "SaveWorldAndPlayer",
                "SaveWorldAndPlayerProfiles",
                "SaveGame"
            };

            for (int i = 0; i < names.Length; i++)
            {
                string methodError;
                if (TryInvokeNamedSaveMethod(instance, type, names[i], out methodError))
                    return true;
                // A name the type lacks reports no error, so the message of an earlier failed
                // save is kept.
                if (!string.IsNullOrEmpty(methodError))
                    error = methodError;
            }

            return false;
        }

        /// <summary>
        /// Considers every overload with the exact name, including non-public ones. Overloads whose
        /// parameters cannot be filled are skipped, and an overload that throws records its message
        /// and lets the next one try. The error stays empty when no overload was callable, which
        /// the caller treats as a missing method.
        /// </summary>
        private static bool TryInvokeNamedSaveMethod(object instance, Type type, string methodName, out string error)
        {
            error = string.Empty;
            if (instance == null || type == null || string.IsNullOrEmpty(methodName))
                return false;

            MethodInfo[] methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (methods == null)
                return false;

            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                if (method == null || method.Name != methodName)
                    continue;

                if (!TryBuildSafeSaveArguments(method, out object[] args))
                    continue;

                try
                {
                    method.Invoke(instance, args);
                    return true;
                }
                catch (Exception ex)
                {
                    // Reflection wraps exceptions thrown by the invoked method in a
                    // TargetInvocationException, so the inner exception carries the method's own
                    // message.
                    Exception inner = ex.InnerException != null ? ex.InnerException : ex;
                    error = inner.Message;
                }
            }

            return false;
        }

        /// <summary>
        /// No parameters gives an empty array. Up to three parameters of type bool, int, float or
        /// string get false, 0, 0f and an empty string. Any other type, or more than three
        /// parameters, rejects the overload. For example, Save(bool, int) gets {false, 0}, while a
        /// method with an object parameter is skipped.
        /// </summary>
        private static bool TryBuildSafeSaveArguments(MethodInfo method, out object[] args)
        {
            args = null;
            if (method == null)
                return false;

            ParameterInfo[] parameters = method.GetParameters();
            if (parameters == null || parameters.Length == 0)
            {
                args = new object[0];
                return true;
            }

            // WARUM: Quick-Save verwendet bewusst nur primitive Standardwerte.
            if (parameters.Length > 3)
                return false;

            args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                Type type = parameters[i].ParameterType;

                if (type == typeof(bool))
                    args[i] = false;
                else if (type == typeof(int))
                    args[i] = 0;
                else if (type == typeof(float))
                    args[i] = 0f;
                else if (type == typeof(string))
                    args[i] = string.Empty;
                else
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Passes the selection hover and the active camera, or Camera.main, to the canvas
        /// inspector. It is called directly after each selection action as well as by the throttled
        /// pass.
        /// </summary>
        private void UpdateWorkspaceSelectionInspector()
        {
            if (_workspaceCanvas == null)
                return;

            Camera inputCamera = ActiveCamera != null ? ActiveCamera : Camera.main;
            _workspaceCanvas.UpdateSelectionInspector(_selectionHover, inputCamera);
        }

        /// <summary>
        /// Shows the rectangle between the drag start and the current screen point while a drag
        /// selection runs, and hides it otherwise, so calling it after any change leaves the
        /// rectangle consistent with the hover.
        /// </summary>
        private void UpdateWorkspaceSelectionRectangle()
        {
            if (_workspaceCanvas == null)
                return;

            if (_selectionHover != null && _selectionHover.IsDragSelecting)
                _workspaceCanvas.ShowSelectionRectangle(_selectionHover.DragSelectionStartScreen, _selectionHover.DragSelectionCurrentScreen);
            else
                _workspaceCanvas.HideSelectionRectangle();
        }


        /// <summary>
        /// Unlike the keyboard shortcut, this canvas request also proceeds when nothing is selected
        /// but a placement is still unconfirmed.
        /// </summary>
        private void HandleDeselectSelectionRequested()
        {
            if (!EditorState.IsActive || _selectionHover == null || (_selectionHover.SelectedCount <= 0 && !_selectionHover.HasUnconfirmedPlacement))
                return;

            _selectionHover.DeselectAllFromShortcut();
            _suppressCameraLeftUntilAReleased = false;
            _nextSelectionUiRefreshTime = 0f;
            UpdateWorkspaceSelectionInspector();
            UpdateWorkspaceSelectionRectangle();
        }


        /// <summary>
        /// Called from the canvas. It refreshes the inspector and rectangle at once instead of
        /// waiting for the 0.25 s throttle.
        /// </summary>
        private void HandleDeleteSelectionRequested()
        {
            if (!EditorState.IsActive)
                return;

            if (_selectionHover != null)
            {
                _selectionHover.DeleteSelection();
                _nextSelectionUiRefreshTime = 0f;
                UpdateWorkspaceSelectionInspector();
                UpdateWorkspaceSelectionRectangle();
            }
        }

        /// <summary>
        /// The returned count drives the status text: for example, 3 gives a message naming three
        /// components at 100%, and 0 reports that nothing repairable was selected.
        /// </summary>
        private void HandleRepairSelectionRequested()
        {
            if (!EditorState.IsActive || _selectionHover == null)
                return;

            int repaired = _selectionHover.RepairSelectedObjectsFully();
            _nextSelectionUiRefreshTime = 0f;
            UpdateWorkspaceSelectionInspector();
            UpdateWorkspaceSelectionRectangle();
            if (_workspaceCanvas != null)
            {
                _workspaceCanvas.SetStatus(repaired > 0
                    ? "Repair: " + repaired + " Objekt-Komponente(n) auf 100%."
                    : "Repair: keine reparierbare Auswahl.");
            }
        }

        /// <summary>
        /// Saves the selection as a blueprint and reports the object count and the written path, or
        /// the error, in the canvas status line.
        /// </summary>
        private void HandleCreateBlueprintRequested(string name, string folder, bool useSelectionCenter, bool includeScale)
        {
            if (!EditorState.IsActive || _selectionHover == null)
                return;

            StudioSelectionHover.BlueprintSaveResult result = _selectionHover.CreateBlueprintFromSelection(name, folder, useSelectionCenter, includeScale);
            if (_workspaceCanvas != null)
            {
                if (result.Success)
                    _workspaceCanvas.SetStatus("Blueprint gespeichert: " + result.Count + " Objekt(e) → " + result.Path);
                else
                    _workspaceCanvas.SetStatus("Blueprint fehlgeschlagen: " + (string.IsNullOrEmpty(result.Error) ? "unbekannter Fehler" : result.Error));
            }
        }

        /// <summary>
        /// Returns the preview result to the canvas even on failure. When the editor is inactive, a
        /// failure result is built here instead of calling the hover, and only failures set the
        /// status line.
        /// </summary>
        private StudioSelectionHover.BlueprintSaveResult HandleCreateBlueprintPreviewRequested(string name, string folder, bool useSelectionCenter, bool includeScale)
        {
            if (!EditorState.IsActive || _selectionHover == null)
                return new StudioSelectionHover.BlueprintSaveResult { Success = false, Count = 0, Path = string.Empty, Error = "Editor inaktiv" };

            StudioSelectionHover.BlueprintSaveResult result = _selectionHover.CreateBlueprintPreviewFromSelection(name, folder, useSelectionCenter, includeScale);
            if (_workspaceCanvas != null && !result.Success)
                _workspaceCanvas.SetStatus("Blueprint-Vorschau fehlgeschlagen: " + (string.IsNullOrEmpty(result.Error) ? "unbekannter Fehler" : result.Error));
            return result;
        }

        /// <summary>
        /// Loads the blueprint file and starts moving the placed objects. The status shows the file
        /// name without directory or extension.
        /// </summary>
        private void HandlePlaceBlueprintRequested(string path)
        {
            if (!EditorState.IsActive || _selectionHover == null)
                return;

            int placedCount;
            string error;
            bool success = _selectionHover.LoadBlueprintAndStartMove(path, ActiveCamera, out placedCount, out error);
            if (_workspaceCanvas != null)
            {
                if (success)
                    _workspaceCanvas.SetStatus("Blueprint platzierbar: " + placedCount + " Objekt(e) aus " + System.IO.Path.GetFileNameWithoutExtension(path));
                else
                    _workspaceCanvas.SetStatus("Blueprint konnte nicht geladen werden: " + (string.IsNullOrEmpty(error) ? "unbekannter Fehler" : error));
            }

            _nextSelectionUiRefreshTime = 0f;
            UpdateWorkspaceSelectionInspector();
            UpdateWorkspaceSelectionRectangle();
        }

        /// <summary>
        /// Leaves the editor first, so the player, cameras, HUD and world time are restored before
        /// the hover and canvas go away. The handlers are removed before the canvas is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if (EditorState.IsActive)
                ExitEditor();

            _selectionHover?.Disable();
            _selectionHover = null;

            if (_workspaceCanvas != null)
            {
                _workspaceCanvas.DeleteSelectionRequested -= HandleDeleteSelectionRequested;
                _workspaceCanvas.DeselectSelectionRequested -= HandleDeselectSelectionRequested;
                _workspaceCanvas.RepairSelectionRequested -= HandleRepairSelectionRequested;
                _workspaceCanvas.CreateBlueprintRequested -= HandleCreateBlueprintRequested;
                _workspaceCanvas.CreateBlueprintPreviewRequested -= HandleCreateBlueprintPreviewRequested;
                _workspaceCanvas.PlaceBlueprintRequested -= HandlePlaceBlueprintRequested;
            }

            _workspaceCanvas?.Destroy();
            _workspaceCanvas = null;
        }


        /// <summary>
        /// Right Shift toggles the editor. While active, it exits unless a text field has focus.
        /// While inactive, it enters directly after a finished warm-up, starts the warm-up
        /// otherwise, and does nothing while a warm-up is already running.
        /// </summary>
        private void HandleToggleInput()
        {
            if (!Input.GetKeyDown(KeyCode.RightShift))
                return;

            if (EditorState.IsActive)
            {
                if (WorkspaceCanvasModule.IsTextInputActive())
                    return;

                ExitEditor();
                return;
            }

            if (_editorWarmupComplete)
            {
                EnterEditor();
                return;
            }

            if (!_editorWarmupRunning)
                StartCoroutine(WarmupEditorAndEnter());
        }

        /// <summary>
        /// F8 leaves screenshot mode, but only when the mode is on. F9 cycles through three states.
        /// When off, it turns the mode on with settings shown. With settings open, it switches to
        /// fullscreen without settings. In fullscreen, it opens the settings again through the
        /// early branch of SetScreenshotMode.
        /// </summary>
        private void HandleScreenshotModeInput()
        {
            if (Input.GetKeyDown(KeyCode.F8) && _screenshotMode)
            {
                SetScreenshotMode(false);
                return;
            }

            if (!Input.GetKeyDown(KeyCode.F9))
                return;

            if (!_screenshotMode)
            {
                EnterScreenshotMode(true);
                return;
            }

            if (_screenshotSettingsOpen)
            {
                // WARUM: zweites F9 entfernt die Einstellungen, aber behält Screenshot-Vollbild.
                SetScreenshotMode(true, false);
                return;
            }

            SetScreenshotMode(true);
        }

        /// <summary>
        /// Ignored unless screenshot mode is already on; otherwise it closes the settings panel and
        /// keeps fullscreen.
        /// </summary>
        public void EnterScreenshotFullscreen()
        {
            if (!_screenshotMode)
                return;

            SetScreenshotMode(true, false);
        }

        public void EnterScreenshotMode(bool showSettingsPanel)
        {
            SetScreenshotMode(true, showSettingsPanel);
        }

        private void SetScreenshotMode(bool active, bool showSettingsPanel = true)
        {
            // Reopening the settings panel while already in fullscreen screenshot mode only shows
            // the panel and the cursor. The camera settings are not reseeded, so the chosen field
            // of view is kept.
            if (active && _screenshotMode && showSettingsPanel && !_screenshotSettingsOpen)
            {
                _screenshotSettingsOpen = true;
                _workspaceCanvas?.SetScreenshotModeUi(true, true);
                ForceEditorCursor();
                _statusText = "F9 Screenshot-Kamera: Einstellungen geöffnet.";
                return;
            }

            _screenshotMode = active;
            _screenshotSettingsOpen = active && showSettingsPanel;
            if (_workspaceCanvas != null)
            {
                _workspaceCanvas.HideSelectionRectangle();
                if (active)
                {
                    // Seed for the screenshot field of view: the editor camera's value, the game
                    // camera's value in the real-game-look viewport, or 65 when no editor camera
                    // exists.
                    float seed = _editorCamera != null ? _editorCamera.fieldOfView : 65f;
                    if (_realGameLookViewport && _gameCamera != null)
                        seed = _gameCamera.fieldOfView;
                    _workspaceCanvas.InitializeScreenshotCameraSettings(seed);
                    _workspaceCanvas.SetScreenshotModeUi(true, _screenshotSettingsOpen);
                    ApplyScreenshotCameraFieldOfView();
                }
                else
                {
                    // Leaving screenshot mode shows the canvas again. ExitEditor also takes this
                    // path and hides the canvas afterwards.
                    _workspaceCanvas.SetScreenshotModeUi(false, false);
                    _workspaceCanvas.SetVisible(true);
                    _workspaceCanvas.SetStatus("Studio Runtime aktiv | RShift verlassen | F9 Screenshot-Modus");
                }
            }

            if (_selectionHover != null)
                _selectionHover.SetScreenshotMode(active);

            if (active)
            {
                HideValheimHud();
                if (_screenshotSettingsOpen)
                    ForceEditorCursor();
                else
                {
                    Cursor.visible = false;
                    Cursor.lockState = CursorLockMode.None;
                }

                _statusText = _screenshotSettingsOpen
                    ? "F9 Screenshot-Kamera: Einstellungen offen. Rechtsklick = umsehen. Nochmal F9 = Vollbild. F8 = zurück zum Editor."
                    : "Screenshot-Vollbild aktiv. Rechtsklick = umsehen. Nochmal F9 = Einstellungen. F8 = zurück zum Editor.";
            }
            else
            {
                ForceEditorCursor();
                _statusText = "Valheim Studio Editor aktiv";
                _nextSelectionUiRefreshTime = 0f;
            }
        }

        /// <summary>
        /// Applies the screenshot field of view from the canvas. In the real-game-look viewport it
        /// goes through ApplyGameCameraFieldOfView and is clamped to 25..120. Otherwise it is
        /// written to the editor camera, or Camera.main, as given.
        /// </summary>
        public void ApplyScreenshotCameraFieldOfView()
        {
            if (!_screenshotMode || _workspaceCanvas == null)
                return;

            float fieldOfView = _workspaceCanvas.ScreenshotCameraFieldOfView;
            if (_realGameLookViewport)
            {
                ApplyGameCameraFieldOfView(fieldOfView);
                return;
            }

            Camera target = _editorCamera != null ? _editorCamera : Camera.main;
            if (target != null)
                target.fieldOfView = fieldOfView;
        }

        /// <summary>
        /// Repeated calls with the same value do nothing. The flag is stored even when neither
        /// camera exists yet, and in that case no switch happens now.
        /// </summary>
        public void SetRealGameLookViewport(bool active)
        {
            if (_realGameLookViewport == active)
                return;

            _realGameLookViewport = active;
            if (_gameCamera == null && _editorCamera == null)
                return;

            if (active)
                EnableRealGameLookViewport();
            else
                DisableRealGameLookViewport();
        }

        /// <summary>
        /// Entry order matters. The canvas must exist before its UI is shown, and the player is
        /// locked before the editor camera is created from the game camera's pose. Build menus and
        /// the HUD are hidden once immediately and then on their timers. The quick save deadline is
        /// armed one interval ahead; for example, 10 minutes gives now + 600 s.
        /// </summary>
        private void EnterEditor()
        {
            EnsureWorkspaceCanvas();
            EditorController.EnterEditor();
            StudioSelectionHover.PauseWorldTime();
            _screenshotMode = false;
            _selectionHover?.SetScreenshotMode(false);
            _statusText = "Valheim Studio Editor aktiv";
            _workspaceCanvas?.SetVisible(true);
            _workspaceCanvas?.SetStatus("Studio Runtime aktiv | RShift verlassen | ESC Pause");
            _selectionHover?.Enable();
            // Schwebendes Editor-Menü dort wieder anzeigen, wo es zuletzt positioniert wurde.
            _workspaceCanvas?.RestoreEditorMenu();
            LockPlayer();
            EnterEditorCameraMode();
            CloseVanillaBuildMenus();
            HideValheimHud();
            _nextBuildMenuCloseTime = Time.unscaledTime + 0.25f;
            _nextHudRefreshTime = Time.unscaledTime + 1f;
            _nextSelectionUiRefreshTime = 0f;
            _lastEditorQuickSaveIntervalMinutes = WorkspaceCanvasModule.EditorQuickSaveIntervalMinutes;
            _nextEditorQuickSaveTime = Time.unscaledTime + (_lastEditorQuickSaveIntervalMinutes * 60f);
            ForceEditorCursor();
        }

        /// <summary>
        /// Exit order matters. Screenshot and real-game-look modes are left while both cameras
        /// still exist, and the save runs before the hover is disabled. The game camera is
        /// reattached to the player before the editor camera is destroyed, and a coroutine repeats
        /// that attach over the following frames.
        /// </summary>
        private void ExitEditor()
        {
            // Floating-Panel-Position merken — bestimmt, wo das Menü beim nächsten EnterEditor wieder erscheint.
            _workspaceCanvas?.CaptureEditorMenu();
            SetScreenshotMode(false);
            StudioSelectionHover.ResumeWorldTime();
            // Restores the saved third-person distance and hands the editor orientation to the
            // game camera before the editor camera goes away.
            if (_realGameLookViewport)
                SetRealGameLookViewport(false);
            _workspaceCanvas?.ResetRealGameLookViewportOnExit();
            _terrainEditor?.SetActive(false);

            // VOR dem letzten Autosave: platzierte Objekte finalisieren.
            _selectionHover?.CancelTransientPlacementBeforeEditorDeactivation();
            StudioSelectionHover.FinalizeDeferredEditorObjectsForWorldSave();
            string autosaveError;
            bool autosaved = TryEditorQuickSave(out autosaveError);

            _selectionHover?.Disable();
            UnlockPlayer();
            RestoreGameCameraBehaviours();
            AttachGameCameraToLocalPlayer();
            ExitEditorCameraMode();
            // ExitEditorCameraMode cleared ActiveCamera. It is set to whatever Camera.main returns
            // now, and the coroutine below reassigns it on each retry.
            ActiveCamera = Camera.main;

            StartCoroutine(EnsureGameCameraAttachedAfterEditorExit());

            _mouseLook = false;
            _mousePan = false;
            RestoreValheimHud();
            _statusText = autosaved
                ? "Valheim Studio Editor beendet – Änderungen gespeichert."
                : "Valheim Studio Editor beendet";
            _workspaceCanvas?.SetVisible(false);
            _workspaceCanvas?.HideSelectionRectangle();
            if (_workspaceCanvas != null)
            {
                if (autosaved)
                    _workspaceCanvas.SetStatus("Editor beendet – platzierte Objekte finalisiert und Welt gespeichert.");
                else if (!string.IsNullOrEmpty(autosaveError))
                    _workspaceCanvas.SetStatus("Editor beendet – Speichern fehlgeschlagen: " + autosaveError);
            }
            // Cleared so no old deadline carries over; EnterEditor arms a fresh one.
            _nextEditorQuickSaveTime = 0f;
            EditorController.ExitEditor();
        }

        private void ForceEditorCursor()
        {
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }

        /// <summary>
        /// Captures the local player's current pose and disables its Player component if it has
        /// one, remembering whether the component was enabled. It returns without changes when no
        /// local player exists, so FreezePlayerInPlace retries on later frames.
        /// </summary>
        private void LockPlayer()
        {
            _lockedPlayerTransform = GetLocalPlayerTransform();
            if (_lockedPlayerTransform == null)
                return;

            _lockedPlayerPosition = _lockedPlayerTransform.position;
            _lockedPlayerRotation = _lockedPlayerTransform.rotation;
            _lockedPlayerRigidbody = _lockedPlayerTransform.GetComponent<Rigidbody>();
            ZeroPlayerVelocity(_lockedPlayerRigidbody);

            Type playerType = AccessTools.TypeByName("Player");
            _lockedPlayerBehaviour = playerType != null
                ? _lockedPlayerTransform.GetComponent(playerType) as Behaviour
                : null;

            if (_lockedPlayerBehaviour != null)
            {
                _lockedPlayerBehaviourWasEnabled = _lockedPlayerBehaviour.enabled;
                _lockedPlayerBehaviour.enabled = false;
            }
        }

        private void UnlockPlayer()
        {
            if (_lockedPlayerBehaviour != null)
            {
                _lockedPlayerBehaviour.enabled = _lockedPlayerBehaviourWasEnabled;
                _lockedPlayerBehaviour = null;
            }

            _lockedPlayerTransform = null;
            _lockedPlayerRigidbody = null;
        }

        /// <summary>
        /// Called from Update, LateUpdate and FixedUpdate. If no player was found at entry, it
        /// keeps trying to lock one; it then writes the stored position and rotation back and
        /// zeroes velocity.
        /// </summary>
        private void FreezePlayerInPlace()
        {
            if (_lockedPlayerTransform == null)
                LockPlayer();

            if (_lockedPlayerTransform == null)
                return;

            _lockedPlayerTransform.position = _lockedPlayerPosition;
            _lockedPlayerTransform.rotation = _lockedPlayerRotation;
            ZeroPlayerVelocity(_lockedPlayerRigidbody);
        }

        /// <summary>
        /// Reads the static Player.m_localPlayer by reflection. Any failure yields null, which
        /// callers treat as no player.
        /// </summary>
        private static Transform GetLocalPlayerTransform()
        {
            try
            {
                Type playerType = AccessTools.TypeByName("Player");
                if (playerType == null)
                    return null;

                FieldInfo localPlayerField = AccessTools.Field(playerType, "m_localPlayer");
                UnityEngine.Component playerObject = localPlayerField?.GetValue(null) as UnityEngine.Component;
                return playerObject != null ? playerObject.transform : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Clears linear and angular velocity so the rigidbody carries no momentum between pose
        /// writes; exceptions are swallowed.
        /// </summary>
        private static void ZeroPlayerVelocity(Rigidbody rb)
        {
            if (rb == null)
                return;

            try
            {
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates a separate editor camera at the game camera's pose, copying its basic settings
        /// and fog. It then disables the game camera and its controlling behaviours so that only
        /// the editor moves the view. Without a main camera, nothing is created.
        /// </summary>
        private void EnterEditorCameraMode()
        {
            _gameCamera = Camera.main;
            if (_gameCamera == null)
            {
                _statusText = "Valheim Studio Editor: Keine Kamera gefunden.";
                return;
            }

            Vector3 startPosition = _gameCamera.transform.position;
            Quaternion startRotation = _gameCamera.transform.rotation;
            Vector3 startEuler = startRotation.eulerAngles;
            // Starting yaw and pitch come from the game camera so the first mouse-look frame
            // continues from the current view. Pitch is normalized, so 350 degrees becomes -10.
            _yaw = startEuler.y;
            _pitch = NormalizePitch(startEuler.x);

            _editorCameraObject = new GameObject("ValheimStudio_EditorCamera");
            // Tagged MainCamera, so Camera.main can resolve to this camera once the game camera is
            // disabled.
            _editorCameraObject.tag = "MainCamera";
            _editorCameraObject.transform.position = startPosition;
            _editorCameraObject.transform.rotation = startRotation;
            _editorCamera = _editorCameraObject.AddComponent<Camera>();
            ActiveCamera = _editorCamera;

            CopyCameraSettings(_gameCamera, _editorCamera);
            CopyEditorEnvironmentEffects(_gameCamera, _editorCamera);
            // A depth 20 above the game camera makes the editor camera render after it whenever
            // both are enabled.
            _editorCamera.depth = _gameCamera.depth + 20f;
            _gameCamera.enabled = false;

            SaveGameCameraStateIfNeeded();
            DisableGameCameraBehaviours();

            ForceEditorCursor();
        }

        /// <summary>
        /// Re-enables the game camera and destroys the editor camera object, then clears every
        /// camera reference, including ActiveCamera.
        /// </summary>
        private void ExitEditorCameraMode()
        {
            RestoreGameCameraBehaviours();

            if (_gameCamera != null)
                _gameCamera.enabled = true;

            if (_editorCameraObject != null)
                Destroy(_editorCameraObject);

            _editorCameraObject = null;
            _editorCamera = null;
            _gameCamera = null;
            ActiveCamera = null;
        }

        /// <summary>
        /// Captures the game camera's distance and field of view only while the -1 marker says
        /// nothing is saved. The repeated calls from SyncGameCameraFromEditorFlyRig therefore keep
        /// the values from before the editor changed them.
        /// </summary>
        private void SaveGameCameraStateIfNeeded()
        {
            CacheGameCameraFields();

            object gameCameraObj = FindGameCameraSingleton();

            if (gameCameraObj == null)
                return;

            if (_gameCameraDistanceField != null && _savedGameCameraDistance < 0f)
            {
                try { _savedGameCameraDistance = (float)_gameCameraDistanceField.GetValue(gameCameraObj); }
                catch { }
            }

            if (_savedGameCameraFov < 0f)
                _savedGameCameraFov = ReadGameCameraFov();
        }

        private void RestoreGameCameraToCharacter()
        {
            AttachGameCameraToLocalPlayer();
        }

        /// <summary>
        /// Puts the game camera back behind the local player and does nothing without one. It
        /// restores the saved distance and field of view, and aligns the player's eye to the body's
        /// yaw with its current pitch and no roll. It resets GameCamera's look, free-fly and
        /// distance fields to match, moves its transform to the player and enables the camera.
        /// Finally it lets GameCamera update twice with a delta of 0 and sets the fly angles to the
        /// same yaw and pitch.
        /// </summary>
        private void AttachGameCameraToLocalPlayer()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            if (_gameCamera == null)
                _gameCamera = Camera.main;

            RestoreSavedGameCameraDistance();
            RestoreSavedGameCameraFov();

            float captureYaw = player.transform.eulerAngles.y;

            float localEyePitch = player.m_eye != null
                ? NormalizePitch(player.m_eye.rotation.eulerAngles.x)
                : 0f;
            if (player.m_eye != null)
                player.m_eye.rotation = Quaternion.Euler(localEyePitch, captureYaw, 0f);

            object gameCameraObj = FindGameCameraSingleton();
            // RestoreSavedGameCameraDistance has just cleared the saved value, so this reads the
            // live m_distance, which now holds the restored distance.
            float captureDistance = ReadGameCameraDistance(gameCameraObj);

            ResetGameCameraInternalState(gameCameraObj, captureYaw, localEyePitch, captureDistance);
            // Only when GameCamera is a Component: its transform goes to the player's position
            // with yaw only, so no pitch or roll from the editor carries over.
            UnityEngine.Component gameCameraComponent = gameCameraObj as UnityEngine.Component;
            if (gameCameraComponent != null)
            {
                gameCameraComponent.transform.position = player.transform.position;
                gameCameraComponent.transform.rotation = Quaternion.Euler(0f, captureYaw, 0f);
            }

            Camera camToEnable = _gameCamera != null ? _gameCamera : Camera.main;
            if (camToEnable != null)
                camToEnable.enabled = true;

            TryRefreshGameCameraFromPlayer();
            TryRefreshGameCameraFromPlayer();

            _yaw = captureYaw;
            _pitch = localEyePitch;
        }

        /// <summary>
        /// Writes yaw and pitch into each look-related float field the GameCamera type may have,
        /// switches off free fly and free look, and zeroes free-fly velocities. Fields that do not
        /// exist, or have another type, are skipped silently. A negative distance leaves the
        /// distance fields untouched.
        /// </summary>
        private static void ResetGameCameraInternalState(object gameCameraObj, float yaw, float pitch, float distance = -1f)
        {
            if (gameCameraObj == null)
                return;

            Type type = gameCameraObj.GetType();
            TrySetFloatMember(type, gameCameraObj, "m_lookYaw", yaw);
            TrySetFloatMember(type, gameCameraObj, "m_lookPitch", pitch);
            TrySetFloatMember(type, gameCameraObj, "m_freeFlyYaw", yaw);
            TrySetFloatMember(type, gameCameraObj, "m_freeFlyPitch", pitch);
            TrySetFloatMember(type, gameCameraObj, "m_yaw", yaw);
            TrySetFloatMember(type, gameCameraObj, "m_pitch", pitch);
            TrySetFloatMember(type, gameCameraObj, "m_smoothYaw", yaw);
            TrySetFloatMember(type, gameCameraObj, "m_smoothPitch", pitch);
            TrySetFloatMember(type, gameCameraObj, "m_targetYaw", yaw);
            TrySetFloatMember(type, gameCameraObj, "m_targetPitch", pitch);
            TrySetFloatMember(type, gameCameraObj, "m_basePitch", pitch);
            // WARUM: die Spielkamera darf nicht im FreeFly-/FreeLook-Modus stehen bleiben.
            TrySetBoolMember(type, gameCameraObj, "m_freeFly", false);
            TrySetBoolMember(type, gameCameraObj, "m_freeLook", false);
            ResetGameCameraFreeFlyMotionState(gameCameraObj);
            if (distance >= 0f)
            {
                TrySetFloatMember(type, gameCameraObj, "m_distance", distance);
                TrySetFloatMember(type, gameCameraObj, "m_cameraDistance", distance);
                TrySetFloatMember(type, gameCameraObj, "m_smoothDistance", distance);
                TrySetFloatMember(type, gameCameraObj, "m_targetDistance", distance);
            }
        }

        private static void ResetGameCameraFreeFlyMotionState(object gameCameraObj)
        {
            if (gameCameraObj == null)
                return;

            Type type = gameCameraObj.GetType();
            TrySetVector3Member(type, gameCameraObj, "m_freeFlyVel", Vector3.zero);
            TrySetVector3Member(type, gameCameraObj, "m_freeFlySavedVel", Vector3.zero);
            TrySetVector3Member(type, gameCameraObj, "m_freeFlyTurnVel", Vector3.zero);
        }

        /// <summary>
        /// Lighter variant used on every frame while the game camera follows the fly rig. It sets
        /// only the look, free-fly and plain yaw and pitch fields, and leaves the smoothing,
        /// target, base and distance fields alone.
        /// </summary>
        private static void SyncGameCameraLookFromEuler(object gameCameraObj, float yaw, float pitch)
        {
            if (gameCameraObj == null)
                return;

            Type type = gameCameraObj.GetType();
            TrySetFloatMember(type, gameCameraObj, "m_lookYaw", yaw);
            TrySetFloatMember(type, gameCameraObj, "m_lookPitch", pitch);
            TrySetFloatMember(type, gameCameraObj, "m_freeFlyYaw", yaw);
            TrySetFloatMember(type, gameCameraObj, "m_freeFlyPitch", pitch);
            TrySetFloatMember(type, gameCameraObj, "m_yaw", yaw);
            TrySetFloatMember(type, gameCameraObj, "m_pitch", pitch);
        }

        /// <summary>
        /// Prefers the saved pre-editor distance; otherwise it reads m_distance live. It returns -1
        /// when the field or instance is missing or the read fails, which
        /// ResetGameCameraInternalState treats as leaving distance unchanged.
        /// </summary>
        private float ReadGameCameraDistance(object gameCameraObj)
        {
            if (_savedGameCameraDistance >= 0f)
                return _savedGameCameraDistance;

            CacheGameCameraFields();
            if (gameCameraObj == null || _gameCameraDistanceField == null)
                return -1f;

            try { return (float)_gameCameraDistanceField.GetValue(gameCameraObj); }
            catch { return -1f; }
        }

        /// <summary>
        /// Looks up the field through Type.GetField on the given type, without the explicit
        /// base-type walk that FindFieldNoWarn performs.
        /// </summary>
        private static FieldInfo GetGameCameraField(Type type, string name)
        {
            if (type == null || string.IsNullOrEmpty(name))
                return null;

            string key = type.AssemblyQualifiedName + "::" + name;
            FieldInfo cached;
            if (_gameCameraFieldCache.TryGetValue(key, out cached))
                return cached;

            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            _gameCameraFieldCache[key] = field;
            return field;
        }

        /// <summary>
        /// The three setters share one rule: write only when the field exists and its declared type
        /// matches exactly, and swallow reflection errors, so optional fields can be set by name.
        /// </summary>
        private static void TrySetFloatMember(Type type, object target, string name, float value)
        {
            if (type == null || target == null || string.IsNullOrEmpty(name))
                return;
            try
            {
                FieldInfo field = GetGameCameraField(type, name);
                if (field != null && field.FieldType == typeof(float))
                    field.SetValue(target, value);
            }
            catch
            {
            }
        }

        private static void TrySetBoolMember(Type type, object target, string name, bool value)
        {
            if (type == null || target == null || string.IsNullOrEmpty(name))
                return;
            try
            {
                FieldInfo field = GetGameCameraField(type, name);
                if (field != null && field.FieldType == typeof(bool))
                    field.SetValue(target, value);
            }
            catch
            {
            }
        }

        private static void TrySetVector3Member(Type type, object target, string name, Vector3 value)
        {
            if (type == null || target == null || string.IsNullOrEmpty(name))
                return;
            try
            {
                FieldInfo field = GetGameCameraField(type, name);
                if (field != null && field.FieldType == typeof(Vector3))
                    field.SetValue(target, value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Repeats restore, attach and refresh on each of the next 12 frames, and stops as soon as
        /// the editor is active again.
        /// </summary>
        private IEnumerator EnsureGameCameraAttachedAfterEditorExit()
        {
            // WARUM: die Spielkamera über mehrere Frames erneut an den Spieler binden.
            for (int attempt = 0; attempt < 12; attempt++)
            {
                yield return null;
                if (EditorState.IsActive)
                    yield break;

                RestoreGameCameraBehaviours();
                AttachGameCameraToLocalPlayer();
                TryRefreshGameCameraFromPlayer();
                ActiveCamera = Camera.main;
            }
        }

        private void SyncGameCameraRenderTargetsToCharacter(Player player)
        {
            if (player == null)
                return;

            CacheGameCameraFields();
            object gameCameraObj = FindGameCameraSingleton();
            if (gameCameraObj == null)
                return;

            float restoredFov = _savedGameCameraFov >= 0f ? _savedGameCameraFov : ReadGameCameraFov();
            if (_gameCameraCameraField != null)
            {
                if (_gameCameraCameraField.GetValue(gameCameraObj) is Camera gameRenderCamera)
                    gameRenderCamera.fieldOfView = restoredFov;
            }

            if (_gameCameraSkyCameraField != null)
            {
                if (_gameCameraSkyCameraField.GetValue(gameCameraObj) is Camera gameSkyCamera)
                    gameSkyCamera.fieldOfView = restoredFov;
            }
        }

        /// <summary>
        /// Invokes GameCamera's UpdateCamera(float) with a delta of 0 when that overload exists;
        /// failures are ignored.
        /// </summary>
        private void TryRefreshGameCameraFromPlayer()
        {
            try
            {
                object gameCameraObj = FindGameCameraSingleton();
                if (gameCameraObj == null)
                    return;

                MethodInfo updateCameraMethod = AccessTools.Method(gameCameraObj.GetType(), "UpdateCamera", new[] { typeof(float) });
                if (updateCameraMethod != null)
                    updateCameraMethod.Invoke(gameCameraObj, new object[] { 0f });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes back the saved field of view, clamped by ApplyGameCameraFieldOfView, and clears
        /// the marker, so a second call does nothing.
        /// </summary>
        private void RestoreSavedGameCameraFov()
        {
            if (_savedGameCameraFov < 0f)
                return;

            ApplyGameCameraFieldOfView(_savedGameCameraFov);
            _savedGameCameraFov = -1f;
        }

        /// <summary>
        /// Disables the GameCamera singleton if it is a Behaviour. It also disables any component
        /// on the game camera whose type is named GameCamera or contains CameraController. The list
        /// is cleared first, so only this entry's behaviours get restored.
        /// </summary>
        private void DisableGameCameraBehaviours()
        {
            _disabledCameraBehaviours.Clear();

            DisableBehaviourIfEnabled(FindGameCameraSingleton() as Behaviour);

            if (_gameCamera != null)
            {
                Behaviour[] cameraBehaviours = _gameCamera.GetComponents<Behaviour>();
                for (int i = 0; i < cameraBehaviours.Length; i++)
                {
                    Behaviour behaviour = cameraBehaviours[i];
                    if (behaviour == null)
                        continue;

                    string name = behaviour.GetType().Name;
                    if (name == "GameCamera" || name.Contains("CameraController"))
                        DisableBehaviourIfEnabled(behaviour);
                }
            }
        }

        private void DisableBehaviourIfEnabled(Behaviour behaviour)
        {
            if (behaviour == null || !behaviour.enabled)
                return;

            _disabledCameraBehaviours.Add(new DisabledBehaviourState
            {
                Behaviour = behaviour,
                WasEnabled = true
            });
            behaviour.enabled = false;
        }

        /// <summary>
        /// Puts each recorded behaviour back and empties the list. ExitEditor reaches this twice,
        /// and the second call finds nothing to restore.
        /// </summary>
        private void RestoreGameCameraBehaviours()
        {
            for (int i = 0; i < _disabledCameraBehaviours.Count; i++)
            {
                DisabledBehaviourState state = _disabledCameraBehaviours[i];
                if (state == null || state.Behaviour == null)
                    continue;

                state.Behaviour.enabled = state.WasEnabled;
            }
            _disabledCameraBehaviours.Clear();
        }

        /// <summary>
        /// Finds the GameCamera singleton by type name, returning null when the type or the
        /// instance is missing.
        /// </summary>
        private static object FindGameCameraSingleton()
        {
            try
            {
                Type type = AccessTools.TypeByName("GameCamera");
                if (type == null)
                    return null;

                return GetSingletonInstanceNoWarn(type);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies the GlobalFog image effect from the game camera onto the editor camera when that
        /// type is loaded and attached. Each public, non-readonly instance field is copied by
        /// reflection, and the enabled flag is mirrored. The depth texture modes are OR-ed in, so
        /// the editor camera requests at least the depth data the source does.
        /// </summary>
        private static void CopyEditorEnvironmentEffects(Camera source, Camera target)
        {
            Type globalFogType = AccessTools.TypeByName("UnityStandardAssets.ImageEffects.GlobalFog");
            if (globalFogType == null)
                return;

            UnityEngine.Component fogSource = source.GetComponent(globalFogType);
            if (fogSource == null)
                return;

            UnityEngine.Component fogCopy = target.gameObject.AddComponent(globalFogType);
            FieldInfo[] fields = globalFogType.GetFields(BindingFlags.Instance | BindingFlags.Public);
            for (int i = 0; i < fields.Length; i++)
            {
                FieldInfo field = fields[i];
                if (field.IsInitOnly)
                    continue;

                field.SetValue(fogCopy, field.GetValue(fogSource));
            }

            Behaviour fogCopyBehaviour = fogCopy as Behaviour;
            Behaviour fogSourceBehaviour = fogSource as Behaviour;
            // The casts to object make these null checks compare plain references instead of using
            // UnityEngine.Object's overloaded equality.
            if ((object)fogCopyBehaviour != null && (object)fogSourceBehaviour != null)
                fogCopyBehaviour.enabled = fogSourceBehaviour.enabled;

            target.depthTextureMode |= source.depthTextureMode;
        }

        /// <summary>
        /// Only these properties are copied; everything else on the new editor camera keeps Unity's
        /// defaults.
        /// </summary>
        private static void CopyCameraSettings(Camera source, Camera target)
        {
            target.fieldOfView = source.fieldOfView;
            target.nearClipPlane = source.nearClipPlane;
            target.farClipPlane = source.farClipPlane;
            target.clearFlags = source.clearFlags;
            target.backgroundColor = source.backgroundColor;
            target.cullingMask = source.cullingMask;
            target.allowHDR = source.allowHDR;
            target.allowMSAA = source.allowMSAA;
        }

        /// <summary>
        /// Switches rendering to the game camera. The fly angles are taken from the editor camera,
        /// which is disabled but kept as the rig, and the game camera jumps to its pose. The game's
        /// own field of view is then reapplied through the 25..120 clamp.
        /// </summary>
        private void EnableRealGameLookViewport()
        {
            if (_editorCamera != null)
            {
                Vector3 editorEuler = _editorCamera.transform.rotation.eulerAngles;
                _yaw = editorEuler.y;
                _pitch = NormalizePitch(editorEuler.x);
            }

            if (_editorCamera != null)
                _editorCamera.enabled = false;

            if (_gameCamera != null)
            {
                if (_editorCamera != null)
                {
                    _gameCamera.transform.position = _editorCamera.transform.position;
                    _gameCamera.transform.rotation = _editorCamera.transform.rotation;
                }

                _gameCamera.enabled = true;
                ActiveCamera = _gameCamera;
            }

            SaveGameCameraStateIfNeeded();
            ApplyGameCameraFieldOfView(ReadGameCameraFov());
        }

        /// <summary>
        /// Switches back: GameCamera's internal look and distance are reset to the editor
        /// orientation, and the game camera is disabled. The editor camera then takes the game
        /// camera's pose and field of view, which carries over a screenshot field of view applied
        /// while the game camera was rendering.
        /// </summary>
        private void DisableRealGameLookViewport()
        {
            // WARUM: gespeicherte Third-Person-Distanz vor dem Zurückschalten wiederherstellen.
            RestoreSavedGameCameraDistance();

            object gameCameraObj = FindGameCameraSingleton();
            if (gameCameraObj != null && _editorCamera != null)
            {
                Vector3 editorEuler = _editorCamera.transform.rotation.eulerAngles;
                ResetGameCameraInternalState(
                    gameCameraObj,
                    editorEuler.y,
                    NormalizePitch(editorEuler.x),
                    ReadGameCameraDistance(gameCameraObj));
            }

            if (_gameCamera != null)
                _gameCamera.enabled = false;

            if (_editorCamera != null)
            {
                _editorCamera.enabled = true;
                ActiveCamera = _editorCamera;

                if (_gameCamera != null)
                {
                    _editorCamera.transform.position = _gameCamera.transform.position;
                    _editorCamera.transform.rotation = _gameCamera.transform.rotation;
                    _editorCamera.fieldOfView = _gameCamera.fieldOfView;
                }

                Vector3 euler = _editorCamera.transform.rotation.eulerAngles;
                _yaw = euler.y;
                _pitch = NormalizePitch(euler.x);
            }
        }

        private void ForceFirstPersonGameCamera()
        {
            CacheGameCameraFields();

            object gameCameraObj = FindGameCameraSingleton();
            if (gameCameraObj == null || _gameCameraDistanceField == null || _gameCameraMinDistanceField == null)
                return;

            if (_savedGameCameraDistance < 0f)
                _savedGameCameraDistance = (float)_gameCameraDistanceField.GetValue(gameCameraObj);

            float minDistance = (float)_gameCameraMinDistanceField.GetValue(gameCameraObj);
            _gameCameraDistanceField.SetValue(gameCameraObj, minDistance);
        }

        /// <summary>
        /// Writes the distance saved on entry back into m_distance and clears the marker. If
        /// GameCamera cannot be found, the saved value is kept for a later call.
        /// </summary>
        private void RestoreSavedGameCameraDistance()
        {
            if (_savedGameCameraDistance < 0f)
                return;

            CacheGameCameraFields();

            object gameCameraObj = FindGameCameraSingleton();
            if (gameCameraObj == null || _gameCameraDistanceField == null)
                return;

            _gameCameraDistanceField.SetValue(gameCameraObj, _savedGameCameraDistance);
            _savedGameCameraDistance = -1f;
        }

        /// <summary>
        /// Prefers GameCamera.m_fov, then the game camera's own value, then 65 when neither is
        /// available.
        /// </summary>
        private float ReadGameCameraFov()
        {
            CacheGameCameraFields();

            object gameCameraObj = FindGameCameraSingleton();
            if (gameCameraObj != null && _gameCameraFovField != null)
            {
                try { return (float)_gameCameraFovField.GetValue(gameCameraObj); }
                catch { }
            }

            return _gameCamera != null ? _gameCamera.fieldOfView : 65f;
        }

        /// <summary>
        /// Clamps to 25..120 degrees, so 130 becomes 120 and 10 becomes 25. It then writes the same
        /// value to GameCamera.m_fov, the game camera, and the render and sky cameras GameCamera
        /// references.
        /// </summary>
        private void ApplyGameCameraFieldOfView(float fieldOfView)
        {
            fieldOfView = Mathf.Clamp(fieldOfView, 25f, 120f);
            CacheGameCameraFields();

            object gameCameraObj = FindGameCameraSingleton();
            if (gameCameraObj != null && _gameCameraFovField != null)
                _gameCameraFovField.SetValue(gameCameraObj, fieldOfView);

            if (_gameCamera != null)
                _gameCamera.fieldOfView = fieldOfView;

            if (gameCameraObj != null && _gameCameraCameraField != null && _gameCameraCameraField.GetValue(gameCameraObj) is Camera gameRenderCamera)
                gameRenderCamera.fieldOfView = fieldOfView;

            if (gameCameraObj != null && _gameCameraSkyCameraField != null && _gameCameraSkyCameraField.GetValue(gameCameraObj) is Camera gameSkyCamera)
                gameSkyCamera.fieldOfView = fieldOfView;
        }

        /// <summary>
        /// Runs every frame in the real-game-look viewport. The editor camera, still moved by the
        /// fly controls while disabled, is the rig, and the game camera copies its pose and field
        /// of view (the screenshot value in screenshot mode). GameCamera's look fields and render
        /// camera follow; the sky camera takes only rotation and field of view and keeps its own
        /// position.
        /// </summary>
        private void SyncGameCameraFromEditorFlyRig()
        {
            if (_gameCamera == null || _editorCamera == null)
                return;

            SaveGameCameraStateIfNeeded();

            _gameCamera.transform.position = _editorCamera.transform.position;
            _gameCamera.transform.rotation = _editorCamera.transform.rotation;

            float fovValue = (_screenshotMode && _workspaceCanvas != null)
                ? _workspaceCanvas.ScreenshotCameraFieldOfView
                : _editorCamera.fieldOfView;
            ApplyGameCameraFieldOfView(fovValue);

            CacheGameCameraFields();
            object gameCameraObj = FindGameCameraSingleton();
            if (gameCameraObj == null)
                return;

            Vector3 flyEuler = _editorCamera.transform.rotation.eulerAngles;
            SyncGameCameraLookFromEuler(gameCameraObj, flyEuler.y, NormalizePitch(flyEuler.x));

            // The render camera is moved separately only when it is a different camera from
            // _gameCamera, which was already moved above.
            if (_gameCameraCameraField != null && _gameCameraCameraField.GetValue(gameCameraObj) is Camera renderCamera && renderCamera != _gameCamera)
            {
                renderCamera.transform.position = _editorCamera.transform.position;
                renderCamera.transform.rotation = _editorCamera.transform.rotation;
                renderCamera.fieldOfView = fovValue;
            }

            if (_gameCameraSkyCameraField != null && _gameCameraSkyCameraField.GetValue(gameCameraObj) is Camera skyCamera)
            {
                skyCamera.transform.rotation = _editorCamera.transform.rotation;
                skyCamera.fieldOfView = fovValue;
            }
        }

        /// <summary>
        /// Resolves the GameCamera fields at most once per process. The flag is set before the
        /// lookup, and the results are static and shared by all hosts.
        /// </summary>
        private static void CacheGameCameraFields()
        {
            if (_gameCameraFieldsResolved)
                return;

            _gameCameraFieldsResolved = true;
            Type type = AccessTools.TypeByName("GameCamera");
            if (type == null)
                return;

            _gameCameraDistanceField = GetGameCameraField(type, "m_distance");
            _gameCameraMinDistanceField = GetGameCameraField(type, "m_minDistance");
            _gameCameraFovField = GetGameCameraField(type, "m_fov");
            _gameCameraCameraField = GetGameCameraField(type, "m_camera");
            _gameCameraSkyCameraField = GetGameCameraField(type, "m_skyCamera");
        }

        /// <summary>
        /// Fly camera controls. Right mouse looks around at 3 degrees per raw axis unit, with pitch
        /// clamped to ±85, and middle mouse pans opposite the mouse. WASD or the arrows move along
        /// the camera's forward and right axes, Space and left Shift move along world up, and the
        /// wheel zooms along forward. Input is ignored while typing, while a modal or tutorial is
        /// open, and in the capture studio.
        /// </summary>
        private void UpdateEditorFlyCamera()
        {
            if (WorkspaceCanvasModule.IsTextInputActive())
                return;

            if (WorkspaceCanvasModule.IsModalUiOpen || WorkspaceCanvasModule.IsTutorialOpen)
                return;

            if (_selectionHover != null && _selectionHover.IsBlueprintCaptureStudioActive())
                return;

            Camera camera = _editorCamera != null ? _editorCamera : Camera.main;
            if (camera == null)
                return;

            // With the screenshot settings open and the pointer over studio UI, only button
            // releases are read, so a look or pan started in the viewport still ends when the
            // button is released over the panel.
            if (_screenshotMode && _screenshotSettingsOpen && WorkspaceCanvasModule.IsMouseOverStudioUi())
            {
                if (Input.GetMouseButtonUp(1))
                    _mouseLook = false;

                if (Input.GetMouseButtonUp(2))
                    _mousePan = false;

                return;
            }

            // Look and pan start only when the press happens outside studio UI, but they end on
            // release anywhere.
            if (Input.GetMouseButtonDown(1) && !WorkspaceCanvasModule.IsMouseOverStudioUi())
                _mouseLook = true;

            if (Input.GetMouseButtonUp(1))
                _mouseLook = false;

            if (Input.GetMouseButtonDown(2) && !WorkspaceCanvasModule.IsMouseOverStudioUi())
                _mousePan = true;

            if (Input.GetMouseButtonUp(2))
                _mousePan = false;

            // Delta is capped at 0.05 s, so a 0.5 s hitch moves the camera by at most 0.05 s worth
            // of travel. The fly speed defaults to 18 units per second when the plugin setting is
            // missing.
            float deltaTime = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            float baseSpeed = Plugin.BuilderFlySpeed != null ? Plugin.BuilderFlySpeed.Value : 18f;
            float moveMultiplier = _workspaceCanvas != null ? _workspaceCanvas.CameraMoveSpeedMultiplier : 1f;

            if (_mouseLook && !WorkspaceCanvasModule.IsMouseOverStudioUi())
            {
                _yaw += Input.GetAxisRaw("Mouse X") * 3.0f;
                _pitch -= Input.GetAxisRaw("Mouse Y") * 3.0f;
                _pitch = Mathf.Clamp(_pitch, -85f, 85f);
                camera.transform.rotation = Quaternion.Euler(_pitch, _yaw, 0f);
            }

            if (_mousePan && !WorkspaceCanvasModule.IsMouseOverStudioUi())
            {
                // Pan uses the unmodified fly speed times the canvas scale, for example 18 * 0.02
                // = 0.36 units per raw mouse unit. It is applied per frame without delta time, and
                // the Ctrl slowdown below does not affect it.
                float panBase = Plugin.BuilderFlySpeed != null ? Plugin.BuilderFlySpeed.Value : 18f;
                float panScale = _workspaceCanvas != null ? _workspaceCanvas.CameraPanSpeedScale : 0.02f;
                float panSpeed = panBase * panScale;
                float rawPanX = Input.GetAxisRaw("Mouse X");
                float rawPanY = Input.GetAxisRaw("Mouse Y");

                if (Mathf.Abs(rawPanX) > 0.001f || Mathf.Abs(rawPanY) > 0.001f)
                {
                    camera.transform.position += (-camera.transform.right * rawPanX + -camera.transform.up * rawPanY) * panSpeed;
                }
            }

            // Holding Ctrl slows keyboard movement and wheel zoom to 35%; for example, 18 becomes
            // 6.3.
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                baseSpeed *= 0.35f;

            // The canvas multiplier is clamped to 0.1..8, so with the default 18 keyboard movement
            // ranges from 1.8 to 144 units per second.
            float speed = baseSpeed * Mathf.Clamp(moveMultiplier, 0.1f, 8f);
            Vector3 move = Vector3.zero;
            if (Input.GetKey(KeyCode.W))
                move += camera.transform.forward;
            if (Input.GetKey(KeyCode.S))
                move -= camera.transform.forward;
            // The suppression flag clears on the first frame A is up, so holding A keeps left
            // movement blocked until the key is released and pressed again.
            if (_suppressCameraLeftUntilAReleased && !Input.GetKey(KeyCode.A))
                _suppressCameraLeftUntilAReleased = false;

            if (Input.GetKey(KeyCode.D))
                move += camera.transform.right;
            if (Input.GetKey(KeyCode.A) && !_suppressCameraLeftUntilAReleased)
                move -= camera.transform.right;
            if (Input.GetKey(KeyCode.Space))
                move += Vector3.up;
            if (Input.GetKey(KeyCode.LeftShift))
                move -= Vector3.up;

            // WARUM: Pfeiltasten sollen im Kameraflug wie WASD funktionieren.
            if (Input.GetKey(KeyCode.UpArrow))
                move += camera.transform.forward;
            if (Input.GetKey(KeyCode.DownArrow))
                move -= camera.transform.forward;
            if (Input.GetKey(KeyCode.RightArrow))
                move += camera.transform.right;
            if (Input.GetKey(KeyCode.LeftArrow) && !_suppressCameraLeftUntilAReleased)
                move -= camera.transform.right;

            // The summed direction is normalized, so W plus D moves no faster than W alone, while
            // W and S together cancel and move nothing.
            if (move.sqrMagnitude > 0.001f)
                camera.transform.position += move.normalized * speed * deltaTime;

            // Other consumers get the wheel first: studio UI under the pointer, the active terrain
            // editor, the vegetation brush, and a move-mode scroll of the selection each end the
            // method before zooming.
            float scroll = Input.GetAxis("Mouse ScrollWheel");
            if (Mathf.Abs(scroll) > 0.001f)
            {
                if (WorkspaceCanvasModule.IsMouseOverStudioUi())
                    return;

                if (_terrainEditor != null && _terrainEditor.IsActive)
                    return;

                if (StudioSelectionHover.VegetationBrushEnabled && WorkspaceCanvasModule.IsVegetationBrushContextActive)
                    return;

                if (_selectionHover != null && _selectionHover.TryConsumeMoveModeScroll(camera, scroll))
                    return;

                float zoomMultiplier = _workspaceCanvas != null ? _workspaceCanvas.CameraZoomMultiplier : 1f;
                // Zoom step is scroll * baseSpeed * 6 * the clamped multiplier; for example, 0.1 *
                // 18 * 6 * 1 = 10.8 units along forward. The multiplier is capped at 1, so it can
                // only shorten the step.
                camera.transform.position += camera.transform.forward * scroll * baseSpeed * 6f * Mathf.Clamp(zoomMultiplier, 0.01f, 1f);
            }

            if (_screenshotMode && _workspaceCanvas != null)
            {
                // Vertikal-FOV fuer Screenshots aus den Einstellungen anwenden.
                camera.fieldOfView = _workspaceCanvas.ScreenshotCameraFieldOfView;
            }
        }

        /// <summary>
        /// Hides HUD roots found through the Hud, Minimap and MessageHud singletons and through
        /// GameObject.Find by name. It is called on entry, when screenshot mode starts, and every
        /// second while editing; HideGameObject records each object's original state only once.
        /// </summary>
        private void HideValheimHud()
        {
            HideUiFromSingleton("Hud", "m_rootObject", "m_hudRoot", "m_buildHud", "m_pieceSelectionWindow", "m_pieceSelectionRoot", "m_hotkeyBarRoot");
            HideUiFromSingleton("Minimap", "m_smallRoot", "m_largeRoot", "m_root");
            HideUiFromSingleton("MessageHud", "m_rootObject", "m_root");
            HideNamedGameUiRoots();
        }

        /// <summary>
        /// Restores each recorded object to its activeSelf from before the editor hid it, skips
        /// destroyed objects, and empties the list.
        /// </summary>
        private void RestoreValheimHud()
        {
            for (int i = 0; i < _hiddenGameUiObjects.Count; i++)
            {
                HiddenGameUiState state = _hiddenGameUiObjects[i];
                if (state == null || state.GameObject == null)
                    continue;

                state.GameObject.SetActive(state.WasActive);
            }
            _hiddenGameUiObjects.Clear();
        }

        /// <summary>
        /// Hides the object held in each listed field of the named type's singleton. Missing types,
        /// instances or fields are skipped, and any reflection error ends the pass quietly.
        /// </summary>
        private void HideUiFromSingleton(string typeName, params string[] fieldNames)
        {
            try
            {
                Type type = AccessTools.TypeByName(typeName);
                if (type == null)
                    return;

                object instance = GetSingletonInstanceNoWarn(type);
                if (instance == null)
                    return;

                for (int i = 0; i < fieldNames.Length; i++)
                {
                    FieldInfo field = FindFieldNoWarn(type, fieldNames[i]);
                    if (field == null)
                        continue;

                    object value = field.GetValue(instance);
                    HideUiObject(value);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Accepts either a GameObject or a Component, hiding the component's GameObject.
        /// </summary>
        private void HideUiObject(object value)
        {
            GameObject go = value as GameObject;
            if (go == null)
            {
                UnityEngine.Component component = value as UnityEngine.Component;
                if (component != null)
                    go = component.gameObject;
            }

            HideGameObject(go);
        }

        /// <summary>
        /// A repeated hide only deactivates again without re-recording, so the stored state stays
        /// the one from before the first hide. For example, a root that was active at entry and was
        /// later reactivated is still restored as active.
        /// </summary>
        private void HideGameObject(GameObject go)
        {
            if (go == null)
                return;

            // Valheim Studio darf nie als Valheim-HUD versteckt werden.
            if (go.name.StartsWith("ValheimStudio_"))
                return;

            for (int i = 0; i < _hiddenGameUiObjects.Count; i++)
            {
                HiddenGameUiState state = _hiddenGameUiObjects[i];
                if (state != null && state.GameObject == go)
                {
                    go.SetActive(false);
                    return;
                }
            }

            _hiddenGameUiObjects.Add(new HiddenGameUiState
            {
                GameObject = go,
                WasActive = go.activeSelf
            });

            go.SetActive(false);
        }

        /// <summary>
        /// GameObject.Find returns only active objects, so an already hidden root is not found
        /// again. A name with no active match yields null, which HideGameObject ignores.
        /// </summary>
        private void HideNamedGameUiRoots()
        {
            string[] names =
            {
                "HUD", "Hud", "hud",
                "MiniMap", "Minimap", "minimap",
                "HotkeyBar", "HotKeyBar"
            };

            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    GameObject go = GameObject.Find(names[i]);
                    HideGameObject(go);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Calls whichever zero-argument close methods exist on the Hud singleton, and deactivates
        /// the listed build UI objects directly without recording them for restore. EnterEditor
        /// runs this before HideValheimHud, so Hud fields listed in both places are already
        /// inactive when HideGameObject records them.
        /// </summary>
        private static void CloseVanillaBuildMenus()
        {
            try
            {
                Type hudType = AccessTools.TypeByName("Hud");
                if (hudType == null)
                    return;

                object hud = GetSingletonInstanceNoWarn(hudType);
                if (hud == null)
                    return;

                string[] methodNames = { "HidePieceSelection", "ClosePieceSelection", "CloseBuildMenu", "HideBuildMenu" };
                for (int i = 0; i < methodNames.Length; i++)
                {
                    MethodInfo method = FindZeroArgMethodNoWarn(hudType, methodNames[i]);
                    if (method != null)
                        method.Invoke(hud, null);
                }

                string[] fieldNames = { "m_buildSelection", "m_pieceSelectionWindow", "m_pieceSelectionRoot", "m_buildHud" };
                for (int i = 0; i < fieldNames.Length; i++)
                {
                    FieldInfo field = FindFieldNoWarn(hudType, fieldNames[i]);
                    object value = field != null ? field.GetValue(hud) : null;
                    GameObject go = value as GameObject;
                    if (go != null)
                    {
                        go.SetActive(false);
                        continue;
                    }

                    UnityEngine.Component component = value as UnityEngine.Component;
                    if (component != null)
                        component.gameObject.SetActive(false);
                }
            }
            catch
            {
                // Runtime UI cleanup is intentionally best effort after a Valheim update.
            }
        }

        /// <summary>
        /// Looks for a static m_instance or instance field first, then a static instance or
        /// Instance property, including non-public members and ones declared on base types. It
        /// returns null when no static candidate is found.
        /// </summary>
        private static object GetSingletonInstanceNoWarn(Type type)
        {
            if (type == null)
                return null;

            FieldInfo field = FindFieldNoWarn(type, "m_instance") ?? FindFieldNoWarn(type, "instance");
            if (field != null && field.IsStatic)
                return field.GetValue(null);

            PropertyInfo property = FindPropertyNoWarn(type, "instance") ?? FindPropertyNoWarn(type, "Instance");
            if (property != null)
            {
                MethodInfo getter = property.GetGetMethod(true);
                if (getter != null && getter.IsStatic)
                    return property.GetValue(null, null);
            }

            return null;
        }

        /// <summary>
        /// Walks the type and its base types so that private fields declared on a base class are
        /// also found. The first match, or null, is cached under the full type name.
        /// </summary>
        private static FieldInfo FindFieldNoWarn(Type type, string fieldName)
        {
            if (type == null || string.IsNullOrEmpty(fieldName))
                return null;

            string key = type.FullName + "::field::" + fieldName;
            if (_fieldCache.TryGetValue(key, out FieldInfo cached))
                return cached;

            Type current = type;
            while (current != null)
            {
                FieldInfo field = current.GetField(
                    fieldName,
                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                if (field != null)
                {
                    _fieldCache[key] = field;
                    return field;
                }

                current = current.BaseType;
            }

            _fieldCache[key] = null;
            return null;
        }

        /// <summary>
        /// Uses the same base-type walk for methods and takes the first method of that name with no
        /// parameters, static or instance. The result, including null, is cached.
        /// </summary>
        private static MethodInfo FindZeroArgMethodNoWarn(Type type, string methodName)
        {
            if (type == null || string.IsNullOrEmpty(methodName))
                return null;

            string key = type.FullName + "::method0::" + methodName;
            if (_methodCache.TryGetValue(key, out MethodInfo cached))
                return cached;

            Type current = type;
            while (current != null)
            {
                MethodInfo[] methods = current.GetMethods(
                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method == null)
                        continue;

                    if (method.Name != methodName)
                        continue;

                    if (method.GetParameters().Length != 0)
                        continue;

                    _methodCache[key] = method;
                    return method;
                }

                current = current.BaseType;
            }

            _methodCache[key] = null;
            return null;
        }

        /// <summary>
        /// Property lookup with the same base-type walk but no cache; it is only reached when no
        /// static singleton field was found.
        /// </summary>
        private static PropertyInfo FindPropertyNoWarn(Type type, string propertyName)
        {
            if (type == null || string.IsNullOrEmpty(propertyName))
                return null;

            Type current = type;
            while (current != null)
            {
                PropertyInfo property = current.GetProperty(
                    propertyName,
                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                if (property != null)
                    return property;

                current = current.BaseType;
            }

            return null;
        }

        private static bool IsHammerEquipped()
        {
            try
            {
                Type playerType = AccessTools.TypeByName("Player");
                if (playerType == null)
                    return false;

                object player = AccessTools.Field(playerType, "m_localPlayer")?.GetValue(null);
                if (player == null)
                    return false;

                MethodInfo getRightItem = AccessTools.Method(playerType, "GetRightItem");
                object item = getRightItem?.Invoke(player, null);
                if (item == null)
                    return false;

                string itemText = GetItemDebugText(item).ToLowerInvariant();
                return itemText.Contains("hammer")
                    || itemText.Contains("$item_hammer")
                    || itemText.Contains("item_hammer")
                    || itemText.Contains("bauhammer");
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[ValheimStudio] Hammer-Erkennung fehlgeschlagen: " + ex.Message);
                return false;
            }
        }

        private static string GetItemDebugText(object item)
        {
            string result = string.Empty;

            try { result += " " + (item != null ? item.ToString() : null); } catch { }

            try
            {
                FieldInfo sharedField = item.GetType().GetField("m_shared", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                object shared = sharedField?.GetValue(item);
                if (shared != null)
                {
                    FieldInfo nameField = shared.GetType().GetField("m_name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    FieldInfo descField = shared.GetType().GetField("m_description", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    result += " " + (nameField?.GetValue(shared) as string ?? string.Empty);
                    result += " " + (descField?.GetValue(shared) as string ?? string.Empty);
                }
            }
            catch { }

            try
            {
                FieldInfo dropField = item.GetType().GetField("m_dropPrefab", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                object prefab = dropField?.GetValue(item);
                GameObject go = prefab as GameObject;
                result += go != null ? " " + go.name : " " + (prefab != null ? prefab.ToString() : null);
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Maps Unity's 0..360 Euler pitch to a signed angle: values above 180 lose 360, so 350
        /// becomes -10, while 30 stays 30.
        /// </summary>
        private static float NormalizePitch(float pitch)
        {
            if (pitch > 180f)
                pitch -= 360f;
            return pitch;
        }

        /// <summary>
        /// Record of a behaviour disabled on entry and the enabled state to restore.
        /// </summary>
        private sealed class DisabledBehaviourState
        {
            public Behaviour Behaviour;
            public bool WasEnabled;
        }

        /// <summary>
        /// Record of a hidden UI object and its activeSelf from before the first hide.
        /// </summary>
        private sealed class HiddenGameUiState
        {
            public GameObject GameObject;
            public bool WasActive;
        }
    }
}
