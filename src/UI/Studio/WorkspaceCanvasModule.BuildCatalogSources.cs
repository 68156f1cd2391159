/*
 * Builds the list of placeable pieces for the studio's build browser by combining a hand-written
 * list per category with entries found at runtime in the item piece tables, then narrowing that
 * list by a chosen progress stage and by which recipes the local player knows.
 * AddKnownBuildCatalogEntries seeds a category, AppendRuntimeBuildCatalogEntries adds cached
 * runtime entries whose prefab names are not already present, and the two filter methods prune the
 * result. The runtime cache lives in static fields and is rebuilt by
 * EnsureRuntimeBuildCatalogCache when the scene prefab count or the studio language changes; each
 * rebuild also refills the blueprint prefab collection as a side effect of
 * GetRegisteredBuildingPrefabs. Prefabs are resolved by exact name through ZNetScene first and by
 * cleaned name over its reflected prefab collection second, and runtime labels are localized and
 * then reshaped for darkwood beam variants.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
namespace ValheimAxiom.UI.Studio
{
    public sealed partial class WorkspaceCanvasModule
    {
        /// <summary>
        /// Appends a fixed set of label/prefab pairs for the named category, matched
        /// case-insensitively; any category not matched below, including null, falls through to the
        /// basic wood set at the end. The list is only appended to and never cleared here, so
        /// calling this twice on one list duplicates entries.
        /// </summary>
        private static void AddKnownBuildCatalogEntries(string category, List<BuildCatalogEntry> entries)
        {
            // A null list is ignored rather than created, so the caller owns allocation.
            if (entries == null)
            {
                return;
            }
            // Each branch returns after its entries, so only one category's set is added per call.
            if (string.Equals(category, "Stein", StringComparison.OrdinalIgnoreCase))
            {
                AddKnown(entries, "Stone Arch", "stone_arch");
                AddKnown(entries, "Stone Floor 2x2", "stone_floor_2x2");
                AddKnown(entries, "Stone Pillar", "stone_pillar");
                AddKnown(entries, "Stone Stair", "stone_stair");
                AddKnown(entries, "Stone Wall 1x1", "stone_wall_1x1");
                AddKnown(entries, "Stone Wall 2x1", "stone_wall_2x1");
                AddKnown(entries, "Stone Wall 4x2", "stone_wall_4x2");
                return;
            }
            if (string.Equals(category, "Graustein", StringComparison.OrdinalIgnoreCase))
            {
                AddKnown(entries, "Grausten Arch", "grausten_arch");
                AddKnown(entries, "Grausten Floor", "grausten_floor");
                AddKnown(entries, "Grausten Pillar", "grausten_pillar");
                AddKnown(entries, "Grausten Roof", "grausten_roof");
                AddKnown(entries, "Grausten Stair", "grausten_stair");
                AddKnown(entries, "Grausten Wall", "grausten_wall");
                return;
            }
            if (string.Equals(category, "Marmor", StringComparison.OrdinalIgnoreCase))
            {
                AddKnown(entries, "Black Marble Arch", "blackmarble_arch");
                AddKnown(entries, "Black Marble Base 1", "blackmarble_base_1");
                AddKnown(entries, "Black Marble Base 2", "blackmarble_base_2");
                AddKnown(entries, "Black Marble Column 1", "blackmarble_column_1");
                AddKnown(entries, "Black Marble Column 2", "blackmarble_column_2");
                AddKnown(entries, "Black Marble Floor", "blackmarble_floor");
                AddKnown(entries, "Black Marble Large Floor", "blackmarble_floor_large");
                AddKnown(entries, "Black Marble Stair", "blackmarble_stair");
                AddKnown(entries, "Black Marble Tile Floor 1x1", "blackmarble_tile_floor_1x1");
                AddKnown(entries, "Black Marble Tile Floor 2x2", "blackmarble_tile_floor_2x2");
                AddKnown(entries, "Black Marble Tile Wall 1x1", "blackmarble_tile_wall_1x1");
                AddKnown(entries, "Black Marble Tile Wall 2x2", "blackmarble_tile_wall_2x2");
                AddKnown(entries, "Black Marble Wall 1x1", "blackmarble_wall_1x1");
                AddKnown(entries, "Black Marble Wall 2x1", "blackmarble_wall_2x1x1");
                return;
            }
            if (string.Equals(category, "Metall", StringComparison.OrdinalIgnoreCase))
            {
                AddKnown(entries, "Iron Beam", "iron_beam");
                AddKnown(entries, "Iron Gate", "iron_grate");
                AddKnown(entries, "Iron Floor 1x1", "iron_floor_1x1");
                AddKnown(entries, "Iron Pole", "iron_pole");
                AddKnown(entries, "Iron Wall 1x1", "iron_wall_1x1");
                AddKnown(entries, "Copper Wall", "copper_wall");
                AddKnown(entries, "Flametal Gate", "flametal_gate");
                return;
            }
            if (string.Equals(category, "Dächer", StringComparison.OrdinalIgnoreCase))
            {
                // The angle is carried in the label because the prefab name does not always
                // contain it: "wood_roof" is listed as the 26° piece.
                AddKnown(entries, "Wood Roof 26°", "wood_roof");
                AddKnown(entries, "Wood Roof 45°", "wood_roof_45");
                AddKnown(entries, "Wood Roof Ridge 26°", "wood_roof_top");
                AddKnown(entries, "Wood Roof Ridge 45°", "wood_roof_top_45");
                AddKnown(entries, "Wood Roof O-Corner", "wood_roof_ocorner");
                AddKnown(entries, "Wood Roof O-Corner 45°", "wood_roof_ocorner45");
                AddKnown(entries, "Wood Roof I-Corner", "wood_roof_icorner");
                AddKnown(entries, "Wood Roof I-Corner 45°", "wood_roof_icorner45");
                AddKnown(entries, "Darkwood Roof 26°", "darkwood_roof");
                AddKnown(entries, "Darkwood Roof 45°", "darkwood_roof_45");
                AddKnown(entries, "Darkwood Roof Ridge 26°", "darkwood_roof_top");
                AddKnown(entries, "Darkwood Roof Ridge 45°", "darkwood_roof_top_45");
                AddKnown(entries, "Copper Roof 26°", "copper_roof");
                AddKnown(entries, "Copper Roof 45°", "copper_roof_45");
                return;
            }
            if (string.Equals(category, "Möbel", StringComparison.OrdinalIgnoreCase))
            {
                // Labels here are fixed English text, while runtime labels come from
                // GetRuntimePieceLabel and are localized; the two sources are merged by prefab
                // name, not by label.
                AddKnown(entries, "Bed", "piece_bed02");
                AddKnown(entries, "Blackmetal Chest", "piece_chest_blackmetal");
                AddKnown(entries, "Dragon Bed", "piece_bed03");
                AddKnown(entries, "Item Stand", "itemstand");
                AddKnown(entries, "Item Stand Vertical", "itemstandh");
                AddKnown(entries, "Personal Chest", "piece_chest_private");
                AddKnown(entries, "Round Table", "piece_table_round");
                AddKnown(entries, "Wood Bench", "piece_bench01");
                AddKnown(entries, "Wood Chair", "piece_chair");
                AddKnown(entries, "Wood Chest", "piece_chest_wood");
                AddKnown(entries, "Wood Stool", "piece_stool");
                AddKnown(entries, "Wood Table", "piece_table");
                AddKnown(entries, "Throne", "piece_throne01");
                AddKnown(entries, "Raven Throne", "piece_throne02");
                return;
            }
            if (string.Equals(category, "Crafting", StringComparison.OrdinalIgnoreCase))
            {
                AddKnown(entries, "Artisan Table", "piece_artisanstation");
                AddKnown(entries, "Blast Furnace", "blastfurnace");
                AddKnown(entries, "Cauldron", "piece_cauldron");
                AddKnown(entries, "Eitr Refinery", "piece_eitrrefinery");
                AddKnown(entries, "Fermenter", "fermenter");
                AddKnown(entries, "Forge", "forge");
                AddKnown(entries, "Galdr Table", "piece_magetable");
                AddKnown(entries, "Kiln", "charcoal_kiln");
                AddKnown(entries, "Sap Extractor", "piece_sapcollector");
                AddKnown(entries, "Smelter", "smelter");
                AddKnown(entries, "Spinning Wheel", "piece_spinningwheel");
                AddKnown(entries, "Windmill", "windmill");
                AddKnown(entries, "Workbench", "piece_workbench");
                return;
            }
            if (string.Equals(category, "Deko", StringComparison.OrdinalIgnoreCase))
            {
                AddKnown(entries, "Banner Blue", "piece_banner02");
                AddKnown(entries, "Banner Red", "piece_banner01");
                AddKnown(entries, "Banner White", "piece_banner03");
                AddKnown(entries, "Brazier", "piece_brazierfloor01");
                AddKnown(entries, "Campfire", "fire_pit");
                AddKnown(entries, "Dvergr Lantern", "piece_dvergr_lantern");
                AddKnown(entries, "Dvergr Wall Lantern", "piece_dvergr_lantern_pole");
                AddKnown(entries, "Hearth", "hearth");
                AddKnown(entries, "Black Marble Head", "blackmarble_head01");
                AddKnown(entries, "Black Marble Head 2", "blackmarble_head02");
                AddKnown(entries, "Jack-o-turnip", "piece_jackoturnip");
                AddKnown(entries, "Maypole", "piece_maypole");
                AddKnown(entries, "Rug", "piece_rug_deer");
                AddKnown(entries, "Sconce", "piece_walltorch");
                AddKnown(entries, "Sign", "piece_sign");
                AddKnown(entries, "Standing Torch", "piece_groundtorch");
                AddKnown(entries, "Yule Tree", "piece_xmastree");
                return;
            }
            if (string.Equals(category, "Sonstiges", StringComparison.OrdinalIgnoreCase))
            {
                AddKnown(entries, "Ballista", "piece_turret");
                AddKnown(entries, "Cartography Table", "piece_cartographytable");
                AddKnown(entries, "Hot Tub", "piece_bathtub");
                AddKnown(entries, "Portal", "portal_wood");
                AddKnown(entries, "Sharp Stakes", "piece_sharpstakes");
                AddKnown(entries, "Stakewall", "stake_wall");
                AddKnown(entries, "Ward", "guard_stone");
                AddKnown(entries, "Wisp Fountain", "piece_wisplure");
                AddKnown(entries, "Wood Dragon", "wood_dragon1");
                return;
            }
            // Default set for any unrecognized category; it repeats the Stakewall and Sharp Stakes
            // prefabs that are also listed under "Sonstiges", so those two show in both lists.
            AddKnown(entries, "Darkwood Beam 2m", "darkwood_beam_2");
            AddKnown(entries, "Darkwood Beam 4m", "darkwood_beam_4x4");
            AddKnown(entries, "Wood Beam 1m", "wood_beam_1");
            AddKnown(entries, "Log Pole 2m", "wood_pole_log");
            AddKnown(entries, "Log Pole 4m", "wood_pole_log_4");
            AddKnown(entries, "Wood Beam 2m", "wood_beam");
            AddKnown(entries, "Wood Door", "wood_door");
            AddKnown(entries, "Wood Floor 1x1", "wood_floor_1x1");
            AddKnown(entries, "Wood Floor 2x2", "wood_floor");
            AddKnown(entries, "Wood Gate", "wood_gate");
            AddKnown(entries, "Wood Ladder", "wood_ladder");
            AddKnown(entries, "Wood Pole 1m", "wood_pole");
            AddKnown(entries, "Wood Pole 2m", "wood_pole2");
            AddKnown(entries, "Wood Stairs", "wood_stair");
            AddKnown(entries, "Wood Stairs 2x", "wood_stepladder");
            AddKnown(entries, "Wood Wall 1x1", "wood_wall_half");
            AddKnown(entries, "Wood Wall 2x2", "wood_wall");
            AddKnown(entries, "Wood Wall 4x2", "wood_wall_log");
            AddKnown(entries, "Stakewall", "stake_wall");
            AddKnown(entries, "Sharp Stakes", "piece_sharpstakes");
            AddKnown(entries, "Wood Fence", "wood_fence");
            AddKnown(entries, "Wood Railing", "wood_railing");
        }

        /// <summary>
        /// Keeps entries whose estimated unlock tier is at or below the rank of the active progress
        /// setting. Example: with progress "Sumpf" (rank 3), a grausten piece estimated at tier 7
        /// is dropped and a stone wall estimated at tier 3 is kept, as long as its requirements
        /// name none of the tier-8 materials. Null entries are dropped, and a null or empty input
        /// yields a fresh empty array.
        /// </summary>
        private BuildCatalogEntry[] FilterBuildCatalogByProgress(BuildCatalogEntry[] entries)
        {
            if (entries == null || entries.Length == 0)
            {
                return new BuildCatalogEntry[0];
            }
            // Rank 99 means no limit: BuildProgressRank returns it for an empty, "Alles" or
            // unknown stage, and in that case the same input array is returned rather than a copy.
            int rank = BuildProgressRank(_activeBuildProgress);
            if (rank >= 99)
            {
                return entries;
            }
            List<BuildCatalogEntry> filtered = new List<BuildCatalogEntry>(entries.Length);
            for (int i = 0; i < entries.Length; i++)
            {
                BuildCatalogEntry entry = entries[i];
                if (entry == null)
                {
                    continue;
                }
                // Each call resolves the prefab through FindBuildCatalogPiece, which can fall back
                // to scanning every scene prefab, so the cost of this loop grows with entries
                // times prefabs when names do not resolve directly.
                if (EstimateBuildUnlockTier(entry.PrefabName, entry.Label) <= rank)
                {
                    filtered.Add(entry);
                }
            }
            return filtered.ToArray();
        }

        /// <summary>
        /// Order matters: the field is flipped first so the toggle redraw that follows reads the
        /// new value before the tiles are rebuilt. The status text states that the game's own
        /// unlocks stay unchanged.
        /// </summary>
        private void ToggleShowLockedBuildPieces()
        {
            _showLockedBuildPieces = !_showLockedBuildPieces;
            RefreshLockedBuildPiecesToggle();
            BuildMaterialTilesForActiveCategory();
            SetStatus(_showLockedBuildPieces
                ? "Gesperrte Bauteile werden im Editor angezeigt. Spiel-Freischaltungen bleiben unverändert."
                : "Build-Browser zeigt nur anhand deiner Entdeckungen freigeschaltete Bauteile.");
        }

        /// <summary>
        /// Redraws the toggle from _showLockedBuildPieces: the label gets a checked or unchecked
        /// box glyph and the background switches between the two studio colors. Does nothing until
        /// the toggle exists, and skips a missing Text or Image.
        /// </summary>
        private void RefreshLockedBuildPiecesToggle()
        {
            if (_lockedBuildPiecesToggle == null)
            {
                return;
            }
            Text label = _lockedBuildPiecesToggle.GetComponentInChildren<Text>();
            if (label != null)
            {
                label.text = (_showLockedBuildPieces ? "☑" : "☐") + " Gesperrte Bauteile anzeigen";
            }
            Image bg = _lockedBuildPiecesToggle.GetComponent<Image>();
            if (bg != null)
            {
                bg.color = _showLockedBuildPieces ? StudioBlueSoft : StudioTile;
            }
        }

        /// <summary>
        /// Hides pieces whose recipe the local player does not know, unless locked pieces are
        /// switched on. With no local player or no ZNetScene, every entry passes through unfiltered
        /// instead of an empty list, so nothing is hidden outside a loaded world. Entries whose
        /// prefab cannot be resolved to a Piece are dropped.
        /// </summary>
        private BuildCatalogEntry[] FilterBuildCatalogByUnlockedState(BuildCatalogEntry[] entries)
        {
            if (_showLockedBuildPieces || entries == null || entries.Length == 0)
            {
                // A null input becomes an empty array here; with the switch on, the original array
                // is returned as is.
                return entries ?? new BuildCatalogEntry[0];
            }
            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null)
            {
                return entries;
            }
            List<BuildCatalogEntry> filtered = new List<BuildCatalogEntry>(entries.Length);
            for (int i = 0; i < entries.Length; i++)
            {
                BuildCatalogEntry entry = entries[i];
                if (entry == null)
                {
                    continue;
                }
                // Resolution may use the slow full scan in FindBuildCatalogPiece for names that do
                // not map directly to a scene prefab.
                Piece piece = FindBuildCatalogPiece(entry.PrefabName);
                if (piece == null)
                {
                    continue;
                }
                // The known-recipe check uses the Piece's m_name, not the catalog prefab name.
                if (!player.IsRecipeKnown(piece.m_name))
                {
                    continue;
                }
                filtered.Add(entry);
            }
            return filtered.ToArray();
        }

        /// <summary>
        /// Resolves a prefab name to its Piece component, first by the scene's direct prefab lookup
        /// and then, if that fails, by a linear scan of every registered scene prefab comparing
        /// cleaned names case-insensitively. In both paths the Piece may sit on a child, inactive
        /// ones included. Returns null for an empty name, before the scene exists, or when nothing
        /// matches.
        /// </summary>
        private static Piece FindBuildCatalogPiece(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName) || ZNetScene.instance == null)
            {
                return null;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null && prefab != null)
            {
                // Passing true makes the child search include inactive objects.
                piece = prefab.GetComponentInChildren<Piece>(true);
            }
            if (piece != null)
            {
                return piece;
            }
            // The fallback covers names that only match after CleanPieceDisplayName is applied;
            // the prefab list is rebuilt by reflection on every call, so this is the slow path.
            List<GameObject> prefabs = EnumerateZNetScenePrefabsForCatalog();
            for (int i = 0; i < prefabs.Count; i++)
            {
                GameObject candidate = prefabs[i];
                if (candidate == null)
                {
                    continue;
                }
                if (!string.Equals(CleanPieceDisplayName(candidate.name), prefabName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                piece = candidate.GetComponent<Piece>();
                if (piece == null)
                {
                    piece = candidate.GetComponentInChildren<Piece>(true);
                }
                if (piece != null)
                {
                    return piece;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads an instance field, or failing that an instance property, by name through
        /// reflection, public or not. Returns null for a null target, an unknown name, or a member
        /// whose value is null, so callers cannot tell these cases apart. Static members and
        /// private fields declared on base types are not found with these binding flags.
        /// </summary>
        private static object ReadMember(object target, string name)
        {
            if (target == null)
            {
                return null;
            }
            Type type = target.GetType();
            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                return field.GetValue(target);
            }
            PropertyInfo prop = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return prop != null ? prop.GetValue(target, null) : null;
        }

        /// <summary>
        /// Maps a progress stage name to a rank from 1 to 8 that is compared with
        /// EstimateBuildUnlockTier. A null, empty, "Alles" or unrecognized name gives 99, which
        /// FilterBuildCatalogByProgress treats as no filtering.
        /// </summary>
        private static int BuildProgressRank(string progress)
        {
            if (string.IsNullOrEmpty(progress) || string.Equals(progress, "Alles", StringComparison.OrdinalIgnoreCase))
            {
                return 99;
            }
            if (string.Equals(progress, "Wiesen", StringComparison.OrdinalIgnoreCase)) { return 1; }
            if (string.Equals(progress, "Schwarzwald", StringComparison.OrdinalIgnoreCase)) { return 2; }
            if (string.Equals(progress, "Sumpf", StringComparison.OrdinalIgnoreCase)) { return 3; }
            if (string.Equals(progress, "Berge", StringComparison.OrdinalIgnoreCase)) { return 4; }
            if (string.Equals(progress, "Plains", StringComparison.OrdinalIgnoreCase)) { return 5; }
            if (string.Equals(progress, "Mistlands", StringComparison.OrdinalIgnoreCase)) { return 6; }
            if (string.Equals(progress, "Ashlands", StringComparison.OrdinalIgnoreCase)) { return 7; }
            if (string.Equals(progress, "Deep North", StringComparison.OrdinalIgnoreCase)) { return 8; }
            return 99;
        }

        /// <summary>
        /// Estimates the progress tier of a piece from 1 to 8. Requirement item names are checked
        /// first and can only push it to 8; otherwise the lower-cased prefab name plus label is
        /// tested against keyword groups from tier 8 downward and the first hit wins. Example:
        /// "darkwood_roof darkwood roof 26°" misses tiers 8 to 6 and matches "darkwood" at 5.
        /// Matching is by substring, so short keywords such as "tar", "sap" or "log" also hit
        /// inside longer words.
        /// </summary>
        private static int EstimateBuildUnlockTier(string prefabName, string label)
        {
            // Prefab name and label are joined with a space so a keyword found in either one
            // counts.
            string key = ((prefabName ?? string.Empty) + " " + (label ?? string.Empty)).ToLowerInvariant();
            Piece piece = FindBuildCatalogPiece(prefabName);
            // Requirement materials only decide tier 8; every lower tier is decided from the names
            // alone.
            if (piece != null && piece.m_resources != null)
            {
                foreach (Piece.Requirement req in piece.m_resources)
                {
                    if (req == null || req.m_resItem == null)
                    {
                        continue;
                    }
                    string id = req.m_resItem.name.ToLowerInvariant();
                    if (id.Contains("timber") || id.Contains("scalewood") || id.Contains("deepnorth") || id.Contains("moose") || id.Contains("seal") || id.Contains("snowball"))
                    {
                        return 8;
                    }
                }
            }
            // Groups are checked in descending tier order, so a piece matching several groups gets
            // the highest: "blackmarble_floor" hits "marble" at 6 before anything lower is tried.
            if ((prefabName ?? "").StartsWith("scale_", StringComparison.OrdinalIgnoreCase) || key.Contains("scalewood") || key.Contains("timber") || key.Contains("deepnorth") || key.Contains("deep north") || key.Contains("deep_north")) { return 8; }
            if (key.Contains("grausten") || key.Contains("flametal") || key.Contains("ashwood") || key.Contains("ashlands")) { return 7; }
            if (key.Contains("blackmarble") || key.Contains("marble") || key.Contains("marmor") || key.Contains("dvergr") || key.Contains("eitr") || key.Contains("mage") || key.Contains("sap") || key.Contains("wisp")) { return 6; }
            if (key.Contains("darkwood") || key.Contains("blackmetal") || key.Contains("tar") || key.Contains("windmill") || key.Contains("plains") || key.Contains("hot tub") || key.Contains("bathtub")) { return 5; }
            if (key.Contains("crystal") || key.Contains("dragon") || key.Contains("silver") || key.Contains("wolf") || key.Contains("mountain")) { return 4; }
            if (key.Contains("iron") || key.Contains("stone") || key.Contains("stonecutter") || key.Contains("hearth") || key.Contains("swamp")) { return 3; }
            if (key.Contains("corewood") || key.Contains("log") || key.Contains("bronze") || key.Contains("copper") || key.Contains("forge") || key.Contains("smelter") || key.Contains("kiln") || key.Contains("portal")) { return 2; }
            // Anything without a keyword hit counts as the first stage; for example "wood_floor
            // wood floor 2x2" matches no group and gets 1.
            return 1;
        }

        /// <summary>
        /// Adds one entry, silently skipping a null list or an empty label or prefab name.
        /// </summary>
        private static void AddKnown(List<BuildCatalogEntry> entries, string label, string prefabName)
        {
            if (entries == null || string.IsNullOrEmpty(label) || string.IsNullOrEmpty(prefabName))
            {
                return;
            }
            entries.Add(new BuildCatalogEntry(label, prefabName));
        }

        /// <summary>
        /// Merges the cached runtime entries for a category into the list, refreshing the cache
        /// first if needed. Prefab names already present, compared case-insensitively, are skipped,
        /// so hand-listed entries keep their labels and positions ahead of runtime ones, and a
        /// prefab repeated in the cache is added once. A null category is looked up as the empty
        /// string.
        /// </summary>
        private static void AppendRuntimeBuildCatalogEntries(string category, List<BuildCatalogEntry> entries)
        {
            if (entries == null)
            {
                return;
            }
            EnsureRuntimeBuildCatalogCache();
            BuildCatalogEntry[] cached;
            // Categories absent from the cache add nothing; cache keys come from
            // CategorizeRuntimeBuildPiece or the "Sonstiges" default.
            if (!_runtimeBuildCatalogCache.TryGetValue(category ?? string.Empty, out cached) || cached == null)
            {
                return;
            }
            // Seeded from the entries already in the list so existing prefab names take precedence
            // over runtime ones.
            HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i] != null && !string.IsNullOrEmpty(entries[i].PrefabName))
                {
                    existing.Add(entries[i].PrefabName);
                }
            }
            for (int i = 0; i < cached.Length; i++)
            {
                BuildCatalogEntry entry = cached[i];
                if (entry == null || string.IsNullOrEmpty(entry.PrefabName) || existing.Contains(entry.PrefabName))
                {
                    continue;
                }
                entries.Add(entry);
                existing.Add(entry.PrefabName);
            }
        }

        /// <summary>
        /// Collects each distinct piece prefab reachable from the build piece tables of items in
        /// ObjectDB, skipping objects without a Piece, plants and terrain tools; the first
        /// occurrence of a name, compared case-insensitively, wins. It also clears and refills the
        /// static blueprint prefab collection as a side effect.
        /// </summary>
        private static List<GameObject> GetRegisteredBuildingPrefabs()
        {
            List<GameObject> results = new List<GameObject>();
            // Cleared before the ObjectDB check, so an early return leaves the blueprint
            // collection empty.
            _blueprintCatalogPrefabs.Clear();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (ObjectDB.instance == null)
            {
                return results;
            }
            foreach (GameObject itemPrefab in ObjectDB.instance.m_items)
            {
                if (itemPrefab == null)
                {
                    continue;
                }
                ItemDrop itemDrop = itemPrefab.GetComponent<ItemDrop>();
                // Only items whose shared data carries a build piece table contribute pieces; all
                // other items are skipped.
                PieceTable pieceTable = itemDrop != null ? itemDrop.m_itemData.m_shared.m_buildPieces : null;
                if (pieceTable == null)
                {
                    continue;
                }
                foreach (GameObject candidate in pieceTable.m_pieces)
                {
                    if (candidate == null)
                    {
                        continue;
                    }
                    if (candidate.GetComponent<Piece>() == null)
                    {
                        continue;
                    }
                    if (candidate.GetComponent<Plant>() != null)
                    {
                        continue;
                    }
                    if (candidate.GetComponent<TerrainOp>() != null)
                    {
                        continue;
                    }
                    if (candidate.GetComponent<TerrainModifier>() != null)
                    {
                        continue;
                    }
                    // A piece counts as a blueprint when the table name or prefab name contains
                    // "blueprint", or when any component's full type name does; it is still added
                    // to the results either way.
                    bool blueprintCandidate = (pieceTable.name + " " + candidate.name).IndexOf("blueprint", StringComparison.OrdinalIgnoreCase) >= 0;
                    foreach (Component component in candidate.GetComponents<Component>())
                    {
                        if (component != null && (component.GetType().FullName ?? "").IndexOf("Blueprint", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            blueprintCandidate = true;
                        }
                    }
                    if (blueprintCandidate)
                    {
                        _blueprintCatalogPrefabs.Add(CleanPieceDisplayName(candidate.name));
                    }
                    // Duplicates across tables are dropped here, but the blueprint check above
                    // runs for every occurrence.
                    if (seen.Add(candidate.name))
                    {
                        results.Add(candidate);
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Rebuilds the static per-category runtime catalog only when it has never been scanned,
        /// the ZNetScene prefab count has changed, or the studio language has switched, because
        /// labels are localized. Before the scene exists the count is -1, so a later real count
        /// forces a rescan. Each registered prefab with a resolvable Piece and a usable name is
        /// labeled, skipped if planned, categorized with "Sonstiges" as the default, and bucketed;
        /// each bucket is then sorted, deduplicated and stored as an array.
        /// </summary>
        private static void EnsureRuntimeBuildCatalogCache()
        {
            int currentPrefabCount = GetZNetScenePrefabCountFast();
            if (_runtimeBuildCatalogScanned && currentPrefabCount == _runtimeBuildCatalogPrefabCount && _catalogEnglish == StudioLanguage.IsEnglish)
            {
                return;
            }
            // The flags and count are stored and the cache emptied before scanning, so categories
            // from a previous language or scene do not survive the rebuild.
            _catalogEnglish = StudioLanguage.IsEnglish;
            _runtimeBuildCatalogCache.Clear();
            _runtimeBuildCatalogScanned = true;
            _runtimeBuildCatalogPrefabCount = currentPrefabCount;
            List<GameObject> registered = GetRegisteredBuildingPrefabs();
            Dictionary<string, List<BuildCatalogEntry>> grouped = new Dictionary<string, List<BuildCatalogEntry>>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < registered.Count; i++)
            {
                GameObject prefab = registered[i];
                if (prefab == null)
                {
                    continue;
                }
                Piece piece = null;
                // Component lookup is wrapped so a prefab that throws during lookup is skipped
                // instead of aborting the whole rebuild.
                try
                {
                    piece = prefab.GetComponent<Piece>();
                    if (piece == null)
                    {
                        piece = prefab.GetComponentInChildren<Piece>(true);
                    }
                }
                catch
                {
                    piece = null;
                }
                if (piece == null)
                {
                    continue;
                }
                string prefabName = CleanPieceDisplayName(prefab.name);
                // The generic names "Object" and "Piece" are rejected as catalog keys.
                if (string.IsNullOrEmpty(prefabName) || string.Equals(prefabName, "Object", StringComparison.OrdinalIgnoreCase) || string.Equals(prefabName, "Piece", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string label = GetRuntimePieceLabel(prefab, piece);
                // Pieces for which IsPlannedBuildPiece holds are left out of the catalog entirely.
                if (IsPlannedBuildPiece(prefabName, label))
                {
                    continue;
                }
                string category = CategorizeRuntimeBuildPiece(prefabName, label);
                if (string.IsNullOrEmpty(category))
                {
                    category = "Sonstiges";
                }
                List<BuildCatalogEntry> bucket;
                if (!grouped.TryGetValue(category, out bucket))
                {
                    bucket = new List<BuildCatalogEntry>(32);
                    grouped[category] = bucket;
                }
                bucket.Add(new BuildCatalogEntry(label, prefabName));
            }
            foreach (KeyValuePair<string, List<BuildCatalogEntry>> pair in grouped)
            {
                List<BuildCatalogEntry> bucket = pair.Value;
                // Sorting and deduplication run per bucket, after every prefab has been grouped.
                SortAndDedupeBuildCatalog(bucket);
                _runtimeBuildCatalogCache[pair.Key] = bucket.ToArray();
            }
        }

        /// <summary>
        /// Returns the size of the private ZNetScene prefab collection read by reflection, or -1
        /// when the scene is missing, the field is absent or not an ICollection, or reading throws.
        /// EnsureRuntimeBuildCatalogCache uses the value as a change marker.
        /// </summary>
        private static int GetZNetScenePrefabCountFast()
        {
            try
            {
                if (ZNetScene.instance == null)
                {
                    return -1;
                }
                FieldInfo prefabsField = typeof(ZNetScene).GetField("m_prefabs", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                ICollection collection = prefabsField != null ? prefabsField.GetValue(ZNetScene.instance) as ICollection : null;
                if (collection != null)
                {
                    return collection.Count;
                }
            }
            catch
            {
            }
            return -1;
        }

        /// <summary>
        /// Copies the GameObjects from the same reflected ZNetScene collection into a new list,
        /// skipping items that are not GameObjects. A failure yields whatever was gathered so far,
        /// possibly an empty list, rather than an exception. FindBuildCatalogPiece calls this on
        /// each fallback lookup.
        /// </summary>
        private static List<GameObject> EnumerateZNetScenePrefabsForCatalog()
        {
            List<GameObject> results = new List<GameObject>(512);
            try
            {
                if (ZNetScene.instance == null)
                {
                    return results;
                }
                FieldInfo prefabsField = typeof(ZNetScene).GetField("m_prefabs", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                IEnumerable enumerable = prefabsField != null ? prefabsField.GetValue(ZNetScene.instance) as IEnumerable : null;
                if (enumerable != null)
                {
                    foreach (object candidate in enumerable)
                    {
                        GameObject gameObject = candidate as GameObject;
                        if (gameObject != null)
                        {
                            results.Add(gameObject);
                        }
                    }
                }
            }
            catch
            {
            }
            return results;
        }

        /// <summary>
        /// Produces a display label for a runtime piece: reads Piece.m_name by reflection, falls
        /// back to the prefab name, localizes it, then cleans it by removing "$piece_" and "$item_"
        /// tokens and turning underscores into spaces. A result that is only a generic token falls
        /// back to the cleaned prefab name, and GetPrefabAwareBuildLabel may finally replace the
        /// label for darkwood beam prefabs.
        /// </summary>
        private static string GetRuntimePieceLabel(GameObject prefab, Piece piece)
        {
            string name = null;
            try
            {
                if (piece != null)
                {
                    FieldInfo nameField = typeof(Piece).GetField("m_name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    object value = nameField != null ? nameField.GetValue(piece) : null;
                    if (value != null)
                    {
                        name = value.ToString();
                    }
                }
            }
            catch
            {
            }
            if (string.IsNullOrEmpty(name))
            {
                name = prefab != null ? prefab.name : "Object";
            }
            string localized = StudioLanguage.Translate(name);
            // Translate returning its input unchanged is taken as no translation and triggers the
            // second lookup; an empty result from either leaves the raw name in place.
            if (localized == name)
            {
                localized = TryLocalizePieceLabel(name);
            }
            if (!string.IsNullOrEmpty(localized))
            {
                name = localized;
            }
            name = CleanPieceDisplayName(name).Replace("$piece_", string.Empty).Replace("$item_", string.Empty).Replace("_", " ").Trim();
            // If cleaning leaves only a generic token, the prefab name is used instead so the
            // entry stays distinguishable.
            if (string.Equals(name, "piece", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "object", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "$piece", StringComparison.OrdinalIgnoreCase))
            {
                name = CleanPieceDisplayName(prefab != null ? prefab.name : "Object").Replace("_", " ").Trim();
            }
            return GetPrefabAwareBuildLabel(prefab != null ? CleanPieceDisplayName(prefab.name) : string.Empty, name);
        }

        /// <summary>
        /// Replaces the label only for prefabs whose trimmed, lower-cased name starts with
        /// "darkwood_beam", giving each beam variant its own name; any other prefab gets the given
        /// label back untouched. The suffix after the stem, with underscores trimmed from both
        /// ends, selects the label. Example: "darkwood_beam_4x4" gives variant "4x4" and "Darkwood
        /// Beam 4m"; an unknown suffix such as "short_end" gives "Darkwood Beam (" plus
        /// ToTitleLabel of "short end" plus ")".
        /// </summary>
        private static string GetPrefabAwareBuildLabel(string prefabName, string label)
        {
            string key = (prefabName ?? string.Empty).Trim().ToLowerInvariant();
            if (!key.StartsWith("darkwood_beam", StringComparison.Ordinal))
            {
                return label;
            }
            // The bare stem "darkwood_beam" leaves an empty variant, which maps to the standard
            // label.
            string variant = key.Substring("darkwood_beam".Length).Trim('_');
            if (string.IsNullOrEmpty(variant))
            {
                return "Darkwood Beam (Standard)";
            }
            if (variant == "26" || variant == "26deg") { return "Darkwood Beam 26°"; }
            if (variant == "45" || variant == "45deg") { return "Darkwood Beam 45°"; }
            if (variant == "1" || variant == "1m") { return "Darkwood Beam 1m"; }
            if (variant == "2" || variant == "2m") { return "Darkwood Beam 2m"; }
            if (variant == "4" || variant == "4m" || variant == "4x4") { return "Darkwood Beam 4m"; }
            return "Darkwood Beam (" + ToTitleLabel(variant.Replace('_', ' ')) + ")";
        }

        /// <summary>
        /// Builds a label that tells apart entries sharing a display name: a darkwood beam override
        /// is returned as is, otherwise the trimmed label gets a second line with the prefab name
        /// in brackets. Example: label "Wood Wall" with prefab "wood_wall" gives "Wood
        /// Wall\n[wood_wall]". Returns an empty string for a null entry.
        /// </summary>
        private static string GetDistinctBuildCatalogLabel(BuildCatalogEntry entry)
        {
            if (entry == null)
            {
                return string.Empty;
            }
            string prefab = (entry.PrefabName ?? string.Empty).Trim();
            string displayed = (entry.Label ?? string.Empty).Trim();
            string prefabAware = GetPrefabAwareBuildLabel(prefab, displayed);
            // An override that equals the label, ignoring case, counts as no override, so the
            // bracketed prefab line is added in that case too.
            if (!string.Equals(prefabAware, displayed, StringComparison.OrdinalIgnoreCase))
            {
                return prefabAware;
            }
            return displayed + "\n[" + prefab + "]";
        }
    }
}
