/*
 * Builds and drives the terrain grid settings panel in the left dock and the HSV colour picker
 * nested inside it, sending every change to `StudioTerrainEditor.Instance` and then calling
 * `RefreshTerrainSettingsText`. The picker keeps its state in three fields: `_terrainPickerHue`,
 * `_terrainPickerSaturation` and `_terrainPickerValue`. Wheel clicks set hue and saturation, and
 * the brightness slider sets value. `ApplyTerrainColorPickerValues` combines these with the alpha
 * slider into one colour. While code writes slider values itself, `_updatingTerrainInputs` is
 * raised so that the slider callbacks return early instead of writing back. The build methods must
 * run before the open and close methods, which only toggle panels that already exist. The file
 * also holds helpers for switching the terrain tool on and off.
 */
#nullable disable
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ValheimAxiom.Studio.Selection;
using ValheimAxiom.Studio.Terrain;

namespace ValheimAxiom.UI.Studio
{
    public sealed partial class WorkspaceCanvasModule
    {
        /// <summary>
        /// Creates the grid panel hidden, under the given dock context, and stores its controls in
        /// fields so refresh code can update them later. Positions are top-left offsets in dock
        /// pixels.
        /// </summary>
        private void BuildTerrainGridSettingsContext(Transform context)
        {
            _terrainGridSettingsPanel = StudioUIFactory.CreateRect("TerrainGridSettingsContext", context, new Color(0.012f, 0.017f, 0.024f, 0.90f));
            StudioUIFactory.SetTopLeft(_terrainGridSettingsPanel.GetComponent<RectTransform>(), 0f, 106f, LeftDockWidth, 840f);
            Transform panel = _terrainGridSettingsPanel.transform;

            // Back returns to the main terrain settings panel by swapping which panel is active.
            Button back = StudioUIFactory.CreateButton("TerrainGridSettingsBack", panel, "← Terrain", 10, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(back.GetComponent<RectTransform>(), 18f, 8f, LeftDockWidth - 36f, 30f);
            back.onClick.AddListener(CloseTerrainGridSettings);

            AddSection(panel, "GRID-EINSTELLUNGEN", 48f);
            // The visibility label starts as "Grid: AN" and has no fixed meaning here; the toggle
            // handler refreshes the panel text afterwards.
            _terrainGridSettingsVisibilityButton = StudioUIFactory.CreateButton("TerrainGridVisibility", panel, "Grid: AN", 10, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(_terrainGridSettingsVisibilityButton.GetComponent<RectTransform>(), 18f, 78f, LeftDockWidth - 36f, 26f);
            _terrainGridSettingsVisibilityButton.onClick.AddListener(delegate { ToggleTerrainGridVisibility(); });

            AddSection(panel, "GRÖSSE", 116f);
            StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("TerrainGridCellSizeLabel", panel, "Linienabstand (m)", 9, StudioPalette.MutedText).rectTransform, 18f, 142f, 118f, 20f);
            // The initial value texts "2.0 m" and "24 m" match the slider defaults below until the
            // first refresh rewrites them.
            _terrainGridCellSizeValueText = StudioUIFactory.CreateText("TerrainGridCellSizeValue", panel, "2.0 m", 9, StudioPalette.Text, TextAnchor.MiddleRight);
            StudioUIFactory.SetTopLeft(_terrainGridCellSizeValueText.rectTransform, 136f, 142f, LeftDockWidth - 154f, 20f);
            // Cell-size slider with range 1 to 8 m and default 2. The callback skips both
            // programmatic updates and the case where no terrain editor exists yet.
            _terrainGridCellSizeSlider = CreateTerrainSlider(panel, 18f, 164f, LeftDockWidth - 36f, 12f, 1f, 8f, 2f, delegate(float value)
            {
                if (_updatingTerrainInputs || StudioTerrainEditor.Instance == null) { return; }
                StudioTerrainEditor.Instance.SetGridCellSize(value);
                RefreshTerrainSettingsText();
            });

            StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("TerrainGridExtentLabel", panel, "Ausdehnung (m, Radius)", 9, StudioPalette.MutedText).rectTransform, 18f, 190f, 140f, 20f);
            _terrainGridExtentValueText = StudioUIFactory.CreateText("TerrainGridExtentValue", panel, "24 m", 9, StudioPalette.Text, TextAnchor.MiddleRight);
            StudioUIFactory.SetTopLeft(_terrainGridExtentValueText.rectTransform, 158f, 190f, LeftDockWidth - 176f, 20f);
            // Extent slider with range 16 to 64 m and default 24, read as a radius around the grid
            // centre.
            _terrainGridExtentSlider = CreateTerrainSlider(panel, 18f, 212f, LeftDockWidth - 36f, 12f, 16f, 64f, 24f, delegate(float value)
            {
                if (_updatingTerrainInputs || StudioTerrainEditor.Instance == null) { return; }
                StudioTerrainEditor.Instance.SetGridExtent(value);
                RefreshTerrainSettingsText();
            });

            AddSection(panel, "FARBE", 248f);

            // Small swatch showing the current grid colour; `ApplyTerrainColorPickerValues` keeps
            // it in sync with the picker preview.
            _terrainGridColorPreview = StudioUIFactory.CreateRect("TerrainGridColorPreview", panel, new Color(0.42f, 0.67f, 0.92f, 0.50f)).GetComponent<Image>();
            StudioUIFactory.SetTopLeft(_terrainGridColorPreview.rectTransform, 18f, 276f, 26f, 24f);
            _terrainGridColorPickerButton = StudioUIFactory.CreateButton("TerrainGridColorPickerOpen", panel, "Farbe wählen…", 9, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(_terrainGridColorPickerButton.GetComponent<RectTransform>(), 50f, 276f, LeftDockWidth - 68f, 24f);
            _terrainGridColorPickerButton.onClick.AddListener(delegate { OpenTerrainColorPicker(); });

            // The picker is built after the other controls, so as a later sibling it draws on top
            // of the colour section it overlaps (it sits at y 258, under the "FARBE" header at
            // 248).
            BuildTerrainColorPicker(panel);

            _terrainGridSettingsPanel.SetActive(false);
        }

        /// <summary>
        /// Builds the picker as an overlay panel with a hue/saturation wheel, brightness and
        /// opacity sliders and a preview strip. It starts hidden and opens through
        /// `OpenTerrainColorPicker`.
        /// </summary>
        private void BuildTerrainColorPicker(Transform body)
        {
            _terrainColorPickerPanel = StudioUIFactory.CreateRect("TerrainGridColorPicker", body, new Color(0.025f, 0.030f, 0.040f, 0.98f));
            StudioUIFactory.SetTopLeft(_terrainColorPickerPanel.GetComponent<RectTransform>(), 8f, 258f, LeftDockWidth - 16f, 390f);
            Transform panel = _terrainColorPickerPanel.transform;

            StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("TerrainGridColorPickerTitle", panel, "Grid-Farbe", 10, StudioPalette.Text).rectTransform, DockMargin, 6f, LeftDockWidth - 76f, 20f);
            Button close = StudioUIFactory.CreateButton("TerrainGridColorPickerClose", panel, "Fertig", 9, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(close.GetComponent<RectTransform>(), LeftDockWidth - 76f, 5f, 58f, 22f);
            // "Fertig" only hides the overlay; colours have already been applied live while the
            // user edits.
            close.onClick.AddListener(delegate { _terrainColorPickerPanel.SetActive(false); });

            GameObject wheelObject = new GameObject("TerrainGridColorWheel", typeof(RectTransform), typeof(RawImage));
            wheelObject.transform.SetParent(panel, false);
            _terrainColorWheelImage = wheelObject.GetComponent<RawImage>();
            // The wheel texture is shared and built once, so reopening or rebuilding the panel
            // does not regenerate the pixels.
            _terrainColorWheelImage.texture = GetTerrainColorWheelTexture();
            _terrainColorWheelImage.raycastTarget = true;
            // The wheel is at most 184 px and otherwise the dock width minus 42, centred
            // horizontally. `_terrainColorWheelSize` keeps this value so the marker maths can
            // match it.
            float wheelSize = Mathf.Min(LeftDockWidth - 42f, 184f);
            _terrainColorWheelSize = wheelSize;
            float wheelX = (LeftDockWidth - wheelSize) * 0.5f;
            StudioUIFactory.SetTopLeft(wheelObject.GetComponent<RectTransform>(), wheelX, 30f, wheelSize, wheelSize);
            // The "+" marker ignores raycasts so clicks pass through to the wheel image beneath
            // it. The white outline keeps the black glyph visible on dark hues.
            _terrainColorWheelMarker = StudioUIFactory.CreateText("TerrainGridColorWheelMarker", panel, "+", 16, Color.black, TextAnchor.MiddleCenter);
            _terrainColorWheelMarker.fontStyle = FontStyle.Bold;
            _terrainColorWheelMarker.raycastTarget = false;
            Outline markerOutline = _terrainColorWheelMarker.gameObject.AddComponent<Outline>();
            markerOutline.effectColor = Color.white;
            markerOutline.effectDistance = new Vector2(1f, -1f);
            TerrainColorWheelInput wheelInput = wheelObject.AddComponent<TerrainColorWheelInput>();
            // The wheel input reports hue and saturation only. Brightness stays whatever the
            // slider last set, so picking on the wheel keeps the current value.
            wheelInput.Initialize(delegate(float hue, float saturation)
            {
                _terrainPickerHue = hue;
                _terrainPickerSaturation = saturation;
                UpdateTerrainColorWheelMarker();
                ApplyTerrainColorPickerValues();
            });

            StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("TerrainGridBrightnessLabel", panel, "Helligkeit", 9, StudioPalette.MutedText).rectTransform, 12f, 220f, 94f, 18f);
            // Brightness slider with range 0.1 to 1. It has no editor null check of its own
            // because `ApplyTerrainColorPickerValues` returns early when there is no editor.
            _terrainColorValueSlider = CreateTerrainSlider(panel, 12f, 240f, LeftDockWidth - 40f, 12f, 0.1f, 1f, 0.92f, delegate(float value)
            {
                if (_updatingTerrainInputs) { return; }
                _terrainPickerValue = value;
                ApplyTerrainColorPickerValues();
            });

            StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("TerrainGridAlphaLabel", panel, "Deckkraft", 9, StudioPalette.MutedText).rectTransform, 12f, 258f, 94f, 18f);
            // Opacity is not stored in a picker field; `ApplyTerrainColorPickerValues` reads it
            // straight from this slider.
            _terrainGridAlphaSlider = CreateTerrainSlider(panel, 12f, 278f, LeftDockWidth - 40f, 12f, 0.1f, 1f, 0.50f, delegate(float value)
            {
                if (_updatingTerrainInputs) { return; }
                ApplyTerrainColorPickerValues();
            });

