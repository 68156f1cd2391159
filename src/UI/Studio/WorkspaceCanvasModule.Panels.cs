/*
 * Builds the hidden left-dock context panels for the Select, Move, Rotate and Build tools as part
 * of WorkspaceCanvasModule, plus the handlers for the Build panel's browser-dock and snap toggles.
 * Each builder creates a transparent full-size rect under the given body, adds a back button and
 * the tool's own button, lays out its settings top to bottom with a running y cursor, and
 * deactivates the panel at the end. Most settings live in StudioSelectionHover; the buttons call
 * toggle or setter methods there or on this class, and Refresh methods copy the resulting state
 * back into label text and tile colours. The Text and Button references kept in fields are what
 * those Refresh methods later update.
 */
using ValheimAxiom.Studio.Selection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValheimAxiom.UI.Studio;

public sealed partial class WorkspaceCanvasModule
{
    /// <summary>
    /// Creates the Select tool's context panel under body and leaves it inactive. Every control
    /// sits inside one settings rect of fixed height 690 placed 106 units below the panel top, so
    /// the running y cursor must stay within 690 to keep all controls on the dark backing.
    /// </summary>
    private void BuildSelectToolContext(Transform body)
    {
        // A fully transparent colour is used, so this rect only groups and stretches its children
        // and draws nothing visible.
        _selectContextPanel = StudioUIFactory.CreateRect("SelectToolContext", body, new Color(0f, 0f, 0f, 0f));
        StudioUIFactory.Stretch(_selectContextPanel.GetComponent<RectTransform>());
        Transform parent = _selectContextPanel.transform;

        CreateContextBackButton(parent, "SelectBackToTools");
        // The tool button goes at offset 58 directly under the back button; 106 is where the
        // settings block starts, below both.
        Button selectButton = AddToolButtonAt(parent, "Select", 58f, true);
        selectButton.onClick.AddListener(() =>
        {
            ActivateNamedTool("Select");
        });

        GameObject panel = StudioUIFactory.CreateRect("SelectSettingsPanel", parent, new Color(0.012f, 0.017f, 0.024f, 0.72f));
        StudioUIFactory.SetTopLeft(panel.GetComponent<RectTransform>(), 0f, 106f, LeftDockWidth, 690f);
        Transform panelParent = panel.transform;
        // Each control advances y by its height plus a gap, for example a 28-high toggle adds 36.
        // Changing a control's height without changing its increment makes it overlap the next
        // control.
        float y = 0f;

        AddSection(panelParent, "SELECT SETTINGS", y);
        y += 28f;

        // Toggle buttons are created with empty captions. Their Text children are stored so the
        // Refresh calls at the end of this method can fill in the actual on/off state.
        Button worldSelectionToggle = StudioUIFactory.CreateButton("SelectWorldSelectionToggle", panelParent, string.Empty, 10, StudioTile, StudioPalette.Text);
        StudioUIFactory.SetTopLeft(worldSelectionToggle.GetComponent<RectTransform>(), 18f, y, LeftDockWidth - 36f, 28f);
        _selectWorldSelectionToggleText = worldSelectionToggle.GetComponentInChildren<Text>();
        worldSelectionToggle.onClick.AddListener(ToggleWorldObjectSelection);
        y += 36f;

        Text worldSelectionHint = StudioUIFactory.CreateText("SelectWorldHint", panelParent, "Aus: nur Bauteile/Pieces. An: auch Weltobjekte/Renderer auswählen, verschieben und per Entf löschen.", 8, StudioPalette.MutedText, TextAnchor.UpperLeft);
        worldSelectionHint.horizontalOverflow = HorizontalWrapMode.Wrap;
        // Truncate clips wrapped hint text to the 42-unit box instead of letting it spill over the
        // next button.
        worldSelectionHint.verticalOverflow = VerticalWrapMode.Truncate;
        StudioUIFactory.SetTopLeft(worldSelectionHint.rectTransform, 18f, y, LeftDockWidth - 36f, 42f);
        y += 48f;

        StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("SelectRangeLabel", panelParent, "Auswahl-Reichweite", 10, StudioPalette.MutedText, TextAnchor.MiddleLeft).rectTransform, 18f, y, 150f, 24f);
        // The literal "50 m" is only what shows until RefreshSelectionRangeText runs at the end of
        // this method.
        _selectSelectionRangeValueText = StudioUIFactory.CreateText("SelectRangeValue", panelParent, "50 m", 10, StudioPalette.Text, TextAnchor.MiddleRight);
        StudioUIFactory.SetTopLeft(_selectSelectionRangeValueText.rectTransform, LeftDockWidth - 76f, y, 58f, 24f);
        // Makes the value label editable for a range of 1 to 1000 with 0 decimals and a " m"
        // suffix. The getter reads the current maximum distance from StudioSelectionHover and
        // SetSelectionRangeMeters stores a new one.
        MakeNumericValueEditable(_selectSelectionRangeValueText, "SelectRangeValueInput", 1f, 1000f, true, 0, " m", () => ValheimAxiom.Studio.Selection.StudioSelectionHover.SelectionRangeMaxDistanceMeters, SetSelectionRangeMeters, "Auswahl-Reichweite");
        y += 26f;
        // The slider sits one row below its label, at 13 units high, and y advances 26 to clear
        // it.
        _selectSelectionRangeSlider = CreateSelectionRangeSlider(panelParent, 18f, y, LeftDockWidth - 36f, 13f, "SelectRangeSlider");
        y += 26f;

