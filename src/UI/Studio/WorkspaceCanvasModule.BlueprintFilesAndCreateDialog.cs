/*
 * Builds the modal dialog for creating a blueprint, and holds the static helpers that list,
 * summarise, parse, rename and delete blueprint files on disk. Two on-disk formats are handled:
 * PlanBuild-style text files with '#' headers and semicolon-separated piece lines, and JSON files
 * ending in ".valheimstudio.blueprint.json". The JSON is read by hand-written string scans that
 * find keys by case-insensitive search rather than with a JSON library.
 * ExtractBlueprintPreviewPieces picks the parser for each file and yields position, euler
 * rotation, scale and prefab for every piece, and BuildBlueprintFileSummary produces the two-line
 * text used for file entries. The dialog writes the typed name straight into _blueprintNameText,
 * which RequestCreateBlueprintFromUi also fills before it opens the dialog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using ValheimAxiom.Studio.Selection;

namespace ValheimAxiom.UI.Studio
{
    public sealed partial class WorkspaceCanvasModule
    {
        /// <summary>
        /// Builds the whole dialog once and leaves it inactive at the end; it is shown later by
        /// OpenBlueprintCreateDialog. Every widget is parented under _blueprintCreateDialogPanel,
        /// so toggling the overlay shows or hides all of them together.
        /// </summary>
        private void BuildBlueprintCreateDialog()
        {
            // A full-screen dimming layer; the alpha of 0.72 darkens the workspace behind the
            // dialog.
            _blueprintCreateDialogOverlay = StudioUIFactory.CreateRect("BlueprintCreateDialogOverlay", _workspace, new Color(0f, 0f, 0f, 0.72f));
            StudioUIFactory.Stretch(_blueprintCreateDialogOverlay.GetComponent<RectTransform>(), 0f, 0f, 0f, 0f);
            Image overlayImage = _blueprintCreateDialogOverlay.GetComponent<Image>();
            // The overlay image does not catch raycasts, so it does not swallow pointer input
            // meant for the scene, which matches the hint that camera control stays active while
            // the dialog is open.
            if (overlayImage != null) overlayImage.raycastTarget = false;

            _blueprintCreateDialogPanel = StudioUIFactory.CreateRect("BlueprintCreateDialogPanel", _blueprintCreateDialogOverlay.transform, new Color(0.012f, 0.018f, 0.026f, 0.985f));
            Image panelImage = _blueprintCreateDialogPanel.GetComponent<Image>();
            if (panelImage != null) panelImage.raycastTarget = false;
            RectTransform panelRect = _blueprintCreateDialogPanel.GetComponent<RectTransform>();
            panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            // The panel is a fixed 760x560 box centred by its anchors and pivot, so the hard-coded
            // child offsets below stay valid whatever the screen size.
            panelRect.sizeDelta = new Vector2(760f, 560f);
            panelRect.anchoredPosition = Vector2.zero;

            Text title = StudioUIFactory.CreateText("BlueprintCreateDialogTitle", _blueprintCreateDialogPanel.transform, "BLUEPRINT ERSTELLEN", 18, StudioPalette.Text, TextAnchor.MiddleLeft);
            title.fontStyle = FontStyle.Bold;
            StudioUIFactory.SetTopLeft(title.rectTransform, 22f, 16f, 420f, 28f);

            Text subtitle = StudioUIFactory.CreateText("BlueprintCreateDialogSubtitle", _blueprintCreateDialogPanel.transform, "Weißer Preview-Raum. Das Blueprint-Objekt bleibt fixiert und immer sichtbar. Speichern erstellt automatisch Screenshot + Blueprint-PNG in einem Schritt.", 10, StudioPalette.MutedText, TextAnchor.UpperLeft);
            subtitle.horizontalOverflow = HorizontalWrapMode.Wrap;
            subtitle.verticalOverflow = VerticalWrapMode.Truncate;
            StudioUIFactory.SetTopLeft(subtitle.rectTransform, 22f, 48f, 716f, 34f);

            GameObject previewFrameObject = StudioUIFactory.CreateRect("BlueprintCreateDialogPreviewFrame", _blueprintCreateDialogPanel.transform, new Color(0.008f, 0.012f, 0.018f, 1f));
            Image previewFrameImage = previewFrameObject.GetComponent<Image>();
            if (previewFrameImage != null) previewFrameImage.raycastTarget = false;
            StudioUIFactory.SetTopLeft(previewFrameObject.GetComponent<RectTransform>(), 22f, 92f, 256f, 256f);

            // A RawImage rather than an Image, so a Texture2D preview can be assigned directly
            // without first wrapping it in a Sprite.
            GameObject previewObject = new GameObject("BlueprintCreateDialogPreviewImage", typeof(RectTransform), typeof(RawImage));
            previewObject.transform.SetParent(previewFrameObject.transform, false);
            // The 2-pixel inset on each side lets the darker frame show as a thin border around
            // the preview.
            StudioUIFactory.Stretch(previewObject.GetComponent<RectTransform>(), 2f, 2f, 2f, 2f);
            _blueprintCreateDialogPreviewImage = previewObject.GetComponent<RawImage>();
            _blueprintCreateDialogPreviewImage.color = Color.white;
            _blueprintCreateDialogPreviewImage.raycastTarget = false;

            _blueprintCreateDialogInfoText = StudioUIFactory.CreateText("BlueprintCreateDialogInfo", _blueprintCreateDialogPanel.transform, "Vorschau wird erstellt...", 10, StudioPalette.Text, TextAnchor.UpperLeft);
            _blueprintCreateDialogInfoText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _blueprintCreateDialogInfoText.verticalOverflow = VerticalWrapMode.Truncate;
            StudioUIFactory.SetTopLeft(_blueprintCreateDialogInfoText.rectTransform, 300f, 96f, 436f, 138f);

            Text nameLabel = StudioUIFactory.CreateText("BlueprintCreateDialogNameLabel", _blueprintCreateDialogPanel.transform, "Blueprint-Name", 10, StudioPalette.MutedText, TextAnchor.MiddleLeft);
            StudioUIFactory.SetTopLeft(nameLabel.rectTransform, 300f, 260f, 160f, 18f);

            _blueprintCreateDialogNameInput = CreateStudioInputField(_blueprintCreateDialogPanel.transform, "BlueprintCreateDialogNameInput", _blueprintNameText, 300f, 248f, 356f, 30f);
            // Each keystroke is copied into _blueprintNameText, and a null value becomes an empty
            // string, so the cached name always follows the field without a separate read on
            // confirm.
            _blueprintCreateDialogNameInput.onValueChanged.AddListener(delegate(string value) { _blueprintNameText = value ?? string.Empty; });

            Text folderLabel = StudioUIFactory.CreateText("BlueprintCreateDialogFolderLabel", _blueprintCreateDialogPanel.transform, "Ordner", 10, StudioPalette.MutedText, TextAnchor.MiddleLeft);
            StudioUIFactory.SetTopLeft(folderLabel.rectTransform, 300f, 330f, 160f, 18f);
            _blueprintCreateDialogFolderText = StudioUIFactory.CreateText("BlueprintCreateDialogFolder", _blueprintCreateDialogPanel.transform, string.Empty, 10, StudioPalette.Text, TextAnchor.UpperLeft);
            _blueprintCreateDialogFolderText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _blueprintCreateDialogFolderText.verticalOverflow = VerticalWrapMode.Truncate;
            StudioUIFactory.SetTopLeft(_blueprintCreateDialogFolderText.rectTransform, 300f, 352f, 436f, 78f);

            Text hint = StudioUIFactory.CreateText("BlueprintCreateDialogHint", _blueprintCreateDialogPanel.transform, "Das Objekt kann hier nicht bewegt oder abgewählt werden. Kamera-Steuerung bleibt aktiv, das Objekt bleibt sichtbar. Speichern oder # erstellt direkt Screenshot + Blueprint in einem Schritt.", 9, StudioPalette.MutedText, TextAnchor.UpperLeft);
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            hint.verticalOverflow = VerticalWrapMode.Truncate;
            StudioUIFactory.SetTopLeft(hint.rectTransform, 22f, 446f, 714f, 54f);
            _blueprintCreateDialogControlHintText = hint;

            _blueprintCreateDialogCaptureButton = StudioUIFactory.CreateButton("BlueprintCreateDialogCapture", _blueprintCreateDialogPanel.transform, string.Empty, 10, StudioBlue, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(_blueprintCreateDialogCaptureButton.GetComponent<RectTransform>(), 22f, 506f, 220f, 32f);
            _blueprintCreateDialogCaptureButtonText = _blueprintCreateDialogCaptureButton.GetComponentInChildren<Text>();
            if (_blueprintCreateDialogCaptureButtonText != null) _blueprintCreateDialogCaptureButtonText.text = "Speichern (#)";

            _blueprintCreateDialogCaptureButton.onClick.AddListener(delegate { ConfirmBlueprintCreateDialog(); });
            // This capture button gets a click handler but is deactivated right away, so the
            // orange Save button further down is the visible confirm path.
            _blueprintCreateDialogCaptureButton.gameObject.SetActive(false);
            Button cancelButton = StudioUIFactory.CreateButton("BlueprintCreateDialogCancel", _blueprintCreateDialogPanel.transform, "Abbrechen", 10, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(cancelButton.GetComponent<RectTransform>(), 438f, 506f, 132f, 32f);
            // Passing false to CloseBlueprintCreateDialog is what separates cancelling from a
            // confirmed close.
            cancelButton.onClick.AddListener(delegate { CloseBlueprintCreateDialog(false); });

            Button confirmButton = StudioUIFactory.CreateButton("BlueprintCreateDialogSave", _blueprintCreateDialogPanel.transform, "Speichern (#)", 10, StudioOrange, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(confirmButton.GetComponent<RectTransform>(), 586f, 506f, 150f, 32f);
            confirmButton.onClick.AddListener(delegate { ConfirmBlueprintCreateDialog(); });

            // Deactivated last, after every child exists, so the dialog stays hidden until it is
            // explicitly opened.
            _blueprintCreateDialogOverlay.SetActive(false);
        }

        /// <summary>
        /// Fills a w-by-h block starting at (x, y), clipped to the texture. For example, x = -2 and
        /// w = 5 on a 4-pixel-wide texture gives maxX = min(3, 2) = 2, so columns 0 to 2 are
        /// painted. Pixels are only set in CPU memory; Texture2D.Apply must still be called before
        /// they show on screen.
        /// </summary>
        private static void DrawPreviewRect(Texture2D tex, int x, int y, int w, int h, Color color)
        {
            if (tex == null) return;
            int maxX = Mathf.Min(tex.width - 1, x + w - 1);
            int maxY = Mathf.Min(tex.height - 1, y + h - 1);
            for (int py = Mathf.Max(0, y); py <= maxY; py++)
            {
                for (int px = Mathf.Max(0, x); px <= maxX; px++) tex.SetPixel(px, py, color);
            }
        }

        /// <summary>
        /// Bresenham's integer line algorithm. Points outside the texture are skipped but the walk
        /// goes on, so a line that crosses the edge still draws the part that lies inside.
        /// </summary>
        private static void DrawPreviewLine(Texture2D tex, int x0, int y0, int x1, int y1, Color color)
        {
            if (tex == null) return;
            int dx = Mathf.Abs(x1 - x0);
            int sx = x0 < x1 ? 1 : -1;
            int dy = -Mathf.Abs(y1 - y0);
            int sy = y0 < y1 ? 1 : -1;
            // err tracks how far the drawn pixels drift from the ideal line. Tracing (0,0) to
            // (3,1): dx = 3, dy = -1, err = 2, and the pixels drawn are (0,0), (1,0), (2,1),
            // (3,1).
            int err = dx + dy;
            while (true)
            {
                if (x0 >= 0 && x0 < tex.width && y0 >= 0 && y0 < tex.height) tex.SetPixel(x0, y0, color);
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * err;
                // When both tests pass in the same step, x and y advance together and the line
                // takes a diagonal step.
                if (e2 >= dy) { err += dy; x0 += sx; }
                if (e2 <= dx) { err += dx; y0 += sy; }
            }
        }

        private static bool IsBlueprintFileName(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // Matched by suffix, ignoring case; any ".valheimstudio.blueprint.json" name also ends
            // in ".json", so the two tests never match the same name.
            return path.EndsWith(".blueprint", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".valheimstudio.blueprint.json", StringComparison.OrdinalIgnoreCase);
        }

        private static string[] GetBlueprintFilesInDirectory(string directory)
        {
            try
            {
                // A null, empty or missing directory gives an empty array instead of an exception,
                // so callers can loop over the result without checks.
                if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) return new string[0];
                List<string> files = new List<string>();
                files.AddRange(Directory.GetFiles(directory, "*.blueprint"));
                // The two patterns are gathered one after the other, so the result is grouped by
                // format rather than sorted by name.
                files.AddRange(Directory.GetFiles(directory, "*.valheimstudio.blueprint.json"));
                return files.ToArray();
            }
            catch
            {
                // Any IO or permission error also yields an empty list, so a folder that cannot be
                // read looks the same as an empty one.
                return new string[0];
            }
        }

        private static void TryDeleteBlueprintPreviewPng(string blueprintPath)
        {
            try
            {
                string previewPath = GetBlueprintPreviewPngPath(blueprintPath);
                if (!string.IsNullOrEmpty(previewPath) && File.Exists(previewPath)) File.Delete(previewPath);
            }
            catch
            {
                // Preview ist optional. Es darf deshalb niemals den restlichen Delete- oder Rename-Flow verhindern.
            }
        }

        private static void TryMoveBlueprintPreviewPng(string oldBlueprintPath, string newBlueprintPath)
        {
            try
            {
                string oldPreview = GetBlueprintPreviewPngPath(oldBlueprintPath);
                string newPreview = GetBlueprintPreviewPngPath(newBlueprintPath);
                // The preview is moved only when the old PNG exists and nothing sits at the new
                // path yet, so an existing preview at the target is never overwritten.
                if (!string.IsNullOrEmpty(oldPreview) && !string.IsNullOrEmpty(newPreview) && File.Exists(oldPreview) && !File.Exists(newPreview))
                {
                    File.Move(oldPreview, newPreview);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Picks the parser by format. On the JSON path, a missing position or rotation falls back
        /// to zero and a missing scale falls back to one, and pieces whose prefab is empty are
        /// still kept here.
        /// </summary>
        private static List<BlueprintPreviewPiece> ExtractBlueprintPreviewPieces(string text, string path)
        {
            if (IsPlanBuildBlueprintText(text, path))
            {
                return ExtractPlanBuildBlueprintPreviewPieces(text);
            }

            List<string> pieceBlocks = ExtractBlueprintPieceBlocks(text);
            if (pieceBlocks == null || pieceBlocks.Count == 0) return new List<BlueprintPreviewPiece>();

            List<BlueprintPreviewPiece> result = new List<BlueprintPreviewPiece>(pieceBlocks.Count);
            for (int index = 0; index < pieceBlocks.Count; index++)
            {
                BlueprintPreviewPiece piece = new BlueprintPreviewPiece();
                if (!TryExtractBlueprintVector(pieceBlocks[index], "position", out piece.Position)) piece.Position = Vector3.zero;
                if (!TryExtractBlueprintVector(pieceBlocks[index], "rotationEuler", out piece.RotationEuler)) piece.RotationEuler = Vector3.zero;
                if (!TryExtractBlueprintVector(pieceBlocks[index], "scale", out piece.Scale)) piece.Scale = Vector3.one;
                piece.Prefab = ExtractBlueprintJsonString(pieceBlocks[index], "prefab");
                result.Add(piece);
            }
            return result;
        }

        private static bool IsPlanBuildBlueprintText(string text, string path)
        {
            // The ".blueprint" extension alone decides the format, even if the text inside is
            // JSON. Without a path, both the "#Pieces" and "#Name:" markers must appear somewhere
            // in the text, ignoring case.
            if (!string.IsNullOrEmpty(path) && path.EndsWith(".blueprint", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.IsNullOrEmpty(text)) return false;
            return text.IndexOf("#Pieces", StringComparison.OrdinalIgnoreCase) >= 0 && text.IndexOf("#Name:", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static List<BlueprintPreviewPiece> ExtractPlanBuildBlueprintPreviewPieces(string text)
        {
            List<BlueprintPreviewPiece> result = new List<BlueprintPreviewPiece>();
            if (string.IsNullOrEmpty(text)) return result;

            // Line endings are normalised first, so files saved with Windows, Unix or old Mac
            // endings all split into the same lines.
            string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
            string[] lines = normalized.Split('\n');
            bool inPieces = false;
            for (int index = 0; index < lines.Length; index++)
            {
                string rawLine = lines[index] ?? string.Empty;
                string line = rawLine.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("#", StringComparison.Ordinal))
                {
                    // Every line starting with '#' is a section or header line. Only the line that
                    // is exactly "#Pieces" switches piece parsing on, and any later '#' line
                    // switches it off again.
                    inPieces = line.Equals("#Pieces", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!inPieces) continue;

                List<string> fields = SplitPlanBuildLine(line);
                // Lines with fewer than 9 fields are dropped. Because at least 9 are then
                // guaranteed, the Count checks for indexes 2 to 8 always pass; only the scale
                // fields at 10 to 12 can be missing.
                if (fields.Count < 9) continue;

                BlueprintPreviewPiece piece = new BlueprintPreviewPiece();
                // Field 0 is the prefab name. Fields 1 and 9 are not read at all.
                piece.Prefab = UnquotePlanBuildField(fields[0]).Trim();
                float px;
                if (!TryParsePlanBuildFloat(fields.Count > 2 ? fields[2] : "0", out px)) px = 0f;
                float py;
                if (!TryParsePlanBuildFloat(fields.Count > 3 ? fields[3] : "0", out py)) py = 0f;
                float pz;
                if (!TryParsePlanBuildFloat(fields.Count > 4 ? fields[4] : "0", out pz)) pz = 0f;
                float qx;
                if (!TryParsePlanBuildFloat(fields.Count > 5 ? fields[5] : "0", out qx)) qx = 0f;
                float qy;
                if (!TryParsePlanBuildFloat(fields.Count > 6 ? fields[6] : "0", out qy)) qy = 0f;
                float qz;
                if (!TryParsePlanBuildFloat(fields.Count > 7 ? fields[7] : "0", out qz)) qz = 0f;
                float qw;
                // Fields 5 to 8 are a quaternion in x, y, z, w order, and w falls back to 1 so a
                // missing rotation is the identity, not a zero quaternion.
                if (!TryParsePlanBuildFloat(fields.Count > 8 ? fields[8] : "1", out qw)) qw = 1f;
                float sx;
                // A 9- or 10-field line has no scale fields and so gets scale (1,1,1).
                if (!TryParsePlanBuildFloat(fields.Count > 10 ? fields[10] : "1", out sx)) sx = 1f;
                float sy;
                if (!TryParsePlanBuildFloat(fields.Count > 11 ? fields[11] : "1", out sy)) sy = 1f;
                float sz;
                if (!TryParsePlanBuildFloat(fields.Count > 12 ? fields[12] : "1", out sz)) sz = 1f;

                piece.Position = new Vector3(px, py, pz);
                // Unity converts the quaternion to euler angles in degrees, each in the range 0 to
                // 360, so the identity rotation becomes (0,0,0).
                piece.RotationEuler = new Quaternion(qx, qy, qz, qw).eulerAngles;
                piece.Scale = new Vector3(sx, sy, sz);
                // Pieces with an empty prefab are dropped here, unlike on the JSON path.
                if (!string.IsNullOrEmpty(piece.Prefab)) result.Add(piece);
            }
            return result;
        }

        /// <summary>
        /// Splits on semicolons that lie outside double quotes, and keeps the quote characters in
        /// each field for UnquotePlanBuildField to strip. For example, a;"b;c";d gives a, "b;c" and
        /// d. A trailing semicolon adds an empty last field, and an empty line gives one empty
        /// field.
        /// </summary>
        private static List<string> SplitPlanBuildLine(string line)
        {
            List<string> fields = new List<string>();
            System.Text.StringBuilder field = new System.Text.StringBuilder();
            bool inQuote = false;
            for (int index = 0; index < line.Length; index++)
            {
                char c = line[index];
                if (c == '"')
                {
                    // Every '"' flips the quoted state, whatever character comes before it.
                    inQuote = !inQuote;
                    field.Append(c);
                    continue;
                }
                if (c == ';' && !inQuote)
                {
                    fields.Add(field.ToString());
                    field.Length = 0;
                    continue;
                }
                field.Append(c);
            }
            fields.Add(field.ToString());
            return fields;
        }

        private static bool TryParsePlanBuildFloat(string valueText, out float value)
        {
            value = 0f;
            valueText = UnquotePlanBuildField(valueText).Trim();
            // The invariant culture makes "1.5" parse the same way on systems whose locale uses a
            // comma as the decimal mark. When parsing fails, TryParse leaves value at 0 and the
            // caller substitutes its own default.
            return float.TryParse(valueText, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static string UnquotePlanBuildField(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            value = value.Trim();
            if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
            {
                // Strips exactly one pair of surrounding quotes and turns \" back into a plain
                // quote, so "Wood wall" becomes Wood wall. A lone '"' is shorter than 2 characters
                // and is returned unchanged.
                return value.Substring(1, value.Length - 2).Replace("\\\"", "\"");
            }
            return value;
        }

        private static string ExtractPlanBuildHeaderValue(string text, string key)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(key)) return string.Empty;
            string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
            string[] lines = normalized.Split('\n');
            // For key "Creator", the prefix is "#Creator:", matched ignoring case. Lines are not
            // trimmed here, so a header with leading spaces is not found.
            string prefix = "#" + key + ":";
            for (int index = 0; index < lines.Length; index++)
            {
                string line = lines[index] ?? string.Empty;
                if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    // The first matching line wins. The text after the colon is trimmed by
                    // UnquotePlanBuildField, so "#Creator: Name" yields "Name".
                    return UnquotePlanBuildField(line.Substring(prefix.Length));
                }
            }
            return string.Empty;
        }

        internal static List<string> ExtractBlueprintPieceBlocks(string json)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrEmpty(json)) return result;
            // Uses the first "pieces" key anywhere in the text and then the first '[' after it.
            int piecesKey = json.IndexOf("\"pieces\"", StringComparison.OrdinalIgnoreCase);
            if (piecesKey < 0) return result;
            int arrayStart = json.IndexOf('[', piecesKey);
            if (arrayStart < 0) return result;

            // Braces inside string values are skipped by tracking string state and backslash
            // escapes, so a prefab name containing '{' does not shift the depth count.
            bool inString = false;
            bool escaped = false;
            int depth = 0;
            int start = -1;
            for (int i = arrayStart + 1; i < json.Length; i++)
            {
                char c = json[i];
                if (inString)
                {
                    if (escaped) escaped = false;
                    else if (c == '\\') escaped = true;
                    else if (c == '"') inString = false;
                    continue;
                }

                if (c == '"') { inString = true; continue; }
                // Only top-level objects in the array start a block. Nested objects such as a
                // piece's position stay inside their parent's block.
                if (c == '{') { if (depth == 0) start = i; depth++; continue; }
                if (c == '}')
                {
                    depth--;
                    if (depth == 0 && start >= 0)
                    {
                        // Each block is the raw object text including its outer braces. An object
                        // still open when the text ends is not added.
                        result.Add(json.Substring(start, i - start + 1));
                        start = -1;
                    }
                    continue;
                }
                // A ']' at depth 0 closes the pieces array, so objects after it are never
                // collected.
                if (c == ']' && depth == 0) break;
            }
            return result;
        }

        internal static string ExtractBlueprintJsonString(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return string.Empty;
            string token = "\"" + key + "\"";
            // Finds the first occurrence of the key anywhere in the given text, ignoring case, and
            // then the first opening quote after the colon that follows it.
            int cursor = json.IndexOf(token, StringComparison.OrdinalIgnoreCase);
            if (cursor < 0) return string.Empty;
            cursor = json.IndexOf(':', cursor);
            if (cursor < 0) return string.Empty;
            cursor = json.IndexOf('"', cursor + 1);
            if (cursor < 0) return string.Empty;
            int start = cursor + 1;
            System.Text.StringBuilder value = new System.Text.StringBuilder();
            bool escaped = false;
            for (int i = start; i < json.Length; i++)
            {
                char c = json[i];
                if (escaped)
                {
                    // Only \n and \r are decoded; after any other backslash the next character is
                    // kept as is, so \" becomes " and \\ becomes \.
                    if (c == 'n') value.Append('\n');
                    else if (c == 'r') value.Append('\r');
                    else value.Append(c);
                    escaped = false;
                    continue;
                }
                if (c == '\\') { escaped = true; continue; }
                // An unescaped quote ends the value. With no closing quote, everything up to the
                // end of the text is returned.
                if (c == '"') break;
                value.Append(c);
            }
            return value.ToString();
        }

        internal static bool TryExtractBlueprintVector(string json, string key, out Vector3 value)
        {
            value = Vector3.zero;
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return false;
            string token = "\"" + key + "\"";
            int keyIndex = json.IndexOf(token, StringComparison.OrdinalIgnoreCase);
            if (keyIndex < 0) return false;
            // Expects a flat object: the text runs from the first '{' after the key to the first
            // '}' after that. For example, "position":{"x":1.5,"y":-2} gives (1.5, -2, 0).
            int objectStart = json.IndexOf('{', keyIndex);
            if (objectStart < 0) return false;
            int objectEnd = json.IndexOf('}', objectStart + 1);
            if (objectEnd <= objectStart) return false;
            string vectorJson = json.Substring(objectStart, objectEnd - objectStart + 1);
            float x;
            if (!TryExtractBlueprintFloat(vectorJson, "x", out x)) x = 0f;
            float y;
            if (!TryExtractBlueprintFloat(vectorJson, "y", out y)) y = 0f;
            float z;
            if (!TryExtractBlueprintFloat(vectorJson, "z", out z)) z = 0f;
            value = new Vector3(x, y, z);
            // Returns true once the braces are found, even if no component parsed, so a callers'
            // fallback applies only when the key or braces are missing.
            return true;
        }

        private static bool TryExtractBlueprintFloat(string json, string key, out float value)
        {
            value = 0f;
            string token = "\"" + key + "\"";
            int cursor = json.IndexOf(token, StringComparison.OrdinalIgnoreCase);
            if (cursor < 0) return false;
            cursor = json.IndexOf(':', cursor);
            if (cursor < 0) return false;
            int start = cursor + 1;
            while (start < json.Length && char.IsWhiteSpace(json[start])) start++;
            int end = start;
            while (end < json.Length && (char.IsDigit(json[end]) || json[end] == '-' || json[end] == '+' || json[end] == '.' || json[end] == 'e' || json[end] == 'E')) end++;
            if (end <= start) return false;
            return float.TryParse(json.Substring(start, end - start), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static string GetBlueprintDisplayName(string path)
        {
            // For "House.valheimstudio.blueprint.json" this strips only ".json", so the remaining
            // ".valheimstudio.blueprint" suffix is cut next to give "House". "Hut.blueprint" gives
            // "Hut".
            string name = Path.GetFileNameWithoutExtension(path);
            if (name != null && name.EndsWith(".valheimstudio.blueprint", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - ".valheimstudio.blueprint".Length);
            }
            if (!string.IsNullOrEmpty(name)) return name;
            // Used when the name is empty, for example when the path is null or names only an
            // extension.
            return "Blueprint";
        }

        private static string BuildBlueprintFileSummary(string path)
        {
            try
            {
                // Reads the whole file on each call. Read errors are caught below and shown as
                // text instead of being thrown.
                string text = File.ReadAllText(path);
                if (IsPlanBuildBlueprintText(text, path))
                {
                    List<BlueprintPreviewPiece> planBuildPieces = ExtractPlanBuildBlueprintPreviewPieces(text);
                    string creator = ExtractPlanBuildHeaderValue(text, "Creator");
                    string category = ExtractPlanBuildHeaderValue(text, "Category");
                    string planSummary = planBuildPieces.Count.ToString(CultureInfo.InvariantCulture) + " Objekt(e) · PlanBuild .blueprint";
                    if (!string.IsNullOrEmpty(category)) planSummary += " · " + category;
                    // The second line shows the creator when the header has one and the shortened
                    // path otherwise.
                    if (!string.IsNullOrEmpty(creator)) planSummary += "\nCreator: " + creator;
                    else planSummary += "\n" + ShortPath(path);
                    return planSummary;
                }

                int pieceCount = 0;
                int searchIndex = 0;
                while (true)
                {
                    // The piece count for JSON is the number of "prefab" keys found, ignoring
                    // case, and not a parse of the pieces array.
                    searchIndex = text.IndexOf("\"prefab\"", searchIndex, StringComparison.OrdinalIgnoreCase);
                    if (searchIndex < 0) break;
                    pieceCount++;
                    // Skips the 8 characters of "prefab" including its quotes, so the same match
                    // is not counted twice.
                    searchIndex += 8;
                }
                string created = ExtractJsonStringValue(text, "createdUtc");
                string mode = ExtractJsonStringValue(text, "coordinateMode");
                // Line one is "<count> Objekt(e) · <coordinateMode or Blueprint>"; line two is
                // createdUtc when present and the shortened path otherwise.
                return pieceCount.ToString(CultureInfo.InvariantCulture) + " Objekt(e) · " + (string.IsNullOrEmpty(mode) ? "Blueprint" : mode) + "\n" + (string.IsNullOrEmpty(created) ? ShortPath(path) : created);
            }
            catch (Exception ex)
            {
                return "Vorschau konnte nicht gelesen werden: " + ex.Message;
            }
        }

        private static string ExtractJsonStringValue(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return string.Empty;
            string token = "\"" + key + "\"";
            int cursor = json.IndexOf(token, StringComparison.OrdinalIgnoreCase);
            if (cursor < 0) return string.Empty;
            cursor = json.IndexOf(':', cursor);
            if (cursor < 0) return string.Empty;
            // Simpler than ExtractBlueprintJsonString: no escape handling, and the value ends at
            // the next quote. An empty string value returns empty because end equals start.
            cursor = json.IndexOf('"', cursor);
            if (cursor < 0) return string.Empty;
            int start = cursor + 1;
            int end = json.IndexOf('"', start);
            if (end <= start) return string.Empty;
            return json.Substring(start, end - start);
        }

        private static string NormalizeBlueprintBrowserPath(string path)
        {
            try
            {
                // A blank or whitespace-only path falls back to the default blueprint folder
                // before it is expanded.
                if (string.IsNullOrWhiteSpace(path)) path = StudioSelectionHover.GetDefaultBlueprintFolder();
                // Expands %NAME% environment variables, and GetFullPath resolves relative paths
                // against the process's current directory.
                path = Environment.ExpandEnvironmentVariables(path.Trim());
                return Path.GetFullPath(path);
            }
            catch
            {
                // Any failure, such as a path with invalid characters, falls back to the default
                // folder, so callers always get a usable path.
                return StudioSelectionHover.GetDefaultBlueprintFolder();
            }
        }

        private static string SanitizeSimpleFolderName(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            char[] invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < invalid.Length; i++)
            {
                // Each invalid filename character becomes "_", and the path separators are among
                // them, so the result is a single folder name. On Windows, "  My:Build " becomes
                // "My_Build".
                name = name.Replace(invalid[i].ToString(), "_");
            }
            return name.Trim();
        }

        /// <summary>
        /// Builds a single-line InputField on a dark background. x, y, width and height go straight
        /// to SetTopLeft, like the other dialog widgets.
        /// </summary>
        private InputField CreateStudioInputField(Transform parent, string name, string value, float x, float y, float width, float height)
        {
            GameObject fieldObject = StudioUIFactory.CreateRect(name, parent, new Color(0.018f, 0.024f, 0.032f, 0.98f));
            StudioUIFactory.SetTopLeft(fieldObject.GetComponent<RectTransform>(), x, y, width, height);
            Image fieldImage = fieldObject.GetComponent<Image>();
            // The background is the only raycast target, so clicks on the field land here. It is
            // also the input's targetGraphic for transition tints.
            if (fieldImage != null) fieldImage.raycastTarget = true;

            Text text = StudioUIFactory.CreateText(name + "Text", fieldObject.transform, string.Empty, 10, StudioPalette.Text, TextAnchor.MiddleLeft);
            // Rich text is off, so names typed with angle-bracket tags appear literally instead of
            // being rendered as markup.
            text.supportRichText = false;
            text.raycastTarget = false;
            StudioUIFactory.Stretch(text.rectTransform, 8f, 0f, 8f, 0f);

            Text placeholder = StudioUIFactory.CreateText(name + "Placeholder", fieldObject.transform, "Eingeben...", 10, StudioPalette.MutedText, TextAnchor.MiddleLeft);
            placeholder.raycastTarget = false;
            StudioUIFactory.Stretch(placeholder.rectTransform, 8f, 0f, 8f, 0f);

            InputField input = fieldObject.AddComponent<InputField>();
            input.textComponent = text;
            input.placeholder = placeholder;
            input.lineType = InputField.LineType.SingleLine;
            input.contentType = InputField.ContentType.Standard;
            input.targetGraphic = fieldImage;
            // The text and placeholder components are assigned before the initial value is set, so
            // that value is displayed right away.
            input.text = value ?? string.Empty;
            fieldObject.AddComponent<StudioInputFieldFocusCapture>().Target = input;
            return input;
        }

        private void RequestCreateBlueprintFromUi()
        {
            // A live input field's text wins over the cached field, so edits that did not yet
            // reach the cache are not lost.
            string name = _blueprintNameInput != null ? _blueprintNameInput.text : _blueprintNameText;
            string folder = _blueprintFolderInput != null ? _blueprintFolderInput.text : _blueprintFolderPath;
            // Nulls are stored as empty strings before the dialog opens, and the dialog's name
            // field starts from _blueprintNameText when it is built.
            _blueprintNameText = name ?? string.Empty;
            _blueprintFolderPath = folder ?? string.Empty;
            OpenBlueprintCreateDialog();
        }
    }
}