            _terrainColorPickerPreview = StudioUIFactory.CreateRect("TerrainGridColorPickerPreview", panel, new Color(0.42f, 0.67f, 0.92f, 0.50f)).GetComponent<Image>();
            StudioUIFactory.SetTopLeft(_terrainColorPickerPreview.rectTransform, 12f, 302f, LeftDockWidth - 40f, 32f);
            _terrainColorPickerPanel.SetActive(false);
        }

        /// <summary>
        /// Lazily builds a 256×256 wheel texture with hue given by the angle and saturation by the
        /// distance from the centre, at full value. Pixels outside the radius are transparent.
        /// Example: the centre is 127.5 and the radius 0.48 × 256 = 122.88, so pixel (255,127) lies
        /// about 127.5 away and is left transparent. A point 61.44 straight above the centre gives
        /// atan2 = π/2, so hue 0.25 and saturation 0.5.
        /// </summary>
        private static Texture2D GetTerrainColorWheelTexture()
        {
            if (_terrainColorWheelTexture != null) { return _terrainColorWheelTexture; }

            const int wheelTextureSize = 256;
            _terrainColorWheelTexture = new Texture2D(wheelTextureSize, wheelTextureSize, TextureFormat.RGBA32, false);
            _terrainColorWheelTexture.name = "TerrainGridColorWheelTexture";
            // `HideAndDontSave` keeps the cached static texture out of the hierarchy and stops
            // scene unloads from destroying it.
            _terrainColorWheelTexture.hideFlags = HideFlags.HideAndDontSave;

            Vector2 center = new Vector2(wheelTextureSize * 0.5f - 0.5f, wheelTextureSize * 0.5f - 0.5f);
            float radius = wheelTextureSize * 0.48f;
            for (int y = 0; y < wheelTextureSize; y++)
            {
                for (int x = 0; x < wheelTextureSize; x++)
                {
                    Vector2 offset = new Vector2(x, y) - center;
                    float distance = offset.magnitude;
                    if (distance > radius) { _terrainColorWheelTexture.SetPixel(x, y, new Color(0f, 0f, 0f, 0f)); continue; }
                    // `Atan2` returns values from −π to π; dividing by 2π and wrapping with
                    // `Repeat` maps them to a hue in [0,1).
                    float hue = Mathf.Repeat(Mathf.Atan2(offset.y, offset.x) / (Mathf.PI * 2f), 1f);
                    float saturation = Mathf.Clamp01(distance / radius);
                    Color color = Color.HSVToRGB(hue, saturation, 1f);
                    _terrainColorWheelTexture.SetPixel(x, y, color);
                }
            }
            // Uploads the pixels without mipmaps and drops the CPU-side copy, so later `SetPixel`
            // calls on the cached texture would no longer work.
            _terrainColorWheelTexture.Apply(false, true);
            return _terrainColorWheelTexture;
        }