        Button selectNumbersToggle = StudioUIFactory.CreateButton("SelectSelectionNumbersToggle", panelParent, string.Empty, 10, StudioTile, StudioPalette.Text);
        StudioUIFactory.SetTopLeft(selectNumbersToggle.GetComponent<RectTransform>(), 18f, y, LeftDockWidth - 36f, 26f);
        _selectSelectionNumbersToggleText = selectNumbersToggle.GetComponentInChildren<Text>();
        selectNumbersToggle.onClick.AddListener(ToggleSelectionNumberLabels);
        y += 32f;

        Button throughDepthToggle = StudioUIFactory.CreateButton("SelectThroughDepthToggle", panelParent, string.Empty, 10, StudioTile, StudioPalette.Text);
        StudioUIFactory.SetTopLeft(throughDepthToggle.GetComponent<RectTransform>(), 18f, y, LeftDockWidth - 36f, 26f);
        _selectThroughDepthToggleText = throughDepthToggle.GetComponentInChildren<Text>();
        throughDepthToggle.onClick.AddListener(ToggleDragSelectionThroughDepth);
        y += 32f;

        Text throughDepthHint = StudioUIFactory.CreateText("SelectThroughDepthHint", panelParent, "An: Drag-Auswahl nimmt alle Objekte im Rechteck mit, auch verdeckte/dahinterliegende. Bei Weltobjekte AUS werden trotzdem nur echte Bauteile/Pieces gewählt.", 8, StudioPalette.MutedText, TextAnchor.UpperLeft);
        throughDepthHint.horizontalOverflow = HorizontalWrapMode.Wrap;
        throughDepthHint.verticalOverflow = VerticalWrapMode.Truncate;
        StudioUIFactory.SetTopLeft(throughDepthHint.rectTransform, 18f, y, LeftDockWidth - 36f, 44f);
        y += 50f;

        Button connectedSnapToggle = StudioUIFactory.CreateButton("SelectConnectedSnapToggle", panelParent, string.Empty, 9, StudioTile, StudioPalette.Text);
        StudioUIFactory.SetTopLeft(connectedSnapToggle.GetComponent<RectTransform>(), 18f, y, LeftDockWidth - 36f, 26f);
        _selectConnectedSnapToggleText = connectedSnapToggle.GetComponentInChildren<Text>();
        connectedSnapToggle.onClick.AddListener(ToggleConnectedSnapSelection);
        y += 32f;

        StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("SelectPolygonPointCountLabel", panelParent, "Punkte im Polygon", 10, StudioPalette.MutedText, TextAnchor.MiddleLeft).rectTransform, 18f, y, 150f, 24f);
        _selectPolygonPointCountValueText = StudioUIFactory.CreateText("SelectPolygonPointCountValue", panelParent, "4", 10, StudioPalette.Text, TextAnchor.MiddleRight);
        StudioUIFactory.SetTopLeft(_selectPolygonPointCountValueText.rectTransform, LeftDockWidth - 76f, y, 58f, 24f);
        // The polygon point count is bounded by StudioSelectionHover's own minimum and maximum
        // constants, so the editable field and the hover logic share one range.
        MakeNumericValueEditable(_selectPolygonPointCountValueText, "SelectPolygonPointCountValueInput", StudioSelectionHover.PolygonSelectionPointMinimum, StudioSelectionHover.PolygonSelectionPointMaximum, true, 0, string.Empty, () => ValheimAxiom.Studio.Selection.StudioSelectionHover.PolygonSelectionPointCount, SetPolygonSelectionPointCount, "Punkte im Polygon");
        y += 26f;
        _selectPolygonPointCountSlider = CreatePolygonPointCountSlider(panelParent, 18f, y, LeftDockWidth - 36f, 13f, "SelectPolygonPointCountSlider");
        // This step is 28 rather than 26, which leaves 2 extra units between the slider and the
        // next toggle.
        y += 28f;

        Button fourPointToggle = StudioUIFactory.CreateButton("SelectFourPointToggle", panelParent, string.Empty, 10, StudioTile, StudioPalette.Text);
        StudioUIFactory.SetTopLeft(fourPointToggle.GetComponent<RectTransform>(), 18f, y, LeftDockWidth - 36f, 26f);
        _selectFourPointToggleText = fourPointToggle.GetComponentInChildren<Text>();
        fourPointToggle.onClick.AddListener(ToggleFourPointSelectionMode);
        y += 32f;

        // This hint needs the tallest box (72) because its text is the longest, and y advances by
        // 78 to match.
        Text fourPointHint = StudioUIFactory.CreateText("SelectFourPointHint", panelParent, "Punkt-Selektion (Taste 4): an gegenüberliegenden Geometrie-Ecken Snappunkte setzen → 3D-Box. Anzahl oben (4–30) oder Enter ab 4 Punkten. H friert Snappunkte ein, Q/E oder LMB wählen.", 8, StudioPalette.MutedText, TextAnchor.UpperLeft);
        fourPointHint.horizontalOverflow = HorizontalWrapMode.Wrap;
        fourPointHint.verticalOverflow = VerticalWrapMode.Truncate;
        StudioUIFactory.SetTopLeft(fourPointHint.rectTransform, 18f, y, LeftDockWidth - 36f, 72f);
        y += 78f;

        Button undoLastCorner = StudioUIFactory.CreateButton("SelectDeleteLastFourPoint", panelParent, "Letzten Snappunkt löschen", 10, StudioTile, StudioPalette.Text);
        StudioUIFactory.SetTopLeft(undoLastCorner.GetComponent<RectTransform>(), 18f, y, LeftDockWidth - 36f, 26f);
        undoLastCorner.onClick.AddListener(DeleteLastFourPointSelectionPoint);
        y += 32f;

        Button deleteSelection = StudioUIFactory.CreateButton("SelectDeleteSelection", panelParent, "Entf löscht Auswahl", 10, StudioTile, StudioPalette.Text);
        StudioUIFactory.SetTopLeft(deleteSelection.GetComponent<RectTransform>(), 18f, y, LeftDockWidth - 36f, 26f);
        deleteSelection.onClick.AddListener(RequestDeleteSelectionFromPanel);
        y += 32f;

        Button repair = StudioUIFactory.CreateButton("SelectRepairSelection", panelParent, "100% reparieren", 10, StudioOrange, StudioPalette.Text);
        StudioUIFactory.SetTopLeft(repair.GetComponent<RectTransform>(), 18f, y, LeftDockWidth - 36f, 26f);
        repair.onClick.AddListener(RequestRepairSelectionFromPanel);
        // The gap after the repair button is 38 instead of 32, so the closing info text sits
        // slightly apart from the action buttons.
        y += 38f;

        Text info = StudioUIFactory.CreateText("SelectSettingsInfo", panelParent, "Bedienung: LMB wählt, Alt+LMB ergänzt, Drag-Auswahl markiert mehrere, O wählt ab. Mit Weltobjekte AN kannst du auch Nicht-Bauteile bearbeiten – vorsichtig löschen.", 9, StudioPalette.MutedText, TextAnchor.UpperLeft);
        info.horizontalOverflow = HorizontalWrapMode.Wrap;
        info.verticalOverflow = VerticalWrapMode.Truncate;
        StudioUIFactory.SetTopLeft(info.rectTransform, 18f, y, LeftDockWidth - 36f, 74f);

        // Each Refresh call writes current state into labels created empty or with literal
        // defaults. They must run after every field above is assigned, and before the panel is
        // shown, so the first display is accurate.
        RefreshWorldSelectionToggleText();
        RefreshSelectionRangeText();
        RefreshSelectionNumbersToggleText();
        RefreshDragSelectionThroughDepthToggleText();
        RefreshFourPointSelectionToggleText();
        RefreshConnectedSnapSelectionToggleText();
        RefreshPolygonSelectionPointCountText();
        // The panel starts inactive and is shown only when the Select tool context is opened
        // elsewhere.
        _selectContextPanel.SetActive(false);
    }

    /// <summary>
    /// Builds the Move tool's context panel. Its settings block comes from BuildMoveSettingsPanel
    /// at the same 106 offset the other tools use.
    /// </summary>
    private void BuildMoveToolContext(Transform body)
    {
        _moveContextPanel = StudioUIFactory.CreateRect("MoveToolContext", body, new Color(0f, 0f, 0f, 0f));
        StudioUIFactory.Stretch(_moveContextPanel.GetComponent<RectTransform>());
        Transform parent = _moveContextPanel.transform;

        CreateContextBackButton(parent, "MoveBackToTools");
        Button moveButton = AddToolButtonAt(parent, "Move", 58f, true);
        moveButton.onClick.AddListener(() =>
        {
            // Unlike the other context tool buttons, which go through ActivateNamedTool, this one
            // sets the Move mode directly on StudioSelectionHover's tool-mode enum.
            SetToolMode(StudioSelectionHover.StudioToolMode.Move);
        });

        BuildMoveSettingsPanel(parent, 106f);

        _moveContextPanel.SetActive(false);
    }

    /// <summary>
    /// Builds the Rotate tool's context panel: a step-size field with slider and three toggles for
    /// wheel rotation, the 3D rings and Shift snapping. Their state lives in StudioSelectionHover,
    /// and the labels are updated by RefreshMoveSettingsText.
    /// </summary>
    private void BuildRotateToolContext(Transform body)
    {
        _rotateContextPanel = StudioUIFactory.CreateRect("RotateToolContext", body, new Color(0f, 0f, 0f, 0f));
        StudioUIFactory.Stretch(_rotateContextPanel.GetComponent<RectTransform>());
        Transform parent = _rotateContextPanel.transform;

        CreateContextBackButton(parent, "RotateBackToTools");
        Button rotateButton = AddToolButtonAt(parent, "Rotate", 58f, true);
        rotateButton.onClick.AddListener(() =>
        {
            ActivateNamedTool("Rotate");
        });


        // The settings rect is 250 high. The controls below end at roughly 26+26+32+33+33+36,
        // which is 186, plus a 70-high hint, so the hint can reach slightly past the backing.
        GameObject panel = StudioUIFactory.CreateRect("RotateSettingsPanel", parent, new Color(0.012f, 0.017f, 0.024f, 0.68f));
        StudioUIFactory.SetTopLeft(panel.GetComponent<RectTransform>(), 0f, 106f, LeftDockWidth, 250f);
        Transform panelParent = panel.transform;
        float y = 0f;
        AddSection(panelParent, "ROTATE SETTINGS", y);
        y += 26f;

        StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("RotatePanelStepLabel", panelParent, "Schrittweite", 10, StudioPalette.MutedText, TextAnchor.MiddleLeft).rectTransform, 18f, y, 112f, 24f);
        // "22.5°" and the "AN" labels below are literal initial texts; this method makes no
        // Refresh call, so they show until RefreshMoveSettingsText runs.
        _rotationPanelStepValueText = StudioUIFactory.CreateText("RotatePanelStepValue", panelParent, "22.5°", 10, StudioPalette.Text, TextAnchor.MiddleRight);
        StudioUIFactory.SetTopLeft(_rotationPanelStepValueText.rectTransform, 132f, y, 80f, 24f);
        // The step is editable from 1 to 360 with one decimal and a "°" suffix. The setter stores
        // the value and then calls RefreshMoveSettingsText so the label and slider show the stored
        // value.
        MakeNumericValueEditable(_rotationPanelStepValueText, "RotatePanelStepValueInput", 1f, 360f, false, 1, "°", () => StudioSelectionHover.RotationStepDegrees, value =>
        {
            StudioSelectionHover.SetRotationStepDegrees(value);
            RefreshMoveSettingsText();
        }, "Rotations-Schritt");
        y += 26f;
        _rotationPanelStepSlider = CreateRotationStepSlider(panelParent, 18f, y, LeftDockWidth - 36f, 12f);
        y += 32f;

        Button wheel = StudioUIFactory.CreateButton("RotateWheelToggle", panelParent, "Mausrad-Rotation", 10, StudioTile, StudioPalette.Text);
        StudioUIFactory.SetTopLeft(wheel.GetComponent<RectTransform>(), 18f, y, 132f, 26f);
        // Each rotate toggle flips its flag in StudioSelectionHover and then calls the same
        // RefreshMoveSettingsText, which updates the ON/OFF label beside it.
        wheel.onClick.AddListener(() =>
        {
            StudioSelectionHover.ToggleRotationWheelEnabled();
            RefreshMoveSettingsText();
        });
        _rotationWheelValueText = StudioUIFactory.CreateText("RotateWheelValue", panelParent, "AN", 10, StudioPalette.Text, TextAnchor.MiddleCenter);
        StudioUIFactory.SetTopLeft(_rotationWheelValueText.rectTransform, 158f, y, 54f, 26f);
        y += 33f;

        Button gizmo = StudioUIFactory.CreateButton("RotateGizmoToggle", panelParent, "3D-Ringe", 10, StudioTile, StudioPalette.Text);
        StudioUIFactory.SetTopLeft(gizmo.GetComponent<RectTransform>(), 18f, y, 132f, 26f);
        gizmo.onClick.AddListener(() =>
        {
            StudioSelectionHover.ToggleRotationGizmoEnabled();
            RefreshMoveSettingsText();
        });
        _rotationGizmoValueText = StudioUIFactory.CreateText("RotateGizmoValue", panelParent, "AN", 10, StudioPalette.Text, TextAnchor.MiddleCenter);
        StudioUIFactory.SetTopLeft(_rotationGizmoValueText.rectTransform, 158f, y, 54f, 26f);
        y += 33f;

        Button dragSnap = StudioUIFactory.CreateButton("RotateDragSnapToggle", panelParent, "Shift-Raster", 10, StudioTile, StudioPalette.Text);
        StudioUIFactory.SetTopLeft(dragSnap.GetComponent<RectTransform>(), 18f, y, 132f, 26f);
        dragSnap.onClick.AddListener(() =>
        {
            StudioSelectionHover.ToggleRotationDragSnapToStep();
            RefreshMoveSettingsText();
        });
        _rotationDragSnapValueText = StudioUIFactory.CreateText("RotateDragSnapValue", panelParent, "AN", 10, StudioPalette.Text, TextAnchor.MiddleCenter);
        StudioUIFactory.SetTopLeft(_rotationDragSnapValueText.rectTransform, 158f, y, 54f, 26f);
        y += 36f;

        Text hint = StudioUIFactory.CreateText("RotateContextHint", panelParent, "Mausrad rotiert mit 1°–360° Slider. R zeigt/versteckt Ringe.\nDrag an X/Y/Z-Ringen rotiert die Auswahl.\nWährend Sucheingabe sind alle Shortcuts blockiert.", 10, StudioPalette.MutedText, TextAnchor.UpperLeft);
        hint.horizontalOverflow = HorizontalWrapMode.Wrap;
        // Overflow rather than Truncate lets this hint grow past its 70-unit box if the text wraps
        // onto more lines.
        hint.verticalOverflow = VerticalWrapMode.Overflow;
        StudioUIFactory.SetTopLeft(hint.rectTransform, 18f, y, LeftDockWidth - 36f, 70f);

        _rotateContextPanel.SetActive(false);
    }

    /// <summary>
    /// Flips the docked build browser on or off and applies the new layout. The browser stays shown
    /// while fullscreen is active even when the dock is turned off, because _showBrowser is the OR
    /// of both flags.
    /// </summary>
    private void ToggleBuildBrowserDock()
    {
        _buildBrowserDockEnabled = !_buildBrowserDockEnabled;
        // For example, with fullscreen true, turning the dock off still leaves _showBrowser true;
        // with both false the browser is hidden.
        _showBrowser = _browserFullscreen || _buildBrowserDockEnabled;
        RefreshBuildBrowserDockToggle();
        // ApplyLayout runs after both flags are updated so the layout is computed from the new
        // visibility.
        ApplyLayout();
        SetStatus(_buildBrowserDockEnabled ? "Build-Browser-Dock aktiviert." : "Build-Browser-Dock ausgeblendet.");
    }

    /// <summary>
    /// Syncs the dock toggle's "[x]/[ ]" caption and tile colour with _buildBrowserDockEnabled. It
    /// returns early when the button has not been built yet, so it can be called before
    /// BuildBuildToolContext.
    /// </summary>
    private void RefreshBuildBrowserDockToggle()
    {
        if (_buildBrowserDockToggle == null) return;
        // Passing true also finds the Text when the button or its parent is inactive, which is the
        // usual case because the Build panel starts hidden.
        Text text = _buildBrowserDockToggle.GetComponentInChildren<Text>(true);
        if (text != null) text.text = _buildBrowserDockEnabled ? "[x] Browser-Fenster" : "[ ] Browser-Fenster";
        Image image = _buildBrowserDockToggle.GetComponent<Image>();
        if (image != null) image.color = _buildBrowserDockEnabled ? StudioBlueSoft : StudioTile;
    }

    /// <summary>
    /// The snap mode is owned by StudioSelectionHover. This method only toggles it there, repaints
    /// the button, and reports the new state in the status line.
    /// </summary>
    private void ToggleBuildVanillaSnap()
    {
        StudioSelectionHover.ToggleBuildVanillaSnapMode();
        RefreshBuildVanillaSnapToggle();
        SetStatus(StudioSelectionHover.BuildVanillaSnapEnabled
            ? "Build-Snap: automatische Snappunktwahl wie im Hammer ist aktiv. Q/E wählen bei Bedarf manuell."
            : "Build-Snap: automatische Snappunktwahl ist deaktiviert.");
    }

    /// <summary>
    /// Reads the snap flag from StudioSelectionHover rather than keeping a local copy, so the
    /// button reflects the shared state however it was changed.
    /// </summary>
    private void RefreshBuildVanillaSnapToggle()
    {
        if (_buildVanillaSnapToggle == null) return;
        bool enabled = StudioSelectionHover.BuildVanillaSnapEnabled;
        Text text = _buildVanillaSnapToggle.GetComponentInChildren<Text>(true);
        if (text != null) text.text = enabled ? "[x] Snap wie im Spiel: AN" : "[ ] Snap wie im Spiel: AUS";
        Image image = _buildVanillaSnapToggle.GetComponent<Image>();
        if (image != null) image.color = enabled ? StudioBlueSoft : StudioTile;
    }

    /// <summary>
    /// Builds the Build tool's context panel in a single column. From top to bottom it holds a
    /// hint, the browser-dock and snap toggles, a structural-integrity button, category buttons, a
    /// Holz submenu, a two-column unlock-tier grid and a locked-pieces toggle. Positions after the
    /// fixed-offset controls come from a running y cursor.
    /// </summary>
    private void BuildBuildToolContext(Transform body)
    {
        _buildContextPanel = StudioUIFactory.CreateRect("BuildToolContext", body, new Color(0f, 0f, 0f, 0f));
        StudioUIFactory.Stretch(_buildContextPanel.GetComponent<RectTransform>());
        Transform context = _buildContextPanel.transform;

        CreateContextBackButton(context, "BuildBackToTools");
        Button buildButton = AddToolButtonAt(context, "Build", 58f, true);
        buildButton.onClick.AddListener(() =>
        {
            ActivateNamedTool("Build");
        });

        AddSection(context, "BUILD OPTION", 110f);
        Text hint = StudioUIFactory.CreateText("BuildContextHint", context, "Bauteil unten wählen.\nG-Move | LMB platzieren\nEsc: abbrechen.", 10, StudioPalette.MutedText, TextAnchor.UpperLeft);
        hint.horizontalOverflow = HorizontalWrapMode.Wrap;
        hint.verticalOverflow = VerticalWrapMode.Overflow;
        StudioUIFactory.SetTopLeft(hint.rectTransform, 18f, 140f, LeftDockWidth - 36f, 58f);

        _buildBrowserDockToggle = StudioUIFactory.CreateButton("BuildBrowserDockToggle", context, "[ ] Browser-Fenster", 10, StudioTile, StudioPalette.Text);
        StudioUIFactory.SetTopLeft(_buildBrowserDockToggle.GetComponent<RectTransform>(), 18f, 202f, LeftDockWidth - 36f, 26f);
        _buildBrowserDockToggle.onClick.AddListener(ToggleBuildBrowserDock);
        // The dock toggle is created as "[ ]" with the tile colour, and this call immediately
        // corrects it to match _buildBrowserDockEnabled.
        RefreshBuildBrowserDockToggle();

        _buildVanillaSnapToggle = StudioUIFactory.CreateButton("BuildVanillaSnapToggle", context, "[x] Snap wie im Spiel: AN", 9, StudioBlueSoft, StudioPalette.Text);
        StudioUIFactory.SetTopLeft(_buildVanillaSnapToggle.GetComponent<RectTransform>(), 18f, 232f, LeftDockWidth - 36f, 24f);
        _buildVanillaSnapToggle.onClick.AddListener(ToggleBuildVanillaSnap);
        // The snap toggle is created showing ON. The Refresh call overwrites that with the real
        // state from StudioSelectionHover.
        RefreshBuildVanillaSnapToggle();

        string[] categories = new[] { "Holz", "Stein", "Graustein", "Marmor", "Metall", "Dächer", "Möbel", "Crafting", "Deko", "Sonstiges" };

        Button structural = StudioUIFactory.CreateButton("BuildStructuralIntegrity", context, "Strukturelle Integrität >", 10, StudioTile, StudioPalette.Text);
        StudioUIFactory.SetTopLeft(structural.GetComponent<RectTransform>(), 18f, 260f, LeftDockWidth - 36f, 26f);
        // The lambda captures the context transform so the structural-integrity menu is opened
        // relative to this panel.
        structural.onClick.AddListener(() => OpenStructuralIntegrityMenu(context));

        // Category buttons start at 296 and step 27 each. With 10 categories, y ends at 296 + 10 ×
        // 27 = 566.
        float y = 296f;
        for (int i = 0; i < categories.Length; i++)
        {
            // Copying the entry into a local declared inside the loop gives each listener its own
            // value. Capturing i instead would share one loop variable, which equals
            // categories.Length after the loop and would index out of range.
            string category = categories[i];
            Button button = StudioUIFactory.CreateButton("BuildContextCategory_" + category, context, category, 11, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(button.GetComponent<RectTransform>(), 18f, y, LeftDockWidth - 36f, 24f);
            button.onClick.AddListener(() => SelectBuildCategory(category));
            y += 27f;
        }

        _buildHolzSubmenuPanel = StudioUIFactory.CreateRect("BuildHolzSubmenuPanel", context, new Color(0f, 0f, 0f, 0f));
        // (n + 1) / 2 rounds up the number of two-column rows. For example, 5 subcategories give 3
        // rows and a height of 26 + 3 × 24 + 8 = 106.
        int rows = (HolzSubcategories.Length + 1) / 2;
        float submenuHeight = 26f + rows * 24f + 8f;
        StudioUIFactory.SetTopLeft(_buildHolzSubmenuPanel.GetComponent<RectTransform>(), 0f, y + 8f, LeftDockWidth, submenuHeight);
        Transform submenu = _buildHolzSubmenuPanel.transform;
        StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("BuildHolzSubmenuLabel", submenu, "HOLZ UNTERMENÜ", 9, StudioPalette.MutedText, TextAnchor.MiddleLeft).rectTransform, 18f, 0f, LeftDockWidth - 36f, 18f);
        // The list is cleared before refilling, so building the panel again leaves only the new
        // buttons in it.
        _buildHolzSubmenuButtons.Clear();
        float subButtonY = 22f;
        for (int i = 0; i < HolzSubcategories.Length; i++)
        {
            string subcategory = HolzSubcategories[i];
            // If the label array is shorter than the subcategory array, the raw subcategory string
            // is used as the caption.
            string label = i < HolzSubcategoryLabels.Length ? HolzSubcategoryLabels[i] : subcategory;
            // The active subcategory is coloured orange when it is built. Only this initial colour
            // is set here.
            Button button = StudioUIFactory.CreateButton("BuildHolzSub_" + subcategory, submenu, label, 9, IsActiveHolzSubcategory(subcategory) ? StudioOrange : StudioTile, StudioPalette.Text);
            // Column 0 starts at 18 and column 1 at LeftDockWidth / 2 + 3. Each button is
            // (LeftDockWidth − 48) / 2 wide, which leaves a 9-unit gap between the columns. An
            // even i goes left and an odd i goes right.
            float x = 18f + (i % 2) * (((LeftDockWidth - 42f) * 0.5f) + 6f);
            float rowY = subButtonY + (i / 2) * 24f;
            StudioUIFactory.SetTopLeft(button.GetComponent<RectTransform>(), x, rowY, (LeftDockWidth - 48f) * 0.5f, 20f);
            button.onClick.AddListener(() => SelectHolzSubcategory(subcategory));
            _buildHolzSubmenuButtons.Add(button);
        }
        // The submenu is visible only when Holz is the active category at build time.
        _buildHolzSubmenuPanel.SetActive(IsActiveBuildCategory("Holz"));
        // The submenu's full height plus margins is reserved even when it is hidden, so the
        // sections below keep the same position either way.
        y += 8f + submenuHeight + 12f;

        AddSection(context, "FREISCHALTUNG", y);
        y += 34f;
        _buildProgressButtons.Clear();
        // These tier strings are also the keys passed to IsActiveBuildProgress and
        // SelectBuildProgress, so changing a name changes what is matched.
        string[] progressTiers = new[] { "Alles", "Wiesen", "Schwarzwald", "Sumpf", "Berge", "Plains", "Mistlands", "Ashlands", "Deep North" };
        for (int i = 0; i < progressTiers.Length; i++)
        {
            string tier = progressTiers[i];
            Button button = StudioUIFactory.CreateButton("BuildProgress_" + tier, context, tier, 10, IsActiveBuildProgress(tier) ? StudioBlueSoft : StudioTile, StudioPalette.Text);
            float x = 18f + (i % 2) * (((LeftDockWidth - 42f) * 0.5f) + 6f);
            // Tiers use the same two-column geometry as the Holz submenu, but with 25-unit rows
            // and 22-high buttons.
            float rowY = y + (i / 2) * 25f;
            StudioUIFactory.SetTopLeft(button.GetComponent<RectTransform>(), x, rowY, (LeftDockWidth - 48f) * 0.5f, 22f);
            button.onClick.AddListener(() => SelectBuildProgress(tier));
            _buildProgressButtons.Add(button);
        }

        // 9 tiers give (9 + 1) / 2 = 5 rows, so y advances 5 × 25 + 5 = 130 to clear the grid.
        y += ((progressTiers.Length + 1) / 2) * 25f + 5f;
        _lockedBuildPiecesToggle = StudioUIFactory.CreateButton("ShowLockedBuildPieces", context, string.Empty, 10, StudioTile, StudioPalette.Text);
        StudioUIFactory.SetTopLeft(_lockedBuildPiecesToggle.GetComponent<RectTransform>(), 18f, y, LeftDockWidth - 36f, 24f);
        // The toggle is created with an empty caption, and the Refresh call fills in its text
        // before the click listener is attached.
        RefreshLockedBuildPiecesToggle();
        _lockedBuildPiecesToggle.onClick.AddListener(ToggleShowLockedBuildPieces);

        // Like the other context panels, this one stays hidden until the Build context is opened.
        _buildContextPanel.SetActive(false);
    }

}
