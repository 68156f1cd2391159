/*
 * Drives the Studio editor through simulated mouse, key and UI input, and checks selecting,
 * moving, rotating, copying, placing, deleting, undo and redo. Results are read from the selection
 * count, from the highlight emission, and above all from the positions and yaws stored in the
 * pieces' ZDOs. Each test starts the editor, places walls, and steps frames between inputs before
 * it asserts. The private helpers at the end project world points to screen points through the
 * main camera and build clicks, drags and chords from button presses and frame steps. They also
 * collect the ZDOs of every networked piece of a prefab and sort their text ordinally, so the
 * assertions don't depend on scene order. Tests that switch a static Studio setting reset it in a
 * finally block, so a failing assertion does not leave the setting changed.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using ValheimAxiom.Studio.Selection;
using Xunit;

namespace ValheimAxiom.Tests
{
    /// <summary>Selection and editing jobs: select, move, rotate, copy/paste, build placement, delete, undo and redo.</summary>
    public class SelectionTests
    {
        [Fact]
        public void HoverAndClickSelectAltTogglesAndAClickOnEmptyGroundClears()
        {
            Game.StartEditor();
            // The two walls lie 4 m apart so each can be clicked alone. The first wall's emission
            // before any selection is the unlit colour that later highlights are compared against.
            GameObject a = Game.Place("wood_wall", new Vector3(-2f, 0f, 4f)), b = Game.Place("wood_wall", new Vector3(2f, 0f, 4f));
            Color unlit = Glow(a);
            // Hover is checked before any click, so the selection starts from the game's own
            // hovered piece.
            Game.Mouse(ScreenOf(a.transform.position + Vector3.up));
            Assert.Same(a, Player.m_localPlayer.m_hovering);

            Click();
            Assert.Equal(1, Selected);
            Assert.NotEqual(unlit, Glow(a));
            // With Alt held, a click toggles one piece. The first click on b adds it (1 to 2) and
            // the second removes it (2 to 1), after which b's glow is back to unlit.
            Host.KeyDown(KeyCode.LeftAlt);
            Game.ClickAt(b.transform.position + Vector3.up);
            Assert.Equal(2, Selected);
            Game.ClickAt(b.transform.position + Vector3.up);
            Host.KeyUp(KeyCode.LeftAlt);
            Assert.Equal(1, Selected);
            Assert.Equal(unlit, Glow(b));

            // A click within 0.3 s of leaving a piece still takes that piece, so the cursor rests first.
            Game.Mouse(ScreenOf(new Vector3(4f, 0f, 0f)));
            // The 30 frames of rest are what lets the grace period described above run out, so the
            // click lands on empty ground and clears the selection.
            Game.Frames(30);
            Click();
            Assert.Equal(0, Selected);
            Assert.Equal(unlit, Glow(a));
        }

        [Fact]
        public void DragSelectTakesTheVisiblePiecesAndWithZHeldAlsoTheHiddenOnes()
        {
            Game.StartEditor();
            Game.Place("wood_wall", new Vector3(0f, 0f, 4f));
            Game.Place("wood_pole", new Vector3(0f, 0f, 6f));
            Game.Place("wood_wall", new Vector3(6f, 0f, 4f));
            // The rectangle runs from x -1.5 to 1.5 and from 2.5 down to 0.5 m high on the wall
            // plane z = 4. It covers the wall at x 0, with the pole 2 m behind it, but not the
            // wall at x 6.
            Vector3 from = ScreenOf(new Vector3(-1.5f, 2.5f, 4f)), to = ScreenOf(new Vector3(1.5f, 0.5f, 4f));

            Game.Mouse(from);
            Host.MouseButton(0, true); Game.Frames(1);
            Game.Mouse(to);
            // The rectangle object exists while the button is still down, before the release ends
            // the drag.
            Assert.NotNull(GameObject.Find("SelectionRectangle"));
            Host.MouseButton(0, false); Game.Frames(2);
            Assert.Equal(1, Selected);
            // Z held during the drag also takes the pole hidden behind the wall.
            Drag(from, to, KeyCode.Z);
            Assert.Equal(2, Selected);
            Host.KeyDown(KeyCode.LeftAlt);
            // This rectangle surrounds only the wall at x 6. With Alt held, that wall is added to
            // the two already selected.
            Drag(ScreenOf(new Vector3(4.5f, 2.5f, 4f)), ScreenOf(new Vector3(7.5f, 0.5f, 4f)));
            Host.KeyUp(KeyCode.LeftAlt);
            Assert.Equal(3, Selected);
            // Once the Z drag is over the through-objects flag reads false again, so it lasts only
            // while the key is held.
            Assert.False(StudioSelectionHover.DragSelectThroughObjects);
        }

        [Fact]
        public void FourPointSelectionTakesThePiecesInsideTheBoxOfTheClickedCorners()
        {
            Game.StartEditor();
            Game.Place("wood_wall", new Vector3(-1f, 0f, 4f));
            Game.Place("wood_wall", new Vector3(1f, 0f, 4f));
            Game.Place("wood_wall", new Vector3(5f, 0f, 4f));
            // Alpha4 switches four-point mode on. The mode is static, so the finally block always
            // turns it off.
            Game.Key(KeyCode.Alpha4);
            Assert.True(StudioSelectionHover.FourPointSelectionMode);
            try
            {
                // Near the outer corners of the two left walls; each click takes the corner nearest the cursor.
                foreach (Vector3 corner in new[] { new Vector3(-1.9f, 0.1f, 3.9f), new Vector3(-1.9f, 1.9f, 3.9f), new Vector3(1.9f, 1.9f, 3.9f), new Vector3(1.9f, 0.1f, 3.9f) })
                {
                    // The four points lie 0.1 m inside the box from x -2 to 2 and from 0 to 2 m
                    // high, just in front of the wall plane. That box holds the 2 m walls centred
                    // at -1 and 1 but not the one at 5.
                    Game.Mouse(ScreenOf(corner));
                    Click();
                }
                // After the fourth corner the box is applied, and exactly the two walls inside it
                // are selected.
                Assert.Equal(2, Selected);
            }
            finally
            {
                StudioSelectionHover.SetFourPointSelectionMode(false);
            }
        }

        [Fact]
        public void ConnectedSelectTakesEveryPieceJoinedBySnapPoints()
        {
            Game.StartEditor();
            GameObject a = Game.Place("wood_wall", new Vector3(0f, 0f, 4f));
            Game.Place("wood_wall", new Vector3(2f, 0f, 4f));
            Game.Place("wood_wall", new Vector3(2f, 2f, 4f));
            Game.Place("wood_wall", new Vector3(6f, 0f, 4f));
            // Opens the Select tool and then turns on connected-snap selection. That setting is
            // static and is reset in the finally block.
            Game.Ui("Tool_Select");
            Game.Ui("SelectConnectedSnapToggle");
            try
            {
                // The walls at x 0 and 2 share an edge and the one at (2, 2) sits on the second,
                // so three are joined. The wall at x 6 touches none of them.
                Game.ClickAt(a.transform.position + Vector3.up);
                Assert.Equal(3, Selected);
            }
            finally
            {
                StudioSelectionHover.SetConnectedSnapSelectionEnabled(false);
            }
        }

        [Fact]
        public void OAndXDeselectEverything()
        {
            Game.StartEditor();
            GameObject a = Game.Place("wood_wall", new Vector3(0f, 0f, 4f));
            // Each pass selects the wall again before pressing its key, so both O and X are
            // checked starting from a selection of one.
            foreach (KeyCode key in new[] { KeyCode.O, KeyCode.X })
            {
                Game.ClickAt(a.transform.position + Vector3.up);
                Assert.Equal(1, Selected);
                Game.Key(key);
                Assert.Equal(0, Selected);
            }
        }

        [Fact]
        public void GMovesTheSelectionWithTheCursorLeftClickCommitsToTheZdoAndEscapeOrRightClickCancels()
        {
            Game.StartEditor();
            GameObject a = Game.Place("wood_wall", new Vector3(0f, 0f, 4f));
            Game.ClickAt(a.transform.position + Vector3.up);
            // G starts a grab move of the selected wall.
            Game.Key(KeyCode.G);
            // The wall's corner nearest the grab point (its left bottom one) follows the cursor on the ground; the ZDO keeps
            // the old place until the click.
            Game.Mouse(ScreenOf(new Vector3(-4f, 0f, 8f)));
            // The grabbed bottom-left corner lies 1 m left of the wall's centre. With that corner
            // at the cursor's x of -4, the wall's position is x -3.
            Assert.Equal("(-3.00, 0.03, 8.00)", a.transform.position.ToString("F2"));
            // Until the click commits, only the transform moves and the ZDO still holds the old
            // place.
            Assert.Equal("(0.00, 0.00, 4.00)", Saved(a));
            Click();
            Assert.Equal("(-3.00, 0.03, 8.00)", Saved(a));

            // Escape, or the right button over the workspace panels, puts it back.
            foreach (bool escape in new[] { true, false })
            {
                Game.Key(KeyCode.G);
                Game.Mouse(ScreenOf(new Vector3(escape ? 4f : 6f, 0f, 8f)));
                Assert.NotEqual("(-3.00, 0.03, 8.00)", a.transform.position.ToString("F2"));
                if (escape) Game.Key(KeyCode.Escape);
                else { Game.Mouse(new Vector3(120f, 500f, 0f)); Click(1); }
                Assert.Equal("(-3.00, 0.03, 8.00)", a.transform.position.ToString("F2"));
                // Neither way of cancelling wrote to the ZDO, which still holds the position
                // committed by the first click.
                Assert.Equal("(-3.00, 0.03, 8.00)", Saved(a));
            }
        }

        [Fact]
        public void AnAxisKeyDuringTheMoveKeepsTheOtherCoordinates()
        {
            Game.StartEditor();
            GameObject a = Game.Place("wood_wall", new Vector3(0f, 0f, 4f));
            Game.ClickAt(a.transform.position + Vector3.up);
            Game.Key(KeyCode.G);
            // Z pressed during the move locks it to the z axis.
            Game.Key(KeyCode.Z);
            // The cursor on the axis 3 m further on: only z changes, though the ground under the cursor lies elsewhere.
            Game.Mouse(ScreenOf(new Vector3(0f, 1f, 7f)));
            Click();
            // The cursor pointed at x 0, 1 m up, z 7, yet only z changed from 4 to 7, and x and y
            // kept their values.
            Assert.Equal("(0.00, 0.00, 7.00)", Saved(a));
            Game.Key(KeyCode.G);
            Game.Key(KeyCode.Y);
            // Locked to y, the cursor 3 m up leaves the wall at 2. That is 1 m below the cursor,
            // the height above the wall's base where the cursor rested when G was pressed.
            Game.Mouse(ScreenOf(new Vector3(0f, 3f, 7f)));
            Click();
            Assert.Equal("(0.00, 2.00, 7.00)", Saved(a));
            // X locks the axis during the move (the workspace's X deselect waits until the move ends).
            Game.Key(KeyCode.G);
            Game.Key(KeyCode.X);
            Game.Mouse(ScreenOf(new Vector3(-3f, 3f, 7f)));
            Click();
            // Locked to x, only x changes to -3. The selection count still being 1 shows that X
            // acted as an axis key, not as deselect.
            Assert.Equal("(-3.00, 2.00, 7.00)", Saved(a));
            Assert.Equal(1, Selected);
        }

        [Fact]
        public void AMovedPieceSnapsOntoTheSnapPointNextToTheCursor()
        {
            Game.StartEditor();
            Game.Place("wood_wall", new Vector3(0f, 0f, 4f));
            GameObject b = Game.Place("wood_wall", new Vector3(5f, 0f, 4f));
            // Grabbed near its left bottom corner, which becomes the point that snaps.
            Game.ClickAt(b.transform.position + new Vector3(-0.8f, 0.2f, -0.1f));
            Game.Key(KeyCode.G);
            // The cursor on the other wall, nearest to its right bottom corner: the two corners meet exactly.
            Game.Mouse(ScreenOf(new Vector3(0.4f, 0.6f, 3.9f)));
            // b ends with its centre at x 2. Its bottom-left corner, 1 m left of that, meets the
            // first wall's bottom-right corner at x 1.
            Assert.Equal("(2.00, 0.00, 4.00)", b.transform.position.ToString("F2"));
            Click();
            Assert.Equal("(2.00, 0.00, 4.00)", Saved(b));
        }

        [Fact]
        public void DraggingAnArrowOfTheMoveGizmoMovesAlongItsAxis()
        {
            Game.StartEditor();
            GameObject a = Game.Place("wood_wall", new Vector3(0f, 0f, 4f));
            Game.ClickAt(a.transform.position + Vector3.up);
            // M shows the move gizmo. Its X arrow head is found by name, and a drag 3 m along +x
            // moves the wall 3 m in x only.
            Game.Key(KeyCode.M);
            Vector3 head = GameObject.Find("ValheimStudio_MoveGizmo_X_Head").transform.position;
            Drag(ScreenOf(head), ScreenOf(head + new Vector3(3f, 0f, 0f)));
            Assert.Equal("(3.00, 0.00, 4.00)", Saved(a));
        }

        [Fact]
        public void RThenTheWheelTurnsByTheStepSetInTheRotatePanel()
        {
            Game.StartEditor();
            GameObject a = Game.Place("wood_wall", new Vector3(0f, 0f, 4f));
            Game.Ui("Tool_Rotate");
            // Clicks the step field of the Rotate panel. TypeText enters 45 and commits it with
            // the newline.
            Game.Ui("RotatePanelStepValue");
            Assert.True(UnityEngine.EventSystems.EventSystem.TypeText("45\n"));
            try
            {
                Game.ClickAt(a.transform.position + Vector3.up);
                Game.Key(KeyCode.R);
                // One notch up turns the wall by the 45° step.
                Host.Scroll(1f); Game.Frames(2);
                Assert.Equal(45f, Yaw(a));
                Host.Scroll(-1f); Game.Frames(1);
                // Two notches down turn by -90° in total, from 45 to -45. The ZDO's euler yaw
                // reads that as 315, since the value is kept within 0 to 360.
                Host.Scroll(-1f); Game.Frames(2);
                Assert.Equal(315f, Yaw(a));
            }
            finally
            {
                // Puts the private static step back to 22.5° through reflection. The ring drag
                // test and the undo test both expect that step.
                typeof(StudioSelectionHover).GetField("_rotationStepDegrees", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, 22.5f);
            }
        }

        [Fact]
        public void DraggingARingTurnsAboutItsAxisAndShiftRoundsToTheStep()
        {
            Game.StartEditor();
            GameObject a = Game.Place("wood_wall", new Vector3(0f, 0f, 4f));
            Game.ClickAt(a.transform.position + Vector3.up);
            Game.Key(KeyCode.R);
            // From the right end of the horizontal ring a quarter turn round its centre on screen, less a bit.
            DragRing();
            float free = Yaw(a);
            // The drag covers a quarter turn less a bit, so the free yaw is somewhat under 90°.
            Assert.InRange(free, 70f, 85f);
            // The same drag with Shift held turns by whole 22.5° steps.
            DragRing(KeyCode.LeftShift);
            float stepped = Yaw(a) - free;
            // The stepped turn is the yaw gained by the second drag. It falls between 60 and 95°,
            // and the modulo check requires a whole number of 22.5° steps, so 67.5 or 90.
            Assert.InRange(stepped, 60f, 95f);
            Assert.Equal(0f, stepped % 22.5f, 1);
        }

        [Fact]
        public void CtrlCAndCtrlVPlaceACopyAtTheCursorAndEscapeDropsAnUnplacedOne()
        {
            Game.StartEditor();
            GameObject a = Game.Place("wood_wall", new Vector3(0f, 0f, 4f));
            Game.ClickAt(a.transform.position + Vector3.up);
            Ctrl(KeyCode.C);
            Ctrl(KeyCode.V);
            // The pasted copy follows the cursor, but it has no ZDO yet, so only the original wall
            // is saved.
            Game.Mouse(ScreenOf(new Vector3(-4f, 0f, 8f)));
            Assert.Equal(new[] { "(0.00, 0.00, 4.00)" }, SavedWalls());
            Click();
            // The click commits the copy. The ordinal sort puts "(-3" before "(0".
            Assert.Equal(new[] { "(-3.00, 0.04, 8.00)", "(0.00, 0.00, 4.00)" }, SavedWalls());

            Ctrl(KeyCode.V);
            Game.Mouse(ScreenOf(new Vector3(4f, 0f, 8f)));
            Game.Key(KeyCode.Escape);
            Assert.Equal(new[] { "(-3.00, 0.04, 8.00)", "(0.00, 0.00, 4.00)" }, SavedWalls());
            // Escape dropped the second, unplaced paste from the scene entirely, not only from the
            // saved walls, so exactly two Piece objects remain.
            Assert.Equal(2, UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Length);
        }

        [Fact]
        public void FPicksTheHoveredPieceAndPlacesItAgainOnEveryClickUntilEscape()
        {
            Game.StartEditor();
            GameObject a = Game.Place("wood_wall", new Vector3(0f, 0f, 4f));
            Game.Mouse(ScreenOf(a.transform.position + Vector3.up));
            // With the cursor on the wall, F takes that wall as the piece to place.
            Game.Key(KeyCode.F);
            foreach (float x in new[] { -4f, 4f })
            {
                Game.Mouse(ScreenOf(new Vector3(x, 0f, 8f)));
                Click();
            }
            Game.Key(KeyCode.Escape);
            // The placed walls sit at the cursor's x and z of -4 and 4, compared at whole metres
            // with F0.
            Assert.Equal(new[] { "(-4, 0, 8)", "(0, 0, 4)", "(4, 0, 8)" }, SavedWalls("F0"));
            Assert.Equal(3, UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Length);
        }

        [Fact]
        public void APieceFromTheBuildBrowserFollowsTheCursorAndEveryLeftClickPlacesOneUntilEscape()
        {
            Game.StartEditor();
            Game.Ui("Tool_Build");
            Game.Ui("BuildBrowserDockToggle");
            // Opens the Build tool and its browser dock, and picks the wood floor entry.
            Game.Ui("Wood floor");
            Game.Mouse(ScreenOf(new Vector3(-3f, 0f, 6f)));
            // The floor stands on the ground under the cursor, not yet networked.
            Assert.Equal(new[] { "(-3.0, 0.2, 6.0)" }, UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Select(p => p.transform.position.ToString("F1")));
            // The floor is already a Piece in the scene, but no wood_floor ZDO exists until the
            // click.
            Assert.Empty(SavedPieces("wood_floor"));
            Click();
            Game.Mouse(ScreenOf(new Vector3(3f, 0f, 6f)));
            Click();
            // Each click networks a floor where the cursor is. The second one follows the cursor
            // to x 3.
            Assert.Equal(new[] { "(-3.00, 0.23, 6.00)", "(3.00, 0.23, 6.00)" }, SavedPieces("wood_floor"));

            Game.Key(KeyCode.Escape);
            Assert.False(StudioSelectionHover.BuildPlacementActive);
            Game.ClickAt(new Vector3(0f, 0f, 9f));
            // After Escape a click on the ground places nothing, so only the two committed floors
            // remain.
            Assert.Equal(2, UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Length);
        }

        [Fact]
        public void DeleteRemovesTheSelectionCtrlYBringsItBackAndCtrlZDeletesItAgain()
        {
            Game.StartEditor();
            GameObject a = Game.Place("wood_wall", new Vector3(0f, 0f, 4f));
            Game.Place("wood_wall", new Vector3(3f, 0f, 4f));
            Game.ClickAt(a.transform.position + Vector3.up);
            Game.Key(KeyCode.Delete);
            // The comparison uses Unity's overloaded equality, which reports the destroyed wall as
            // null.
            Assert.True(a == null);
            Assert.Equal(new[] { "(3.00, 0.00, 4.00)" }, SavedWalls());
            // In the Studio's bindings Ctrl+Y undoes and Ctrl+Z redoes, so Ctrl+Y brings the wall
            // back and Ctrl+Z removes it again.
            Ctrl(KeyCode.Y);
            Assert.Equal(new[] { "(0.00, 0.00, 4.00)", "(3.00, 0.00, 4.00)" }, SavedWalls());
            Ctrl(KeyCode.Z);
            Assert.Equal(new[] { "(3.00, 0.00, 4.00)" }, SavedWalls());
        }

        [Fact]
        public void TheEditMenuDeletesUndoesAndRedoes()
        {
            Game.StartEditor();
            GameObject a = Game.Place("wood_wall", new Vector3(0f, 0f, 4f));
            Game.ClickAt(a.transform.position + Vector3.up);
            foreach (string item in new[] { "Delete", "Undo", "Redo" })
            {
                Game.Ui("Edit");
                Game.Ui(item);
                // In order, Delete leaves no saved wall, Undo brings one back, and Redo deletes it
                // again.
                Assert.Equal(item == "Undo" ? 1 : 0, SavedWalls().Length);
            }
        }

        [Fact]
        public void UndoStepsBackThroughPasteRotateMoveAndPlacementAndRedoReappliesThem()
        {
            Game.StartEditor();
            Game.Ui("Tool_Build");
            Game.Ui("BuildBrowserDockToggle");
            Game.Ui("Wood wall");
            Game.Mouse(ScreenOf(new Vector3(-1f, 0f, 4f)));
            Click();
            Game.Key(KeyCode.Escape);
            // Single also asserts that exactly one piece exists after the placement ended.
            GameObject wall = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Single().gameObject;
            Game.ClickAt(wall.transform.position + Vector3.up);
            Game.Key(KeyCode.G);
            // The G move commits the wall at (1, 0, 6), as the first steps entry shows.
            Game.Mouse(ScreenOf(new Vector3(2f, 0f, 6f)));
            Click();
            Game.Key(KeyCode.R);
            // One wheel notch with the Rotate tool adds the 22.5° step.
            Host.Scroll(1f); Game.Frames(2);
            Ctrl(KeyCode.C);
            Ctrl(KeyCode.V);
            Game.Mouse(ScreenOf(new Vector3(-4f, 0f, 8f)));
            Click();
            // Each Ctrl+Y takes one step back: the paste, the turn, the move, the placement; each Ctrl+Z redoes one. (A redo past
            // the undone placement brings back a new wall, which the later steps no longer know, so those are redone before.)
            string[][] steps =
            {
                new[] { "(-3.1, 0.0, 7.6) 22.5", "(1.0, 0.0, 6.0) 22.5" },
                new[] { "(1.0, 0.0, 6.0) 22.5" },
                new[] { "(1.0, 0.0, 6.0) 0.0" },
                new[] { "(-1.0, 0.0, 4.0) 0.0" },
                new string[0],
            };
            // Four steps were recorded: placement, move, turn and paste. Each entry holds the
            // expected Describe output after that many of them.
            Assert.Equal(steps[0], Describe());
            for (int i = 1; i < 4; i++)
            {
                Ctrl(KeyCode.Y);
                Assert.Equal(steps[i], Describe());
            }
            // Redoing from the placement-only state runs back up through the turn to the full
            // state, checking each step on the way.
            for (int i = 2; i >= 0; i--)
            {
                Ctrl(KeyCode.Z);
                Assert.Equal(steps[i], Describe());
            }
            // Four undos in a row empty the history's effect, leaving no saved wall.
            for (int i = 0; i < 4; i++) Ctrl(KeyCode.Y);
            Assert.Equal(steps[4], Describe());
            Ctrl(KeyCode.Z);
            Assert.Equal(steps[3], Describe());
        }

        private static int Selected => StudioSelectionHover.Instance.SelectedCount;

        /// <summary>
        /// Holds LeftControl around the key and steps one more frame after releasing it.
        /// </summary>
        private static void Ctrl(KeyCode key)
        {
            Host.KeyDown(KeyCode.LeftControl);
            Game.Key(key);
            Host.KeyUp(KeyCode.LeftControl);
            Game.Frames(1);
        }


        /// <summary>
        /// The z of the screen point is the depth from the camera, and it is passed on to
        /// Game.Mouse as it stands.
        /// </summary>
        private static Vector3 ScreenOf(Vector3 world)
        {
            return Camera.main.WorldToScreenPoint(world);
        }

        /// <summary>
        /// Holds the button for one frame, then steps two frames after the release before
        /// returning.
        /// </summary>
        private static void Click(int button = 0)
        {
            Host.MouseButton(button, true); Game.Frames(1);
            Host.MouseButton(button, false); Game.Frames(2);
        }

        /// <summary>
        /// The cursor stops at the midpoint before any modifier goes down, so the modifier covers
        /// only the second half of the drag and the release.
        /// </summary>
        private static void Drag(Vector3 from, Vector3 to, KeyCode hold = KeyCode.None)
        {
            Game.Mouse(from);
            Host.MouseButton(0, true); Game.Frames(1);
            Game.Mouse((from + to) * 0.5f);
            if (hold != KeyCode.None) Host.KeyDown(hold);
            Game.Mouse(to);
            Host.MouseButton(0, false); Game.Frames(2);
            // The modifier comes up only after the button and is followed by one more frame.
            if (hold != KeyCode.None) { Host.KeyUp(hold); Game.Frames(1); }
        }

        // The position the piece's ZDO keeps (what the world save writes).
        private static string Saved(GameObject piece)
        {
            // The F2 text lets positions be compared exactly to the centimetre.
            return piece.GetComponent<ZNetView>().GetZDO().GetPosition().ToString("F2");
        }

        private static void DragRing(KeyCode hold = KeyCode.None)
        {
            Transform ring = GameObject.Find("ValheimStudio_RotationGizmo").transform;
            Vector3 centre = ScreenOf(ring.position), right = ScreenOf(ring.Find("ValheimStudio_RotationGizmo_Y_Ring_0").position);
            // The target is a point above the screen centre at the ring's radius, shifted 20 px
            // right. For example, with the centre at (500, 300) and ring point 0 at (600, 300),
            // the drag ends at (520, 400), just under a quarter turn.
            Drag(right, centre + new Vector3(20f, right.x - centre.x, 0f), hold);
        }

        // The positions the ZDOs of all networked walls keep, sorted.
        private static string[] SavedWalls(string format = "F2")
        {
            return SavedPieces("wood_wall", format);
        }

        private static string[] SavedPieces(string prefab, string format = "F2")
        {
            // Ordinal sorting puts "-" before the digits, so negative x comes first.
            return Zdos(prefab).Select(z => z.GetPosition().ToString(format)).OrderBy(p => p, System.StringComparer.Ordinal).ToArray();
        }

        // The walls as their ZDOs keep them: position and yaw, sorted.
        private static string[] Describe()
        {
            // Position and yaw are rounded to a tenth, which lets exact strings absorb small float
            // differences.
            return Zdos("wood_wall").Select(z => z.GetPosition().ToString("F1") + " " + z.GetRotation().eulerAngles.y.ToString("F1")).OrderBy(p => p, System.StringComparer.Ordinal).ToArray();
        }

        private static System.Collections.Generic.IEnumerable<ZDO> Zdos(string prefab)
        {
            // Only views that report IsValid are kept. This leaves out pieces not networked yet,
            // such as a build preview, before their ZDO's prefab is looked up by name.
            return UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .Where(v => v.IsValid() && ZNetScene.instance.GetPrefab(v.GetZDO().GetPrefab()).name == prefab).Select(v => v.GetZDO());
        }

        // The yaw the piece's ZDO keeps, to a tenth of a degree.
        private static float Yaw(GameObject piece)
        {
            // Rounding to a tenth of a degree lets exact equalities such as 45f hold.
            return Mathf.Round(piece.GetComponent<ZNetView>().GetZDO().GetRotation().eulerAngles.y * 10f) / 10f;
        }

        // The emission the game's highlight sets on the piece's model.
        private static Color Glow(GameObject piece)
        {
            // Reads the first material of the first renderer found in the piece.
            return piece.GetComponentInChildren<Renderer>().materials[0].GetColor("_EmissionColor");
        }
    }
}
