/*
 * Builds the vegetation part of the build catalog and the settings panel for the vegetation brush.
 * Fixed lists of prefab names are looked up in ZNetScene and passed through name blacklists,
 * component scans and mesh checks. The names that pass are given display labels and placed in
 * category buckets, and they can also be grouped by a biome guessed from the name. The brush panel
 * reads and writes the static brush state on StudioSelectionHover, which the viewport shares.
 * RefreshVegetationBrushRadiusUi lets that side push radius changes back into the slider.
 */
using System.Collections.Generic;
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimAxiom.Studio.Selection;
using ValheimAxiom.UI;

namespace ValheimAxiom.UI.Studio
{
    public sealed partial class WorkspaceCanvasModule
    {
        /// <summary>
        /// Seeds five fixed categories from hand-picked prefab names. A name only reaches its
        /// bucket if the prefab resolves and survives the filters in AddKnownVegetationEntries, so
        /// the same call gives fewer or no entries while ZNetScene has no instance.
        /// </summary>
        private static void AddKnownVegetationCatalogEntries(Dictionary<string, List<BuildCatalogEntry>> buckets)
        {
            AddKnownVegetationEntries(
                buckets,
                "Bäume",
                "PineTree", "FirTree", "Oak1", "Birch", "Beech", "AncientBark",
                "YggdrasilRoot");
            AddKnownVegetationEntries(
                buckets,
                "Sträucher",
                "Bush01", "Bush02", "Shrub01", "Thistle", "Dandelion",
                "BlueberryBush");
            AddKnownVegetationEntries(
                buckets,
                "Gräser & Pflanzen",
                "Grass", "Plant01", "Plant02", "Reeds",
                "Pickable_Flax", "Pickable_Flax_Wild", "sapling_flax",
                "Pickable_Barley", "sapling_barley");
            AddKnownVegetationEntries(
                buckets,
                "Steine & Felsen",
                "Rock4", "Rock7", "Rock12", "Rock14", "Rock15",
                "Rock16", "Rock17", "Rock18", "Rock19", "Rock20");
            AddKnownVegetationEntries(
                buckets,
                "Pilze & Beeren",
                "Mushroom", "MushroomBlue", "MushroomYellow",
                "RaspberryBush", "CloudberryBush");
        }

