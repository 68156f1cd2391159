/*
 * Presses workspace panel controls and checks the editor state and config text they change:
 * terrain brush and grid, vegetation filter and brush density, structural preview toggles, extrude
 * counts, shortcut bindings and custom shortcuts, the language switch, the tutorial and the
 * screenshot overlay. Press clicks at a fraction of a control's rectangle, so sliders and the
 * colour wheel are set by position. Active finds controls by name among active objects only. Tests
 * that change static settings restore them in finally blocks, so later tests start from defaults.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimAxiom.Core;
using ValheimAxiom.Studio.Selection;
using ValheimAxiom.Studio.Terrain;
using Xunit;

namespace ValheimAxiom.Tests
{
    /// <summary>The workspace's panels: terrain and grid, vegetation, structure, extrude, shortcuts, language, tutorial, screenshot.</summary>
    public class PanelTests
    {
        [Fact]
        public void TheTerrainPanelsSetTheEditorsModeShapeRadiusAndGrid()
        {
            Game.StartEditor();
            StudioTerrainEditor terrain = StudioTerrainEditor.Instance;
            Game.Ui("Tool_Terrain");
            Game.Ui("Rise");
            Game.Ui("Square");
            Game.Ui("TerrainRadiusValue");
            Assert.True(EventSystem.TypeText("12\n"));
            Game.Ui("Grid settings");
            // This press turns the grid off, hence GridVisible false in the assert.
            Game.Ui("TerrainGridVisibility");
            // Pressing the middle of the first slider in the grid menu gives the 4.5 m cell size
            // asserted below.
            Press(Active("TerrainGridSettingsContext").GetComponentsInChildren<Slider>()[0], 0.5f, 0.5f);
            Game.Ui("Choose color…");
            // The wheel's right edge, nine tenths out: hue 0 (red), saturation 0.9.
            Press(Active("TerrainGridColorWheel"), 0.5f + 0.48f * 0.9f, 0.5f);

            Assert.Equal((StudioTerrainBrushMode.Rise, StudioTerrainBrushShape.Square, 12f, false), (terrain.Mode, terrain.BrushShape, terrain.Radius, terrain.GridVisible));
            Assert.Equal(4.5f, terrain.GridCellSize, 1);
            Color.RGBToHSV(terrain.GridColor, out float hue, out float saturation, out _);
            // Rounding to two decimals absorbs the error of pressing a whole pixel.
            Assert.Equal((0f, 0.9f), ((float)System.Math.Round(hue, 2), (float)System.Math.Round(saturation, 2)));
        }

        [Fact]
        public void VegetationStructureAndExtrudePanelsReachTheirSettings()
        {
            Game.StartEditor();
            try
            {
                Game.Ui("Tool_Vegetation");
                Game.Ui("Trees");
                Assert.Contains("Beech", EventSystem.ActiveTexts());
                // The Black Forest filter hides Beech from the list shown.
                Game.Ui("Black Forest (0)");
                Assert.DoesNotContain("Beech", EventSystem.ActiveTexts());
                Game.Ui("Multi-select / brush >");
                // fx 1 presses the slider's right end, its maximum of 30 per 100 m².
                Press(Active("Brush_Dichte / 100 m²"), 1f, 0.5f);
                Assert.Equal((30f, "Density / 100 m²: 30"), (StudioSelectionHover.VegetationBrushDensity, Active("BrushLabel", "Density").text));

                Game.Key(KeyCode.Backspace);
                Game.Ui("Tool_Build");
                Game.Ui("Structural integrity >");
                Assert.True(StudioStructuralIntegrityPreview.MenuActive);
                // Pressing the button that reads ON turns numbers off; the button then reads OFF,
                // and pressing it again turns them back on.
                Game.Ui("Numbers: ON");
                Assert.False(StudioStructuralIntegrityPreview.ShowNumbers);
                Game.Ui("Numbers: OFF");
                Game.Key(KeyCode.Backspace);
                // Backspace closes the menu but keeps the numbers setting.
                Assert.Equal((true, false), (StudioStructuralIntegrityPreview.ShowNumbers, StudioStructuralIntegrityPreview.MenuActive));

                Game.Key(KeyCode.Backspace);
                Game.Ui("Tool_Extrude");
                // The slider is square-root scaled: 0.4 of its travel is 0.16 of 50 steps.
                Press(Active("ExtrudeCountSlider_1").Find("Handle Slide Area"), 0.4f, 0.5f);
                // 0.4² = 0.16 and 0.16 × 50 = 8 copies toward NegativeX; the label shows the same
                // count.
                Assert.Equal((8, "8"), (StudioSelectionHover.GetExtrudeDirectionCount(StudioSelectionHover.ExtrudeDirection.NegativeX), Active("ExtrudeDirCount_1").GetComponent<Text>().text));
                Game.Ui("Reset");
                // Reset sets the direction's count back to 0.
                Assert.Equal(0, StudioSelectionHover.GetExtrudeDirectionCount(StudioSelectionHover.ExtrudeDirection.NegativeX));
            }
            finally
            {
                // The brush density and switch are static and outlive the test, so they go back to
                // the 6 and off that the brush tests expect.
                StudioSelectionHover.VegetationBrushDensity = 6f;
                StudioSelectionHover.VegetationBrushEnabled = false;
            }
        }

        [Fact]
        public void TheShortcutsEditorRebindsClearsAndResetsActionsInTheConfig()
        {
            Game.StartEditor();
            Game.Ui("Shortcuts");
            Game.Ui("ShortcutBind_Move");
            Assert.Contains("Press a key ...", EventSystem.ActiveTexts());
            // A bind button waits for the next key; K becomes Move.
            Game.Key(KeyCode.K);
            Game.Ui("ShortcutBind_Select");
            Game.Key(KeyCode.U);
            Game.Ui("ShortcutClear_Build");
            Game.Ui("ShortcutBind_Terrain");
            Game.Key(KeyCode.J);
            Assert.Contains("Move = K", Game.ConfigText);
            Assert.Contains("Select = U", Game.ConfigText);
            // A cleared action is written as None.
            Assert.Contains("Build = None", Game.ConfigText);
            Game.Key(KeyCode.Escape);

            Game.Key(KeyCode.K);
            // The new keys act right away, without restarting the editor.
            Assert.Equal(StudioSelectionHover.StudioToolMode.Move, StudioSelectionHover.ToolMode);
            Game.Key(KeyCode.U);
            Assert.Equal(StudioSelectionHover.StudioToolMode.Select, StudioSelectionHover.ToolMode);
            Assert.Contains("SELECT", EventSystem.ActiveTexts());
            Game.Key(KeyCode.J);
            Assert.True(StudioTerrainEditor.Instance.IsActive);

            Game.Ui("Shortcuts");
            Game.Ui("Reset all shortcuts");
            Assert.Contains("Move = M", Game.ConfigText);
            Assert.Contains("Build = B", Game.ConfigText);
            // Reset restores the defaults M and B; Select has no default key, so it reads None.
            Assert.Contains("Select = None", Game.ConfigText);
        }

        [Fact]
        public void ACustomShortcutRunsTheButtonOrPiecePickedAsItsTarget()
        {
            Game.StartEditor();
            try
            {
                AddCustomShortcut("Tool_Extrude", KeyCode.J);
                Game.Key(KeyCode.Escape);
                Game.Key(KeyCode.Backspace);
                Game.Ui("Tool_Build");
                Game.Ui("[ ] Browser window");
                AddCustomShortcut("Wood floor", KeyCode.H);
                // Button targets are stored as Button:name and pieces as Build:prefab; the label
                // Wood floor resolves to wood_floor.
                Assert.Contains("Shortcut1Aktionen = Button:Tool_Extrude", Game.ConfigText);
                Assert.Contains("Shortcut2Aktionen = Build:wood_floor", Game.ConfigText);
                // Closes the overlay, drops the floor picked up with the tile and goes back to the tools.
                Game.Key(KeyCode.Escape);
                Game.Key(KeyCode.Escape);
                Game.Key(KeyCode.Backspace);
                Assert.False(StudioSelectionHover.BuildPlacementActive);

                Game.Key(KeyCode.J);
                Assert.True(StudioSelectionHover.ExtrudeToolActive);
                Game.Key(KeyCode.H);
                // H starts placing the bound piece, just as J switched on extrude.
                Assert.Equal((true, "wood_floor"), (StudioSelectionHover.BuildPlacementActive, StudioSelectionHover.ActiveBuildPrefabName));
            }
            finally
            {
                // Extrude is static state and would carry into later tests, so it is switched off.
                StudioSelectionHover.SetExtrudeToolActive(false);
            }
        }

        [Fact]
        public void PickingATargetNeedsAClickAndAVanishedTargetIsReported()
        {
            // Preloads one custom shortcut on J whose target is a button that does not exist.
            Game.Start(config: "[EigeneShortcuts]\nAnzahl = 1\nShortcut1Shortcut = J\nShortcut1Name = Gone\nShortcut1Aktionen = Button:NoSuchButton\n");
            Game.Key(KeyCode.RightShift);
            for (int i = 0; i < 600 && !EditorState.IsActive; i++) Game.Frames(1);
            Game.Key(KeyCode.J);
            Assert.Contains("Custom shortcut 'Gone': target not found.", EventSystem.ActiveTexts());

            Game.Ui("Shortcuts");
            Game.Ui("+ Shortcut");
            // Alt+P with nothing clicked shows the instruction instead of taking a target.
            AltP();
            Assert.Contains("Custom shortcut: first click a button or a piece, then Alt+P.", EventSystem.ActiveTexts());
            Game.Key(KeyCode.Escape);
            Assert.Contains("Target picking cancelled.", EventSystem.ActiveTexts());
            // Cancelling saves no new row; the count stays 1.
            Assert.Contains("Anzahl = 1", Game.ConfigText);
        }

        [Fact]
        public void TheLanguageSwitchRetranslatesTheOpenWorkspace()
        {
            Game.StartEditor();
            Game.Ui("Tool_Terrain");
            Game.Ui("Language");
            Game.Ui("Deutsch");
            Assert.Contains("Feinarbeit / Gebäude-Sicht >", EventSystem.ActiveTexts());
            Assert.Contains("Language = Deutsch", Game.ConfigText);
            Game.Ui("Shortcuts");
            Game.Ui("ShortcutBind_Move");
            Game.Key(KeyCode.Escape);
            // The cancel message in German is the text checked below after switching back.
            Assert.Contains("Belegung abgebrochen.", EventSystem.ActiveTexts());
            Game.Key(KeyCode.Escape);

            Game.Ui("Language");
            Game.Ui("English");
            Assert.Contains("Fine work / building view >", EventSystem.ActiveTexts());
            // The open message is translated in place, not left in German.
            Assert.Contains("Assignment cancelled.", EventSystem.ActiveTexts());
            Assert.DoesNotContain("Feinarbeit / Gebäude-Sicht >", EventSystem.ActiveTexts());
        }

        [Fact]
        public void TheTutorialClosesWithF7EscapeOrSpace()
        {
            Game.StartEditor();
            Game.Ui("Tutorial");
            Assert.Contains("Starting and leaving the editor", EventSystem.ActiveTexts());
            Game.Key(KeyCode.F7);
            Assert.DoesNotContain("Starting and leaving the editor", EventSystem.ActiveTexts());
            Game.Ui("Tutorial");
            Game.Key(KeyCode.Escape);
            Assert.DoesNotContain("Starting and leaving the editor", EventSystem.ActiveTexts());
            // All of F7, Escape and Space close the tutorial; Escape also reports it.
            Assert.Contains("Tutorial closed.", EventSystem.ActiveTexts());
            Game.Ui("Tutorial");
            Game.Key(KeyCode.Space);
            Assert.DoesNotContain("Starting and leaving the editor", EventSystem.ActiveTexts());
        }

        [Fact]
        public void TheScreenshotOverlaySetsTheZoomAndItsFullscreenLeavesTheLayoutAsItWas()
        {
            Game.StartEditor();
            Game.Key(KeyCode.F9);
            Game.Ui("25%");
            // Sets the zoom field from 25 to 100 %, so fullscreen moves by the full step.
            Assert.True(EventSystem.TypeText("100\n"));
            Game.Ui("Fullscreen");
            Assert.Empty(EventSystem.ActiveTexts());
            Transform view = Camera.main.transform;
            Vector3 start = view.position, forward = view.forward;
            Host.Scroll(1f);
            Game.Frames(1);
            // The full zoom step: one wheel notch (0.1) x fly speed 18 x 6; the editor's 25 % moves a quarter of it.
            Assert.Equal(10.8f, Vector3.Dot(view.position - start, forward), 1);

            Game.Key(KeyCode.F8);
            Assert.Contains("STUDIO EDITOR", EventSystem.ActiveTexts());
            // Back in the editor, the build browser is not reopened.
            Assert.DoesNotContain("BUILD-BROWSER", EventSystem.ActiveTexts());
        }

        // Opens the shortcuts overlay, picks target (a label or name) with + Shortcut and Alt+P and binds key to the new row.
        private static void AddCustomShortcut(string target, KeyCode key)
        {
            Game.Ui("Shortcuts");
            Game.Ui("+ Shortcut");
            Game.Ui(target);
            AltP();
            // Counts the active CustomKey_ buttons; rows are numbered from 1, so the count is the
            // newest row's number.
            int slot = Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Count(b => b.name.StartsWith("CustomKey_") && b.gameObject.activeInHierarchy);
            Game.Ui("CustomKey_" + slot);
            Game.Key(key);
        }

        private static void AltP()
        {
            Host.KeyDown(KeyCode.LeftAlt);
            Game.Key(KeyCode.P);
            Host.KeyUp(KeyCode.LeftAlt);
            Game.Frames(1);
        }

        // The active UI object of that name (the first, or the first whose text starts with textStart).
        private static RectTransform Active(string name)
        {
            // First throws when no active object has that name, which fails the test.
            return Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None).First(r => r.name == name && r.gameObject.activeInHierarchy);
        }

        private static Text Active(string name, string textStart)
        {
            return Object.FindObjectsByType<Text>(FindObjectsSortMode.None).First(t => t.name == name && t.gameObject.activeInHierarchy && t.text.StartsWith(textStart));
        }

        private static void Press(Component element, float fx, float fy)
        {
            Vector3[] c = new Vector3[4];
            ((RectTransform)element.transform).GetWorldCorners(c);
            // GetWorldCorners gives bottom-left at c[0] and top-right at c[2], used directly as
            // mouse coordinates. At fx 1 the x steps one pixel back inside the right edge so the
            // press still hits the control.
            Game.Mouse(new Vector3(Mathf.Lerp(c[0].x, c[2].x, fx) - (fx >= 1f ? 1f : 0f), Mathf.Lerp(c[0].y, c[2].y, fy), 0f));
            Host.MouseButton(0, true); Game.Frames(1);
            // Holds for one frame, then waits two after release so click and value handlers have
            // run.
            Host.MouseButton(0, false); Game.Frames(2);
        }
    }
}