        /// <summary>
        /// Loads the editor's current grid colour into the picker state before showing the picker.
        /// A grey colour gives hue 0 and saturation 0, which puts the marker at the centre.
        /// </summary>
        private void OpenTerrainColorPicker()
        {
            StudioTerrainEditor editor = StudioTerrainEditor.Instance;
            if (editor != null)
            {
                Color.RGBToHSV(editor.GridColor, out _terrainPickerHue, out _terrainPickerSaturation, out _terrainPickerValue);
                // Raising the flag stops the slider assignments from firing
                // `ApplyTerrainColorPickerValues` with a half-loaded state.
                _updatingTerrainInputs = true;
                // The slider shows the value clamped to 0.1 or more. `_terrainPickerValue` keeps
                // the raw converted value until the slider is moved.
                if (_terrainColorValueSlider != null) { _terrainColorValueSlider.value = Mathf.Clamp(_terrainPickerValue, 0.1f, 1f); }
                if (_terrainGridAlphaSlider != null) { _terrainGridAlphaSlider.value = editor.GridColor.a; }
                _updatingTerrainInputs = false;
                UpdateTerrainColorWheelMarker();
            }
            if (_terrainColorPickerPanel != null) { _terrainColorPickerPanel.SetActive(true); }
        }

        /// <summary>
        /// Turns the picker state into an RGB colour, takes alpha from the opacity slider (0.5 if
        /// that slider does not exist), then pushes the colour to the editor and both swatches.
        /// </summary>
        private void ApplyTerrainColorPickerValues()
        {
            if (StudioTerrainEditor.Instance == null) { return; }
            Color color = Color.HSVToRGB(_terrainPickerHue, _terrainPickerSaturation, _terrainPickerValue);
            color.a = _terrainGridAlphaSlider != null ? _terrainGridAlphaSlider.value : 0.50f;
            StudioTerrainEditor.Instance.SetGridColor(color);
            if (_terrainGridColorPreview != null) { _terrainGridColorPreview.color = color; }
            if (_terrainColorPickerPreview != null) { _terrainColorPickerPreview.color = color; }
            RefreshTerrainSettingsText();
        }

