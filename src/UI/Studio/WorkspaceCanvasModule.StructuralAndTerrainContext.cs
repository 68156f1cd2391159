/*
 * Builds two left-dock panels for the studio canvas: a structural-integrity settings panel and the
 * terrain tool context. The structural panel is torn down and rebuilt each time it opens. It
 * forces the selection tool into Select mode, and its buttons flip static flags on
 * StudioStructuralIntegrityPreview, then call one shared sync action that rewrites every toggle
 * label. The terrain context stacks mode buttons, grid controls, and two settings groups (brush
 * and dig) that share the same top offset. Their sliders and editable value labels write into
 * StudioTerrainEditor.Instance and then call RefreshTerrainSettingsText. The terrain context is
 * built hidden and refreshed once at the end.
 */
using System;
using ValheimAxiom.Studio.Selection;
using ValheimAxiom.Studio.Terrain;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValheimAxiom.UI.Studio;

public sealed partial class WorkspaceCanvasModule
{
    /// <summary>
    /// True while the structural-integrity panel is shown; its lifetime component closes it
    /// whenever a parent hides it.
    /// </summary>
    private bool StructuralMenuOpen
    {
        // activeInHierarchy is false when the panel or any of its parents is inactive. Unity's
        // overloaded null check also treats a destroyed panel as null, so a stale reference after
        // Destroy reads as closed.
        get { return _structuralSettingsPanel != null && _structuralSettingsPanel.activeInHierarchy; }
    }

    /// <summary>
    /// Returns false with no side effects when the panel is not visible, so a caller can tell
    /// whether this press was consumed. Otherwise it clears the selection, hides the panel, sets
    /// the label back to "Build" and puts the hover tool into Select mode.
    /// </summary>
    private bool CloseStructuralMenuToBuild()
    {
        if (!StructuralMenuOpen)
            return false;

        // The null-conditional skips the deselect when no hover instance exists; the panel is
        // still hidden.
        StudioSelectionHover.Instance?.DeselectAllFromShortcut();
        _structuralSettingsPanel.SetActive(false);
        _activeToolLabel = "Build";
        ValheimAxiom.Studio.Selection.StudioSelectionHover.SetToolMode(
            ValheimAxiom.Studio.Selection.StudioSelectionHover.StudioToolMode.Select);

        return true;
    }

    /// <summary>
    /// Static screen-space test that uses only x and y; z is dropped, so (100, 200, 5) is checked
    /// as (100, 200). It returns false until a viewport rect has been recorded.
    /// </summary>
    public static bool IsStructuralLabelInViewport(Vector3 point)
    {
        return _hasCurrentViewportScreenRect && _currentViewportScreenRect.Contains(new Vector2(point.x, point.y));
    }

