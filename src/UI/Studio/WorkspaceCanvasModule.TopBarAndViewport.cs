/*
 * Builds the studio workspace's top bar, its shared dropdown menu, the viewport frame with its
 * deselect button and several overlay layers, and switches the UI between normal editing and
 * screenshot mode. BuildWorkspace creates each piece once in a fixed order. Top bar buttons open
 * one dropdown that ShowTopMenu refills per menu, and item clicks go through ExecuteTopMenuAction
 * to tools, panels, undo/redo or the language setting. The screenshot flags
 * (_screenshotModeActive, _screenshotSettingsOpen) and the GameObject fields set by the Build
 * methods are shared state, and later methods null-check those fields before touching them.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ValheimAxiom.Core;
using ValheimAxiom.Studio.Selection;

namespace ValheimAxiom.UI.Studio
{
    public sealed partial class WorkspaceCanvasModule
    {
        /// <summary>
        /// The clamp runs on every read, so callers always get 25 to 120 degrees even if the
        /// backing field holds something else; a stored 150 reads as 120.
        /// </summary>
        public float ScreenshotCameraFieldOfView
        {
            get { return Mathf.Clamp(_screenshotCameraFov, 25f, 120f); }
        }

        public bool IsScreenshotModeActive
        {
            get { return _screenshotModeActive; }
        }

        public bool IsScreenshotSettingsOpen
        {
            get { return _screenshotSettingsOpen; }
        }

        /// <summary>
        /// Stores the clamped value and refreshes the whole camera panel, but unlike
        /// SetScreenshotCameraFieldOfView it does not ask EditorHost to apply anything, so only
        /// state and UI change.
        /// </summary>
        public void InitializeScreenshotCameraSettings(float fieldOfView)
        {
            _screenshotCameraFov = Mathf.Clamp(fieldOfView, 25f, 120f);
            RefreshScreenshotCameraUi();
        }

        /// <summary>
        /// The field is updated and the text refreshed before EditorHost is called, so the host is
        /// invoked only after the new value is in place; a request of 10 is stored as 25. With no
        /// EditorHost instance only the UI changes.
        /// </summary>
        public void SetScreenshotCameraFieldOfView(float fieldOfView)
        {
            _screenshotCameraFov = Mathf.Clamp(fieldOfView, 25f, 120f);
            RefreshScreenshotFovText();
            EditorHost.Instance?.ApplyScreenshotCameraFieldOfView();
        }

        /// <summary>
        /// Already in screenshot mode: reopen the settings panel locally. Otherwise EditorHost is
        /// asked to enter the mode with true; with no host instance nothing happens.
        /// </summary>
        public void OpenScreenshotCameraSettings()
        {
            if (_screenshotModeActive)
            {
                SetScreenshotModeUi(true, true);
                return;
            }

            EditorHost.Instance?.EnterScreenshotMode(true);
        }

        /// <summary>
        /// Ignored unless screenshot mode is already active.
        /// </summary>
        public void CloseScreenshotSettingsForFullscreen()
        {
            if (!_screenshotModeActive)
            {
                return;
            }

            EditorHost.Instance?.EnterScreenshotFullscreen();
        }

        /// <summary>
        /// Picks one of three layouts. Inactive restores the studio. Active with settings shows the
        /// root, hides the chrome and shows the camera overlay. Active without settings hides both
        /// the overlay and the root, so no studio UI is left on screen. The flags are written
        /// first, so the properties report the request even when some objects are missing.
        /// </summary>
        public void SetScreenshotModeUi(bool active, bool settingsOpen)
        {
            _screenshotModeActive = active;
            _screenshotSettingsOpen = settingsOpen;

            if (!active)
            {
                if (_screenshotCameraOverlay != null)
                {
                    _screenshotCameraOverlay.SetActive(false);
                }

                // Passing true restores the docks according to their own toggle flags, so docks
                // the user had hidden stay hidden.
                SetStudioChromeVisible(true);
                if (_root != null)
                {
                    _root.SetActive(true);
                }

                return;
            }

            if (settingsOpen)
            {
                if (_root != null)
                {
                    _root.SetActive(true);
                }

                SetStudioChromeVisible(false);
                // Clears the transient drag rectangle and any open dropdown so neither is left
                // over the camera settings.
                HideSelectionRectangle();
                HideTopMenu();
                if (_screenshotCameraOverlay != null)
                {
                    _screenshotCameraOverlay.SetActive(true);
                    // Refresh runs only when the overlay exists, so the panel's values match the
                    // current field of view when it appears.
                    RefreshScreenshotCameraUi();
                }
                return;
            }

            if (_screenshotCameraOverlay != null)
            {
                _screenshotCameraOverlay.SetActive(false);
            }

            if (_root != null)
            {
                // Deactivating _root also hides everything parented under it.
                _root.SetActive(false);
            }
        }

        /// <summary>
        /// With true, the top bar, status bar and viewport frame are shown, while each dock follows
        /// its toggle (_showTools, _showInspector, _showOverview, IsMaterialBrowserVisible). With
        /// false, all of them hide. The selection rectangle, tutorial overlay, dropdown and
        /// blueprint dialog are only ever turned off here, never on, so restoring the chrome does
        /// not reopen them.
        /// </summary>
        private void SetStudioChromeVisible(bool visible)
        {
            if (_topBar != null)
            {
                _topBar.SetActive(visible);
            }

            if (_leftDock != null)
            {
                _leftDock.SetActive(visible && _showTools);
            }

            if (_rightDock != null)
            {
                _rightDock.SetActive(visible && _showInspector);
            }

            if (_overviewDock != null)
            {
                _overviewDock.SetActive(visible && _showOverview);
            }

            if (_bottomDock != null)
            {
                _bottomDock.SetActive(visible && IsMaterialBrowserVisible());
            }

            if (_statusBar != null)
            {
                _statusBar.SetActive(visible);
            }

            if (_viewportFrame != null)
            {
                _viewportFrame.SetActive(visible);
            }

            if (_selectionRectangle != null && !visible)
            {
                _selectionRectangle.SetActive(false);
            }

            if (_tutorialOverlay != null && !visible)
            {
                _tutorialOverlay.SetActive(false);
            }

            if (_topMenuDropdown != null && !visible)
            {
                _topMenuDropdown.SetActive(false);
            }

            if (_blueprintCreateDialogOverlay != null && !visible)
            {
                _blueprintCreateDialogOverlay.SetActive(false);
            }
        }

        /// <summary>
        /// Builds one numbered row, 314 by 64, at x 8 and the caller's y. It has a 3 px accent
        /// stripe, a 28 px accent badge holding the step text, a bold title, and a description that
        /// wraps and is truncated to a 30 px box. Object names include step, so two rows with the
        /// same step get the same names.
        /// </summary>
        private void AddOverviewStep(Transform body, string step, string title, string description, float y, Color accent)
        {
            GameObject row = StudioUIFactory.CreateRect("OverviewRow_" + step, body, StudioPalette.PanelAlt);
            StudioUIFactory.SetTopLeft(row.GetComponent<RectTransform>(), 8f, y, 314f, 64f);
            StudioUIFactory.SetTopLeft(StudioUIFactory.CreateRect("Stripe", row.transform, accent).GetComponent<RectTransform>(), 0f, 0f, 3f, 64f);
            GameObject circle = StudioUIFactory.CreateRect("Badge", row.transform, accent);
            StudioUIFactory.SetTopLeft(circle.GetComponent<RectTransform>(), 10f, 14f, 28f, 28f);
            Text number = StudioUIFactory.CreateText("Step", circle.transform, step, 12, StudioPalette.Text, TextAnchor.MiddleCenter);
            number.fontStyle = FontStyle.Bold;
            StudioUIFactory.Stretch(number.rectTransform, 0f, 0f, 0f, 0f);
            Text titleText = StudioUIFactory.CreateText("OverviewTitle_" + step, row.transform, title, 14, StudioPalette.Text, TextAnchor.UpperLeft);
            titleText.fontStyle = FontStyle.Bold;
            StudioUIFactory.SetTopLeft(titleText.rectTransform, 48f, 10f, 266f, 20f);
            Text descriptionText = StudioUIFactory.CreateText("OverviewText_" + step, row.transform, description, 12, StudioPalette.MutedText, TextAnchor.UpperLeft);
            descriptionText.horizontalOverflow = HorizontalWrapMode.Wrap;
            descriptionText.verticalOverflow = VerticalWrapMode.Truncate;
            descriptionText.lineSpacing = 1.06f;
            StudioUIFactory.SetTopLeft(descriptionText.rectTransform, 48f, 30f, 266f, 30f);
        }

        /// <summary>
        /// The Build methods shown here parent their objects to _workspace, and in Unity UI later
        /// siblings draw over earlier ones. Call order therefore decides stacking, so the
        /// screenshot camera overlay, built last, is on top of the earlier pieces.
        /// </summary>
        private void BuildWorkspace()
        {
            BuildTopBar();
            BuildTopDropdown();
            BuildViewportFrame();
            BuildSelectionRectangle();
            BuildSelectionNumberLayer();
            BuildSnapPointMarkerLayer();
            BuildToolsDock();
            BuildInspectorDock();
            BuildOverviewDock();
            BuildMaterialBrowserDock();
            BuildStatusBar();
            BuildTutorialOverlay();
            BuildShortcutOverlay();
            BuildBlueprintCreateDialog();
            BuildScreenshotCameraOverlay();
        }

        /// <summary>
        /// The x positions passed below are only a first layout. LayoutTopMenuButtons, called at
        /// the end, moves every text button again based on its measured label width.
        /// </summary>
        private void BuildTopBar()
        {
            _topBar = StudioUIFactory.CreateRect("TopBar", _workspace, StudioTop);
            StudioUIFactory.AnchorTop(_topBar.GetComponent<RectTransform>(), TopBarHeight);

            Text logo = StudioUIFactory.CreateText("Title", _topBar.transform, "VALHEIM", 18, StudioOrange, TextAnchor.MiddleLeft);
            logo.fontStyle = FontStyle.Bold;
            StudioUIFactory.SetTopLeft(logo.rectTransform, 16f, 8f, 96f, 38f);

            Text studio = StudioUIFactory.CreateText("Subtitle", _topBar.transform, "STUDIO EDITOR", 16, StudioPalette.MutedText, TextAnchor.MiddleLeft);
            studio.fontStyle = FontStyle.Normal;
            StudioUIFactory.SetTopLeft(studio.rectTransform, 112f, 10f, 168f, 34f);

            float menuX = 296f;
            // Each menuX step is the button width plus a 4 to 6 px gap, so the first pass lines
            // the buttons up left to right from 296.
            AddTopMenuButton("Edit", menuX, 56f, new string[] { "Undo", "Redo", "Löschen" }); menuX += 60f;
            AddTopMenuButton("View", menuX, 62f, new string[] { "Tools ein/aus", "Inspector ein/aus", "Browser ein/aus" }); menuX += 66f;
            AddTopMenuButton("Tools", menuX, 66f, new string[] { "Select", "Move", "Rotate", "Extrude" }); menuX += 70f;
            AddTopMenuButton("Blueprint", menuX, 92f, new string[] { "Blueprint erstellen", "Blueprints" }); menuX += 96f;
            AddTopMenuButton("Terrain", menuX, 78f, new string[] { "Terrain", "Smooth", "Raise", "Level", "Dig", "Vegetation" });
            menuX += 82f;
            AddTutorialButton(menuX, 86f);
            menuX += 92f;
            Button shortcutsBtn = StudioUIFactory.CreateButton("TopMenu_Shortcuts", _topBar.transform, "Shortcuts", 14, StudioPalette.Button, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(shortcutsBtn.GetComponent<RectTransform>(), menuX, 12f, 92f, 30f);
            shortcutsBtn.onClick.AddListener(new UnityEngine.Events.UnityAction(OpenShortcutsOverlay));
            menuX += 98f;
            // Opens the screenshot camera settings through the same path as
            // OpenScreenshotCameraSettings, entering screenshot mode first if needed.
            Button cameraSettingsButton = StudioUIFactory.CreateButton("F9CameraSettings", _topBar.transform, "F9 Kamera", 14, StudioPalette.Button, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(cameraSettingsButton.GetComponent<RectTransform>(), menuX, 12f, 108f, 30f);
            cameraSettingsButton.onClick.AddListener(new UnityEngine.Events.UnityAction(OpenScreenshotCameraSettings));
            // Placed 114 px right of the camera button's left edge, which is its 108 px width plus
            // a 6 px gap.
            AddTopMenuButton("Language", menuX + 114f, 96f, new string[] { "Deutsch", "English" });
            float iconX = 1370f;
            // The undo and redo icons start at 1370; the layout pass may push them further right.
            AddIconButton("UndoIcon", "↶", iconX); iconX += 42f;
            AddIconButton("RedoIcon", "↷", iconX);

            // Must run after every button exists, because it only walks the top bar's children as
            // they are at the time of the call.
            LayoutTopMenuButtons();

            // A 1 px line anchored to the bottom edge and stretched across the full width, with
            // its pivot on the bottom so it sits inside the bar.
            RectTransform bottomLine = StudioUIFactory.CreateRect("TopBarLine", _topBar.transform, StudioPalette.Border).GetComponent<RectTransform>();
            bottomLine.anchorMin = new Vector2(0f, 0f);
            bottomLine.anchorMax = new Vector2(1f, 0f);
            bottomLine.pivot = new Vector2(0.5f, 0f);
            bottomLine.anchoredPosition = Vector2.zero;
            bottomLine.sizeDelta = new Vector2(0f, 1f);
        }

        /// <summary>
        /// Walks the top bar's children in hierarchy order, which is creation order. It skips
        /// children without a Button (title, subtitle, bottom line) and the two icons, and packs
        /// the rest left to right from 296 with 6 px gaps. With widths 60 and 70, the second button
        /// starts at 296 + 60 + 6 = 362.
        /// </summary>
        private void LayoutTopMenuButtons()
        {
            float nextX = 296f;
            foreach (Transform child in _topBar.transform)
            {
                Button button = child.GetComponent<Button>();
                if (button == null || child.name == "UndoIcon" || child.name == "RedoIcon")
                {
                    continue;
                }
                Text text = button.GetComponentInChildren<Text>();
                if (text == null)
                {
                    continue;
                }
                // Font, style and overflow are fixed before preferredWidth is read, so the
                // measured width matches what is drawn. With wrapping on, preferredWidth would not
                // reflect one unbroken line.
                text.resizeTextForBestFit = false;
                text.fontSize = StudioTypography.Normalize(14);
                text.fontStyle = FontStyle.Normal;
                text.horizontalOverflow = HorizontalWrapMode.Overflow;
                // Each width is the rounded-up text width plus padding. For example, 40.3 px of
                // text gives 41 + 28.
                float width = Mathf.Ceil(text.preferredWidth) + 28f;
                StudioUIFactory.SetTopLeft(button.GetComponent<RectTransform>(), nextX, 12f, width, 30f);
                nextX += width + 6f;
            }
            // The icons stay at 1370 unless the menus end later; if nextX is 1400 they go to 1424
            // and 1466.
            float iconX = Mathf.Max(1370f, nextX + 24f);
            if (_undoToolbarButton != null)
            {
                StudioUIFactory.SetTopLeft(_undoToolbarButton.GetComponent<RectTransform>(), iconX, 8f, 34f, 34f);
            }
            if (_redoToolbarButton != null)
            {
                StudioUIFactory.SetTopLeft(_redoToolbarButton.GetComponent<RectTransform>(), iconX + 42f, 8f, 34f, 34f);
            }
        }

        /// <summary>
        /// The label and items are copied into locals captured by the click closure. On click the
        /// handler reads the button's current position and width rather than x and width, so the
        /// dropdown lines up with wherever LayoutTopMenuButtons has moved the button.
        /// </summary>
        private Button AddTopMenuButton(string label, float x, float width, string[] items)
        {
            Button button = StudioUIFactory.CreateButton("TopMenu_" + label, _topBar.transform, label, 14, StudioPalette.Button, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(button.GetComponent<RectTransform>(), x, 12f, width, 30f);
            string menuLabel = label;
            string[] menuItems = items;
            button.onClick.AddListener(delegate
            {
                RectTransform rect = button.GetComponent<RectTransform>();
                ShowTopMenu(menuLabel, rect.anchoredPosition.x, rect.rect.width, menuItems);
            });
            return button;
        }

        /// <summary>
        /// Closes any open dropdown before opening the tutorial, so the menu does not stay over it.
        /// </summary>
        private Button AddTutorialButton(float x, float width)
        {
            Button button = StudioUIFactory.CreateButton("TopMenu_Tutorial", _topBar.transform, "Tutorial", 14,
                StudioPalette.Button, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(button.GetComponent<RectTransform>(), x, 12f, width, 30f);
            button.onClick.AddListener(delegate
            {
                HideTopMenu();
                OpenTutorialOverlay();
            });
            return button;
        }

        /// <summary>
        /// Creates a 34 px square button with no text and an attached icon. Only the ids UndoIcon
        /// and RedoIcon get a click handler and a field reference, which LayoutTopMenuButtons uses
        /// to position them. The status message is set even when no StudioSelectionHover instance
        /// exists.
        /// </summary>
        private void AddIconButton(string id, string label, float x)
        {
            Button button = StudioUIFactory.CreateButton(id, _topBar.transform, string.Empty, 13, StudioPalette.Button, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(button.GetComponent<RectTransform>(), x, 8f, 34f, 34f);
            StudioIcons.AttachToolbarIcon(button.transform, id, 5f, 5f, 24f, StudioPalette.Text);
            if (id == "UndoIcon")
            {
                _undoToolbarButton = button;
                button.onClick.AddListener(delegate
                {
                    HideTopMenu();
                    if (StudioSelectionHover.Instance != null)
                    {
                        StudioSelectionHover.Instance.UndoLastAction();
                    }
                    SetStatus("Undo: linker Toolbar-Pfeil ausgeführt.");
                });
                return;
            }
            if (id == "RedoIcon")
            {
                _redoToolbarButton = button;
                button.onClick.AddListener(delegate
                {
                    HideTopMenu();
                    if (StudioSelectionHover.Instance != null)
                    {
                        StudioSelectionHover.Instance.RedoLastUndo();
                    }
                    SetStatus("Redo: rückgängig gemachten Schritt wiederhergestellt.");
                });
            }
        }

        /// <summary>
        /// One dropdown is shared by all top menus. It is anchored and pivoted at the top-left, so
        /// anchoredPosition is the offset of its top-left corner, and it starts hidden. ShowTopMenu
        /// moves and resizes it on each open.
        /// </summary>
        private void BuildTopDropdown()
        {
            _topMenuDropdown = StudioUIFactory.CreateRect("TopMenuDropdown", _workspace, StudioPalette.Panel);
            RectTransform root = _topMenuDropdown.GetComponent<RectTransform>();
            root.anchorMin = new Vector2(0f, 1f);
            root.anchorMax = new Vector2(0f, 1f);
            root.pivot = new Vector2(0f, 1f);
            root.anchoredPosition = new Vector2(282f, -52f);
            root.sizeDelta = new Vector2(230f, 230f);

            _topMenuTitleText = StudioUIFactory.CreateText("DropdownTitle", _topMenuDropdown.transform, "TOOLS", 12, StudioOrange, TextAnchor.MiddleLeft);
            _topMenuTitleText.fontStyle = FontStyle.Bold;
            StudioUIFactory.SetTopLeft(_topMenuTitleText.rectTransform, 12f, 6f, 190f, 24f);

            // A transparent body below the 32 px title strip holds the item buttons, so
            // ClearChildren can empty it without removing the title.
            GameObject body = StudioUIFactory.CreateRect("Body", _topMenuDropdown.transform, new Color(0.02f, 0.026f, 0.035f, 0f));
            _topMenuDropdownBody = body.transform;
            StudioUIFactory.Stretch(body.GetComponent<RectTransform>(), 0f, 32f, 0f, 0f);
            _topMenuDropdown.SetActive(false);
        }

        /// <summary>
        /// Fills the shared dropdown for one menu and places it under that menu's button. The
        /// ordinal label check makes a second click on the same open menu close it, while a
        /// different menu replaces the contents in place.
        /// </summary>
        private void ShowTopMenu(string label, float x, float width, string[] items)
        {
            if (_topMenuDropdown == null || _topMenuDropdownBody == null)
            {
                return;
            }
            if (_topMenuDropdown.activeSelf && string.Equals(_openTopMenu, label, StringComparison.Ordinal))
            {
                HideTopMenu();
                return;
            }
            _openTopMenu = label;
            if (_topMenuTitleText != null)
            {
                _topMenuTitleText.text = label.ToUpperInvariant();
            }
            // Old item buttons are removed first; otherwise items from the previous menu would
            // stay under the new ones.
            ClearChildren(_topMenuDropdownBody);

            float y = 6f;
            for (int index = 0; index < items.Length; index++)
            {
                string item = items[index];
                // Item buttons are 30 px tall and start 31 px apart from y 6. Because item is
                // declared inside the loop, each click closure captures its own value.
                Button button = StudioUIFactory.CreateButton("MenuItem_" + label + "_" + index, _topMenuDropdownBody, item, 13, StudioTile, StudioPalette.Text);
                StudioUIFactory.SetTopLeft(button.GetComponent<RectTransform>(), 8f, y, 214f, 30f);
                button.onClick.AddListener(delegate
                {
                    ExecuteTopMenuAction(label, item);
                });
                y += 31f;
            }

            RectTransform root = _topMenuDropdown.GetComponent<RectTransform>();
            root.anchoredPosition = new Vector2(x, -52f);
            // The height is 42 + 31 per item, with a floor of 70: three items give 135, one gives
            // 73, and none gives 70.
            root.sizeDelta = new Vector2(230f, Mathf.Max(70f, 42f + items.Length * 31f));
            _topMenuDropdown.SetActive(true);
            // Moves the dropdown to last sibling so it draws above every other workspace child
            // built earlier.
            _topMenuDropdown.transform.SetAsLastSibling();
        }

        private void HideTopMenu()
        {
            // Clearing the open label means the next click on any menu opens it rather than being
            // taken as a close.
            _openTopMenu = string.Empty;
            if (_topMenuDropdown != null)
            {
                _topMenuDropdown.SetActive(false);
            }
        }

        /// <summary>
        /// Dispatches on menu, then item, with ordinal compares. Language relayouts the top bar
        /// after StudioLanguage.Set so the widths are measured from the labels the buttons show at
        /// that point. Every branch hides the dropdown, and any pair not matched falls through to a
        /// status line of the form menu: item.
        /// </summary>
        private void ExecuteTopMenuAction(string menu, string item)
        {
            if (string.Equals(menu, "Language", StringComparison.Ordinal))
            {
                StudioLanguage.Set(item);
                LayoutTopMenuButtons();
                HideTopMenu();
                return;
            }
            else if (string.Equals(menu, "Edit", StringComparison.Ordinal))
            {
                if (string.Equals(item, "Undo", StringComparison.Ordinal))
                {
                    if (StudioSelectionHover.Instance != null)
                    {
                        StudioSelectionHover.Instance.UndoLastAction();
                    }
                    SetStatus("Undo: letzter Schritt rückgängig gemacht.");
                }
                else if (string.Equals(item, "Redo", StringComparison.Ordinal))
                {
                    if (StudioSelectionHover.Instance != null)
                    {
                        StudioSelectionHover.Instance.RedoLastUndo();
                    }
                    SetStatus("Redo: rückgängig gemachten Schritt wiederhergestellt.");
                }
                else if (string.Equals(item, "Löschen", StringComparison.Ordinal))
                {
                    // Only raised when something has subscribed. Unlike Undo and Redo, no status
                    // text is set here.
                    if (DeleteSelectionRequested != null)
                    {
                        DeleteSelectionRequested();
                    }
                }
                else
                {
                    SetStatus("Edit: " + item);
                }
            }
            else if (string.Equals(menu, "View", StringComparison.Ordinal))
            {
                // View items are matched by case-insensitive prefix, so a label such as Tools
                // ein/aus selects the tools toggle. An item matching no prefix does nothing beyond
                // closing the menu.
                if (item.StartsWith("Tools", StringComparison.OrdinalIgnoreCase))
                {
                    ToggleTools();
                }
                else if (item.StartsWith("Inspector", StringComparison.OrdinalIgnoreCase))
                {
                    ToggleInspector();
                }
                else if (item.StartsWith("Übersicht", StringComparison.OrdinalIgnoreCase))
                {
                    ToggleOverview();
                }
                else if (item.StartsWith("Browser", StringComparison.OrdinalIgnoreCase))
                {
                    ToggleBrowser();
                }
            }
            else if (string.Equals(menu, "▥ Build", StringComparison.Ordinal))
            {
                // Build Browser only activates the Build tool. Any other item is first passed to
                // SelectBuildCategory as a category and then the Build tool is activated.
                if (string.Equals(item, "Build Browser", StringComparison.Ordinal))
                {
                    ActivateNamedTool("Build");
                }
                else
                {
                    SelectBuildCategory(item);
                    ActivateNamedTool("Build");
                }
            }
            else if (string.Equals(menu, "Blueprint", StringComparison.Ordinal))
            {
                // In both branches the item's text ends up as the tool name passed to
                // ActivateNamedTool.
                if (string.Equals(item, "Blueprint erstellen", StringComparison.Ordinal))
                {
                    ActivateNamedTool("Blueprint erstellen");
                }
                else
                {
                    ActivateNamedTool(item);
                }
            }
            else if (string.Equals(menu, "Tools", StringComparison.Ordinal) ||
                     string.Equals(menu, "Terrain", StringComparison.Ordinal))
            {
                ActivateNamedTool(item);
            }
            else if (string.Equals(menu, "Help", StringComparison.Ordinal) && string.Equals(item, "UI Übersicht", StringComparison.Ordinal))
            {
                SetPanelVisible("Overview", true);
            }
            else
            {
                SetStatus(menu + ": " + item);
            }
            HideTopMenu();
        }

        /// <summary>
        /// The overlay list is cleared because its chips and buttons are children of the frame
        /// being created here. The frame is transparent and has raycastTarget off, so only its
        /// child controls receive clicks and the rest of the frame does not block pointer input.
        /// </summary>
        private void BuildViewportFrame()
        {
            _viewportOverlayObjects.Clear();
            _viewportFrame = StudioUIFactory.CreateRect("ViewportFrame", _workspace, new Color(0f, 0f, 0f, 0f));
            _viewportFrameImage = _viewportFrame.GetComponent<Image>();
            if (_viewportFrameImage != null)
            {
                _viewportFrameImage.raycastTarget = false;
            }

            _deselectViewportButton = StudioUIFactory.CreateButton(
                "ViewportDeselect",
                _viewportFrame.transform,
                "X",
                30,
                new Color(0.78f, 0.08f, 0.08f, 0.96f),
                Color.white);
            // With navigation set to None, keyboard or gamepad navigation cannot move focus onto
            // this button.
            _deselectViewportButton.navigation = new Navigation { mode = Navigation.Mode.None };
            RectTransform deselectRect = _deselectViewportButton.GetComponent<RectTransform>();
            // Anchor and pivot both sit at the bottom-left, so the anchoredPosition set in
            // UpdateDeselectViewportButtonLayout is the offset from the frame's bottom-left
            // corner.
            deselectRect.anchorMin = Vector2.zero;
            deselectRect.anchorMax = Vector2.zero;
            deselectRect.pivot = Vector2.zero;
            UpdateDeselectViewportButtonLayout();
            _deselectViewportButton.onClick.AddListener(delegate
            {
                if (DeselectSelectionRequested != null)
                {
                    DeselectSelectionRequested();
                }
            });
        }

        /// <summary>
        /// Scales the button by the smaller of the width and height ratios to 1920 by 1080. At 1280
        /// by 720 the scale is 0.667, giving a size of 44 (the floor), a margin of 9.33 and font
        /// 22. At 3840 by 2160 the scale is 2, giving size 72, margin 18 and font 36.
        /// </summary>
        private void UpdateDeselectViewportButtonLayout()
        {
            if (_deselectViewportButton == null)
            {
                return;
            }

            float uiScale = Mathf.Min(Screen.width / 1920f, Screen.height / 1080f);
            float deselectSize = Mathf.Clamp(58f * uiScale, 44f, 72f);

            RectTransform deselectRect = _deselectViewportButton.GetComponent<RectTransform>();
            if (deselectRect != null)
            {
                deselectRect.anchoredPosition = new Vector2(
                    Mathf.Clamp(14f * uiScale, 9f, 18f),
                    Mathf.Clamp(14f * uiScale, 9f, 18f));
                deselectRect.sizeDelta = new Vector2(deselectSize, deselectSize);
            }

            // Passing true also finds the label when it is inactive. The font size is half the
            // button size, so the X grows with it.
            Text deselectLabel = _deselectViewportButton.GetComponentInChildren<Text>(true);
            if (deselectLabel != null)
            {
                deselectLabel.fontSize = Mathf.RoundToInt(deselectSize * 0.5f);
            }
        }

        /// <summary>
        /// A square chip on the viewport frame, so _viewportFrame must already exist. It is added
        /// to _viewportOverlayObjects so the overlays can be handled as one group.
        /// </summary>
        private void AddViewportChip(string label, float x, float y, float size)
        {
            GameObject chip = StudioUIFactory.CreateRect("ViewportChip_" + label, _viewportFrame.transform, StudioBlueSoft);
            StudioUIFactory.SetTopLeft(chip.GetComponent<RectTransform>(), x, y, size, size);
            Text text = StudioUIFactory.CreateText("Text", chip.transform, label, 15, StudioPalette.Text, TextAnchor.MiddleCenter);
            text.fontStyle = FontStyle.Bold;
            StudioUIFactory.Stretch(text.rectTransform, 0f, 0f, 0f, 0f);
            _viewportOverlayObjects.Add(chip);
        }

        /// <summary>
        /// The click only posts a status line naming the button. Like the chips, the button is
        /// added to _viewportOverlayObjects.
        /// </summary>
        private Button AddViewportButton(string label, float x, float y, float width)
        {
            Button button = StudioUIFactory.CreateButton(
                "Viewport_" + label,
                _viewportFrame.transform,
                label,
                12,
                new Color(0.045f, 0.055f, 0.073f, 0.9f),
                StudioPalette.Text);
            StudioUIFactory.SetTopLeft(button.GetComponent<RectTransform>(), x, y, width, 30f);
            button.onClick.AddListener(delegate
            {
                SetStatus("Viewport: " + label);
            });
            _viewportOverlayObjects.Add(button.gameObject);
            return button;
        }

        /// <summary>
        /// raycastTarget is off so the drag rectangle never takes the pointer events that are
        /// drawing it. The outline draws 1 px right and down as a border, and the rectangle stays
        /// hidden until a drag shows it.
        /// </summary>
        private void BuildSelectionRectangle()
        {
            _selectionRectangle = StudioUIFactory.CreateRect(
                "SelectionRectangle",
                _workspace,
                StudioPalette.DragSelectFill);
            Image image = _selectionRectangle.GetComponent<Image>();
            image.raycastTarget = false;

            Outline outline = _selectionRectangle.AddComponent<Outline>();
            outline.effectColor = StudioPalette.DragSelectBorder;
            outline.effectDistance = new Vector2(1f, -1f);

            _selectionRectangleRect = _selectionRectangle.GetComponent<RectTransform>();
            _selectionRectangle.SetActive(false);
        }

        /// <summary>
        /// A bare RectTransform with no Image, stretched over the whole workspace, so it takes no
        /// clicks and only serves as a full-size parent for selection number labels.
        /// </summary>
        private void BuildSelectionNumberLayer()
        {
            GameObject layer = new GameObject("SelectionNumberLayer", typeof(RectTransform));
            layer.transform.SetParent(_workspace, false);
            _selectionNumberLayer = layer.GetComponent<RectTransform>();
            StudioUIFactory.Stretch(_selectionNumberLayer, 0f, 0f, 0f, 0f);
        }

        /// <summary>
        /// Same kind of empty stretched layer, for snap point markers. Created after the number
        /// layer, so its markers draw above the numbers.
        /// </summary>
        private void BuildSnapPointMarkerLayer()
        {
            GameObject layer = new GameObject("SnapPointMarkerLayer", typeof(RectTransform));
            layer.transform.SetParent(_workspace, false);
            _snapPointMarkerLayer = layer.GetComponent<RectTransform>();
            StudioUIFactory.Stretch(_snapPointMarkerLayer, 0f, 0f, 0f, 0f);
        }
    }
}