        /// <summary>
        /// Places the marker to mirror the wheel texture: the angle comes from hue, and the radius
        /// is saturation × 0.48 of the wheel size. Y is subtracted because the UI offsets grow
        /// downward, while texture y grows upward. Example: with a wheel of 184, hue 0.25 and
        /// saturation 1 give an angle of π/2 and a radius of 88.32. That places the 20 px marker at
        /// y = 30 + 92 − 88.32 − 10 = 23.68, on the top edge of the disc.
        /// </summary>
        private void UpdateTerrainColorWheelMarker()
        {
            if (_terrainColorWheelMarker == null) { return; }
            float angle = _terrainPickerHue * Mathf.PI * 2f;
            float radius = _terrainPickerSaturation * _terrainColorWheelSize * 0.48f;
            float wheelX = (LeftDockWidth - _terrainColorWheelSize) * 0.5f;
            float size = 20f;
            float x = wheelX + _terrainColorWheelSize * 0.5f + Mathf.Cos(angle) * radius - size * 0.5f;
            float y = 30f + _terrainColorWheelSize * 0.5f - Mathf.Sin(angle) * radius - size * 0.5f;
            StudioUIFactory.SetTopLeft(_terrainColorWheelMarker.rectTransform, x, y, size, size);
        }

        /// <summary>
        /// Swaps the main terrain panel for the grid panel and refreshes it, so the labels show the
        /// editor's current values.
        /// </summary>
        private void OpenTerrainGridSettings()
        {
            if (_terrainSettingsPanel != null) { _terrainSettingsPanel.SetActive(false); }
            if (_terrainGridSettingsPanel != null) { _terrainGridSettingsPanel.SetActive(true); }
            RefreshTerrainSettingsText();
        }

