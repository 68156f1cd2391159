using System.Linq;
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
            GameObject a = Place("wood_wall", new Vector3(-2f, 0f, 4f)), b = Place("wood_wall", new Vector3(2f, 0f, 4f));
            Color unlit = Glow(a);
            Game.Mouse(ScreenOf(a.transform.position + Vector3.up));
            Assert.Same(a, Player.m_localPlayer.m_hovering);

            Click();
            Assert.Equal(1, Selected);
            Assert.NotEqual(unlit, Glow(a));
            Host.KeyDown(KeyCode.LeftAlt);
            Game.ClickAt(b.transform.position + Vector3.up);
            Assert.Equal(2, Selected);
            Game.ClickAt(b.transform.position + Vector3.up);
            Host.KeyUp(KeyCode.LeftAlt);
            Assert.Equal(1, Selected);
            Assert.Equal(unlit, Glow(b));

            // A click within 0.3 s of leaving a piece still takes that piece, so the cursor rests first.
            Game.Mouse(ScreenOf(new Vector3(4f, 0f, 0f)));
            Game.Frames(30);
            Click();
            Assert.Equal(0, Selected);
            Assert.Equal(unlit, Glow(a));
        }

        [Fact]
        public void DragSelectTakesTheVisiblePiecesAndWithZHeldAlsoTheHiddenOnes()
        {
            Game.StartEditor();
            Place("wood_wall", new Vector3(0f, 0f, 4f));
            Place("wood_pole", new Vector3(0f, 0f, 6f));
            Place("wood_wall", new Vector3(6f, 0f, 4f));
            Vector3 from = ScreenOf(new Vector3(-1.5f, 2.5f, 4f)), to = ScreenOf(new Vector3(1.5f, 0.5f, 4f));

            Drag(from, to);
            Assert.Equal(1, Selected);
            // Z held during the drag also takes the pole hidden behind the wall.
            Drag(from, to, KeyCode.Z);
            Assert.Equal(2, Selected);
            Host.KeyDown(KeyCode.LeftAlt);
            Drag(ScreenOf(new Vector3(4.5f, 2.5f, 4f)), ScreenOf(new Vector3(7.5f, 0.5f, 4f)));
            Host.KeyUp(KeyCode.LeftAlt);
            Assert.Equal(3, Selected);
            Assert.False(StudioSelectionHover.DragSelectThroughObjects);
        }

        [Fact]
        public void FourPointSelectionTakesThePiecesInsideTheBoxOfTheClickedCorners()
        {
            Game.StartEditor();
            Place("wood_wall", new Vector3(-1f, 0f, 4f));
            Place("wood_wall", new Vector3(1f, 0f, 4f));
            Place("wood_wall", new Vector3(5f, 0f, 4f));
            Game.Key(KeyCode.Alpha4);
            Assert.True(StudioSelectionHover.FourPointSelectionMode);
            try
            {
                // Near the outer corners of the two left walls; each click takes the corner nearest the cursor.
                foreach (Vector3 corner in new[] { new Vector3(-1.9f, 0.1f, 3.9f), new Vector3(-1.9f, 1.9f, 3.9f), new Vector3(1.9f, 1.9f, 3.9f), new Vector3(1.9f, 0.1f, 3.9f) })
                {
                    Game.Mouse(ScreenOf(corner));
                    Click();
                }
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
            GameObject a = Place("wood_wall", new Vector3(0f, 0f, 4f));
            Place("wood_wall", new Vector3(2f, 0f, 4f));
            Place("wood_wall", new Vector3(2f, 2f, 4f));
            Place("wood_wall", new Vector3(6f, 0f, 4f));
            Game.Ui("Tool_Select");
            Game.Ui("SelectConnectedSnapToggle");
            try
            {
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
            GameObject a = Place("wood_wall", new Vector3(0f, 0f, 4f));
            foreach (KeyCode key in new[] { KeyCode.O, KeyCode.X })
            {
                Game.ClickAt(a.transform.position + Vector3.up);
                Assert.Equal(1, Selected);
                Game.Key(key);
                Assert.Equal(0, Selected);
            }
        }

        [Fact]
        public void GMovesTheSelectionWithTheCursorLeftClickCommitsToTheZdoAndEscapeCancels()
        {
            Game.StartEditor();
            GameObject a = Place("wood_wall", new Vector3(0f, 0f, 4f));
            Game.ClickAt(a.transform.position + Vector3.up);
            Game.Key(KeyCode.G);
            // The wall's corner nearest the grab point (its left bottom one) follows the cursor on the ground; the ZDO keeps
            // the old place until the click.
            Game.Mouse(ScreenOf(new Vector3(-4f, 0f, 8f)));
            Assert.Equal("(-3.00, 0.03, 8.00)", a.transform.position.ToString("F2"));
            Assert.Equal("(0.00, 0.00, 4.00)", Saved(a));
            Click();
            Assert.Equal("(-3.00, 0.03, 8.00)", Saved(a));

            Game.Key(KeyCode.G);
            Game.Mouse(ScreenOf(new Vector3(4f, 0f, 8f)));
            Assert.NotEqual("(-3.00, 0.03, 8.00)", a.transform.position.ToString("F2"));
            Game.Key(KeyCode.Escape);
            Assert.Equal("(-3.00, 0.03, 8.00)", a.transform.position.ToString("F2"));
            Assert.Equal("(-3.00, 0.03, 8.00)", Saved(a));
        }

        [Fact]
        public void AnAxisKeyDuringTheMoveKeepsTheOtherCoordinates()
        {
            Game.StartEditor();
            GameObject a = Place("wood_wall", new Vector3(0f, 0f, 4f));
            Game.ClickAt(a.transform.position + Vector3.up);
            Game.Key(KeyCode.G);
            Game.Key(KeyCode.Z);
            // The cursor on the axis 3 m further on: only z changes, though the ground under the cursor lies elsewhere.
            Game.Mouse(ScreenOf(new Vector3(0f, 1f, 7f)));
            Click();
            Assert.Equal("(0.00, 0.00, 7.00)", Saved(a));
            Game.Key(KeyCode.G);
            Game.Key(KeyCode.Y);
            Game.Mouse(ScreenOf(new Vector3(0f, 3f, 7f)));
            Click();
            Assert.Equal("(0.00, 2.00, 7.00)", Saved(a));
        }

        [Fact]
        public void AMovedPieceSnapsOntoTheSnapPointNextToTheCursor()
        {
            Game.StartEditor();
            Place("wood_wall", new Vector3(0f, 0f, 4f));
            GameObject b = Place("wood_wall", new Vector3(5f, 0f, 4f));
            Game.ClickAt(b.transform.position + Vector3.up);
            Game.Key(KeyCode.G);
            Game.Mouse(ScreenOf(new Vector3(1.2f, 0f, 3.8f)));
            Assert.Equal("x", b.transform.position.ToString("F2"));
            Click();
            Click();
            Assert.Equal("x", Saved(b));
        }

        [Fact]
        public void DraggingAnArrowOfTheMoveGizmoMovesAlongItsAxis()
        {
            Game.StartEditor();
            GameObject a = Place("wood_wall", new Vector3(0f, 0f, 4f));
            Game.ClickAt(a.transform.position + Vector3.up);
            Game.Key(KeyCode.M);
            Vector3 head = GameObject.Find("ValheimStudio_MoveGizmo_X_Head").transform.position;
            Drag(ScreenOf(head), ScreenOf(head + new Vector3(3f, 0f, 0f)));
            Assert.Equal("(3.00, 0.00, 4.00)", Saved(a));
        }

        private static int Selected => StudioSelectionHover.Instance.SelectedCount;

        private static GameObject Place(string prefab, Vector3 position)
        {
            GameObject go = ZNetScene.instance.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
            Game.Frames(2);
            return go;
        }

        private static Vector3 ScreenOf(Vector3 world)
        {
            return Camera.main.WorldToScreenPoint(world);
        }

        private static void Click(int button = 0)
        {
            Host.MouseButton(button, true); Game.Frames(1);
            Host.MouseButton(button, false); Game.Frames(2);
        }

        private static void Drag(Vector3 from, Vector3 to, KeyCode hold = KeyCode.None)
        {
            Game.Mouse(from);
            Host.MouseButton(0, true); Game.Frames(1);
            Game.Mouse((from + to) * 0.5f);
            if (hold != KeyCode.None) Host.KeyDown(hold);
            Game.Mouse(to);
            Host.MouseButton(0, false); Game.Frames(2);
            if (hold != KeyCode.None) { Host.KeyUp(hold); Game.Frames(1); }
        }

        // The position the piece's ZDO keeps (what the world save writes).
        private static string Saved(GameObject piece)
        {
            return piece.GetComponent<ZNetView>().GetZDO().GetPosition().ToString("F2");
        }

        // The emission the game's highlight sets on the piece's model.
        private static Color Glow(GameObject piece)
        {
            return piece.GetComponentInChildren<Renderer>().materials[0].GetColor("_EmissionColor");
        }
    }
}
