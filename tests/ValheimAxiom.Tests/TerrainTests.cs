/*
 * Drives the Studio's terrain tool with clicks, the wheel and typed values, then checks ground
 * heights, paint masks and the grid at chosen points. OpenTerrainTool starts the editor and picks
 * a mode, and Stroke clicks the ground at (x, z) by aiming at the terrain's current height there.
 * Heights and Label read the outcome, with heights rounded to millimetres so equality checks are
 * exact. Panel values are entered by clicking a field and typing over it, and settings persist
 * across strokes within a test until changed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace ValheimAxiom.Tests
{
    public class TerrainTests
    {
        [Fact]
        public void RaiseAndLowerFollowStrengthAndFineControl()
        {
            OpenTerrainTool("Rise");
            Type("TerrainRiseValue", "3");
            Stroke(0f, 0f);
            // With strength 3 and the default radius, the point 7 m out rises fully and the point
            // 9 m out stays at 0.
            Assert.Equal(new[] { 3f, 3f, 0f }, Heights(0f, 0f, 0f, 7f, 0f, 9f));

            Game.Ui("Fine work / building view >");
            // Fine steps scale the strength to a tenth, so the next stroke adds 0.3 to reach 3.3.
            Game.Ui("Fine steps (1/10): OFF");
            Stroke(0f, 0f);
            Assert.Equal(3.3f, Height(0f, 0f), 3);

            Game.Ui("< Back to terrain");
            Game.Ui("Lower");
            Stroke(0f, 0f);
            // Lower with fine steps still on takes 0.1 off, from 3.3 to 3.2.
            Assert.Equal(3.2f, Height(0f, 0f), 3);
        }

        [Fact]
        public void SmoothAndFlattenLevelTheGround()
        {
            OpenTerrainTool("Rise");
            Type("TerrainRiseValue", "2");
            Type("TerrainRadiusValue", "2");
            Stroke(0f, 0f);
            // With radius 2, the point 3 m away stays flat.
            Assert.Equal(new[] { 2f, 0f }, Heights(0f, 0f, 0f, 3f));

            Game.Ui("Smooth");
            Type("TerrainRadiusValue", "5");
            Stroke(0f, 0f);
            // The hill's rim comes down and the ground beside it goes up.
            Assert.InRange(Height(0f, 2f), 0.1f, 1.9f);
            Assert.InRange(Height(0f, 3f), 0.01f, 1.9f);

            // Flatten to the height sampled where the stroke starts: the flat ground beside the hill.
            Game.Ui("Flatten");
            // The flatten stroke starts on flat ground at x 4. With radius 5 still set, it levels
            // the hill back to 0.
            Stroke(4f, 0f);
            Assert.Equal(new[] { 0f, 0f }, Heights(0f, 0f, 0f, 3f));

            Game.Ui("Fine work / building view >");
            Game.Ui("Flatten: height at the first click");
            Type("FlattenHeight", "2.5");
            Game.Ui("< Back to terrain");
            Stroke(0f, 0f);
            // Now flattening uses the typed height 2.5 instead of the sampled one. The point 4 m
            // out lies inside the radius of 5 and the point 6 m out does not.
            Assert.Equal(new[] { 2.5f, 2.5f, 0f }, Heights(0f, 0f, 0f, 4f, 0f, 6f));
        }

        [Fact]
        public void RaisingStopsEightMetresUpAndLeavesHigherGroundAsItIs()
        {
            OpenTerrainTool("Flatten");
            Game.Ui("Fine work / building view >");
            Game.Ui("Flatten: height at the first click");
            Type("FlattenHeight", "12");
            Game.Ui("< Back to terrain");
            Type("TerrainRadiusValue", "4");
            // Levels a plateau of radius 4 at 12 m around z 24.
            Stroke(0f, 24f);

            Game.Ui("Rise");
            Type("TerrainRadiusValue", "8");
            Type("TerrainRiseValue", "25");
            // The typed 25 is shown as 20.0 m, so strength stops there.
            Assert.Equal("20.0 m", Label("TerrainRiseValue"));
            Stroke(0f, 14f);
            // The centre rises only to 8 m. At z 21, within the brush and on the plateau, the
            // ground stays at 12 instead of moving.
            Assert.Equal(new[] { 8f, 12f, 12f }, Heights(0f, 14f, 0f, 21f, 0f, 24f));
        }

        [Fact]
        public void DigLandsWhereTheButtonIsReleasedWithItsDepth()
        {
            OpenTerrainTool("Dig");
            Game.Mouse(Camera.main.WorldToScreenPoint(Vector3.zero));
            Wheel(-4f, ctrl: true);
            // Four notches down with Ctrl held bring the depth field to 1.0 m.
            Assert.Equal("1.0 m", Label("TerrainDigValue_Tiefe (m)"));

            // Pressed at the origin, dragged and released 20 m further: the circle is dug there.
            Game.Mouse(Camera.main.WorldToScreenPoint(Vector3.zero));
            Host.MouseButton(0, true); Game.Frames(1);
            Game.Mouse(Camera.main.WorldToScreenPoint(new Vector3(0f, 0f, 20f)));
            Host.MouseButton(0, false); Game.Frames(2);
            // The origin and the point 10 m beside the release stay at 0, while the release point
            // and 6 m from it are dug 1 m.
            Assert.Equal(new[] { 0f, -1f, -1f, 0f }, Heights(0f, 0f, 0f, 20f, 6f, 20f, 10f, 20f));

            // A square of 4 m side; a depth of 2 m still digs 1.5 m at once.
            Game.Ui("Square");
            Game.Mouse(Camera.main.WorldToScreenPoint(new Vector3(-10f, 0f, 0f)));
            Wheel(-4f);
            Wheel(4f, ctrl: true);
            // The wheel alone sets the side to 4.0 m, and with Ctrl it sets the depth to 2.0 m.
            Assert.Equal(new[] { "4.0 m", "2.0 m" }, new[] { Label("TerrainDigValue_Seitenlänge (m)"), Label("TerrainDigValue_Tiefe (m)") });
            Stroke(-10f, 0f);
            // The centre of the square drops only 1.5 m. Points 3 m off along either axis lie
            // beyond the 2 m half side and stay at 0.
            Assert.Equal(new[] { -1.5f, 0f, 0f }, Heights(-10f, 0f, -13f, 0f, -10f, 3f));
        }

        [Fact]
        public void SurfacePaintingChangesThePaintMaskOnly()
        {
            OpenTerrainTool(null);
            Game.Ui("Ground cover & grass >");
            Heightmap map = Heightmap.FindHeightmap(Vector3.zero);
            map.WorldToVertex(Vector3.zero, out int x, out int z);
            var steps = new (string, Color)[]
            {
                ("Remove grass", Heightmap.m_paintMaskDirt), ("Restore grass", Heightmap.m_paintMaskNothing),
                ("Paved stone", Heightmap.m_paintMaskPaved), ("Natural ground", Heightmap.m_paintMaskNothing),
                ("Cultivated ground", Heightmap.m_paintMaskCultivated), ("Dirt path", Heightmap.m_paintMaskDirt)
            };
            // Each surface entry is applied at the origin in turn, and its mask at that vertex
            // replaces the previous one.
            foreach ((string label, Color mask) in steps)
            {
                Game.Ui(label);
                Stroke(0f, 0f);
                Assert.Equal(mask, map.GetPaintMask(x, z));
            }
            // A vertex 10 steps away keeps no paint, and the heights show that painting left the
            // ground where it was.
            Assert.Equal(Heightmap.m_paintMaskNothing, map.GetPaintMask(x + 10, z));
            Assert.Equal(new[] { 0f, 0f }, Heights(0f, 0f, 5f, 5f));
        }

        [Fact]
        public void TheWheelSetsRadiusAndStrengthAndTheShapeDecidesTheCorners()
        {
            OpenTerrainTool("Rise");
            Game.Mouse(Camera.main.WorldToScreenPoint(Vector3.zero));
            Wheel(-4f);
            Wheel(4f, ctrl: true);
            // The wheel alone sets the radius and with Ctrl it sets the strength, as in the dig
            // test.
            Assert.Equal(new[] { "4.0 m", "2.0 m" }, new[] { Label("TerrainRadiusValue"), Label("TerrainRiseValue") });

            Stroke(0f, 20f);
            // (3, 23) lies about 4.24 m from the centre, beyond the 4 m radius of the circle, so
            // it stays at 0.
            Assert.Equal(new[] { 2f, 0f }, Heights(0f, 23f, 3f, 23f));
            Game.Ui("Square");
            Stroke(0f, 0f);
            // The square has a 4 m half side, so its corner area at (3, 3) rises 2 while (5, 0)
            // lies outside.
            Assert.Equal(new[] { 2f, 2f, 0f }, Heights(0f, 3f, 3f, 3f, 5f, 0f));
        }

        [Fact]
        public void TheGridFollowsTheCursorWithItsCellSizeAndExtent()
        {
            OpenTerrainTool(null);
            Game.Mouse(Camera.main.WorldToScreenPoint(Vector3.zero));
            // With default settings the grid has 2 m cells, reaches 24 m each way, and is centred
            // on the cursor at x 0.
            AssertGrid(2f, 24f, 0f);

            Game.Ui("Grid settings");
            Slider[] sliders = GameObject.Find("TerrainGridSettingsContext").GetComponentsInChildren<Slider>();
            // A click on the centre of each slider sets the cell size and the extent, which the
            // labels show as 4.5 m and 40 m.
            ClickCentre(sliders[0].gameObject);
            ClickCentre(sliders[1].gameObject);
            Assert.Equal(new[] { "4.5 m", "40 m" }, new[] { Label("TerrainGridCellSizeValue"), Label("TerrainGridExtentValue") });

            Game.Mouse(Camera.main.WorldToScreenPoint(new Vector3(-10f, 0f, 20f)));
            // The grid moves with the cursor to x -10.
            AssertGrid(4.5f, 40f, -10f);
        }

        [Fact]
        public void AStrokeIsOneStepOfTheEditorsUndo()
        {
            // Held, the brush applies again after the stroke interval, where the cursor's ray now meets the raised ground.
            OpenTerrainTool("Rise");
            // Held for 12 frames, the stroke raises z 20, then z 10, as one stroke. A separate
            // click then raises the origin.
            Stroke(0f, 20f, holdFrames: 12);
            Stroke(0f, 0f);
            Assert.Equal(new[] { 1f, 1f, 1f }, Heights(0f, 20f, 0f, 10f, 0f, 0f));

            // The Studio's default bindings: Undo = Ctrl+Y, Redo = Ctrl+Z.
            Chord(KeyCode.Y);
            // Ctrl+Y undoes only the last stroke, at the origin.
            Assert.Equal(new[] { 1f, 1f, 0f }, Heights(0f, 20f, 0f, 10f, 0f, 0f));
            Game.Ui("Edit");
            Game.Ui("Undo");
            // One menu Undo takes back both points of the held stroke, so a held stroke is a
            // single undo step.
            Assert.Equal(new[] { 0f, 0f, 0f }, Heights(0f, 20f, 0f, 10f, 0f, 0f));

            Game.Ui("Edit");
            Game.Ui("Redo");
            Chord(KeyCode.Z);
            // The menu Redo and then Ctrl+Z restore both strokes.
            Assert.Equal(new[] { 1f, 1f, 1f }, Heights(0f, 20f, 0f, 10f, 0f, 0f));
        }

        // The grid's lines along z: cell apart, on multiples of the cell, reaching the extent around x on both sides.
        private static void AssertGrid(float cell, float extent, float x)
        {
            GameObject grid = GameObject.Find("ValheimStudio_TerrainGrid");
            Assert.True(grid != null && grid.activeInHierarchy);
            // Lines longer in z than in x run along z, and their bounds' centres give the columns'
            // x, sorted.
            List<float> columns = grid.GetComponentsInChildren<LineRenderer>().Where(l => l.positionCount > 0)
                .Select(l => l.bounds).Where(b => b.size.z > b.size.x).Select(b => b.center.x).OrderBy(v => v).ToList();
            for (int i = 1; i < columns.Count; i++) Assert.Equal(cell, columns[i] - columns[i - 1], 3);
            // The first column must sit on a multiple of the cell.
            Assert.Equal(0f, Mathf.Abs(Mathf.Round(columns[0] / cell) * cell - columns[0]), 3);
            // For example, with cell 2, extent 24 and x 0, the first column must lie between -26
            // and -24 and the last between 24 and 26.
            Assert.InRange(columns[0], x - extent - cell, x - extent);
            Assert.InRange(columns[columns.Count - 1], x + extent, x + extent + cell);
        }

        private static void ClickCentre(GameObject ui)
        {
            Vector3[] c = new Vector3[4];
            ((RectTransform)ui.transform).GetWorldCorners(c);
            // GetWorldCorners returns bottom-left first and top-right third, so their mean is the
            // element's centre.
            Game.Mouse((c[0] + c[2]) * 0.5f);
            Host.MouseButton(0, true); Game.Frames(1);
            Host.MouseButton(0, false); Game.Frames(2);
        }

        private static void Wheel(float delta, bool ctrl = false)
        {
            if (ctrl) Host.KeyDown(KeyCode.LeftControl);
            Host.Scroll(delta); Game.Frames(1);
            // Ctrl is released before the extra frame.
            if (ctrl) Host.KeyUp(KeyCode.LeftControl);
            Game.Frames(1);
        }

        private static void Chord(KeyCode key)
        {
            Host.KeyDown(KeyCode.LeftControl);
            Game.Key(key);
            Host.KeyUp(KeyCode.LeftControl);
            Game.Frames(1);
        }

        private static string Label(string name) { return GameObject.Find(name).GetComponent<Text>().text; }

        private static void OpenTerrainTool(string mode)
        {
            Game.StartEditor();
            Game.Ui("Tool_Terrain");
            // A null mode leaves the tool in the mode it opens with.
            if (mode != null) Game.Ui(mode);
        }

        // A click of the left mouse button on the ground at (x, z), held for the given frames.
        private static void Stroke(float x, float z, int holdFrames = 1)
        {
            // The target uses the ground's current height, so the cursor's ray meets the ground at
            // (x, z) even where it has been raised.
            Game.Mouse(Camera.main.WorldToScreenPoint(new Vector3(x, Height(x, z), z)));
            Host.MouseButton(0, true); Game.Frames(holdFrames);
            Host.MouseButton(0, false); Game.Frames(2);
        }

        // Clicks an editable value and types a new one over it.
        private static void Type(string name, string value)
        {
            Game.Ui(name);
            // Six backspaces erase up to six characters of the old value, and the newline commits
            // the new one.
            Assert.True(EventSystem.TypeText("\b\b\b\b\b\b" + value + "\n"));
            Game.Frames(2);
        }

        private static float Height(float x, float z) { return StandInWorld.TerrainHeight(x, z); }

        // Heights at (x, z) pairs, rounded to millimetres.
        private static float[] Heights(params float[] xz)
        {
            float[] h = new float[xz.Length / 2];
            // Rounding to millimetres lets exact comparisons such as 3.3 hold.
            for (int i = 0; i < h.Length; i++) h[i] = Mathf.Round(Height(xz[2 * i], xz[2 * i + 1]) * 1000f) / 1000f;
            return h;
        }
    }
}
