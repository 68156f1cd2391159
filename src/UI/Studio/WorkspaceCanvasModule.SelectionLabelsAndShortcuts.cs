/*
 * Drives the studio workspace overlay: the selection inspector, on-screen snap-point markers and
 * selection numbers, the drag rectangle, and the shortcut editor with its custom shortcuts.
 * Per-frame updaters project world points through the camera into the workspace rect and reuse
 * pooled, lazily grown UI objects, hiding the ones not used in that pass. Snap markers rebuild
 * only when a screen-space signature changes; selection numbers hide while the camera moves. The
 * shortcut editor shares state across frames: capture id and start frame, the target-pick flag,
 * the picked target and label, and the frame a custom shortcut fired. Picking a target runs from
 * BeginTargetSelection through CaptureShortcutButton or CapturePrefabShortcut to Alt+P in
 * HandleShortcutsOverlayInput.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ValheimAxiom.Studio.Selection;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimAxiom.UI.Studio
{
    public sealed partial class WorkspaceCanvasModule
    {
        /// <summary>
        /// Leaves the build tool and returns to plain selection: the build placement prefab is
        /// cleared and the tool mode set to Select before the tool buttons and layout are
        /// refreshed, so both read the new state.
        /// </summary>
        private void CloseBuildToolToMainTools()
        {
            HideTopMenu();
            _showBrowser = false;
            StudioSelectionHover.ClearBuildPlacementPrefab();
            StudioSelectionHover.SetToolMode(StudioSelectionHover.StudioToolMode.Select);
            // The label is also what IsBuildToolLabel checks in ApplySelectionInspector, so after
            // this the empty-selection preview of the build entry is no longer shown.
            _activeToolLabel = "Tools";
            RefreshToolButtons();
            ApplyLayout();
            SetStatus("Build geschlossen | Tools wieder in der Hauptansicht.");
        }


        /// <summary>
        /// Build has no separate key handling here; it goes through the same global shortcut path
        /// as every other action.
        /// </summary>
        private void HandleBuildShortcut()
        {
            HandleGlobalShortcutInput();
        }

        /// <summary>
        /// Public entry that switches to the Build tool by name, with the top menu hidden first.
        /// </summary>
        public void ActivateBuildToolInstant()
        {
            HideTopMenu();
            ActivateNamedTool("Build");
        }


        /// <summary>
        /// Fills the inspector texts for no selection, one piece or several pieces; each branch
        /// sets every field, so no value from an earlier selection is left behind.
        /// </summary>
        private void ApplySelectionInspector(StudioSelectionHover.SelectionInfo[] selection)
        {
            // The remaining-build line needs exactly one piece, because it is looked up by that
            // piece's instance id; empty, null and multiple selections all get the hint text.
            SetText(_remainingBuildText, selection != null && selection.Length == 1 ? "Weiterbau: " + StudioStructuralIntegrityPreview.RemainingLabel(selection[0].InstanceId) : "Weiterbau: einzelnes Bauteil wählen");

            if (selection == null || selection.Length == 0)
            {
                ClearSelectionInfo();
                SetText(_integrityValueText, "-");

                // With nothing selected but the build tool active and a build entry chosen, the
                // preview shows that entry instead of staying empty; its prefab name is preferred,
                // with the label as fallback.
                if (IsBuildToolLabel(_activeToolLabel) && !string.IsNullOrEmpty(_selectedBuildLabel))
                {
                    SetPreviewTexture(null, string.IsNullOrEmpty(_selectedBuildPrefabName) ? _selectedBuildLabel : _selectedBuildPrefabName);

                    if (_piecePreviewLabel != null)
                    {
                        _piecePreviewLabel.text = _selectedBuildLabel;
                    }
                }

                return;
            }

            if (selection.Length == 1)
            {
                StudioSelectionHover.SelectionInfo info = selection[0];

                if (_selectedNameText != null)
                {
                    // Shows the piece's index and name, coloured by its support level through
                    // SupportUIColor at full opacity.
                    _selectedNameText.text = "#" + info.Index + "  " + info.Name;
                    _selectedNameText.color = SupportUIColor(info, 1f);
                }

                SetText(_positionValueText, FormatVector(info.Position));
                SetText(_rotationValueText, FormatVector(info.Rotation));
                SetText(_scaleValueText, FormatVector(info.Scale));
                SetText(_integrityValueText, FormatIntegrity(info));
                // Pieces without a piece name are shown as a generic object, both here and as the
                // preview caption below.
                SetText(_materialValueText, string.IsNullOrEmpty(info.PieceName) ? "Object" : info.PieceName);
                SetPreviewTexture(info.PreviewTexture, string.IsNullOrEmpty(info.PieceName) ? info.Name : info.PieceName);
            }
            else
            {
                if (_selectedNameText != null)
                {
                    // Several pieces have no single transform, so the fields below read "Mehrfach"
                    // and integrity and names are summarised over the whole selection.
                    _selectedNameText.text = selection.Length + " Objekte ausgewählt";
                    _selectedNameText.color = StudioPalette.Accent;
                }

                SetText(_positionValueText, "Mehrfach");
                SetText(_rotationValueText, "Mehrfach");
                SetText(_scaleValueText, "Mehrfach");
                SetText(_integrityValueText, FormatMultiIntegrity(selection));
                SetText(_materialValueText, FormatMultiPieceNames(selection));
                SetPreviewTexture(null, selection.Length + " Objekte");
            }
        }


        /// <summary>
        /// Puts a numbered marker over each source snap point of the current direct move, drawing
        /// the active one in orange with black text and the others in blue.
        /// </summary>
        private void UpdateSnapPointMarkers(StudioSelectionHover selector, UnityEngine.Camera camera)
        {
            // Any missing piece of UI, camera or selector, or the markers being switched off,
            // hides all markers.
            if (_snapPointMarkerLayer == null || selector == null || camera == null || _workspace == null || !_moveSnapPointNumbersVisible)
            {
                HideSnapPointMarkers();
                // Clearing the signature makes the first pass after markers return always place
                // them, even if the points sit exactly where they did before.
                _snapPointMarkerLastSignature = string.Empty;
                return;
            }

            // Unscaled time keeps the refresh rate independent of Time.timeScale.
            float now = UnityEngine.Time.unscaledTime;
            if (now < _nextSnapPointMarkerRefreshTime)
            {
                return;
            }

            // Limits the work to about 30 passes a second; frames in between keep the markers
            // where they were.
            _nextSnapPointMarkerRefreshTime = now + 0.033f;

            StudioSelectionHover.SourceSnapInfo[] infos;
            try
            {
                infos = selector.GetDirectMoveSourceSnapInfos();
            }
            catch
            {
                // An exception from the selector counts as no snap points, which hides the markers
                // below.
                infos = new StudioSelectionHover.SourceSnapInfo[0];
            }

            if (infos == null || infos.Length == 0)
            {
                HideSnapPointMarkers();
                _snapPointMarkerLastSignature = string.Empty;
                return;
            }

            // At most 64 points are handled, which also bounds the marker pool and the signature
            // length.
            int maxCount = Mathf.Min(infos.Length, 64);

            // The capacity is a size guess of about 18 characters per point plus the count prefix.
            StringBuilder sb = new StringBuilder(64 + maxCount * 18);
            sb.Append(maxCount).Append(':');
            for (int i = 0; i < maxCount; i++)
            {
                StudioSelectionHover.SourceSnapInfo info = infos[i];
                Vector3 screenPoint = camera.WorldToScreenPoint(info.WorldPosition);
                // Screen coordinates are halved and rounded, so movement under about two pixels
                // leaves the signature unchanged; x of 400 and 400.8 both give 200.
                sb.Append(Mathf.RoundToInt(screenPoint.x * 0.5f)).Append(',');
                sb.Append(Mathf.RoundToInt(screenPoint.y * 0.5f)).Append(',');
                sb.Append(info.Active ? 'A' : '-');
                // Points behind the camera are still in the signature as 'B', so a point crossing
                // the near plane changes it and forces a rebuild.
                sb.Append(screenPoint.z > 0.01f ? 'F' : 'B').Append(';');
            }

            string signature = sb.ToString();
            // An unchanged signature means the markers placed last time are still right, so
            // nothing is touched.
            if (string.Equals(signature, _snapPointMarkerLastSignature, StringComparison.Ordinal))
            {
                return;
            }

            _snapPointMarkerLastSignature = signature;

            // Moving the layer to the last sibling draws it above the other workspace children.
            _snapPointMarkerLayer.SetAsLastSibling();

            int used = 0;

            for (int i = 0; i < maxCount; i++)
            {
                StudioSelectionHover.SourceSnapInfo info = infos[i];
                Vector3 screen = camera.WorldToScreenPoint(info.WorldPosition);

                // A z at or below 0.01 lies behind or at the camera, where the projected x and y
                // are meaningless, so no marker is used for it.
                if (screen.z <= 0.01f)
                {
                    continue;
                }

                Vector2 localPoint;

                // With a null camera this treats the screen point as an overlay canvas point; a
                // point the rect cannot map is skipped.
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _workspace,
                    new Vector2(screen.x, screen.y),
                    null,
                    out localPoint))
                {
                    continue;
                }

                // The index is the count of markers placed so far, so skipped points leave no gaps
                // in the pool.
                GameObject marker = EnsureSnapPointMarker(used);
                RectTransform rt = marker.GetComponent<RectTransform>();

                if (rt != null)
                {
                    // The marker is lifted by 14 so it sits above the snap point
                    // instead of covering it.
                    rt.anchoredPosition = localPoint + new Vector2(0f, 14f);
                }

                Image bg = marker.GetComponent<Image>();

                if (bg != null)
                {
                    // Orange marks the active snap point; the blue is the same colour the marker
                    // is created with.
                    bg.color = info.Active
                        ? new Color(1f, 0.64f, 0.12f, 0.98f)
                        : new Color(0.12f, 0.24f, 0.48f, 0.78f);
                }

                Text markerText = marker.GetComponentInChildren<Text>();

                if (markerText != null)
                {
                    // Snap indices are zero-based, while the marker shows them from 1.
                    markerText.text = (info.Index + 1).ToString();
                    markerText.color = info.Active ? Color.black : StudioPalette.Text;
                }

                if (!marker.activeSelf)
                {
                    marker.SetActive(true);
                }

                used++;
            }

            // Pool entries beyond this pass are deactivated, so a move with fewer points leaves no
            // stale markers.
            for (int i = used; i < _snapPointMarkers.Count; i++)
            {
                if (_snapPointMarkers[i] != null && _snapPointMarkers[i].activeSelf)
                {
                    _snapPointMarkers[i].SetActive(false);
                }
            }

            // Markers may now be visible again, so the next HideSnapPointMarkers must really run.
            _snapPointMarkersHidden = false;
        }

        /// <summary>
        /// Returns the pooled marker at index, creating markers until the pool is long enough; the
        /// names use the count at creation, so each is unique.
        /// </summary>
        private GameObject EnsureSnapPointMarker(int index)
        {
            while (_snapPointMarkers.Count <= index)
            {
                GameObject marker = StudioUIFactory.CreateRect(
                    "SnapPointMarker" + _snapPointMarkers.Count,
                    _snapPointMarkerLayer,
                    new Color(0.12f, 0.24f, 0.48f, 0.78f));

                RectTransform rt = marker.GetComponent<RectTransform>();

                if (rt != null)
                {
                    // A fixed 20 by 18 box leaves room for two digits at font size 9.
                    rt.sizeDelta = new Vector2(20f, 18f);
                }

                Text text = StudioUIFactory.CreateText(
                    "SnapPointMarkerText" + _snapPointMarkers.Count,
                    marker.transform,
                    "1",
                    9,
                    StudioPalette.Text,
                    TextAnchor.MiddleCenter);

                text.fontStyle = FontStyle.Bold;

                StudioUIFactory.Stretch(
                    text.rectTransform,
                    0f,
                    0f,
                    0f,
                    0f);

                _snapPointMarkers.Add(marker);
            }

            return _snapPointMarkers[index];
        }

        /// <summary>
        /// The hidden flag saves walking the pool every frame while no move is under way.
        /// </summary>
        private void HideSnapPointMarkers()
        {
            if (_snapPointMarkersHidden)
            {
                return;
            }

            for (int i = 0; i < _snapPointMarkers.Count; i++)
            {
                if (_snapPointMarkers[i] != null && _snapPointMarkers[i].activeSelf)
                {
                    _snapPointMarkers[i].SetActive(false);
                }
            }

            _snapPointMarkersHidden = true;
        }

        /// <summary>
        /// Draws each selected piece's number at its screen centre, coloured by support, as long as
        /// no modal UI is open and the labels are switched on.
        /// </summary>
        private void UpdateSelectionNumberLabels(StudioSelectionHover.SelectionInfo[] selection, UnityEngine.Camera camera)
        {
            if (_modalUiOpen || !_selectionNumberLabelsVisible || _selectionNumberLayer == null || selection == null || selection.Length == 0 || camera == null || _workspace == null)
            {
                HideSelectionNumberLabels();
                // Dropping the camera state means the next time labels return, the first camera
                // check reports movement and keeps them hidden one more frame.
                _selectionLabelHasCameraState = false;
                return;
            }

            // Labels disappear while the camera moves and return once it has been still for a
            // short while; see IsCameraMovingForSelectionLabels.
            if (IsCameraMovingForSelectionLabels(camera))
            {
                HideSelectionNumberLabels();
                return;
            }

            // Drawn above the other workspace children, like the snap markers.
            _selectionNumberLayer.SetAsLastSibling();

            int used = 0;
            // The cap counts placed labels only; pieces behind the camera or outside the rect take
            // no slot.
            for (int i = 0; i < selection.Length && used < MaxSelectionNumberLabels; i++)
            {
                StudioSelectionHover.SelectionInfo info = selection[i];
                Vector3 screen = camera.WorldToScreenPoint(info.CenterPosition);
                if (screen.z <= 0.01f)
                {
                    continue;
                }

                Vector2 localPoint;
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_workspace, new Vector2(screen.x, screen.y), null, out localPoint))
                {
                    continue;
                }

                GameObject label = EnsureSelectionNumberLabel(used);
                RectTransform rt = label.GetComponent<RectTransform>();
                if (rt != null)
                {
                    rt.anchoredPosition = localPoint;
                }

                Image bg = label.GetComponent<Image>();
                if (bg != null)
                {
                    // Slightly transparent support colour: green, yellow or red by support
                    // percent, accent when unknown.
                    bg.color = SupportUIColor(info, 0.92f);
                }

                Text text = label.GetComponentInChildren<Text>();
                if (text != null)
                {
                    // The selection index is shown as is, matching the "#" index in the inspector
                    // name.
                    text.text = info.Index.ToString();
                }

                label.SetActive(true);
                used++;
            }

            // Labels past the used count are turned off every pass, so shrinking selections leave
            // no old numbers.
            for (int i = used; i < _selectionNumberLabels.Count; i++)
            {
                if (_selectionNumberLabels[i] != null)
                {
                    _selectionNumberLabels[i].SetActive(false);
                }
            }
        }

        /// <summary>
        /// Tracks the camera pose from frame to frame and says whether labels should stay hidden; a
        /// null camera counts as moving.
        /// </summary>
        private bool IsCameraMovingForSelectionLabels(UnityEngine.Camera camera)
        {
            if (camera == null)
            {
                return true;
            }

            Vector3 position = camera.transform.position;
            Quaternion rotation = camera.transform.rotation;

            // On the first call there is nothing to compare with, so the pose is stored and
            // movement is reported.
            if (!_selectionLabelHasCameraState)
            {
                _selectionLabelHasCameraState = true;
                _selectionLabelLastCameraPosition = position;
                _selectionLabelLastCameraRotation = rotation;
                _selectionLabelLastCameraMoveTime = UnityEngine.Time.unscaledTime;
                return true;
            }

            // 0.0004 is 0.02 squared, so more than 0.02 units of travel or more than 0.04 degrees
            // of turn since the last frame counts as a move.
            bool moved = (position - _selectionLabelLastCameraPosition).sqrMagnitude > 0.0004f ||
                         Quaternion.Angle(rotation, _selectionLabelLastCameraRotation) > 0.04f;

            _selectionLabelLastCameraPosition = position;
            _selectionLabelLastCameraRotation = rotation;

            if (moved)
            {
                _selectionLabelLastCameraMoveTime = UnityEngine.Time.unscaledTime;
            }

            // Reports movement until 0.18 s after the last move; a camera that stops at 5.00 s
            // shows labels again from 5.18 s on.
            return UnityEngine.Time.unscaledTime - _selectionLabelLastCameraMoveTime < 0.18f;
        }

        /// <summary>
        /// Returns the pooled selection label at index, creating centre-anchored labels until the
        /// pool is long enough.
        /// </summary>
        private UnityEngine.GameObject EnsureSelectionNumberLabel(int index)
        {
            while (_selectionNumberLabels.Count <= index)
            {
                UnityEngine.GameObject label = StudioUIFactory.CreateRect("SelectionNumber_" + (_selectionNumberLabels.Count + 1), _selectionNumberLayer, new UnityEngine.Color(0.25f, 0.9f, 1f, 0.92f));
                UnityEngine.UI.Image bg = label.GetComponent<UnityEngine.UI.Image>();
                if (bg != null)
                {
                    // Labels do not catch raycasts, so clicks at a label still reach the workspace
                    // below it.
                    bg.raycastTarget = false;
                }
                UnityEngine.RectTransform rt = label.GetComponent<UnityEngine.RectTransform>();
                rt.anchorMin = new UnityEngine.Vector2(0.5f, 0.5f);
                rt.anchorMax = new UnityEngine.Vector2(0.5f, 0.5f);
                rt.pivot = new UnityEngine.Vector2(0.5f, 0.5f);
                rt.sizeDelta = new UnityEngine.Vector2(18f, 16f);

                UnityEngine.UI.Text text = StudioUIFactory.CreateText("Text", label.transform, (_selectionNumberLabels.Count + 1).ToString(), 9, UnityEngine.Color.black, TextAnchor.MiddleCenter);
                text.fontStyle = FontStyle.Bold;
                text.raycastTarget = false;
                StudioUIFactory.Stretch(text.rectTransform, 0f, 0f, 0f, 0f);
                UnityEngine.UI.Outline textOutline = text.gameObject.AddComponent<UnityEngine.UI.Outline>();
                textOutline.effectColor = new UnityEngine.Color(1f, 1f, 1f, 0.55f);
                textOutline.effectDistance = new UnityEngine.Vector2(0.6f, -0.6f);
                // New labels start hidden; UpdateSelectionNumberLabels turns on only the ones it
                // places.
                label.SetActive(false);
                _selectionNumberLabels.Add(label);
            }

            return _selectionNumberLabels[index];
        }

        /// <summary>
        /// Unlike HideSnapPointMarkers this has no hidden flag and walks the whole pool on each
        /// call.
        /// </summary>
        private void HideSelectionNumberLabels()
        {
            for (int i = 0; i < _selectionNumberLabels.Count; i++)
            {
                if (_selectionNumberLabels[i] != null)
                {
                    _selectionNumberLabels[i].SetActive(false);
                }
            }
        }

        /// <summary>
        /// Destroys the pooled labels rather than hiding them, and empties the list so
        /// EnsureSelectionNumberLabel builds new ones.
        /// </summary>
        private void ClearSelectionNumberLabels()
        {
            for (int i = 0; i < _selectionNumberLabels.Count; i++)
            {
                if (_selectionNumberLabels[i] != null)
                {
                    UnityEngine.Object.Destroy(_selectionNumberLabels[i]);
                }
            }

            _selectionNumberLabels.Clear();
        }

        /// <summary>
        /// A negative percent or a piece without wear data reads as unknown; 55 with its label
        /// gives "55% / " followed by that label.
        /// </summary>
        private static string FormatIntegrity(StudioSelectionHover.SelectionInfo info)
        {
            if (!info.HasWearNTear || info.SupportPercent < 0)
            {
                return "unbekannt";
            }

            return info.SupportPercent + "% / " + info.SupportLabel;
        }

        /// <summary>
        /// Averages and finds the lowest support over the pieces whose support is known.
        /// </summary>
        private static string FormatMultiIntegrity(StudioSelectionHover.SelectionInfo[] selection)
        {
            int count = 0;
            int total = 0;
            // Starts above 100 so the first known percent replaces it.
            int worst = 101;

            for (int i = 0; i < selection.Length; i++)
            {
                if (!selection[i].HasWearNTear || selection[i].SupportPercent < 0)
                {
                    continue;
                }

                count++;
                total += selection[i].SupportPercent;
                if (selection[i].SupportPercent < worst)
                {
                    worst = selection[i].SupportPercent;
                }
            }

            if (count == 0)
            {
                return "unbekannt";
            }

            // Pieces at 80, 40 and one unknown give count 2 and total 120, so the result is "Ø 60%
            // / schwächstes 40%".
            int average = Mathf.RoundToInt(total / (float)count);
            return "Ø " + average + "% / schwächstes " + worst + "%";
        }

        /// <summary>
        /// Lists the selected piece types with their counts, one per line, in order of first
        /// appearance.
        /// </summary>
        private static string FormatMultiPieceNames(StudioSelectionHover.SelectionInfo[] selection)
        {
            if (selection == null || selection.Length == 0)
            {
                return "None";
            }

            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<int> counts = new System.Collections.Generic.List<int>();

            for (int i = 0; i < selection.Length; i++)
            {
                // Piece name first, then object name, then the generic name, so each entry yields
                // some text.
                string name = string.IsNullOrEmpty(selection[i].PieceName) ? selection[i].Name : selection[i].PieceName;
                if (string.IsNullOrEmpty(name))
                {
                    name = "Object";
                }

                // Names are cleaned before grouping, so "Stone(Clone)" and "Stone" fall into one
                // group.
                name = CleanPieceDisplayName(name);

                // Linear lookup by case-insensitive name; the first spelling seen is the one
                // displayed.
                int existing = -1;
                for (int n = 0; n < names.Count; n++)
                {
                    if (string.Equals(names[n], name, System.StringComparison.OrdinalIgnoreCase))
                    {
                        existing = n;
                        break;
                    }
                }

                if (existing >= 0)
                {
                    counts[existing]++;
                }
                else
                {
                    names.Add(name);
                    counts.Add(1);
                }
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder(96);
            // At most six types are listed; "Wall, wall, Stone" gives "Wall x2" and "Stone" on two
            // lines.
            int maxLines = Mathf.Min(names.Count, 6);

            for (int i = 0; i < maxLines; i++)
            {
                if (i > 0)
                {
                    sb.Append('\n');
                }

                sb.Append(names[i]);
                if (counts[i] > 1)
                {
                    sb.Append(" x").Append(counts[i]);
                }
            }

            // Types beyond six are counted in one closing line, e.g. nine types give "+3 weitere
            // Typen".
            if (names.Count > maxLines)
            {
                sb.Append("\n+")
                    .Append(names.Count - maxLines)
                    .Append(" weitere Typen");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Removes every "(Clone)" from a name and trims it; empty results fall back to the generic
        /// name.
        /// </summary>
        private static string CleanPieceDisplayName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "Object";
            }

            name = name.Replace("(Clone)", string.Empty).Trim();

            if (name.Length == 0)
            {
                return "Object";
            }

            return name;
        }

        /// <summary>
        /// Maps support to a traffic-light colour with the given alpha; unknown support uses the
        /// palette accent.
        /// </summary>
        private static UnityEngine.Color SupportUIColor(StudioSelectionHover.SelectionInfo info, float alpha)
        {
            if (!info.HasWearNTear || info.SupportPercent < 0)
            {
                return new UnityEngine.Color(StudioPalette.Accent.r, StudioPalette.Accent.g, StudioPalette.Accent.b, alpha);
            }

            // The bands are inclusive at their lower edge: 70 is green, 69 and 35 are yellow, 34
            // is red.
            if (info.SupportPercent >= 70)
            {
                return new UnityEngine.Color(0.25f, 0.95f, 0.35f, alpha);
            }

            if (info.SupportPercent >= 35)
            {
                return new UnityEngine.Color(1f, 0.78f, 0.18f, alpha);
            }

            return new UnityEngine.Color(1f, 0.18f, 0.12f, alpha);
        }

        /// <summary>
        /// Draws the drag rectangle between two screen points in workspace-local space.
        /// </summary>
        public void ShowSelectionRectangle(UnityEngine.Vector2 screenStart, UnityEngine.Vector2 screenEnd)
        {
            if (_selectionRectangle == null || _selectionRectangleRect == null || _workspace == null)
            {
                return;
            }

            UnityEngine.Vector2 startLocal;
            UnityEngine.Vector2 endLocal;

            UnityEngine.RectTransformUtility.ScreenPointToLocalPointInRectangle(_workspace, screenStart, null, out startLocal);
            UnityEngine.RectTransformUtility.ScreenPointToLocalPointInRectangle(_workspace, screenEnd, null, out endLocal);

            // Min and max make the rectangle the same whichever corner the drag started from.
            UnityEngine.Vector2 min = UnityEngine.Vector2.Min(startLocal, endLocal);
            UnityEngine.Vector2 max = UnityEngine.Vector2.Max(startLocal, endLocal);
            UnityEngine.Vector2 size = max - min;
            UnityEngine.Vector2 center = min + size * 0.5f;

            _selectionRectangle.SetActive(true);
            // With anchors and pivot at the centre, the anchored position is the rectangle's
            // centre and sizeDelta its full size.
            _selectionRectangleRect.anchorMin = new UnityEngine.Vector2(0.5f, 0.5f);
            _selectionRectangleRect.anchorMax = new UnityEngine.Vector2(0.5f, 0.5f);
            _selectionRectangleRect.pivot = new UnityEngine.Vector2(0.5f, 0.5f);
            _selectionRectangleRect.anchoredPosition = center;
            _selectionRectangleRect.sizeDelta = size;
        }

        /// <summary>
        /// Only hides the rectangle; its last position and size stay until the next show.
        /// </summary>
        public void HideSelectionRectangle()
        {
            if (_selectionRectangle != null)
            {
                _selectionRectangle.SetActive(false);
            }
        }

        /// <summary>
        /// Null text fields are skipped, so the inspector works with any of its labels left out.
        /// </summary>
        private static void SetText(UnityEngine.UI.Text text, string value)
        {
            if (text != null)
            {
                text.text = value;
            }
        }

        /// <summary>
        /// Up to two decimals with trailing zeros dropped; (1.5, 2, 0.333) gives "1.5, 2, 0.33" in
        /// a culture with a dot separator.
        /// </summary>
        private static string FormatVector(UnityEngine.Vector3 value)
        {
            return value.x.ToString("0.##") + ", " + value.y.ToString("0.##") + ", " + value.z.ToString("0.##");
        }

        /// <summary>
        /// True only during the frame in which HandleCustomShortcutInput fired a custom shortcut,
        /// so other handlers can ignore the same key press.
        /// </summary>
        public bool HasHandledCustomShortcutThisFrame { get { return _lastCustomShortcutFrame == UnityEngine.Time.frameCount; } }

        /// <summary>
        /// Builds the hidden shortcut editor once: the editor actions with bind and clear buttons,
        /// then a scrolling list of custom shortcuts.
        /// </summary>
        private void BuildShortcutOverlay()
        {
            // Bindings are initialised first because the labels and buttons below read action ids,
            // labels and custom slots from them.
            StudioShortcutBindings.Initialize();
            _shortcutsOverlay = StudioUIFactory.CreateRect("ShortcutsOverlay", _workspace, new Color(0f, 0f, 0f, 0.75f));
            StudioUIFactory.Stretch(_shortcutsOverlay.GetComponent<RectTransform>(), 0, 0, 0, 0);
            GameObject panel = StudioUIFactory.CreateRect("ShortcutsPanel", _shortcutsOverlay.transform, StudioPalette.Panel);
            RectTransform panelRect = panel.GetComponent<RectTransform>(); panelRect.anchorMin = panelRect.anchorMax = new Vector2(0.5f, 0.5f); panelRect.pivot = new Vector2(0.5f, 0.5f); panelRect.sizeDelta = new Vector2(760f, 850f);
            Text title = StudioUIFactory.CreateText("ShortcutsTitle", panel.transform, "SHORTCUTS", 20, StudioPalette.Text, TextAnchor.MiddleLeft); title.fontStyle = FontStyle.Bold; StudioUIFactory.SetTopLeft(title.rectTransform, 22, 12, 460, 34);
            StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("ShortcutsHint", panel.transform, "Belegen anklicken, dann Tastenkombination drücken. X hebt die Belegung auf.", 11, StudioPalette.MutedText, TextAnchor.MiddleLeft).rectTransform, 22, 46, 716, 28f);
            _resetShortcutsButton = StudioUIFactory.CreateButton("ResetShortcuts", panel.transform, "Alle Shortcuts zurücksetzen", 10, StudioPalette.Button, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(_resetShortcutsButton.GetComponent<RectTransform>(), 500, 12, 230, 28);
            _resetShortcutsButton.onClick.AddListener(delegate
            {
                StudioShortcutBindings.ResetAllBindingsToDefaults();
                RefreshShortcutLabels();
                SetStatus("Shortcuts auf Standardwerte zurückgesetzt.");
            });

            // A top-down cursor; each editor action row takes 24 units, starting below the header
            // at 106.
            float y = 82f;
            Text editorHeader = StudioUIFactory.CreateText("ShortcutActionHeader", panel.transform, "EDITOR-AKTIONEN", 11, StudioOrange, TextAnchor.MiddleLeft);
            editorHeader.fontStyle = FontStyle.Bold;
            StudioUIFactory.SetTopLeft(editorHeader.rectTransform, 22, y, 300, 22);
            y += 24;

            // Labels and ActionIds are read by the same index, so their order has to match.
            for (int i = 0; i < StudioShortcutBindings.ActionIds.Length; i++)
            {
                string id = StudioShortcutBindings.ActionIds[i];
                StudioUIFactory.SetTopLeft(StudioUIFactory.CreateText("ShortcutLabel_" + id, panel.transform, StudioShortcutBindings.Labels[i], 11, StudioPalette.Text, TextAnchor.MiddleLeft).rectTransform, 24, y, 390, 22);
                Button bind = StudioUIFactory.CreateButton("ShortcutBind_" + id, panel.transform, "Belegen", 10, StudioTile, StudioPalette.Text);
                StudioUIFactory.SetTopLeft(bind.GetComponent<RectTransform>(), 550, y + 1, 150f, 20);
                // id and bind are declared inside the loop, so each listener captures its own
                // action and button.
                bind.onClick.AddListener(delegate { BeginShortcutCapture(id, bind); });
                _shortcutButtons[id] = bind;
                Button clear = StudioUIFactory.CreateButton("ShortcutClear_" + id, panel.transform, "X", 10, new Color(0.55f, 0.08f, 0.05f), StudioPalette.Text);
                StudioUIFactory.SetTopLeft(clear.GetComponent<RectTransform>(), 704, y + 1, 26, 20);
                clear.onClick.AddListener(delegate
                {
                    // KeyCode.None with no modifiers leaves the action unbound.
                    StudioShortcutBindings.SetBinding(id, KeyCode.None, false, false, false);
                    RefreshShortcutLabels();
                });
                y += 24;
            }

            // Extra gap before the custom section.
            y += 4;

            Text customHeader = StudioUIFactory.CreateText("CustomHeader", panel.transform, "EIGENE SHORTCUTS · Ziel anklicken und mit Alt+P bestätigen.", 10, StudioOrange, TextAnchor.MiddleLeft);
            customHeader.fontStyle = FontStyle.Bold;
            StudioUIFactory.SetTopLeft(customHeader.rectTransform, 22, y, 716, 24);
            y += 26;

            // The custom rows scroll vertically in a 142 unit high box; RectMask2D clips rows
            // outside the viewport.
            GameObject scrollHost = StudioUIFactory.CreateRect("CustomRowsScroll", panel.transform, StudioTile);
            StudioUIFactory.SetTopLeft(scrollHost.GetComponent<RectTransform>(), 22, y, 716, 142);
            ScrollRect scroll = scrollHost.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            GameObject viewport = StudioUIFactory.CreateRect("CustomRowsViewport", scrollHost.transform, new Color(0f, 0f, 0f, 0.25f));
            StudioUIFactory.Stretch(viewport.GetComponent<RectTransform>(), 0, 0, 0, 0);
            viewport.AddComponent<RectMask2D>();
            GameObject content = StudioUIFactory.CreateRect("CustomRowsContent", viewport.transform, new Color(0f, 0f, 0f, 0f));
            RectTransform contentRect = content.GetComponent<RectTransform>();
            // Content is anchored to the top edge and grows downward; RebuildCustomRows sets its
            // height.
            contentRect.anchorMin = new Vector2(0f, 1f); contentRect.anchorMax = new Vector2(1f, 1f); contentRect.pivot = new Vector2(0f, 1f);
            contentRect.anchoredPosition = Vector2.zero; contentRect.sizeDelta = new Vector2(0, 0);
            scroll.viewport = viewport.GetComponent<RectTransform>(); scroll.content = contentRect;
            // This must be set before RebuildCustomRows below, which does nothing while the
            // content is missing.
            _customRowsContent = content.transform;
            Button addButton = StudioUIFactory.CreateButton("AddCustom", panel.transform, "+ Shortcut", 10, StudioPalette.Button, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(addButton.GetComponent<RectTransform>(), 22, y + 148, 110, 24);
            // Slot 0 starts a new custom shortcut instead of retargeting one.
            addButton.onClick.AddListener(delegate { BeginTargetSelection(0); });
            Button close = StudioUIFactory.CreateButton("ShortcutsClose", panel.transform, "Schließen", 12, StudioPalette.Button, StudioPalette.Text);
            StudioUIFactory.SetTopLeft(close.GetComponent<RectTransform>(), 580, 805, 150f, 30);
            close.onClick.AddListener(CloseShortcutsOverlay);
            // The overlay starts hidden; OpenShortcutsOverlay shows it.
            _shortcutsOverlay.SetActive(false);
            RebuildCustomRows();
            RefreshShortcutLabels();
        }

        /// <summary>
        /// Shows the editor on top of the workspace and makes it modal, which also hides the
        /// selection numbers.
        /// </summary>
        private void OpenShortcutsOverlay()
        {
            HideTopMenu();
            // Opening ends any target pick and key capture, so no earlier state carries into the
            // editor.
            _pickingShortcutTarget = false;
            _shortcutsOpen = true;
            _shortcutCaptureId = string.Empty;
            if (_shortcutsOverlay != null) { _shortcutsOverlay.SetActive(true); _shortcutsOverlay.transform.SetAsLastSibling(); }
            // Rows are rebuilt on every open, because Alt+P may have just added or retargeted a
            // custom slot.
            _modalUiOpen = true;
            RebuildCustomRows();
            RefreshShortcutLabels();
        }

        /// <summary>
        /// Ends any key capture and clears the modal flag, so normal workspace input resumes.
        /// </summary>
        private void CloseShortcutsOverlay()
        {
            _shortcutsOpen = false;
            _shortcutCaptureId = string.Empty;
            if (_shortcutsOverlay != null) _shortcutsOverlay.SetActive(false);
            _modalUiOpen = false;
        }

        /// <summary>
        /// Writes the current binding onto every bind button of the overlay, built-in and custom.
        /// The button that waits for a key says so instead.
        /// </summary>
        private void RefreshShortcutLabels()
        {
            foreach (KeyValuePair<string, Button> pair in _shortcutButtons)
            {
                SetText(pair.Value.GetComponentInChildren<Text>(true), StudioShortcutBindings.GetBindingLabel(pair.Key));
            }

            foreach (KeyValuePair<int, Button> pair in _customKeyButtons)
            {
                SetText(pair.Value.GetComponentInChildren<Text>(true), StudioShortcutBindings.GetCustomBindingLabel(pair.Key));
            }

            if (!string.IsNullOrEmpty(_shortcutCaptureId) && _shortcutCaptureButton != null)
            {
                SetText(_shortcutCaptureButton.GetComponentInChildren<Text>(true), "Taste drücken ...");
            }
        }

        /// <summary>
        /// Waits for a key combination for a built-in action id, or for a custom slot given as
        /// "Custom" plus its number. HandleShortcutsOverlayInput binds the next key that goes down.
        /// </summary>
        private void BeginShortcutCapture(string id, Button button)
        {
            _shortcutCaptureId = id ?? string.Empty;
            _shortcutCaptureButton = button;
            // The click that started the capture falls in this frame, so keys are read from the
            // next frame on.
            _shortcutCaptureStartedFrame = Time.frameCount;
            RefreshShortcutLabels();
            SetStatus("Tastenkombination drücken (mit Ctrl/Alt/Shift möglich). Backspace hebt die Belegung auf, Esc bricht ab.");
        }

        /// <summary>
        /// Runs before every other shortcut. While a target is picked, Alt+P takes the last clicked
        /// target and Esc cancels; both reopen the overlay. While the overlay is open it binds the
        /// captured key or closes on Esc, and like the tutorial it consumes all other input.
        /// </summary>
        private bool HandleShortcutsOverlayInput()
        {
            if (_pickingShortcutTarget)
            {
                // Alt+P is read only while picking; either Alt key counts.
                bool altDown = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                if (altDown && Input.GetKeyDown(KeyCode.P))
                {
                    if (string.IsNullOrEmpty(_pickedTarget))
                    {
                        SetStatus("Eigener Shortcut: zuerst eine Schaltfläche oder ein Bauteil anklicken, dann Alt+P.");
                        return true;
                    }

                    // Slot 0 makes a new shortcut, which takes the picked label as its first name.
                    int slot = _replaceCustomSlot > 0 ? _replaceCustomSlot : StudioShortcutBindings.AddCustom();
                    if (slot > 0)
                    {
                        StudioShortcutBindings.SetCustomActions(slot, _pickedTarget);
                        if (_replaceCustomSlot <= 0) StudioShortcutBindings.SetCustomName(slot, _pickedLabel);
                    }

                    string picked = _pickedLabel;
                    OpenShortcutsOverlay();
                    SetStatus("Eigener Shortcut: Ziel '" + picked + "' übernommen. Jetzt Namen und Tastenkombination festlegen.");
                    return true;
                }

                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    OpenShortcutsOverlay();
                    SetStatus("Zielauswahl abgebrochen.");
                    return true;
                }

                // While picking, everything else passes through, so the user can click the target
                // in the normal UI.
                return false;
            }

            if (!_shortcutsOpen) return false;
            // Open editor without a capture: input is swallowed, and Esc closes only when no text
            // field has focus, so Esc in a name field does not close the editor.
            if (string.IsNullOrEmpty(_shortcutCaptureId))
            {
                if (Input.GetKeyDown(KeyCode.Escape) && !IsTextInputActive()) CloseShortcutsOverlay();
                return true;
            }

            if (Time.frameCount == _shortcutCaptureStartedFrame) return true;
            // Scans every key code for one that went down this frame; the first usable key ends
            // the capture.
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                if (key == KeyCode.None || !Input.GetKeyDown(key)) continue;
                // Modifiers only count together with a key. Mouse and joystick buttons are not
                // bound, so the clicks in the overlay never become a shortcut.
                if (key == KeyCode.LeftControl || key == KeyCode.RightControl || key == KeyCode.LeftAlt || key == KeyCode.RightAlt ||
                    key == KeyCode.LeftShift || key == KeyCode.RightShift || key == KeyCode.LeftCommand || key == KeyCode.RightCommand) continue;
                string keyName = key.ToString();
                if (keyName.StartsWith("Mouse", StringComparison.Ordinal) || keyName.StartsWith("Joystick", StringComparison.Ordinal)) continue;

                // Esc ends the capture without changing the binding; any other key writes the
                // binding with the modifiers held at that moment.
                if (key != KeyCode.Escape)
                {
                    // Backspace clears the binding, as the config entries describe.
                    KeyCode bound = key == KeyCode.Backspace ? KeyCode.None : key;
                    bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                    bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                    bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                    if (StudioShortcutBindings.IsKnownAction(_shortcutCaptureId))
                        StudioShortcutBindings.SetBinding(_shortcutCaptureId, bound, ctrl, alt, shift);
                    else
                        StudioShortcutBindings.SetCustomBinding(int.Parse(_shortcutCaptureId.Substring("Custom".Length)), bound, ctrl, alt, shift);
                }

                // Capture state is cleared before the labels refresh, so the waiting text is
                // replaced by the new binding.
                _shortcutCaptureId = string.Empty;
                _shortcutCaptureButton = null;
                RefreshShortcutLabels();
                SetStatus(key == KeyCode.Escape ? "Belegung abgebrochen." : key == KeyCode.Backspace ? "Belegung aufgehoben." : "Shortcut belegt.");
                break;
            }

            return true;
        }

        /// <summary>
        /// One row per custom slot: name field, target, key button, X to clear the key, Ziel to
        /// pick a new target and Löschen. The content is sized to the rows so the list scrolls.
        /// </summary>
        private void RebuildCustomRows()
        {
            if (_customRowsContent == null) return;
            ClearChildren(_customRowsContent);
            _customKeyButtons.Clear();
            // Rows are 26 units apart, starting 4 units below the top.
            float y = 4f;
            // Custom slots are numbered from 1 up to the count.
            int count = StudioShortcutBindings.GetCustomCount();
            for (int slot = 1; slot <= count; slot++)
            {
                // A per-iteration copy, so each listener closes over its own slot.
                int captured = slot;
                InputField nameInput = CreateStudioInputField(_customRowsContent, "CustomName_" + slot, StudioShortcutBindings.GetCustomName(slot), 6f, y, 170f, 22f);
                nameInput.onEndEdit.AddListener(delegate(string value) { StudioShortcutBindings.SetCustomName(captured, value); });
                Text target = StudioUIFactory.CreateText("CustomTarget_" + slot, _customRowsContent, StudioShortcutBindings.GetCustomActions(slot), 9, StudioPalette.MutedText, TextAnchor.MiddleLeft);
                StudioUIFactory.SetTopLeft(target.rectTransform, 182f, y, 236f, 22f);
                Button key = StudioUIFactory.CreateButton("CustomKey_" + slot, _customRowsContent, string.Empty, 10, StudioTile, StudioPalette.Text);
                StudioUIFactory.SetTopLeft(key.GetComponent<RectTransform>(), 424f, y, 130f, 22f);
                key.onClick.AddListener(delegate { BeginShortcutCapture("Custom" + captured, key); });
                _customKeyButtons[slot] = key;
                Button clear = StudioUIFactory.CreateButton("CustomClear_" + slot, _customRowsContent, "X", 10, new Color(0.55f, 0.08f, 0.05f), StudioPalette.Text);
                StudioUIFactory.SetTopLeft(clear.GetComponent<RectTransform>(), 558f, y, 26f, 22f);
                clear.onClick.AddListener(delegate
                {
                    StudioShortcutBindings.SetCustomBinding(captured, KeyCode.None, false, false, false);
                    RefreshShortcutLabels();
                });
                Button retarget = StudioUIFactory.CreateButton("CustomPickTarget_" + slot, _customRowsContent, "Ziel", 10, StudioPalette.Button, StudioPalette.Text);
                StudioUIFactory.SetTopLeft(retarget.GetComponent<RectTransform>(), 588f, y, 54f, 22f);
                retarget.onClick.AddListener(delegate { BeginTargetSelection(captured); });
                Button remove = StudioUIFactory.CreateButton("CustomDelete_" + slot, _customRowsContent, "Löschen", 10, StudioPalette.Button, StudioPalette.Text);
                StudioUIFactory.SetTopLeft(remove.GetComponent<RectTransform>(), 646f, y, 64f, 22f);
                remove.onClick.AddListener(delegate
                {
                    StudioShortcutBindings.DeleteCustom(captured);
                    RebuildCustomRows();
                    RefreshShortcutLabels();
                });
                y += 26f;
            }

            // The content height follows the rows: three slots end at y 82 and give a height of
            // 86.
            _customRowsContent.GetComponent<RectTransform>().sizeDelta = new Vector2(0f, y + 4f);
        }

        /// <summary>
        /// Closes the overlay so a button or a piece can be clicked as the target. Slot 0 makes a
        /// new custom shortcut on Alt+P; any other slot gets its target replaced.
        /// </summary>
        private void BeginTargetSelection(int slot)
        {
            CloseShortcutsOverlay();
            // The slot is kept so Alt+P knows whether to create a shortcut or replace a target.
            _replaceCustomSlot = slot;
            _pickedTarget = string.Empty;
            _pickedLabel = string.Empty;
            _pickingShortcutTarget = true;
            SetStatus("Eigener Shortcut: Schaltfläche oder Bauteil anklicken, dann Alt+P. Esc bricht ab.");
        }

        /// <summary>
        /// Fires the first custom shortcut whose keys went down and marks the frame, so no built-in
        /// shortcut reacts to the same press. Silent while shortcuts are edited or text is typed.
        /// </summary>
        private bool HandleCustomShortcutInput()
        {
            // No custom shortcut fires while the editor is open, a target is picked or text is
            // typed, so keys typed there do not trigger actions.
            if (_shortcutsOpen || _pickingShortcutTarget || IsTextInputActive()) return false;
            int count = StudioShortcutBindings.GetCustomCount();
            for (int slot = 1; slot <= count; slot++)
            {
                if (!StudioShortcutBindings.IsCustomShortcutDown(slot)) continue;
                // Set before the action runs, so HasHandledCustomShortcutThisFrame is true for the
                // rest of this frame.
                _lastCustomShortcutFrame = Time.frameCount;
                string action = StudioShortcutBindings.GetCustomActions(slot);
                string name = StudioShortcutBindings.GetCustomName(slot);
                // The flag keeps CaptureShortcutButton from reading the invoked click as a pick.
                _runningShortcutAction = true;
                try
                {
                    // Build and vegetation targets select the piece by prefab name, with the
                    // custom name passed along.
                    if (action.StartsWith("Build:", StringComparison.Ordinal)) SelectBuildMaterial(action.Substring("Build:".Length), name);
                    else if (action.StartsWith("Vegetation:", StringComparison.Ordinal)) SelectVegetationMaterial(action.Substring("Vegetation:".Length), name);
                    else
                    {
                        // Any other action names a button, with or without the "Button:" prefix;
                        // the button's own click handlers run as if it were clicked.
                        Button target = FindCustomShortcutButton(action.StartsWith("Button:", StringComparison.Ordinal) ? action.Substring("Button:".Length) : action);
                        if (target != null) target.onClick.Invoke();
                        else SetStatus("Eigener Shortcut '" + name + "': Ziel nicht gefunden.");
                    }
                }
                finally
                {
                    _runningShortcutAction = false;
                }

                // Only the first matching slot fires; later slots are not checked in this frame.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Finds a workspace button by its object name, hidden ones included; a visible match wins.
        /// </summary>
        private Button FindCustomShortcutButton(string name)
        {
            // Inactive buttons are included in the search, so a target in a hidden panel is still
            // found.
            if (_root == null) return null;
            Button found = null;
            Button[] buttons = _root.GetComponentsInChildren<Button>(true);
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i].name != name) continue;
                // A visible match returns at once; otherwise the first hidden match in hierarchy
                // order is used.
                if (buttons[i].gameObject.activeInHierarchy) return buttons[i];
                if (found == null) found = buttons[i];
            }

            return found;
        }

        /// <summary>
        /// Every factory button reports its clicks here before its own listeners. Only while a
        /// custom-shortcut target is picked is the click kept, by the button's object name.
        /// </summary>
        internal static void CaptureShortcutButton(Button button)
        {
            // The static entry works through the current instance; without one, or outside a
            // target pick, clicks are ignored.
            WorkspaceCanvasModule instance = _activeInstance;
            if (instance == null || button == null || !instance._pickingShortcutTarget || instance._runningShortcutAction) return;
            Text label = button.GetComponentInChildren<Text>(true);
            // The target is stored by object name, the form FindCustomShortcutButton looks up
            // later.
            instance._pickedTarget = "Button:" + button.name;
            // The button's visible text is preferred as the label, with the object name as
            // fallback.
            instance._pickedLabel = label != null && !string.IsNullOrEmpty(label.text) ? label.text : button.name;
            instance.SetStatus("Ziel gewählt: " + instance._pickedLabel + " | Alt+P bestätigt, Esc bricht ab.");
        }

        /// <summary>
        /// Build and vegetation tiles report their piece right after the button click, so while a
        /// target is picked the piece replaces the tile button as the target.
        /// </summary>
        private void CapturePrefabShortcut(string prefabName, string label, bool vegetation)
        {
            if (!_pickingShortcutTarget || _runningShortcutAction || string.IsNullOrEmpty(prefabName)) return;
            // A later click overwrites the earlier one, so the last clicked tile or button is what
            // Alt+P takes.
            _pickedTarget = (vegetation ? "Vegetation:" : "Build:") + prefabName;
            _pickedLabel = string.IsNullOrEmpty(label) ? prefabName : label;
            SetStatus("Ziel gewählt: " + _pickedLabel + " | Alt+P bestätigt, Esc bricht ab.");
        }
    }
}
