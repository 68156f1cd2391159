/*
 * Builds and manages the studio's overlay canvas: it creates the canvas once, arranges the docks
 * and viewport frame in one of three layouts, and tears everything down again. Static queries such
 * as IsMouseOverStudioUi, IsMouseInsideViewportFrame and TryGetViewportMouseRay read shared static
 * state (_activeInstance, _modalUiOpen and the cached viewport screen rect), so they answer for
 * whichever instance last ran Initialize. ApplyLayout ends by recomputing that cached rect, which
 * keeps mouse-ray and hover checks in step with every layout change. The file also maps native
 * vegetation prefabs to biome names for catalog entries and formats selection, status and
 * quick-save text for the panels.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using ValheimAxiom.Studio.Selection;

namespace ValheimAxiom.UI.Studio
{
    public sealed partial class WorkspaceCanvasModule
    {
        private void RefreshCameraPanSpeedText()
        {
            // Rounds the multiplier to a whole percent and keeps it between 1 and 100: 0.37 shows
            // "37%", while 0.004 rounds to 0 and is raised to 1.
            int percent = Mathf.Clamp(Mathf.RoundToInt(_cameraPanSpeedMultiplier * 100f), 1, 100);
            if (_cameraPanSpeedValueText != null) _cameraPanSpeedValueText.text = percent.ToString("0") + "%";
            if (_cameraPanSpeedSlider != null)
            {
                // The flag is set only while the value is assigned. Assigning Slider.value raises
                // onValueChanged, so during that call the flag marks the change as coming from
                // code rather than from a user drag.
                _updatingCameraPanSpeedSlider = true;
                _cameraPanSpeedSlider.value = percent;
                _updatingCameraPanSpeedSlider = false;
            }
        }

        /// <summary>
        /// Rebuilds the prefab-name-to-biome-name map from the live ZoneSystem vegetation list.
        /// With no ZoneSystem the map stays empty, and AddVegetationBiomeCatalogEntry then falls
        /// back for every prefab.
        /// </summary>
        private static void PopulateNativeVegetationBiomes()
        {
            NativeVegetationBiomes.Clear();
            if (ZoneSystem.instance == null) return;
            // biomeNames and biomes are parallel arrays, so index i of one labels index i of the
            // other. Their order and length must stay matched.
            string[] biomeNames = { "Wiesen", "Schwarzwald", "Sumpf", "Berge", "Plains", "Meer", "Mistlands", "Ashlands", "Deep North" };
            Heightmap.Biome[] biomes = {
    Heightmap.Biome.Meadows,
    Heightmap.Biome.BlackForest,
    Heightmap.Biome.Swamp,
    Heightmap.Biome.Mountain,
    Heightmap.Biome.Plains,
    Heightmap.Biome.Ocean,
    Heightmap.Biome.Mistlands,
    Heightmap.Biome.AshLands,
    Heightmap.Biome.DeepNorth
};

            foreach (var vegetation in ZoneSystem.instance.m_vegetation)
            {
                if (vegetation.m_prefab == null) continue;
                // Several vegetation entries can share one prefab name. Each name gets one list,
                // so their biome flags merge into it.
                if (!NativeVegetationBiomes.TryGetValue(vegetation.m_prefab.name, out var prefabBiomes)) NativeVegetationBiomes[vegetation.m_prefab.name] = prefabBiomes = new List<string>();
                // m_biome is a bit mask. A vegetation entry flagged Meadows|BlackForest adds the
                // first two names, and the Contains check stops a second entry with the same flag
                // from adding a name twice.
                for (int biomeIndex = 0; biomeIndex < biomes.Length; biomeIndex++) if ((vegetation.m_biome & biomes[biomeIndex]) != 0 && !prefabBiomes.Contains(biomeNames[biomeIndex])) prefabBiomes.Add(biomeNames[biomeIndex]);
            }

            // Logs each prefab that carries the "Deep North" name, then a summary with the prefab
            // total and the Deep North count.
            int deepNorthCount = 0;
            foreach (var pair in NativeVegetationBiomes)
            {
                if (pair.Value.Contains("Deep North"))
                {
                    deepNorthCount++;
                    UnityEngine.Debug.Log("[AxiomCatalog] Deep North: " + pair.Key);
                }
            }
            UnityEngine.Debug.Log("[AxiomCatalog] Native Vegetation: " + NativeVegetationBiomes.Count + " Prefabs, Deep North: " + deepNorthCount);
        }

        /// <summary>
        /// Adds one catalog entry per native biome name of the prefab. A prefab found in two biomes
        /// appears under both, and a prefab missing from the map or with an empty list goes once
        /// under the fallback name.
        /// </summary>
        private static void AddVegetationBiomeCatalogEntry(string category, string fallback, string label, string prefab)
        {
            if (NativeVegetationBiomes.TryGetValue(prefab, out var biomes) && biomes.Count > 0) foreach (string biome in biomes) AddVegetationBiomeCatalogEntryCore(category, biome, label, prefab);
            else AddVegetationBiomeCatalogEntryCore(category, fallback, label, prefab);
        }

        /// <summary>Width the left dock currently occupies: the Tools-Panel width, or the
        /// Blueprint-Library width while the library panel is open.</summary>
        private float LeftDockWidth
        {
            get
            {
                // The library width is clamped when read, so a stored value outside the min/max
                // range never reaches the layout.
                return IsBlueprintLibraryActive()
                    ? Mathf.Clamp(_blueprintLibraryWidth, BlueprintLibraryMinWidth, BlueprintLibraryMaxWidth)
                    : _leftDockWidth;
            }
        }
        private float RightDockWidth { get { return _rightDockWidth; } }

        public event Action DeleteSelectionRequested;
        public event Action DeselectSelectionRequested;
        public event Action RepairSelectionRequested;
        public event Action<string, string, bool, bool> CreateBlueprintRequested;
        public event Func<string, string, bool, bool, StudioSelectionHover.BlueprintSaveResult> CreateBlueprintPreviewRequested;
        public event Action<string> PlaceBlueprintRequested;
        public bool AllowWorldObjectSelection { get { return _allowWorldObjectSelection; } }
        /// <summary>
        /// Public getters clamp their backing fields when read: zoom and pan to 0.01–1, move speed
        /// to 0.1–8, selection range to 1–1000 m.
        /// </summary>
        public float CameraZoomMultiplier { get { return Mathf.Clamp(_cameraZoomMultiplier, 0.01f, 1f); } }
        public float CameraMoveSpeedMultiplier { get { return Mathf.Clamp(_cameraMoveSpeedMultiplier, 0.1f, 8f); } }
        public float CameraPanSpeedMultiplier { get { return Mathf.Clamp(_cameraPanSpeedMultiplier, 0.01f, 1f); } }
        /// <summary>
        /// Scales the clamped pan multiplier by a quarter, so the result runs from 0.0025 to 0.25.
        /// A multiplier of 0.5 gives 0.125.
        /// </summary>
        public float CameraPanSpeedScale { get { return CameraPanSpeedMultiplier * 0.25f; } }
        public float SelectionRangeMeters { get { return Mathf.Clamp(_selectionRangeMeters, 1f, 1000f); } }
        /// <summary>
        /// Returns false while the mouse is over studio UI, a modal is open or the browser fills
        /// the screen. With no valid cached viewport rect, the whole screen counts as viewport and
        /// the result is true.
        /// </summary>
        public static bool IsMouseInsideViewportFrame()
        {
            if (IsMouseOverStudioUi()) return false;
            if (_modalUiOpen) return false;
            if (_activeInstance != null && _activeInstance._browserFullscreen) return false;
            if (!_hasCurrentViewportScreenRect) return true;
            Vector3 mousePosition = Input.mousePosition;
            // Only x and y of the mouse position are tested against the screen-space rect.
            return _currentViewportScreenRect.Contains(new Vector2(mousePosition.x, mousePosition.y));
        }
        public static bool IsModalUiOpen { get { return _modalUiOpen; } }
        public static bool IsTutorialOpen { get { return _activeInstance != null && _activeInstance._tutorialOpen; } }

        public static bool IsMouseOverStudioUi()
        {
            // An open modal counts as the mouse being over UI, whatever lies under the cursor.
            if (_modalUiOpen) return true;

            WorkspaceCanvasModule instance = _activeInstance;
            if (instance == null) return false;
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem == null) return false;

            // PointerUiHits is a shared static list, cleared and refilled on each call with every
            // UI graphic under the cursor.
            PointerUiHits.Clear();
            var data = new PointerEventData(eventSystem) { position = Input.mousePosition };
            eventSystem.RaycastAll(data, PointerUiHits);
            foreach (RaycastResult hit in PointerUiHits)
            {
                if (hit.gameObject == null) continue;
                Transform hitTransform = hit.gameObject.transform;
                // GetComponentInParent also checks the hit object itself. Any hit on or inside a
                // Selectable counts as UI, even one inside the viewport frame, because this check
                // runs before the viewport exclusion.
                if (hitTransform.GetComponentInParent<Selectable>() != null)
                {
                    return true;
                }
                // Hits on the workspace root or its parent are skipped, and so are hits inside the
                // viewport frame. Any other hit below the workspace, such as a dock panel, counts
                // as UI.
                if (instance._workspace != null &&
                    hitTransform != instance._workspace &&
                    hitTransform != instance._workspace.parent)
                {
                    if (instance._viewportFrame != null && hitTransform.IsChildOf(instance._viewportFrame.transform))
                        continue;
                    if (hitTransform.IsChildOf(instance._workspace))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True only when the selected object, or one of its parents, has an enabled, focused
        /// InputField. Any exception thrown while checking gives false.
        /// </summary>
        public static bool IsTextInputActive()
        {
            try
            {
                EventSystem eventSystem = EventSystem.current;
                if (eventSystem == null || eventSystem.currentSelectedGameObject == null) return false;

                InputField input = eventSystem.currentSelectedGameObject.GetComponent<InputField>();
                if (input == null) input = eventSystem.currentSelectedGameObject.GetComponentInParent<InputField>();
                return input != null && input.isActiveAndEnabled && input.isFocused;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public static void TriggerUndoToolbarActionFromShortcut()
        {
            // Clicking the toolbar button runs the same handler as a user click.
            // StudioSelectionHover is called directly only when no button exists, and the return
            // stops both from running.
            if (_activeInstance != null && _activeInstance._undoToolbarButton != null)
            {
                _activeInstance._undoToolbarButton.onClick.Invoke();
                return;
            }
            if (StudioSelectionHover.Instance != null)
            {
                StudioSelectionHover.Instance.UndoLastAction();
            }
        }
        /// <summary>
        /// Works like undo: the toolbar button is preferred, with the selection hover's redo as the
        /// fallback.
        /// </summary>
        public static void TriggerRedoToolbarActionFromShortcut()
        {
            if (_activeInstance != null && _activeInstance._redoToolbarButton != null)
            {
                _activeInstance._redoToolbarButton.onClick.Invoke();
                return;
            }
            if (StudioSelectionHover.Instance != null)
            {
                StudioSelectionHover.Instance.RedoLastUndo();
            }
        }
        /// <summary>
        /// Navigation needs the mouse inside the viewport with no modal open and no text field
        /// focused. It is active while the right button or one of W, A, S, D, Space or LeftShift is
        /// held, but a held left button always makes it false.
        /// </summary>
        public static bool IsViewportNavigationActive()
        {
            if (_modalUiOpen) return false;
            if (IsTextInputActive()) return false;
            if (!IsMouseInsideViewportFrame()) return false;
            if (Input.GetMouseButton(0)) return false;
            bool keyboardNavigation = Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.A) ||
                                      Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.D) ||
                                      Input.GetKey(KeyCode.Space) ||
                                      Input.GetKey(KeyCode.LeftShift);
            return Input.GetMouseButton(1) || keyboardNavigation;
        }
        /// <summary>Hides the selection-number labels and snap-point markers while the camera
        /// is being navigated.</summary>
        public void SuspendViewportDecorationsForNavigation()
        {
            HideSelectionNumberLabels();
            HideSnapPointMarkers();
            // Clearing the stored signature drops the record of which markers were last shown.
            _snapPointMarkerLastSignature = string.Empty;
        }
        public static bool IsWorldObjectSelectionAllowed()
        {
            return _activeInstance != null && _activeInstance._allowWorldObjectSelection;
        }
        public static int EditorQuickSaveIntervalMinutes
        {
            get
            {
                // Without an active instance the default index is used. An out-of-range stored
                // index is clamped to the first or last entry of the table.
                if (_activeInstance == null) return QuickSaveIntervalsMinutes[DefaultQuickSaveIntervalIndex];
                int intervalIndex = Mathf.Clamp(_activeInstance._quickSaveIntervalIndex, 0, QuickSaveIntervalsMinutes.Length - 1);
                return QuickSaveIntervalsMinutes[intervalIndex];
            }
        }
        /// <summary>
        /// Whole hours are shown by integer division, so 60 gives "1 h", 120 gives "2 h", 90 also
        /// gives "1 h", and 45 gives "45 min".
        /// </summary>
        public static string FormatEditorQuickSaveInterval(int minutes)
        {
            return minutes >= 60
                ? (minutes == 60 ? "1 h" : (minutes / 60).ToString("0") + " h")
                : minutes.ToString("0") + " min";
        }

        /// <summary>
        /// Fails without an active instance or a prefab name. With no display name, the label comes
        /// from the cleaned prefab name.
        /// </summary>
        public static bool SelectBuildPrefabFromWorldObject(string prefabName, string displayName)
        {
            if (_activeInstance == null || string.IsNullOrEmpty(prefabName)) return false;
            string label = string.IsNullOrEmpty(displayName) ? ToTitleLabel(CleanPieceDisplayName(prefabName)) : displayName;
            _activeInstance.SelectBuildMaterialQuickPick(prefabName, label);
            _activeInstance.SetStatus("Quick-Pick: " + label + " per F übernommen. Build-Menü bleibt zu; Platzierung läuft über dieselbe Paste-/Move-Pipeline wie Ctrl+V.");
            return true;
        }

        /// <summary>
        /// The order matters. The instance becomes active first, so the static helpers see it. The
        /// event system must exist before UI raycasts are needed, and _workspace must be set before
        /// BuildWorkspace fills it.
        /// </summary>
        public void Initialize(Transform parent)
        {
            _activeInstance = this;
            EnsureEventSystem();
            _root = new GameObject("ValheimStudio_Workspace", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            _root.transform.SetParent(parent, false);

            _canvas = _root.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A screen-space overlay canvas with a sorting order of 32000 draws above overlay
            // canvases that have a lower order.
            _canvas.sortingOrder = 32000;

            var scaler = _root.GetComponent<CanvasScaler>();
            // UI is designed at 1920×1080 and scaled with the screen. A match of 0.5 weighs width
            // and height equally.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            _workspace = _root.GetComponent<RectTransform>();
            StudioUIFactory.Stretch(_workspace, 0f, 0f, 0f, 0f);

            BuildWorkspace();
            // Pushes the stored selection range and polygon point count to the selection hover, so
            // it starts with the panel's values. The canvas is then laid out and left hidden until
            // SetVisible(true).
            StudioSelectionHover.SetSelectionRangeMeters(_selectionRangeMeters);
            StudioSelectionHover.SetPolygonSelectionPointCount(_polygonSelectionPointCount);
            ApplyLayout();
            SetVisible(false);
        }

        public void SetVisible(bool visible)
        {
            if (_root != null) _root.SetActive(visible);
            // Hiding also closes the top menu. Showing the canvas again does not reopen it.
            if (!visible) HideTopMenu();
        }

        public void SetStatus(string text)
        {
            if (_statusText != null) _statusText.text = text;
        }

        /// <summary>
        /// Fills the inspector for a single object. An empty name shows "Selected Object", and the
        /// integrity and material fields always get fixed placeholder text.
        /// </summary>
        public void SetSelectionInfo(string name, Vector3 position, Vector3 rotation, Vector3 scale)
        {
            if (_selectedNameText != null)
            {
                _selectedNameText.text = string.IsNullOrEmpty(name) ? "Selected Object" : name;
                _selectedNameText.color = StudioPalette.Accent;
            }
            SetText(_positionValueText, FormatVector(position));
            SetText(_rotationValueText, FormatVector(rotation));
            SetText(_scaleValueText, FormatVector(scale));
            SetText(_integrityValueText, "-");
            SetText(_materialValueText, "Object");
        }

        /// <summary>
        /// The multi-selection view shows only the count. Every transform field reads "Mehrfach".
        /// </summary>
        public void SetMultiSelectionInfo(int count)
        {
            if (_selectedNameText != null)
            {
                _selectedNameText.text = count.ToString() + " Objekte ausgewählt";
                _selectedNameText.color = StudioPalette.Accent;
            }
            SetText(_positionValueText, "Mehrfach");
            SetText(_rotationValueText, "Mehrfach");
            SetText(_scaleValueText, "Mehrfach");
            SetText(_integrityValueText, "Mehrfach");
            SetText(_materialValueText, "Objects");
        }

        /// <summary>
        /// Resets every inspector field to its empty text and clears the preview texture.
        /// </summary>
        public void ClearSelectionInfo()
        {
            if (_selectedNameText != null)
            {
                _selectedNameText.text = "Nothing selected";
                _selectedNameText.color = StudioPalette.MutedText;
            }
            SetText(_positionValueText, "-");
            SetText(_rotationValueText, "-");
            SetText(_scaleValueText, "-");
            SetText(_integrityValueText, "-");
            SetText(_materialValueText, "None");
            SetPreviewTexture(null, "Kein Bauteil");
        }

        public void Destroy()
        {
            // Object.Destroy takes effect at the end of the frame and also removes all children of
            // the root.
            if (_root != null) UnityEngine.Object.Destroy(_root);
            // Null all references to destroyed Unity objects. _activeInstance is not cleared here;
            // a later Initialize re-sets it.
            _root = null;
            _canvas = null;
            _workspace = null;
            _topBar = null;
            _leftDock = null;
            _rightDock = null;
            _overviewDock = null;
            _bottomDock = null;
            _buildBrowserDockToggle = null;
            _buildVanillaSnapToggle = null;
            _statusBar = null;
            _viewportFrame = null;
            _deselectViewportButton = null;
            _topMenuDropdown = null;
            _topMenuTitleText = null;
            _topMenuDropdownBody = null;
            _selectionRectangle = null;
            _selectionRectangleRect = null;
            ClearSelectionNumberLabels();
            _selectionNumberLayer = null;
            HideSnapPointMarkers();
            _snapPointMarkerLayer = null;
            _snapPointMarkers.Clear();
            // Marks the markers as hidden and clears their signature, so marker state starts over
            // after teardown.
            _snapPointMarkersHidden = true;
            _snapPointMarkerLastSignature = string.Empty;
            _viewportOverlayObjects.Clear();
            _statusText = null;
            _selectedNameText = null;
            _positionValueText = null;
            _rotationValueText = null;
            _scaleValueText = null;
            _integrityValueText = null;
            _materialValueText = null;
            _worldSelectionToggleText = null;
            _zoomValueText = null;
            _zoomSlider = null;
            _cameraMoveSpeedValueText = null;
            _cameraMoveSpeedSlider = null;
            _cameraPanSpeedValueText = null;
            _cameraPanSpeedSlider = null;
            _rotationStepSlider = null;
            _rotationPanelStepSlider = null;
            _editorWeatherValueText = null;
            _realGameLookText = null;
            _cameraSettingsPanel = null;
            _buildSearchInput = null;
            _blueprintNameInput = null;
            _blueprintFolderInput = null;
            _blueprintNewFolderInput = null;
            _blueprintRenameInput = null;
            _blueprintClassInput = null;
            _blueprintCenterValueText = null;
            _blueprintScaleValueText = null;
            _blueprintFolderPreviewText = null;
            _blueprintBrowserPathText = null;
            _blueprintPreviewTitleText = null;
            _blueprintPreviewMetaText = null;
            _blueprintSelectedPathText = null;
            _blueprintBrowserListRoot = null;
            _blueprintPreviewCard = null;
            _blueprintPreviewImage = null;
            _blueprintCreateDialogOverlay = null;
            _blueprintCreateDialogPanel = null;
            _blueprintCreateDialogPreviewImage = null;
            _blueprintCreateDialogInfoText = null;
            _blueprintCreateDialogFolderText = null;
            _blueprintCreateDialogNameInput = null;
            _blueprintCreateDialogCaptureButton = null;
            _blueprintCreateDialogCaptureButtonText = null;
            _blueprintCreateDialogControlHintText = null;
            _blueprintCreateDialogCaptured = false;
            _blueprintCreateDialogPreviewPath = string.Empty;
            _currentSelectionHover = null;
            _currentEditorCamera = null;
            _materialScrollRect = null;
            _materialScrollViewportRect = null;
            _inspectorScrollRect = null;
            _inspectorScrollContentRect = null;
            _materialTileContentRect = null;
            _materialTileLayer = null;
            _selectionRangeValueText = null;
            _selectSelectionRangeValueText = null;
            _selectSelectionNumbersToggleText = null;
            _selectionRangeSlider = null;
            _selectSelectionRangeSlider = null;
            _selectWorldSelectionToggleText = null;
            _selectConnectedSnapToggleText = null;
            _blueprintConnectedSnapToggleText = null;
            _undoHistoryValueText = null;
            _undoHistorySlider = null;
            _moveSourceSnapStatusText = null;
            _moveSourceSnapGridRoot = null;
            _moveSnapPointNumbersValueText = null;
            _moveSourceSnapLastSignature = string.Empty;
            _rotationStepValueText = null;
            _rotationPanelStepValueText = null;
            _moveSettingsPanel = null;
            _mainToolsPanel = null;
            _moveContextPanel = null;
            _rotateContextPanel = null;
            _extrudeContextPanel = null;
            _selectContextPanel = null;
            _blueprintContextPanel = null;
            _blueprintLibraryOnlyPanel = null;
            _blueprintLibraryPanelRect = null;
            _blueprintLibraryListViewportRect = null;
            _blueprintLibraryContentRect = null;
            _blueprintLibraryScrollRect = null;
            _tutorialOverlay = null;
            _tutorialScrollRect = null;
            _tutorialScrollContentRect = null;
            _tutorialOpen = false;
            // _modalUiOpen is static. Resetting it stops static checks such as IsMouseOverStudioUi
            // from reporting a modal after teardown.
            _modalUiOpen = false;
            _piecePreviewFallbackText = null;
            _windowButtons.Clear();
            _toolButtons.Clear();
            _openTopMenu = string.Empty;
        }

        /// <summary>
        /// Only the four listed ids change a flag. Any other id leaves the flags as they are but
        /// still runs a full relayout.
        /// </summary>
        private void SetPanelVisible(string id, bool visible)
        {
            if (id == "Tools") _showTools = visible;
            if (id == "Inspector") _showInspector = visible;
            if (id == "Overview") _showOverview = visible;
            if (id == "MaterialBrowser") _showBrowser = visible;
            ApplyLayout();
        }

        /// <summary>
        /// Picks one of three layouts. Browser fullscreen shows only the bottom dock and stretches
        /// it over the whole canvas. Viewport fullscreen shows only the viewport frame. The docked
        /// layout places each dock by its visibility flag and shrinks the viewport by the space
        /// they use.
        /// </summary>
        private void ApplyLayout()
        {
            if (_workspace == null) return;

            if (_browserFullscreen)
            {
                if (_leftDock != null) _leftDock.SetActive(false);
                if (_rightDock != null) _rightDock.SetActive(false);
                if (_overviewDock != null) _overviewDock.SetActive(false);
                if (_topBar != null) _topBar.SetActive(false);
                if (_statusBar != null) _statusBar.SetActive(false);
                if (_viewportFrame != null) _viewportFrame.SetActive(false);

                if (_bottomDock != null)
                {
                    _bottomDock.SetActive(true);
                    RectTransform browserRect = _bottomDock.GetComponent<RectTransform>();
                    browserRect.anchorMin = Vector2.zero;
                    browserRect.anchorMax = Vector2.one;
                    browserRect.pivot = new Vector2(0.5f, 0.5f);
                    browserRect.offsetMin = Vector2.zero;
                    browserRect.offsetMax = Vector2.zero;
                    // Making the dock the last sibling draws it above every other child of the
                    // workspace.
                    _bottomDock.transform.SetAsLastSibling();
                }

                // With the viewport frame inactive, the refresh below finds no valid rect.
                RebuildMaterialGridIfWidthChanged();
                RefreshViewportScreenRect();
                return;
            }

            if (_viewportFullscreen)
            {
                if (_leftDock != null) _leftDock.SetActive(false);
                if (_rightDock != null) _rightDock.SetActive(false);
                if (_overviewDock != null) _overviewDock.SetActive(false);
                if (_topBar != null) _topBar.SetActive(false);
                if (_statusBar != null) _statusBar.SetActive(false);
                if (_bottomDock != null) _bottomDock.SetActive(false);

                if (_viewportFrame != null)
                {
                    _viewportFrame.SetActive(true);
                    RectTransform viewportRect = _viewportFrame.GetComponent<RectTransform>();
                    viewportRect.anchorMin = Vector2.zero;
                    viewportRect.anchorMax = Vector2.one;
                    viewportRect.offsetMin = Vector2.zero;
                    viewportRect.offsetMax = Vector2.zero;
                }

                RefreshViewportScreenRect();
                return;
            }

            if (_topBar != null) _topBar.SetActive(true);
            if (_statusBar != null) _statusBar.SetActive(true);
            if (_viewportFrame != null) _viewportFrame.SetActive(true);
            if (_leftDock != null) _leftDock.SetActive(_showTools);
            if (_rightDock != null) _rightDock.SetActive(_showInspector);
            if (_overviewDock != null) _overviewDock.SetActive(_showOverview);
            // Even when the browser is enabled, the bottom dock shows only while a build or
            // vegetation tool is active.
            bool showBottomDock = _showBrowser && (IsBuildToolLabel(_activeToolLabel) || IsVegetationToolLabel(_activeToolLabel));
            if (_bottomDock != null) _bottomDock.SetActive(showBottomDock);

            float leftWidth = GetCurrentLeftDockWidth();
            // Insets add a DockMargin per visible dock. Example: tools 260 wide, inspector and
            // overview shown, right dock 300: leftInset = 260+M, rightInset = 300+M, hInset =
            // 340+300+2M.
            float leftInset = _showTools ? leftWidth + DockMargin : DockMargin;
            float overviewWidth = _showOverview ? 340f : 0f;
            float rightInset = _showInspector ? RightDockWidth + DockMargin : 0f;
            float hInset = overviewWidth + rightInset + DockMargin;
            // A stored browser height outside the min/max range is clamped before it is used for
            // both the dock and the viewport inset.
            float bottomHeight = Mathf.Clamp(_buildBrowserHeight, BottomDockMinHeight, BottomDockMaxHeight);
            float vInset = showBottomDock ? bottomHeight + DockMargin : DockMargin;

            if (_leftDock != null)
            {
                RectTransform leftRect = _leftDock.GetComponent<RectTransform>();
                leftRect.anchorMin = new Vector2(0f, 0f);
                leftRect.anchorMax = new Vector2(0f, 1f);
                leftRect.pivot = new Vector2(0f, 0.5f);
                // Leaves a 46 px gap between the dock's bottom edge and the bottom of the screen.
                leftRect.offsetMin = new Vector2(DockMargin, 46f);
                // Every dock spans from 46 px above the bottom edge to 64 px below the top edge.
                // The viewport frame uses the same 64 px top margin.
                leftRect.offsetMax = new Vector2(DockMargin + leftWidth, -64f);
            }
            if (_overviewDock != null)
            {
                RectTransform overviewRect = _overviewDock.GetComponent<RectTransform>();
                overviewRect.anchorMin = new Vector2(1f, 0f);
                overviewRect.anchorMax = new Vector2(1f, 1f);
                overviewRect.pivot = new Vector2(1f, 0.5f);
                overviewRect.offsetMin = new Vector2(-340f, 46f);
                overviewRect.offsetMax = new Vector2(-DockMargin, -64f);
            }
            if (_rightDock != null)
            {
                RectTransform rightRect = _rightDock.GetComponent<RectTransform>();
                rightRect.anchorMin = new Vector2(1f, 0f);
                rightRect.anchorMax = new Vector2(1f, 1f);
                rightRect.pivot = new Vector2(1f, 0.5f);
                // The inspector sits directly left of the overview. Its right edge lies at
                // -overviewWidth, so with the overview hidden it moves to the screen edge.
                rightRect.offsetMin = new Vector2(-(overviewWidth + RightDockWidth), 46f);
                rightRect.offsetMax = new Vector2(-overviewWidth, -64f);
            }
            if (_bottomDock != null)
            {
                RectTransform bottomRect = _bottomDock.GetComponent<RectTransform>();
                bottomRect.anchorMin = new Vector2(0f, 0f);
                bottomRect.anchorMax = new Vector2(1f, 0f);
                bottomRect.pivot = new Vector2(0.5f, 0f);
                bottomRect.offsetMin = new Vector2(leftInset + DockMargin, 46f);
                // The bottom dock starts DockMargin past the left inset and ends at hInset from
                // the right, so it lies between the side docks.
                bottomRect.offsetMax = new Vector2(-hInset, 46f + bottomHeight);
            }
            if (_viewportFrame != null)
            {
                RectTransform viewportRect = _viewportFrame.GetComponent<RectTransform>();
                viewportRect.anchorMin = Vector2.zero;
                viewportRect.anchorMax = Vector2.one;
                // The viewport bottom clears the status bar and, when shown, the bottom dock plus
                // a margin.
                viewportRect.offsetMin = new Vector2(leftInset, StatusBarHeight + vInset);
                viewportRect.offsetMax = new Vector2(-hInset, -64f);
            }

            if (IsBlueprintLibraryActive()) UpdateBlueprintLibraryWindowLayout(leftWidth);
            RebuildMaterialGridIfWidthChanged();
            // Runs last so that the cached screen rect matches the layout just applied.
            RefreshViewportScreenRect();
        }

        public static void RefreshViewportScreenRectIfNeeded()
        {
            if (_activeInstance != null) _activeInstance.RefreshViewportScreenRect();
        }

        /// <summary>
        /// Returns false without a camera or while the browser fills the screen. Otherwise it
        /// refreshes the cached rect and rejects mouse positions outside it. When no valid rect
        /// exists, the ray is cast from anywhere on screen.
        /// </summary>
        public static bool TryGetViewportMouseRay(Camera camera, out Ray ray)
        {
            ray = default(Ray);
            if (camera == null) return false;
            if (_activeInstance != null && _activeInstance._browserFullscreen)
            {
                return false;
            }

            RefreshViewportScreenRectIfNeeded();
            if (_hasCurrentViewportScreenRect && !_currentViewportScreenRect.Contains(Input.mousePosition))
            {
                return false;
            }

            ray = camera.ScreenPointToRay(Input.mousePosition);
            return true;
        }

        private void RefreshViewportScreenRect()
        {
            _hasCurrentViewportScreenRect = false;
            // The cached rect is invalid until recomputed. An inactive or missing frame leaves it
            // invalid.
            if (_viewportFrame == null || !_viewportFrame.activeInHierarchy) return;

            RectTransform rect = _viewportFrame.GetComponent<RectTransform>();
            if (rect == null) return;

            Vector3[] corners = new Vector3[4];
            // On a screen-space overlay canvas, world corners are screen pixels. Taking the min
            // and max over all four corners gives a bounding box even if the frame is rotated.
            rect.GetWorldCorners(corners);
            float minX = corners[0].x;
            float maxX = corners[0].x;
            float minY = corners[0].y;
            float maxY = corners[0].y;

            for (int i = 1; i < corners.Length; i++)
            {
                if (corners[i].x < minX) minX = corners[i].x;
                if (corners[i].x > maxX) maxX = corners[i].x;
                if (corners[i].y < minY) minY = corners[i].y;
                if (corners[i].y > maxY) maxY = corners[i].y;
            }

            _currentViewportScreenRect = Rect.MinMaxRect(minX, minY, maxX, maxY);
            // A frame 1 px or less in either direction is treated as having no rect, so
            // IsMouseInsideViewportFrame then returns true.
            _hasCurrentViewportScreenRect = _currentViewportScreenRect.width > 1f && _currentViewportScreenRect.height > 1f;
        }

        private static void ClearChildren(Transform transform)
        {
            if (transform == null) return;
            // Walks from the last child to the first. Destroy is deferred, so childCount does not
            // change during the loop.
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(transform.GetChild(i).gameObject);
            }
        }

        private static void EnsureEventSystem()
        {
            // An existing EventSystem anywhere in the scene is reused. A new one is kept across
            // scene loads with DontDestroyOnLoad.
            if (UnityEngine.Object.FindObjectOfType<EventSystem>() != null) return;

            GameObject eventSystem = new GameObject("ValheimStudio_EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            UnityEngine.Object.DontDestroyOnLoad(eventSystem);
        }

        public void AdjustLeftDockWidth(float deltaX)
        {
            // While the blueprint library is open, the drag resizes the library and the tools
            // width stays unchanged.
            if (IsBlueprintLibraryActive())
            {
                DragBlueprintLibraryWidth(deltaX);
                return;
            }

            float startWidth = _leftDockWidth;
            _leftDockWidth = Mathf.Clamp(_leftDockWidth + deltaX, LeftDockMinWidth, LeftDockMaxWidth);
            // Changes under half a pixel are ignored, including drags already at a clamp limit.
            // Example: width 300, delta +20 gives 320 when the max allows it, and content is
            // relaid from 300 to 320.
            if (Mathf.Abs(_leftDockWidth - startWidth) < 0.5f) return;
            RelayoutLeftDockContent(_leftDockLayoutReferenceWidth, _leftDockWidth);
            // The reference width is updated only after the relayout, which needs the old width as
            // its starting point.
            _leftDockLayoutReferenceWidth = _leftDockWidth;
            ApplyLayout();
            RefreshMoveSourceSnapButtons();
            SetStatus("Tools-Panel: " + Mathf.RoundToInt(_leftDockWidth).ToString() + " px breit. Rand ziehen zum Skalieren.");
        }
    }
}
