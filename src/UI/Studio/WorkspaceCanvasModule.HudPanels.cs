/*
 * Builds the screenshot-camera settings overlay and keeps its value labels and sliders in step
 * with the camera's FOV, move-speed and zoom values. It also runs the per-frame editor HUD pass
 * and the keyboard shortcut handlers for this canvas. UpdateSelectionInspector is the per-frame
 * entry point. It always updates the status-bar telemetry first, then stops early while the root
 * is hidden, the tutorial or a modal is open, or the viewport is being navigated; otherwise it
 * refreshes the context panels and the inspector. Selection data is fetched through a short-lived
 * cache, and string signatures stop panels being rebuilt when nothing has changed. The shortcut
 * handlers stamp _lastBuildShortcutFrameHandled with the frame number so that a key press is acted
 * on at most once per frame.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValheimAxiom.Studio.Terrain;
using ValheimAxiom.Studio.Selection;

namespace ValheimAxiom.UI.Studio
{
    public sealed partial class WorkspaceCanvasModule
    {
        /// <summary>
        /// Creates a full-screen transparent root with a fixed-size panel centred at the top,
        /// holding three rows of label, editable value text and slider, plus a wrapped hint line.
        /// The overlay is left inactive at the end, so it stays hidden until a caller activates it.
        /// </summary>
        private void BuildScreenshotCameraOverlay()
        {
            _screenshotCameraOverlay = StudioUIFactory.CreateRect("ScreenshotCameraOverlay", _workspace, new Color(0f, 0f, 0f, 0f));
            StudioUIFactory.Stretch(_screenshotCameraOverlay.GetComponent<RectTransform>(), 0f, 0f, 0f, 0f);
            Image overlayImage = _screenshotCameraOverlay.GetComponent<Image>();
            if (overlayImage != null)
            {
                // The overlay covers the whole workspace, so its own image must not catch
                // raycasts. Otherwise every click meant for the viewport would land on it; only
                // the panel's children take input.
                overlayImage.raycastTarget = false;
            }

            GameObject panel = StudioUIFactory.CreateRect("ScreenshotCameraPanel", _screenshotCameraOverlay.transform, new Color(0.02f, 0.025f, 0.035f, 0.94f));
            RectTransform panelRect = panel.GetComponent<RectTransform>();
            // With anchors and pivot both at the top centre, the anchoredPosition of (0, -14) puts
            // the panel's top edge 14 units below the workspace top, centred horizontally.
            panelRect.anchorMin = new Vector2(0.5f, 1f);
            panelRect.anchorMax = new Vector2(0.5f, 1f);
            panelRect.pivot = new Vector2(0.5f, 1f);
            panelRect.anchoredPosition = new Vector2(0f, -14f);
            panelRect.sizeDelta = new Vector2(460f, 248f);
            Transform panelBody = panel.transform;
            Text title = StudioUIFactory.CreateText("ScreenshotCameraTitle", panelBody, "F9 Screenshot-Kamera", 14, StudioPalette.Text, TextAnchor.MiddleLeft);
            title.fontStyle = FontStyle.Bold;
            StudioUIFactory.SetTopLeft(title.rectTransform, 16f, 12f, 280f, 24f);
            Button fullscreenButton = StudioUIFactory.CreateButton("ScreenshotCameraFullscreen", panelBody, "Vollbild", 10, StudioPalette.AccentSoft, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(fullscreenButton.GetComponent<RectTransform>(), 318f, 10f, 126f, 28f);
            fullscreenButton.onClick.AddListener(CloseScreenshotSettingsForFullscreen);

            StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("ScreenshotFovLabel", panelBody, "FOV (Sichtfeld)", 10, StudioPalette.MutedText, TextAnchor.MiddleLeft).rectTransform, 16f, 52f, 140f, 22f);
            _screenshotFovValueText = StudioUIFactory.CreateText("ScreenshotFovValue", panelBody, "65°", 10, StudioPalette.Text, TextAnchor.MiddleRight);
            StudioUIFactory.SetTopLeft(_screenshotFovValueText.rectTransform, 360f, 52f, 84f, 22f);
            // Makes the FOV label editable through a getter and setter pair that read and write
            // the same property the slider uses, with the same 25 to 120 span as the slider.
            MakeNumericValueEditable(
                _screenshotFovValueText,
                "ScreenshotFovValueInput",
                25f,
                120f,
                true,
                0,
                "°",
                () => ScreenshotCameraFieldOfView,
                SetScreenshotCameraFieldOfView,
                "Screenshot-FOV");
            _screenshotFovSlider = CreateScreenshotFovSlider(panelBody, 16f, 80f, 428f, 12f);
            StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("ScreenshotMoveSpeedLabel", panelBody, "Kamera Bewegung", 10, StudioPalette.MutedText, TextAnchor.MiddleLeft).rectTransform, 16f, 104f, 140f, 22f);
            _screenshotMoveSpeedValueText = StudioUIFactory.CreateText("ScreenshotMoveSpeedValue", panelBody, "100%", 10, StudioPalette.Text, TextAnchor.MiddleRight);
            StudioUIFactory.SetTopLeft(_screenshotMoveSpeedValueText.rectTransform, 360f, 104f, 84f, 22f);
            // The getter turns the multiplier into a whole percent and clamps it to the slider's
            // range, e.g. 1.5 gives 150 and 12.0 gives 800.
            MakeNumericValueEditable(
                _screenshotMoveSpeedValueText,
                "ScreenshotMoveSpeedValueInput",
                10f,
                800f,
                true,
                0,
                "%",
                () => Mathf.Clamp(Mathf.RoundToInt(_cameraMoveSpeedMultiplier * 100f), 10, 800),
                OnScreenshotMoveSpeedPercentChanged,
                "Kamera-Bewegung");
            _screenshotMoveSpeedSlider = CreateCameraMoveSpeedPercentSlider(panelBody, 16f, 132f, 428f, 12f);
            StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("ScreenshotZoomLabel", panelBody, "Mausrad Zoom", 10, StudioPalette.MutedText, TextAnchor.MiddleLeft).rectTransform, 16f, 156f, 140f, 22f);
            _screenshotZoomValueText = StudioUIFactory.CreateText("ScreenshotZoomValue", panelBody, "25%", 10, StudioPalette.Text, TextAnchor.MiddleRight);
            StudioUIFactory.SetTopLeft(_screenshotZoomValueText.rectTransform, 360f, 156f, 84f, 22f);
            // Zoom is shown as a percent of its multiplier, clamped to 1 to 100, e.g. 0.25 shows
            // as 25.
            MakeNumericValueEditable(
                _screenshotZoomValueText,
                "ScreenshotZoomValueInput",
                1f,
                100f,
                true,
                0,
                "%",
                () => Mathf.Clamp(Mathf.RoundToInt(_cameraZoomMultiplier * 100f), 1, 100),
                OnScreenshotZoomPercentChanged,
                "Kamera-Zoom");
            _screenshotZoomSlider = CreateZoomPercentSlider(panelBody, 16f, 184f, 428f, 12f);
            Text hint = StudioUIFactory.CreateText(
                "ScreenshotCameraHint",
                panelBody,
                "Rechtsklick: Blick · Mittelklick halten: Pan · WASD/Space/Shift: fliegen · F9 wechselt Einstellungen/Vollbild · F8 = zurück zum Editor.",
                9,
                StudioPalette.MutedText,
                TextAnchor.UpperLeft);
            // Wraps the hint across lines and cuts off whatever does not fit in its 32-unit-high
            // box, rather than letting it spill below the panel.
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            hint.verticalOverflow = VerticalWrapMode.Truncate;
            StudioUIFactory.SetTopLeft(hint.rectTransform, 16f, 208f, 428f, 32f);
            _screenshotCameraOverlay.SetActive(false);
        }

        /// <summary>
        /// The slider uses whole numbers from 25 to 120 and starts at the rounded current FOV. Its
        /// fill, handle and target graphic are found by child path after BuildSimpleSliderVisuals
        /// runs, so that helper must create "Fill Area/Fill" and "Handle Slide Area/Handle". If
        /// either is missing, Find returns null and the GetComponent call throws.
        /// </summary>
        private Slider CreateScreenshotFovSlider(Transform body, float x, float y, float width, float height)
        {
            GameObject sliderGo = StudioUIFactory.CreateRect("ScreenshotFovSlider", body, new Color(0f, 0f, 0f, 0f));
            StudioUIFactory.SetTopLeft(sliderGo.GetComponent<RectTransform>(), x, y, width, height);
            Slider slider = sliderGo.AddComponent<Slider>();
            slider.minValue = 25f;
            slider.maxValue = 120f;
            slider.wholeNumbers = true;
            slider.value = Mathf.RoundToInt(_screenshotCameraFov);
            slider.direction = Slider.Direction.LeftToRight;
            BuildSimpleSliderVisuals(sliderGo, width, height, StudioPalette.AccentSoft, StudioPalette.Accent, new Vector2(9f, Mathf.Max(13f, height + 3f)));
            slider.fillRect = sliderGo.transform.Find("Fill Area/Fill").GetComponent<RectTransform>();
            slider.handleRect = sliderGo.transform.Find("Handle Slide Area/Handle").GetComponent<RectTransform>();
            slider.targetGraphic = sliderGo.transform.Find("Handle Slide Area/Handle").GetComponent<Image>();
            slider.onValueChanged.AddListener(value =>
            {
                // RefreshScreenshotFovText raises this flag while it writes the slider value.
                // Skipping here stops a programmatic refresh from being fed back into the setter
                // as if the user had dragged the slider.
                if (_updatingScreenshotFovSlider)
                {
                    return;
                }

                SetScreenshotCameraFieldOfView(value);
            });
            return slider;
        }

        private void RefreshScreenshotCameraUi()
        {
            // Refreshes the FOV, move-speed and zoom rows together so all three reflect the
            // current camera values.
            RefreshScreenshotFovText();
            RefreshScreenshotMoveSpeedText();
            RefreshScreenshotZoomText();
        }

        private void RefreshScreenshotFovText()
        {
            // Rounds the FOV before showing and pushing it, e.g. 64.6 becomes 65, shows "65°" and
            // sets the slider to 65.
            int fov = Mathf.RoundToInt(ScreenshotCameraFieldOfView);
            if (_screenshotFovValueText != null)
            {
                _screenshotFovValueText.text = fov.ToString("0") + "°";
            }

            if (_screenshotFovSlider != null)
            {
                // The flag is raised only for the duration of the write, so the slider's change
                // listener returns early for this update alone.
                _updatingScreenshotFovSlider = true;
                _screenshotFovSlider.value = fov;
                _updatingScreenshotFovSlider = false;
            }
        }

        private void RefreshScreenshotMoveSpeedText()
        {
            // Uses the same conversion as the editable value's getter, e.g. 0.05 rounds to 5 and
            // is clamped to 10, so the row reads "10%".
            int percent = Mathf.Clamp(Mathf.RoundToInt(_cameraMoveSpeedMultiplier * 100f), 10, 800);
            if (_screenshotMoveSpeedValueText != null)
            {
                _screenshotMoveSpeedValueText.text = percent.ToString("0") + "%";
            }

            if (_screenshotMoveSpeedSlider != null)
            {
                // Same guard pattern as the FOV row: the move-speed update flag brackets the
                // programmatic slider write.
                _updatingCameraMoveSpeedSlider = true;
                _screenshotMoveSpeedSlider.value = percent;
                _updatingCameraMoveSpeedSlider = false;
            }
        }

        private void RefreshScreenshotZoomText()
        {
            // Clamps to 1 to 100, e.g. a multiplier of 1.234 gives 123, which is shown as "100%".
            int percent = Mathf.Clamp(Mathf.RoundToInt(_cameraZoomMultiplier * 100f), 1, 100);
            if (_screenshotZoomValueText != null)
            {
                _screenshotZoomValueText.text = percent.ToString("0") + "%";
            }

            if (_screenshotZoomSlider != null)
            {
                _updatingZoomSlider = true;
                _screenshotZoomSlider.value = percent;
                _updatingZoomSlider = false;
            }
        }

        /// <summary>
        /// Stores the selector for later use and updates telemetry before any of the early exits,
        /// so the status bar keeps running even while the editor root is hidden or a modal is open.
        /// The camera reaches telemetry as an argument, since _currentEditorCamera is only assigned
        /// afterwards.
        /// </summary>
        public void UpdateSelectionInspector(StudioSelectionHover selector, Camera camera)
        {
            _currentSelectionHover = selector;
            UpdateStatusTelemetry(selector, camera);
            _currentEditorCamera = camera;
            UpdateDeselectViewportButtonLayout();

            if (_root == null || !_root.activeInHierarchy)
            {
                // Hiding the world-space number labels and snap markers on every exit path keeps
                // stale overlays off the screen while the inspector is not updating them.
                HideSelectionNumberLabels();
                HideSnapPointMarkers();
                return;
            }

            if (_tutorialOpen)
            {
                // While the tutorial is open, F7, Escape or Space close it. The decorations are
                // still hidden this frame, and the normal pass resumes on the next call.
                if (Input.GetKeyDown(KeyCode.F7) || Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Space))
                {
                    CloseTutorialOverlay();
                }

                HideSelectionNumberLabels();
                HideSnapPointMarkers();
                return;
            }

            if (_modalUiOpen)
            {
                HideSelectionNumberLabels();
                HideSnapPointMarkers();
                return;
            }

            // The build shortcut is handled only after the tutorial and modal checks, so keys
            // pressed inside those overlays never reach it.
            HandleBuildShortcut();

            // During camera navigation, decorations are suspended and every refresh below is
            // skipped for the frame. An active gizmo manipulation overrides this so the inspector
            // keeps tracking the dragged object.
            if (IsViewportNavigationActive() && !StudioSelectionHover.IsHotManipulating)
            {
                SuspendViewportDecorationsForNavigation();
                return;
            }

            RefreshContextPanelsIfNeeded();
            RefreshMoveSettingsTextThrottled();
            RefreshExtrudeSettingsTextThrottled();
            // Prefab previews and the vegetation catalog scan advance only while the bottom dock
            // is visible in the hierarchy.
            if (_bottomDock != null && _bottomDock.activeInHierarchy)
            {
                RefreshPrefabPreviews(false);
                TickVegetationCatalogScan();
            }
            // Goes through the 80 ms cache, so this call and the telemetry call in the same frame
            // normally get the same array.
            StudioSelectionHover.SelectionInfo[] selection = GetSelectionInfosForUi(selector);
            ApplySelectionInspectorIfChanged(selection);
            // While a paste preview is being placed, the number labels are hidden, but snap
            // markers are still updated below.
            if (StudioSelectionHover.IsPastePlacementPreviewActive)
            {
                HideSelectionNumberLabels();
            }
            else
            {
                UpdateSelectionNumberLabels(selection, camera);
            }
            UpdateSnapPointMarkers(selector, camera);
        }

        /// <summary>
        /// FPS is averaged over windows of at least 0.4 s of unscaled time. Frame deltas of 0, or
        /// of 1 s or more, are left out so pauses do not drag the average, e.g. 24 frames adding up
        /// to 0.4 s gives 24 / 0.4 = 60.
        /// </summary>
        private void UpdateStatusTelemetry(StudioSelectionHover selector, Camera camera)
        {
            if (_statusBar == null || !_statusBar.activeInHierarchy)
            {
                return;
            }

            float frameDt = Time.unscaledDeltaTime;
            if (frameDt > 0f && frameDt < 1f)
            {
                _statusFpsAccumulator += frameDt;
                _statusFpsFrames++;
                if (_statusFpsAccumulator >= 0.4f)
                {
                    _statusFpsValue = Mathf.RoundToInt(_statusFpsFrames / _statusFpsAccumulator);
                    _statusFpsAccumulator = 0f;
                    _statusFpsFrames = 0;
                    if (_fpsStatusText != null)
                    {
                        _fpsStatusText.text = "FPS: " + _statusFpsValue.ToString(CultureInfo.InvariantCulture);
                    }
                }
            }

            // Everything after the FPS counter, including raycasts and the process query, runs at
            // most once every 0.12 s.
            if (Time.unscaledTime < _statusTelemetryNextUpdate)
            {
                return;
            }

            _statusTelemetryNextUpdate = Time.unscaledTime + 0.12f;

            Vector3 worldLocation = Vector3.zero;
            Vector3 worldRotation = Vector3.zero;
            bool hasTransform = false;

            // Picks what to report. One selected item gives its own position and rotation. Several
            // give the mean position with the first item's rotation, e.g. (0,0,0) and (2,0,4) give
            // (1,0,2). With no selection, the code falls back to whatever is under the mouse
            // inside the viewport rect.
            StudioSelectionHover.SelectionInfo[] selection = selector != null ? GetSelectionInfosForUi(selector) : null;
            if (selection != null && selection.Length == 1)
            {
                worldLocation = selection[0].Position;
                worldRotation = selection[0].Rotation;
                hasTransform = true;
            }
            else if (selection != null && selection.Length > 1)
            {
                worldLocation = Vector3.zero;
                for (int i = 0; i < selection.Length; i++)
                {
                    worldLocation += selection[i].Position;
                }

                worldLocation /= selection.Length;
                worldRotation = selection[0].Rotation;
                hasTransform = true;
            }
            else if (camera != null && _hasCurrentViewportScreenRect && _currentViewportScreenRect.Contains(Input.mousePosition))
            {
                // RaycastAll returns hits in no set order, so they are sorted by distance to make
                // the loop take the nearest acceptable hit. Trigger colliders are ignored, and the
                // ray reaches 10000 units.
                RaycastHit[] hits = Physics.RaycastAll(camera.ScreenPointToRay(Input.mousePosition), 10000f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                for (int i = 0; i < hits.Length; i++)
                {
                    Transform hitTransform = hits[i].collider != null ? hits[i].collider.transform : null;
                    if (hitTransform == null)
                    {
                        continue;
                    }

                    string hitName = hitTransform.name ?? string.Empty;
                    // Hits whose collider object name contains any of these substrings, in any
                    // case, are skipped so editor helpers are not reported. Only the collider's
                    // own name is checked, not its parents' names.
                    if (hitName.IndexOf("ValheimStudio", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        hitName.IndexOf("Gizmo", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        hitName.IndexOf("Marker", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }

                    // A hit inside a Piece reports the piece root's position and rotation. Any
                    // other collider reports the exact hit point with the collider transform's
                    // rotation.
                    Piece piece = hitTransform.GetComponentInParent<Piece>();
                    Transform refTransform = piece != null ? piece.transform : hitTransform;
                    worldLocation = piece != null ? refTransform.position : hits[i].point;
                    worldRotation = refTransform.eulerAngles;
                    hasTransform = true;
                    break;
                }
            }

            if (_locationStatusText != null)
            {
                // Invariant culture with one decimal keeps the decimal point as '.' on every
                // locale, e.g. "Location: (12.3, 40.0, -5.5)".
                _locationStatusText.text = hasTransform
                    ? "Location: (" + worldLocation.x.ToString("0.0", CultureInfo.InvariantCulture) + ", " +
                      worldLocation.y.ToString("0.0", CultureInfo.InvariantCulture) + ", " +
                      worldLocation.z.ToString("0.0", CultureInfo.InvariantCulture) + ")"
                    : "Location: —";
            }

            if (_rotationStatusText != null)
            {
                _rotationStatusText.text = hasTransform
                    ? "Rotation: (" + worldRotation.x.ToString("0.0", CultureInfo.InvariantCulture) + "°, " +
                      worldRotation.y.ToString("0.0", CultureInfo.InvariantCulture) + "°, " +
                      worldRotation.z.ToString("0.0", CultureInfo.InvariantCulture) + "°)"
                    : "Rotation: —";
            }

            if (_memoryStatusText != null)
            {
                try
                {
                    // The process object is disposed by the using block. Working-set bytes are
                    // divided down to whole megabytes, e.g. 157286400 gives 150, and N0 groups
                    // thousands with commas. Any exception shows a dash instead.
                    using (Process process = Process.GetCurrentProcess())
                    {
                        long megabytes = process.WorkingSet64 / (1024L * 1024L);
                        _memoryStatusText.text = "Memory: " + megabytes.ToString("N0", CultureInfo.InvariantCulture) + " MB";
                    }
                }
                catch
                {
                    _memoryStatusText.text = "Memory: —";
                }
            }
        }

        private void RefreshContextPanelsIfNeeded()
        {
            // Builds a key from the tool label (null treated as empty), the browser flag and the
            // tutorial flag, e.g. "Build|1|0". RefreshContextPanels runs only when this key
            // differs from the one stored last time.
            string signature =
                (_activeToolLabel ?? string.Empty) + "|" +
                (_showBrowser ? "1" : "0") + "|" +
                (_tutorialOpen ? "1" : "0");
            if (string.Equals(signature, _lastContextPanelSignature, StringComparison.Ordinal))
            {
                return;
            }

            _lastContextPanelSignature = signature;
            RefreshContextPanels();
        }

        private void RefreshMoveSettingsTextThrottled()
        {
            float now = Time.unscaledTime;
            if (now < _nextMoveSettingsUiRefreshTime)
            {
                return;
            }

            // Limits RefreshMoveSettingsText to once every 0.2 s of unscaled time.
            _nextMoveSettingsUiRefreshTime = now + 0.2f;
            RefreshMoveSettingsText();
        }

        private void RefreshExtrudeSettingsTextThrottled()
        {
            // Checks activeSelf rather than activeInHierarchy, so the text still refreshes when
            // the panel itself is on but a parent is hidden.
            if (_extrudeContextPanel == null || !_extrudeContextPanel.activeSelf)
            {
                return;
            }

            float now = Time.unscaledTime;
            if (now < _nextExtrudeSettingsUiRefreshTime)
            {
                return;
            }

            _nextExtrudeSettingsUiRefreshTime = now + 0.2f;
            RefreshExtrudeSettingsText();
        }

        private StudioSelectionHover.SelectionInfo[] GetSelectionInfosForUi(StudioSelectionHover selector)
        {
            float now = Time.unscaledTime;
            // Returns the cached array for 80 ms after the last fetch. The cache is bypassed for a
            // null selector, so that case always builds and caches a fresh empty array and
            // restarts the timer.
            if (selector != null && _cachedSelectionInfos != null && now < _nextSelectionInfoUiRefreshTime)
            {
                return _cachedSelectionInfos;
            }

            _nextSelectionInfoUiRefreshTime = now + 0.08f;
            if (selector == null)
            {
                _cachedSelectionInfos = new StudioSelectionHover.SelectionInfo[0];
                return _cachedSelectionInfos;
            }

            try
            {
                // Any exception thrown while reading the selection is treated as an empty
                // selection, so the HUD keeps running.
                _cachedSelectionInfos = selector.GetSelectionInfos();
            }
            catch
            {
                _cachedSelectionInfos = new StudioSelectionHover.SelectionInfo[0];
            }

            return _cachedSelectionInfos;
        }

        private void ApplySelectionInspectorIfChanged(StudioSelectionHover.SelectionInfo[] selection)
        {
            // The remaining-build line is rewritten on every call and needs exactly one selected
            // item. The full inspector below is applied only when the signature changes.
            SetText(_remainingBuildText, selection != null && selection.Length == 1
                ? "Weiterbau: " + StudioStructuralIntegrityPreview.RemainingLabel(selection[0].InstanceId)
                : "Weiterbau: einzelnes Bauteil wählen");
            string signature = BuildSelectionInspectorSignature(selection);
            if (string.Equals(signature, _lastSelectionInspectorSignature, StringComparison.Ordinal))
            {
                return;
            }

            _lastSelectionInspectorSignature = signature;
            ApplySelectionInspector(selection);
        }

        private string BuildSelectionInspectorSignature(StudioSelectionHover.SelectionInfo[] selection)
        {
            // With nothing selected, the key carries the tool, build label and prefab name, so the
            // empty-state inspector is re-applied when any of those change.
            if (selection == null || selection.Length == 0)
            {
                return "none|" + (_activeToolLabel ?? string.Empty) + "|" + (_selectedBuildLabel ?? string.Empty) + "|" + (_selectedBuildPrefabName ?? string.Empty);
            }

            // Starts with the item count so selections of different sizes never collide. Each item
            // adds its id, its position in hundredths (1.234 gives 123) and its support percent,
            // so only a move of about 0.005 or more changes the key.
            StringBuilder sb = new StringBuilder(64 + selection.Length * 36);
            sb.Append(selection.Length);
            for (int i = 0; i < selection.Length; i++)
            {
                StudioSelectionHover.SelectionInfo info = selection[i];
                sb.Append('|').Append(info.InstanceId);
                sb.Append(':').Append(Mathf.RoundToInt(info.Position.x * 100f));
                sb.Append(',').Append(Mathf.RoundToInt(info.Position.y * 100f));
                sb.Append(',').Append(Mathf.RoundToInt(info.Position.z * 100f));
                // Rotation is scaled by 10 before rounding, so that factor also sets how
                // fine a rotation change must be to count.
                sb.Append(':').Append(Mathf.RoundToInt(info.Rotation.x * 10f));
                sb.Append(',').Append(Mathf.RoundToInt(info.Rotation.y * 10f));
                sb.Append(',').Append(Mathf.RoundToInt(info.Rotation.z * 10f));
                sb.Append(':').Append(info.SupportPercent);
            }

            return sb.ToString();
        }

        public bool HandleViewModeShortcutInput()
        {
            // Custom bindings are checked first; when one fires, none of the built-in view toggles
            // run this frame.
            if (HandleCustomShortcutInput())
            {
                return true;
            }

            if (StudioShortcutBindings.IsShortcutDown("BrowserFullscreen"))
            {
                // Leaving browser fullscreen restores the viewport-fullscreen state saved on
                // entry. The browser then stays visible only if the viewport is not fullscreen and
                // the dock is enabled.
                if (_browserFullscreen)
                {
                    _browserFullscreen = false;
                    _viewportFullscreen = _restoreViewportFullscreenAfterBrowser;
                    _restoreViewportFullscreenAfterBrowser = false;
                    _showBrowser = !_viewportFullscreen && _buildBrowserDockEnabled;
                }
                else
                {
                    // Entering browser fullscreen switches to the Build tool if another tool is
                    // active, and remembers the viewport state. For example, with the viewport
                    // fullscreen, entering sets it false and the saved flag true, and leaving
                    // turns the viewport back on.
                    if (!IsBuildToolLabel(_activeToolLabel))
                    {
                        ActivateNamedTool("Build");
                    }

                    _restoreViewportFullscreenAfterBrowser = _viewportFullscreen;
                    _viewportFullscreen = false;
                    _browserFullscreen = true;
                    _showBrowser = true;
                }

                ApplyLayout();
                SetStatus(_browserFullscreen
                    ? "Build-Browser Vollbild (Tab). F1 fuer reinen Viewport, Escape zum Zurueckkehren."
                    : _viewportFullscreen
                        ? "Viewport-Vollbild wiederhergestellt."
                        : "Build-Browser Vollbild geschlossen.");
                return true;
            }

            if (StudioShortcutBindings.IsShortcutDown("ViewportFullscreen"))
            {
                // The viewport toggle drops any browser fullscreen and clears the saved state, so
                // a later exit does not restore an older viewport mode.
                _browserFullscreen = false;
                _restoreViewportFullscreenAfterBrowser = false;
                bool toggledViewport = !_viewportFullscreen;
                _viewportFullscreen = toggledViewport;
                _showBrowser = !toggledViewport && _buildBrowserDockEnabled;
                ApplyLayout();
                SetStatus(_viewportFullscreen ? "Viewport-Vollbild aktiv. F1 oder Escape zum Zurueckkehren." : "Viewport-Vollbild beendet.");
                return true;
            }

            if (_browserFullscreen || _viewportFullscreen)
            {
                // Escape leaves either fullscreen mode. The viewport goes back to the state saved
                // by browser fullscreen, which is false when that mode was never entered, and the
                // browser follows the dock setting.
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    _browserFullscreen = false;
                    _viewportFullscreen = _restoreViewportFullscreenAfterBrowser;
                    _restoreViewportFullscreenAfterBrowser = false;
                    _showBrowser = _buildBrowserDockEnabled;
                    ApplyLayout();
                    SetStatus("Vollbild beendet.");
                    return true;
                }
            }

            return false;
        }

        public bool HandleGlobalShortcutInput()
        {
            // The checks run in priority order, and each returns true to report that the key was
            // consumed.
            if (HandleShortcutsOverlayInput())
            {
                return true;
            }

            // When _lastCustomShortcutFrame already equals the current frame, the frame is
            // reported as handled and nothing else is tried.
            if (_lastCustomShortcutFrame == Time.frameCount)
            {
                return true;
            }

            if (HandleCustomShortcutInput())
            {
                return true;
            }

            // While the tutorial is open, every key is consumed; only F7, Escape or Space act, and
            // they close it.
            if (_tutorialOpen)
            {
                if (Input.GetKeyDown(KeyCode.F7) || Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Space))
                {
                    CloseTutorialOverlay();
                }
                return true;
            }

            // When a text field is active, false is returned so typed letters do not fire the
            // single-key shortcuts below. The checks above still run first.
            if (IsTextInputActive())
            {
                return false;
            }

            if (StructuralMenuOpen && Input.GetKeyDown(KeyCode.O))
            {
                StudioSelectionHover.Instance?.DeselectAllFromShortcut();
                return true;
            }

            if (Input.GetKeyDown(KeyCode.X) && !StudioSelectionHover.IsDirectMoveActive)
            {
                // Returns true even when DeselectSelectionRequested has no subscribers, so X is
                // consumed either way.
                if (DeselectSelectionRequested != null)
                {
                    DeselectSelectionRequested();
                }
                return true;
            }

            if (_cameraSettingsPanel != null && _cameraSettingsPanel.activeSelf && Input.GetKeyDown(KeyCode.Escape))
            {
                _cameraSettingsPanel.SetActive(false);
                // Stamps the frame so the build-shortcut checks below, and any later call this
                // frame, skip their handling.
                _lastBuildShortcutFrameHandled = Time.frameCount;
                SetStatus("Kamerasteuerung geschlossen.");
                return true;
            }

            // Once any shortcut below has been handled this frame, repeated calls in the same
            // frame return false instead of acting again.
            if (Time.frameCount == _lastBuildShortcutFrameHandled)
            {
                return false;
            }

            if (StudioShortcutBindings.IsShortcutDown("Extrude") &&
                StudioSelectionHover.ExtrudeToolActive &&
                string.Equals(_activeToolLabel, "Extrude", StringComparison.OrdinalIgnoreCase))
            {
                _lastBuildShortcutFrameHandled = Time.frameCount;
                ApplyExtrudeFromUi();
                return true;
            }

            if (Input.GetKeyDown(KeyCode.Backspace) && HandleBackspaceNavigation())
            {
                _lastBuildShortcutFrameHandled = Time.frameCount;
                return true;
            }

            if (StudioSelectionHover.GetBuildDismissShortcutDown() && TryDismissActiveBuildMaterialFromShortcut())
            {
                _lastBuildShortcutFrameHandled = Time.frameCount;
                return true;
            }

            // Undo and Redo run the top toolbar arrows. In point selection the undo key removes the
            // last snap point instead, which the hover handles itself.
            if (StudioShortcutBindings.IsShortcutDown("Undo") && !StudioSelectionHover.FourPointSelectionMode)
            {
                // Each handled shortcut stamps the frame before acting so it cannot fire twice in
                // one frame.
                _lastBuildShortcutFrameHandled = Time.frameCount;
                TriggerUndoToolbarActionFromShortcut();
                return true;
            }

            if (StudioShortcutBindings.IsShortcutDown("Redo"))
            {
                _lastBuildShortcutFrameHandled = Time.frameCount;
                TriggerRedoToolbarActionFromShortcut();
                return true;
            }

            // Undo and Redo are checked before this, so they still work with Ctrl or Alt held.
            // Every single-key shortcut after this point is ignored while either modifier is down.
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
            {
                return false;
            }

            bool selectToolActive = string.Equals(_activeToolLabel, "Select", StringComparison.OrdinalIgnoreCase) ||
                StudioSelectionHover.ToolMode == StudioSelectionHover.StudioToolMode.Select;
            // Z or Y toggles drag selection through depth only while the left mouse button is up.
            // During a drag, the frame is still stamped but false is returned.
            if ((Input.GetKeyDown(KeyCode.Z) || Input.GetKeyDown(KeyCode.Y)) && selectToolActive)
            {
                _lastBuildShortcutFrameHandled = Time.frameCount;
                if (!Input.GetMouseButton(0))
                {
                    ToggleDragSelectionThroughDepth();
                }

                return !Input.GetMouseButton(0);
            }

            bool snapShortcut = Input.GetKeyDown(KeyCode.Alpha4) || Input.GetKeyDown(KeyCode.Keypad4);
            bool moveContextActive = string.Equals(_activeToolLabel, "Move", StringComparison.OrdinalIgnoreCase) ||
                StudioSelectionHover.ToolMode == StudioSelectionHover.StudioToolMode.Move ||
                IsBuildToolLabel(_activeToolLabel);
            // The 4 key favours the move context, meaning the Move label, Move mode or a Build
            // tool, over Select. The four-point toggle is reached only when no move context
            // applies.
            if (snapShortcut && moveContextActive)
            {
                _lastBuildShortcutFrameHandled = Time.frameCount;
                StudioSelectionHover.ToggleMoveSourceSnapPickerMode();
                SetStatus("Move: " + StudioSelectionHover.GetMoveSourceSnapPickerModeLabel() + " | Source-Punkt am bewegten Objekt wählen, Ziel-Punkt am Zielobjekt wählen.");
                RefreshMoveSettingsText();
                return true;
            }

            if (snapShortcut && selectToolActive)
            {
                _lastBuildShortcutFrameHandled = Time.frameCount;
                ToggleFourPointSelectionMode();
                return true;
            }

            if (StudioShortcutBindings.IsShortcutDown("Move"))
            {
                _lastBuildShortcutFrameHandled = Time.frameCount;
                ActivateNamedTool("Move");
                SetStatus("Move-Menü per M geöffnet.");
                return true;
            }

            if (StudioShortcutBindings.IsShortcutDown("Select"))
            {
                _lastBuildShortcutFrameHandled = Time.frameCount;
                ActivateSelectTool();
                return true;
            }

            if (StudioShortcutBindings.IsShortcutDown("Build"))
            {
                _lastBuildShortcutFrameHandled = Time.frameCount;
                ToggleBuildToolFromShortcut();
                return true;
            }

            // These tool shortcuts open their tool as its button in the tools dock does.
            string[] toolShortcutIds = { "ExtrudeTool", "Terrain", "Vegetation", "BlueprintCreate", "BlueprintLibrary" };
            // These labels pair with toolShortcutIds by index, so both arrays must stay the same
            // length and order; the first matching shortcut wins.
            string[] toolLabels = { "Extrude", "Terrain", "Vegetation", "Blueprint erstellen", "Blueprints" };
            for (int i = 0; i < toolShortcutIds.Length; i++)
            {
                if (StudioShortcutBindings.IsShortcutDown(toolShortcutIds[i]))
                {
                    _lastBuildShortcutFrameHandled = Time.frameCount;
                    ActivateNamedTool(toolLabels[i]);
                    return true;
                }
            }

            if (StudioShortcutBindings.IsShortcutDown("ToggleBrowser"))
            {
                _lastBuildShortcutFrameHandled = Time.frameCount;
                ToggleBrowser();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Input.GetKeyDown with a string throws for a key name Unity does not know, so any
        /// exception is turned into false.
        /// </summary>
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
        /// Backspace steps back one level in this order: settings panel, terrain submenu,
        /// structural menu, blueprint folder, main tools. It returns false only on the Tools main
        /// view, where there is nothing to go back to; every other path returns true.
        /// </summary>
        private bool HandleBackspaceNavigation()
        {
            if (_editorSettingsPanel != null && _editorSettingsPanel.activeInHierarchy)
            {
                _editorSettingsPanel.SetActive(false);
                return true;
            }

            if (CloseTerrainSubmenu())
            {
                return true;
            }

            if (CloseStructuralMenuToBuild())
            {
                return true;
            }

            if (string.Equals(_activeToolLabel, "Tools", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.Equals(_activeToolLabel, "Select", StringComparison.OrdinalIgnoreCase))
            {
                ReturnToMainToolsFromContext();
                return true;
            }

            if (IsBlueprintLibraryActive())
            {
                string rootPath = GetBlueprintRootPath();
                // Goes up one folder only when a path is set and differs from the blueprint root.
                // At the root, or with no path, control falls through to return to the main tools.
                if (!string.IsNullOrEmpty(_blueprintBrowserPath) && !SamePath(rootPath, _blueprintBrowserPath))
                {
                    BlueprintBrowserGoUp();
                    SetStatus("Blueprints: eine Ordnerebene zurück.");
                    return true;
                }
            }

            ReturnToMainToolsFromContext();
            return true;
        }

        private void ReturnToMainToolsFromContext()
        {
            // Clears the extrude tool, terrain tool and build prefab and sets Select mode before
            // the label and layout change, so the refreshed buttons and layout reflect the reset
            // state.
            HideTopMenu();
            _showBrowser = false;
            if (StudioSelectionHover.ExtrudeToolActive)
            {
                StudioSelectionHover.SetExtrudeToolActive(false);
            }
            DeactivateTerrainTool();
            StudioSelectionHover.ClearBuildPlacementPrefab();
            StudioSelectionHover.SetToolMode(StudioSelectionHover.StudioToolMode.Select);
            _activeToolLabel = "Tools";
            RefreshToolButtons();
            ApplyLayout();
            SetStatus("Zurück zur Tools-Hauptansicht.");
        }

        private void ToggleBuildToolFromShortcut()
        {
            // The build key first closes an open structural menu back to Build. If the Build tool
            // is already active, it closes to the main tools; otherwise it opens Build
            // immediately.
            if (CloseStructuralMenuToBuild())
            {
                return;
            }

            if (IsBuildToolLabel(_activeToolLabel))
            {
                CloseBuildToolToMainTools();
                return;
            }

            ActivateBuildToolInstant();
        }
    }
}
