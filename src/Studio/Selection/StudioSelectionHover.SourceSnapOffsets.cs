/*
 * Builds the set of source snap offsets for a direct move and chooses which of them should land on
 * a target snap point. Each offset is a vector from the selection's start center to a point on the
 * moved objects. RefreshDirectMoveSourceSnapOffsets fills _directMoveSourceSnapOffsets from
 * blueprint ghost snap points, piece snap points or bounds corners. The pickers then read that
 * list together with _directMoveSourceSnapIndex, where an index inside the list is a manual choice
 * and -1 means pick automatically from the current center, _directMoveStartCenter plus
 * _directMoveBaseDelta. Camera-relative helpers group the offsets into lower/upper, left/right
 * corners and return ordered index lists; EnsureDeterministicSourceAnchors also appends those
 * corners to the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using ValheimAxiom.Core;

namespace ValheimAxiom.Studio.Selection
{
    public sealed partial class StudioSelectionHover : EditorModule
    {
        /// <summary>
        /// Selects a source snap point by position. The index is clamped into 0..count-1, so this
        /// path never sets the automatic -1 value; for example, index 10 with 8 offsets becomes 7
        /// and logs "8/8". The snap cycle and last snap target are reset so target cycling starts
        /// over for the new source point. Nothing happens while the list is empty.
        /// </summary>
        private void SetDirectMoveSourceSnapIndex(int index, bool log)
        {
            if (_directMoveSourceSnapOffsets.Count == 0)
                return;

            int count = _directMoveSourceSnapOffsets.Count;
            _directMoveSourceSnapIndex = Mathf.Clamp(index, 0, count - 1);
            _directMoveSnapCycle = 0;
            _directMoveLastSnapTargetId = 0;
            if (log)
                LogClick("Move G: Source-Snappunkt " + (_directMoveSourceSnapIndex + 1).ToString(CultureInfo.InvariantCulture) + "/" + count.ToString(CultureInfo.InvariantCulture) + " gewählt.");
        }

        /// <summary>
        /// Rebuilds the offset list from scratch and flags the batch for rebuilding. Offsets are
        /// relative to _directMoveStartCenter, not to the moved center. Both branches end with at
        /// least one entry, since Vector3.zero is added when nothing else was found. The existing
        /// index is clamped rather than reset, so a manual choice survives a refresh while it is
        /// still in range.
        /// </summary>
        private void RefreshDirectMoveSourceSnapOffsets()
        {
            _directMoveSourceSnapBatchNeedsRebuild = true;
            _directMoveSourceSnapOffsets.Clear();

            // Blueprint placement: each of the ghost's local snap offsets is rotated by the ghost
            // root's rotation and shifted by the root's offset from the start center, giving the
            // same frame used for real objects. For example, local (1,0,0) under a 90 degree yaw
            // becomes (0,0,-1), and with the root at start center + (0,0,2) the offset is (0,0,1).
            if (_blueprintGhostPending && _blueprintGhostRoot != null)
            {
                for (int i = 0; i < _blueprintGhostLocalSnapOffsets.Count; i++)
                {
                    AddUniqueVector(_directMoveSourceSnapOffsets, (_blueprintGhostRoot.transform.rotation * _blueprintGhostLocalSnapOffsets[i]) + (_blueprintGhostRoot.transform.position - _directMoveStartCenter));
                }

                // Falls back to the eight corners of the start selection bounds, and then to the
                // center itself, so the ghost path never returns an empty list.
                if (_directMoveSourceSnapOffsets.Count == 0 && _directMoveHasStartBounds)
                    AddBoundsCornerOffsets(_directMoveStartSelectionBounds, _directMoveStartCenter, _directMoveSourceSnapOffsets);

                if (_directMoveSourceSnapOffsets.Count == 0)
                    _directMoveSourceSnapOffsets.Add(Vector3.zero);

                EnsureDirectMoveSourceSnapIndexValid();
                return;
            }

            // Normal path: each recorded start object contributes its piece snap points when it
            // has any, otherwise its bounds corners. Null states and missing objects are skipped.
            for (int s = 0; s < _directMoveStartStates.Count; s++)
            {
                MoveObjectState state = _directMoveStartStates[s];
                if (state == null || state.GameObject == null)
                    continue;

                // The scratch list is cleared per object so each object is judged on its own
                // points.
                _sourceSnapScratchPoints.Clear();
                CollectPieceSnapPoints(state.GameObject, _sourceSnapScratchPoints);
                if (_sourceSnapScratchPoints.Count > 0)
                {
                    for (int p = 0; p < _sourceSnapScratchPoints.Count; p++)
                        AddUniqueVector(_directMoveSourceSnapOffsets, _sourceSnapScratchPoints[p] - _directMoveStartCenter);
                    continue;
                }

                // Bounds corners are used only for objects that report no piece snap points, so a
                // mixed selection can combine snap points and box corners.
                if (TryGetObjectBounds(state.GameObject, out Bounds objectBounds))
                    AddBoundsCornerOffsets(objectBounds, _directMoveStartCenter, _directMoveSourceSnapOffsets);
            }

            // If no object yielded anything, the whole start selection bounds are used. As a last
            // resort a zero offset makes the start center itself the source point.
            if (_directMoveSourceSnapOffsets.Count == 0 && _directMoveHasStartBounds)
                AddBoundsCornerOffsets(_directMoveStartSelectionBounds, _directMoveStartCenter, _directMoveSourceSnapOffsets);

            if (_directMoveSourceSnapOffsets.Count == 0)
                _directMoveSourceSnapOffsets.Add(Vector3.zero);

            EnsureDirectMoveSourceSnapIndexValid();
        }

        /// <summary>
        /// Keeps the index within -1..count-1. An index of -1 (automatic) stays -1, and an index
        /// past the end after the list shrank is pulled to the last entry; for example, 5 with 3
        /// offsets becomes 2. An empty list forces -1.
        /// </summary>
        private void EnsureDirectMoveSourceSnapIndexValid()
        {
            if (_directMoveSourceSnapOffsets.Count == 0)
            {
                _directMoveSourceSnapIndex = -1;
                return;
            }

            _directMoveSourceSnapIndex = Mathf.Clamp(_directMoveSourceSnapIndex, -1, _directMoveSourceSnapOffsets.Count - 1);
        }

        /// <summary>
        /// Converts an object's mesh-aligned box corners, gathered by
        /// AddObjectOrientedBoundsCorners, into offsets from center.
        /// </summary>
        private static void AddObjectOrientedBoundsCornerOffsets(GameObject go, Vector3 center, List<Vector3> offsets)
        {
            if (go == null || offsets == null)
                return;

            List<Vector3> corners = new List<Vector3>(32);
            AddObjectOrientedBoundsCorners(go, corners);

            for (int i = 0; i < corners.Count; i++)
                AddUniqueVector(offsets, corners[i] - center);
        }

        /// <summary>
        /// Collects the oriented box corners lying on the object's extreme face along a normal: the
        /// highest projection when maximum is true, else the lowest, keeping corners within 0.08 of
        /// that extreme. For a box with corner heights 0 and 2 along up and maximum false, the
        /// target score is 0 and the four bottom corners are added. A near-zero normal falls back
        /// to world up.
        /// </summary>
        private static void AddObjectOrientedSurfaceExtremeCorners(GameObject go, Vector3 normal, bool maximum, List<Vector3> points)
        {
            if (go == null || points == null)
                return;

            if (normal.sqrMagnitude < 0.0001f)
                normal = Vector3.up;
            normal.Normalize();

            List<Vector3> corners = new List<Vector3>(32);
            AddObjectOrientedBoundsCorners(go, corners);
            if (corners.Count == 0)
                return;

            float targetScore = maximum ? float.MinValue : float.MaxValue;
            for (int i = 0; i < corners.Count; i++)
            {
                float score = Vector3.Dot(corners[i], normal);
                if (maximum)
                {
                    if (score > targetScore)
                        targetScore = score;
                }
                else if (score < targetScore)
                {
                    targetScore = score;
                }
            }

            float tolerance = 0.08f;
            for (int i = 0; i < corners.Count; i++)
            {
                if (Mathf.Abs(Vector3.Dot(corners[i], normal) - targetScore) <= tolerance)
                    AddUniqueVector(points, corners[i]);
            }
        }

        /// <summary>
        /// Adds world-space corners of each child mesh's own bounding box, transformed through that
        /// mesh's transform, eight per mesh. A rotated piece therefore yields its rotated box
        /// corners rather than an axis-aligned world box. Selection glow meshes are skipped so the
        /// highlight adds no points. Exceptions during the scan are swallowed.
        /// </summary>
        private static void AddObjectOrientedBoundsCorners(GameObject go, List<Vector3> points)
        {
            if (go == null || points == null)
                return;

            bool added = false;
            try
            {
                // Mesh filters on inactive children are included.
                MeshFilter[] filters = go.GetComponentsInChildren<MeshFilter>(true);
                if (filters != null)
                {
                    for (int fi = 0; fi < filters.Length; fi++)
                    {
                        MeshFilter filter = filters[fi];
                        if (filter == null || filter.sharedMesh == null || filter.transform == null)
                            continue;
                        if (SelectionGlow.IsGlowObject(filter.gameObject))
                            continue;

                        Bounds meshBounds = filter.sharedMesh.bounds;
                        Vector3 min = meshBounds.min;
                        Vector3 max = meshBounds.max;

                        for (int xi = 0; xi < 2; xi++)
                        {
                            for (int yi = 0; yi < 2; yi++)
                            {
                                for (int zi = 0; zi < 2; zi++)
                                {
                                    Vector3 localCorner = new Vector3(
                                        xi == 0 ? min.x : max.x,
                                        yi == 0 ? min.y : max.y,
                                        zi == 0 ? min.z : max.z);

                                    AddUniqueVector(points, filter.transform.TransformPoint(localCorner));
                                    added = true;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // The fallback runs only when no mesh corner was recorded. Corners added before an
            // exception are kept, and in that case no fallback runs.
            if (added)
                return;

            if (TryGetObjectBounds(go, out Bounds dataBounds))
                AddBoundsCornersAsWorldPoints(dataBounds, points);
        }

        /// <summary>
        /// Adds the eight corners of an axis-aligned box as offsets from center; x, y and z each
        /// take min or max, giving 2×2×2 combinations. A box from (0,0,0) to (2,1,2) with center
        /// (1,0.5,1) yields (±1,±0.5,±1).
        /// </summary>
        private static void AddBoundsCornerOffsets(Bounds bounds, Vector3 center, List<Vector3> offsets)
        {
            if (offsets == null)
                return;

            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            for (int xi = 0; xi < 2; xi++)
            {
                for (int yi = 0; yi < 2; yi++)
                {
                    for (int zi = 0; zi < 2; zi++)
                    {
                        Vector3 corner = new Vector3(
                            xi == 0 ? min.x : max.x,
                            yi == 0 ? min.y : max.y,
                            zi == 0 ? min.z : max.z);
                        AddUniqueVector(offsets, corner - center);
                    }
                }
            }
        }

        /// <summary>
        /// A manual index returns its offset directly. Otherwise the offset whose world point
        /// (current center plus offset) lies nearest targetSnap wins. With the center at the
        /// origin, offsets (1,0,0) and (-1,0,0) and target (-0.8,0,0), the squared distances are
        /// 3.24 and 0.04, so (-1,0,0) is chosen. Ties keep the earlier offset because the
        /// comparison is strict.
        /// </summary>
        private Vector3 FindBestSourceSnapOffset(Vector3 targetSnap)
        {
            if (_directMoveSourceSnapOffsets.Count == 0)
                return Vector3.zero;

            if (_directMoveSourceSnapIndex >= 0 && _directMoveSourceSnapIndex < _directMoveSourceSnapOffsets.Count)
                return _directMoveSourceSnapOffsets[_directMoveSourceSnapIndex];

            Vector3 center = _directMoveStartCenter + _directMoveBaseDelta;
            float best = float.MaxValue;
            Vector3 bestOffset = _directMoveSourceSnapOffsets[0];
            for (int i = 0; i < _directMoveSourceSnapOffsets.Count; i++)
            {
                Vector3 offset = _directMoveSourceSnapOffsets[i];
                float sqr = (center + offset - targetSnap).sqrMagnitude;
                if (sqr < best)
                {
                    best = sqr;
                    bestOffset = offset;
                }
            }

            return bestOffset;
        }

        /// <summary>
        /// Same precedence as FindBestSourceSnapOffset: the manual index first, then the offset
        /// nearest reference.
        /// </summary>
        private Vector3 GetActiveSourceSnapOffset(Camera camera, Vector3 reference)
        {
            if (_directMoveSourceSnapOffsets.Count == 0)
                return Vector3.zero;

            if (_directMoveSourceSnapIndex >= 0 && _directMoveSourceSnapIndex < _directMoveSourceSnapOffsets.Count)
                return _directMoveSourceSnapOffsets[_directMoveSourceSnapIndex];

            return FindBestSourceSnapOffset(reference);
        }

        /// <summary>
        /// Chooses a source offset for attaching to a side face when build-style placement with
        /// vanilla snapping is active. It returns false with no candidate, with an empty list, or
        /// when the surface normal is within about 49 degrees of straight up or down (absolute dot
        /// with up of 0.65 or more), which leaves floors and ceilings to other paths. A manual
        /// index is returned as is.
        /// </summary>
        private bool TryGetBuildMoveSideSourceSnapOffset(MovePlacementCandidate candidate, Vector3 targetSnap, Camera camera, out Vector3 sourceOffset)
        {
            sourceOffset = Vector3.zero;
            if (!(IsBuildLikePlacementMove() && _buildVanillaSnapEnabled) || candidate == null || _directMoveSourceSnapOffsets.Count == 0)
                return false;

            Vector3 normal = candidate.Normal.sqrMagnitude > 0.0001f ? candidate.Normal.normalized : Vector3.up;
            if (Mathf.Abs(Vector3.Dot(normal, Vector3.up)) >= 0.65f)
                return false;

            if (_directMoveSourceSnapIndex >= 0 && _directMoveSourceSnapIndex < _directMoveSourceSnapOffsets.Count)
            {
                sourceOffset = _directMoveSourceSnapOffsets[_directMoveSourceSnapIndex];
                return true;
            }

            // For each offset, projectedCenter is where the selection center would sit if that
            // offset landed on targetSnap. The score is the squared distance to the surface
            // placement center plus 0.12 per unit of vertical shift from the current center, so a
            // candidate that keeps its height wins among similar fits. For example, 0.5 off the
            // surface center with a 1 unit vertical shift scores 0.25 + 0.12 = 0.37.
            Vector3 surfaceCenter = ComputeSurfacePlacementCenter(candidate, camera);
            Vector3 currentBaseCenter = _directMoveStartCenter + _directMoveBaseDelta;
            float best = float.MaxValue;
            bool found = false;
            for (int i = 0; i < _directMoveSourceSnapOffsets.Count; i++)
            {
                Vector3 candidateOffset = _directMoveSourceSnapOffsets[i];
                Vector3 projectedCenter = targetSnap - candidateOffset;
                Vector3 delta = projectedCenter - surfaceCenter;
                float score = delta.sqrMagnitude;
                score += Mathf.Abs(Vector3.Dot(projectedCenter - currentBaseCenter, Vector3.up)) * 0.12f;
                if (!found || score < best)
                {
                    found = true;
                    best = score;
                    sourceOffset = candidateOffset;
                }
            }

            return found;
        }

        /// <summary>
        /// Placement precedence: a pinned corner snap offset overrides everything, then a manual
        /// index, then an automatic pick on the support side of the candidate's surface normal.
        /// World up is used when there is no candidate or its normal is near zero.
        /// </summary>
        private Vector3 GetPlacementSourceSnapOffset(MovePlacementCandidate candidate, Vector3 reference, Camera camera)
        {
            if (_directMoveHasPinnedCornerSnap)
                return _directMovePinnedSourceSnapOffset;

            if (_directMoveSourceSnapOffsets.Count == 0)
                return Vector3.zero;

            if (_directMoveSourceSnapIndex >= 0 && _directMoveSourceSnapIndex < _directMoveSourceSnapOffsets.Count)
                return _directMoveSourceSnapOffsets[_directMoveSourceSnapIndex];

            Vector3 supportNormal = Vector3.up;
            if (candidate != null && candidate.Normal.sqrMagnitude > 0.0001f)
                supportNormal = candidate.Normal.normalized;

            return FindBestSupportSourceSnapOffset(reference, supportNormal, camera);
        }

        /// <summary>
        /// Only offsets within 0.08 of the lowest projection on the support normal are considered.
        /// Among them, the one whose world point is nearest reference within the plane across the
        /// normal wins, so distance along the normal does not count. With up as the normal and
        /// corners at y -1 and +1, only the y -1 corners compete, compared by their x/z distance.
        /// </summary>
        private Vector3 FindBestSupportSourceSnapOffset(Vector3 reference, Vector3 supportNormal, Camera camera)
        {
            if (_directMoveSourceSnapOffsets.Count == 0)
                return Vector3.zero;

            if (supportNormal.sqrMagnitude < 0.0001f)
                supportNormal = Vector3.up;
            supportNormal.Normalize();

            // A lower offset along the support normal is the object-bottom connection side.
            float minimum = float.MaxValue;
            for (int i = 0; i < _directMoveSourceSnapOffsets.Count; i++)
            {
                float score = Vector3.Dot(_directMoveSourceSnapOffsets[i], supportNormal);
                if (score < minimum)
                    minimum = score;
            }

            // bestOffset starts at entry 0, which may lie off the support side. The offset that
            // set the minimum always passes the filter with a finite score and replaces it.
            Vector3 currentCenter = _directMoveStartCenter + _directMoveBaseDelta;
            float best = float.MaxValue;
            Vector3 bestOffset = _directMoveSourceSnapOffsets[0];
            for (int i = 0; i < _directMoveSourceSnapOffsets.Count; i++)
            {
                Vector3 offset = _directMoveSourceSnapOffsets[i];
                if (Vector3.Dot(offset, supportNormal) > minimum + 0.08f)
                    continue;

                Vector3 wantedCenter = currentCenter + offset;
                Vector3 delta = wantedCenter - reference;
                // Removing the normal component projects delta onto the support plane; for
                // example, delta (0.3,-2,0.4) with up becomes (0.3,0,0.4), scoring 0.25.
                delta -= supportNormal * Vector3.Dot(delta, supportNormal);
                float score = delta.sqrMagnitude;
                if (score < best)
                {
                    best = score;
                    bestOffset = offset;
                }
            }

            return bestOffset;
        }

        /// <summary>
        /// Steps the source index by one, cycling through -1 (automatic) and then 0..count-1. With
        /// 4 offsets, forward from 3 goes to -1, and backward from -1 goes to 3. With an empty list
        /// the index stays -1 in both directions. orderIndex reports the new index and orderCount
        /// the list size.
        /// </summary>
        private void SelectDirectMoveSourceSnapCorner(int direction, Camera camera, out int orderIndex, out int orderCount)
        {
            orderCount = _directMoveSourceSnapOffsets.Count;
            int idx = _directMoveSourceSnapIndex + (direction < 0 ? -1 : 1);
            if (idx < -1)
                idx = orderCount - 1;
            if (idx >= orderCount)
                idx = -1;

            _directMoveSourceSnapIndex = idx;
            orderIndex = idx;
        }

        /// <summary>
        /// Linear search returning the position of value, or -1 when it is absent or the list is
        /// null.
        /// </summary>
        private static int IndexInList(List<int> values, int value)
        {
            if (values == null)
                return -1;
            for (int i = 0; i < values.Count; i++)
            {
                if (values[i] == value)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Returns every offset index ordered by the screen position of its world point around the
        /// current center: left to right, then bottom to top, then by distance from the camera.
        /// Without a camera, the offset's world x, y and z are compared instead. The final index
        /// comparison gives equal points a fixed order. The list returned is the shared
        /// _sourceSnapOrderScratch, refilled on each call, so callers should not keep it across
        /// calls.
        /// </summary>
        private List<int> GetVanillaSourceSnapAnchorIndices(Camera camera)
        {
            List<int> indices = _sourceSnapOrderScratch;
            indices.Clear();
            if (_directMoveSourceSnapOffsets.Count == 0)
                return indices;

            for (int i = 0; i < _directMoveSourceSnapOffsets.Count; i++)
                indices.Add(i);

            Vector3 center = _directMoveStartCenter + _directMoveBaseDelta;
            if (camera != null)
            {
                indices.Sort(delegate (int a, int b)
                {
                    Vector3 screenA = camera.WorldToScreenPoint(center + _directMoveSourceSnapOffsets[a]);
                    Vector3 screenB = camera.WorldToScreenPoint(center + _directMoveSourceSnapOffsets[b]);
                    int c = screenA.x.CompareTo(screenB.x);
                    if (c != 0)
                        return c;
                    c = screenA.y.CompareTo(screenB.y);
                    if (c != 0)
                        return c;
                    c = screenA.z.CompareTo(screenB.z);
                    if (c != 0)
                        return c;
                    return a.CompareTo(b);
                });
            }
            else
            {
                indices.Sort(delegate (int a, int b)
                {
                    int c = _directMoveSourceSnapOffsets[a].x.CompareTo(_directMoveSourceSnapOffsets[b].x);
                    if (c != 0)
                        return c;
                    c = _directMoveSourceSnapOffsets[a].y.CompareTo(_directMoveSourceSnapOffsets[b].y);
                    if (c != 0)
                        return c;
                    c = _directMoveSourceSnapOffsets[a].z.CompareTo(_directMoveSourceSnapOffsets[b].z);
                    if (c != 0)
                        return c;
                    return a.CompareTo(b);
                });
            }

            return indices;
        }

        /// <summary>
        /// Returns up to four indices for the lower-left, upper-left, lower-right and upper-right
        /// camera-relative corners, in that order and with duplicates dropped. The list is empty
        /// when the corners cannot be computed. EnsureDeterministicSourceAnchors runs first so the
        /// corner offsets are in the list and the nearest-index lookups can match them.
        /// </summary>
        private List<int> GetDeterministicSourceAnchorIndices(Camera camera)
        {
            EnsureDeterministicSourceAnchors(camera);
            List<int> result = new List<int>(4);
            if (!TryGetDeterministicGroupCornerOffsets(camera, out Vector3 lowerLeft, out Vector3 upperLeft, out Vector3 lowerRight, out Vector3 upperRight))
                return result;
            AddUniqueIndex(result, FindClosestSourceOffsetIndex(lowerLeft));
            AddUniqueIndex(result, FindClosestSourceOffsetIndex(upperLeft));
            AddUniqueIndex(result, FindClosestSourceOffsetIndex(lowerRight));
            AddUniqueIndex(result, FindClosestSourceOffsetIndex(upperRight));
            return result;
        }

        /// <summary>
        /// Works like the four-corner lookup but is limited to one screen side, lower corner before
        /// upper. If nothing was found for that side, the four-corner result is returned instead.
        /// </summary>
        private List<int> GetDeterministicSideSourceAnchorIndices(Camera camera, bool leftSide)
        {
            EnsureDeterministicSourceAnchors(camera);
            List<int> result = new List<int>(2);
            if (!TryGetDeterministicGroupCornerOffsets(camera, out Vector3 lowerLeft, out Vector3 upperLeft, out Vector3 lowerRight, out Vector3 upperRight))
                return result;
            if (leftSide)
            {
                AddUniqueIndex(result, FindClosestSourceOffsetIndex(lowerLeft));
                AddUniqueIndex(result, FindClosestSourceOffsetIndex(upperLeft));
            }
            else
            {
                AddUniqueIndex(result, FindClosestSourceOffsetIndex(lowerRight));
                AddUniqueIndex(result, FindClosestSourceOffsetIndex(upperRight));
            }

            if (result.Count == 0)
                return GetDeterministicSourceAnchorIndices(camera);
            return result;
        }

        /// <summary>
        /// Appends the four camera-relative corner offsets to the main offset list, so the list can
        /// differ from what the refresh built. Nothing is added without a camera or when no corners
        /// can be picked.
        /// </summary>
        private void EnsureDeterministicSourceAnchors(Camera camera)
        {
            if (!TryGetDeterministicGroupCornerOffsets(camera, out Vector3 lowerLeft, out Vector3 upperLeft, out Vector3 lowerRight, out Vector3 upperRight))
                return;
            AddUniqueVector(_directMoveSourceSnapOffsets, lowerLeft);
            AddUniqueVector(_directMoveSourceSnapOffsets, upperLeft);
            AddUniqueVector(_directMoveSourceSnapOffsets, lowerRight);
            AddUniqueVector(_directMoveSourceSnapOffsets, upperRight);
        }

        /// <summary>
        /// Finds the four screen-relative corners of the selection at its start position. Offsets
        /// become world points around _directMoveStartCenter, not the moved center, with the start
        /// selection bounds corners as fallback. Each corner is picked by
        /// TryPickCameraRelativeCornerPoint with its right and upper flags, then converted back to
        /// an offset from the start center. Any failed pick returns false with all four outs zero.
        /// The shared _targetSnapScratchPoints list is cleared and refilled here.
        /// </summary>
        private bool TryGetDeterministicGroupCornerOffsets(Camera camera, out Vector3 lowerLeftOffset, out Vector3 upperLeftOffset, out Vector3 lowerRightOffset, out Vector3 upperRightOffset)
        {
            lowerLeftOffset = Vector3.zero;
            upperLeftOffset = Vector3.zero;
            lowerRightOffset = Vector3.zero;
            upperRightOffset = Vector3.zero;
            if (camera == null)
                return false;

            Vector3 center = _directMoveStartCenter;
            List<Vector3> worldPoints = _targetSnapScratchPoints;
            worldPoints.Clear();
            for (int i = 0; i < _directMoveSourceSnapOffsets.Count; i++)
                AddUniqueVector(worldPoints, center + _directMoveSourceSnapOffsets[i]);

            if (worldPoints.Count == 0 && _directMoveHasStartBounds)
                AddBoundsCornersAsWorldPoints(_directMoveStartSelectionBounds, worldPoints);
            if (worldPoints.Count == 0)
                return false;

            if (!TryPickCameraRelativeCornerPoint(worldPoints, camera, false, false, out Vector3 lowerLeft))
                return false;
            if (!TryPickCameraRelativeCornerPoint(worldPoints, camera, false, true, out Vector3 upperLeft))
                return false;
            if (!TryPickCameraRelativeCornerPoint(worldPoints, camera, true, false, out Vector3 lowerRight))
                return false;
            if (!TryPickCameraRelativeCornerPoint(worldPoints, camera, true, true, out Vector3 upperRight))
                return false;

            lowerLeftOffset = lowerLeft - center;
            upperLeftOffset = upperLeft - center;
            lowerRightOffset = lowerRight - center;
            upperRightOffset = upperRight - center;
            return true;
        }

        /// <summary>
        /// Reports the lower-left and upper-right corner offsets of the four-corner query. The
        /// center offset is zero, which in this offset frame is the start center itself.
        /// </summary>
        private bool TryGetDeterministicGroupAnchorOffsets(Camera camera, out Vector3 lowerLeftOffset, out Vector3 centerOffset, out Vector3 upperRightOffset)
        {
            bool ok = TryGetDeterministicGroupCornerOffsets(camera, out lowerLeftOffset, out Vector3 upperLeftOffset, out Vector3 lowerRightOffset, out upperRightOffset);
            centerOffset = Vector3.zero;
            return ok;
        }

        /// <summary>
        /// Finds which screen corner the manually chosen source point belongs to, by taking the
        /// nearest of the four corner offsets in the order lower-left, upper-left, lower-right,
        /// upper-right. Index 2 or 3 means right and 1 or 3 means upper, so a nearest lower-right
        /// corner gives sourceRight true and sourceUpper false. It fails without a camera or when
        /// the index is -1 or out of range.
        /// </summary>
        private bool TryGetActiveSourceCornerFlags(Camera camera, out bool sourceRight, out bool sourceUpper)
        {
            sourceRight = false;
            sourceUpper = false;
            if (camera == null || _directMoveSourceSnapIndex < 0 || _directMoveSourceSnapIndex >= _directMoveSourceSnapOffsets.Count)
                return false;

            if (!TryGetDeterministicGroupCornerOffsets(camera, out Vector3 lowerLeft, out Vector3 upperLeft, out Vector3 lowerRight, out Vector3 upperRight))
                return false;

            Vector3 active = _directMoveSourceSnapOffsets[_directMoveSourceSnapIndex];
            float best = float.MaxValue;
            int bestIndex = -1;
            Vector3[] corners = new[] { lowerLeft, upperLeft, lowerRight, upperRight };
            for (int i = 0; i < corners.Length; i++)
            {
                float distance = (active - corners[i]).sqrMagnitude;
                if (distance < best)
                {
                    best = distance;
                    bestIndex = i;
                }
            }

            if (bestIndex < 0)
                return false;

            sourceRight = bestIndex >= 2;
            sourceUpper = bestIndex == 1 || bestIndex == 3;
            return true;
        }

        /// <summary>
        /// Returns the nearest offset index by squared distance, or -1 only for an empty list; ties
        /// keep the lower index.
        /// </summary>
        private int FindClosestSourceOffsetIndex(Vector3 wantedOffset)
        {
            if (_directMoveSourceSnapOffsets.Count == 0)
                return -1;

            int bestIndex = 0;
            float best = float.MaxValue;
            for (int i = 0; i < _directMoveSourceSnapOffsets.Count; i++)
            {
                float distance = (_directMoveSourceSnapOffsets[i] - wantedOffset).sqrMagnitude;
                if (distance < best)
                {
                    best = distance;
                    bestIndex = i;
                }
            }

            return bestIndex;
        }

        /// <summary>
        /// Ignores negative indices, so a -1 from an empty-list lookup is dropped, and skips
        /// indices already present.
        /// </summary>
        private static void AddUniqueIndex(List<int> indices, int index)
        {
            if (indices == null || index < 0)
                return;
            for (int i = 0; i < indices.Count; i++)
            {
                if (indices[i] == index)
                    return;
            }
            indices.Add(index);
        }

        /// <summary>
        /// The offset nearest zero is the source point closest to the start center.
        /// </summary>
        private int FindSourceCenterAnchorIndex()
        {
            return FindClosestSourceOffsetIndex(Vector3.zero);
        }

        /// <summary>
        /// Maps sign pairs to a corner: both negative gives lower-left, up with left gives
        /// upper-left, and down with right gives lower-right. Any other combination, including zero
        /// signs, falls to upper-right; for example, verticalSign 0 with horizontalSign -1 picks
        /// upper-right. Returns -1 when the corners cannot be computed.
        /// </summary>
        private int FindSourceAnchorIndex(Camera camera, float verticalSign, float horizontalSign)
        {
            if (!TryGetDeterministicGroupCornerOffsets(camera, out Vector3 lowerLeft, out Vector3 upperLeft, out Vector3 lowerRight, out Vector3 upperRight))
                return -1;

            if (verticalSign < 0f && horizontalSign < 0f)
                return FindClosestSourceOffsetIndex(lowerLeft);
            if (verticalSign > 0f && horizontalSign < 0f)
                return FindClosestSourceOffsetIndex(upperLeft);
            if (verticalSign < 0f && horizontalSign > 0f)
                return FindClosestSourceOffsetIndex(lowerRight);
            return FindClosestSourceOffsetIndex(upperRight);
        }

        /// <summary>
        /// Uses the first recorded object with a transform: its right vector flattened onto the
        /// ground plane, or its flattened forward when right points almost straight up. With no
        /// usable object, the camera's horizontal right is used.
        /// </summary>
        private Vector3 GetSelectionLocalRight(Camera camera)
        {
            for (int i = 0; i < _directMoveStartStates.Count; i++)
            {
                MoveObjectState state = _directMoveStartStates[i];
                if (state == null || state.Transform == null)
                    continue;
                Vector3 right = state.Transform.right;
                right -= Vector3.up * Vector3.Dot(right, Vector3.up);
                if (right.sqrMagnitude > 0.0001f)
                    return right.normalized;

                Vector3 forward = state.Transform.forward;
                forward -= Vector3.up * Vector3.Dot(forward, Vector3.up);
                if (forward.sqrMagnitude > 0.0001f)
                    return forward.normalized;
            }

            return GetCameraHorizontalRight(camera);
        }

        /// <summary>
        /// Flattens the camera's right vector onto the ground plane, switching to the camera's
        /// forward when right is nearly vertical. Without a camera, or when the result is still
        /// degenerate, world right is returned.
        /// </summary>
        private static Vector3 GetCameraHorizontalRight(Camera camera)
        {
            Vector3 right = Vector3.right;
            if (camera != null)
            {
                right = camera.transform.right;
                right -= Vector3.up * Vector3.Dot(right, Vector3.up);
                if (right.sqrMagnitude < 0.0001f)
                    right = camera.transform.forward;
            }
            right -= Vector3.up * Vector3.Dot(right, Vector3.up);
            if (right.sqrMagnitude < 0.0001f)
                right = Vector3.right;
            return right.normalized;
        }

        /// <summary>
        /// The vertical term is weighted 1000, so the top or bottom face is decided first. The
        /// horizontal projection on right then picks the side, and a 0.02 weight on the absolute
        /// depth offset breaks remaining ties. For a 2×2×2 box at the origin with up Y, right X,
        /// verticalSign -1 and horizontalSign +1, corners (1,-1,±1) both score -1000 - 1 + 0.02,
        /// and the first one found, (1,-1,-1), is kept.
        /// </summary>
        private static Vector3 GetSelectionBoundsCornerByAxes(Bounds bounds, Vector3 center, Vector3 up, float verticalSign, Vector3 right, float horizontalSign)
        {
            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            Vector3 best = center;
            float bestScore = float.MaxValue;
            // The depth axis is perpendicular to up and right; if they are parallel, the cross
            // product vanishes and world forward stands in.
            Vector3 horizontalDepthAxis = Vector3.Cross(up.normalized, right.normalized);
            if (horizontalDepthAxis.sqrMagnitude < 0.0001f)
                horizontalDepthAxis = Vector3.forward;
            horizontalDepthAxis.Normalize();

            for (int xi = 0; xi < 2; xi++)
            {
                for (int yi = 0; yi < 2; yi++)
                {
                    for (int zi = 0; zi < 2; zi++)
                    {
                        Vector3 corner = new Vector3(
                            xi == 0 ? min.x : max.x,
                            yi == 0 ? min.y : max.y,
                            zi == 0 ? min.z : max.z);

                        Vector3 local = corner - center;
                        float verticalScore = Vector3.Dot(local, up);
                        float horizontalScore = Vector3.Dot(local, right);
                        float depthScore = Mathf.Abs(Vector3.Dot(local, horizontalDepthAxis));

                        float score =
                            (verticalSign < 0f ? verticalScore : -verticalScore) * 1000f +
                            (horizontalSign < 0f ? horizontalScore : -horizontalScore) +
                            depthScore * 0.02f;

                        if (score < bestScore)
                        {
                            bestScore = score;
                            best = corner;
                        }
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Returns offset indices in a new list, ordered left to right: on screen by x, then y,
        /// then the offset's world z; without a camera, by world x, then z. With supportSideOnly,
        /// only offsets within 0.08 of the lowest projection on the support normal are included,
        /// the same face filter as the support pick.
        /// </summary>
        private List<int> GetSourceSnapOffsetsLeftToRight(Camera camera, Vector3 supportNormal, bool supportSideOnly)
        {
            List<int> result = new List<int>(_directMoveSourceSnapOffsets.Count);
            if (supportNormal.sqrMagnitude < 0.0001f)
                supportNormal = Vector3.up;
            supportNormal.Normalize();

            float minimum = float.MaxValue;
            for (int i = 0; i < _directMoveSourceSnapOffsets.Count; i++)
            {
                float score = Vector3.Dot(_directMoveSourceSnapOffsets[i], supportNormal);
                if (score < minimum)
                    minimum = score;
            }

            for (int i = 0; i < _directMoveSourceSnapOffsets.Count; i++)
            {
                if (!supportSideOnly || Vector3.Dot(_directMoveSourceSnapOffsets[i], supportNormal) <= minimum + 0.08f)
                    result.Add(i);
            }

            Vector3 center = _directMoveStartCenter + _directMoveBaseDelta;
            if (camera != null)
            {
                result.Sort(delegate (int a, int b)
                {
                    Vector3 screenA = camera.WorldToScreenPoint(center + _directMoveSourceSnapOffsets[a]);
                    Vector3 screenB = camera.WorldToScreenPoint(center + _directMoveSourceSnapOffsets[b]);
                    int c = screenA.x.CompareTo(screenB.x);
                    if (c != 0) return c;
                    c = screenA.y.CompareTo(screenB.y);
                    if (c != 0) return c;
                    return _directMoveSourceSnapOffsets[a].z.CompareTo(_directMoveSourceSnapOffsets[b].z);
                });
            }
            else
            {
                result.Sort(delegate (int a, int b)
                {
                    int c = _directMoveSourceSnapOffsets[a].x.CompareTo(_directMoveSourceSnapOffsets[b].x);
                    if (c != 0) return c;
                    return _directMoveSourceSnapOffsets[a].z.CompareTo(_directMoveSourceSnapOffsets[b].z);
                });
            }

            return result;
        }

        /// <summary>
        /// Returns the index of the point nearest reference. A null or empty list returns 0, so
        /// callers must check the count before indexing with it.
        /// </summary>
        private static int FindClosestSnapPointIndex(List<Vector3> points, Vector3 reference)
        {
            if (points == null || points.Count == 0)
                return 0;

            int index = 0;
            float best = float.MaxValue;

            for (int i = 0; i < points.Count; i++)
            {
                float sqr = (points[i] - reference).sqrMagnitude;
                if (sqr < best)
                {
                    best = sqr;
                    index = i;
                }
            }

            return index;
        }

        /// <summary>
        /// Wraps value into 0..count-1, including negative inputs: -1 with count 4 gives -1 % 4 =
        /// -1, then +4 = 3. A count of zero or less returns 0.
        /// </summary>
        private static int PositiveModulo(int value, int count)
        {
            if (count <= 0)
                return 0;

            int result = value % count;
            return result < 0 ? result + count : result;
        }

        /// <summary>
        /// Gathers snap points from the Piece on the object or its nearest parent, then from every
        /// Piece below it, inactive ones included. The root is skipped so its points are not added
        /// twice. The member cache is filled first. The shared children scratch is cleared in
        /// finally, so it is empty even if the scan throws.
        /// </summary>
        private static void CollectPieceSnapPoints(GameObject go, List<Vector3> results)
        {
            if (go == null || results == null)
                return;

            CachePieceSnapMembers();

            Piece root = go.GetComponentInParent<Piece>();
            AddPieceSnapPoints(root, results);

            _pieceSnapChildrenScratch.Clear();
            try
            {
                go.GetComponentsInChildren<Piece>(true, _pieceSnapChildrenScratch);
                for (int i = 0; i < _pieceSnapChildrenScratch.Count; i++)
                {
                    Piece child = _pieceSnapChildrenScratch[i];
                    if (child == root)
                        continue;
                    AddPieceSnapPoints(child, results);
                }
            }
            finally
            {
                _pieceSnapChildrenScratch.Clear();
            }
        }

        /// <summary>
        /// Looks up the Piece method named "FindClosestSnappoint" once. The flag is set before the
        /// lookup, so whatever it returns is kept and the lookup is not repeated.
        /// </summary>
        private static void CachePieceSnapMembers()
        {
            if (_pieceSnapMembersCached)
                return;

            _pieceSnapMembersCached = true;
            _pieceFindClosestSnappointMethod = FindFirstMethodNoLog(typeof(Piece), "FindClosestSnappoint");
        }
    }
}