    /// <summary>
    /// Each call builds a fresh panel under parent, so the toggle labels always come from the
    /// current static preview flags rather than from an earlier instance.
    /// </summary>
    private void OpenStructuralIntegrityMenu(Transform parent)
    {
        if (_structuralSettingsPanel != null)
        {
            // Object.Destroy is deferred to the end of the frame, so the old panel is deactivated
            // first to hide it at once and keep it from drawing alongside the new one.
            _structuralSettingsPanel.SetActive(false);
            Object.Destroy(_structuralSettingsPanel);
        }

        // An opaque dark fill stretched to the parent's full rect, moved to the last sibling so it
        // draws over everything else in that parent.
        _structuralSettingsPanel = StudioUIFactory.CreateRect("StructuralIntegritySettings", parent,
            new Color(0.07f, 0.07f, 0.07f, 1f));
        StudioUIFactory.Stretch(_structuralSettingsPanel.GetComponent<RectTransform>(), 0f, 0f, 0f, 0f);
        _structuralSettingsPanel.transform.SetAsLastSibling();
        _structuralSettingsPanel.AddComponent<StructuralInspectionPanelLifetime>();
        // Opening clears the selection, drops any build placement prefab and switches to Select
        // before MenuActive is set, so no build placement stays armed while inspecting.
        StudioSelectionHover.Instance?.DeselectAllFromShortcut();
        StudioSelectionHover.ClearBuildPlacementPrefab();
        StudioSelectionHover.SetToolMode(StudioSelectionHover.StudioToolMode.Select);
        StudioStructuralIntegrityPreview.MenuActive = true;

        var body = _structuralSettingsPanel.transform;

        // The lambda discards the bool result; the button only needs the close side effects.
        StructuralButton(body, "< Zurück zum Bauen", 12f).onClick.AddListener(() => CloseStructuralMenuToBuild());
        StructuralText(body, "STRUKTURELLE INTEGRITÄT", 52f, 35f);

        // Created with empty text; sync fills all three labels, including the first time through
        // the sync call at the end of this method. The y steps of 34 give 28-pixel buttons a
        // 6-pixel gap.
        var colors = StructuralButton(body, "", 94f);
        var numbers = StructuralButton(body, "", 128f);
        var basis = StructuralButton(body, "", 162f);
        var picking = StructuralButton(body, "Alle geladenen Bauteile prüfen", 202f);

        // One closure rewrites all three labels from the static flags, so any toggle can call it
        // after flipping its own flag and the others stay consistent.
        var sync = new Action(() =>
        {
            colors.GetComponentInChildren<Text>().text = "Farben: " + (StudioStructuralIntegrityPreview.ShowColors ? "AN" : "AUS");
            numbers.GetComponentInChildren<Text>().text = "Zahlen: " + (StudioStructuralIntegrityPreview.ShowNumbers ? "AN" : "AUS");
            basis.GetComponentInChildren<Text>().text = StudioStructuralIntegrityPreview.UseBuildPiece
                ? "Weiterbau: gewähltes Bauteil" : "Weiterbau: gleiches Bauteil";
        });

        // Each toggle inverts its flag and then re-syncs; clicking twice returns both the flag and
        // the label to where they started.
        colors.onClick.AddListener(() => { StudioStructuralIntegrityPreview.ShowColors = !StudioStructuralIntegrityPreview.ShowColors; sync(); });
        numbers.onClick.AddListener(() => { StudioStructuralIntegrityPreview.ShowNumbers = !StudioStructuralIntegrityPreview.ShowNumbers; sync(); });
        basis.onClick.AddListener(() => { StudioStructuralIntegrityPreview.UseBuildPiece = !StudioStructuralIntegrityPreview.UseBuildPiece; sync(); });
        // Unlike the toggles, this sets ConnectedPicking to true rather than flipping it, after
        // clearing the current selection. The next click on a piece then starts the check, and the
        // status line tells the user so.
        picking.onClick.AddListener(() =>
        {
            StudioSelectionHover.Instance?.DeselectAllFromShortcut();
            StudioStructuralIntegrityPreview.ConnectedPicking = true;
            sync();
            SetStatus("Startbauteil anklicken: Snap-Verbund prüfen. Alt+Klick fügt weitere Verbünde hinzu.");
        });

        // The y argument is 238, a fixed offset like the buttons above it.
        StructuralButton(body, "Prüfung / Auswahl aufheben (O)", 238f)
            .onClick.AddListener(() =>
            {
                StudioSelectionHover.Instance?.DeselectAllFromShortcut();
                SetStatus("Strukturprüfung und Auswahl aufgehoben.");
            });

        // The legend sits at y 278 with height 100 and the help text at 386 with height 235. Both
        // use StructuralText, so they wrap inside the same margins as the buttons.
        StructuralText(body, "Blau: volle Stützkraft\nGrün: stabil\nGelb: geringe Reserve\nRot: kritisch / ungestützt",
            278f, 100f);
        StructuralText(body,
            "Einzelnes Bauteil anklicken: Farbe und Restbauhöhe anzeigen.\n\nAlle geladenen Bauteile prüfen: zuerst drücken, dann Startbauteil anklicken. Der Snap-Verbund wird ausgewählt. Alt+Klick ergänzt weitere Verbünde.\n\nBei Mehrfachauswahl werden nur ~2-Zahlen angezeigt. Der Inspector zeigt die Restbauhöhe einzeln. Richtwert ohne zusätzliche Seitenstützen; Materialwechsel werden berücksichtigt.",
            386f, 235f);
        sync();
    }

