/*
 * Checks entering and leaving the editor from a running game and the camera controls used inside
 * it. The first Right Shift shows a warm-up message, the second enters once EditorState.IsActive
 * turns true, and the third leaves. After leaving, player control, the game camera, HUD, cursor,
 * world clock and saves must behave as in a normal game. The helpers step the simulated host frame
 * by frame, so movement and timers can be measured against set speeds and intervals.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityStandardAssets.ImageEffects;
using ValheimAxiom.Core;
using Xunit;

namespace ValheimAxiom.Tests
{
    public class EditorTests
    {
        [Fact]
        public void RightShiftWarmsUpEntersAndLeavesRestoringPlayerCameraHudAndCursor()
        {
            Game.Start();
            Player player = Player.m_localPlayer;
            Camera gameCamera = Camera.main;
            Vector3 gameView = gameCamera.transform.position;
            // Sets a fog value that must survive entering the editor; it is checked again after
            // entry.
            gameCamera.GetComponent<GlobalFog>().heightDensity = 5f;

            Game.Key(KeyCode.RightShift);
            // The first press only prepares; the editor is not active until the second.
            Assert.Contains("Valheim Axiom wird vorbereitet", EventSystem.ActiveTexts());
            Game.Key(KeyCode.RightShift);
            WaitForEditor();
            Assert.Contains("STUDIO EDITOR", EventSystem.ActiveTexts());
            Assert.DoesNotContain("Valheim Axiom wird vorbereitet", EventSystem.ActiveTexts());
            Assert.Equal(5f, Camera.main.GetComponent<GlobalFog>().heightDensity);
            Assert.False(player.enabled);
            Assert.True(Cursor.visible && Cursor.lockState == CursorLockMode.None);
            Assert.False(Hud.instance.m_rootObject.activeInHierarchy || Minimap.instance.m_smallRoot.activeInHierarchy);
            player.transform.position += new Vector3(0f, 2f, 3f);
            Game.Frames(1);
            // While editing, the player stays pinned at (0, 0, −8): a move is undone within one
            // frame.
            Assert.Equal(new Vector3(0f, 0f, -8f), player.transform.position);

            Game.Key(KeyCode.RightShift);
            // Fifteen frames give the exit time to restore camera, HUD and cursor.
            Game.Frames(15);
            Assert.False(EditorState.IsActive);
            Assert.Empty(EventSystem.ActiveTexts());
            Assert.True(player.enabled);
            // The same camera object, within 1 cm of its old position, shows that the editor
            // neither replaced nor moved the game camera.
            Assert.Same(gameCamera, Camera.main);
            Assert.True(GameCamera.instance.enabled);
            Assert.True(Vector3.Distance(gameView, gameCamera.transform.position) < 0.01f);
            Assert.True(Hud.instance.m_buildHud.activeInHierarchy && Minimap.instance.m_smallRoot.activeInHierarchy && MessageHud.instance.m_root.activeInHierarchy);
            // The large map must stay closed after leaving, even though the small map returns.
            Assert.False(Minimap.instance.m_largeRoot.activeInHierarchy);
            Assert.True(!Cursor.visible && Cursor.lockState == CursorLockMode.Locked);
        }

        [Fact]
        public void FlyCameraMovesAtTheConfiguredSpeedTimesTheWorkspaceMultiplier()
        {
            // Base fly speed 10; the 200 % typed below doubles it to 20.
            Game.Start(config: "[Editor]\nBuilderFlySpeed = 10\n");
            Game.Key(KeyCode.RightShift);
            WaitForEditor();
            Game.Ui("Open camera controls");
            Game.Ui("100%");
            // Backspaces clear the field before 200 and Enter are typed.
            Assert.True(EventSystem.TypeText("\b\b\b\b200\n"));
            Game.Frames(1);
            Transform view = Camera.main.transform;

            Vector3 start = view.position, forward = view.forward;
            Hold(KeyCode.W, 60);
            // 20 m along the view's forward in 60 frames matches 10 × 200 % = 20 m/s, if those
            // frames add up to one second.
            Assert.Equal(20f, Vector3.Dot(view.position - start, forward), 1);
            start = view.position;
            Host.KeyDown(KeyCode.LeftControl);
            Hold(KeyCode.Space, 60);
            Host.KeyUp(KeyCode.LeftControl);
            // Ctrl+Space rises only 7 m in the same 60 frames, slower than forward flight.
            Assert.Equal(7f, view.position.y - start.y, 1);
            start = view.position;
            Hold(KeyCode.LeftShift, 30);
            // Left Shift descends 10 m in 30 frames, the same rate per frame as the 20 m forward
            // flight.
            Assert.Equal(-10f, view.position.y - start.y, 1);
            // Flying moves only the camera; the player stays at its pinned spot.
            Assert.Equal(new Vector3(0f, 0f, -8f), Player.m_localPlayer.transform.position);
        }

        [Fact]
        public void RightMouseLooksMiddleMousePansAndTheWheelZooms()
        {
            Game.StartEditor();
            Game.Mouse(new Vector3(960f, 540f, 0f));
            Transform view = Camera.main.transform;

            float yaw = view.eulerAngles.y;
            DragMouse(1, 100f);
            // A 100 px right-button drag turns yaw by 30°, which is 0.3° per pixel.
            Assert.Equal(yaw + 30f, view.eulerAngles.y, 1);
            Vector3 start = view.position, right = view.right;
            DragMouse(2, 100f);
            // A 100 px middle-button drag pans 3.6 m against the view's right, opposite to the
            // drag.
            Assert.Equal(-3.6f, Vector3.Dot(view.position - start, right), 1);
            start = view.position;
            Vector3 forward = view.forward;
            Host.Scroll(1f);
            Game.Frames(1);
            // One wheel notch moves 2.7 m, a quarter of the 10.8 m full zoom step that PanelTests
            // works out.
            Assert.Equal(2.7f, Vector3.Dot(view.position - start, forward), 1);
        }

        [Fact]
        public void F9OpensScreenshotSettingsThenFullscreenAndF8ReturnsToTheEditor()
        {
            Game.StartEditor();
            // The first F9 opens the screenshot settings in place of the editor panel.
            Game.Key(KeyCode.F9);
            Assert.Contains("F9 screenshot camera", EventSystem.ActiveTexts());
            Assert.DoesNotContain("STUDIO EDITOR", EventSystem.ActiveTexts());
            // Presses the field showing 65°; three backspaces clear it before 90 is typed.
            Game.Ui("65°");
            Assert.True(EventSystem.TypeText("\b\b\b90\n"));
            Game.Frames(1);
            Assert.Equal(90f, Camera.main.fieldOfView);

            // The second F9 goes fullscreen: no UI texts, hidden cursor, and the 90° field of view
            // kept.
            Game.Key(KeyCode.F9);
            Assert.Empty(EventSystem.ActiveTexts());
            Assert.False(Cursor.visible);
            Assert.Equal(90f, Camera.main.fieldOfView);

            Game.Key(KeyCode.F8);
            Assert.Contains("STUDIO EDITOR", EventSystem.ActiveTexts());
            Assert.DoesNotContain("F9 screenshot camera", EventSystem.ActiveTexts());
            Assert.True(Cursor.visible);
        }

        [Fact]
        public void LeavingTheEditorSavesTheWorldWithAPastedPieceAndTheProfile()
        {
            Game.StartEditor();
            Vector3 wallPos = new Vector3(0f, 0f, 4f);
            // Spawns the wall through ZNetScene rather than the build tool, then waits two frames
            // for it to register.
            ZNetScene.instance.Instantiate(ZNetScene.instance.GetPrefab("wood_wall"), wallPos, Quaternion.identity);
            Game.Frames(2);
            Game.ClickAt(wallPos + Vector3.up);
            Host.KeyDown(KeyCode.LeftControl);
            Game.Key(KeyCode.C);
            Game.Key(KeyCode.V);
            Host.KeyUp(KeyCode.LeftControl);
            // Ctrl+C copies the selected wall, Ctrl+V picks up a paste, and this click drops it at
            // (6, 0, 4).
            Game.ClickAt(new Vector3(6f, 0f, 4f));
            string world = ZNet.instance.GetWorldSavePath();
            // Nothing is written to disk while editing.
            Assert.False(File.Exists(world));

            // A second paste still at the cursor is dropped on leaving, in the world and in its save.
            Host.KeyDown(KeyCode.LeftControl);
            Game.Key(KeyCode.V);
            Host.KeyUp(KeyCode.LeftControl);
            // Moves the cursor away so the second paste is still held and not placed.
            Game.Mouse(Camera.main.WorldToScreenPoint(new Vector3(-6f, 0f, 4f)));
            Game.Key(KeyCode.RightShift);
            // Lines naming wood_wall in the world file and Piece objects in the scene both count
            // 2: the original and the first paste.
            Assert.Equal((2, 2), (File.ReadAllLines(world).Count(l => l.Contains(" wood_wall ")), UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Length));
            Assert.True(File.Exists(global::Game.instance.GetProfilePath()));
        }

        [Fact]
        public void QuickSaveRunsAtTheWorkspaceIntervalAndAFailingSaveShowsItsError()
        {
            Game.StartEditor();
            // After this press the interval is one minute, as the message below reports.
            Game.Ui("‹");
            string world = ZNet.instance.GetWorldSavePath();
            Seconds(58);
            Assert.False(File.Exists(world));
            Seconds(3);
            // No file after 58 s but one by 61 s, which brackets the one-minute interval.
            Assert.True(File.Exists(world));
            Assert.Contains("Editor quicksave saved. Next autosave in 1 min.", EventSystem.ActiveTexts());

            string blocker = Path.Combine(Game.Root, "blocker");
            Directory.CreateDirectory(Game.Root);
            File.WriteAllText(blocker, "");
            // Both save folders now lie under a plain file named blocker, so the next quicksave
            // cannot create them and its error text must name the worlds path.
            ZNet.instance.m_saveFolder = Path.Combine(blocker, "worlds");
            global::Game.instance.m_saveFolder = Path.Combine(blocker, "characters");
            Seconds(61);
            Assert.Contains(EventSystem.ActiveTexts(), t => t.StartsWith("Editor quicksave failed: ") && t.Contains(Path.Combine(blocker, "worlds")));
        }

        [Fact]
        public void TheWorldClockStopsWhileEditingAndRunsAgainAfterLeaving()
        {
            Game.Start();
            // Sixty frames of normal play first, so the clock has been running before the editor
            // stops it.
            Game.Frames(60);
            Game.Key(KeyCode.RightShift);
            WaitForEditor();
            double netTime = ZNet.instance.GetTimeSeconds();
            float day = EnvMan.instance.GetDayFraction();
            Game.Frames(120);
            Assert.Equal(netTime, ZNet.instance.GetTimeSeconds());
            Assert.Equal(day, EnvMan.instance.GetDayFraction());

            Game.Key(KeyCode.RightShift);
            Game.Frames(120);
            // More than 1.9 s in 120 frames after leaving shows the clock runs at full speed
            // again.
            Assert.True(ZNet.instance.GetTimeSeconds() > netTime + 1.9);
            Assert.True(EnvMan.instance.GetDayFraction() > day);
        }


        private static void WaitForEditor()
        {
            // Waits at most 600 frames for activation, then five more so the workspace UI is
            // built; the assert fails the test if activation never came.
            for (int i = 0; i < 600 && !EditorState.IsActive; i++) Game.Frames(1);
            Game.Frames(5);
            Assert.True(EditorState.IsActive);
        }

        private static void Hold(KeyCode key, int frames)
        {
            Host.KeyDown(key);
            Game.Frames(frames);
            Host.KeyUp(key);
            // The extra frame lets the key-up be processed before the caller measures.
            Game.Frames(1);
        }

        private static void DragMouse(int button, float dx)
        {
            Vector3 from = Input.mousePosition;
            Host.MouseButton(button, true);
            Game.Frames(1);
            // The move and the release happen before the same frame, so the drag is seen as one
            // step of dx pixels.
            Game.Mouse(from + new Vector3(dx, 0f, 0f));
            Host.MouseButton(button, false);
            Game.Frames(1);
        }

        private static void Seconds(int seconds)
        {
            // Each host frame is stepped with 1f, so timers see one second per iteration.
            for (int i = 0; i < seconds; i++) Host.Frame(1f);
        }
    }
}
