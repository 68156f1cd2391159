/*
 * Harmony prefix patches on game methods that change their behaviour around the studio editor,
 * each returning false to skip the original and, where the original returns a value, supplying
 * __result. The decisions come from StudioSelectionHover, StudioStructuralIntegrityPreview and
 * EditorState; the patches hold no state of their own. Structure pieces can be kept from removal,
 * made to report support and given preview colours. Net time, environment and audio updates can be
 * held back, and ZInput button and key queries report false in the editor except for escape and
 * back inputs. A small component hands its camera to StudioSelectionHover after each frame's
 * updates.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using ValheimAxiom.Core;

namespace ValheimAxiom.Studio.Selection
{
    [HarmonyPatch]
    internal static class StudioStructuralEditorRemoveGuardPatch
    {
        /// <summary>
        /// Prefers the Remove overload taking a bool and falls back to the parameterless one when
        /// that overload is absent.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            MethodInfo method = AccessTools.Method(typeof(WearNTear), "Remove", new Type[] { typeof(bool) });
            if (method != null)
            {
                return method;
            }

            return AccessTools.Method(typeof(WearNTear), "Remove", Type.EmptyTypes);
        }

        private static bool Prefix(WearNTear __instance)
        {
            // Returning false skips Remove, so the piece survives.
            return !StudioSelectionHover.ShouldBlockWearNTearDestruction(__instance);
        }
    }

    [HarmonyPatch]
    internal static class StudioStructuralEditorHaveSupportGuardPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(WearNTear), "HaveSupport", Type.EmptyTypes);
        }

        private static bool Prefix(WearNTear __instance, ref bool __result)
        {
            if (!StudioSelectionHover.ShouldForceWearSupport(__instance))
            {
                return true;
            }

            // Skipping the original with a true result makes the piece report support regardless
            // of the real structure.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class StudioStructuralEditorSupportColorGuardPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(WearNTear), "GetSupportColorValue", Type.EmptyTypes);
        }

        private static bool Prefix(WearNTear __instance, ref float __result)
        {
            // When the preview supplies a value it replaces the game's support colour value;
            // otherwise the original computes it.
            if (StudioStructuralIntegrityPreview.TryGetColorValue(__instance, out __result))
            {
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch]
    internal static class StudioWorldTimePausePatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(ZNet), "UpdateNetTime", new Type[] { typeof(float) });
        }

        private static bool Prefix()
        {
            // While paused, UpdateNetTime is skipped, so the network clock does not advance.
            return !StudioSelectionHover.WorldTimePaused;
        }
    }

    [HarmonyPatch]
    internal static class StudioFastEditorEnvManFixedUpdatePatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(EnvMan), "FixedUpdate", Type.EmptyTypes);
        }

        private static bool Prefix()
        {
            // Outside the editor the original always runs; inside it, only when weather needs
            // environment ticks.
            return !EditorState.IsActive || StudioSelectionHover.ShouldAllowEnvManTickInEditorForWeather();
        }
    }

    [HarmonyPatch]
    internal static class StudioFastEditorEnvManUpdatePatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(EnvMan), "Update", Type.EmptyTypes);
        }

        private static bool Prefix()
        {
            return !EditorState.IsActive || StudioSelectionHover.ShouldAllowEnvManTickInEditorForWeather();
        }
    }

    [HarmonyPatch]
    internal static class StudioFastEditorAudioManUpdatePatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(AudioMan), "Update", Type.EmptyTypes);
        }

        private static bool Prefix()
        {
            // Same gating as the environment patches, but decided by the audio weather check.
            return !EditorState.IsActive || StudioSelectionHover.ShouldAllowAudioManTickInEditorForWeather();
        }
    }

    [HarmonyPatch]
    internal static class StudioEditorZInputShortcutBlockPatch
    {
        /// <summary>
        /// Yields every bool-returning ZInput method, public or not, static or instance, whose name
        /// matches a listed name, so all overloads are patched; nothing is patched when the type
        /// cannot be found.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            Type zInput = AccessTools.TypeByName("ZInput");
            if (zInput == null)
            {
                yield break;
            }

            string[] names = new string[]
            {
                "GetButton",
                "GetButtonDown",
                "GetButtonUp",
                "GetKey",
                "GetKeyDown",
                "GetKeyUp",
                "GetMouseButton",
                "GetMouseButtonDown",
                "GetMouseButtonUp"
            };

            for (int i = 0; i < names.Length; i++)
            {
                MethodInfo[] methods = zInput.GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);

                for (int m = 0; m < methods.Length; m++)
                {
                    MethodInfo method = methods[m];
                    if (method == null)
                    {
                        continue;
                    }

                    if (method.ReturnType != typeof(bool))
                    {
                        continue;
                    }

                    if (!string.Equals(method.Name, names[i], StringComparison.Ordinal))
                    {
                        continue;
                    }

                    yield return method;
                }
            }
        }

        /// <summary>
        /// In the editor every patched query answers false, as if nothing were pressed, except
        /// escape and back inputs, which reach the original.
        /// </summary>
        private static bool Prefix(MethodBase __originalMethod, object[] __args, ref bool __result)
        {
            if (!EditorState.IsActive)
            {
                return true;
            }

            if (IsEscapeZInputCall(__originalMethod, __args))
            {
                return true;
            }

            __result = false;
            return false;
        }

        /// <summary>
        /// True when the method name contains Key or Button and any argument is KeyCode.Escape or
        /// one of the listed names, compared case-insensitively; GetButtonDown("JoyButtonB")
        /// passes, GetKey(KeyCode.Space) does not.
        /// </summary>
        private static bool IsEscapeZInputCall(MethodBase method, object[] args)
        {
            if (method == null || args == null || args.Length == 0)
            {
                return false;
            }

            string name = method.Name ?? string.Empty;
            if (name.IndexOf("Key", StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("Button", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }

            for (int i = 0; i < args.Length; i++)
            {
                object arg = args[i];
                if (arg == null)
                {
                    continue;
                }

                if (arg is KeyCode && (KeyCode)arg == KeyCode.Escape)
                {
                    return true;
                }

                string keyName = arg as string;
                if (string.IsNullOrEmpty(keyName))
                {
                    continue;
                }

                if (string.Equals(keyName, "Escape", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(keyName, "Esc", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(keyName, "JoyButtonB", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(keyName, "JoyButton1", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }

    internal sealed class BlueprintCaptureStudioCameraStabilizer : MonoBehaviour
    {
        public Camera Target;

        /// <summary>
        /// LateUpdate runs after all Update calls, so StudioSelectionHover's adjustments are
        /// applied after other scripts have moved the camera that frame.
        /// </summary>
        private void LateUpdate()
        {
            // Nothing happens until Target is assigned.
            if (Target == null)
            {
                return;
            }

            StudioSelectionHover.ApplyBlueprintCaptureStudioCameraLate(Target);
        }
    }
}
