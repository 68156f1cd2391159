/*
 * Builds the right-hand inspector dock of the studio workspace, with its scrolling rows, a camera
 * sub-panel and a floating editor settings menu, and saves and restores that menu when the editor
 * is left and entered. BuildInspectorDock creates the dock and calls BuildInspectorScrollContent
 * to turn its body into a vertical scroll view. Rows are then placed at fixed pixel offsets on the
 * returned content, and the camera panel is stretched over the same content and starts hidden.
 * Each slider writes through a setter and ignores its own callbacks while a matching _updating…
 * flag is set. CaptureEditorMenu must run on leaving before RestoreEditorMenu can do anything on
 * the next entry, since the two share the saved position, open state and menu label.
 */
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimAxiom.Studio;
using ValheimAxiom.Studio.Selection;

namespace ValheimAxiom.UI.Studio;

/// <summary>Modular Studio UI pieces.</summary>
public sealed partial class WorkspaceCanvasModule
{
/// <summary>
/// Every y value below is a pixel offset from the top of the scroll content, and rows sit in order
/// of those offsets. Inserting a row means shifting each later offset and possibly
/// InspectorScrollContentHeight, which fixes the content height and so how far it can scroll.
/// </summary>
private void BuildInspectorDock()
        {
            _rightDock = CreateDockPanel("Inspector", "INSPECTOR");
            // Find looks up the dock's child by the exact name "Body". If there is none it returns
            // null, and BuildInspectorScrollContent then falls back to the dock transform.
            Transform body = _rightDock.transform.Find("Body");
            // All later rows are parented to this content transform rather than to body, so they
            // move together when the inspector scrolls.
            Transform content = BuildInspectorScrollContent(body);
            _selectedNameText = StudioUIFactory.CreateText("SelectedName", content, "Nothing selected", 14, StudioPalette.MutedText, TextAnchor.MiddleLeft);
            StudioUIFactory.SetTopLeft(_selectedNameText.rectTransform, 12, 12, RightDockWidth - 28f, 24);

            // Property rows are 32 pixels apart, from 54 down to 182. AddPropertyLabel returns the
            // value Text that later selection updates write into.
            _positionValueText = AddPropertyLabel(content, "Position", "-", 54f);
            _rotationValueText = AddPropertyLabel(content, "Rotation", "-", 86);
            _scaleValueText = AddPropertyLabel(content, "Scale", "-", 118);
            _integrityValueText = AddPropertyLabel(content, "Integrity", "-", 150);
            _materialValueText = AddPropertyLabel(content, "Piece", "None", 182, 72);
            // The piece row can hold several lines of text. It is top-aligned, wraps and truncates
            // vertically, so long text cannot spill into the PREVIEW section that starts at 226.
            if (_materialValueText != null)
            {
                _materialValueText.alignment = TextAnchor.UpperLeft;
                _materialValueText.horizontalOverflow = HorizontalWrapMode.Wrap;
                _materialValueText.verticalOverflow = VerticalWrapMode.Truncate;
                _materialValueText.lineSpacing = 0.92f;
            }

            AddSection(content, "PREVIEW", 226);
            // The frame is 82 by 68 pixels at (12, 248). Turning off its raycast target keeps the
            // frame from catching pointer events meant for the content behind it.
            GameObject previewFrame = StudioUIFactory.CreateRect("PiecePreviewFrame", content, StudioPalette.Header);
            StudioUIFactory.SetTopLeft(previewFrame.GetComponent<RectTransform>(), 12, 248, 82, 68);
            Image previewFrameImage = previewFrame.GetComponent<Image>();
            if (previewFrameImage != null)
            {
                previewFrameImage.raycastTarget = false;
            }

            // The RawImage is made by hand rather than by the factory and inset 4 pixels inside
            // the frame. A white color leaves the assigned texture's colors unchanged, because
            // RawImage multiplies the texture by its color.
            GameObject previewImageObject = new GameObject("PiecePreviewImage", typeof(RectTransform), typeof(RawImage));
            previewImageObject.transform.SetParent(previewFrame.transform, false);
            StudioUIFactory.Stretch(previewImageObject.GetComponent<RectTransform>(), 4, 4, 4, 4);
            _piecePreviewImage = previewImageObject.GetComponent<RawImage>();
            _piecePreviewImage.color = Color.white;
            _piecePreviewImage.raycastTarget = false;

            // The fallback text shares the frame and the 4-pixel inset with the RawImage. It is
            // created after the image, so as a later sibling it is drawn on top of it.
            _piecePreviewFallbackText = StudioUIFactory.CreateText("PiecePreviewFallback", previewFrame.transform, "PREVIEW", 11, StudioPalette.MutedText, TextAnchor.MiddleCenter);
            _piecePreviewFallbackText.fontStyle = FontStyle.Bold;
            _piecePreviewFallbackText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _piecePreviewFallbackText.verticalOverflow = VerticalWrapMode.Truncate;
            StudioUIFactory.Stretch(_piecePreviewFallbackText.rectTransform, 4, 4, 4, 4);

            _piecePreviewLabel = StudioUIFactory.CreateText("PiecePreviewLabel", content, "Kein Bauteil", 10, StudioPalette.MutedText, TextAnchor.UpperLeft);
            // x = 104 is the frame's left edge 12 plus its width 82 plus a 10-pixel gap, so the
            // label sits beside the preview.
            StudioUIFactory.SetTopLeft(_piecePreviewLabel.rectTransform, 104, 250, RightDockWidth - 116f, 36);

            _remainingBuildText = StudioUIFactory.CreateText("RemainingBuild", content, "Weiterbau: –", 10, StudioPalette.Text, TextAnchor.MiddleLeft);
            StudioUIFactory.SetTopLeft(_remainingBuildText.rectTransform, 104, 288, RightDockWidth - 116f, 36);
            _remainingBuildText.horizontalOverflow = HorizontalWrapMode.Wrap;

            AddSection(content, "SELECTION FILTER", 328);
            // The toggle gets an empty caption here. Its child Text is kept in
            // _worldSelectionToggleText, and RefreshWorldSelectionToggleText fills it right after
            // the click listener is attached.
            Button worldSelectionToggle = StudioUIFactory.CreateButton("WorldSelectionToggle", content, "", 10, StudioPalette.Button, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(worldSelectionToggle.GetComponent<RectTransform>(), 12, 352, RightDockWidth - 24f, 26);
            _worldSelectionToggleText = worldSelectionToggle.GetComponentInChildren<Text>();
            worldSelectionToggle.onClick.AddListener(ToggleWorldObjectSelection);
            RefreshWorldSelectionToggleText();

            StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("SelectionRangeLabel", content, "Auswahl-Reichweite", 10, StudioPalette.MutedText, TextAnchor.MiddleLeft).rectTransform, 12, 384, 150, 22);
            // "50 m" is only the first caption. RefreshSelectionRangeText rewrites it once the
            // slider below exists.
            _selectionRangeValueText = StudioUIFactory.CreateText("SelectionRangeValue", content, "50 m", 10, StudioPalette.Text, TextAnchor.MiddleRight);
            StudioUIFactory.SetTopLeft(_selectionRangeValueText.rectTransform, RightDockWidth - 78, 384, 66, 22);
            // The typed range is limited to 1..1000 and shown with a " m" suffix. The getter reads
            // back GetSelectionRangeMeters, so the field always reflects the applied limit.
            MakeNumericValueEditable(_selectionRangeValueText, "SelectionRangeValueInput", 1f, 1000f, true, 0, " m", GetSelectionRangeMeters, SetSelectionRangeMeters, "Auswahl-Reichweite");
            // Unlike the other slider helpers, this one takes the object name as an argument.
            _selectionRangeSlider = CreateSelectionRangeSlider(content, 12f, 410f, RightDockWidth - 24f, 13f, "SelectionRangeSlider");
            RefreshSelectionRangeText();

            // The delete and repair buttons are 30 pixels apart. Each one only forwards its click
            // to RequestDeleteSelection or RequestRepairSelection.
            Button deleteSelection = StudioUIFactory.CreateButton("DeleteSelection", content, "Entf löscht Auswahl", 10, StudioPalette.Button, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(deleteSelection.GetComponent<RectTransform>(), 12, 434, RightDockWidth - 24f, 24);
            deleteSelection.onClick.AddListener(RequestDeleteSelection);

            Button repairSelection = StudioUIFactory.CreateButton("RepairSelection", content, "100% reparieren", 10, StudioOrange, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(repairSelection.GetComponent<RectTransform>(), 12, 464, RightDockWidth - 24f, 24);
            repairSelection.onClick.AddListener(RequestRepairSelection);

            StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("UndoHistoryLabel", content, "Undo-Schritte", 10, StudioPalette.MutedText, TextAnchor.MiddleLeft).rectTransform, 12, 498, 128, 22);
            // The " / 100" suffix matches the upper limit of 100 used by the editable field on the
            // next line. Typed values are limited to 1..100 and written back through
            // SetUndoHistoryLimit.
            _undoHistoryValueText = StudioUIFactory.CreateText("UndoHistoryValue", content, "10 / 100", 10, StudioPalette.Text, TextAnchor.MiddleRight);
            StudioUIFactory.SetTopLeft(_undoHistoryValueText.rectTransform, RightDockWidth - 96, 498, 84, 22);
            MakeNumericValueEditable(_undoHistoryValueText, "UndoHistoryValueInput", 1f, 100f, true, 0, " / 100", GetUndoHistoryLimit, SetUndoHistoryLimit, "Undo-Schritte");
            _undoHistorySlider = CreateUndoHistoryLimitSlider(content, 12f, 526f, RightDockWidth - 24f, 13f);
            RefreshUndoHistoryText();

            AddSection(content, "EDITOR-QUICKSAVE", 546);
            // Three buttons share the row at y = 570. The previous arrow spans 12..44, the
            // interval button spans 50..RightDockWidth-50, and the next arrow starts at
            // RightDockWidth-44, which leaves a 6-pixel gap on each side of the middle button.
            Button quickSavePrevious = StudioUIFactory.CreateButton("QuickSaveIntervalPrevious", content, "‹", 12, StudioPalette.Button, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(quickSavePrevious.GetComponent<RectTransform>(), 12, 570, 32, 26);
            quickSavePrevious.onClick.AddListener(DecreaseQuickSaveInterval);

            Button quickSaveInterval = StudioUIFactory.CreateButton("QuickSaveInterval", content, "Alle 5 min", 10, StudioPalette.Button, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(quickSaveInterval.GetComponent<RectTransform>(), 50, 570, RightDockWidth - 100, 26);
            // The middle button's caption is the interval value itself. Clicking it cycles the
            // interval, and RefreshEditorQuickSaveText rewrites both this caption and the hint
            // below.
            _editorQuickSaveValueText = quickSaveInterval.GetComponentInChildren<Text>();
            quickSaveInterval.onClick.AddListener(CycleQuickSaveInterval);

            Button quickSaveNext = StudioUIFactory.CreateButton("QuickSaveIntervalNext", content, "›", 12, StudioPalette.Button, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(quickSaveNext.GetComponent<RectTransform>(), RightDockWidth - 44, 570, 32, 26);
            quickSaveNext.onClick.AddListener(IncreaseQuickSaveInterval);

            _editorQuickSaveNextText = StudioUIFactory.CreateText("QuickSaveNextHint", content, "Editor speichert automatisch alle 5 min.", 9, StudioPalette.MutedText, TextAnchor.UpperLeft);
            _editorQuickSaveNextText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _editorQuickSaveNextText.verticalOverflow = VerticalWrapMode.Truncate;
            StudioUIFactory.SetTopLeft(_editorQuickSaveNextText.rectTransform, 12, 602, RightDockWidth - 24f, 34);
            RefreshEditorQuickSaveText();

            AddSection(content, "KAMERASTEUERUNG", 660);
            Button openCameraSettings = StudioUIFactory.CreateButton("OpenCameraSettingsPanel", content, "Kamerasteuerung öffnen", 10, StudioPalette.Button, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(openCameraSettings.GetComponent<RectTransform>(), 12, 684, RightDockWidth - 24f, 30);
            openCameraSettings.onClick.AddListener(ShowCameraSettingsPanel);

            Text cameraSettingsHint = StudioUIFactory.CreateText("CameraSettingsHint", content, "Nur Zoom und Kamera-Bewegung liegen im Untermenü. Zeit, Wetter und Look bleiben direkt hier im Inspector.", 9, StudioPalette.MutedText, TextAnchor.UpperLeft);
            cameraSettingsHint.horizontalOverflow = HorizontalWrapMode.Wrap;
            cameraSettingsHint.verticalOverflow = VerticalWrapMode.Truncate;
            StudioUIFactory.SetTopLeft(cameraSettingsHint.rectTransform, 12, 722, RightDockWidth - 24f, 34);

            // The time controls start at 762, just under the camera hint, which ends at 722 + 34 =
            // 756.
            BuildInspectorTimeControls(content, 762);
            // The camera panel is stretched over the whole content and created after every row,
            // including the time controls. As the last sibling it covers all of them while it is
            // active.
            BuildInspectorCameraSettingsPanel(content);

            // The settings button is added to body, not to the scroll content, so it does not move
            // when the content scrolls.
            BuildEditorStartSettings(body);
            // The handle sits on the dock's left edge, the edge that faces the workspace for a
            // dock on the right.
            AddDockSideResizeHandle(_rightDock, StudioDockResizeEdge.Left);
        }

        /// <summary>
        /// Returns the transform that inspector rows should be parented to. If viewport is null, it
        /// returns the dock transform, or null when no dock exists. If the viewport has no
        /// RectTransform, it returns the viewport itself with no scrolling. An existing ScrollRect
        /// on the viewport is reused rather than duplicated.
        /// </summary>
        private Transform BuildInspectorScrollContent(Transform viewport)
        {
            if (viewport == null)
            {
                return _rightDock == null ? null : _rightDock.transform;
            }

            GameObject viewportObject = viewport.gameObject;
            RectTransform viewportRect = viewportObject.GetComponent<RectTransform>();
            if (viewportRect == null)
            {
                return viewport;
            }

            _inspectorScrollRect = viewportObject.GetComponent<ScrollRect>();
            if (_inspectorScrollRect == null)
            {
                _inspectorScrollRect = viewportObject.AddComponent<ScrollRect>();
            }

            // Scrolling is vertical only and clamped at both ends. With inertia off,
            // decelerationRate has no effect. A scrollSensitivity of 0 means the ScrollRect moves
            // nothing on its own when it receives wheel events.
            _inspectorScrollRect.horizontal = false;
            _inspectorScrollRect.vertical = true;
            _inspectorScrollRect.movementType = ScrollRect.MovementType.Clamped;
            _inspectorScrollRect.inertia = false;
            _inspectorScrollRect.decelerationRate = 0.03f;
            _inspectorScrollRect.scrollSensitivity = 0f;
            _inspectorScrollRect.viewport = viewportRect;

            GameObject contentObject = StudioUIFactory.CreateRect("Content", viewport, new Color(0f, 0f, 0f, 0f));
            _inspectorScrollContentRect = contentObject.GetComponent<RectTransform>();
            // The content is anchored to the top edge and stretched across, with its pivot on top.
            // Setting offsetMin.y to -InspectorScrollContentHeight, with both vertical anchors at
            // 1, gives it exactly that height. offsetMax.x of -14 keeps a 14-pixel strip free on
            // the right for the scrollbar.
            _inspectorScrollContentRect.anchorMin = new Vector2(0f, 1f);
            _inspectorScrollContentRect.anchorMax = new Vector2(1f, 1f);
            _inspectorScrollContentRect.pivot = new Vector2(0.5f, 1f);
            _inspectorScrollContentRect.offsetMin = new Vector2(0f, -InspectorScrollContentHeight);
            _inspectorScrollContentRect.offsetMax = new Vector2(-14f, 0f);
            _inspectorScrollRect.content = _inspectorScrollContentRect;
            // A normalized position of 1 puts the view at the top of the content when the dock is
            // built.
            _inspectorScrollRect.verticalNormalizedPosition = 1f;

            GameObject scrollbarObject = StudioUIFactory.CreateRect("InspectorVerticalScrollbar", viewport, new Color(0.010f, 0.014f, 0.020f, 0.92f));
            RectTransform scrollbarRect = scrollbarObject.GetComponent<RectTransform>();
            // The scrollbar hugs the right edge: it runs from 11 to 2 pixels in from that edge, so
            // it is 9 pixels wide inside the 14-pixel strip, with a 3-pixel inset at top and
            // bottom.
            scrollbarRect.anchorMin = new Vector2(1f, 0f);
            scrollbarRect.anchorMax = new Vector2(1f, 1f);
            scrollbarRect.pivot = new Vector2(1f, 0.5f);
            scrollbarRect.offsetMin = new Vector2(-11f, 3f);
            scrollbarRect.offsetMax = new Vector2(-2f, -3f);

            Scrollbar scrollbar = scrollbarObject.AddComponent<Scrollbar>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;

            // A Scrollbar moves its handle within the handle's parent rect. The handle therefore
            // lives inside this Sliding Area, whose 4-pixel insets keep it clear of the track
            // ends.
            GameObject slidingArea = new GameObject("Sliding Area", typeof(RectTransform));
            slidingArea.transform.SetParent(scrollbarObject.transform, false);
            StudioUIFactory.Stretch(slidingArea.GetComponent<RectTransform>(), 0f, 4f, 0f, 4f);

            GameObject handleObject = StudioUIFactory.CreateRect("Handle", slidingArea.transform, StudioPalette.AccentSoft);
            RectTransform handleRect = handleObject.GetComponent<RectTransform>();
            // These anchors are only a starting state. The Scrollbar rewrites the handle's anchors
            // from its size and value whenever it updates.
            handleRect.anchorMin = new Vector2(0f, 0f);
            handleRect.anchorMax = new Vector2(1f, 1f);
            handleRect.pivot = new Vector2(0.5f, 0.5f);
            handleRect.offsetMin = Vector2.zero;
            handleRect.offsetMax = Vector2.zero;
            Image handleImage = handleObject.GetComponent<Image>();
            if (handleImage != null)
            {
                // The handle must receive raycasts so it can be dragged. It is also the target
                // graphic, so it shows the button-style color transitions.
                handleImage.raycastTarget = true;
            }

            scrollbar.handleRect = handleRect;
            scrollbar.targetGraphic = handleImage;
            _inspectorScrollRect.verticalScrollbar = scrollbar;
            _inspectorScrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

            // The relay goes on both the viewport and the content, so both the bare viewport area
            // and the area covered by rows carry it.
            AttachInspectorScrollRelay(viewportObject);
            AttachInspectorScrollRelay(contentObject);
            return contentObject.transform;
        }

        /// <summary>
        /// The panel background is nearly opaque (alpha 0.998) and stretched over its parent, so
        /// rows underneath do not show through. The back button simply deactivates the panel.
        /// </summary>
        private void BuildInspectorCameraSettingsPanel(Transform body)
        {
            _cameraSettingsPanel = StudioUIFactory.CreateRect("InspectorCameraSettingsPanel", body, new Color(0.006f, 0.008f, 0.012f, 0.998f));
            RectTransform panelRect = _cameraSettingsPanel.GetComponent<RectTransform>();
            StudioUIFactory.Stretch(panelRect, 0f, 0f, 0f, 0f);

            Transform panel = _cameraSettingsPanel.transform;
            Button back = StudioUIFactory.CreateButton("CameraSettingsBack", panel, "←  Inspector", 12, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(back.GetComponent<RectTransform>(), 12, 12, RightDockWidth - 24f, 32f);
            back.onClick.AddListener(() => _cameraSettingsPanel.SetActive(false));

            AddSection(panel, "KAMERA", 58);
            StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("ZoomLabel", panel, "Mausrad Zoom", 10, StudioPalette.MutedText, TextAnchor.MiddleLeft).rectTransform, 12, 82, 138, 22);
            _zoomValueText = StudioUIFactory.CreateText("ZoomValue", panel, "100%", 10, StudioPalette.Text, TextAnchor.MiddleRight);
            StudioUIFactory.SetTopLeft(_zoomValueText.rectTransform, 154, 82, RightDockWidth - 168f, 22);
            // The editable field shows the zoom multiplier as a percent from 1 to 100. A typed
            // value is rounded before it is applied: 37.6 becomes SetZoomMultiplierPercent(38),
            // which sets a multiplier of 0.38.
            MakeNumericValueEditable(_zoomValueText, "ZoomValueInput", 1f, 100f, true, 0, "%", () => _cameraZoomMultiplier * 100f, value => SetZoomMultiplierPercent(Mathf.RoundToInt(value)), "Kamera-Zoom");
            _zoomSlider = CreateZoomPercentSlider(panel, 12f, 110f, RightDockWidth - 24f, 12f);
            RefreshZoomText();

            StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("CameraMoveSpeedLabel", panel, "WASD Bewegung", 10, StudioPalette.MutedText, TextAnchor.MiddleLeft).rectTransform, 12, 134, 138, 22);
            _cameraMoveSpeedValueText = StudioUIFactory.CreateText("CameraMoveSpeedValue", panel, "100%", 10, StudioPalette.Text, TextAnchor.MiddleRight);
            StudioUIFactory.SetTopLeft(_cameraMoveSpeedValueText.rectTransform, 154, 134, RightDockWidth - 168f, 22);
            // Move speed allows 10 to 800 percent, which is a multiplier range of 0.1 to 8. That
            // is wider than the zoom and pan ranges, so the slider below uses the same 10..800
            // limits.
            MakeNumericValueEditable(_cameraMoveSpeedValueText, "CameraMoveSpeedValueInput", 10f, 800f, true, 0, "%", () => _cameraMoveSpeedMultiplier * 100f, value => SetCameraMoveSpeedPercent(Mathf.RoundToInt(value)), "WASD-Bewegung");
            _cameraMoveSpeedSlider = CreateCameraMoveSpeedPercentSlider(panel, 12f, 162f, RightDockWidth - 24f, 12f);
            RefreshCameraMoveSpeedText();

            StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("CameraPanSpeedLabel", panel, "Mittelklick Pan", 10, StudioPalette.MutedText, TextAnchor.MiddleLeft).rectTransform, 12, 186, 138, 22);
            _cameraPanSpeedValueText = StudioUIFactory.CreateText("CameraPanSpeedValue", panel, "8%", 10, StudioPalette.Text, TextAnchor.MiddleRight);
            StudioUIFactory.SetTopLeft(_cameraPanSpeedValueText.rectTransform, 154, 186, RightDockWidth - 168f, 22);
            // The "8%" caption is only a placeholder until RefreshCameraPanSpeedText writes the
            // current pan value.
            MakeNumericValueEditable(_cameraPanSpeedValueText, "CameraPanSpeedValueInput", 1f, 100f, true, 0, "%", () => _cameraPanSpeedMultiplier * 100f, value => SetCameraPanSpeedPercent(Mathf.RoundToInt(value)), "Pan-Geschwindigkeit");
            _cameraPanSpeedSlider = CreateCameraPanSpeedPercentSlider(panel, 12f, 214f, RightDockWidth - 24f, 12f);
            RefreshCameraPanSpeedText();

            Text hint = StudioUIFactory.CreateText("CameraSettingsOnlyHint", panel, "Rechtsklick: Blick · Mittelklick halten: Pan · F: Quick-Pick auf Bauteil. Zeit/Wetter/Look bleiben im Inspector.", 9, StudioPalette.MutedText, TextAnchor.UpperLeft);
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            hint.verticalOverflow = VerticalWrapMode.Truncate;
            StudioUIFactory.SetTopLeft(hint.rectTransform, 12, 248, RightDockWidth - 24f, 44);

            // The panel is built fully and then hidden. ShowCameraSettingsPanel is the path that
            // opens it.
            _cameraSettingsPanel.SetActive(false);
        }

        /// <summary>
        /// Does nothing if the panel was never built. Otherwise it refreshes the zoom, move, pan
        /// and move-settings texts before activation, so the panel opens showing the current values
        /// rather than whatever it showed when it was last closed.
        /// </summary>
        private void ShowCameraSettingsPanel()
        {
            if (_cameraSettingsPanel == null)
            {
                return;
            }

            RefreshZoomText();
            RefreshCameraMoveSpeedText();
            RefreshCameraPanSpeedText();
            RefreshMoveSettingsText();
            _cameraSettingsPanel.SetActive(true);
            SetStatus("Kamerasteuerung geöffnet: Zoom, WASD-Bewegung und Pan getrennt einstellbar.");
        }

        /// <summary>
        /// Builds a whole-degree slider from 1 to 360 for StudioSelectionHover's rotation step. The
        /// start value is rounded and clamped. Mathf.RoundToInt rounds halves to even, so a
        /// 22.5-degree step starts the slider at 22. The handle is 9 pixels wide and max(13, height
        /// + 3) pixels tall.
        /// </summary>
        private Slider CreateRotationStepSlider(Transform body, float x, float y, float width, float height)
        {
            GameObject sliderObject = StudioUIFactory.CreateRect("RotationStepSlider", body, new Color(0f, 0f, 0f, 0f));
            StudioUIFactory.SetTopLeft(sliderObject.GetComponent<RectTransform>(), x, y, width, height);

            Slider slider = sliderObject.AddComponent<Slider>();
            slider.minValue = 1f;
            slider.maxValue = 360f;
            slider.wholeNumbers = true;
            slider.value = Mathf.Clamp(Mathf.RoundToInt(StudioSelectionHover.RotationStepDegrees), 1, 360);
            slider.direction = Slider.Direction.LeftToRight;
            BuildSimpleSliderVisuals(sliderObject, width, height, StudioPalette.AccentSoft, StudioPalette.Accent, new Vector2(9f, Mathf.Max(13f, height + 3f)));
            // These paths rely on BuildSimpleSliderVisuals creating children named "Fill
            // Area/Fill" and "Handle Slide Area/Handle". If it does not, Find returns null and the
            // GetComponent call throws.
            slider.fillRect = sliderObject.transform.Find("Fill Area/Fill").GetComponent<RectTransform>();
            slider.handleRect = sliderObject.transform.Find("Handle Slide Area/Handle").GetComponent<RectTransform>();
            slider.targetGraphic = sliderObject.transform.Find("Handle Slide Area/Handle").GetComponent<Image>();
            slider.onValueChanged.AddListener(delegate(float value)
            {
                // While this flag is set, value changes made from code are ignored, so syncing the
                // slider does not apply the step a second time.
                if (_updatingRotationStepSliders)
                {
                    return;
                }

                StudioSelectionHover.SetRotationStepDegrees(value);
                RefreshMoveSettingsText();
            });
            return slider;
        }

        /// <summary>
        /// Whole percents from 1 to 100, starting from the current zoom multiplier. A multiplier of
        /// 0.25 starts the slider at 25. The handle is 10 pixels wide, and at a height of 12 it is
        /// max(14, 16) = 16 pixels tall.
        /// </summary>
        private Slider CreateZoomPercentSlider(Transform body, float x, float y, float width, float height)
        {
            GameObject sliderObject = StudioUIFactory.CreateRect("ZoomPercentSlider", body, new Color(0f, 0f, 0f, 0f));
            StudioUIFactory.SetTopLeft(sliderObject.GetComponent<RectTransform>(), x, y, width, height);

            Slider slider = sliderObject.AddComponent<Slider>();
            slider.minValue = 1f;
            slider.maxValue = 100f;
            slider.wholeNumbers = true;
            slider.value = Mathf.Clamp(Mathf.RoundToInt(_cameraZoomMultiplier * 100f), 1, 100);
            slider.direction = Slider.Direction.LeftToRight;
            BuildSimpleSliderVisuals(sliderObject, width, height, StudioPalette.AccentSoft, StudioPalette.Accent, new Vector2(10f, Mathf.Max(14f, height + 4f)));
            slider.fillRect = sliderObject.transform.Find("Fill Area/Fill").GetComponent<RectTransform>();
            slider.handleRect = sliderObject.transform.Find("Handle Slide Area/Handle").GetComponent<RectTransform>();
            slider.targetGraphic = sliderObject.transform.Find("Handle Slide Area/Handle").GetComponent<Image>();
            slider.onValueChanged.AddListener(delegate(float value)
            {
                // The guard skips the callback while code is setting the slider value, so
                // SetZoomMultiplierPercent runs only for user changes.
                if (_updatingZoomSlider)
                {
                    return;
                }

                SetZoomMultiplierPercent(Mathf.RoundToInt(value));
            });
            return slider;
        }

        /// <summary>
        /// Same layout as the zoom slider, but with a 10..800 range. A multiplier of 1.5 starts the
        /// slider at 150, and anything outside the range is clamped to 10 or 800.
        /// </summary>
        private Slider CreateCameraMoveSpeedPercentSlider(Transform body, float x, float y, float width, float height)
        {
            GameObject sliderObject = StudioUIFactory.CreateRect("CameraMoveSpeedPercentSlider", body, new Color(0f, 0f, 0f, 0f));
            StudioUIFactory.SetTopLeft(sliderObject.GetComponent<RectTransform>(), x, y, width, height);

            Slider slider = sliderObject.AddComponent<Slider>();
            slider.minValue = 10f;
            slider.maxValue = 800f;
            slider.wholeNumbers = true;
            slider.value = Mathf.Clamp(Mathf.RoundToInt(_cameraMoveSpeedMultiplier * 100f), 10, 800);
            slider.direction = Slider.Direction.LeftToRight;
            BuildSimpleSliderVisuals(sliderObject, width, height, StudioPalette.AccentSoft, StudioPalette.Accent, new Vector2(10f, Mathf.Max(14f, height + 4f)));
            slider.fillRect = sliderObject.transform.Find("Fill Area/Fill").GetComponent<RectTransform>();
            slider.handleRect = sliderObject.transform.Find("Handle Slide Area/Handle").GetComponent<RectTransform>();
            slider.targetGraphic = sliderObject.transform.Find("Handle Slide Area/Handle").GetComponent<Image>();
            slider.onValueChanged.AddListener(delegate(float value)
            {
                // This guard works the same way as the zoom slider's, using its own flag, so each
                // slider can be synced without affecting the others.
                if (_updatingCameraMoveSpeedSlider)
                {
                    return;
                }

                SetCameraMoveSpeedPercent(Mathf.RoundToInt(value));
            });
            return slider;
        }

        /// <summary>
        /// Pan speed uses the same 1..100 range and layout as zoom. For example, a multiplier of
        /// 0.08 starts the slider at 8.
        /// </summary>
        private Slider CreateCameraPanSpeedPercentSlider(Transform body, float x, float y, float width, float height)
        {
            GameObject sliderObject = StudioUIFactory.CreateRect("CameraPanSpeedPercentSlider", body, new Color(0f, 0f, 0f, 0f));
            StudioUIFactory.SetTopLeft(sliderObject.GetComponent<RectTransform>(), x, y, width, height);

            Slider slider = sliderObject.AddComponent<Slider>();
            slider.minValue = 1f;
            slider.maxValue = 100f;
            slider.wholeNumbers = true;
            slider.value = Mathf.Clamp(Mathf.RoundToInt(_cameraPanSpeedMultiplier * 100f), 1, 100);
            slider.direction = Slider.Direction.LeftToRight;
            BuildSimpleSliderVisuals(sliderObject, width, height, StudioPalette.AccentSoft, StudioPalette.Accent, new Vector2(10f, Mathf.Max(14f, height + 4f)));
            slider.fillRect = sliderObject.transform.Find("Fill Area/Fill").GetComponent<RectTransform>();
            slider.handleRect = sliderObject.transform.Find("Handle Slide Area/Handle").GetComponent<RectTransform>();
            slider.targetGraphic = sliderObject.transform.Find("Handle Slide Area/Handle").GetComponent<Image>();
            slider.onValueChanged.AddListener(delegate(float value)
            {
                // User changes are rounded to whole percents and passed to
                // SetCameraPanSpeedPercent. Changes made from code are skipped while the flag is
                // set.
                if (_updatingCameraPanSpeedSlider)
                {
                    return;
                }

                SetCameraPanSpeedPercent(Mathf.RoundToInt(value));
            });
            return slider;
        }

        /// <summary>
        /// Puts the "Einstellungen" button at the top right of the inspector body. It opens the
        /// floating editor menu, moved by its header, where the start view is chosen: the main
        /// tools menu or the menu that was open when the editor was left.
        /// </summary>
        private void BuildEditorStartSettings(Transform body)
        {
            Button settingsButton = StudioUIFactory.CreateButton("EditorSettingsButton", body, "Einstellungen", 9, StudioPalette.Button, StudioPalette.Text);
            // The button is 84 pixels wide at x = RightDockWidth - 96, so its right edge sits 12
            // pixels inside the dock's right edge.
            StudioUIFactory.SetTopLeft(settingsButton.GetComponent<RectTransform>(), RightDockWidth - 96f, 10f, 84f, 20f);

            // The menu hangs on the workspace itself, so it floats above the docks and keeps its
            // place when the inspector scrolls or is resized.
            _editorSettingsPanel = StudioUIFactory.CreateRect("EditorSettingsPanel", _workspace, StudioPalette.Panel);
            // The panel is 280 pixels wide. Its x of 1920 - RightDockWidth - 292 puts its right
            // edge at 1920 - RightDockWidth - 12, which is 12 pixels left of a right dock on a
            // 1920-pixel-wide layout.
            StudioUIFactory.SetTopLeft(_editorSettingsPanel.GetComponent<RectTransform>(), 1920f - RightDockWidth - 292f, 60f, 280f, 132f);
            StudioPanelController controller = _editorSettingsPanel.AddComponent<StudioPanelController>();
            // The size given to the controller matches the panel rect of 280 by 132 set just
            // above.
            controller.Initialize("EditorSettings", _workspace, new Vector2(280f, 132f));
            Text title = StudioUIFactory.CreateText("EditorSettingsTitle", _editorSettingsPanel.transform, "EINSTELLUNGEN", 12, StudioPalette.Text, TextAnchor.MiddleLeft);
            title.fontStyle = FontStyle.Bold;
            StudioUIFactory.SetTopLeft(title.rectTransform, 12f, 4f, 220f, 22f);
            Button close = StudioUIFactory.CreateButton("EditorSettingsClose", _editorSettingsPanel.transform, "X", 10, StudioPalette.Button, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(close.GetComponent<RectTransform>(), 248f, 5f, 24f, 20f);
            // The close button is handed to the controller, so it does not need its own listener
            // here.
            controller.AttachCloseButton(close);

            Button startMenu = StudioUIFactory.CreateButton("EditorStartMenuToggle", _editorSettingsPanel.transform, string.Empty, 10, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(startMenu.GetComponent<RectTransform>(), 12f, 40f, 256f, 26f);
            // Passing true to GetComponentInChildren also finds the Text on an inactive child. The
            // caption is built from _startWithLastEditorMenu here and again in the click handler,
            // so the two texts must stay in sync.
            Text startMenuText = startMenu.GetComponentInChildren<Text>(true);
            startMenuText.text = _startWithLastEditorMenu ? "Beim Start: zuletzt geöffnetes Menü" : "Beim Start: Hauptmenü";
            startMenu.onClick.AddListener(delegate
            {
                // Flipping the flag changes nothing now. RestoreEditorMenu reads it on the next
                // entry into the editor.
                _startWithLastEditorMenu = !_startWithLastEditorMenu;
                startMenuText.text = _startWithLastEditorMenu ? "Beim Start: zuletzt geöffnetes Menü" : "Beim Start: Hauptmenü";
                SetStatus("Editor-Start: " + (_startWithLastEditorMenu ? "zuletzt geöffnetes Menü." : "Hauptmenü."));
            });

            Text hint = StudioUIFactory.CreateText("EditorStartMenuHint", _editorSettingsPanel.transform, "Gilt beim nächsten Öffnen des Editors. Kopfzeile ziehen verschiebt das Menü.", 9, StudioPalette.MutedText, TextAnchor.UpperLeft);
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            hint.verticalOverflow = VerticalWrapMode.Truncate;
            StudioUIFactory.SetTopLeft(hint.rectTransform, 12f, 76f, 256f, 44f);

            // A second click hides the menu. Opening it moves the panel to the last sibling slot,
            // so it is drawn above the other workspace children.
            settingsButton.onClick.AddListener(delegate
            {
                if (_editorSettingsPanel.activeSelf)
                {
                    controller.Hide();
                    return;
                }

                controller.Show();
                _editorSettingsPanel.transform.SetAsLastSibling();
            });
            _editorSettingsPanel.SetActive(false);
        }

        /// <summary>
        /// Called when the editor is left. Remembers where the floating editor menu stands, whether
        /// it is open and which menu is open, for RestoreEditorMenu on the next entry.
        /// </summary>
        public void CaptureEditorMenu()
        {
            // If the menu was never built there is nothing to capture. The session flag then stays
            // false, so RestoreEditorMenu does nothing either.
            if (_editorSettingsPanel == null) return;
            // The anchored position saves wherever the user dragged the menu, so it reopens at the
            // same spot.
            _editorMenuPosition = _editorSettingsPanel.GetComponent<RectTransform>().anchoredPosition;
            _editorMenuWasOpen = _editorSettingsPanel.activeSelf;
            // The active tool label is saved whichever start setting is chosen. The setting only
            // matters when the menu is restored.
            _lastEditorMenuLabel = _activeToolLabel;
            _hasEditorMenuThisSession = true;
        }

        /// <summary>
        /// Called when the editor is entered. Shows the floating editor menu where it was last
        /// placed, and opens the main tools menu or the last menu, as the start setting says.
        /// Before the first capture of the session nothing changes.
        /// </summary>
        public void RestoreEditorMenu()
        {
            // Without a capture earlier in this session there is no saved position, open state or
            // label to apply.
            if (_editorSettingsPanel == null || !_hasEditorMenuThisSession) return;
            _editorSettingsPanel.GetComponent<RectTransform>().anchoredPosition = _editorMenuPosition;
            // Reopening goes through the controller's Show, the same path the settings button
            // uses. Closing deactivates the panel directly.
            if (_editorMenuWasOpen) _editorSettingsPanel.GetComponent<StudioPanelController>().Show();
            else _editorSettingsPanel.SetActive(false);

            // In main-menu mode, ReturnToMainToolsFromContext is called only when the active label
            // is not already "Tools", so entering while on the main tools menu changes nothing.
            if (!_startWithLastEditorMenu)
            {
                if (_activeToolLabel != "Tools") ReturnToMainToolsFromContext();
            }
            else if (!string.IsNullOrEmpty(_lastEditorMenuLabel) && _lastEditorMenuLabel != _activeToolLabel)
            {
                // In last-menu mode, a tool is activated only if a label was captured and it
                // differs from the active one. If the editor was left on the same menu that is
                // active now, nothing is re-activated.
                ActivateNamedTool(_lastEditorMenuLabel);
            }
        }
}
