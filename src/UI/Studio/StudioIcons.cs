/*
 * Builds small white-on-transparent icon textures in code and hands them to the studio UI.
 * GetToolIcon and GetToolbarIcon each map a label or id to one drawing routine. They run that
 * routine through CreateIcon on a fresh transparent texture and store the result in one shared
 * cache, so each recognised icon is drawn once and then reused. Drawing routines call Canvas,
 * whose Line and Disc forward to DrawLine and DrawDisc; these write pixels with SetPixel, and a
 * single Apply uploads them after drawing finishes. The Attach methods fetch a texture and pass
 * it, with a parent transform and placement, to StudioUIFactory.CreateIconImage.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimAxiom.UI.Studio
{
    // Generated line-art glyphs for Axiom Studio. Each icon is drawn pixel by pixel into a small
    // Texture2D for the tool picker and the toolbar. Icons are cached per id and reused.
    internal static class StudioIcons
    {
        /// <summary>
        /// Both getters share this dictionary; the "tool:" and "bar:" prefixes keep a tool label
        /// and a toolbar id with the same text apart. Keys compare ignoring case, so "tool:Move"
        /// and "tool:move" hit the same entry. Only textures that were actually drawn are stored,
        /// and nothing here ever removes an entry.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Cache = new Dictionary<string, Texture2D>(32, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// This calls GetToolIcon, so it builds and caches the icon as a side effect; it is true
        /// only when the label matches one of the drawing cases.
        /// </summary>
        public static bool HasToolIcon(string label)
        {
            return !string.IsNullOrEmpty(label) && GetToolIcon(label) != null;
        }

        public static Texture2D GetToolIcon(string label)
        {
            if (string.IsNullOrEmpty(label))
            {
                return null;
            }

            string key = "tool:" + label;
            if (Cache.TryGetValue(key, out Texture2D cached))
            {
                return cached;
            }

            // The label is lowercased before the switch, matching the case-insensitive cache, so
            // "Move" and "MOVE" both draw the move glyph. Returning false from the lambda makes
            // CreateIcon return null. Null results are not cached, so an unknown label is tried
            // again on every call.
            Texture2D tex = CreateIcon(32, 32, c =>
            {
                switch (label.ToLowerInvariant())
                {
                    case "select": DrawSelect(c); break;
                    case "move": DrawMove(c); break;
                    case "rotate": DrawRotate(c); break;
                    case "extrude": DrawExtrude(c); break;
                    case "scale": DrawScale(c); break;
                    case "build": DrawBuild(c); break;
                    case "place": DrawPlace(c); break;
                    case "line": DrawLineIcon(c); break;
                    case "rectangle": DrawRectangle(c); break;
                    case "circle": DrawCircle(c); break;
                    case "cube": DrawCube(c); break;
                    case "terrain": DrawTerrain(c); break;
                    case "vegetation": DrawVegetation(c); break;
                    case "blueprint erstellen": DrawBlueprintCreate(c); break;
                    case "blueprints": DrawBlueprints(c); break;
                    case "groups": DrawGroups(c); break;
                    default: return false;
                }

                return true;
            });
            if (tex != null)
            {
                Cache[key] = tex;
            }

            return tex;
        }

        public static Texture2D GetToolbarIcon(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            string key = "bar:" + id;
            if (Cache.TryGetValue(key, out Texture2D cached))
            {
                return cached;
            }

            Texture2D tex = CreateIcon(24, 24, c =>
            {
                // Ids are matched here with exact case, while the cache lookup above ignores case.
                // A differently cased id therefore returns a texture only after the exact-case id
                // has already been cached.
                switch (id)
                {
                    // Each toolbar glyph receives 24 so it can scale its 32-grid coordinates by
                    // 24/32.
                    case "UndoIcon": DrawUndo(c, 24); return true;
                    case "RedoIcon": DrawRedo(c, 24); return true;
                    case "SaveIcon": DrawSave(c, 24); return true;
                    case "PlayIcon": DrawPlay(c, 24); return true;
                    case "CameraIcon": DrawCamera(c, 24); return true;
                    case "SettingsIcon": DrawSettings(c, 24); return true;
                    case "BackIcon": DrawBack(c, 24); return true;
                    case "SearchIcon": DrawSearch(c, 24); return true;
                    case "RefreshIcon": DrawRefresh(c, 24); return true;
                    case "FolderUpIcon": DrawFolderUp(c, 24); return true;
                    case "FolderDownIcon": DrawFolderDown(c, 24); return true;
                    // DrawBlueprints takes no size and draws in raw 32-grid coordinates on this
                    // 24x24 canvas. Points past 23, such as its right edge at x 24, are skipped by
                    // the bounds check in DrawDisc.
                    case "BlueprintPreviewIcon": DrawBlueprints(c); return true;
                    default: return false;
                }
            });
            if (tex != null)
            {
                Cache[key] = tex;
            }

            return tex;
        }

        public static RawImage AttachToolIcon(Transform row, string label, float x, float y, float size, Color color)
        {
            // The texture is fetched, and cached, before row is checked, so a null row still
            // builds the icon.
            Texture2D tex = GetToolIcon(label);
            if (tex == null || row == null)
            {
                return null;
            }

            return StudioUIFactory.CreateIconImage("ToolIcon_" + label, row, tex, x, y, size, color);
        }

        public static RawImage AttachToolbarIcon(Transform parent, string id, float x, float y, float size, Color color)
        {
            Texture2D tex = GetToolbarIcon(id);
            if (tex == null || parent == null)
            {
                return null;
            }

            return StudioUIFactory.CreateIconImage("ToolbarIcon_" + id, parent, tex, x, y, size, color);
        }

        // A tiny software rasteriser: glyphs are built from lines and discs drawn into the texture.
        // Coordinates are in a 32x32 design grid; toolbar glyphs are scaled to their size.

        private sealed class Canvas
        {
            public readonly Texture2D Tex;
            public readonly int W;
            public readonly int H;
            /// <summary>
            /// Every stroke is white, and the background from NewTransparent is also white but with
            /// zero alpha. Bilinear filtering at stroke edges therefore blends only alpha, never
            /// colour.
            /// </summary>
            public readonly Color Ink = Color.white;

            public Canvas(Texture2D tex)
            {
                Tex = tex;
                W = tex.width;
                H = tex.height;
            }

            public void Line(int x0, int y0, int x1, int y1)
            {
                DrawLine(Tex, x0, y0, x1, y1, Ink);
            }

            public void Disc(int x, int y, int r)
            {
                DrawDisc(Tex, x, y, r, Ink);
            }

            /// <summary>
            /// Corners may come in any order, since DrawLine steps toward its end point in either
            /// direction; DrawExtrude passes x1 smaller than x0.
            /// </summary>
            public void Rect(int x0, int y0, int x1, int y1)
            {
                Line(x0, y0, x1, y0);
                Line(x1, y0, x1, y1);
                Line(x1, y1, x0, y1);
                Line(x0, y1, x0, y0);
            }

            /// <summary>
            /// Uploads the SetPixel writes. Apply(false, false) skips mipmap regeneration (the
            /// texture has none) and keeps the pixel data readable. It acts on the texture passed
            /// in, which CreateIcon passes as this canvas's own.
            /// </summary>
            public void Apply(Texture2D tex)
            {
                tex.Apply(false, false);
            }
        }

        /// <summary>
        /// The order is fixed: clear the texture, run the drawing callback, then call Apply once on
        /// success. Pixels written before Apply do not show when rendered.
        /// </summary>
        private static Texture2D CreateIcon(int width, int height, Func<Canvas, bool> draw)
        {
            Texture2D tex = NewTransparent(width, height);
            var canvas = new Canvas(tex);
            // A false return leaves the texture unapplied and yields null, which both getters
            // treat as no icon.
            if (!draw(canvas))
            {
                return null;
            }

            canvas.Apply(tex);
            return tex;
        }

        private static void DrawSelect(Canvas c)
        {
            // cursor arrow
            c.Line(6, 24, 6, 8);
            // SetPixel coordinates start at the bottom-left pixel, so y grows upward in all these
            // design numbers.
            c.Line(6, 8, 20, 8);
            c.Line(20, 8, 10, 18);
            c.Line(10, 18, 14, 18);
            c.Line(14, 18, 14, 22);
            c.Line(14, 22, 10, 22);
            c.Line(10, 22, 10, 18);
        }

        private static void DrawMove(Canvas c)
        {
            // four-way arrows
            c.Line(16, 4, 16, 28);
            // After the two axes, each pair of lines forms the arrowhead at one end, e.g. (16,4)
            // fanning out to (12,9) and (20,9).
            c.Line(4, 16, 28, 16);
            c.Line(16, 4, 12, 9);
            c.Line(16, 4, 20, 9);
            c.Line(16, 28, 12, 23);
            c.Line(16, 28, 20, 23);
            c.Line(4, 16, 9, 12);
            c.Line(4, 16, 9, 20);
            c.Line(28, 16, 23, 12);
            c.Line(28, 16, 23, 20);
        }

        private static void DrawRotate(Canvas c)
        {
            // circular arrow
            Vector2 center = new Vector2(16f, 16f);
            float radius = 9.5f;
            // Discs every 3 degrees from 35 to 330 leave a 65-degree gap. At radius 9.5
            // neighbouring stamps are about 0.5 px apart, so the arc reads as solid. The 35-degree
            // end lands near (24,21), beside the arrowhead drawn below.
            for (int deg = 35; deg <= 330; deg += 3)
            {
                float a = deg * Mathf.Deg2Rad;
                c.Disc(Mathf.RoundToInt(center.x + Mathf.Cos(a) * radius), Mathf.RoundToInt(center.y + Mathf.Sin(a) * radius), 1);
            }

            c.Line(23, 22, 29, 22);
            c.Line(29, 22, 26, 27);
            c.Line(29, 22, 25, 18);
        }

        private static void DrawScale(Canvas c)
        {
            // A square body with four L-shaped corner brackets, each leg 6 px long, at the 4 and
            // 28 extremes.
            c.Rect(8, 8, 24, 24);
            c.Line(4, 4, 10, 4);
            c.Line(4, 4, 4, 10);
            c.Line(28, 4, 22, 4);
            c.Line(28, 4, 28, 10);
            c.Line(4, 28, 10, 28);
            c.Line(4, 28, 4, 22);
            c.Line(28, 28, 22, 28);
            c.Line(28, 28, 28, 22);
        }

        private static void DrawExtrude(Canvas c)
        {
            c.Rect(5, 10, 13, 20);
            c.Rect(19, 12, 10, 16);
            c.Line(18, 16, 24, 16);
            c.Line(24, 16, 21, 13);
            c.Line(24, 16, 21, 19);
            c.Line(13, 16, 19, 16);
        }

        private static void DrawBuild(Canvas c)
        {
            c.Rect(7, 10, 25, 24);
            c.Line(7, 16, 25, 16);
            c.Line(13, 10, 13, 24);
            c.Line(19, 10, 19, 24);
        }

        private static void DrawPlace(Canvas c)
        {
            // a single placed node: dot with a downward connector
            c.Disc(16, 12, 4);
            // The stem starts at y 16, the disc's edge (centre 12 plus radius 4), and ends on the
            // base line at y 26.
            c.Line(16, 16, 16, 26);
            c.Line(10, 26, 22, 26);
            c.Line(16, 20, 20, 24);
            c.Line(16, 20, 12, 24);
        }

        private static void DrawLineIcon(Canvas c)
        {
            // The endpoint discs use radius 2, larger than the stroke's radius-1 stamps, so the
            // two ends stand out.
            c.Line(6, 26, 26, 6);
            c.Disc(6, 26, 2);
            c.Disc(26, 6, 2);
        }

        private static void DrawRectangle(Canvas c)
        {
            c.Rect(7, 9, 25, 23);
        }

        private static void DrawCircle(Canvas c)
        {
            Vector2 center = new Vector2(16f, 16f);
            // A 4-degree step at radius 9 puts stamps about 0.63 px apart, so the 90 discs join
            // into a closed ring.
            for (int deg = 0; deg < 360; deg += 4)
            {
                float a = deg * Mathf.Deg2Rad;
                c.Disc(Mathf.RoundToInt(center.x + Mathf.Cos(a) * 9), Mathf.RoundToInt(center.y + Mathf.Sin(a) * 9), 1);
            }
        }

        private static void DrawCube(Canvas c)
        {
            // front face
            c.Rect(10, 12, 22, 24);
            // edges rising to the back face, and the back face
            c.Line(10, 12, 16, 6);
            c.Line(22, 12, 28, 6);
            c.Rect(16, 6, 28, 18);
            // receding edges off the front-bottom corners
            c.Line(10, 24, 16, 18);
            c.Line(22, 24, 28, 18);
        }

        private static void DrawTerrain(Canvas c)
        {
            // mountain silhouette
            c.Line(3, 24, 10, 15);
            c.Line(10, 15, 15, 21);
            c.Line(15, 21, 21, 10);
            c.Line(21, 10, 29, 24);
            // The base line spans x 2 to 30; even with the radius-1 stamp it stays inside the 0 to
            // 31 texture.
            c.Line(2, 25, 30, 25);
            c.Disc(21, 10, 1);
        }

        private static void DrawVegetation(Canvas c)
        {
            // branch and leaves
            c.Line(16, 26, 16, 14);
            c.Line(16, 18, 8, 10);
            c.Line(16, 18, 24, 10);
            c.Line(16, 14, 10, 8);
            c.Line(16, 14, 22, 8);
        }

        private static void DrawBlueprintCreate(Canvas c)
        {
            c.Rect(8, 8, 22, 24);
            c.Line(12, 14, 20, 14);
            c.Line(12, 18, 18, 18);
            c.Line(22, 10, 26, 10);
            c.Line(26, 10, 26, 14);
            c.Line(22, 10, 26, 14);
        }

        private static void DrawBlueprints(Canvas c)
        {
            c.Rect(6, 10, 18, 24);
            c.Rect(12, 7, 24, 21);
            c.Line(10, 14, 16, 14);
            c.Line(16, 11, 22, 11);
        }

        private static void DrawGroups(Canvas c)
        {
            c.Rect(6, 8, 14, 16);
            c.Rect(18, 8, 26, 16);
            c.Rect(6, 18, 14, 26);
            c.Rect(18, 18, 26, 26);
        }

        // Toolbar glyphs use the 32px grid scaled to `s`.
        private static void DrawUndo(Canvas c, int s)
        {
            // k is 0.75 for the 24 px toolbar. Mathf.RoundToInt sends halves to the even integer:
            // 18 * 0.75 = 13.5 becomes 14, 20 * 0.75 = 15 and 8 * 0.75 = 6, so the shaft runs from
            // (15,14) to (6,14).
            float k = s / 32f;
            c.Line(Mathf.RoundToInt(20 * k), Mathf.RoundToInt(18 * k), Mathf.RoundToInt(8 * k), Mathf.RoundToInt(18 * k));
            c.Line(Mathf.RoundToInt(8 * k), Mathf.RoundToInt(18 * k), Mathf.RoundToInt(12 * k), Mathf.RoundToInt(12 * k));
            c.Line(Mathf.RoundToInt(8 * k), Mathf.RoundToInt(18 * k), Mathf.RoundToInt(12 * k), Mathf.RoundToInt(24 * k));
            // The arc runs from 210 to 330 degrees around (14,14) at radius 8, both scaled by k.
            // Its 16 stamps keep radius 1 unscaled, so the stroke stays 3 px wide at any size.
            for (int deg = 210; deg <= 330; deg += 8)
            {
                float a = deg * Mathf.Deg2Rad;
                c.Disc(Mathf.RoundToInt(14 * k + Mathf.Cos(a) * 8 * k), Mathf.RoundToInt(14 * k + Mathf.Sin(a) * 8 * k), 1);
            }
        }

        private static void DrawRedo(Canvas c, int s)
        {
            float k = s / 32f;
            c.Line(Mathf.RoundToInt(4 * k), Mathf.RoundToInt(18 * k), Mathf.RoundToInt(16 * k), Mathf.RoundToInt(18 * k));
            c.Line(Mathf.RoundToInt(16 * k), Mathf.RoundToInt(18 * k), Mathf.RoundToInt(12 * k), Mathf.RoundToInt(12 * k));
            c.Line(Mathf.RoundToInt(16 * k), Mathf.RoundToInt(18 * k), Mathf.RoundToInt(12 * k), Mathf.RoundToInt(24 * k));
            // Using 180 - deg flips the cosine's sign and keeps the sine, and the centre moves
            // from 14 to 10. Together with the arrow changing from 20→8 to 4→16, this makes the
            // glyph the undo glyph mirrored about x 12 of the 32 grid.
            for (int deg = 210; deg <= 330; deg += 8)
            {
                // mirror the undo arc
                float a = (180 - deg) * Mathf.Deg2Rad;
                c.Disc(Mathf.RoundToInt(10 * k + Mathf.Cos(a) * 8 * k), Mathf.RoundToInt(14 * k + Mathf.Sin(a) * 8 * k), 1);
            }
        }

        private static void DrawSave(Canvas c, int s)
        {
            float k = s / 32f;
            // Three outlines: the body, a strip along its y 6 edge, and an inner window. At k 0.75
            // the body spans (4,4) to (14,16), since 4.5 and 16.5 round to the even 4 and 16.
            c.Rect(Mathf.RoundToInt(6 * k), Mathf.RoundToInt(6 * k), Mathf.RoundToInt(18 * k), Mathf.RoundToInt(22 * k));
            c.Rect(Mathf.RoundToInt(8 * k), Mathf.RoundToInt(6 * k), Mathf.RoundToInt(16 * k), Mathf.RoundToInt(10 * k));
            c.Rect(Mathf.RoundToInt(9 * k), Mathf.RoundToInt(12 * k), Mathf.RoundToInt(15 * k), Mathf.RoundToInt(20 * k));
        }

        private static void DrawPlay(Canvas c, int s)
        {
            float k = s / 32f;
            // A closed triangle with a vertical left edge and its tip at (18,12) in the grid.
            c.Line(Mathf.RoundToInt(9 * k), Mathf.RoundToInt(7 * k), Mathf.RoundToInt(9 * k), Mathf.RoundToInt(17 * k));
            c.Line(Mathf.RoundToInt(9 * k), Mathf.RoundToInt(7 * k), Mathf.RoundToInt(18 * k), Mathf.RoundToInt(12 * k));
            c.Line(Mathf.RoundToInt(18 * k), Mathf.RoundToInt(12 * k), Mathf.RoundToInt(9 * k), Mathf.RoundToInt(17 * k));
        }

        private static void DrawCamera(Canvas c, int s)
        {
            float k = s / 32f;
            c.Rect(Mathf.RoundToInt(4 * k), Mathf.RoundToInt(9 * k), Mathf.RoundToInt(20 * k), Mathf.RoundToInt(17 * k));
            c.Line(Mathf.RoundToInt(20 * k), Mathf.RoundToInt(11 * k), Mathf.RoundToInt(24 * k), Mathf.RoundToInt(9 * k));
            c.Line(Mathf.RoundToInt(24 * k), Mathf.RoundToInt(9 * k), Mathf.RoundToInt(24 * k), Mathf.RoundToInt(17 * k));
            c.Line(Mathf.RoundToInt(24 * k), Mathf.RoundToInt(17 * k), Mathf.RoundToInt(20 * k), Mathf.RoundToInt(15 * k));
            // The disc radius is scaled too: 3 * 0.75 = 2.25 rounds to 2, and DrawDisc fills it
            // solid.
            c.Disc(Mathf.RoundToInt(12 * k), Mathf.RoundToInt(13 * k), Mathf.RoundToInt(3 * k));
        }

        private static void DrawSettings(Canvas c, int s)
        {
            float k = s / 32f;
            c.Disc(Mathf.RoundToInt(12 * k), Mathf.RoundToInt(12 * k), Mathf.RoundToInt(3 * k));
            // Eight spokes, one every 45 degrees, each running from radius 5k to 9k around the hub
            // at 12k. At 24 px that gives a radius-2 hub at (9,9) with spokes reaching 6.75 px
            // out.
            for (int deg = 0; deg < 360; deg += 45)
            {
                float a = deg * Mathf.Deg2Rad;
                int ix0 = Mathf.RoundToInt(12 * k + Mathf.Cos(a) * 5 * k);
                int iy0 = Mathf.RoundToInt(12 * k + Mathf.Sin(a) * 5 * k);
                int ix1 = Mathf.RoundToInt(12 * k + Mathf.Cos(a) * 9 * k);
                int iy1 = Mathf.RoundToInt(12 * k + Mathf.Sin(a) * 9 * k);
                c.Line(ix0, iy0, ix1, iy1);
            }
        }

        private static void DrawBack(Canvas c, int s)
        {
            float k = s / 32f;
            c.Line(Mathf.RoundToInt(14 * k), Mathf.RoundToInt(8 * k), Mathf.RoundToInt(8 * k), Mathf.RoundToInt(12 * k));
            c.Line(Mathf.RoundToInt(8 * k), Mathf.RoundToInt(12 * k), Mathf.RoundToInt(14 * k), Mathf.RoundToInt(16 * k));
            c.Line(Mathf.RoundToInt(8 * k), Mathf.RoundToInt(12 * k), Mathf.RoundToInt(20 * k), Mathf.RoundToInt(12 * k));
        }

        private static void DrawSearch(Canvas c, int s)
        {
            float k = s / 32f;
            Vector2 center = new Vector2(11 * k, 11 * k);
            // The lens ring has radius 5.5 grid units and is stamped every 6 degrees. At 45
            // degrees it reaches about (15,15), where the handle to (20,20) starts.
            for (int deg = 0; deg < 360; deg += 6)
            {
                float a = deg * Mathf.Deg2Rad;
                c.Disc(Mathf.RoundToInt(center.x + Mathf.Cos(a) * 5.5f * k), Mathf.RoundToInt(center.y + Mathf.Sin(a) * 5.5f * k), 1);
            }

            c.Line(Mathf.RoundToInt(15 * k), Mathf.RoundToInt(15 * k), Mathf.RoundToInt(20 * k), Mathf.RoundToInt(20 * k));
        }

        private static void DrawRefresh(Canvas c, int s)
        {
            float k = s / 32f;
            // An open arc from 40 to 300 degrees. The 300-degree end lies near (15,6) of the grid,
            // beside the two-segment arrowhead drawn after it.
            for (int deg = 40; deg <= 300; deg += 6)
            {
                float a = deg * Mathf.Deg2Rad;
                c.Disc(Mathf.RoundToInt(12 * k + Mathf.Cos(a) * 7 * k), Mathf.RoundToInt(12 * k + Mathf.Sin(a) * 7 * k), 1);
            }

            c.Line(Mathf.RoundToInt(18 * k), Mathf.RoundToInt(6 * k), Mathf.RoundToInt(22 * k), Mathf.RoundToInt(6 * k));
            c.Line(Mathf.RoundToInt(22 * k), Mathf.RoundToInt(6 * k), Mathf.RoundToInt(20 * k), Mathf.RoundToInt(10 * k));
        }

        private static void DrawFolderUp(Canvas c, int s)
        {
            float k = s / 32f;
            // The shaft runs from y 18 to y 8, with the head at the y 8 end. DrawFolderDown draws
            // the same shape with the head at y 18.
            c.Line(Mathf.RoundToInt(12 * k), Mathf.RoundToInt(18 * k), Mathf.RoundToInt(12 * k), Mathf.RoundToInt(8 * k));
            c.Line(Mathf.RoundToInt(12 * k), Mathf.RoundToInt(8 * k), Mathf.RoundToInt(8 * k), Mathf.RoundToInt(12 * k));
            c.Line(Mathf.RoundToInt(12 * k), Mathf.RoundToInt(8 * k), Mathf.RoundToInt(16 * k), Mathf.RoundToInt(12 * k));
        }

        private static void DrawFolderDown(Canvas c, int s)
        {
            float k = s / 32f;
            c.Line(Mathf.RoundToInt(12 * k), Mathf.RoundToInt(8 * k), Mathf.RoundToInt(12 * k), Mathf.RoundToInt(18 * k));
            c.Line(Mathf.RoundToInt(12 * k), Mathf.RoundToInt(18 * k), Mathf.RoundToInt(8 * k), Mathf.RoundToInt(14 * k));
            c.Line(Mathf.RoundToInt(12 * k), Mathf.RoundToInt(18 * k), Mathf.RoundToInt(16 * k), Mathf.RoundToInt(14 * k));
        }

        private static Texture2D NewTransparent(int width, int height)
        {
            // ARGB32 without mipmaps. Every pixel is set explicitly to clear white, so the
            // background is known before drawing starts.
            var tex = new Texture2D(width, height, TextureFormat.ARGB32, false);
            var clear = new Color(1f, 1f, 1f, 0f);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    tex.SetPixel(x, y, clear);
                }
            }

            // Bilinear filtering smooths the glyph when it is shown at another size. Clamp stops
            // filtering at one edge from sampling pixels of the opposite edge.
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            return tex;
        }

        private static void DrawLine(Texture2D tex, int x0, int y0, int x1, int y1, Color color)
        {
            // Bresenham, stamping a radius-1 disc at each step
            int dx = Mathf.Abs(x1 - x0);
            // All-direction integer Bresenham: err combines the x and y error terms (dy is
            // negative), and each step moves in x, y or both. Trace (0,0) to (3,1): dx 3, dy -1,
            // err 2, and the pixels visited are (0,0), (1,0), (2,1), (3,1).
            int sx = x0 < x1 ? 1 : -1;
            int dy = -Mathf.Abs(y1 - y0);
            int sy = y0 < y1 ? 1 : -1;
            int err = dx + dy;
            // The loop exits only on reaching the exact end point, which this stepping always
            // does, so both endpoints get stamped.
            for (;;)
            {
                // A radius-1 disc is a plus of five pixels, because only offsets with squared
                // distance up to 1 pass, so strokes come out about 3 px wide.
                DrawDisc(tex, x0, y0, 1, color);
                if (x0 == x1 && y0 == y1)
                {
                    break;
                }

                int e2 = 2 * err;
                // Both branches can fire in the same pass, which makes a diagonal step.
                if (e2 >= dy)
                {
                    err += dy;
                    x0 += sx;
                }

                if (e2 <= dx)
                {
                    err += dx;
                    y0 += sy;
                }
            }
        }

        private static void DrawDisc(Texture2D tex, int cx, int cy, int radius, Color color)
        {
            if (tex == null)
            {
                return;
            }

            // Scans the bounding square and keeps pixels whose squared distance is within radius
            // squared, so no square root is needed. Radius 0 sets only the centre pixel, and a
            // negative radius sets nothing.
            for (int y = cy - radius; y <= cy + radius; y++)
            {
                for (int x = cx - radius; x <= cx + radius; x++)
                {
                    // Pixels outside the texture are skipped rather than written, so glyphs may
                    // touch or cross the border. This clipping also covers DrawLine, which stamps
                    // through here.
                    if (x < 0 || y < 0 || x >= tex.width || y >= tex.height)
                    {
                        continue;
                    }

                    if ((x - cx) * (x - cx) + (y - cy) * (y - cy) > radius * radius)
                    {
                        continue;
                    }

                    tex.SetPixel(x, y, color);
                }
            }
        }
    }
}
