/*
 * Shows the blueprint library's selected entry and draws its thumbnail. A pick stores the path in
 * _blueprintSelectedPath and the rename text, then RefreshBlueprintPreviewCard chooses among four
 * cases: nothing selected, a folder, a file, or a path that no longer exists. For a file,
 * CreateBlueprintPreviewTexture first checks _blueprintPreviewTextureCache, then a PNG stored
 * beside the file. Failing both, it parses the blueprint into pieces, projects each piece as an
 * isometric box and rasterizes the boxes into a Texture2D on the CPU. Placement happens only
 * through the PlaceBlueprintRequested event, and only when the caller asks for it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimAxiom.UI.Studio
{
    /// <summary>
    /// Compact Planbuild-style control module:
    /// selection is separated from placement.
    /// </summary>
    public sealed partial class WorkspaceCanvasModule
    {
        /// <summary>
        /// Handles one click in the browser. Empty paths are ignored. A folder only updates
        /// selection, rename text and the preview card, then returns. A file also refreshes the
        /// browser list, and then either requests placement and collapses the library, or just
        /// reports the selection.
        /// </summary>
        private void SelectBlueprintBrowserPath(string path, bool folder, bool placeBlueprint)
        {
            if (string.IsNullOrEmpty(path))
                return;

            // For a folder, the rename field gets the last path segment, so "Blueprints/Houses"
            // shows "Houses". The browser list is not refreshed on this branch.
            if (folder)
            {
                _blueprintSelectedPath = path;
                _blueprintRenameText = System.IO.Path.GetFileName(path) ?? string.Empty;
                if (_blueprintRenameInput != null)
                    _blueprintRenameInput.text = _blueprintRenameText;

                RefreshBlueprintPreviewCard();
                SetStatus("Blueprint-Ordner ausgewählt: " + path + " | Öffnen mit ▶ oder löschen/umbenennen.");
                return;
            }

            // For a file, the rename field gets the display name rather than the raw file name.
            _blueprintSelectedPath = path;
            _blueprintRenameText = GetBlueprintDisplayName(path);
            if (_blueprintRenameInput != null)
                _blueprintRenameInput.text = _blueprintRenameText;

            RefreshBlueprintPreviewCard();
            RefreshBlueprintBrowser();

            // Placement is the only step with side effects outside this panel, so it runs only
            // when the caller passes placeBlueprint; a plain selection leaves delete and rename
            // available.
            if (placeBlueprint)
            {
                RequestPlaceBlueprintFromUi(path);
                CollapseBlueprintLibraryAfterPick();
            }
            else
            {
                SetStatus("Blueprint ausgewählt: " + GetBlueprintDisplayName(path) + " | ▶ platziert, Löschen/Umbenennen bleibt möglich.");
            }
        }

        /// <summary>
        /// Navigates the browser into a folder. An empty path does nothing, and any path that fails
        /// the root check is replaced by the blueprint root, so browsing never leaves it.
        /// </summary>
        private void OpenBlueprintFolderPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;

            string root = GetBlueprintRootPath();
            if (!IsPathInsideOrSame(root, path))
                path = root;

            // Entering a folder counts as new navigation: forward history is dropped and the
            // selection is cleared before the list is rebuilt.
            _blueprintForwardHistory.Clear();
            _blueprintBrowserPath = path;
            _blueprintSelectedPath = string.Empty;
            RefreshBlueprintBrowser();
        }

        /// <summary>
        /// Counts direct subfolders and blueprint files, formatted with invariant digits; 3
        /// subfolders and 5 files give "3 Ordner · 5 BP". A missing directory counts as 0/0, and
        /// any I/O exception falls back to the bare label.
        /// </summary>
        private string BuildBlueprintFolderSummary(string path)
        {
            try
            {
                int dirs = System.IO.Directory.Exists(path) ? System.IO.Directory.GetDirectories(path).Length : 0;
                int files = System.IO.Directory.Exists(path) ? GetBlueprintFilesInDirectory(path).Length : 0;
                return dirs.ToString(System.Globalization.CultureInfo.InvariantCulture) + " Ordner · " + files.ToString(System.Globalization.CultureInfo.InvariantCulture) + " BP";
            }
            catch
            {
                return "Ordner";
            }
        }

        /// <summary>
        /// Cuts the file summary down to a single short line for compact rows, and falls back to a
        /// generic label if the summary throws.
        /// </summary>
        private string BuildBlueprintCompactSummary(string path)
        {
            try
            {
                string summary = BuildBlueprintFileSummary(path);
                // Only text before the first newline is kept. If that is still over 28 characters,
                // the first 27 are kept and an ellipsis is appended; a 40-character line becomes
                // 27 characters plus "…", 28 in total.
                int split = summary.IndexOf('\n');
                if (split >= 0)
                    summary = summary.Substring(0, split);
                if (summary.Length > 28)
                    summary = summary.Substring(0, 27) + "…";
                return summary;
            }
            catch
            {
                return "Blueprint";
            }
        }

        /// <summary>
        /// Checks the file still exists before raising the placement event; a missing or empty path
        /// only produces a status message.
        /// </summary>
        private void RequestPlaceBlueprintFromUi(string path)
        {
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            {
                SetStatus("Blueprint: Datei nicht gefunden.");
                return;
            }

            // The event may have no subscribers, in which case nothing is placed, but the status
            // line below is still set.
            PlaceBlueprintRequested?.Invoke(path);
            SetStatus("Blueprint wird platzierbar gemacht: " + GetBlueprintDisplayName(path));
        }

        /// <summary>
        /// Rebuilds the preview card from _blueprintSelectedPath. The short path label is updated
        /// first, even when the title or meta texts are missing. The image is only touched when
        /// _blueprintPreviewImage exists.
        /// </summary>
        private void RefreshBlueprintPreviewCard()
        {
            if (_blueprintSelectedPathText != null)
                _blueprintSelectedPathText.text = string.IsNullOrEmpty(_blueprintSelectedPath)
                    ? string.Empty
                    : ShortPath(_blueprintSelectedPath);

            // Without both text fields there is nowhere to show the card, so the remaining cases
            // are skipped.
            if (_blueprintPreviewTitleText == null || _blueprintPreviewMetaText == null)
                return;

            if (string.IsNullOrEmpty(_blueprintSelectedPath))
            {
                _blueprintPreviewTitleText.text = "Blueprint-Bibliothek";
                _blueprintPreviewMetaText.text = "Blueprint anklicken = auswählen. ▶ platziert. Löschen/Umbenennen funktioniert ohne sofortigen Platziermodus.";
                if (_blueprintPreviewImage != null)
                    _blueprintPreviewImage.texture = CreateBlueprintPlaceholderTexture(false);
                return;
            }

            // The directory check comes before the file check, so a path that is a folder always
            // shows folder counts and the folder placeholder.
            if (System.IO.Directory.Exists(_blueprintSelectedPath))
            {
                int dirs = 0;
                int files = 0;
                // Counting errors are swallowed, leaving the counts at 0 rather than aborting the
                // card update.
                try
                {
                    dirs = System.IO.Directory.GetDirectories(_blueprintSelectedPath).Length;
                    files = GetBlueprintFilesInDirectory(_blueprintSelectedPath).Length;
                }
                catch
                {
                }

                _blueprintPreviewTitleText.text = "Ordner: " + (System.IO.Path.GetFileName(_blueprintSelectedPath) ?? "Ordner");
                _blueprintPreviewMetaText.text = dirs.ToString(System.Globalization.CultureInfo.InvariantCulture) + " Unterordner · " + files.ToString(System.Globalization.CultureInfo.InvariantCulture) + " Blueprint(s)\nBearbeiten: umbenennen, löschen, Klasse/Gruppe darunter erstellen.";
                if (_blueprintPreviewImage != null)
                    _blueprintPreviewImage.texture = CreateBlueprintPlaceholderTexture(true);
                return;
            }

            // Files get their display name, the full summary plus a usage hint, and the rendered
            // or cached thumbnail.
            if (System.IO.File.Exists(_blueprintSelectedPath))
            {
                _blueprintPreviewTitleText.text = GetBlueprintDisplayName(_blueprintSelectedPath);
                _blueprintPreviewMetaText.text = BuildBlueprintFileSummary(_blueprintSelectedPath) + "\nLMB: als platzierbare Blueprint-Gruppe laden.";
                if (_blueprintPreviewImage != null)
                    _blueprintPreviewImage.texture = CreateBlueprintPreviewTexture(_blueprintSelectedPath);
                return;
            }

            // Reached when the stored path is neither a folder nor a file, for example after it
            // was deleted or renamed on disk.
            _blueprintPreviewTitleText.text = "Auswahl nicht gefunden";
            _blueprintPreviewMetaText.text = "Die Datei oder der Ordner existiert nicht mehr.";
            if (_blueprintPreviewImage != null)
                _blueprintPreviewImage.texture = CreateBlueprintPlaceholderTexture(false);
        }

        /// <summary>
        /// Maps a blueprint file to the PNG looked for beside it: "house.blueprint" gives
        /// "house.png", "house.json" gives "house.preview.png", and any other name gets ".png"
        /// appended. An empty path gives an empty string.
        /// </summary>
        private static string GetBlueprintPreviewPngPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            try
            {
                if (path.EndsWith(".blueprint", StringComparison.OrdinalIgnoreCase))
                    return System.IO.Path.ChangeExtension(path, ".png");

                if (path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    return path.Substring(0, path.Length - ".json".Length) + ".preview.png";
            }
            catch
            {
            }

            // Also reached if ChangeExtension throws, so a path with unusual characters still
            // yields a candidate name.
            return path + ".png";
        }

        /// <summary>
        /// Returns a texture decoded from the companion PNG, or null when the file is absent,
        /// empty, unreadable or not decodable. Any exception becomes null.
        /// </summary>
        private static Texture2D TryLoadBlueprintPreviewTextureFromDisk(string path)
        {
            try
            {
                string pngPath = GetBlueprintPreviewPngPath(path);
                if (string.IsNullOrEmpty(pngPath) || !System.IO.File.Exists(pngPath))
                    return null;

                byte[] data = System.IO.File.ReadAllBytes(pngPath);
                if (data == null || data.Length == 0)
                    return null;

                // The 2x2 size is only a starting point; decoding image data into a Texture2D
                // replaces its size with the image's own.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                tex.name = "PlanBuild_BlueprintThumbnail";
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                if (TryLoadPngIntoTexture(tex, data))
                    return tex;

                // A texture that failed to decode is destroyed here, so a failed load doesn't
                // leave an orphaned Unity object.
                UnityEngine.Object.Destroy(tex);
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Decodes PNG bytes into tex by trying three LoadImage forms found through reflection, in
        /// order. Each lookup returns null when the method doesn't exist, so the next form is
        /// tried; each stage swallows its own exceptions. Returns false for null or empty input or
        /// when all stages fail.
        /// </summary>
        private static bool TryLoadPngIntoTexture(Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length == 0)
                return false;

            try
            {
                // First form: a public instance LoadImage(byte[]) on Texture2D itself.
                MethodInfo loadImage = typeof(Texture2D).GetMethod("LoadImage", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(byte[]) }, null);
                if (loadImage != null)
                {
                    object result = loadImage.Invoke(tex, new object[] { data });
                    // A bool result is passed through; a non-bool result, including null, counts
                    // as success.
                    return result is bool ? (bool)result : true;
                }
            }
            catch
            {
            }

            try
            {
                // Second form: the static ImageConversion type, looked up first in Texture2D's
                // assembly and then by its assembly-qualified name.
                Type conversion = typeof(Texture2D).Assembly.GetType("UnityEngine.ImageConversion");
                if (conversion == null)
                    conversion = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");

                if (conversion != null)
                {
                    MethodInfo loadImage = conversion.GetMethod("LoadImage", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(Texture2D), typeof(byte[]) }, null);
                    if (loadImage != null)
                    {
                        object result = loadImage.Invoke(null, new object[] { tex, data });
                        return result is bool ? (bool)result : true;
                    }

                    // Third form: the overload with a trailing bool, which is passed false.
                    loadImage = conversion.GetMethod("LoadImage", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }, null);
                    if (loadImage != null)
                    {
                        object result = loadImage.Invoke(null, new object[] { tex, data, false });
                        return result is bool ? (bool)result : true;
                    }
                }
            }
            catch
            {
            }

            // Every form was missing, threw or was not reached, so decoding counts as failed.
            return false;
        }

        private static void TrySaveBlueprintPreviewTextureToDisk(string path, Texture2D tex)
        {
        }

        /// <summary>
        /// Builds a new 64x64 icon each call, never cached: a dark background plus an accent shape.
        /// Folders use lighter colours and an extra second rectangle, files a single square.
        /// </summary>
        private Texture2D CreateBlueprintPlaceholderTexture(bool folder)
        {
            const int size = 64;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color bg = folder ? new Color(0.06f, 0.08f, 0.11f, 1f) : new Color(0.025f, 0.035f, 0.052f, 1f);
            Color accent = folder ? new Color(0.42f, 0.62f, 0.88f, 1f) : new Color(0.28f, 0.42f, 0.66f, 1f);

            Color[] pixels = new Color[size * size];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = bg;
            tex.SetPixels(pixels);

            // Folder and file icons differ only in these rectangle arguments and colours; the
            // extra folder rectangle is drawn on top of the first.
            DrawPreviewRect(tex, 12, folder ? 16 : 12, 40, folder ? 30 : 40, accent);
            if (folder)
                DrawPreviewRect(tex, 12, 40, 22, 8, accent);

            // Apply pushes the CPU-side pixels to the GPU texture; without it the SetPixels writes
            // would not show.
            tex.Apply(false, false);
            return tex;
        }

        /// <summary>
        /// Returns a thumbnail for a blueprint file. It checks the memory cache, then the companion
        /// PNG, then renders the parsed pieces. Missing files, files with no pieces, a degenerate
        /// outline or any exception all yield a fresh uncached placeholder. Loaded and rendered
        /// textures are stored in the cache and shared by later calls.
        /// </summary>
        private Texture2D CreateBlueprintPreviewTexture(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
                    return CreateBlueprintPlaceholderTexture(false);

                // The key joins path, a fixed tag and the file's last-write ticks, so a rewritten
                // file misses the cache and is read again. If the timestamp can't be read, the key
                // drops the ticks.
                string cacheKey = path;
                try { cacheKey = path + "|groupPreviewV56|" + System.IO.File.GetLastWriteTimeUtc(path).Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture); }
                catch { cacheKey = path + "|groupPreviewV56"; }
                if (_blueprintPreviewTextureCache.TryGetValue(cacheKey, out Texture2D cached) && cached != null)
                    return cached;

                // A PNG on disk takes priority over rendering and is cached under the same key.
                Texture2D loaded = TryLoadBlueprintPreviewTextureFromDisk(path);
                if (loaded != null)
                {
                    _blueprintPreviewTextureCache[cacheKey] = loaded;
                    return loaded;
                }

                // The whole file is read as text and handed to the piece extractor. If no pieces
                // come back, the result is a placeholder that is not cached, so the file is parsed
                // again next time.
                string raw = System.IO.File.ReadAllText(path);
                var pieces = ExtractBlueprintPreviewPieces(raw, path);
                if (pieces == null || pieces.Count == 0)
                    return CreateBlueprintPlaceholderTexture(false);

                int width = 256;
                int height = 192;
                Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;

                Color sky = new Color(0.78f, 0.88f, 1f, 1f);
                Color skyLow = new Color(0.68f, 0.82f, 0.98f, 1f);
                // Fills a vertical sky gradient: row 0 is the first colour, row 191 the second.
                // Max(1, …) keeps the division valid even for a one-row texture.
                for (int y = 0; y < height; y++)
                {
                    float rowFraction = y / (float)Mathf.Max(1, height - 1);
                    Color rowColor = Color.Lerp(sky, skyLow, rowFraction);
                    for (int x = 0; x < width; x++) tex.SetPixel(x, y, rowColor);
                }

                // The bounding box is taken over all eight projected corners of every piece, not
                // just their centres, so each box fits inside the frame.
                float minX = float.MaxValue;
                float maxX = float.MinValue;
                float minZ = float.MaxValue;
                float maxZ = float.MinValue;
                for (int i = 0; i < pieces.Count; i++)
                {
                    Vector3[] corners = GetBlueprintPreviewBoxCorners(pieces[i]);
                    for (int cornerIndex = 0; cornerIndex < corners.Length; cornerIndex++)
                    {
                        Vector2 projectedCorner = ProjectBlueprintPreviewPoint(corners[cornerIndex]);
                        if (projectedCorner.x < minX) minX = projectedCorner.x;
                        if (projectedCorner.x > maxX) maxX = projectedCorner.x;
                        if (projectedCorner.y < minZ) minZ = projectedCorner.y;
                        if (projectedCorner.y > maxZ) maxZ = projectedCorner.y;
                    }
                }

                // The negated test also rejects NaN bounds, since any comparison with NaN is
                // false.
                if (!(minX < maxX && minZ < maxZ))
                    return CreateBlueprintPlaceholderTexture(false);

                // Fits the outline into the 256x192 frame with 14 px padding on each side. For a
                // 10x6 projected box, 228/10 = 22.8 and 164/6 ≈ 27.3, so scale = 22.8. Extents
                // below 0.25 are raised to 0.25 to avoid huge scales.
                float pad = 14f;
                float bboxW = Mathf.Max(0.25f, maxX - minX);
                float bboxH = Mathf.Max(0.25f, maxZ - minZ);
                float scale = Mathf.Min((width - pad * 2f) / bboxW, (height - pad * 2f) / bboxH);
                // A non-finite or non-positive scale falls back to a fixed 24 px per unit.
                if (float.IsNaN(scale) || float.IsInfinity(scale) || scale <= 0f)
                    scale = 24f;

                float centerX = (minX + maxX) * 0.5f;
                float centerZ = (minZ + maxZ) * 0.5f;
                // The drawing is centred horizontally and at 60% of the height (115.2 px), leaving
                // room for the ground strip.
                float pixelCenterX = width * 0.5f;
                float pixelCenterY = height * 0.6f;

                // A ground strip is drawn beneath the model. With the 10x6 example, the width is
                // 10·22.8·0.56 ≈ 128, within the clamp of 36..212; x = 128 − 64 = 64, and y =
                // 115.2 + 6·22.8·0.28 ≈ 153.5, rounded to 154.
                int groundW = Mathf.Clamp(Mathf.RoundToInt(bboxW * scale * 0.56f), 36, width - 44);
                int groundX = Mathf.RoundToInt(pixelCenterX - groundW * 0.5f);
                int groundY = Mathf.RoundToInt(pixelCenterY + bboxH * scale * 0.28f);
                DrawPreviewRect(tex, groundX, groundY, groundW, 8, new Color(0f, 0f, 0f, 0.12f));

                // Painter's order: pieces are sorted by x + z + 0.32·y of their positions, and
                // later boxes paint over earlier ones. A piece at (2,0,0) (key 2) is drawn after
                // one at the origin (key 0).
                var drawOrder = new List<int>(pieces.Count);
                for (int i = 0; i < pieces.Count; i++) drawOrder.Add(i);
                drawOrder.Sort((a, b) =>
                {
                    Vector3 positionA = pieces[a].Position;
                    Vector3 positionB = pieces[b].Position;
                    float depthKeyA = positionA.x + positionA.z + positionA.y * 0.32f;
                    float depthKeyB = positionB.x + positionB.z + positionB.y * 0.32f;
                    return depthKeyA.CompareTo(depthKeyB);
                });

                for (int drawIndex = 0; drawIndex < drawOrder.Count; drawIndex++)
                    DrawBlueprintPreviewPieceBox(tex, pieces[drawOrder[drawIndex]], scale, centerX, centerZ, pixelCenterX, pixelCenterY);

                // The rendered texture is uploaded and cached, so later selections of the
                // unchanged file skip parsing.
                tex.Apply(false, false);
                _blueprintPreviewTextureCache[cacheKey] = tex;
                return tex;
            }
            catch
            {
                // Any failure during loading, parsing or drawing falls back to the file
                // placeholder.
                return CreateBlueprintPlaceholderTexture(false);
            }
        }

        /// <summary>
        /// Example: (1,0,0) maps to (0.866, 0.5), (0,0,1) to (−0.866, 0.5), and (0,1,0) to (0,
        /// −1.1). Height lowers the projected y by 1.1 per unit.
        /// </summary>
        private static Vector2 ProjectBlueprintPreviewPoint(Vector3 point)
        {
            // Etwas stärkere isometrische Vorschau: X/Z horizontal, Y als echte Höhe.
            return new Vector2((point.x - point.z) * 0.866f, (point.x + point.z) * 0.5f - point.y * 1.10f);
        }

        /// <summary>
        /// Returns the eight corners of a piece's oriented box. Indices 0–3 form the bottom face
        /// (−y) and 4–7 the top face (+y), in the same order around each face. Index i and i+4
        /// share x and z, which the face and edge drawing depends on.
        /// </summary>
        private static Vector3[] GetBlueprintPreviewBoxCorners(BlueprintPreviewPiece piece)
        {
            Vector3 size = GetBlueprintPreviewPieceSize(piece.Prefab, piece.Scale) * 0.5f;
            Quaternion rot = Quaternion.Euler(piece.RotationEuler);

            return new[]
            {
                piece.Position + rot * new Vector3(-size.x, -size.y, -size.z),
                piece.Position + rot * new Vector3( size.x, -size.y, -size.z),
                piece.Position + rot * new Vector3( size.x, -size.y,  size.z),
                piece.Position + rot * new Vector3(-size.x, -size.y,  size.z),
                piece.Position + rot * new Vector3(-size.x,  size.y, -size.z),
                piece.Position + rot * new Vector3( size.x,  size.y, -size.z),
                piece.Position + rot * new Vector3( size.x,  size.y,  size.z),
                piece.Position + rot * new Vector3(-size.x,  size.y,  size.z)
            };
        }

        /// <summary>
        /// Estimates a piece's size from keywords in its lower-cased prefab name, then multiplies
        /// it by the absolute scale. Unknown names get a 1x1x1 cube.
        /// </summary>
        private static Vector3 GetBlueprintPreviewPieceSize(string prefab, Vector3 scale)
        {
            string prefabLower = (prefab ?? string.Empty).ToLowerInvariant();
            Vector3 baseSize = new Vector3(1f, 1f, 1f);

            // Only the first matching keyword sets the base shape, so order decides. "stone_wall"
            // matches "wall" before "stone" and becomes 2 x 2 x 0.24.
            if (prefabLower.Contains("floor")) baseSize = new Vector3(2.0f, 0.20f, 2.0f);
            else if (prefabLower.Contains("roof")) baseSize = new Vector3(2.0f, 0.34f, 2.0f);
            else if (prefabLower.Contains("wall") || prefabLower.Contains("door") || prefabLower.Contains("gate")) baseSize = new Vector3(2.0f, 2.0f, 0.24f);
            else if (prefabLower.Contains("stair") || prefabLower.Contains("stairs")) baseSize = new Vector3(2.0f, 1.2f, 2.4f);
            else if (prefabLower.Contains("arch")) baseSize = new Vector3(2.0f, 2.0f, 0.40f);
            else if (prefabLower.Contains("pillar") || prefabLower.Contains("pole") || prefabLower.Contains("column")) baseSize = new Vector3(0.42f, 2.0f, 0.42f);
            else if (prefabLower.Contains("beam") || prefabLower.Contains("log")) baseSize = new Vector3(2.0f, 0.28f, 0.28f);
            else if (prefabLower.Contains("stone")) baseSize = new Vector3(1.2f, 1.0f, 1.2f);
            else if (prefabLower.Contains("chest") || prefabLower.Contains("table") || prefabLower.Contains("bench")) baseSize = new Vector3(1.2f, 0.9f, 0.8f);

            // Grid tokens then override the footprint: a "wall" with "1x1" becomes 1 x max(1,2) x
            // min(0.24,1) = 1 x 2 x 0.24.
            if (prefabLower.Contains("1x1")) baseSize = new Vector3(1f, Mathf.Max(1f, baseSize.y), Mathf.Min(baseSize.z, 1f));
            else if (prefabLower.Contains("2x2")) baseSize = new Vector3(2f, Mathf.Max(2f, baseSize.y), Mathf.Max(baseSize.z, 0.24f));
            else if (prefabLower.Contains("4x2")) baseSize = new Vector3(4f, Mathf.Max(2f, baseSize.y), Mathf.Max(baseSize.z, 0.24f));

            // Length tokens adjust only poles, pillars and columns (height) or beams and logs
            // (length). "1m" is checked before "2m" and "4m", so a name containing both "1m" and
            // "4m" gets length 1.
            if (prefabLower.Contains("1m"))
            {
                if (prefabLower.Contains("pole") || prefabLower.Contains("pillar") || prefabLower.Contains("column")) baseSize.y = 1f;
                else if (prefabLower.Contains("beam") || prefabLower.Contains("log")) baseSize.x = 1f;
            }
            else if (prefabLower.Contains("2m"))
            {
                if (prefabLower.Contains("pole") || prefabLower.Contains("pillar") || prefabLower.Contains("column")) baseSize.y = 2f;
                else if (prefabLower.Contains("beam") || prefabLower.Contains("log")) baseSize.x = 2f;
            }
            else if (prefabLower.Contains("4m"))
            {
                if (prefabLower.Contains("pole") || prefabLower.Contains("pillar") || prefabLower.Contains("column")) baseSize.y = 4f;
                else if (prefabLower.Contains("beam") || prefabLower.Contains("log")) baseSize.x = 4f;
            }

            // Negative scale components count by magnitude, and each is at least 0.05. A scale of
            // (0, −2, 1) becomes (0.05, 2, 1), so no box collapses to zero size.
            Vector3 absScale = new Vector3(
                Mathf.Max(0.05f, Mathf.Abs(scale.x)),
                Mathf.Max(0.05f, Mathf.Abs(scale.y)),
                Mathf.Max(0.05f, Mathf.Abs(scale.z)));
            return new Vector3(baseSize.x * absScale.x, baseSize.y * absScale.y, baseSize.z * absScale.z);
        }

        /// <summary>
        /// Draws one piece as a shaded box in the texture. The piece is projected with the same
        /// projection used for the bounds, then shifted and scaled into pixels.
        /// </summary>
        private static void DrawBlueprintPreviewPieceBox(
            Texture2D tex,
            BlueprintPreviewPiece piece,
            float scale,
            float centerProjX,
            float centerProjY,
            float pixelCenterX,
            float pixelCenterY)
        {
            Vector3[] corners = GetBlueprintPreviewBoxCorners(piece);
            Vector2[] projected = new Vector2[corners.Length];
            for (int i = 0; i < corners.Length; i++)
            {
                Vector2 projectedCorner = ProjectBlueprintPreviewPoint(corners[i]);
                // Pixel x grows with projected x; pixel y is mirrored, so larger projected y gives
                // a smaller row index.
                projected[i] = new Vector2(
                    pixelCenterX + (projectedCorner.x - centerProjX) * scale,
                    pixelCenterY - (projectedCorner.y - centerProjY) * scale);
            }

            // All shades come from one material colour: the top is lightened 34%, and the sides
            // are darkened 10% and 28%, so faces read as lit from one direction.
            Color baseColor = ColorForBlueprintPrefab(piece.Prefab);
            Color top = Color.Lerp(baseColor, Color.white, 0.34f); top.a = 1f;
            Color left = Color.Lerp(baseColor, Color.black, 0.10f); left.a = 1f;
            Color right = Color.Lerp(baseColor, Color.black, 0.28f); right.a = 1f;
            Color edge = Color.Lerp(baseColor, Color.black, 0.42f); edge.a = 1f;

            // Nur gefüllte Box-Faces + kräftiger Rand.
            DrawFilledQuad(tex, projected[4], projected[5], projected[6], projected[7], top);
            // The left fill uses corners 7,4,0,3 (the −x face) and the right fill uses 5,6,2,1
            // (the +x face). The −z and +z faces and the bottom are never filled.
            DrawFilledQuad(tex, projected[7], projected[4], projected[0], projected[3], left);
            DrawFilledQuad(tex, projected[5], projected[6], projected[2], projected[1], right);
            // The outline is the top face loop plus four vertical edges down from each top corner;
            // bottom edges are not drawn.
            DrawPreviewLine(tex, Mathf.RoundToInt(projected[4].x), Mathf.RoundToInt(projected[4].y), Mathf.RoundToInt(projected[5].x), Mathf.RoundToInt(projected[5].y), edge);
            DrawPreviewLine(tex, Mathf.RoundToInt(projected[5].x), Mathf.RoundToInt(projected[5].y), Mathf.RoundToInt(projected[6].x), Mathf.RoundToInt(projected[6].y), edge);
            DrawPreviewLine(tex, Mathf.RoundToInt(projected[6].x), Mathf.RoundToInt(projected[6].y), Mathf.RoundToInt(projected[7].x), Mathf.RoundToInt(projected[7].y), edge);
            DrawPreviewLine(tex, Mathf.RoundToInt(projected[7].x), Mathf.RoundToInt(projected[7].y), Mathf.RoundToInt(projected[4].x), Mathf.RoundToInt(projected[4].y), edge);
            DrawPreviewLine(tex, Mathf.RoundToInt(projected[4].x), Mathf.RoundToInt(projected[4].y), Mathf.RoundToInt(projected[0].x), Mathf.RoundToInt(projected[0].y), edge);
            DrawPreviewLine(tex, Mathf.RoundToInt(projected[5].x), Mathf.RoundToInt(projected[5].y), Mathf.RoundToInt(projected[1].x), Mathf.RoundToInt(projected[1].y), edge);
            DrawPreviewLine(tex, Mathf.RoundToInt(projected[6].x), Mathf.RoundToInt(projected[6].y), Mathf.RoundToInt(projected[2].x), Mathf.RoundToInt(projected[2].y), edge);
            DrawPreviewLine(tex, Mathf.RoundToInt(projected[7].x), Mathf.RoundToInt(projected[7].y), Mathf.RoundToInt(projected[3].x), Mathf.RoundToInt(projected[3].y), edge);
        }

        /// <summary>
        /// Draws a fixed-size isometric block anchored at pixel (x, y), with width, depth and
        /// height chosen from prefab keywords. The default is 16/10/8; a pillar is 9/9/28. Only
        /// "beam" is matched here, not "log".
        /// </summary>
        private static void DrawBlueprintIsoPiece(Texture2D tex, int x, int y, string prefab, Color color)
        {
            string prefabLower = (prefab ?? string.Empty).ToLowerInvariant();
            int depthW = 16;
            int depthD = 10;
            int height = 8;

            if (prefabLower.Contains("pillar") || prefabLower.Contains("pole") || prefabLower.Contains("column"))
            {
                depthW = 9; depthD = 9; height = 28;
            }
            else if (prefabLower.Contains("beam"))
            {
                depthW = 22; depthD = 7; height = 8;
            }
            else if (prefabLower.Contains("wall") || prefabLower.Contains("gate") || prefabLower.Contains("door"))
            {
                depthW = 24; depthD = 7; height = 20;
            }
            else if (prefabLower.Contains("floor") || prefabLower.Contains("roof"))
            {
                depthW = 26; depthD = 16; height = 5;
            }
            else if (prefabLower.Contains("arch"))
            {
                depthW = 24; depthD = 8; height = 24;
            }

            Color shadow = new Color(0f, 0f, 0f, 0.22f);
            // A translucent shadow strip sits just below the anchor. Integer halving means a
            // 9-wide piece offsets by 4, not 4.5.
            DrawPreviewRect(tex, x - depthW / 2 + 3, y + 4, depthW + 5, 3, shadow);

            Color top = Color.Lerp(color, Color.white, 0.26f); top.a = 1f;
            Color left = color * 0.78f; left.a = 1f;
            Color right = color * 0.56f; right.a = 1f;
            Color edge = Color.Lerp(color, Color.black, 0.35f); edge.a = 1f;

            // The top face is a diamond raised by height above the anchor. Drop is added to the
            // left, front and right points to reach the bottom of the side faces.
            Vector2 back = new Vector2(x, y - height - depthD / 2f);
            Vector2 rightP = new Vector2(x + depthW / 2f, y - height);
            Vector2 frontP = new Vector2(x, y - height + depthD / 2f);
            Vector2 leftP = new Vector2(x - depthW / 2f, y - height);
            Vector2 drop = new Vector2(0f, height);

            // Side faces are filled before the top, so the top diamond's pixels overwrite any
            // overlap with the sides.
            DrawFilledQuad(tex, leftP, frontP, frontP + drop, leftP + drop, left);
            DrawFilledQuad(tex, rightP, frontP, frontP + drop, rightP + drop, right);
            DrawFilledQuad(tex, back, rightP, frontP, leftP, top);

            DrawPreviewLine(tex, Mathf.RoundToInt(back.x), Mathf.RoundToInt(back.y), Mathf.RoundToInt(rightP.x), Mathf.RoundToInt(rightP.y), edge);
            DrawPreviewLine(tex, Mathf.RoundToInt(rightP.x), Mathf.RoundToInt(rightP.y), Mathf.RoundToInt(frontP.x), Mathf.RoundToInt(frontP.y), edge);
            DrawPreviewLine(tex, Mathf.RoundToInt(frontP.x), Mathf.RoundToInt(frontP.y), Mathf.RoundToInt(leftP.x), Mathf.RoundToInt(leftP.y), edge);
            DrawPreviewLine(tex, Mathf.RoundToInt(leftP.x), Mathf.RoundToInt(leftP.y), Mathf.RoundToInt(back.x), Mathf.RoundToInt(back.y), edge);
        }

        /// <summary>
        /// Fills a quad as triangles a-b-c and a-c-d, which covers it only when the points go
        /// around the outline in order.
        /// </summary>
        private static void DrawFilledQuad(Texture2D tex, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color color)
        {
            DrawFilledTriangle(tex, a, b, c, color);
            DrawFilledTriangle(tex, a, c, d, color);
        }

        /// <summary>
        /// Fills a triangle by testing each pixel centre inside its bounding box against the three
        /// edge functions.
        /// </summary>
        private static void DrawFilledTriangle(Texture2D tex, Vector2 a, Vector2 b, Vector2 c, Color color)
        {
            if (tex == null)
                return;

            // The bounding box is clamped to the texture, so off-screen parts are skipped and
            // SetPixel never receives out-of-range coordinates.
            int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x))));
            int maxX = Mathf.Min(tex.width - 1, Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x))));
            int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y))));
            int maxY = Mathf.Min(tex.height - 1, Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y))));

            // Triangles with near-zero area (collinear points) are skipped; they would cover no
            // pixel centres anyway.
            float area = EdgeFunction(a, b, c);
            if (Mathf.Abs(area) < 0.0001f)
                return;

            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    Vector2 pixelCenter = new Vector2(x + 0.5f, y + 0.5f);
                    float w0 = EdgeFunction(b, c, pixelCenter);
                    float w1 = EdgeFunction(c, a, pixelCenter);
                    float w2 = EdgeFunction(a, b, pixelCenter);

                    // A pixel is inside when all three weights share the triangle's sign, so both
                    // clockwise and counter-clockwise triangles fill. Pixels exactly on an edge
                    // count as inside.
                    bool inside = (w0 >= 0f && w1 >= 0f && w2 >= 0f && area > 0f) ||
                                  (w0 <= 0f && w1 <= 0f && w2 <= 0f && area < 0f);
                    if (inside)
                        tex.SetPixel(x, y, color);
                }
            }
        }

        /// <summary>
        /// Returns twice the signed area of triangle a-b-c; its sign tells which side of line a→b
        /// the point c lies on.
        /// </summary>
        private static float EdgeFunction(Vector2 a, Vector2 b, Vector2 c)
        {
            return (c.x - a.x) * (b.y - a.y) - (c.y - a.y) * (b.x - a.x);
        }

        /// <summary>
        /// Picks a material colour from keywords in the lower-cased prefab name; unmatched names
        /// get a light blue.
        /// </summary>
        private static Color ColorForBlueprintPrefab(string prefab)
        {
            string prefabLower = (prefab ?? string.Empty).ToLowerInvariant();
            // Checks run in order and the first match wins, so "wood_roof" gets the wood brown,
            // not the roof colour.
            if (prefabLower.Contains("wood") || prefabLower.Contains("pole") || prefabLower.Contains("beam") || prefabLower.Contains("log"))
                return new Color(0.62f, 0.40f, 0.22f, 1f);
            if (prefabLower.Contains("stone"))
                return new Color(0.62f, 0.64f, 0.64f, 1f);
            if (prefabLower.Contains("marble") || prefabLower.Contains("blackmarble"))
                return new Color(0.70f, 0.72f, 0.76f, 1f);
            if (prefabLower.Contains("iron") || prefabLower.Contains("metal") || prefabLower.Contains("blackmetal"))
                return new Color(0.36f, 0.39f, 0.43f, 1f);
            if (prefabLower.Contains("roof") || prefabLower.Contains("thatch"))
                return new Color(0.45f, 0.25f, 0.12f, 1f);
            if (prefabLower.Contains("torch") || prefabLower.Contains("fire") || prefabLower.Contains("brazier"))
                return new Color(1f, 0.56f, 0.18f, 1f);
            return new Color(0.45f, 0.62f, 0.86f, 1f);
        }
    }
}
