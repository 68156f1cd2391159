/*
 * Turns blueprint files into placeable clipboard content and produces preview images for them.
 * LoadBlueprintAndStartMove reads either a semicolon-separated text layout with '#' headers or a
 * JSON layout and builds one clipboard state per piece. It then recentres all offsets on their
 * mean and hands off to PasteClipboardAndStartMove, with _blueprintGhostRequested raised only for
 * that call. Thumbnails come from three paths: an isometric sketch of coloured boxes painted
 * straight into a 256-pixel texture, an offscreen orthographic camera render of objects on
 * PreviewLayer, and a post-pass that clears a saved PNG's background, crops it and rescales it.
 * PNG decoding and encoding go through reflection, trying the Texture2D instance method first and
 * the static ImageConversion class second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValheimAxiom.Core;

namespace ValheimAxiom.Studio.Selection
{
    public sealed partial class StudioSelectionHover : EditorModule
    {
        /// <summary>
        /// Cleans a saved blueprint thumbnail in place: corner-sampled background pixels become
        /// transparent, the image is cropped to its content plus padding, then scaled and centred
        /// on a square canvas of 256 pixels. Any failure leaves the file untouched or
        /// partly processed but never throws; exceptions are logged and both textures are destroyed
        /// in the finally block.
        /// </summary>
        private static void PostProcessBlueprintThumbnailFile(string pngPath)
        {
            // Both textures are declared outside the try so the finally block can destroy
            // whichever ones exist, after an early return as well as after an exception.
            Texture2D source = null;
            Texture2D padded = null;
            try
            {
                if (string.IsNullOrEmpty(pngPath) || !File.Exists(pngPath))
                {
                    return;
                }

                byte[] bytes = File.ReadAllBytes(pngPath);
                if (bytes == null || bytes.Length == 0)
                {
                    return;
                }

                // The initial 2x2 size does not matter: a successful PNG load replaces it with the
                // image's own dimensions.
                source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // False covers both a missing load method and a failed decode; either way the
                // method returns before anything is written.
                if (!TryLoadPngIntoTexture(source, bytes))
                {
                    return;
                }

                // GetPixels returns rows from the bottom-left corner upward, so index y * width +
                // x in the loop below addresses pixel (x, y).
                Color[] pixels = source.GetPixels();
                if (pixels == null || pixels.Length == 0)
                {
                    return;
                }

                // The four corner pixels are averaged, so content that reaches a corner is mixed
                // into the estimate as well.
                Color background = EstimateThumbnailBackgroundColor(source);
                // These are the Rec. 709 luma weights; the same formula is applied to each pixel
                // so the two values can be compared directly.
                float bgLuma = background.r * 0.2126f + background.g * 0.7152f + background.b * 0.0722f;
                bool modified = false;

                // The content box starts inverted, with min at the image size and max at -1. If no
                // pixel qualifies, max stays below min and the check after the loop ends
                // processing.
                int minX = source.width;
                int minY = source.height;
                int maxX = -1;
                int maxY = -1;

                for (int y = 0; y < source.height; y++) {
                    for (int x = 0; x < source.width; x++) {
                        int i = y * source.width + x;
                        Color pixel = pixels[i];
                        float luma = pixel.r * 0.2126f + pixel.g * 0.7152f + pixel.b * 0.0722f;
                        float diffR = pixel.r - background.r;
                        float diffG = pixel.g - background.g;
                        float diffB = pixel.b - background.b;
                        float colorDist = diffR * diffR + diffG * diffG + diffB * diffB;

                        bool isBackground = false;
                        // Three ways to count as background: nearly transparent already, a dark
                        // pixel close in colour to a dark background, or any pixel below the
                        // 0.035 luma within squared distance 0.03 of the
                        // background.
                        if (pixel.a <= 0.02f) {
                            isBackground = true;
                        } else if (bgLuma < 0.18f && luma < 0.18f && colorDist < 0.02f) {
                            // Example: a background of (0.05, 0.05, 0.05) has luma 0.05. A pixel
                            // of (0.1, 0.1, 0.1) has luma 0.1 and squared distance 3 * 0.0025 =
                            // 0.0075, which is below 0.02, so it is cleared.
                            isBackground = true;
                        } else if (luma < 0.035f && colorDist < 0.03f) {
                            isBackground = true;
                        }

                        if (isBackground) {
                            // Only pixels that are not already fully transparent are rewritten.
                            // This keeps modified false when nothing visible changes, and the
                            // SetPixels and Apply upload is then skipped.
                            if (pixel.a > 0f) {
                                pixels[i] = new Color(0f, 0f, 0f, 0f);
                                modified = true;
                            }
                        } else {
                            // A kept pixel must be above 0.03 alpha to widen the crop box. Pixels
                            // between the 0.02 transparency cut and 0.03 stay in the image but do
                            // not enlarge the crop.
                            if (pixel.a > 0.03f) {
                                if (x < minX) minX = x;
                                if (y < minY) minY = y;
                                if (x > maxX) maxX = x;
                                if (y > maxY) maxY = y;
                            }
                        }
                    }
                }

                // The cleared pixels must be written back before cropping, because the crop below
                // reads from the texture with GetPixels and not from this array.
                if (modified) {
                    source.SetPixels(pixels);
                    source.Apply(false, false);
                }

                // When no visible content is found, nothing is written to disk, so the file keeps
                // its original pixels.
                if (maxX < minX || maxY < minY) {
                    return;
                }

                // Eight pixels of margin are added on each side and clamped to the image edges.
                // For example, content at x 3..100 in a 128-wide image becomes 0..108.
                int padding = 8;
                minX = Mathf.Max(0, minX - padding);
                minY = Mathf.Max(0, minY - padding);
                maxX = Mathf.Min(source.width - 1, maxX + padding);
                maxY = Mathf.Min(source.height - 1, maxY + padding);

                // Both bounds are inclusive, hence the + 1; each size is at least 1 here.
                int contentW = (maxX - minX + 1);
                int contentH = (maxY - minY + 1);
                Color[] contentPixels = source.GetPixels(minX, minY, contentW, contentH);
                if (contentPixels == null || contentPixels.Length == 0) {
                    return;
                }

                // The canvas is 256 pixels square with an 18-pixel margin on every side, so the
                // content is fitted into 220 x 220.
                int targetSize = 256;
                int textPadY = 18;
                int maxW = targetSize - textPadY * 2;
                int maxH = targetSize - textPadY * 2;
                // One uniform scale fits the larger relative side. Content of 110 x 55 gives
                // min(220 / 110, 220 / 55) = 2 and is drawn at 220 x 110. Small crops are enlarged
                // as well as large ones reduced.
                float scale = Mathf.Min((float)maxW / contentW, (float)maxH / contentH);
                // Falling back to 1 keeps the draw size usable if the ratio ever comes out
                // non-finite or non-positive.
                if (float.IsNaN(scale) || float.IsInfinity(scale) || scale <= 0f) {
                    scale = 1f;
                }

                int drawW = Mathf.Max(1, Mathf.RoundToInt(contentW * scale));
                int drawH = Mathf.Max(1, Mathf.RoundToInt(contentH * scale));
                // Integer centring: a 220 x 110 draw starts at x 18 and y (256 - 110) / 2 = 73.
                int drawX = (targetSize - drawW) / 2;
                int drawY = (targetSize - drawH) / 2;

                padded = new Texture2D(targetSize, targetSize, TextureFormat.RGBA32, false);
                // The canvas starts fully transparent; only the drawW x drawH block at (drawX,
                // drawY) is overwritten below.
                Color[] transparent = new Color[targetSize * targetSize];
                for (int i = 0; i < transparent.Length; i++) {
                    transparent[i] = new Color(0f, 0f, 0f, 0f);
                }

                // Bilinear resampling maps the first and last destination pixels exactly onto the
                // first and last content pixels, so the edges are neither cut off nor extended.
                for (int y = 0; y < drawH; y++) {
                    // Example: with drawH 110 and contentH 55, row 109 maps to source row 54, and
                    // row 1 maps to 54 / 109 ≈ 0.495, which blends rows 0 and 1 about half and
                    // half.
                    float srcYf = (drawH > 1 ? (float)y / (drawH - 1) : 0f) * (contentH - 1);
                    int sy1 = Mathf.Clamp(Mathf.FloorToInt(srcYf), 0, contentH - 1);
                    // sy2 is clamped, so the last row pairs with itself instead of reading past
                    // the content block.
                    int sy2 = Mathf.Clamp(sy1 + 1, 0, contentH - 1);
                    float fy = srcYf - sy1;
                    for (int x = 0; x < drawW; x++) {
                        float srcXf = (drawW > 1 ? (float)x / (drawW - 1) : 0f) * (contentW - 1);
                        int sx1 = Mathf.Clamp(Mathf.FloorToInt(srcXf), 0, contentW - 1);
                        int sx2 = Mathf.Clamp(sx1 + 1, 0, contentW - 1);
                        float fx = srcXf - sx1;
                        // contentPixels is row-major with width contentW, matching the rectangle
                        // passed to GetPixels above.
                        Color c11 = contentPixels[sy1 * contentW + sx1];
                        Color c21 = contentPixels[sy1 * contentW + sx2];
                        Color c12 = contentPixels[sy2 * contentW + sx1];
                        Color c22 = contentPixels[sy2 * contentW + sx2];
                        Color cx1 = Color.Lerp(c11, c21, fx);
                        Color cx2 = Color.Lerp(c12, c22, fx);
                        Color final = Color.Lerp(cx1, cx2, fy);
                        transparent[(drawY + y) * targetSize + (drawX + x)] = final;
                    }
                }

                padded.SetPixels(transparent);
                padded.Apply(false, false);

                // If encoding yields nothing, the file is not overwritten; the earlier cleanup
                // only ever changed the in-memory texture.
                byte[] paddedBytes = TryEncodeTextureToPng(padded);
                if (paddedBytes != null && paddedBytes.Length > 0) {
                    File.WriteAllBytes(pngPath, paddedBytes);
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; callers get no signal whether the thumbnail was
                // rewritten.
                LogClick("Blueprint: Thumbnail-Postprocessing fehlgeschlagen: " + ex.Message);
            }
            finally
            {
                if (source != null)
                {
                    // Textures are native objects that are not garbage collected, so both are
                    // destroyed on every exit path.
                    UnityEngine.Object.Destroy(source);
                }
                if (padded != null)
                {
                    UnityEngine.Object.Destroy(padded);
                }
            }
        }

        /// <summary>
        /// Returns the plain average of the four corners, alpha included. On a 1x1 texture all four
        /// reads hit the same pixel. A null or empty texture gives opaque black.
        /// </summary>
        private static Color EstimateThumbnailBackgroundColor(Texture2D tex)
        {
            if (tex == null || tex.width <= 0 || tex.height <= 0) {
                return Color.black;
            }
            Color bl = tex.GetPixel(0, 0);
            Color br = tex.GetPixel(tex.width - 1, 0);
            Color tl = tex.GetPixel(0, tex.height - 1);
            Color tr = tex.GetPixel(tex.width - 1, tex.height - 1);
            return new Color(
                (bl.r + br.r + tl.r + tr.r) * 0.25f,
                (bl.g + br.g + tl.g + tr.g) * 0.25f,
                (bl.b + br.b + tl.b + tr.b) * 0.25f,
                (bl.a + br.a + tl.a + tr.a) * 0.25f
            );
        }

        /// <summary>
        /// LoadImage is found by reflection: first as an instance method on Texture2D, then as the
        /// static ImageConversion method with two parameters, then with three. A found method whose
        /// result is not a bool counts as success. Any exception moves on to the next attempt, and
        /// false means every attempt was missing or failed.
        /// </summary>
        private static bool TryLoadPngIntoTexture(Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length == 0)
            {
                return false;
            }

            try
            {
                MethodInfo loadImage = typeof(Texture2D).GetMethod("LoadImage", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(byte[]) }, null);
                if (loadImage != null)
                {
                    object result = loadImage.Invoke(tex, new object[] { data });
                    if (result is bool)
                    {
                        return (bool)result;
                    }
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                // ImageConversion is looked up first in Texture2D's own assembly, then by
                // assembly-qualified name in its separate module.
                Type imageConversionType = typeof(Texture2D).Assembly.GetType("UnityEngine.ImageConversion");
                if (imageConversionType == null)
                {
                    imageConversionType = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                }
                if (imageConversionType != null)
                {
                    MethodInfo loadImage = imageConversionType.GetMethod("LoadImage", BindingFlags.Static | BindingFlags.Public, null, new Type[] { typeof(Texture2D), typeof(byte[]) }, null);
                    if (loadImage != null)
                    {
                        object result = loadImage.Invoke(null, new object[] { tex, data });
                        if (result is bool)
                        {
                            return (bool)result;
                        }
                        return true;
                    }
                    // The three-parameter form is called with false as the last argument, so the
                    // texture stays readable for the GetPixels calls that follow a load.
                    loadImage = imageConversionType.GetMethod("LoadImage", BindingFlags.Static | BindingFlags.Public, null, new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }, null);
                    if (loadImage != null)
                    {
                        object result = loadImage.Invoke(null, new object[] { tex, data, false });
                        if (result is bool)
                        {
                            return (bool)result;
                        }
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Scans every assembly loaded in the current AppDomain and returns the first type with
        /// this full name. It returns null when none matches or the scan throws. The order
        /// GetAssemblies reports decides the winner if several assemblies define the same name.
        /// </summary>
        private static Type FindLoadedType(string fullName)
        {
            try
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblies.Length; i++)
                {
                    Assembly assembly = assemblies[i];
                    if (assembly == null)
                    {
                        continue;
                    }
                    Type type = assembly.GetType(fullName, false);
                    if (type != null)
                    {
                        return type;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Paints a 256-pixel isometric sketch of the pieces. Each position is projected, the
        /// projected bounding box is fitted into the texture, and one box per piece is painted from
        /// back to front. pieces must not be null; an empty list yields a fully transparent
        /// texture.
        /// </summary>
        private static Texture2D CreatePlanBuildBlueprintThumbnail(List<PlanBuildBlueprintPiece> pieces)
        {
            int size = 256;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;

            Color[] clearPixels = new Color[size * size];
            for (int i = 0; i < clearPixels.Length; i++)
            {
                clearPixels[i] = new Color(0f, 0f, 0f, 0f);
            }
            // The cleared pixels are only staged here; the single Apply at the end uploads them
            // together with all the drawn boxes.
            texture.SetPixels(clearPixels);

            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            for (int i = 0; i < pieces.Count; i++)
            {
                Vector2 screenPoint = ProjectPlanBuildPreviewPoint(pieces[i].Position);
                if (screenPoint.x < minX)
                {
                    minX = screenPoint.x;
                }
                if (screenPoint.x > maxX)
                {
                    maxX = screenPoint.x;
                }
                if (screenPoint.y < minY)
                {
                    minY = screenPoint.y;
                }
                if (screenPoint.y > maxY)
                {
                    maxY = screenPoint.y;
                }
            }

            // A single piece, or pieces on one projected line, give a zero span. Widening each
            // side by 1 makes the span 2 and centres the point, so one piece gets scale min(188 /
            // 2, 204 / 2) = 94.
            if (!(minX < maxX))
            {
                minX -= 1f;
                maxX += 1f;
            }
            if (!(minY < maxY))
            {
                minY -= 1f;
                maxY += 1f;
            }

            // 0.1 sets a lower bound on the span so a tiny layout is not
            // magnified without limit.
            float spanX = Mathf.Max(0.1f, maxX - minX);
            float spanY = Mathf.Max(0.1f, maxY - minY);
            // The projected box is fitted into 188 by 204 pixels, and the smaller ratio keeps the
            // aspect. Example: spans of 4 and 2 give min(47, 102) = 47 pixels per projected unit.
            float scale = Mathf.Min(188f / spanX, 204f / spanY);
            if (float.IsNaN(scale) || float.IsInfinity(scale) || scale <= 0f)
            {
                scale = 32f;
            }

            float centerX = (minX + maxX) * 0.5f;
            float centerY = (minY + maxY) * 0.5f;
            // Painter's order: pieces with smaller x + z + 0.25 * y are drawn first, and later
            // pieces overwrite them. List.Sort is not stable, so pieces with equal depth may draw
            // in either order.
            List<int> drawOrder = new List<int>(pieces.Count);
            for (int i = 0; i < pieces.Count; i++)
            {
                drawOrder.Add(i);
            }
            drawOrder.Sort(delegate(int a, int b)
            {
                Vector3 pa = pieces[a].Position;
                Vector3 pb = pieces[b].Position;
                float depthA = pa.x + pa.z + pa.y * 0.25f;
                float depthB = pb.x + pb.z + pb.y * 0.25f;
                return depthA.CompareTo(depthB);
            });

            for (int i = 0; i < drawOrder.Count; i++)
            {
                PlanBuildBlueprintPiece piece = pieces[drawOrder[i]];
                Vector2 screenPoint = ProjectPlanBuildPreviewPoint(piece.Position);
                // The projected centre maps to column 128 and row 153.6, which is 0.6 of the size.
                // Boxes extend from their anchor toward lower rows. Projected y is subtracted, so
                // its axis runs opposite to texture rows.
                int px = Mathf.RoundToInt(size * 0.5f + (screenPoint.x - centerX) * scale);
                int py = Mathf.RoundToInt(size * 0.6f - (screenPoint.y - centerY) * scale);
                DrawPlanBuildPreviewPiece(texture, px, py, piece.PrefabName, piece.Scale);
            }

            texture.Apply(false, false);
            return texture;
        }

        /// <summary>
        /// Isometric-style projection, where 0.866 is about cos 30 degrees. Example: (1, 0, 0) maps
        /// to (0.866, 0.5), (0, 0, 1) to (-0.866, 0.5) and (0, 1, 0) to (0, -1.1), so height is
        /// weighted slightly more than the ground axes.
        /// </summary>
        private static Vector2 ProjectPlanBuildPreviewPoint(Vector3 point)
        {
            float screenX = (point.x - point.z) * 0.866f;
            float screenY = (point.x + point.z) * 0.5f - point.y * 1.1f;
            return new Vector2(screenX, screenY);
        }

        /// <summary>
        /// Chooses a box size from substrings of the lowercased prefab name, and the first match in
        /// the listed order wins. A name containing both "pillar" and "wall" gets the pillar size;
        /// names with no match use 18 by 12.
        /// </summary>
        private static void DrawPlanBuildPreviewPiece(Texture2D tex, int x, int y, string prefab, Vector3 scale)
        {
            string normalized = (prefab ?? string.Empty).ToLowerInvariant();
            int baseW = 18;
            int baseH = 12;
            if (normalized.Contains("pillar") || normalized.Contains("pole") || normalized.Contains("column"))
            {
                baseW = 10;
                baseH = 34;
            }
            else if (normalized.Contains("beam") || normalized.Contains("log"))
            {
                baseW = 28;
                baseH = 8;
            }
            else if (normalized.Contains("wall") || normalized.Contains("gate") || normalized.Contains("door"))
            {
                baseW = 30;
                baseH = 26;
            }
            else if (normalized.Contains("floor") || normalized.Contains("roof"))
            {
                baseW = 30;
                baseH = 8;
            }
            else if (normalized.Contains("arch"))
            {
                baseW = 30;
                baseH = 30;
            }

            // Each scale component is limited by magnitude to 0.4..2.5 before multiplying, then
            // the result is clamped to 4..64 wide and 4..80 high. Example: a wall base of 30 with
            // scale.x 3 uses 2.5, which gives 75 and is clamped to 64.
            baseW = Mathf.Clamp(Mathf.RoundToInt(baseW * Mathf.Max(0.4f, Mathf.Min(2.5f, Mathf.Abs(scale.x)))), 4, 64);
            baseH = Mathf.Clamp(Mathf.RoundToInt(baseH * Mathf.Max(0.4f, Mathf.Min(2.5f, Mathf.Abs(scale.y)))), 4, 80);

            Color fillColor = ColorForPlanBuildPreviewPrefab(prefab);
            Color shadow = new Color(0f, 0f, 0f, 0.2f);
            // SetPixel replaces pixels rather than blending, so the shadow's 0.2 alpha is stored
            // as it is, and any later piece that covers these pixels replaces them completely.
            DrawBlueprintPreviewRect(tex, x - baseW / 2 + 4, y + 5, baseW, 4, shadow);

            Color fillTop = Color.Lerp(fillColor, Color.white, 0.3f);
            fillTop.a = 0.96f;
            Color fillBottom = Color.Lerp(fillColor, Color.black, 0.24f);
            fillBottom.a = 0.96f;
            // The body is filled in the darker shade first. Then the fifth of its rows nearest y -
            // baseH, at least 2 rows, is repainted in the lighter shade, and a 35 % alpha outline
            // is drawn along the four edges.
            DrawBlueprintPreviewRect(tex, x - baseW / 2, y - baseH, baseW, baseH, fillBottom);
            DrawBlueprintPreviewRect(tex, x - baseW / 2, y - baseH, baseW, Mathf.Max(2, baseH / 5), fillTop);
            DrawBlueprintPreviewLine(tex, x - baseW / 2, y - baseH, x + baseW / 2, y - baseH, new Color(0f, 0f, 0f, 0.35f));
            DrawBlueprintPreviewLine(tex, x + baseW / 2, y - baseH, x + baseW / 2, y, new Color(0f, 0f, 0f, 0.35f));
            DrawBlueprintPreviewLine(tex, x - baseW / 2, y, x + baseW / 2, y, new Color(0f, 0f, 0f, 0.35f));
            DrawBlueprintPreviewLine(tex, x - baseW / 2, y - baseH, x - baseW / 2, y, new Color(0f, 0f, 0f, 0.35f));
        }

        /// <summary>
        /// Picks a material colour by substring, checked in the order wood, stone, crystal, metal,
        /// with a blue default. A name such as "iron_beam" matches "beam" first and comes out
        /// brown.
        /// </summary>
        private static Color ColorForPlanBuildPreviewPrefab(string prefab)
        {
            string normalized = (prefab ?? string.Empty).ToLowerInvariant();
            if (normalized.Contains("wood") || normalized.Contains("beam") || normalized.Contains("log"))
            {
                return new Color(0.48f, 0.33f, 0.2f, 0.96f);
            }
            if (normalized.Contains("stone") || normalized.Contains("marble") || normalized.Contains("grausten"))
            {
                return new Color(0.48f, 0.52f, 0.56f, 0.96f);
            }
            if (normalized.Contains("crystal") || normalized.Contains("glass"))
            {
                return new Color(0.52f, 0.82f, 0.96f, 0.82f);
            }
            if (normalized.Contains("flametal") || normalized.Contains("iron") || normalized.Contains("metal"))
            {
                return new Color(0.67f, 0.54f, 0.38f, 0.96f);
            }
            return new Color(0.36f, 0.5f, 0.68f, 0.96f);
        }

        /// <summary>
        /// Uses the same reflection order as TryLoadPngIntoTexture: the instance EncodeToPNG first,
        /// then ImageConversion.EncodeToPNG. If the instance method exists, its result is returned
        /// even when null, and the static form is not tried.
        /// </summary>
        private static byte[] TryEncodeTextureToPng(Texture2D tex)
        {
            if (tex == null)
            {
                return null;
            }

            try
            {
                MethodInfo encodeToPng = typeof(Texture2D).GetMethod("EncodeToPNG", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                if (encodeToPng != null)
                {
                    return encodeToPng.Invoke(tex, null) as byte[];
                }
            }
            catch
            {
            }

            try
            {
                Type imageConversionType = typeof(Texture2D).Assembly.GetType("UnityEngine.ImageConversion");
                if (imageConversionType == null)
                {
                    imageConversionType = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                }
                if (imageConversionType != null)
                {
                    MethodInfo encodeToPng = imageConversionType.GetMethod("EncodeToPNG", BindingFlags.Static | BindingFlags.Public, null, new Type[] { typeof(Texture2D) }, null);
                    if (encodeToPng != null)
                    {
                        return encodeToPng.Invoke(null, new object[] { tex }) as byte[];
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Fills columns x..x + w - 1 and rows y..y + h - 1, clipped to the texture. A rectangle
        /// partly outside is trimmed, one wholly outside draws nothing, and a zero or negative w or
        /// h draws nothing. Pixels are only staged until the caller calls Apply.
        /// </summary>
        private static void DrawBlueprintPreviewRect(Texture2D tex, int x, int y, int w, int h, Color color)
        {
            if (tex == null)
            {
                return;
            }

            int maxX = Mathf.Min(tex.width - 1, x + w - 1);
            int maxY = Mathf.Min(tex.height - 1, y + h - 1);
            for (int py = Mathf.Max(0, y); py <= maxY; py++)
            {
                for (int px = Mathf.Max(0, x); px <= maxX; px++)
                {
                    tex.SetPixel(px, py, color);
                }
            }
        }

        /// <summary>
        /// Integer Bresenham line including both endpoints. Only pixels inside the texture are set,
        /// so endpoints may lie outside. Example: from (0, 0) to (3, 1), err starts at 2 and the
        /// pixels set are (0, 0), (1, 0), (2, 1) and (3, 1).
        /// </summary>
        private static void DrawBlueprintPreviewLine(Texture2D tex, int x0, int y0, int x1, int y1, Color color)
        {
            if (tex == null)
            {
                return;
            }

            int dx = Mathf.Abs(x1 - x0);
            int dy = Mathf.Abs(y1 - y0);
            int sx = x0 < x1 ? 1 : -1;
            int sy = y0 < y1 ? 1 : -1;
            int err = dx - dy;
            while (true)
            {
                if (x0 >= 0 && x0 < tex.width && y0 >= 0 && y0 < tex.height)
                {
                    tex.SetPixel(x0, y0, color);
                }
                if (x0 == x1 && y0 == y1)
                {
                    break;
                }
                int e2 = err * 2;
                if (e2 > -dy)
                {
                    err -= dy;
                    x0 += sx;
                }
                if (e2 < dx)
                {
                    err += dx;
                    y0 += sy;
                }
            }
        }

        public static Texture2D CreateBlueprintPreviewTexture(string path)
        {
            return null;
        }

        /// <summary>
        /// Makes a clone inert for a preview render: colliders are turned off, rigidbodies made
        /// kinematic and MonoBehaviours disabled. Every object in its hierarchy, inactive ones
        /// included, is moved to PreviewLayer. Each step has its own try, so one failing step does
        /// not stop the rest.
        /// </summary>
        private static void PrepareBlueprintPreviewClone(GameObject clone)
        {
            if (clone == null)
            {
                return;
            }

            try
            {
                Collider[] colliders = clone.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < colliders.Length; i++)
                {
                    if (colliders[i] != null)
                    {
                        colliders[i].enabled = false;
                    }
                }
            }
            catch
            {
            }

            try
            {
                Rigidbody[] bodies = clone.GetComponentsInChildren<Rigidbody>(true);
                for (int i = 0; i < bodies.Length; i++)
                {
                    if (bodies[i] != null)
                    {
                        bodies[i].isKinematic = true;
                    }
                }
            }
            catch
            {
            }

            try
            {
                // Renderers are not MonoBehaviours, so they stay enabled and the clone remains
                // visible while its scripts stop running.
                MonoBehaviour[] behaviours = clone.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = 0; i < behaviours.Length; i++)
                {
                    if (behaviours[i] != null)
                    {
                        behaviours[i].enabled = false;
                    }
                }
            }
            catch
            {
            }

            try
            {
                Transform[] transforms = clone.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < transforms.Length; i++)
                {
                    if (transforms[i] != null && transforms[i].gameObject != null)
                    {
                        transforms[i].gameObject.layer = PreviewLayer;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Renders whatever is on PreviewLayer once, with a temporary orthographic camera and a
        /// directional light, into a RenderTexture. The result is copied into a new Texture2D that
        /// the caller then owns; any exception returns null. The camera, light and render texture
        /// are destroyed here on every path.
        /// </summary>
        private static Texture2D RenderBlueprintPreviewRoot(GameObject root, Bounds bounds)
        {
            RenderTexture renderTexture = null;
            Camera camera = null;
            GameObject cameraObject = null;
            GameObject lightObject = null;
            try
            {
                int size = PreviewTextureSize;
                renderTexture = new RenderTexture(size, size, 16, RenderTextureFormat.ARGB32);

                cameraObject = new GameObject("ValheimStudio_BlueprintPreviewCamera");
                cameraObject.hideFlags = HideFlags.HideAndDontSave;
                camera = cameraObject.AddComponent<Camera>();
                // The camera is disabled, so it renders only through the explicit Render call
                // below and not every frame.
                camera.enabled = false;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = new Color(0.018f, 0.025f, 0.034f, 1f);
                // Only PreviewLayer is drawn, which is the layer PrepareBlueprintPreviewClone
                // assigns to a clone's whole hierarchy.
                camera.cullingMask = 1 << PreviewLayer;
                camera.orthographic = true;
                // The orthographic half-height is 1.65 times the largest extent, at least 1.2. For
                // example, extents of (2, 1, 3) give 3 * 1.65 = 4.95.
                camera.orthographicSize = Mathf.Max(Mathf.Max(bounds.extents.x, bounds.extents.z), bounds.extents.y) * 1.65f;
                if (camera.orthographicSize < 1.2f)
                {
                    camera.orthographicSize = 1.2f;
                }
                camera.nearClipPlane = 0.01f;
                camera.farClipPlane = 300f;
                Vector3 cameraDirection = new Vector3(0.85f, 0.72f, -0.85f).normalized;
                // The camera sits at the centre minus cameraDirection times a distance of 3.2
                // times the extents' length, at least 5. It therefore looks along cameraDirection
                // at the centre.
                float cameraDistance = Mathf.Max(bounds.extents.magnitude * 3.2f, 5f);
                camera.transform.position = bounds.center - cameraDirection * cameraDistance;
                Vector3 look = bounds.center - camera.transform.position;
                // The distance is at least 5, so this fallback only matters for a degenerate
                // vector; LookRotation is given a non-zero direction either way.
                if (look.sqrMagnitude < 0.0001f)
                {
                    look = cameraDirection;
                }
                camera.transform.rotation = Quaternion.LookRotation(look.normalized, Vector3.up);
                camera.targetTexture = renderTexture;

                lightObject = new GameObject("ValheimStudio_BlueprintPreviewLight");
                lightObject.hideFlags = HideFlags.HideAndDontSave;
                Light light = lightObject.AddComponent<Light>();
                light.type = LightType.Directional;
                light.intensity = 1.15f;
                light.color = new Color(1f, 0.94f, 0.84f, 1f);
                light.transform.rotation = Quaternion.LookRotation(new Vector3(-0.35f, -0.65f, 0.55f).normalized, Vector3.up);

                camera.Render();

                // ReadPixels copies from the active RenderTexture, so that texture is made active
                // for the copy and the previous one is restored afterwards.
                RenderTexture previous = RenderTexture.active;
                RenderTexture.active = renderTexture;
                Texture2D image = new Texture2D(size, size, TextureFormat.ARGB32, false);
                image.ReadPixels(new Rect(0f, 0f, size, size), 0, 0);
                image.Apply(false, false);
                RenderTexture.active = previous;
                image.name = "ValheimStudio_BlueprintPreview";

                return image;
            }
            catch
            {
                return null;
            }
            finally
            {
                // The camera's targetTexture is cleared before the RenderTexture is destroyed, so
                // the camera no longer points at it.
                if (camera != null)
                {
                    camera.targetTexture = null;
                }
                if (renderTexture != null)
                {
                    UnityEngine.Object.Destroy(renderTexture);
                }
                if (cameraObject != null)
                {
                    UnityEngine.Object.Destroy(cameraObject);
                }
                if (lightObject != null)
                {
                    UnityEngine.Object.Destroy(lightObject);
                }
            }
        }

        /// <summary>
        /// Returns true only when PasteClipboardAndStartMove starts a move. count is the number of
        /// parsed pieces and is set once parsing succeeds, even if the paste then fails. Every
        /// false return sets error, and an exception's message becomes the error.
        /// </summary>
        public bool LoadBlueprintAndStartMove(string path, Camera camera, out int count, out string error)
        {
            count = 0;
            error = string.Empty;
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    error = "Datei nicht gefunden";
                    return false;
                }

                string json = File.ReadAllText(path);
                List<ClipboardObjectState> objects;
                List<Vector3> offsets;
                // A .blueprint extension, or text containing both "#Pieces" and "#Name:", selects
                // the semicolon text parser; everything else is read as JSON piece blocks.
                if (IsPlanBuildBlueprintText(json, path))
                {
                    if (!TryParsePlanBuildBlueprint(json, out objects, out offsets, out error))
                    {
                        return false;
                    }
                }
                else
                {
                    List<string> objectBlocks = UI.Studio.WorkspaceCanvasModule.ExtractBlueprintPieceBlocks(json);
                    if (objectBlocks.Count == 0)
                    {
                        error = "keine Blueprint-Objekte gefunden";
                        return false;
                    }
                    objects = new List<ClipboardObjectState>(objectBlocks.Count);
                    offsets = new List<Vector3>(objectBlocks.Count);
                    for (int i = 0; i < objectBlocks.Count; i++)
                    {
                        string block = objectBlocks[i];
                        string prefabName = UI.Studio.WorkspaceCanvasModule.ExtractBlueprintJsonString(block, "prefab");
                        // Blocks without a prefab are skipped. A missing position or rotation
                        // defaults to zero, and a missing scale defaults to one.
                        if (string.IsNullOrEmpty(prefabName))
                        {
                            continue;
                        }

                        Vector3 offset;
                        if (!UI.Studio.WorkspaceCanvasModule.TryExtractBlueprintVector(block, "position", out offset))
                        {
                            offset = Vector3.zero;
                        }

                        Vector3 rotationEuler;
                        if (!UI.Studio.WorkspaceCanvasModule.TryExtractBlueprintVector(block, "rotationEuler", out rotationEuler))
                        {
                            rotationEuler = Vector3.zero;
                        }

                        Vector3 localScale;
                        if (!UI.Studio.WorkspaceCanvasModule.TryExtractBlueprintVector(block, "scale", out localScale))
                        {
                            localScale = Vector3.one;
                        }

                        string displayName = UI.Studio.WorkspaceCanvasModule.ExtractBlueprintJsonString(block, "name");
                        if (string.IsNullOrEmpty(displayName))
                        {
                            displayName = prefabName + "(Clone)";
                        }

                        ClipboardObjectState state = new ClipboardObjectState();
                        state.PrefabName = prefabName;
                        state.DisplayName = displayName;
                        state.OffsetFromCenter = offset;
                        // rotationEuler is read as Euler angles in degrees, as Quaternion.Euler
                        // expects.
                        state.Rotation = Quaternion.Euler(rotationEuler);
                        state.LocalScale = localScale;
                        objects.Add(state);
                        offsets.Add(offset);
                    }
                }

                // Reached when every JSON block lacked a prefab; the text parser already fails on
                // its own when it finds no pieces.
                if (objects.Count == 0)
                {
                    error = "keine gültigen Prefabs im Blueprint";
                    return false;
                }

                // This is the mean of all offsets; subtracting it centres the structure on the
                // cursor.
                Vector3 meanOffset = Vector3.zero;
                // Example: offsets (0, 0, 0) and (4, 0, 2) give a mean of (2, 0, 1), so the pieces
                // become (-2, 0, -1) and (2, 0, 1). The Max guard only keeps the division defined,
                // because objects is non-empty here.
                for (int i = 0; i < offsets.Count; i++)
                {
                    meanOffset += offsets[i];
                }
                meanOffset /= Mathf.Max(1, offsets.Count);

                // The previous clipboard is replaced completely, and stored paste placement memory
                // is cleared, before the new pieces are added.
                _clipboardObjects.Clear();
                ClearPastePlacementMemory();
                _clipboardCenter = Vector3.zero;
                _clipboardBounds = new Bounds(Vector3.zero, Vector3.one * 0.25f);
                _clipboardHasBounds = false;
                for (int i = 0; i < objects.Count; i++)
                {
                    ClipboardObjectState state = objects[i];
                    state.OffsetFromCenter = state.OffsetFromCenter - meanOffset;
                    _clipboardObjects.Add(state);
                    // The first piece seeds a 0.25-unit box around its offset, and later offsets
                    // are added as points. The bounds therefore cover piece positions, not the
                    // pieces' meshes.
                    if (!_clipboardHasBounds)
                    {
                        _clipboardBounds = new Bounds(state.OffsetFromCenter, Vector3.one * 0.25f);
                        _clipboardHasBounds = true;
                    }
                    else
                    {
                        _clipboardBounds.Encapsulate(state.OffsetFromCenter);
                    }
                }

                // The signature combines the file name without extension with
                // BuildClipboardSnapMemorySignature, which is evaluated after the clipboard has
                // been refilled.
                _activeClipboardMemorySignature = "blueprint:" + Path.GetFileNameWithoutExtension(path) + ":" + BuildClipboardSnapMemorySignature();
                // The ghost flag is set only for the duration of the paste, and the finally block
                // clears it even if the paste throws.
                _blueprintGhostRequested = true;
                bool started;
                try
                {
                    started = PasteClipboardAndStartMove(camera);
                }
                finally
                {
                    _blueprintGhostRequested = false;
                }
                count = objects.Count;

                if (started)
                {
                    LogClick("Blueprint: geladen und platzierbar gemacht '" + path + "' mit " + count + " Objekt(en).");
                    return true;
                }

                error = "Blueprint konnte nicht gespawnt werden";
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                LogClick("Blueprint: Laden fehlgeschlagen: " + ex.Message);
                return false;
            }
        }

        private static bool IsPlanBuildBlueprintText(string text, string path)
        {
            // The extension alone decides. Without it, both markers must appear somewhere in the
            // text, compared case-insensitively.
            if (!String.IsNullOrEmpty(path) && path.EndsWith(".blueprint", System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (String.IsNullOrEmpty(text))
            {
                return false;
            }

            return text.IndexOf("#Pieces", System.StringComparison.OrdinalIgnoreCase) >= 0 &&
                   text.IndexOf("#Name:", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Reads the rows under "#Pieces" in the layout AppendPlanBuildPieceLine writes:
        /// prefab;station;x;y;z;qx;qy;qz;qw;"";sx;sy;sz. Every other header ends the section, so
        /// the "#SnapPoints" rows are not taken as pieces. Rows with fewer than nine fields or an
        /// empty prefab are skipped, and missing scale fields read as 1. The position is the
        /// offset; the caller centres the pieces.
        /// </summary>
        private static bool TryParsePlanBuildBlueprint(string text, out List<ClipboardObjectState> objects, out List<Vector3> offsets, out string error)
        {
            objects = new List<ClipboardObjectState>();
            offsets = new List<Vector3>();
            error = string.Empty;
            // CRLF is replaced first, then any lone CR, so every line ending becomes a single '\n'
            // before splitting.
            string[] lines = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            bool inPieces = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                // Any line starting with '#' is a header, and inPieces is true only right after
                // "#Pieces". Rows under any other header, or before the first header, are ignored.
                if (line.StartsWith("#", StringComparison.Ordinal))
                {
                    inPieces = line.Equals("#Pieces", StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                if (!inPieces)
                {
                    continue;
                }

                string[] fields = line.Split(';');
                // Split always returns at least one element, so fields[0] exists even before the
                // length check.
                string prefabName = fields[0].Trim();
                if (fields.Length < 9 || prefabName.Length == 0)
                {
                    continue;
                }

                // Example: "wood_wall;;1;2;3;0;0;0;1" has nine fields. It gives offset (1, 2, 3),
                // identity rotation and, with fields 10 to 12 absent, scale (1, 1, 1).
                Vector3 offset = new Vector3(ReadPlanBuildFloat(fields, 2, 0f), ReadPlanBuildFloat(fields, 3, 0f), ReadPlanBuildFloat(fields, 4, 0f));
                ClipboardObjectState state = new ClipboardObjectState();
                state.PrefabName = prefabName;
                state.DisplayName = prefabName + "(Clone)";
                state.OffsetFromCenter = offset;
                // The quaternion is taken as written, in x, y, z, w order, without normalising; an
                // unreadable w gives 1.
                state.Rotation = new Quaternion(ReadPlanBuildFloat(fields, 5, 0f), ReadPlanBuildFloat(fields, 6, 0f), ReadPlanBuildFloat(fields, 7, 0f), ReadPlanBuildFloat(fields, 8, 1f));
                state.LocalScale = new Vector3(ReadPlanBuildFloat(fields, 10, 1f), ReadPlanBuildFloat(fields, 11, 1f), ReadPlanBuildFloat(fields, 12, 1f));
                objects.Add(state);
                offsets.Add(offset);
            }

            if (objects.Count == 0)
            {
                error = "keine Blueprint-Objekte gefunden";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Invariant culture, matching FloatJson; a missing or unreadable field gives the fallback.
        /// </summary>
        private static float ReadPlanBuildFloat(string[] fields, int index, float fallback)
        {
            float value;
            // NumberStyles.Float accepts a sign, a decimal point and an exponent but no thousands
            // separator, so "1,5" fails to parse and returns the fallback.
            if (index < fields.Length && float.TryParse(fields[index].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                return value;
            }

            return fallback;
        }
    }
}
