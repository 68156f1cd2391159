/*
 * Builds the inspector's integer sliders (undo history limit, selection range, polygon point
 * count), their shared track, fill and handle visuals, an in-place numeric editor for value
 * labels, and the world time, weather and look controls. Each slider is created first, then given
 * its visuals, then linked to the children those visuals create by name. Each slider callback
 * returns early while its matching `_updating...` flag is set, so code that raises the flag can
 * write the slider value without calling the setter again. The time and weather buttons change
 * state in StudioSelectionHover and then refresh the related labels.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ValheimAxiom;
using ValheimAxiom.Core;
using ValheimAxiom.Studio;
using ValheimAxiom.Studio.Selection;
using ValheimAxiom.UI;
using ValheimAxiom.UI.Studio;

namespace ValheimAxiom.UI.Studio
{
    public sealed partial class WorkspaceCanvasModule
    {
        /// <summary>
        /// Builds a 1–100 whole-number slider for the undo history limit, placed by its top-left
        /// corner inside `body`. Its initial position is read from
        /// StudioSelectionHover.UndoHistoryLimit.
        /// </summary>
        private Slider CreateUndoHistoryLimitSlider(Transform body, float x, float y, float width, float height)
        {
            // Fully transparent root: only the children added by BuildSimpleSliderVisuals are
            // visible.
            GameObject sliderObject = StudioUIFactory.CreateRect("UndoHistoryLimitSlider", body, new Color(0f, 0f, 0f, 0f));
            StudioUIFactory.SetTopLeft(sliderObject.GetComponent<RectTransform>(), x, y, width, height);
            Slider slider = sliderObject.AddComponent<Slider>();
            slider.minValue = 1f;
            slider.maxValue = 100f;
            slider.wholeNumbers = true;
            // The value is set before any listener is attached, so the initial position fires no
            // change callback; a stored limit of 250 shows as 100 and a stored 0 shows as 1.
            slider.value = Mathf.Clamp(StudioSelectionHover.UndoHistoryLimit, 1, 100);
            slider.direction = Slider.Direction.LeftToRight;

            // The handle is 10 wide, and its height term is at least 14 (e.g. height 20 gives
            // max(14, 24) = 24).
            BuildSimpleSliderVisuals(
                sliderObject,
                width,
                height,
                StudioPalette.AccentSoft,
                StudioPalette.Accent,
                new Vector2(10f, Mathf.Max(14f, height + 4f)));
            // These paths must match the object names created in BuildSimpleSliderVisuals; if one
            // is renamed, Find returns null and GetComponent throws here.
            slider.fillRect = sliderObject.transform.Find("Fill Area/Fill").GetComponent<RectTransform>();
            slider.handleRect = sliderObject.transform.Find("Handle Slide Area/Handle").GetComponent<RectTransform>();
            slider.targetGraphic = sliderObject.transform.Find("Handle Slide Area/Handle").GetComponent<Image>();
            slider.onValueChanged.AddListener(delegate(float value)
            {
                // Skips the setter while the undo slider is being updated from code, which avoids
                // feeding the same value back into SetUndoHistoryLimit.
                if (_updatingUndoHistorySlider)
                {
                    return;
                }

                // wholeNumbers already snaps the value; rounding only turns the float into the int
                // the setter takes.
                SetUndoHistoryLimit(Mathf.RoundToInt(value));
            });
            return slider;
        }

        /// <summary>
        /// Builds a 1–1000 whole-number slider for the selection range in meters, named by the
        /// caller so several instances can exist. All of them share one guard flag.
        /// </summary>
        private Slider CreateSelectionRangeSlider(Transform body, float x, float y, float width, float height, string objectName)
        {
            GameObject sliderObject = StudioUIFactory.CreateRect(objectName, body, new Color(0f, 0f, 0f, 0f));
            StudioUIFactory.SetTopLeft(sliderObject.GetComponent<RectTransform>(), x, y, width, height);
            Slider slider = sliderObject.AddComponent<Slider>();
            slider.minValue = 1f;
            slider.maxValue = 1000f;
            slider.wholeNumbers = true;
            // The stored range is a float, so it is rounded before clamping: 0.4 becomes 0, which
            // is then clamped to 1, and 1500.6 becomes 1000.
            slider.value = Mathf.Clamp(Mathf.RoundToInt(_selectionRangeMeters), 1, 1000);
            slider.direction = Slider.Direction.LeftToRight;

            BuildSimpleSliderVisuals(
                sliderObject,
                width,
                height,
                StudioPalette.AccentSoft,
                StudioPalette.Accent,
                new Vector2(10f, Mathf.Max(14f, height + 4f)));
            slider.fillRect = sliderObject.transform.Find("Fill Area/Fill").GetComponent<RectTransform>();
            slider.handleRect = sliderObject.transform.Find("Handle Slide Area/Handle").GetComponent<RectTransform>();
            slider.targetGraphic = sliderObject.transform.Find("Handle Slide Area/Handle").GetComponent<Image>();
            slider.onValueChanged.AddListener(delegate(float value)
            {
                // One flag guards every selection range slider, so all of them can be synced from
                // code without re-entering SetSelectionRangeMeters.
                if (_updatingSelectionRangeSliders)
                {
                    return;
                }

                SetSelectionRangeMeters(Mathf.RoundToInt(value));
            });
            return slider;
        }

        /// <summary>
        /// Builds a polygon point count slider whose bounds come from StudioSelectionHover's
        /// minimum and maximum. The current `_polygonSelectionPointCount` is clamped into that
        /// range for the initial position.
        /// </summary>
        private Slider CreatePolygonPointCountSlider(Transform body, float x, float y, float width, float height, string objectName)
        {
            GameObject sliderObject = StudioUIFactory.CreateRect(objectName, body, new Color(0f, 0f, 0f, 0f));
            StudioUIFactory.SetTopLeft(sliderObject.GetComponent<RectTransform>(), x, y, width, height);
            Slider slider = sliderObject.AddComponent<Slider>();
            // Bounds are set before the value, so the following assignment is clamped against the
            // polygon limits rather than Unity's default 0–1 range.
            slider.minValue = StudioSelectionHover.PolygonSelectionPointMinimum;
            slider.maxValue = StudioSelectionHover.PolygonSelectionPointMaximum;
            slider.wholeNumbers = true;
            slider.value = Mathf.Clamp(_polygonSelectionPointCount, StudioSelectionHover.PolygonSelectionPointMinimum, StudioSelectionHover.PolygonSelectionPointMaximum);
            slider.direction = Slider.Direction.LeftToRight;

            BuildSimpleSliderVisuals(
                sliderObject,
                width,
                height,
                StudioPalette.AccentSoft,
                StudioPalette.Accent,
                new Vector2(10f, Mathf.Max(14f, height + 4f)));
            slider.fillRect = sliderObject.transform.Find("Fill Area/Fill").GetComponent<RectTransform>();
            slider.handleRect = sliderObject.transform.Find("Handle Slide Area/Handle").GetComponent<RectTransform>();
            slider.targetGraphic = sliderObject.transform.Find("Handle Slide Area/Handle").GetComponent<Image>();
            slider.onValueChanged.AddListener(delegate(float value)
            {
                // Shared guard for all polygon point sliders, as with the selection range sliders.
                if (_updatingPolygonPointCountSliders)
                {
                    return;
                }

                SetPolygonSelectionPointCount(Mathf.RoundToInt(value));
            });
            return slider;
        }

        /// <summary>
        /// Creates the child hierarchy the sliders above look up by path: "Background", "Fill
        /// Area/Fill" and "Handle Slide Area/Handle". The width and height parameters are not read
        /// here; sizing comes from stretching and from `handleSize`.
        /// </summary>
        private static void BuildSimpleSliderVisuals(
            GameObject sliderObject,
            float width,
            float height,
            Color fillColor,
            Color handleColor,
            Vector2 handleSize)
        {
            GameObject background = StudioUIFactory.CreateRect("Background", sliderObject.transform, new Color(0.01f, 0.014f, 0.02f, 0.96f));
            StudioUIFactory.Stretch(background.GetComponent<RectTransform>(), 0f, 4f, 0f, 4f);
            Image backgroundImage = background.GetComponent<Image>();
            if (backgroundImage != null)
            {
                // The background accepts raycasts so clicks on the track reach the slider, not
                // only clicks on the handle.
                backgroundImage.raycastTarget = true;
            }

            // The fill area is a plain RectTransform with no graphic, used only as the container
            // the Slider resizes the fill within.
            GameObject fillArea = new GameObject("Fill Area", typeof(RectTransform));
            fillArea.transform.SetParent(sliderObject.transform, false);
            StudioUIFactory.Stretch(fillArea.GetComponent<RectTransform>(), 2f, 4f, 2f, 4f);
            GameObject fill = StudioUIFactory.CreateRect("Fill", fillArea.transform, fillColor);
            StudioUIFactory.Stretch(fill.GetComponent<RectTransform>(), 0f, 1f, 0f, 1f);
            Image fillImage = fill.GetComponent<Image>();
            if (fillImage != null)
            {
                // The fill does not take raycasts, so it never blocks clicks meant for the track
                // or handle.
                fillImage.raycastTarget = false;
            }

            GameObject handleArea = new GameObject("Handle Slide Area", typeof(RectTransform));
            handleArea.transform.SetParent(sliderObject.transform, false);
            StudioUIFactory.Stretch(handleArea.GetComponent<RectTransform>(), 4f, 0f, 4f, 0f);
            GameObject handle = StudioUIFactory.CreateRect("Handle", handleArea.transform, handleColor);
            RectTransform handleRect = handle.GetComponent<RectTransform>();
            // The handle is centered horizontally and stretches vertically; the Slider moves its
            // horizontal anchors as the value changes.
            handleRect.anchorMin = new Vector2(0.5f, 0f);
            handleRect.anchorMax = new Vector2(0.5f, 1f);
            handleRect.pivot = new Vector2(0.5f, 0.5f);
            // Because the vertical anchors span the slide area, `sizeDelta.y` is added to the
            // area's height instead of replacing it, while x is an absolute width.
            handleRect.sizeDelta = handleSize;
            handleRect.anchoredPosition = Vector2.zero;
            Image handleImage = handle.GetComponent<Image>();
            if (handleImage != null)
            {
                handleImage.raycastTarget = true;
            }
        }

        /// <summary>
        /// Turns a value label into a clickable numeric editor by attaching or reusing a
        /// StudioNumericValueEditor on the same object. It configures range, formatting and
        /// callbacks on that editor. A null label is ignored.
        /// </summary>
        private void MakeNumericValueEditable(
            Text valueText,
            string inputName,
            float min,
            float max,
            bool wholeNumbers,
            int decimalPlaces,
            string suffix,
            Func<float> getValue,
            Action<float> setValue,
            string label)
        {
            if (valueText == null)
            {
                return;
            }

            // The label must receive raycasts, or clicks would never reach the editor component.
            valueText.raycastTarget = true;
            StudioNumericValueEditor editor = valueText.gameObject.GetComponent<StudioNumericValueEditor>();
            // Reusing an existing component means a second call reconfigures the same editor
            // instead of stacking another one.
            if (editor == null)
            {
                editor = valueText.gameObject.AddComponent<StudioNumericValueEditor>();
            }

            editor.DisplayText = valueText;
            // With no input name given, a label named "RangeValue" produces "RangeValueInput".
            editor.InputName = string.IsNullOrEmpty(inputName) ? valueText.name + "Input" : inputName;
            editor.MinValue = min;
            editor.MaxValue = max;
            editor.WholeNumbers = wholeNumbers;
            // Decimal places are limited to 0–3, so passing 5 formats with 3 and passing -1
            // formats with 0.
            editor.DecimalPlaces = Mathf.Clamp(decimalPlaces, 0, 3);
            editor.Suffix = suffix ?? string.Empty;
            editor.GetValue = getValue;
            // Wraps the caller's setter so every committed edit is also written to the status bar.
            // For example, label "Range", value 12, whole numbers and suffix " m" would give
            // "Range: 12 m", assuming the formatter prints 12 that way.
            editor.SetValue = new Action<float>(delegate(float value)
            {
                // A null setter still lets the status message be shown.
                if (setValue != null)
                {
                    setValue(value);
                }

                string display = StudioNumericValueEditor.FormatNumberForDisplay(value, wholeNumbers, Mathf.Clamp(decimalPlaces, 0, 3)) + (suffix ?? string.Empty);
                // An empty or null label skips the status update entirely.
                if (!string.IsNullOrEmpty(label))
                {
                    SetStatus(label + ": " + display);
                }
            });
        }

        /// <summary>
        /// Lays out the world time, clock, weather and look sections top to bottom starting at `y`,
        /// advancing `y` past each row. Rows start at x = 12, and widths of the form RightDockWidth
        /// - 24 keep a 12-unit margin on both sides.
        /// </summary>
        private void BuildInspectorTimeControls(Transform body, float y)
        {
            AddSection(body, "WELTZEIT", y);
            y += 26f;

            _worldTimePauseButton = StudioUIFactory.CreateButton("WorldTimePause", body, "Pause Welt", 10, StudioPalette.Button, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(_worldTimePauseButton.GetComponent<RectTransform>(), 12f, y, 116f, 26f);
            _worldTimePauseButton.onClick.AddListener(delegate
            {
                StudioSelectionHover.PauseWorldTime();
                RefreshWorldTimeControls();
            });

            _worldTimePlayButton = StudioUIFactory.CreateButton("WorldTimePlay", body, "Play Welt", 10, StudioPalette.Button, StudioPalette.Text);
            // Starts at 136 with width RightDockWidth - 148, so the right edge lands at
            // RightDockWidth - 12, matching the left margin.
            StudioUIFactory.SetTopLeft(_worldTimePlayButton.GetComponent<RectTransform>(), 136f, y, RightDockWidth - 148f, 26f);
            _worldTimePlayButton.onClick.AddListener(delegate
            {
                StudioSelectionHover.ResumeWorldTime();
                RefreshWorldTimeControls();
            });
            y += 30f;

            _worldTimeStateText = StudioUIFactory.CreateText("WorldTimeState", body, "Weltzeit laeuft", 9, StudioPalette.MutedText, TextAnchor.MiddleLeft);
            StudioUIFactory.SetTopLeft(_worldTimeStateText.rectTransform, 12f, y, RightDockWidth - 24f, 18f);
            y += 24f;
            // The first refresh runs only after both buttons and the state text have been created
            // and stored in their fields.
            RefreshWorldTimeControls();

            AddSection(body, "WELT-UHRZEIT", y);
            y += 26f;

            Button toggle = StudioUIFactory.CreateButton("EditorTimeToggle", body, "Zeit fixieren", 10, StudioPalette.Button, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(toggle.GetComponent<RectTransform>(), 12f, y, 128f, 26f);
            // Toggles the fixed editor time in StudioSelectionHover, then refreshes the move
            // settings text.
            toggle.onClick.AddListener(delegate
            {
                StudioSelectionHover.ToggleEditorTimeOverride();
                RefreshMoveSettingsText();
            });

            // Starts with the placeholder "AUS".
            _editorTimeValueText = StudioUIFactory.CreateText("EditorTimeValue", body, "AUS", 10, StudioPalette.Text, TextAnchor.MiddleCenter);
            StudioUIFactory.SetTopLeft(_editorTimeValueText.rectTransform, 146f, y, RightDockWidth - 158f, 26f);
            y += 34f;

            Button minusHour = StudioUIFactory.CreateButton("EditorTimeMinus", body, "−", 11, StudioPalette.Button, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(minusHour.GetComponent<RectTransform>(), 12f, y, 34f, 26f);
            minusHour.onClick.AddListener(delegate
            {
                // Each step moves the day fraction by 0.04, which is 0.04 × 24 = 0.96 hours, just
                // under one hour per click.
                StudioSelectionHover.AdjustEditorDayFraction(-0.04f);
                RefreshMoveSettingsText();
            });

            Button day = StudioUIFactory.CreateButton("EditorTimeDay", body, "Tag", 10, StudioPalette.Button, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(day.GetComponent<RectTransform>(), 52f, y, 54f, 26f);
            day.onClick.AddListener(delegate
            {
                // "Tag" sets the fraction to 0.5 and "Nacht" sets it to 0, instead of stepping.
                StudioSelectionHover.SetEditorDayFraction(0.5f);
                RefreshMoveSettingsText();
            });

            Button plusHour = StudioUIFactory.CreateButton("EditorTimePlus", body, "+", 11, StudioPalette.Button, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(plusHour.GetComponent<RectTransform>(), 112f, y, 34f, 26f);
            plusHour.onClick.AddListener(delegate
            {
                StudioSelectionHover.AdjustEditorDayFraction(0.04f);
                RefreshMoveSettingsText();
            });

            Button nightButton = StudioUIFactory.CreateButton("EditorTimeNight", body, "Nacht", 10, StudioPalette.Button, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(nightButton.GetComponent<RectTransform>(), 152f, y, 68f, 26f);
            nightButton.onClick.AddListener(delegate
            {
                StudioSelectionHover.SetEditorDayFraction(0f);
                RefreshMoveSettingsText();
            });

            Text timeHint = StudioUIFactory.CreateText("EditorTimeHint", body, "Ändert und fixiert die echte Weltzeit. AUS lässt die Zeit ab dort weiterlaufen.", 9, StudioPalette.MutedText, TextAnchor.UpperLeft);
            timeHint.horizontalOverflow = HorizontalWrapMode.Wrap;
            // The hint sits 34 below the button row with a height of 30, ending at y + 64, and the
            // following `y += 76` leaves a 12-unit gap.
            StudioUIFactory.SetTopLeft(timeHint.rectTransform, 12f, y + 34f, RightDockWidth - 24f, 30f);
            y += 76f;

            AddSection(body, "EDITOR-WETTER", y);
            y += 24f;

            Button autoWeather = StudioUIFactory.CreateButton("EditorWeatherAuto", body, "Auto", 10, StudioPalette.Button, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(autoWeather.GetComponent<RectTransform>(), 12f, y, 48f, 24f);
            autoWeather.onClick.AddListener(delegate
            {
                // Weather modes are passed as plain strings equal to the button captions, so a
                // caption and its mode string have to be changed together.
                StudioSelectionHover.SetEditorWeatherMode("Auto");
                RefreshMoveSettingsText();
            });

            Button clearWeather = StudioUIFactory.CreateButton("EditorWeatherClear", body, "Klar", 10, StudioPalette.Button, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(clearWeather.GetComponent<RectTransform>(), 66f, y, 48f, 24f);
            clearWeather.onClick.AddListener(delegate
            {
                StudioSelectionHover.SetEditorWeatherMode("Klar");
                RefreshMoveSettingsText();
            });

            Button fogWeather = StudioUIFactory.CreateButton("EditorWeatherFog", body, "Nebel", 10, StudioPalette.Button, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(fogWeather.GetComponent<RectTransform>(), 120f, y, 54f, 24f);
            fogWeather.onClick.AddListener(delegate
            {
                StudioSelectionHover.SetEditorWeatherMode("Nebel");
                RefreshMoveSettingsText();
            });

            Button rainWeather = StudioUIFactory.CreateButton("EditorWeatherRain", body, "Regen", 10, StudioPalette.Button, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(rainWeather.GetComponent<RectTransform>(), 180f, y, 54f, 24f);
            rainWeather.onClick.AddListener(delegate
            {
                StudioSelectionHover.SetEditorWeatherMode("Regen");
                RefreshMoveSettingsText();
            });

            _editorWeatherValueText = StudioUIFactory.CreateText("EditorWeatherValue", body, "Auto", 10, StudioPalette.Text, TextAnchor.UpperLeft);
            // The value line sits at y + 28 under the weather buttons; the hint below it runs from
            // y + 48 to y + 82, and `y += 92` then leaves 10 units before the next section.
            StudioUIFactory.SetTopLeft(_editorWeatherValueText.rectTransform, 12f, y + 28f, RightDockWidth - 24f, 20f);

            Text weatherHint = StudioUIFactory.CreateText("EditorWeatherHint", body, "Echtes Weltwetter. Klar beendet Regen; Auto aktiviert den Wetterwechsel. Bleibt nach Schließen des Editors aktiv.", 9, StudioPalette.MutedText, TextAnchor.UpperLeft);
            weatherHint.horizontalOverflow = HorizontalWrapMode.Wrap;
            StudioUIFactory.SetTopLeft(weatherHint.rectTransform, 12f, y + 48f, RightDockWidth - 24f, 34f);
            y += 92f;

            AddSection(body, "EDITOR-LOOK", y);
            y += 24f;

            Button realLookButton = StudioUIFactory.CreateButton("RealGameLookToggle", body, "☐ Echtes Valheim-Look", 10, StudioPalette.Button, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(realLookButton.GetComponent<RectTransform>(), 12f, y, RightDockWidth - 24f, 26f);
            // The caption Text inside the button is kept so the toggle label can be rewritten
            // later. Its starting caption comes from the button factory.
            _realGameLookText = realLookButton.GetComponentInChildren<Text>();
            realLookButton.onClick.AddListener(ToggleRealGameLook);
            // Called once `_realGameLookText` is assigned, so the caption reflects the current
            // state from the start.
            RefreshRealGameLookText();

            Text realLookHint = StudioUIFactory.CreateText("RealGameLookHint", body, "Valheim-Spielkamera für echtes Rendering. Flugsteuerung wie gewohnt: Rechtsklick + WASD/Space/Shift – Charakter bleibt stehen.", 9, StudioPalette.MutedText, TextAnchor.UpperLeft);
            realLookHint.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Vertical truncation keeps the wrapped hint inside its 36-unit box instead of running
            // past the bottom of the section.
            realLookHint.verticalOverflow = VerticalWrapMode.Truncate;
            StudioUIFactory.SetTopLeft(realLookHint.rectTransform, 12f, y + 30f, RightDockWidth - 24f, 36f);
        }
    }
}
