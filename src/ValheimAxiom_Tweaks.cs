using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimAxiom
{
    // Ignoriert den Stabilitaetscheck komplett.
    // WearNTear darf keine Techpunkte, keine Traeger und keine Fundamente benoetigen.
    [HarmonyPatch]
    public static class WearNTearDamagePatches
    {
        /// <summary>
        /// Damage, destroy and remove are patched by name, so every matching void overload of
        /// WearNTear is covered.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            return FreeBuildReflection.VoidMethods("WearNTear", new[] { "ApplyDamage", "Destroy", "Remove" });
        }

        /// <summary>
        /// This always returns true, so the original method still runs. The patch only forces the
        /// piece stable before it does.
        /// </summary>
        public static bool Prefix(object __instance)
        {
            if (!Plugin.ShouldDisableStability) return true;
            FreeBuildReflection.ForceStableCached(__instance);
            return true;
        }
    }

    [HarmonyPatch]
    public static class PlayerBoolPatches
    {
        public static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Only the bool-returning overloads of these Player methods are patched.
            return FreeBuildReflection.MethodsByReturn("Player", typeof(bool), new[] { "HaveRequirements", "CheckCanRemovePiece", "CheckCanBuild" });
        }

        public static void Postfix(System.Reflection.MethodBase __originalMethod, ref bool __result)
        {
            // The build and remove checks pass whenever free build is on. HaveRequirements passes
            // only when requirements are ignored as well. A null original method gives an empty
            // name, which also forces true.
            if (!Plugin.FreeBuildEnabled) return;

            string name = __originalMethod?.Name ?? string.Empty;
            if (name == "HaveRequirements" && !Plugin.ShouldIgnoreRequirements) return;
            __result = true;
        }
    }

    // Nachbearbeitet die Piece-Ghost-Methoden. Das erfasst sie unabhaengig von der exakten spaeteren Valheim-Signatur.
    [HarmonyPatch]
    public static class PlayerPlacementGhostPatches
    {
        public static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            return FreeBuildReflection.VoidMethods("Player", new[] { "UpdatePlacement", "UpdatePlacementGhost", "SetupPlacementGhost" });
        }

        public static void Postfix(object __instance)
        {
            // There is no flag check here, so this runs after every placement update.
            FreeBuildReflection.ForcePlacementValidThrottled(__instance);
        }
    }

    [HarmonyPatch]
    public static class PrivateAreaPatches
    {
        public static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            return FreeBuildReflection.MethodsByReturn("PrivateArea", typeof(bool), new[] { "CheckAccess" });
        }

        public static void Postfix(ref bool __result)
        {
            // Access is granted to every caller while free build is on. When it is off, the
            // original result stands.
            if (Plugin.FreeBuildEnabled) __result = true;
        }
    }

    [HarmonyPatch]
    internal static class WearNTearDamageEditorStagingPatch
    {
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            return FreeBuildReflection.VoidMethods("WearNTear", new[] { "Damage" });
        }

        private static bool Prefix(WearNTear __instance)
        {
            // Returning false skips Damage entirely for staging pieces. Networked pieces take
            // damage as usual.
            return !EditorStagingWearNTearHelper.IsUnnetworkedStaging(__instance);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Awake")]
    public static class WearNTearAwakeEditorStagingPatch
    {
        private static bool Prefix(WearNTear __instance)
        {
            if (__instance == null)
                return true;

            // This test is narrower than IsUnnetworkedStaging. It covers only a marked parent or
            // no ZNetView on the piece's own object, and it ignores disabled views and missing
            // ZDOs.
            bool staging = __instance.GetComponentInParent<EditorStagingMarker>() != null ||
                           __instance.GetComponent<ZNetView>() == null;

            if (!staging)
                return true;

            // Awake is skipped for staging pieces, so the stable state is forced here instead.
            FreeBuildReflection.ForceStableCached(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(WearNTear), "GetSupport")]
    public static class WearNTearGetSupportEditorStagingPatch
    {
        private static bool Prefix(WearNTear __instance, ref float __result)
        {
            if (!EditorStagingWearNTearHelper.ShouldSkipWearUpdate(__instance))
                return true;

            // The max support below returns the same value, so staging pieces always report full
            // support.
            __result = FreeBuildReflection.HugeSupport;
            return false;
        }
    }

    [HarmonyPatch(typeof(WearNTear), "GetMaxSupport")]
    public static class WearNTearGetMaxSupportEditorStagingPatch
    {
        private static bool Prefix(WearNTear __instance, ref float __result)
        {
            if (!EditorStagingWearNTearHelper.ShouldSkipWearUpdate(__instance))
                return true;

            __result = FreeBuildReflection.HugeSupport;
            return false;
        }
    }

    [HarmonyPatch(typeof(WearNTear), "GetHealthPercentage")]
    public static class WearNTearGetHealthPercentageEditorStagingPatch
    {
        private static bool Prefix(WearNTear __instance, ref float __result)
        {
            if (!EditorStagingWearNTearHelper.ShouldSkipWearUpdate(__instance))
                return true;

            // 1 means full health.
            __result = 1f;
            return false;
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
    public static class HudUpdateCrosshairEditorStagingPatch
    {
        private static bool Prefix()
        {
            return !ValheimAxiom.Core.EditorState.IsActive;
        }
    }

    [HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
    public static class WearNTearUpdateSupportEditorStagingPatch
    {
        private static bool Prefix(WearNTear __instance)
        {
            return !EditorStagingWearNTearHelper.ShouldSkipWearUpdate(__instance);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
    public static class WearNTearUpdateWearEditorStagingPatch
    {
        private static bool Prefix(WearNTear __instance)
        {
            return !EditorStagingWearNTearHelper.ShouldSkipWearUpdate(__instance);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "UpdateCover")]
    public static class WearNTearUpdateCoverEditorStagingPatch
    {
        private static bool Prefix(WearNTear __instance)
        {
            return !EditorStagingWearNTearHelper.ShouldSkipWearUpdate(__instance);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "UpdateAshlandsMaterialValues")]
    public static class WearNTearUpdateAshlandsMaterialValuesEditorStagingPatch
    {
        private static bool Prefix(WearNTear __instance)
        {
            return !EditorStagingWearNTearHelper.ShouldSkipWearUpdate(__instance);
        }
    }

    [HarmonyPatch]
    public static class WearNTearUpdaterEditorStagingPatch
    {
        /// <summary>
        /// The lookup is by name, with the (float, float) overload, and returns null when the type
        /// or the method is missing.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            var type = AccessTools.TypeByName("WearNTearUpdater");
            if (type == null)
                return null;

            return AccessTools.Method(
                type,
                "UpdateWearNTear",
                new[] { typeof(float), typeof(float) });
        }

        private static bool Prefix()
        {
            // This halts the whole updater while the editor is active, not just staging pieces, so
            // real pieces also stop updating during editing.
            return !ValheimAxiom.Core.EditorState.IsActive;
        }
    }

    [HarmonyPatch]
    public static class TreeBaseAwakeEditorStagingPatch
    {
        private static MethodBase TargetMethod()
        {
            var type = AccessTools.TypeByName("TreeBase");
            if (type == null)
                return null;

            return AccessTools.Method(type, "Awake");
        }

        private static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null)
                return true;

            // Trees under a staging marker skip Awake. All other trees run it.
            return __instance.GetComponentInParent<EditorStagingMarker>() == null;
        }
    }

    internal static class EditorStagingWearNTearHelper
    {
        /// <summary>
        /// This returns true for editor-only copies: a marked parent, a stale cached view, no view
        /// or a disabled view, or no ZDO. The checks run in order, so the cheap marker test comes
        /// first.
        /// </summary>
        internal static bool IsUnnetworkedStaging(WearNTear wear)
        {
            if (wear == null)
                return false;

            var go = wear.gameObject;
            if (go == null)
                return false;

            if (wear.GetComponentInParent<EditorStagingMarker>() != null)
                return true;

            if (HasStaleWearNetworkView(wear))
                return true;

            var view = go.GetComponent<ZNetView>();
            if (view == null)
                return true;

            if (!view.enabled)
                return true;

            try
            {
                var getZDO = AccessTools.Method(typeof(ZNetView), "GetZDO");
                if (getZDO == null)
                    return true;

                // A null ZDO counts as staging.
                return getZDO.Invoke(view, null) == null;
            }
            catch
            {
                // A reflection failure counts as staging, so the piece skips damage and wear.
                return true;
            }
        }

        /// <summary>
        /// This checks the cached m_nview field, not the component on the object.
        /// </summary>
        private static bool HasStaleWearNetworkView(WearNTear wear)
        {
            try
            {
                var field = AccessTools.Field(typeof(WearNTear), "m_nview");
                if (field == null)
                    return false;

                object value = field.GetValue(wear);
                // An unset field counts as stale.
                if (value == null)
                    return true;

                var view = value as ZNetView;
                // A value of another type is not treated as stale.
                if (object.ReferenceEquals(view, null))
                    return false;

                // Unity's overloaded == catches a destroyed view whose managed reference still
                // exists. ReferenceEquals above separates that case from a real null.
                if ((UnityEngine.Object)view == null)
                    return true;

                // A view that belongs to a different GameObject also counts as stale.
                return view.gameObject != wear.gameObject;
            }
            catch
            {
                return false;
            }
        }

        internal static bool ShouldSkipWearUpdate(WearNTear wear)
        {
            // Null, staging and disabled WearNTear components all skip the wear and support
            // updates.
            if (wear == null)
                return true;

            if (IsUnnetworkedStaging(wear))
                return true;

            if (!wear.enabled)
                return true;

            return false;
        }
    }

    internal static class InputBlockRules
    {
        public static bool IsBuilderActive => false;

        public static bool ShouldBlock(string name)
        {
            return false;
        }
    }
}
