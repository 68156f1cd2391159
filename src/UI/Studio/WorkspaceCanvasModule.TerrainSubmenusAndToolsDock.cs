/*
 * Builds the left Tools dock and keeps the terrain tool panels in step with the
 * StudioTerrainEditor singleton. RefreshTerrainSettingsText reads the editor's current state and
 * writes it into sliders, value labels, panel visibility, shape and mode button highlights and
 * grid toggle labels. The precision and surface submenus are built on demand as full-size panels
 * held in _terrainSubmenuPanel. CloseTerrainSubmenu destroys the open submenu and refreshes the
 * main terrain panel. BuildToolsDock stacks the tool buttons from the top using a running y
 * offset, then builds every tool's context panel and refreshes the button and move-settings text.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimAxiom.Studio.Selection;
using ValheimAxiom.Studio.Terrain;

namespace ValheimAxiom.UI.Studio
{
    public sealed partial class WorkspaceCanvasModule
    {
        private void RefreshTerrainSettingsText()
        {
            StudioTerrainEditor terrain = StudioTerrainEditor.Instance;
            // With no editor the mode falls back to Smooth, so the brush panel shows, the dig
            // panel hides and the Smooth mode button is highlighted. The slider and value rows
            // below stay as they were.
            StudioTerrainBrushMode mode = terrain != null ? terrain.Mode : StudioTerrainBrushMode.Smooth;
            if (_terrainModeValueText != null)
            {
                _terrainModeValueText.text =
                    "Aktiv: " + StudioTerrainEditor.ModeLabel(mode);
            }
            // The flag is true only while slider values are assigned and is cleared before the
            // texts are written. Unity's Slider.value setter raises onValueChanged when the value
            // changes, so handlers that check the flag can tell these writes apart from user
            // drags.
            _updatingTerrainInputs = true;
            if (_terrainRadiusSlider != null && terrain != null)
            {
                _terrainRadiusSlider.value = terrain.Radius;
            }
            if (_terrainDigRadiusSlider != null && terrain != null)
            {
                // The dig radius slider and the brush radius slider both mirror terrain.Radius, so
                // the two always show the same radius.
                _terrainDigRadiusSlider.value = terrain.Radius;
            }
            if (_terrainRiseSlider != null && terrain != null)
            {
                _terrainRiseSlider.value = terrain.RiseAmount;
            }
            if (_terrainLowerSlider != null && terrain != null)
            {
                _terrainLowerSlider.value = terrain.LowerAmount;
            }
            if (_terrainDigDepthSlider != null && terrain != null)
            {
                _terrainDigDepthSlider.value = terrain.DigDepth;
            }
            if (_terrainDigWidthSlider != null && terrain != null)
            {
                _terrainDigWidthSlider.value = terrain.DigWidth;
            }
            if (_terrainGridCellSizeSlider != null && terrain != null)
            {
                _terrainGridCellSizeSlider.value = terrain.GridCellSize;
            }
            if (_terrainGridExtentSlider != null && terrain != null)
            {
                _terrainGridExtentSlider.value = terrain.GridExtent;
            }
            if (_terrainGridAlphaSlider != null && terrain != null)
            {
                // The grid alpha slider is driven only by the alpha channel of GridColor.
                _terrainGridAlphaSlider.value = terrain.GridColor.a;
            }
            _updatingTerrainInputs = false;
            // Value texts use one decimal place plus " m", so a radius of 3 reads "3.0 m". The
            // grid extent below uses "0", so 25.6 reads "26 m".
            if (_terrainRadiusValueText != null && terrain != null)
            {
                _terrainRadiusValueText.text =
                    terrain.Radius.ToString("0.0") + " m";
            }
            if (_terrainDigRadiusValueText != null && terrain != null)
            {
                _terrainDigRadiusValueText.text =
                    terrain.Radius.ToString("0.0") + " m";
            }
            if (_terrainRiseValueText != null && terrain != null)
            {
                _terrainRiseValueText.text =
                    terrain.RiseAmount.ToString("0.0") + " m";
            }
            if (_terrainLowerValueText != null && terrain != null)
            {
                _terrainLowerValueText.text =
                    terrain.LowerAmount.ToString("0.0") + " m";
            }
            if (_terrainDigDepthValueText != null && terrain != null)
            {
                _terrainDigDepthValueText.text =
                    terrain.DigDepth.ToString("0.0") + " m";
            }
            if (_terrainDigWidthValueText != null && terrain != null)
            {
                _terrainDigWidthValueText.text =
                    terrain.DigWidth.ToString("0.0") + " m";
            }
            if (_terrainGridCellSizeValueText != null && terrain != null)
            {
                _terrainGridCellSizeValueText.text =
                    terrain.GridCellSize.ToString("0.0") + " m";
            }
            if (_terrainGridExtentValueText != null && terrain != null)
            {
                _terrainGridExtentValueText.text =
                    terrain.GridExtent.ToString("0") + " m";
            }
            // The brush and dig panels are mutually exclusive and are chosen only by whether the
            // mode is Dig.
            if (_terrainBrushSettingsPanel != null)
            {
                _terrainBrushSettingsPanel.SetActive(
                    mode != StudioTerrainBrushMode.Dig);
            }
            if (_terrainDigSettingsPanel != null)
            {
                _terrainDigSettingsPanel.SetActive(
                    mode == StudioTerrainBrushMode.Dig);
            }
            StudioTerrainBrushShape activeShape = terrain != null
                ? terrain.BrushShape
                : StudioTerrainBrushShape.Circle;
            // The circular radius row shows only for Dig with a Circle shape, and the width row
            // takes its place otherwise. Outside Dig mode the width row is switched on, but it
            // stays unseen because its whole panel is hidden.
            bool showCircleRadius =
                mode == StudioTerrainBrushMode.Dig &&
                activeShape == StudioTerrainBrushShape.Circle;
            if (_terrainDigRadiusValueText != null)
            {
                _terrainDigRadiusValueText.gameObject.SetActive(showCircleRadius);
            }
            if (_terrainDigRadiusLabel != null)
            {
                _terrainDigRadiusLabel.gameObject.SetActive(showCircleRadius);
            }
            if (_terrainDigRadiusSlider != null)
            {
                _terrainDigRadiusSlider.gameObject.SetActive(showCircleRadius);
            }
            SetTerrainDigRowActive(
                _terrainDigWidthLabel,
                _terrainDigWidthValueText,
                _terrainDigWidthSlider,
                !showCircleRadius);
            // Both colour previews show the full grid colour, alpha included, and they are left
            // untouched when there is no editor.
            if (terrain != null)
            {
                if (_terrainGridColorPreview != null)
                {
                    _terrainGridColorPreview.color = terrain.GridColor;
                }
                if (_terrainColorPickerPreview != null)
                {
                    _terrainColorPickerPreview.color = terrain.GridColor;
                }
            }
            // The dig depth row is placed again on every refresh at a fixed y of 86. The label
            // sits at x 18 and is 100 wide. The value text starts at 118 and spans LeftDockWidth -
            // 136, so its right edge is LeftDockWidth - 18. The slider sits 22 lower with width
            // LeftDockWidth - 36, leaving an 18 margin on each side.
            if (_terrainDigDepthLabel != null &&
                _terrainDigDepthValueText != null &&
                _terrainDigDepthSlider != null)
            {
                float digDepthRowY = 86f;
                StudioUIFactory.SetTopLeft(
                    _terrainDigDepthLabel.rectTransform,
                    18f,
                    digDepthRowY,
                    100f,
                    20f);
                StudioUIFactory.SetTopLeft(
                    _terrainDigDepthValueText.rectTransform,
                    118f,
                    digDepthRowY,
                    LeftDockWidth - 136f,
                    20f);
                StudioUIFactory.SetTopLeft(
                    _terrainDigDepthSlider.GetComponent<RectTransform>(),
                    18f,
                    digDepthRowY + 22f,
                    LeftDockWidth - 36f,
                    12f);
            }
            // Index 0 stands for Circle and index 1 for Square. Buttons at any other index never
            // get the highlight, and null slots are skipped.
            for (int i = 0; i < _terrainShapeButtons.Length; i++)
            {
                Button shapeButton = _terrainShapeButtons[i];
                if (shapeButton == null)
                {
                    continue;
                }
                bool active =
                    (i == 0 && activeShape == StudioTerrainBrushShape.Circle) ||
                    (i == 1 && activeShape == StudioTerrainBrushShape.Square);
                Image shapeImage = shapeButton.GetComponent<Image>();
                if (shapeImage != null)
                {
                    shapeImage.color = active ? StudioOrange : StudioTile;
                }
            }
            // The dig panel's shape buttons follow the same index rule, so both button sets always
            // mark the one shared BrushShape.
            for (int i = 0; i < _terrainDigShapeButtons.Length; i++)
            {
                Button shapeButton = _terrainDigShapeButtons[i];
                if (shapeButton == null)
                {
                    continue;
                }
                bool active =
                    (i == 0 && activeShape == StudioTerrainBrushShape.Circle) ||
                    (i == 1 && activeShape == StudioTerrainBrushShape.Square);
                Image shapeImage = shapeButton.GetComponent<Image>();
                if (shapeImage != null)
                {
                    shapeImage.color = active ? StudioOrange : StudioTile;
                }
            }
            // With no editor gridVisible is false, so both grid buttons read "Grid: AUS" in the
            // tile colour.
            bool gridVisible = terrain != null && terrain.GridVisible;
            SetTerrainButtonLabel(
                _terrainGridToggleButton,
                gridVisible ? "Grid: AN" : "Grid: AUS");
            SetTerrainButtonLabel(
                _terrainGridSettingsVisibilityButton,
                gridVisible ? "Grid: AN" : "Grid: AUS");
            if (_terrainGridToggleButton != null)
            {
                Image gridImage = _terrainGridToggleButton.GetComponent<Image>();
                if (gridImage != null)
                {
                    gridImage.color = gridVisible ? StudioOrange : StudioTile;
                }
            }
            if (_terrainGridSettingsVisibilityButton != null)
            {
                Image gridImage =
                    _terrainGridSettingsVisibilityButton.GetComponent<Image>();
                if (gridImage != null)
                {
                    gridImage.color = gridVisible
                        ? StudioOrange
                        : StudioTile;
                }
            }
            // This list is matched to _terrainModeButtons by index, so its order must follow the
            // order of the buttons. A button is highlighted when its entry equals ModeLabel(mode),
            // ignoring case. If ModeLabel returns a label that matches no entry, no mode button is
            // highlighted.
            string[] modeLabels =
            {
                "Smooth",
                "Rise",
                "Lower",
                "Flatten",
                "Dig"
            };
            for (int i = 0; i < _terrainModeButtons.Length; i++)
            {
                Button button = _terrainModeButtons[i];
                if (button == null)
                {
                    continue;
                }
                bool active = string.Equals(
                    StudioTerrainEditor.ModeLabel(mode),
                    modeLabels[i],
                    System.StringComparison.OrdinalIgnoreCase);
                Image image = button.GetComponent<Image>();
                if (image != null)
                {
                    image.color = active ? StudioOrange : StudioTile;
                }
            }
        }
        /// <summary>
        /// Shows or hides a label, value and slider row as one unit, and skips any part that is
        /// null.
        /// </summary>
        private static void SetTerrainDigRowActive(
            Text label,
            Text value,
            Slider slider,
            bool active)
        {
            if (label != null)
            {
                label.gameObject.SetActive(active);
            }
            if (value != null)
            {
                value.gameObject.SetActive(active);
            }
            if (slider != null)
            {
                slider.gameObject.SetActive(active);
            }
        }
        /// <summary>
        /// Passing true to GetComponentInChildren also searches inactive children, so the label is
        /// found even when its text object is hidden. Only the first Text found is changed, and a
        /// null button does nothing.
        /// </summary>
        private static void SetTerrainButtonLabel(Button button, string label)
        {
            if (button == null)
            {
                return;
            }
            Text text = button.GetComponentInChildren<Text>(true);
            if (text != null)
            {
                text.text = label;
            }
        }
        /// <summary>
        /// Closes at most one thing per call: the open submenu first, otherwise the grid settings
        /// panel. It returns whether anything was closed. Panels are tested with activeInHierarchy,
        /// so a panel that exists but is hidden counts as closed.
        /// </summary>
        private bool CloseTerrainSubmenu()
        {
            if (_terrainSubmenuPanel != null && _terrainSubmenuPanel.activeInHierarchy)
            {
                // Object.Destroy takes effect only at the end of the frame, so the panel is
                // deactivated first to hide it at once. The field is then cleared so the next open
                // builds a new panel.
                _terrainSubmenuPanel.SetActive(false);
                Object.Destroy(_terrainSubmenuPanel);
                _terrainSubmenuPanel = null;
                // Refreshing here lets the main terrain panel show any mode or setting changed
                // while the submenu was open.
                RefreshTerrainSettingsText();
                return true;
            }
            if (_terrainGridSettingsPanel != null &&
                _terrainGridSettingsPanel.activeInHierarchy)
            {
                CloseTerrainGridSettings();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Does nothing without an editor. The handlers below capture this editor instance rather
        /// than reading Instance again when clicked.
        /// </summary>
        private void OpenTerrainPrecision(Transform parent)
        {
            StudioTerrainEditor terrain = StudioTerrainEditor.Instance;
            if (terrain == null)
            {
                return;
            }
            GameObject root = StudioUIFactory.CreateRect(
                "TerrainPrecision",
                parent,
                new Color(0.07f, 0.07f, 0.07f, 1));
            // Keeping the root in _terrainSubmenuPanel lets CloseTerrainSubmenu, and so the back
            // button, find and destroy it.
            _terrainSubmenuPanel = root;
            StudioUIFactory.Stretch(root.GetComponent<RectTransform>(),
                0f, 0f, 0f, 0f);
            Transform panel = root.transform;
            StructuralButton(panel, "< Zurück zum Terrain", 12f).onClick.AddListener(() =>
            {
                CloseTerrainSubmenu();
            });
            StructuralText(
                panel,
                "FEINARBEIT & SICHT",
                54f,
                25f);
            // The four toggle buttons are created with empty captions and placed 40 apart. Their
            // text comes only from refresh.
            Button visibility = StructuralButton(panel, "", 90f);
            Button fine = StructuralButton(panel, "", 130f);
            Button single = StructuralButton(panel, "", 170f);
            Button fixedHeight = StructuralButton(panel, "", 210f);
            // Rewrites all four captions from the editor's current flags. Each toggle handler
            // flips one flag and then calls this, so the caption always matches the state.
            System.Action refresh = () =>
            {
                    visibility
                        .GetComponentInChildren<Text>()
                        .text = "Gebäude ausblenden: " +
                            (terrain.HideBuildings ? "AN" : "AUS");
                    fine
                        .GetComponentInChildren<Text>()
                        .text = "Feinschritte (1/10): " +
                            (terrain.FineControl ? "AN" : "AUS");
                    single
                        .GetComponentInChildren<Text>()
                        .text = "Einzelklick: " +
                            (terrain.SingleClick ? "AN" : "AUS");
                    fixedHeight
                        .GetComponentInChildren<Text>()
                        .text = "Flatten: " +
                            (terrain.FixedFlattenHeight
                                ? "feste Zielhöhe"
                                : "Höhe beim ersten Klick");
                };
            visibility.onClick.AddListener(() =>
            {
                // Building visibility is changed through SetHideBuildings, while the other three
                // toggles assign properties directly.
                terrain.SetHideBuildings(!terrain.HideBuildings);
                refresh();
            });
            fine.onClick.AddListener(() =>
            {
                terrain.FineControl = !terrain.FineControl;
                refresh();
            });
            single.onClick.AddListener(() =>
            {
                terrain.SingleClick = !terrain.SingleClick;
                refresh();
            });
            fixedHeight.onClick.AddListener(() =>
            {
                terrain.FixedFlattenHeight = !terrain.FixedFlattenHeight;
                refresh();
            });
            // The stroke repeat interval can be set from 0.05 to 1 second, starting from the
            // editor's current value.
            BrushSlider(
                panel,
                "Wiederholung (Sekunden)",
                260f,
                0.05f,
                1f,
                terrain.StrokeInterval,
                value =>
                {
                    terrain.StrokeInterval = value;
                });
            // Shows the flatten target height with two decimals, so 12.5 reads "12.50 m".
            Text height = StudioUIFactory.CreateText(
                "FlattenHeight",
                panel,
                terrain.FlattenHeight.ToString("0.00") + " m",
                11,
                StudioPalette.Text,
                TextAnchor.MiddleLeft);
            StudioUIFactory.SetTopLeft(
                height.rectTransform,
                18f,
                340f,
                LeftDockWidth - 36f,
                28f);
            // The text becomes an editable number limited to -1000 to 1000 with 2 decimals and an
            // " m" suffix. The getter and setter go straight to the editor, and the setter also
            // rewrites the text in the same format.
            MakeNumericValueEditable(
                height,
                "FlattenHeightInput",
                -1000f,
                1000f,
                false,
                2,
                " m",
                () => terrain.FlattenHeight,
                value =>
                {
                    terrain.FlattenHeight = value;
                    height.text = value.ToString("0.00") + " m";
                },
                "Flatten-Zielhöhe");
            StructuralText(
                panel,
                "Zielhöhe anklicken und eingeben.\n\n" +
                "Feinschritte: Mausrad sowie Anheben/Absenken mit einem Zehntel der Schrittweite.\n\n" +
                "Einzelklick verhindert wiederholtes Anwenden beim Halten.\n\n" +
                "Gebäude werden nur für die Ansicht ausgeblendet und beim Verlassen des Terrainmodus wieder sichtbar.\n\n" +
                "Das Terrainraster begrenzt die kleinsten bearbeitbaren Flächen.",
                390f,
                240f);
            // Called once here to give the four buttons their first captions.
            refresh();
        }
        /// <summary>
        /// Builds the surface submenu, whose buttons switch the editor to ground-cover modes.
        /// Unlike the precision submenu, it reads StudioTerrainEditor.Instance directly and has no
        /// early return.
        /// </summary>
        private void OpenTerrainSurface(Transform parent)
        {
            GameObject root = StudioUIFactory.CreateRect(
                "TerrainSurface",
                parent,
                new Color(0.07f, 0.07f, 0.07f, 1));
            _terrainSubmenuPanel = root;
            StudioUIFactory.Stretch(
                root.GetComponent<RectTransform>(),
                0f, 0f, 0f, 0f);
            StructuralButton(
                root.transform,
                "< Zurück zum Terrain",
                12f).onClick.AddListener(() =>
            {
                CloseTerrainSubmenu();
            });
            StructuralText(
                root.transform,
                "BODENBELAG & GRAS",
                54f,
                26f);
            // labels and modes are parallel arrays paired by index. The loop runs over
            // labels.Length, so both arrays must stay the same length.
            string[] labels =
            {
                "Gras entfernen",
                "Gras wiederherstellen",
                "Erdweg",
                "Steinpflaster",
                "Kultivierter Boden",
                "Natürlicher Boden"
            };
            StudioTerrainBrushMode[] modes =
            {
                StudioTerrainBrushMode.RemoveGrass,
                StudioTerrainBrushMode.RestoreGrass,
                StudioTerrainBrushMode.DirtPath,
                StudioTerrainBrushMode.StonePath,
                StudioTerrainBrushMode.Cultivate,
                StudioTerrainBrushMode.ResetSurface
            };
            // The first caption comes from ModeLabel. After a click it is replaced with the German
            // button label instead.
            Text active = StudioUIFactory.CreateText(
                "SurfaceActive",
                root.transform,
                "Aktiv: " + StudioTerrainEditor.ModeLabel(
                    StudioTerrainEditor.Instance.Mode),
                10,
                StudioPalette.Text,
                TextAnchor.MiddleLeft);
            StudioUIFactory.SetTopLeft(
                active.rectTransform,
                18f,
                318f,
                LeftDockWidth - 36f,
                22f);
            // Buttons are placed at 94 + i * 38, so the six rows sit at y 94, 132, 170, 208, 246
            // and 284. mode and label are declared inside the loop, so each click handler captures
            // its own pair rather than the shared i.
            for (int i = 0; i < labels.Length; i++)
            {
                StudioTerrainBrushMode mode = modes[i];
                string label = labels[i];
                StructuralButton(
                    root.transform,
                    label,
                    94 + i * 38).onClick.AddListener(() =>
                {
                    // The mode is set through a null-conditional call, so with no editor a click
                    // still updates the status, caption and panel.
                    StudioTerrainEditor.Instance?.SetMode(mode);
                    SetStatus(
                        "Terrain: " + label +
                        " | Nur Bodenbelag, keine Höhenänderung.");
                    active.text = "Aktiv: " + label;
                    // Refreshing the main panel moves its mode highlight and dig or brush panel
                    // visibility to the surface mode just chosen.
                    RefreshTerrainSettingsText();
                });
            }
            StructuralText(
                root.transform,
                "Werkzeug wählen, dann im Viewport malen. Radius und Kreis/Quadrat gelten auch hier.\n\n" +
                "Gras entfernen legt Erdboden wie mit der Harke frei, auch unter Gebäuden. Die Terrainhöhe bleibt unverändert.\n\n" +
                "Wege ändern den Bodenbelag und entfernen Gras.\n\n" +
                "Strg+Z macht den Pinselstrich rückgängig. Gras wiederherstellen setzt den Boden auf natürlichen Bewuchs zurück.",
                340f,
                230f);
        }
        /// <summary>
        /// Creates the Tools dock and looks up its "Body" child. The main tools menu and every tool
        /// context panel are placed under that child.
        /// </summary>
        private void BuildToolsDock()
        {
            _leftDock = CreateDockPanel("Tools", "TOOLS");
            Transform leftBody = _leftDock.transform.Find("Body");

            // The main menu panel is fully transparent and stretched over the whole body, so it
            // adds layout without covering the dock background.
            _mainToolsPanel = StudioUIFactory.CreateRect(
                "ToolsMainMenu",
                leftBody,
                new Color(0.0f, 0.0f, 0.0f, 0.0f));
            StudioUIFactory.Stretch(
                _mainToolsPanel.GetComponent<RectTransform>(),
                0f,
                0f,
                0f,
                0f);

            Transform tools = _mainToolsPanel.transform;

            // y is the running top offset. It grows by 30 after a section header, by 44 between
            // buttons and by 48 after a section's last button, with a divider drawn at y - 12. For
            // example, Select sits at 42, Move at 86, Rotate at 130 and Extrude at 174. Then y
            // becomes 222, with a divider at 210 and the BUILD header at 222, and Build sits at
            // 252.
            float y = 12f;
            AddSection(tools, "SELECTION", y); y += 30f;
            // Only Select passes the extra true argument. It is also the only button kept in a
            // field besides Move.
            _selectToolButton = AddToolButtonAt(
                tools,
                "Select",
                y,
                true);
            _selectToolButton.onClick.AddListener(() =>
            {
                ActivateNamedTool("Select");
            });
            y += 44f;
            _moveToolButton = AddToolButtonAt(
                tools,
                "Move",
                y);
            // Move calls SetToolMode directly with the Move mode, while the other buttons go
            // through ActivateNamedTool with their caption text.
            _moveToolButton.onClick.AddListener(() =>
            {
                SetToolMode(StudioSelectionHover.StudioToolMode.Move);
            });
            y += 44f;
            AddToolButtonAt(tools, "Rotate", y)
                .onClick.AddListener(() =>
                {
                    ActivateNamedTool("Rotate");
                });
            y += 44f;
            AddToolButtonAt(tools, "Extrude", y)
                .onClick.AddListener(() =>
                {
                    ActivateNamedTool("Extrude");
                });
            y += 48f;
            AddDivider(tools, y - 12f);
            AddSection(tools, "BUILD", y); y += 30f;
            AddToolButtonAt(tools, "Build", y)
                .onClick.AddListener(() =>
                {
                    ActivateNamedTool("Build");
                });
            y += 48f;
            AddDivider(tools, y - 12f);
            AddSection(tools, "WORLD", y); y += 30f;
            AddToolButtonAt(tools, "Terrain", y)
                .onClick.AddListener(() =>
                {
                    ActivateNamedTool("Terrain");
                });
            y += 44f;
            AddToolButtonAt(tools, "Vegetation", y)
                .onClick.AddListener(() =>
                {
                    ActivateNamedTool("Vegetation");
                });
            y += 48f;
            AddDivider(tools, y - 12f);
            AddSection(tools, "BLUEPRINT", y); y += 30f;
            AddToolButtonAt(tools, "Blueprint erstellen", y)
                .onClick.AddListener(() =>
                {
                    ActivateNamedTool("Blueprint erstellen");
                });
            y += 44f;
            AddToolButtonAt(tools, "Blueprints", y)
                .onClick.AddListener(() =>
                {
                    ActivateNamedTool("Blueprints");
                });

            // The context panels are built after the main menu, so they become later siblings
            // under the same Body.
            BuildSelectToolContext(leftBody);
            BuildMoveToolContext(leftBody);
            BuildRotateToolContext(leftBody);
            BuildExtrudeToolContext(leftBody);
            BuildBuildToolContext(leftBody);
            BuildVegetationToolContext(leftBody);
            BuildTerrainToolContext(leftBody);
            BuildBlueprintToolContext(leftBody);

            // Both refreshes run only after all buttons and context panels exist.
            RefreshToolButtons();
            RefreshMoveSettingsText();

            // The resize handle is attached to the dock's right edge as the last step of building
            // the dock.
            AddDockSideResizeHandle(
                _leftDock,
                StudioDockResizeEdge.Right);
        }
    }
}
