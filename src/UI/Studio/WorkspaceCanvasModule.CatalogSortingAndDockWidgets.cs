/*
 * Sorts, filters and files build-catalog entries into categories by matching lowercase keywords in
 * their prefab names and labels. It also builds parts of the studio's docked UI: the status bar,
 * dock panels with a header and close button, section headings, dividers and tool rows.
 * SortAndDedupeBuildCatalog is the main catalog path: it drops planned pieces, keeps one entry per
 * prefab name by priority score, renames labels that several prefabs share, then orders the list
 * by label group and natural number order. Label localization reaches a type named "Localization"
 * only through reflection and falls back to the raw label on any miss or exception. The UI
 * builders parent their objects under _workspace and store the widgets that change later in fields
 * shared with the rest of the partial class.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimAxiom.UI.Studio
{
    public sealed partial class WorkspaceCanvasModule
    {
        /// <summary>
        /// Only labels starting with '$' are treated as localization tokens; null, empty and plain
        /// labels come back unchanged. The singleton is looked up first as a static "instance"
        /// property, then as a field of that name, and its instance method Localize(string) is
        /// invoked. A result is used only when it is non-empty and differs from the input, so a
        /// token that translates to itself keeps its original text. Any reflection or invocation
        /// exception is swallowed and the label is returned.
        /// </summary>
        private static string TryLocalizePieceLabel(string label)
        {
            if (string.IsNullOrEmpty(label) || label[0] != '$') return label;
            try
            {
                Type locType = FindLoadedType("Localization");
                if (locType == null) return label;
                object? instance = null;
                var instProp = locType.GetProperty("instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                if (instProp != null) instance = instProp.GetValue(null, null);
                if (instance == null)
                {
                    var instField = locType.GetField("instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    if (instField != null) instance = instField.GetValue(null);
                }
                if (instance == null) return label;
                var locMethod = locType.GetMethod("Localize", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(string) }, null);
                if (locMethod == null) return label;
                var localized = locMethod.Invoke(instance, new object[] { label }) as string;
                if (!string.IsNullOrEmpty(localized) && localized != label) return localized;
            }
            catch { }
            return label;
        }

        /// <summary>
        /// Type.GetType with a bare name searches only the calling assembly and the core library,
        /// so the loop checks every loaded assembly and returns the first match in enumeration
        /// order. Names are matched as full type names, so "Localization" only finds a type in the
        /// global namespace. An empty name, no match or an exception all yield null.
        /// </summary>
        private static Type? FindLoadedType(string typeName)
        {
            if (string.IsNullOrEmpty(typeName)) return null;
            try
            {
                var direct = Type.GetType(typeName);
                if (direct != null) return direct;
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly == null) continue;
                    Type? type = assembly.GetType(typeName);
                    if (type != null) return type;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Splits on spaces only, dropping runs of spaces, and uppercases just the first character
        /// of each word, leaving the rest as is; "wood  beam 2m" becomes "Wood Beam 2m". A null or
        /// empty input gives "Object".
        /// </summary>
        private static string ToTitleLabel(string value)
        {
            if (string.IsNullOrEmpty(value)) return "Object";
            string[] parts = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                if (part.Length == 0) continue;
                if (part.Length == 1) parts[i] = part.ToUpperInvariant();
                else parts[i] = char.ToUpperInvariant(part[0]) + part.Substring(1);
            }
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Prefab and label are joined with a space and lowercased, so a marker in either one
        /// counts. "_planned" catches prefab suffixes, "(plan" catches a "(plan)" label suffix, and
        /// " plan" at the end or " plan " in the middle catch the bare word. "wood plank" is not
        /// matched, because " plan" there is neither followed by a space nor at the end.
        /// </summary>
        private static bool IsPlannedBuildPiece(string prefabName, string label)
        {
            string combined = ((prefabName ?? string.Empty) + " " + (label ?? string.Empty)).ToLowerInvariant();
            return combined.Contains("_planned")
                || combined.Contains(" planned")
                || combined.Contains("(plan")
                || combined.EndsWith(" plan", StringComparison.OrdinalIgnoreCase)
                || combined.Contains(" plan ");
        }

        /// <summary>
        /// The first matching test wins, and the returned names are the German category labels.
        /// Blueprint, Graustein, crafting, furniture, decor and roof are all checked before any
        /// material, so "stone_roof" lands in "Dächer" rather than "Stein". Material categories
        /// apply only to structural text. For example, "woodiron_beam" is structural and contains a
        /// wood word, but "iron" blocks the wood rule, so it falls through to "Metall". A
        /// structural piece with no material word, such as a plain "wall", ends up in "Holz"
        /// through the broader wood test. Anything else is "Sonstiges".
        /// </summary>
        private static string CategorizeRuntimeBuildPiece(string prefabName, string label)
        {
            string combined = ((prefabName ?? string.Empty) + " " + (label ?? string.Empty)).ToLowerInvariant();
            if (_blueprintCatalogPrefabs.Contains(prefabName ?? "") || combined.Contains("blueprint")) return "Blueprints";
            if (IsExplicitGrausteinBuildPieceText(combined)) return "Graustein";
            // Computed once and reused by the four material rules. Because the roof rule returns
            // earlier, the "roof" keyword inside the structural test never decides a material
            // category.
            bool structural = IsStructuralBuildPieceText(combined);
            if (IsCraftingPieceText(combined)) return "Crafting";
            if (IsFurniturePieceText(combined)) return "Möbel";
            if (IsDecorPieceText(combined)) return "Deko";
            if (IsRoofPieceText(combined)) return "Dächer";
            if (structural && IsExplicitWoodBuildPieceText(combined) && !IsExplicitMetalBuildPieceText(combined) && !IsExplicitStoneBuildPieceText(combined) && !IsExplicitMarbleBuildPieceText(combined)) return "Holz";
            if (structural && IsExplicitMarbleBuildPieceText(combined)) return "Marmor";
            if (structural && IsExplicitStoneBuildPieceText(combined)) return "Stein";
            if (structural && IsExplicitMetalBuildPieceText(combined)) return "Metall";
            if (structural && IsWoodBuildPieceText(combined)) return "Holz";
            return "Sonstiges";
        }

        /// <summary>
        /// Furniture, crafting and decor text is excluded first, so "stone table" is not
        /// structural. The rest is plain substring matching, so "tile" or "base" also match inside
        /// longer words.
        /// </summary>
        private static bool IsStructuralBuildPieceText(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            if (IsFurniturePieceText(text) || IsCraftingPieceText(text) || IsDecorPieceText(text)) return false;
            return text.Contains("wall") || text.Contains("floor") || text.Contains("beam") || text.Contains("pole")
                || text.Contains("pillar") || text.Contains("column") || text.Contains("arch") || text.Contains("stair")
                || text.Contains("ladder") || text.Contains("door") || text.Contains("gate") || text.Contains("fence")
                || text.Contains("stakewall") || text.Contains("railing") || text.Contains("roof") || text.Contains("corner")
                || text.Contains("base") || text.Contains("tile") || text.Contains("grate");
        }

        /// <summary>
        /// "bench" also matches "workbench". CategorizeRuntimeBuildPiece tests crafting before
        /// furniture, which is what files a workbench under "Crafting".
        /// </summary>
        private static bool IsFurniturePieceText(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            return text.Contains("chair") || text.Contains("stool") || text.Contains("bench") || text.Contains("table")
                || text.Contains("bed") || text.Contains("chest") || text.Contains("throne") || text.Contains("itemstand")
                || text.Contains("stand");
        }

        /// <summary>
        /// Crafting-station keywords, checked by substring in lowercase text. Because this runs
        /// before the furniture check, these words take priority over generic furniture words such
        /// as "bench" or "table" that they contain.
        /// </summary>
        private static bool IsCraftingPieceText(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            return text.Contains("workbench") || text.Contains("forge") || text.Contains("smelter") || text.Contains("furnace")
                || text.Contains("kiln") || text.Contains("cauldron") || text.Contains("ferment") || text.Contains("windmill")
                || text.Contains("spinning") || text.Contains("eitr") || text.Contains("artisan") || text.Contains("stonecutter")
                || text.Contains("magetable") || text.Contains("sapcollector") || text.Contains("cartography");
        }

        /// <summary>
        /// Decor includes light sources and seasonal items. Substring matching means "fire" or
        /// "sign" also hit inside longer words, for example "sign" within "design".
        /// </summary>
        private static bool IsDecorPieceText(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            return text.Contains("banner") || text.Contains("torch") || text.Contains("brazier") || text.Contains("hearth")
                || text.Contains("fire") || text.Contains("rug") || text.Contains("sign") || text.Contains("maypole")
                || text.Contains("xmastree") || text.Contains("jackoturnip") || text.Contains("decowall") || text.Contains("decor")
                || text.Contains("lantern") || text.Contains("lamp") || text.Contains("sconce");
        }

        /// <summary>
        /// Besides "roof", the substrings "thatch", "ridge", "ocorner" and "icorner" also count as
        /// roof pieces, even when the text has no "roof" in it.
        /// </summary>
        private static bool IsRoofPieceText(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            return text.Contains("roof") || text.Contains("thatch") || text.Contains("ridge") || text.Contains("ocorner") || text.Contains("icorner");
        }

        /// <summary>
        /// Any text containing "marble" matches, which already covers both black-marble spellings;
        /// "marmor" lets German labels match as well.
        /// </summary>
        private static bool IsExplicitMarbleBuildPieceText(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            return text.Contains("blackmarble") || text.Contains("black marble") || text.Contains("marble") || text.Contains("marmor");
        }

        /// <summary>
        /// Graustein text is rejected first, so a piece can never be both "Stein" and "Graustein".
        /// "rock" counts as stone just like "stone".
        /// </summary>
        private static bool IsExplicitStoneBuildPieceText(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            if (IsExplicitGrausteinBuildPieceText(text)) return false;
            if (!text.Contains("stone") && !text.Contains("rock")) return false;
            return true;
        }

        /// <summary>
        /// Accepts both the "grausten" and "graustein" spellings.
        /// </summary>
        private static bool IsExplicitGrausteinBuildPieceText(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            return text.Contains("grausten") || text.Contains("graustein");
        }

        /// <summary>
        /// Metal material keywords; "cage" and "dvergr" are treated as metal even without a metal
        /// name.
        /// </summary>
        private static bool IsExplicitMetalBuildPieceText(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            return text.Contains("iron") || text.Contains("blackmetal") || text.Contains("black metal") || text.Contains("copper")
                || text.Contains("flametal") || text.Contains("bronze") || text.Contains("dvergr") || text.Contains("cage")
                || text.Contains("iron_") || text.Contains("_iron") || text.Contains("metal_") || text.Contains("_metal");
        }

        /// <summary>
        /// Substring matching on "log" means any text containing it, including "roundlog", counts
        /// as wood.
        /// </summary>
        private static bool IsExplicitWoodBuildPieceText(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            return text.Contains("wood") || text.Contains("log") || text.Contains("roundlog") || text.Contains("corewood")
                || text.Contains("core wood") || text.Contains("ashwood") || text.Contains("wood_") || text.Contains("_wood");
        }

        /// <summary>
        /// Returns the same result as IsExplicitMetalBuildPieceText for every input.
        /// </summary>
        private static bool IsMetalBuildPieceText(string text)
        {
            return IsExplicitMetalBuildPieceText(text);
        }

        /// <summary>
        /// This is the broad wood fallback: explicit wood words or any generic structural shape.
        /// CategorizeRuntimeBuildPiece calls it last, after the marble, stone and metal checks, so
        /// untagged beams, walls and doors default to wood.
        /// </summary>
        private static bool IsWoodBuildPieceText(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            return IsExplicitWoodBuildPieceText(text) || text.Contains("beam") || text.Contains("pole") || text.Contains("floor")
                || text.Contains("wall") || text.Contains("door") || text.Contains("stair") || text.Contains("ladder") || text.Contains("gate");
        }

        /// <summary>
        /// Works in place in four passes: remove unusable and planned entries, keep one entry per
        /// prefab, give shared labels distinct names, then sort. A null list is ignored.
        /// </summary>
        private static void SortAndDedupeBuildCatalog(List<BuildCatalogEntry> entries)
        {
            if (entries == null) return;
            // Iterating backwards lets RemoveAt run without shifting entries that have not yet
            // been visited.
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                BuildCatalogEntry? entry = entries[i];
                if (entry == null || string.IsNullOrEmpty(entry.PrefabName) || IsPlannedBuildPiece(entry.PrefabName, entry.Label))
                {
                    entries.RemoveAt(i);
                }
            }
            // The key is the trimmed prefab name, compared case-insensitively, so "Wood_Wall" and
            // "wood_wall " collapse into one entry. Only a strictly higher priority replaces the
            // stored entry, so on a tie the earliest entry wins.
            var byPrefab = new Dictionary<string, BuildCatalogEntry>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < entries.Count; i++)
            {
                BuildCatalogEntry? entry = entries[i];
                if (entry == null) continue;
                string key = (entry.PrefabName ?? string.Empty).Trim();
                BuildCatalogEntry? existing;
                if (!byPrefab.TryGetValue(key, out existing) || BuildCatalogEntryPriority(entry) > BuildCatalogEntryPriority(existing!))
                    byPrefab[key] = entry;
            }
            entries.Clear();
            // The dictionary's enumeration order is not relied upon, because the final Sort sets
            // the order.
            foreach (KeyValuePair<string, BuildCatalogEntry> pair in byPrefab) entries.Add(pair.Value);
            // Labels are counted after deduplication, so only distinct prefabs that still share a
            // trimmed, case-insensitive label are renamed.
            var labelCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < entries.Count; i++)
            {
                string label = (entries[i].Label ?? string.Empty).Trim();
                int count;
                labelCounts.TryGetValue(label, out count);
                labelCounts[label] = count + 1;
            }
            for (int i = 0; i < entries.Count; i++)
            {
                BuildCatalogEntry? entry = entries[i];
                // A new entry replaces the old one rather than changing it, and keeps the same
                // prefab name with the adjusted label.
                if (labelCounts[(entry.Label ?? string.Empty).Trim()] > 1) entries[i] = new BuildCatalogEntry(GetDistinctBuildCatalogLabel(entry), entry.PrefabName);
            }
            entries.Sort(CompareBuildCatalogEntries);
        }

        /// <summary>
        /// Orders entries by label group first, then by natural label order. The last tie-break is
        /// the prefab name, ignoring case, so different prefabs with equal labels still get a
        /// stable order. A null entry compares as an empty label.
        /// </summary>
        private static int CompareBuildCatalogEntries(BuildCatalogEntry a, BuildCatalogEntry b)
        {
            string left = a != null ? a.Label : string.Empty;
            string right = b != null ? b.Label : string.Empty;
            int leftGroup = BuildCatalogSortGroup(left);
            int rightGroup = BuildCatalogSortGroup(right);
            if (leftGroup != rightGroup) return leftGroup.CompareTo(rightGroup);
            int natural = CompareNaturalBuildLabels(left, right);
            if (natural != 0) return natural;
            return string.Compare(a != null ? a.PrefabName : string.Empty, b != null ? b.PrefabName : string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The first keyword that matches decides the group, in English or German, so "Wall Beam"
        /// sorts with beams (0). Labels matching none of the keywords share the last group, 6.
        /// </summary>
        private static int BuildCatalogSortGroup(string label)
        {
            string lower = (label ?? string.Empty).ToLowerInvariant();
            if (lower.Contains("beam") || lower.Contains("balken")) return 0;
            if (lower.Contains("pole") || lower.Contains("pfosten")) return 1;
            if (lower.Contains("floor") || lower.Contains("boden")) return 2;
            if (lower.Contains("wall") || lower.Contains("wand")) return 3;
            if (lower.Contains("door") || lower.Contains("gate") || lower.Contains("tür")) return 4;
            if (lower.Contains("stair") || lower.Contains("ladder") || lower.Contains("treppe")) return 5;
            return 6;
        }

        /// <summary>
        /// Square brackets are removed and whitespace trimmed before comparing. Runs of digits are
        /// compared as numbers, so "Wall 2" comes before "Wall 10": the runs "2" and "10" differ in
        /// length (1 vs 2). Runs are compared as digit strings, so long numbers cannot overflow.
        /// Other characters are compared one at a time after uppercasing.
        /// </summary>
        private static int CompareNaturalBuildLabels(string left, string right)
        {
            left = (left ?? string.Empty).Replace("[", string.Empty).Replace("]", string.Empty).Trim();
            right = (right ?? string.Empty).Replace("[", string.Empty).Replace("]", string.Empty).Trim();
            int li = 0;
            int ri = 0;
            while (li < left.Length && ri < right.Length)
            {
                if (char.IsDigit(left[li]) && char.IsDigit(right[ri]))
                {
                    int lStart = li;
                    int rStart = ri;
                    while (li < left.Length && char.IsDigit(left[li])) li++;
                    while (ri < right.Length && char.IsDigit(right[ri])) ri++;
                    // Leading zeros are skipped, but the "li - 1" bound keeps the last digit, so
                    // "000" compares as "0" rather than as an empty run. "007" and "7" therefore
                    // compare as equal numbers, and the comparison continues.
                    int lZero = lStart;
                    int rZero = rStart;
                    while (lZero < li - 1 && left[lZero] == '0') lZero++;
                    while (rZero < ri - 1 && right[rZero] == '0') rZero++;
                    int lLen = li - lZero;
                    int rLen = ri - rZero;
                    // After the zeros are stripped, a longer digit run is the larger number; only
                    // runs of equal length need the ordinal character compare.
                    if (lLen != rLen) return lLen.CompareTo(rLen);
                    int numberCompare = string.Compare(left, lZero, right, rZero, lLen, StringComparison.Ordinal);
                    if (numberCompare != 0) return numberCompare;
                }
                else
                {
                    char lc = char.ToUpperInvariant(left[li]);
                    char rc = char.ToUpperInvariant(right[ri]);
                    if (lc != rc) return lc.CompareTo(rc);
                    li++;
                    ri++;
                }
            }
            // All compared characters matched, so the string with fewer characters left sorts
            // first; "Wall" comes before "Wall 2".
            return (left.Length - li).CompareTo(right.Length - ri);
        }

        /// <summary>
        /// Lowercases the label and removes the plan markers; "Wood wall (plan)" becomes "wood
        /// wall". It falls back to the lowercased prefab name when nothing is left, and a null
        /// entry gives an empty key.
        /// </summary>
        private static string BuildCatalogSemanticKey(BuildCatalogEntry entry)
        {
            if (entry == null) return string.Empty;
            string label = (entry.Label ?? string.Empty).ToLowerInvariant()
                .Replace("(plan)", string.Empty)
                .Replace("plan", string.Empty)
                .Replace("planned", string.Empty)
                .Replace("  ", " ")
                .Trim();
            return label.Length > 0 ? label : (entry.PrefabName ?? string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Scores an entry so deduplication can choose between entries with the same prefab key. A
        /// null entry scores -1000. A non-planned entry gets +100, and a prefab without "ashwood"
        /// gets +10. Pickable, sapling and plant prefabs get +200; otherwise tree, rock and stub
        /// prefabs get +50. Crop and food names cost 500. For example, "Pickable_Flax" scores
        /// 100+10+200 = 310, while a plain "flax" scores 100+10-500 = -390.
        /// </summary>
        private static int BuildCatalogEntryPriority(BuildCatalogEntry entry)
        {
            if (entry == null) return -1000;
            int score = 0;
            if (!IsPlannedBuildPiece(entry.PrefabName, entry.Label)) score += 100;
            if (!string.IsNullOrEmpty(entry.PrefabName) && !entry.PrefabName.ToLowerInvariant().Contains("ashwood")) score += 10;
            string prefab = (entry.PrefabName ?? string.Empty).ToLowerInvariant();
            if (prefab.Contains("pickable_") || prefab.StartsWith("sapling_") || prefab.StartsWith("plant_"))
                score += 200;
            else if (prefab.Contains("tree") || prefab.Contains("_rock") || prefab.Contains("stub"))
                score += 50;
            if (prefab == "flax" || prefab == "barley" || prefab == "linen" || prefab == "barleyflour"
                || prefab.Contains("flour") || prefab.Contains("dough") || prefab.Contains("_seeds") || prefab.EndsWith("seeds"))
                score -= 500;
            return score;
        }

        /// <summary>
        /// Builds a bottom-anchored strip under _workspace, with a one-unit border line on its top
        /// edge and text cells at fixed x positions. The last cell ends at 1390+180 = 1570. The
        /// status, location, rotation, FPS and memory texts are kept in fields so other code can
        /// update them. The "Snap: 0.5m" text is not stored, so it keeps that value.
        /// </summary>
        private void BuildStatusBar()
        {
            _statusBar = StudioUIFactory.CreateRect("StatusBar", _workspace, StudioPalette.Background);
            RectTransform status = _statusBar.GetComponent<RectTransform>();
            StudioUIFactory.AnchorBottom(status, StatusBarHeight);
            // Both anchors sit on the top edge and stretch across its width, so the zero width in
            // sizeDelta means full width, and 1 gives a single-unit line.
            RectTransform line = StudioUIFactory.CreateRect("StatusBarLine", _statusBar.transform, StudioPalette.Border).GetComponent<RectTransform>();
            line.anchorMin = new Vector2(0f, 1f);
            line.anchorMax = new Vector2(1f, 1f);
            line.pivot = new Vector2(0.5f, 1f);
            line.anchoredPosition = Vector2.zero;
            line.sizeDelta = new Vector2(0f, 1f);

            _statusText = StudioUIFactory.CreateText("StatusText", _statusBar.transform, "Ready", 13, StudioPalette.MutedText, TextAnchor.MiddleLeft);
            StudioUIFactory.SetTopLeft(_statusText.rectTransform, 14f, 0f, 490f, StatusBarHeight);
            _statusText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _statusText.verticalOverflow = VerticalWrapMode.Truncate;
            _locationStatusText = StudioUIFactory.CreateText("LocationStatus", _statusBar.transform, "Location: —", 14, StudioPalette.MutedText, TextAnchor.MiddleCenter);
            StudioUIFactory.SetTopLeft(_locationStatusText.rectTransform, 520f, 0f, 250f, StatusBarHeight);
            _rotationStatusText = StudioUIFactory.CreateText("RotationStatus", _statusBar.transform, "Rotation: —", 14, StudioPalette.MutedText, TextAnchor.MiddleCenter);
            StudioUIFactory.SetTopLeft(_rotationStatusText.rectTransform, 790f, 0f, 270f, StatusBarHeight);
            StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("SnapStatus", _statusBar.transform, "Snap: 0.5m", 14, StudioPalette.MutedText, TextAnchor.MiddleCenter).rectTransform, 1080f, 0f, 160f, StatusBarHeight);
            _fpsStatusText = StudioUIFactory.CreateText("FpsStatus", _statusBar.transform, "FPS: --", 14, StudioPalette.MutedText, TextAnchor.MiddleCenter);
            StudioUIFactory.SetTopLeft(_fpsStatusText.rectTransform, 1260f, 0f, 110f, StatusBarHeight);
            _memoryStatusText = StudioUIFactory.CreateText("MemoryStatus", _statusBar.transform, "Memory: --", 14, StudioPalette.MutedText, TextAnchor.MiddleCenter);
            StudioUIFactory.SetTopLeft(_memoryStatusText.rectTransform, 1390f, 0f, 180f, StatusBarHeight);
        }

        /// <summary>
        /// Creates a panel under _workspace; the "Overview" panel uses the darker colors for both
        /// the panel and its body. The panel has a fixed-height header with an optional bold title,
        /// a divider line and a close button. The close button calls SetPanelVisible with the
        /// captured id. The returned root holds a child named "Body" that is clipped to the panel.
        /// </summary>
        private GameObject CreateDockPanel(string id, string titleText)
        {
            GameObject panel = StudioUIFactory.CreateRect(id, _workspace, id == "Overview" ? StudioPanelDark : StudioPanel);
            // With raycasts enabled, clicks on the panel background are caught by the panel
            // instead of reaching UI behind it.
            panel.GetComponent<Image>().raycastTarget = true;
            GameObject header = StudioUIFactory.CreateRect("Header", panel.transform, StudioPanelHeader);
            RectTransform headerTransform = header.GetComponent<RectTransform>();
            headerTransform.anchorMin = new Vector2(0f, 1f);
            headerTransform.anchorMax = new Vector2(1f, 1f);
            headerTransform.pivot = new Vector2(0.5f, 1f);
            // Both anchors are at the top, so these offsets make a strip exactly PanelHeaderHeight
            // tall along the panel's top edge.
            headerTransform.offsetMin = new Vector2(0f, -PanelHeaderHeight);
            headerTransform.offsetMax = Vector2.zero;
            if (!string.IsNullOrEmpty(titleText))
            {
                Text title = StudioUIFactory.CreateText("Title", header.transform, titleText, 13, StudioPalette.MutedText, TextAnchor.MiddleLeft);
                title.fontStyle = FontStyle.Bold;
                StudioUIFactory.Stretch(title.rectTransform, 14f, 0f, 44f, 0f);
                // Only the "Tools" panel's title is kept, in _leftDockTitleText, so its text can
                // be changed later.
                if (id == "Tools") _leftDockTitleText = title;
            }
            RectTransform headerLine = StudioUIFactory.CreateRect("HeaderLine", header.transform, StudioPalette.Border).GetComponent<RectTransform>();
            headerLine.anchorMin = new Vector2(0f, 0f);
            headerLine.anchorMax = new Vector2(1f, 0f);
            headerLine.pivot = new Vector2(0.5f, 0f);
            headerLine.anchoredPosition = Vector2.zero;
            headerLine.sizeDelta = new Vector2(0f, 1f);
            Button close = StudioUIFactory.CreateButton("Close", header.transform, "×", 13, StudioPalette.Button, StudioPalette.MutedText);
            RectTransform closeTransform = close.GetComponent<RectTransform>();
            closeTransform.anchorMin = new Vector2(1f, 1f);
            closeTransform.anchorMax = new Vector2(1f, 1f);
            closeTransform.pivot = new Vector2(1f, 1f);
            // The button is pinned 10 units in from the right and 7 down from the top. At 30 units
            // wide it stays inside the 44-unit space the title leaves free on the right.
            closeTransform.anchoredPosition = new Vector2(-10f, -7f);
            closeTransform.sizeDelta = new Vector2(30f, 24f);
            close.onClick.AddListener(() => SetPanelVisible(id, false));

            GameObject body = StudioUIFactory.CreateRect("Body", panel.transform, id == "Overview" ? StudioPanelDark : StudioPanel);
            // UI immer auf das Panel begrenzen.
            if (body.GetComponent<RectMask2D>() == null) body.AddComponent<RectMask2D>();
            // The PanelHeaderHeight inset matches the header's height, so the body starts right
            // below it.
            StudioUIFactory.Stretch(body.GetComponent<RectTransform>(), 0f, PanelHeaderHeight, 0f, 0f);
            return panel;
        }

        /// <summary>
        /// Places a bold 18-unit label at y and a one-unit underline at y+18. Both are inset 18
        /// units, with width LeftDockWidth-36, so the left and right margins match.
        /// </summary>
        private void AddSection(Transform body, string label, float y)
        {
            Text text = StudioUIFactory.CreateText("Section_" + label, body, label, 12, StudioPalette.MutedText, TextAnchor.MiddleLeft);
            text.fontStyle = FontStyle.Bold;
            StudioUIFactory.SetTopLeft(text.rectTransform, 18f, y, LeftDockWidth - 36f, 18f);
            StudioUIFactory.SetTopLeft(StudioUIFactory.CreateRect("SectionLine_" + label, body, StudioPalette.Line).GetComponent<RectTransform>(), 18f, y + 18f, LeftDockWidth - 36f, 1f);
        }

        private void AddDivider(Transform body, float y)
        {
            // The name comes from y rounded to a whole number, so two dividers at the same height
            // get the same name.
            StudioUIFactory.SetTopLeft(StudioUIFactory.CreateRect("Divider_" + y.ToString("0"), body, StudioLine).GetComponent<RectTransform>(), 16f, y, LeftDockWidth - 32f, 1f);
        }

        /// <summary>
        /// Creates a full-width row at the top of the parent, with a back icon and the text
        /// "Tools", that calls ReturnToMainToolsFromContext when clicked.
        /// </summary>
        private Button CreateContextBackButton(Transform parent, string name)
        {
            Button button = StudioUIFactory.CreateButton(name, parent, string.Empty, 14, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(button.GetComponent<RectTransform>(), 12f, 12f, LeftDockWidth - 24f, 36f);
            StudioIcons.AttachToolbarIcon(button.transform, "BackIcon", 10f, 7f, 22f, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("BackLabel", button.transform, "Tools", 14, StudioPalette.Text, TextAnchor.MiddleLeft).rectTransform, 38f, 0f, LeftDockWidth - 70f, 36f);
            button.onClick.AddListener(ReturnToMainToolsFromContext);
            return button;
        }

        /// <summary>
        /// Convenience overload for rows with no fallback icon text.
        /// </summary>
        private Button AddToolButtonAt(Transform body, string label, float y, bool active = false) { return AddToolButtonAt(body, label, string.Empty, y, active); }

        /// <summary>
        /// The row is transparent unless active, in which case it gets StudioBlueSoft. The button
        /// stretches over the whole row to take the clicks, and the icon, fallback text and label
        /// are added after it as siblings. Each button is added to _toolButtons and returned, so
        /// the caller can attach its click handler.
        /// </summary>
        private Button AddToolButtonAt(Transform body, string label, string icon, float y, bool active)
        {
            Color rowColor = active ? StudioBlueSoft : new Color(0f, 0f, 0f, 0f);
            GameObject rowObj = StudioUIFactory.CreateRect("ToolRow_" + label, body, rowColor);
            StudioUIFactory.SetTopLeft(rowObj.GetComponent<RectTransform>(), 12f, y, LeftDockWidth - 24f, 36f);
            Button button = StudioUIFactory.CreateButton("Tool_" + label, rowObj.transform, string.Empty, 13, rowColor, StudioPalette.Text);
            StudioUIFactory.Stretch(button.GetComponent<RectTransform>(), 0f, 0f, 0f, 0f);
            // The fallback text starts blank when StudioIcons reports a tool icon for this label.
            Text fallback = StudioUIFactory.CreateText("IconFallback", rowObj.transform, StudioIcons.HasToolIcon(label) ? string.Empty : icon, 16, StudioPalette.Text, TextAnchor.MiddleCenter);
            fallback.fontStyle = FontStyle.Normal;
            StudioUIFactory.SetTopLeft(fallback.rectTransform, 10f, 0f, 28f, 36f);
            // The fallback is cleared again whenever an icon is actually attached, even if
            // HasToolIcon returned false, so the icon and the fallback text never overlap.
            if (StudioIcons.AttachToolIcon(rowObj.transform, label, 11f, 5f, 26f, StudioPalette.Text) != null)
                fallback.text = string.Empty;
            StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("Label", rowObj.transform, label, 14, StudioPalette.Text, TextAnchor.MiddleLeft).rectTransform, 46f, 0f, LeftDockWidth - 70f, 36f);
            _toolButtons.Add(button);
            return button;
        }
    }
}