    /// <summary>
    /// Places a button with an 18-pixel left margin and a width of LeftDockWidth - 36, leaving
    /// equal margins on both sides, 28 high at y from the top. The name embeds y (for example
    /// "Structure_94"), so each button's name differs only if its y differs. The terrain panel
    /// reuses this helper for its two sub-menu buttons.
    /// </summary>
    private Button StructuralButton(Transform parent, string text, float y)
    {
        var button = StudioUIFactory.CreateButton("Structure_" + y, parent, text, 10, StudioTile, StudioPalette.Text);
        StudioUIFactory.SetTopLeft(button.GetComponent<RectTransform>(), 18f, y, LeftDockWidth - 36f, 28f);
        return button;
    }

    /// <summary>
    /// Text wraps horizontally, and VerticalWrapMode.Overflow lets lines past the given height
    /// still draw below the rect instead of being cut off.
    /// </summary>
    private void StructuralText(Transform parent, string text, float y, float height)
    {
        var label = StudioUIFactory.CreateText("StructureInfo_" + y, parent, text, 10, StudioPalette.MutedText, TextAnchor.UpperLeft);
        label.horizontalOverflow = HorizontalWrapMode.Wrap;
        label.verticalOverflow = VerticalWrapMode.Overflow;
        StudioUIFactory.SetTopLeft(label.rectTransform, 18f, y, LeftDockWidth - 36f, height);
    }

    private static bool IsTerrainToolLabel(string label)
    {
        return StudioTerrainEditor.IsTerrainToolLabel(label);
    }

