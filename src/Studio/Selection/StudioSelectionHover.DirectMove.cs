/*
 * Moves the current selection while it is dragged, and draws snap-point pickers around it. Source
 * snap points are offsets from a picker center, drawn either as one marker per point or, while T
 * is held, as one batched mesh. Target snap points are corners gathered from the object under the
 * cursor; each gets a marker, the object gets a glow, and the marker nearest the mouse is the
 * current pick. Each frame UpdateDirectMove chooses a delta from the axis constraint, the game's
 * build snap, bottom-anchored placement or the cursor point, then ApplyDirectMoveDelta sets every
 * moved object to its start position plus that delta.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ValheimAxiom.Core;

namespace ValheimAxiom.Studio.Selection
{
    public sealed partial class StudioSelectionHover
    {
        /// <summary>
        /// Has two modes. While T is held it shows the batched mesh at the picker center, plus one
        /// larger marker for the selected offset, and returns early. Otherwise it places one marker
        /// per offset at picker center plus offset, tints the selected one and hides unused
        /// markers.
        /// </summary>
        private void RefreshDirectMoveSourceSnapMarkerVisuals(Camera camera)
        {
            if (Input.GetKey(KeyCode.T))
            {
                EnsureDirectMoveSourceSnapBatchMarkers(camera);
                Vector3 pickerCenter = GetDirectMoveSourceSnapPickerCenter();
                _directMoveSourceSnapBatchMarker.transform.position = pickerCenter;
                if (!_directMoveSourceSnapBatchMarker.activeSelf) _directMoveSourceSnapBatchMarker.SetActive(true);

                // A source index of -1, or one outside the offsets list, shows only the batch mesh
                // and no selected marker.
                if (_directMoveSourceSnapSelectedMarker != null && _directMoveSourceSnapIndex >= 0 && _directMoveSourceSnapIndex < _directMoveSourceSnapOffsets.Count)
                {
                    Vector3 selectedWorldPoint = pickerCenter + _directMoveSourceSnapOffsets[_directMoveSourceSnapIndex];
                    _directMoveSourceSnapSelectedMarker.transform.position = selectedWorldPoint;
                    // The 1.35 factor makes the selected marker larger than the batched octahedra
                    // around it, so it stays visible among them.
                    _directMoveSourceSnapSelectedMarker.transform.localScale = Vector3.one * (GetFourPointSelectionMarkerScale(selectedWorldPoint, camera, true) * 1.35f);
                    if (!_directMoveSourceSnapSelectedMarker.activeSelf) _directMoveSourceSnapSelectedMarker.SetActive(true);
                }
                return;
            }
            // With no offsets nothing is drawn, and markers from an earlier pass keep whatever
            // active state they had.
            if (camera == null || _directMoveSourceSnapOffsets.Count == 0) return;
            Vector3 baseToUse = GetDirectMoveSourceSnapPickerCenter();

            // At most 128 markers are drawn. With 200 offsets, only offsets 0 to 127 get a marker.
            int count = Mathf.Min(_directMoveSourceSnapOffsets.Count, 128);
            for (int i = 0; i < count; i++)
            {
                GameObject marker = EnsureDirectMoveSourceSnapMarker(i);
                if (marker == null) continue;

                Vector3 worldPoint = baseToUse + _directMoveSourceSnapOffsets[i];
                bool selected = (i == _directMoveSourceSnapIndex);
                marker.transform.position = worldPoint;
                marker.transform.localScale = Vector3.one * GetFourPointSelectionMarkerScale(worldPoint, camera, selected);

                Renderer markerRenderer = marker.GetComponent<Renderer>();
                if (markerRenderer != null && markerRenderer.sharedMaterial != null)
                {
                    Color color = selected ? new Color(0.1f, 0.85f, 1f, 1f) : new Color(0.1f, 0.55f, 1f, 0.92f);
                    // Both the named _Color property and Material.color are set, and any shader
                    // error is swallowed, so one bad material cannot stop the loop.
                    try { if (markerRenderer.sharedMaterial.HasProperty("_Color")) markerRenderer.sharedMaterial.SetColor("_Color", color); markerRenderer.sharedMaterial.color = color; } catch { }
                    try { if (markerRenderer.sharedMaterial.HasProperty("_EmissionColor")) markerRenderer.sharedMaterial.SetColor("_EmissionColor", color * (selected ? 4.8f : 2.8f)); } catch { }
                }
                if (!marker.activeSelf) marker.SetActive(true);
            }

            // Hides markers left over from an earlier, longer offset list.
            for (int i = count; i < _directMoveSourceSnapMarkers.Count; i++)
            {
                if (_directMoveSourceSnapMarkers[i] != null) _directMoveSourceSnapMarkers[i].SetActive(false);
            }
        }

        /// <summary>
        /// Creates the batch marker and the selected marker on first use. It rebuilds the batch
        /// mesh only when the rebuild flag is set, so the octahedra are not regenerated every
        /// frame.
        /// </summary>
        private void EnsureDirectMoveSourceSnapBatchMarkers(Camera camera)
        {
            if (camera == null || _directMoveSourceSnapOffsets.Count == 0) return;
            if (_directMoveSourceSnapBatchMarker == null)
            {
                _directMoveSourceSnapBatchMarker = CreateFourPointSelectionMarker("Axiom_Move_SourceSnapPointBatch", new Color(0.1f, 0.55f, 1f, 0.88f), true);
                // A newly created marker with a MeshFilter forces a rebuild, so its mesh is
                // replaced with the octahedra below.
                if (_directMoveSourceSnapBatchMarker.GetComponent<MeshFilter>() != null) _directMoveSourceSnapBatchNeedsRebuild = true;
            }
            if (_directMoveSourceSnapBatchNeedsRebuild)
            {
                MeshFilter meshFilter = _directMoveSourceSnapBatchMarker.GetComponent<MeshFilter>();
                if (meshFilter != null)
                {
                    // The previous mesh is destroyed before a new one is made, so each rebuild
                    // does not leave an orphaned Unity mesh behind.
                    if (_directMoveSourceSnapBatchMesh != null) UnityEngine.Object.Destroy(_directMoveSourceSnapBatchMesh);
                    _directMoveSourceSnapBatchMesh = new Mesh();
                    _directMoveSourceSnapBatchMesh.name = "Axiom_Move_SourceSnapPointBatchMesh";
                    // Each point adds 6 vertices. 16-bit indices stop at 65535 vertices, about
                    // 10922 points, so 32-bit indices are used.
                    _directMoveSourceSnapBatchMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    List<Vector3> vertices = new List<Vector3>(_directMoveSourceSnapOffsets.Count * 6);
                    List<int> triangles = new List<int>(_directMoveSourceSnapOffsets.Count * 24);
                    // One octahedron template: vertex 0 is up, 1 down, 2 left, 3 right, 4 forward,
                    // 5 back. Its eight triangles fan out from the top or the bottom tip.
                    int[] octaTriangles = new int[] { 0,2,4, 0,4,3, 0,3,5, 0,5,2, 1,4,2, 1,3,4, 1,5,3, 1,2,5 };
                    for (int i = 0; i < _directMoveSourceSnapOffsets.Count; i++)
                    {
                        Vector3 offset = _directMoveSourceSnapOffsets[i];
                        // Marker size is measured at the drag start center plus the offset, and
                        // the mesh is not rebuilt when the camera moves. Point sizes stay as they
                        // were at rebuild time.
                        Vector3 worldPoint = _directMoveStartCenter + offset;
                        // Half size is 0.48 of the marker scale, but never less than 0.025.
                        float halfSize = Mathf.Max(0.025f, GetFourPointSelectionMarkerScale(worldPoint, camera, false) * 0.48f);
                        int baseVertex = vertices.Count;
                        // Vertices sit at the raw offsets, in local space. Moving the batch
                        // marker's transform to the picker center therefore moves every point at
                        // once.
                        vertices.Add(offset + Vector3.up * halfSize); vertices.Add(offset + Vector3.down * halfSize);
                        vertices.Add(offset + Vector3.left * halfSize); vertices.Add(offset + Vector3.right * halfSize);
                        vertices.Add(offset + Vector3.forward * halfSize); vertices.Add(offset + Vector3.back * halfSize);
                        // baseVertex shifts the template indices. For the third point baseVertex
                        // is 12, so triangle 0,2,4 becomes 12,14,16.
                        for (int t = 0; t < octaTriangles.Length; t++) triangles.Add(baseVertex + octaTriangles[t]);
                    }
                    _directMoveSourceSnapBatchMesh.SetVertices(vertices);
                    _directMoveSourceSnapBatchMesh.SetTriangles(triangles, 0, true);
                    _directMoveSourceSnapBatchMesh.RecalculateNormals();
                    meshFilter.sharedMesh = _directMoveSourceSnapBatchMesh;
                    _directMoveSourceSnapBatchNeedsRebuild = false;
                }
            }
            if (_directMoveSourceSnapSelectedMarker == null) _directMoveSourceSnapSelectedMarker = CreateFourPointSelectionMarker("Axiom_Move_SourceSnapPoint_Selected", new Color(0.1f, 0.95f, 1f, 1f), true);
            if (_directMoveSourceSnapBatchMarker != null) _directMoveSourceSnapBatchMarker.transform.position = GetDirectMoveSourceSnapPickerCenter();
        }

        /// <summary>
        /// Grows the marker list until the index exists, naming each marker by its position in the
        /// list, then returns that entry. Callers still check it for null.
        /// </summary>
        private GameObject EnsureDirectMoveSourceSnapMarker(int index)
        {
            while (_directMoveSourceSnapMarkers.Count <= index)
            {
                GameObject marker = CreateFourPointSelectionMarker("Axiom_Move_SourceSnapPoint_" + _directMoveSourceSnapMarkers.Count, new Color(0.1f, 0.55f, 1f, 0.92f), true);
                _directMoveSourceSnapMarkers.Add(marker);
            }
            return _directMoveSourceSnapMarkers[index];
        }

        /// <summary>
        /// Only deactivates the source markers. The objects, the offsets and the batch mesh stay in
        /// place for reuse.
        /// </summary>
        private void ClearDirectMoveSourceSnapPickerVisualsOnly()
        {
            if (_directMoveSourceSnapBatchMarker != null) _directMoveSourceSnapBatchMarker.SetActive(false);
            if (_directMoveSourceSnapSelectedMarker != null) _directMoveSourceSnapSelectedMarker.SetActive(false);
            for (int i = 0; i < _directMoveSourceSnapMarkers.Count; i++)
            {
                if (_directMoveSourceSnapMarkers[i] != null) _directMoveSourceSnapMarkers[i].SetActive(false);
            }
        }

        /// <summary>
        /// Runs each frame to decide whether the target picker stays, freezes or follows the
        /// cursor. T held (source picking) or any failed precondition clears it completely.
        /// </summary>
        private void RefreshDirectMoveTargetSnapPicker(Camera camera)
        {
            if (Input.GetKey(KeyCode.T)) { ClearDirectMoveTargetSnapPicker(); return; }
            if (!_directMoveDragging || camera == null || !_moveSnapToObject || IsPointerBlockedByUi()) { ClearDirectMoveTargetSnapPicker(); return; }

            // Holding H freezes the current target points, provided the source picker is not
            // active. No new candidate is searched, so the cursor can cross other objects without
            // losing the target.
            bool holdTargetPickerActive = Input.GetKey(KeyCode.H) && !_directMoveSourceSnapPickerModeActive;
            if (holdTargetPickerActive && _directMoveTargetSnapPoints.Count > 0 && _directMoveTargetSnapObject != null)
            {
                _directMoveTargetSnapFreezeActive = true;
                RefreshDirectMoveTargetSnapMarkerVisuals(camera);
                RefreshDirectMoveTargetSnapHighlight();
                return;
            }
            // Releasing H ends the freeze. If H is held while the cache is empty, the freeze flag
            // keeps its previous value.
            if (!holdTargetPickerActive) _directMoveTargetSnapFreezeActive = false;

            // The candidate is rejected if none is found, if it belongs to the selection, or if it
            // is soft-deleted.
            if (!TryFindBuildPlacementCandidate(camera, out MovePlacementCandidate candidate) || candidate == null || candidate.Target == null || IsSelectedObject(candidate.Target) || IsSoftDeletedObject(candidate.Target))
            {
                if (!_directMoveTargetSnapFreezeActive) ClearDirectMoveTargetSnapPicker();
                return;
            }
            // The corner cache is rebuilt only when the target object changes or the cache is
            // empty. Otherwise only the nearest index is picked again.
            if (_directMoveTargetSnapObject != candidate.Target || _directMoveTargetSnapPoints.Count == 0)
            {
                RebuildDirectMoveTargetSnapCache(candidate.Target, camera, Input.mousePosition);
            }
            else
            {
                PickNearestDirectMoveTargetSnapIndex(camera, Input.mousePosition);
            }
            RefreshDirectMoveTargetSnapMarkerVisuals(camera);
            RefreshDirectMoveTargetSnapHighlight();
        }

        /// <summary>
        /// Clears the old markers and glow, resets index and freeze, then collects the target's
        /// corner points, sorts them for the camera and picks the one nearest the mouse.
        /// </summary>
        private void RebuildDirectMoveTargetSnapCache(GameObject target, Camera camera, Vector3 mousePosition)
        {
            ClearDirectMoveTargetSnapPickerVisualsOnly();
            _directMoveTargetSnapPoints.Clear();
            _directMoveTargetSnapObject = target;
            _directMoveTargetSnapIndex = 0;
            _directMoveTargetSnapFreezeActive = false;
            if (target == null) return;
            CollectObjectCornerSnapPoints(target, _directMoveTargetSnapPoints);
            SortFourPointSnapPointsForCamera(_directMoveTargetSnapPoints, camera);
            PickNearestDirectMoveTargetSnapIndex(camera, mousePosition);
        }

        /// <summary>
        /// Picks the point with the smallest squared screen distance to the mouse, so no square
        /// root is needed. Points behind the camera (screen z of 0.01 or less) are skipped. If all
        /// are skipped, the old index is kept, clamped into range: with 5 points and index 7 it
        /// becomes 4.
        /// </summary>
        private void PickNearestDirectMoveTargetSnapIndex(Camera camera, Vector3 mousePosition)
        {
            if (camera == null || _directMoveTargetSnapPoints.Count == 0) return;
            float best = float.MaxValue; int bestIndex = Mathf.Clamp(_directMoveTargetSnapIndex, 0, _directMoveTargetSnapPoints.Count - 1);
            for (int i = 0; i < _directMoveTargetSnapPoints.Count; i++)
            {
                Vector3 screen = camera.WorldToScreenPoint(_directMoveTargetSnapPoints[i]);
                if (screen.z <= 0.01f) continue;
                float dx = screen.x - mousePosition.x; float dy = screen.y - mousePosition.y; float distanceSqr = dx * dx + dy * dy;
                if (distanceSqr < best) { best = distanceSqr; bestIndex = i; }
            }
            _directMoveTargetSnapIndex = bestIndex;
        }

        /// <summary>
        /// Click handler. It needs both target points and source offsets, and the mouse must land
        /// inside a marker's pick radius. It returns true after a pick even when the snap cannot be
        /// applied, so the click counts as handled.
        /// </summary>
        private bool TryApplyDirectMoveVisibleTargetSnap(Camera camera, Vector3 mousePosition)
        {
            if (!_directMoveDragging || camera == null || _directMoveTargetSnapPoints.Count == 0 || _directMoveSourceSnapOffsets.Count == 0) return false;
            if (!TryPickDirectMoveTargetSnapByMouse(camera, mousePosition, out int pickedIndex)) return false;
            _directMoveTargetSnapIndex = pickedIndex;
            Vector3 targetWorldPoint = _directMoveTargetSnapPoints[_directMoveTargetSnapIndex];
            // Switches to the exact point-snap mode on the chosen world point and resets the last
            // snap target id and the snap cycle.
            _directMoveCtrlPointSnapActive = true; _directMoveCtrlPointSnapTarget = targetWorldPoint; _directMoveLastSnapTargetId = 0; _directMoveSnapCycle = 0;
            // If no valid source offset is selected, it takes the offset closest to the target,
            // measured from the selection's current center (start center plus base delta).
            if (_directMoveSourceSnapIndex < 0 || _directMoveSourceSnapIndex >= _directMoveSourceSnapOffsets.Count) _directMoveSourceSnapIndex = FindClosestSourceOffsetIndex(_directMoveCtrlPointSnapTarget - (_directMoveStartCenter + _directMoveBaseDelta));
            RefreshDirectMoveTargetSnapMarkerVisuals(camera); RefreshDirectMoveTargetSnapHighlight();
            // On success a pending blueprint ghost preview is placed again, so it follows the
            // snapped position.
            if (ApplyDirectMoveCtrlPointSnap(camera)) { if (_blueprintGhostPending) PlaceBlueprintGhostPreview(camera); string targetName = _directMoveTargetSnapObject != null ? CleanCloneName(_directMoveTargetSnapObject.name) : "Ziel"; LogClick("Move G: Ziel-Snappunkt " + (_directMoveTargetSnapIndex + 1) + "/" + _directMoveTargetSnapPoints.Count + " auf '" + targetName + "' gewählt. Source-Punkt snappt jetzt exakt auf Ziel-Punkt; nächster Klick bestätigt."); RememberLastPasteSourceSnapBeforeEnd(null); return true; }
            LogClick("Move G: Ziel-Snappunkt gewählt, aber kein Source-Snappunkt an der Auswahl verfügbar."); return true;
        }

        /// <summary>
        /// Hit test for a click. Unlike the nearest-point pick, it fails when the mouse is outside
        /// every marker's radius.
        /// </summary>
        private bool TryPickDirectMoveTargetSnapByMouse(Camera camera, Vector3 mousePosition, out int pickedIndex)
        {
            pickedIndex = -1;
            if (camera == null || _directMoveTargetSnapPoints.Count == 0) return false;
            float best = float.MaxValue;
            for (int i = 0; i < _directMoveTargetSnapPoints.Count; i++)
            {
                Vector3 worldPoint = _directMoveTargetSnapPoints[i]; Vector3 screen = camera.WorldToScreenPoint(worldPoint); if (screen.z <= 0.01f) continue;
                float worldWidth = Mathf.Max(GetFourPointSelectionMarkerScale(worldPoint, camera, i == _directMoveTargetSnapIndex) * 0.5f, 0.01f);
                float screenWidth = Mathf.Abs(camera.WorldToScreenPoint(worldPoint + camera.transform.right * worldWidth).x - screen.x);
                // The pick radius is the marker's on-screen half width plus 10 px, at least 16 px.
                // A 20 px half width gives 30 px; a 4 px half width gives 16 px.
                float maxScreenDistance = Mathf.Max(16f, screenWidth + 10f);
                float dx = screen.x - mousePosition.x; float dy = screen.y - mousePosition.y; float dist2 = dx * dx + dy * dy;
                if (dist2 <= maxScreenDistance * maxScreenDistance && dist2 < best) { best = dist2; pickedIndex = i; }
            }
            return pickedIndex >= 0;
        }

        private void RefreshDirectMoveTargetSnapMarkerVisuals(Camera camera)
        {
            if (camera == null) return;
            // At most 64 target markers are drawn; points beyond that have no marker.
            int count = Mathf.Min(_directMoveTargetSnapPoints.Count, 64);
            for (int i = 0; i < count; i++)
            {
                GameObject marker = EnsureDirectMoveTargetSnapMarker(i); if (marker == null) continue;
                Vector3 worldPoint = _directMoveTargetSnapPoints[i]; bool selected = i == _directMoveTargetSnapIndex;
                marker.transform.position = worldPoint; marker.transform.localScale = Vector3.one * GetFourPointSelectionMarkerScale(worldPoint, camera, selected);
                Renderer markerRenderer = marker.GetComponent<Renderer>();
                if (markerRenderer != null && markerRenderer.sharedMaterial != null)
                {
                    Color color = selected ? new Color(0.25f, 1f, 0.3f, 1f) : new Color(1f, 0.45f, 0.04f, 0.92f);
                    try { if (markerRenderer.sharedMaterial.HasProperty("_Color")) markerRenderer.sharedMaterial.SetColor("_Color", color); markerRenderer.sharedMaterial.color = color; } catch { }
                    try { if (markerRenderer.sharedMaterial.HasProperty("_EmissionColor")) markerRenderer.sharedMaterial.SetColor("_EmissionColor", color * (selected ? 4.6f : 2.7f)); } catch { }
                }
                if (!marker.activeSelf) marker.SetActive(true);
            }
            for (int i = count; i < _directMoveTargetSnapMarkers.Count; i++) if (_directMoveTargetSnapMarkers[i] != null) _directMoveTargetSnapMarkers[i].SetActive(false);
        }

        /// <summary>
        /// Creates target markers lazily, the same way as the source markers.
        /// </summary>
        private GameObject EnsureDirectMoveTargetSnapMarker(int index)
        {
            while (_directMoveTargetSnapMarkers.Count <= index) { GameObject marker = CreateFourPointSelectionMarker("Axiom_Move_TargetSnapPoint_" + _directMoveTargetSnapMarkers.Count, new Color(1f, 0.45f, 0.04f, 0.92f), true); _directMoveTargetSnapMarkers.Add(marker); }
            return _directMoveTargetSnapMarkers[index];
        }

        /// <summary>
        /// The glow is applied again on every call. When the target changes, the old object's glow
        /// is removed before the new one is lit.
        /// </summary>
        private void RefreshDirectMoveTargetSnapHighlight()
        {
            GameObject target = _directMoveTargetSnapObject;
            if (!_directMoveDragging || target == null || IsSelectedObject(target) || IsSoftDeletedObject(target)) { ClearDirectMoveTargetSnapHighlight(); return; }
            if (_directMoveTargetSnapHighlightTarget != target) { ClearDirectMoveTargetSnapHighlight(); _directMoveTargetSnapHighlightTarget = target; }
            SelectionGlow.Apply(target, new Color(1f, 0.42f, 0.02f, 0.16f), new Color(2.8f, 1.2f, 0.1f, 1f));
        }

        private void ClearDirectMoveTargetSnapHighlight()
        {
            // The glow is left in place if the object is now part of the selection.
            if (_directMoveTargetSnapHighlightTarget == null) return;
            GameObject target = _directMoveTargetSnapHighlightTarget; _directMoveTargetSnapHighlightTarget = null;
            if (!IsSelectedObject(target)) SelectionGlow.Remove(target);
        }

        private void ClearDirectMoveTargetSnapPickerVisualsOnly()
        {
            for (int i = 0; i < _directMoveTargetSnapMarkers.Count; i++) if (_directMoveTargetSnapMarkers[i] != null) _directMoveTargetSnapMarkers[i].SetActive(false);
            ClearDirectMoveTargetSnapHighlight();
        }

        /// <summary>
        /// Full reset: clears markers, glow, cached points, freeze and the
        /// suppress-confirm-until-mouse-up flag.
        /// </summary>
        private void ClearDirectMoveTargetSnapPicker()
        {
            ClearDirectMoveTargetSnapPickerVisualsOnly();
            _directMoveTargetSnapPoints.Clear(); _directMoveTargetSnapObject = null; _directMoveTargetSnapIndex = 0; _directMoveTargetSnapFreezeActive = false; _directMoveTargetSnapSuppressConfirmUntilMouseUp = false;
        }

        /// <summary>
        /// If the pinned target has been soft-deleted or added to the selection, the whole pinned
        /// reference is dropped instead of being highlighted.
        /// </summary>
        private void RefreshDirectMovePinnedSnapTargetHighlight() { if (!_directMoveDragging || _directMovePinnedSnapTarget == null) return; if (IsSoftDeletedObject(_directMovePinnedSnapTarget) || IsSelectedObject(_directMovePinnedSnapTarget)) { ClearDirectMovePinnedSnapReference(); return; } _directMovePinnedSnapHighlightTarget = _directMovePinnedSnapTarget; SelectionGlow.Apply(_directMovePinnedSnapTarget, PinnedSnapReferenceOverlayColor, PinnedSnapReferenceEmissionColor); }

        private void ClearDirectMovePinnedSnapTargetHighlight() { if (_directMovePinnedSnapHighlightTarget == null) return; GameObject target = _directMovePinnedSnapHighlightTarget; _directMovePinnedSnapHighlightTarget = null; if (!IsSelectedObject(target)) SelectionGlow.Remove(target); }

        /// <summary>
        /// Rebases the move first, so the new axis starts from where the selection is now and does
        /// not jump back. Choosing the active axis again frees the movement.
        /// </summary>
        private void ToggleDirectMoveAxis(MoveAxis axis, Camera camera)
        {
            RebaseDirectMoveWithoutReset(camera);
            if (_directMoveAxis == axis) _directMoveAxis = MoveAxis.None; else _directMoveAxis = axis;
            ResetDirectMoveAxisReference(camera);
            HighlightMoveGizmoAxis(_directMoveAxis);
            LogClick("Move G: axis " + (_directMoveAxis == MoveAxis.None ? "free" : _directMoveAxis.ToString()) + " from current position.");
        }

        /// <summary>
        /// Runs once per frame during a drag. The early-exit branches keep the gizmos updated but
        /// leave the selection's position unchanged.
        /// </summary>
        private void UpdateDirectMove(Camera camera)
        {
            if (!_directMoveDragging || camera == null) return;

            if (_rotationMode)
            {
                HideMoveGizmo();
                UpdateRotationGizmo(camera);
                return;
            }
            // Once a blueprint ghost has been placed, its delta is frozen and only the gizmos are
            // refreshed.
            if (_blueprintGhostPending && _blueprintGhostPlaced)
            {
                UpdateMoveGizmo(camera);
                UpdateRotationGizmo(camera);
                return;
            }

            if (_activeBuildMovePending && (IsPointerBlockedByUi() || !IsMouseInsideStudioViewport()))
            {
                // Do not cancel an active move just because the UI/view toggle got in the way.
                UpdateMoveGizmo(camera);
                UpdateRotationGizmo(camera);
                UpdateExtrudeTool(camera);
                return;
            }

            // While the right mouse button is held and does not cancel placement, the move pauses
            // without being cancelled.
            if (_activeBuildMovePending && Input.GetMouseButton(1) && !ShouldRightMouseCancelPlacement())
            {
                UpdateMoveGizmo(camera);
                UpdateRotationGizmo(camera);
                UpdateExtrudeTool(camera);
                return;
            }

            // The target picker is refreshed before the delta is computed, so snapping uses this
            // frame's target.
            RefreshDirectMoveTargetSnapPicker(camera);

            UpdateDirectMoveCursorMovement();
            // Until the cursor has moved, the selection stays at the base delta.
            if (!_directMoveHasCursorMovement)
            {
                _directMoveCurrentDelta = _directMoveBaseDelta;
                UpdateMoveGizmo(camera);
                UpdateRotationGizmo(camera);
                UpdateExtrudeTool(camera);
                return;
            }

            Vector3 desiredDelta;
            // The delta is chosen in this order: axis-constrained delta, then the game's build
            // snap (not for ghosts, vegetation or free placement), then the fallback below.
            if (_directMoveAxis != MoveAxis.None && TryComputeDirectAxisMoveDelta(camera, out desiredDelta))
            {
                // Axis delta already computed.
            }
            else if (!_blueprintGhostPending && !_activeBuildPlacementIsVegetation && !_moveFreePlacement && TryComputeVanillaBuildSnapDelta(camera, _directMoveAxis, out desiredDelta))
            {
                // Prefer Valheim's own build snap point.
            }
            else
            {
            if (_activeBuildMovePending && _activeBuildPlacementBottomAnchor)
            {
                // With no placement candidate the frame returns without applying a delta, so the
                // selection stays at its last position.
                if (!TryFindBuildPlacementCandidate(camera, out MovePlacementCandidate candidate))
                    return;

                desiredDelta = ComputeBottomAnchoredBuildPlacementCenter(candidate) - _directMoveStartCenter;

                if (_directMoveAxis != MoveAxis.None)
                {
                    Vector3 axisVector = AxisToVector(_directMoveAxis);
                    // Projects the delta onto the axis: axis X and delta (2,1,3) give (2,0,0).
                    desiredDelta = axisVector * Vector3.Dot(desiredDelta, axisVector);
                }
            }
            else
            {
                if (!TryGetDirectMoveCursorPoint(camera, out Vector3 currentPoint))
                    return;

                // The cursor's movement since the drag started is added to the base delta.
                Vector3 pointDelta = currentPoint - _directMoveStartWorldPoint;
                desiredDelta = _directMoveBaseDelta + pointDelta;

                if (_directMoveAxis != MoveAxis.None)
                {
                    Vector3 axisVector = AxisToVector(_directMoveAxis);
                    // Only the cursor movement is projected onto the axis, so the base delta keeps
                    // its other components. Base (1,0,1), movement (2,3,0) on Y gives (1,3,1).
                    pointDelta = axisVector * Vector3.Dot(pointDelta, axisVector);
                    desiredDelta = _directMoveBaseDelta + pointDelta;

                    if (!_blueprintGhostPending)
                        desiredDelta = ApplyObjectSnap(desiredDelta, _directMoveAxis);
                }
                else if (_moveSnapToObject)
                {
                    desiredDelta = ApplyFreeObjectSnap(desiredDelta);
                }
            }
            }

            ApplyDirectMoveDelta(desiredDelta);
            UpdateMoveGizmo(camera);
            UpdateRotationGizmo(camera);
        }

        /// <summary>
        /// Sets absolute positions from each object's start position, so repeated calls do not add
        /// up. Null states or destroyed transforms are skipped, and the selection is refreshed only
        /// outside build moves and paste moves.
        /// </summary>
        private void ApplyDirectMoveDelta(Vector3 delta)
        {
            _directMoveCurrentDelta = delta;
            for (int i = 0; i < _directMoveStartStates.Count; i++)
            {
                MoveObjectState state = _directMoveStartStates[i];
                if (state == null || state.Transform == null) continue;
                state.Transform.position = state.StartPosition + delta;
            }
            if (!_activeBuildMovePending && !_activeDirectMoveFromPaste) RefreshSelection();
        }


    }
}
