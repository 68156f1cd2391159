using System;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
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
            // A new start is a new process: the Studio's lazily bound settings are unbound again.
            typeof(StudioShortcutBindings).GetField("_initialized", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            typeof(StudioLanguage).GetField("_language", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            StandInWorld.Create();
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Frames(2);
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
    }
}
