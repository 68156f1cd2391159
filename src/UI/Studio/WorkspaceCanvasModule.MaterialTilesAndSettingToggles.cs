/*
 * Builds the clickable tiles of the material browser grid, fills their preview thumbnails from a
 * static cache shared across instances, and holds the handlers that flip or adjust editor settings
 * and mirror them into labels and sliders. AddMaterialTile places one tile by its index and
 * registers its button and key in parallel lists. It then either shows a cached preview at once or
 * queues a PrefabPreviewBinding. RefreshPrefabPreviews works through that queue with a cursor over
 * successive calls and stores each result in _prefabPreviewUiCache. Each setting handler changes a
 * field or a StudioSelectionHover value, then calls a Refresh method that rewrites every bound
 * text and slider, raising an _updating flag around slider writes.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ValheimAxiom.Studio.Selection;

namespace ValheimAxiom.UI.Studio
{
    public sealed partial class WorkspaceCanvasModule
    {
        /// <summary>
        /// Places a tile by grid position, with column = index % columns and row = index / columns.
        /// For example, with 4 columns, index 6 gives column 2 and row 1, so x = 18 + 2 * 134 = 286
        /// and y = 6 + 1 * 108 = 114. In fullscreen with a 700 px viewport, the 526 px grid is
        /// centred instead, so x = 87 + 268 = 355.
        /// </summary>
        private void AddMaterialTile(Transform body, string label, string prefabName, int index)
        {
            var tileWidth = 124f;
            var tileHeight = 100f;
            var gap = 10f;
            var columns = GetMaterialTileColumns(tileWidth, gap);
            // Total grid width is the tile widths plus one gap between each pair of columns, so 4
            // columns give 4 * 124 + 3 * 10 = 526.
            var contentWidth = columns * tileWidth + Mathf.Max(0, columns - 1) * gap;
            // A missing viewport rect counts as width 0, which keeps the centring branch below
            // from ever being taken.
            var viewportWidth = _materialScrollViewportRect != null ? _materialScrollViewportRect.rect.width : 0f;
            // Centring applies only in fullscreen and only when the viewport is wider than the
            // grid; otherwise tiles start at a fixed 18 px left margin.
            var x = viewportWidth > contentWidth && _browserFullscreen
                ? (viewportWidth - contentWidth) * 0.5f + (index % columns) * (tileWidth + gap)
                : 18f + (index % columns) * (tileWidth + gap);
            var y = 6f + (index / columns) * (tileHeight + 8f);
            var tileKey = BuildSelectionKey(prefabName, label);
            // Which stored selection the tile is compared against depends on the current browser
            // mode; the comparison ignores case.
            var activeTileKey = _materialBrowserMode == MaterialBrowserMode.Vegetation
                ? _selectedVegetationKey
                : _selectedBuildKey;
            var selected = !string.IsNullOrEmpty(activeTileKey) && string.Equals(activeTileKey, tileKey, StringComparison.OrdinalIgnoreCase);
            // While the vegetation brush is on, highlighting follows membership in the brush
            // species set, keyed by the raw prefab name. This overrides the key comparison and
            // lets several tiles show as selected at once.
            if (_materialBrowserMode == MaterialBrowserMode.Vegetation
                && StudioSelectionHover.VegetationBrushEnabled)
            {
                selected = StudioSelectionHover.VegetationBrushSpecies.Contains(prefabName);
            }
            var tile = StudioUIFactory.CreateRect(
                "MaterialTile_" + index,
                body,
                selected ? StudioBlueSoft : StudioTile);
            StudioUIFactory.SetTopLeft(
                tile.GetComponent<RectTransform>(),
                x,
                y,
                tileWidth,
                tileHeight);

            // The button is an invisible overlay stretched over the whole tile, so the whole tile
            // is clickable.
            var tileButton = StudioUIFactory.CreateButton(
                "MaterialButton_" + index,
                tile.transform,
                string.Empty,
                10,
                new Color(0f, 0f, 0f, 0f),
                StudioPalette.Text);
            // Navigation is off so keyboard or gamepad focus does not move onto tiles. With no
            // target graphic and every state colour clear, the tile's own selection colour stays
            // the only visible background.
            tileButton.navigation = new Navigation { mode = Navigation.Mode.None };
            tileButton.targetGraphic = null;
            var transparentColors = tileButton.colors;
            transparentColors.normalColor = Color.clear;
            transparentColors.highlightedColor = Color.clear;
            transparentColors.pressedColor = Color.clear;
            transparentColors.selectedColor = Color.clear;
            transparentColors.disabledColor = Color.clear;
            tileButton.colors = transparentColors;
            StudioUIFactory.Stretch(tileButton.GetComponent<RectTransform>(), 0f, 0f, 0f, 0f);
            // Copies are taken for the click handler.
            string capturedPrefab = prefabName;
            string capturedLabel = label;
            // The browser mode is read again when the click happens, so a tile routes to
            // vegetation or build selection by the mode at that moment, not the mode it was built
            // in.
            tileButton.onClick.AddListener(() =>
            {
                CapturePrefabShortcut(
                    capturedPrefab,
                    capturedLabel,
                    _materialBrowserMode == MaterialBrowserMode.Vegetation);
                if (_materialBrowserMode == MaterialBrowserMode.Vegetation)
                {
                    SelectVegetationMaterial(capturedPrefab, capturedLabel);
                }
                else
                {
                    SelectBuildMaterial(capturedPrefab, capturedLabel);
                }
            });
            // Button and key are appended together, so the same position in _buildTileButtons and
            // _buildTileKeys always refers to the same tile.
            _buildTileButtons.Add(tileButton);
            _buildTileKeys.Add(tileKey);
            // The relay goes on both the tile and the button that covers it, since pointer events
            // can land on either.
            AttachBuildBrowserScrollRelay(tile);
            AttachBuildBrowserScrollRelay(tileButton.gameObject);

            var preview = StudioUIFactory.CreateRect(
                "Preview",
                tile.transform,
                selected ? StudioBlue : new Color(0.075f, 0.12f, 0.115f, 0.98f));
            // The preview is created after the button and is drawn above it. It must not catch
            // raycasts, or clicks on the thumbnail would never reach the button.
            var previewImage = preview.GetComponent<Image>();
            if (previewImage != null)
            {
                previewImage.raycastTarget = false;
            }

            StudioUIFactory.SetTopLeft(
                preview.GetComponent<RectTransform>(),
                5f,
                5f,
                tileWidth - 10f,
                tileHeight - 42f);

            // A RawImage is used because sprite previews point into a larger texture and need a
            // uvRect sub-region.
            var iconGo = new GameObject("PreviewImage", typeof(RectTransform), typeof(RawImage));
            iconGo.transform.SetParent(preview.transform, false);
            StudioUIFactory.Stretch(iconGo.GetComponent<RectTransform>(), 2f, 2f, 2f, 2f);

            var rawImage = iconGo.GetComponent<RawImage>();
            rawImage.color = Color.white;
            rawImage.raycastTarget = false;

            // The text thumbnail is the fallback that stays visible whenever no preview texture is
            // available.
            var display = StudioUIFactory.CreateText(
                "PreviewText",
                preview.transform,
                GetMaterialThumbLabel(label),
                _browserFullscreen ? 15 : 12,
                StudioPalette.Text,
                TextAnchor.MiddleCenter);
            display.fontStyle = FontStyle.Bold;
            display.raycastTarget = false;
            display.horizontalOverflow = HorizontalWrapMode.Wrap;
            display.verticalOverflow = VerticalWrapMode.Truncate;
            StudioUIFactory.Stretch(
                display.rectTransform,
                2f,
                0f,
                2f,
                0f);

            // On a cache miss, the tile starts with the text fallback and is queued, so
            // RefreshPrefabPreviews can fill it in later without blocking the tile build.
            if (!ApplyCachedPrefabPreview(rawImage, display, prefabName, label))
            {
                rawImage.gameObject.SetActive(false);
                display.gameObject.SetActive(true);
                _prefabPreviewBindings.Add(
                    new PrefabPreviewBinding(rawImage, display, prefabName, label));
            }

            // The preview spans y 5 to 63 (height 100 - 42). The name sits below it, from y 65 to
            // 96, inside the 100 px tile.
            var nameText = StudioUIFactory.CreateText(
                "Name",
                tile.transform,
                label,
                _browserFullscreen ? 12 : 9,
                StudioPalette.Text,
                TextAnchor.UpperCenter);
            nameText.raycastTarget = false;
            nameText.horizontalOverflow = HorizontalWrapMode.Wrap;
            nameText.verticalOverflow = VerticalWrapMode.Truncate;
            nameText.lineSpacing = 0.9f;
            StudioUIFactory.SetTopLeft(
                nameText.rectTransform,
                5f,
                tileHeight - 35f,
                tileWidth - 10f,
                31f);
        }

        /// <summary>
        /// Loads queued previews in throttled batches, advancing _prefabPreviewLoadCursor across
        /// calls. force restarts from the first binding and skips the time throttle. Without force
        /// and with no pass pending, it checks at most every 3 s whether any binding still lacks a
        /// texture, and restarts only then. Vegetation mode resolves one binding per 0.12 s, so 50
        /// bindings take at least 6 s. Other modes resolve PrefabPreviewIconsPerFrame bindings
        /// every 0.03 s, or all at once when forced.
        /// </summary>
        private void RefreshPrefabPreviews(bool force)
        {
            if (_prefabPreviewBindings.Count == 0)
            {
                return;
            }

            if (force)
            {
                _prefabPreviewLoadCursor = 0;
                _prefabPreviewLoadPending = true;
            }

            if (!_prefabPreviewLoadPending)
            {
                if (Time.unscaledTime < _nextMissingPreviewRetry)
                {
                    return;
                }

                // The retry deadline is moved before scanning, so the scan runs at most once every
                // 3 s even when nothing is missing.
                _nextMissingPreviewRetry = Time.unscaledTime + 3f;
                var hasMissingPreview = false;
                foreach (var binding in _prefabPreviewBindings)
                {
                    // Bindings whose image has been destroyed do not count as missing, so they
                    // never trigger a retry on their own.
                    if (binding.Image != null && binding.Image.texture == null)
                    {
                        hasMissingPreview = true;
                        break;
                    }
                }

                if (!hasMissingPreview)
                {
                    return;
                }

                _prefabPreviewLoadCursor = 0;
                _prefabPreviewLoadPending = true;
            }

            var vegetationMode = _materialBrowserMode == MaterialBrowserMode.Vegetation;
            var interval = vegetationMode ? 0.12f : 0.03f;
            if (!force && Time.unscaledTime - _lastPrefabPreviewRefreshTime < interval)
            {
                return;
            }

            _lastPrefabPreviewRefreshTime = Time.unscaledTime;
            // A forced pass outside vegetation mode resolves every binding in one call; vegetation
            // mode always resolves just one.
            var iconsPerPass = force && !vegetationMode
                ? _prefabPreviewBindings.Count
                : (vegetationMode ? 1 : PrefabPreviewIconsPerFrame);
            for (var i = 0; i < iconsPerPass && _prefabPreviewLoadCursor < _prefabPreviewBindings.Count; i++)
            {
                ApplyPrefabPreviewBinding(_prefabPreviewBindings[_prefabPreviewLoadCursor]);
                _prefabPreviewLoadCursor++;
            }

            // Once the cursor passes the end, the pass is finished and only the timed
            // missing-preview scan can start another.
            if (_prefabPreviewLoadCursor >= _prefabPreviewBindings.Count)
            {
                _prefabPreviewLoadPending = false;
            }
        }

        /// <summary>
        /// Resolves one binding. It tries the cache first, then the prefab sprite, then the nature
        /// sprite, then a generated nature texture. Sprites bring their own uv sub-rect; the
        /// generated texture uses the full 0..1 rect. A null texture is not cached, so the binding
        /// shows its text fallback and a later retry pass tries again.
        /// </summary>
        private void ApplyPrefabPreviewBinding(PrefabPreviewBinding binding)
        {
            if (binding == null || binding.Image == null)
            {
                return;
            }

            if (TryGetPrefabPreviewCache(binding.PrefabName, binding.Label, out var cached))
            {
                ApplyPreviewCacheToBinding(binding, cached);
                return;
            }

            Texture texture = null;
            var uvRect = new Rect(0f, 0f, 1f, 1f);
            var sprite = StudioSelectionHover.GetPrefabPreviewSprite(binding.PrefabName);
            if (sprite == null)
            {
                sprite = StudioSelectionHover.GetNaturePreviewSprite(binding.PrefabName);
            }

            if (sprite != null && sprite.texture != null)
            {
                texture = sprite.texture;
                uvRect = GetSpriteUvRect(sprite);
            }
            else
            {
                var naturePreview = StudioSelectionHover.GetOrCreateNaturePreviewTexture(binding.PrefabName);
                if (naturePreview != null)
                {
                    texture = naturePreview;
                }
            }

            cached = new PrefabPreviewCacheEntry(texture, uvRect);
            StorePrefabPreviewCache(binding.PrefabName, binding.Label, cached);
            ApplyPreviewCacheToBinding(binding, cached);
        }

        /// <summary>
        /// Returns true when the image could be filled right away. A cache hit always has a
        /// texture, because entries with null textures are never stored. Vegetation mode also tries
        /// the nature sprite directly and caches it. Any other miss returns false, and the caller
        /// then queues the tile.
        /// </summary>
        private bool ApplyCachedPrefabPreview(RawImage image, Text fallback, string prefabName, string label)
        {
            if (image == null)
            {
                return false;
            }

            if (TryGetPrefabPreviewCache(prefabName, label, out var cached))
            {
                image.texture = cached.Texture;
                image.uvRect = cached.UvRect;
                image.gameObject.SetActive(cached.Texture != null);
                if (fallback != null)
                {
                    fallback.gameObject.SetActive(cached.Texture == null);
                }
                return true;
            }

            if (_materialBrowserMode == MaterialBrowserMode.Vegetation)
            {
                var natureSprite = StudioSelectionHover.GetNaturePreviewSprite(prefabName);
                if (natureSprite != null && natureSprite.texture != null)
                {
                    var uv = GetSpriteUvRect(natureSprite);
                    image.texture = natureSprite.texture;
                    image.uvRect = uv;
                    image.gameObject.SetActive(true);
                    if (fallback != null)
                    {
                        fallback.gameObject.SetActive(false);
                    }

                    StorePrefabPreviewCache(
                        prefabName,
                        label,
                        new PrefabPreviewCacheEntry(natureSprite.texture, uv));
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Exactly one of the image and the text fallback is shown, depending on whether the entry
        /// holds a texture.
        /// </summary>
        private static void ApplyPreviewCacheToBinding(
            PrefabPreviewBinding binding,
            PrefabPreviewCacheEntry cached)
        {
            if (binding == null || binding.Image == null || cached == null)
            {
                return;
            }

            binding.Image.texture = cached.Texture;
            binding.Image.uvRect = cached.UvRect;
            binding.Image.gameObject.SetActive(cached.Texture != null);
            if (binding.Fallback != null)
            {
                binding.Fallback.gameObject.SetActive(cached.Texture == null);
            }
        }

        /// <summary>
        /// Looks up the cleaned prefab name first. The label is used as the key only when the
        /// prefab name is null or empty, so two tiles with the same label but different prefabs
        /// never share an entry.
        /// </summary>
        private static bool TryGetPrefabPreviewCache(string prefabName, string label, out PrefabPreviewCacheEntry cached)
        {
            cached = null;
            var key = BuildPrefabPreviewCacheKey(prefabName);
            if (!string.IsNullOrEmpty(key) && _prefabPreviewUiCache.TryGetValue(key, out cached))
            {
                return true;
            }

            // When a prefab name exists, this produces an empty key and the second lookup is
            // skipped.
            key = string.IsNullOrEmpty(prefabName) ? BuildPrefabPreviewCacheKey(label) : string.Empty;
            if (!string.IsNullOrEmpty(key) && _prefabPreviewUiCache.TryGetValue(key, out cached))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the same key rules as TryGetPrefabPreviewCache, so a stored entry is found again
        /// under the same inputs. Entries without a texture are dropped, which keeps misses
        /// retryable.
        /// </summary>
        private static void StorePrefabPreviewCache(string prefabName, string label, PrefabPreviewCacheEntry cached)
        {
            if (cached == null || cached.Texture == null)
            {
                return;
            }

            var key = BuildPrefabPreviewCacheKey(prefabName);
            if (!string.IsNullOrEmpty(key))
            {
                _prefabPreviewUiCache[key] = cached;
            }

            key = string.IsNullOrEmpty(prefabName) ? BuildPrefabPreviewCacheKey(label) : string.Empty;
            if (!string.IsNullOrEmpty(key))
            {
                _prefabPreviewUiCache[key] = cached;
            }
        }

        /// <summary>
        /// Null or empty input yields an empty key, which every caller treats as "no key".
        /// </summary>
        private static string BuildPrefabPreviewCacheKey(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return CleanPieceDisplayName(value).Trim();
        }

        /// <summary>
        /// Converts the sprite's pixel rectangle inside its texture into the normalised rect that
        /// RawImage.uvRect expects. For example, a 64x64 sprite at (64, 0) in a 256x128 texture
        /// gives (0.25, 0, 0.25, 0.5). Missing sprites and zero-sized textures fall back to the
        /// full rect instead of dividing by zero.
        /// </summary>
        private static Rect GetSpriteUvRect(Sprite sprite)
        {
            if (sprite == null || sprite.texture == null)
            {
                return new Rect(0f, 0f, 1f, 1f);
            }

            var rect = sprite.textureRect;
            var spriteTexture = sprite.texture;
            if (spriteTexture == null || spriteTexture.width <= 0 || spriteTexture.height <= 0)
            {
                return new Rect(0f, 0f, 1f, 1f);
            }

            return new Rect(
                rect.x / spriteTexture.width,
                rect.y / spriteTexture.height,
                rect.width / spriteTexture.width,
                rect.height / spriteTexture.height);
        }

        /// <summary>
        /// The first keyword found wins, in the order checked. So "Roof corner" gives ROOF, because
        /// Roof is tested before Corner, and "Wall door" gives DOOR. Labels with none of the
        /// keywords, or empty labels, give PIECE.
        /// </summary>
        private static string GetMaterialThumbLabel(string label)
        {
            if (string.IsNullOrEmpty(label))
            {
                return "PIECE";
            }

            if (label.IndexOf("Door", StringComparison.OrdinalIgnoreCase) >= 0) return "DOOR";
            if (label.IndexOf("Gate", StringComparison.OrdinalIgnoreCase) >= 0) return "GATE";
            if (label.IndexOf("Stair", StringComparison.OrdinalIgnoreCase) >= 0) return "STAIR";
            if (label.IndexOf("Roof", StringComparison.OrdinalIgnoreCase) >= 0) return "ROOF";
            if (label.IndexOf("Corner", StringComparison.OrdinalIgnoreCase) >= 0) return "CORNER";
            if (label.IndexOf("Beam", StringComparison.OrdinalIgnoreCase) >= 0) return "BEAM";
            if (label.IndexOf("Pole", StringComparison.OrdinalIgnoreCase) >= 0) return "POLE";
            if (label.IndexOf("Floor", StringComparison.OrdinalIgnoreCase) >= 0) return "FLOOR";
            if (label.IndexOf("Wall", StringComparison.OrdinalIgnoreCase) >= 0) return "WALL";
            return "PIECE";
        }

        /// <summary>
        /// Picks a single-character glyph by the same kind of first-match keyword test. Door and
        /// Gate share a glyph, as do Roof and Corner, and Beam and Pole. Empty labels share the
        /// Floor glyph.
        /// </summary>
        private static string GetMaterialIcon(string label)
        {
            if (string.IsNullOrEmpty(label))
            {
                return "▦";
            }

            if (label.IndexOf("Door", StringComparison.OrdinalIgnoreCase) >= 0 ||
                label.IndexOf("Gate", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "▥";
            }

            if (label.IndexOf("Stair", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "▰";
            }

            if (label.IndexOf("Roof", StringComparison.OrdinalIgnoreCase) >= 0 ||
                label.IndexOf("Corner", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "⌂";
            }

            if (label.IndexOf("Beam", StringComparison.OrdinalIgnoreCase) >= 0 ||
                label.IndexOf("Pole", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "●";
            }

            if (label.IndexOf("Floor", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "▦";
            }

            return "▤";
        }

        /// <summary>
        /// An existing relay component is reused and retargeted, so repeated calls never stack
        /// relays on one object. Nothing is attached while the blueprint scroll rect does not
        /// exist.
        /// </summary>
        private void AttachBlueprintLibraryScrollRelay(GameObject target)
        {
            if (target == null || _blueprintLibraryScrollRect == null)
            {
                return;
            }

            var relay = target.GetComponent<StudioBuildBrowserScrollRelay>();
            if (relay == null)
            {
                relay = target.AddComponent<StudioBuildBrowserScrollRelay>();
            }

            relay.Target = _blueprintLibraryScrollRect;
            relay.RowPixels = 92f;
        }

        /// <summary>
        /// Same reuse pattern as the blueprint relay, with 64 px per row. Target is set to whatever
        /// _inspectorScrollRect holds at call time.
        /// </summary>
        private void AttachInspectorScrollRelay(GameObject target)
        {
            if (target == null) return;
            var relay = target.GetComponent<StudioInspectorScrollRelay>();
            if (relay == null) relay = target.AddComponent<StudioInspectorScrollRelay>();
            relay.Target = _inspectorScrollRect;
            relay.RowPixels = 64f;
        }

        /// <summary>
        /// Each panel toggle passes the negated current flag to SetPanelVisible with the panel's
        /// name; the flag is not changed here.
        /// </summary>
        private void ToggleTools()
        {
            SetPanelVisible("Tools", !_showTools);
        }

        private void ToggleInspector()
        {
            SetPanelVisible("Inspector", !_showInspector);
        }

        private void ToggleOverview()
        {
            SetPanelVisible("Overview", !_showOverview);
        }

        private void ToggleBrowser()
        {
            SetPanelVisible("MaterialBrowser", !_showBrowser);
        }

        /// <summary>
        /// Switching off hides the labels already on screen at once. Switching on only changes the
        /// flag.
        /// </summary>
        private void ToggleSelectionNumberLabels()
        {
            _selectionNumberLabelsVisible = !_selectionNumberLabelsVisible;
            if (!_selectionNumberLabelsVisible)
            {
                HideSelectionNumberLabels();
            }

            RefreshSelectionNumbersToggleText();
            SetStatus(_selectionNumberLabelsVisible ? "Select: Zahlen/Kästchen bei Auswahl eingeschaltet." : "Select: Zahlen/Kästchen bei Auswahl ausgeschaltet.");
        }

        private void RefreshSelectionNumbersToggleText()
        {
            if (_selectSelectionNumbersToggleText != null)
            {
                _selectSelectionNumbersToggleText.text = _selectionNumberLabelsVisible ? "Auswahl-Zahlen: AN" : "Auswahl-Zahlen: AUS";
            }
        }

        /// <summary>
        /// The setting lives in StudioSelectionHover, so the label refresh and the status message
        /// read it back from there after flipping.
        /// </summary>
        private void ToggleDragSelectionThroughDepth()
        {
            StudioSelectionHover.DragSelectThroughObjects = !StudioSelectionHover.DragSelectThroughObjects;
            RefreshDragSelectionThroughDepthToggleText();
            SetStatus(StudioSelectionHover.DragSelectThroughObjects
                ? "Select: Tiefen-Auswahl AN. Z gedrückt halten oder Toggle: Drag wählt auch Objekte hinter der Fassade (Reichweite = Select-Menü)."
                : "Select: Tiefen-Auswahl AUS. Z gedrückt halten wählt auch dahinter. Ohne Z: nur sichtbare Objekte im Rechteck.");
        }

        private void RefreshDragSelectionThroughDepthToggleText()
        {
            if (_selectThroughDepthToggleText != null)
            {
                _selectThroughDepthToggleText.text = StudioSelectionHover.DragSelectThroughObjects
                    ? "☑ Tiefen-Auswahl (Z): AN"
                    : "☐ Tiefen-Auswahl (Z): AUS";
            }
        }

        /// <summary>
        /// The same text goes to both the select panel and the blueprint panel, whichever of them
        /// exists.
        /// </summary>
        private void ToggleConnectedSnapSelection()
        {
            StudioSelectionHover.SetConnectedSnapSelectionEnabled(!StudioSelectionHover.ConnectedSnapSelectionEnabled);
            RefreshConnectedSnapSelectionToggleText();
            SetStatus(StudioSelectionHover.ConnectedSnapSelectionEnabled
                ? "Snap-Verbund AN: Klick auf ein Bauteil waehlt alle per Snappunkt verbundenen Bauteile rekursiv aus."
                : "Snap-Verbund AUS: Klickauswahl bleibt normal.");
        }

        private void RefreshConnectedSnapSelectionToggleText()
        {
            var text = StudioSelectionHover.ConnectedSnapSelectionEnabled ? "Snap-Verbund: AN" : "Snap-Verbund: AUS";
            if (_selectConnectedSnapToggleText != null)
            {
                _selectConnectedSnapToggleText.text = text;
            }

            if (_blueprintConnectedSnapToggleText != null)
            {
                _blueprintConnectedSnapToggleText.text = text;
            }
        }

        /// <summary>
        /// The status message includes the current polygon point count, read after the toggle.
        /// </summary>
        private void ToggleFourPointSelectionMode()
        {
            StudioSelectionHover.ToggleFourPointSelectionMode();
            RefreshFourPointSelectionToggleText();
            SetStatus(StudioSelectionHover.FourPointSelectionMode
                ? "Select: Punkt-Selektion AN. " + StudioSelectionHover.PolygonSelectionPointCount + " Snappunkte definieren das Auswahl-Polygon."
                : "Select: Punkt-Selektion AUS.");
        }

        /// <summary>
        /// The status wording depends on whether a point was actually removed.
        /// </summary>
        private void DeleteLastFourPointSelectionPoint()
        {
            var deleted = StudioSelectionHover.DeleteLastFourPointSelectionPoint();
            SetStatus(deleted ? "Select: letzter Polygon-Snappunkt gelöscht." : "Select: kein Polygon-Snappunkt gesetzt.");
        }

        private void RefreshFourPointSelectionToggleText()
        {
            if (_selectFourPointToggleText != null)
            {
                var count = StudioSelectionHover.PolygonSelectionPointCount;
                _selectFourPointToggleText.text = StudioSelectionHover.FourPointSelectionMode
                    ? "☑ Punkt-Selektion (" + count + "): AN"
                    : "☐ Punkt-Selektion (" + count + "): AUS";
            }
        }

        /// <summary>
        /// Slider input arrives as a float; it is rounded, then clamped to 4..30. So 12.6 becomes
        /// 13, and 3.4 becomes 3 and then 4. The toggle text is refreshed too, because it shows the
        /// count.
        /// </summary>
        private void SetPolygonSelectionPointCount(float count)
        {
            _polygonSelectionPointCount = Mathf.Clamp(Mathf.RoundToInt(count), 4, 30);
            StudioSelectionHover.SetPolygonSelectionPointCount(_polygonSelectionPointCount);
            RefreshPolygonSelectionPointCountText();
            RefreshFourPointSelectionToggleText();
            SetStatus("Select: Polygon hat " + _polygonSelectionPointCount + " Punkte.");
        }

        /// <summary>
        /// The flag is held while the slider value is written, so a value-changed handler can tell
        /// this programmatic update apart from user input. finally clears the flag even if a write
        /// throws.
        /// </summary>
        private void RefreshPolygonSelectionPointCountText()
        {
            _updatingPolygonPointCountSliders = true;
            try
            {
                if (_selectPolygonPointCountValueText != null)
                {
                    _selectPolygonPointCountValueText.text = _polygonSelectionPointCount.ToString();
                }

                if (_selectPolygonPointCountSlider != null)
                {
                    _selectPolygonPointCountSlider.value = _polygonSelectionPointCount;
                }
            }
            finally
            {
                _updatingPolygonPointCountSliders = false;
            }
        }

        /// <summary>
        /// The renderer fallback cache is invalidated, so results gathered under the previous
        /// setting are not reused.
        /// </summary>
        private void ToggleWorldObjectSelection()
        {
            _allowWorldObjectSelection = !_allowWorldObjectSelection;
            StudioSelectionHover.InvalidateRendererFallbackCache();
            RefreshWorldSelectionToggleText();
        }

        private void RefreshWorldSelectionToggleText()
        {
            var text = _allowWorldObjectSelection ? "Weltobjekte: AN" : "Weltobjekte: AUS (nur Bauteile)";
            if (_worldSelectionToggleText != null)
            {
                _worldSelectionToggleText.text = text;
            }

            if (_selectWorldSelectionToggleText != null)
            {
                _selectWorldSelectionToggleText.text = text;
            }
        }

        /// <summary>
        /// Steps through QuickSaveIntervalsMinutes with wrap-around. C# % keeps the sign, so with 9
        /// entries, index 0 plus -1 gives -1, which is corrected to 8; index 8 plus 1 gives 0.
        /// </summary>
        private void AdjustEditorQuickSaveInterval(int delta)
        {
            if (QuickSaveIntervalsMinutes.Length <= 0)
            {
                return;
            }

            _quickSaveIntervalIndex = (_quickSaveIntervalIndex + delta) % QuickSaveIntervalsMinutes.Length;
            if (_quickSaveIntervalIndex < 0)
            {
                _quickSaveIntervalIndex += QuickSaveIntervalsMinutes.Length;
            }

            RefreshEditorQuickSaveText();
            SetStatus("Editor-Quicksave: alle " + FormatEditorQuickSaveInterval(EditorQuickSaveIntervalMinutes) + ".");
        }

        private void RefreshEditorQuickSaveText()
        {
            var intervalText = FormatEditorQuickSaveInterval(EditorQuickSaveIntervalMinutes);
            if (_editorQuickSaveValueText != null)
            {
                _editorQuickSaveValueText.text = "Alle " + intervalText;
            }

            if (_editorQuickSaveNextText != null)
            {
                _editorQuickSaveNextText.text = "Editor speichert automatisch alle " + intervalText + ". Optionen: 1, 5, 10, 15, 20, 25, 30 min, 1 h, 2 h.";
            }
        }

        private void AdjustSelectionRange(float delta)
        {
            SetSelectionRangeMeters(_selectionRangeMeters + delta);
        }

        /// <summary>
        /// Rounds to whole metres and clamps to 1..1000, so 0.4 becomes 0 and then 1. The value is
        /// stored locally and pushed to StudioSelectionHover before the texts refresh.
        /// </summary>
        private void SetSelectionRangeMeters(float meters)
        {
            _selectionRangeMeters = Mathf.Clamp(Mathf.Round(meters), 1f, 1000f);
            StudioSelectionHover.SetSelectionRangeMeters(_selectionRangeMeters);
            RefreshSelectionRangeText();
        }

        private void RefreshSelectionRangeText()
        {
            var rounded = Mathf.Clamp(Mathf.RoundToInt(_selectionRangeMeters), 1, 1000);
            var text = rounded.ToString("0") + " m";
            if (_selectionRangeValueText != null)
            {
                _selectionRangeValueText.text = text;
            }

            if (_selectSelectionRangeValueText != null)
            {
                _selectSelectionRangeValueText.text = text;
            }

            // Both sliders are written under one flag, so neither one's change handler treats the
            // update as user input.
            _updatingSelectionRangeSliders = true;
            if (_selectionRangeSlider != null)
            {
                _selectionRangeSlider.value = rounded;
            }

            if (_selectSelectionRangeSlider != null)
            {
                _selectSelectionRangeSlider.value = rounded;
            }

            _updatingSelectionRangeSliders = false;
        }

        /// <summary>
        /// Adds the step to the limit currently held by StudioSelectionHover.
        /// </summary>
        private void AdjustUndoHistoryLimit(int delta)
        {
            SetUndoHistoryLimit(StudioSelectionHover.UndoHistoryLimit + delta);
        }

        /// <summary>
        /// The rounded value is passed on as is.
        /// </summary>
        private void SetUndoHistoryLimit(float value)
        {
            StudioSelectionHover.SetUndoHistoryLimit(Mathf.RoundToInt(value));
            RefreshUndoHistoryText();
        }

        /// <summary>
        /// The label and slider are clamped to 1..100 whatever limit StudioSelectionHover holds.
        /// </summary>
        private void RefreshUndoHistoryText()
        {
            var limit = Mathf.Clamp(StudioSelectionHover.UndoHistoryLimit, 1, 100);
            if (_undoHistoryValueText != null)
            {
                _undoHistoryValueText.text = limit.ToString("0") + " / 100";
            }

            if (_undoHistorySlider != null)
            {
                _updatingUndoHistorySlider = true;
                _undoHistorySlider.value = limit;
                _updatingUndoHistorySlider = false;
            }
        }

        /// <summary>
        /// The percent is clamped to 1..100, so the stored multiplier ranges from 0.01 to 1.0. The
        /// screenshot-mode text is refreshed only while that mode is active.
        /// </summary>
        private void SetZoomMultiplierPercent(int percent)
        {
            percent = Mathf.Clamp(percent, 1, 100);
            _cameraZoomMultiplier = percent / 100f;
            RefreshZoomText();
            if (_screenshotModeActive)
            {
                RefreshScreenshotZoomText();
            }
        }

        /// <summary>
        /// Turns the stored multiplier back into a whole percent within the same 1..100 range
        /// before showing it.
        /// </summary>
        private void RefreshZoomText()
        {
            var percent = Mathf.Clamp(Mathf.RoundToInt(_cameraZoomMultiplier * 100f), 1, 100);
            if (_zoomValueText != null)
            {
                _zoomValueText.text = percent.ToString("0") + "%";
            }

            if (_zoomSlider != null)
            {
                _updatingZoomSlider = true;
                _zoomSlider.value = percent;
                _updatingZoomSlider = false;
            }
        }

        /// <summary>
        /// The percent is clamped to 10..800, so the multiplier ranges from 0.1 to 8.0. For
        /// example, 250 is stored as 2.5.
        /// </summary>
        private void SetCameraMoveSpeedPercent(int percent)
        {
            percent = Mathf.Clamp(percent, 10, 800);
            _cameraMoveSpeedMultiplier = percent / 100f;
            RefreshCameraMoveSpeedText();
            if (_screenshotModeActive)
            {
                RefreshScreenshotMoveSpeedText();
            }
        }

        /// <summary>
        /// Pan speed has its own 1..100 range, and it has no screenshot-mode text to refresh.
        /// </summary>
        private void SetCameraPanSpeedPercent(int percent)
        {
            percent = Mathf.Clamp(percent, 1, 100);
            _cameraPanSpeedMultiplier = percent / 100f;
            RefreshCameraPanSpeedText();
        }

        /// <summary>
        /// Re-clamps to 10..800 so the label and slider match the range that
        /// SetCameraMoveSpeedPercent allows.
        /// </summary>
        private void RefreshCameraMoveSpeedText()
        {
            var percent = Mathf.Clamp(Mathf.RoundToInt(_cameraMoveSpeedMultiplier * 100f), 10, 800);
            if (_cameraMoveSpeedValueText != null)
            {
                _cameraMoveSpeedValueText.text = percent.ToString("0") + "%";
            }

            if (_cameraMoveSpeedSlider != null)
            {
                _updatingCameraMoveSpeedSlider = true;
                _cameraMoveSpeedSlider.value = percent;
                _updatingCameraMoveSpeedSlider = false;
            }
        }
    }
}
