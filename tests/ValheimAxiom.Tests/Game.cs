using System;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using ValheimAxiom.Core;
using ValheimAxiom.Studio.Selection;
using ValheimAxiom;
using ValheimAxiom.UI.Studio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimAxiom.Tests
{
    /// <summary>Starts the plugin the way the host does, on the stand-in world, one game at a time.</summary>
    internal static class Game
    {
        public static string Root;

        /// <summary>A fresh game folder, or with nextStart the same folder as the last start (a restart of the game).</summary>
        public static void Start(bool nextStart = false, string config = null)
        {
            Host.Reset();
            new Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
            if (!nextStart) Root = Path.Combine(Path.GetTempPath(), "ValheimAxiomTest-" + Guid.NewGuid().ToString("N"));
            Paths.GameRootPath = Root;
            if (config != null)
            {
                Directory.CreateDirectory(Paths.ConfigPath);
                File.WriteAllText(ConfigPath, config);
            }
            // A new start is a new process: the Studio's lazily bound settings and its per-session state start
            // empty again, and the game's prefabs (which the stand-in world makes anew) are looked up again.
            Fresh(typeof(StudioShortcutBindings), "_initialized", "CustomKeys", "CustomCtrl", "CustomAlt", "CustomShift", "CustomNames", "CustomActions");
            Fresh(typeof(StudioLanguage), "_language");
            Fresh(typeof(StudioSelectionHover), "_prefabSearchCache", "_editorForcedTimeActive", "_editorForcedWeatherActive");
            Fresh(typeof(WorkspaceCanvasModule), "_hasEditorMenuThisSession");
            StandInWorld.Create();
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Frames(2);
        }

        private static void Fresh(Type type, params string[] fields)
        {
            foreach (string name in fields)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic);
                if (field.GetValue(null) is System.Collections.IDictionary map) map.Clear();
                else field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            }
        }

        public static string ConfigPath => Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg");

        public static string ConfigText => File.ReadAllText(ConfigPath);

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Host.Frame(1f / 60f);
        }

        public static void Key(KeyCode key)
        {
            Host.KeyDown(key); Frames(1);
            Host.KeyUp(key); Frames(1);
        }

        /// <summary>Starts the game and opens the Studio with RightShift (the first time through its warm-up).</summary>
        public static void StartEditor()
        {
            Start();
            Key(KeyCode.RightShift);
            for (int i = 0; i < 600 && !EditorState.IsActive; i++) Frames(1);
            Frames(5);
            Assert.True(EditorState.IsActive);
        }

        /// <summary>Spawns a networked piece of the stand-in world's prefab.</summary>
        public static GameObject Place(string prefab, Vector3 position)
        {
            GameObject go = ZNetScene.instance.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
            Frames(2);
            return go;
        }

        /// <summary>Clicks the active UI element labelled (or named) label, as the example's ui command does.</summary>
        public static void Ui(string label)
        {
            Assert.True(EventSystem.ClickElement(label), "no active UI element " + label);
            Frames(2);
        }

        public static void Mouse(Vector3 screen)
        {
            Host.MouseMove(screen.x, screen.y);
            Frames(1);
        }

        /// <summary>Moves the mouse onto a world point through the active camera and clicks there.</summary>
        public static void ClickAt(Vector3 world, int button = 0)
        {
            Mouse(Camera.main.WorldToScreenPoint(world));
            Host.MouseButton(button, true); Frames(1);
            Host.MouseButton(button, false); Frames(2);
        }
    }
}
