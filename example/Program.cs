// The host's part (what BepInEx and the game do): loads the plugin, builds the stand-in world, runs frames
// and plays commands, one a line, from a script file or standard input. See the README.
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;
using ValheimAxiom;

internal static class Program
{
    /// <summary>
    /// Every simulated frame advances by this fixed step, so runs are repeatable. The wait command
    /// turns seconds into frames with it: "wait 0.5" is 0.5 / (1/60) = 30 frames.
    /// </summary>
    private const float FrameTime = 1f / 60f;

    private static int Main(string[] args)
    {
        // Without the environment variable, each run gets a new folder under the temp path, named
        // with the first 8 hex digits of a fresh GUID. That way runs never share a save.
        Paths.GameRootPath = Environment.GetEnvironmentVariable("VALHEIMAXIOM_GAME_ROOT")
            ?? Path.Combine(Path.GetTempPath(), "ValheimAxiomGame-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        // The save folder is built from the game root, so the root has to be assigned before the
        // world is created.
        StandInWorld.Create(Path.Combine(Paths.GameRootPath, "save"));
        GameObject manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        // Adding the component runs the plugin's Awake. That binds the config, applies the Harmony
        // patches and attaches the editor host.
        manager.AddComponent<Plugin>();
        // Two frames run before any command is read, so the newly added components get updated
        // before the first input.
        Frames(2);
        Console.WriteLine("started: game folder " + Paths.GameRootPath);
        // The first argument names a script file; without one, commands come from standard input.
        // Reading stops at end of input.
        TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
        string line;
        while ((line = input.ReadLine()) != null)
        {
            line = line.Trim();
            // Lines are trimmed first, so blank lines and lines whose first visible character is #
            // are skipped.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            try { Run(line); }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            // Exceptions that Host collected during the command's frames are printed after it and
            // then cleared, so each one is reported once, under the command that caused it.
            foreach (Exception e in Host.Exceptions) Console.WriteLine("exception: " + e.GetType().Name + ": " + e.Message);
            Host.Exceptions.Clear();
        }
        return 0;
    }

    private static void Run(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = line.Substring(w[0].Length).Trim();
        switch (w[0])
        {
            // The key is held for exactly one frame, then released, and one more frame runs so the
            // release is seen.
            case "key": Host.KeyDown(Key(w[1])); Frames(1); Host.KeyUp(Key(w[1])); Frames(1); break;
            case "down": Host.KeyDown(Key(w[1])); Frames(1); break;
            // Lines are split on spaces with empty entries dropped, so repeated spaces do no harm.
            // The first word selects the command, and rest is everything after it, which lets ui
            // and type take arguments with spaces: "ui  Build Menu" gives rest "Build Menu". A
            // missing argument throws, and Main prints that as an error line.
            case "up": Host.KeyUp(Key(w[1])); Frames(1); break;
            case "mouse": Host.MouseMove(F(w[1]), F(w[2])); Frames(1); break;
            // With no button number, button 0 is used.
            case "click": Click(w.Length > 1 ? int.Parse(w[1]) : 0); break;
            case "drag": Drag(F(w[1]), F(w[2]), F(w[3]), F(w[4]), w.Length > 5 ? int.Parse(w[5]) : 0); break;
            case "scroll": Host.Scroll(F(w[1])); Frames(1); break;
            case "ui": Console.WriteLine(EventSystem.ClickElement(rest) ? "clicked " + rest : "error: no active UI element " + rest); Frames(1); break;
            case "type": Console.WriteLine(EventSystem.TypeText(rest) ? "typed" : "error: no focused input field"); Frames(1); break;
            case "frames": Frames(int.Parse(w[1])); break;
            // CeilToInt rounds partial frames up, so even a very short wait such as 0.001 s runs
            // one frame.
            case "wait": Frames(Mathf.CeilToInt(F(w[1]) / FrameTime)); break;
            // Newlines inside a text become " / ", so every screen text prints on one line.
            case "screen": foreach (string text in EventSystem.ActiveTexts()) Console.WriteLine("  " + text.Replace("\n", " / ")); break;
            case "world": PrintWorld(); break;
            case "height": Console.WriteLine("height " + StandInWorld.TerrainHeight(F(w[1]), F(w[2])).ToString("0.###", CultureInfo.InvariantCulture)); break;
            case "config": Console.Write(File.ReadAllText(Plugin.Instance.Config.ConfigFilePath)); break;
            default: Console.WriteLine("error: unknown command " + w[0]); break;
        }
    }

    private static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Host.Frame(FrameTime);
    }

    private static void Click(int button)
    {
        Host.MouseButton(button, true); Frames(1);
        Host.MouseButton(button, false); Frames(1);
    }

    /// <summary>
    /// The pointer moves to the start, presses, and then moves in ten equal steps, one frame each,
    /// before releasing. From (0,0) to (100,50) the first step is (10,5) and step ten lands exactly
    /// on (100,50). The whole drag takes 13 frames.
    /// </summary>
    private static void Drag(float x1, float y1, float x2, float y2, int button)
    {
        Host.MouseMove(x1, y1); Frames(1);
        Host.MouseButton(button, true); Frames(1);
        for (int i = 1; i <= 10; i++) { Host.MouseMove(x1 + (x2 - x1) * i / 10f, y1 + (y2 - y1) * i / 10f); Frames(1); }
        Host.MouseButton(button, false); Frames(1);
    }

    private static void PrintWorld()
    {
        foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
        {
            // Views that are not valid are skipped, because only valid ones have a ZDO to look up
            // the prefab name from.
            if (!view.IsValid()) continue;
            Transform t = view.transform;
            Console.WriteLine("  " + ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab()).name + " at " + t.position.ToString("F2")
                + " rot " + t.rotation.eulerAngles.ToString("F1") + " scale " + t.localScale.ToString("F2"));
        }
    }

    /// <summary>
    /// Key names are parsed case-insensitively, so "space" and "Space" are the same key. An unknown
    /// name throws, and Main reports it as an error.
    /// </summary>
    private static KeyCode Key(string name) { return (KeyCode)Enum.Parse(typeof(KeyCode), name, true); }

    /// <summary>
    /// The invariant culture makes "." the decimal separator whatever the system locale is, so
    /// scripts parse the same everywhere.
    /// </summary>
    private static float F(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }
}
