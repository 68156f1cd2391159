/*
 * Runs the blueprint-creation white-room mode and builds the bottom build-browser dock. Opening
 * the create dialog asks the host for a preview blueprint, or writes a header-only stub into a
 * cache folder. It then hides the workspace panels after recording their visibility, reshapes the
 * dialog into a slim top strip and starts the selector's capture studio. Each frame,
 * HandleBlueprintCaptureStudioFrame drives the studio and saves on # or backquote. Confirming
 * captures a screenshot if none exists, raises CreateBlueprintRequested, refreshes the browser and
 * closes, which ends the studio and restores the recorded panel states.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using ValheimAxiom.Studio;
using ValheimAxiom.Studio.Selection;

namespace ValheimAxiom.UI.Studio
{
    public sealed partial class WorkspaceCanvasModule
    {
        /// <summary>
        /// Reports whether the dialog's name field currently owns keyboard input, either through
        /// its own focus flag or because the event system's selected object is the field or lies
        /// under it. Any exception in these lookups yields false.
        /// </summary>
        private bool IsBlueprintCreateNameInputActive()
        {
            try
            {
                if (_blueprintCreateDialogNameInput == null || !_blueprintCreateDialogNameInput.isActiveAndEnabled)
                    return false;

                if (_blueprintCreateDialogNameInput.isFocused)
                    return true;

                // With no EventSystem, selected stays null and both alternatives below are false.
                EventSystem current = EventSystem.current;
                GameObject selected = current != null ? current.currentSelectedGameObject : null;
                // && binds tighter than ||, so this is two separate null-guarded tests joined by
                // or; IsChildOf also returns true for the field's own transform.
                return selected != null && selected == _blueprintCreateDialogNameInput.gameObject ||
                       selected != null && selected.transform != null && selected.transform.IsChildOf(_blueprintCreateDialogNameInput.transform);
            }
            catch { return false; }
        }

        /// <summary>
        /// Switches between the normal editor layout and the studio layout. Calls must alternate
        /// true and false: entering overwrites the restore fields with the current activeSelf
        /// values, so a second true call would record the already-hidden panels and leave them
        /// hidden when studio mode ends.
        /// </summary>
        private void SetBlueprintStudioUiActive(bool active)
        {
            if (active)
            {
                // A panel that doesn't exist records false, so the restore branch has nothing to
                // re-enable for it.
                _restoreTopBarAfterBlueprintStudio = _topBar != null && _topBar.activeSelf;
                _restoreLeftDockAfterBlueprintStudio = _leftDock != null && _leftDock.activeSelf;
                _restoreRightDockAfterBlueprintStudio = _rightDock != null && _rightDock.activeSelf;
                _restoreBottomDockAfterBlueprintStudio = _bottomDock != null && _bottomDock.activeSelf;
                _restoreStatusBarAfterBlueprintStudio = _statusBar != null && _statusBar.activeSelf;
                _restoreViewportFrameAfterBlueprintStudio = _viewportFrame != null && _viewportFrame.activeSelf;

                if (_topBar != null) _topBar.SetActive(false);
                if (_leftDock != null) _leftDock.SetActive(false);
                if (_rightDock != null) _rightDock.SetActive(false);
                if (_bottomDock != null) _bottomDock.SetActive(false);
                if (_statusBar != null) _statusBar.SetActive(false);
                if (_viewportFrame != null) _viewportFrame.SetActive(false);
            }
            else
            {
                // Each panel returns to the state recorded on entry rather than simply being
                // switched on.
                if (_topBar != null) _topBar.SetActive(_restoreTopBarAfterBlueprintStudio);
                if (_leftDock != null) _leftDock.SetActive(_restoreLeftDockAfterBlueprintStudio);
                if (_rightDock != null) _rightDock.SetActive(_restoreRightDockAfterBlueprintStudio);
                if (_bottomDock != null) _bottomDock.SetActive(_restoreBottomDockAfterBlueprintStudio);
                if (_statusBar != null) _statusBar.SetActive(_restoreStatusBarAfterBlueprintStudio);
                if (_viewportFrame != null) _viewportFrame.SetActive(_restoreViewportFrameAfterBlueprintStudio);
                // Runs layout again because the panels reappear only now and need sizing against
                // each other.
                ApplyLayout();
            }

            if (_blueprintCreateDialogOverlay != null)
            {
                Image overlayBg = _blueprintCreateDialogOverlay.GetComponent<Image>();
                if (overlayBg != null)
                {
                    // In studio mode the overlay becomes fully transparent so the scene stays
                    // visible; in dialog mode it dims the screen with 72% black. raycastTarget is
                    // off in both modes, so the overlay itself never takes pointer hits.
                    overlayBg.color = active ? new Color(0f, 0f, 0f, 0f) : new Color(0f, 0f, 0f, 0.72f);
                    overlayBg.raycastTarget = false;
                }
            }

            if (_blueprintCreateDialogPanel != null)
            {
                Image panelBg = _blueprintCreateDialogPanel.GetComponent<Image>();
                if (panelBg != null)
                {
                    // The panel is more see-through in studio mode (alpha 0.70) than as a dialog
                    // (0.985); with raycastTarget off, only its child controls receive clicks.
                    panelBg.color = active ? new Color(0.015f, 0.025f, 0.035f, 0.70f) : new Color(0.012f, 0.018f, 0.026f, 0.985f);
                    panelBg.raycastTarget = false;
                }

                RectTransform panelRect = _blueprintCreateDialogPanel.GetComponent<RectTransform>();
                if (panelRect != null)
                {
                    // Studio mode pins the panel to the top centre as an 820 by 108 strip hanging
                    // 16 units below the top edge. Dialog mode centres a 760 by 560 box.
                    if (active)
                    {
                        panelRect.anchorMin = new Vector2(0.5f, 1f);
                        panelRect.anchorMax = new Vector2(0.5f, 1f);
                        panelRect.pivot = new Vector2(0.5f, 1f);
                        panelRect.sizeDelta = new Vector2(820f, 108f);
                        panelRect.anchoredPosition = new Vector2(0f, -16f);
                    }
                    else
                    {
                        panelRect.anchorMin = new Vector2(0.5f, 0.5f);
                        panelRect.anchorMax = new Vector2(0.5f, 0.5f);
                        panelRect.pivot = new Vector2(0.5f, 0.5f);
                        panelRect.sizeDelta = new Vector2(760f, 560f);
                        panelRect.anchoredPosition = Vector2.zero;
                    }
                }
            }

            // Passing !active shows these decorative elements only in dialog mode; the capture
            // button below is hidden in both modes.
            SetBlueprintStudioElementVisible("BlueprintCreateDialogTitle", !active);
            SetBlueprintStudioElementVisible("BlueprintCreateDialogSubtitle", !active);
            SetBlueprintStudioElementVisible("BlueprintCreateDialogPreviewFrame", !active);
            SetBlueprintStudioElementVisible("BlueprintCreateDialogFolderLabel", !active);
            SetBlueprintStudioElementVisible("BlueprintCreateDialogFolder", !active);
            SetBlueprintStudioElementVisible("BlueprintCreateDialogHint", !active);
            if (_blueprintCreateDialogCaptureButton != null) _blueprintCreateDialogCaptureButton.gameObject.SetActive(false);
            PositionBlueprintStudioControls(active);
        }

        /// <summary>
        /// Transform.Find with a plain name searches only direct children of the panel. A name that
        /// isn't found is ignored.
        /// </summary>
        private void SetBlueprintStudioElementVisible(string name, bool visible)
        {
            if (_blueprintCreateDialogPanel == null) return;
            Transform child = _blueprintCreateDialogPanel.transform.Find(name);
            if (child != null) child.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Places the name label, name input, info text and cancel and save buttons for the chosen
        /// mode. Studio mode packs them into the top strip, with the buttons on a lower row at the
        /// right. Dialog mode spreads them over the larger centred box.
        /// </summary>
        private void PositionBlueprintStudioControls(bool studioMode)
        {
            if (_blueprintCreateDialogPanel == null) return;

            Transform nameLabel = _blueprintCreateDialogPanel.transform.Find("BlueprintCreateDialogNameLabel");
            Transform cancelButton = _blueprintCreateDialogPanel.transform.Find("BlueprintCreateDialogCancel");
            Transform saveButton = _blueprintCreateDialogPanel.transform.Find("BlueprintCreateDialogSave");

            if (studioMode)
            {
                if (nameLabel != null) StudioUIFactory.SetTopLeft(nameLabel.GetComponent<RectTransform>(), 18f, 12f, 140f, 18f);
                if (_blueprintCreateDialogNameInput != null) StudioUIFactory.SetTopLeft(_blueprintCreateDialogNameInput.GetComponent<RectTransform>(), 18f, 34f, 260f, 28f);

                if (_blueprintCreateDialogInfoText != null) StudioUIFactory.SetTopLeft(_blueprintCreateDialogInfoText.rectTransform, 300f, 14f, 500f, 44f);
                if (cancelButton != null) StudioUIFactory.SetTopLeft(cancelButton.GetComponent<RectTransform>(), 572f, 70f, 112f, 28f);
                if (saveButton != null) StudioUIFactory.SetTopLeft(saveButton.GetComponent<RectTransform>(), 688f, 70f, 116f, 28f);
            }
            else
            {
                if (nameLabel != null) StudioUIFactory.SetTopLeft(nameLabel.GetComponent<RectTransform>(), 300f, 260f, 160f, 18f);
                if (_blueprintCreateDialogNameInput != null) StudioUIFactory.SetTopLeft(_blueprintCreateDialogNameInput.GetComponent<RectTransform>(), 300f, 248f, 356f, 30f);
                if (_blueprintCreateDialogInfoText != null) StudioUIFactory.SetTopLeft(_blueprintCreateDialogInfoText.rectTransform, 300f, 96f, 436f, 138f);
                if (cancelButton != null) StudioUIFactory.SetTopLeft(cancelButton.GetComponent<RectTransform>(), 438f, 506f, 132f, 32f);
                if (saveButton != null) StudioUIFactory.SetTopLeft(saveButton.GetComponent<RectTransform>(), 586f, 506f, 150f, 32f);
            }
        }

        /// <summary>
        /// Produces a file path inside a cache subfolder of the blueprint folder. It creates that
        /// subfolder, deletes earlier cached preview files, and writes a header-only stub blueprint
        /// when the target file is absent. Any failure in this chain returns an empty string, which
        /// the callers test with IsNullOrEmpty.
        /// </summary>
        private string BuildBlueprintStudioPreviewPath()
        {
            try
            {
                string folder = _blueprintFolderPath;
                if (string.IsNullOrWhiteSpace(folder))
                    folder = StudioSelectionHover.GetDefaultBlueprintFolder();

                // The folder is trimmed and then has environment variables expanded, so a setting
                // written with a %VAR% segment resolves to a real directory before the cache path
                // is combined.
                folder = Environment.ExpandEnvironmentVariables(folder.Trim());
                string cacheFolder = System.IO.Path.Combine(folder, ".valheimstudio_preview_cache");
                Directory.CreateDirectory(cacheFolder);

                try
                {
                    // The pattern matches every file with the preview prefix, so each call clears
                    // all previous previews. A file that can't be deleted is skipped and the loop
                    // goes on; an error while listing is also swallowed.
                    string[] oldCaches = Directory.GetFiles(cacheFolder, "__axiom_preview_*.*");
                    for (int i = 0; i < oldCaches.Length; i++)
                    {
                        try { File.Delete(oldCaches[i]); } catch {}
                    }
                }
                catch {}

                // An empty name falls back to Blueprint_ followed by the local date and time in
                // yyyyMMdd_HHmmss form.
                string name = _blueprintNameText;
                if (string.IsNullOrWhiteSpace(name))
                    name = "Blueprint_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");

                name = name.Trim();
                // Each character that is invalid in file names becomes an underscore; for example
                // "Hall/Gate" turns into "Hall_Gate".
                char[] invalid = System.IO.Path.GetInvalidFileNameChars();
                for (int i = 0; i < invalid.Length; i++)
                    name = name.Replace(invalid[i], '_');
                if (string.IsNullOrWhiteSpace(name))
                    name = "Blueprint_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");

                // For the name Hall_Gate the file becomes __axiom_preview_Hall_Gate.blueprint in
                // the cache folder. The stub holds only header lines separated by CRLF. Because
                // the cleanup above usually removes the file, the stub is normally rewritten on
                // each call.
                string path = System.IO.Path.Combine(cacheFolder, "__axiom_preview_" + name + ".blueprint");
                if (!File.Exists(path))
                    File.WriteAllText(path, "#Name:" + name + "\r\n#Creator:ValheimStudio\r\n#Description:\"Preview only\"\r\n#Category:Preview\r\n");
                return path;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Static so that pointer code without a module reference can ask through _activeInstance.
        /// Returns false when there is no instance or the panel is not active in the hierarchy.
        /// RectangleContainsScreenPoint needs a null camera for ScreenSpaceOverlay canvases and the
        /// canvas's world camera otherwise.
        /// </summary>
        public static bool IsPointerOverBlueprintCaptureControls()
        {
            WorkspaceCanvasModule module = _activeInstance;
            if (module == null || module._blueprintCreateDialogPanel == null || !module._blueprintCreateDialogPanel.activeInHierarchy)
                return false;

            RectTransform rect = module._blueprintCreateDialogPanel.GetComponent<RectTransform>();
            Canvas canvas = rect.GetComponentInParent<Canvas>();
            Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            return RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition, cam);
        }

        /// <summary>
        /// Per-frame entry that does nothing unless the selector and camera are present and the
        /// capture studio is running.
        /// </summary>
        public void HandleBlueprintCaptureStudioFrame(StudioSelectionHover selector, Camera camera)
        {
            if (selector == null || camera == null || !selector.IsBlueprintCaptureStudioActive())
                return;

            // The flag covers any focused text field, including the dialog's name input, and is
            // passed on to the selector.
            bool textInput = IsTextInputActive() || IsBlueprintCreateNameInputActive();
            selector.UpdateBlueprintCaptureStudio(camera, textInput);

            // The save hotkeys fire only while no text field has focus, so typing # into the
            // blueprint name doesn't save.
            if (!textInput && (Input.GetKeyDown(KeyCode.Hash) || Input.GetKeyDown(KeyCode.BackQuote)))
                ConfirmBlueprintCreateDialog();
        }

        /// <summary>
        /// Does nothing unless the overlay exists. Order of steps: fill defaults, request a
        /// preview, fill the fields, hide markers, mark the UI modal, show the overlay on top,
        /// switch to studio layout, start the capture studio, and finally clear keyboard selection.
        /// </summary>
        private void OpenBlueprintCreateDialog()
        {
            if (_blueprintCreateDialogOverlay == null) return;

            if (string.IsNullOrWhiteSpace(_blueprintFolderPath))
                _blueprintFolderPath = StudioSelectionHover.GetDefaultBlueprintFolder();
            if (string.IsNullOrWhiteSpace(_blueprintNameText))
                _blueprintNameText = "Blueprint_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");

            _blueprintCreateDialogCaptured = false;
            // The host writes a preview blueprint of the live selection into the preview cache;
            // without it the header-only stub stands in.
            StudioSelectionHover.BlueprintSaveResult preview = CreateBlueprintPreviewRequested != null
                ? CreateBlueprintPreviewRequested(_blueprintNameText, _blueprintFolderPath, _blueprintUseSelectionCenter, _blueprintIncludeScale)
                : default(StudioSelectionHover.BlueprintSaveResult);
            // default(BlueprintSaveResult) has Success false, so with no subscriber, or when the
            // host reports failure, the path comes from the locally written stub.
            _blueprintCreateDialogPreviewPath = preview.Success ? preview.Path : BuildBlueprintStudioPreviewPath();

            if (_blueprintCreateDialogNameInput != null) _blueprintCreateDialogNameInput.text = _blueprintNameText;
            if (_blueprintCreateDialogFolderText != null) _blueprintCreateDialogFolderText.text = _blueprintFolderPath;
            // The preview image loads from the host's preview file on success; otherwise it shows
            // a placeholder texture.
            if (_blueprintCreateDialogPreviewImage != null) _blueprintCreateDialogPreviewImage.texture = preview.Success ? CreateBlueprintPreviewTexture(preview.Path) : CreateBlueprintPlaceholderTexture(false);
            if (_blueprintCreateDialogInfoText != null) _blueprintCreateDialogInfoText.text = "White-Room wird geöffnet...";
            if (_blueprintCreateDialogCaptureButtonText != null) _blueprintCreateDialogCaptureButtonText.text = "Speichern (#)";

            HideSelectionNumberLabels();
            HideSnapPointMarkers();
            _modalUiOpen = true;
            _blueprintCreateDialogOverlay.SetActive(true);
            // Moving the overlay to the last sibling draws it above the other canvas children.
            _blueprintCreateDialogOverlay.transform.SetAsLastSibling();
            SetBlueprintStudioUiActive(true);

            StudioSelectionHover selector = _currentSelectionHover != null ? _currentSelectionHover : StudioSelectionHover.Instance;
            bool started = selector != null && selector.BeginBlueprintCaptureStudio(_currentEditorCamera);
            // The info text reports whether the studio started. The dialog stays open either way,
            // so the user can still cancel.
            if (_blueprintCreateDialogInfoText != null) _blueprintCreateDialogInfoText.text = started ? "White-Room aktiv. Objekt ist fixiert und bleibt sichtbar. Kamera steuern, dann mit Speichern oder # direkt sichern." : "White-Room konnte nicht geöffnet werden: keine gültige Auswahl oder Kamera.";

            EventSystem current = EventSystem.current;
            // Clearing the selection keeps the name field unfocused, so
            // IsBlueprintCreateNameInputActive is false and # saves immediately.
            if (current != null) current.SetSelectedGameObject(null);
        }

        private void ConfirmBlueprintCreateDialog()
        {
            // Takes the typed name, treating a null text as empty. The screenshot is taken before
            // CreateBlueprintRequested is raised, so the image file exists when the handlers save.
            _blueprintNameText = _blueprintCreateDialogNameInput != null ? (_blueprintCreateDialogNameInput.text ?? string.Empty) : _blueprintNameText;
            if (!_blueprintCreateDialogCaptured) CaptureBlueprintCreateDialogScreenshot();

            if (CreateBlueprintRequested != null)
                CreateBlueprintRequested(_blueprintNameText, _blueprintFolderPath, _blueprintUseSelectionCenter, _blueprintIncludeScale);

            // Points the blueprint browser at the save folder and reloads it so the new entry can
            // appear, then closes the dialog.
            _blueprintBrowserPath = NormalizeBlueprintBrowserPath(_blueprintFolderPath);
            RefreshBlueprintBrowser();
            CloseBlueprintCreateDialog(true);
        }

        private void CloseBlueprintCreateDialog(bool keepStatus)
        {
            // Ends the studio before restoring the UI. The captured flag and preview path are then
            // reset so the next open starts fresh, while the typed name is kept for next time.
            StudioSelectionHover selector = _currentSelectionHover != null ? _currentSelectionHover : StudioSelectionHover.Instance;
            if (selector != null) selector.EndBlueprintCaptureStudio(_currentEditorCamera);
            SetBlueprintStudioUiActive(false);
            _modalUiOpen = false;
            if (_blueprintCreateDialogOverlay != null) _blueprintCreateDialogOverlay.SetActive(false);
            if (_blueprintCreateDialogNameInput != null) _blueprintNameText = _blueprintCreateDialogNameInput.text ?? string.Empty;
            _blueprintCreateDialogCaptured = false;
            _blueprintCreateDialogPreviewPath = string.Empty;
            RefreshContextPanels();
        }

        /// <summary>
        /// Makes sure a preview path exists and restarts the studio if it stopped, then asks the
        /// selector to render into that path. Without a selector, or when no path can be built, it
        /// returns silently.
        /// </summary>
        private void CaptureBlueprintCreateDialogScreenshot()
        {
            StudioSelectionHover selector = _currentSelectionHover != null ? _currentSelectionHover : StudioSelectionHover.Instance;
            if (selector == null) return;

            if (string.IsNullOrEmpty(_blueprintCreateDialogPreviewPath))
                _blueprintCreateDialogPreviewPath = BuildBlueprintStudioPreviewPath();
            if (string.IsNullOrEmpty(_blueprintCreateDialogPreviewPath)) return;

            if (!selector.IsBlueprintCaptureStudioActive())
                selector.BeginBlueprintCaptureStudio(_currentEditorCamera);

            if (selector.CaptureBlueprintPreviewStudioToPath(_currentEditorCamera, _blueprintCreateDialogPreviewPath))
            {
                // On success, marking the capture as done stops ConfirmBlueprintCreateDialog from
                // taking a second shot. If the file can't be loaded as a texture, the previous
                // image stays.
                _blueprintCreateDialogCaptured = true;
                Texture2D texture = CreateBlueprintPreviewTexture(_blueprintCreateDialogPreviewPath);
                if (_blueprintCreateDialogPreviewImage != null && texture != null) _blueprintCreateDialogPreviewImage.texture = texture;
                if (_blueprintCreateDialogInfoText != null) _blueprintCreateDialogInfoText.text = "Screenshot erstellt. Beim Speichern wird dieses Bild direkt als Blueprint-Vorschaubild verwendet.";
                if (_blueprintCreateDialogCaptureButtonText != null) _blueprintCreateDialogCaptureButtonText.text = "Speichern (#)";
            }
            else if (_blueprintCreateDialogInfoText != null)
            {
                _blueprintCreateDialogInfoText.text = "Bild konnte nicht erstellt werden. Prüfe, ob der Preview-Raum aktiv ist.";
            }
        }

        private void RefreshBlueprintSettingsText()
        {
            RefreshConnectedSnapSelectionToggleText();
            // Both toggles render as on or off labels, and the folder is shortened for display.
            if (_blueprintCenterValueText != null) _blueprintCenterValueText.text = _blueprintUseSelectionCenter ? "AN" : "AUS";
            if (_blueprintScaleValueText != null) _blueprintScaleValueText.text = _blueprintIncludeScale ? "AN" : "AUS";
            if (_blueprintFolderPreviewText != null) _blueprintFolderPreviewText.text = ShortPath(_blueprintFolderPath);
        }

        /// <summary>
        /// An empty path returns a default-folder notice. Longer paths keep only their tail: with
        /// max 54, a 60-character path becomes the ellipsis plus its last 53 characters, 54
        /// characters in all.
        /// </summary>
        private static string ShortPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return "Standardordner wird genutzt";
            const int max = 54;
            if (path.Length <= max) return path;
            return "…" + path.Substring(path.Length - (max - 1));
        }

        /// <summary>
        /// Builds the bottom dock with its header title and hint, resize handles, category tabs,
        /// search field, two icon buttons, scroll area and initial tiles. It assigns _bottomDock,
        /// which SetBlueprintStudioUiActive later hides and restores.
        /// </summary>
        private void BuildMaterialBrowserDock()
        {
            _bottomDock = CreateDockPanel("MaterialBrowser", "");
            Transform body = _bottomDock.transform.Find("Body");

            // Material browser header line: title left, one small resize hint right.
            Transform buildHeader = _bottomDock.transform.Find("Header");
            if (buildHeader != null)
            {
                Text title = StudioUIFactory.CreateText("BuildBrowserTitle", buildHeader, "BUILD-BROWSER", 13, StudioPalette.Text, TextAnchor.MiddleLeft);
                title.fontStyle = FontStyle.Bold;
                StudioUIFactory.Stretch(title.rectTransform, 14f, 0f, 180f, 0f);
                _buildBrowserTitleText = title;

                Text resizeHint = StudioUIFactory.CreateText("BuildBrowserResizeHint", buildHeader, "Rand ziehen zum Skalieren", 12, StudioPalette.MutedText, TextAnchor.MiddleRight);
                resizeHint.raycastTarget = false;
                StudioUIFactory.Stretch(resizeHint.rectTransform, 190f, 0f, 38f, 0f);
            }

            AddBuildBrowserResizeHandle(_bottomDock);

            // Clearing first stops a rebuild from keeping buttons of an earlier dock in the list.
            _buildCategoryButtons.Clear();
            // cats and catLabels are parallel arrays of 11 entries; label i belongs to category i.
            // Tabs are 96 wide with a 104 step, leaving an 8-unit gap, so the last tab starts at
            // 18 + 10 × 104 = 1058.
            string[] cats = { "Holz", "Stein", "Graustein", "Marmor", "Metall", "Dächer", "Möbel", "Crafting", "Deko", "Sonstiges", "Blueprints" };
            string[] catLabels = { "✎ Holz", "◈ Stein", "▣ Graustein", "◆ Marmor", "▦ Metall", "⌂ Dächer", "▰ Möbel", "⚙ Crafting", "♕ Deko", "✿ Sonstiges", "Blueprints" };
            float tabX = 18f;
            for (int i = 0; i < cats.Length; i++)
            {
                string cat = cats[i];
                // Only the tab matching the current category gets the highlight colour at build
                // time.
                Button tabButton = StudioUIFactory.CreateButton("Tab_" + cat, body, catLabels[i], 12, IsActiveBuildCategory(cat) ? StudioBlueSoft : StudioTile, StudioPalette.Text);
                StudioUIFactory.SetTopLeft(tabButton.GetComponent<RectTransform>(), tabX, DockMargin, 96f, 30f);
                // cat is a fresh local on each iteration, so each listener captures its own
                // category instead of the loop's last value.
                tabButton.onClick.AddListener(() => SelectBuildCategory(cat));
                _buildCategoryButtons.Add(tabButton);
                tabX += 104f;
            }

            GameObject search = StudioUIFactory.CreateRect("SearchBox", body, new Color(0.018f, 0.024f, 0.032f, 0.98f));
            RectTransform searchRect = search.GetComponent<RectTransform>();
            searchRect.anchorMin = new Vector2(1f, 1f);
            searchRect.anchorMax = new Vector2(1f, 1f);
            searchRect.pivot = new Vector2(1f, 1f);
            // The search box is anchored to the top right, with its right edge 96 units in. That
            // leaves room for the filter button (right edge 54 in, width 34) and the favourites
            // button (right edge 14 in, width 34), with gaps of 8 and 6 units.
            searchRect.anchoredPosition = new Vector2(-96f, -10f);
            searchRect.sizeDelta = new Vector2(300f, 30f);
            Image searchImage = search.GetComponent<Image>();
            if (searchImage != null) searchImage.raycastTarget = true;

            Text searchText = StudioUIFactory.CreateText("SearchText", search.transform, string.Empty, 13, StudioPalette.Text, TextAnchor.MiddleLeft);
            searchText.supportRichText = false;
            searchText.raycastTarget = false;
            StudioUIFactory.Stretch(searchText.rectTransform, 34f, 0f, DockMargin, 0f);
            Text searchPlaceholder = StudioUIFactory.CreateText("Placeholder", search.transform, "Suchen...", 13, StudioPalette.MutedText, TextAnchor.MiddleLeft);
            searchPlaceholder.raycastTarget = false;
            StudioUIFactory.Stretch(searchPlaceholder.rectTransform, 34f, 0f, DockMargin, 0f);
            StudioIcons.AttachToolbarIcon(search.transform, "SearchIcon", 8f, 3f, 24f, StudioPalette.MutedText);

            // The input field is added after its text and placeholder children exist and is then
            // wired to them.
            _buildSearchInput = search.AddComponent<InputField>();
            _buildSearchInput.textComponent = searchText;
            _buildSearchInput.placeholder = searchPlaceholder;
            _buildSearchInput.lineType = InputField.LineType.SingleLine;
            _buildSearchInput.contentType = InputField.ContentType.Standard;
            _buildSearchInput.targetGraphic = searchImage;
            _buildSearchInput.text = _buildSearchText;
            // Every change stores the text, with null as empty, and rebuilds the tiles of the
            // active category, so filtering happens on each keystroke.
            _buildSearchInput.onValueChanged.AddListener(value => { _buildSearchText = value ?? string.Empty; BuildMaterialTilesForActiveCategory(); });
            StudioInputFieldFocusCapture focusCapture = search.AddComponent<StudioInputFieldFocusCapture>();
            focusCapture.Target = _buildSearchInput;

            RectTransform sortButton = StudioUIFactory.CreateButton("Filter", body, "▽", 14, StudioTile, StudioPalette.Text).GetComponent<RectTransform>();
            sortButton.anchorMin = new Vector2(1f, 1f); sortButton.anchorMax = new Vector2(1f, 1f); sortButton.pivot = new Vector2(1f, 1f);
            sortButton.anchoredPosition = new Vector2(-54f, -10f); sortButton.sizeDelta = new Vector2(34f, 30f);
            RectTransform favoriteButton = StudioUIFactory.CreateButton("Favorites", body, "★", 14, StudioTile, StudioPalette.Text).GetComponent<RectTransform>();
            favoriteButton.anchorMin = new Vector2(1f, 1f); favoriteButton.anchorMax = new Vector2(1f, 1f); favoriteButton.pivot = new Vector2(1f, 1f);
            favoriteButton.anchoredPosition = new Vector2(-14f, -10f); favoriteButton.sizeDelta = new Vector2(34f, 30f);

            BuildMaterialScrollArea(body);
            BuildMaterialTilesForActiveCategory();
        }

        /// <summary>
        /// Adds two drag targets, each carrying a StudioBuildBrowserResizeHandle whose Owner is
        /// this module. One is a full-width strip extending 5 units above and below the dock's top
        /// edge; the other is a 42 by 10 grip at its top right. A null dock adds nothing.
        /// </summary>
        private void AddBuildBrowserResizeHandle(GameObject dock)
        {
            if (dock == null)
            {
                return;
            }

            GameObject edge = StudioUIFactory.CreateRect("BuildBrowserResizeEdge", dock.transform, new Color(0.10f, 0.32f, 0.76f, 0.42f));
            RectTransform edgeRect = edge.GetComponent<RectTransform>();
            edgeRect.anchorMin = new Vector2(0f, 1f);
            edgeRect.anchorMax = new Vector2(1f, 1f);
            edgeRect.pivot = new Vector2(0.5f, 0.5f);
            edgeRect.offsetMin = new Vector2(0f, -5f);
            edgeRect.offsetMax = new Vector2(0f, 5f);
            Image edgeImage = edge.GetComponent<Image>();
            if (edgeImage != null)
            {
                // raycastTarget must be on for the edge to receive pointer events at all.
                edgeImage.raycastTarget = true;
            }

            // An existing handle component is reused rather than duplicated before the owner is
            // set.
            StudioBuildBrowserResizeHandle edgeHandle = edge.GetComponent<StudioBuildBrowserResizeHandle>();
            if (edgeHandle == null)
            {
                edgeHandle = edge.AddComponent<StudioBuildBrowserResizeHandle>();
            }
            edgeHandle.Owner = this;

            GameObject grip = StudioUIFactory.CreateRect("BuildBrowserResizeGrip", dock.transform, new Color(0.10f, 0.32f, 0.76f, 0.62f));
            RectTransform gripRect = grip.GetComponent<RectTransform>();
            gripRect.anchorMin = new Vector2(1f, 1f);
            gripRect.anchorMax = new Vector2(1f, 1f);
            gripRect.pivot = new Vector2(1f, 0.5f);
            gripRect.anchoredPosition = new Vector2(-8f, 0f);
            gripRect.sizeDelta = new Vector2(42f, 10f);
            Image gripImage = grip.GetComponent<Image>();
            if (gripImage != null)
            {
                gripImage.raycastTarget = true;
            }

            StudioBuildBrowserResizeHandle gripHandle = grip.GetComponent<StudioBuildBrowserResizeHandle>();
            if (gripHandle == null)
            {
                gripHandle = grip.AddComponent<StudioBuildBrowserResizeHandle>();
            }
            gripHandle.Owner = this;
        }
    }
}
