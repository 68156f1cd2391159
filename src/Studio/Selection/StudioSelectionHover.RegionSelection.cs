/*
 * Selects world objects by region and draws the markers that the point-based region selection
 * shows. For the point selection, the placed points become a padded axis-aligned box. Build pieces
 * from a scene scan and objects from a cached renderer list are kept when their bounds pass a
 * per-axis containment test, and they replace the current selection together with the anchor
 * targets. A mouse drag casts rays through a grid over the screen rectangle, takes either the
 * nearest target per ray or every target along it, and then replaces or extends the selection; a
 * coarser, throttled run of the same sampling highlights a live preview. Small sphere markers,
 * sized by camera distance and set to draw over geometry, show snap candidates and placed points,
 * while shared buffers such as _dragSelectionBuffer and _hits are cleared and refilled by each
 * pass.
 */
using System.Collections.Generic;
using ValheimAxiom.Core;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx;

namespace ValheimAxiom.Studio.Selection
{
    public sealed partial class StudioSelectionHover : EditorModule
    {
        /// <summary>
        /// Grows aggregate to hold all eight corners of a box given in child's local space,
        /// expressed in root's local space. Each corner goes from child-local to world with
        /// TransformPoint, then from world to root-local with InverseTransformPoint, so the
        /// rotation and scale of both transforms count. The result is axis-aligned in root space,
        /// so a child rotated against root yields a box larger than the child itself. hasAggregate
        /// must start false for a fresh aggregate; a null root or child leaves both untouched.
        /// </summary>
        private static void EncapsulateLocalBoundsCorners(Transform root, Transform child, Bounds childLocalBounds, ref Bounds aggregate, ref bool hasAggregate)
        {
            if (root == null || child == null)
            {
                return;
            }

            Vector3 localMin = childLocalBounds.min;
            Vector3 localMax = childLocalBounds.max;

            EncapsulatePoint(root.InverseTransformPoint(child.TransformPoint(new Vector3(localMin.x, localMin.y, localMin.z))), ref aggregate, ref hasAggregate);
            EncapsulatePoint(root.InverseTransformPoint(child.TransformPoint(new Vector3(localMin.x, localMin.y, localMax.z))), ref aggregate, ref hasAggregate);
            EncapsulatePoint(root.InverseTransformPoint(child.TransformPoint(new Vector3(localMin.x, localMax.y, localMin.z))), ref aggregate, ref hasAggregate);
            EncapsulatePoint(root.InverseTransformPoint(child.TransformPoint(new Vector3(localMin.x, localMax.y, localMax.z))), ref aggregate, ref hasAggregate);
            EncapsulatePoint(root.InverseTransformPoint(child.TransformPoint(new Vector3(localMax.x, localMin.y, localMin.z))), ref aggregate, ref hasAggregate);
            EncapsulatePoint(root.InverseTransformPoint(child.TransformPoint(new Vector3(localMax.x, localMin.y, localMax.z))), ref aggregate, ref hasAggregate);
            EncapsulatePoint(root.InverseTransformPoint(child.TransformPoint(new Vector3(localMax.x, localMax.y, localMin.z))), ref aggregate, ref hasAggregate);
            EncapsulatePoint(root.InverseTransformPoint(child.TransformPoint(new Vector3(localMax.x, localMax.y, localMax.z))), ref aggregate, ref hasAggregate);
        }

        /// <summary>
        /// The first point seeds a zero-size box at that point instead of being encapsulated into
        /// the passed value, because a default Bounds is centred on the origin and would be
        /// stretched to reach it. Example: a first point (5,0,5) gives a box at (5,0,5) of size
        /// zero; a second point (7,1,5) grows it to min (5,0,5) and max (7,1,5).
        /// </summary>
        private static void EncapsulatePoint(Vector3 point, ref Bounds bounds, ref bool hasBounds)
        {
            if (!hasBounds)
            {
                bounds = new Bounds(point, Vector3.zero);
                hasBounds = true;
                return;
            }

            bounds.Encapsulate(point);
        }

        /// <summary>
        /// Appends the eight corners of a local-space box as world points, each passed through
        /// AddUniqueVector; a null list or transform adds nothing.
        /// </summary>
        private static void AddLocalBoundsCorners(List<Vector3> points, Transform transform, Bounds bounds)
        {
            if (points == null || transform == null)
            {
                return;
            }

            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            AddUniqueVector(points, transform.TransformPoint(new Vector3(min.x, min.y, min.z)));
            AddUniqueVector(points, transform.TransformPoint(new Vector3(min.x, min.y, max.z)));
            AddUniqueVector(points, transform.TransformPoint(new Vector3(min.x, max.y, min.z)));
            AddUniqueVector(points, transform.TransformPoint(new Vector3(min.x, max.y, max.z)));
            AddUniqueVector(points, transform.TransformPoint(new Vector3(max.x, min.y, min.z)));
            AddUniqueVector(points, transform.TransformPoint(new Vector3(max.x, min.y, max.z)));
            AddUniqueVector(points, transform.TransformPoint(new Vector3(max.x, max.y, min.z)));
            AddUniqueVector(points, transform.TransformPoint(new Vector3(max.x, max.y, max.z)));
        }

        /// <summary>
        /// Returns the world-space axis-aligned box around a local box under the transform's
        /// position, rotation and scale, seeded from the first corner for the same reason as
        /// EncapsulatePoint. Example: a unit cube centred on the origin under a 45° turn about Y
        /// comes out about 1.41 wide in X and Z and 1 tall. The transform is used without a null
        /// check.
        /// </summary>
        private static Bounds TransformBounds(Transform transform, Bounds localBounds)
        {
            Vector3 min = localBounds.min;
            Vector3 max = localBounds.max;
            Bounds result = new Bounds(transform.TransformPoint(new Vector3(min.x, min.y, min.z)), Vector3.zero);
            result.Encapsulate(transform.TransformPoint(new Vector3(min.x, min.y, max.z)));
            result.Encapsulate(transform.TransformPoint(new Vector3(min.x, max.y, min.z)));
            result.Encapsulate(transform.TransformPoint(new Vector3(min.x, max.y, max.z)));
            result.Encapsulate(transform.TransformPoint(new Vector3(max.x, min.y, min.z)));
            result.Encapsulate(transform.TransformPoint(new Vector3(max.x, min.y, max.z)));
            result.Encapsulate(transform.TransformPoint(new Vector3(max.x, max.y, min.z)));
            result.Encapsulate(transform.TransformPoint(new Vector3(max.x, max.y, max.z)));
            return result;
        }

