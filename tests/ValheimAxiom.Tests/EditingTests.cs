/*
 * Drives the editor through simulated clicks, keys and panel presses, then checks what it leaves
 * in the world: extruded copies, restored health, blueprint files written and read back, the
 * structural colour and number, world time and weather, and vegetation stamped or removed by the
 * brush. Each test starts from Game.StartEditor. Results are read from live objects or from their
 * ZDOs through Pieces and Saved, so positions are compared as the world save would write them.
 * Undo sends Ctrl+Y and waits two frames before the caller looks again.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using ValheimAxiom.Studio.Selection;
using Xunit;

namespace ValheimAxiom.Tests
{
    /// <summary>Editing jobs on a selection: extrude, repair, blueprints, structural preview, time and weather, vegetation brush.</summary>
    public class EditingTests
    {
        [Fact]
        public void ExtrudeCopiesTheSelectionAlongTheChosenDirections()
        {
            Game.StartEditor();
            // Clicks one metre above the wall's origin so the click lands on the wall and selects
            // it.
            Game.ClickAt(Game.Place("wood_wall", new Vector3(0f, 0f, 4f)).transform.position + Vector3.up);
            Game.Ui("Tool_Extrude");
            // Two presses set direction 0 to two copies and one press sets direction 2 to one
            // copy; E then runs the extrude.
            Game.Ui("ExtrudeCountPlus_0");
            Game.Ui("ExtrudeCountPlus_0");
            Game.Ui("ExtrudeCountPlus_2");
            Game.Key(KeyCode.E);
            // Two steps along +X and one along +Y of the 2 x 2 m wall: a 3 x 2 grid, saved in the walls' ZDOs.
            Assert.Equal(new[] { "(0.0, 0.0, 4.0)", "(0.0, 2.0, 4.0)", "(2.0, 0.0, 4.0)", "(2.0, 2.0, 4.0)", "(4.0, 0.0, 4.0)", "(4.0, 2.0, 4.0)" }, Saved("wood_wall"));
        }

        [Fact]
        public void RepairBringsTheSelectedPieceBackToFullHealth()
        {
            Game.StartEditor();
            GameObject wall = Game.Place("wood_wall", new Vector3(0f, 0f, 4f));
            ZDO zdo = wall.GetComponent<ZNetView>().GetZDO();
            wall.GetComponent<WearNTear>().Damage(60f);
            // 60 damage leaves 40 of 100; the 100 fallback would only be returned if no health
            // were stored.
            Assert.Equal(40f, zdo.GetFloat("health", 100f));
            Game.ClickAt(wall.transform.position + Vector3.up);
            Game.Ui("Repair to 100%");
            // The fallback here is 0, so reading 100 proves the repair wrote the value into the
            // ZDO.
            Assert.Equal(100f, zdo.GetFloat("health", 0f));
            Assert.Contains("Repair: 1 object component(s) at 100%.", EventSystem.ActiveTexts());
        }

        [Fact]
        public void SavingABlueprintWritesThePlanBuildFileAndItsPreview()
        {
            Game.StartEditor();
            Game.ClickAt(Game.Place("wood_wall", new Vector3(0f, 0f, 4f)).transform.position + Vector3.up);
            // Holding Left Alt adds the second wall to the selection instead of replacing the
            // first.
            Host.KeyDown(KeyCode.LeftAlt);
            Game.ClickAt(Game.Place("wood_wall", new Vector3(2f, 0f, 4f)).transform.position + Vector3.up);
            Host.KeyUp(KeyCode.LeftAlt);
            Game.Ui("Blueprint");
            Game.Ui("Create blueprint");
            Game.Ui("BlueprintNameInput");
            // Forty backspaces clear any default name in the field before Hut is typed.
            Assert.True(EventSystem.TypeText(new string('\b', 40) + "Hut"));
            Game.Ui("CreateBlueprintButton");
            Game.Key(KeyCode.Hash);
            // Positions relative to the centre of the walls' bounds (1, 1, 4).
            Assert.Equal(new[] { "#Name:Hut", "#Creator:Builder", "#Description:\"\"", "#Category:blueprints", "#SnapPoints", "0;0;0", "#Pieces",
                "wood_wall;;-1;-1;0;0;0;0;1;\"\";1;1;1", "wood_wall;;1;-1;0;0;0;0;1;\"\";1;1;1" }, File.ReadAllLines(Path.Combine(BlueprintFolder, "Hut.blueprint")));
            // A PNG stores width and height as big-endian 32-bit integers at bytes 16 and 20,
            // inside the IHDR chunk after the 8-byte signature; both must be 256.
            byte[] png = File.ReadAllBytes(Path.Combine(BlueprintFolder, "Hut.png"));
            Assert.Equal(new[] { 256, 256 }, new[] { BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)) });
            // A second save under the same name keeps the first.
            Game.Ui("CreateBlueprintButton");
            Game.Key(KeyCode.Hash);
            // Ordinal sorting fixes the expected order; the second save adds a _2 suffix, so all
            // four files exist.
            Assert.Equal(new[] { "Hut.blueprint", "Hut.png", "Hut_2.blueprint", "Hut_2.png" }, Directory.GetFiles(BlueprintFolder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void PlacingASavedBlueprintSpawnsItsPiecesAtTheCursor()
        {
            Game.StartEditor();
            Directory.CreateDirectory(BlueprintFolder);
            // Writes the blueprint by hand with CRLF line ends: a wall one metre left of the
            // centre and a floor one metre right.
            File.WriteAllText(Path.Combine(BlueprintFolder, "Hut.blueprint"), "#Name:Hut\r\n#Creator:Builder\r\n#Description:\"\"\r\n#Category:blueprints\r\n#SnapPoints\r\n0;0;0\r\n#Pieces\r\n"
                + "wood_wall;;-1;-1;0;0;0;0;1;\"\";1;1;1\r\nwood_floor;;1;-1;0;0;0;0;1;\"\";1;1;1\r\n");
            Game.Ui("Blueprint");
            Game.Ui("Blueprints");
            Game.Ui("▶");
            // The ghost's middle follows the cursor across the screen; Return turns it into the blueprint's pieces where it is shown.
            Transform ghost = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Single(t => t.name == "ValheimStudio_BlueprintGhost");
            // Merges all the ghost's renderer bounds and projects their centre to the screen, so
            // the ghost's movement can be compared with the cursor's.
            Func<Vector3> middle = () => Camera.main.WorldToScreenPoint(ghost.GetComponentsInChildren<Renderer>().Select(r => r.bounds).Aggregate((a, b) => { a.Encapsulate(b); return a; }).center);
            Vector3 ghostStart = middle(), cursorStart = Input.mousePosition;
            Game.ClickAt(new Vector3(3f, 0f, 6f));
            Vector3 moved = middle() - ghostStart, cursorMoved = Input.mousePosition - cursorStart;
            // Only screen x and y are compared, because z from WorldToScreenPoint is depth; the
            // tolerance is half a pixel.
            Assert.True(new Vector2(moved.x - cursorMoved.x, moved.y - cursorMoved.y).magnitude < 0.5f);
            // The ghost's root position when Return is pressed is the anchor that the pieces' file
            // offsets are added to.
            Vector3 shown = ghost.position;
            Assert.Empty(Saved("wood_wall"));
            Game.Key(KeyCode.Return);
            // The wall lands at the anchor plus (−1, 0, 0), its x offset in the file, and is
            // formatted with F1 like Saved.
            Assert.Equal(new[] { (shown + new Vector3(-1f, 0f, 0f)).ToString("F1") }, Saved("wood_wall"));
            Assert.Equal(new[] { (shown + new Vector3(1f, 0f, 0f)).ToString("F1") }, Saved("wood_floor"));
        }

        [Fact]
        public void StructuralPreviewColoursAndNumbersAPieceJustBuilt()
        {
            Game.StartEditor();
            Game.Ui("Tool_Build");
            Game.Ui("[ ] Browser window");
            Game.Ui("MaterialButton_3"); // Wood wall
            Game.ClickAt(new Vector3(3f, 0f, 4f)); // beside the player, who stands between the camera and the middle
            // Escape ends placement, so the next click selects the wall instead of building
            // another.
            Game.Key(KeyCode.Escape);
            Game.Ui("Structural integrity >");
            GameObject wall = Pieces("wood_wall").Single();
            Game.ClickAt(wall.transform.position + Vector3.up);
            // Thirty frames give the preview time to recolour and label the wall before the
            // checks.
            Game.Frames(30);
            // On the ground: full support (blue), about seven more walls fit on top before support runs out.
            Assert.Equal(new Color(0.25f, 0.65f, 1f), wall.GetComponentInChildren<Renderer>().materials[0].GetColor(Shader.PropertyToID("_Color")));
            Assert.Contains("~7", EventSystem.ActiveTexts());
        }

        [Fact]
        public void WorldTimeAndWeatherFollowTheInspectorControls()
        {
            Game.StartEditor();
            Game.Ui("Play world");
            // While the world plays, 120 frames advance the day fraction; after Pause world it
            // stays exactly equal.
            float start = EnvMan.instance.GetDayFraction();
            Game.Frames(120);
            Assert.True(EnvMan.instance.GetDayFraction() > start);
            Game.Ui("Pause world");
            float paused = EnvMan.instance.GetDayFraction();
            Game.Frames(120);
            Assert.Equal(paused, EnvMan.instance.GetDayFraction());
            Game.Ui("Fix time");
            Game.Ui("Day");
            // Day fixes the fraction at 0.5, which the inspector shows as 12:00.
            Assert.Equal(0.5f, EnvMan.instance.GetDayFraction());
            Assert.Contains("ON 12:00", EventSystem.ActiveTexts());
            Game.Ui("EditorWeatherRain");
            Assert.Equal("Rain", EnvMan.instance.GetCurrentEnvironment());
            Game.Ui("EditorWeatherClear");
            Assert.Equal("Clear", EnvMan.instance.GetCurrentEnvironment());
            // Applied through the game's console: without one, no weather is forced.
            UnityEngine.Object.DestroyImmediate(Terminal.instance);
            Game.Ui("EditorWeatherRain");
            // With the console gone, the environment stays Clear and the weather label falls back
            // to Auto.
            Assert.Equal(("Clear", "Auto"), (EnvMan.instance.GetCurrentEnvironment(), StudioSelectionHover.EditorWeatherLabel));
        }

        [Fact]
        public void VegetationBrushStampsTheChosenSpeciesInItsRadiusUndoably()
        {
            Game.StartEditor();
            Game.Ui("Tool_Vegetation");
            Game.Ui("Multi-select / brush >");
            Game.Ui("MaterialButton_0");
            Game.ClickAt(new Vector3(0f, 0f, 2f));
            // Radius 8 m at 6 per 100 m²: 12 beeches around the cursor, besides the world's two.
            GameObject[] stamped = Pieces("Beech").Where(b => b.transform.position.x < 15f && b.transform.position.x > -15f).ToArray();
            Assert.Equal(12, stamped.Length);
            Assert.All(stamped, b => Assert.True(Vector3.Distance(b.transform.position, new Vector3(0f, 0f, 2f)) <= 8f));
            Undo();
            // One undo leaves only the two world beeches, so all twelve stamps are undone
            // together.
            Assert.Equal(2, Saved("Beech").Length);
        }

        [Fact]
        public void DeleteBrushRemovesWorldObjectsButKeepsPiecesUndoably()
        {
            Game.StartEditor();
            // The wall sits 3 m from the beech at (20, 0, 20), inside the brush, to show that
            // pieces are not deleted.
            Game.Place("wood_wall", new Vector3(17f, 0f, 20f));
            Game.Ui("Tool_Vegetation");
            Game.Ui("Multi-select / brush >");
            // Pressing the button that reads OFF turns deletion of world objects on.
            Game.Ui("Delete world objects: OFF");
            // A brush centred 1 m from the beech at x 20 removes it; the beech at x −22 is out of
            // reach.
            Game.ClickAt(new Vector3(19f, 0f, 20f));
            Assert.Equal(new[] { "(-22.0, 0.0, 18.0)" }, Saved("Beech"));
            Assert.Single(Saved("wood_wall"));
            Undo();
            // Undo brings the removed beech back at its original ZDO position.
            Assert.Equal(new[] { "(-22.0, 0.0, 18.0)", "(20.0, 0.0, 20.0)" }, Saved("Beech"));
        }

        /// <summary>
        /// Folder under the game root's BepInEx config where blueprints are both saved and read.
        /// </summary>
        private static string BlueprintFolder => Path.Combine(Game.Root, "BepInEx", "config", "PlanBuild", "blueprints");


        /// <summary>
        /// Ctrl+Y serves as undo; the two frames let removed or restored objects settle before
        /// callers search the scene.
        /// </summary>
        private static void Undo()
        {
            Host.KeyDown(KeyCode.LeftControl);
            Game.Key(KeyCode.Y);
            Host.KeyUp(KeyCode.LeftControl);
            Game.Frames(2);
        }

        // The live networked objects made from the prefab.
        private static IEnumerable<GameObject> Pieces(string prefab)
        {
            // Skips views without a valid ZDO before reading its prefab hash, and matches the
            // prefab's name, so instance names with suffixes still count. Evaluation is lazy, so
            // every enumeration searches the scene again.
            return UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .Where(v => v.IsValid() && ZNetScene.instance.GetPrefab(v.GetZDO().GetPrefab()).name == prefab).Select(v => v.gameObject);
        }

        // Their positions as the ZDOs keep them (what the world save writes), sorted.
        private static string[] Saved(string prefab)
        {
            // Ordinal order of the F1 strings gives a fixed sequence: "(-22.0, …)" comes before
            // "(20.0, …)" because '-' sorts before digits.
            return Pieces(prefab).Select(p => p.GetComponent<ZNetView>().GetZDO().GetPosition().ToString("F1")).OrderBy(s => s, StringComparer.Ordinal).ToArray();
        }
    }
}
