/*
 * Works out where a moved selection should land when it snaps to other objects. A raycast from the
 * mouse gives a placement candidate (hit point, normal, target and the target's snap points). A
 * target snap point is chosen on that candidate and a source offset on the selection, and the two
 * become a move delta, which can be held to one axis. Source offsets are stored relative to
 * `_directMoveStartCenter`, so a source point's world position is start center plus current delta
 * plus offset. The offsets, the active source index, the start bounds, the pinned target and the
 * cycle counters are shared by all these methods. When no drag is running,
 * `EnsureSourceSnapCacheForUi` rebuilds the offsets at most once a frame so the number markers can
 * be shown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimAxiom.Core;

namespace ValheimAxiom.Studio.Selection
{
    public sealed partial class StudioSelectionHover : EditorModule
    {
        /// <summary>
        /// Finds the point on the axis line closest to the mouse ray and returns its signed
        /// distance from `axisOrigin`, measured along the normalized axis. Worked case: axis +X
        /// through the origin, and a ray from (5,1,0) pointing straight down. Then dotAxes is 0,
        /// deltaDotAxis is -5 and deltaDotRay is 1, so scalar is (0 - (-5)) / 1 = 5, the axis point
        /// under the ray.
        /// </summary>
        private static bool TryGetAxisScalarFromMouseRay(Camera camera, Vector3 axisOrigin, Vector3 axisVector, out float scalar)
        {
            scalar = 0f;
            if (camera == null || axisVector.sqrMagnitude < 0.0001f)
            {
                return false;
            }

            // The ray comes from the current mouse position each call, so the result follows the
            // cursor rather than any stored drag point.
            Ray mouseRay = camera.ScreenPointToRay(Input.mousePosition);
            Vector3 axisDirection = axisVector.normalized;
            Vector3 rayDirection = mouseRay.direction.normalized;
            float dotAxes = Vector3.Dot(axisDirection, rayDirection);
            // This is 1 - cos² of the angle between the ray and the axis. It falls to zero when
            // they are parallel, and then no single closest point exists, so the method reports
            // failure.
            float denominator = 1f - (dotAxes * dotAxes);
            if (Mathf.Abs(denominator) < 0.0001f)
            {
                return false;
            }

            Vector3 deltaOrigin = axisOrigin - mouseRay.origin;
            float deltaDotAxis = Vector3.Dot(axisDirection, deltaOrigin);
            float deltaDotRay = Vector3.Dot(rayDirection, deltaOrigin);
            // This is the standard closest-point formula for two lines with unit directions,
            // solved for the parameter on the axis line.
            scalar = ((dotAxes * deltaDotRay) - deltaDotAxis) / denominator;
            return !float.IsNaN(scalar) && !float.IsInfinity(scalar);
        }

        /// <summary>
        /// Shifts a move delta only along the given axis, so that one of the selection's source
        /// points lines up with a snap point on another object. The other two components of the
        /// delta are kept. The delta comes back unchanged when object snapping is off, the axis is
        /// disabled, or there are no targets or no source offsets.
        /// </summary>
        private Vector3 ApplyAxisSnapPointSnap(Vector3 delta, MoveAxis axis)
        {
            if (!_moveSnapToObject || axis == MoveAxis.None || !IsMoveSnapAxisEnabled(axis) || _moveSnapTargets.Count == 0 || _directMoveSourceSnapOffsets.Count == 0)
            {
                return delta;
            }

            Vector3 axisVector = AxisToVector(axis);
            // `searchCenter` is where the selection's center would be with this delta. Each source
            // offset is added to it to get that source point's tentative world position.
            Vector3 searchCenter = _directMoveStartCenter + delta;
            // `bestDistance` starts at the snap range. Only pairs whose distance along the axis is
            // strictly smaller than the best so far, and therefore within range, can win.
            float bestDistance = MoveSnapDistance;
            float bestScalar = 0f;
            bool foundSnap = false;
            for (int i = 0; i < _moveSnapTargets.Count; i++)
            {
                MoveSnapTarget snapTarget = _moveSnapTargets[i];
                if (snapTarget == null || snapTarget.GameObject == null || snapTarget.SnapPoints == null)
                {
                    continue;
                }

                List<Vector3> snapPoints = snapTarget.SnapPoints;
                if (snapPoints.Count == 0)
                {
                    continue;
                }

                for (int pointIndex = 0; pointIndex < snapPoints.Count; pointIndex++)
                {
                    Vector3 snapPoint = snapPoints[pointIndex];
                    for (int sourceIndex = 0; sourceIndex < _directMoveSourceSnapOffsets.Count; sourceIndex++)
                    {
                        Vector3 sourceSearch = searchCenter + _directMoveSourceSnapOffsets[sourceIndex];
                        // This is the signed gap between the source point and the snap point along
                        // the axis. Example on the X axis: a source at x=1.9 and a snap point at
                        // x=2.0 give 0.1.
                        float axisScalar = Vector3.Dot(snapPoint - sourceSearch, axisVector);
                        float axisDistance = Mathf.Abs(axisScalar);
                        if (axisDistance >= bestDistance)
                        {
                            continue;
                        }

                        // After the source slides along the axis by that amount, what is left is
                        // the gap across the axis. A pair is rejected when that gap exceeds the
                        // snap range, so points that match in axis coordinate but sit far apart
                        // sideways do not snap.
                        Vector3 projected = sourceSearch + (axisVector * axisScalar);
                        float planeDistance = (projected - snapPoint).magnitude;
                        if (planeDistance > MoveSnapDistance)
                        {
                            continue;
                        }

                        bestDistance = axisDistance;
                        bestScalar = axisScalar;
                        foundSnap = true;
                    }
                }
            }

            if (!foundSnap)
            {
                return delta;
            }

            // Adds the signed axis gap of the closest pair, which moves that source point onto the
            // snap point's axis coordinate. In the example above, x grows by 0.1.
            return delta + (axisVector * bestScalar);
        }

        /// <summary>
        /// Builds the move delta for a build-style move. It raycasts for a candidate and then
        /// either snaps a source point onto a target snap point or rests the selection on the hit
        /// surface. When no candidate is found it returns false and leaves `delta` at the current
        /// base delta.
        /// </summary>
        private bool TryComputeVanillaBuildSnapDelta(Camera camera, MoveAxis axis, out Vector3 delta)
        {
            delta = _directMoveBaseDelta;
            MovePlacementCandidate candidate;
            if (!TryFindBuildPlacementCandidate(camera, out candidate))
            {
                return false;
            }

            Vector3 desiredCenter;
            Vector3 targetSnap;
            bool snappedToVanillaLikePoint = false;
            if (TrySelectVanillaLikePlacementSnap(candidate, camera, out targetSnap))
            {
                Vector3 sourceSnapOffset;
                // The source offset is chosen by the first rule that succeeds: an automatic choice
                // by hover direction, then a side choice from the build move, then the general
                // placement offset.
                if (!TryGetAutomaticHoveredSourceSnapOffset(candidate, targetSnap, out sourceSnapOffset) &&
                    !TryGetBuildMoveSideSourceSnapOffset(candidate, targetSnap, camera, out sourceSnapOffset))
                {
                    sourceSnapOffset = GetPlacementSourceSnapOffset(candidate, targetSnap, camera);
                }
                // Subtracting the offset from the target point gives the center at which the
                // chosen source point sits exactly on the target snap point.
                desiredCenter = targetSnap - sourceSnapOffset;
                // For a one-object build move, the snapped source point is stored as that object's
                // rotation anchor in local space. Later rotations can then pivot around the point
                // that was attached. The anchor uses the current selection center, not the start
                // center.
                if (IsBuildLikePlacementMove() && _selectedTargets.Count == 1)
                {
                    GameObject selectedObject = _selectedTargets[0].GameObject;
                    if (selectedObject != null)
                    {
                        Vector3 desiredSnappedCenterWorld = GetSelectionCenter() + sourceSnapOffset;
                        _connectedRotationAnchors.GetOrCreateValue(selectedObject).LocalPoint =
                            selectedObject.transform.InverseTransformPoint(desiredSnappedCenterWorld);
                    }
                }

                snappedToVanillaLikePoint = true;
            }
            else
            {
                desiredCenter = ComputeSurfacePlacementCenter(candidate, camera);
            }

            // Only surface placement is pushed out of the hit surface. A snapped center is left as
            // is, so the two snap points stay together.
            if (!snappedToVanillaLikePoint)
            {
                desiredCenter = AdjustCenterOutOfHitSurface(desiredCenter, candidate);
            }

            if (axis != MoveAxis.None)
            {
                // With an axis constraint, only the part of the desired move along the axis is
                // kept. That part is measured from the current position (start plus base delta),
                // not from the start. Example: base delta (1,0,0), desired move (0.5,2,0) and axis
                // +X give a delta of (1.5,0,0).
                Vector3 previousCenter = _directMoveStartCenter + _directMoveBaseDelta;
                Vector3 desiredMove = desiredCenter - previousCenter;
                Vector3 axisVector = GetDirectMoveAxisVector(axis, camera);
                float scalar = Vector3.Dot(desiredMove, axisVector);
                delta = _directMoveBaseDelta + (axisVector * scalar);
                return true;
            }

            // Without an axis the delta is absolute from the start center, so any earlier base
            // delta is replaced rather than added to.
            delta = desiredCenter - _directMoveStartCenter;
            return true;
        }

        /// <summary>
        /// Picks a source offset automatically when the user has not chosen one by cycling and no
        /// corner snap is pinned. It uses only offsets on the side of the selection that faces away
        /// from the direction of the hovered target snap point. Among those it takes the one that
        /// puts the selection's center nearest to where it would rest on the hit surface.
        /// </summary>
        private bool TryGetAutomaticHoveredSourceSnapOffset(
            MovePlacementCandidate candidate,
            Vector3 targetSnap,
            out Vector3 sourceOffset)
        {
            sourceOffset = Vector3.zero;
            if (!IsBuildLikePlacementMove() ||
                !_buildVanillaSnapEnabled ||
                _directMoveSourceSnapIndex >= 0 ||
                _directMoveHasPinnedCornerSnap ||
                candidate == null ||
                candidate.SnapPoints.Count == 0 ||
                _directMoveSourceSnapOffsets.Count == 0)
            {
                return false;
            }

            Vector3 targetAnchor = Vector3.zero;
            // The target anchor is the average of all the target's snap points, used as a
            // reference center for the target.
            for (int i = 0; i < candidate.SnapPoints.Count; i++)
            {
                targetAnchor += candidate.SnapPoints[i];
            }
            targetAnchor /= candidate.SnapPoints.Count;

            Vector3 normal = candidate.Normal.normalized;
            Vector3 direction = normal;
            // On floor- or ceiling-like surfaces the normal points up or down, which says nothing
            // about which edge is hovered. So the direction becomes the in-plane vector from the
            // anchor to the hovered snap point instead.
            if (Mathf.Abs(Vector3.Dot(normal, Vector3.up)) >= 0.65f)
            {
                direction = Vector3.ProjectOnPlane(targetSnap - targetAnchor, normal);
            }

            if (direction.sqrMagnitude < 0.0001f)
            {
                return false;
            }
            direction.Normalize();

            // Moves the hit point out along the normal by the selection's lowest extent. The
            // result is the center at which the selection's lowest face would touch the hit point,
            // and candidates are compared against that resting center.
            Vector3 sourceSurface = candidate.Point;
            if (_directMoveHasStartBounds)
            {
                sourceSurface -= normal * GetBoundsExtremeOffset(
                    _directMoveStartSelectionBounds,
                    _directMoveStartCenter,
                    normal,
                    true);
            }

            float bestDistance = float.MaxValue;
            bool found = false;
            foreach (Vector3 appliedSourceOffset in _directMoveSourceSnapOffsets)
            {
                // Offsets that do not point against `direction` (dot product of -0.001 or more)
                // are skipped. This leaves the source points on the side of the selection that
                // faces the hovered target point.
                if (Vector3.Dot(appliedSourceOffset, direction) >= -0.001f)
                {
                    continue;
                }

                // This is the squared distance between the center this offset would produce
                // (targetSnap - offset) and the resting center. Squared values keep the same order
                // without a square root.
                float distance = (targetSnap - appliedSourceOffset - sourceSurface).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    sourceOffset = appliedSourceOffset;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Chooses the target snap point on the hovered or pinned object. A pinned corner snap wins
        /// first. The build-snap path needs the target to be a piece and keeps its choice stable.
        /// The plain path snaps on its own only near a point on a wall-like surface, and after
        /// manual cycling it steps through the points.
        /// </summary>
        private bool TrySelectVanillaLikePlacementSnap(MovePlacementCandidate candidate, Camera camera, out Vector3 targetSnap)
        {
            targetSnap = Vector3.zero;
            bool buildLikeMove = IsBuildLikePlacementMove();
            // Build-like moves follow the build snap setting. Other moves follow the object-snap
            // setting.
            bool moveSnapEnabled = buildLikeMove ? _buildVanillaSnapEnabled : _moveSnapToObject;
            if (!moveSnapEnabled || candidate == null || _directMoveSourceSnapOffsets.Count == 0)
            {
                return false;
            }

            GameObject snapTarget = GetActiveDirectMoveSnapTarget(candidate);
            if (snapTarget == null)
            {
                return false;
            }

            // A pinned corner snap keeps returning the same stored world point while the pinned
            // object is still the active target, whatever the mouse is over.
            if (_directMoveHasPinnedCornerSnap && snapTarget == _directMovePinnedSnapTarget)
            {
                targetSnap = _directMovePinnedTargetSnap;
                return true;
            }

            int targetId = snapTarget.GetInstanceID();
            // When the target object changes, the remembered auto index and the cycle offset are
            // reset. Indices from one object's snap list have no meaning on another.
            if (_directMoveLastSnapTargetId != targetId)
            {
                _directMoveLastSnapTargetId = targetId;
                _buildAutoTargetSnapIndex = -1;
                _directMoveSnapCycle = 0;
            }

            // A source index of 0 or more means the user has picked a source point by cycling. A
            // negative index means it is still automatic.
            bool sourceHasCycled = _directMoveSourceSnapIndex >= 0;
            // A piece found in a parent or in any child, inactive ones included, makes the target
            // count as a piece.
            bool targetIsPiece =
                snapTarget.GetComponentInParent<Piece>() != null ||
                snapTarget.GetComponentInChildren<Piece>(true) != null;
            bool buildSnapReference = buildLikeMove && _buildVanillaSnapEnabled;
            if (candidate.SnapPoints == null || candidate.SnapPoints.Count == 0)
            {
                return false;
            }

            if (buildSnapReference)
            {
                if (!targetIsPiece)
                {
                    return false;
                }

                // After manual cycling, the build path asks for the piece snap point nearest the
                // hit point, and uses it when one is found. Otherwise it falls back to the nearest
                // point in the candidate's own list.
                if (sourceHasCycled && TryFindVanillaPieceSnapPoint(snapTarget, candidate.Point, out targetSnap))
                {
                    return true;
                }

                int index = FindClosestSnapPointIndex(candidate.SnapPoints, candidate.Point);
                if (index < 0 || index >= candidate.SnapPoints.Count)
                {
                    return false;
                }

                if (!sourceHasCycled)
                {
                    // Adds hysteresis: a new nearest point replaces the remembered one only if it
                    // is more than 0.12 closer to the hit. Example: remembered 0.50 away, new 0.40
                    // away; 0.40 + 0.12 = 0.52 ≥ 0.50, so the old index is kept and the snap does
                    // not flicker between close points.
                    if (_buildAutoTargetSnapIndex >= 0 && _buildAutoTargetSnapIndex < candidate.SnapPoints.Count)
                    {
                        float currentDistance = Vector3.Distance(candidate.Point, candidate.SnapPoints[_buildAutoTargetSnapIndex]);
                        float candidateDistance = Vector3.Distance(candidate.Point, candidate.SnapPoints[index]);
                        if (candidateDistance + 0.12f >= currentDistance)
                        {
                            index = _buildAutoTargetSnapIndex;
                        }
                    }

                    _buildAutoTargetSnapIndex = index;
                }

                targetSnap = candidate.SnapPoints[index];
                return true;
            }

            // In the non-build path, manual cycling only snaps to pieces.
            if (sourceHasCycled && !targetIsPiece)
            {
                return false;
            }

            int closestIndex = FindClosestSnapPointIndex(candidate.SnapPoints, candidate.Point);
            if (closestIndex < 0 || closestIndex >= candidate.SnapPoints.Count)
            {
                return false;
            }

            float closestDistance = (candidate.SnapPoints[closestIndex] - candidate.Point).magnitude;
            if (sourceHasCycled)
            {
                if (closestDistance > DirectMoveManualTargetSnapDistance)
                {
                    return false;
                }

                // The cycle count shifts the index from the nearest point, and the positive modulo
                // wraps it into range. Example: 4 points, nearest index 3, cycle 2 → (3 + 2) mod 4
                // = 1.
                int cycledIndex = PositiveModulo(closestIndex + _directMoveSnapCycle, candidate.SnapPoints.Count);
                targetSnap = candidate.SnapPoints[cycledIndex];
                return true;
            }

            // Automatic snapping in the non-build path needs the hit to be close to a snap point
            // and on a wall-like surface, one whose normal has an absolute dot product with up
            // below 0.65. Floors and ceilings fall back to surface placement.
            bool autoSnapPointCandidate = closestDistance <= DirectMoveAutoSnapPointDistance;
            bool nearSnapSurface = Mathf.Abs(Vector3.Dot(candidate.Normal.normalized, Vector3.up)) < 0.65f;
            if (!autoSnapPointCandidate || !nearSnapSurface)
            {
                return false;
            }

            targetSnap = candidate.SnapPoints[closestIndex];
            return true;
        }

        /// <summary>
        /// A pinned snap target stays the target while it is not selected and not soft-deleted.
        /// Otherwise the object under the mouse is the target, or null when there is no candidate.
        /// </summary>
        private GameObject GetActiveDirectMoveSnapTarget(MovePlacementCandidate candidate)
        {
            if (_directMovePinnedSnapTarget != null &&
                !IsSelectedObject(_directMovePinnedSnapTarget) &&
                !IsSoftDeletedObject(_directMovePinnedSnapTarget))
            {
                return _directMovePinnedSnapTarget;
            }

            return candidate == null ? null : candidate.Target;
        }

        /// <summary>
        /// Computes a corner-to-corner snap between the selection's bounds and the target's bounds.
        /// Each side picks its corner from the on-screen layout, so the two boxes meet corner to
        /// corner on the side that faces each other. Returns the source corner as an offset from
        /// the current selection center, plus the target corner in world space.
        /// </summary>
        private bool TryComputeCtrlClickCornerSnap(MovePlacementCandidate candidate, Camera camera, out Vector3 sourceOffset, out Vector3 targetSnap)
        {
            sourceOffset = Vector3.zero;
            targetSnap = Vector3.zero;
            if (candidate == null || candidate.Target == null || camera == null || !_directMoveHasStartBounds)
            {
                return false;
            }

            Bounds targetBounds;
            if (!TryGetObjectBounds(candidate.Target, out targetBounds))
            {
                return false;
            }

            Bounds selectedBounds = _directMoveStartSelectionBounds;
            Vector3 selectedCenter = _directMoveStartCenter + _directMoveBaseDelta;
            // The start bounds are shifted by the base delta so that corners come from where the
            // selection is now, not where the move began.
            selectedBounds.center += _directMoveBaseDelta;

            List<Vector3> selectedCorners = new List<Vector3>(8);
            List<Vector3> targetCorners = new List<Vector3>(8);
            AddBoundsCornersAsWorldPoints(selectedBounds, selectedCorners);
            AddBoundsCornersAsWorldPoints(targetBounds, targetCorners);
            if (selectedCorners.Count == 0 || targetCorners.Count == 0)
            {
                return false;
            }

            Vector3 selectedScreen = camera.WorldToScreenPoint(selectedCenter);
            Vector3 targetScreen = camera.WorldToScreenPoint(targetBounds.center);
            Vector3 hitScreen = camera.WorldToScreenPoint(candidate.Point);
            // Screen positions are used only when both centers are in front of the camera (z above
            // 0.01). Otherwise the world-space gap is projected onto the camera's right and up
            // axes.
            bool usingScreen = selectedScreen.z > 0.01f && targetScreen.z > 0.01f;
            float cameraRight;
            float cameraUp;
            if (usingScreen)
            {
                cameraRight = targetScreen.x - selectedScreen.x;
                cameraUp = targetScreen.y - selectedScreen.y;
            }
            else
            {
                Vector3 targetDelta = targetBounds.center - selectedCenter;
                Vector3 fallbackRight = camera.transform != null ? camera.transform.right : Vector3.right;
                Vector3 fallbackUp = camera.transform != null ? camera.transform.up : Vector3.up;
                cameraRight = Vector3.Dot(targetDelta, fallbackRight);
                cameraUp = Vector3.Dot(targetDelta, fallbackUp);
            }

            // Whichever screen component is larger decides whether the boxes are mainly side by
            // side or stacked. Ties count as side by side.
            bool horizontal = Mathf.Abs(cameraRight) >= Mathf.Abs(cameraUp);
            bool sourceRight;
            bool sourceUpper;
            bool targetRight;
            bool targetUpper;
            // When a source corner is already active, its vertical side is kept and the target
            // corner is mirrored horizontally.
            if (TryGetActiveSourceCornerFlags(camera, out sourceRight, out sourceUpper))
            {
                targetRight = !sourceRight;
                targetUpper = sourceUpper;
            }
            else if (horizontal)
            {
                // Side by side: the source takes the corner toward the target and the target the
                // corner toward the source. Example: a target to the right of the selection gives
                // sourceRight true and targetRight false. Top or bottom follows whether the hit is
                // above the target's center.
                bool targetOnLeft = cameraRight < 0f;
                sourceRight = !targetOnLeft;
                targetRight = targetOnLeft;
                bool upper = usingScreen ? hitScreen.y >= targetScreen.y : candidate.Point.y >= targetBounds.center.y;
                sourceUpper = upper;
                targetUpper = upper;
            }
            else
            {
                // Stacked: the same rule applies vertically, and left or right follows which side
                // of the target's center the hit lies on.
                bool targetBelow = cameraUp < 0f;
                sourceUpper = !targetBelow;
                targetUpper = targetBelow;
                bool right = usingScreen
                    ? hitScreen.x >= targetScreen.x
                    : Vector3.Dot(candidate.Point - targetBounds.center, camera.transform != null ? camera.transform.right : Vector3.right) >= 0f;
                sourceRight = right;
                targetRight = right;
            }

            if (!TryPickCameraRelativeCornerPoint(selectedCorners, camera, sourceRight, sourceUpper, out Vector3 sourcePoint) ||
                !TryPickCameraRelativeCornerPoint(targetCorners, camera, targetRight, targetUpper, out targetSnap))
            {
                return false;
            }

            // The offset is taken from the current center. Because the bounds were shifted by the
            // same delta, it equals an offset from the start center.
            sourceOffset = sourcePoint - selectedCenter;
            return true;
        }

        /// <summary>
        /// Picks a target corner from the target's snap points, or from its bounds corners when it
        /// has none, based on the active source corner's place in the deterministic order. With no
        /// active source corner, order 0 is used.
        /// </summary>
        private bool TryFindCornerToCornerTargetSnap(MovePlacementCandidate candidate, Camera camera, out Vector3 targetSnap)
        {
            targetSnap = Vector3.zero;
            if (candidate == null || camera == null)
            {
                return false;
            }

            GameObject snapTarget = GetActiveDirectMoveSnapTarget(candidate);
            if (snapTarget == null)
            {
                return false;
            }

            int sourceCorner = GetActiveSourceCornerOrderIndex(camera);
            if (sourceCorner < 0)
            {
                sourceCorner = 0;
            }

            // Order 0 and 1 count as upper and order 1 and 3 as right. These flags then become the
            // target flags crossed over: order 0 picks the lower-right target point, 1 upper
            // right, 2 lower left and 3 upper left.
            bool sourceUpper = sourceCorner == 0 || sourceCorner == 1;
            bool sourceRight = sourceCorner == 1 || sourceCorner == 3;
            bool targetRight = sourceUpper;
            bool targetUpper = sourceRight;

            // The shared scratch list is cleared and refilled on every call, so its contents are
            // valid only until the next call.
            List<Vector3> targetPoints = _cornerSnapScratchPoints;
            targetPoints.Clear();
            // The candidate's own snap points are reused only when the active target is the
            // hovered object. A pinned target has its piece snap points collected again.
            if (snapTarget == candidate.Target && candidate.SnapPoints != null && candidate.SnapPoints.Count > 0)
            {
                for (int i = 0; i < candidate.SnapPoints.Count; i++)
                {
                    AddUniqueVector(targetPoints, candidate.SnapPoints[i]);
                }
            }
            else
            {
                CollectPieceSnapPoints(snapTarget, targetPoints);
            }

            if (targetPoints.Count == 0)
            {
                Bounds targetBounds;
                if (!TryGetObjectBounds(snapTarget, out targetBounds))
                {
                    return false;
                }

                AddBoundsCornersAsWorldPoints(targetBounds, targetPoints);
            }

            return TryPickCameraRelativeCornerPoint(targetPoints, camera, targetRight, targetUpper, out targetSnap);
        }

        /// <summary>
        /// Picks the point in the set that lies farthest to the requested screen side (camera right
        /// or left), then the highest or lowest among those. Camera axes of near-zero length fall
        /// back to world right and up.
        /// </summary>
        private static bool TryPickCameraRelativeCornerPoint(List<Vector3> points, Camera camera, bool right, bool upper, out Vector3 result)
        {
            result = Vector3.zero;
            if (points == null || points.Count == 0 || camera == null)
            {
                return false;
            }

            Vector3 cameraRight = camera.transform != null ? camera.transform.right : Vector3.right;
            Vector3 cameraUp = camera.transform != null ? camera.transform.up : Vector3.up;
            if (cameraRight.sqrMagnitude < 0.0001f)
            {
                cameraRight = Vector3.right;
            }

            if (cameraUp.sqrMagnitude < 0.0001f)
            {
                cameraUp = Vector3.up;
            }

            cameraRight.Normalize();
            cameraUp.Normalize();

            // The first pass finds the extreme projection on the camera-right axis for the
            // requested side.
            float targetRightScalar = right ? float.MinValue : float.MaxValue;
            for (int i = 0; i < points.Count; i++)
            {
                float scalar = Vector3.Dot(points[i], cameraRight);
                if (right)
                {
                    if (scalar > targetRightScalar)
                    {
                        targetRightScalar = scalar;
                    }
                }
                else if (scalar < targetRightScalar)
                {
                    targetRightScalar = scalar;
                }
            }

            float minRightScalar = float.MaxValue;
            float maxRightScalar = float.MinValue;
            for (int i = 0; i < points.Count; i++)
            {
                float scalar = Vector3.Dot(points[i], cameraRight);
                if (scalar < minRightScalar)
                {
                    minRightScalar = scalar;
                }

                if (scalar > maxRightScalar)
                {
                    maxRightScalar = scalar;
                }
            }
            // The tolerance scales with the set's width across the camera. For example, a width of
            // 4 gives 4 * 0.18, with 0.08 as the floor.
            float localScale = Mathf.Max(0.001f, maxRightScalar - minRightScalar);
            float sideTolerance = Mathf.Max(0.08f, localScale * 0.18f);
            bool found = false;
            float targetUpScalar = upper ? float.MinValue : float.MaxValue;
            float bestSideDistance = float.MaxValue;
            for (int i = 0; i < points.Count; i++)
            {
                Vector3 point = points[i];
                float sideDistance = Mathf.Abs(Vector3.Dot(point, cameraRight) - targetRightScalar);
                // Points too far from the extreme side are dropped, but only when there are more
                // than two points. With one or two points, every point competes on height alone.
                if (sideDistance > sideTolerance && points.Count > 2)
                {
                    continue;
                }

                float upScalar = Vector3.Dot(point, cameraUp);
                bool betterUp = false;
                // The first point that passes is taken. After that a point wins if it is more than
                // 0.001 higher (or lower) than the best. Within 0.001 in height, the point nearer
                // the extreme side wins.
                if (!found)
                {
                    betterUp = true;
                }
                else if (upper && upScalar > targetUpScalar + 0.001f)
                {
                    betterUp = true;
                }
                else if (!upper && upScalar < targetUpScalar - 0.001f)
                {
                    betterUp = true;
                }
                else if (Mathf.Abs(upScalar - targetUpScalar) <= 0.001f && sideDistance < bestSideDistance)
                {
                    betterUp = true;
                }

                if (!betterUp)
                {
                    continue;
                }

                found = true;
                targetUpScalar = upScalar;
                bestSideDistance = sideDistance;
                result = point;
            }

            if (found)
            {
                return true;
            }

            // The fallback adds the signed right and up scores and keeps the highest sum, the
            // point most toward the requested corner diagonally.
            float bestFallback = float.MinValue;
            for (int i = 0; i < points.Count; i++)
            {
                Vector3 point = points[i];
                float rightScore = Vector3.Dot(point, cameraRight) * (right ? 1f : -1f);
                float upScore = Vector3.Dot(point, cameraUp) * (upper ? 1f : -1f);
                float score = rightScore + upScore;
                if (score > bestFallback)
                {
                    bestFallback = score;
                    result = point;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Returns the position of the active source snap index in the camera-dependent
        /// deterministic order. It returns -1 when no source index is active, the order is empty,
        /// or the index is not in it.
        /// </summary>
        private int GetActiveSourceCornerOrderIndex(Camera camera)
        {
            List<int> sourceAnchorIndices = GetDeterministicSourceAnchorIndices(camera);
            if (sourceAnchorIndices == null || sourceAnchorIndices.Count == 0 || _directMoveSourceSnapIndex < 0)
            {
                return -1;
            }

            for (int i = 0; i < sourceAnchorIndices.Count; i++)
            {
                if (sourceAnchorIndices[i] == _directMoveSourceSnapIndex)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns a horizontal right direction for the target's piece root, or for the object
        /// itself when it has no piece. Right is flattened onto the ground plane. When right points
        /// straight up or down, the flattened forward is used instead. Otherwise it falls back to
        /// the selection's own right.
        /// </summary>
        private Vector3 GetObjectLocalRight(GameObject target, Camera camera)
        {
            if (target != null)
            {
                Piece targetPiece = target.GetComponentInParent<Piece>();
                Transform root = targetPiece != null ? targetPiece.transform : target.transform;
                if (root != null)
                {
                    Vector3 right = root.right;
                    right -= Vector3.up * Vector3.Dot(right, Vector3.up);
                    if (right.sqrMagnitude > 0.0001f)
                    {
                        return right.normalized;
                    }

                    Vector3 forward = root.forward;
                    forward -= Vector3.up * Vector3.Dot(forward, Vector3.up);
                    if (forward.sqrMagnitude > 0.0001f)
                    {
                        return forward.normalized;
                    }
                }
            }

            return GetSelectionLocalRight(camera);
        }

        /// <summary>
        /// Adds the eight corner points of an axis-aligned box, formed from every min/max
        /// combination of x, y and z, through `AddUniqueVector`.
        /// </summary>
        private static void AddBoundsCornersAsWorldPoints(Bounds bounds, List<Vector3> points)
        {
            if (points == null)
            {
                return;
            }

            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            for (int xSide = 0; xSide < 2; xSide++)
            {
                for (int ySide = 0; ySide < 2; ySide++)
                {
                    for (int zSide = 0; zSide < 2; zSide++)
                    {
                        AddUniqueVector(
                            points,
                            new Vector3(
                                xSide == 0 ? min.x : max.x,
                                ySide == 0 ? min.y : max.y,
                                zSide == 0 ? min.z : max.z));
                    }
                }
            }
        }

        /// <summary>
        /// Chooses the selection center for placing it on the hit surface, by the first rule that
        /// applies. No candidate keeps the current position. Then come the bottom-anchored build
        /// placement, the chosen source point on the hit, the grab offset on the hit, and the
        /// lowest face of the start bounds on the hit. Last, the center itself goes on the hit.
        /// Every surface case is lifted along the normal by `DirectMoveSnapSurfaceLift`.
        /// </summary>
        private Vector3 ComputeSurfacePlacementCenter(MovePlacementCandidate candidate, Camera camera)
        {
            if (candidate == null)
            {
                return _directMoveStartCenter + _directMoveBaseDelta;
            }

            if (_activeBuildMovePending && _activeBuildPlacementBottomAnchor)
            {
                return ComputeBottomAnchoredBuildPlacementCenter(candidate);
            }

            Vector3 normal = candidate.Normal.sqrMagnitude > 0.0001f ? candidate.Normal.normalized : Vector3.up;
            if (_directMoveSourceSnapIndex >= 0 && _directMoveSourceSnapIndex < _directMoveSourceSnapOffsets.Count)
            {
                return candidate.Point - _directMoveSourceSnapOffsets[_directMoveSourceSnapIndex] + (normal * DirectMoveSnapSurfaceLift);
            }

            if (_directMoveHasGrabOffset)
            {
                return candidate.Point - _directMoveGrabOffset + (normal * DirectMoveSnapSurfaceLift);
            }

            if (_directMoveHasStartBounds)
            {
                // `offset` is usually negative: the lowest corner lies below the center along the
                // normal. Subtracting it raises the center so that the lowest corner reaches the
                // hit plane.
                float offset = GetBoundsExtremeOffset(_directMoveStartSelectionBounds, _directMoveStartCenter, normal, minimum: true);
                return candidate.Point - (normal * offset) + (normal * DirectMoveSnapSurfaceLift);
            }

            return candidate.Point + (normal * DirectMoveSnapSurfaceLift);
        }

        /// <summary>
        /// Pushes the center out along the hit normal when the selection's lowest corner would end
        /// up below the hit plane plus `ClipboardPasteSurfaceOffset`. Example: normal up, hit at
        /// y=10, lowest corner 1 below the center, desired center y=10.5. The corner sits at 9.5,
        /// so the center rises by 0.5 plus the offset.
        /// </summary>
        private Vector3 AdjustCenterOutOfHitSurface(Vector3 desiredCenter, MovePlacementCandidate candidate)
        {
            if (candidate == null || !_directMoveHasStartBounds)
            {
                return desiredCenter;
            }

            Vector3 normal = candidate.Normal.sqrMagnitude > 0.0001f ? candidate.Normal.normalized : Vector3.up;
            // The extent is measured on the start bounds relative to the start center. It stays
            // valid for any translated center because the move only translates the selection.
            float lowestOffset = GetBoundsExtremeOffset(_directMoveStartSelectionBounds, _directMoveStartCenter, normal, minimum: true);
            float lowestSourceScalar = Vector3.Dot(desiredCenter, normal) + lowestOffset;
            float targetSurfaceScalar = Vector3.Dot(candidate.Point, normal) + ClipboardPasteSurfaceOffset;
            if (lowestSourceScalar < targetSurfaceScalar)
            {
                desiredCenter += normal * (targetSurfaceScalar - lowestSourceScalar);
            }

            return desiredCenter;
        }

        /// <summary>
        /// Returns the lowest (or highest) projection of the box's eight corners onto the
        /// normalized axis, measured from `center`. A near-zero axis is treated as up.
        /// </summary>
        private static float GetBoundsExtremeOffset(Bounds bounds, Vector3 center, Vector3 axis, bool minimum)
        {
            if (axis.sqrMagnitude < 0.0001f)
            {
                axis = Vector3.up;
            }
            axis.Normalize();

            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            float result = minimum ? float.MaxValue : float.MinValue;
            for (int xSide = 0; xSide < 2; xSide++)
            {
                for (int ySide = 0; ySide < 2; ySide++)
                {
                    for (int zSide = 0; zSide < 2; zSide++)
                    {
                        Vector3 corner = new Vector3(
                            xSide == 0 ? min.x : max.x,
                            ySide == 0 ? min.y : max.y,
                            zSide == 0 ? min.z : max.z);
                        float scalar = Vector3.Dot(corner - center, axis);
                        if (minimum)
                        {
                            if (scalar < result)
                            {
                                result = scalar;
                            }
                        }
                        else if (scalar > result)
                        {
                            result = scalar;
                        }
                    }
                }
            }

            // The result is 0 if no corner ever replaced the starting sentinel, for example when
            // the projections are NaN.
            return result == float.MaxValue || result == float.MinValue ? 0f : result;
        }

        /// <summary>
        /// Raycasts against non-trigger colliders up to at least 1000 units and returns the hit
        /// count. The array it returns may be the shared `_placementHits` buffer, so it holds only
        /// until the next call.
        /// </summary>
        private int RaycastPlacementHits(Ray ray, out RaycastHit[] hits)
        {
            float maxDistance = Mathf.Max(SelectionRange, 1000f);
            int count;
            while (true)
            {
                count = Physics.RaycastNonAlloc(ray, _placementHits, maxDistance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                // A full buffer may mean hits were cut off, so the buffer is doubled and the cast
                // repeated until some slots are left empty.
                if (count < _placementHits.Length)
                {
                    hits = _placementHits;
                    break;
                }

                // Once the buffer reaches 4096 entries, `RaycastAll` is used instead, which
                // returns a fresh array of all hits.
                if (_placementHits.Length >= 4096)
                {
                    hits = Physics.RaycastAll(ray, maxDistance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                    count = hits.Length;
                    break;
                }

                Array.Resize(ref _placementHits, _placementHits.Length * 2);
            }

            // `RaycastNonAlloc` does not return hits in distance order, so the hits are sorted
            // with the placement comparer before the first-hit logic below relies on their order.
            Array.Sort(hits, 0, count, PlacementHitComparer);
            return count;
        }

        private bool TryFindBuildPlacementCandidate(Camera camera, out MovePlacementCandidate candidate)
        {
            candidate = null;
            if (camera == null)
            {
                return false;
            }

            Ray ray = camera.ScreenPointToRay(Input.mousePosition);
            RaycastHit[] hits;
            int count = RaycastPlacementHits(ray, out hits);
            if (count == 0)
            {
                return false;
            }

            // Searching for a piece further along the ray is allowed only when free placement is
            // off. It also needs either an object-snap drag or vanilla build snapping during a
            // build placement, a pending build move or a quick-pick repeat.
            bool canPreferVanillaPieces =
                _buildVanillaSnapEnabled &&
                (_buildPlacementActive || _activeBuildMovePending || _quickPickRepeatActive);
            bool search =
                !_moveFreePlacement &&
                ((_directMoveDragging && _moveSnapToObject) || canPreferVanillaPieces);
            MovePlacementCandidate firstCandidate = null;
            for (int i = 0; i < count; i++)
            {
                Collider collider = hits[i].collider;
                if (collider == null || collider.isTrigger)
                {
                    continue;
                }

                GameObject hitObject = collider.gameObject;
                // Triggers, glow helpers, gizmos and the selection itself are skipped, so the ray
                // passes through the objects being moved.
                if (hitObject == null || SelectionGlow.IsGlowObject(hitObject) || IsMoveGizmoObject(hitObject) || IsRotationGizmoObject(hitObject) || IsSelectedObject(hitObject))
                {
                    continue;
                }

                HoverTarget hoverTarget = ResolveTargetFromCollider(collider);
                // A collider can belong to a selected object through its resolved target even when
                // the collider's own object is not selected. Such hits are skipped too.
                if (hoverTarget.IsValid && IsSelectedObject(hoverTarget.GameObject))
                {
                    continue;
                }

                GameObject target = hoverTarget.IsValid && hoverTarget.GameObject != null ? hoverTarget.GameObject : hitObject;
                MovePlacementCandidate placementCandidate = new MovePlacementCandidate();
                placementCandidate.Point = hits[i].point;
                placementCandidate.Normal = hits[i].normal.sqrMagnitude > 0.0001f ? hits[i].normal.normalized : Vector3.up;
                placementCandidate.Target = target;
                CollectPieceSnapPoints(target, placementCandidate.SnapPoints);
                // Without searching, the first usable hit is the candidate.
                if (!search)
                {
                    candidate = placementCandidate;
                    return true;
                }

                if (firstCandidate == null)
                {
                    firstCandidate = placementCandidate;
                }

                // With searching, the first hit that is a piece with snap points is preferred. If
                // there is none, the first usable hit is returned.
                if (IsVanillaBuildSnapReference(placementCandidate))
                {
                    candidate = placementCandidate;
                    return true;
                }
            }

            if (firstCandidate != null)
            {
                candidate = firstCandidate;
                return true;
            }

            return false;
        }

        /// <summary>
        /// True when the candidate has at least one snap point and a piece in the target's parents
        /// or, failing that, its children (inactive ones included).
        /// </summary>
        private static bool IsVanillaBuildSnapReference(MovePlacementCandidate candidate)
        {
            if (candidate == null || candidate.Target == null || candidate.SnapPoints == null || candidate.SnapPoints.Count == 0)
            {
                return false;
            }

            Piece targetPiece = candidate.Target.GetComponentInParent<Piece>();
            if (targetPiece == null)
            {
                targetPiece = candidate.Target.GetComponentInChildren<Piece>(true);
            }

            return targetPiece != null;
        }

        private void EnsureSourceSnapCacheForUi()
        {
            // During a drag the move owns the offsets and deltas, so they are left alone and only
            // marked as no longer built from the selection.
            if (_directMoveDragging)
            {
                _sourceSnapUiCacheFromSelection = false;
                return;
            }

            // Only the first call in each frame rebuilds. Later calls in the same frame keep that
            // result.
            if (_lastSourceSnapUiRefreshFrame == Time.frameCount)
            {
                return;
            }
            _lastSourceSnapUiRefreshFrame = Time.frameCount;

            _directMoveSourceSnapOffsets.Clear();
            _sourceSnapUiCacheFromSelection = true;
            // Both deltas are reset to zero because this rebuild writes over the move state with
            // the selection's current position.
            _directMoveCurrentDelta = Vector3.zero;
            _directMoveBaseDelta = Vector3.zero;
            if (_selectedTargets.Count == 0)
            {
                _directMoveSourceSnapIndex = -1;
                return;
            }

            _directMoveStartCenter = GetSelectionCenter();
            // The bounds start as a zero-size box at the center, and `_directMoveHasStartBounds`
            // stays false until a real object bounds is merged in.
            _directMoveStartSelectionBounds = new Bounds(_directMoveStartCenter, Vector3.zero);
            _directMoveHasStartBounds = false;
            for (int i = 0; i < _selectedTargets.Count; i++)
            {
                HoverTarget target = _selectedTargets[i];
                if (!target.IsValid || target.GameObject == null)
                {
                    continue;
                }

                Bounds selectedBounds;
                if (TryGetObjectBounds(target.GameObject, out selectedBounds))
                {
                    if (!_directMoveHasStartBounds)
                    {
                        _directMoveStartSelectionBounds = selectedBounds;
                        _directMoveHasStartBounds = true;
                    }
                    else
                    {
                        _directMoveStartSelectionBounds.Encapsulate(selectedBounds);
                    }
                }

                // Each object gives its piece snap points when it has any, and its bounds corners
                // otherwise. All are stored as offsets from the combined selection center.
                _sourceSnapScratchPoints.Clear();
                CollectPieceSnapPoints(target.GameObject, _sourceSnapScratchPoints);
                if (_sourceSnapScratchPoints.Count > 0)
                {
                    for (int pointIndex = 0; pointIndex < _sourceSnapScratchPoints.Count; pointIndex++)
                    {
                        AddUniqueVector(_directMoveSourceSnapOffsets, _sourceSnapScratchPoints[pointIndex] - _directMoveStartCenter);
                    }
                }
                else if (TryGetObjectBounds(target.GameObject, out selectedBounds))
                {
                    AddBoundsCornerOffsets(selectedBounds, _directMoveStartCenter, _directMoveSourceSnapOffsets);
                }
            }

            // The combined bounds corners are a fallback, and after that a single zero offset. So
            // the offset list is never empty once this method has run.
            if (_directMoveSourceSnapOffsets.Count == 0 && _directMoveHasStartBounds)
            {
                AddBoundsCornerOffsets(_directMoveStartSelectionBounds, _directMoveStartCenter, _directMoveSourceSnapOffsets);
            }
            if (_directMoveSourceSnapOffsets.Count == 0)
            {
                _directMoveSourceSnapOffsets.Add(Vector3.zero);
            }

            // The rebuild may shrink the offset list, so the active index is checked again
            // afterwards.
            EnsureDirectMoveSourceSnapIndexValid();
        }

        /// <summary>
        /// The selection's source snap points in world space for the number markers, with the
        /// active one flagged. During a move they follow the moved objects. Built at most once a
        /// frame; the same array is handed out again within the frame.
        /// </summary>
        public SourceSnapInfo[] GetDirectMoveSourceSnapInfos()
        {
            // A second call in the same frame returns the array already built, without rebuilding
            // it.
            if (_lastSnapInfosFrame == Time.frameCount)
            {
                return _cachedDirectMoveSourceSnapInfos;
            }

            _lastSnapInfosFrame = Time.frameCount;
            EnsureSourceSnapCacheForUi();
            int count = _directMoveSourceSnapOffsets.Count;
            // Marker positions use the current delta, so during a drag they follow the moved
            // objects. Outside a drag the delta has just been reset to zero.
            Vector3 center = _directMoveStartCenter + _directMoveCurrentDelta;
            // The array is reallocated only when the offset count changes. Otherwise its elements
            // are overwritten in place, so callers holding the array see the new values.
            if (_cachedDirectMoveSourceSnapInfos.Length != count)
            {
                _cachedDirectMoveSourceSnapInfos = new SourceSnapInfo[count];
            }

            for (int i = 0; i < count; i++)
            {
                _cachedDirectMoveSourceSnapInfos[i].Index = i;
                _cachedDirectMoveSourceSnapInfos[i].WorldPosition = center + _directMoveSourceSnapOffsets[i];
                _cachedDirectMoveSourceSnapInfos[i].Active = i == _directMoveSourceSnapIndex;
            }

            return _cachedDirectMoveSourceSnapInfos;
        }

        private void CycleSourceSnapForUi(int direction)
        {
            // The host's active camera is used when there is one, and `Camera.main` otherwise.
            // Cycling needs a camera because the source order depends on the view.
            Camera camera = EditorHost.ActiveCamera != null ? EditorHost.ActiveCamera : Camera.main;
            CycleDirectMoveSnap(direction, camera);
        }
    }
}
