/*
 * Builds the vegetation tool's context panel and bottom-dock browser, and keeps a per-category and
 * per-biome catalog of nature prefabs that is filled a chunk at a time across frames. A scan
 * starts when the scene's prefab count differs from the count recorded at the last scan.
 * TickVegetationCatalogScan then classifies a fixed number of prefabs per call, and the scan
 * buckets are periodically copied into the two runtime caches that the browser reads. The
 * category, biome and tile handlers update shared fields (active category, active biome, selected
 * prefab), then rebuild tabs and tiles so the UI matches them. While a scan runs, the active
 * instance's browser is rebuilt at most every 0.45 seconds and only when the visible entry count
 * changes; finishing the scan forces one more rebuild.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimAxiom.Studio.Selection;

namespace ValheimAxiom.UI.Studio
{
    public sealed partial class WorkspaceCanvasModule
    {
        // ═══════════════════════════════════════════════════════════════
        //  VEGETATION CONTEXT
        // ═══════════════════════════════════════════════════════════════

        private void BuildVegetationToolContext(Transform body)
        {
            // Transparent panel that fills the whole dock body and holds every vegetation context
            // control; the SetActive(false) at the end of this method leaves it hidden.
            _vegetationContextPanel = StudioUIFactory.CreateRect("VegetationToolContext", body, new Color(0, 0, 0, 0));
            StudioUIFactory.Stretch(_vegetationContextPanel.GetComponent<RectTransform>(), 0, 0, 0, 0);
            Transform context = _vegetationContextPanel.transform;
            CreateContextBackButton(context, "VegetationBackToTools");

            // Clicking this button calls ActivateNamedTool with the tool's name rather than
            // calling ActivateVegetationTool directly.
            Button vegButton = AddToolButtonAt(context, "Vegetation", 58, true);
            vegButton.onClick.AddListener(() => ActivateNamedTool("Vegetation"));

            AddSection(context, "VEGETATION", 110);

            // The German hint text wraps horizontally and is truncated vertically inside a 120 px
            // high box placed at y 140.
            Text hint = StudioUIFactory.CreateText(
                "VegetationContextHint",
                context,
                "Landschafts-Objekte unten wählen.\n" +
                "Zuerst Kategorie, dann Biom (z. B. Ashlands).\n" +
                "Im Viewport: G-Move auf Terrain/Oberfläche.\n" +
                "LMB bestätigt, danach kommt dasselbe Objekt erneut.",
                11,
                StudioPalette.MutedText,
                TextAnchor.UpperLeft);
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            hint.verticalOverflow = VerticalWrapMode.Truncate;
            StudioUIFactory.SetTopLeft(hint.rectTransform, 18f, 140, LeftDockWidth - 36f, 120);

            // The category buttons start at a y-offset of 270,
            // then step down 27 px per button.
            float categoryButtonY = 270f;
            // Each listener captures the loop-local category string rather than i, so every button
            // selects its own category. With four categories the buttons sit at 270, 297, 324 and
            // 351, and the loop leaves categoryButtonY at 378.
            for (int i = 0; i < VegetationCategories.Length; i++)
            {
                string category = VegetationCategories[i];
                Button categoryButton = StudioUIFactory.CreateButton(
                    "VegetationContextCategory_" + category,
                    context,
                    category,
                    11,
                    StudioTile,
                    StudioPalette.Text);
                StudioUIFactory.SetTopLeft(categoryButton.GetComponent<RectTransform>(), 18f, categoryButtonY, LeftDockWidth - 36f, 24);
                categoryButton.onClick.AddListener(() => SelectVegetationCategory(category));
                categoryButtonY += 27;
            }

            // The brush button goes one DockMargin below the next free category slot; with four
            // categories that is 378 + DockMargin.
            Button brushSettingsButton = StructuralButton(
                context,
                "Mehrfachauswahl / Pinsel >",
                categoryButtonY + DockMargin);
            brushSettingsButton.onClick.AddListener(() => OpenVegetationBrushSettings(context));

            _vegetationContextPanel.SetActive(false);
        }

        /// <summary>
        /// Switches to single-object vegetation placement: brush mode is turned off, the browser
        /// enters vegetation mode, and a prefab chosen earlier is armed again for placement.
        /// </summary>
        private void ActivateVegetationTool()
        {
            // SelectVegetationMaterial branches on this flag, so it must be cleared here. If it
            // stayed on, tile clicks would toggle brush species instead of arming a placement
            // prefab.
            StudioSelectionHover.VegetationBrushEnabled = false;
            if (_vegetationBrushPanel != null)
            {
                _vegetationBrushPanel.SetActive(false);
            }

            _materialBrowserMode = MaterialBrowserMode.Vegetation;
            _activeToolLabel = "Vegetation";
            _showBrowser = true;
            _allowWorldObjectSelection = true;
            StudioSelectionHover.InvalidateRendererFallbackCache();
            RefreshWorldSelectionToggleText();
            StudioSelectionHover.SetToolMode(StudioSelectionHover.StudioToolMode.Select);
            // A remembered vegetation prefab is armed again. Otherwise any placement prefab still
            // armed from another tool is cleared.
            if (!string.IsNullOrEmpty(_selectedVegetationPrefabName))
            {
                StudioSelectionHover.SetBuildPlacementPrefab(
                    _selectedVegetationPrefabName,
                    _selectedVegetationLabel,
                    true);
            }
            else
            {
                StudioSelectionHover.ClearBuildPlacementPrefab();
            }

            // -1 can never equal a real entry count, so the next
            // RefreshVegetationCatalogUiIfNeeded call passes its unchanged-count check.
            _lastVegetationCategoryEntryCount = -1;
            // The biome resets to the first biome, in VegetationBiomes order, that has entries for
            // the current category, not the biome picked last time.
            _activeVegetationBiome = GetDefaultVegetationBiomeForCategory(_activeVegetationCategory);
            // The mode must already be Vegetation at this point; otherwise
            // RebuildBrowserCategoryTabs would draw the build-category tabs instead.
            RebuildBrowserCategoryTabs();
            RefreshToolButtons();
            ApplyLayout();
            BuildMaterialTilesForActiveCategory();
            SetStatus(
                "Vegetation aktiv | Kategorie unten wählen → Objekt anklicken → G-Move im Viewport | LMB bestätigt.");
        }

        /// <summary>
        /// Empty or null input falls back to "Bäume". Choosing a category always resets the biome
        /// to that category's default. The tool label is replaced only when IsVegetationToolLabel
        /// rejects the current one.
        /// </summary>
        private void SelectVegetationCategory(string category)
        {
            if (string.IsNullOrEmpty(category)) { category = "Bäume"; }

            _materialBrowserMode = MaterialBrowserMode.Vegetation;
            _activeVegetationCategory = category;
            _activeVegetationBiome = GetDefaultVegetationBiomeForCategory(category);
            if (!IsVegetationToolLabel(_activeToolLabel))
            {
                _activeToolLabel = "Vegetation";
            }

            // The tabs are recreated so the new category gets the highlight colour, and the biome
            // tab row is rebuilt (or removed) for the new category.
            RebuildBrowserCategoryTabs();
            RefreshBuildCategoryButtons();
            RefreshVegetationBiomeButtons();
            BuildMaterialTilesForActiveCategory();
            SetStatus(GetVegetationBrowserStatusText());
        }

        /// <summary>
        /// An empty biome falls back to the category default. Only the biome button colours are
        /// refreshed here, because the category tabs and the set of biome tabs do not change.
        /// </summary>
        private void SelectVegetationBiome(string biome)
        {
            if (string.IsNullOrEmpty(biome))
            {
                biome = GetDefaultVegetationBiomeForCategory(_activeVegetationCategory);
            }

            _materialBrowserMode = MaterialBrowserMode.Vegetation;
            _activeVegetationBiome = biome;
            if (!IsVegetationToolLabel(_activeToolLabel))
            {
                _activeToolLabel = "Vegetation";
            }

            RefreshVegetationBiomeButtons();
            BuildMaterialTilesForActiveCategory();
            SetStatus(GetVegetationBrowserStatusText());
        }

        /// <summary>
        /// The biome appears in the text only for categories that use biome grouping, giving
        /// "Vegetation: &lt;category&gt; · &lt;biome&gt; | …"; other categories omit it.
        /// </summary>
        private string GetVegetationBrowserStatusText()
        {
            if (UsesVegetationBiomeGrouping(_activeVegetationCategory))
            {
                return "Vegetation: " + _activeVegetationCategory + " · " + _activeVegetationBiome +
                       " | Objekt wählen und im Viewport platzieren.";
            }

            return "Vegetation: " + _activeVegetationCategory +
                   " | Objekt wählen und im Viewport platzieren.";
        }

        /// <summary>
        /// Ordinal and case-insensitive, matching the comparer used for the catalog cache
        /// dictionaries.
        /// </summary>
        private bool IsActiveVegetationCategory(string category)
        {
            return string.Equals(_activeVegetationCategory, category, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Works in one of two modes. In brush mode a tile click toggles the prefab in the brush
        /// species set and nothing is armed for placement. Otherwise the prefab is armed for
        /// placement, and the selection is rolled back if the placement system does not accept it.
        /// </summary>
        private void SelectVegetationMaterial(string prefabName, string label)
        {
            if (StudioSelectionHover.VegetationBrushEnabled)
            {
                GameObject pickedPrefab = StudioSelectionHover.ResolveCatalogPrefab(prefabName);
                // Prefabs with no ZNetView anywhere in their hierarchy (inactive children
                // included) are refused for the brush mix.
                if (pickedPrefab == null || pickedPrefab.GetComponentInChildren<ZNetView>(true) == null)
                {
                    SetStatus(
                        "Dieses Objekt besitzt kein speicherbares Weltobjekt und kann nicht in die Pinselmischung aufgenommen werden.");
                    return;
                }

                // Toggling: the first click adds the species, the next click removes it again.
                if (StudioSelectionHover.VegetationBrushSpecies.Contains(prefabName))
                {
                    StudioSelectionHover.VegetationBrushSpecies.Remove(prefabName);
                }
                else
                {
                    StudioSelectionHover.VegetationBrushSpecies.Add(prefabName);
                }

                RefreshVegetationBrushSummary();
                RefreshBuildTileSelection();
                return;
            }

            // Null arguments are stored as empty strings, so the key and later comparisons never
            // see null.
            _selectedVegetationPrefabName = prefabName ?? string.Empty;
            _selectedVegetationLabel = label ?? string.Empty;
            _selectedVegetationKey = BuildSelectionKey(_selectedVegetationPrefabName, _selectedVegetationLabel);

            // SetBuildPlacementPrefab decides whether the prefab can be placed;
            // BuildPlacementActive, checked next, reports that result.
            StudioSelectionHover.SetBuildPlacementPrefab(
                _selectedVegetationPrefabName,
                _selectedVegetationLabel,
                true);

            // On rejection the name and key are cleared but the label is kept. The message uses
            // the raw label argument.
            if (!StudioSelectionHover.BuildPlacementActive)
            {
                _selectedVegetationPrefabName = string.Empty;
                _selectedVegetationKey = string.Empty;
                SetStatus("Vegetation: '" + label + "' ist kein platzierbares Weltobjekt.");
                ApplyLayout();
                return;
            }

            // The name is read back from ActiveBuildPrefabName and the key rebuilt from it, so
            // tile highlighting and the preview follow the name the placement system actually
            // holds.
            _selectedVegetationPrefabName = StudioSelectionHover.ActiveBuildPrefabName;
            _selectedVegetationKey = BuildSelectionKey(
                _selectedVegetationPrefabName,
                _selectedVegetationLabel);
            _activeToolLabel = "Vegetation";
            _materialBrowserMode = MaterialBrowserMode.Vegetation;
            _showBrowser = true;

            RefreshToolButtons();
            RefreshBuildTileSelection();
            // No texture is passed; the caption is the prefab name, or the label when the name is
            // empty.
            SetPreviewTexture(
                null,
                string.IsNullOrEmpty(_selectedVegetationPrefabName)
                    ? _selectedVegetationLabel
                    : _selectedVegetationPrefabName);

            if (_piecePreviewLabel != null)
            {
                _piecePreviewLabel.text = _selectedVegetationLabel;
            }

            ApplyLayout();
            SetStatus("Vegetation: " + _selectedVegetationLabel +
                      " gewählt. Im Viewport G-Move → LMB bestätigt.");
        }

        /// <summary>
        /// Convenience overload that looks up entries for the currently active biome.
        /// </summary>
        private BuildCatalogEntry[] GetVegetationCatalogEntries(string category)
        {
            return GetVegetationCatalogEntries(category, _activeVegetationBiome);
        }

        /// <summary>
        /// For biome-grouped categories the lookup tries three things in order: the cached biome
        /// array, then the category list filtered by ClassifyVegetationBiome, then an empty array.
        /// Non-grouped categories, or an empty biome, return the whole category list. An empty
        /// category falls back to "Bäume". When nothing matches, callers get a new empty array,
        /// never null.
        /// </summary>
        private BuildCatalogEntry[] GetVegetationCatalogEntries(string category, string biome)
        {
            if (string.IsNullOrEmpty(category))
            {
                category = "Bäume";
            }

            // This call can start a new scan, which clears both caches. Results read during a scan
            // may therefore be partial.
            EnsureRuntimeVegetationCatalogCache();

            if (UsesVegetationBiomeGrouping(category) && !string.IsNullOrEmpty(biome))
            {
                if (_runtimeVegetationBiomeCatalogCache.TryGetValue(category, out Dictionary<string, BuildCatalogEntry[]> biomeMap) &&
                    biomeMap != null &&
                    biomeMap.TryGetValue(biome, out BuildCatalogEntry[] byBiome) &&
                    byBiome != null)
                {
                    return byBiome;
                }

                if (_runtimeVegetationCatalogCache.TryGetValue(category, out BuildCatalogEntry[] byCategory) &&
                    byCategory != null)
                {
                    // FlushVegetationBucketsToCache creates biome arrays only for biomes that
                    // received entries. An empty biome therefore always reaches this path, and the
                    // category list is reclassified on every call.
                    return FilterVegetationEntriesByBiome(byCategory, category, biome);
                }

                return new BuildCatalogEntry[0];
            }

            if (_runtimeVegetationCatalogCache.TryGetValue(category, out BuildCatalogEntry[] entries))
            {
                return entries;
            }

            return new BuildCatalogEntry[0];
        }

        /// <summary>
        /// Walks VegetationBiomes in order and returns the first biome with a non-empty cached
        /// array. For example, with biomes A, B, C where only B and C have entries, it returns B.
        /// With no biome map, or no populated biome, it returns the first listed biome, or "Wiesen"
        /// if the list is empty.
        /// </summary>
        private string GetDefaultVegetationBiomeForCategory(string category)
        {
            EnsureRuntimeVegetationCatalogCache();
            if (_runtimeVegetationBiomeCatalogCache.TryGetValue(category, out Dictionary<string, BuildCatalogEntry[]> biomeMap) &&
                biomeMap != null)
            {
                for (int i = 0; i < VegetationBiomes.Length; i++)
                {
                    string biome = VegetationBiomes[i];
                    if (biomeMap.TryGetValue(biome, out BuildCatalogEntry[] entries) &&
                        entries != null && entries.Length > 0)
                    {
                        return biome;
                    }
                }
            }

            return VegetationBiomes.Length > 0 ? VegetationBiomes[0] : "Wiesen";
        }

        /// <summary>
        /// Keeps the entries whose prefab name ClassifyVegetationBiome maps to the requested biome,
        /// compared case-insensitively. Null entries and entries without a name are dropped, and
        /// input order is kept.
        /// </summary>
        private static BuildCatalogEntry[] FilterVegetationEntriesByBiome(
            BuildCatalogEntry[] entries,
            string category,
            string biome)
        {
            if (entries == null || entries.Length == 0)
            {
                return new BuildCatalogEntry[0];
            }

            // The capacity is set to the input length, so the list never has to grow.
            List<BuildCatalogEntry> filtered = new List<BuildCatalogEntry>(entries.Length);
            for (int i = 0; i < entries.Length; i++)
            {
                BuildCatalogEntry entry = entries[i];
                if (entry == null || string.IsNullOrEmpty(entry.PrefabName))
                {
                    continue;
                }

                string entryBiome = ClassifyVegetationBiome(entry.PrefabName, category);
                if (string.Equals(entryBiome, biome, StringComparison.OrdinalIgnoreCase))
                {
                    filtered.Add(entry);
                }
            }

            return filtered.ToArray();
        }

        private bool IsActiveVegetationBiome(string biome)
        {
            return string.Equals(_activeVegetationBiome, biome, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null input returns a new empty array. An empty input, or a blank search, returns the
        /// same array instance without copying. Otherwise the search is trimmed and lowercased and
        /// matched as a substring of the label or the prefab name: a search of " bir " becomes
        /// "bir" and matches a label "Birch".
        /// </summary>
        private BuildCatalogEntry[] FilterVegetationCatalogBySearch(BuildCatalogEntry[] entries)
        {
            if (entries == null || entries.Length == 0)
            {
                return entries ?? new BuildCatalogEntry[0];
            }

            string search = _buildSearchText ?? string.Empty;
            if (string.IsNullOrWhiteSpace(search))
            {
                return entries;
            }

            string term = search.Trim().ToLowerInvariant();
            List<BuildCatalogEntry> filtered = new List<BuildCatalogEntry>(entries.Length);
            for (int i = 0; i < entries.Length; i++)
            {
                BuildCatalogEntry entry = entries[i];
                if (entry == null)
                {
                    continue;
                }

                // Null labels or names are treated as empty, so such entries match only through
                // the other field.
                string label = entry.Label ?? string.Empty;
                string prefab = entry.PrefabName ?? string.Empty;
                if (label.ToLowerInvariant().Contains(term) || prefab.ToLowerInvariant().Contains(term))
                {
                    filtered.Add(entry);
                }
            }

            return filtered.ToArray();
        }

        /// <summary>
        /// Destroys every existing tab button and recreates the tabs under the bottom dock's "Body"
        /// child. Vegetation mode gets the vegetation category tabs plus biome tabs; otherwise the
        /// ten build categories plus the Holz subcategory row are built. The method does nothing if
        /// the dock or its Body child is missing.
        /// </summary>
        private void RebuildBrowserCategoryTabs()
        {
            if (_bottomDock == null)
            {
                return;
            }

            Transform body = _bottomDock.transform.Find("Body");
            if (body == null)
            {
                return;
            }

            // Unity's Destroy takes effect at the end of the frame, so the old buttons stay
            // visible until then. Clearing the list afterwards drops the references so they are
            // not reused.
            for (int i = _buildCategoryButtons.Count - 1; i >= 0; i--)
            {
                Button existing = _buildCategoryButtons[i];
                if (existing != null)
                {
                    UnityEngine.Object.Destroy(existing.gameObject);
                }
            }

            _buildCategoryButtons.Clear();

            if (_materialBrowserMode == MaterialBrowserMode.Vegetation)
            {
                if (_buildBrowserTitleText != null)
                {
                    _buildBrowserTitleText.text = "VEGETATION-BROWSER";
                }

                // Vegetation tabs are 92 px wide on a 100 px step, so tab i sits at x = 18 +
                // 100·i; the third tab is at 218.
                float tabX = 18f;
                for (int i = 0; i < VegetationCategories.Length; i++)
                {
                    string category = VegetationCategories[i];
                    // The raw category name is used when VegetationCategoryLabels is shorter than
                    // VegetationCategories.
                    string categoryLabel = i < VegetationCategoryLabels.Length
                        ? VegetationCategoryLabels[i]
                        : category;

                    Button tabButton = StudioUIFactory.CreateButton(
                        "Tab_" + category,
                        body,
                        categoryLabel,
                        11,
                        IsActiveVegetationCategory(category) ? StudioBlueSoft : StudioTile,
                        StudioPalette.Text);
                    StudioUIFactory.SetTopLeft(
                        tabButton.GetComponent<RectTransform>(),
                        tabX,
                        DockMargin,
                        92,
                        30);
                    // Each listener captures its own loop-local category, as in the context panel.
                    tabButton.onClick.AddListener(() => SelectVegetationCategory(category));

                    _buildCategoryButtons.Add(tabButton);
                    tabX += 100;
                }

                RebuildVegetationBiomeTabs(body);
                return;
            }

            // Leaving vegetation mode removes the biome tabs so they do not remain beneath the
            // build tabs.
            ClearVegetationBiomeTabs();

            if (_buildBrowserTitleText != null)
            {
                _buildBrowserTitleText.text = "BUILD-BROWSER";
            }

            // categories and labels are parallel arrays read with the same index, so they must
            // keep the same length and order.
            string[] categories = new string[]
            {
                "Holz",
                "Stein",
                "Graustein",
                "Marmor",
                "Metall",
                "Dächer",
                "Möbel",
                "Crafting",
                "Deko",
                "Sonstiges"
            };

            string[] labels = new string[]
            {
                "✎ Holz",
                "◈ Stein",
                "▣ Graustein",
                "◆ Marmor",
                "▦ Metall",
                "⌂ Dächer",
                "▰ Möbel",
                "⚙ Crafting",
                "♕ Deko",
                "✿ Sonstiges"
            };

            // Build tabs are 96 px wide on a 104 px step; the tenth tab starts at 18 + 104·9 =
            // 954.
            float x = 18f;
            for (int i = 0; i < categories.Length; i++)
            {
                string category = categories[i];
                string label = labels[i];
                Button tabButton = StudioUIFactory.CreateButton(
                    "Tab_" + category,
                    body,
                    label,
                    12,
                    IsActiveBuildCategory(category) ? StudioBlueSoft : StudioTile,
                    StudioPalette.Text);
                StudioUIFactory.SetTopLeft(
                    tabButton.GetComponent<RectTransform>(),
                    x,
                    DockMargin,
                    96,
                    30);
                tabButton.onClick.AddListener(() => SelectBuildCategory(category));
                _buildCategoryButtons.Add(tabButton);
                x += 104;
            }

            // Only Holz has a subcategory row. Every other category removes that row and puts the
            // tile grid back at the single-row 46 px inset.
            if (IsActiveBuildCategory("Holz"))
            {
                RebuildHolzSubcategoryTabs(body);
            }
            else
            {
                ClearHolzSubcategoryTabs();
                ApplyMaterialBrowserScrollTopInset(46f);
            }
        }

        /// <summary>
        /// Always clears the old biome tabs first. When the browser is not in vegetation mode, or
        /// the category is not biome-grouped, only the 46 px inset is applied. Otherwise tab i goes
        /// at x = 18 + 98·i, y 44, height 26, with a caption such as "label (12)" showing that
        /// biome's entry count. The grid inset becomes 78 px so the grid starts below the second
        /// row.
        /// </summary>
        private void RebuildVegetationBiomeTabs(Transform body)
        {
            ClearVegetationBiomeTabs();
            if (body == null || _materialBrowserMode != MaterialBrowserMode.Vegetation)
            {
                ApplyMaterialBrowserScrollTopInset(46f);
                return;
            }

            if (!UsesVegetationBiomeGrouping(_activeVegetationCategory))
            {
                ApplyMaterialBrowserScrollTopInset(46f);
                return;
            }

            EnsureRuntimeVegetationCatalogCache();
            float x = 18f;
            for (int i = 0; i < VegetationBiomes.Length; i++)
            {
                string biome = VegetationBiomes[i];
                string label = i < VegetationBiomeTabLabels.Length
                    ? VegetationBiomeTabLabels[i]
                    : biome;
                // Counting goes through GetVegetationCatalogEntries, so a biome missing from the
                // biome cache is counted by reclassifying the whole category list.
                BuildCatalogEntry[] entries = GetVegetationCatalogEntries(_activeVegetationCategory, biome);

                Button tab = StudioUIFactory.CreateButton(
                    "BiomeTab_" + biome,
                    body,
                    label + " (" + (entries != null ? entries.Length : 0) + ")",
                    10,
                    IsActiveVegetationBiome(biome) ? StudioOrange : StudioTile,
                    StudioPalette.Text);
                StudioUIFactory.SetTopLeft(
                    tab.GetComponent<RectTransform>(),
                    x,
                    44f,
                    92,
                    26);
                // The listener captures the loop-local biome string.
                tab.onClick.AddListener(() => SelectVegetationBiome(biome));

                _vegetationBiomeButtons.Add(tab);
                x += 98;
            }

            ApplyMaterialBrowserScrollTopInset(
                _vegetationBiomeButtons.Count > 0 ? 78f : 46f);
        }

        private void ClearVegetationBiomeTabs()
        {
            for (int i = _vegetationBiomeButtons.Count - 1; i >= 0; i--)
            {
                Button existing = _vegetationBiomeButtons[i];
                if (existing != null)
                {
                    UnityEngine.Object.Destroy(existing.gameObject);
                }
            }

            _vegetationBiomeButtons.Clear();
        }

        /// <summary>
        /// Recovers each tab's biome by removing the "BiomeTab_" prefix from its GameObject name,
        /// so the naming in RebuildVegetationBiomeTabs must stay in step with this. Only the
        /// colours change here; the entry counts in the captions are not updated.
        /// </summary>
        private void RefreshVegetationBiomeButtons()
        {
            for (int i = 0; i < _vegetationBiomeButtons.Count; i++)
            {
                Button button = _vegetationBiomeButtons[i];
                if (button == null)
                {
                    continue;
                }

                string biome = button.gameObject.name.Replace("BiomeTab_", string.Empty);
                Image image = button.GetComponent<Image>();
                if (image != null)
                {
                    image.color = IsActiveVegetationBiome(biome) ? StudioOrange : StudioTile;
                }
            }
        }

        /// <summary>
        /// Stretches the scroll area to fill its parent, with zero insets except the given top
        /// inset. It does nothing if the scroll rect or its RectTransform is missing.
        /// </summary>
        private void ApplyMaterialBrowserScrollTopInset(float topInset)
        {
            if (_materialScrollRect == null)
            {
                return;
            }

            RectTransform scrollRect = _materialScrollRect.GetComponent<RectTransform>();
            if (scrollRect == null)
            {
                return;
            }

            StudioUIFactory.Stretch(scrollRect, 0, topInset, 0, 0);
        }

        /// <summary>
        /// The types are resolved once per process. The flag is set before the lookups, so a type
        /// FindLoadedType cannot find stays null and is not looked up again.
        /// </summary>
        private static void EnsureNatureComponentTypesCached()
        {
            if (_natureComponentTypesResolved)
            {
                return;
            }

            _natureComponentTypesResolved = true;
            _cachedTreeBaseType = FindLoadedType("TreeBase");
            _cachedTreeLogType = FindLoadedType("TreeLog");
            _cachedSaplingType = FindLoadedType("Sapling");
            _cachedPlantType = FindLoadedType("Plant");
            _cachedPickableType = FindLoadedType("Pickable");
            _cachedStaticPickupType = FindLoadedType("StaticPickup");
        }

        /// <summary>
        /// Steps: clean the prefab's name, reject excluded names, run the fast skip check (which
        /// also yields component flags), then classify the prefab into a category; an empty
        /// category becomes "Sonstiges". The entry goes into the category bucket in the buckets
        /// argument. For grouped categories it is also passed to AddVegetationBiomeCatalogEntry,
        /// which does not write to the buckets argument. Duplicates are allowed here; they are
        /// handled when the buckets are flushed.
        /// </summary>
        private static bool TryAddVegetationCatalogEntry(
            GameObject prefab,
            Dictionary<string, List<BuildCatalogEntry>> buckets)
        {
            if (prefab == null || buckets == null)
            {
                return false;
            }

            string rawName = CleanPieceDisplayName(prefab.name);
            if (string.IsNullOrEmpty(rawName))
            {
                return false;
            }

            // The lowercased copy is used only for the name checks; the cleaned name with its
            // original casing is stored as the entry's prefab name.
            string searchName = rawName.ToLowerInvariant();
            if (IsVegetationExcludedName(searchName))
            {
                return false;
            }

            if (ShouldSkipVegetationPrefabFast(prefab, searchName, out NatureComponentFlags flags))
            {
                return false;
            }

            if (!TryClassifyVegetationPrefabFast(prefab, searchName, flags, out string category))
            {
                return false;
            }

            if (string.IsNullOrEmpty(category))
            {
                category = "Sonstiges";
            }

            string label = FormatVegetationDisplayLabel(rawName);
            // Buckets are created on first use with room for 64 entries.
            if (!buckets.TryGetValue(category, out List<BuildCatalogEntry> entries))
            {
                entries = new List<BuildCatalogEntry>(64);
                buckets[category] = entries;
            }

            entries.Add(new BuildCatalogEntry(label, rawName));

            if (UsesVegetationBiomeGrouping(category))
            {
                string biome = ClassifyVegetationBiome(rawName, category);
                AddVegetationBiomeCatalogEntry(category, biome, label, rawName);
            }

            return true;
        }

        /// <summary>
        /// Does nothing until BeginVegetationCatalogScan has created the biome buckets, or when the
        /// category or biome is empty. Inner biome maps are created on demand with case-insensitive
        /// keys.
        /// </summary>
        private static void AddVegetationBiomeCatalogEntryCore(
            string category,
            string biome,
            string label,
            string prefabName)
        {
            if (_vegetationBiomeScanBuckets == null ||
                string.IsNullOrEmpty(category) ||
                string.IsNullOrEmpty(biome))
            {
                return;
            }

            if (!_vegetationBiomeScanBuckets.TryGetValue(category, out Dictionary<string, List<BuildCatalogEntry>> biomeMap))
            {
                biomeMap = new Dictionary<string, List<BuildCatalogEntry>>(StringComparer.OrdinalIgnoreCase);
                _vegetationBiomeScanBuckets[category] = biomeMap;
            }

            if (!biomeMap.TryGetValue(biome, out List<BuildCatalogEntry> entries))
            {
                entries = new List<BuildCatalogEntry>(32);
                biomeMap[biome] = entries;
            }

            entries.Add(new BuildCatalogEntry(label, prefabName));
        }

        /// <summary>
        /// A completed scan is reused only while the scene prefab count still matches the recorded
        /// count. A scan in progress with the same count is left for TickVegetationCatalogScan to
        /// continue. A changed count, for example N growing to N+5, clears everything and restarts
        /// the scan.
        /// </summary>
        private static void EnsureRuntimeVegetationCatalogCache()
        {
            int currentCount = GetZNetScenePrefabCountFast();
            if (_vegetationScanComplete && currentCount == _runtimeVegetationCatalogPrefabCount)
            {
                return;
            }

            if (_vegetationScanPrefabs == null || currentCount != _runtimeVegetationCatalogPrefabCount)
            {
                BeginVegetationCatalogScan(currentCount);
            }
        }

        internal static bool RuntimeVegetationCatalogPreloadComplete
        {
            get { return _vegetationScanComplete; }
        }

        /// <summary>
        /// Fraction of the scan list processed so far: 300 of 1200 gives 0.25. With no list it
        /// reports 1 once the scan is complete and 0 before that.
        /// </summary>
        internal static float RuntimeVegetationCatalogPreloadProgress
        {
            get
            {
                int total = _vegetationScanPrefabs != null ? _vegetationScanPrefabs.Count : 0;
                if (total > 0)
                {
                    return Mathf.Clamp01((float)_vegetationScanIndex / total);
                }

                return _vegetationScanComplete ? 1f : 0f;
            }
        }

        /// <summary>
        /// Same start-or-reuse rule as EnsureRuntimeVegetationCatalogCache, exposed so the scan can
        /// begin before the browser asks for entries.
        /// </summary>
        internal static void BeginRuntimeVegetationCatalogPreload()
        {
            int currentCount = GetZNetScenePrefabCountFast();
            if (_vegetationScanComplete && currentCount == _runtimeVegetationCatalogPrefabCount)
            {
                return;
            }

            if (_vegetationScanPrefabs == null || currentCount != _runtimeVegetationCatalogPrefabCount)
            {
                BeginVegetationCatalogScan(currentCount);
            }
        }

        /// <summary>
        /// Advances the scan by VegetationScanPrefabsPerFrame prefabs. The active instance's UI is
        /// refreshed only when the index actually moved.
        /// </summary>
        internal static void TickVegetationCatalogScan()
        {
            if (_vegetationScanComplete)
            {
                return;
            }

            int before = _vegetationScanIndex;
            ProcessVegetationCatalogScanChunk(VegetationScanPrefabsPerFrame);
            if (_vegetationScanIndex != before && _activeInstance != null)
            {
                _activeInstance.RefreshVegetationCatalogUiIfNeeded();
            }
        }

        /// <summary>
        /// Runs only while the vegetation browser is shown. During a scan it skips the rebuild when
        /// the filtered entry count has not changed, and otherwise rebuilds at most every 0.45
        /// seconds. Once the scan is complete, neither check applies and every call rebuilds.
        /// </summary>
        private void RefreshVegetationCatalogUiIfNeeded()
        {
            if (_materialBrowserMode != MaterialBrowserMode.Vegetation || !_showBrowser)
            {
                return;
            }

            BuildCatalogEntry[] entries = FilterVegetationCatalogBySearch(
                GetVegetationCatalogEntries(_activeVegetationCategory));
            int count = entries != null ? entries.Length : 0;
            if (count == _lastVegetationCategoryEntryCount && !_vegetationScanComplete)
            {
                return;
            }

            // Unscaled time keeps the throttle running when the game's time scale is zero.
            float now = Time.unscaledTime;
            if (!_vegetationScanComplete && now < _nextVegetationCatalogUiRefresh)
            {
                return;
            }

            _nextVegetationCatalogUiRefresh = now + 0.45f;
            _lastVegetationCategoryEntryCount = count;

            if (_bottomDock != null)
            {
                Transform body = _bottomDock.transform.Find("Body");
                if (body != null)
                {
                    // The biome tabs are rebuilt too, so their entry counts follow the growing
                    // catalog.
                    RebuildVegetationBiomeTabs(body);
                }
            }

            BuildMaterialTilesForActiveCategory();
        }

        /// <summary>
        /// Clears the published caches, resets the completion flags and records the prefab count.
        /// It then gathers the scene prefabs plus any zone vegetation prefabs not already in the
        /// list, and creates fresh case-insensitive buckets. Known entries are added and published
        /// straight away, so the browser has content before the first chunk runs.
        /// </summary>
        private static void BeginVegetationCatalogScan(int prefabCount)
        {
            _runtimeVegetationCatalogCache.Clear();
            _runtimeVegetationBiomeCatalogCache.Clear();
            _vegetationScanComplete = false;
            _runtimeVegetationCatalogScanned = false;
            _runtimeVegetationCatalogPrefabCount = prefabCount;
            EnsureNatureComponentTypesCached();
            PopulateNativeVegetationBiomes();
            _vegetationScanPrefabs = EnumerateZNetScenePrefabsForCatalog();

            // Without a ZoneSystem instance only the scene prefabs are scanned.
            if (ZoneSystem.instance != null)
            {
                foreach (ZoneSystem.ZoneVegetation zone in ZoneSystem.instance.m_vegetation)
                {
                    if (zone.m_prefab != null && !_vegetationScanPrefabs.Contains(zone.m_prefab))
                    {
                        _vegetationScanPrefabs.Add(zone.m_prefab);
                    }
                }
            }

            _vegetationScanIndex = 0;
            _vegetationScanBuckets = new Dictionary<string, List<BuildCatalogEntry>>(StringComparer.OrdinalIgnoreCase);
            _vegetationBiomeScanBuckets = new Dictionary<string, Dictionary<string, List<BuildCatalogEntry>>>(StringComparer.OrdinalIgnoreCase);
            AddKnownVegetationCatalogEntries(_vegetationScanBuckets);
            FlushVegetationBucketsToCache();
        }

        /// <summary>
        /// Processes indices from the current index up to index + budget, clamped to the list size.
        /// For example, index 1180 with budget 50 and 1200 prefabs ends at 1200 and completes the
        /// scan. A budget of zero or less does nothing.
        /// </summary>
        private static void ProcessVegetationCatalogScanChunk(int budget)
        {
            if (_vegetationScanComplete || _vegetationScanPrefabs == null || budget <= 0)
            {
                return;
            }

            int end = Mathf.Min(_vegetationScanIndex + budget, _vegetationScanPrefabs.Count);
            for (int i = _vegetationScanIndex; i < end; i++)
            {
                TryAddVegetationCatalogEntry(_vegetationScanPrefabs[i], _vegetationScanBuckets);
            }

            _vegetationScanIndex = end;

            // Results are published on the last chunk, or whenever 0.5 seconds have passed since
            // the previous publish, so readers see progress without a copy on every chunk.
            if (_vegetationScanIndex >= _vegetationScanPrefabs.Count ||
                Time.unscaledTime >= _nextVegetationCachePublish)
            {
                FlushVegetationBucketsToCache();
                _nextVegetationCachePublish = Time.unscaledTime + 0.5f;
            }

            if (_vegetationScanIndex >= _vegetationScanPrefabs.Count)
            {
                _vegetationScanComplete = true;
                _runtimeVegetationCatalogScanned = true;
                if (_activeInstance != null)
                {
                    // Resetting the count to -1 forces the refresh below past its unchanged-count
                    // check, so the final catalog is always shown.
                    _activeInstance._lastVegetationCategoryEntryCount = -1;
                    _activeInstance.RefreshVegetationCatalogUiIfNeeded();
                }
            }
        }

        /// <summary>
        /// Each bucket list is passed to SortAndDedupeBuildCatalog and then copied to a new array.
        /// The caches hold snapshots that later chunks do not change. Category keys are overwritten
        /// in place. The biome cache is cleared and rebuilt on every flush, and each inner map gets
        /// case-insensitive keys.
        /// </summary>
        private static void FlushVegetationBucketsToCache()
        {
            if (_vegetationScanBuckets == null)
            {
                return;
            }

            foreach (KeyValuePair<string, List<BuildCatalogEntry>> pair in _vegetationScanBuckets)
            {
                List<BuildCatalogEntry> entries = pair.Value;
                SortAndDedupeBuildCatalog(entries);
                _runtimeVegetationCatalogCache[pair.Key] = entries.ToArray();
            }

            _runtimeVegetationBiomeCatalogCache.Clear();
            if (_vegetationBiomeScanBuckets == null)
            {
                return;
            }

            foreach (KeyValuePair<string, Dictionary<string, List<BuildCatalogEntry>>> categoryPair in _vegetationBiomeScanBuckets)
            {
                Dictionary<string, BuildCatalogEntry[]> biomeCache =
                    new Dictionary<string, BuildCatalogEntry[]>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, List<BuildCatalogEntry>> biomePair in categoryPair.Value)
                {
                    List<BuildCatalogEntry> entries = biomePair.Value;
                    SortAndDedupeBuildCatalog(entries);
                    biomeCache[biomePair.Key] = entries.ToArray();
                }

                _runtimeVegetationBiomeCatalogCache[categoryPair.Key] = biomeCache;
            }
        }
    }
}
