using HarmonyLib;
using ValheimAxiom.Core;

namespace ValheimAxiom.Studio.Selection
{
    [HarmonyPatch(typeof(LodFadeInOut), "Awake")]
    internal static class StudioVegetationImmediateVisibilityPatch
    {
        private static bool Prefix()
        {
            // Returning false skips LodFadeInOut.Awake while the editor is active, so plants
            // spawned during editing show at once.
            return !EditorState.IsActive;
        }
    }
}
