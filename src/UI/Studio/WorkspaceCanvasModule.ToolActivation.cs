/*
 * Switches the studio workspace between named tools and keeps the toolbar highlight, left-dock
 * context panels, dock title and status line in step with the chosen tool. ActivateNamedTool reads
 * the previous label, tears down vegetation, terrain, extrude or build state as needed, sets the
 * mode and placement prefab on StudioSelectionHover, and then stores the new label in
 * _activeToolLabel. _activeToolLabel is the shared state the refresh methods read: buttons, panels
 * and the title are all derived from it. The file also rebuilds the move source-snap button grid
 * only when its signature changes, resolves the piece preview image through several fallbacks, and
 * sizes the material tile grid from whatever width is available.
 */
using System;
using ValheimAxiom.Studio.Selection;
using ValheimAxiom.Studio.Terrain;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimAxiom.UI.Studio
{
    public sealed partial class WorkspaceCanvasModule
    {
        /// <summary>
        /// Activates the tool for a display label such as "Select", "Build" or a terrain label.
        /// Labels with no dedicated branch still become the active label and get a generic status
        /// message.
        /// </summary>
        private void ActivateNamedTool(string label)
        {
            // Both flags are taken from the old label before it is overwritten on the next line.
            // Reading them afterwards would compare the new label with itself, so vegetation
            // cleanup would never run and a Build re-press could not be told apart from a first
            // activation.
            bool leavingVegetation = IsVegetationToolLabel(_activeToolLabel) && !IsVegetationToolLabel(label);
            bool buildWasActive = IsBuildToolLabel(_activeToolLabel);
            _activeToolLabel = label;

            // Leaving vegetation for any non-vegetation tool switches the brush off, clears the
            // placement prefab and selection, and returns the material browser to Build mode.
            if (leavingVegetation)
            {
                StudioSelectionHover.VegetationBrushEnabled = false;
                StudioSelectionHover.ClearBuildPlacementPrefab();
                _selectedVegetationPrefabName = String.Empty;
                _selectedVegetationLabel = String.Empty;
                _selectedVegetationKey = String.Empty;
                _materialBrowserMode = MaterialBrowserMode.Build;
            }

            // Every non-terrain label turns the terrain tool off before the new tool's branch
            // runs.
            if (!IsTerrainToolLabel(label))
            {
                DeactivateTerrainTool();
            }

            // The Select branch hides the browser and then refreshes the world-selection and range
            // texts shown in the select panel.
            if (label == "Select")
            {
                _showBrowser = false;
                StudioSelectionHover.ClearBuildPlacementPrefab();
                SetToolMode(StudioSelectionHover.StudioToolMode.Select);
                RefreshToolButtons();
                ApplyLayout();
                RefreshWorldSelectionToggleText();
                RefreshSelectionRangeText();
                SetStatus("Select-Menü geöffnet | Auswahl, Weltobjekte, Reichweite, Löschen/Reparieren.");
            }
            else if (label == "Move")
            {
                StudioSelectionHover.ClearBuildPlacementPrefab();
                SetToolMode(StudioSelectionHover.StudioToolMode.Move);
            }
            else if (label == "Rotate")
            {
                StudioSelectionHover.ClearBuildPlacementPrefab();
                StudioSelectionHover.SetToolMode(StudioSelectionHover.StudioToolMode.Move);
                _activeToolLabel = "Rotate";
                RefreshToolButtons();
                ApplyLayout();
                SetStatus("Rotate aktiv | Mausrad rotiert | R zeigt 3D-Ringe | Einstellungen links steuerbar");
            }
            else if (label == "Extrude")
            {
                StudioSelectionHover.ClearBuildPlacementPrefab();
                StudioSelectionHover.SetToolMode(StudioSelectionHover.StudioToolMode.Select);
                StudioSelectionHover.SetExtrudeToolActive(true);
                _activeToolLabel = "Extrude";
                RefreshToolButtons();
                ApplyLayout();
                RefreshExtrudeSettingsText();
                SetStatus("Extrude aktiv | Schieberegler = live Vorschau direkt am Teil | Pfeile = X/Y/Z");
            }
            else
            {
                // Only labels that reach this else branch switch extrude off. Select, Move and
                // Rotate leave the extrude flag as it is.
                if (StudioSelectionHover.ExtrudeToolActive)
                {
                    StudioSelectionHover.SetExtrudeToolActive(false);
                }

                StudioSelectionHover.SetToolMode(StudioSelectionHover.StudioToolMode.Select);


                // Both blueprint labels are matched case-insensitively and share one branch. Only
                // the status text differs between them.
                if (String.Equals(label, "Blueprint erstellen", StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(label, "Blueprints", StringComparison.OrdinalIgnoreCase))
                {
                    StudioSelectionHover.ClearBuildPlacementPrefab();
                    _activeToolLabel = label;
                    // The first use fills the folder from the hover's default. The browser path
                    // then falls back to that folder, so neither path is empty when
                    // RefreshBlueprintBrowser runs.
                    if (String.IsNullOrEmpty(_blueprintFolderPath))
                    {
                        _blueprintFolderPath = StudioSelectionHover.GetDefaultBlueprintFolder();
                    }

                    if (String.IsNullOrEmpty(_blueprintBrowserPath))
                    {
                        _blueprintBrowserPath = _blueprintFolderPath;
                    }

                    // When the blueprint library is active, its width is raised to at least
                    // BlueprintLibraryWidth and never lowered here.
                    if (IsBlueprintLibraryActive() && _blueprintLibraryWidth < BlueprintLibraryWidth)
                    {
                        _blueprintLibraryWidth = BlueprintLibraryWidth;
                    }

                    RefreshToolButtons();
                    ApplyLayout();
                    RefreshBlueprintBrowser();
                    SetStatus(_activeToolLabel == "Blueprint erstellen"
                        ? "Blueprint erstellen aktiv | Auswahl markieren, Name/Ordner setzen, dann speichern."
                        : "Blueprints aktiv | Ordner/Gruppen durchsuchen, erstellen und Blueprints anzeigen.");
                }
                else if (IsVegetationToolLabel(label))
                {
                    ActivateVegetationTool();
                }
                else if (IsTerrainToolLabel(label))
                {
                    StudioTerrainBrushMode mode = StudioTerrainEditor.ModeFromToolLabel(label);
                    // The plain "Terrain" label keeps its own title. Any other terrain label is
                    // shown using the mode name that its label maps to.
                    string displayLabel = String.Equals(label, "Terrain", StringComparison.OrdinalIgnoreCase)
                        ? "Terrain"
                        : StudioTerrainEditor.ModeLabel(mode);
                    ActivateTerrainTool(mode, displayLabel);
                }
                else if (IsBuildToolLabel(label))
                {
                    _materialBrowserMode = MaterialBrowserMode.Build;
                    // Entering Build from another tool starts with no piece selected and an empty
                    // preview. Pressing Build again while it is already active keeps the chosen
                    // piece.
                    if (!buildWasActive)
                    {
                        StudioSelectionHover.ClearBuildPlacementPrefab();
                        _selectedBuildPrefabName = String.Empty;
                        _selectedBuildLabel = String.Empty;
                        _selectedBuildKey = String.Empty;
                        RefreshBuildTileSelection();
                        SetPreviewTexture(null, String.Empty);
                    }

                    // The browser is shown only if it is in fullscreen or the build dock is
                    // enabled. Otherwise Build runs without the tile browser.
                    _showBrowser = _browserFullscreen || _buildBrowserDockEnabled;
                    // On a re-press with a piece already chosen, placement is re-armed with that
                    // piece. In every other case no prefab stays attached to the cursor.
                    if (buildWasActive && !String.IsNullOrEmpty(_selectedBuildPrefabName))
                    {
                        StudioSelectionHover.SetBuildPlacementPrefab(_selectedBuildPrefabName, _selectedBuildLabel);
                    }
                    else
                    {
                        StudioSelectionHover.ClearBuildPlacementPrefab();
                    }

                    // A first activation rebuilds the category tabs and the full layout. A
                    // re-press only refreshes the panels, and it calls ApplyLayout again only when
                    // the bottom dock exists but is hidden.
                    if (!buildWasActive)
                    {
                        RebuildBrowserCategoryTabs();
                        RefreshToolButtons();
                        ApplyLayout();
                    }
                    else
                    {
                        RefreshContextPanels();
                        if (_bottomDock != null && !_bottomDock.activeSelf)
                        {
                            ApplyLayout();
                        }
                    }
                    SetStatus("Build aktiv | Bauteil unten wählen → im Viewport sofort G-Move. Browser/Panels platzieren nichts.");
                }
                else
                {
                    StudioSelectionHover.ClearBuildPlacementPrefab();
                    RefreshToolButtons();
                    ApplyLayout();
                    SetStatus(label + " aktiv | Werkzeug-Funktion wird im Studio-Kontext angezeigt.");
                }
            }
        }

        /// <summary>
        /// A static, case-insensitive match against "Build". A null label gives false, because
        /// static String.Equals returns false for null.
        /// </summary>
        private static bool IsBuildToolLabel(string label)
        {
            return String.Equals(label, "Build", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shared entry for the Select and Move modes. Terrain is turned off first, and the label
        /// is forced to "Move" or "Select" to match the mode, so any other label set before this
        /// call is replaced.
        /// </summary>
        private void SetToolMode(StudioSelectionHover.StudioToolMode mode)
        {
            DeactivateTerrainTool();
            StudioSelectionHover.SetToolMode(mode);
            StudioSelectionHover.ClearBuildPlacementPrefab();
            _activeToolLabel = mode == StudioSelectionHover.StudioToolMode.Move ? "Move" : "Select";
            RefreshToolButtons();
            ApplyLayout();
            SetStatus(mode == StudioSelectionHover.StudioToolMode.Move
                ? "Move aktiv | 4 Punkt-Snap | Source-Punkt wählen → Ziel-Punkt wählen | LMB OK | RMB/Esc zurück"
                : "Select aktiv | Klick/Drag zum Auswählen");
        }

        /// <summary>
        /// A button counts as active when its GameObject name equals "Tool_" plus the active label,
        /// ignoring case. For example, the label "Rotate" lights the button named "Tool_Rotate".
        /// Null entries in _toolButtons are skipped.
        /// </summary>
        private void RefreshToolButtons()
        {
            for (int i = 0; i < _toolButtons.Count; i++)
            {
                Button button = _toolButtons[i];
                if (button == null)
                {
                    continue;
                }

                bool active = String.Equals(button.gameObject.name, "Tool_" + _activeToolLabel, StringComparison.OrdinalIgnoreCase);
                SetToolButtonActive(button, active);
            }

            // Panel visibility follows the same label, so it is refreshed together with the
            // buttons.
            RefreshContextPanels();
        }

        /// <summary>
        /// At most one tool context panel is shown at a time, chosen by _activeToolLabel. Move also
        /// shows _moveSettingsPanel, and the generic tools panel is shown only when the label
        /// matches no known tool. Each panel may be null and is then skipped.
        /// </summary>
        private void RefreshContextPanels()
        {
            bool selectActive = String.Equals(_activeToolLabel, "Select", StringComparison.OrdinalIgnoreCase);
            bool moveActive = String.Equals(_activeToolLabel, "Move", StringComparison.OrdinalIgnoreCase);
            bool rotateActive = String.Equals(_activeToolLabel, "Rotate", StringComparison.OrdinalIgnoreCase);
            bool extrudeActive = String.Equals(_activeToolLabel, "Extrude", StringComparison.OrdinalIgnoreCase);
            bool blueprintActive = String.Equals(_activeToolLabel, "Blueprint erstellen", StringComparison.OrdinalIgnoreCase)
                || String.Equals(_activeToolLabel, "Blueprints", StringComparison.OrdinalIgnoreCase);
            bool vegetationActive = IsVegetationToolLabel(_activeToolLabel);
            bool terrainActive = IsTerrainToolLabel(_activeToolLabel);
            // Build counts as active only when the label is "Build" and none of the other tool
            // checks matched.
            bool buildActive = !selectActive && !moveActive && !rotateActive && !extrudeActive && !blueprintActive
                && !vegetationActive && !terrainActive && IsBuildToolLabel(_activeToolLabel);

            if (_mainToolsPanel != null)
            {
                _mainToolsPanel.SetActive(!selectActive && !moveActive && !rotateActive && !extrudeActive && !buildActive
                    && !blueprintActive && !vegetationActive && !terrainActive);
            }

            if (_selectContextPanel != null)
            {
                _selectContextPanel.SetActive(selectActive);
            }

            if (_moveContextPanel != null)
            {
                _moveContextPanel.SetActive(moveActive);
            }

            if (_rotateContextPanel != null)
            {
                _rotateContextPanel.SetActive(rotateActive);
            }

            if (_extrudeContextPanel != null)
            {
                _extrudeContextPanel.SetActive(extrudeActive);
            }

            if (_moveSettingsPanel != null)
            {
                _moveSettingsPanel.SetActive(moveActive);
            }

            if (_buildContextPanel != null)
            {
                _buildContextPanel.SetActive(buildActive);
            }

            if (_vegetationContextPanel != null)
            {
                _vegetationContextPanel.SetActive(vegetationActive);
            }

            if (_terrainContextPanel != null)
            {
                _terrainContextPanel.SetActive(terrainActive);
            }

            if (_blueprintContextPanel != null)
            {
                _blueprintContextPanel.SetActive(blueprintActive);
            }

            // After visibility changes, the title and the selection toggle texts are refreshed so
            // that newly shown panels display current values.
            RefreshLeftDockTitle();
            RefreshBlueprintContextMode();
            RefreshDragSelectionThroughDepthToggleText();
            RefreshFourPointSelectionToggleText();
            RefreshConnectedSnapSelectionToggleText();
            RefreshPolygonSelectionPointCountText();
        }

        /// <summary>
        /// The checks run in a fixed order, with Build tested before vegetation and terrain. Any
        /// unmatched label, including an empty one, shows "TOOLS".
        /// </summary>
        private void RefreshLeftDockTitle()
        {
            if (_leftDockTitleText == null)
            {
                return;
            }

            if (String.Equals(_activeToolLabel, "Select", StringComparison.OrdinalIgnoreCase))
            {
                _leftDockTitleText.text = "SELECT";
            }
            else if (String.Equals(_activeToolLabel, "Move", StringComparison.OrdinalIgnoreCase))
            {
                _leftDockTitleText.text = "MOVE";
            }
            else if (String.Equals(_activeToolLabel, "Rotate", StringComparison.OrdinalIgnoreCase))
            {
                _leftDockTitleText.text = "ROTATE";
            }
            else if (String.Equals(_activeToolLabel, "Extrude", StringComparison.OrdinalIgnoreCase))
            {
                _leftDockTitleText.text = "EXTRUDE";
            }
            else if (IsBuildToolLabel(_activeToolLabel))
            {
                _leftDockTitleText.text = "BUILD";
            }
            else if (IsVegetationToolLabel(_activeToolLabel))
            {
                _leftDockTitleText.text = "VEGETATION";
            }
            else if (IsTerrainToolLabel(_activeToolLabel))
            {
                _leftDockTitleText.text = "TERRAIN";
            }
            else if (String.Equals(_activeToolLabel, "Blueprint erstellen", StringComparison.OrdinalIgnoreCase))
            {
                _leftDockTitleText.text = "BLUEPRINT ERSTELLEN";
            }
            else if (String.Equals(_activeToolLabel, "Blueprints", StringComparison.OrdinalIgnoreCase))
            {
                _leftDockTitleText.text = "BLUEPRINT-BIBLIOTHEK";
            }
            else
            {
                _leftDockTitleText.text = "TOOLS";
            }
        }

        /// <summary>
        /// Tints both the button's own Image and its parent's Image. The active color is
        /// StudioBlueSoft, and the inactive color is fully transparent (alpha 0), so inactive
        /// buttons show no background at all.
        /// </summary>
        private static void SetToolButtonActive(Button button, bool active)
        {
            if (button == null)
            {
                return;
            }

            Image buttonImage = button.GetComponent<Image>();
            if (buttonImage != null)
            {
                buttonImage.color = active ? StudioBlueSoft : new Color(0f, 0f, 0f, 0f);
            }

            Transform item = button.transform.parent;
            if (item != null)
            {
                Image itemImage = item.GetComponent<Image>();
                if (itemImage != null)
                {
                    itemImage.color = active ? StudioBlueSoft : new Color(0f, 0f, 0f, 0f);
                }
            }
        }

        /// <summary>
        /// Exactly one of the two buttons is interactable at a time: Pause while time runs, Play
        /// while it is paused.
        /// </summary>
        private void RefreshWorldTimeControls()
        {
            bool paused = StudioSelectionHover.WorldTimePaused;

            if (_worldTimeStateText != null)
            {
                _worldTimeStateText.text = paused ? "Weltzeit angehalten" : "Weltzeit laeuft";
            }

            if (_worldTimePauseButton != null)
            {
                _worldTimePauseButton.interactable = !paused;
            }

            if (_worldTimePlayButton != null)
            {
                _worldTimePlayButton.interactable = paused;
            }
        }

        /// <summary>
        /// Copies every move, rotate, time and weather setting from StudioSelectionHover into its
        /// text or slider. The source-snap grid is refreshed only while it is visible and relevant.
        /// </summary>
        private void RefreshMoveSettingsText()
        {
            RefreshWorldTimeControls();

            if (_moveSnapValueText != null)
            {
                _moveSnapValueText.text = StudioSelectionHover.MoveSnapToObject ? "AN" : "AUS";
            }

            // Enabled axes are joined in X, Y, Z order. For example, X and Z on gives "XZ", and
            // none on gives "-".
            if (_moveSnapAxesValueText != null)
            {
                string axes = String.Empty;
                if (StudioSelectionHover.MoveSnapAxisX)
                {
                    axes += "X";
                }
                if (StudioSelectionHover.MoveSnapAxisY)
                {
                    axes += "Y";
                }
                if (StudioSelectionHover.MoveSnapAxisZ)
                {
                    axes += "Z";
                }

                _moveSnapAxesValueText.text = String.IsNullOrEmpty(axes) ? "-" : axes;
            }

            if (_moveFreeValueText != null)
            {
                _moveFreeValueText.text = StudioSelectionHover.MoveFreePlacement ? "AN" : "AUS";
            }

            if (_pasteLocationValueText != null)
            {
                _pasteLocationValueText.text = StudioSelectionHover.PasteLocationLabel;
            }

            // A step within 0.001 of a whole number is shown without decimals. For example,
            // 15.0004 shows "15°" while 7.5 shows "7.5°" (the separator depends on the current
            // culture).
            if (_rotationStepValueText != null)
            {
                float step = StudioSelectionHover.RotationStepDegrees;
                bool whole = Mathf.Abs(step - Mathf.Round(step)) < 0.001f;
                _rotationStepValueText.text = step.ToString(whole ? "0" : "0.0") + "°";
            }

            if (_rotationPanelStepValueText != null)
            {
                float step = StudioSelectionHover.RotationStepDegrees;
                bool wholePanel = Mathf.Abs(step - Mathf.Round(step)) < 0.001f;
                _rotationPanelStepValueText.text = step.ToString(wholePanel ? "0" : "0.0") + "°";
            }

            // The flag is true only while the two slider values below are being assigned and is
            // reset right after.
            _updatingRotationStepSliders = true;
            // The step is rounded to a whole degree and clamped to 1..360 for the sliders. For
            // example, 7.4 gives 7, 0.2 gives 1 and 400 gives 360.
            float rotationStepSliderValue = Mathf.Clamp(Mathf.RoundToInt(StudioSelectionHover.RotationStepDegrees), 1, 360);
            if (_rotationStepSlider != null)
            {
                _rotationStepSlider.value = rotationStepSliderValue;
            }

            if (_rotationPanelStepSlider != null)
            {
                _rotationPanelStepSlider.value = rotationStepSliderValue;
            }
            _updatingRotationStepSliders = false;

            if (_rotationWheelValueText != null)
            {
                _rotationWheelValueText.text = StudioSelectionHover.RotationWheelEnabled ? "AN" : "AUS";
            }

            if (_rotationGizmoValueText != null)
            {
                _rotationGizmoValueText.text = StudioSelectionHover.RotationGizmoEnabled ? "AN" : "AUS";
            }

            if (_rotationDragSnapValueText != null)
            {
                _rotationDragSnapValueText.text = StudioSelectionHover.RotationDragSnapToStep ? "AN" : "AUS";
            }

            if (_editorTimeValueText != null)
            {
                _editorTimeValueText.text = StudioSelectionHover.EditorTimeLabel;
            }

            if (_editorWeatherValueText != null)
            {
                _editorWeatherValueText.text = StudioSelectionHover.EditorWeatherLabel;
            }

            RefreshRealGameLookText();
            ApplyRealGameLookVisuals();

            if (_moveSnapPointNumbersValueText != null)
            {
                _moveSnapPointNumbersValueText.text = _moveSnapPointNumbersVisible ? "AN" : "AUS";
            }

            // When the grid is not refreshed, the stored signature is cleared. The next time it
            // becomes eligible, it rebuilds even if the snap data has not changed.
            if (ShouldRefreshMoveSourceSnapButtons())
            {
                RefreshMoveSourceSnapButtons();
            }
            else if (!String.IsNullOrEmpty(_moveSourceSnapLastSignature))
            {
                _moveSourceSnapLastSignature = String.Empty;
            }
        }

        /// <summary>
        /// The grid must exist and be active in the hierarchy. After that, any one of these is
        /// enough: the Move label, the hover's Move mode, or an active paste placement preview.
        /// </summary>
        private bool ShouldRefreshMoveSourceSnapButtons()
        {
            if (_moveSourceSnapGridRoot == null || !_moveSourceSnapGridRoot.gameObject.activeInHierarchy)
            {
                return false;
            }

            if (String.Equals(_activeToolLabel, "Move", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (StudioSelectionHover.ToolMode == StudioSelectionHover.StudioToolMode.Move)
            {
                return true;
            }

            if (StudioSelectionHover.IsPastePlacementPreviewActive)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Both signatures are cleared and the marker refresh time is set to 0, so the next refresh
        /// pass does not skip on cached state after the toggle.
        /// </summary>
        private void ToggleMoveSnapPointNumbers()
        {
            _moveSnapPointNumbersVisible = !_moveSnapPointNumbersVisible;
            _moveSourceSnapLastSignature = String.Empty;
            _snapPointMarkerLastSignature = String.Empty;
            _nextSnapPointMarkerRefreshTime = 0f;
            RefreshMoveSettingsText();
            if (!_moveSnapPointNumbersVisible)
            {
                HideSnapPointMarkers();
            }

            SetStatus(_moveSnapPointNumbersVisible
                ? "Move: Snap-Punkt-Zahlen inklusive Kästchen im Viewport eingeschaltet."
                : "Move: Snap-Punkt-Zahlen inklusive Kästchen im Viewport ausgeschaltet.");
        }

        /// <summary>
        /// Shows at most 15 snap-point buttons in a window centred on the active point where
        /// possible. Buttons are only destroyed and recreated when the hover's UI signature for
        /// that window or the number-visibility flag changes.
        /// </summary>
        private void RefreshMoveSourceSnapButtons()
        {
            if (_moveSourceSnapGridRoot == null)
            {
                return;
            }

            int sourceCount = StudioSelectionHover.MoveSourceSnapCount;
            int activeIndex = StudioSelectionHover.MoveSourceSnapActiveIndex;
            int visibleCount = Mathf.Min(sourceCount, 15);
            // For example, with 40 points and active index 30: start = clamp(30 - 7, 0, 25) = 23,
            // showing points 24 to 38. With active index 38, start is clamped to 25, showing
            // points 26 to 40. With index -1 (Auto), start is 0.
            int windowStart = Mathf.Clamp(activeIndex - visibleCount / 2, 0, Mathf.Max(0, sourceCount - visibleCount));

            string snapUiSignature = StudioSelectionHover.GetMoveSourceSnapUiSignature(windowStart, visibleCount);

            // The visibility flag is part of the signature, so toggling the numbers also forces a
            // rebuild.
            string signature = snapUiSignature + ":" + (_moveSnapPointNumbersVisible ? "N" : "n");
            if (String.Equals(signature, _moveSourceSnapLastSignature, StringComparison.Ordinal))
            {
                return;
            }

            _moveSourceSnapLastSignature = signature;
            ClearChildren(_moveSourceSnapGridRoot);

            if (_moveSourceSnapStatusText != null)
            {
                if (sourceCount <= 0)
                {
                    _moveSourceSnapStatusText.text = "Wähle ein Objekt oder starte Move-G: dann erscheinen die Source-Snap-Punkte hier.";
                }
                else
                {
                    // A negative active index means no point is picked, which is shown as "Auto".
                    // Otherwise the point number is shown 1-based together with the total.
                    string mode = activeIndex < 0 ? "Auto" : "Punkt " + (activeIndex + 1).ToString() + " von " + sourceCount.ToString("N0");
                    _moveSourceSnapStatusText.text = mode + " · Q/E wechseln\nValheim-Reihenfolge; orange = aktiv";
                }
            }

            // With no source points, only the status text is updated and the grid is left empty.
            if (sourceCount <= 0)
            {
                return;
            }

            int columns = 3;
            float step = 63f;
            float rowStep = 22f;
            for (int absoluteIndex = windowStart; absoluteIndex < windowStart + visibleCount; absoluteIndex++)
            {
                bool active = absoluteIndex == activeIndex;
                Color fill = active ? StudioOrange : StudioTile;
                string shortLabel = StudioSelectionHover.GetMoveSourceSnapShortLabel(absoluteIndex);
                string label = (active ? "● " : "○ ") + (absoluteIndex + 1).ToString();
                Button button = StudioUIFactory.CreateButton("MoveSourceSnapBtn" + absoluteIndex.ToString(), _moveSourceSnapGridRoot, label, 8, fill, active ? Color.black : StudioPalette.Text);
                // The loop variable is copied into a fresh local. Without the copy, every lambda
                // would share the single for-loop variable and select whatever value it had when
                // the loop ended.
                int captured = absoluteIndex;
                button.onClick.AddListener(() =>
                {
                    StudioSelectionHover.SetMoveSourceSnapForUi(captured);
                    // After a click, the signature is cleared so the grid rebuilds with the new
                    // active point highlighted.
                    _moveSourceSnapLastSignature = String.Empty;
                    RefreshMoveSettingsText();
                });

                // Layout uses 3 columns, each 63 wide, with rows 22 high. For example, window
                // position 7 lands in column 1, row 2: x = 69, y = 50, size 60 by 20.
                int visibleIndex = absoluteIndex - windowStart;
                int column = visibleIndex % columns;
                int row = visibleIndex / columns;
                RectTransform rect = button.GetComponent<RectTransform>();
                StudioUIFactory.SetTopLeft(rect, 6f + column * step, 6f + row * rowStep, step - 3f, rowStep - 2f);
            }
        }

        /// <summary>
        /// Picks the preview image in this order: the prefab sprite for the label; in Vegetation
        /// mode, the nature sprite and then a generated nature texture; and finally the passed
        /// texture. An empty label skips all lookups and uses the passed texture directly.
        /// </summary>
        private void SetPreviewTexture(Texture texture, string label)
        {
            Texture resolvedTexture = null;
            Rect resolvedUv = new Rect(0f, 0f, 1f, 1f);

            if (!String.IsNullOrEmpty(label))
            {
                Sprite pieceSprite = StudioSelectionHover.GetPrefabPreviewSprite(label);
                if (pieceSprite == null && _materialBrowserMode == MaterialBrowserMode.Vegetation)
                {
                    pieceSprite = StudioSelectionHover.GetNaturePreviewSprite(label);
                }

                if (pieceSprite != null && pieceSprite.texture != null)
                {
                    resolvedTexture = pieceSprite.texture;
                    // A sprite can cover only part of its texture, so its UV sub-rect is applied.
                    // Generated or passed textures use the full 0..1 rect.
                    resolvedUv = GetSpriteUvRect(pieceSprite);
                }
            }

            if (resolvedTexture == null && _materialBrowserMode == MaterialBrowserMode.Vegetation && !String.IsNullOrEmpty(label))
            {
                Texture2D generatedVegetation = StudioSelectionHover.GetOrCreateNaturePreviewTexture(label);
                if (generatedVegetation != null)
                {
                    resolvedTexture = generatedVegetation;
                    resolvedUv = new Rect(0f, 0f, 1f, 1f);
                }
            }

            if (resolvedTexture == null)
            {
                resolvedTexture = texture;
            }

            if (_piecePreviewImage != null)
            {
                _piecePreviewImage.texture = resolvedTexture;
                _piecePreviewImage.uvRect = resolvedUv;
                // Without a texture, the image is filled with a dark grey, and the fallback text
                // below is shown instead.
                _piecePreviewImage.color = resolvedTexture != null ? Color.white : new Color(0.12f, 0.16f, 0.19f, 1f);
            }

            if (_piecePreviewFallbackText != null)
            {
                bool showFallback = resolvedTexture == null;
                _piecePreviewFallbackText.gameObject.SetActive(showFallback);
                if (showFallback)
                {
                    _piecePreviewFallbackText.text = BuildPreviewFallbackText(label);
                }
            }

            if (_piecePreviewLabel != null)
            {
                _piecePreviewLabel.text = String.IsNullOrEmpty(label) ? "Kein Bauteil" : label;
            }
        }

        /// <summary>
        /// Placeholder labels give a fixed "no piece" text. Otherwise the thumb label is built from
        /// the full cleaned name, and the name itself is cut to 18 characters plus "…". For
        /// example, a 25-character name keeps only its first 18 characters.
        /// </summary>
        private static string BuildPreviewFallbackText(string label)
        {
            string cleanLabel = CleanPieceDisplayName(label);
            if (String.IsNullOrEmpty(cleanLabel) || cleanLabel == "Object" || cleanLabel == "Kein Bauteil")
            {
                return "PREVIEW\nKein Bauteil";
            }

            string thumbLabel = GetMaterialThumbLabel(cleanLabel);
            if (cleanLabel.Length > 18)
            {
                cleanLabel = cleanLabel.Substring(0, 18) + "…";
            }

            return thumbLabel + "\n" + cleanLabel;
        }

        private Text AddPropertyLabel(Transform body, string label, string value, float y)
        {
            return AddPropertyLabel(body, label, value, y, 22f);
        }

        /// <summary>
        /// Creates a muted label at x 12 (88 wide) and a value text at x 104 that fills the rest of
        /// the right dock. The value text is returned so the caller can update it later.
        /// </summary>
        private Text AddPropertyLabel(Transform body, string label, string value, float y, float height)
        {
            Text labelText = StudioUIFactory.CreateText("Prop_" + label, body, label, 14, StudioPalette.MutedText, TextAnchor.UpperLeft);
            StudioUIFactory.SetTopLeft(labelText.rectTransform, 12f, y, 88f, height);

            Text valueText = StudioUIFactory.CreateText("PropValue_" + label, body, value, 14, StudioPalette.Text, TextAnchor.UpperLeft);
            StudioUIFactory.SetTopLeft(valueText.rectTransform, 104f, y, RightDockWidth - 118f, height);
            return valueText;
        }

        /// <summary>
        /// The usable width is taken from the first source that is wider than 32: the scroll
        /// viewport, then the bottom dock minus 28. Failing both, it is estimated from the screen
        /// width minus the docks that are shown, with a floor of 420.
        /// </summary>
        private int GetMaterialTileColumns(float tileWidth, float gap)
        {
            float usableWidth = 0f;
            if (_materialScrollViewportRect != null)
            {
                usableWidth = _materialScrollViewportRect.rect.width;
            }

            if (usableWidth <= 32f && _bottomDock != null)
            {
                RectTransform dockRect = _bottomDock.GetComponent<RectTransform>();
                if (dockRect != null)
                {
                    usableWidth = dockRect.rect.width - 28f;
                }
            }

            if (usableWidth <= 32f)
            {
                float leftWidth = GetCurrentLeftDockWidth();
                float left = _showTools ? leftWidth + DockMargin : DockMargin;
                float overview = _showOverview ? 340f : 0f;
                float inspector = _showInspector ? RightDockWidth + DockMargin : 0f;
                float rightReserve = overview + inspector + DockMargin;
                usableWidth = Mathf.Max(420f, Screen.width - left - rightReserve - 40f);
            }

            // Columns equal floor((width - 36 + gap) / (tile + gap)), clamped to
            // 3..48. For example a width of 800 with tile 124 and gap 8
            // gives 5.
            return Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(180f, usableWidth) - 36f + gap) / (tileWidth + gap)), 3, 48);
        }

        /// <summary>
        /// Sizes the scroll content to fit every tile row. For example, 23 entries in 5 columns
        /// makes 5 rows: 6 + 5 × 108 + 14 = 560. Zero entries still counts as one row.
        /// </summary>
        private void UpdateMaterialBrowserContentSize(int entryCount)
        {
            if (_materialTileContentRect == null)
            {
                return;
            }

            float tileWidth = 124f;
            float gap = 10f;
            float tileHeight = 100f;
            int columns = GetMaterialTileColumns(tileWidth, gap);
            int rows = Mathf.Max(1, Mathf.CeilToInt((float)entryCount / Mathf.Max(1, columns)));
            float contentHeight = 6f + rows * (tileHeight + 8f) + 14f;

            float viewportHeight = _materialScrollViewportRect != null ? _materialScrollViewportRect.rect.height : 0f;
            // The content is always kept at least one unit taller than the viewport. For example,
            // a viewport of 600 raises 560 to 601.
            contentHeight = Mathf.Max(contentHeight, viewportHeight + 1f);
            _materialTileContentRect.sizeDelta = new Vector2(0f, contentHeight);
        }

        /// <summary>
        /// Rebuilds the tiles only while the browser is shown for Build or vegetation and the
        /// viewport is wider than 32. A negative stored width means the grid has not been built
        /// yet.
        /// </summary>
        private void RebuildMaterialGridIfWidthChanged()
        {
            if (_materialScrollViewportRect == null || _materialTileLayer == null)
            {
                return;
            }

            if (_showBrowser && (IsBuildToolLabel(_activeToolLabel) || IsVegetationToolLabel(_activeToolLabel)))
            {
                float viewportWidth = _materialScrollViewportRect.rect.width;
                if (viewportWidth <= 32f)
                {
                    return;
                }

                if (_lastMaterialBrowserGridWidth < 0f)
                {
                    _lastMaterialBrowserGridWidth = viewportWidth;
                    BuildMaterialTilesForActiveCategory();
                }
                else if (Mathf.Abs(viewportWidth - _lastMaterialBrowserGridWidth) > 18f)
                {
                    _lastMaterialBrowserGridWidth = viewportWidth;
                    BuildMaterialTilesForActiveCategory();
                }
            }
        }
    }
}
