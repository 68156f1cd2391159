/*
 * Handles the studio's dock sizing, the extrude tool panel and the wood (Holz) subcategory filter
 * in the build browser. Dragging the right dock's edge changes the stored width;
 * RelayoutDockPanelTree then walks the dock's top-left-anchored rects and stretches or shifts them
 * by matching known margin patterns against the previous reference width. The extrude panel is
 * built once and reads and writes per-direction step counts kept as statics on
 * StudioSelectionHover; RefreshExtrudeSettingsText pushes those counts back into the labels and
 * sliders after every change. The Holz tabs and context submenu share _activeHolzSubcategory,
 * which also drives which catalog entries FilterBuildCatalogByHolzSubcategory lets through.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimAxiom.Studio.Selection;

namespace ValheimAxiom.UI.Studio
{
    public sealed partial class WorkspaceCanvasModule
    {
        public void AdjustRightDockWidth(float deltaX)
        {
            // The old width is kept so a drag that the clamp turns into a no-op can be detected
            // below.
            float startWidth = _rightDockWidth;
            // The delta is subtracted, so a negative deltaX (leftward drag) widens the right dock.
            // For example, 300 with deltaX -20 becomes 320, unless that leaves the min/max range.
            _rightDockWidth = Mathf.Clamp(_rightDockWidth - deltaX, RightDockMinWidth, RightDockMaxWidth);
            // Changes under half a pixel skip the relayout, which happens when the dock is already
            // at its limit.
            if (Mathf.Abs(_rightDockWidth - startWidth) < 0.5f)
                return;

            // Content is resized from the width it was last laid out for, not from startWidth.
            RelayoutRightDockContent(_rightDockLayoutReferenceWidth, _rightDockWidth);
            // Updated only after the relayout, so the next call compares against the width the
            // child rects now match. Swapping these two lines would make the relayout see no
            // change.
            _rightDockLayoutReferenceWidth = _rightDockWidth;
            ApplyLayout();
            SetStatus("Inspector: " + Mathf.RoundToInt(_rightDockWidth) + " px breit. Rand ziehen zum Skalieren.");
        }
        /// <summary>
        /// Adds an 8 px wide, full-height strip on the chosen inner edge of a dock and attaches a
        /// StudioDockResizeHandle that knows this module and the edge. A null dock is ignored.
        /// </summary>
        private void AddDockSideResizeHandle(GameObject dock, StudioDockResizeEdge edge)
        {
            if (dock == null)
                return;

            // The object name contains "Resize", which RelayoutDockPanelTree uses to leave the
            // handle's own anchoring alone.
            GameObject handle = StudioUIFactory.CreateRect(edge == StudioDockResizeEdge.Right ? "DockResizeRight" : "DockResizeLeft", dock.transform, StudioPalette.Panel);
            RectTransform handleRect = handle.GetComponent<RectTransform>();
            if (edge == StudioDockResizeEdge.Right)
            {
                // Anchored to the right edge at full height. The negative offsetMin.x pulls the
                // left side 8 px inward.
                handleRect.anchorMin = new Vector2(1f, 0f);
                handleRect.anchorMax = new Vector2(1f, 1f);
                handleRect.pivot = new Vector2(1f, 0.5f);
                handleRect.offsetMin = new Vector2(-8f, 0f);
                handleRect.offsetMax = Vector2.zero;
            }
            else
            {
                // Mirror case: pinned to the left edge, 8 px wide toward the dock's interior.
                handleRect.anchorMin = new Vector2(0f, 0f);
                handleRect.anchorMax = new Vector2(0f, 1f);
                handleRect.pivot = new Vector2(0f, 0.5f);
                handleRect.offsetMin = Vector2.zero;
                handleRect.offsetMax = new Vector2(8f, 0f);
            }

            Image handleImage = handle.GetComponent<Image>();
            // The strip must be a raycast target so pointer events reach the resize component.
            if (handleImage != null)
                handleImage.raycastTarget = true;

            StudioDockResizeHandle resize = handle.AddComponent<StudioDockResizeHandle>();
            resize.Owner = this;
            resize.Edge = edge;
        }

        /// <summary>
        /// Left-dock counterpart of RelayoutRightDockContent; nothing happens until the left dock
        /// exists.
        /// </summary>
        private void RelayoutLeftDockContent(float oldRefWidth, float newRefWidth)
        {
            if (_leftDock != null)
                RelayoutDockPanelTree(_leftDock, oldRefWidth, newRefWidth);
        }

        private void RelayoutRightDockContent(float oldRefWidth, float newRefWidth)
        {
            if (_rightDock != null)
                RelayoutDockPanelTree(_rightDock, oldRefWidth, newRefWidth);
        }
        /// <summary>
        /// Adapts a dock's children after a width change from oldRefWidth to newRefWidth. It only
        /// handles rects anchored at the top-left corner and infers each one's intent from its x
        /// position and width. The first rule that matches wins, so the order of the checks
        /// matters. Rects that match no rule are left unchanged. Tolerances of 1 to 2.5 px absorb
        /// rounding from earlier relayouts.
        /// </summary>
        private static void RelayoutDockPanelTree(GameObject dockRoot, float oldRefWidth, float newRefWidth)
        {
            // Differences under half a pixel are treated as no change, which also makes repeated
            // calls with the same width cheap.
            if (dockRoot == null || Mathf.Abs(newRefWidth - oldRefWidth) < 0.5f)
                return;

            // The true argument includes inactive children, so hidden panels are resized too and
            // fit when shown later.
            RectTransform[] rects = dockRoot.GetComponentsInChildren<RectTransform>(true);
            for (int i = 0; i < rects.Length; i++)
            {
                RectTransform rect = rects[i];
                // The root itself and any resize handle are skipped; they are sized by their own
                // anchors.
                if (rect == null || rect.gameObject == dockRoot || rect.gameObject.name.IndexOf("Resize", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                // Rects stretched by anchors already follow the dock, so only fixed top-left rects
                // need manual resizing.
                if (rect.anchorMin != new Vector2(0f, 1f) || rect.anchorMax != new Vector2(0f, 1f))
                    continue;

                Vector2 position = rect.anchoredPosition;
                Vector2 size = rect.sizeDelta;
                // Full-width rows at x≈0 take the whole new width. For example, width 320 becomes
                // 360 when the dock grows from 320 to 360.
                if (position.x <= 1f && size.x >= oldRefWidth - 1f && size.x <= oldRefWidth + 1f)
                {
                    rect.sizeDelta = new Vector2(newRefWidth, size.y);
                    continue;
                }
                // Rows inset 18 px on both sides keep that margin: 284 (=320-36) becomes 324 at
                // 360. The extrude panel's LeftDockWidth - 36 rows fit this pattern.
                if (Mathf.Abs(position.x - 18f) < 1.5f && Mathf.Abs(size.x - (oldRefWidth - 36f)) < 2.5f)
                {
                    rect.sizeDelta = new Vector2(newRefWidth - 36f, size.y);
                    continue;
                }
                // Same idea for a 12 px inset on both sides (total 24).
                if (Mathf.Abs(position.x - 12f) < 1.5f && Mathf.Abs(size.x - (oldRefWidth - 24f)) < 2.5f)
                {
                    rect.sizeDelta = new Vector2(newRefWidth - 24f, size.y);
                    continue;
                }
                // Rows at x 12 sized by 28 keep that pad as their total margin.
                if (Mathf.Abs(position.x - 12f) < 1.5f && Mathf.Abs(size.x - (oldRefWidth - 28f)) < 2.5f)
                {
                    rect.sizeDelta = new Vector2(newRefWidth - 28f, size.y);
                    continue;
                }
                // Rows starting at x 104 that run to 14 px from the right edge (104 + 14 = 118),
                // i.e. a value column beside a label, keep both ends fixed.
                if (Mathf.Abs(position.x - 104f) < 1.5f && Mathf.Abs(size.x - (oldRefWidth - 118f)) < 2.5f)
                {
                    rect.sizeDelta = new Vector2(newRefWidth - 118f, size.y);
                    continue;
                }
                // Controls near the right edge: keep their inset distance to the dock's right edge.
                if (position.x >= 90f)
                {
                    // insetR is the gap between the control's right side and the old dock edge. A
                    // 22 px control at x 280 in a 320 dock has insetR 18 and moves to x 320 in a
                    // 360 dock.
                    float insetR = oldRefWidth - (position.x + size.x);
                    // Only gaps from slightly overlapping (-2) up to 96 px count as right-aligned.
                    // Controls farther from the edge fall through to the wide-control rule.
                    if (insetR >= -2f && insetR <= 96f)
                    {
                        rect.anchoredPosition = new Vector2(newRefWidth - insetR - size.x, position.y);
                        continue;
                    }
                }
                // Other wide controls (fills, wide sliders).
                if (size.x > oldRefWidth - 84f && size.x <= oldRefWidth + 1f)
                {
                    // The left-over margin is kept and the width follows the dock. A 250 px
                    // control in a 320 dock (margin 70) becomes 290 at 360, and never shrinks
                    // below 24 px.
                    float insetL = oldRefWidth - size.x;
                    rect.sizeDelta = new Vector2(Mathf.Max(24f, newRefWidth - insetL), size.y);
                }
            }
        }

        /// <summary>
        /// Builds the extrude context page under body once and leaves it hidden. Rows are placed
        /// top-down with a running y cursor, and the created texts, sliders and buttons are stored
        /// in per-direction arrays indexed 0..5 so RefreshExtrudeSettingsText can update them
        /// later.
        /// </summary>
        private void BuildExtrudeToolContext(Transform body)
        {
            _extrudeContextPanel = StudioUIFactory.CreateRect("ExtrudeToolContext", body, new Color(0f, 0f, 0f, 0f));
            // Zero insets make the transparent container fill the whole body.
            StudioUIFactory.Stretch(_extrudeContextPanel.GetComponent<RectTransform>(), 0f, 0f, 0f, 0f);
            Transform content = _extrudeContextPanel.transform;

            CreateContextBackButton(content, "ExtrudeBackToTools");
            // The apply button runs ApplyExtrudeFromUi, the same path the status text describes.
            AddToolButtonAt(content, "Extrude (E)", 58f, true).onClick.AddListener(ApplyExtrudeFromUi);

            const float sideInset = 18f;
            const float gap = 4f;
            // The minus and plus buttons are as wide as the side inset, 18 px each.
            const float minusWidth = sideInset;
            const float plusWidth = sideInset;

            GameObject panel = StudioUIFactory.CreateRect("ExtrudeSettingsPanel", content, new Color(0.012f, 0.017f, 0.024f, 0.78f));
            const float panelHeight = 648f;
            // The settings panel starts 106 px down, below the back and apply buttons, and spans
            // the full left dock width.
            StudioUIFactory.SetTopLeft(panel.GetComponent<RectTransform>(), 0f, 106f, LeftDockWidth, panelHeight);
            Transform panelRoot = panel.transform;
            float y = 8f;

            // Each section advances y by the row height plus a small gap, so inserting a row only
            // needs its own y += step.
            AddSection(panelRoot, "EXTRUDE", y); y += 28f;

            Text intro = StudioUIFactory.CreateText(
              "ExtrudeIntro", panelRoot,
              "Kopien entlang der Teil-Achsen (X/Y/Z). Der Schieber ist fuer wenige Schritte fein abgestimmt.",
              9, StudioPalette.MutedText, TextAnchor.UpperLeft);
            intro.horizontalOverflow = HorizontalWrapMode.Wrap;
            intro.verticalOverflow = VerticalWrapMode.Truncate;
            StudioUIFactory.SetTopLeft(intro.rectTransform, 18f, y, LeftDockWidth - 36f, 28f);
            y += 32f;

            StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText(
              "ExtrudeSizeLabel", panelRoot,
              "Teilgroesse (Schritt) X / Y / Z",
              10, StudioPalette.MutedText, TextAnchor.MiddleLeft).rectTransform, 18f, y, LeftDockWidth - 36f, 18f);
            y += 20f;
            // Size, preview count and active direction texts are kept in fields because their
            // content changes with the selection and the counts.
            _extrudeSizeValueText = StudioUIFactory.CreateText(
              "ExtrudeSizeValue", panelRoot,
              "-",
              10, StudioPalette.Text, TextAnchor.MiddleLeft);
            StudioUIFactory.SetTopLeft(_extrudeSizeValueText.rectTransform, 18f, y, LeftDockWidth - 36f, 18f);
            y += 22f;
            _extrudePreviewCountText = StudioUIFactory.CreateText(
              "ExtrudePreviewCount", panelRoot,
              "Vorschau: 0",
              10, StudioPalette.Text, TextAnchor.MiddleLeft);
            StudioUIFactory.SetTopLeft(_extrudePreviewCountText.rectTransform, 18f, y, LeftDockWidth - 36f, 18f);
            y += 22f;
            _extrudeActiveDirectionText = StudioUIFactory.CreateText(
              "ExtrudeActiveDirection", panelRoot,
              "Aktive Richtung: -",
              9, StudioPalette.MutedText, TextAnchor.UpperLeft);
            _extrudeActiveDirectionText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _extrudeActiveDirectionText.verticalOverflow = VerticalWrapMode.Truncate;
            StudioUIFactory.SetTopLeft(_extrudeActiveDirectionText.rectTransform, 18f, y, LeftDockWidth - 36f, 28f);
            y += 32f;

            string[] dirNames = { "+X rechts", "-X links", "+Y hoch", "-Y runter", "+Z vorne", "-Z hinten" };
            Color[] dirColors =
            {
              StudioPalette.AxisPositiveX,
              StudioPalette.AxisNegativeX,
              StudioPalette.AxisPositiveY,
              StudioPalette.AxisNegativeY,
              StudioPalette.AxisPositiveZ,
              StudioPalette.AxisNegativeZ
            };
            // The axis label takes about a third of the dock width, held between 56 and 78 px. At
            // a width of 240: 76.8, so valueX = 96.8 and the slider starts at 124.8.
            float axisLabelW = Mathf.Clamp(LeftDockWidth * 0.32f, 56f, 78f);
            float valueX = 18f + axisLabelW + 2f;
            float countMinusX = valueX + 28f;
            // Plus and minus buttons are laid out from the right edge leftwards; the slider takes
            // whatever width is left and never less than 10.
            float plusRight = LeftDockWidth - sideInset;
            // Continuing with width 240: plusRight 222, plusX 204, minusX 182, sliderWidth = 182 -
            // 4 - 124.8 = 53.2.
            float plusX = plusRight - plusWidth;
            float minusX = plusX - gap - minusWidth;
            float sliderWidth = Mathf.Max(10f, minusX - gap - countMinusX);
            // The loop index is cast to ExtrudeDirection, so the order of dirNames and dirColors
            // must follow that enum's order 0..5.
            for (int dirIndex = 0; dirIndex < 6; dirIndex++)
            {
                // A per-iteration copy of the index. Every lambda below captures this copy instead
                // of the shared loop variable, which would be 6 by the time a button is clicked.
                int captured = dirIndex;
                StudioSelectionHover.ExtrudeDirection direction = (StudioSelectionHover.ExtrudeDirection)dirIndex;
                StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText(
                  "ExtrudeAxisLabel_" + dirIndex, panelRoot,
                  dirNames[dirIndex],
                  10, dirColors[dirIndex], TextAnchor.MiddleLeft).rectTransform, sideInset, y, axisLabelW, 22f);

                Text countText = StudioUIFactory.CreateText(
                  "ExtrudeDirCount_" + dirIndex, panelRoot,
                  "0",
                  10, StudioPalette.Text, TextAnchor.MiddleCenter);
                StudioUIFactory.SetTopLeft(countText.rectTransform, valueX, y, 26f, 22f);
                _extrudeDirectionCountTexts[dirIndex] = countText;
                // The getter and setter lambdas read and write the shared static count for this
                // direction; typed values are rounded to whole steps before storing.
                MakeNumericValueEditable(countText, "ExtrudeDirCountInput_" + dirIndex, 0f, 50f, true, 0, string.Empty,
                  () => StudioSelectionHover.GetExtrudeDirectionCount(direction),
                  count => StudioSelectionHover.SetExtrudeDirectionCount(direction, Mathf.RoundToInt(count)),
                  "Extrude " + StudioSelectionHover.GetExtrudeDirectionLabel(direction));

                // The slider sits 5 px below the row top so the 12 px track is centred in the 22
                // px row.
                Slider countSlider = CreateExtrudeCountSlider(panelRoot, countMinusX, y + 5f, sliderWidth, 12f, captured);
                // Slider changes go through an ExtrudeDirectionControl instance that carries the
                // direction index and this owner.
                countSlider.onValueChanged.AddListener(new ExtrudeDirectionControl { Direction = captured, Owner = this }.OnSliderChanged);
                _extrudeCountSliders[dirIndex] = countSlider;

                Button minusCount = StudioUIFactory.CreateButton("ExtrudeCountMinus_" + dirIndex, panelRoot, "-", 12, StudioTile, StudioPalette.Text);
                StudioUIFactory.SetTopLeft(minusCount.GetComponent<RectTransform>(), minusX, y, minusWidth, 22f);
                // Clicks step the count by one; see ChangeExtrudeCount.
                minusCount.onClick.AddListener(() => ChangeExtrudeCount(captured, -1));
                _extrudeCountMinusButtons[dirIndex] = minusCount;

                Button plusCount = StudioUIFactory.CreateButton("ExtrudeCountPlus_" + dirIndex, panelRoot, "+", 12, StudioTile, StudioPalette.Text);
                StudioUIFactory.SetTopLeft(plusCount.GetComponent<RectTransform>(), plusX, y, plusWidth, 22f);
                plusCount.onClick.AddListener(() => ChangeExtrudeCount(captured, 1));
                _extrudeCountPlusButtons[dirIndex] = plusCount;

                y += 34f;
            }

            Button reset = StudioUIFactory.CreateButton("ExtrudeResetButton", panelRoot, "Zuruecksetzen", 10, StudioTile, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(reset.GetComponent<RectTransform>(), sideInset, y, LeftDockWidth - 36f, 28f);
            // Reset zeroes all six direction counts and then refreshes the labels and sliders in
            // one pass.
            reset.onClick.AddListener(() =>
            {
                for (int i = 0; i < 6; i++)
                    StudioSelectionHover.SetExtrudeDirectionCount((StudioSelectionHover.ExtrudeDirection)i, 0);
                RefreshExtrudeSettingsText();
            });
            y += 38f;

            Text hint = StudioUIFactory.CreateText(
              "ExtrudeContextHint", panelRoot,
              "Q/E = Snap-Punkt wechseln; im Extrude-Modus: E wendet die Vorschau an. Richtungen: R rechts, L links, H hoch, R runter, V vorne, H hinten.",
              9, StudioPalette.MutedText, TextAnchor.UpperLeft);
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            hint.verticalOverflow = VerticalWrapMode.Truncate;
            StudioUIFactory.SetTopLeft(hint.rectTransform, 18f, y, LeftDockWidth - 36f, 36f);

            // Hidden until the extrude tool is chosen. The refresh fills the controls with the
            // counts already stored on StudioSelectionHover.
            _extrudeContextPanel.SetActive(false);
            RefreshExtrudeSettingsText();
        }

        /// <summary>
        /// Creates a 0..1 slider for one direction's step count. The slider position is the square
        /// root of count/50, so low counts get more travel: 2 steps sit at 0.2, 8 at 0.4 and 50 at
        /// 1.
        /// </summary>
        private Slider CreateExtrudeCountSlider(Transform body, float x, float y, float width, float height, int directionIndex)
        {
            GameObject sliderObj = StudioUIFactory.CreateRect("ExtrudeCountSlider_" + directionIndex, body, new Color(0f, 0f, 0f, 0f));
            StudioUIFactory.SetTopLeft(sliderObj.GetComponent<RectTransform>(), x, y, width, height);
            Slider slider = sliderObj.AddComponent<Slider>();
            slider.minValue = 0f;
            slider.maxValue = 1f;
            slider.wholeNumbers = false;
            int steps = StudioSelectionHover.GetExtrudeDirectionCount((StudioSelectionHover.ExtrudeDirection)directionIndex);
            // Counts over 50 are clamped to the slider's end.
            slider.value = Mathf.Sqrt(Mathf.Clamp01(steps / 50f));
            slider.direction = Slider.Direction.LeftToRight;
            BuildSimpleSliderVisuals(sliderObj, width, height, StudioPalette.AccentSoft, StudioPalette.Accent, new Vector2(9f, Mathf.Max(13f, height + 3f)));
            // These paths must match the child names that BuildSimpleSliderVisuals creates; Find
            // returns null otherwise.
            slider.fillRect = sliderObj.transform.Find("Fill Area/Fill").GetComponent<RectTransform>();
            slider.handleRect = sliderObj.transform.Find("Handle Slide Area/Handle").GetComponent<RectTransform>();
            slider.targetGraphic = sliderObj.transform.Find("Handle Slide Area/Handle").GetComponent<Image>();
            return slider;
        }

        /// <summary>
        /// Moves one direction's count by delta and marks that direction as highlighted before the
        /// count changes, then redraws the panel. Any limit on the resulting value is left to
        /// SetExtrudeDirectionCount.
        /// </summary>
        private void ChangeExtrudeCount(int directionIndex, int delta)
        {
            StudioSelectionHover.ExtrudeDirection direction = (StudioSelectionHover.ExtrudeDirection)directionIndex;
            int previous = StudioSelectionHover.GetExtrudeDirectionCount(direction);
            StudioSelectionHover.SetExtrudeHighlightedDirection(direction);
            StudioSelectionHover.SetExtrudeDirectionCount(direction, previous + delta);
            RefreshExtrudeSettingsText();
        }

        /// <summary>
        /// Places the current extrude preview using the selection helper of the active session and
        /// reports how many objects were created. When there is none, only a status message is
        /// shown.
        /// </summary>
        private void ApplyExtrudeFromUi()
        {
            StudioSelectionHover hover = _currentSelectionHover;
            if (hover == null)
            {
                SetStatus("Extrude: Editor-Auswahl nicht bereit.");
                return;
            }

            int created = hover.ExecuteExtrudeSelection();
            // After placing, the counts and preview may have changed, so the panel is redrawn
            // before the status text is set.
            RefreshExtrudeSettingsText();
            SetStatus(created > 0
              ? "Extrude: " + created + " Objekt(e) dauerhaft platziert. Neue Auswahl treffen und erneut extrudieren."
              : "Extrude: Schieberegler > 0 setzen.");
        }

        /// <summary>
        /// Copies the extrude state from StudioSelectionHover into every panel control. Each
        /// control is null-checked, so this can run before the panel has been built.
        /// </summary>
        private void RefreshExtrudeSettingsText()
        {
            // Slider.value assignments below raise onValueChanged. The flag marks the whole
            // refresh span, and finally lowers it even if a step throws.
            _updatingExtrudeCountInputs = true;
            try
            {
                if (_extrudeSizeValueText != null)
                {
                    Vector3 size;
                    if (StudioSelectionHover.TryGetSelectionExtrudeSize(out size))
                        _extrudeSizeValueText.text = size.x.ToString("0.##") + " m  ·  " + size.y.ToString("0.##") + " m  ·  " + size.z.ToString("0.##") + " m";
                    else
                        _extrudeSizeValueText.text = "keine Auswahl";
                }
                if (_extrudePreviewCountText != null)
                    _extrudePreviewCountText.text = "Vorschau: " + StudioSelectionHover.GetExtrudePreviewCount() + " Objekt(e)";

                int activeCount = 0;
                StudioSelectionHover.ExtrudeDirection lastActiveDirection = StudioSelectionHover.ExtrudeDirection.PositiveX;
                for (int i = 0; i < 6; i++)
                {
                    StudioSelectionHover.ExtrudeDirection dir = (StudioSelectionHover.ExtrudeDirection)i;
                    int steps = StudioSelectionHover.GetExtrudeDirectionCount(dir);
                    if (steps > 0)
                    {
                        activeCount++;
                        // The loop overwrites this for every active direction, so the label shows
                        // the highest-index one. With +X at 2 and -Z at 1, it shows -Z.
                        lastActiveDirection = dir;
                    }
                    if (_extrudeDirectionCountTexts[i] != null)
                        _extrudeDirectionCountTexts[i].text = steps.ToString();
                    if (_extrudeCountSliders[i] != null)
                    {
                        // Same square-root mapping as CreateExtrudeCountSlider, so the slider and
                        // the count agree.
                        float wanted = Mathf.Sqrt(Mathf.Clamp01(steps / 50f));
                        // Values already within 0.001 are not rewritten, which avoids an extra
                        // change event and feedback while the user is dragging.
                        if (Mathf.Abs(_extrudeCountSliders[i].value - wanted) > 0.001f)
                            _extrudeCountSliders[i].value = wanted;
                    }
                }
                if (_extrudeActiveDirectionText != null)
                {
                    if (activeCount == 0)
                        _extrudeActiveDirectionText.text = "Aktive Richtung: Schieberegler bewegen (0 = aus)";
                    else
                        _extrudeActiveDirectionText.text = "Aktive Richtung: " + StudioSelectionHover.GetExtrudeDirectionLabel(lastActiveDirection)
                          + " (" + StudioSelectionHover.GetExtrudeDirectionHint(lastActiveDirection) + ")";
                }
            }
            finally
            {
                _updatingExtrudeCountInputs = false;
            }
        }
        /// <summary>
        /// Lightweight update of only the preview count, for callers that already know the number
        /// of preview objects.
        /// </summary>
        public void RefreshExtrudePreviewUi(int previewCount)
        {
            if (_extrudePreviewCountText != null)
                _extrudePreviewCountText.text = "Vorschau: " + previewCount + " Objekt(e)";
        }

        /// <summary>
        /// Recreates the Holz subcategory chips under body. Chips are built only in build mode
        /// while Holz is the active category; otherwise the tile list gets the default top inset.
        /// </summary>
        private void RebuildHolzSubcategoryTabs(Transform body)
        {
            // Old chips are always removed first, so repeated rebuilds never stack duplicates.
            ClearHolzSubcategoryTabs();
            if (body == null || _materialBrowserMode != MaterialBrowserMode.Build || !IsActiveBuildCategory("Holz"))
            {
                ApplyMaterialBrowserScrollTopInset(46f);
                return;
            }

            float x = 18f;
            for (int i = 0; i < HolzSubcategories.Length; i++)
            {
                string subcategory = HolzSubcategories[i];
                // When the labels array is shorter, the raw subcategory key is used as the visible
                // caption.
                string label = i < HolzSubcategoryLabels.Length ? HolzSubcategoryLabels[i] : subcategory;
                // The key is stored in the object name, which RefreshHolzSubcategoryButtons later
                // strips back off to find which chip is which.
                Button btn = StudioUIFactory.CreateButton("HolzSubTab_" + subcategory, body, label, 10, IsActiveHolzSubcategory(subcategory) ? StudioOrange : StudioTile, StudioPalette.Text);
                StudioUIFactory.SetTopLeft(btn.GetComponent<RectTransform>(), x, 44f, 88f, 26f);
                string capturedSubcategory = subcategory;
                btn.onClick.AddListener(() => SelectHolzSubcategory(capturedSubcategory));
                _holzSubcategoryButtons.Add(btn);
                // Chips are 88 px wide with a 94 px step, leaving 6 px between them.
                x += 94f;
            }
            // The Holz subcategory chips sit at y 44..70; the tile scroll rect's top
            // inset is pushed down so the first row of model tiles clears the chips.
            ApplyMaterialBrowserScrollTopInset(_holzSubcategoryButtons.Count > 0 ? 78f : 46f);
            RefreshHolzSubcategoryButtons();
            // The context submenu mirrors the chips, so both are refreshed together.
            RefreshBuildHolzContextSubmenu();
        }

        /// <summary>
        /// Destroys the chips and clears the list. Unity's Destroy takes effect at the end of the
        /// frame, so the objects may exist briefly after this returns.
        /// </summary>
        private void ClearHolzSubcategoryTabs()
        {
            for (int i = _holzSubcategoryButtons.Count - 1; i >= 0; i--)
            {
                Button btn = _holzSubcategoryButtons[i];
                if (btn != null)
                    UnityEngine.Object.Destroy(btn.gameObject);
            }
            _holzSubcategoryButtons.Clear();
        }

        /// <summary>
        /// Makes the given Holz subcategory active, switching the browser into the Holz build
        /// category first if needed. It then recolours the chips and submenu, rebuilds the tiles
        /// and reapplies the layout. A null or empty key means "Alle".
        /// </summary>
        private void SelectHolzSubcategory(string subcategory)
        {
            if (string.IsNullOrEmpty(subcategory))
                subcategory = "Alle";

            if (!IsActiveBuildCategory("Holz"))
            {
                _activeBuildCategory = "Holz";
                _materialBrowserMode = MaterialBrowserMode.Build;
                // The tool label changes to Build only when a non-build tool is active; an already
                // active build tool stays.
                if (!IsBuildToolLabel(_activeToolLabel))
                    _activeToolLabel = "Build";
                // The browser is shown only if it is fullscreen or docked for building.
                _showBrowser = _browserFullscreen || _buildBrowserDockEnabled;
                RebuildBrowserCategoryTabs();
                RefreshBuildCategoryButtons();
            }

            _activeHolzSubcategory = subcategory;
            RefreshHolzSubcategoryButtons();
            RefreshBuildHolzContextSubmenu();
            // The tiles are rebuilt after the subcategory is stored, because the catalog filter
            // reads _activeHolzSubcategory.
            BuildMaterialTilesForActiveCategory();
            ApplyLayout();
            SetStatus("Holz: " + subcategory + " | Filter: " + _activeBuildProgress + ".");
        }

        /// <summary>
        /// Compares without regard to case, so "alle" and "Alle" match.
        /// </summary>
        private bool IsActiveHolzSubcategory(string subcategory)
        {
            return string.Equals(_activeHolzSubcategory, subcategory, StringComparison.OrdinalIgnoreCase);
        }

        private void RefreshHolzSubcategoryButtons()
        {
            for (int i = 0; i < _holzSubcategoryButtons.Count; i++)
            {
                Button btn = _holzSubcategoryButtons[i];
                if (btn == null)
                    continue;
                // Recovers the subcategory key from the name set in RebuildHolzSubcategoryTabs;
                // the active chip is orange, the others use the tile colour.
                string subcategory = btn.gameObject.name.Replace("HolzSubTab_", string.Empty);
                Image image = btn.GetComponent<Image>();
                if (image != null)
                    image.color = IsActiveHolzSubcategory(subcategory) ? StudioOrange : StudioTile;
            }
        }

        /// <summary>
        /// Narrows catalog entries to the active Holz subcategory. A null or empty input yields a
        /// new empty array. Outside Holz build mode, or when the subcategory is empty or "Alle",
        /// the same array is returned unchanged. Otherwise null entries are dropped, and entries
        /// that classify to no subcategory appear only in those unfiltered views.
        /// </summary>
        private BuildCatalogEntry[] FilterBuildCatalogByHolzSubcategory(BuildCatalogEntry[] entries)
        {
            if (entries == null || entries.Length == 0)
                return new BuildCatalogEntry[0];
            if (_materialBrowserMode != MaterialBrowserMode.Build || !IsActiveBuildCategory("Holz"))
                return entries;
            if (string.IsNullOrEmpty(_activeHolzSubcategory) || IsActiveHolzSubcategory("Alle"))
                return entries;

            List<BuildCatalogEntry> result = new List<BuildCatalogEntry>(entries.Length);
            for (int i = 0; i < entries.Length; i++)
            {
                BuildCatalogEntry entry = entries[i];
                if (entry == null)
                    continue;
                // Classification uses both the prefab name and the visible label, so a match in
                // either one counts.
                string category = ClassifyHolzSubcategory(entry.PrefabName, entry.Label);
                if (string.Equals(category, _activeHolzSubcategory, StringComparison.OrdinalIgnoreCase))
                    result.Add(entry);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Assigns a Holz subcategory by keyword search over the lower-cased prefab name and label.
        /// The checks run in order and the first hit wins, so a "stakewall" lands in Palisaden
        /// before the "wall" test is reached, and a "floor_beam" becomes Böden, not Balken. An
        /// empty string means no match.
        /// </summary>
        private static string ClassifyHolzSubcategory(string prefabName, string label)
        {
            // Null parts count as empty text; the space keeps a keyword from spanning the end of
            // the name and the start of the label.
            string haystack = ((prefabName ?? string.Empty) + " " + (label ?? string.Empty)).ToLowerInvariant();
            if (haystack.Contains("stake") || haystack.Contains("palis") || haystack.Contains("sharpstake") || haystack.Contains("stakewall") || haystack.Contains("fence"))
                return "Palisaden";
            if (haystack.Contains("door") || haystack.Contains("gate"))
                return "Türen";
            if (haystack.Contains("stair") || haystack.Contains("ladder") || haystack.Contains("step"))
                return "Treppen";
            if (haystack.Contains("floor") || haystack.Contains("platform"))
                return "Böden";
            if (haystack.Contains("beam") || haystack.Contains("pole") || haystack.Contains("pillar") || haystack.Contains("column") || haystack.Contains("log_"))
                return "Balken";
            if (haystack.Contains("wall") || haystack.Contains("railing"))
                return "Wände";
            return string.Empty;
        }

        /// <summary>
        /// Shows the Holz context submenu only while Holz is the active build category, then
        /// colours its buttons like the chips. Unlike the chips, visibility does not depend on the
        /// browser mode.
        /// </summary>
        private void RefreshBuildHolzContextSubmenu()
        {
            if (_buildHolzSubmenuPanel == null)
                return;

            bool visible = IsActiveBuildCategory("Holz");
            _buildHolzSubmenuPanel.SetActive(visible);
            if (!visible)
                return;

            for (int i = 0; i < _buildHolzSubmenuButtons.Count; i++)
            {
                Button btn = _buildHolzSubmenuButtons[i];
                if (btn == null)
                    continue;
                // These buttons use the "BuildHolzSub_" name prefix, which is stripped here to get
                // the subcategory key.
                string subcategory = btn.gameObject.name.Replace("BuildHolzSub_", string.Empty);
                Image image = btn.GetComponent<Image>();
                if (image != null)
                    image.color = IsActiveHolzSubcategory(subcategory) ? StudioOrange : StudioTile;
            }
        }
    }
}