        private void CloseTerrainGridSettings()
        {
            if (_terrainGridSettingsPanel != null) { _terrainGridSettingsPanel.SetActive(false); }
            if (_terrainSettingsPanel != null) { _terrainSettingsPanel.SetActive(true); }
        }

        /// <summary>
        /// Flips the editor's own visibility flag rather than keeping a local copy, so the button
        /// cannot drift from the editor state.
        /// </summary>
        private void ToggleTerrainGridVisibility()
        {
            if (StudioTerrainEditor.Instance == null) { return; }
            StudioTerrainEditor.Instance.SetGridVisible(!StudioTerrainEditor.Instance.GridVisible);
            RefreshTerrainSettingsText();
        }

        /// <summary>
        /// Adds one labelled numeric row: a label, an editable value text and a slider underneath.
        /// It returns the next free y, which is 76 px further down. Example: called with y 100, it
        /// puts the label at 100 and the slider at 130, and returns 176.
        /// </summary>
        private float AddTerrainDigRow(
            Transform body,
            float y,
            string label,
            out Text labelText,
            out Text valueText,
            out Slider slider,
            float min,
            float max,
            float defaultValue,
            Func<float> read,
            Action<float> write,
            string editLabel)
        {
            labelText = StudioUIFactory.CreateText("TerrainDigLabel_" + label, body, label, 10, StudioPalette.MutedText);
            StudioUIFactory.SetTopLeft(labelText.rectTransform, 18f, y, 100f, 20f);
            // The initial text always uses one decimal; later refreshes may format it differently.
            valueText = StudioUIFactory.CreateText("TerrainDigValue_" + label, body, defaultValue.ToString("0.0") + " m", 10, StudioPalette.Text, TextAnchor.MiddleRight);
            StudioUIFactory.SetTopLeft(valueText.rectTransform, 118f, y, LeftDockWidth - 136f, 20f);
            MakeNumericValueEditable(valueText, "TerrainDigInput_" + label, min, max, false, 2, " m", read, write, editLabel);
            y += 30f;
            // Slider moves go through the caller's `write` delegate, so each row can target a
            // different editor setting.
            slider = CreateTerrainSlider(body, 18f, y, LeftDockWidth - 36f, 12f, min, max, defaultValue, delegate(float value)
            {
                if (_updatingTerrainInputs) { return; }
                write(value);
                RefreshTerrainSettingsText();
            });
            y += 46f;
            return y;
        }

