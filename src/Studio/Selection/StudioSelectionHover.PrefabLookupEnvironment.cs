/*
 * Turns a loose prefab name into a loaded network prefab, writes edited objects' transforms back
 * to their network views, and drives the editor's time-of-day and weather preview through the
 * in-game console and environment manager. A name lookup goes from ResolvePrefabByName to direct
 * ZNetScene lookups, then a fixed alias table, then a scored scan over every registered prefab;
 * each result, a miss included, is stored in _prefabSearchCache under the cleaned name. Persisting
 * marks each Piece as placed by the local player, publishes the related ZNetViews through
 * StudioWorldSync, then overwrites ZSyncTransform caches with the live transform. Environment
 * control sends console commands and records what took effect in shared static fields. Most steps
 * catch exceptions and report failure as null, false, 0 or an empty result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimAxiom.Core;

namespace ValheimAxiom.Studio.Selection
{
    public sealed partial class StudioSelectionHover : ValheimAxiom.Core.EditorModule
    {
        /// <summary>
        /// Removes the selection glow and move/rotation gizmo objects that the studio attaches
        /// under an object, matched by name prefix, so they don't travel with it when it is copied
        /// or saved. The root itself is never removed, even if its own name matches.
        /// </summary>
        private static void StripStudioRuntimeChildren(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            // Passing true includes inactive children, so hidden gizmo parts are found too.
            Transform[] all = go.GetComponentsInChildren<Transform>(true);
            if (all == null)
            {
                return;
            }

            // Walks backwards. Children come after their parents in this array, so nested matches
            // are handled before the objects that hold them.
            for (int i = all.Length - 1; i >= 0; i--)
            {
                Transform child = all[i];
                if (child == null || child.gameObject == null || child.gameObject == go)
                {
                    continue;
                }

                string name = child.gameObject.name;
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                bool isStudioRuntimeChild =
                    name.StartsWith("ValheimStudio_SelectionGlow", StringComparison.Ordinal) ||
                    name.StartsWith("glow_", StringComparison.Ordinal) ||
                    name.StartsWith(MoveGizmoRootName, StringComparison.Ordinal) ||
                    name.StartsWith(RotationGizmoRootName, StringComparison.Ordinal);

                if (!isStudioRuntimeChild)
                {
                    continue;
                }

                // Destroy only takes effect at the end of the frame, so deactivating first hides
                // the object at once. Each call has its own try so a failure in the first still
                // lets the second run.
                try { child.gameObject.SetActive(false); }
                catch { }

                try { UnityEngine.Object.Destroy(child.gameObject); }
                catch { }
            }
        }

        /// <summary>
        /// Returns the scene prefab that best matches a name, or null. The order of attempts is:
        /// vegetation alias for a few crop names, the cache, ZNetScene lookups by the cleaned name,
        /// the raw name and the preview-normalized name, the alias table, and finally a token
        /// search over all prefabs. Item names that can't be placed are rejected before any lookup.
        /// </summary>
        private static GameObject ResolvePrefabByName(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return null;
            }

            try
            {
                if (ZNetScene.instance == null)
                {
                    return null;
                }

                // The cleaned, trimmed name is both the cache key and the first lookup key, so
                // "Name(Clone)" and "Name" can share one entry as far as CleanCloneName maps them
                // together.
                string search = CleanCloneName(prefabName).Trim();
                if (search.Length == 0)
                {
                    return null;
                }

                if (IsNonPlaceableItemPrefabName(search))
                {
                    return null;
                }

                // For flax, linen and barley the cache is skipped and the alias is looked up again
                // on every call, so an item-drop prefab cached earlier can't hide the plant. If no
                // alias exists, the entry has already been removed, so the full search below runs.
                if (ShouldPreferVegetationAlias(search))
                {
                    _prefabSearchCache.Remove(search);
                    GameObject vegetationAlias = ResolveKnownBuildPrefabAlias(search);
                    if (vegetationAlias != null)
                    {
                        _prefabSearchCache[search] = vegetationAlias;
                        return vegetationAlias;
                    }
                }

                GameObject cached;
                // A cached null counts as a hit here: a name that failed once returns null at
                // once, without searching again.
                if (_prefabSearchCache.TryGetValue(search, out cached))
                {
                    // Item-drop entries are evicted and searched again, so the alias step below
                    // gets a chance to replace them with a placeable prefab.
                    if (cached != null && IsStandaloneItemDropPrefab(cached))
                    {
                        _prefabSearchCache.Remove(search);
                    }
                    else
                    {
                        return cached;
                    }
                }

                GameObject found = ZNetScene.instance.GetPrefab(search);
                if (found == null)
                {
                    // Falls back to the untrimmed input in case the prefab is registered under
                    // that exact form.
                    found = ZNetScene.instance.GetPrefab(prefabName);
                }
                if (found == null)
                {
                    found = ZNetScene.instance.GetPrefab(NormalizePreviewPrefabName(search));
                }

                // A bare item drop, for example the barley item rather than the plant, is swapped
                // for its alias. If no alias exists, found becomes null and the token search below
                // takes over.
                if (found != null && IsStandaloneItemDropPrefab(found))
                {
                    found = ResolveKnownBuildPrefabAlias(search);
                }

                if (found == null)
                {
                    found = ResolveKnownBuildPrefabAlias(search);
                }

                if (found == null)
                {
                    found = FindLoadedPiecePrefabByNameOrToken(search);
                }

                // Stores null as well, which turns later lookups of the same unknown name into
                // cheap misses.
                _prefabSearchCache[search] = found;
                return found;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Case-insensitive check for the three crop names whose alias lists in
        /// ResolveKnownBuildPrefabAlias point at pickables and plants. ResolvePrefabByName uses it
        /// to prefer those over a same-named item.
        /// </summary>
        private static bool ShouldPreferVegetationAlias(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return false;
            }

            string key = prefabName.ToLowerInvariant();
            return key == "flax" || key == "linen" || key == "barley";
        }

        /// <summary>
        /// Names containing "flour" or "dough", or ending in "seeds", are treated as inventory
        /// items that must not resolve to a prefab. For example "BarleyFlour" becomes "barleyflour"
        /// and returns true, "CarrotSeeds" returns true through the "seeds" ending, and "Barley"
        /// returns false.
        /// </summary>
        private static bool IsNonPlaceableItemPrefabName(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return false;
            }

            string key = prefabName.ToLowerInvariant();
            if (key == "barleyflour" || key == "flour" || key == "dough")
            {
                return true;
            }

            return key.Contains("flour") ||
                   key.Contains("dough") ||
                   key.Contains("_seeds") ||
                   key.EndsWith("seeds");
        }

        /// <summary>
        /// True only when the prefab or a child carries an ItemDrop and no TreeBase, Pickable or
        /// Plant exists anywhere below it, inactive children included. Null input and reflection or
        /// component errors return false.
        /// </summary>
        private static bool IsStandaloneItemDropPrefab(GameObject prefab)
        {
            if (prefab == null)
            {
                return false;
            }

            try
            {
                ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
                if (itemDrop == null)
                {
                    itemDrop = prefab.GetComponentInChildren<ItemDrop>(true);
                }
                if (itemDrop == null)
                {
                    return false;
                }

                // Crops and trees can own an ItemDrop shape, but they are still
                // valid grid-placeable vegetation props. Pure barley/flour item
                // drops must resolve to the real grid plant/pickable instead.
                if (prefab.GetComponentInChildren<TreeBase>(true) != null ||
                    prefab.GetComponentInChildren<Pickable>(true) != null ||
                    prefab.GetComponentInChildren<Plant>(true) != null)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps a fixed set of lowercased names to ordered lists of real prefab names and returns
        /// the first one ZNetScene knows. Names not in the switch return null at once. Lookups use
        /// each candidate exactly as written, so both capitalizations are listed where either may
        /// be registered.
        /// </summary>
        private static GameObject ResolveKnownBuildPrefabAlias(string prefabName)
        {
            if (ZNetScene.instance == null || string.IsNullOrEmpty(prefabName))
            {
                return null;
            }

            // Cleaned and lowercased here so callers may pass the raw or the already-trimmed form.
            // For example "Wood_Pole_2m" becomes "wood_pole_2m", which tries "wood_pole2" and then
            // "wood_pole".
            string clean = CleanCloneName(prefabName).Trim().ToLowerInvariant();
            string[] names = null;
            switch (clean)
            {
                case "wood_wall_2x1":
                    names = new string[] { "wood_wall", "wood_wall_half" };
                    break;
                case "wood_wall_2x2":
                    names = new string[] { "wood_wall", "woodwall" };
                    break;
                case "wood_floor_2x2":
                    names = new string[] { "wood_floor", "wood_floor_2x2" };
                    break;
                case "wood_floor_4x4":
                    names = new string[] { "wood_floor_2x2", "wood_floor" };
                    break;
                case "stone_floor_2x2":
                    names = new string[] { "stone_floor", "stone_floor_2x2" };
                    break;
                case "stone_floor_4x4":
                    names = new string[] { "stone_floor_2x2", "stone_floor" };
                    break;
                case "wood_corner_26":
                    names = new string[] { "wood_roof_ocorner", "wood_roof_icorner" };
                    break;
                case "wood_corner_45":
                    names = new string[] { "wood_roof_ocorner45", "wood_roof_icorner45" };
                    break;
                case "wood_stairs":
                    names = new string[] { "wood_stair", "wood_stepladder" };
                    break;
                case "wood_pole_1":
                case "wood_pole1":
                case "wood_pole_1m":
                    names = new string[] { "wood_pole", "wood_pole1" };
                    break;
                case "wood_pole_2":
                case "wood_pole2":
                case "wood_pole_2m":
                    names = new string[] { "wood_pole2", "wood_pole" };
                    break;
                case "round_table":
                    names = new string[] { "piece_table_round", "piece_table" };
                    break;
                case "wood_bench":
                    names = new string[] { "piece_bench01", "piece_bench" };
                    break;
                case "flax":
                case "linen":
                    names = new string[] { "Pickable_Flax", "pickable_flax", "Pickable_Flax_Wild", "sapling_flax", "plant_flax" };
                    break;
                case "barley":
                    names = new string[] { "Pickable_Barley", "pickable_barley", "sapling_barley", "Plant_Barley", "plant_barley" };
                    break;
            }

            if (names == null)
            {
                return null;
            }

            // Order matters: the first entry is the preferred match and later ones are fallbacks.
            // A lookup that throws only skips that one candidate.
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    GameObject found = ZNetScene.instance.GetPrefab(names[i]);
                    if (found != null)
                    {
                        return found;
                    }
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Last-resort fuzzy search. It scores every registered prefab against the normalized
        /// search text and keeps the single best one. Because the comparison is strictly
        /// greater-than, the earliest prefab in enumeration order wins a tie.
        /// </summary>
        private static GameObject FindLoadedPiecePrefabByNameOrToken(string search)
        {
            if (ZNetScene.instance == null || string.IsNullOrEmpty(search))
            {
                return null;
            }

            string normalizedSearch = NormalizePrefabSearchText(search);
            if (string.IsNullOrEmpty(normalizedSearch))
            {
                return null;
            }

            GameObject best = null;
            int bestScore = -1;
            foreach (GameObject candidate in EnumerateZNetScenePrefabs())
            {
                if (candidate == null)
                {
                    continue;
                }

                int score = ScorePrefabSearchMatch(candidate, normalizedSearch);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }

            // ScoreNormalizedText only returns 100, 94, 88, 82 or -1, so this cut-off accepts any
            // real match and rejects only prefabs with no match at all.
            return bestScore >= 80 ? best : null;
        }

        /// <summary>
        /// The score is the best of three texts: the prefab's object name, the name of the object
        /// holding its Piece component, which may be a child, and that Piece's m_name field read
        /// through reflection. Without a Piece, only the object name counts, and any error keeps
        /// whatever score was reached so far.
        /// </summary>
        private static int ScorePrefabSearchMatch(GameObject prefab, string normalizedSearch)
        {
            if (prefab == null || string.IsNullOrEmpty(normalizedSearch))
            {
                return -1;
            }

            int score = -1;
            string goName = NormalizePrefabSearchText(prefab.name);
            score = Math.Max(score, ScoreNormalizedText(goName, normalizedSearch));

            try
            {
                Component piece = prefab.GetComponent(typeof(Piece)) ??
                                  prefab.GetComponentInChildren(typeof(Piece), true);
                if (piece != null)
                {
                    score = Math.Max(score, ScoreNormalizedText(NormalizePrefabSearchText(piece.name), normalizedSearch));

                    // m_name is read through reflection with both public and non-public flags, so
                    // a missing field just leaves the score unchanged.
                    FieldInfo nameField = piece.GetType().GetField("m_name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (nameField != null)
                    {
                        object value = nameField.GetValue(piece);
                        if (value != null)
                        {
                            score = Math.Max(score, ScoreNormalizedText(NormalizePrefabSearchText(value.ToString()), normalizedSearch));
                        }
                    }
                }
            }
            catch { }

            return score;
        }

        /// <summary>
        /// Ranks how two normalized strings relate: 100 for an exact match, 94 when the candidate
        /// ends with the search, 88 when it contains it anywhere, and 82 when the search contains a
        /// candidate of at least 5 characters. Traced with search "woodwall": "woodwall" gives 100,
        /// "darkwoodwall" gives 94, "woodwallhalf" gives 88, "woodw" gives 82, and "wood" is too
        /// short and gives -1.
        /// </summary>
        private static int ScoreNormalizedText(string candidate, string search)
        {
            if (string.IsNullOrEmpty(candidate) || string.IsNullOrEmpty(search))
            {
                return -1;
            }

            if (candidate == search)
            {
                return 100;
            }

            if (candidate.EndsWith(search, StringComparison.OrdinalIgnoreCase))
            {
                return 94;
            }

            if (candidate.Contains(search))
            {
                return 88;
            }

            // The minimum length keeps short fragments such as "wood" from matching almost any
            // search.
            if (search.Contains(candidate) && candidate.Length >= 5)
            {
                return 82;
            }

            return -1;
        }

        /// <summary>
        /// Reduces a name to a comparison key: clone suffix removed, lowercased, leading "$piece_"
        /// or "piece_" dropped, and "$", spaces, underscores, hyphens and the degree sign removed.
        /// "26" and "45" are also removed anywhere in the text. For example "$piece_wood_corner_26"
        /// becomes "wood_corner_26", then "woodcorner26", then "woodcorner".
        /// </summary>
        private static string NormalizePrefabSearchText(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            string clean = CleanCloneName(value).Trim().ToLowerInvariant();
            // "$piece_" is checked before "piece_" because the shorter prefix would otherwise
            // never match a text that starts with "$". Both branches remove exactly the prefix
            // length, 7 or 6 characters.
            if (clean.StartsWith("$piece_", StringComparison.OrdinalIgnoreCase))
            {
                clean = clean.Substring(7);
            }
            else if (clean.StartsWith("piece_", StringComparison.OrdinalIgnoreCase))
            {
                clean = clean.Substring(6);
            }

            clean = clean
                .Replace("$", string.Empty)
                .Replace(" ", string.Empty)
                .Replace("_", string.Empty)
                .Replace("-", string.Empty)
                .Replace("°", string.Empty)
                .Replace("26", string.Empty)
                .Replace("45", string.Empty);

            return clean;
        }

        /// <summary>
        /// Gathers every prefab registered on the scene by reading its m_prefabs list and its
        /// m_namedPrefabs dictionary through reflection. Each object appears once. The result is
        /// never null: it is empty without a scene, and it holds whatever was collected if an
        /// exception interrupts.
        /// </summary>
        private static List<GameObject> EnumerateZNetScenePrefabs()
        {
            List<GameObject> result = new List<GameObject>(512);
            try
            {
                if (ZNetScene.instance == null)
                {
                    return result;
                }

                Type sceneType = typeof(ZNetScene);
                FieldInfo prefabsField = sceneType.GetField("m_prefabs", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (prefabsField != null)
                {
                    IList prefabs = prefabsField.GetValue(ZNetScene.instance) as IList;
                    if (prefabs != null)
                    {
                        for (int i = 0; i < prefabs.Count; i++)
                        {
                            GameObject go = prefabs[i] as GameObject;
                            // Both sources can hold the same prefab, so duplicates are skipped to
                            // avoid scoring it twice.
                            if (go != null && !result.Contains(go))
                            {
                                result.Add(go);
                            }
                        }
                    }
                }

                FieldInfo namedPrefabsField = sceneType.GetField("m_namedPrefabs", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (namedPrefabsField != null)
                {
                    IDictionary namedPrefabs = namedPrefabsField.GetValue(ZNetScene.instance) as IDictionary;
                    if (namedPrefabs != null)
                    {
                        foreach (DictionaryEntry entry in namedPrefabs)
                        {
                            GameObject go = entry.Value as GameObject;
                            if (go != null && !result.Contains(go))
                            {
                                result.Add(go);
                            }
                        }
                    }
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Persists the move target, preferring the stored GameObject and falling back to the
        /// object that owns the stored Transform.
        /// </summary>
        private static void PersistMoveStateTransform(MoveObjectState state)
        {
            if (state == null)
            {
                return;
            }

            PersistGameObjectTransform(state.GameObject != null ? state.GameObject : (state.Transform != null ? state.Transform.gameObject : null));
        }

        /// <summary>
        /// Writes an object's current transform to the network and returns how many ZNetViews
        /// published. First every Piece is marked as player-placed. Then the object's own view,
        /// each child view and the nearest ancestor view are published, each of them at most once.
        /// Last, any ZSyncTransform caches are refreshed. An exception stops the process and
        /// returns the count reached so far.
        /// </summary>
        private static int PersistGameObjectTransform(GameObject go)
        {
            if (go == null)
            {
                return 0;
            }

            int persisted = 0;
            try
            {
                MarkPiecesAsEditorPlacedLikeHammer(go);

                ZNetView rootView = go.GetComponent<ZNetView>();
                if (rootView != null && PersistZNetViewTransform(rootView))
                {
                    persisted++;
                }

                foreach (ZNetView view in go.GetComponentsInChildren<ZNetView>(true))
                {
                    // GetComponentsInChildren also returns the root's own component, so the root
                    // view is skipped here because it was already published above.
                    if (view == null || view == rootView)
                    {
                        continue;
                    }

                    if (PersistZNetViewTransform(view))
                    {
                        persisted++;
                    }
                }

                // GetComponentInParent starts at the object itself. When the root has its own
                // view, this returns that same view, which the comparison excludes. When the root
                // has none, the nearest ancestor view is published instead.
                ZNetView parentView = go.GetComponentInParent<ZNetView>();
                if (parentView != null && parentView != rootView && PersistZNetViewTransform(parentView))
                {
                    persisted++;
                }

                PersistZSyncTransformCaches(go);
            }
            catch { }

            return persisted;
        }

        /// <summary>
        /// A player id of 0 means no local player or no id could be read, and in that case the
        /// creator is left unchanged.
        /// </summary>
        private static void TrySetCreatorIfPossible(Piece piece)
        {
            if (piece == null)
            {
                return;
            }

            try
            {
                long playerId = TryGetLocalPlayerId();
                if (playerId != 0L)
                {
                    TryInvokeMethodWithSingleArg(piece, "SetCreator", playerId, typeof(long));
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies what placing with the hammer sets on a piece: m_placed becomes true, and
        /// SetCreator gets the local player id when one is known. This covers every Piece in the
        /// hierarchy, inactive ones included. The player id is read once for all pieces.
        /// </summary>
        private static void MarkPiecesAsEditorPlacedLikeHammer(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            try
            {
                Piece[] pieces = go.GetComponentsInChildren<Piece>(true);
                if (pieces == null || pieces.Length == 0)
                {
                    return;
                }

                long playerId = TryGetLocalPlayerId();
                for (int i = 0; i < pieces.Length; i++)
                {
                    Piece piece = pieces[i];
                    if (piece == null)
                    {
                        continue;
                    }

                    TrySetFieldValue(typeof(Piece), piece, "m_placed", true);
                    if (playerId != 0L)
                    {
                        TryInvokeMethodWithSingleArg(piece, "SetCreator", playerId, typeof(long));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads the local player's id by calling GetPlayerID through reflection. It returns 0 when
        /// there is no player, no parameterless method, a null result or any exception, and callers
        /// use 0 to mean "no id".
        /// </summary>
        private static long TryGetLocalPlayerId()
        {
            try
            {
                Player player = GetLocalPlayer();
                if (player == null)
                {
                    return 0L;
                }

                MethodInfo getPlayerId = FindMethodNoLog(typeof(Player), "GetPlayerID");
                if (getPlayerId == null || getPlayerId.GetParameters().Length != 0)
                {
                    return 0L;
                }

                object value = getPlayerId.Invoke(player, null);
                if (value == null)
                {
                    return 0L;
                }

                // Convert.ToInt64 accepts whichever integer type the method returns.
                return Convert.ToInt64(value);
            }
            catch
            {
                return 0L;
            }
        }

        private static bool PersistZNetViewTransform(ZNetView view)
        {
            return StudioWorldSync.Publish(view);
        }

        /// <summary>
        /// Finds components whose runtime type name is exactly "ZSyncTransform" and overwrites
        /// their cached position, rotation, scale and target values with the live transform. It
        /// then tries both SetDirty and MarkDirty so the next sync sends the edited pose. Position
        /// and rotation are world space, while scale is local.
        /// </summary>
        private static void PersistZSyncTransformCaches(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            try
            {
                Component[] components = go.GetComponentsInChildren<Component>(true);
                if (components == null)
                {
                    return;
                }

                for (int i = 0; i < components.Length; i++)
                {
                    Component component = components[i];
                    if (component == null || component.transform == null)
                    {
                        continue;
                    }

                    Type type = component.GetType();
                    if (type == null || type.Name != "ZSyncTransform")
                    {
                        continue;
                    }

                    // Each write goes through TrySetFieldValue, so a field that is missing or has
                    // another type is skipped without stopping the remaining writes.
                    TrySetFieldValue(type, component, "m_position", component.transform.position);
                    TrySetFieldValue(type, component, "m_rotation", component.transform.rotation);
                    TrySetFieldValue(type, component, "m_scale", component.transform.localScale);
                    TrySetFieldValue(type, component, "m_targetPos", component.transform.position);
                    TrySetFieldValue(type, component, "m_targetRot", component.transform.rotation);
                    TryInvokeNoArgs(component, "SetDirty");
                    TryInvokeNoArgs(component, "MarkDirty");
                }
            }
            catch { }
        }

        /// <summary>
        /// Invokes the first instance method on the target's runtime type that has the given name
        /// and a single parameter able to accept argType, for example a long or object parameter
        /// for a long argument. It returns true after that one call. No match, a null target or an
        /// exception thrown by the call returns false.
        /// </summary>
        private static bool TryInvokeMethodWithSingleArg(object target, string methodName, object arg, Type argType)
        {
            if (target == null || string.IsNullOrEmpty(methodName))
            {
                return false;
            }

            try
            {
                MethodInfo[] methods = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (methods == null)
                {
                    return false;
                }

                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method == null || method.Name != methodName)
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters == null || parameters.Length != 1)
                    {
                        continue;
                    }

                    Type parameterType = parameters[0].ParameterType;
                    if (parameterType != argType && !parameterType.IsAssignableFrom(argType))
                    {
                        continue;
                    }

                    method.Invoke(target, new object[] { arg });
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Writes a named field on the given type, static or instance, and returns whether it
        /// succeeded. A non-null value must be assignable to the field's type, so a boxed Vector3
        /// fits a Vector3 field. Null passes that check, and if the assignment then throws, the
        /// catch reports false.
        /// </summary>
        private static bool TrySetFieldValue(Type type, object instance, string name, object value)
        {
            if (type == null || string.IsNullOrEmpty(name))
            {
                return false;
            }

            try
            {
                FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                if (field == null)
                {
                    return false;
                }

                if (value != null && !field.FieldType.IsAssignableFrom(value.GetType()))
                {
                    return false;
                }

                if (field.IsStatic)
                {
                    field.SetValue(null, value);
                }
                else
                {
                    field.SetValue(instance, value);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the current time and weather settings from StudioWorldEnvironment into this
        /// class's static preview fields without applying them to the world.
        /// </summary>
        private static void ApplyEditorVisualPreviewIfNeeded()
        {
            ApplyEditorTimeMaintenance();
            ApplyEditorWeatherMaintenance();
        }

        private static void ApplyEditorTimeMaintenance()
        {
            float worldDayFraction;
            // When no time is available the override flag becomes false, and _editorDayFraction
            // keeps its previous value.
            _editorTimeOverride = StudioWorldEnvironment.TryGetTime(out worldDayFraction);
            if (_editorTimeOverride)
            {
                _editorDayFraction = worldDayFraction;
            }
        }

        private static void ApplyEditorWeatherMaintenance()
        {
            _editorWeatherMode = StudioWorldEnvironment.Weather;
        }

        private static void ResetEditorEnvironmentOverrides()
        {
            RestoreEditorTimeLightingPreview();
            RestoreEditorWeatherPreview();
            RestoreEditorGlobalWeatherOverride();
        }

        private static void ApplyEditorTimeOverrideIfNeeded()
        {
            ApplyEditorVisualPreviewIfNeeded();
        }

        /// <summary>
        /// Restores the lighting preview before passing the stored override flag and day fraction
        /// to StudioWorldEnvironment.
        /// </summary>
        private static void ApplyEditorTimeNow()
        {
            RestoreEditorTimeLightingPreview();
            StudioWorldEnvironment.SetTime(_editorTimeOverride, _editorDayFraction);
        }

        /// <summary>
        /// Clears the global weather override and the weather preview first, then applies the
        /// stored mode, so earlier preview changes don't carry over.
        /// </summary>
        private static void ApplyEditorWeatherNow()
        {
            RestoreEditorGlobalWeatherOverride();
            RestoreEditorWeatherPreview();
            StudioWorldEnvironment.SetWeather(_editorWeatherMode);
        }

        /// <summary>
        /// Maps the three weather mode strings "Klar", "Nebel" and "Regen", ignoring case, to the
        /// environment names "Clear", "Mist" and "Rain". Any other value, null included, gives an
        /// empty string, which ForceEditorEnvironment treats as "do nothing".
        /// </summary>
        internal static string GetEditorEnvironmentNameForWeather(string mode)
        {
            if (string.Equals(mode, "Klar", StringComparison.OrdinalIgnoreCase))
            {
                return "Clear";
            }
            if (string.Equals(mode, "Nebel", StringComparison.OrdinalIgnoreCase))
            {
                return "Mist";
            }
            if (string.Equals(mode, "Regen", StringComparison.OrdinalIgnoreCase))
            {
                return "Rain";
            }

            return string.Empty;
        }

        /// <summary>
        /// Forces a named environment by sending "env &lt;name&gt;" through the console, then asks
        /// EnvMan to queue and update it directly. The flag is reset first, so an empty name or a
        /// failure leaves it false.
        /// </summary>
        internal static void ForceEditorEnvironment(string environmentName)
        {
            _editorForcedWeatherActive = false;
            if (string.IsNullOrEmpty(environmentName))
            {
                return;
            }

            try
            {
                _editorForcedWeatherActive = TryInvokeConsoleCommand("env " + environmentName);
                // Runs whether or not the console command was accepted, so EnvMan still gets the
                // environment when no console route exists.
                TryRefreshEnvManWeather(environmentName);

                if (_editorForcedWeatherActive)
                {
                    // Records the applied name only on success. An exception clears it.
                    _lastAppliedEditorWeatherEnv = environmentName;
                }
            }
            catch
            {
                _editorForcedWeatherActive = false;
                _lastAppliedEditorWeatherEnv = string.Empty;
            }
        }

        /// <summary>
        /// Clears both forced-weather fields before sending "resetenv", so local state is reset
        /// even when the command can't be sent.
        /// </summary>
        internal static void ClearEditorForcedEnvironment()
        {
            _editorForcedWeatherActive = false;
            _lastAppliedEditorWeatherEnv = string.Empty;

            try
            {
                TryInvokeConsoleCommand("resetenv");
            }
            catch { }
        }

        /// <summary>
        /// Forces the time of day with a "tod" console command. The fraction is first wrapped into
        /// [0, 1): 1.25 becomes 0.25 and -0.25 becomes 0.75. The last applied value is recorded
        /// only when the command was sent.
        /// </summary>
        internal static void ForceEditorTimeOfDay(float dayFraction)
        {
            _editorForcedTimeActive = false;
            dayFraction = Mathf.Repeat(dayFraction, 1f);

            try
            {
                // Invariant culture keeps the decimal point as "." whatever the system locale, so
                // 0.5 is sent as "0.5" and not "0,5".
                _editorForcedTimeActive = TryInvokeConsoleCommand("tod " + dayFraction.ToString(CultureInfo.InvariantCulture));
                if (_editorForcedTimeActive)
                {
                    _lastAppliedEditorDayFraction = dayFraction;
                }
            }
            catch
            {
                _editorForcedTimeActive = false;
            }
        }

        /// <summary>
        /// Marks the forced time as inactive and sets the last applied value to NaN before sending
        /// "tod -1" through the console.
        /// </summary>
        internal static void ClearEditorForcedTimeOfDay()
        {
            _editorForcedTimeActive = false;
            _lastAppliedEditorDayFraction = float.NaN;

            try
            {
                TryInvokeConsoleCommand("tod -1");
            }
            catch { }
        }

        /// <summary>
        /// Sends "devcommands" until one attempt goes through, then remembers that in
        /// _editorDevCommandsActivated and stops sending it. A failed attempt is tried again on the
        /// next command.
        /// </summary>
        private static void EnsureEditorDevCommands()
        {
            if (_editorDevCommandsActivated)
            {
                return;
            }

            if (TryInvokeConsoleCommandInternal("devcommands"))
            {
                _editorDevCommandsActivated = true;
            }
        }

        /// <summary>
        /// Public route for console commands: sends "devcommands" first unless the command is that
        /// itself, so it is never sent twice in a row.
        /// </summary>
        private static bool TryInvokeConsoleCommand(string commandLine)
        {
            if (string.IsNullOrWhiteSpace(commandLine))
            {
                return false;
            }

            if (!string.Equals(commandLine, "devcommands", StringComparison.OrdinalIgnoreCase))
            {
                EnsureEditorDevCommands();
            }

            return TryInvokeConsoleCommandInternal(commandLine);
        }

        /// <summary>
        /// Splits the command on spaces and tries, in order, Console.TryRun(string[]),
        /// Console.TryRunCommand(string), Console.RunCommand(string), then
        /// Terminal.TryRun(string[]), looking each up by name through Harmony's AccessTools. TryRun
        /// and RunCommand count as success as soon as they are invoked. TryRunCommand returns its
        /// own bool result. No route, or any exception, gives false.
        /// </summary>
        private static bool TryInvokeConsoleCommandInternal(string commandLine)
        {
            if (string.IsNullOrWhiteSpace(commandLine))
            {
                return false;
            }

            try
            {
                // Removing empty entries means a doubled space produces no blank argument.
                string[] args = commandLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (args.Length == 0)
                {
                    return false;
                }

                object consoleInstance = GetConsoleInstance();
                if (consoleInstance != null)
                {
                    Type consoleType = consoleInstance.GetType();
                    MethodInfo tryRun = AccessTools.Method(consoleType, "TryRun", new Type[] { typeof(string[]) });
                    if (tryRun != null)
                    {
                        tryRun.Invoke(consoleInstance, new object[] { args });
                        return true;
                    }

                    MethodInfo tryRunCommand = AccessTools.Method(consoleType, "TryRunCommand", new Type[] { typeof(string) });
                    if (tryRunCommand != null)
                    {
                        return (bool)tryRunCommand.Invoke(consoleInstance, new object[] { commandLine });
                    }

                    MethodInfo runCommand = AccessTools.Method(consoleType, "RunCommand", new Type[] { typeof(string) });
                    if (runCommand != null)
                    {
                        runCommand.Invoke(consoleInstance, new object[] { commandLine });
                        return true;
                    }
                }

                Type terminalType = AccessTools.TypeByName("Terminal");
                if (terminalType != null)
                {
                    // The Terminal instance is read from an "instance" property, or else an
                    // "m_instance" field. When neither yields an object, TryRun is not looked up
                    // and the method returns false.
                    object terminalInstance = AccessTools.Property(terminalType, "instance")?.GetValue(null);
                    if (terminalInstance == null)
                    {
                        terminalInstance = AccessTools.Field(terminalType, "m_instance")?.GetValue(null);
                    }

                    MethodInfo terminalTryRun = terminalInstance == null ? null : AccessTools.Method(terminalType, "TryRun", new Type[] { typeof(string[]) });
                    if (terminalTryRun != null)
                    {
                        terminalTryRun.Invoke(terminalInstance, new object[] { args });
                        return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Finds the type named "Console" at runtime and returns its singleton from an "instance"
        /// property, or else an "m_instance" field. It returns null when neither exists or both are
        /// null.
        /// </summary>
        private static object GetConsoleInstance()
        {
            Type consoleType = AccessTools.TypeByName("Console");
            if (consoleType == null)
            {
                return null;
            }

            object instance = AccessTools.Property(consoleType, "instance")?.GetValue(null);
            if (instance == null)
            {
                instance = AccessTools.Field(consoleType, "m_instance")?.GetValue(null);
            }

            return instance;
        }

        /// <summary>
        /// Calls EnvMan.QueueEnvironment(name) and then UpdateEnvironment with this frame's
        /// deltaTime through reflection. Each call is made only if its method is found, and all
        /// errors are ignored.
        /// </summary>
        private static void TryRefreshEnvManWeather(string environmentName)
        {
            if (string.IsNullOrEmpty(environmentName))
            {
                return;
            }

            try
            {
                EnvMan envMan = EnvMan.instance;
                if (envMan == null)
                {
                    return;
                }

                MethodInfo queueEnvironment = AccessTools.Method(typeof(EnvMan), "QueueEnvironment", new Type[] { typeof(string) });
                if (queueEnvironment != null)
                {
                    queueEnvironment.Invoke(envMan, new object[] { environmentName });
                }

                MethodInfo updateEnvironment = AccessTools.Method(typeof(EnvMan), "UpdateEnvironment", new Type[] { typeof(float) });
                if (updateEnvironment != null)
                {
                    updateEnvironment.Invoke(envMan, new object[] { Time.deltaTime });
                }
            }
            catch { }
        }

        /// <summary>
        /// Turns a mode string into three flags and applies them to scene particle systems and
        /// audio. An unrecognized mode leaves all three false, which the particle step treats like
        /// "clear".
        /// </summary>
        private static void ApplyEditorGlobalWeatherOverride(string mode)
        {
            bool clear = string.Equals(mode, "Klar", StringComparison.OrdinalIgnoreCase);
            bool rain = string.Equals(mode, "Regen", StringComparison.OrdinalIgnoreCase);
            bool fog = string.Equals(mode, "Nebel", StringComparison.OrdinalIgnoreCase);

            UnityEngine.Object[] systems = CollectWeatherParticleSystems();
            ApplyEditorGlobalWeatherOverrideOnParticleSystems(clear, rain, fog, systems);
            ApplyEditorGlobalWeatherOverrideOnAudio(clear, rain, fog);
        }

        /// <summary>
        /// Returns every ParticleSystem that belongs to a loaded scene.
        /// Resources.FindObjectsOfTypeAll also returns prefab and asset instances, and the
        /// scene.IsValid check drops those. The type is looked up by name, and a failed lookup
        /// gives an empty array.
        /// </summary>
        private static UnityEngine.Object[] CollectWeatherParticleSystems()
        {
            List<UnityEngine.Object> result = new List<UnityEngine.Object>(64);
            Type particleType = AccessTools.TypeByName("UnityEngine.ParticleSystem");
            if (particleType == null)
            {
                return result.ToArray();
            }

            try
            {
                UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(particleType);
                if (all != null)
                {
                    for (int i = 0; i < all.Length; i++)
                    {
                        Component component = all[i] as Component;
                        if (component == null || component.gameObject == null)
                        {
                            continue;
                        }
                        if (!component.gameObject.scene.IsValid())
                        {
                            continue;
                        }

                        result.Add(all[i]);
                    }
                }
            }
            catch { }

            return result.ToArray();
        }

        /// <summary>
        /// Stops or starts weather-like particle systems to fit the mode. Systems are chosen by
        /// their lowercased hierarchy path: studio-internal objects and paths that don't look like
        /// weather are skipped.
        /// </summary>
        private static void ApplyEditorGlobalWeatherOverrideOnParticleSystems(bool clear, bool rain, bool fog, UnityEngine.Object[] systems)
        {
            if (systems == null || systems.Length == 0)
            {
                return;
            }

            try
            {
                Type particleType = AccessTools.TypeByName("UnityEngine.ParticleSystem");
                if (particleType == null)
                {
                    return;
                }

                for (int i = 0; i < systems.Length; i++)
                {
                    UnityEngine.Object particleSystem = systems[i];
                    Component component = particleSystem as Component;
                    if (particleSystem == null || component == null || component.gameObject == null)
                    {
                        continue;
                    }

                    string path = GetObjectPathLower(component.gameObject);
                    if (IsStudioInternalName(path) || !LooksLikeWeatherObject(path))
                    {
                        continue;
                    }

                    int id = particleSystem.GetInstanceID();
                    // Only the first active state seen for each instance id is recorded, so later
                    // calls can't replace it with a state this method set itself.
                    if (!_editorWeatherParticleOriginalActive.ContainsKey(id))
                    {
                        _editorWeatherParticleOriginalActive[id] = component.gameObject.activeSelf;
                    }

                    bool rainNamed = LooksLikeRainObject(path);
                    bool fogNamed = LooksLikeFogObject(path);
                    bool enabled = (rain && rainNamed) || (fog && fogNamed);
                    bool isPlaying = GetBoolMember(particleSystem, particleType, "isPlaying");

                    // Stops a running or active system when the mode is clear, when it belongs to
                    // the other kind of weather, or when neither rain nor fog is chosen. A system
                    // named both rain and fog is first stopped and then played again under either
                    // mode. For example, with mode rain, a fog-only system is stopped and a rain
                    // system keeps playing.
                    if (clear || (fog && rainNamed) || (rain && fogNamed) || (!rain && !fog))
                    {
                        if (isPlaying || component.gameObject.activeSelf)
                        {
                            InvokeUnityMethod(particleSystem, particleType, "Stop", true);
                            _editorWeatherStoppedParticles.Add(id);
                        }
                    }

                    // Matching systems are activated if hidden and played, even if an earlier call
                    // had stopped them.
                    if (enabled)
                    {
                        if (!component.gameObject.activeSelf)
                        {
                            component.gameObject.SetActive(true);
                        }

                        InvokeUnityMethod(particleSystem, particleType, "Play", true);
                    }
                }
            }
            catch { }
        }
    }
}
