/*
 * Builds and lays out the blueprint library panel that sits in the left dock: a header, a preview
 * card, path and view-mode controls, file actions, and a scrollable list or tile grid of entries.
 * BuildBlueprintLibraryOnlyPanel creates every element once, keeps references in fields, and
 * leaves the panel hidden. UpdateBlueprintLibraryWindowLayout then re-places those elements for a
 * clamped width, finding some by their GameObject names and others through the stored fields. The
 * view mode (0 = list, 1–3 = small, medium and large tiles) drives
 * GetBlueprintLibraryLayoutMetrics, which ResizeBlueprintLibraryContent uses to size the scroll
 * content. Changing the mode or dragging the width triggers RefreshBlueprintBrowser.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimAxiom.UI.Studio
{
    public sealed partial class WorkspaceCanvasModule
    {
        /// <summary>
        /// Creates the whole panel under context in a fixed top-to-bottom order, advancing topY as
        /// it goes. The GameObject names given here matter, because
        /// UpdateBlueprintLibraryWindowLayout looks many of them up again by name or path. Renaming
        /// one breaks that lookup without any error, since each lookup is null-checked.
        /// </summary>
        private void BuildBlueprintLibraryOnlyPanel(Transform context)
        {
            _blueprintLibraryOnlyPanel = StudioUIFactory.CreateRect("BlueprintLibraryOnlyPanel", context, new Color(0.008f, 0.012f, 0.018f, 0.998f));
            _blueprintLibraryPanelRect = _blueprintLibraryOnlyPanel.GetComponent<RectTransform>();
            // The outer panel takes the current _blueprintLibraryWidth, while the rows inside use
            // the BlueprintLibraryWidth member. UpdateBlueprintLibraryWindowLayout later re-places
            // both for whatever width is active.
            StudioUIFactory.SetTopLeft(_blueprintLibraryPanelRect, 0f, 0f, _blueprintLibraryWidth, BlueprintLibraryHeight);
            Transform libraryRoot = _blueprintLibraryOnlyPanel.transform;
            GameObject header = StudioUIFactory.CreateRect("BlueprintLibraryHeader", libraryRoot, new Color(0.018f, 0.024f, 0.034f, 1f));
            StudioUIFactory.SetTopLeft(header.GetComponent<RectTransform>(), 0f, 0f, BlueprintLibraryWidth, 48f);
            Button backButton = StudioUIFactory.CreateButton("BlueprintLibraryBack", header.transform, "←", 13, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(backButton.GetComponent<RectTransform>(), 14f, 10f, 34f, 28f);
            // Both the back arrow and the create tab switch to the tool labelled "Blueprint
            // erstellen". That changes _activeToolLabel away from "Blueprints", so
            // IsBlueprintLibraryActive becomes false.
            backButton.onClick.AddListener(() => ActivateNamedTool("Blueprint erstellen"));

            Text title = StudioUIFactory.CreateText("BlueprintLibraryTitle", header.transform, "BLUEPRINT-BIBLIOTHEK", 15, StudioPalette.Text, TextAnchor.MiddleLeft);
            title.fontStyle = FontStyle.Bold;
            StudioUIFactory.SetTopLeft(title.rectTransform, 58f, 0f, 250f, 48f);
            Button createTab = StudioUIFactory.CreateButton("BlueprintLibraryCreateTab", header.transform, "+ Blueprint erstellen", 10, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(createTab.GetComponent<RectTransform>(), 342f, 10f, 156f, 28f);
            createTab.onClick.AddListener(() => ActivateNamedTool("Blueprint erstellen"));

            Text hint = StudioUIFactory.CreateText("BlueprintLibraryHint", libraryRoot, "Blueprint anklicken = nur auswählen. Platzieren geht über ▶. So kannst du auswählen, löschen oder umbenennen, ohne sofort in den Platziermodus zu gehen.", 9, StudioPalette.MutedText, TextAnchor.UpperLeft);
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            hint.verticalOverflow = VerticalWrapMode.Truncate;
            StudioUIFactory.SetTopLeft(hint.rectTransform, 18f, 54f, BlueprintLibraryWidth - 36f, 32f);

            GameObject previewCard = StudioUIFactory.CreateRect("BlueprintLibraryPreviewCard", libraryRoot, new Color(0.02f, 0.032f, 0.05f, 0.98f));
            StudioUIFactory.SetTopLeft(previewCard.GetComponent<RectTransform>(), 18f, 92f, BlueprintLibraryWidth - 36f, 118f);
            GameObject previewFrame = StudioUIFactory.CreateRect("BlueprintLibraryPreviewImageFrame", previewCard.transform, new Color(0.006f, 0.01f, 0.016f, 1f));
            StudioUIFactory.SetTopLeft(previewFrame.GetComponent<RectTransform>(), 10f, 10f, 128f, 96f);
            Image previewFrameImage = previewFrame.GetComponent<Image>();
            // The frame does not catch raycasts, so clicks on the preview area do not land on it.
            if (previewFrameImage != null) previewFrameImage.raycastTarget = false;
            // A RawImage is created directly rather than through StudioUIFactory. It is inset by 2
            // on every side of its frame and becomes the target for preview textures through
            // _blueprintPreviewImage.
            GameObject imageObj = new GameObject("BlueprintLibraryPreviewImage", typeof(RectTransform), typeof(RawImage));
            imageObj.transform.SetParent(previewFrame.transform, false);
            StudioUIFactory.Stretch(imageObj.GetComponent<RectTransform>(), 2f, 2f, 2f, 2f);
            _blueprintPreviewImage = imageObj.GetComponent<RawImage>();
            _blueprintPreviewImage.color = Color.white;
            _blueprintPreviewImage.raycastTarget = false;
            // The same Text is stored in two fields. Code that uses either name updates this one
            // element.
            _blueprintPreviewTitleText = _blueprintLibraryPreviewTitleText = StudioUIFactory.CreateText("BlueprintLibraryPreviewTitle", previewCard.transform, "Blueprint wählen", 14, StudioPalette.Text, TextAnchor.UpperLeft);
            _blueprintPreviewTitleText.fontStyle = FontStyle.Bold;
            StudioUIFactory.SetTopLeft(_blueprintPreviewTitleText.rectTransform, 152f, 14f, BlueprintLibraryWidth - 184f, 24f);
            _blueprintPreviewMetaText = _blueprintLibraryPreviewMetaText = StudioUIFactory.CreateText("BlueprintLibraryPreviewMeta", previewCard.transform, "Vorschau erscheint hier. Die Thumbnails werden sicher aus Blueprint-Daten gerendert, ohne echte Prefabs in die Welt zu spawnen.", 9, StudioPalette.MutedText, TextAnchor.UpperLeft);
            _blueprintPreviewMetaText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _blueprintPreviewMetaText.verticalOverflow = VerticalWrapMode.Truncate;
            StudioUIFactory.SetTopLeft(_blueprintPreviewMetaText.rectTransform, 152f, 42f, BlueprintLibraryWidth - 184f, 62f);
            _blueprintPreviewCard = previewCard;

            // topY tracks the top of each row below the preview card. It takes the values 222,
            // 254, 286, 318, 348 and 382, and UpdateBlueprintLibraryWindowLayout repeats these as
            // fixed constants, so changing a step here means changing those constants too.
            float topY = 222f;
            _blueprintBrowserPathText = _blueprintLibraryPathText = StudioUIFactory.CreateText("BlueprintLibraryPath", libraryRoot, ShortPath(_blueprintBrowserPath), 9, StudioPalette.MutedText, TextAnchor.UpperLeft);
            _blueprintBrowserPathText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _blueprintBrowserPathText.verticalOverflow = VerticalWrapMode.Truncate;
            StudioUIFactory.SetTopLeft(_blueprintBrowserPathText.rectTransform, 18f, topY, BlueprintLibraryWidth - 36f, 28f);
            topY += 32f;
            Button viewList = StudioUIFactory.CreateButton("BlueprintLibraryViewList", libraryRoot, "Liste", 8, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(viewList.GetComponent<RectTransform>(), 18f, topY, 54f, 24f);
            viewList.onClick.AddListener(() => SetBlueprintLibraryViewMode(0));
            Button viewTiles = StudioUIFactory.CreateButton("BlueprintLibraryViewTiles", libraryRoot, "Kacheln", 8, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(viewTiles.GetComponent<RectTransform>(), 78f, topY, 62f, 24f);
            // From list mode (0) the Tiles button switches to medium tiles (2). In any tile mode
            // it passes the current mode, which SetBlueprintLibraryViewMode ignores as unchanged.
            viewTiles.onClick.AddListener(() => SetBlueprintLibraryViewMode(_blueprintLibraryViewMode == 0 ? 2 : _blueprintLibraryViewMode));
            Button viewSmaller = StudioUIFactory.CreateButton("BlueprintLibraryViewSmaller", libraryRoot, "-", 10, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(viewSmaller.GetComponent<RectTransform>(), 146f, topY, 28f, 24f);
            viewSmaller.onClick.AddListener(() => AdjustBlueprintLibraryViewSize(-1));
            Button viewLarger = StudioUIFactory.CreateButton("BlueprintLibraryViewLarger", libraryRoot, "+", 10, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(viewLarger.GetComponent<RectTransform>(), 178f, topY, 28f, 24f);
            viewLarger.onClick.AddListener(() => AdjustBlueprintLibraryViewSize(1));
            // Starts empty; RefreshBlueprintLibraryViewUi at the end of the build fills in the
            // label.
            _blueprintLibraryViewValueText = StudioUIFactory.CreateText("BlueprintLibraryViewValue", libraryRoot, string.Empty, 8, StudioPalette.MutedText, TextAnchor.MiddleLeft);
            StudioUIFactory.SetTopLeft(_blueprintLibraryViewValueText.rectTransform, 214f, topY, BlueprintLibraryWidth - 232f, 24f);

            topY += 32f;
            Button upButton = StudioUIFactory.CreateButton("BlueprintLibraryUp", libraryRoot, "↑", 10, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(upButton.GetComponent<RectTransform>(), 18f, topY, 34f, 24f);
            upButton.onClick.AddListener(BlueprintBrowserGoUp);
            Button downButton = StudioUIFactory.CreateButton("BlueprintLibraryDown", libraryRoot, "↓", 10, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(downButton.GetComponent<RectTransform>(), 56f, topY, 34f, 24f);
            downButton.onClick.AddListener(BlueprintBrowserGoForward);
            Button refreshButton = StudioUIFactory.CreateButton("BlueprintLibraryRefresh", libraryRoot, "↻", 10, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(refreshButton.GetComponent<RectTransform>(), 94f, topY, 34f, 24f);
            refreshButton.onClick.AddListener(RefreshBlueprintBrowser);
            Button deleteButton = StudioUIFactory.CreateButton("BlueprintLibraryDelete", libraryRoot, "Löschen", 8, new Color(0.42f, 0.12f, 0.1f, 0.96f), StudioPalette.Text);
            StudioUIFactory.SetTopLeft(deleteButton.GetComponent<RectTransform>(), 134f, topY, 74f, 24f);
            deleteButton.onClick.AddListener(DeleteSelectedBlueprintPathFromUi);
            Button renameButton = StudioUIFactory.CreateButton("BlueprintLibraryRename", libraryRoot, "Umben.", 8, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(renameButton.GetComponent<RectTransform>(), 214f, topY, 70f, 24f);
            renameButton.onClick.AddListener(RenameSelectedBlueprintPathFromUi);

            topY += 32f;
            // The input mirrors its text into _blueprintNewFolderName on every change. A null
            // value is stored as an empty string, so that field never becomes null from this
            // listener.
            _blueprintNewFolderInput = CreateStudioInputField(libraryRoot, "BlueprintLibraryNewFolderInput", _blueprintNewFolderName, 18f, topY, 118f, 24f);
            _blueprintNewFolderInput.onValueChanged.AddListener((value) => _blueprintNewFolderName = value ?? string.Empty);
            Button newFolderButton = StudioUIFactory.CreateButton("BlueprintLibraryFolder", libraryRoot, "+ Ordner", 8, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(newFolderButton.GetComponent<RectTransform>(), 144f, topY, 76f, 24f);
            // The three create buttons open the same dialog with kind 0, 1 or 2 for folder, group
            // and class.
            newFolderButton.onClick.AddListener(() => OpenBlueprintFolderDialog(0));
            Button newGroupButton = StudioUIFactory.CreateButton("BlueprintLibraryGroup", libraryRoot, "+ Gruppe", 8, StudioBlueSoft, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(newGroupButton.GetComponent<RectTransform>(), 226f, topY, 76f, 24f);
            newGroupButton.onClick.AddListener(() => OpenBlueprintFolderDialog(1));
            _blueprintClassInput = CreateStudioInputField(libraryRoot, "BlueprintLibraryClassInput", _blueprintNewClassName, 312f, topY, 88f, 24f);
            _blueprintClassInput.onValueChanged.AddListener((value) => _blueprintNewClassName = value ?? string.Empty);
            Button newClassButton = StudioUIFactory.CreateButton("BlueprintLibraryClass", libraryRoot, "+ Klasse", 8, new Color(0.2f, 0.3f, 0.44f, 0.96f), StudioPalette.Text);
            StudioUIFactory.SetTopLeft(newClassButton.GetComponent<RectTransform>(), 406f, topY, 76f, 24f);
            newClassButton.onClick.AddListener(() => OpenBlueprintFolderDialog(2));

            topY += 30f;
            _blueprintRenameInput = _blueprintLibraryRenameInput = CreateStudioInputField(libraryRoot, "BlueprintLibraryRenameInput", _blueprintRenameText, 18f, topY, 206f, 24f);
            _blueprintRenameInput.onValueChanged.AddListener((value) => _blueprintRenameText = value ?? string.Empty);
            _blueprintSelectedPathText = _blueprintLibrarySelectedPathText = StudioUIFactory.CreateText("BlueprintLibrarySelectedPath", libraryRoot, string.Empty, 8, StudioPalette.MutedText, TextAnchor.UpperLeft);
            _blueprintSelectedPathText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _blueprintSelectedPathText.verticalOverflow = VerticalWrapMode.Truncate;
            StudioUIFactory.SetTopLeft(_blueprintSelectedPathText.rectTransform, 234f, topY, BlueprintLibraryWidth - 252f, 24f);

            topY += 34;
            // The list rect serves as the ScrollRect viewport. Its height is the panel height
            // minus topY minus an 18 bottom margin.
            GameObject list = StudioUIFactory.CreateRect("BlueprintLibraryList", libraryRoot, new Color(0.008f, 0.012f, 0.018f, 0.998f));
            _blueprintLibraryListViewportRect = list.GetComponent<RectTransform>();
            StudioUIFactory.SetTopLeft(_blueprintLibraryListViewportRect, 18f, topY, _blueprintLibraryWidth - 36f, BlueprintLibraryHeight - topY - 18f);
            // A RectMask2D is added only if the rect does not already carry one, so entries are
            // clipped to the viewport without adding a duplicate mask.
            if (list.GetComponent<RectMask2D>() == null)
                list.AddComponent<RectMask2D>();
            _blueprintLibraryScrollRect = list.AddComponent<ScrollRect>();
            _blueprintLibraryScrollRect.horizontal = true;
            _blueprintLibraryScrollRect.vertical = true;
            // Clamped movement stops the content at its edges with no elastic overshoot.
            _blueprintLibraryScrollRect.movementType = ScrollRect.MovementType.Clamped;
            _blueprintLibraryScrollRect.inertia = false;
            _blueprintLibraryScrollRect.decelerationRate = 0.03f;
            // A scrollSensitivity of 0 means mouse-wheel deltas do not move this ScrollRect
            // itself. Dragging, and whatever the attached scroll relays do, are left as the ways
            // to scroll.
            _blueprintLibraryScrollRect.scrollSensitivity = 0f;
            _blueprintLibraryScrollRect.viewport = _blueprintLibraryListViewportRect;
            GameObject listContent = StudioUIFactory.CreateRect("BlueprintLibraryListContent", list.transform, new Color(0.008f, 0.012f, 0.018f, 0.998f));
            _blueprintLibraryContentRect = listContent.GetComponent<RectTransform>();
            // Anchors and pivot sit at the top-left corner, so anchoredPosition zero pins the
            // content to the top of the viewport. Changing sizeDelta in
            // ResizeBlueprintLibraryContent then grows the content only to the right and downward.
            _blueprintLibraryContentRect.anchorMin = new Vector2(0f, 1f);
            _blueprintLibraryContentRect.anchorMax = new Vector2(0f, 1f);
            _blueprintLibraryContentRect.pivot = new Vector2(0f, 1f);
            _blueprintLibraryContentRect.anchoredPosition = Vector2.zero;
            _blueprintLibraryContentRect.sizeDelta = new Vector2(_blueprintLibraryWidth - 36f, BlueprintLibraryHeight - topY - 18f);
            _blueprintLibraryScrollRect.content = _blueprintLibraryContentRect;
            // Entries are parented under the content rect through _blueprintBrowserListRoot.
            // UpdateBlueprintLibraryWindowLayout counts its children to size the scroll area.
            _blueprintBrowserListRoot = listContent.transform;
            // The relay is attached to both the viewport and the content, so pointer input over
            // either one reaches it.
            AttachBlueprintLibraryScrollRelay(list);
            AttachBlueprintLibraryScrollRelay(listContent);

            // An 8-wide strip along the right edge. Its component gets this module as Owner, which
            // makes DragBlueprintLibraryWidth reachable from it.
            GameObject resizeHandle = StudioUIFactory.CreateRect("BlueprintLibraryResizeHandle", libraryRoot, new Color(1f, 1f, 1f, 0.1f));
            StudioUIFactory.SetTopLeft(resizeHandle.GetComponent<RectTransform>(), _blueprintLibraryWidth - 8f, 0f, 8f, BlueprintLibraryHeight);
            resizeHandle.AddComponent<StudioBlueprintLibraryResizeHandle>().Owner = this;
            RefreshBlueprintLibraryViewUi();
            // The panel starts hidden; the build does not show it.
            _blueprintLibraryOnlyPanel.SetActive(false);
        }

        /// <summary>
        /// The library counts as active only while the active tool label is "Blueprints", compared
        /// case-insensitively. Dragging and collapsing do nothing otherwise.
        /// </summary>
        private bool IsBlueprintLibraryActive()
        {
            return string.Equals(_activeToolLabel, "Blueprints", StringComparison.OrdinalIgnoreCase);
        }

        private float GetCurrentLeftDockWidth()
        {
            return LeftDockWidth;
        }

        /// <summary>
        /// Public entry point for width drags. It adds deltaX to the stored width and clamps it to
        /// [BlueprintLibraryMinWidth, BlueprintLibraryMaxWidth]. The result also becomes the dock's
        /// layout reference width, then the layout and the browser are rebuilt so the entries
        /// reflow. For example, a width of 400 dragged by +30 becomes 430 if that lies inside the
        /// bounds.
        /// </summary>
        public void DragBlueprintLibraryWidth(float deltaX)
        {
            if (!IsBlueprintLibraryActive()) return;
            _blueprintLibraryWidth = Mathf.Clamp(_blueprintLibraryWidth + deltaX, BlueprintLibraryMinWidth, BlueprintLibraryMaxWidth);
            _leftDockLayoutReferenceWidth = Mathf.Clamp(_blueprintLibraryWidth, BlueprintLibraryMinWidth, BlueprintLibraryMaxWidth);
            ApplyLayout();
            RefreshBlueprintBrowser();
        }

        /// <summary>
        /// Called after a blueprint is chosen. It restores the default width and switches the tool
        /// label to "Move". The label changes first so that RefreshToolButtons and ApplyLayout
        /// already see the library as inactive.
        /// </summary>
        private void CollapseBlueprintLibraryAfterPick()
        {
            if (!IsBlueprintLibraryActive()) return;
            _blueprintLibraryWidth = BlueprintLibraryWidth;
            _activeToolLabel = "Move";
            RefreshToolButtons();
            ApplyLayout();
            SetStatus("Blueprint geladen | Bibliothek geschlossen, Move-Einstellungen aktiv. RMB/Esc bricht ab.");
        }

        /// <summary>
        /// Re-places every panel element for a new width, which is first clamped to the same bounds
        /// that dragging uses. Because elements are found by name and each lookup is null-checked,
        /// a missing element is skipped. The y offsets below mirror the topY steps in
        /// BuildBlueprintLibraryOnlyPanel.
        /// </summary>
        private void UpdateBlueprintLibraryWindowLayout(float width)
        {
            if (_blueprintLibraryOnlyPanel == null) return;
            width = Mathf.Clamp(width, BlueprintLibraryMinWidth, BlueprintLibraryMaxWidth);
            // The panel height follows the left dock's height minus 38, but never drops below
            // 440, so a short dock still leaves room for the fixed rows above the
            // list.
            float height = Mathf.Max(440f, _leftDock.GetComponent<RectTransform>().rect.height - 38f);
            if (_blueprintLibraryPanelRect != null) StudioUIFactory.SetTopLeft(_blueprintLibraryPanelRect, 0f, 0f, width, height);

            RectTransform header = FindChildRect(_blueprintLibraryOnlyPanel.transform, "BlueprintLibraryHeader");
            if (header != null) StudioUIFactory.SetTopLeft(header, 0f, 0f, width, 48f);
            RectTransform back = FindChildRect(_blueprintLibraryOnlyPanel.transform, "BlueprintLibraryHeader/BlueprintLibraryBack");
            if (back != null) StudioUIFactory.SetTopLeft(back, 14f, 10f, 34f, 28f);
            RectTransform title = FindChildTextRect(_blueprintLibraryOnlyPanel.transform, "BlueprintLibraryHeader/BlueprintLibraryTitle");
            // The title gets width minus 250, but never less than 160, leaving room for the create
            // tab.
            if (title != null) StudioUIFactory.SetTopLeft(title, 58f, 0f, Mathf.Max(160f, width - 250f), 48f);
            RectTransform createTab = FindChildRect(_blueprintLibraryOnlyPanel.transform, "BlueprintLibraryHeader/BlueprintLibraryCreateTab");
            // The create tab stays right-aligned, ending 22 short of the right edge.
            if (createTab != null) StudioUIFactory.SetTopLeft(createTab, width - 178f, 10f, 156f, 28f);
            RectTransform hintRect = FindChildTextRect(_blueprintLibraryOnlyPanel.transform, "BlueprintLibraryHint");
            if (hintRect != null) StudioUIFactory.SetTopLeft(hintRect, 18f, 54f, width - 36f, 32f);

            RectTransform previewCard = FindChildRect(_blueprintLibraryOnlyPanel.transform, "BlueprintLibraryPreviewCard");
            if (previewCard != null) StudioUIFactory.SetTopLeft(previewCard, 18f, 92f, width - 36f, 118f);
            if (_blueprintPreviewTitleText != null) StudioUIFactory.SetTopLeft(_blueprintPreviewTitleText.rectTransform, 152f, 14f, width - 184f, 24f);
            if (_blueprintPreviewMetaText != null) StudioUIFactory.SetTopLeft(_blueprintPreviewMetaText.rectTransform, 152f, 42f, width - 184f, 62f);
            if (_blueprintBrowserPathText != null) StudioUIFactory.SetTopLeft(_blueprintBrowserPathText.rectTransform, 18f, 222f, width - 36f, 28f);
            RectTransform viewValueRect = FindChildTextRect(_blueprintLibraryOnlyPanel.transform, "BlueprintLibraryViewValue");
            if (viewValueRect != null) StudioUIFactory.SetTopLeft(viewValueRect, 214f, 254f, width - 232f, 24f);
            if (_blueprintSelectedPathText != null) StudioUIFactory.SetTopLeft(_blueprintSelectedPathText.rectTransform, 234f, 348f, width - 252f, 24f);
            // The list starts at 382 and runs to 18 above the panel bottom. With the minimum
            // height of 440 it keeps 40.
            if (_blueprintLibraryListViewportRect != null) StudioUIFactory.SetTopLeft(_blueprintLibraryListViewportRect, 18f, 382f, width - 36f, height - 382f - 18f);

            RectTransform resizeHandle = FindChildRect(_blueprintLibraryOnlyPanel.transform, "BlueprintLibraryResizeHandle");
            if (resizeHandle != null) StudioUIFactory.SetTopLeft(resizeHandle, width - 8f, 0f, 8f, height);

            // The three create buttons share their row in equal columns of (width − 48) / 3 with a
            // 6 gap between them. At a width of 480 each is 144 wide, at x = 18, 168 and 318, and
            // the last ends at 462, leaving the same 18 margin as the left side.
            string[] folderButtonPaths = { "BlueprintLibraryFolder", "BlueprintLibraryGroup", "BlueprintLibraryClass" };
            for (int index = 0; index < folderButtonPaths.Length; index++)
            {
                RectTransform button = FindChildRect(_blueprintLibraryOnlyPanel.transform, folderButtonPaths[index]);
                if (button != null) StudioUIFactory.SetTopLeft(button, 18f + index * (((width - 48f) / 3f) + 6f), 318f, (width - 48f) / 3f, 28f);
            }
            // The folder-name and class-name inputs are hidden in this layout, so the three
            // buttons take the whole row.
            if (_blueprintNewFolderInput != null) _blueprintNewFolderInput.gameObject.SetActive(false);
            if (_blueprintClassInput != null) _blueprintClassInput.gameObject.SetActive(false);

            RectTransform deleteButton = FindChildRect(_blueprintLibraryOnlyPanel.transform, "BlueprintLibraryDelete");
            RectTransform renameButton = FindChildRect(_blueprintLibraryOnlyPanel.transform, "BlueprintLibraryRename");
            // Delete and rename are widened compared with the build layout and stay in the 286
            // row.
            if (deleteButton != null) StudioUIFactory.SetTopLeft(deleteButton, 134f, 286f, 88f, 24f);
            if (renameButton != null) StudioUIFactory.SetTopLeft(renameButton, 228f, 286f, 100f, 24f);
            // The child count of the list root stands in for the number of entries, so every child
            // placed there counts toward the content size.
            ResizeBlueprintLibraryContent(_blueprintBrowserListRoot != null ? _blueprintBrowserListRoot.childCount : 0);
            RefreshBlueprintLibraryViewUi();
        }

        /// <summary>
        /// Looks up a descendant by a slash-separated path relative to root. It returns null when
        /// root is null, the path is null or empty, or nothing matches.
        /// </summary>
        private static RectTransform FindChildRect(Transform root, string path)
        {
            if (root == null || string.IsNullOrEmpty(path))
                return null;

            Transform child = root.Find(path);
            return child != null ? child.GetComponent<RectTransform>() : null;
        }

        /// <summary>
        /// Returns the rect of a descendant only if that descendant carries a Text component.
        /// Otherwise it returns null, so text-only layout calls skip silently.
        /// </summary>
        private static RectTransform FindChildTextRect(Transform root, string path)
        {
            Transform child = root != null ? root.Find(path) : null;
            Text text = child != null ? child.GetComponent<Text>() : null;
            return text != null ? text.rectTransform : null;
        }

        /// <summary>
        /// Sizes the scroll content for the given number of entries. The float input is rounded and
        /// floored at 0, and the content is never smaller than the viewport, so a short list still
        /// fills it.
        /// </summary>
        private void ResizeBlueprintLibraryContent(float itemCountValue)
        {
            if (_blueprintLibraryContentRect == null || _blueprintLibraryListViewportRect == null)
                return;

            int itemCount = Mathf.Max(0, Mathf.RoundToInt(itemCountValue));
            GetBlueprintLibraryLayoutMetrics(out bool listMode, out float cardW, out float cardH, out float gapX, out float gapY, out int columns);
            if (listMode)
            {
                // Each list row takes cardH + gapY = 88 plus 12 of padding. For 5 entries that is
                // 12 + 5 × 88 = 452, or the viewport height if that is larger. The width is fixed
                // to the viewport, so list mode has no horizontal scroll.
                float height = Mathf.Max(_blueprintLibraryListViewportRect.rect.height, 12f + itemCount * (cardH + gapY));
                _blueprintLibraryContentRect.sizeDelta = new Vector2(_blueprintLibraryListViewportRect.rect.width, height);
                return;
            }

            // At least one row is reserved even with zero entries. For 7 entries in 3 columns,
            // ceil(7 / 3) = 3 rows, and medium tiles give 12 + 3 × 182 = 558 in height.
            int rows = Mathf.Max(1, Mathf.CeilToInt(itemCount / (float)Mathf.Max(1, columns)));
            float gridHeight = Mathf.Max(_blueprintLibraryListViewportRect.rect.height, 12f + rows * (cardH + gapY));
            // The grid width is 20 of padding plus each card and gap, minus the trailing gap. For
            // 3 medium columns that is 20 + 3 × 168 − 12 = 512, or the viewport width if wider.
            float width = Mathf.Max(_blueprintLibraryListViewportRect.rect.width, 20f + columns * (cardW + gapX) - gapX);
            _blueprintLibraryContentRect.sizeDelta = new Vector2(width, gridHeight);
        }

        /// <summary>
        /// Clamps the mode to 0–3 and does nothing if it is unchanged, which avoids rebuilding the
        /// browser for the same view. Otherwise it updates the label and then rebuilds the entries.
        /// </summary>
        private void SetBlueprintLibraryViewMode(int mode)
        {
            mode = Mathf.Clamp(mode, 0, 3);
            if (_blueprintLibraryViewMode == mode) return;
            _blueprintLibraryViewMode = mode;
            RefreshBlueprintLibraryViewUi();
            RefreshBlueprintBrowser();
        }

        /// <summary>
        /// In list mode, + moves to small tiles and − does nothing. In tile modes the step is
        /// clamped to 1–3, so − never leads back to the list; only the list button does that.
        /// </summary>
        private void AdjustBlueprintLibraryViewSize(int delta)
        {
            if (_blueprintLibraryViewMode == 0)
            {
                if (delta > 0) SetBlueprintLibraryViewMode(1);
                return;
            }
            SetBlueprintLibraryViewMode(Mathf.Clamp(_blueprintLibraryViewMode + delta, 1, 3));
        }

        private void RefreshBlueprintLibraryViewUi()
        {
            if (_blueprintLibraryViewValueText == null) return;
            // This starting label remains only if the mode field holds a value outside 0–3, which
            // SetBlueprintLibraryViewMode never stores.
            string label = "Kacheln Mittel";
            switch (_blueprintLibraryViewMode)
            {
                case 0: label = "Ansicht: Liste"; break;
                case 1: label = "Ansicht: Kacheln klein"; break;
                case 2: label = "Ansicht: Kacheln mittel"; break;
                case 3: label = "Ansicht: Kacheln groß"; break;
            }
            _blueprintLibraryViewValueText.text = label + "  |  Blueprints werden als Gruppe gerendert.";
        }

        /// <summary>
        /// Supplies card size, gaps and column count for the current view mode. The viewport width
        /// falls back to the stored width minus 36 before the viewport rect exists, and it is never
        /// taken below 120.
        /// </summary>
        private void GetBlueprintLibraryLayoutMetrics(out bool listMode, out float cardW, out float cardH, out float gapX, out float gapY, out int columns)
        {
            listMode = _blueprintLibraryViewMode == 0;
            gapX = 12f;
            gapY = 12f;
            float viewportW = _blueprintLibraryListViewportRect != null
                ? Mathf.Max(120f, _blueprintLibraryListViewportRect.rect.width)
                : Mathf.Max(120f, _blueprintLibraryWidth - 36f);

            if (listMode)
            {
                // A list row fills the viewport minus a margin on each side, but is never narrower
                // than 220.
                cardW = Mathf.Max(220f, viewportW - (10f * 2f));
                cardH = 76f;
                columns = 1;
                return;
            }

            // Mode 1 gives small tiles and mode 3 large tiles. Every other tile mode, in practice
            // 2, gets the medium size.
            switch (_blueprintLibraryViewMode)
            {
                case 1:
                    cardW = 132f;
                    cardH = 142f;
                    break;
                case 3:
                    cardW = 188f;
                    cardH = 206f;
                    break;
                default:
                    cardW = 156f;
                    cardH = 170f;
                    break;
            }
            // Columns are the count of card-plus-gap steps that fit in the viewport. One gap is
            // added back because the last card has no trailing gap. For a viewport of 500 with
            // medium cards of 156 and gap 12 this gives floor((500 - 10 + 12) / 168), and
            // never less than 1.
            columns = Mathf.Max(1, Mathf.FloorToInt((viewportW - 10f + gapX) / (cardW + gapX)));
        }
    }
}
