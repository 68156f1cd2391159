/*
 * Handles the geometry behind moving a selection. RotateSelectionByStep turns the selected objects
 * as one group about a yaw pivot and records the change as a single undo batch, then
 * RebaseDirectMoveAfterRotation lets a drag in progress carry on from the rotated layout.
 * ApplyObjectSnap nudges the dragged axis so the selection's start bounds line up with nearby
 * objects, which RefreshMoveSnapTargets collects with a sphere overlap. The move gizmo is built
 * lazily from cube primitives, then placed above the selection and scaled with camera distance,
 * and TryPickMoveAxis picks its axes by raycast. Bounds come from enabled mesh and skinned mesh
 * renderers only, leaving out glow and gizmo objects.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ValheimAxiom.Core;
using ValheimAxiom.UI.Studio;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ValheimAxiom.Studio.Selection
{
    public sealed partial class StudioSelectionHover : EditorModule
    {
        /// <summary>
        /// Each object is rotated about the pivot from its start state and never from an earlier
        /// step. For example, with degrees 90, the pivot at the origin and an object at (1,0,0),
        /// AngleAxis(90, up) moves it to (0,0,-1), and its own rotation turns by the same 90
        /// degrees about world up.
        /// </summary>
        private void RotateSelectionByStep(float degrees, Camera camera)
        {
            // A degree step below 0.001 is ignored, so a tiny accidental step never produces an
            // undo entry.
            if (_selectedTargets.Count == 0 || Mathf.Abs(degrees) < 0.001f) return;

            // The list's capacity is only a starting size. CaptureMoveStartStates fills it from
            // the current selection.
            List<MoveObjectState> states = new List<MoveObjectState>(64);
            CaptureMoveStartStates(states);
            // When there are no states there is nothing to rotate, and the undo history is left
            // untouched.
            if (states.Count == 0) return;

            // The pivot is picked once for the whole group, so every object turns about the same
            // point.
            Vector3 pivot = GetMoveStatesRotationPivot(states, camera);
            Quaternion deltaRotation = Quaternion.AngleAxis(degrees, Vector3.up);

            MoveSelectionBatch batch = new MoveSelectionBatch();
            for (int i = 0; i < states.Count; i++)
            {
                MoveObjectState state = states[i];
                if (state == null || state.Transform == null) continue;

                // The offset from the pivot is rotated, which turns the object's position around
                // the pivot rather than around itself.
                Vector3 radius = state.StartPosition - pivot;
                state.Transform.position = pivot + deltaRotation * radius;
                state.Transform.rotation = deltaRotation * state.StartRotation;
                // During a pending build move the result is forced into build-style orientation:
                // yaw snaps to multiples of VanillaBuildRotationStepDegrees, and pitch and roll
                // are zeroed. The position is then recomputed from the net change (snapped
                // rotation times the inverse of the start rotation), so the object still orbits
                // the pivot consistently with its snapped orientation.
                if (_activeBuildMovePending && state.Transform != null)
                {
                    Vector3 rotated = state.Transform.eulerAngles;
                    rotated.y = QuantizeYawRelative(rotated.y, 0f, VanillaBuildRotationStepDegrees);
                    rotated.x = 0f;
                    rotated.z = 0f;
                    state.Transform.rotation = Quaternion.Euler(rotated);
                    state.Transform.position = pivot + state.Transform.rotation * Quaternion.Inverse(state.StartRotation) * (state.StartPosition - pivot);
                }
                // The start scale is restored, so a rotation step never changes size. The End
                // values recorded next are what the undo batch stores.
                state.Transform.localScale = state.StartLocalScale;
                state.EndPosition = state.Transform.position;
                state.EndRotation = state.Transform.rotation;
                state.EndLocalScale = state.Transform.localScale;
                // Objects in a build move or a paste-started move are only remembered for exit.
                // All other objects have their new transform persisted at once.
                if (_activeBuildMovePending || _activeDirectMoveFromPaste)
                {
                    RememberEditorPlacedObjectForExit(state.GameObject != null ? state.GameObject : state.Transform.gameObject);
                }
                else
                {
                    PersistMoveStateTransform(state);
                }

                // A state that barely changed is left out of the batch. The limits are about 0.3
                // mm of movement (sqrt of 1e-7), 0.05 degrees of turn and the same tiny scale
                // change.
                if ((state.EndPosition - state.StartPosition).sqrMagnitude <= 1e-07f &&
                    Quaternion.Angle(state.StartRotation, state.EndRotation) <= 0.05f &&
                    (state.EndLocalScale - state.StartLocalScale).sqrMagnitude <= 1e-07f)
                {
                    continue;
                }

                batch.Objects.Add(state);
            }

            // When no object really changed, no undo entry is made and the redo history stays.
            if (batch.Objects.Count == 0) return;
            // A new action clears redo. The batch and its Move tag are pushed together, so the
            // action stack tells undo which stack to pop, and both stacks are trimmed to their
            // limits.
            ClearRedoHistory();
            _moveUndoStack.Push(batch);
            _undoActionStack.Push(UndoActionType.Move);
            TrimMoveUndoStack();
            TrimUndoActionStack();
            RefreshSelection();
            RememberLastPastePlacementState(true);
            // Runs after the selection refresh, so a drag in progress is rebased on the rotated
            // objects.
            RebaseDirectMoveAfterRotation(camera);
            LogClick("Move rotate: rotated " + batch.Objects.Count + " object(s) as one group by " + FormatDegrees(degrees) + ". Ctrl+Z reverts this rotation. Undo history: " + _moveUndoStack.Count + "/" + UndoHistoryLimit + ".");
        }

        /// <summary>
        /// Only acts while a direct-move drag is in progress. Before resetting, it saves the world
        /// point where the chosen source snap point was headed (old start center plus current delta
        /// plus that point's offset). After rebuilding the start states, bounds and offsets, it
        /// picks the new offset closest to that point, so the same physical snap point tends to
        /// stay active after the rotation.
        /// </summary>
        private void RebaseDirectMoveAfterRotation(Camera camera)
        {
            if (!_directMoveDragging || _selectedTargets.Count == 0) return;

            int snapIndex = _directMoveSourceSnapIndex;
            Vector3 desiredTarget = Vector3.zero;
            // The old index is trusted only while it is in range of the old offset list.
            bool hasDesiredTarget = snapIndex >= 0 && snapIndex < _directMoveSourceSnapOffsets.Count;
            if (hasDesiredTarget)
            {
                desiredTarget = _directMoveStartCenter + _directMoveCurrentDelta + _directMoveSourceSnapOffsets[snapIndex];
            }

            // The start states are cleared and captured again, so the drag starts from the rotated
            // poses.
            _directMoveStartStates.Clear();
            CaptureMoveStartStates(_directMoveStartStates);
            if (_directMoveStartStates.Count == 0) return;

            _directMoveStartCenter = GetSelectionCenter();
            _directMoveHasStartBounds = TryGetSelectionBoundsFromMoveStates(_directMoveStartStates, out _directMoveStartSelectionBounds);
            // The move-drag bounds are mirrored from the new start bounds, because ApplyObjectSnap
            // measures from _moveDragStartSelectionBounds.
            _moveDragStartSelectionBounds = _directMoveStartSelectionBounds;
            _moveDragHasStartBounds = _directMoveHasStartBounds;
            // The deltas are zeroed because the new start center already includes the movement
            // made so far.
            _directMoveCurrentDelta = Vector3.zero;
            _directMoveBaseDelta = Vector3.zero;
            _directMoveLastSnapTargetId = 0;
            ClearDirectMovePinnedSnapReference();

            // Snap targets are gathered around the new center before the source offsets are
            // rebuilt and the index is chosen.
            RefreshMoveSnapTargets(_directMoveStartCenter);
            RefreshDirectMoveSourceSnapOffsets();
            // The index is chosen in this order: the offset nearest the saved target when there
            // was one, else the old index if it still fits, else -1 (no source point).
            if (hasDesiredTarget && _directMoveSourceSnapOffsets.Count > 0)
            {
                _directMoveSourceSnapIndex = FindClosestSourceOffsetIndex(desiredTarget - _directMoveStartCenter);
            }
            else if (snapIndex >= 0 && snapIndex < _directMoveSourceSnapOffsets.Count)
            {
                _directMoveSourceSnapIndex = snapIndex;
            }
            else
            {
                _directMoveSourceSnapIndex = -1;
            }
            // Without a camera the drag plane and start cursor point keep their old values.
            if (camera != null)
            {
                ResetDirectMovePlane(camera, _directMoveStartCenter);
                Vector3 cursorPoint;
                if (TryGetDirectMoveCursorPoint(camera, out cursorPoint)) _directMoveStartWorldPoint = cursorPoint;
            }
        }

        /// <summary>
        /// Projects the delta onto the axis and moves the start bounds by that amount. Each target
        /// is then tried three ways: centers aligned, moving max against target min, and moving min
        /// against target max. For example, on X with start bounds 0..2 and delta 3.9, the moving
        /// box is 3.9..5.9; a target at 6..8 gives candidates 2.1, 0.1 and 4.1. If MoveSnapDistance
        /// is above 0.1, the delta becomes 4.0 and the faces touch.
        /// </summary>
        private Vector3 ApplyObjectSnap(Vector3 delta, MoveAxis axis)
        {
            // The delta comes back unchanged when object snap is off, there is no axis, that axis
            // has snapping off, there are no start bounds or there are no targets.
            if (!_moveSnapToObject || axis == MoveAxis.None || !IsMoveSnapAxisEnabled(axis) || !_moveDragHasStartBounds || _moveSnapTargets.Count == 0) return delta;

            Vector3 axisVector = AxisToVector(axis);
            float currentAmount = Vector3.Dot(delta, axisVector);
            float startMin = AxisCoord(_moveDragStartSelectionBounds.min, axis);
            float startMax = AxisCoord(_moveDragStartSelectionBounds.max, axis);
            float startCenter = AxisCoord(_moveDragStartSelectionBounds.center, axis);
            float movingMin = startMin + currentAmount;
            float movingMax = startMax + currentAmount;
            float movingCenter = startCenter + currentAmount;

            float bestAdjust = 0f;
            // bestAbs starts at MoveSnapDistance, so only adjustments strictly inside that range
            // can win.
            float bestAbs = MoveSnapDistance;
            for (int i = 0; i < _moveSnapTargets.Count; i++)
            {
                MoveSnapTarget target = _moveSnapTargets[i];
                if (target == null) continue;
                float targetMin = AxisCoord(target.Bounds.min, axis);
                float targetMax = AxisCoord(target.Bounds.max, axis);
                float targetCenter = AxisCoord(target.Bounds.center, axis);
                TrySnapCandidate(targetCenter - movingCenter, ref bestAdjust, ref bestAbs);
                TrySnapCandidate(targetMin - movingMax, ref bestAdjust, ref bestAbs);
                TrySnapCandidate(targetMax - movingMin, ref bestAdjust, ref bestAbs);
            }

            // Adjustments of 0.0001 or less count as already aligned. Only the dragged axis
            // component is changed.
            if (Mathf.Abs(bestAdjust) > 0.0001f) return delta + axisVector * bestAdjust;
            return delta;
        }

        /// <summary>
        /// The comparison is strict, so on a tie the earlier candidate stays: centers beat edges
        /// within one target, and earlier targets beat later ones.
        /// </summary>
        private static void TrySnapCandidate(float adjust, ref float bestAdjust, ref float bestAbs)
        {
            float abs = Mathf.Abs(adjust);
            if (abs >= bestAbs) return;
            bestAbs = abs;
            bestAdjust = adjust;
        }

        /// <summary>
        /// The search radius is 1.25 × SelectionRange, kept between 14 and 40. For example,
        /// SelectionRange 20 gives 25, 8 gives 14 and 50 gives 40.
        /// </summary>
        private void RefreshMoveSnapTargets(Vector3 center)
        {
            _moveSnapTargets.Clear();
            if (!_moveSnapToObject) return;

            float searchRadius = Mathf.Clamp(Mathf.Max(SelectionRange * 1.25f, 14f), 14f, 40f);
            float maxSqrRadius = searchRadius * searchRadius;
            // The scratch id set keeps an object hit through several colliders from being added
            // twice.
            _snapTargetIdScratch.Clear();
            // Any exception during the scan is swallowed, and the list keeps whatever targets were
            // added before it.
            try
            {
                int hitCount = Physics.OverlapSphereNonAlloc(center, searchRadius, _snapTargetOverlapHits);
                // A full buffer may mean results were cut off. The buffer is doubled, up to
                // MaxMaxHits, and queried once more; at the cap the cut-off list is used as it is.
                if (hitCount >= _snapTargetOverlapHits.Length)
                {
                    int grown = Mathf.Min(_snapTargetOverlapHits.Length * 2, MaxMaxHits);
                    if (grown > _snapTargetOverlapHits.Length)
                    {
                        _snapTargetOverlapHits = new Collider[grown];
                        hitCount = Physics.OverlapSphereNonAlloc(center, searchRadius, _snapTargetOverlapHits);
                    }
                }
                if (hitCount > 0)
                {
                    for (int i = 0; i < hitCount; i++)
                    {
                        Collider col = _snapTargetOverlapHits[i];
                        // Trigger colliders are never snap targets.
                        if (col == null || col.isTrigger) continue;

                        HoverTarget hoverTarget = ResolveTargetFromCollider(col);
                        GameObject go = hoverTarget.IsValid ? hoverTarget.GameObject : col.gameObject;
                        // Selected objects, including their parents and children, and soft-deleted
                        // objects are skipped, so the selection never snaps to itself.
                        if (go == null || IsSelectedObject(go) || IsSoftDeletedObject(go)) continue;
                        if (hoverTarget.IsValid && hoverTarget.GameObject != null) go = hoverTarget.GameObject;
                        int instanceId = go.GetInstanceID();
                        if (!_snapTargetIdScratch.Add(instanceId)) continue;

                        Bounds bounds;
                        if (!TryGetObjectBounds(go, out bounds)) continue;
                        // The overlap catches any collider that touches the sphere, so objects
                        // whose bounds center lies outside the radius are dropped here.
                        if ((bounds.center - center).sqrMagnitude > maxSqrRadius) continue;

                        MoveSnapTarget target = new MoveSnapTarget { GameObject = go, Bounds = bounds };
                        CollectPieceSnapPoints(go, target.SnapPoints);
                        // An object without piece snap points falls back to its bounds center, min
                        // and max corners.
                        if (target.SnapPoints.Count == 0)
                        {
                            AddUniqueVector(target.SnapPoints, bounds.center);
                            AddUniqueVector(target.SnapPoints, bounds.min);
                            AddUniqueVector(target.SnapPoints, bounds.max);
                        }
                        _moveSnapTargets.Add(target);

                        // The list stops at 160 targets.
                        if (_moveSnapTargets.Count >= 160) break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true when go is a selected object, lies under one, or is a parent of one.
        /// </summary>
        private bool IsSelectedObject(GameObject go)
        {
            if (go == null) return false;
            for (int i = 0; i < _selectedTargets.Count; i++)
            {
                GameObject selected = _selectedTargets[i].GameObject;
                if (selected == null) continue;
                if (selected == go || go.transform.IsChildOf(selected.transform) || selected.transform.IsChildOf(go.transform)) return true;
            }
            return false;
        }

        /// <summary>
        /// Uses each state's live render bounds. An object without them adds a zero-size box at its
        /// StartPosition. Returns false, with zero bounds, when the list is null or no state has a
        /// GameObject.
        /// </summary>
        private static bool TryGetSelectionBoundsFromMoveStates(List<MoveObjectState> states, out Bounds bounds)
        {
            bounds = new Bounds(Vector3.zero, Vector3.zero);
            bool hasBounds = false;
            if (states == null) return false;

            for (int i = 0; i < states.Count; i++)
            {
                MoveObjectState state = states[i];
                if (state == null || state.GameObject == null) continue;
                Bounds objectBounds;
                if (!TryGetObjectBounds(state.GameObject, out objectBounds)) objectBounds = new Bounds(state.StartPosition, Vector3.zero);
                if (!hasBounds)
                {
                    bounds = objectBounds;
                    hasBounds = true;
                }
                else
                {
                    bounds.Encapsulate(objectBounds);
                }
            }
            return hasBounds;
        }

        /// <summary>
        /// Any axis other than X, Y or Z counts as disabled.
        /// </summary>
        private static bool IsMoveSnapAxisEnabled(MoveAxis axis)
        {
            if (axis == MoveAxis.X) return _moveSnapAxisX;
            if (axis == MoveAxis.Y) return _moveSnapAxisY;
            if (axis == MoveAxis.Z) return _moveSnapAxisZ;
            return false;
        }

        /// <summary>
        /// Axes other than X, Y or Z give 0.
        /// </summary>
        private static float AxisCoord(Vector3 point, MoveAxis axis)
        {
            if (axis == MoveAxis.X) return point.x;
            if (axis == MoveAxis.Y) return point.y;
            if (axis == MoveAxis.Z) return point.z;
            return 0f;
        }

        /// <summary>
        /// Whole values print without decimals, others with one. For example, 15 gives "15°",
        /// 15.0004 gives "15°" and 7.46 gives "7.5°". The separator follows the current culture.
        /// </summary>
        private static string FormatDegrees(float degrees)
        {
            return degrees.ToString(Mathf.Abs(degrees - Mathf.Round(degrees)) < 0.001f ? "0" : "0.0") + "°";
        }

        /// <summary>
        /// Nothing can be picked while the gizmo is hidden. RaycastAll returns hits in no set
        /// order, so the nearest gizmo hit that maps to an axis is chosen by distance.
        /// </summary>
        private bool TryPickMoveAxis(Camera camera, out MoveAxis axis)
        {
            axis = MoveAxis.None;
            if (camera == null || _moveGizmoRoot == null || !_moveGizmoRoot.activeInHierarchy) return false;

            Ray ray = camera.ScreenPointToRay(Input.mousePosition);
            // The ray reaches at least 1000 units, so the gizmo can be picked beyond the selection
            // range.
            RaycastHit[] hits = Physics.RaycastAll(ray, Mathf.Max(SelectionRange, 1000f));
            if (hits == null || hits.Length == 0) return false;

            float bestDistance = float.MaxValue;
            for (int i = 0; i < hits.Length; i++)
            {
                Collider col = hits[i].collider;
                if (col == null || !IsMoveGizmoObject(col.gameObject)) continue;
                MoveAxis hitAxis = AxisFromGizmoObject(col.gameObject);
                if (hitAxis == MoveAxis.None) continue;
                if (hits[i].distance >= bestDistance) continue;
                bestDistance = hits[i].distance;
                axis = hitAxis;
            }
            return axis != MoveAxis.None;
        }

        /// <summary>
        /// The gizmo is hidden outside Move mode, in rotation mode, with nothing selected, without
        /// a camera, when ShouldShowMoveGizmo says no, or during build-like placement moves.
        /// </summary>
        private void UpdateMoveGizmo(Camera camera)
        {
            if (_toolMode != StudioToolMode.Move || _rotationMode || _selectedTargets.Count == 0 || camera == null || !ShouldShowMoveGizmo() || IsBuildLikePlacementMove())
            {
                HideMoveGizmo();
                return;
            }

            EnsureMoveGizmo();
            if (_moveGizmoRoot == null) return;

            Vector3 anchor = GetMoveGizmoAnchor(camera);

            _moveGizmoRoot.transform.position = anchor;
            _moveGizmoRoot.transform.rotation = GetSelectionAxisRotation();
            // The scale grows with camera distance so the handle keeps about the same screen size.
            // At 20 units it is 1.6, then clamped to MoveGizmoMinScale..MoveGizmoMaxScale.
            float distanceScale = Mathf.Clamp(Vector3.Distance(camera.transform.position, anchor) * 0.08f, MoveGizmoMinScale, MoveGizmoMaxScale);
            _moveGizmoRoot.transform.localScale = Vector3.one * distanceScale;
            _moveGizmoRoot.SetActive(true);
        }

        /// <summary>
        /// Gives the world origin when no selected object exists, so callers get a point even with
        /// an empty selection.
        /// </summary>
        private Vector3 GetSelectionCenter()
        {
            Bounds selectionBounds;
            if (TryGetCurrentSelectionBounds(out selectionBounds)) return selectionBounds.center;

            return Vector3.zero;
        }

        /// <summary>
        /// Falls back to the live selection pivot when no state yields bounds.
        /// </summary>
        private Vector3 GetMoveStatesGroupPivot(List<MoveObjectState> states)
        {
            Bounds statesBounds;
            if (TryGetSelectionBoundsFromMoveStates(states, out statesBounds)) return statesBounds.center;
            return GetSelectionGroupPivot();
        }

        /// <summary>
        /// Counts snap points across objects in state order with one running index. It returns the
        /// point whose count equals _directMoveSourceSnapIndex, so the result depends on the order
        /// of the states and on each object's point count. An object without piece snap points adds
        /// its bounds corner points. The method returns false when the index runs past every point.
        /// </summary>
        private bool TryGetActiveSelectionSnapWorldPoint(List<MoveObjectState> states, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            int sourcePointIndex = _directMoveSourceSnapIndex;
            if (states == null || sourcePointIndex < 0) return false;

            int index = 0;
            for (int i = 0; i < states.Count; i++)
            {
                MoveObjectState state = states[i];
                GameObject go = state != null
                    ? (state.GameObject != null ? state.GameObject : state.Transform != null ? state.Transform.gameObject : null)
                    : null;
                if (go == null) continue;

                _sourceSnapScratchPoints.Clear();
                CollectPieceSnapPoints(go, _sourceSnapScratchPoints);
                Bounds bounds;
                if (_sourceSnapScratchPoints.Count == 0 && TryGetObjectBounds(go, out bounds)) AddBoundsCornerOffsets(bounds, Vector3.zero, _sourceSnapScratchPoints);
                for (int p = 0; p < _sourceSnapScratchPoints.Count; p++)
                {
                    if (index == sourcePointIndex)
                    {
                        worldPoint = _sourceSnapScratchPoints[p];
                        return true;
                    }
                    index++;
                }
            }
            return false;
        }

        /// <summary>
        /// A cached local anchor is turned back into world space, so it follows the object after it
        /// moves. Otherwise the object's snap point closest to a snap point of a neighbouring
        /// unselected Piece is used, if the two lie within 0.05 apart. For example, 0.03 apart
        /// qualifies (0.0009 &lt; 0.0025) but 0.06 does not. A miss is not cached, so later calls
        /// search again.
        /// </summary>
        private bool TryGetConnectedRotationPivot(GameObject selected, out Vector3 pivot)
        {
            pivot = Vector3.zero;
            if (selected == null) return false;

            ConnectedRotationAnchor cached;
            if (_connectedRotationAnchors.TryGetValue(selected, out cached))
            {
                pivot = selected.transform.TransformPoint(cached.LocalPoint);
                return true;
            }

            List<Vector3> selectedPoints = new List<Vector3>();
            CollectPieceSnapPoints(selected, selectedPoints);
            if (selectedPoints.Count == 0) return false;

            Bounds selectedBounds;
            // Without render bounds, a unit box at the transform position sets the search area.
            if (!TryGetObjectBounds(selected, out selectedBounds)) selectedBounds = new Bounds(selected.transform.position, Vector3.one);
            // The sphere just covers the bounds plus 0.25, reaching pieces that touch the object.
            Collider[] hits = Physics.OverlapSphere(selectedBounds.center, selectedBounds.extents.magnitude + 0.25f);
            HashSet<Piece> checkedPieces = new HashSet<Piece>();
            List<Vector3> otherPoints = new List<Vector3>();
            float bestSqrDistance = 0.05f * 0.05f;
            bool found = false;

            foreach (Collider col in hits)
            {
                if (col == null || col.isTrigger || IsSelectedObject(col.gameObject)) continue;
                Piece piece = col.GetComponentInParent<Piece>();
                // Each Piece is checked once, even when several of its colliders are hit.
                if (piece == null || IsSelectedObject(piece.gameObject) || !checkedPieces.Add(piece)) continue;

                otherPoints.Clear();
                CollectPieceSnapPoints(piece.gameObject, otherPoints);
                for (int i = 0; i < selectedPoints.Count; i++)
                {
                    for (int j = 0; j < otherPoints.Count; j++)
                    {
                        float sqrDistance = (selectedPoints[i] - otherPoints[j]).sqrMagnitude;
                        if (sqrDistance >= bestSqrDistance) continue;
                        bestSqrDistance = sqrDistance;
                        pivot = selectedPoints[i];
                        found = true;
                    }
                }
            }

            if (found)
            {
                // The pivot is stored in the object's local space, so it stays on the same spot of
                // the object after a rotation.
                ConnectedRotationAnchor anchor = _connectedRotationAnchors.GetOrCreateValue(selected);
                anchor.LocalPoint = selected.transform.InverseTransformPoint(pivot);
            }
            return found;
        }

        /// <summary>
        /// Tries pivots in order: the build-placement source offset (single object only), the
        /// chosen source snap offset, the indexed snap point found across states, then for one
        /// object its connected pivot or its position, and for several objects the center of their
        /// bounds.
        /// </summary>
        private Vector3 GetMoveStatesRotationPivot(List<MoveObjectState> states, Camera camera)
        {
            if (states == null || states.Count == 0) return GetSelectionGroupPivot();

            // Outside a drag, the source snap cache is refreshed first so the offsets match what
            // the UI shows.
            if (!_directMoveDragging) EnsureSourceSnapCacheForUi();

            Vector3 buildPointOffset;
            if (IsBuildLikePlacementMove() && states.Count == 1 && TryGetBuildRotationSourceSnapOffset(camera, out buildPointOffset)) return GetSelectionCenter() + buildPointOffset;

            if (_directMoveSourceSnapIndex >= 0 && _directMoveSourceSnapIndex < _directMoveSourceSnapOffsets.Count) return GetSelectionCenter() + _directMoveSourceSnapOffsets[_directMoveSourceSnapIndex];

            Vector3 activeSnapPoint;
            if (TryGetActiveSelectionSnapWorldPoint(states, out activeSnapPoint)) return activeSnapPoint;

            Bounds statesBounds;
            if (states.Count == 1)
            {
                Vector3 connectedPivot;
                if (TryGetConnectedRotationPivot(states[0].GameObject, out connectedPivot)) return connectedPivot;
                MoveObjectState single = states[0];
                if (single != null && single.Transform != null) return single.Transform.position;
                return GetSelectionGroupPivot();
            }
            if (TryGetSelectionBoundsFromMoveStates(states, out statesBounds)) return statesBounds.center;
            return GetMoveStatesGroupPivot(states);
        }

        /// <summary>
        /// The offset is measured from the selection center. It returns false only when the move is
        /// not build-like or there are no source offsets; past that check every path returns true.
        /// It tries the chosen offset, then a cached connected anchor of a single selected object,
        /// then a build placement candidate under the camera, and finally the best support offset
        /// facing up.
        /// </summary>
        private bool TryGetBuildRotationSourceSnapOffset(Camera camera, out Vector3 sourceOffset)
        {
            sourceOffset = Vector3.zero;
            if (!IsBuildLikePlacementMove() || _directMoveSourceSnapOffsets.Count == 0) return false;

            if (_directMoveSourceSnapIndex >= 0 && _directMoveSourceSnapIndex < _directMoveSourceSnapOffsets.Count)
            {
                sourceOffset = _directMoveSourceSnapOffsets[_directMoveSourceSnapIndex];
                return true;
            }

            if (_selectedTargets.Count == 1)
            {
                GameObject singleGo = _selectedTargets[0].GameObject;
                ConnectedRotationAnchor cachedAnchor;
                if (singleGo != null && _connectedRotationAnchors.TryGetValue(singleGo, out cachedAnchor))
                {
                    sourceOffset = singleGo.transform.TransformPoint(cachedAnchor.LocalPoint) - GetSelectionCenter();
                    return true;
                }
            }

            MovePlacementCandidate candidate;
            if (camera != null && TryFindBuildPlacementCandidate(camera, out candidate))
            {
                Vector3 anchor;
                if (TrySelectVanillaLikePlacementSnap(candidate, camera, out anchor))
                {
                    if (TryGetAutomaticHoveredSourceSnapOffset(candidate, anchor, out sourceOffset)) return true;
                    if (TryGetBuildMoveSideSourceSnapOffset(candidate, anchor, camera, out sourceOffset)) return true;
                    sourceOffset = GetPlacementSourceSnapOffset(candidate, anchor, camera);
                    return true;
                }
                // When no vanilla-style snap anchor is found, the candidate's hit point is used as
                // the anchor.
                sourceOffset = GetPlacementSourceSnapOffset(candidate, candidate.Point, camera);
                return true;
            }

            sourceOffset = FindBestSupportSourceSnapOffset(GetSelectionCenter(), Vector3.up, camera);
            return true;
        }

        /// <summary>
        /// A move counts as build-like during a pending build move, or during a paste-started move
        /// while quick-pick repeat is active.
        /// </summary>
        private bool IsBuildLikePlacementMove()
        {
            return _activeBuildMovePending || (_activeDirectMoveFromPaste && _quickPickRepeatActive);
        }

        /// <summary>
        /// Compares x, then y, with a 0.0001 tolerance, and z exactly. For example, (1.00005, 5, 0)
        /// is not earlier than (1, 2, 0): the x values count as equal and 5 is greater than 2.
        /// </summary>
        private static bool IsLexicographicallyEarlier(Vector3 a, Vector3 b)
        {
            if (a.x < b.x - 0.0001f) return true;
            if (a.x > b.x + 0.0001f) return false;
            if (a.y < b.y - 0.0001f) return true;
            if (a.y > b.y + 0.0001f) return false;
            return a.z < b.z;
        }

        /// <summary>
        /// Both paths read the same live selection, so with no live selected object the result is
        /// the world origin.
        /// </summary>
        private Vector3 GetSelectionGroupPivot()
        {
            Bounds selectionBounds;
            if (TryGetCurrentSelectionBounds(out selectionBounds)) return selectionBounds.center;
            return GetSelectionCenter();
        }

        /// <summary>
        /// Without selection bounds the anchor falls back to the selection center, with no lift.
        /// </summary>
        private Vector3 GetMoveGizmoAnchor(Camera camera)
        {
            Bounds selectionBounds;
            if (!TryGetCurrentSelectionBounds(out selectionBounds))
            {
                return GetSelectionCenter();
            }

            // The handle sits above the top of the selection, raised by a size-based offset. The
            // vertical extent is floored at 0.02 so flat selections still lift it.
            float sizeOffset = Mathf.Max(MoveGizmoSurfaceOffset, selectionBounds.extents.magnitude * MoveGizmoSizeOffsetFactor);
            return selectionBounds.center + Vector3.up * (Mathf.Max(selectionBounds.extents.y, 0.02f) + sizeOffset);
        }

        /// <summary>
        /// Unlike the move-state version, this reads the live selection. A selected object without
        /// render bounds adds only its transform position as a point.
        /// </summary>
        private bool TryGetCurrentSelectionBounds(out Bounds bounds)
        {
            bounds = new Bounds(Vector3.zero, Vector3.zero);
            bool hasBounds = false;
            for (int i = 0; i < _selectedTargets.Count; i++)
            {
                GameObject go = _selectedTargets[i].GameObject;
                if (go == null) continue;
                Bounds objectBounds;
                if (TryGetObjectBounds(go, out objectBounds))
                {
                    if (!hasBounds)
                    {
                        bounds = objectBounds;
                        hasBounds = true;
                    }
                    else
                    {
                        bounds.Encapsulate(objectBounds);
                    }
                }
                else if (!hasBounds)
                {
                    bounds = new Bounds(go.transform.position, Vector3.zero);
                    hasBounds = true;
                }
                else
                {
                    bounds.Encapsulate(go.transform.position);
                }
            }
            return hasBounds;
        }

        /// <summary>
        /// The search includes inactive children, but disabled renderers and renderers on inactive
        /// objects are then skipped. Only mesh and skinned mesh renderers count, and glow and gizmo
        /// objects are left out so overlays never enlarge the bounds. Returns false when nothing
        /// qualifies.
        /// </summary>
        private static bool TryGetObjectBounds(GameObject go, out Bounds bounds)
        {
            bounds = new Bounds(Vector3.zero, Vector3.zero);
            if (go == null) return false;

            Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
            bool hasBounds = false;
            if (renderers != null)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer rend = renderers[i];
                    if (rend == null || !rend.enabled || !rend.gameObject.activeInHierarchy) continue;
                    if (!(rend is MeshRenderer) && !(rend is SkinnedMeshRenderer)) continue;
                    if (SelectionGlow.IsGlowObject(rend.gameObject) || IsMoveGizmoObject(rend.gameObject)) continue;
                    if (!hasBounds)
                    {
                        bounds = rend.bounds;
                        hasBounds = true;
                    }
                    else
                    {
                        bounds.Encapsulate(rend.bounds);
                    }
                }
            }
            return hasBounds;
        }

        /// <summary>
        /// The centre of the object's render bounds; an object without renderable bounds falls
        /// back to its pivot.
        /// </summary>
        private static Vector3 GetObjectBoundsCenter(GameObject go)
        {
            Bounds bounds;
            if (TryGetObjectBounds(go, out bounds))
            {
                return bounds.center;
            }

            // A null object gives the world origin.
            return go != null ? go.transform.position : Vector3.zero;
        }

        /// <summary>
        /// Builds the gizmo once and keeps it across scene loads. Each shaft runs from 0.05 to 1.27
        /// along its axis (0.66 ± 0.61), with a 0.16 cube head centred at 1.34. The gizmo starts
        /// inactive with no axis highlighted until UpdateMoveGizmo shows it.
        /// </summary>
        private void EnsureMoveGizmo()
        {
            if (_moveGizmoRoot != null) return;

            _moveGizmoRoot = new GameObject(MoveGizmoRootName);
            UnityEngine.Object.DontDestroyOnLoad(_moveGizmoRoot);
            CreateMoveGizmoPart("X_Shaft", MoveAxis.X, new Vector3(0.66f, 0f, 0f), new Vector3(1.22f, 0.038f, 0.038f), StudioPalette.AxisX);
            CreateMoveGizmoPart("X_Head", MoveAxis.X, new Vector3(1.34f, 0f, 0f), new Vector3(0.16f, 0.16f, 0.16f), StudioPalette.AxisX);
            CreateMoveGizmoPart("Y_Shaft", MoveAxis.Y, new Vector3(0f, 0.66f, 0f), new Vector3(0.038f, 1.22f, 0.038f), StudioPalette.AxisY);
            CreateMoveGizmoPart("Y_Head", MoveAxis.Y, new Vector3(0f, 1.34f, 0f), new Vector3(0.16f, 0.16f, 0.16f), StudioPalette.AxisY);
            CreateMoveGizmoPart("Z_Shaft", MoveAxis.Z, new Vector3(0f, 0f, 0.66f), new Vector3(0.038f, 0.038f, 1.22f), StudioPalette.AxisZ);
            CreateMoveGizmoPart("Z_Head", MoveAxis.Z, new Vector3(0f, 0f, 1.34f), new Vector3(0.16f, 0.16f, 0.16f), StudioPalette.AxisZ);

            // Invisible, thicker boxes sit along each axis so the thin shafts are easy to click.
            CreateMoveGizmoHitProxy("X", new Vector3(0.72f, 0f, 0f), new Vector3(1.52f, 0.24f, 0.24f));
            // The hit proxies span -0.04 to 1.48 along each axis and are 0.24 thick, much wider
            // than the 0.038 shafts.
            CreateMoveGizmoHitProxy("Y", new Vector3(0f, 0.72f, 0f), new Vector3(0.24f, 1.52f, 0.24f));
            CreateMoveGizmoHitProxy("Z", new Vector3(0f, 0f, 0.72f), new Vector3(0.24f, 0.24f, 1.52f));
            HighlightMoveGizmoAxis(MoveAxis.None);
            _moveGizmoRoot.SetActive(false);
        }

        /// <summary>
        /// The part is a cube primitive, so it keeps its collider and can also be hit by the axis
        /// raycast. Its material uses Hidden/Internal-Colored when that shader exists, else
        /// CreateGizmoMaterial. It is set up to stay visible with alpha blending, casts and
        /// receives no shadows, and gets a high sorting order.
        /// </summary>
        private void CreateMoveGizmoPart(string name, MoveAxis axis, Vector3 localPosition, Vector3 localScale, Color color)
        {
            GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.name = "ValheimStudio_MoveGizmo_" + name;
            part.transform.SetParent(_moveGizmoRoot.transform, false);
            part.transform.localPosition = localPosition;
            part.transform.localRotation = Quaternion.identity;
            part.transform.localScale = localScale;
            Renderer rend = part.GetComponent<Renderer>();
            if (rend != null)
            {
                Shader shader = Shader.Find("Hidden/Internal-Colored");
                Material mat = shader != null ? new Material(shader) : CreateGizmoMaterial(color);
                mat.color = color;
                ConfigureFourPointMarkerMaterialAlwaysVisible(mat);
                mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                rend.material = mat;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
                rend.sortingOrder = 32000;
            }
        }

        /// <summary>
        /// Only the renderer is switched off, so the proxy's collider can still be hit by the
        /// raycast while it draws nothing. Its disabled renderer also keeps it out of
        /// TryGetObjectBounds.
        /// </summary>
        private void CreateMoveGizmoHitProxy(string axis, Vector3 localPosition, Vector3 localScale)
        {
            GameObject proxy = GameObject.CreatePrimitive(PrimitiveType.Cube);
            proxy.name = "ValheimStudio_MoveGizmo_" + axis + "_HitProxy";
            proxy.transform.SetParent(_moveGizmoRoot.transform, false);
            proxy.transform.localPosition = localPosition;
            proxy.transform.localRotation = Quaternion.identity;
            proxy.transform.localScale = localScale;
            Renderer rend = proxy.GetComponent<Renderer>();
            if (rend != null) rend.enabled = false;
        }
    }
}