        /// <summary>
        /// Appends the eight corners of a box that is already in world space, so no transform is
        /// applied.
        /// </summary>
        private static void AddWorldBoundsCorners(List<Vector3> points, Bounds bounds)
        {
            if (points == null)
            {
                return;
            }

            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            AddUniqueVector(points, new Vector3(min.x, min.y, min.z));
            AddUniqueVector(points, new Vector3(min.x, min.y, max.z));
            AddUniqueVector(points, new Vector3(min.x, max.y, min.z));
            AddUniqueVector(points, new Vector3(min.x, max.y, max.z));
            AddUniqueVector(points, new Vector3(max.x, min.y, min.z));
            AddUniqueVector(points, new Vector3(max.x, min.y, max.z));
            AddUniqueVector(points, new Vector3(max.x, max.y, min.z));
            AddUniqueVector(points, new Vector3(max.x, max.y, max.z));
        }

        /// <summary>
        /// Creates the preview marker once and reuses it afterwards, since hiding only deactivates
        /// it. The last argument selects the stronger preview emission in
        /// CreateFourPointSelectionMarker.
        /// </summary>
        private void EnsureFourPointSelectionPreviewMarker()
        {
            if (_fourPointSelectionPreviewMarker != null)
            {
                return;
            }

            _fourPointSelectionPreviewMarker = CreateFourPointSelectionMarker(
                "Axiom_4PointSelection_CurrentSnap_Orange",
                new Color(1f, 0.48f, 0.02f, 1f),
                true);
        }

        private void HideFourPointSelectionPreviewMarker()
        {
            if (_fourPointSelectionPreviewMarker != null)
            {
                _fourPointSelectionPreviewMarker.SetActive(false);
            }
        }

        /// <summary>
        /// Deactivates every pooled snap marker without destroying it, so
        /// RefreshFourPointSelectionHoverSnapMarkerVisuals can show it again; entries Unity has
        /// destroyed compare equal to null and are skipped.
        /// </summary>
        private void HideFourPointSelectionHoverSnapMarkers()
        {
            for (int i = 0; i < _fourPointSelectionHoverSnapMarkers.Count; i++)
            {
                if (_fourPointSelectionHoverSnapMarkers[i] != null)
                {
                    _fourPointSelectionHoverSnapMarkers[i].SetActive(false);
                }
            }
        }

        /// <summary>
        /// Pairs snap point i with pooled marker i and shows at most 32 markers. With 40 snap
        /// points, markers 0 to 31 are placed and the rest stay hidden. Without a camera nothing
        /// changes, because the scale depends on camera distance.
        /// </summary>
        private void RefreshFourPointSelectionHoverSnapMarkerVisuals(Camera camera)
        {
            if (camera == null)
            {
                return;
            }

            int visibleCount = Mathf.Min(_fourPointSelectionHoverSnapPoints.Count, 32);
            for (int i = 0; i < visibleCount; i++)
            {
                GameObject marker = EnsureFourPointSelectionHoverSnapMarker(i);
                if (marker == null)
                {
                    continue;
                }

                Vector3 point = _fourPointSelectionHoverSnapPoints[i];
                // The marker whose index equals _fourPointSelectionHoverSnapIndex is the current
                // snap. It gets the larger preview scale range, a lighter and fully opaque colour,
                // and an emission factor of 4.4 instead of 2.4. An index outside the visible range
                // marks none.
                bool active = i == _fourPointSelectionHoverSnapIndex;
                marker.transform.position = point;
                marker.transform.localScale = Vector3.one * GetFourPointSelectionMarkerScale(point, camera, active);

                // The colour is written to sharedMaterial. A marker built with one of the shaders
                // found in CreateFourPointSelectionMarker holds its own new material, so the
                // change recolours that marker alone.
                Renderer renderer = marker.GetComponent<Renderer>();
                if (renderer != null && renderer.sharedMaterial != null)
                {
                    Color color = active
                        ? new Color(1f, 0.62f, 0.08f, 1f)
                        : new Color(1f, 0.40f, 0.05f, 0.96f);

                    // The colour and emission steps have separate try blocks, so a failure while
                    // setting the base colour still lets the emission step run.
                    try
                    {
                        if (renderer.sharedMaterial.HasProperty("_Color"))
                        {
                            renderer.sharedMaterial.SetColor("_Color", color);
                        }
                        renderer.sharedMaterial.color = color;
                    }
                    catch
                    {
                    }

                    try
                    {
                        if (renderer.sharedMaterial.HasProperty("_EmissionColor"))
                        {
                            renderer.sharedMaterial.SetColor("_EmissionColor", color * (active ? 4.4f : 2.4f));
                        }
                    }
                    catch
                    {
                    }
                }

                if (!marker.activeSelf)
                {
                    marker.SetActive(true);
                }
            }

            // Hides pooled markers past the visible count, so markers left over from an earlier
            // call with more snap points do not stay on screen.
            for (int i = visibleCount; i < _fourPointSelectionHoverSnapMarkers.Count; i++)
            {
                if (_fourPointSelectionHoverSnapMarkers[i] != null)
                {
                    _fourPointSelectionHoverSnapMarkers[i].SetActive(false);
                }
            }
        }

        /// <summary>
        /// Grows the pool until it holds index and names each new marker by its position. With 3
        /// markers and index 5, markers 3, 4 and 5 are created in that order. An existing entry is
        /// returned as it is, even one Unity has destroyed, which is why the caller checks for
        /// null.
        /// </summary>
        private GameObject EnsureFourPointSelectionHoverSnapMarker(int index)
        {
            while (_fourPointSelectionHoverSnapMarkers.Count <= index)
            {
                GameObject marker = CreateFourPointSelectionMarker(
                    "Axiom_4PointSelection_ObjectCorner_" + _fourPointSelectionHoverSnapMarkers.Count,
                    new Color(1f, 0.36f, 0.02f, 0.95f),
                    true);
                _fourPointSelectionHoverSnapMarkers.Add(marker);
            }

            return _fourPointSelectionHoverSnapMarkers[index];
        }

