/*
 * Builds the left-dock widgets for the blueprint tool and for the move settings, and wires each
 * button or input either to fields of this partial class or to static toggles on
 * StudioSelectionHover. After changing a value, each handler calls the matching Refresh method so
 * the labels show the new state. Both builders place rows with a running y offset that grows after
 * each row, so widgets stack downward inside their parent panel. The blueprint builder stores
 * several widgets in two fields at once, builds a separate library-only panel, runs its refresh
 * calls, and then hides the context panel. Three small predicates decide vegetation biome grouping
 * and whether the material browser is visible.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimAxiom.UI.Studio
{
    public sealed partial class WorkspaceCanvasModule
    {
        // ------------------------------------------------------------
        // Blueprint Tool Settings UI + Ordnerwechsel
        // ------------------------------------------------------------

        private void BuildBlueprintToolContext(Transform body)
        {
            // The transparent container is stretched over the whole body and parents every
            // blueprint widget. It is switched off at the end of this method, so whatever selects
            // the blueprint tool has to activate it again.
            _blueprintContextPanel = StudioUIFactory.CreateRect(
                "BlueprintToolContext",
                body,
                new Color(0f, 0f, 0f, 0f));
            StudioUIFactory.Stretch(
                _blueprintContextPanel.GetComponent<RectTransform>(),
                0f, 0f, 0f, 0f);
            // Everything below hangs off this root: the back button, both tool buttons, the snap
            // toggle, the settings panel and the library-only panel built at the end.
            Transform root = _blueprintContextPanel.transform;

            CreateContextBackButton(root, "BlueprintBackToTools");

            // The two tool buttons sit 42 units apart, at 58 and 100. Each passes the same literal
            // it shows as its label to ActivateNamedTool.
            Button createToolButton = AddToolButtonAt(root, "Blueprint erstellen", 58f, true);
            createToolButton.onClick.AddListener(delegate
            {
                ActivateNamedTool("Blueprint erstellen");
            });

            Button libraryToolButton = AddToolButtonAt(root, "Blueprints", 100f, true);
            libraryToolButton.onClick.AddListener(delegate
            {
                ActivateNamedTool("Blueprints");
            });

            // Connected-Snap umschalten
            Button connectedSnapButton = StudioUIFactory.CreateButton(
                "BlueprintConnectedSnapToggle", root, "", 9, StudioTile, StudioPalette.Text);
            // The connected-snap button is created with an empty label. Its text is written
            // through the stored Text reference by RefreshConnectedSnapSelectionToggleText, which
            // runs near the end of this method.
            float connectedSnapCellY = 142f;
            StudioUIFactory.SetTopLeft(
                connectedSnapButton.GetComponent<RectTransform>(),
                0f,
                connectedSnapCellY,
                LeftDockWidth,
                30f);
            // The child Text is kept so the label can be rewritten whenever
            // ToggleConnectedSnapSelection changes the state.
            _blueprintConnectedSnapToggleText = connectedSnapButton.GetComponentInChildren<Text>();
            connectedSnapButton.onClick.AddListener(ToggleConnectedSnapSelection);

            GameObject settingsPanel = StudioUIFactory.CreateRect(
                "BlueprintSettingsPanel",
                root,
                new Color(0.012f, 0.017f, 0.024f, 0.68f));
            // The settings panel starts at 190, below the 30-unit snap toggle that ends at 172. It
            // is 650 units tall, and every row added later is measured from its top.
            float settingsTop = 190f;
            StudioUIFactory.SetTopLeft(
                settingsPanel.GetComponent<RectTransform>(),
                0f,
                settingsTop,
                LeftDockWidth,
                650f);
            Transform settingsBody = settingsPanel.transform;

            // The y value is the running top offset inside the settings panel. Each row adds its
            // own height plus a small gap, for example 28 after the section title and 22 after a
            // label.
            float y = 0f;
            AddSection(settingsBody, "BLUEPRINT ERSTELLEN", y);
            y += 28f;

            StudioUIFactory.SetTopLeft(
                StudioUIFactory.CreateText("BlueprintNameLabel", settingsBody, "Name", 10, StudioPalette.MutedText, TextAnchor.MiddleLeft).rectTransform,
                18f, y, LeftDockWidth - 36f, 20f);
            y += 22f;

            // A name is generated only when none is stored, so a name typed earlier survives a
            // rebuild of this panel. The generated name uses the local clock in year-month-day,
            // underscore, hour-minute-second form.
            if (String.IsNullOrEmpty(_blueprintNameText))
            {
                _blueprintNameText = "Blueprint_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            }

            _blueprintNameInput = CreateStudioInputField(
                settingsBody, "BlueprintNameInput", _blueprintNameText,
                18f, y, LeftDockWidth - 36f, 28f);
            // A null value is stored as an empty string, so _blueprintNameText is never null after
            // an edit.
            _blueprintNameInput.onValueChanged.AddListener(delegate(string value) { _blueprintNameText = value ?? String.Empty; });
            y += 38f;

            StudioUIFactory.SetTopLeft(
                StudioUIFactory.CreateText("BlueprintFolderLabel", settingsBody, "Speicherort", 10, StudioPalette.MutedText, TextAnchor.MiddleLeft).rectTransform,
                18f, y, LeftDockWidth - 36f, 20f);
            y += 22f;

            // The folder path falls back to the default blueprint folder. The browser path copies
            // the folder path only when the browser path is itself empty, so a folder already
            // being browsed is kept.
            if (String.IsNullOrEmpty(_blueprintFolderPath))
            {
                _blueprintFolderPath = ValheimAxiom.Studio.Selection.StudioSelectionHover.GetDefaultBlueprintFolder();
            }
            if (String.IsNullOrEmpty(_blueprintBrowserPath))
            {
                _blueprintBrowserPath = _blueprintFolderPath;
            }

            _blueprintFolderInput = CreateStudioInputField(
                settingsBody, "BlueprintFolderInput", _blueprintFolderPath,
                18f, y, LeftDockWidth - 98f, 28f);
            // Every change to the folder text also moves the browser to the normalized form of
            // that text. It then redraws the settings text and the browser list, so the list
            // follows the field keystroke by keystroke.
            _blueprintFolderInput.onValueChanged.AddListener(delegate(string value)
            {
                _blueprintFolderPath = value ?? String.Empty;
                _blueprintBrowserPath = NormalizeBlueprintBrowserPath(_blueprintFolderPath);
                RefreshBlueprintSettingsText();
                RefreshBlueprintBrowser();
            });

            // The folder input is LeftDockWidth minus 98 wide and starts at 18, so it ends at
            // LeftDockWidth minus 80. The browse button starts 4 units later, at LeftDockWidth
            // minus 76, and is 58 wide, so it ends at the same 18-unit right margin as the
            // full-width rows.
            Button browseFolderButton = StudioUIFactory.CreateButton("BlueprintBrowseButton", settingsBody, "Durchs.", 9, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(
                browseFolderButton.GetComponent<RectTransform>(),
                LeftDockWidth - 76f, y, 58f, 28f);
            browseFolderButton.onClick.AddListener(OpenBlueprintFolderBrowserFromUi);
            y += 34f;

            // The preview starts with the shortened form of the folder path. Wrap plus Truncate
            // keeps a long path within the 30-unit box instead of spilling into the row below.
            _blueprintFolderPreviewText = StudioUIFactory.CreateText("BlueprintFolderPreview", settingsBody, ShortPath(_blueprintFolderPath), 9, StudioPalette.MutedText, TextAnchor.UpperLeft);
            _blueprintFolderPreviewText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _blueprintFolderPreviewText.verticalOverflow = VerticalWrapMode.Truncate;
            StudioUIFactory.SetTopLeft(_blueprintFolderPreviewText.rectTransform, 18f, y, LeftDockWidth - 36f, 30f);
            y += 36f;

            // Clicking the button flips _blueprintUseSelectionCenter and redraws the settings
            // text. The value label sits beside it at x 158 and is 54 wide, the same layout as the
            // scale toggle below.
            Button centerToggle = StudioUIFactory.CreateButton("BlueprintCenterToggle", settingsBody, "Ursprung Mitte", 10, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(centerToggle.GetComponent<RectTransform>(), 18f, y, 132f, 26f);
            centerToggle.onClick.AddListener(delegate
            {
                _blueprintUseSelectionCenter = !_blueprintUseSelectionCenter;
                RefreshBlueprintSettingsText();
            });
            _blueprintCenterValueText = StudioUIFactory.CreateText("BlueprintCenterValue", settingsBody, "AN", 10, StudioPalette.Text, TextAnchor.MiddleCenter);
            StudioUIFactory.SetTopLeft(_blueprintCenterValueText.rectTransform, 158f, y, 54f, 26f);
            y += 33f;

            // The scale toggle works like the center toggle, but flips _blueprintIncludeScale.
            Button scaleToggle = StudioUIFactory.CreateButton("BlueprintScaleToggle", settingsBody, "Scale speichern", 10, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(scaleToggle.GetComponent<RectTransform>(), 18f, y, 132f, 26f);
            scaleToggle.onClick.AddListener(delegate
            {
                _blueprintIncludeScale = !_blueprintIncludeScale;
                RefreshBlueprintSettingsText();
            });
            _blueprintScaleValueText = StudioUIFactory.CreateText("BlueprintScaleValue", settingsBody, "AN", 10, StudioPalette.Text, TextAnchor.MiddleCenter);
            StudioUIFactory.SetTopLeft(_blueprintScaleValueText.rectTransform, 158f, y, 54f, 26f);
            y += 34f;

            Button createButton = StudioUIFactory.CreateButton("CreateBlueprintButton", settingsBody, "Blueprint aus Auswahl erstellen", 10, StudioOrange, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(createButton.GetComponent<RectTransform>(), 18f, y, LeftDockWidth - 36f, 30f);
            createButton.onClick.AddListener(RequestCreateBlueprintFromUi);

            // Bibliothek über gesamte Breite:
            y += 44f;
            // The 44-unit step after the 30-unit create button leaves a gap. The divider is drawn
            // 12 units above the section title, inside that gap.
            AddDivider(settingsBody, y - 12f);
            AddSection(settingsBody, "BLUEPRINT BIBLIOTHEK", y);
            y += 28f;

            // The same Text object is assigned to both the browser and the create field, so code
            // writing through either field updates this one label.
            _blueprintBrowserPathText = _blueprintCreatePathText = StudioUIFactory.CreateText("BlueprintBrowserPath", settingsBody, ShortPath(_blueprintBrowserPath), 9, StudioPalette.MutedText, TextAnchor.UpperLeft);
            _blueprintBrowserPathText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _blueprintBrowserPathText.verticalOverflow = VerticalWrapMode.Truncate;
            StudioUIFactory.SetTopLeft(_blueprintBrowserPathText.rectTransform, 18f, y, LeftDockWidth - 36f, 28f);
            y += 31f;

            Button browseExploreFolder = StudioUIFactory.CreateButton("BlueprintUseFolder", settingsBody, "Diesen Ordner verwenden", 9, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(browseExploreFolder.GetComponent<RectTransform>(), 18f, y, LeftDockWidth - 36f, 23f);
            // This button hands the folder currently being browsed to
            // UseBrowsedBlueprintFolderFromUi.
            browseExploreFolder.onClick.AddListener(UseBrowsedBlueprintFolderFromUi);
            y += 28f;

            // Ordner-Navigation
            // BlueprintFolderUp
            Button folderUp = StudioUIFactory.CreateButton("BlueprintFolderUp", settingsBody, String.Empty, 13, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(folderUp.GetComponent<RectTransform>(), 18f, y, 30f, 24f);
            StudioIcons.AttachToolbarIcon(folderUp.transform, "FolderUpIcon", 3f, 0f, 22f, StudioPalette.Text);
            // Up calls BlueprintBrowserGoUp, and the down button next to it calls
            // BlueprintBrowserGoForward. Both use 30-by-24 tiles carrying an icon instead of text.
            folderUp.onClick.AddListener(BlueprintBrowserGoUp);

            // BlueprintFolderDown
            Button folderDown = StudioUIFactory.CreateButton("BlueprintFolderDown", settingsBody, String.Empty, 13, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(folderDown.GetComponent<RectTransform>(), 52f, y, 30f, 24f);
            StudioIcons.AttachToolbarIcon(folderDown.transform, "FolderDownIcon", 3f, 0f, 22f, StudioPalette.Text);
            folderDown.onClick.AddListener(BlueprintBrowserGoForward);

            // Standard-Ordner
            Button folderDefault = StudioUIFactory.CreateButton("BlueprintFolderDefault", settingsBody, "Standard", 9, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(folderDefault.GetComponent<RectTransform>(), 86f, y, 64f, 23f);
            // The Standard button resets the folder, browser and selection together. Assigning the
            // input text can fire the input's change listener, which sets a normalized browser
            // path. The plain assignment of _blueprintBrowserPath on the next lines comes later,
            // so it decides the final value. Clearing the forward history stops the forward button
            // from jumping back into the previous tree.
            folderDefault.onClick.AddListener(delegate
            {
                _blueprintFolderPath = ValheimAxiom.Studio.Selection.StudioSelectionHover.GetDefaultBlueprintFolder();
                if (_blueprintFolderInput != null) _blueprintFolderInput.text = _blueprintFolderPath;
                _blueprintBrowserPath = _blueprintFolderPath;
                _blueprintSelectedPath = String.Empty;
                _blueprintForwardHistory.Clear();
                RefreshBlueprintSettingsText();
                RefreshBlueprintBrowser();
            });

            // Schnellaktionen rechts
            // BlueprintRefresh
            Button refreshFolder = StudioUIFactory.CreateButton("BlueprintRefresh", settingsBody, String.Empty, 13, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(refreshFolder.GetComponent<RectTransform>(), 154f, y, 30f, 24f);
            StudioIcons.AttachToolbarIcon(refreshFolder.transform, "RefreshIcon", 3f, 0f, 22f, StudioPalette.Text);
            // The refresh button calls RefreshBlueprintBrowser directly and changes no path.
            refreshFolder.onClick.AddListener(RefreshBlueprintBrowser);

            // Löschen
            Button deleteSelected = StudioUIFactory.CreateButton("BlueprintDeleteSelected", settingsBody, "Löschen", 9, new Color(0.42f, 0.12f, 0.10f, 0.96f), StudioPalette.Text);
            StudioUIFactory.SetTopLeft(deleteSelected.GetComponent<RectTransform>(), 188f, y, 56f, 23f);
            // The delete button acts on the current selection through
            // DeleteSelectedBlueprintPathFromUi and uses a dark red fill.
            deleteSelected.onClick.AddListener(DeleteSelectedBlueprintPathFromUi);
            y += 28f;

            Button createFolderButton = StudioUIFactory.CreateButton("BlueprintCreateFolder", settingsBody, "+ Ordner", 8, StudioTile, StudioPalette.Text);
            // The two-column rows use a column width of (LeftDockWidth minus 42) divided by 2, and
            // the second column starts at 24 plus that width. The sum is an 18 margin, plus a
            // column, plus a 6 gap, plus a column, plus an 18 margin, which equals LeftDockWidth
            // exactly.
            StudioUIFactory.SetTopLeft(createFolderButton.GetComponent<RectTransform>(), 18f, y, (LeftDockWidth - 42f) / 2f, 24f);
            // The integer tells OpenBlueprintFolderDialog which kind of folder to create: 0 for
            // this button, 1 for "+ Gruppe" and 2 for "+ Klasse".
            createFolderButton.onClick.AddListener(delegate { OpenBlueprintFolderDialog(0); });

            Button createGroupFolderButton = StudioUIFactory.CreateButton("BlueprintCreateGroup", settingsBody, "+ Gruppe", 8, StudioBlueSoft, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(createGroupFolderButton.GetComponent<RectTransform>(), 24f + ((LeftDockWidth - 42f) / 2f), y, (LeftDockWidth - 42f) / 2f, 24f);
            createGroupFolderButton.onClick.AddListener(delegate { OpenBlueprintFolderDialog(1); });
            y += 29f;

            Button createClassFolderButton = StudioUIFactory.CreateButton("BlueprintCreateClass", settingsBody, "+ Klasse", 8, new Color(0.20f, 0.30f, 0.44f, 0.96f), StudioPalette.Text);
            StudioUIFactory.SetTopLeft(createClassFolderButton.GetComponent<RectTransform>(), 18f, y, (LeftDockWidth - 42f) / 2f, 24f);
            createClassFolderButton.onClick.AddListener(delegate { OpenBlueprintFolderDialog(2); });

            Button renameSelectedButton = StudioUIFactory.CreateButton("BlueprintRename", settingsBody, "Umben.", 8, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(renameSelectedButton.GetComponent<RectTransform>(), 24f + ((LeftDockWidth - 42f) / 2f), y, (LeftDockWidth - 42f) / 2f, 24f);
            // Renaming reads the name from _blueprintRenameText, which is filled by the input
            // field created on the next row.
            renameSelectedButton.onClick.AddListener(RenameSelectedBlueprintPathFromUi);
            y += 29f;

            // One input is stored in both rename fields. Its listener turns a null value into an
            // empty string, the same as the name input.
            _blueprintRenameInput = _blueprintCreateRenameInput = CreateStudioInputField(settingsBody, "BlueprintRenameInput", _blueprintRenameText, 18f, y, LeftDockWidth - 36f, 24f);
            _blueprintRenameInput.onValueChanged.AddListener(delegate(string value) { _blueprintRenameText = value ?? String.Empty; });
            y += 30f;

            // Preview card
            _blueprintPreviewCard = StudioUIFactory.CreateRect("BlueprintPreviewCard", settingsBody, new Color(0.020f, 0.032f, 0.050f, 0.96f));
            // The preview card is 74 units tall, and the following y step of 80 leaves a 6-unit
            // gap before the selected-path line.
            StudioUIFactory.SetTopLeft(_blueprintPreviewCard.GetComponent<RectTransform>(), 12f, y, LeftDockWidth - 24f, 74f);

            // The icon occupies x 12 to 48 on the card. The title and meta texts start at x 66, so
            // they clear it, and are LeftDockWidth minus 104 wide to stay inside the card.
            StudioIcons.AttachToolbarIcon(_blueprintPreviewCard.transform, "BlueprintPreviewIcon", 12f, 20f, 36f, new Color(0.46f, 0.66f, 0.92f, 1f));

            // The title and meta Text objects are each shared between the library field and the
            // create field. They start with the "none selected" hint until something writes
            // through those fields.
            _blueprintPreviewTitleText = _blueprintCreatePreviewTitleText = StudioUIFactory.CreateText("BlueprintPreviewTitle", _blueprintPreviewCard.transform, "Kein Blueprint ausgewählt", 14, StudioPalette.Text, TextAnchor.UpperLeft);
            StudioUIFactory.SetTopLeft(_blueprintPreviewTitleText.rectTransform, 66f, 8f, LeftDockWidth - 104f, 22f);

            _blueprintPreviewMetaText = _blueprintCreatePreviewMetaText = StudioUIFactory.CreateText("BlueprintPreviewMeta", _blueprintPreviewCard.transform, "Ordner wählen oder Blueprint anklicken.", 12, StudioPalette.MutedText, TextAnchor.UpperLeft);
            _blueprintPreviewMetaText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _blueprintPreviewMetaText.verticalOverflow = VerticalWrapMode.Truncate;
            StudioUIFactory.SetTopLeft(_blueprintPreviewMetaText.rectTransform, 66f, 28f, LeftDockWidth - 104f, 36f);
            y += 80f;

            // The selected-path label starts empty and is also shared by two fields.
            _blueprintSelectedPathText = _blueprintCreateSelectedPathText = StudioUIFactory.CreateText("BlueprintSelectedPath", settingsBody, "", 8, StudioPalette.MutedText, TextAnchor.UpperLeft);
            _blueprintSelectedPathText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _blueprintSelectedPathText.verticalOverflow = VerticalWrapMode.Truncate;
            StudioUIFactory.SetTopLeft(_blueprintSelectedPathText.rectTransform, 18f, y, LeftDockWidth - 36f, 24f);
            y += 26f;

            // List host:
            GameObject list = StudioUIFactory.CreateRect(
                "BlueprintBrowserList", settingsBody, new Color(0f, 0f, 0f, 0f));
            // The list area is a fixed 150 units tall and is stored in both list-root fields. This
            // method creates only the empty container.
            StudioUIFactory.SetTopLeft(list.GetComponent<RectTransform>(), 12f, y, LeftDockWidth - 24f, 150f);
            _blueprintBrowserListRoot = _blueprintCreateListRoot = list.transform;

            // The library-only panel is a child of root, not of the settings panel, so it is laid
            // out independently of the y offsets above.
            BuildBlueprintLibraryOnlyPanel(root);

            // The refresh calls run after every widget exists, because they write into the stored
            // Text and input references. The panel is deactivated only after all of them have run.
            RefreshBlueprintSettingsText();
            RefreshConnectedSnapSelectionToggleText();
            RefreshBlueprintContextMode();
            RefreshBlueprintBrowser();
            _blueprintContextPanel.SetActive(false);
        }
        /// <summary>
        /// Builds the move settings at the given top offset with a fixed height of 532. Each toggle
        /// changes state held by static StudioSelectionHover members, and this class only redraws
        /// the labels. Unlike the blueprint builder, this method neither refreshes its labels at
        /// the end nor hides its panel.
        /// </summary>
        private void BuildMoveSettingsPanel(Transform body, float top)
        {
            _moveSettingsPanel = StudioUIFactory.CreateRect("MoveSettingsPanel", body, new Color(0.012f, 0.017f, 0.024f, 0.68f));
            StudioUIFactory.SetTopLeft(
                _moveSettingsPanel.GetComponent<RectTransform>(),
                0f, top, LeftDockWidth, 532f);
            Transform panel = _moveSettingsPanel.transform;

            // The y value is the running top offset inside the move panel. The toggle rows step 33
            // units, a 26-unit button plus a 7-unit gap.
            float y = 0f;
            AddSection(panel, "MOVE SETTINGS", y);
            y += 26f;

            Button snapToggle = StudioUIFactory.CreateButton("MoveSnapToggle", panel, "Objekt-Snap", 10, StudioTile, StudioPalette.Text);
            // Toggle rows share one layout: the button spans x 18 to 150, and the value label
            // spans x 158 to 212.
            StudioUIFactory.SetTopLeft(snapToggle.GetComponent<RectTransform>(), 18f, y, 132f, 26f);
            snapToggle.onClick.AddListener(delegate
            {
                ValheimAxiom.Studio.Selection.StudioSelectionHover.ToggleMoveSnapToObject();
                RefreshMoveSettingsText();
            });
            // The starting strings "AN", "AUS" and "MAUS" are only what shows until
            // RefreshMoveSettingsText runs. This method calls it only from click handlers.
            _moveSnapValueText = StudioUIFactory.CreateText("MoveSnapValue", panel, "AN", 10, StudioPalette.Text, TextAnchor.MiddleCenter);
            StudioUIFactory.SetTopLeft(_moveSnapValueText.rectTransform, 158f, y, 54f, 26f);
            y += 33f;

            Button freeToggle = StudioUIFactory.CreateButton("MoveFreeToggle", panel, "Freies Bewegen", 10, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(freeToggle.GetComponent<RectTransform>(), 18f, y, 132f, 26f);
            freeToggle.onClick.AddListener(delegate
            {
                ValheimAxiom.Studio.Selection.StudioSelectionHover.ToggleMoveFreePlacement();
                RefreshMoveSettingsText();
            });
            _moveFreeValueText = StudioUIFactory.CreateText("MoveFreeValue", panel, "AUS", 10, StudioPalette.Text, TextAnchor.MiddleCenter);
            StudioUIFactory.SetTopLeft(_moveFreeValueText.rectTransform, 158f, y, 54f, 26f);
            y += 33f;

            Button pasteToggle = StudioUIFactory.CreateButton("PasteLocationToggle", panel, "Einfügen", 10, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(pasteToggle.GetComponent<RectTransform>(), 18f, y, 132f, 26f);
            pasteToggle.onClick.AddListener(delegate
            {
                ValheimAxiom.Studio.Selection.StudioSelectionHover.TogglePasteAtOriginalLocation();
                RefreshMoveSettingsText();
            });
            _pasteLocationValueText = StudioUIFactory.CreateText("PasteLocationValue", panel, "MAUS", 10, StudioPalette.Text, TextAnchor.MiddleCenter);
            StudioUIFactory.SetTopLeft(_pasteLocationValueText.rectTransform, 158f, y, 54f, 26f);
            y += 33f;

            StudioUIFactory.SetTopLeft(
                StudioUIFactory.CreateText("MoveSnapAxesLabel", panel, "Snap-Achsen", 10, StudioPalette.MutedText, TextAnchor.MiddleLeft).rectTransform,
                18f, y, 92f, 22f);
            y += 24f;

            // The axis buttons are 38 wide and start at 18, 62 and 106, which is 44 apart. Each
            // toggles one axis, and the combined state shows in the label at x 152.
            Button snapX = StudioUIFactory.CreateButton("MoveSnapX", panel, "X", 10, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(snapX.GetComponent<RectTransform>(), 18f, y, 38f, 26f);
            snapX.onClick.AddListener(delegate
            {
                ValheimAxiom.Studio.Selection.StudioSelectionHover.ToggleMoveSnapAxisX();
                RefreshMoveSettingsText();
            });
            Button snapY = StudioUIFactory.CreateButton("MoveSnapY", panel, "Y", 10, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(snapY.GetComponent<RectTransform>(), 62f, y, 38f, 26f);
            snapY.onClick.AddListener(delegate
            {
                ValheimAxiom.Studio.Selection.StudioSelectionHover.ToggleMoveSnapAxisY();
                RefreshMoveSettingsText();
            });
            Button snapZ = StudioUIFactory.CreateButton("MoveSnapZ", panel, "Z", 10, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(snapZ.GetComponent<RectTransform>(), 106f, y, 38f, 26f);
            snapZ.onClick.AddListener(delegate
            {
                ValheimAxiom.Studio.Selection.StudioSelectionHover.ToggleMoveSnapAxisZ();
                RefreshMoveSettingsText();
            });
            _moveSnapAxesValueText = StudioUIFactory.CreateText("MoveSnapAxesValue", panel, "XYZ", 10, StudioPalette.Text, TextAnchor.MiddleCenter);
            StudioUIFactory.SetTopLeft(_moveSnapAxesValueText.rectTransform, 152f, y, 60f, 26f);
            y += 36f;

            // ------------------------------------------------------------
            // Punkt-Snap: erst wird ein Punkt am bewegten Objekt gewählt,
            // danach der Zielpunkt am anderen Objekt.
            // ------------------------------------------------------------
            AddSection(panel, "PUNKT-SNAP SOURCE → ZIEL", y);
            y += 24f;

            _moveSourceSnapStatusText = StudioUIFactory.CreateText(
                "MoveSourceSnapStatus", panel,
                "4 aktiviert Punkt-Snap: Source-Punkt am bewegten Objekt wählen, dann Ziel-Punkt am Zielobjekt anklicken.",
                9, StudioPalette.MutedText, TextAnchor.UpperLeft);
            _moveSourceSnapStatusText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _moveSourceSnapStatusText.verticalOverflow = VerticalWrapMode.Truncate;
            StudioUIFactory.SetTopLeft(_moveSourceSnapStatusText.rectTransform, 18f, y, LeftDockWidth - 36f, 32f);
            y += 36f;

            Button sourcePrev = StudioUIFactory.CreateButton("MoveSourceSnapQ", panel, "Q  ◀", 9, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(sourcePrev.GetComponent<RectTransform>(), 18f, y, 58f, 24f);
            sourcePrev.onClick.AddListener(delegate
            {
                // Q steps the source snap point by -1, and E (the next button) by +1. After each
                // step the stored signature is set to empty before the settings text is redrawn,
                // and the picker toggle does the same.
                ValheimAxiom.Studio.Selection.StudioSelectionHover.CycleMoveSourceSnapForUi(-1);
                _moveSourceSnapLastSignature = String.Empty;
                RefreshMoveSettingsText();
            });

            StudioUIFactory.SetTopLeft(
                StudioUIFactory.CreateText("MoveSourceSnapHint", panel, "Quelle", 8, StudioPalette.MutedText, TextAnchor.MiddleCenter).rectTransform,
                80f, y, 76f, 24f);

            Button sourceNext = StudioUIFactory.CreateButton("MoveSourceSnapE", panel, "▶  E", 9, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(sourceNext.GetComponent<RectTransform>(), 160f, y, 58f, 24f);
            sourceNext.onClick.AddListener(delegate
            {
                ValheimAxiom.Studio.Selection.StudioSelectionHover.CycleMoveSourceSnapForUi(1);
                _moveSourceSnapLastSignature = String.Empty;
                RefreshMoveSettingsText();
            });
            y += 30f;

            Button sourceSnapPicker = StudioUIFactory.CreateButton("MoveSourceSnapPickerToggle", panel, "Punkt-Snap (4) umschalten", 8, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(sourceSnapPicker.GetComponent<RectTransform>(), 18f, y, LeftDockWidth - 36f, 22f);
            sourceSnapPicker.onClick.AddListener(delegate
            {
                ValheimAxiom.Studio.Selection.StudioSelectionHover.ToggleMoveSourceSnapPickerMode();
                _moveSourceSnapLastSignature = String.Empty;
                RefreshMoveSettingsText();
            });
            y += 28f;

            Button snapPointNumbersToggle = StudioUIFactory.CreateButton("MoveSnapPointNumbersToggle", panel, "Snap-Zahlen anzeigen", 8, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(snapPointNumbersToggle.GetComponent<RectTransform>(), 18f, y, 138f, 22f);
            snapPointNumbersToggle.onClick.AddListener(delegate
            {
                // Unlike the other toggles here, this handler calls an instance method and does
                // not call RefreshMoveSettingsText itself.
                ToggleMoveSnapPointNumbers();
            });
            _moveSnapPointNumbersValueText = StudioUIFactory.CreateText("MoveSnapPointNumbersValue", panel, "AUS", 9, StudioPalette.Text, TextAnchor.MiddleCenter);
            StudioUIFactory.SetTopLeft(_moveSnapPointNumbersValueText.rectTransform, 164f, y, 54f, 22f);
            y += 28f;

            GameObject sourceGrid = StudioUIFactory.CreateRect("MoveSourceSnapGrid", panel, new Color(0.006f, 0.010f, 0.016f, 0.70f));
            StudioUIFactory.SetTopLeft(sourceGrid.GetComponent<RectTransform>(), 18f, y, LeftDockWidth - 36f, 126f);
            // The grid area is 126 units tall, but y advances 142, leaving a 16-unit gap before
            // the rotation row. Only its transform is kept.
            _moveSourceSnapGridRoot = sourceGrid.transform;
            y += 142f;

            StudioUIFactory.SetTopLeft(
                StudioUIFactory.CreateText("RotateStepLabel", panel, "Rotation", 10, StudioPalette.MutedText, TextAnchor.MiddleLeft).rectTransform,
                18f, y, 90f, 24f);
            _rotationStepValueText = StudioUIFactory.CreateText("RotateStepValue", panel, "22.5°", 10, StudioPalette.Text, TextAnchor.MiddleRight);
            StudioUIFactory.SetTopLeft(_rotationStepValueText.rectTransform, 132f, y, 80f, 24f);
            // The value label is made editable. The getter delegate reads
            // StudioSelectionHover.RotationStepDegrees, and the setter writes through
            // SetRotationStepDegrees and then redraws the move labels, so a typed value and a
            // click both end in the same refresh.
            MakeNumericValueEditable(
                _rotationStepValueText,
                "RotateStepValueInput", 1f, 360f, false, 1, "°",
                delegate { return ValheimAxiom.Studio.Selection.StudioSelectionHover.RotationStepDegrees; },
                delegate(float value)
                {
                    ValheimAxiom.Studio.Selection.StudioSelectionHover.SetRotationStepDegrees(value);
                    RefreshMoveSettingsText();
                },
                "Rotations-Schritt");
            y += 26f;

            // The slider sits below the rotation label and is stored in _rotationStepSlider.
            _rotationStepSlider = CreateRotationStepSlider(panel, 18f, y, LeftDockWidth - 36f, 12f);
            y += 30f;
        }


        /// <summary>
        /// Grouping applies to any non-empty category except "Sonstiges", matched without regard to
        /// case. For example, null and "" give false, "sonstiges" gives false, and any other text
        /// gives true.
        /// </summary>
        private static bool UsesVegetationBiomeGrouping(string category)
        {
            if (String.IsNullOrEmpty(category)) return false;
            return !String.Equals(category, "Sonstiges", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the label "Vegetation", in any letter case, counts as the vegetation tool.
        /// </summary>
        private static bool IsVegetationToolLabel(string label)
        {
            return String.Equals(label, "Vegetation", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both conditions must hold: _showBrowser must be set, and the active tool label must be a
        /// build label or "Vegetation". With _showBrowser false, the result is false whatever tool
        /// is active.
        /// </summary>
        private bool IsMaterialBrowserVisible()
        {
            // Der Browser wird für Build und Vegetation gebraucht.
            return _showBrowser && (IsBuildToolLabel(_activeToolLabel) || IsVegetationToolLabel(_activeToolLabel));
        }

    }
}
