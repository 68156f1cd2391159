/*
 * Registers the mod with BepInEx and, in Awake, binds the editor and free-build settings to the
 * plugin's config file, applies every Harmony patch in the assembly and attaches EditorHost to the
 * plugin's GameObject. Other code reads the static config entries and the derived Should flags.
 * Before Awake runs those entries are null, and the flags then report false without touching them.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ValheimAxiom.Core;

namespace ValheimAxiom
{
    /// <summary>
    /// The BepInEx entry point. Binds the build-rule settings, applies every Harmony patch class of
    /// this assembly and starts the Studio editor.
    /// </summary>
    [BepInPlugin(PluginGuid, "ValheimAxiom", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same GUID serves as the Harmony instance id.
        /// </summary>
        public const string PluginGuid = "valheimaxiom";

        /// <summary>
        /// Set in Awake. SaveConfigNow tolerates it being null.
        /// </summary>
        public static Plugin Instance { get; private set; }
        public static ConfigEntry<float> BuilderFlySpeed;
        public static ConfigEntry<bool> RespectVanillaBuildRules;
        public static ConfigEntry<bool> NoStability;
        public static ConfigEntry<bool> IgnoreHeightLimit;
        public static ConfigEntry<bool> FreeRequirements;

        // The relaxed rules apply only while the vanilla build rules are off.
        public static bool FreeBuildEnabled => RespectVanillaBuildRules != null && !RespectVanillaBuildRules.Value;
        /// <summary>
        /// FreeBuildEnabled is checked first and &amp;&amp; short-circuits, so these flags never
        /// read an entry that has not been bound yet.
        /// </summary>
        public static bool ShouldDisableStability => FreeBuildEnabled && NoStability.Value;
        public static bool ShouldIgnoreHeightLimit => FreeBuildEnabled && IgnoreHeightLimit.Value;
        public static bool ShouldIgnoreRequirements => FreeBuildEnabled && FreeRequirements.Value;

        private void Awake()
        {
            Instance = this;
            // Each Bind reads the saved value from the config file, or uses the default given here
            // when there is none.
            BuilderFlySpeed = Config.Bind("Editor", "BuilderFlySpeed", 18f, "Flight speed of the editor camera in m/s.");
            RespectVanillaBuildRules = Config.Bind("FreeBuild", "RespectVanillaBuildRules", false, "Keep the game's own build rules; the options below then have no effect.");
            NoStability = Config.Bind("FreeBuild", "NoStability", false, "Pieces need no support.");
            IgnoreHeightLimit = Config.Bind("FreeBuild", "IgnoreHeightLimit", false, "Build above the game's height limit.");
            FreeRequirements = Config.Bind("FreeBuild", "FreeRequirements", false, "Build without the pieces' materials.");
            // The settings are bound before patching, so patched code that runs from now on finds
            // the entries set.
            new Harmony(PluginGuid).PatchAll(typeof(Plugin).Assembly);
            gameObject.AddComponent<EditorHost>();
        }

        public static void SaveConfigNow()
        {
            // Writes the current entry values to the config file; does nothing before Awake has
            // run.
            Instance?.Config.Save();
        }
    }
}