    /// <summary>
    /// Builds the terrain context under body as a transparent, stretched root. It holds a back
    /// button, the Terrain tool button, and a settings panel 840 high that starts 106 below the
    /// top.
    /// </summary>
    private void BuildTerrainToolContext(Transform body)
    {
        _terrainContextPanel = StudioUIFactory.CreateRect("TerrainToolContext", body, new Color(0f, 0f, 0f, 0f));
        StudioUIFactory.Stretch(_terrainContextPanel.GetComponent<RectTransform>(), 0f, 0f, 0f, 0f);
        var panel = _terrainContextPanel.transform;

        CreateContextBackButton(panel, "TerrainBackToTools");

        var terrain = AddToolButtonAt(panel, "Terrain", 58f, true);
        terrain.onClick.AddListener(() => ActivateNamedTool("Terrain"));

        _terrainSettingsPanel = StudioUIFactory.CreateRect("TerrainSettingsPanel", panel,
            new Color(0.012f, 0.017f, 0.024f, 0.78f));
        StudioUIFactory.SetTopLeft(_terrainSettingsPanel.GetComponent<RectTransform>(), 0f, 106f, LeftDockWidth, 840f);
        var panelBody = _terrainSettingsPanel.transform;

        // y is a running cursor from the top of the settings panel. Each control advances it by
        // its height plus a small gap.
        var y = 8f;
        AddSection(panelBody, "TERRAIN", y);
        y += 28f;
        var info = StudioUIFactory.CreateText("TerrainIntro", panelBody,
            "Smooth gleicht zur Bodenhöhe am Cursor aus; Wasser wird ignoriert. LMB ziehen = Pinsel.",
            9, StudioPalette.MutedText, TextAnchor.UpperLeft);
        info.horizontalOverflow = HorizontalWrapMode.Wrap;
        info.verticalOverflow = VerticalWrapMode.Truncate;
        StudioUIFactory.SetTopLeft(info.rectTransform, 18f, y, LeftDockWidth - 36f, 44f);
        y += 48f;

        AddSection(panelBody, "WERKZEUG", y);
        y += 24f;
        // modeLabels and modeModes are parallel arrays matched by index, so they must keep the
        // same order and length. _terrainModeButtons must have room for all five entries.
        var modeLabels = new[] { "Smooth", "Rise", "Lower", "Flatten", "Dig" };
        var modeModes = new[]
        {
            StudioTerrainBrushMode.Smooth,
            StudioTerrainBrushMode.Rise,
            StudioTerrainBrushMode.Lower,
            StudioTerrainBrushMode.Flatten,
            StudioTerrainBrushMode.Dig
        };
        for (var i = 0; i < modeLabels.Length; i++)
        {
            // Each lambda captures these per-iteration copies. A C# for loop shares one i across
            // iterations, so capturing i would see 5 after the loop and index past the arrays.
            var capturedLabel = modeLabels[i];
            var capturedMode = modeModes[i];
            var modeButton = StudioUIFactory.CreateButton("TerrainMode_" + capturedLabel, panelBody, capturedLabel, 10,
                StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(modeButton.GetComponent<RectTransform>(), 18f, y, LeftDockWidth - 36f, 26f);
            modeButton.onClick.AddListener(() => ActivateTerrainTool(capturedMode, capturedLabel));
            _terrainModeButtons[i] = modeButton;
            // Each mode button is 26 high with a 4-pixel gap, so the five buttons advance y by
            // 150.
            y += 30f;
        }

        y += 6f;
        // Starts as "Smooth", matching the first mode button.
        _terrainModeValueText = StudioUIFactory.CreateText("TerrainModeValue", panelBody, "Smooth", 10,
            StudioPalette.Text, TextAnchor.MiddleLeft);
        StudioUIFactory.SetTopLeft(_terrainModeValueText.rectTransform, 18f, y, LeftDockWidth - 36f, 18f);
        y += 24f;

        _terrainGridToggleButton = StudioUIFactory.CreateButton("TerrainGridToggle", panelBody, "Grid: AN", 9,
            StudioTile, StudioPalette.Text);
        StudioUIFactory.SetTopLeft(_terrainGridToggleButton.GetComponent<RectTransform>(), 18f, y, LeftDockWidth - 36f, 24f);
        _terrainGridToggleButton.onClick.AddListener(ToggleTerrainGridVisibility);
        y += 28f;
        var gridSettings = StudioUIFactory.CreateButton("TerrainGridSettingsOpen", panelBody, "Grid-Einstellungen", 9,
            StudioTile, StudioPalette.Text);
        StudioUIFactory.SetTopLeft(gridSettings.GetComponent<RectTransform>(), 18f, y, LeftDockWidth - 36f, 24f);
        gridSettings.onClick.AddListener(OpenTerrainGridSettings);
        y += 28f;

        // shapeY marks the shared top of the brush and dig groups. The dig panel and the sub-menu
        // buttons further down are positioned from it, not from the running y.
        var shapeY = y;
        _terrainBrushSettingsPanel = StudioUIFactory.CreateRect("TerrainBrushSettings", panelBody, new Color(0f, 0f, 0f, 0f));
        StudioUIFactory.SetTopLeft(_terrainBrushSettingsPanel.GetComponent<RectTransform>(), 0f, y, LeftDockWidth, 232f);
        var brushControls = _terrainBrushSettingsPanel.transform;
        // settingsY is relative to the brush settings panel, not to panelBody.
        var settingsY = 0f;

        StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("TerrainRadiusLabel", brushControls, "Radius / Halbseite", 9,
            StudioPalette.MutedText, TextAnchor.MiddleLeft).rectTransform, 18f, settingsY, LeftDockWidth - 112f, 20f);
        _terrainRadiusValueText = StudioUIFactory.CreateText("TerrainRadiusValue", brushControls, "8 m", 10,
            StudioPalette.Text, TextAnchor.MiddleRight);
        StudioUIFactory.SetTopLeft(_terrainRadiusValueText.rectTransform, LeftDockWidth - 94f, settingsY, 76f, 20f);
        // The editable radius label uses the same 1 and 16 bounds as the slider below. With no
        // editor instance its getter falls back to 8, which is also the slider's starting value.
        MakeNumericValueEditable(_terrainRadiusValueText, "TerrainRadiusInput", 1f, 16f, false, 1, " m",
            () => StudioTerrainEditor.Instance != null ? StudioTerrainEditor.Instance.Radius : 8f,
            value => { if (StudioTerrainEditor.Instance != null) StudioTerrainEditor.Instance.SetRadius(value); RefreshTerrainSettingsText(); },
            "Terrain Radius");
        settingsY += 30f;
        // The slider callback ignores changes while _updatingTerrainInputs is set or while no
        // editor instance exists. Otherwise it writes the radius and refreshes the displayed
        // settings.
        _terrainRadiusSlider = CreateTerrainSlider(brushControls, 18f, settingsY, LeftDockWidth - 36f, 12f, 1f, 16f, 8f, value =>
        {
            if (_updatingTerrainInputs || StudioTerrainEditor.Instance == null)
                return;

            StudioTerrainEditor.Instance.SetRadius(value);
            RefreshTerrainSettingsText();
        });
        settingsY += 20f;
        StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("TerrainShapeLabel", brushControls, "Pinsel-Form", 10,
            StudioPalette.MutedText, TextAnchor.MiddleLeft).rectTransform, 18f, settingsY, LeftDockWidth - 36f, 18f);
        var shapeLabels = new[] { "Kreis", "Quadrat" };
        var shapeModes = new[] { StudioTerrainBrushShape.Circle, StudioTerrainBrushShape.Square };
        // Two buttons of this width, plus an 8-pixel gap and 18-pixel margins, fill the dock
        // exactly: 18 + w + 8 + w + 18 = LeftDockWidth. With a dock of 300, w is 128 and the
        // second button starts at x 154.
        var shapeWidth = (LeftDockWidth - 44f) * 0.5f;
        for (var i = 0; i < shapeLabels.Length; i++)
        {
            var capturedIndex = i;
            var capturedShape = shapeModes[i];
            var shapeButton = StudioUIFactory.CreateButton("TerrainShape_" + shapeLabels[i], brushControls,
                shapeLabels[i], 9, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(shapeButton.GetComponent<RectTransform>(), 18f + i * (shapeWidth + 8f), settingsY + 18f,
                shapeWidth, 24f);
            shapeButton.onClick.AddListener(() =>
            {
                if (StudioTerrainEditor.Instance != null)
                    StudioTerrainEditor.Instance.SetBrushShape(capturedShape);
                RefreshTerrainSettingsText();
            });
            _terrainShapeButtons[capturedIndex] = shapeButton;
        }
        // The advance of 56 covers the 18-pixel shape label, the 24-pixel buttons below it and the
        // gap before the next row.
        settingsY += 56f;

        StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("TerrainRiseLabel", brushControls, "Anheben (m)", 10,
            StudioPalette.MutedText, TextAnchor.MiddleLeft).rectTransform, 18f, settingsY, 100f, 20f);
        _terrainRiseValueText = StudioUIFactory.CreateText("TerrainRiseValue", brushControls, "1 m", 10,
            StudioPalette.Text, TextAnchor.MiddleRight);
        StudioUIFactory.SetTopLeft(_terrainRiseValueText.rectTransform, 118f, settingsY, LeftDockWidth - 136f, 20f);
        // Rise accepts 0.05 to 20 with a fallback of 1; the slider below uses the same range and
        // starting value.
        MakeNumericValueEditable(_terrainRiseValueText, "TerrainRiseInput", 0.05f, 20f, false, 2, " m",
            () => StudioTerrainEditor.Instance != null ? StudioTerrainEditor.Instance.RiseAmount : 1f,
            value => { if (StudioTerrainEditor.Instance != null) StudioTerrainEditor.Instance.SetRiseAmount(value); RefreshTerrainSettingsText(); },
            "Terrain Rise");
        settingsY += 30f;
        _terrainRiseSlider = CreateTerrainSlider(brushControls, 18f, settingsY, LeftDockWidth - 36f, 12f, 0.05f, 20f, 1f, value =>
        {
            if (_updatingTerrainInputs || StudioTerrainEditor.Instance == null)
                return;

            StudioTerrainEditor.Instance.SetRiseAmount(value);
            RefreshTerrainSettingsText();
        });
        settingsY += 30f;
        StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("TerrainLowerLabel", brushControls, "Absenken (m)", 10,
            StudioPalette.MutedText, TextAnchor.MiddleLeft).rectTransform, 18f, settingsY, 100f, 20f);
        _terrainLowerValueText = StudioUIFactory.CreateText("TerrainLowerValue", brushControls, "1 m", 10,
            StudioPalette.Text, TextAnchor.MiddleRight);
        StudioUIFactory.SetTopLeft(_terrainLowerValueText.rectTransform, 118f, settingsY, LeftDockWidth - 136f, 20f);
        // Lower uses a narrower range than rise, 0.05 to 2, in both the editable label and its
        // slider.
        MakeNumericValueEditable(_terrainLowerValueText, "TerrainLowerInput", 0.05f, 2f, false, 2, " m",
            () => StudioTerrainEditor.Instance != null ? StudioTerrainEditor.Instance.LowerAmount : 1f,
            value => { if (StudioTerrainEditor.Instance != null) StudioTerrainEditor.Instance.SetLowerAmount(value); RefreshTerrainSettingsText(); },
            "Terrain Lower");
        settingsY += 30f;
        _terrainLowerSlider = CreateTerrainSlider(brushControls, 18f, settingsY, LeftDockWidth - 36f, 12f, 0.05f, 2f, 1f, value =>
        {
            if (_updatingTerrainInputs || StudioTerrainEditor.Instance == null)
                return;

            StudioTerrainEditor.Instance.SetLowerAmount(value);
            RefreshTerrainSettingsText();
        });

        // The dig group is placed at shapeY, the same top as the brush group, and is 212 high
        // against the brush group's 232. Its children use fixed offsets inside it.
        _terrainDigSettingsPanel = StudioUIFactory.CreateRect("TerrainDigSettings", panelBody, new Color(0f, 0f, 0f, 0f));
        StudioUIFactory.SetTopLeft(_terrainDigSettingsPanel.GetComponent<RectTransform>(), 0f, shapeY, LeftDockWidth, 212f);
        var digControls = _terrainDigSettingsPanel.transform;

        StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("TerrainDigShapeLabel", digControls, "Pinsel-Form", 10,
            StudioPalette.MutedText, TextAnchor.MiddleLeft).rectTransform, 18f, 0f, LeftDockWidth - 36f, 18f);
        var digShapeLabels = new[] { "Kreis", "Quadrat" };
        var digShapeModes = new[] { StudioTerrainBrushShape.Circle, StudioTerrainBrushShape.Square };
        var digShapeWidth = (LeftDockWidth - 44f) * 0.5f;
        for (var i = 0; i < digShapeLabels.Length; i++)
        {
            var capturedIndex = i;
            var capturedShape = digShapeModes[i];
            var shapeButton = StudioUIFactory.CreateButton("TerrainDigShape_" + digShapeLabels[i], digControls,
                digShapeLabels[i], 9, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(shapeButton.GetComponent<RectTransform>(),
                18f + i * (digShapeWidth + 8f), 18f, digShapeWidth, 24f);
            // These call the same SetBrushShape as the brush group's shape buttons, so circle or
            // square is one shared editor setting across both groups.
            shapeButton.onClick.AddListener(() =>
            {
                if (StudioTerrainEditor.Instance != null)
                    StudioTerrainEditor.Instance.SetBrushShape(capturedShape);
                RefreshTerrainSettingsText();
            });
            _terrainDigShapeButtons[capturedIndex] = shapeButton;
        }

        // Dig radius reads and writes the same Radius through SetRadius as the brush radius, so
        // changing either one changes the value behind both.
        _terrainDigRadiusLabel = StudioUIFactory.CreateText("TerrainDigRadiusLabel", digControls, "Radius (m)", 10,
            StudioPalette.MutedText, TextAnchor.MiddleLeft);
        StudioUIFactory.SetTopLeft(_terrainDigRadiusLabel.rectTransform, 18f, 50f, LeftDockWidth - 112f, 20f);
        _terrainDigRadiusValueText = StudioUIFactory.CreateText("TerrainDigRadiusValue", digControls, "8 m", 10,
            StudioPalette.Text, TextAnchor.MiddleRight);
        StudioUIFactory.SetTopLeft(_terrainDigRadiusValueText.rectTransform, LeftDockWidth - 94f, 50f, 76f, 20f);
        MakeNumericValueEditable(_terrainDigRadiusValueText, "TerrainDigRadiusInput", 1f, 16f, false, 1, " m",
            () => StudioTerrainEditor.Instance != null ? StudioTerrainEditor.Instance.Radius : 8f,
            value => { if (StudioTerrainEditor.Instance != null) StudioTerrainEditor.Instance.SetRadius(value); RefreshTerrainSettingsText(); },
            "Dig Radius");
        _terrainDigRadiusSlider = CreateTerrainSlider(digControls, 18f, 80f, LeftDockWidth - 36f, 12f, 1f, 16f, 8f,
            value =>
            {
                if (_updatingTerrainInputs || StudioTerrainEditor.Instance == null)
                    return;

                StudioTerrainEditor.Instance.SetRadius(value);
                RefreshTerrainSettingsText();
            });

        // AddTerrainDigRow returns the y for the next row, which is fed straight into the
        // following call.
        var digY = 100f;
        // Side length writes through SetDigSquareSize and falls back to 8 when no editor instance
        // exists.
        digY = AddTerrainDigRow(digControls, digY, "Seitenlänge (m)", out _terrainDigWidthLabel, out _terrainDigWidthValueText,
            out _terrainDigWidthSlider, 1f, 16f, 8f,
            () => StudioTerrainEditor.Instance != null ? StudioTerrainEditor.Instance.DigWidth : 8f,
            value => { if (StudioTerrainEditor.Instance != null) StudioTerrainEditor.Instance.SetDigSquareSize(value); RefreshTerrainSettingsText(); },
            "Dig Seitenlänge");
        digY = AddTerrainDigRow(digControls, digY, "Tiefe (m)", out _terrainDigDepthLabel, out _terrainDigDepthValueText,
            out _terrainDigDepthSlider, 0.05f, 2f, 1f,
            () => StudioTerrainEditor.Instance != null ? StudioTerrainEditor.Instance.DigDepth : 2f,
            value => { if (StudioTerrainEditor.Instance != null) StudioTerrainEditor.Instance.SetDigDepth(value); RefreshTerrainSettingsText(); },
            "Dig Tiefe");

        // Resets y to 20 pixels below the taller brush group (232), so these buttons clear both
        // settings groups whatever the running cursor held.
        y = shapeY + 252f;
        // Reuses StructuralButton for its margins and 28-pixel height. The 36 and 32 steps that
        // follow leave gaps before the second button and the hint text.
        StructuralButton(panelBody, "Feinarbeit / Gebäude-Sicht >", y)
            .onClick.AddListener(() => OpenTerrainPrecision(panelBody));
        y += 36f;
        StructuralButton(panelBody, "Bodenbelag & Gras >", y)
            .onClick.AddListener(() => OpenTerrainSurface(panelBody));
        y += 32f;

        // Truncate cuts the hint at its 72-pixel height instead of letting it spill below.
        var hint = StudioUIFactory.CreateText("TerrainHint", panelBody,
            "Kreis oder Quadrat für alle Werkzeuge. Dig: Kreis mit Radius oder Quadrat mit Seitenlänge; jeweils mit Tiefe.\n" +
            "Smooth gleicht zur vorhandenen Bodenhöhe aus.\nScroll = Größe | Ctrl+Scroll = Stärke/Tiefe.",
            9, StudioPalette.MutedText, TextAnchor.UpperLeft);
        hint.horizontalOverflow = HorizontalWrapMode.Wrap;
        hint.verticalOverflow = VerticalWrapMode.Truncate;
        StudioUIFactory.SetTopLeft(hint.rectTransform, 18f, y, LeftDockWidth - 36f, 72f);

        // The grid settings context is attached to the terrain context root, not to the settings
        // panel inside it.
        BuildTerrainGridSettingsContext(panel);
        // The whole terrain context is built hidden, and the settings are refreshed only after
        // every control above has been created and assigned.
        _terrainContextPanel.SetActive(false);
        RefreshTerrainSettingsText();
    }
}