        /// <summary>
        /// The colour comes from the current marker count, so the n-th placed marker gets hue n ×
        /// 0.137. Markers must be added in the same order as _fourPointSelectionPoints, because
        /// RefreshFourPointSelectionPlacedMarkerScales pairs the two lists by index. A marker is
        /// added to the list only when creation returns an object.
        /// </summary>
        private void AddFourPointSelectionPlacedMarker(Vector3 point, Camera camera)
        {
            Color color = GetFourPointSelectionPlacedColor(_fourPointSelectionPlacedMarkers.Count);
            GameObject marker = CreateFourPointSelectionMarker(
                "Axiom_4PointSelection_SetPoint_" + _fourPointSelectionPlacedMarkers.Count,
                color,
                false);
            if (marker == null)
            {
                return;
            }

            marker.transform.position = point;
            marker.transform.localScale = Vector3.one * GetFourPointSelectionMarkerScale(point, camera, false);
            _fourPointSelectionPlacedMarkers.Add(marker);
        }

        /// <summary>
        /// Steps the hue by 0.137 of the colour wheel per index and wraps it with Mathf.Repeat, so
        /// neighbouring points differ clearly. Index 0 gives hue 0, index 3 gives 0.411, and index
        /// 8 gives 1.096, which wraps to 0.096. Saturation 0.82 and value 1 keep every colour
        /// bright.
        /// </summary>
        private static Color GetFourPointSelectionPlacedColor(int index)
        {
            float hue = Mathf.Repeat(index * 0.137f, 1f);
            return Color.HSVToRGB(hue, 0.82f, 1f);
        }

        /// <summary>
        /// Builds a sphere marker with its collider disabled, so physics raycasts, including the
        /// selection rays in this class, pass through markers. Shaders are looked up in a fixed
        /// order and the first one found is used. When none is found, the primitive keeps its
        /// default material and none of the colour or depth settings apply. preview raises the
        /// emission multiplier from 3.2 to 4.8.
        /// </summary>
        private GameObject CreateFourPointSelectionMarker(string name, Color color, bool preview)
        {
            GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            marker.name = name;

            Collider collider = marker.GetComponent<Collider>();
            if (collider != null)
            {
                collider.enabled = false;
            }

            Renderer renderer = marker.GetComponent<Renderer>();
            if (renderer != null)
            {
                Material material = null;
                Shader shader = Shader.Find("Hidden/Internal-Colored");
                if (shader == null)
                {
                    shader = Shader.Find("Unlit/Color");
                }
                if (shader == null)
                {
                    shader = Shader.Find("Sprites/Default");
                }
                if (shader == null)
                {
                    shader = Shader.Find("Standard");
                }

                if (shader != null)
                {
                    material = new Material(shader);
                    material.name = name + "_Material";

                    try
                    {
                        if (material.HasProperty("_Color"))
                        {
                            material.SetColor("_Color", color);
                        }
                        material.color = color;
                    }
                    catch
                    {
                    }

                    try
                    {
                        if (material.HasProperty("_EmissionColor"))
                        {
                            // The _EMISSION keyword is enabled together with the emission colour,
                            // for shaders that only use emission when that keyword is on.
                            material.EnableKeyword("_EMISSION");
                            material.SetColor("_EmissionColor", color * (preview ? 4.8f : 3.2f));
                        }
                    }
                    catch
                    {
                    }

                    ConfigureFourPointMarkerMaterialAlwaysVisible(material);
                }

                if (material != null)
                {
                    renderer.sharedMaterial = material;
                }

                // The shadow settings and a sortingOrder of 32000 stop the marker from casting or
                // receiving shadows and place it late among sorted renderers. Each setter has its
                // own try block, so one failure does not skip the rest.
                try
                {
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                }
                catch
                {
                }

                try
                {
                    renderer.receiveShadows = false;
                }
                catch
                {
                }

                try
                {
                    renderer.sortingOrder = 32000;
                }
                catch
                {
                }
            }

            return marker;
        }

