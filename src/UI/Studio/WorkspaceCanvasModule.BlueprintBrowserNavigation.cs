/*
 * Drives the blueprint folder browser of the studio workspace. It points shared widget fields at
 * whichever of two panels is showing, and keeps a current browser folder, a selected path and a
 * forward-history stack. With these it lets the user move up and back down, and create, rename and
 * delete folders and blueprint files on disk. Navigation and file actions clamp their paths to the
 * root from GetBlueprintRootPath using IsPathInsideOrSame and SamePath, update the shared fields,
 * and then call RefreshBlueprintBrowser. That method re-reads the directory and rebuilds the list
 * as compact rows or, in library mode, as cards.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using ValheimAxiom.Studio.Selection;

namespace ValheimAxiom.UI.Studio
{
    public sealed partial class WorkspaceCanvasModule
    {
        /// <summary>
        /// Switches between the library layout (tool label "Blueprints", compared
        /// case-insensitively) and the create layout. Only panel visibility and the aliased widget
        /// fields change here; the list is not rebuilt, so the newly shown panel's list fills only
        /// once RefreshBlueprintBrowser runs.
        /// </summary>
        private void RefreshBlueprintContextMode()
        {
            bool blueprintModeActive = string.Equals(_activeToolLabel, "Blueprints", StringComparison.OrdinalIgnoreCase);
            if (_blueprintLibraryOnlyPanel != null)
            {
                _blueprintLibraryOnlyPanel.SetActive(blueprintModeActive);
            }

            // The browser list, the rename input, the path label, the preview card and the
            // selected-path line are those of the panel that shows.
            _blueprintBrowserListRoot = blueprintModeActive ? _blueprintLibraryContentRect : _blueprintCreateListRoot;
            _blueprintRenameInput = blueprintModeActive ? _blueprintLibraryRenameInput : _blueprintCreateRenameInput;
            _blueprintBrowserPathText = blueprintModeActive ? _blueprintLibraryPathText : _blueprintCreatePathText;
            _blueprintPreviewTitleText = blueprintModeActive ? _blueprintLibraryPreviewTitleText : _blueprintCreatePreviewTitleText;
            _blueprintPreviewMetaText = blueprintModeActive ? _blueprintLibraryPreviewMetaText : _blueprintCreatePreviewMetaText;
            _blueprintSelectedPathText = blueprintModeActive ? _blueprintLibrarySelectedPathText : _blueprintCreateSelectedPathText;

            // Within the shared context panel, the library-only child and its siblings are
            // mutually exclusive. In Blueprints mode only that child stays active; otherwise every
            // other child is active and it is hidden. If the library-only field is null,
            // Blueprints mode hides every child. Null children are skipped.
            if (_blueprintContextPanel != null)
            {
                Transform parent = _blueprintContextPanel.transform;
                for (int i = 0; i < parent.childCount; i++)
                {
                    Transform child = parent.GetChild(i);
                    if (child == null)
                    {
                        continue;
                    }

                    bool isLibraryOnly = _blueprintLibraryOnlyPanel != null && child.gameObject == _blueprintLibraryOnlyPanel;
                    child.gameObject.SetActive(blueprintModeActive ? isLibraryOnly : !isLibraryOnly);
                }
            }
        }

        /// <summary>
        /// Starts browsing at the folder typed into the folder input, where a null text counts as
        /// empty. Selection and forward history are dropped because they belong to the previous
        /// location. The stored folder path is taken from the input first, so the settings text
        /// refreshed next shows the typed value.
        /// </summary>
        private void OpenBlueprintFolderBrowserFromUi()
        {
            _blueprintFolderPath = _blueprintFolderInput != null ? _blueprintFolderInput.text ?? string.Empty : _blueprintFolderPath;
            _blueprintBrowserPath = NormalizeBlueprintBrowserPath(_blueprintFolderPath);
            _blueprintSelectedPath = string.Empty;
            _blueprintForwardHistory.Clear();
            RefreshBlueprintSettingsText();
            RefreshBlueprintBrowser();
            SetStatus("Blueprint: Durchsuchen aktiv. Innerhalb dieses Speicherorts bleiben, Ordner wählen und 'Diesen Ordner verwenden' drücken.");
        }

        /// <summary>
        /// Commits the folder currently shown in the browser as the blueprint storage folder and
        /// writes it back into the folder input. Because GetBlueprintRootPath reads that input
        /// first, the browsed folder also becomes the new root that later navigation is clamped to.
        /// </summary>
        private void UseBrowsedBlueprintFolderFromUi()
        {
            _blueprintBrowserPath = NormalizeBlueprintBrowserPath(_blueprintBrowserPath);
            _blueprintFolderPath = _blueprintBrowserPath;
            _blueprintSelectedPath = string.Empty;
            _blueprintForwardHistory.Clear();
            if (_blueprintFolderInput != null)
            {
                _blueprintFolderInput.text = _blueprintFolderPath;
            }

            RefreshBlueprintSettingsText();
            RefreshBlueprintBrowser();
            SetStatus("Blueprint-Speicherort gesetzt: " + _blueprintFolderPath);
        }

        /// <summary>
        /// Returns the normalised root that browsing, creating, renaming and deleting are confined
        /// to. Whenever the input exists it wins over the stored field, so editing the input moves
        /// the bound at once. A blank value falls back to
        /// StudioSelectionHover.GetDefaultBlueprintFolder.
        /// </summary>
        private string GetBlueprintRootPath()
        {
            string root = _blueprintFolderInput != null ? _blueprintFolderInput.text ?? string.Empty : _blueprintFolderPath;
            if (string.IsNullOrWhiteSpace(root))
            {
                root = StudioSelectionHover.GetDefaultBlueprintFolder();
            }

            return NormalizeBlueprintBrowserPath(root);
        }

        /// <summary>
        /// Compares two paths after resolving them to full paths and stripping trailing separators,
        /// case-insensitively, so "Blueprints/" and "blueprints" count as equal. If resolving
        /// throws, for example on illegal characters, the raw strings are compared the same
        /// case-insensitive way instead.
        /// </summary>
        private static bool SamePath(string a, string b)
        {
            try
            {
                a = Path.GetFullPath(a ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                b = Path.GetFullPath(b ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// True when path equals root or lies beneath it. Both sides get exactly one trailing
        /// separator before the prefix test, which keeps a sibling from matching: "Bp2/" does not
        /// start with "Bp/", so Bp2 is not inside Bp. Any exception while resolving yields false,
        /// which callers treat as outside the root.
        /// </summary>
        private static bool IsPathInsideOrSame(string root, string path)
        {
            try
            {
                root = Path.GetFullPath(root ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                path = Path.GetFullPath(path ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return path.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Moves the browser to path and clears the selection; anything outside the root is
        /// redirected to the root itself. With rememberForward set, a real change of folder
        /// discards the forward history, whose entries were pushed by BlueprintBrowserGoUp as the
        /// way back down from the old location. Navigating to the same folder keeps the history.
        /// </summary>
        private void NavigateBlueprintBrowserTo(string path, bool rememberForward)
        {
            string next = NormalizeBlueprintBrowserPath(path);
            string root = GetBlueprintRootPath();
            if (!IsPathInsideOrSame(root, next))
            {
                next = root;
            }

            if (rememberForward && !string.IsNullOrEmpty(_blueprintBrowserPath) && !SamePath(_blueprintBrowserPath, next))
            {
                _blueprintForwardHistory.Clear();
            }

            _blueprintBrowserPath = next;
            _blueprintSelectedPath = string.Empty;
            RefreshBlueprintBrowser();
        }

        /// <summary>
        /// Steps one folder up and pushes the folder being left onto the forward history so
        /// BlueprintBrowserGoForward can return to it. At the root, or when the current path has
        /// drifted outside it, the browser is reset to the root with a status message and nothing
        /// is pushed. Any exception also lands on the root.
        /// </summary>
        private void BlueprintBrowserGoUp()
        {
            try
            {
                if (string.IsNullOrEmpty(_blueprintBrowserPath))
                {
                    return;
                }

                string root = GetBlueprintRootPath();
                string current = NormalizeBlueprintBrowserPath(_blueprintBrowserPath);
                if (SamePath(current, root) || !IsPathInsideOrSame(root, current))
                {
                    _blueprintBrowserPath = root;
                    SetStatus("Blueprint: oberster Ordner dieses Blueprint-Speicherorts erreicht.");
                    RefreshBlueprintBrowser();
                    return;
                }

                // GetParent returns null at a filesystem root, in which case the root is used, and
                // a parent outside the root is clamped back to it. Example with root Bp and
                // current Bp/Houses/Big: previous becomes Bp/Houses and Bp/Houses/Big is pushed.
                DirectoryInfo parent = Directory.GetParent(current);
                string previous = parent != null ? parent.FullName : root;
                if (!IsPathInsideOrSame(root, previous))
                {
                    previous = root;
                }

                // Pushing only on a real change keeps copies of the folder being shown out of the
                // history.
                if (!SamePath(previous, current))
                {
                    _blueprintForwardHistory.Add(current);
                }

                _blueprintBrowserPath = previous;
                _blueprintSelectedPath = string.Empty;
            }
            catch
            {
                _blueprintBrowserPath = GetBlueprintRootPath();
            }

            RefreshBlueprintBrowser();
        }

        /// <summary>
        /// Pops the most recently pushed folder (last in, first out), so pressing Up twice and then
        /// Forward twice retraces the path downward in order. A popped entry that now lies outside
        /// the root, for example after the folder input changed, is replaced by the root. The entry
        /// is consumed either way.
        /// </summary>
        private void BlueprintBrowserGoForward()
        {
            if (_blueprintForwardHistory.Count == 0)
            {
                SetStatus("Blueprint: keine tiefere Ordner-Ebene im Verlauf.");
                return;
            }

            string next = _blueprintForwardHistory[_blueprintForwardHistory.Count - 1];
            _blueprintForwardHistory.RemoveAt(_blueprintForwardHistory.Count - 1);
            string root = GetBlueprintRootPath();
            if (!IsPathInsideOrSame(root, next))
            {
                next = root;
            }
            _blueprintBrowserPath = next;
            _blueprintSelectedPath = string.Empty;
            RefreshBlueprintBrowser();
        }

        /// <summary>
        /// Builds a modal naming dialog. Kind 1 creates a "Gruppe - " folder, kind 2 a "Klasse - "
        /// folder, and any other value a plain folder, all inside the folder currently shown. An
        /// already open dialog is destroyed first; Unity defers that destruction to the end of the
        /// frame, while the field already refers to the new dialog.
        /// </summary>
        private void OpenBlueprintFolderDialog(int kind)
        {
            if (_blueprintFolderDialog != null)
            {
                UnityEngine.Object.Destroy(_blueprintFolderDialog);
            }

            _blueprintFolderDialog = StudioUIFactory.CreateRect("BlueprintFolderDialog", _workspace, new Color(0.025f, 0.030f, 0.040f, 1.000f));
            StudioUIFactory.Stretch(_blueprintFolderDialog.GetComponent<RectTransform>(), 0f, 0f, 0f, 0f);
            // The full-size backdrop is recoloured to translucent black so it dims the workspace,
            // and as an Image it sits over the canvas behind the panel.
            _blueprintFolderDialog.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.45f);

            GameObject modal = StudioUIFactory.CreateRect("Panel", _blueprintFolderDialog.transform, new Color(0.025f, 0.030f, 0.040f, 1.000f));
            RectTransform modalRect = modal.GetComponent<RectTransform>();
            // Centre anchors and pivot with a zero offset keep the fixed 460 by 240 panel centred
            // whatever the workspace size.
            modalRect.pivot = modalRect.anchorMin = modalRect.anchorMax = new Vector2(0.5f, 0.5f);
            modalRect.anchoredPosition = Vector2.zero;
            modalRect.sizeDelta = new Vector2(460f, 240f);

            Transform parent = modal.transform;
            string title = kind == 1 ? "Neue Gruppe" : kind == 2 ? "Neue Klasse" : "Neuer Ordner";
            StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("Title", parent, title, 16, StudioPalette.Text, TextAnchor.MiddleLeft).rectTransform, 20f, 12f, 420f, 32f);
            Text location = StudioUIFactory.CreateText("Location", parent, "Erstellen in: " + ShortPath(_blueprintBrowserPath), 11, StudioPalette.MutedText, TextAnchor.UpperLeft);
            location.horizontalOverflow = HorizontalWrapMode.Wrap;
            StudioUIFactory.SetTopLeft(location.rectTransform, 20f, 50f, 420f, 42f);
            InputField input = CreateStudioInputField(parent, "FolderName", string.Empty, 20f, 100f, 420f, 32f);
            Text error = StudioUIFactory.CreateText("Error", parent, string.Empty, 11, StudioPalette.Text, TextAnchor.MiddleLeft);
            StudioUIFactory.SetTopLeft(error.rectTransform, 20f, 136f, 420f, 30f);

            Button cancel = StudioUIFactory.CreateButton("Cancel", parent, "Abbrechen", 12, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(cancel.GetComponent<RectTransform>(), 210f, 188f, 108f, 32f);
            cancel.onClick.AddListener(() => UnityEngine.Object.Destroy(_blueprintFolderDialog));

            Button create = StudioUIFactory.CreateButton("Create", parent, "Erstellen", 12, StudioBlueSoft, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(create.GetComponent<RectTransform>(), 328f, 188f, 112f, 32f);
            // Validation rejects blank names, "." and "..", names containing characters listed by
            // Path.GetInvalidFileNameChars, and names ending in a dot. Each error is written into
            // the dialog and leaves it open for correction; only a successful create closes it.
            create.onClick.AddListener(() =>
            {
                string name = input.text.Trim();
                if (string.IsNullOrWhiteSpace(name) || name == "." || name == ".." ||
                    name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.EndsWith(".", StringComparison.Ordinal))
                {
                    error.text = "Bitte einen gültigen Namen eingeben.";
                    return;
                }

                // The browser folder is checked against the root again at click time, because the
                // folder input can change while the dialog is open.
                string target = NormalizeBlueprintBrowserPath(_blueprintBrowserPath);
                if (!IsPathInsideOrSame(GetBlueprintRootPath(), target))
                {
                    error.text = "Ungültiger Zielordner.";
                    return;
                }

                // Unlike CreateBlueprintFolderFromUi, an existing name is reported rather than
                // given a numeric suffix. Example: kind 2 with name "Tor" in Bp creates Bp/Klasse
                // - Tor, or shows the duplicate error if a file or folder of that name exists.
                string itemName = kind == 1 ? "Gruppe - " + name : kind == 2 ? "Klasse - " + name : name;
                string created = Path.Combine(target, itemName);
                if (Directory.Exists(created) || File.Exists(created))
                {
                    error.text = "Dieser Name ist bereits vorhanden.";
                    return;
                }

                // The new folder becomes the selection while the browser stays in its parent, so
                // the refreshed list highlights it. An IO failure shows its message in the dialog
                // and keeps the dialog open.
                try
                {
                    Directory.CreateDirectory(created);
                    _blueprintSelectedPath = created;
                    RefreshBlueprintBrowser();
                    UnityEngine.Object.Destroy(_blueprintFolderDialog);
                }
                catch (Exception exception)
                {
                    error.text = exception.Message;
                }
            });

            // Moving the dialog to the last sibling draws it above the rest of the workspace, and
            // the name field takes keyboard focus at once.
            _blueprintFolderDialog.transform.SetAsLastSibling();
            input.Select();
            input.ActivateInputField();
        }

        /// <summary>
        /// Creates a uniquely named folder in the current browser folder from the inline name
        /// input, prefixed with "Gruppe - " when group is set, and then enters it. Blank input, or
        /// input that SanitizeSimpleFolderName reduces to empty, falls back to a default name.
        /// </summary>
        private void CreateBlueprintFolderFromUi(bool group)
        {
            string raw = _blueprintNewFolderInput != null ? _blueprintNewFolderInput.text : _blueprintNewFolderName;
            if (string.IsNullOrWhiteSpace(raw))
            {
                raw = group ? "Neue Gruppe" : "Neuer Ordner";
            }

            raw = SanitizeSimpleFolderName(raw);
            if (string.IsNullOrEmpty(raw))
            {
                raw = group ? "Neue Gruppe" : "Neuer Ordner";
            }

            try
            {
                string current = NormalizeBlueprintBrowserPath(_blueprintBrowserPath);
                string root = GetBlueprintRootPath();
                if (!IsPathInsideOrSame(root, current))
                {
                    current = root;
                }

                Directory.CreateDirectory(current);
                string target = Path.Combine(current, group ? "Gruppe - " + raw : raw);
                // On a clash with an existing folder, a counter starting at 2 is appended to the
                // unsuffixed name. With "Neuer Ordner" and "Neuer Ordner 2" taken, the result is
                // "Neuer Ordner 3".
                int attempt = 2;
                string original = target;
                while (Directory.Exists(target))
                {
                    target = original + " " + attempt.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    attempt++;
                }

                Directory.CreateDirectory(target);
                // The browser opens the new folder, so the forward history from the previous
                // location is dropped, and the name input is cleared for the next entry.
                _blueprintBrowserPath = target;
                _blueprintForwardHistory.Clear();
                _blueprintSelectedPath = string.Empty;
                _blueprintNewFolderName = string.Empty;
                if (_blueprintNewFolderInput != null)
                {
                    _blueprintNewFolderInput.text = string.Empty;
                }

                SetStatus("Blueprint: " + (group ? "Gruppe" : "Ordner") + " erstellt: " + target);
            }
            catch (Exception exception)
            {
                // A failure only produces a status line; the list below is refreshed either way.
                SetStatus("Blueprint: Ordner konnte nicht erstellt werden: " + exception.Message);
            }

            RefreshBlueprintBrowser();
        }

        /// <summary>
        /// Same flow as CreateBlueprintFolderFromUi, but always with the "Klasse - " prefix and
        /// with its own input field, stored name and default.
        /// </summary>
        private void CreateBlueprintClassFromUi()
        {
            string raw = _blueprintClassInput != null ? _blueprintClassInput.text : _blueprintNewClassName;
            if (string.IsNullOrWhiteSpace(raw))
            {
                raw = "Neue Klasse";
            }

            raw = SanitizeSimpleFolderName(raw);
            if (string.IsNullOrEmpty(raw))
            {
                raw = "Neue Klasse";
            }

            try
            {
                string current = NormalizeBlueprintBrowserPath(_blueprintBrowserPath);
                string root = GetBlueprintRootPath();
                if (!IsPathInsideOrSame(root, current))
                {
                    current = root;
                }

                Directory.CreateDirectory(current);
                string target = Path.Combine(current, "Klasse - " + raw);
                int attempt = 2;
                string original = target;
                // Example: with "Klasse - Neue Klasse" taken, the loop tries "Klasse - Neue Klasse
                // 2", then 3, and so on until the name is free.
                while (Directory.Exists(target))
                {
                    target = original + " " + attempt.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    attempt++;
                }

                Directory.CreateDirectory(target);
                _blueprintBrowserPath = target;
                _blueprintForwardHistory.Clear();
                _blueprintSelectedPath = string.Empty;
                _blueprintNewClassName = string.Empty;
                if (_blueprintClassInput != null)
                {
                    _blueprintClassInput.text = string.Empty;
                }

                SetStatus("Blueprint: Klasse erstellt: " + target);
            }
            catch (Exception exception)
            {
                SetStatus("Blueprint: Klasse konnte nicht erstellt werden: " + exception.Message);
            }

            RefreshBlueprintBrowser();
        }

        /// <summary>
        /// Deletes the selected folder, recursively with all its contents, or the selected
        /// blueprint file. The root itself and anything outside it are refused. A selection that
        /// vanished from disk is cleared with a status message instead of failing.
        /// </summary>
        private void DeleteSelectedBlueprintPathFromUi()
        {
            if (string.IsNullOrEmpty(_blueprintSelectedPath))
            {
                SetStatus("Blueprint: erst Ordner/Blueprint in der Liste auswählen, dann löschen.");
                return;
            }

            try
            {
                string root = GetBlueprintRootPath();
                string selected = NormalizeBlueprintBrowserPath(_blueprintSelectedPath);
                if (!IsPathInsideOrSame(root, selected) || SamePath(root, selected))
                {
                    SetStatus("Blueprint: dieser Pfad darf nicht gelöscht werden.");
                    return;
                }

                // Compared before deleting. If the browser is showing the removed folder it is
                // sent back to the root, because RefreshBlueprintBrowser creates the current
                // browser folder and would otherwise bring the deleted folder back empty.
                bool selectedIsCurrentFolder = SamePath(selected, _blueprintBrowserPath);
                if (Directory.Exists(selected))
                {
                    Directory.Delete(selected, true);
                }
                else if (File.Exists(selected))
                {
                    File.Delete(selected);
                    // For a file, TryDeleteBlueprintPreviewPng is also called with the removed
                    // file's path.
                    TryDeleteBlueprintPreviewPng(selected);
                }
                else
                {
                    SetStatus("Blueprint: Auswahl existiert nicht mehr.");
                    _blueprintSelectedPath = string.Empty;
                    RefreshBlueprintBrowser();
                    return;
                }

                if (selectedIsCurrentFolder)
                {
                    _blueprintBrowserPath = root;
                }

                // Forward history is cleared because its entries may point into the deleted tree.
                _blueprintSelectedPath = string.Empty;
                _blueprintForwardHistory.Clear();
                SetStatus("Blueprint: gelöscht.");
            }
            catch (Exception exception)
            {
                SetStatus("Blueprint: Löschen fehlgeschlagen: " + exception.Message);
            }

            RefreshBlueprintBrowser();
        }

        /// <summary>
        /// Renames the selected folder or file within its own parent folder. The new name comes
        /// from the visible panel's rename input, or the stored rename text, after
        /// SanitizeSimpleFolderName. The root and paths outside it cannot be renamed, and an
        /// existing target name is refused rather than overwritten.
        /// </summary>
        private void RenameSelectedBlueprintPathFromUi()
        {
            if (string.IsNullOrEmpty(_blueprintSelectedPath))
            {
                SetStatus("Blueprint: erst Ordner/Blueprint auswählen, dann umbenennen.");
                return;
            }

            string raw = _blueprintRenameInput != null ? _blueprintRenameInput.text : _blueprintRenameText;
            raw = SanitizeSimpleFolderName(raw);
            if (string.IsNullOrEmpty(raw))
            {
                SetStatus("Blueprint: neuer Name fehlt.");
                return;
            }

            try
            {
                string root = GetBlueprintRootPath();
                string selected = NormalizeBlueprintBrowserPath(_blueprintSelectedPath);
                if (!IsPathInsideOrSame(root, selected) || SamePath(root, selected))
                {
                    SetStatus("Blueprint: dieser Pfad darf nicht umbenannt werden.");
                    return;
                }

                // A parent that is missing or outside the root is replaced by the root, so the
                // renamed item cannot leave the storage folder.
                string parent = Path.GetDirectoryName(selected);
                if (string.IsNullOrEmpty(parent) || !IsPathInsideOrSame(root, parent))
                {
                    parent = root;
                }

                string target = Path.Combine(parent, raw);
                // Files keep a blueprint extension. If IsBlueprintFileName rejects the new name,
                // ".valheimstudio.blueprint.json" is appended when the old name ends in it, and
                // ".blueprint" otherwise. Example: renaming Haus.valheimstudio.blueprint.json to
                // "Hof" gives Hof.valheimstudio.blueprint.json when "Hof" is rejected.
                if (File.Exists(selected) && !IsBlueprintFileName(target))
                {
                    target += selected.EndsWith(".valheimstudio.blueprint.json", StringComparison.OrdinalIgnoreCase) ? ".valheimstudio.blueprint.json" : ".blueprint";
                }

                if (Directory.Exists(target) || File.Exists(target))
                {
                    SetStatus("Blueprint: Name existiert bereits.");
                    return;
                }

                if (Directory.Exists(selected))
                {
                    Directory.Move(selected, target);
                }
                else if (File.Exists(selected))
                {
                    File.Move(selected, target);
                    // TryMoveBlueprintPreviewPng is also called with the old and new file paths.
                    TryMoveBlueprintPreviewPng(selected, target);
                }
                else
                {
                    SetStatus("Blueprint: Auswahl existiert nicht mehr.");
                    return;
                }

                // If the renamed folder was the one being browsed, the browser follows it. The
                // renamed item stays selected under its new path.
                if (SamePath(_blueprintBrowserPath, selected))
                {
                    _blueprintBrowserPath = target;
                }

                _blueprintSelectedPath = target;
                SetStatus("Blueprint: umbenannt.");
            }
            catch (Exception exception)
            {
                SetStatus("Blueprint: Umbenennen fehlgeschlagen: " + exception.Message);
            }

            RefreshBlueprintBrowser();
        }

        /// <summary>
        /// Rebuilds the list for the current browser folder: the path header first, then folders,
        /// then blueprint files, each group sorted case-insensitively. In the compact panel y is a
        /// pixel offset and rows stop once it reaches 244, allowing 11 rows of 24 pixels (y from 0
        /// to 240). In library mode y counts cards, so 9999 is a card limit. The preview card is
        /// refreshed last.
        /// </summary>
        private void RefreshBlueprintBrowser()
        {
            if (_blueprintBrowserPathText != null)
            {
                _blueprintBrowserPathText.text = string.IsNullOrEmpty(_blueprintBrowserPath)
                    ? "Blueprint-Speicherort"
                    : ShortPath(_blueprintBrowserPath);
            }

            // Without a list root only the header is updated, and the preview card is not
            // refreshed either.
            if (_blueprintBrowserListRoot == null)
            {
                return;
            }

            ClearChildren(_blueprintBrowserListRoot);
            float y = 0f;
            float maxY = IsBlueprintLibraryActive() ? 9999f : 244f;
            try
            {
                string root = GetBlueprintRootPath();
                // The browser path is clamped to the root, and its folder is created if missing,
                // so a storage folder that does not exist yet shows as empty rather than as an
                // error.
                if (string.IsNullOrEmpty(_blueprintBrowserPath) || !IsPathInsideOrSame(root, _blueprintBrowserPath))
                {
                    _blueprintBrowserPath = root;
                }
                _blueprintBrowserPath = NormalizeBlueprintBrowserPath(_blueprintBrowserPath);
                Directory.CreateDirectory(_blueprintBrowserPath);

                // Folders whose name starts with a dot are left out of the list.
                string[] folders = Array.FindAll(Directory.GetDirectories(_blueprintBrowserPath), delegate(string path)
                {
                    return !Path.GetFileName(path).StartsWith(".", StringComparison.Ordinal);
                });
                Array.Sort(folders, StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < folders.Length && y < maxY; i++)
                {
                    AddBlueprintBrowserRow("▸ " + Path.GetFileName(folders[i]), folders[i], true, ref y);
                }

                string[] files = GetBlueprintFilesInDirectory(_blueprintBrowserPath);
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                // The placeholder entry has an empty path, so it gets no open button and is never
                // highlighted.
                if (files.Length == 0 && folders.Length == 0)
                {
                    AddBlueprintBrowserRow("Keine Blueprints/Ordner", string.Empty, false, ref y);
                }
                else
                {
                    for (int i = 0; i < files.Length && y < maxY; i++)
                    {
                        AddBlueprintBrowserRow("□ " + GetBlueprintDisplayName(files[i]), files[i], false, ref y);
                    }
                }
            }
            catch (Exception exception)
            {
                // Directory errors become a single row showing the exception message.
                AddBlueprintBrowserRow("Fehler: " + exception.Message, string.Empty, false, ref y);
            }

            // In library mode y holds the card count, which sizes the scroll content.
            if (IsBlueprintLibraryActive())
            {
                ResizeBlueprintLibraryContent(y);
            }

            RefreshBlueprintPreviewCard();
        }

        /// <summary>
        /// Adds one entry to the list. In library mode it hands off to AddBlueprintLibraryCard,
        /// which treats y as a card index. Otherwise it places a 22-pixel-high button at offset y
        /// and advances y by 24, leaving a 2-pixel gap.
        /// </summary>
        private void AddBlueprintBrowserRow(string label, string path, bool folder, ref float y)
        {
            if (_blueprintBrowserListRoot == null)
            {
                return;
            }

            if (IsBlueprintLibraryActive())
            {
                AddBlueprintLibraryCard(label, path, folder, ref y);
                return;
            }

            string displayLabel = label;
            // Labels longer than 30 characters are cut to 29 characters plus an ellipsis, so a
            // 35-character label shows as 30 characters.
            if (!string.IsNullOrEmpty(displayLabel) && displayLabel.Length > 30)
            {
                displayLabel = displayLabel.Substring(0, 29) + "…";
            }
            // The selected entry is highlighted; otherwise folders and files get different
            // backgrounds. An empty path never counts as selected.
            Color color = !string.IsNullOrEmpty(path) && SamePath(path, _blueprintSelectedPath)
                ? StudioBlueSoft
                : folder ? StudioTile : new Color(0.045f, 0.060f, 0.080f, 0.96f);
            // The rounded y in the object name keeps row names distinct within one rebuild.
            Button row = StudioUIFactory.CreateButton("BlueprintBrowserRow_" + Mathf.RoundToInt(y), _blueprintBrowserListRoot, displayLabel, 9, color, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(row.GetComponent<RectTransform>(), 0f, y, LeftDockWidth - 54f, 22f);
            string capturedPath = path;
            bool capturedFolder = folder;
            row.onClick.AddListener(() => SelectBlueprintBrowserPath(capturedPath, capturedFolder, true));

            // Folders get an extra ▶ button beside the row that calls OpenBlueprintFolderPath,
            // while clicking the row itself calls SelectBlueprintBrowserPath.
            if (folder && !string.IsNullOrEmpty(path))
            {
                Button open = StudioUIFactory.CreateButton("BlueprintBrowserOpen_" + Mathf.RoundToInt(y), _blueprintBrowserListRoot, "▶", 9, StudioTile, StudioPalette.Text);
                StudioUIFactory.SetTopLeft(open.GetComponent<RectTransform>(), LeftDockWidth - 50f, y, 26f, 22f);
                string openPath = path;
                open.onClick.AddListener(() => OpenBlueprintFolderPath(openPath));
            }

            y += 24f;
        }

        /// <summary>
        /// Places one card in the library grid or list using the metrics from
        /// GetBlueprintLibraryLayoutMetrics. indexValue carries the card index as a float through
        /// the shared ref parameter and is advanced by one. In grid mode cards fill rows left to
        /// right: with 3 columns, index 5 sits in column 2 of row 1, at left 10 + 2*(cardWidth +
        /// gapX) and top 10 + (cardHeight + gapY).
        /// </summary>
        private void AddBlueprintLibraryCard(string label, string path, bool folder, ref float indexValue)
        {
            int index = Mathf.RoundToInt(indexValue);
            string suffix = index.ToString(System.Globalization.CultureInfo.InvariantCulture);
            bool listMode;
            float cardWidth;
            float cardHeight;
            float gapX;
            float gapY;
            int columns;
            GetBlueprintLibraryLayoutMetrics(out listMode, out cardWidth, out cardHeight, out gapX, out gapY, out columns);

            float left;
            float top;
            if (listMode)
            {
                left = 10f;
                top = 10f + index * (cardHeight + gapY);
            }
            else
            {
                // The column count is forced to at least 1 so the modulo and division below never
                // divide by zero.
                int safeColumns = Mathf.Max(1, columns);
                left = 10f + (index % safeColumns) * (cardWidth + gapX);
                top = 10f + (index / safeColumns) * (cardHeight + gapY);
            }

            bool selected = !string.IsNullOrEmpty(path) && SamePath(path, _blueprintSelectedPath);
            Color color = selected
                ? new Color(0.10f, 0.28f, 0.70f, 0.96f)
                : new Color(0.024f, 0.032f, 0.046f, 0.98f);
            Button card = StudioUIFactory.CreateButton("BlueprintLibraryCard_" + suffix, _blueprintBrowserListRoot, string.Empty, 8, color, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(card.GetComponent<RectTransform>(), left, top, cardWidth, cardHeight);
            AttachBlueprintLibraryScrollRelay(card.gameObject);

            // In list mode the thumbnail is a 96-pixel-wide strip on the left. In grid mode it
            // spans the card width and takes 62% of the height, capped at the height minus 42 so
            // the title and summary keep room. Example: a 180-pixel card gets min(111.6, 138) =
            // 111.6.
            float thumbLeft = 8f;
            float thumbTop = 8f;
            float thumbWidth = listMode ? 96f : cardWidth - 16f;
            float thumbHeight = listMode ? cardHeight - 16f : Mathf.Min(cardHeight * 0.62f, cardHeight - 42f);
            GameObject thumbFrame = StudioUIFactory.CreateRect("BlueprintLibraryCardThumbFrame_" + suffix, card.transform, new Color(0.004f, 0.008f, 0.014f, 1f));
            StudioUIFactory.SetTopLeft(thumbFrame.GetComponent<RectTransform>(), thumbLeft, thumbTop, thumbWidth, thumbHeight);
            Image frameImage = thumbFrame.GetComponent<Image>();
            // Neither the thumbnail frame nor the image takes raycasts, so clicks on the picture
            // reach the card button.
            if (frameImage != null)
            {
                frameImage.raycastTarget = false;
            }

            GameObject thumb = new GameObject("BlueprintLibraryCardThumb_" + suffix, typeof(RectTransform), typeof(RawImage));
            thumb.transform.SetParent(thumbFrame.transform, false);
            StudioUIFactory.Stretch(thumb.GetComponent<RectTransform>(), 2f, 2f, 2f, 2f);
            RawImage thumbImage = thumb.GetComponent<RawImage>();
            thumbImage.raycastTarget = false;
            thumbImage.color = Color.white;
            // Folders show a placeholder texture; files show a preview built from their path.
            thumbImage.texture = folder ? CreateBlueprintPlaceholderTexture(true) : CreateBlueprintPreviewTexture(path);

            string title = folder ? "▸ " + (Path.GetFileName(path) ?? "Ordner") : GetBlueprintDisplayName(path);
            // Titles are limited to 44 characters in list mode and 24 in grid mode; a longer title
            // is cut to one less than the limit plus an ellipsis.
            int maxTitleLength = listMode ? 44 : 24;
            if (!string.IsNullOrEmpty(title) && title.Length > maxTitleLength)
            {
                title = title.Substring(0, maxTitleLength - 1) + "…";
            }

            Text titleText = StudioUIFactory.CreateText("BlueprintLibraryCardTitle_" + suffix, card.transform, title, listMode ? 11 : 9, StudioPalette.Text, TextAnchor.UpperLeft);
            titleText.fontStyle = FontStyle.Bold;
            string summary = folder ? BuildBlueprintFolderSummary(path) : BuildBlueprintCompactSummary(path);
            Text metaText = StudioUIFactory.CreateText("BlueprintLibraryCardMeta_" + suffix, card.transform, summary, listMode ? 8 : 7, StudioPalette.MutedText, TextAnchor.UpperLeft);
            metaText.horizontalOverflow = HorizontalWrapMode.Wrap;
            metaText.verticalOverflow = VerticalWrapMode.Truncate;
            // List mode places the text to the right of the thumbnail at x 114. Grid mode stacks
            // the title and summary below the thumbnail, with the summary at least 18 pixels high.
            if (listMode)
            {
                StudioUIFactory.SetTopLeft(titleText.rectTransform, 114f, 10f, cardWidth - 148f, 20f);
                StudioUIFactory.SetTopLeft(metaText.rectTransform, 114f, 34f, cardWidth - 148f, cardHeight - 44f);
            }
            else
            {
                float textTop = thumbTop + thumbHeight + 8f;
                StudioUIFactory.SetTopLeft(titleText.rectTransform, 8f, textTop, cardWidth - 16f, 18f);
                StudioUIFactory.SetTopLeft(metaText.rectTransform, 8f, textTop + 20f, cardWidth - 16f, Mathf.Max(18f, cardHeight - textTop - 24f));
            }

            string capturedPath = path;
            bool capturedFolder = folder;
            // Clicking the card selects it. The ▶ button on entries with a path opens a folder;
            // for a file it selects the file, requests its placement and collapses the library, in
            // that order.
            card.onClick.AddListener(() => SelectBlueprintBrowserPath(capturedPath, capturedFolder, false));

            if (!string.IsNullOrEmpty(path))
            {
                Button open = StudioUIFactory.CreateButton("BlueprintLibraryCardOpen_" + suffix, card.transform, "▶", 9, StudioBlueSoft, StudioPalette.Text);
                StudioUIFactory.SetTopLeft(open.GetComponent<RectTransform>(), cardWidth - 28f, 8f, 20f, 20f);
                AttachBlueprintLibraryScrollRelay(open.gameObject);
                string openPath = path;
                bool openFolder = folder;
                open.onClick.AddListener(() =>
                {
                    if (openFolder)
                    {
                        OpenBlueprintFolderPath(openPath);
                        return;
                    }

                    SelectBlueprintBrowserPath(openPath, false, false);
                    RequestPlaceBlueprintFromUi(openPath);
                    CollapseBlueprintLibraryAfterPick();
                });
            }

            // The next card takes the next index, so it lands in the following grid cell or list
            // row.
            indexValue = index + 1;
        }
    }
}