        /// <summary>
        /// Appends accepted prefabs to the bucket for the category and creates that bucket with
        /// capacity 32 if it is missing. With a null or empty name list it returns before touching
        /// buckets, so no empty category is created.
        /// </summary>
        private static void AddKnownVegetationEntries(
            Dictionary<string, List<BuildCatalogEntry>> buckets,
            string category,
            params string[] prefabNames)
        {
            if (prefabNames == null || prefabNames.Length == 0)
            {
                return;
            }

            List<BuildCatalogEntry> entries;
            if (!buckets.TryGetValue(category, out entries))
            {
                entries = new List<BuildCatalogEntry>(32);
                buckets[category] = entries;
            }

            // Case-insensitive set seeded from what the bucket already holds, so "pinetree" counts
            // as a duplicate of "PineTree". Names accepted during this call are added too, so a
            // name repeated in prefabNames is only added once.
            HashSet<string> existingPrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i] != null && !string.IsNullOrEmpty(entries[i].PrefabName))
                {
                    existingPrefabs.Add(entries[i].PrefabName);
                }
            }

            for (int i = 0; i < prefabNames.Length; i++)
            {
                string prefabName = prefabNames[i];
                if (string.IsNullOrEmpty(prefabName) || existingPrefabs.Contains(prefabName))
                {
                    continue;
                }

                GameObject prefab = null;
                // Any exception from the lookup is swallowed and leaves prefab null, which drops
                // the name below. The same happens when ZNetScene.instance is null.
                try
                {
                    if (ZNetScene.instance != null)
                    {
                        prefab = ZNetScene.instance.GetPrefab(prefabName);
                    }
                }
                catch
                {
                }

                // Every name heuristic below compares against ordinal lowercase tokens, so the
                // invariant lowercase form is computed once here.
                string lower = prefabName.ToLowerInvariant();
                NatureComponentFlags natureFlags;
                // Short-circuit order keeps the costly component scan inside
                // ShouldSkipVegetationPrefabFast from running for missing prefabs or blacklisted
                // names.
                if (prefab == null
                    || IsVegetationExcludedName(lower)
                    || ShouldSkipVegetationPrefabFast(prefab, lower, out natureFlags))
                {
                    continue;
                }

                string displayName = FormatVegetationDisplayLabel(prefabName);
                entries.Add(new BuildCatalogEntry(displayName, prefabName));
                // Categories that use biome grouping also record the entry in a per-biome catalog.
                // The biome comes from ClassifyVegetationBiome using the prefab name and this
                // category.
                if (UsesVegetationBiomeGrouping(category))
                {
                    AddVegetationBiomeCatalogEntry(
                        category,
                        ClassifyVegetationBiome(prefabName, category),
                        displayName,
                        prefabName);
                }
                existingPrefabs.Add(prefabName);
            }
        }

        /// <summary>
        /// Returns true to reject. Cheap name tests run first, then the Character check, then a
        /// full component scan, then mesh checks. A prefab is kept in two cases: it has a nature
        /// component and a mesh, or it has no nature component, no standalone ItemDrop, a
        /// landscape-like name or native-biome key, and a mesh. Anything else falls through to
        /// rejection.
        /// </summary>
        private static bool ShouldSkipVegetationPrefabFast(GameObject prefab, string lower, out NatureComponentFlags natureFlags)
        {
            // Every early return leaves the flags at their defaults, so callers see no nature
            // components for prefabs rejected on name alone.
            natureFlags = default(NatureComponentFlags);
            if (prefab == null)
            {
                return true;
            }

            if (string.IsNullOrEmpty(lower))
            {
                return true;
            }

            if (IsVegetationExcludedName(lower))
            {
                return true;
            }

            if (lower.StartsWith("$", StringComparison.Ordinal))
            {
                return true;
            }

            // These are plain substring tests, so each token matches inside longer words too. "fx"
            // is the exception: it must stand as its own token. "rock_fx" is rejected, while
            // "efx1" passes this clause because a letter comes before "fx".
            if (lower.Contains("vfx") || lower.Contains("sfx") || lower.Contains("player")
                || lower.Contains("marker") || lower.Contains("spawnpoint") || lower.Contains("ghost")
                || lower.Contains("projectile") || lower.Contains("portal") || lower.Contains("dungeon")
                || lower.Contains("boss") || lower.Contains("enemy") || lower.Contains("character") || lower.Contains("npc")
                || ContainsDelimitedToken(lower, "fx"))
            {
                return true;
            }

            if (lower.StartsWith("piece_", StringComparison.Ordinal) || lower.Contains("$piece_"))
            {
                return true;
            }

            // Creatures are rejected whatever their name.
            if (prefab.GetComponent<Character>() != null)
            {
                return true;
            }

            // The scan walks every component on the prefab and its children, so it runs only after
            // all the cheaper rejections.
            natureFlags = ScanNatureComponents(prefab);
            try
            {
                // A Piece on the root or on any child, inactive ones included, marks a build piece
                // and is rejected unless a nature component is also present. An exception in the
                // child lookup is ignored and checking continues.
                if ((prefab.GetComponent<Piece>() != null || prefab.GetComponentInChildren<Piece>(true) != null)
                    && !natureFlags.HasAnyNatureComponent)
                {
                    return true;
                }
            }
            catch { }

            // Once a nature component is found, the result depends only on a mesh being present,
            // and the item-drop and landscape-name tests below are not reached. For example, a
            // prefab with a tree component and a MeshFilter holding a mesh is kept.
            if (natureFlags.HasAnyNatureComponent)
            {
                return !HasVisibleRendererFast(prefab);
            }

            // Jedes sichtbare Inventory-/Pickup-Item auslassen (Holz, Stein, Erz, Drop-on-Death, …).
            if (HasStandaloneItemDrop(prefab))
            {
                return true;
            }

            if (lower == "flax" || lower == "barley" || lower == "linen" || lower == "barleyflour")
            {
                return true;
            }

            // Last acceptance path, for prefabs without nature components. Either the lowercase
            // name passes the landscape heuristics or the prefab's own name is a key in
            // NativeVegetationBiomes, and a mesh must exist. Everything else is rejected on the
            // next line.
            if ((MatchesStrictLandscapeName(lower) || NativeVegetationBiomes.ContainsKey(prefab.name)) &&
                HasVisibleRendererFast(prefab))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True only when an ItemDrop sits on the root or on any child and the prefab has no nature
        /// component. The prefab is rescanned here rather than reusing earlier flags, and an
        /// exception counts as "no standalone drop".
        /// </summary>
        private static bool HasStandaloneItemDrop(GameObject prefab)
        {
            if (prefab == null)
            {
                return false;
            }
            try
            {
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null)
                {
                    drop = prefab.GetComponentInChildren<ItemDrop>(true);
                }
                if (drop == null)
                {
                    return false;
                }
                NatureComponentFlags flags = ScanNatureComponents(prefab);
                return !flags.HasAnyNatureComponent;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Name blacklist. An empty name counts as excluded. Most tokens match as substrings
        /// anywhere, so "shipwreck" is excluded through "ship".
        /// </summary>
        private static bool IsVegetationExcludedName(string lower)
        {
            if (string.IsNullOrEmpty(lower))
            {
                return true;
            }

            if (lower == "pinetree_logold" || lower == "pinetree_loghalfold")
            {
                return true;
            }

            if (lower == "flax" || lower == "barley" || lower == "linen" || lower == "barleyflour")
            {
                return true;
            }

            // "arrow" is excluded unless the name is one of the listed plant-like words, for
            // example "arrowroot". "fire" is excluded only as a standalone token, so "torch_fire"
            // is rejected while "fireweed" is not, because a letter follows.
            if (ContainsAny(
                    lower,
                    "firework", "fireworks", "projectile", "bolt", "ammo", "weapon", "attack", "explosion",
                    "explode", "lightning", "thunder", "fireball", "meteor", "rocket", "bomb", "offering",
                    "trigger", "collider", "placeholder", "dummy", "loot", "drop_", "staff", "sword", "axe",
                    "bow", "shield", "armor", "helmet", "crossbow", "knife", "spear", "barrel", "crate",
                    "wagon", "cart", "ship", "boat", "sail", "lever", "switch", "button", "sign", "grave",
                    "tomb", "pickaxe", "hammer", "trophy", "coin", "shard", "fragment", "key", "token",
                    "banner", "chest", "door", "gate", "wall", "floor", "beam", "roof", "craft", "smoke",
                    "aura", "effect", "effects", "audio", "sound", "music", "ui_", "icon_",
                    "flour", "dough", "cooked", "uncooked", "mead", "bread", "pie", "seeds",
                    "ingot", "ore")
                || (lower.Contains("arrow") && !ContainsAny(lower, "arrowroot", "arrowgrass", "marrow"))
                || (ContainsDelimitedToken(lower, "fire")
                    && !ContainsAny(lower, "campfire", "firepit", "fireflies")))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Name test for natural landscape objects. "rock" is accepted as a prefix because "rock4"
        /// fails the token test when a digit follows.
        /// </summary>
        private static bool MatchesStrictLandscapeName(string lower)
        {
            if (string.IsNullOrEmpty(lower))
            {
                return false;
            }

            if (lower.StartsWith("rock", StringComparison.Ordinal) || ContainsDelimitedToken(lower, "rock"))
            {
                return true;
            }

            if (ContainsAny(lower, "boulder", "cliff", "grass", "shrub", "fern", "moss", "kelp", "seaweed", "stump", "vine", "bush"))
            {
                return true;
            }

            // "stone" must be its own token: "stone_1" matches, but "sandstone" does not because a
            // letter comes before it.
            if (ContainsDelimitedToken(lower, "stone")
                && !ContainsAny(lower, "stonemason", "stonecutter", "stonegate"))
            {
                return true;
            }

            // The tree words must stand alone, so "fir" does not match "fire" and "pine_tree"
            // matches. Compound names such as "pinetree" match none of these tokens, because
            // letters touch each word.
            if (ContainsDelimitedToken(lower, "tree") || ContainsDelimitedToken(lower, "pine")
                || ContainsDelimitedToken(lower, "birch") || ContainsDelimitedToken(lower, "oak")
                || ContainsDelimitedToken(lower, "beech") || ContainsDelimitedToken(lower, "fir")
                || ContainsDelimitedToken(lower, "sapling") || ContainsDelimitedToken(lower, "log"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Whole-token search. A hit counts only if the characters on each side are a string edge
        /// or something other than a letter or digit, so digits join a word: "rock4" does not
        /// contain the token "rock". After a failed hit the search restarts one character later.
        /// For "treeline_tree", the hit at 0 fails because "l" follows, and the hit at 9 succeeds.
        /// </summary>
        private static bool ContainsDelimitedToken(string lower, string token)
        {
            if (string.IsNullOrEmpty(lower) || string.IsNullOrEmpty(token))
            {
                return false;
            }
            int from = 0;
            // The loop stops once too few characters remain for the token, and a token longer than
            // the text returns false right away.
            while (from <= lower.Length - token.Length)
            {
                int pos = lower.IndexOf(token, from, StringComparison.Ordinal);
                if (pos < 0)
                {
                    return false;
                }
                bool leftBound = pos == 0 || !char.IsLetterOrDigit(lower[pos - 1]);
                bool rightBound = pos + token.Length >= lower.Length
                    || !char.IsLetterOrDigit(lower[pos + token.Length]);
                if (leftBound && rightBound)
                {
                    return true;
                }
                from = pos + 1;
            }
            return false;
        }

        /// <summary>
        /// Compares the exact runtime type of each component on the prefab and all children,
        /// inactive ones included, with the cached nature types. Subclasses of those types do not
        /// set a flag. The cache must be filled before the comparisons, so
        /// EnsureNatureComponentTypesCached runs first. On an exception, the flags found so far are
        /// returned.
        /// </summary>
        private static NatureComponentFlags ScanNatureComponents(GameObject prefab)
        {
            NatureComponentFlags flags = default(NatureComponentFlags);
            if (prefab == null)
            {
                return flags;
            }

            EnsureNatureComponentTypesCached();
            try
            {
                Component[] components = prefab.GetComponentsInChildren<Component>(true);
                for (int i = 0; i < components.Length; i++)
                {
                    Component component = components[i];
                    if (component == null)
                    {
                        continue;
                    }
                    Type type = component.GetType();
                    if (type == _cachedTreeBaseType)
                    {
                        flags.TreeBase = true;
                    }
                    else if (type == _cachedTreeLogType)
                    {
                        flags.TreeLog = true;
                    }
                    else if (type == _cachedSaplingType)
                    {
                        flags.Sapling = true;
                    }
                    else if (type == _cachedPlantType)
                    {
                        flags.Plant = true;
                    }
                    else if (type == _cachedPickableType)
                    {
                        flags.Pickable = true;
                    }
                    else if (type == _cachedStaticPickupType)
                    {
                        flags.StaticPickup = true;
                    }
                    // Stops early once the tree, plant, pickable and static-pickup flags are all
                    // set. The log and sapling flags play no part in this early exit.
                    if (flags.TreeBase && flags.Plant && flags.Pickable && flags.StaticPickup)
                    {
                        break;
                    }
                }
            }
            catch
            {
            }

            return flags;
        }

        /// <summary>
        /// True when any MeshFilter or SkinnedMeshRenderer on the prefab or its children, inactive
        /// ones included, has a shared mesh. The renderer's enabled state is not checked. Callers
        /// pass a non-null prefab.
        /// </summary>
        private static bool HasVisibleRendererFast(GameObject prefab)
        {
            MeshFilter[] filters = prefab.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                if (filters[i].sharedMesh != null)
                {
                    return true;
                }
            }

            SkinnedMeshRenderer[] skinned = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < skinned.Length; i++)
            {
                if (skinned[i].sharedMesh != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Picks a category from component flags first and name heuristics second, and the first
        /// rule that matches wins. A prefab that is both a sapling and a plant lands in "Saplings".
        /// It returns false with an empty category when nothing matches or name-based categorizing
        /// yields an empty label.
        /// </summary>
        private static bool TryClassifyVegetationPrefabFast(
            GameObject prefab,
            string lower,
            NatureComponentFlags natureFlags,
            out string category)
        {
            category = string.Empty;
            if (prefab == null || IsVegetationExcludedName(lower))
            {
                return false;
            }

            if (prefab.GetComponent<Character>() != null)
            {
                return false;
            }

            // Empty flags, such as those from a name-only rejection in
            // ShouldSkipVegetationPrefabFast, are recomputed here so component-based rules still
            // apply.
            if (!natureFlags.HasAnyNatureComponent)
            {
                natureFlags = ScanNatureComponents(prefab);
            }
            if (natureFlags.Sapling || ContainsAny(lower, "sapling", "seedling"))
            {
                category = "Saplings";
                return true;
            }
            if (natureFlags.TreeLog || ContainsAny(lower, "_log", "oldlog", "_stub", "stump", "stubbe"))
            {
                category = "Stämme & Stümpfe";
                return true;
            }
            // Tree-like prefabs whose name contains "bush" or "shrub" are filed under shrubs
            // rather than trees.
            if (natureFlags.TreeBase || natureFlags.TreeLog || natureFlags.Sapling)
            {
                category = ContainsAny(lower, "bush", "shrub") ? "Sträucher" : "Bäume";
                return true;
            }
            // CategorizeVegetationByName returns an empty string for blacklisted names, so the
            // result here can still be false.
            if (natureFlags.Plant)
            {
                category = CategorizeVegetationByName(prefab.name, "Gräser & Pflanzen");
                return !string.IsNullOrEmpty(category);
            }
            // Always succeeds: CategorizeVegetationByName only returns empty for blacklisted
            // names, and those were already rejected at the top.
            if (natureFlags.StaticPickup || natureFlags.Pickable)
            {
                category = CategorizeVegetationByName(prefab.name, "Pilze & Beeren");
                return true;
            }
            // For prefabs without nature components, only landscape-like names or native-biome
            // keys are classified, and they default to "Deko-Natur".
            if (!natureFlags.HasAnyNatureComponent)
            {
                bool strict = MatchesStrictLandscapeName(lower);
                if ((strict || NativeVegetationBiomes.ContainsKey(prefab.name)) &&
                    (MatchesStrictLandscapeName(lower) || NativeVegetationBiomes.ContainsKey(prefab.name)))
                {
                    category = CategorizeVegetationByName(prefab.name, "Deko-Natur");
                    return !string.IsNullOrEmpty(category);
                }
            }

            return false;
        }

        /// <summary>
        /// Strips the item and piece prefixes, turns underscores into spaces and title-cases the
        /// result. If cleaning leaves nothing, the raw prefab name is used instead.
        /// </summary>
        private static string FormatVegetationDisplayLabel(string prefabName)
        {
            string raw = CleanPieceDisplayName(prefabName)
                .Replace("$item_", string.Empty)
                .Replace("$piece_", string.Empty)
                .Replace("_", " ")
                .Trim();
            return ToTitleLabel(string.IsNullOrEmpty(raw) ? prefabName : raw);
        }

        /// <summary>
        /// Returns the same result as MatchesStrictLandscapeName for every input.
        /// </summary>
        private static bool IsNatureNameMatch(string lower)
        {
            return MatchesStrictLandscapeName(lower);
        }

        /// <summary>
        /// Sapling and log checks run before the blacklist, so those names are categorized even
        /// when they contain a blacklisted token. A null or empty name lowercases to "", which the
        /// blacklist treats as excluded, so the result is an empty string rather than the fallback.
        /// Worked case: "Pickable_Barley" matches no tree, shrub or rock rule and hits "pickable",
        /// so it becomes "Pilze &amp; Beeren" before the barley rule is reached.
        /// </summary>
        private static string CategorizeVegetationByName(string prefabName, string fallback)
        {
            string lower = (prefabName ?? string.Empty).ToLowerInvariant();
            if (ContainsAny(lower, "sapling", "seedling"))
            {
                return "Saplings";
            }
            if (ContainsAny(lower, "_log", "oldlog", "stump", "stubbe"))
            {
                return "Stämme & Stümpfe";
            }
            if (IsVegetationExcludedName(lower))
            {
                return string.Empty;
            }
            if (ContainsDelimitedToken(lower, "tree") || ContainsDelimitedToken(lower, "pine")
                || ContainsDelimitedToken(lower, "birch") || ContainsDelimitedToken(lower, "oak")
                || ContainsDelimitedToken(lower, "beech") || ContainsDelimitedToken(lower, "fir")
                || ContainsDelimitedToken(lower, "sapling") || ContainsDelimitedToken(lower, "log")
                || ContainsDelimitedToken(lower, "stump"))
            {
                return "Bäume";
            }
            if (ContainsAny(lower, "bush", "shrub", "thistle", "vine", "jute"))
            {
                return "Sträucher";
            }
            if (lower.StartsWith("rock", StringComparison.Ordinal) || ContainsDelimitedToken(lower, "rock")
                || ContainsDelimitedToken(lower, "stone") || ContainsAny(lower, "boulder", "cliff"))
            {
                return "Steine & Felsen";
            }
            if (ContainsAny(lower, "mushroom", "berry", "carrot", "turnip", "onion", "seed", "pickable"))
            {
                return "Pilze & Beeren";
            }
            if (ContainsAny(lower, "grass", "plant", "fern", "reed", "moss", "barley", "flax", "dandelion"))
            {
                return "Gräser & Pflanzen";
            }
            if (!string.IsNullOrEmpty(fallback))
            {
                return fallback;
            }
            return "Sonstiges";
        }

        /// <summary>
        /// A native biome table entry wins, using its first listed biome. Otherwise keyword groups
        /// are tried in fixed order as substrings, and the first group that matches wins. For
        /// example, "pickable_barley" first matches "barley" in the plains group, and
        /// "blueberrybush" first matches "blueberry" in the meadow group.
        /// </summary>
        private static string ClassifyVegetationBiome(string prefabName, string category)
        {
            string lower = (prefabName ?? string.Empty).ToLowerInvariant();
            string lowerCategory = (category ?? string.Empty).ToLowerInvariant();
            List<string> nativeBiomes;

            if (NativeVegetationBiomes.TryGetValue(prefabName, out nativeBiomes) && nativeBiomes.Count > 0)
            {
                return nativeBiomes[0];
            }
            if (ContainsAny(lower, "ashland", "ashlands", "charred", "archar", "lavarock", "lavastone", "morgen", "bonemaw", "softtissue", "volatile", "tear", "vulture", "magmastone", "giantash", "giant_brilliant"))
            {
                return "Ashlands";
            }
            if (ContainsAny(lower, "mistland", "mistlands", "dvergr", "seeker", "seeker_br", "tick", "guck", "hare", "magecap", "jotun", "jotunn", "ballista", "powercore", "sapling_mist", "queen"))
            {
                return "Mistlands";
            }
            if (ContainsAny(lower, "deepnorth", "deep_north", "arctic", "snowforest", "snowtree"))
            {
                return "Deep North";
            }
            if (ContainsAny(lower, "ocean", "sea", "kelp", "seaweed", "leviathan", "serpent", "island", "beach", "sand", "shipwreck", "sunken_kraken"))
            {
                return "Meer";
            }
            if (ContainsAny(lower, "plains", "lox", "fuling", "goblin", "tar", "beehive", "barley", "flax", "needle", "growth", "hildir"))
            {
                return "Plains";
            }
            if (ContainsAny(lower, "mountain", "frost", "wolf", "golem", "crystal", "obsidian", "wraith", "bat_cave", "batcave", "dragon", "onion", "onionplant"))
            {
                return "Berge";
            }
            if (ContainsAny(lower, "swamp", "crypt", "sunken", "draugr", "skeleton", "leech", "blob", "scratch", "poison", "ancient", "guck", "abomination", "root"))
            {
                return "Sumpf";
            }
            if (ContainsAny(lower, "blackforest", "black_forest", "greydwarf", "troll", "corewood", "pine", "fir", "dungeon", "shaman", "gd_king"))
            {
                return "Schwarzwald";
            }
            if (ContainsAny(lower, "meadow", "beech", "birch", "dandelion", "raspberry", "blueberry", "boar", "deer", "thistle", "neck", "yagluth") && !lower.Contains("black"))
            {
                return "Wiesen";
            }
            // Category-based fallback when no keyword matched. "Steine & Felsen" lowercased
            // contains "stein", so "Rock4" becomes "Wiesen". A rock such as "Rock20" matches none
            // of the numbered rules and ends as "Sonstiges".
            if (lowerCategory.Contains("stein") || lowerCategory.Contains("fels"))
            {
                if (ContainsAny(lower, "rock4", "rock7", "rock12")) { return "Wiesen"; }
                if (ContainsAny(lower, "rock14", "rock15_crypt", "crypt")) { return "Sumpf"; }
                if (ContainsAny(lower, "rock16", "rock17", "mountain")) { return "Berge"; }
            }
            // "Bäume" lowercases to "bäume". "Oak1" misses every keyword group above but contains
            // "oak", so it ends as "Wiesen".
            if (lowerCategory.Contains("bäum") || lowerCategory.Contains("baum"))
            {
                if (ContainsAny(lower, "pine", "fir", "core")) { return "Schwarzwald"; }
                if (ContainsAny(lower, "oak", "beech", "birch")) { return "Wiesen"; }
                if (ContainsAny(lower, "ash", "charred")) { return "Ashlands"; }
            }
            return "Sonstiges";
        }

        /// <summary>
        /// Ordinal substring test. An empty or null text, or a null token array, gives false, and
        /// null or empty tokens are skipped.
        /// </summary>
        private static bool ContainsAny(string text, params string[] tokens)
        {
            if (string.IsNullOrEmpty(text) || tokens == null)
            {
                return false;
            }

            for (int i = 0; i < tokens.Length; i++)
            {
                string token = tokens[i];
                if (!string.IsNullOrEmpty(token) && text.Contains(token))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds the prefab currently picked in the browser to the species mix if it is not already
        /// there. It clears any selection and pending single placement, switches the brush on and
        /// resets delete mode. The panel is rebuilt on every call, and the previous one is
        /// destroyed first. All controls read and write the static brush state that the viewport
        /// uses.
        /// </summary>
        private void OpenVegetationBrushSettings(Transform parent)
        {
            if (!string.IsNullOrEmpty(_selectedVegetationPrefabName)
                && !StudioSelectionHover.VegetationBrushSpecies.Contains(_selectedVegetationPrefabName))
            {
                StudioSelectionHover.VegetationBrushSpecies.Add(_selectedVegetationPrefabName);
            }
            StudioSelectionHover.Instance?.DeselectAllFromShortcut();
            StudioSelectionHover.ClearBuildPlacementPrefab(); StudioSelectionHover.VegetationBrushEnabled = true;
            StudioSelectionHover.VegetationBrushDeleteMode = false;
            if (_vegetationBrushPanel != null)
            {
                UnityEngine.Object.Destroy(_vegetationBrushPanel);
            }
            _vegetationBrushPanel = StudioUIFactory.CreateRect("VegetationBrushSettings", parent, new Color(0.07f,0.07f,0.07f,1f));
            StudioUIFactory.Stretch(_vegetationBrushPanel.GetComponent<RectTransform>(),0,0,0,0);
            Transform panel = _vegetationBrushPanel.transform;
            // Going back only hides the panel and turns the brush off. The hidden panel is
            // destroyed on the next open.
            StructuralButton(panel, "< Zurück zur Einzelplatzierung", 12).onClick.AddListener(() => { StudioSelectionHover.VegetationBrushEnabled = false; _vegetationBrushPanel.SetActive(false); RefreshBuildTileSelection(); });
            StructuralText(panel, "MEHRFACHAUSWAHL / PINSEL", 55, 25);
            StructuralText(panel, "Arten im Browser anklicken: zur Mischung hinzufügen oder entfernen. Mausrad im Viewport: Radius. Linksklick: aktive Pinselaktion ausführen.", 88, 82);
            // Ranges: radius 2 to 32, density 1 to 30 per 100 m², spacing 0.5 to 10. Each change
            // writes its static value and refreshes the summary.
            BrushSlider(panel, "Radius (m)", 175, 2, 32, StudioSelectionHover.VegetationBrushRadius, value => { StudioSelectionHover.VegetationBrushRadius = value; RefreshVegetationBrushSummary(); });
            BrushSlider(panel, "Dichte / 100 m²", 240, 1, 30, StudioSelectionHover.VegetationBrushDensity, value => { StudioSelectionHover.VegetationBrushDensity = value; RefreshVegetationBrushSummary(); });
            BrushSlider(panel, "Mindestabstand (m)", 305, .5f, 10, StudioSelectionHover.VegetationBrushSpacing, value => { StudioSelectionHover.VegetationBrushSpacing = value; RefreshVegetationBrushSummary(); });
            Button random = StructuralButton(panel, "Arten zufällig mischen: AN", 375);
            random.onClick.AddListener(() => { StudioSelectionHover.VegetationBrushRandomize = !StudioSelectionHover.VegetationBrushRandomize; random.GetComponentInChildren<Text>().text = "Arten zufällig mischen: " + (StudioSelectionHover.VegetationBrushRandomize ? "AN" : "AUS"); });
            // Replaces the placeholder caption at once with the actual randomize state.
            random.GetComponentInChildren<Text>().text = "Arten zufällig mischen: " + (StudioSelectionHover.VegetationBrushRandomize ? "AN" : "AUS");
            StructuralButton(panel, "Artenauswahl leeren", 414).onClick.AddListener(() => { StudioSelectionHover.VegetationBrushSpecies.Clear(); RefreshVegetationBrushSummary(); RefreshBuildTileSelection(); });
            // The caption starts at "AUS", which matches the delete-mode reset above. Each click
            // flips the mode and swaps the summary text.
            Button deleteMode = StructuralButton(panel, "Weltobjekte löschen: AUS", 453);
            deleteMode.onClick.AddListener(() => {
                StudioSelectionHover.VegetationBrushDeleteMode = !StudioSelectionHover.VegetationBrushDeleteMode;
                deleteMode.GetComponentInChildren<Text>().text = "Weltobjekte löschen: " + (StudioSelectionHover.VegetationBrushDeleteMode ? "AN" : "AUS");
                RefreshVegetationBrushSummary();
            });
            // Summary area below the buttons. Text wraps and is cut off at the bottom rather than
            // spilling past the panel.
            _vegetationBrushSummary = StudioUIFactory.CreateText("BrushSpecies", panel, "", 10, StudioPalette.Text, TextAnchor.UpperLeft);
            _vegetationBrushSummary.horizontalOverflow = HorizontalWrapMode.Wrap;
            _vegetationBrushSummary.verticalOverflow = VerticalWrapMode.Truncate;
            StudioUIFactory.SetTopLeft(_vegetationBrushSummary.rectTransform,18,494,LeftDockWidth-36,174);
            RefreshVegetationBrushSummary();
            RefreshBuildTileSelection();
        }
        /// <summary>
        /// The caption shows the value with at most one decimal, so 2.5 shows as "2.5" and 2 shows
        /// as "2". The slider sits 28 units below its caption. BuildSimpleSliderVisuals must create
        /// children at exactly "Fill Area/Fill" and "Handle Slide Area/Handle", because the lookups
        /// chain GetComponent onto Find.
        /// </summary>
        private void BrushSlider(Transform parent,string label,float y,float min,float max,float value,UnityAction<float> changed)
        {
            Text labelText = StudioUIFactory.CreateText("BrushLabel", parent, label+": "+value.ToString("0.#"),11,StudioPalette.Text,TextAnchor.MiddleLeft);
            StudioUIFactory.SetTopLeft(labelText.rectTransform,18,y,LeftDockWidth-36,22);
            GameObject sliderObject = StudioUIFactory.CreateRect("Brush_"+label,parent,Color.clear); StudioUIFactory.SetTopLeft(sliderObject.GetComponent<RectTransform>(),18,y+28,LeftDockWidth-36,20);
            Slider slider = sliderObject.AddComponent<Slider>(); slider.minValue=min;slider.maxValue=max;slider.value=value;
            // Only the radius slider is kept, matched by its caption string, so the viewport can
            // update it later.
            if (label == "Radius (m)") { _vegetationBrushRadiusSlider = slider; }
            BuildSimpleSliderVisuals(sliderObject,LeftDockWidth-36,20,StudioPalette.AccentSoft,StudioPalette.Accent,new Vector2(12,24));
            slider.fillRect=sliderObject.transform.Find("Fill Area/Fill").GetComponent<RectTransform>();slider.handleRect=sliderObject.transform.Find("Handle Slide Area/Handle").GetComponent<RectTransform>();slider.targetGraphic=slider.handleRect.GetComponent<Image>();
            // The listener is added after the initial value is set, so building the slider does
            // not fire the change callback.
            slider.onValueChanged.AddListener(newValue=>{labelText.text=label+": "+newValue.ToString("0.#");changed(newValue);});
        }
        /// <summary>
        /// Does nothing until the panel has built the summary text. In delete mode it shows fixed
        /// instructions; otherwise it shows the per-click target and the selected species names.
        /// </summary>
        private void RefreshVegetationBrushSummary()
        {
            if (_vegetationBrushSummary == null)
            {
                return;
            }
            if (StudioSelectionHover.VegetationBrushDeleteMode)
            {
                _vegetationBrushSummary.text = "LÖSCHEN: Linksklick im roten Kreis entfernt geladene Weltobjekte, die den Radius berühren.\n\nBauobjekte und Lebewesen bleiben erhalten. Keine Artenauswahl nötig.\n\nStrg+Z: gesamten Klick rückgängig machen.";
                return;
            }
            _vegetationBrushSummary.text = "Ziel je Klick: " + StudioSelectionHover.VegetationBrushCount + " (max. 200)\n" +
                "Bei Platzmangel entsprechend weniger.\n\n" +
                "Ausgewählte Arten: " + StudioSelectionHover.VegetationBrushSpecies.Count + "\n" +
                string.Join(", ", StudioSelectionHover.VegetationBrushSpecies.ToArray());
        }

        /// <summary>
        /// Lets the viewport push a radius change, such as one from the mouse wheel, into the open
        /// panel. Setting the slider value fires its change listener when the value differs, which
        /// updates the caption and summary. The summary is then refreshed again here.
        /// </summary>
        public static void RefreshVegetationBrushRadiusUi()
        {
            if (_activeInstance == null)
            {
                return;
            }
            if (_activeInstance._vegetationBrushRadiusSlider != null)
            {
                _activeInstance._vegetationBrushRadiusSlider.value = StudioSelectionHover.VegetationBrushRadius;
            }
            _activeInstance.RefreshVegetationBrushSummary();
        }

        /// <summary>
        /// True only while an active instance exists and its current tool label is a vegetation
        /// tool.
        /// </summary>
        public static bool IsVegetationBrushContextActive
        {
            get
            {
                return _activeInstance != null
                    && IsVegetationToolLabel(_activeInstance._activeToolLabel);
            }
        }
    }
}