        /// <summary>
        /// Sets the material up to draw over the scene. Queue 5000 draws it after ordinary
        /// geometry, ZTest Always ignores the depth buffer so markers show through walls, ZWrite 0
        /// stops it from hiding later draws, and culling off draws both faces. The named properties
        /// only change rendering for shaders that read them. A null material is ignored.
        /// </summary>
        private static void ConfigureFourPointMarkerMaterialAlwaysVisible(Material material)
        {
            if (material == null)
            {
                return;
            }

            try
            {
                material.renderQueue = 5000;
            }
            catch
            {
            }

            try
            {
                material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            }
            catch
            {
            }

            try
            {
                material.SetInt("_ZWrite", 0);
            }
            catch
            {
            }

            try
            {
                material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            }
            catch
            {
            }

            try
            {
                material.SetFloat("_Mode", 3f);
            }
            catch
            {
            }

            try
            {
                material.EnableKeyword("_ALPHABLEND_ON");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Pairs placed marker i with _fourPointSelectionPoints[i] and stops at the end of the
        /// shorter list, so lists of different lengths do not throw. Each call moves the marker to
        /// its point, rescales it for the current camera distance and reactivates it if it was
        /// hidden.
        /// </summary>
        private void RefreshFourPointSelectionPlacedMarkerScales(Camera camera)
        {
            if (camera == null)
            {
                return;
            }

            for (int i = 0; i < _fourPointSelectionPlacedMarkers.Count && i < _fourPointSelectionPoints.Count; i++)
            {
                GameObject marker = _fourPointSelectionPlacedMarkers[i];
                if (marker == null)
                {
                    continue;
                }

                Vector3 point = _fourPointSelectionPoints[i];
                marker.transform.position = point;
                marker.transform.localScale = Vector3.one * GetFourPointSelectionMarkerScale(point, camera, false);
                if (!marker.activeSelf)
                {
                    marker.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Scales with camera distance so markers keep a similar screen size, within clamps.
        /// Preview: distance 10 gives 0.125, 40 gives 0.5 clamped to 0.26, and 4 gives 0.05 raised
        /// to 0.11. Placed: 10 gives 0.095, and 5 gives 0.0475 raised to 0.09. Without a camera the
        /// fixed value 0.18 or 0.14 is returned.
        /// </summary>
        private static float GetFourPointSelectionMarkerScale(Vector3 point, Camera camera, bool preview)
        {
            if (camera == null)
            {
                return preview ? 0.18f : 0.14f;
            }

            float distance = Vector3.Distance(camera.transform.position, point);
            if (preview)
            {
                return Mathf.Clamp(distance * 0.0125f, 0.11f, 0.26f);
            }

            return Mathf.Clamp(distance * 0.0095f, 0.09f, 0.18f);
        }

        /// <summary>
        /// Keeps a target when, on all three axes, its centre lies inside the selection box with a
        /// 0.012 margin. On an axis where the box is at most 0.08 thick, the target only has to
        /// reach within 0.08 of the box's middle on that axis. Its margins are tighter than those
        /// of IsTargetInsideSelectionVolume.
        /// </summary>
        private static bool IsFourPointTargetInsideSelectionBounds(Bounds selectionBounds, Bounds targetBounds)
        {
            Vector3 selectionMin = selectionBounds.min;
            Vector3 selectionMax = selectionBounds.max;
            Vector3 selectionSize = selectionBounds.size;
            Vector3 targetCenter = targetBounds.center;
            const float edgeEpsilon = 0.012f;
            float flatAxisTolerance = 0.08f;

            return IsFourPointAxisInside(selectionMin.x, selectionMax.x, selectionSize.x, targetCenter.x, targetBounds.min.x, targetBounds.max.x, flatAxisTolerance, edgeEpsilon) &&
                   IsFourPointAxisInside(selectionMin.y, selectionMax.y, selectionSize.y, targetCenter.y, targetBounds.min.y, targetBounds.max.y, flatAxisTolerance, edgeEpsilon) &&
                   IsFourPointAxisInside(selectionMin.z, selectionMax.z, selectionSize.z, targetCenter.z, targetBounds.min.z, targetBounds.max.z, flatAxisTolerance, edgeEpsilon);
        }

        /// <summary>
        /// Example for an axis from 0 to 4: a centre of 2 passes, while 3.995 fails because the
        /// centre must stay below 3.988. For a flat axis from 1 to 1.05, the middle is 1.025, and a
        /// target passes when it starts below 1.105 and ends above 0.945.
        /// </summary>
        private static bool IsFourPointAxisInside(float min, float max, float size, float center, float targetMin, float targetMax, float flatAxisTolerance, float edgeEpsilon)
        {
            if (size <= flatAxisTolerance)
            {
                float axisCenter = (min + max) * 0.5f;
                return targetMin <= axisCenter + flatAxisTolerance && targetMax >= axisCenter - flatAxisTolerance;
            }

            return center > min + edgeEpsilon && center < max - edgeEpsilon;
        }

        /// <summary>
        /// Needs at least PolygonSelectionPointMinimum placed points; with fewer it returns and
        /// leaves the selection unchanged. Otherwise the old selection is dropped before any
        /// candidate is added, so the region replaces the selection instead of extending it.
        /// </summary>
        private void SelectTargetsInsidePolygonRegion()
        {
            if (_fourPointSelectionPoints.Count < PolygonSelectionPointMinimum)
            {
                return;
            }

            Bounds selectionBounds = BuildPolygonSelectionBounds(_fourPointSelectionPoints);
            _fourPointSelectionBuffer.Clear();
            CollectTargetsInPolygonBounds(selectionBounds, _fourPointSelectionPoints, _fourPointSelectionBuffer);

            // Clears the visuals and every selection record together, so no highlight or refresh
            // time is left behind for an object that is no longer selected.
            ClearSelectionVisuals(false);
            _selectedTargets.Clear();
            _selectionHighlightRefreshedAt.Clear();
            _selectedTarget = default(HoverTarget);
            _selectedObject = null;

            int added = 0;
            // added counts only candidates that made _selectedTargets grow, so a candidate that
            // AddSelection does not add is not counted; the anchor loop below uses the same count.
            for (int i = 0; i < _fourPointSelectionBuffer.Count; i++)
            {
                HoverTarget candidate = _fourPointSelectionBuffer[i];
                if (!candidate.IsValid || !IsSelectableTarget(candidate))
                {
                    continue;
                }

                int before = _selectedTargets.Count;
                AddSelection(candidate);
                if (_selectedTargets.Count > before)
                {
                    added++;
                }
            }

            // Anchor targets are added after the region's candidates, so they end up selected even
            // when their bounds fail the region test.
            for (int i = 0; i < _fourPointSelectionAnchorTargets.Count; i++)
            {
                HoverTarget candidate = _fourPointSelectionAnchorTargets[i];
                if (!candidate.IsValid || !IsSelectableTarget(candidate))
                {
                    continue;
                }

                int before = _selectedTargets.Count;
                AddSelection(candidate);
                if (_selectedTargets.Count > before)
                {
                    added++;
                }
            }

            if (_selectedTargets.Count == 0)
            {
                SelectionGlow.ClearAll();
            }

            // The stored full-refresh signature, next full-refresh time and last refresh frame are
            // reset before RefreshSelection runs; -1 matches no frame count Unity reports.
            Vector3 selectionSize = selectionBounds.size;
            _lastSelectionFullRefreshSignature = 0;
            _nextSelectionFullRefreshTime = 0f;
            _lastSelectionRefreshFrame = -1;

            // Applies the game's piece highlight to the new selection before logging and
            // refreshing.
            ApplyBulkSelectionVanillaHighlightsImmediate();

            // Logs the box size, the number newly added, the number of candidates and the total
            // selected.
            LogClick("Punkt-Selektion: 3D-Box " + FormatVectorShort(selectionSize) + " | " + added + " neu ausgewählt | Kandidaten: " + _fourPointSelectionBuffer.Count + " | Gesamt: " + _selectedTargets.Count + ".");
            RefreshSelection();
        }

        /// <summary>
        /// For each valid selected target, removes the glow and, when the target has a WearNTear,
        /// calls its Highlight after PrepareSupportIfNeeded. Targets without a WearNTear finish
        /// this pass with no glow. An exception from one target is caught, so the loop goes on with
        /// the rest.
        /// </summary>
        private void ApplyBulkSelectionVanillaHighlightsImmediate()
        {
            for (int i = 0; i < _selectedTargets.Count; i++)
            {
                HoverTarget target = _selectedTargets[i];
                if (!target.IsValid || target.GameObject == null)
                {
                    continue;
                }

                SelectionGlow.Remove(target.GameObject);

                if (target.WearNTear == null)
                {
                    continue;
                }

                try
                {
                    PrepareSupportIfNeeded(target.WearNTear);
                    target.WearNTear.Highlight();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Needs at least one point, because points[0] is read without a check;
        /// SelectTargetsInsidePolygonRegion only calls it with four or more. The result is the
        /// axis-aligned box around every point, grown by 0.08 on each side.
        /// </summary>
        private static Bounds BuildPolygonSelectionBounds(List<Vector3> points)
        {
            Vector3 min = points[0];
            Vector3 max = points[0];
            for (int i = 1; i < points.Count; i++)
            {
                Vector3 point = points[i];
                min = Vector3.Min(min, point);
                max = Vector3.Max(max, point);
            }

            min -= new Vector3(0.08f, 0.08f, 0.08f);
            max += new Vector3(0.08f, 0.08f, 0.08f);
            Vector3 size = max - min;
            // If the grown box is still thinner than 0.12 on an axis, for example when every
            // corner point lies on one floor plane, that axis is rebuilt as
            // ±0.06 around its centre. Pieces lying on that plane can then
            // still overlap the box.
            if (size.x < 0.12f)
            {
                float center = (min.x + max.x) * 0.5f;
                min.x = center - 0.06f;
                max.x = center + 0.06f;
            }
            if (size.y < 0.12f)
            {
                float center = (min.y + max.y) * 0.5f;
                min.y = center - 0.06f;
                max.y = center + 0.06f;
            }
            if (size.z < 0.12f)
            {
                float center = (min.z + max.z) * 0.5f;
                min.z = center - 0.06f;
                max.z = center + 0.06f;
            }

            // Example: the corner points (0,0,0), (4,0,0), (4,0,3) and (0,0,3) give min
            // (-0.08,-0.08,-0.08) and max (4.08,0.08,3.08), which is a box centred at (2,0,1.5)
            // with size (4.16,0.16,3.16).
            return new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>
        /// Requires all three axes to pass and returns at the first one that fails, so later axes
        /// are not computed. The 0.06 margin and the 0.14 flat-axis limit are looser than those in
        /// IsFourPointTargetInsideSelectionBounds.
        /// </summary>
        private static bool IsTargetInsideSelectionVolume(Bounds volume, Bounds targetBounds)
        {
            float edgeEpsilon = 0.06f;
            const float flatAxisTolerance = 0.14f;

            Vector3 volumeSize = volume.size;
            bool insideX = IsTargetInsideSelectionAxis(volume.min.x, volume.max.x, volumeSize.x, targetBounds.min.x, targetBounds.max.x, targetBounds.center.x, flatAxisTolerance, edgeEpsilon);
            if (!insideX)
            {
                return false;
            }

            bool insideY = IsTargetInsideSelectionAxis(volume.min.y, volume.max.y, volumeSize.y, targetBounds.min.y, targetBounds.max.y, targetBounds.center.y, flatAxisTolerance, edgeEpsilon);
            if (!insideY)
            {
                return false;
            }

            bool insideZ = IsTargetInsideSelectionAxis(volume.min.z, volume.max.z, volumeSize.z, targetBounds.min.z, targetBounds.max.z, targetBounds.center.z, flatAxisTolerance, edgeEpsilon);

            return insideX && insideY && insideZ;
        }

        /// <summary>
        /// Decides one axis. A volume at most 0.14 thick accepts any target within 0.14 of its
        /// middle. Otherwise, a target lying wholly outside by more than 0.06 is rejected, one
        /// lying wholly inside with 0.06 slack is accepted, and one that partly overlaps is kept
        /// only when its centre is more than 0.06 inside. Example with a volume from -0.08 to 0.08:
        /// a floor from -0.1 to 0.1 fits within -0.14 to 0.14 and passes. A wall from 0 to 3
        /// overlaps, but its centre of 1.5 is not below 0.02, so it fails.
        /// </summary>
        private static bool IsTargetInsideSelectionAxis(float volMin, float volMax, float volSize, float targetMin, float targetMax, float targetCenter, float flatAxisTolerance, float edgeEpsilon)
        {
            if (volSize <= flatAxisTolerance)
            {
                float axisCenter = (volMin + volMax) * 0.5f;
                return targetMin <= axisCenter + flatAxisTolerance && targetMax >= axisCenter - flatAxisTolerance;
            }

            if (targetMax < volMin - edgeEpsilon || targetMin > volMax + edgeEpsilon)
            {
                return false;
            }

            if (targetMin >= volMin - edgeEpsilon && targetMax <= volMax + edgeEpsilon)
            {
                return true;
            }

            return targetCenter > volMin + edgeEpsilon && targetCenter < volMax - edgeEpsilon;
        }

        /// <summary>
        /// Gathers candidates in two passes into results: player build pieces from a scene scan,
        /// then objects reached through the renderer fallback cache. Both passes use the same
        /// volume test and AddUniqueDragTarget. If the cache is empty, the pieces from the first
        /// pass are still returned.
        /// </summary>
        private void CollectTargetsInPolygonBounds(Bounds selectionBounds, List<Vector3> polygonPoints, List<HoverTarget> results)
        {
            if (results == null || polygonPoints == null)
            {
                return;
            }

            // The scratch maps are cleared on every call, so resolved targets are cached within
            // one collection pass only and never refer to objects from an earlier pass.
            results.Clear();
            _dragCollectTargetScratch.Clear();
            _resolveTargetCacheScratch.Clear();
            CollectBuildPiecesInsideSelectionVolume(selectionBounds, results);

            RefreshRendererFallbackCache();
            if (_rendererFallbackCache == null || _rendererFallbackCache.Length == 0)
            {
                return;
            }

            for (int i = 0; i < _rendererFallbackCache.Length; i++)
            {
                Renderer renderer = _rendererFallbackCache[i];
                if (!IsUsableRendererFallbackCandidate(renderer))
                {
                    continue;
                }

                // A renderer GameObject met again in this pass reuses its resolved target instead
                // of resolving it again.
                int rendererId = renderer.gameObject.GetInstanceID();
                HoverTarget candidate;
                if (!_dragCollectTargetScratch.TryGetValue(rendererId, out candidate))
                {
                    candidate = ResolveTargetFromTransformCached(renderer.transform);
                    _dragCollectTargetScratch[rendererId] = candidate;
                }

                if (!candidate.IsValid || !IsSelectableTarget(candidate))
                {
                    continue;
                }

                Bounds bounds;
                if (!TryGetObjectBounds(candidate.GameObject, out bounds))
                {
                    continue;
                }

                if (!IsTargetInsideSelectionVolume(selectionBounds, bounds))
                {
                    continue;
                }

                AddUniqueDragTarget(results, candidate);
            }
        }

        /// <summary>
        /// Scans every Piece in the scene with FindObjectsOfType, which by default returns active
        /// objects only. It keeps player build pieces that are not soft-deleted, have bounds and
        /// pass IsTargetInsideSelectionVolume. If the scan throws, nothing is added. The cost grows
        /// with the number of pieces in the scene on every call.
        /// </summary>
        private void CollectBuildPiecesInsideSelectionVolume(Bounds selectionBounds, List<HoverTarget> results)
        {
            if (results == null)
            {
                return;
            }

            Piece[] pieces;
            try
            {
                pieces = UnityEngine.Object.FindObjectsOfType<Piece>();
            }
            catch
            {
                return;
            }

            if (pieces == null || pieces.Length == 0)
            {
                return;
            }

            for (int i = 0; i < pieces.Length; i++)
            {
                Piece piece = pieces[i];
                if (piece == null || !IsPlayerBuildPiece(piece))
                {
                    continue;
                }

                GameObject pieceObject = piece.gameObject;
                if (pieceObject == null || IsSoftDeletedObject(pieceObject))
                {
                    continue;
                }

                Bounds bounds;
                if (!TryGetObjectBounds(pieceObject, out bounds))
                {
                    continue;
                }

                if (!IsTargetInsideSelectionVolume(selectionBounds, bounds))
                {
                    continue;
                }

                WearNTear wnt = piece.GetComponent<WearNTear>();
                HoverTarget target = new HoverTarget(pieceObject, piece, wnt);
                if (!IsSelectableTarget(target))
                {
                    continue;
                }

                AddUniqueDragTarget(results, target);
            }
        }

        /// <summary>
        /// Runs the polygon selection as it is, so a four-point region is handled as a polygon of
        /// the placed points.
        /// </summary>
        private void SelectTargetsInsideFourPointRegion()
        {
            SelectTargetsInsidePolygonRegion();
        }

        /// <summary>
        /// Collects with the current placed points, whatever selectionBounds is passed.
        /// </summary>
        private void CollectTargetsInWorldBounds(Bounds selectionBounds, List<HoverTarget> results)
        {
            CollectTargetsInPolygonBounds(selectionBounds, _fourPointSelectionPoints, results);
        }

        /// <summary>
        /// Chooses one target to highlight. While the snap freeze holds a hover object, the target
        /// resolved from that object takes precedence over the one under the mouse. If the choice
        /// equals the current highlight, the highlight is applied again and kept. Otherwise the old
        /// highlight is cleared first, so _fourPointSelectionHighlightTarget holds at most one
        /// target.
        /// </summary>
        private void RefreshFourPointSelectionHighlight(HoverTarget targetUnderMouse)
        {
            HoverTarget desired = default(HoverTarget);
            if (_fourPointSelectionSnapFreezeActive && _fourPointSelectionHoverObject != null)
            {
                desired = ResolveTargetFromTransform(_fourPointSelectionHoverObject.transform);
            }
            else if (targetUnderMouse.IsValid && targetUnderMouse.GameObject != null && IsSelectableTarget(targetUnderMouse))
            {
                desired = targetUnderMouse;
            }

            if (_fourPointSelectionHighlightTarget.IsValid && desired.IsValid && _fourPointSelectionHighlightTarget.Equals(desired))
            {
                ApplyFourPointSelectionHighlight(desired);
                return;
            }

            ClearFourPointSelectionHighlight();

            // desired is checked again here because a target resolved from the frozen hover object
            // has not yet passed the validity and selectability checks.
            if (!desired.IsValid || desired.GameObject == null || !IsSelectableTarget(desired))
            {
                return;
            }

            _fourPointSelectionHighlightTarget = desired;
            ApplyFourPointSelectionHighlight(desired);
        }

        /// <summary>
        /// Leaves the highlight on a target that is selected, so clearing the hover highlight does
        /// not hide the selection; the stored target is reset either way.
        /// </summary>
        private void ClearFourPointSelectionHighlight()
        {
            if (!_fourPointSelectionHighlightTarget.IsValid)
            {
                return;
            }

            if (!IsSelected(_fourPointSelectionHighlightTarget))
            {
                RemoveHighlight(_fourPointSelectionHighlightTarget);
            }

            _fourPointSelectionHighlightTarget = default(HoverTarget);
        }

        /// <summary>
        /// Pieces with a WearNTear use the game's own Highlight after any glow is removed. Other
        /// objects get a SelectionGlow with a faint orange lifted colour of alpha 0.12 and emission
        /// components above 1 for a strong glow.
        /// </summary>
        private void ApplyFourPointSelectionHighlight(HoverTarget target)
        {
            if (!target.IsValid || target.GameObject == null)
            {
                return;
            }

            if (target.WearNTear != null)
            {
                SelectionGlow.Remove(target.GameObject);
                try
                {
                    PrepareSupportIfNeeded(target.WearNTear);
                    target.WearNTear.Highlight();
                }
                catch
                {
                }
                return;
            }

            Color liftedColor = new Color(1f, 0.46f, 0.04f, 0.12f);
            Color emission = new Color(2.9f, 1.25f, 0.12f, 1f);
            SelectionGlow.Apply(target.GameObject, liftedColor, emission);
        }

        /// <summary>
        /// Formats each component with up to two decimals and no trailing zeros, using the current
        /// culture; (4.16, 0.16, 3.0) becomes "4.16, 0.16, 3".
        /// </summary>
        private static string FormatVectorShort(Vector3 value)
        {
            return value.x.ToString("0.##") + ", " + value.y.ToString("0.##") + ", " + value.z.ToString("0.##");
        }

        /// <summary>
        /// Selects what the drag rectangle covers. Without a camera, a plain drag clears the
        /// selection and an additive one keeps it. A rectangle smaller than DragSelectStartPixels
        /// on either side returns without changing the selection. A plain drag replaces the
        /// selection and sets the axis anchor from _pendingSelectionAxisAnchorTarget when that
        /// target is selectable, clearing the anchor otherwise; an additive drag keeps both the
        /// selection and the anchor.
        /// </summary>
        private void SelectTargetsInScreenRectangle(Camera camera, Vector3 startMouse, Vector3 endMouse, bool additiveSelection)
        {
            if (camera == null)
            {
                if (!additiveSelection)
                {
                    ClearSelection();
                }
                return;
            }

            Rect selectionRect = MakeScreenRect(startMouse, endMouse);
            if (selectionRect.width < DragSelectStartPixels || selectionRect.height < DragSelectStartPixels)
            {
                return;
            }

            _dragSelectionBuffer.Clear();
            // _dragSelectionBuffer is shared with UpdateDragSelectionPreview, so it is refilled
            // here for the final grid before it is read.
            CollectTargetsInScreenRectangle(camera, selectionRect, _dragSelectionBuffer, _dragSelectionThroughDepth);

            if (!additiveSelection)
            {
                ClearSelectionVisuals(false);
                _selectedTargets.Clear();
                _selectionHighlightRefreshedAt.Clear();
                _selectedTarget = default(HoverTarget);
                _selectedObject = null;

                if (_pendingSelectionAxisAnchorTarget.IsValid && IsSelectableTarget(_pendingSelectionAxisAnchorTarget))
                {
                    CaptureSelectionAxisAnchorFromTarget(_pendingSelectionAxisAnchorTarget);
                }
                else
                {
                    ClearSelectionAxisAnchor();
                }
            }

            // Instance IDs of the selected GameObjects allow a constant-time check per candidate.
            // Add returning false means the GameObject is already selected or was taken earlier in
            // this loop. For a plain drag the set starts empty, so only repeats within the buffer
            // are skipped.
            HashSet<int> existingIds = new HashSet<int>(_selectedTargets.Count + _dragSelectionBuffer.Count);
            for (int i = 0; i < _selectedTargets.Count; i++)
            {
                GameObject go = _selectedTargets[i].GameObject;
                if (go != null)
                {
                    existingIds.Add(go.GetInstanceID());
                }
            }

            int added = 0;
            int skippedAlreadySelected = 0;
            for (int i = 0; i < _dragSelectionBuffer.Count; i++)
            {
                HoverTarget candidate = _dragSelectionBuffer[i];
                if (!candidate.IsValid || !IsSelectableTarget(candidate))
                {
                    continue;
                }

                GameObject candidateObject = candidate.GameObject;
                if (candidateObject == null)
                {
                    continue;
                }

                // Both modes skip an object that is already present; only the additive mode counts
                // those skips for the log.
                bool alreadySelected = !existingIds.Add(candidateObject.GetInstanceID());
                if (additiveSelection)
                {
                    if (alreadySelected)
                    {
                        skippedAlreadySelected++;
                        continue;
                    }
                }
                else if (alreadySelected)
                {
                    continue;
                }

                int before = _selectedTargets.Count;
                AddSelection(candidate, false);
                if (_selectedTargets.Count > before)
                {
                    added++;
                }
            }

            // With nothing selected, every glow is cleared, including any left by earlier passes.
            if (_selectedTargets.Count == 0)
            {
                SelectionGlow.ClearAll();
            }

            // The preview highlights are removed before the final refresh, so targets that were
            // only previewed and not selected lose their highlight.
            ClearDragPreviewVisuals();
            string method = _dragSelectionThroughDepth ? "Drag select through-depth: " : "Drag select visible-surface: ";
            if (additiveSelection)
            {
                LogClick(method + "Alt-add added " + added + ", kept " + skippedAlreadySelected + " already-selected object(s). Selection count: " + _selectedTargets.Count + ".");
            }
            else
            {
                LogClick(method + "selected " + added + " object(s). Selection count: " + _selectedTargets.Count + ".");
            }
            RefreshSelection();
        }

        /// <summary>
        /// Orders the corners so a drag in any direction gives a positive size: start (200,50) and
        /// end (100,150) give a rectangle from (100,50) with width and height 100.
        /// </summary>
        private static Rect MakeScreenRect(Vector3 a, Vector3 b)
        {
            float xMin = Mathf.Min(a.x, b.x);
            float xMax = Mathf.Max(a.x, b.x);
            float yMin = Mathf.Min(a.y, b.y);
            float yMax = Mathf.Max(a.y, b.y);
            return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }

        /// <summary>
        /// Uses the sampling settings for the final selection; the preview calls the longer
        /// overload with its own coarser constants.
        /// </summary>
        private void CollectTargetsInScreenRectangle(Camera camera, Rect screenRect, List<HoverTarget> results, bool throughDepth)
        {
            CollectTargetsInScreenRectangle(camera, screenRect, results, throughDepth, DragSelectSampleStepPixels, DragSelectMaxColumns, DragSelectMaxRows);
        }

        /// <summary>
        /// Casts one selection ray through each point of a grid laid over the rectangle, edges
        /// included, about stepPixels apart and capped at maxColumns x maxRows. On the visible
        /// surface a ray takes only the target a click there would take; through depth it takes
        /// every target along it, nearest first.
        /// </summary>
        private void CollectTargetsInScreenRectangle(Camera camera, Rect screenRect, List<HoverTarget> results, bool throughDepth, float stepPixels, int maxColumns, int maxRows)
        {
            if (results == null)
            {
                return;
            }

            results.Clear();
            if (camera == null)
            {
                return;
            }

            // Columns and rows are one more than the number of steps, so both edges are sampled.
            // They are never fewer than 2, which keeps rows - 1 and columns - 1 above zero in the
            // Lerp divisions. Example: a rectangle 100 pixels wide with a step of 10 gives 11
            // columns at xMin, xMin + 10 and so on up to xMax, unless maxColumns is lower. A
            // zero-width rectangle still gives 2 columns at the same x.
            int columns = Mathf.Clamp(Mathf.CeilToInt(screenRect.width / stepPixels) + 1, 2, maxColumns);
            int rows = Mathf.Clamp(Mathf.CeilToInt(screenRect.height / stepPixels) + 1, 2, maxRows);
            for (int row = 0; row < rows; row++)
            {
                float y = Mathf.Lerp(screenRect.yMin, screenRect.yMax, row / (float)(rows - 1));
                for (int column = 0; column < columns; column++)
                {
                    float x = Mathf.Lerp(screenRect.xMin, screenRect.xMax, column / (float)(columns - 1));
                    // The hit count refers to entries in _hits, which each ray overwrites, so all
                    // hits of one ray are read before the next ray is cast.
                    int hitCount = RaycastNonAllocGrowing(camera.ScreenPointToRay(new Vector3(x, y, 0f)));
                    if (hitCount <= 0)
                    {
                        continue;
                    }

                    if (!throughDepth)
                    {
                        HoverTarget nearest;
                        if (PickClosestTarget(_hits, hitCount, out nearest, false) && IsSelectableTarget(nearest))
                        {
                            AddUniqueDragTarget(results, nearest);
                        }

                        continue;
                    }

                    // Sorts an index array and leaves _hits itself unchanged; hits past the length
                    // of _hitOrder are left out of the through-depth pass.
                    int ordered = Mathf.Min(hitCount, _hitOrder.Length);
                    for (int i = 0; i < ordered; i++)
                    {
                        _hitOrder[i] = i;
                    }

                    System.Array.Sort(_hitOrder, 0, ordered, _hitDistanceComparer.With(_hits));
                    for (int i = 0; i < ordered; i++)
                    {
                        Collider hitCollider = _hits[_hitOrder[i]].collider;
                        // Trigger colliders, soft-deleted objects and move-gizmo objects are
                        // skipped, and the later hits on the same ray are still checked.
                        if (hitCollider == null || hitCollider.isTrigger || IsSoftDeletedObject(hitCollider.gameObject) || IsMoveGizmoObject(hitCollider.gameObject))
                        {
                            continue;
                        }

                        HoverTarget candidate = GetCachedTargetFromCollider(hitCollider);
                        if (!IsHighlightableCandidate(candidate) || !IsSelectableTarget(candidate) || ShouldRaycastIgnorePlacementBlocker(candidate, false))
                        {
                            continue;
                        }

                        AddUniqueDragTarget(results, candidate);
                    }
                }
            }
        }

        /// <summary>
        /// Ignores invalid targets and ones equal to an entry already in the list. Contains walks
        /// the whole list, so adding n targets costs on the order of n² comparisons.
        /// </summary>
        private static void AddUniqueDragTarget(List<HoverTarget> targets, HoverTarget target)
        {
            if (targets == null || !target.IsValid || targets.Contains(target))
            {
                return;
            }

            targets.Add(target);
        }

        /// <summary>
        /// Highlights what the drag rectangle would select, on a coarser grid than the final
        /// selection and at most every DragPreviewRefreshSeconds. Targets that left the rectangle
        /// lose the preview highlight unless they are selected.
        /// </summary>
        private void UpdateDragSelectionPreview(Camera camera, Vector3 startMouse, Vector3 currentMouse)
        {
            // Runs at most once per DragPreviewRefreshSeconds. It is timed with Time.unscaledTime,
            // so the throttle keeps working when the time scale is zero.
            if (camera == null || Time.unscaledTime < _nextDragPreviewTime)
            {
                return;
            }

            _nextDragPreviewTime = Time.unscaledTime + DragPreviewRefreshSeconds;
            _dragSelectionBuffer.Clear();
            CollectTargetsInScreenRectangle(camera, MakeScreenRect(startMouse, currentMouse), _dragSelectionBuffer, _dragSelectionThroughDepth, DragPreviewSampleStepPixels, DragPreviewMaxColumns, DragPreviewMaxRows);

            // Walks backwards because entries are removed with RemoveAt inside the loop. A target
            // still in the rectangle keeps its highlight. One that left loses its highlight and
            // refresh time unless it is selected, and it is dropped from the preview list in both
            // cases.
            for (int i = _dragPreviewTargets.Count - 1; i >= 0; i--)
            {
                HoverTarget previewed = _dragPreviewTargets[i];
                if (_dragSelectionBuffer.Contains(previewed))
                {
                    continue;
                }

                if (previewed.IsValid && !IsSelected(previewed))
                {
                    RemoveHighlight(previewed);
                    _selectionHighlightRefreshedAt.Remove(previewed.GameObject.GetInstanceID());
                }

                _dragPreviewTargets.RemoveAt(i);
            }

            // Adds new targets until DragPreviewGlowMaxTargets are previewed, so a large rectangle
            // highlights only the first targets found. Selected targets are listed without being
            // highlighted a second time.
            for (int i = 0; i < _dragSelectionBuffer.Count && _dragPreviewTargets.Count < DragPreviewGlowMaxTargets; i++)
            {
                HoverTarget candidate = _dragSelectionBuffer[i];
                if (_dragPreviewTargets.Contains(candidate))
                {
                    continue;
                }

                if (!IsSelected(candidate))
                {
                    ApplyHighlight(candidate);
                }

                _dragPreviewTargets.Add(candidate);
            }
        }

        /// <summary>
        /// Takes the preview highlight off every previewed target that is not selected. Cheap when
        /// nothing is previewed, since callers run it every frame while selection is blocked.
        /// </summary>
        private void ClearDragPreviewVisuals()
        {
            if (_dragPreviewTargets.Count == 0)
            {
                return;
            }

            for (int i = 0; i < _dragPreviewTargets.Count; i++)
            {
                HoverTarget previewed = _dragPreviewTargets[i];
                if (!previewed.IsValid || IsSelected(previewed))
                {
                    continue;
                }

                RemoveHighlight(previewed);
                _selectionHighlightRefreshedAt.Remove(previewed.GameObject.GetInstanceID());
            }

            // The list is emptied including its selected entries, whose highlight stays in place.
            _dragPreviewTargets.Clear();
        }
    }
}