        /// <summary>
        /// Creates a horizontal float slider that already holds its value, clamped into [min, max],
        /// before the listener is attached. That initial assignment therefore never invokes
        /// `onChanged`.
        /// </summary>
        private Slider CreateTerrainSlider(Transform body, float x, float y, float width, float height, float min, float max, float value, UnityAction<float> onChanged)
        {
            GameObject sliderObject = StudioUIFactory.CreateRect("TerrainSlider", body, new Color(0f, 0f, 0f, 0f));
            StudioUIFactory.SetTopLeft(sliderObject.GetComponent<RectTransform>(), x, y, width, height);
            Slider slider = sliderObject.AddComponent<Slider>();
            slider.minValue = min;
            slider.maxValue = max;
            slider.wholeNumbers = false;
            slider.value = Mathf.Clamp(value, min, max);
            slider.direction = Slider.Direction.LeftToRight;
            BuildSimpleSliderVisuals(sliderObject, width, height, StudioPalette.AccentSoft, StudioPalette.Accent, new Vector2(9f, Mathf.Max(13f, height + 3f)));
            // Relies on `BuildSimpleSliderVisuals` creating children at the paths "Fill Area/Fill"
            // and "Handle Slide Area/Handle"; without them `GetComponent` would be called on null.
            slider.fillRect = sliderObject.transform.Find("Fill Area/Fill").GetComponent<RectTransform>();
            slider.handleRect = sliderObject.transform.Find("Handle Slide Area/Handle").GetComponent<RectTransform>();
            slider.targetGraphic = sliderObject.transform.Find("Handle Slide Area/Handle").GetComponent<Image>();
            slider.onValueChanged.AddListener(onChanged);
            return slider;
        }

        /// <summary>
        /// Switches the studio into terrain editing. It first clears the competing selection state:
        /// the browser, world object selection, the build placement prefab and the extrude tool.
        /// Only then does it set the editor's mode and activate it, after which the UI, layout and
        /// status line are refreshed.
        /// </summary>
        private void ActivateTerrainTool(StudioTerrainBrushMode mode, string label)
        {
            _activeToolLabel = "Terrain";
            _showBrowser = false;
            _allowWorldObjectSelection = false;
            StudioSelectionHover.ClearBuildPlacementPrefab();
            // Forces plain select mode so no other selection tool stays active alongside terrain
            // editing.
            StudioSelectionHover.SetToolMode(StudioSelectionHover.StudioToolMode.Select);
            if (StudioSelectionHover.ExtrudeToolActive)
            {
                StudioSelectionHover.SetExtrudeToolActive(false);
            }
            if (StudioTerrainEditor.Instance != null) { StudioTerrainEditor.Instance.SetMode(mode); StudioTerrainEditor.Instance.SetActive(true); }
            RefreshWorldSelectionToggleText();
            RefreshToolButtons();
            ApplyLayout();
            RefreshTerrainSettingsText();
            SetStatus("Terrain: " + StudioTerrainEditor.ModeLabel(mode) + " aktiv | LMB im Viewport anwenden.");
        }

        private void DeactivateTerrainTool()
        {
            if (StudioTerrainEditor.Instance != null) { StudioTerrainEditor.Instance.SetActive(false); }
        }

        /// <summary>
        /// True only when an editor instance exists and reports itself as active.
        /// </summary>
        public static bool IsTerrainModeActive()
        {
            return StudioTerrainEditor.Instance != null && StudioTerrainEditor.Instance.IsActive;
        }

        /// <summary>
        /// Static entry point that refreshes the terrain text on the instance stored in
        /// `_activeInstance`; it does nothing when that field is null.
        /// </summary>
        public static void RefreshTerrainToolUiIfActive()
        {
            if (_activeInstance != null) { _activeInstance.RefreshTerrainSettingsText(); }
        }
    }
}
