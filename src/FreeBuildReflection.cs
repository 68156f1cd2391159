/*
 * Provides reflection helpers and Harmony patches that relax the game's build-stability and
 * placement checks. MethodsByReturn and VoidMethods find methods by type name, method name and
 * return type, so a patch's target list is simply empty when a type or method is not found. Field
 * writes go through a cache that searches base classes and remembers misses.
 * ForcePlacementValidThrottled sets the player's placement status to a valid value at most four
 * times a second. The two patch classes overwrite WearNTear results in postfixes, depending on
 * Plugin flags.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace ValheimAxiom
{
    internal static class FreeBuildReflection
    {
        /// <summary>
        /// The value written to support fields and returned from support getters to mean unlimited
        /// support.
        /// </summary>
        internal const float HugeSupport = 999999f;

        /// <summary>
        /// Only methods declared on the type itself are searched, not inherited ones; every
        /// overload matching both name and return type is yielded. The lookup runs lazily, when the
        /// result is enumerated.
        /// </summary>
        internal static IEnumerable<MethodInfo> MethodsByReturn(string typeName, System.Type returnType, params string[] names)
        {
            System.Type type = AccessTools.TypeByName(typeName);
            if (type == null)
                yield break;

            HashSet<string> wanted = new HashSet<string>(names);
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
            {
                if (!wanted.Contains(method.Name))
                    continue;
                if (method.ReturnType != returnType)
                    continue;
                yield return method;
            }
        }

        /// <summary>
        /// Same search as MethodsByReturn, restricted to methods that return void.
        /// </summary>
        internal static IEnumerable<MethodInfo> VoidMethods(string typeName, params string[] names)
        {
            System.Type type = AccessTools.TypeByName(typeName);
            if (type == null)
                yield break;

            HashSet<string> wanted = new HashSet<string>(names);
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
            {
                if (!wanted.Contains(method.Name))
                    continue;
                if (method.ReturnType != typeof(void))
                    continue;
                yield return method;
            }
        }

        /// <summary>
        /// Fields missing from the instance's type are skipped silently by TrySetFieldCached.
        /// </summary>
        internal static void ForceStableCached(object instance)
        {
            if (instance == null)
                return;

            TrySetFieldCached(instance, "m_support", HugeSupport);
            TrySetFieldCached(instance, "m_maxSupport", HugeSupport);
            TrySetFieldCached(instance, "m_unsupported", false);
        }

        /// <summary>
        /// Null is written only to reference-typed fields, float and bool values only to fields of
        /// exactly that type, and any other value only when the field type accepts it. Every
        /// exception is swallowed.
        /// </summary>
        internal static void TrySetFieldCached(object instance, string fieldName, object value)
        {
            try
            {
                FieldInfo field = GetField(instance.GetType(), fieldName);
                if (field == null)
                    return;

                if (value == null && field.FieldType.IsValueType)
                    return;

                if (field.FieldType == typeof(float) && value is float f)
                    field.SetValue(instance, f);
                else if (field.FieldType == typeof(bool) && value is bool b)
                    field.SetValue(instance, b);
                else if (value == null || field.FieldType.IsInstanceOfType(value))
                    field.SetValue(instance, value);
            }
            catch { }
        }

        /// <summary>
        /// Maps type to field name to FieldInfo; a null entry records a miss, so failed lookups are
        /// not repeated.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<System.Type, System.Collections.Generic.Dictionary<string, FieldInfo>> FieldCache = new System.Collections.Generic.Dictionary<System.Type, System.Collections.Generic.Dictionary<string, FieldInfo>>();

        private static FieldInfo GetField(System.Type type, string fieldName)
        {
            if (type == null)
                return null;

            System.Collections.Generic.Dictionary<string, FieldInfo> byType;
            if (!FieldCache.TryGetValue(type, out byType))
            {
                byType = new System.Collections.Generic.Dictionary<string, FieldInfo>();
                FieldCache[type] = byType;
            }

            FieldInfo found;
            if (!byType.TryGetValue(fieldName, out found))
            {
                System.Type searchType = type;
                // Walks up the base types because GetField with NonPublic does not return private
                // fields declared on base classes.
                while (searchType != null && found == null)
                {
                    found = searchType.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    searchType = searchType.BaseType;
                }
                byType[fieldName] = found;
            }

            return found;
        }

        /// <summary>
        /// Realtime timestamp before which further placement patches are skipped.
        /// </summary>
        private static float _nextPlacementPatchTime;

        internal static void ForcePlacementValidThrottled(object player)
        {
            if (player == null)
                return;
            if (!Plugin.FreeBuildEnabled)
                return;
            if (Time.realtimeSinceStartup < _nextPlacementPatchTime)
                return;

            // Limits the write to once per 0.25 s of real time, independent of the game's time
            // scale.
            _nextPlacementPatchTime = Time.realtimeSinceStartup + 0.25f;

            try
            {
                FieldInfo status = GetField(player.GetType(), "m_placementStatus");
                if (status != null && status.FieldType.IsEnum)
                {
                    object validValue;
                    try
                    {
                        // If the enum has no Valid member, falls back to the lowest value, since
                        // Enum.GetValues orders values by number.
                        validValue = System.Enum.Parse(status.FieldType, "Valid");
                    }
                    catch
                    {
                        validValue = System.Enum.GetValues(status.FieldType).GetValue(0);
                    }
                    status.SetValue(player, validValue);
                }
            }
            catch { }
        }
    }

    [HarmonyPatch]
    public static class WearNTearBoolPatches
    {
        /// <summary>
        /// Harmony patches every method returned here; an empty sequence means nothing is patched.
        /// </summary>
        public static IEnumerable<MethodBase> TargetMethods()
        {
            return FreeBuildReflection.MethodsByReturn(
                "WearNTear",
                typeof(bool),
                "HaveSupport",
                "IsSupported",
                "CanBeRemoved",
                "CanBeRotated"
            );
        }

        /// <summary>
        /// Replaces the original result with true whenever stability is disabled; otherwise the
        /// original result is kept.
        /// </summary>
        public static void Postfix(ref bool __result)
        {
            if (Plugin.ShouldDisableStability)
                __result = true;
        }
    }

    [HarmonyPatch]
    public static class WearNTearFloatPatches
    {
        public static IEnumerable<MethodBase> TargetMethods()
        {
            return FreeBuildReflection.MethodsByReturn(
                "WearNTear",
                typeof(float),
                "GetSupport",
                "GetMaxSupport",
                "GetWear",
                "GetHealthPercentage"
            );
        }

        /// <summary>
        /// Harmony injects the original method, so this one postfix can branch on which getter it
        /// is running after.
        /// </summary>
        public static void Postfix(MethodBase __originalMethod, ref float __result)
        {
            if (!Plugin.FreeBuildEnabled)
                return;

            string name = __originalMethod?.Name ?? string.Empty;

            if (name == "GetSupport" || name == "GetMaxSupport")
            {
                // Either flag is enough here: with only the height limit ignored, GetSupport still
                // returns 999999.
                if (Plugin.ShouldDisableStability || Plugin.ShouldIgnoreHeightLimit)
                    __result = FreeBuildReflection.HugeSupport;
            }

            if (name == "GetWear" && Plugin.ShouldDisableStability)
                __result = 0f;
        }
    }
}
