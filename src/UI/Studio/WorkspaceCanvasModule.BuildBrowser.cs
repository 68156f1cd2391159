/*
 * Builds and drives the workspace's material browser: a vertically scrolling tile area, category
 * and progress filters, choosing or dropping a build piece, and the real-game-look toggle. The
 * select and filter methods update shared state (active category, progress, search text, browser
 * mode), then call BuildMaterialTilesForActiveCategory, which fetches entries through
 * GetBuildCatalogEntries, runs the filter chain and recreates the tiles. Selection state lives in
 * the _selected* fields; RefreshBuildTileSelection colours tiles by comparing them with keys made
 * by BuildSelectionKey. Dropping a piece (empty-space click, shortcut or static notify) goes
 * through StudioSelectionHover and ClearSelectedBuildMaterialUiOnly. BuildMaterialScrollArea must
 * run first, since it assigns the scroll rect and tile layer the other methods use.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimAxiom.Core;
using ValheimAxiom.Studio.Selection;

namespace ValheimAxiom.UI.Studio
{
    public sealed partial class WorkspaceCanvasModule
    {
        #region Material Browser

        /// <summary>
        /// Creates the scroll container, masked viewport, top-anchored content layer, an
        /// always-visible vertical scrollbar, the scroll relays and the empty-space click trigger
        /// under body. _materialScrollRect is assigned before the relays are attached because each
        /// relay copies it as its target; tile rebuilds return early until _materialTileLayer is
        /// set here.
        /// </summary>
        private void BuildMaterialScrollArea(Transform body)
        {
            GameObject scroll = StudioUIFactory.CreateRect("MaterialScroll", body, new Color(0f, 0f, 0f, 0f));
            StudioUIFactory.Stretch(scroll.GetComponent<RectTransform>(), 0f, 46f, 0f, 0f);
            _materialScrollRect = scroll.AddComponent<ScrollRect>();
            _materialScrollRect.horizontal = false;
            _materialScrollRect.vertical = true;
            // Clamped stops the content from being dragged past its ends, and with inertia off a
            // released drag stops at once instead of gliding.
            _materialScrollRect.movementType = ScrollRect.MovementType.Clamped;
            _materialScrollRect.inertia = false;
            // Mausrad wird EINMALIG pro Pointer-Event angewendet (siehe
            // StudioBuildBrowserScrollRelay). Die eigene Sensitivity des ScrollRect
            // ist daher 0, damit das Rad nicht doppelt scrollt.
            _materialScrollRect.decelerationRate = 0.03f;
            _materialScrollRect.scrollSensitivity = 0f;

            // The viewport is the visible window; the RectMask2D below clips tiles to its
            // rectangle so rows scrolled out of view are not drawn.
            GameObject viewport = StudioUIFactory.CreateRect("Viewport", scroll.transform, new Color(0f, 0f, 0f, 0f));
            _materialScrollViewportRect = viewport.GetComponent<RectTransform>();
            // Rechts 16 px Platz für die Scroll-Bar.
            StudioUIFactory.Stretch(_materialScrollViewportRect, 0f, 0f, 16f, 0f);
            // The mask is added only if the factory did not already attach one, so the object
            // never gets a second RectMask2D.
            if (viewport.GetComponent<RectMask2D>() == null)
            {
                viewport.AddComponent<RectMask2D>();
            }
            // Making the viewport image a raycast target lets wheel and click events over the gaps
            // between tiles land on the viewport and its relay instead of passing through.
            Image viewportImg = viewport.GetComponent<Image>();
            if (viewportImg != null)
            {
                viewportImg.raycastTarget = true;
            }

            GameObject content = StudioUIFactory.CreateRect("MaterialTileContent", viewport.transform, new Color(0f, 0f, 0f, 0f));
            _materialTileContentRect = content.GetComponent<RectTransform>();
            // Anchored to the top edge, stretched across the width, with a top-left pivot: growing
            // the height extends the content downward, and an anchored position of zero keeps the
            // first row at the top. The 240 px is only a starting height; every rebuild passes the
            // entry count to UpdateMaterialBrowserContentSize.
            _materialTileContentRect.anchorMin = new Vector2(0f, 1f);
            _materialTileContentRect.anchorMax = new Vector2(1f, 1f);
            _materialTileContentRect.pivot = new Vector2(0f, 1f);
            _materialTileContentRect.anchoredPosition = Vector2.zero;
            _materialTileContentRect.sizeDelta = new Vector2(0f, 240f);
            // Tile rebuilds clear and refill this transform.
            _materialTileLayer = content.transform;

            _materialScrollRect.viewport = _materialScrollViewportRect;
            _materialScrollRect.content = _materialTileContentRect;

            // ---- VerticalScrollbar (rechts), immer eingeblendet -----------------
            // Default-Background = blau-tiefdunkel, kontrastreicher Track.
            GameObject scrollbarObject = StudioUIFactory.CreateRect("VerticalScrollbar", scroll.transform, new Color(0.010f, 0.014f, 0.020f, 0.92f));
            RectTransform scrollbarRect = scrollbarObject.GetComponent<RectTransform>();
            // Anchored to the right edge at full height; the offsets make a 12 px wide strip inset
            // 2 px at top and bottom, which fits inside the 16 px the viewport leaves free on the
            // right.
            scrollbarRect.anchorMin = new Vector2(1f, 0f);
            scrollbarRect.anchorMax = new Vector2(1f, 1f);
            scrollbarRect.pivot = new Vector2(1f, 0.5f);
            scrollbarRect.offsetMin = new Vector2(-12f, 2f);
            scrollbarRect.offsetMax = new Vector2(0f, -2f);
            Scrollbar bar = scrollbarObject.AddComponent<Scrollbar>();
            // BottomToTop gives the bar the same orientation as the ScrollRect's vertical
            // normalized position, where 1 is the top.
            bar.direction = Scrollbar.Direction.BottomToTop;

            // Unity's Scrollbar moves the handle within its parent, so this sliding area, inset 2
            // px on every side, sets the travel range of the handle.
            GameObject slideAreaObj = new GameObject("Sliding Area", typeof(RectTransform));
            slideAreaObj.transform.SetParent(scrollbarObject.transform, false);
            StudioUIFactory.Stretch(slideAreaObj.GetComponent<RectTransform>(), 2f, 2f, 2f, 2f);

            GameObject handleObj = StudioUIFactory.CreateRect("Handle", slideAreaObj.transform, StudioBlueSoft);
            RectTransform handleRect = handleObj.GetComponent<RectTransform>();
            // The handle starts fully stretched; the Scrollbar rewrites its anchors to show size
            // and position.
            StudioUIFactory.Stretch(handleRect, 0f, 0f, 0f, 0f);
            Image handleImg = handleObj.GetComponent<Image>();
            if (handleImg != null)
            {
                handleImg.raycastTarget = true;
            }

            // targetGraphic lets the Scrollbar's colour transitions tint the handle image.
            bar.handleRect = handleRect;
            bar.targetGraphic = handleImg;
            _materialScrollRect.verticalScrollbar = bar;
            // Permanent keeps the bar visible even when all tiles fit without scrolling.
            _materialScrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

            // ---- Scroll-Forwards -------------------------------------------------
            // Wenn der User auf einen Kachel-Button scrollt, blockiert der Button den
            // Bubbling-Pfad. Darum hängt der Relay am ScrollRect, am Viewport und am Inhalt.
            AttachBuildBrowserScrollRelay(scroll);
            AttachBuildBrowserScrollRelay(viewport);
            AttachBuildBrowserScrollRelay(content);

            // ---- Reset-Trigger ---------------------------------------------------
            // Ein Click auf die Leerfläche (Tile-Layer) hebt die aktive
            // Bauteil-/Vegetations-Auswahl auf (dasselbe wie die rote ''-''-Taste im
            // Aufbau-Panel). Buttons filtern sich selbst heraus (eine andere Klick-
            // quelle), Scrollbar wird ebenfalls ausgelassen.
            EventTrigger dismissTrigger = content.AddComponent<EventTrigger>();
            // Click -> Auswahl abbrechen, Baumenü aber offen lassen (Nutzer prüft Teile in Ruhe).
            EventTrigger.Entry clickEntry = new EventTrigger.Entry();
            clickEntry.eventID = EventTriggerType.PointerClick;
            clickEntry.callback.AddListener(HandleMaterialBrowserEmptySpaceClick);
            dismissTrigger.triggers.Add(clickEntry);
        }

        /// <summary>
        /// Handles a left click on empty browser space, and only in Build or Vegetation mode when a
        /// piece is selected or a placement is live. A live placement is dropped through
        /// StudioSelectionHover, and if that reports failure the method leaves without touching the
        /// UI. Otherwise only the queued prefab and the browser selection are cleared. The browser
        /// itself stays open.
        /// </summary>
        private void HandleMaterialBrowserEmptySpaceClick(BaseEventData eventData)
        {
            // Non-pointer event data gives null here and is ignored.
            PointerEventData pointer = eventData as PointerEventData;
            if (pointer == null || pointer.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            // Im Browser die Auswahl aufheben (gleiche rote ''-''-Taste).
            if (_materialBrowserMode != MaterialBrowserMode.Build && _materialBrowserMode != MaterialBrowserMode.Vegetation)
            {
                return;
            }
            // A selected build prefab or a selected vegetation prefab both count as a selection.
            bool hasSelection = !string.IsNullOrEmpty(_selectedBuildPrefabName) ||
                                !string.IsNullOrEmpty(_selectedVegetationPrefabName);
            // A placement counts as live while build placement runs, while a move is pending, or
            // in Move mode while a held paste preview shows; the Instance null check guards that
            // last call.
            bool buildActive = StudioSelectionHover.BuildPlacementActive ||
                                StudioSelectionHover.ActiveBuildMovePending ||
                                (StudioSelectionHover.ToolMode == StudioSelectionHover.StudioToolMode.Move &&
                                 StudioSelectionHover.Instance != null &&
                                 StudioSelectionHover.Instance.IsHeldPastePreviewActive());
            if (!hasSelection && !buildActive)
            {
                return;
            }

            // Wenn das Bauteil bereits aufgenommen ist (Build-Tool + Move),
            // muss die Leerflaechen-Klick-Aktion die gehaltene Vorschau verwerfen.
            if (buildActive)
            {
                // When the dismissal fails, selection, focus and status are left as they were.
                if (!StudioSelectionHover.TryDismissActiveBuildPlacement())
                {
                    return;
                }
            }
            else
            {
                // With no live placement, the prefab queued for placement is cleared first and
                // then the browser fields; the status that ClearSelectedBuildMaterialUiOnly sets
                // is replaced at the end of this method.
                StudioSelectionHover.ClearBuildPlacementPrefab();
                ClearSelectedBuildMaterialUiOnly();
            }
            // Clearing the EventSystem selection takes UI focus away from the clicked object; any
            // exception is swallowed so the status line is still written.
            try
            {
                if (EventSystem.current != null)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }
            }
            catch
            {
            }
            SetStatus("Bauteilauswahl aufgehoben. Klicke eine Kachel, um ein anderes Teil zu waehlen.");
        }

        /// <summary>
        /// Haengt den geteilten Scroll-Relay-Helfer an ein GameObject, sodass Mausrad-
        /// Scroll-Pulse unabhaengig von der Hit-Ziel-Kachel an das selbe ScrollRect
        /// uebergeben werden.
        /// </summary>
        private void AttachBuildBrowserScrollRelay(GameObject target)
        {
            // A null target is ignored.
            if (target == null)
            {
                return;
            }
            // An existing relay is reused so repeated calls never stack components; its Target and
            // RowPixels are overwritten on every call with the current scroll rect and 80.
            StudioBuildBrowserScrollRelay relay = target.GetComponent<StudioBuildBrowserScrollRelay>();
            if (relay == null)
            {
                relay = target.AddComponent<StudioBuildBrowserScrollRelay>();
            }
            relay.Target = _materialScrollRect;
            relay.RowPixels = 80f;
        }

        /// <summary>
        /// Build-Browser-Hoehe anpassen (aus Resize-Handle oder extern).
        /// delta &gt; 0: Browser groesser, delta &lt; 0: kleiner.
        /// </summary>
        public void AdjustBuildBrowserHeight(float delta)
        {
            // The new height is clamped to the dock bounds before comparing. If the height already
            // sits at the maximum and delta is positive, the clamp returns the old value, the
            // difference is 0, and the method returns with no relayout; a change under 0.5 px is
            // ignored the same way.
            float oldHeight = _buildBrowserHeight;
            _buildBrowserHeight = Mathf.Clamp(_buildBrowserHeight + delta, BottomDockMinHeight, BottomDockMaxHeight);
            if (Mathf.Abs(_buildBrowserHeight - oldHeight) < 0.5f)
            {
                return;
            }

            // Layout is applied first so the tiles are rebuilt against the new browser size.
            ApplyLayout();
            BuildMaterialTilesForActiveCategory();
            SetStatus("Build-Browser-Höhe: " + Mathf.RoundToInt(_buildBrowserHeight) + " px. Rand ziehen zum Skalieren.");
        }

        /// <summary>
        /// Flips the flag, then pushes it to the hover preview (inverted), the editor viewport
        /// host, the checkbox text and the overlay objects.
        /// </summary>
        private void ToggleRealGameLook()
        {
            _realGameLook = !_realGameLook;
            // Preview edits only belong in the studio editor look. In real game
            // look, the game's own lighting and weather apply.
            StudioSelectionHover.SetEditorVisualPreviewEnabled(!_realGameLook);
            // With no EditorHost instance the null-conditional call is skipped, and the rest still
            // runs.
            EditorHost.Instance?.SetRealGameLookViewport(_realGameLook);
            RefreshRealGameLookText();
            ApplyRealGameLookVisuals();
            SetStatus(_realGameLook
                ? "Echtes Valheim-Look aktiv: Spielkamera-Rendering. Zeit und Wetter nutzen echtes Valheim."
                : "Studio-Look aktiv: Weltzeit und Wetter werden auch in der Editor-Kamera dargestellt.");
        }

        private void RefreshRealGameLookText()
        {
            if (_realGameLookText != null)
            {
                // The checked or unchecked box glyph mirrors _realGameLook.
                _realGameLookText.text = (_realGameLook ? "☑" : "☐") + " Echtes Valheim-Look";
            }
        }

        /// <summary>
        /// Workspace wird beendet: Studio-Look wiederherstellen und die
        /// Editor-Vorschau fuer Zeit und Wetter wieder einschalten.
        /// </summary>
        public void ResetRealGameLookViewportOnExit()
        {
            // Does nothing when the studio look is already active.
            if (!_realGameLook)
            {
                return;
            }

            _realGameLook = false;
            StudioSelectionHover.SetEditorVisualPreviewEnabled(true);
            RefreshRealGameLookText();
            ApplyRealGameLookVisuals();
        }

        /// <summary>
        /// The viewport frame image is set to transparent in both looks; overlay objects are shown
        /// only in studio look, and null entries in the list are skipped.
        /// </summary>
        private void ApplyRealGameLookVisuals()
        {
            if (_viewportFrameImage != null)
            {
                _viewportFrameImage.color = new Color(0f, 0f, 0f, 0f);
            }

            for (int i = 0; i < _viewportOverlayObjects.Count; i++)
            {
                GameObject overlay = _viewportOverlayObjects[i];
                if (overlay != null)
                {
                    overlay.SetActive(!_realGameLook);
                }
            }
        }

        /// <summary>
        /// Returns a new empty array for null or empty input, and the same array when the trimmed
        /// query is empty. Otherwise it returns a new array of entries whose label or prefab name
        /// contains the query, ignoring case, and drops null entries only in this last case.
        /// Example: query " Beam " becomes "beam" and matches label "Wood Beam" as well as prefab
        /// "wood_beam_2".
        /// </summary>
        private BuildCatalogEntry[] FilterBuildCatalogBySearch(BuildCatalogEntry[] entries)
        {
            if (entries == null || entries.Length == 0)
            {
                return new BuildCatalogEntry[0];
            }

            string query = (_buildSearchText ?? string.Empty).Trim();
            if (query.Length == 0)
            {
                return entries;
            }

            string lower = query.ToLowerInvariant();
            List<BuildCatalogEntry> filtered = new List<BuildCatalogEntry>(entries.Length);
            for (int i = 0; i < entries.Length; i++)
            {
                BuildCatalogEntry entry = entries[i];
                if (entry == null)
                {
                    continue;
                }
                string label = entry.Label ?? string.Empty;
                string prefab = entry.PrefabName ?? string.Empty;
                if (label.ToLowerInvariant().Contains(lower) || prefab.ToLowerInvariant().Contains(lower))
                {
                    filtered.Add(entry);
                }
            }
            return filtered.ToArray();
        }

        private void SelectBuildCategory(string category)
        {
            // An empty category falls back to Holz.
            if (string.IsNullOrEmpty(category))
            {
                category = "Holz";
            }
            // The Holz subcategory resets to "Alle" unless both the new and the current category
            // are Holz. Reselecting Holz keeps the subcategory, while going from Stein to Holz
            // resets it.
            if (!string.Equals(category, "Holz", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(_activeBuildCategory, "Holz", StringComparison.OrdinalIgnoreCase))
            {
                _activeHolzSubcategory = "Alle";
            }
            _activeBuildCategory = category;
            // Choosing a category always switches the browser to Build mode, even when it was in
            // Vegetation mode.
            _materialBrowserMode = MaterialBrowserMode.Build;
            // Aktives Werkzeug so setzen dass die Tabs den Zustand korrekt zeigen.
            if (!IsBuildToolLabel(_activeToolLabel))
            {
                _activeToolLabel = "Build";
            }
            // The browser stays shown while it is fullscreen or while the bottom dock is enabled.
            _showBrowser = _browserFullscreen || _buildBrowserDockEnabled;
            // Tabs, button colours and the Holz submenu are refreshed before the tiles are rebuilt
            // and the layout is applied.
            RebuildBrowserCategoryTabs();
            RefreshBuildCategoryButtons();
            RefreshBuildHolzContextSubmenu();
            BuildMaterialTilesForActiveCategory();
            ApplyLayout();
            // The suffix appears only for Holz with a subcategory other than "Alle", e.g. "Build:
            // Holz | Holz: X geöffnet | Filter: …".
            string holzSuffix = IsActiveBuildCategory("Holz") && !IsActiveHolzSubcategory("Alle") ? " | Holz: " + _activeHolzSubcategory : string.Empty;
            SetStatus("Build: " + category + holzSuffix + " geöffnet | Filter: " + _activeBuildProgress + ".");
        }

        private bool IsActiveBuildCategory(string category)
        {
            return string.Equals(_activeBuildCategory, category, StringComparison.OrdinalIgnoreCase);
        }

        private void SelectBuildProgress(string progress)
        {
            // An empty progress value falls back to "Alles"; the progress filter itself runs
            // inside the tile rebuild.
            if (string.IsNullOrEmpty(progress))
            {
                progress = "Alles";
            }
            _activeBuildProgress = progress;
            RefreshBuildProgressButtons();
            BuildMaterialTilesForActiveCategory();
            SetStatus("Build-Filter: " + progress + " und alle Gebiete davor.");
        }

        private bool IsActiveBuildProgress(string progress)
        {
            return string.Equals(_activeBuildProgress, progress, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads each button's progress from its GameObject name with "BuildProgress_" removed,
        /// e.g. "BuildProgress_X" gives "X". The active one is tinted StudioBlueSoft and the rest
        /// StudioTile, with null buttons skipped.
        /// </summary>
        private void RefreshBuildProgressButtons()
        {
            for (int i = 0; i < _buildProgressButtons.Count; i++)
            {
                Button button = _buildProgressButtons[i];
                if (button == null)
                {
                    continue;
                }
                string progress = button.gameObject.name.Replace("BuildProgress_", string.Empty);
                Image image = button.GetComponent<Image>();
                if (image != null)
                {
                    image.color = IsActiveBuildProgress(progress) ? StudioBlueSoft : StudioTile;
                }
            }
        }

        /// <summary>
        /// Reads the category from the button name with "Tab_" removed and checks it against the
        /// vegetation or the build category, depending on the mode, so one tab set serves both
        /// modes.
        /// </summary>
        private void RefreshBuildCategoryButtons()
        {
            for (int i = 0; i < _buildCategoryButtons.Count; i++)
            {
                Button button = _buildCategoryButtons[i];
                if (button == null)
                {
                    continue;
                }
                string category = button.gameObject.name.Replace("Tab_", string.Empty);
                Image image = button.GetComponent<Image>();
                if (image != null)
                {
                    bool selected = _materialBrowserMode == MaterialBrowserMode.Vegetation
                        ? IsActiveVegetationCategory(category)
                        : IsActiveBuildCategory(category);
                    image.color = selected ? StudioBlueSoft : StudioTile;
                }
            }
        }

        // =================================================================
        // Tile-Kacheln nach Kategorie neu aufbauen
        // =================================================================
        private void BuildMaterialTilesForActiveCategory()
        {
            if (_materialTileLayer == null)
            {
                return;
            }

            // Pending canvas layout is flushed before the old children are removed.
            Canvas.ForceUpdateCanvases();
            ClearChildren(_materialTileLayer);
            // _buildTileButtons and _buildTileKeys are matched by index in
            // RefreshBuildTileSelection, so both are cleared together with the children.
            _buildTileButtons.Clear();
            _buildTileKeys.Clear();
            _prefabPreviewBindings.Clear();

            // Build entries pass through progress, then unlocked state, then search, then the Holz
            // subcategory; vegetation entries go only through their own search filter.
            BuildCatalogEntry[] allEntries = _materialBrowserMode == MaterialBrowserMode.Vegetation
                ? FilterVegetationCatalogBySearch(GetVegetationCatalogEntries(_activeVegetationCategory))
                : FilterBuildCatalogByHolzSubcategory(FilterBuildCatalogBySearch(FilterBuildCatalogByUnlockedState(FilterBuildCatalogByProgress(GetBuildCatalogEntries(_activeBuildCategory)))));
            for (int i = 0; i < allEntries.Length; i++)
            {
                AddMaterialTile(_materialTileLayer, allEntries[i].Label, allEntries[i].PrefabName, i);
            }
            // The empty hint is shown only in Vegetation mode; an empty build list leaves the area
            // blank.
            if (allEntries.Length == 0 && _materialBrowserMode == MaterialBrowserMode.Vegetation)
            {
                Text empty = StudioUIFactory.CreateText("EmptyBiome", _materialTileLayer,
                    "Keine passenden registrierten Objekte für " + _activeVegetationCategory + " / " + _activeVegetationBiome + ". Suche und andere Biome prüfen.",
                    12, StudioPalette.MutedText, TextAnchor.UpperLeft);
                empty.horizontalOverflow = HorizontalWrapMode.Wrap;
                StudioUIFactory.SetTopLeft(empty.rectTransform, 18f, 16f, 600f, 70f);
            }
            UpdateMaterialBrowserContentSize(allEntries.Length);

            if (_materialScrollRect != null)
            {
                // 1 is the top of the list, so every rebuild starts scrolled to the first row.
                _materialScrollRect.verticalNormalizedPosition = 1f;
            }

            // Preview loading starts over at cursor 0 and is flagged pending only if the tile pass
            // registered preview bindings; previews are refreshed with true in Build mode and
            // false in Vegetation mode.
            _prefabPreviewLoadCursor = 0;
            _prefabPreviewLoadPending = _prefabPreviewBindings.Count > 0;
            RefreshPrefabPreviews(_materialBrowserMode != MaterialBrowserMode.Vegetation);
        }

        /// <summary>
        /// Stores the selection and hides the browser, but unlike SelectBuildMaterial it neither
        /// checks availability nor hands the prefab to StudioSelectionHover.
        /// </summary>
        private void SelectBuildMaterialQuickPick(string prefabName, string label)
        {
            _selectedBuildPrefabName = prefabName ?? string.Empty;
            _selectedBuildLabel = label ?? string.Empty;
            _selectedBuildKey = BuildSelectionKey(_selectedBuildPrefabName, _selectedBuildLabel);
            _showBrowser = false;
            RefreshBuildTileSelection();
            // The preview caption uses the prefab name, or the label when the prefab name is
            // empty.
            SetPreviewTexture(null, string.IsNullOrEmpty(_selectedBuildPrefabName)
                ? _selectedBuildLabel
                : _selectedBuildPrefabName);
            if (_piecePreviewLabel != null)
            {
                _piecePreviewLabel.text = _selectedBuildLabel;
            }
            try
            {
                if (EventSystem.current != null)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Refuses a prefab that StudioSelectionHover reports as unavailable, keeping the previous
        /// selection and writing only a status. Otherwise it stores the selection, passes it to the
        /// hover tool, switches to the Build label, works out browser visibility, refreshes, lays
        /// out and releases UI focus.
        /// </summary>
        private void SelectBuildMaterial(string prefabName, string label)
        {
            string prefabNameOrEmpty = prefabName ?? string.Empty;
            string labelOrEmpty = label ?? string.Empty;
            // The check uses the normalized name, so a null prefab is tested as an empty string.
            if (!StudioSelectionHover.IsBuildPlacementPrefabAvailable(prefabNameOrEmpty))
            {
                SetStatus("Bauteil nicht verfuegbar: " + labelOrEmpty + " (" + prefabNameOrEmpty + "). Bitte ein anderes Bauteil waehlen.");
                return;
            }
            _selectedBuildPrefabName = prefabNameOrEmpty;
            _selectedBuildLabel = labelOrEmpty;
            // Example: prefab "wood_wall" and label " Wall " give the key "wood_wall|Wall".
            _selectedBuildKey = BuildSelectionKey(_selectedBuildPrefabName, _selectedBuildLabel);
            StudioSelectionHover.SetBuildPlacementPrefab(_selectedBuildPrefabName, _selectedBuildLabel);
            _activeToolLabel = "Build";

            // Wenn der Fullscreen-Modus aktiv ist und ein Bauteil ausgewählt wird,
            // den Fullscreen zuerst beenden BEVOR showBrowser gesetzt wird.
            if (_browserFullscreen)
            {
                // Leaving browser fullscreen restores the viewport fullscreen state saved for it
                // and clears that saved flag. If the restored viewport is fullscreen, the browser
                // stays hidden even with the dock enabled.
                _browserFullscreen = false;
                _viewportFullscreen = _restoreViewportFullscreenAfterBrowser;
                _restoreViewportFullscreenAfterBrowser = false;
                _showBrowser = !_viewportFullscreen && _buildBrowserDockEnabled;
            }
            else
            {
                // Outside fullscreen, visibility simply follows the dock setting.
                _showBrowser = _buildBrowserDockEnabled;
            }
            RefreshToolButtons();
            RefreshBuildTileSelection();
            SetPreviewTexture(null, string.IsNullOrEmpty(_selectedBuildPrefabName)
                ? _selectedBuildLabel
                : _selectedBuildPrefabName);
            if (_piecePreviewLabel != null)
            {
                _piecePreviewLabel.text = _selectedBuildLabel;
            }
            // Layout runs after the visibility flags are final so it sees the new state.
            ApplyLayout();
            // UI-Fokus nach der Bauteilwahl freigeben.
            try
            {
                if (EventSystem.current != null)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }
            }
            catch
            {
            }
            SetStatus("Ausgewaehlt: " + _selectedBuildLabel +
                ". Maus ins Spielfeld bewegen; auf einer gueltigen Flaeche erscheint die Vorschau. Linksklick platziert.");
        }

        /// <summary>
        /// Static entry point for callers without an instance; it does nothing when no workspace is
        /// active and clears only the browser fields, not the hover tool's placement.
        /// </summary>
        public static void NotifyBuildMaterialSelectionDismissed()
        {
            if (_activeInstance == null)
            {
                return;
            }
            _activeInstance.ClearSelectedBuildMaterialUiOnly();
        }

        /// <summary>
        /// Setzt nur die Auswahl im Browser zurück (Bauteil und Vegetation).
        /// Schließt NICHT den Browser — das Baumenü bleibt offen, damit der Nutzer Teile prüfen kann.
        /// </summary>
        private void ClearSelectedBuildMaterialUiOnly()
        {
            // Both the build and the vegetation selection are cleared, so dropping in either mode
            // removes both highlights.
            _selectedBuildPrefabName = string.Empty;
            _selectedBuildLabel = string.Empty;
            _selectedBuildKey = string.Empty;
            _selectedVegetationKey = string.Empty;
            _selectedVegetationPrefabName = string.Empty;
            _selectedVegetationLabel = string.Empty;
            RefreshBuildTileSelection();
            SetPreviewTexture(null, string.Empty);
            SetStatus("Build: Vorschau verworfen (−). Baumenü bleibt offen – wähle ein anderes Teil oder Esc zum Verlassen.");
        }

        /// <summary>
        /// Entspricht der roten Taste im Aufbau-Menü ("−"): Bauteil-/Pflanzen-Vorschau verwerfen.
        /// Im Build/Vegetation-Browser bleibt das Menü offen (Schließen nur über X oder Esc).
        /// </summary>
        public static bool TryDismissActiveBuildMaterialFromShortcut()
        {
            // With no active workspace, the whole decision goes to StudioSelectionHover. Returns
            // true only when something was dropped.
            if (_activeInstance == null)
            {
                return StudioSelectionHover.TryDismissActiveBuildPlacement();
            }

            // Only a selected build prefab counts here; a vegetation selection alone does not.
            bool hasSelection = !string.IsNullOrEmpty(_activeInstance._selectedBuildPrefabName);
            bool buildActive = StudioSelectionHover.BuildPlacementActive;
            bool movePending = StudioSelectionHover.ActiveBuildMovePending;
            bool heldPreview = StudioSelectionHover.ToolMode == StudioSelectionHover.StudioToolMode.Move &&
                               StudioSelectionHover.Instance != null &&
                               StudioSelectionHover.Instance.IsHeldPastePreviewActive();
            if (!hasSelection && !buildActive && !movePending && !heldPreview)
            {
                return false;
            }

            // Aufgenommene Teile sofort verwerfen.
            if (buildActive || movePending || heldPreview)
            {
                return StudioSelectionHover.TryDismissActiveBuildPlacement();
            }

            // A stored selection is cleared only while a build or vegetation tool label is active;
            // the hover tool is then reset to Select mode. Under any other tool the method returns
            // false and changes nothing.
            if (hasSelection && IsBuildOrVegetationBrowserContext())
            {
                _activeInstance.ClearSelectedBuildMaterialUiOnly();
                StudioSelectionHover.ClearBuildPlacementPrefab();
                StudioSelectionHover.SetToolMode(StudioSelectionHover.StudioToolMode.Select);
                UnityEngine.Debug.Log("[AxiomHover] Build: Bauteil abgelegt (−). Vorschau entfernt – Baumenü bleibt offen.");
                return true;
            }

            return false;
        }

        private static bool IsBuildOrVegetationBrowserContext()
        {
            // False when no workspace is active; otherwise decided by the active tool label alone.
            if (_activeInstance == null)
            {
                return false;
            }
            return IsBuildToolLabel(_activeInstance._activeToolLabel) ||
                   IsVegetationToolLabel(_activeInstance._activeToolLabel);
        }

        /// <summary>
        /// For each tile, compares its key with the selected key of the current mode and tints the
        /// tile's parent container. When the vegetation brush is on, a tile is marked instead when
        /// its key starts with a brush species followed by "|" or ":". Species "Pine" matches
        /// "Pine|Pine Tree" but not "PineCone|…".
        /// </summary>
        private void RefreshBuildTileSelection()
        {
            for (int i = 0; i < _buildTileButtons.Count; i++)
            {
                Button btn = _buildTileButtons[i];
                if (btn == null)
                {
                    continue;
                }
                // The bounds check gives an empty key if the lists fall out of step; an empty key
                // never matches, since the active key must be non-empty.
                string key = i >= 0 && i < _buildTileKeys.Count ? _buildTileKeys[i] : string.Empty;
                string active = _materialBrowserMode == MaterialBrowserMode.Vegetation
                    ? _selectedVegetationKey : _selectedBuildKey;
                bool selected = !string.IsNullOrEmpty(active)
                    && string.Equals(key, active, StringComparison.OrdinalIgnoreCase);
                if (_materialBrowserMode == MaterialBrowserMode.Vegetation &&
                    StudioSelectionHover.VegetationBrushEnabled)
                {
                    selected = false;
                    foreach (string species in StudioSelectionHover.VegetationBrushSpecies)
                    {
                        if (key.StartsWith(species + "|", StringComparison.OrdinalIgnoreCase) ||
                            key.StartsWith(species + ":", StringComparison.OrdinalIgnoreCase))
                        {
                            selected = true;
                            break;
                        }
                    }
                }
                // Kachel-Parent (Container) hält die Fill-Farbe
                Image containerImg = btn.transform.parent != null
                    ? btn.transform.parent.GetComponent<Image>()
                    : null;
                if (containerImg != null)
                {
                    containerImg.color = selected ? StudioBlueSoft : StudioTile;
                }
            }
        }

        /// <summary>
        /// Trims both parts and joins them with "|", with null read as empty: (null, "Bench") gives
        /// "|Bench". The "|" is the same separator the brush species check looks for.
        /// </summary>
        private static string BuildSelectionKey(string prefabName, string label)
        {
            return (prefabName ?? string.Empty).Trim() + "|" + (label ?? string.Empty).Trim();
        }

        /// <summary>
        /// Calls GetBuildCatalogEntries for each of these 11 categories and discards the results,
        /// so any lasting effect comes from inside those calls.
        /// </summary>
        internal static void PreloadRuntimeBuildCatalog()
        {
            string[] categories = new string[]
            {
                "Holz", "Stein", "Graustein", "Marmor", "Metall", "Dächer",
                "Möbel", "Crafting", "Deko", "Sonstiges", "Blueprints"
            };
            for (int i = 0; i < categories.Length; i++)
            {
                PreloadRuntimeBuildCatalogCategory(categories[i]);
            }
        }

        internal static void PreloadRuntimeBuildCatalogCategory(string category)
        {
            GetBuildCatalogEntries(category);
        }

        private static BuildCatalogEntry[] GetBuildCatalogEntries(string category)
        {
            // An empty category falls back to Holz; a new list is built on every call.
            if (string.IsNullOrEmpty(category))
            {
                category = "Holz";
            }

            // Only runtime-discovered entries are used.
            List<BuildCatalogEntry> entries = new List<BuildCatalogEntry>(64);

            AppendRuntimeBuildCatalogEntries(category, entries);

            // The two beam prefabs are removed before the labels are rewritten.
            if (string.Equals(category, "Holz", StringComparison.OrdinalIgnoreCase))
            {
                // wood_beam_2 and wood_beam_4 are not listed under Holz.
                entries.RemoveAll(entry => entry != null &&
                    (string.Equals(entry.PrefabName, "wood_beam_2", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(entry.PrefabName, "wood_beam_4", StringComparison.OrdinalIgnoreCase)));
            }

            ApplyCanonicalBuildCatalogLabels(entries);

            // Runs after relabelling, because the labels now come from the runtime pieces: under
            // Holz, any entry labelled "Log Pole 4 M" is dropped unless its prefab is
            // wood_pole_log_4.
            if (string.Equals(category, "Holz", StringComparison.OrdinalIgnoreCase))
            {
                entries.RemoveAll(entry => entry != null &&
                    string.Equals((entry.Label ?? string.Empty).Trim(), "Log Pole 4 M", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(entry.PrefabName, "wood_pole_log_4", StringComparison.OrdinalIgnoreCase));
            }

            // Sorting and duplicate removal come last, so they work on the final labels.
            SortAndDedupeBuildCatalog(entries);
            return entries.ToArray();
        }

        /// <summary>
        /// Needs a ZNetScene instance and returns unchanged without one. For each entry with a
        /// prefab name, it looks up the prefab, treating a throwing lookup as not found. It finds a
        /// Piece on the root or on any child, inactive ones included. When GetRuntimePieceLabel
        /// gives a non-empty label, it replaces the entry with a new one that keeps the prefab
        /// name; otherwise the original label stays.
        /// </summary>
        private static void ApplyCanonicalBuildCatalogLabels(List<BuildCatalogEntry> entries)
        {
            if (entries == null || ZNetScene.instance == null)
            {
                return;
            }

            for (int i = 0; i < entries.Count; i++)
            {
                BuildCatalogEntry entry = entries[i];
                if (entry == null || string.IsNullOrEmpty(entry.PrefabName))
                {
                    continue;
                }

                GameObject prefab = null;
                try
                {
                    prefab = ZNetScene.instance.GetPrefab(entry.PrefabName);
                }
                catch
                {
                }

                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece == null && prefab != null)
                {
                    piece = prefab.GetComponentInChildren<Piece>(true);
                }
                if (piece == null)
                {
                    continue;
                }

                string label = GetRuntimePieceLabel(prefab, piece);
                if (!string.IsNullOrEmpty(label))
                {
                    entries[i] = new BuildCatalogEntry(label, entry.PrefabName);
                }
            }
        }

        #endregion
    }
}
