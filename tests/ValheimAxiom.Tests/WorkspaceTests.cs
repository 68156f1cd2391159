/*
 * Drives the studio editor end to end through simulated mouse, key and text input, and checks the
 * resulting dock layout, tool state, placed pieces and blueprint files on disk. Each test starts
 * the editor, then mixes named UI clicks, key presses and typed text with frame steps, and reads
 * results back through the private helpers at the bottom. Those helpers find active RectTransforms
 * by a slash-separated name path and turn their corners into rectangles, so the layout checks
 * compare pixel positions. The blueprint tests write to and read from a folder under the BepInEx
 * config path, so they depend on the file format and names the editor produces.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimAxiom.Core;
using ValheimAxiom.Studio.Selection;
using ValheimAxiom.Studio.Terrain;
using ValheimAxiom.UI.Studio;
using Xunit;

namespace ValheimAxiom.Tests
{
    /// <summary>The workspace UI: docks, tool switching, build browser, inspector, blueprint dialog and library.</summary>
    public class WorkspaceTests
    {
        [Fact]
        public void TheWorkspaceOpensWithItsDocksWhichResizeByTheirHandlesAndToggleFromTheViewMenu()
        {
            Game.StartEditor();
            Assert.Superset(new HashSet<string> { "Edit", "View", "TOOLS", "INSPECTOR", "Studio runtime active | RShift to exit | ESC pause" }, new HashSet<string>(EventSystem.ActiveTexts()));
            Rect tools = ScreenRect("Tools"), inspector = ScreenRect("Inspector");
            // Both handles are dragged by 100 pixels: the right handle moves right and the left
            // handle moves left, so each dock should grow by exactly that amount, checked to one
            // decimal place.
            Drag(ScreenRect("DockResizeRight").center, 100f);
            Drag(ScreenRect("DockResizeLeft").center, -100f);
            Assert.Equal(tools.width + 100f, ScreenRect("Tools").width, 1);
            Assert.Equal(inspector.width + 100f, ScreenRect("Inspector").width, 1);
            // The viewport must then start at the tools dock's right edge and end 20 pixels before
            // the inspector's left edge, so resizing a dock reflows the viewport too.
            Assert.Equal(new Vector2(ScreenRect("Tools").xMax, ScreenRect("Inspector").xMin - 20f), new Vector2(ScreenRect("ViewportFrame").xMin, ScreenRect("ViewportFrame").xMax));

            Game.Ui("View");
            Game.Ui("Tools on/off");
            Game.Ui("View");
            Game.Ui("Inspector on/off");
            Assert.Null(Find("Tools"));
            Assert.Null(Find("Inspector"));
            // With both docks hidden, the viewport fills the whole fixed frame in both directions.
            Assert.Equal(Rect.MinMaxRect(10f, 46f, 1910f, 1016f), ScreenRect("ViewportFrame"));

            // The bottom browser follows the View toggle while the build tool shows it.
            Game.Ui("View");
            // The tools dock is turned back on before the build tool is chosen from it.
            Game.Ui("Tools on/off");
            Game.Ui("Tool_Build");
            Game.Ui("[ ] Browser window");
            // With the browser showing, the viewport's bottom edge rises from 46 to 306, so the
            // browser takes 260 pixels; hiding it from the View menu restores 46.
            Assert.Equal(306f, ScreenRect("ViewportFrame").yMin, 1);
            Game.Ui("View");
            Game.Ui("Browser on/off");
            Assert.Null(Find("MaterialBrowser"));
            Assert.Equal(46f, ScreenRect("ViewportFrame").yMin, 1);
        }

        [Fact]
        public void ToolsSwitchFromTheDockAndTheirShortcutsAndBackspaceStepsBack()
        {
            Game.StartEditor();
            ClickUi("Tool_Move");
            // Choosing a tool changes the dock title and the tool mode together; Backspace returns
            // to the TOOLS overview in select mode.
            Assert.Equal(("MOVE", StudioSelectionHover.StudioToolMode.Move), (DockTitle(), StudioSelectionHover.ToolMode));
            Game.Key(KeyCode.Backspace);
            Assert.Equal(("TOOLS", StudioSelectionHover.StudioToolMode.Select), (DockTitle(), StudioSelectionHover.ToolMode));
            Game.Key(KeyCode.M);
            Assert.Equal("MOVE", DockTitle());
            Game.Key(KeyCode.Backspace);
            Game.Key(KeyCode.B);
            Assert.Equal("BUILD", DockTitle());
            // Pressing B a second time toggles the build tool off rather than reopening it.
            Game.Key(KeyCode.B);
            Assert.Equal("TOOLS", DockTitle());

            ClickUi("Tool_Extrude");
            Assert.Equal(("EXTRUDE", true), (DockTitle(), StudioSelectionHover.ExtrudeToolActive));
            Game.Key(KeyCode.Backspace);
            Assert.False(StudioSelectionHover.ExtrudeToolActive);
            ClickUi("Tool_Terrain");
            Assert.Equal(("TERRAIN", true), (DockTitle(), StudioTerrainEditor.Instance.IsActive));
            Game.Key(KeyCode.Backspace);
            Assert.Equal(("TOOLS", false), (DockTitle(), StudioTerrainEditor.Instance.IsActive));
            ClickUi("Tool_Vegetation");
            Assert.Equal("VEGETATION", DockTitle());
            Assert.Contains("VEGETATION-BROWSER", EventSystem.ActiveTexts());
            Game.Key(KeyCode.Backspace);
            // The explicit select tool is titled SELECT even though the overview also runs in
            // select mode, so only the title tells them apart.
            ClickUi("Tool_Select");
            Assert.Equal("SELECT", DockTitle());
            Game.Key(KeyCode.Backspace);
            Assert.Equal("TOOLS", DockTitle());
        }

        [Fact]
        public void TheBuildBrowserFiltersByTabSearchAndSubTabAndATileStartsPlacement()
        {
            Game.StartEditor();
            Game.Ui("Tool_Build");
            Game.Ui("[ ] Browser window");
            // The expected order is the browser's own order, not alphabetical, and the test relies
            // on it.
            Assert.Equal(new[] { "Wood beam", "Wood pole", "Wood floor", "Wood wall" }, Tiles());
            ClickUi("SearchBox");
            Assert.True(EventSystem.TypeText("pole"));
            // One frame lets the search filter rebuild the tiles before they are read.
            Game.Frames(1);
            Assert.Equal(new[] { "Wood pole" }, Tiles());
            // After filtering, tile 0 is the pole, so clicking the ground places a wood_pole.
            ClickUi("MaterialButton_0");
            Game.ClickAt(new Vector3(2f, 0f, 4f));
            Assert.Equal(new[] { "wood_pole" }, Pieces());

            Game.Key(KeyCode.Escape);
            ClickUi("SearchBox");
            // The search must no longer narrow the list to poles, because the Walls sub-tab then
            // expects the wall.
            EventSystem.TypeText("\b");
            Game.Frames(1);
            Game.Ui("Walls");
            Assert.Equal(new[] { "Wood wall" }, Tiles());
            Game.Ui("◈ Stone");
            Assert.Equal(new[] { "Stone floor", "Stone wall" }, Tiles());
        }

        [Fact]
        public void LockedPiecesStayOutOfTheBrowserUntilShown()
        {
            Game.StartEditor();
            // Reflection reaches the player's private set of known recipes; removing the wall's
            // key makes that piece locked for this test only.
            HashSet<string> known = (HashSet<string>)typeof(Player).GetField("m_knownRecipes", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Player.m_localPlayer);
            known.Remove("$piece_woodwall");
            Game.Ui("Tool_Build");
            Game.Ui("[ ] Browser window");
            Assert.Equal(new[] { "Wood beam", "Wood pole", "Wood floor" }, Tiles());
            // The checkbox label flips from ☐ to ☑ and the locked wall comes back at the end of
            // the list.
            Game.Ui("☐ Show locked pieces");
            Assert.Equal(new[] { "Wood beam", "Wood pole", "Wood floor", "Wood wall" }, Tiles());
            Assert.Contains("☑ Show locked pieces", EventSystem.ActiveTexts());
        }

        [Fact]
        public void TheInspectorShowsTheSelectionDeletesItAndSetsUndoStepsAndQuickSave()
        {
            Game.StartEditor();
            GameObject wall = Game.Place("wood_wall", new Vector3(2f, 0f, 4f));
            // The wall is damaged first so the repair step below has something to restore.
            wall.GetComponent<WearNTear>().Damage(60f);
            Game.ClickAt(wall.transform.position + Vector3.up);
            Game.Frames(10);
            // Standing on the ground: full support.
            Assert.Equal(("#1  wood_wall", "2, 0, 4", "100% / anchored"), (Text("SelectedName"), Text("PropValue_Position"), Text("PropValue_Integrity")));
            ClickUi("Tool_Select");
            Game.Ui("SelectRepairSelection");
            // Repair writes full health back to the wall's network data; reading with a default of
            // 0 makes a missing value fail the check.
            Assert.Equal(100f, wall.GetComponent<ZNetView>().GetZDO().GetFloat("health", 0f));

            Game.Ui("UndoHistoryValue");
            // The trailing newline submits the field, and one frame lets the limit apply before it
            // is read.
            Assert.True(EventSystem.TypeText("25\n"));
            Game.Frames(1);
            Assert.Equal((25, "25 / 100"), (StudioSelectionHover.UndoHistoryLimit, Text("UndoHistoryValue")));
            // One step of the › control moves the quick-save interval to 10 minutes.
            Game.Ui("›");
            Assert.Equal((10, "Every 10 min"), (WorkspaceCanvasModule.EditorQuickSaveIntervalMinutes, Text("QuickSaveInterval/Label")));
            Game.Ui("Open camera controls");
            Assert.Contains("Mouse wheel zoom", EventSystem.ActiveTexts());

            Game.Ui("DeleteSelection");
            Game.Frames(10);
            // Ten frames give the deletion time to reach the scene before pieces are counted and
            // the inspector is read.
            Assert.Empty(Pieces());
            Assert.Equal("Nothing selected", Text("SelectedName"));
        }

        [Fact]
        public void TheStartSettingReopensTheLastMenuOrTheMainMenu()
        {
            Game.StartEditor();
            Game.Ui("Settings");
            Game.Ui("At start: main menu");
            Game.Ui("Tool_Build");
            // Two Right Shift presses leave the editor and enter it again, which is when the start
            // setting takes effect.
            Game.Key(KeyCode.RightShift);
            Game.Key(KeyCode.RightShift);
            Assert.Equal("BUILD", DockTitle());

            Game.Ui("At start: last opened menu");
            Game.Key(KeyCode.RightShift);
            Game.Key(KeyCode.RightShift);
            // After the second setting the same leave and re-entry brings back the TOOLS overview
            // instead of the build tool.
            Assert.Equal("TOOLS", DockTitle());
        }

        [Fact]
        public void TheCreateDialogSavesIntoTheChosenFolderWithItsOptionsThroughTheWhiteRoom()
        {
            Game.StartEditor();
            Game.ClickAt(Game.Place("wood_wall", new Vector3(0f, 0f, 4f)).transform.position + Vector3.up);
            // Holding Left Alt while clicking adds the second wall to the selection instead of
            // replacing the first.
            Host.KeyDown(KeyCode.LeftAlt);
            Game.ClickAt(Game.Place("wood_wall", new Vector3(2f, 0f, 4f)).transform.position + Vector3.up);
            Host.KeyUp(KeyCode.LeftAlt);
            Game.Ui("Tool_Blueprint erstellen");
            string folder = Path.Combine(BlueprintFolder, "Walls");
            Game.Ui("BlueprintFolderInput");
            // The newline commits the typed folder path, which also becomes the blueprint's
            // category.
            EventSystem.TypeText(folder + "\n");
            Game.Ui("Origin at center");
            Game.Ui("Create blueprint from selection");
            // While the blueprint is being captured the editor's Edit menu is hidden; it must
            // return after saving.
            Assert.DoesNotContain("Edit", EventSystem.ActiveTexts());
            Game.Ui("BlueprintCreateDialogNameInput");
            EventSystem.TypeText("Pair");
            Game.Ui("Save (#)");

            // Without the centre the pieces keep their world positions; the category is the folder.
            Assert.Equal(new[] { "#Name:Pair", "#Creator:Builder", "#Description:\"\"", "#Category:Walls", "#SnapPoints", "0;0;0", "#Pieces",
                "wood_wall;;0;0;4;0;0;0;1;\"\";1;1;1", "wood_wall;;2;0;4;0;0;0;1;\"\";1;1;1" }, File.ReadAllLines(Path.Combine(folder, "Pair.blueprint")));
            // A PNG thumbnail with the same base name is saved next to the blueprint.
            Assert.True(File.Exists(Path.Combine(folder, "Pair.png")));
            Assert.Contains("Blueprint saved: 2 object(s) → " + Path.Combine(folder, "Pair.blueprint"), EventSystem.ActiveTexts());
            Assert.Contains("Edit", EventSystem.ActiveTexts());
            // The create panel lists what it saved, and its own card shows the one clicked.
            Assert.Contains("□ Pair", EventSystem.ActiveTexts());
            Game.Ui("□ Pair");
            Assert.Equal("Pair", Text("BlueprintPreviewTitle"));
        }

        [Fact]
        public void TheLibraryShowsRenamesDeletesAndOpensFolders()
        {
            Game.StartEditor();
            Directory.CreateDirectory(BlueprintFolder);
            // A two-piece blueprint is written directly with CRLF line endings, so the library
            // must read a file it did not create.
            File.WriteAllText(Path.Combine(BlueprintFolder, "Hut.blueprint"), "#Name:Hut\r\n#Creator:Builder\r\n#Description:\"\"\r\n#Category:blueprints\r\n#SnapPoints\r\n0;0;0\r\n#Pieces\r\n"
                + "wood_wall;;-1;-1;0;0;0;0;1;\"\";1;1;1\r\nwood_floor;;1;-1;0;0;0;0;1;\"\";1;1;1\r\n");
            Game.Ui("Tool_Blueprints");
            ClickUi("BlueprintLibraryCard_0");
            Assert.Equal("Hut", Text("BlueprintLibraryPreviewTitle"));
            Assert.StartsWith("2 object(s) · PlanBuild .blueprint", Text("BlueprintLibraryPreviewMeta"));

            Game.Ui("BlueprintLibraryRenameInput");
            EventSystem.TypeText("Cabin");
            // Right Shift while typing (a capital letter) leaves the editor open.
            Game.Key(KeyCode.RightShift);
            // The editor must still be active after Right Shift, because the key went to the
            // focused text field.
            Assert.True(EditorState.IsActive);
            Game.Ui("BlueprintLibraryRename");
            // Renaming changes the file name on disk, and exactly one file remains.
            Assert.Equal(new[] { "Cabin.blueprint" }, Directory.GetFiles(BlueprintFolder).Select(Path.GetFileName));

            Game.Ui("+ Folder");
            EventSystem.TypeText("Old");
            Game.Ui("Create");
            // Folders are listed before blueprints and marked with ▸.
            Assert.Equal(new[] { "▸ Old", "Cabin" }, new[] { Text("BlueprintLibraryCardTitle_0"), Text("BlueprintLibraryCardTitle_1") });
            Game.Ui("BlueprintLibraryCardOpen_0");
            Assert.EndsWith(Path.Combine("blueprints", "Old"), Text("BlueprintLibraryPath"));
            Game.Ui("BlueprintLibraryUp");
            // Back in the parent folder, card 1 is the renamed Cabin blueprint.
            ClickUi("BlueprintLibraryCard_1");
            Game.Ui("BlueprintLibraryDelete");
            // GetFiles only lists files in the top folder, so the Old subfolder is not counted and
            // an empty result means Cabin was deleted.
            Assert.Equal(new string[0], Directory.GetFiles(BlueprintFolder).Select(Path.GetFileName));
            Assert.Equal("▸ Old", Text("BlueprintLibraryCardTitle_0"));
        }

        /// <summary>
        /// Blueprints live under the BepInEx config path, in the PlanBuild folder the tests write
        /// to and read back.
        /// </summary>
        private static string BlueprintFolder => Path.Combine(Paths.ConfigPath, "PlanBuild", "blueprints");



        private static string[] Pieces()
        {
            // Only valid network views that carry a Piece count; each prefab hash is mapped back
            // to its prefab name, and sorting makes the result independent of placement order.
            return UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(v => v.IsValid() && v.GetComponent<Piece>() != null)
                .Select(v => ZNetScene.instance.GetPrefab(v.GetZDO().GetPrefab()).name).OrderBy(n => n).ToArray();
        }

        /// <summary>The active UI element at the end of path (names, parents first, e.g. "Tools/Header/Title").</summary>
        private static RectTransform Find(string path)
        {
            // Splitting the path lets Matches compare names from the deepest element upward.
            string[] names = path.Split('/');
            // FindObjectsOfTypeAll also returns inactive objects, so the activeInHierarchy filter
            // is needed; the first match wins, and null when none is found lets tests assert a
            // dock is hidden.
            return Resources.FindObjectsOfTypeAll<RectTransform>().FirstOrDefault(r => r.gameObject.activeInHierarchy && Matches(r, names));
        }

        private static bool Matches(Transform t, string[] names)
        {
            // The walk starts at the last name and climbs through parents, so a path need not
            // begin at the root; it fails as soon as a parent is missing or a name differs.
            for (int i = names.Length - 1; i >= 0; i--, t = t.parent) if (t == null || t.name != names[i]) return false;
            return true;
        }

        /// <summary>
        /// Throws if the element is missing or has no Text component, which fails the calling test.
        /// </summary>
        private static string Text(string path) { return Find(path).GetComponent<Text>().text; }

        private static string DockTitle() { return Text("Tools/Header/Title"); }

        private static string[] Tiles()
        {
            // Only Text children named Name are taken, so other labels in a tile are skipped; the
            // order follows the hierarchy.
            return Find("MaterialTileContent").GetComponentsInChildren<Text>().Where(t => t.name == "Name").Select(t => t.text).ToArray();
        }

        private static Rect ScreenRect(string name)
        {
            Vector3[] c = new Vector3[4];
            Find(name).GetWorldCorners(c);
            // GetWorldCorners returns bottom-left, top-left, top-right, bottom-right, so corners 0
            // and 2 give the minimum and maximum.
            return Rect.MinMaxRect(c[0].x, c[0].y, c[2].x, c[2].y);
        }

        /// <summary>A mouse click at the element's centre, through the event system.</summary>
        private static void ClickUi(string name)
        {
            Game.Mouse(ScreenRect(name).center);
            // One frame between press and release, and two after, let the event system register
            // the down and up and handle the click.
            Host.MouseButton(0, true); Game.Frames(1);
            Host.MouseButton(0, false); Game.Frames(2);
        }

        private static void Drag(Vector2 from, float dx)
        {
            Game.Mouse(from);
            Host.MouseButton(0, true); Game.Frames(1);
            // The drag takes ten equal steps; for dx 100 each step adds 10 pixels and the last
            // lands exactly 100 pixels from the start.
            for (int i = 1; i <= 10; i++) Game.Mouse(from + new Vector2(dx * i / 10f, 0f));
            Host.MouseButton(0, false); Game.Frames(2);
        }
    }
}
