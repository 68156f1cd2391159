/*
 * Handles pointer and key input for the studio's selection modes: click selection, point-based
 * polygon selection on object snap corners, the rotation anchor for selection axes, repeat pasting
 * for quick-pick, and cleanup of piece display names. A click finds its target through a chain of
 * fallbacks, then selects it, toggles it or selects its connected assembly. In point selection,
 * HandleFourPointSelectionInput runs each frame: it updates the H freeze, refreshes the preview,
 * then handles undo, cancel, Q/E cycling, Enter and left clicks. The hover snap cache (points
 * list, owning object, active index) is shared by all point-selection methods. It is rebuilt when
 * the hovered object changes and kept fixed while frozen. Placed points, their anchor targets and
 * their markers are three lists kept in step by index.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using ValheimAxiom.Core;
using ValheimAxiom.Studio;

namespace ValheimAxiom.Studio.Selection
{
    public sealed partial class StudioSelectionHover : EditorModule
    {
        /// <summary>
        /// True only during a direct-move drag that is not in source-snap picker mode and has no
        /// move or rotation drag running, and only when a build move is pending or the move came
        /// from a paste while quick-pick repeat is active. A paste-driven drag with repeat off
        /// returns false.
        /// </summary>
        private bool IsInstantPlacementConfirmMode()
        {
            if (!_directMoveDragging || _directMoveSourceSnapPickerModeActive || _moveDragging || _rotationDragging)
                return false;
            if (_activeBuildMovePending)
                return true;
            if (_activeDirectMoveFromPaste && _quickPickRepeatActive)
                return true;
            return false;
        }

        /// <summary>
        /// A fresh left press in this frame clears all five suppress flags and returns false, so a
        /// new press is never deferred. On any other frame the method returns true while any flag
        /// is still set. Each flag stays set until the next press, not until the button is
        /// released.
        /// </summary>
        private bool ShouldDeferDirectMoveConfirmClick()
        {
            if (Input.GetMouseButtonDown(0))
            {
                _buildSuppressConfirmUntilMouseUp = false;
                _quickPickSuppressConfirmUntilMouseUp = false;
                _pasteSuppressConfirmUntilMouseUp = false;
                _directMoveTargetSnapSuppressConfirmUntilMouseUp = false;
                _directMoveSourceSnapSuppressConfirmUntilMouseUp = false;
                return false;
            }

            return _buildSuppressConfirmUntilMouseUp
                || _quickPickSuppressConfirmUntilMouseUp
                || _pasteSuppressConfirmUntilMouseUp
                || _directMoveTargetSnapSuppressConfirmUntilMouseUp
                || _directMoveSourceSnapSuppressConfirmUntilMouseUp;
        }

        /// <summary>
        /// Returns true in every mode, so the move gizmo is never hidden by this check.
        /// </summary>
        private bool ShouldShowMoveGizmo()
        {
            return true;
        }
        /// <summary>
        /// After this call GetSelectionAxisRotation returns identity. Any pending anchor target is
        /// dropped as well.
        /// </summary>
        private void ClearSelectionAxisAnchor()
        {
            _hasSelectionAxisAnchor = false;
            _selectionAxisAnchorRotation = Quaternion.identity;
            _pendingSelectionAxisAnchorTarget = default(HoverTarget);
        }

        /// <summary>
        /// Stores the target's world rotation as the axis anchor. An invalid or destroyed target
        /// leaves the previous anchor unchanged.
        /// </summary>
        private void CaptureSelectionAxisAnchorFromTarget(HoverTarget target)
        {
            if (!target.IsValid || target.GameObject == null)
                return;

            _selectionAxisAnchorRotation = target.GameObject.transform.rotation;
            _hasSelectionAxisAnchor = true;
        }

        /// <summary>
        /// Returns identity when no anchor was captured, which keeps the selection axes aligned to
        /// world space.
        /// </summary>
        private Quaternion GetSelectionAxisRotation()
        {
            if (!_hasSelectionAxisAnchor)
                return Quaternion.identity;

            return _selectionAxisAnchorRotation;
        }

        /// <summary>
        /// Pastes the clipboard again and starts a free move for the next repeat placement. It
        /// returns false without pasting when repeat is off or the clipboard is empty.
        /// _pasteAtOriginalLocation is forced to false only for this call and is restored in the
        /// finally block, so the user's setting survives even if the paste throws.
        /// </summary>
        private bool TryStartNextQuickPickRepeat(Camera camera)
        {
            if (!_quickPickRepeatActive || _clipboardObjects.Count == 0)
                return false;

            bool originalLocation = _pasteAtOriginalLocation;
            try
            {
                // Für den Repeat nicht am Originalort einfügen, sondern frei platzieren.
                _pasteAtOriginalLocation = false;
                bool started = PasteClipboardAndStartMove(camera);
                if (started)
                {
                    // Falls LMB beim Uebergang exakt noch gehalten wird, warten bis released.
                    _quickPickSuppressConfirmUntilMouseUp = Input.GetMouseButton(0);
                    if (!string.IsNullOrEmpty(_quickPickRepeatLabel))
                        LogClick("Quick-Pick: nächstes '" + _quickPickRepeatLabel + "' als Repeat-Placement vorbereitet. LMB setzt weiter, RMB/Esc beendet.");
                }
                return started;
            }
            finally
            {
                _pasteAtOriginalLocation = originalLocation;
            }
        }

        /// <summary>
        /// Reads Piece.m_name through reflection, public or not. It falls back to the prefab name
        /// when the field is missing, null, empty or the read throws. The result is then passed
        /// through CleanCloneName, stripped of "$piece_" and "$item_", has underscores turned into
        /// spaces, and gets the first letter of each word upper-cased. For example,
        /// "$piece_wood_wall", if CleanCloneName leaves it unchanged, becomes "wood wall" and then
        /// "Wood Wall".
        /// </summary>
        private static string TryGetPieceDisplayName(Piece piece, string fallbackPrefabName)
        {
            string raw = null;
            try
            {
                if (piece != null)
                {
                    FieldInfo nameField = typeof(Piece).GetField("m_name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    object value = nameField != null ? nameField.GetValue(piece) : null;
                    if (value != null)
                        raw = value.ToString();
                }
            }
            catch
            {
                // Falls die Valheim-Version das Feld umbenennt, bleibt der Prefab-Name als Fallback bestehen.
            }

            if (string.IsNullOrEmpty(raw))
                raw = fallbackPrefabName;

            raw = CleanCloneName(raw);
            raw = raw.Replace("$piece_", string.Empty).Replace("$item_", string.Empty);
            raw = raw.Replace("_", " ").Trim();
            // If stripping leaves nothing, the fallback prefab name is used as it is, without the
            // clean-up above.
            if (string.IsNullOrEmpty(raw))
                raw = fallbackPrefabName;

            string[] parts = raw.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                if (part.Length == 0)
                    continue;
                if (part.Length == 1)
                    parts[i] = part.ToUpperInvariant();
                else
                    parts[i] = char.ToUpperInvariant(part[0]) + part.Substring(1);
            }

            // When no words remain after splitting, the fallback is returned without
            // capitalization.
            if (parts.Length == 0)
                return fallbackPrefabName;
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Resolves the click target in this order, and each step runs only if the earlier ones
        /// gave no valid target: a fresh raycast from FindClickTarget, the hover target passed in
        /// for this frame, the sticky _hoveredTarget while unscaledTime is at or before
        /// _keepHoverUntil, then _lastValidTarget if it was recorded no more than
        /// ClickMemorySeconds ago. If the raycast reports success but its target is invalid, the
        /// chain still moves on.
        /// </summary>
        private void HandleSelectionClick(HoverTarget targetUnderMouse, Camera camera, bool additiveClick)
        {
            HoverTarget target = default(HoverTarget);
            HoverTarget rayTarget = default(HoverTarget);

            if (camera != null && FindClickTarget(camera, out rayTarget))
            {
                target = rayTarget;
                LogClick("Click: using fresh ray target '" + target.GameObject.name + "' (Piece=" + (target.Piece != null ? target.Piece.name : "null") + ", WearNTear=" + (target.WearNTear != null ? "yes" : "no") + ").");
            }
            if (!target.IsValid && targetUnderMouse.IsValid)
            {
                target = targetUnderMouse;
                LogClick("Click: fresh ray missed, using current-frame hover target '" + target.GameObject.name + "' (Piece=" + (target.Piece != null ? target.Piece.name : "null") + ", WearNTear=" + (target.WearNTear != null ? "yes" : "no") + ").");
            }
            if (!target.IsValid && _hoveredTarget.IsValid && Time.unscaledTime <= _keepHoverUntil)
            {
                LogClick("Click: fresh ray/current-frame target invalid, falling back to sticky hover (" + (_hoveredTarget.IsValid ? _hoveredTarget.GameObject.name : "none") + ").");
                target = _hoveredTarget;
            }
            if (!target.IsValid && _lastValidTarget.IsValid && Time.unscaledTime - _lastValidTargetTime <= ClickMemorySeconds)
            {
                target = _lastValidTarget;
                LogClick("Click: using short hover-memory target '" + target.GameObject.name + "'.");
            }

            // With nothing selectable, a plain click clears the whole selection, but an additive
            // click keeps the existing multi-selection.
            if (!target.IsValid || !IsSelectableTarget(target))
            {
                if (additiveClick)
                {
                    LogClick("Alt+Click: no selectable target. Multi-selection unchanged.");
                }
                else
                {
                    LogClick("Click: no selectable target. Clearing selection.");
                    ClearSelection();
                }
                return;
            }

            SetHover(target);

            // While the structural-integrity preview menu is open, its ConnectedPicking setting
            // overrides this module's own connected-snap flag.
            bool connectedPicking = StudioStructuralIntegrityPreview.MenuActive
                ? StudioStructuralIntegrityPreview.ConnectedPicking
                : _connectedSnapSelectionEnabled;
            if (connectedPicking)
            {
                SelectConnectedSnapAssembly(target, additiveClick);
                return;
            }

            if (additiveClick)
            {
                ToggleSelection(target, "Alt+Click");
                return;
            }

            // A plain click on a target that is already selected removes only that target and
            // leaves the rest. For example, with A and B selected, clicking B leaves A selected. A
            // click on an unselected target replaces the whole selection with that target.
            int existing = IndexOfSelection(target);
            if (existing >= 0)
            {
                RemoveSelectionAt(existing);
                LogClick("Click: removed selected '" + target.GameObject.name + "'. Selection count: " + _selectedTargets.Count + ".");
                RefreshSelection();
                return;
            }

            LogClick("Click: selecting only '" + target.GameObject.name + "'.");
            SelectSingle(target);
        }
        /// <summary>
        /// Runs every frame while point selection is active. Any pending rectangle drag is
        /// cancelled first. Undo and Escape/right-click return before the preview runs. The freeze
        /// update and preview refresh run before Q/E, so cycling works on the cache for the object
        /// under the mouse in this frame. Enter commits early, and a left click adds a point.
        /// </summary>
        private void HandleFourPointSelectionInput(HoverTarget targetUnderMouse, Camera camera)
        {
            _leftMouseSelectionDown = false;
            _dragSelecting = false;
            ClearDragPreviewVisuals();

            // Undo is checked first, so it works even when nothing is hovered.
            if (GetUndoShortcutDown())
            {
                if (!RemoveLastFourPointSelectionPoint(true))
                    LogClick("Punkt-Selektion: kein gesetzter Snappunkt zum Rückgängig machen.");
                return;
            }

            // Escape or right-click only drops the placed points and hover cache; point-selection
            // mode itself stays on.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1))
            {
                ClearFourPointSelectionState();
                LogClick("Punkt-Selektion: Punkte gelöscht. Modus bleibt aktiv.");
                return;
            }

            // H friert Objekt + Snappunkte ein.
            UpdateFourPointSelectionSnapFreezeState(targetUnderMouse, camera);
            RefreshFourPointSelectionPreview(targetUnderMouse, camera);

            // Q/E schaltet die Snappunkte durch.
            if (GetPlainKeyDown(KeyCode.Q, "q"))
            {
                CycleFourPointSelectionHoverSnap(-1, camera);
                return;
            }

            if (GetPlainKeyDown(KeyCode.E, "e"))
            {
                CycleFourPointSelectionHoverSnap(1, camera);
                return;
            }

            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                // Enter can commit before the configured count is reached, as soon as at least
                // PolygonSelectionPointMinimum points exist.
                if (_fourPointSelectionPoints.Count >= PolygonSelectionPointMinimum)
                {
                    SelectTargetsInsidePolygonRegion();
                    ClearFourPointSelectionState();
                }
                else
                {
                    LogClick("Punkt-Selektion: mindestens " + PolygonSelectionPointMinimum + " Snappunkte setzen (oder Slider-Anzahl erreichen), dann Enter.");
                }
                return;
            }

            if (!Input.GetMouseButtonDown(0))
                return;

            // Clicks over UI never add a point.
            if (IsPointerBlockedByUi())
                return;

            // A click close to another snap marker makes that marker active first, so the point
            // added is the one clicked rather than the one chosen earlier with Q/E.
            TryPickFourPointSelectionHoverSnapByMouse(camera, Input.mousePosition);

            Vector3 anchor;
            if (!TryGetFourPointSelectionAnchor(targetUnderMouse, camera, Input.mousePosition, out anchor))
            {
                LogClick("Punkt-Selektion: kein gültiges Objekt mit eigenen Snappunkten unter der Maus. Hover ein Objekt und wähle mit Q/E dessen Snappunkte.");
                return;
            }

            // The target count is read once and used both for the log and for the auto-commit
            // check below.
            int polygonPointCount = PolygonSelectionPointCount;
            _fourPointSelectionPoints.Add(anchor);
            // One anchor-target entry is added for every point, with a default entry when the
            // owner is invalid or not selectable. This keeps the list the same length as the
            // points, so undo can remove by the same index.
            HoverTarget anchorTarget = GetFourPointSelectionCurrentAnchorTarget(targetUnderMouse);
            if (anchorTarget.IsValid && IsSelectableTarget(anchorTarget))
                _fourPointSelectionAnchorTargets.Add(anchorTarget);
            else
                _fourPointSelectionAnchorTargets.Add(default(HoverTarget));
            AddFourPointSelectionPlacedMarker(anchor, camera);
            LogClick("Punkt-Selektion: Punkt " + _fourPointSelectionPoints.Count + "/" + polygonPointCount + " gesetzt (Snappunkt: " + FormatVectorShort(anchor) + ").");

            // Reaching the configured count commits at once. With a count of 4, the fourth click
            // selects the region and resets all point state.
            if (_fourPointSelectionPoints.Count >= polygonPointCount)
            {
                SelectTargetsInsidePolygonRegion();
                ClearFourPointSelectionState();
            }
        }

        /// <summary>
        /// Has three outcomes. With no camera or with the pointer over UI, all hover visuals are
        /// hidden. With no anchor under the mouse, hover visuals are hidden but placed markers are
        /// still rescaled for the current camera distance. With an anchor, the hover snap markers
        /// and the object highlight are shown. TryGetFourPointSelectionAnchor may rebuild or clear
        /// the hover cache as a side effect.
        /// </summary>
        private void RefreshFourPointSelectionPreview(HoverTarget targetUnderMouse, Camera camera)
        {
            if (camera == null || IsPointerBlockedByUi())
            {
                HideFourPointSelectionPreviewMarker();
                HideFourPointSelectionHoverSnapMarkers();
                ClearFourPointSelectionHighlight();
                return;
            }

            Vector3 anchor;
            if (!TryGetFourPointSelectionAnchor(targetUnderMouse, camera, Input.mousePosition, out anchor))
            {
                HideFourPointSelectionPreviewMarker();
                HideFourPointSelectionHoverSnapMarkers();
                RefreshFourPointSelectionPlacedMarkerScales(camera);
                ClearFourPointSelectionHighlight();
                return;
            }

            // Der normale Snap-Preview-Marker soll nicht zusätzlich zur aktuellen Glow-Markierung angezeigt werden.
            HideFourPointSelectionPreviewMarker();
            RefreshFourPointSelectionHoverSnapMarkerVisuals(camera);
            RefreshFourPointSelectionPlacedMarkerScales(camera);
            RefreshFourPointSelectionHighlight(targetUnderMouse);
        }

        /// <summary>
        /// Resets the placed points, buffer, anchor targets, hover cache and freeze, hides all
        /// preview visuals and destroys each placed marker. Entries that compare equal to null,
        /// such as already destroyed markers, are skipped before the list is emptied.
        /// </summary>
        private void ClearFourPointSelectionState()
        {
            _fourPointSelectionPoints.Clear();
            _fourPointSelectionBuffer.Clear();
            _fourPointSelectionAnchorTargets.Clear();
            _fourPointSelectionHoverSnapPoints.Clear();
            _fourPointSelectionHoverObject = null;
            _fourPointSelectionHoverSnapIndex = 0;
            _fourPointSelectionSnapFreezeActive = false;
            HideFourPointSelectionPreviewMarker();
            HideFourPointSelectionHoverSnapMarkers();
            ClearFourPointSelectionHighlight();
            for (int i = 0; i < _fourPointSelectionPlacedMarkers.Count; i++)
            {
                if (_fourPointSelectionPlacedMarkers[i] != null)
                    GameObject.Destroy(_fourPointSelectionPlacedMarkers[i]);
            }
            _fourPointSelectionPlacedMarkers.Clear();
        }

        /// <summary>
        /// Removes the last point together with the anchor target and marker at the same index. If
        /// either list is out of step and has no entry at that index, its last entry is removed
        /// instead. It returns false only when there is no point to remove.
        /// </summary>
        private bool RemoveLastFourPointSelectionPoint(bool log)
        {
            if (_fourPointSelectionPoints.Count == 0)
                return false;

            int removedIndex = _fourPointSelectionPoints.Count - 1;
            _fourPointSelectionPoints.RemoveAt(removedIndex);
            if (removedIndex >= 0 && removedIndex < _fourPointSelectionAnchorTargets.Count)
                _fourPointSelectionAnchorTargets.RemoveAt(removedIndex);
            else if (_fourPointSelectionAnchorTargets.Count > 0)
                _fourPointSelectionAnchorTargets.RemoveAt(_fourPointSelectionAnchorTargets.Count - 1);

            if (removedIndex >= 0 && removedIndex < _fourPointSelectionPlacedMarkers.Count)
            {
                GameObject marker = _fourPointSelectionPlacedMarkers[removedIndex];
                if (marker != null)
                    GameObject.Destroy(marker);
                _fourPointSelectionPlacedMarkers.RemoveAt(removedIndex);
            }
            else if (_fourPointSelectionPlacedMarkers.Count > 0)
            {
                int lastIndex = _fourPointSelectionPlacedMarkers.Count - 1;
                GameObject marker = _fourPointSelectionPlacedMarkers[lastIndex];
                if (marker != null)
                    GameObject.Destroy(marker);
                _fourPointSelectionPlacedMarkers.RemoveAt(lastIndex);
            }

            if (log)
                LogClick("Punkt-Selektion: letzten Snappunkt gelöscht. Punkte: " + _fourPointSelectionPoints.Count + "/" + PolygonSelectionPointCount + ".");
            return true;
        }

        /// <summary>
        /// A frozen object wins over the mouse hover, so points placed while H is held belong to
        /// the frozen object. After that come the live hover target and the last cached hover
        /// object. When none apply, a default target is returned.
        /// </summary>
        private HoverTarget GetFourPointSelectionCurrentAnchorTarget(HoverTarget targetUnderMouse)
        {
            if (_fourPointSelectionSnapFreezeActive && _fourPointSelectionHoverObject != null)
                return ResolveTargetFromTransform(_fourPointSelectionHoverObject.transform);

            if (targetUnderMouse.IsValid && targetUnderMouse.GameObject != null)
                return targetUnderMouse;

            if (_fourPointSelectionHoverObject != null)
                return ResolveTargetFromTransform(_fourPointSelectionHoverObject.transform);

            return default(HoverTarget);
        }

        /// <summary>
        /// The freeze turns on only in a frame where H is held and it is not already on, and only
        /// if snap points exist. If the cache is empty it is first built from a selectable hover
        /// target. Releasing H ends the freeze but keeps the cached points and index.
        /// </summary>
        private void UpdateFourPointSelectionSnapFreezeState(HoverTarget targetUnderMouse, Camera camera)
        {
            if (Input.GetKey(KeyCode.H))
            {
                if (!_fourPointSelectionSnapFreezeActive)
                {
                    if (_fourPointSelectionHoverSnapPoints.Count == 0 && camera != null && targetUnderMouse.IsValid && targetUnderMouse.GameObject != null && IsSelectableTarget(targetUnderMouse))
                        RebuildFourPointHoverSnapCache(targetUnderMouse.GameObject, camera, Input.mousePosition);

                    if (_fourPointSelectionHoverSnapPoints.Count > 0)
                    {
                        _fourPointSelectionSnapFreezeActive = true;
                        LogClick("Punkt-Selektion: H gehalten – Objekt und Snappunkte eingefroren. Q/E oder LMB wählen den aktiven Punkt.");
                    }
                }
            }
            else
            {
                if (_fourPointSelectionSnapFreezeActive)
                {
                    _fourPointSelectionSnapFreezeActive = false;
                }
            }
        }

        /// <summary>
        /// While frozen, returns the cached point at the clamped index and ignores target and
        /// camera. Otherwise it needs a camera and a selectable target; on failure it clears the
        /// cache, which also ends any freeze and hides markers. The cache is rebuilt when the
        /// hovered object changes or the cache is empty, and a rebuild moves the index to the point
        /// nearest the mouse. The index is clamped because the list may have shrunk since it was
        /// set.
        /// </summary>
        private bool TryGetFourPointSelectionAnchor(HoverTarget target, Camera camera, Vector3 mousePosition, out Vector3 point)
        {
            point = Vector3.zero;
            if (_fourPointSelectionSnapFreezeActive && _fourPointSelectionHoverSnapPoints.Count > 0)
            {
                _fourPointSelectionHoverSnapIndex = Mathf.Clamp(_fourPointSelectionHoverSnapIndex, 0, _fourPointSelectionHoverSnapPoints.Count - 1);
                point = _fourPointSelectionHoverSnapPoints[_fourPointSelectionHoverSnapIndex];
                return true;
            }

            if (camera == null || !target.IsValid || target.GameObject == null || !IsSelectableTarget(target))
            {
                ClearFourPointHoverSnapCache();
                return false;
            }

            if (_fourPointSelectionHoverObject != target.GameObject || _fourPointSelectionHoverSnapPoints.Count == 0)
                RebuildFourPointHoverSnapCache(target.GameObject, camera, mousePosition);

            if (_fourPointSelectionHoverSnapPoints.Count == 0)
                return false;

            _fourPointSelectionHoverSnapIndex = Mathf.Clamp(_fourPointSelectionHoverSnapIndex, 0, _fourPointSelectionHoverSnapPoints.Count - 1);
            point = _fourPointSelectionHoverSnapPoints[_fourPointSelectionHoverSnapIndex];
            return true;
        }

        /// <summary>
        /// Collects the object's corner points, sorts them by camera view, then starts on the point
        /// closest to the mouse in screen space. Points at or behind the camera plane (screen z at
        /// or below 0.01) are skipped. If all are skipped, the index stays at 0.
        /// </summary>
        private void RebuildFourPointHoverSnapCache(GameObject go, Camera camera, Vector3 mousePosition)
        {
            _fourPointSelectionHoverSnapPoints.Clear();
            _fourPointSelectionHoverObject = go;
            _fourPointSelectionHoverSnapIndex = 0;

            if (go == null)
                return;

            CollectVolumeSelectionCornerSnapPoints(go, _fourPointSelectionHoverSnapPoints);
            SortFourPointSnapPointsForCamera(_fourPointSelectionHoverSnapPoints, camera);

            if (_fourPointSelectionHoverSnapPoints.Count > 0 && camera != null)
            {
                float bestDistance = float.MaxValue;
                int bestIndex = 0;
                for (int i = 0; i < _fourPointSelectionHoverSnapPoints.Count; i++)
                {
                    Vector3 screen = camera.WorldToScreenPoint(_fourPointSelectionHoverSnapPoints[i]);
                    if (screen.z <= 0.01f)
                        continue;
                    float distance = (new Vector2(screen.x - mousePosition.x, screen.y - mousePosition.y)).sqrMagnitude;
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestIndex = i;
                    }
                }
                _fourPointSelectionHoverSnapIndex = bestIndex;
            }
        }

        /// <summary>
        /// Clearing the cache also ends the H freeze, because a freeze without cached points would
        /// have nothing to return.
        /// </summary>
        private void ClearFourPointHoverSnapCache()
        {
            _fourPointSelectionHoverSnapPoints.Clear();
            _fourPointSelectionHoverObject = null;
            _fourPointSelectionHoverSnapIndex = 0;
            _fourPointSelectionSnapFreezeActive = false;
            HideFourPointSelectionHoverSnapMarkers();
            ClearFourPointSelectionHighlight();
        }

        /// <summary>
        /// Steps the active snap index with wrap-around in both directions. The extra "+ count" is
        /// needed because C# % keeps the sign of the dividend. For example, with 8 points, index 0
        /// and direction -1: ((0 - 1) % 8 + 8) % 8 = 7.
        /// </summary>
        private void CycleFourPointSelectionHoverSnap(int direction, Camera camera)
        {
            if (_fourPointSelectionHoverSnapPoints.Count == 0)
            {
                LogClick("Punkt-Selektion: kein Objekt unter der Maus zum Durchschalten.");
                return;
            }

            int count = _fourPointSelectionHoverSnapPoints.Count;
            _fourPointSelectionHoverSnapIndex = ((_fourPointSelectionHoverSnapIndex + direction) % count + count) % count;
            RefreshFourPointSelectionPreviewMarkerFromCurrentSnap(camera);
            RefreshFourPointSelectionHoverSnapMarkerVisuals(camera);
            // The index is logged 1-based, so the first point shows as 1/count.
            LogClick("Punkt-Selektion: Q/E Snappunkt " + (_fourPointSelectionHoverSnapIndex + 1) + "/" + count + ".");
        }

        /// <summary>
        /// Each marker gets a pixel click radius: its half scale, projected sideways on screen,
        /// plus 8 pixels, and never less than 14. The closest marker inside its radius wins. A
        /// marker whose half scale projects to 10 px gets radius 18, and one that projects to 4 px
        /// gets 14. A miss, or a hit on the already active marker, changes nothing.
        /// </summary>
        private void TryPickFourPointSelectionHoverSnapByMouse(Camera camera, Vector3 mousePosition)
        {
            if (camera == null || _fourPointSelectionHoverSnapPoints.Count == 0)
                return;

            float bestDistance = float.MaxValue;
            int bestIndex = -1;
            for (int i = 0; i < _fourPointSelectionHoverSnapPoints.Count; i++)
            {
                Vector3 point = _fourPointSelectionHoverSnapPoints[i];
                Vector3 screen = camera.WorldToScreenPoint(point);
                if (screen.z <= 0.01f)
                    continue;

                // The scale is requested with the active flag for the current index, so the pick
                // radius follows the size the marker is drawn at. It has a floor of 0.01 world
                // units.
                float baseScale = Mathf.Max(GetFourPointSelectionMarkerScale(point, camera, i == _fourPointSelectionHoverSnapIndex) * 0.5f, 0.01f);
                Vector3 rightPoint = point + camera.transform.right * baseScale;
                Vector3 rightScreen = camera.WorldToScreenPoint(rightPoint);
                float radiusPixels = Mathf.Abs(rightScreen.x - screen.x);
                float clickRadius = Mathf.Max(14f, radiusPixels + 8f);
                float deltaX = screen.x - mousePosition.x;
                float deltaY = screen.y - mousePosition.y;
                float distance = deltaX * deltaX + deltaY * deltaY;

                if (distance <= clickRadius * clickRadius && distance < bestDistance)
                {
                    bestDistance = distance;
                    bestIndex = i;
                }
            }

            if (bestIndex >= 0 && bestIndex != _fourPointSelectionHoverSnapIndex)
            {
                _fourPointSelectionHoverSnapIndex = bestIndex;
                RefreshFourPointSelectionHoverSnapMarkerVisuals(camera);
                RefreshFourPointSelectionPreviewMarkerFromCurrentSnap(camera);
            }
        }

        /// <summary>
        /// Moves the preview marker onto the active snap point and sizes it as an active marker.
        /// The marker is created on demand and activated if hidden.
        /// </summary>
        private void RefreshFourPointSelectionPreviewMarkerFromCurrentSnap(Camera camera)
        {
            if (camera == null || _fourPointSelectionHoverSnapPoints.Count == 0)
                return;

            Vector3 anchor = _fourPointSelectionHoverSnapPoints[Mathf.Clamp(_fourPointSelectionHoverSnapIndex, 0, _fourPointSelectionHoverSnapPoints.Count - 1)];
            EnsureFourPointSelectionPreviewMarker();
            if (_fourPointSelectionPreviewMarker != null)
            {
                _fourPointSelectionPreviewMarker.transform.position = anchor;
                _fourPointSelectionPreviewMarker.transform.localScale = Vector3.one * GetFourPointSelectionMarkerScale(anchor, camera, true);
                if (!_fourPointSelectionPreviewMarker.activeSelf)
                    _fourPointSelectionPreviewMarker.SetActive(true);
            }
        }

        /// <summary>
        /// Orders points from higher to lower along the camera's up axis, with ties broken left to
        /// right along its right axis. This order sets the Q/E cycling order. Ties need exactly
        /// equal dot products, since floats are compared directly.
        /// </summary>
        private static void SortFourPointSnapPointsForCamera(List<Vector3> points, Camera camera)
        {
            if (points == null || points.Count <= 1 || camera == null)
                return;

            Vector3 right = camera.transform.right;
            Vector3 up = camera.transform.up;
            points.Sort(delegate(Vector3 a, Vector3 b)
            {
                float ay = Vector3.Dot(a, up);
                float by = Vector3.Dot(b, up);
                int byCompare = by.CompareTo(ay);
                if (byCompare != 0)
                    return byCompare;

                float ax = Vector3.Dot(a, right);
                float bx = Vector3.Dot(b, right);
                return ax.CompareTo(bx);
            });
        }

        /// <summary>
        /// Prefers the object's own snap points (Piece snap points plus child transforms named with
        /// "snap") when there are at least four. Otherwise it uses bounding-box corners from the
        /// geometry, if it has at least four. If neither does, it adds whatever snap points were
        /// found, which may be fewer than four or none.
        /// </summary>
        private static void CollectObjectCornerSnapPoints(GameObject go, List<Vector3> points)
        {
            if (go == null || points == null)
                return;

            List<Vector3> scratch = new List<Vector3>(16);
            CollectPieceSnapPoints(go, scratch);
            CollectNamedSnapPointTransforms(go, scratch);
            if (scratch.Count >= 4)
            {
                for (int i = 0; i < scratch.Count; i++)
                    AddUniqueVector(points, scratch[i]);
                return;
            }

            List<Vector3> geometry = new List<Vector3>(16);
            CollectObjectOwnedGeometrySnapPoints(go, geometry);
            if (geometry.Count >= 4)
            {
                for (int i = 0; i < geometry.Count; i++)
                    AddUniqueVector(points, geometry[i]);
                return;
            }

            // Letzter Fallback: nur objekt-eigene Snappunkte, keine Attachment-/Weltfläche.
            for (int i = 0; i < scratch.Count; i++)
                AddUniqueVector(points, scratch[i]);
        }

        /// <summary>
        /// Uses the opposite priority from CollectObjectCornerSnapPoints: geometry corners first,
        /// and snap transforms are appended only when the list then holds fewer than four points.
        /// The count includes any entries the caller already put in the list.
        /// </summary>
        private static void CollectVolumeSelectionCornerSnapPoints(GameObject go, List<Vector3> points)
        {
            if (go == null || points == null)
                return;

            // Für Ecken-Klick und Volumen-Auswahl zählt bewusst zuerst die echte eigene Geometrie.
            CollectObjectOwnedGeometrySnapPoints(go, points);

            // Fallback nur, wenn die Geometrie keine vier Eckpunkte liefert.
            if (points.Count >= 4)
                return;

            List<Vector3> transforms = new List<Vector3>(16);
            CollectPieceSnapPoints(go, transforms);
            CollectNamedSnapPointTransforms(go, transforms);
            for (int i = 0; i < transforms.Count; i++)
                AddUniqueVector(points, transforms[i]);
        }

        /// <summary>
        /// Searches the whole hierarchy, inactive children included, but not the root itself. It
        /// matches "snap" anywhere in the lower-cased name, so both "SnapPoint" and "wall_snap_top"
        /// count. Exceptions are swallowed, and points added before an exception stay in the list.
        /// </summary>
        private static void CollectNamedSnapPointTransforms(GameObject go, List<Vector3> points)
        {
            if (go == null || points == null)
                return;

            try
            {
                Transform[] transforms = go.GetComponentsInChildren<Transform>(true);
                if (transforms == null)
                    return;
                for (int i = 0; i < transforms.Length; i++)
                {
                    Transform t = transforms[i];
                    if (t == null || t == go.transform || string.IsNullOrEmpty(t.name))
                        continue;
                    string name = t.name.ToLowerInvariant();
                    if (name.Contains("snap"))
                        AddUniqueVector(points, t.position);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Builds one box in the root's local space from every mesh filter and skinned mesh
        /// renderer below it, inactive ones included. Disabled renderers and glow and gizmo objects
        /// are skipped so that editor helpers do not enlarge the box. The any flag, passed by
        /// reference, records whether some mesh was included; if none was, no points are added.
        /// </summary>
        private static void CollectObjectOwnedGeometrySnapPoints(GameObject go, List<Vector3> points)
        {
            if (go == null || points == null || go.transform == null)
                return;

            Bounds localBounds = new Bounds(Vector3.zero, Vector3.zero);
            bool any = false;
            Transform root = go.transform;

            try
            {
                MeshFilter[] meshFilters = go.GetComponentsInChildren<MeshFilter>(true);
                if (meshFilters != null)
                {
                    for (int i = 0; i < meshFilters.Length; i++)
                    {
                        MeshFilter mf = meshFilters[i];
                        if (mf == null || mf.sharedMesh == null || mf.transform == null)
                            continue;
                        // A mesh filter with no Renderer still counts, because only a renderer
                        // that exists can cause a skip.
                        Renderer renderer = mf.GetComponent<Renderer>();
                        if (renderer != null && (!renderer.enabled || SelectionGlow.IsGlowObject(renderer.gameObject) || IsMoveGizmoObject(renderer.gameObject)))
                            continue;
                        EncapsulateLocalBoundsCorners(root, mf.transform, mf.sharedMesh.bounds, ref localBounds, ref any);
                    }
                }
            }
            catch
            {
            }

            try
            {
                SkinnedMeshRenderer[] skinned = go.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                if (skinned != null)
                {
                    for (int i = 0; i < skinned.Length; i++)
                    {
                        SkinnedMeshRenderer sr = skinned[i];
                        if (sr == null || sr.transform == null || !sr.enabled || SelectionGlow.IsGlowObject(sr.gameObject) || IsMoveGizmoObject(sr.gameObject))
                            continue;
                        // Skinned meshes add their renderer's localBounds, not the shared mesh
                        // bounds.
                        EncapsulateLocalBoundsCorners(root, sr.transform, sr.localBounds, ref localBounds, ref any);
                    }
                }
            }
            catch
            {
            }

            if (!any)
                return;

            // The eight box corners are transformed by the root's full transform, so they follow
            // the object's position, rotation and scale instead of forming a world-aligned box.
            Vector3 min = localBounds.min;
            Vector3 max = localBounds.max;
            AddUniqueVector(points, root.TransformPoint(new Vector3(min.x, min.y, min.z)));
            AddUniqueVector(points, root.TransformPoint(new Vector3(min.x, min.y, max.z)));
            AddUniqueVector(points, root.TransformPoint(new Vector3(min.x, max.y, min.z)));
            AddUniqueVector(points, root.TransformPoint(new Vector3(min.x, max.y, max.z)));
            AddUniqueVector(points, root.TransformPoint(new Vector3(max.x, min.y, min.z)));
            AddUniqueVector(points, root.TransformPoint(new Vector3(max.x, min.y, max.z)));
            AddUniqueVector(points, root.TransformPoint(new Vector3(max.x, max.y, min.z)));
            AddUniqueVector(points, root.TransformPoint(new Vector3(max.x, max.y, max.z)));
        }
    }
}
