/*
 * Turns mouse input into a direct move delta, stored relative to _directMoveStartCenter. A cursor
 * point comes from a build placement candidate or from a camera-facing plane through the selection
 * center. Axis-bound drags project onto a direction taken from the selection anchor, the
 * supporting piece below, the camera, or the world. Rebasing either folds the current delta into
 * the base delta, or makes the current transforms the new start states, so a drag can go on
 * smoothly after a snap or gizmo change. Along an axis, the result is then pulled toward the
 * nearest snap-point pair and toward aligned target bounds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimAxiom.Core;

namespace ValheimAxiom.Studio.Selection
{
    public sealed partial class StudioSelectionHover
    {
        /// <summary>
        /// Returns the world point of the nearest non-trigger hit under the cursor that belongs to
        /// the selection, ignoring glow and gizmo colliders.
        /// </summary>
        private bool TryFindSelectedHitPoint(Camera camera, out Vector3 point)
        {
            point = Vector3.zero;
            if (camera == null || _selectedTargets.Count == 0) return false;

            Ray ray = camera.ScreenPointToRay(Input.mousePosition);
            // The ray reaches SelectionRange, but never less than 1000 units.
            RaycastHit[] hits = Physics.RaycastAll(ray, Mathf.Max(SelectionRange, 1000f));
            if (hits == null || hits.Length == 0) return false;
            // RaycastAll returns hits in no set order, so they are sorted nearest first to make
            // the first match the closest.
            Array.Sort(hits, delegate (RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });

            for (int i = 0; i < hits.Length; i++)
            {
                Collider collider = hits[i].collider;
                if (collider == null || collider.isTrigger) continue;

                GameObject hitObject = collider.gameObject;
                if (hitObject == null || SelectionGlow.IsGlowObject(hitObject) || IsMoveGizmoObject(hitObject) || IsRotationGizmoObject(hitObject)) continue;

                HoverTarget target = ResolveTargetFromCollider(collider);
                if (target.IsValid && IsSelectedObject(target.GameObject))
                {
                    point = hits[i].point;
                    return true;
                }

                // Manual blind fallback: if any collider under cursor belongs to the selected object, use it.
                if (IsSelectedObject(hitObject))
                {
                    point = hits[i].point;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The same as taking the build placement candidate's point, with zero and false when there
        /// is none.
        /// </summary>
        private bool TryFindBuildPlacementPoint(Camera camera, out Vector3 point)
        {
            MovePlacementCandidate candidate;
            if (TryFindBuildPlacementCandidate(camera, out candidate))
            {
                point = candidate.Point;
                return true;
            }

            point = Vector3.zero;
            return false;
        }

        /// <summary>
        /// The drag plane faces the camera and passes through the given center. A near-zero forward
        /// vector falls back to world forward.
        /// </summary>
        private void ResetDirectMovePlane(Camera camera, Vector3 center)
        {
            Vector3 normal = camera != null ? camera.transform.forward : Vector3.forward;
            if (normal.sqrMagnitude < 0.0001f)
                normal = Vector3.forward;

            _directMovePlane = new Plane(normal.normalized, center);
        }

        /// <summary>
        /// Unless free placement or a ghost is active, a build placement candidate wins. Otherwise,
        /// or when none is found, the mouse ray is intersected with the drag plane. Plane.Raycast
        /// returns false when the ray is parallel to the plane or the plane lies behind it.
        /// </summary>
        private bool TryGetDirectMoveCursorPoint(Camera camera, out Vector3 point)
        {
            point = Vector3.zero;
            if (camera == null) return false;

            if (!_moveFreePlacement && !_blueprintGhostPending)
            {
                MovePlacementCandidate candidate;
                if (TryFindBuildPlacementCandidate(camera, out candidate))
                {
                    point = candidate.Point;
                    return true;
                }
            }

            Ray ray = camera.ScreenPointToRay(Input.mousePosition);
            float enter;
            if (_directMovePlane.Raycast(ray, out enter))
            {
                point = ray.GetPoint(enter);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps the current delta as the new base and restarts cursor tracking from the present
        /// mouse position, so later cursor motion adds to the delta instead of jumping back. Start
        /// states are left unchanged.
        /// </summary>
        private void RebaseDirectMoveWithoutReset(Camera camera)
        {
            if (!_directMoveDragging || camera == null) return;

            _directMoveBaseDelta = _directMoveCurrentDelta;
            Vector3 currentCenter = _directMoveStartCenter + _directMoveBaseDelta;
            ResetDirectMovePlane(camera, currentCenter);

            Vector3 cursorPoint;
            if (TryGetDirectMoveCursorPoint(camera, out cursorPoint))
            {
                _directMoveStartWorldPoint = cursorPoint;
            }
            else
            {
                // When the cursor hits nothing, the current center is used as the reference point.
                _directMoveStartWorldPoint = currentCenter;
            }

            _directMoveStartMousePosition = Input.mousePosition;
            // Motion must again pass the 2-pixel threshold in UpdateDirectMoveCursorMovement
            // before it counts.
            _directMoveHasCursorMovement = false;
        }

        /// <summary>
        /// Makes the live transforms the new start states and zeroes both deltas. It then rebuilds
        /// the center, bounds, source snap offsets and snap targets around that start.
        /// </summary>
        private void RebaseDirectMoveFromCurrentTransform(Camera camera)
        {
            if (!_directMoveDragging || camera == null) return;

            // A chosen source snap point's world position is saved first, because
            // RefreshDirectMoveSourceSnapOffsets rebuilds the offset list and the old index may no
            // longer match.
            bool hadSourceSnapOverride = _directMoveSourceSnapIndex >= 0 && _directMoveSourceSnapIndex < _directMoveSourceSnapOffsets.Count;
            Vector3 overrideSourceWorld = hadSourceSnapOverride
                ? _directMoveStartCenter + _directMoveCurrentDelta + _directMoveSourceSnapOffsets[_directMoveSourceSnapIndex]
                : Vector3.zero;

            for (int i = 0; i < _directMoveStartStates.Count; i++)
            {
                MoveObjectState state = _directMoveStartStates[i];
                if (state == null || state.Transform == null) continue;
                state.StartPosition = state.Transform.position;
                state.StartRotation = state.Transform.rotation;
                state.StartLocalScale = state.Transform.localScale;
            }

            _directMoveStartCenter = GetSelectionCenter();
            // Axis object snapping reads the _moveDrag copies, so both sets of start bounds are
            // refreshed together.
            _directMoveHasStartBounds = TryGetSelectionBoundsFromMoveStates(_directMoveStartStates, out _directMoveStartSelectionBounds);
            _moveDragStartSelectionBounds = _directMoveStartSelectionBounds;
            _moveDragHasStartBounds = _directMoveHasStartBounds;
            _directMoveBaseDelta = Vector3.zero;
            _directMoveCurrentDelta = Vector3.zero;
            _directMoveCtrlPointSnapActive = false;
            _directMoveCtrlPointSnapTarget = Vector3.zero;
            RefreshDirectMoveSourceSnapOffsets();
            RefreshMoveSnapTargets(_directMoveStartCenter);
            if (hadSourceSnapOverride && _directMoveSourceSnapOffsets.Count > 0)
                _directMoveSourceSnapIndex = FindClosestSourceOffsetIndex(overrideSourceWorld - _directMoveStartCenter);
            // A plain rebase follows so that the drag plane and the cursor reference match the new
            // center.
            RebaseDirectMoveWithoutReset(camera);
        }

        /// <summary>
        /// Records the mouse ray's scalar along the axis at the base-delta center, the reference
        /// from which axis deltas are measured. If that fails, the flag stays false and the next
        /// delta computation tries again.
        /// </summary>
        private void ResetDirectMoveAxisReference(Camera camera)
        {
            _directMoveAxisStartScalar = 0f;
            _directMoveHasAxisScalar = false;
            if (!_directMoveDragging || camera == null || _directMoveAxis == MoveAxis.None) return;

            Vector3 axis = GetDirectMoveAxisVector(_directMoveAxis, camera);
            Vector3 currentCenter = _directMoveStartCenter + _directMoveBaseDelta;
            float scalar;
            if (TryGetAxisScalarFromMouseRay(camera, currentCenter, axis, out scalar))
            {
                _directMoveAxisStartScalar = scalar;
                _directMoveHasAxisScalar = true;
            }
        }

        /// <summary>
        /// First tries the scalar method: delta = base + axis × (current scalar − start scalar).
        /// For example, start 3, current 5.5 and axis (1,0,0) give base + (2.5,0,0) before
        /// snapping. Without a scalar, the cursor point's displacement is projected onto the axis
        /// instead. Blueprint ghosts skip snapping. Returns false, with the delta left at base,
        /// when neither source works.
        /// </summary>
        private bool TryComputeDirectAxisMoveDelta(Camera camera, out Vector3 delta)
        {
            delta = _directMoveBaseDelta;
            if (!_directMoveDragging || camera == null || _directMoveAxis == MoveAxis.None) return false;

            if (!_directMoveHasAxisScalar)
                ResetDirectMoveAxisReference(camera);

            Vector3 axis = GetDirectMoveAxisVector(_directMoveAxis, camera);
            Vector3 currentCenter = _directMoveStartCenter + _directMoveBaseDelta;

            float scalar;
            if (TryGetAxisScalarFromMouseRay(camera, currentCenter, axis, out scalar) && _directMoveHasAxisScalar)
            {
                float deltaScalar = scalar - _directMoveAxisStartScalar;
                delta = _directMoveBaseDelta + axis * deltaScalar;
                if (!_blueprintGhostPending)
                {
                    delta = ApplyAxisSnapPointSnap(delta, axis, _directMoveAxis);
                    delta = ApplyObjectSnapAlongAxis(delta, axis);
                }
                return true;
            }

            Vector3 cursorPoint;
            if (!TryGetDirectMoveCursorPoint(camera, out cursorPoint)) return false;

            Vector3 worldDelta = cursorPoint - _directMoveStartWorldPoint;
            // Keeps only the part along the axis. For example, a displacement (3,4,0) on axis
            // (0,1,0) becomes (0,4,0).
            worldDelta = axis * Vector3.Dot(worldDelta, axis);
            delta = _directMoveBaseDelta + worldDelta;
            if (!_blueprintGhostPending)
            {
                delta = ApplyAxisSnapPointSnap(delta, axis, _directMoveAxis);
                delta = ApplyObjectSnapAlongAxis(delta, axis);
            }

            return true;
        }

        /// <summary>
        /// Latches true once the mouse has moved at least 2 pixels (squared distance 4) from the
        /// recorded start position. Rebases and the end of a drag set it back to false.
        /// </summary>
        private void UpdateDirectMoveCursorMovement()
        {
            if (_directMoveHasCursorMovement) return;

            Vector3 delta = Input.mousePosition - _directMoveStartMousePosition;
            if (delta.sqrMagnitude >= 4f)
                _directMoveHasCursorMovement = true;
        }

        /// <summary>
        /// Picks the axis direction in priority order: the selection anchor rotation, the transform
        /// of the piece supporting the selection, the camera's right, up or forward, the world
        /// axis, and finally world up. Each option is used only if its vector is not near zero.
        /// </summary>
        private Vector3 GetDirectMoveAxisVector(MoveAxis axis, Camera camera)
        {
            Vector3 worldAxis = AxisToVector(axis);
            if (axis == MoveAxis.None) return worldAxis;

            if (_hasSelectionAxisAnchor)
            {
                Vector3 referenceAxis = GetAxisFromRotation(axis, GetSelectionAxisRotation());
                if (referenceAxis.sqrMagnitude > 0.0001f)
                    return referenceAxis.normalized;
            }

            MovePlacementCandidate support;
            if (TryFindSupportBelowSelection(out support) && support != null && support.Target != null)
            {
                Vector3 supportAxis = GetAxisFromTransform(axis, support.Target.transform);
                if (supportAxis.sqrMagnitude > 0.0001f) return supportAxis.normalized;
            }

            if (camera != null)
            {
                Vector3 fallback = Vector3.zero;
                if (axis == MoveAxis.X) fallback = camera.transform.right;
                else if (axis == MoveAxis.Y) fallback = camera.transform.up;
                else if (axis == MoveAxis.Z) fallback = camera.transform.forward;
                if (fallback.sqrMagnitude > 0.0001f) return fallback.normalized;
            }

            return worldAxis.sqrMagnitude > 0.0001f ? worldAxis.normalized : Vector3.up;
        }

        /// <summary>
        /// None gives zero, which callers reject through their sqrMagnitude checks.
        /// </summary>
        private static Vector3 GetAxisFromRotation(MoveAxis axis, Quaternion rotation)
        {
            if (axis == MoveAxis.X) return rotation * Vector3.right;
            if (axis == MoveAxis.Y) return rotation * Vector3.up;
            if (axis == MoveAxis.Z) return rotation * Vector3.forward;
            return Vector3.zero;
        }

        /// <summary>
        /// A null reference falls back to the world axis.
        /// </summary>
        private static Vector3 GetAxisFromTransform(MoveAxis axis, Transform reference)
        {
            if (reference == null) return AxisToVector(axis);
            if (axis == MoveAxis.X) return reference.right;
            if (axis == MoveAxis.Y) return reference.up;
            if (axis == MoveAxis.Z) return reference.forward;
            return Vector3.zero;
        }

        /// <summary>
        /// Casts down from above the start bounds, shifted by the base delta. It returns the
        /// nearest non-trigger hit that is not selected, glow or move gizmo, together with its
        /// normal and snap points.
        /// </summary>
        private bool TryFindSupportBelowSelection(out MovePlacementCandidate candidate)
        {
            candidate = null;
            if (!_directMoveHasStartBounds) return false;

            Bounds bounds = _directMoveStartSelectionBounds;
            bounds.center += _directMoveBaseDelta;
            // The ray starts just above the bounds top and reaches at least 4 units down. For
            // example, extents.y = 1 starts 1.35 above the center and reaches
            // max(5,4) = 5.
            Vector3 origin = bounds.center + Vector3.up * (bounds.extents.y + 0.35f);
            float distance = Mathf.Max((bounds.extents.y * 2f) + DirectMoveSupportRayExtra, 4f);
            RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down, distance);
            if (hits == null || hits.Length == 0) return false;
            Array.Sort(hits, delegate (RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });

            for (int i = 0; i < hits.Length; i++)
            {
                Collider collider = hits[i].collider;
                if (collider == null || collider.isTrigger) continue;

                GameObject hitObject = collider.gameObject;
                if (hitObject == null || SelectionGlow.IsGlowObject(hitObject) || IsMoveGizmoObject(hitObject)) continue;

                HoverTarget target = ResolveTargetFromCollider(collider);
                // When a collider resolves to no valid target, the hit object itself is used as
                // the target.
                GameObject targetObject = target.IsValid && target.GameObject != null ? target.GameObject : hitObject;
                if (targetObject == null || IsSelectedObject(targetObject)) continue;

                candidate = new MovePlacementCandidate();
                candidate.Point = hits[i].point;
                // A zero normal falls back to world up.
                candidate.Normal = hits[i].normal.sqrMagnitude > 0.0001f ? hits[i].normal.normalized : Vector3.up;
                candidate.Target = targetObject;
                CollectPieceSnapPoints(targetObject, candidate.SnapPoints);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tries every pair of a target snap point and a source snap offset, measuring their signed
        /// gap along the axis. The smallest gap under MoveSnapDistance wins, provided the pair's
        /// full 3D mismatch after the shift is also within that limit. For example, a pair 0.3
        /// apart along the axis and 0.1 off it leaves a mismatch of length 0.1.
        /// </summary>
        private Vector3 ApplyAxisSnapPointSnap(Vector3 delta, Vector3 axisVector, MoveAxis axis)
        {
            if (!_moveSnapToObject || axis == MoveAxis.None || !IsMoveSnapAxisEnabled(axis) || _moveSnapTargets.Count == 0 ||
                _directMoveSourceSnapOffsets.Count == 0 || axisVector.sqrMagnitude < 0.0001f)
                return delta;

            axisVector.Normalize();
            Vector3 currentCenter = _directMoveStartCenter + delta;
            float bestDistance = MoveSnapDistance;
            float bestDelta = 0f;
            bool found = false;

            for (int ti = 0; ti < _moveSnapTargets.Count; ti++)
            {
                MoveSnapTarget target = _moveSnapTargets[ti];
                if (target == null || target.GameObject == null) continue;
                List<Vector3> points = target.SnapPoints;
                if (points == null || points.Count == 0) continue;

                for (int pi = 0; pi < points.Count; pi++)
                {
                    Vector3 point = points[pi];
                    for (int si = 0; si < _directMoveSourceSnapOffsets.Count; si++)
                    {
                        Vector3 sourcePoint = currentCenter + _directMoveSourceSnapOffsets[si];
                        float signed = Vector3.Dot(point - sourcePoint, axisVector);
                        float absolute = Mathf.Abs(signed);

                        if (absolute >= bestDistance) continue;

                        // Keep the axis snap tied to a real visible snap pair.
                        Vector3 pairedDelta = (sourcePoint + axisVector * signed) - point;
                        if (pairedDelta.magnitude > MoveSnapDistance) continue;

                        bestDistance = absolute;
                        bestDelta = signed;
                        found = true;
                    }
                }
            }

            return found ? (delta + axisVector * bestDelta) : delta;
        }

        /// <summary>
        /// Compares the moved selection's min, center and max along the axis with each target's.
        /// The checks are center to center, selection min to target max, and selection max to
        /// target min. For example, a selection max of 4.8 against a target min of 5.0 offers a
        /// correction of 0.2. TrySnapCandidate decides which correction is kept.
        /// </summary>
        private Vector3 ApplyObjectSnapAlongAxis(Vector3 delta, Vector3 axisVector)
        {
            if (!_moveSnapToObject || !_moveDragHasStartBounds || _moveSnapTargets.Count == 0 || axisVector.sqrMagnitude < 0.0001f)
                return delta;

            axisVector.Normalize();

            // Candidate bounds come from the selected object's initial bounds, not its current delta-positioned center.
            float deltaProjection = Vector3.Dot(delta, axisVector);
            float startMax = Vector3.Dot(_moveDragStartSelectionBounds.center, axisVector) + GetBoundsExtremeOffset(_moveDragStartSelectionBounds, _moveDragStartSelectionBounds.center, axisVector, true);
            float startMin = Vector3.Dot(_moveDragStartSelectionBounds.center, axisVector) + GetBoundsExtremeOffset(_moveDragStartSelectionBounds, _moveDragStartSelectionBounds.center, axisVector, false);
            float startCenter = Vector3.Dot(_moveDragStartSelectionBounds.center, axisVector);
            // The start extremes are shifted by the delta's axis component, so the bounds need not
            // be measured again.
            float selectedMax = startMax + deltaProjection;
            float selectedMin = startMin + deltaProjection;
            float selectedCenter = startCenter + deltaProjection;

            float bestCorrection = 0f;
            float bestDistance = MoveSnapDistance;

            for (int i = 0; i < _moveSnapTargets.Count; i++)
            {
                MoveSnapTarget target = _moveSnapTargets[i];
                if (target == null) continue;

                float targetMax = Vector3.Dot(target.Bounds.center, axisVector) + GetBoundsExtremeOffset(target.Bounds, target.Bounds.center, axisVector, true);
                float targetMin = Vector3.Dot(target.Bounds.center, axisVector) + GetBoundsExtremeOffset(target.Bounds, target.Bounds.center, axisVector, false);
                float targetCenter = Vector3.Dot(target.Bounds.center, axisVector);

                TrySnapCandidate(targetCenter - selectedCenter, ref bestCorrection, ref bestDistance);
                TrySnapCandidate(targetMax - selectedMin, ref bestCorrection, ref bestDistance);
                TrySnapCandidate(targetMin - selectedMax, ref bestCorrection, ref bestDistance);
            }

            // A correction of 0.0001 or less leaves the delta unchanged.
            return Mathf.Abs(bestCorrection) > 0.0001f ? delta + axisVector * bestCorrection : delta;
        }
    }
}
