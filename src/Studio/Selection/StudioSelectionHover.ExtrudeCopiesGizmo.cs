/*
 * Works out where extruded copies of the selected pieces go, and builds them either as visual-only
 * previews or as committed world objects. BuildExtrudeSourceStates records a snapshot of each
 * selected root's prefab, transform, local-bounds step size and snap-point offsets.
 * ComputeExtrudeCopyPosition then turns a grid index (ix, iy, iz) into a world position, using the
 * shared _extrudeDirectionCounts and the axis rotation, and refining the step from snap points
 * where it can. The rest of the code builds and lays out a six-arrow gizmo kept in
 * _extrudeGizmoRoot, which UpdateExtrudeGizmo repositions and rescales each time it is called so
 * it keeps a steady on-screen size.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using ValheimAxiom.Core;
using ValheimAxiom.UI;
using ValheimAxiom.UI.Studio;
using UnityEngine;

namespace ValheimAxiom.Studio.Selection {
    public sealed partial class StudioSelectionHover : EditorModule {
        /// <summary>
        /// Builds one bounding box in the root's local space from every visible mesh under go, so
        /// the step size follows the piece's own axes rather than a world-aligned box. It returns
        /// false only when no point at all could be added.
        /// </summary>
        private static bool TryGetExtrudeLocalBounds(GameObject go, out Bounds localBounds) {
            localBounds = new Bounds(Vector3.zero, Vector3.zero);
            if (go == null || go.transform == null) {
                return false;
            }
            // Set by the encapsulate helpers once a point has been added, and returned as the
            // result.
            bool encapsulated = false;
            Transform root = go.transform;
            try {
                MeshFilter[] meshFilters = go.GetComponentsInChildren<MeshFilter>(true);
                if (meshFilters != null) {
                    for (int i = 0; i < meshFilters.Length; i++) {
                        MeshFilter meshFilter = meshFilters[i];
                        // A MeshFilter with no Renderer still counts. One whose Renderer is
                        // disabled, or that belongs to the selection glow or the move gizmo, is
                        // skipped so helper visuals do not enlarge the box.
                        if (meshFilter == null || meshFilter.sharedMesh == null || meshFilter.transform == null) {
                            continue;
                        }
                        Renderer meshRenderer = meshFilter.GetComponent<Renderer>();
                        if (meshRenderer != null && (!meshRenderer.enabled || SelectionGlow.IsGlowObject(meshRenderer.gameObject) || IsMoveGizmoObject(meshRenderer.gameObject))) {
                            continue;
                        }
                        Bounds sharedMeshBounds = meshFilter.sharedMesh.bounds;
                        // The mesh bounds live in the mesh transform's space; the helper carries
                        // their corners into the root's space.
                        EncapsulateLocalBoundsCorners(root, meshFilter.transform, sharedMeshBounds, ref localBounds, ref encapsulated);
                    }
                }
            } catch {
            }
            try {
                SkinnedMeshRenderer[] renderers = go.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                if (renderers != null) {
                    for (int i = 0; i < renderers.Length; i++) {
                        SkinnedMeshRenderer renderer = renderers[i];
                        if (renderer == null || renderer.transform == null || !renderer.enabled || SelectionGlow.IsGlowObject(renderer.gameObject) || IsMoveGizmoObject(renderer.gameObject)) {
                            continue;
                        }
                        // SkinnedMeshRenderer.localBounds is used in place of a shared mesh's
                        // bounds, since a skinned mesh is sized through its renderer.
                        EncapsulateLocalBoundsCorners(root, renderer.transform, renderer.localBounds, ref localBounds, ref encapsulated);
                    }
                }
            } catch {
            }
            if (encapsulated) {
                return true;
            }
            // Fallback when no mesh contributed: the eight corners of the world bounding box are
            // pulled into local space, so a rotated root gets a looser box.
            if (TryGetObjectBounds(go, out Bounds worldBounds)) {
                Vector3 min = worldBounds.min;
                Vector3 max = worldBounds.max;
                for (int xIndex = 0; xIndex < 2; xIndex++) {
                    for (int yIndex = 0; yIndex < 2; yIndex++) {
                        for (int zIndex = 0; zIndex < 2; zIndex++) {
                            Vector3 worldCorner = new Vector3(
                                xIndex == 0 ? min.x : max.x,
                                yIndex == 0 ? min.y : max.y,
                                zIndex == 0 ? min.z : max.z);
                            EncapsulatePoint(root.InverseTransformPoint(worldCorner), ref localBounds, ref encapsulated);
                        }
                    }
                }
            }
            return encapsulated;
        }

        /// <summary>
        /// On failure stepSize stays at 2 units on each axis and the centre at the origin; on
        /// success both come from the local bounds.
        /// </summary>
        private static bool TryGetExtrudeObjectStepSize(GameObject go, out Vector3 stepSize, out Vector3 localBoundsCenter) {
            stepSize = Vector3.one * 2f;
            localBoundsCenter = Vector3.zero;
            if (!TryGetExtrudeLocalBounds(go, out Bounds localBounds)) {
                return false;
            }
            stepSize = SanitizeExtrudeStepVector(localBounds.size);
            localBoundsCenter = localBounds.center;
            return true;
        }

        /// <summary>
        /// Returns each snap point's offset from go's pivot in world orientation, or null when go
        /// is not a Piece, lookup throws, or fewer than two usable snap points exist, because a
        /// step needs at least one pair.
        /// </summary>
        private static Vector3[] GetExtrudeSnapPointOffsets(GameObject go) {
            if (go == null) {
                return null;
            }
            Piece piece = go.GetComponent<Piece>();
            if (piece == null) {
                return null;
            }
            List<Transform> snapPoints = new List<Transform>(16);
            try {
                piece.GetSnapPoints(snapPoints);
            } catch {
                return null;
            }
            if (snapPoints.Count < 2) {
                return null;
            }
            List<Vector3> offsets = new List<Vector3>(snapPoints.Count);
            for (int i = 0; i < snapPoints.Count; i++) {
                Transform snapPoint = snapPoints[i];
                if (snapPoint == null) {
                    continue;
                }
                // InverseTransformPoint removes the root's scale, so the next line scales it back
                // and applies the rotation to give a world-oriented offset.
                Vector3 localOffset = go.transform.InverseTransformPoint(snapPoint.position);
                Vector3 rotatedOffset = go.transform.rotation * Vector3.Scale(localOffset, go.transform.localScale);
                offsets.Add(rotatedOffset);
            }
            if (offsets.Count < 2) {
                return null;
            }
            return offsets.ToArray();
        }

        /// <summary>
        /// True for a tracked preview clone or for anything whose name starts with the gizmo root
        /// prefix, so neither can become an extrude source.
        /// </summary>
        private bool IsExtrudePreviewObject(GameObject go) {
            if (go == null) {
                return false;
            }
            for (int i = 0; i < _extrudePreviewObjects.Count; i++) {
                if (_extrudePreviewObjects[i] == go) {
                    return true;
                }
            }
            return go.name.StartsWith(ExtrudeGizmoRootName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Takes a snapshot of each selected piece before any copies are made, so placing copies
        /// cannot shift the data the positions are computed from.
        /// </summary>
        private List<ExtrudeSourceState> BuildExtrudeSourceStates() {
            List<ExtrudeSourceState> states = new List<ExtrudeSourceState>(_selectedTargets.Count);
            for (int i = 0; i < _selectedTargets.Count; i++) {
                GameObject sourceObject = _selectedTargets[i].GameObject;
                // Checked before and after ResolveDeletableRoot, because a plain child and the
                // root it resolves to may each be a helper object.
                if (sourceObject == null || SelectionGlow.IsGlowObject(sourceObject) || IsMoveGizmoObject(sourceObject)) {
                    continue;
                }
                sourceObject = ResolveDeletableRoot(sourceObject);
                if (sourceObject == null || SelectionGlow.IsGlowObject(sourceObject) || IsMoveGizmoObject(sourceObject) || IsExtrudePreviewObject(sourceObject)) {
                    continue;
                }
                string prefabName = ResolvePrefabNameForUndo(sourceObject);
                // A source with no prefab name cannot be spawned again later, so it is dropped.
                if (string.IsNullOrEmpty(prefabName)) {
                    continue;
                }
                // A piece with no measurable bounds still extrudes, using the same 2-unit default
                // as TryGetExtrudeObjectStepSize.
                if (!TryGetExtrudeObjectStepSize(sourceObject, out Vector3 stepSize, out Vector3 localBoundsCenter)) {
                    stepSize = Vector3.one * 2f;
                    localBoundsCenter = Vector3.zero;
                }
                states.Add(new ExtrudeSourceState {
                    PrefabName = prefabName,
                    DisplayName = sourceObject.name,
                    WorldPosition = sourceObject.transform.position,
                    StepSize = stepSize,
                    LocalBoundsCenter = localBoundsCenter,
                    Rotation = sourceObject.transform.rotation,
                    LocalScale = sourceObject.transform.localScale,
                    SnapPointOffsets = GetExtrudeSnapPointOffsets(sourceObject)
                });
            }
            return states;
        }

        /// <summary>
        /// True when any of the ExtrudeDirectionCount directions asks for at least one copy.
        /// </summary>
        private static bool HasAnyExtrudeDirectionEnabled() {
            for (int i = 0; i < ExtrudeDirectionCount; i++) {
                if (_extrudeDirectionCounts[i] > 0) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lower grid index on an axis: with three copies asked for in the negative direction it is
        /// -3, otherwise 0. Only the negative count is read.
        /// </summary>
        private static int GetExtrudeAxisMinIndex(ExtrudeDirection negative, ExtrudeDirection positive) {
            if (_extrudeDirectionCounts[(int)negative] > 0) {
                return -_extrudeDirectionCounts[(int)negative];
            }
            return 0;
        }

        /// <summary>
        /// Upper grid index on an axis: the positive direction's count, or 0. With the min index
        /// this gives the inclusive range of copy slots along the axis.
        /// </summary>
        private static int GetExtrudeAxisMaxIndex(ExtrudeDirection negative, ExtrudeDirection positive) {
            if (_extrudeDirectionCounts[(int)positive] > 0) {
                return _extrudeDirectionCounts[(int)positive];
            }
            return 0;
        }

        /// <summary>
        /// Looks for a pair of snap points whose difference, in the axis frame, lies along the
        /// chosen axis and direction, and returns that spacing as the step. Candidates that drift
        /// more than 0.15 units off the axis (0.0225 squared) are rejected. Example: offsets at x =
        /// 0, 2, 4 with nominal 4 toward +x give moves 2, 4 and 2; the move of 4 scores 0 and wins.
        /// </summary>
        private static bool TryGetSnapAxisStep(ExtrudeSourceState source, Quaternion axisRotation, int axis, int directionSign, float nominalStep, out float step) {
            step = 0f;
            if (source == null || source.SnapPointOffsets == null || source.SnapPointOffsets.Length < 2) {
                return false;
            }
            Quaternion inverseRotation = Quaternion.Inverse(axisRotation);
            float bestScore = float.MaxValue;
            float bestStep = 0f;
            for (int i = 0; i < source.SnapPointOffsets.Length; i++) {
                Vector3 pointOffset = inverseRotation * source.SnapPointOffsets[i];
                for (int j = 0; j < source.SnapPointOffsets.Length; j++) {
                    if (i == j) {
                        continue;
                    }
                    Vector3 candidateOffset = pointOffset - inverseRotation * source.SnapPointOffsets[j];
                    float moveAlongAxis = axis == 0 ? candidateOffset.x : (axis == 1 ? candidateOffset.y : candidateOffset.z);
                    // Pairs pointing the wrong way, or moving no more than the minimum step, are
                    // not candidates.
                    if (moveAlongAxis * directionSign <= ExtrudeMinimumStep) {
                        continue;
                    }
                    float orthogonalOffsetSqr = axis == 0
                        ? new Vector2(candidateOffset.y, candidateOffset.z).sqrMagnitude
                        : (axis == 1 ? new Vector2(candidateOffset.x, candidateOffset.z).sqrMagnitude : new Vector2(candidateOffset.x, candidateOffset.y).sqrMagnitude);
                    if (orthogonalOffsetSqr > 0.0225f) {
                        continue;
                    }
                    float nominalDelta = Mathf.Abs(moveAlongAxis - (directionSign * nominalStep));
                    // The ×100 weight on off-axis drift makes alignment matter more than closeness
                    // to the nominal bounds step.
                    float score = orthogonalOffsetSqr * 100f + nominalDelta;
                    if (score < bestScore) {
                        bestScore = score;
                        bestStep = Mathf.Abs(moveAlongAxis);
                    }
                }
            }
            if (bestStep <= ExtrudeMinimumStep) {
                return false;
            }
            step = bestStep;
            return true;
        }

        /// <summary>
        /// Roof variant of the snap search. It accepts sloped pairs whose off-axis part is up to
        /// 2.5 times the on-axis move, and returns the whole pair vector, so copies follow the roof
        /// pitch instead of a flat axis.
        /// </summary>
        private static bool TryGetRoofSnapAxisStep(ExtrudeSourceState source, Quaternion axisRotation, int axis, int directionSign, float nominalStep, out float step, out Vector3 axisStep) {
            step = 0f;
            axisStep = Vector3.zero;
            if (source == null || source.SnapPointOffsets == null || source.SnapPointOffsets.Length < 2) {
                return false;
            }
            Quaternion inverseRotation = Quaternion.Inverse(axisRotation);
            float bestScore = float.MaxValue;
            for (int i = 0; i < source.SnapPointOffsets.Length; i++) {
                for (int j = 0; j < source.SnapPointOffsets.Length; j++) {
                    if (i == j) {
                        continue;
                    }
                    Vector3 delta = inverseRotation * (source.SnapPointOffsets[i] - source.SnapPointOffsets[j]);
                    float moveAlongAxis = axis == 0 ? delta.x : (axis == 1 ? delta.y : delta.z);
                    if (moveAlongAxis * directionSign <= ExtrudeMinimumStep) {
                        continue;
                    }
                    float orthogonalOffset = axis == 0
                        ? Mathf.Sqrt(delta.y * delta.y + delta.z * delta.z)
                        : (axis == 1 ? Mathf.Sqrt(delta.x * delta.x + delta.z * delta.z) : Mathf.Sqrt(delta.x * delta.x + delta.y * delta.y));
                    if (orthogonalOffset > Mathf.Abs(moveAlongAxis) * 2.5f) {
                        continue;
                    }
                    float deltaMagnitude = delta.magnitude;
                    // The full pair length, not just its on-axis part, is compared with the
                    // nominal step, since a sloped roof step is longer than its axis projection.
                    float nominalDelta = Mathf.Abs(deltaMagnitude - nominalStep);
                    float score = orthogonalOffset * 2f + nominalDelta;
                    if (score < bestScore) {
                        bestScore = score;
                        step = deltaMagnitude;
                        axisStep = delta;
                    }
                }
            }
            if (step <= ExtrudeMinimumStep) {
                return false;
            }
            // axisStep already equals the best delta; normalising and scaling by step keeps its
            // length matched to step.
            axisStep = axisStep.normalized * step;
            return true;
        }

        /// <summary>
        /// Starts from the reference step grid. When the source has snap points and is either the
        /// only cached source or a roof, it replaces per-axis steps with snap spacings so copies
        /// join at their snap points.
        /// </summary>
        private Vector3 ComputeExtrudeCopyPosition(ExtrudeSourceState source, int ix, int iy, int iz) {
            if (source == null) {
                return Vector3.zero;
            }
            Vector3 referenceStepSize = GetExtrudeReferenceStepSize();
            Vector3 worldDelta = ComputeExtrudeWorldDelta(ix, iy, iz, referenceStepSize);
            // Roof handling is chosen by a case-insensitive "roof" in the prefab name.
            bool isRoof = source.PrefabName.IndexOf("roof", StringComparison.OrdinalIgnoreCase) >= 0;
            if (source.SnapPointOffsets != null && (_extrudeCachedSources.Count <= 1 || isRoof)) {
                Quaternion axisRotation = GetExtrudeAxisRotation();
                Vector3 localDelta = Quaternion.Inverse(axisRotation) * worldDelta;
                float adjustedStep;
                // Only the first non-zero index among x, y and z is taken as the active axis,
                // matching the single-direction branch of ComputeExtrudeWorldDelta.
                int activeAxis = ix != 0 ? 0 : iy != 0 ? 1 : iz != 0 ? 2 : -1;
                int activeIndex = ix != 0 ? ix : iy != 0 ? iy : iz;
                if (isRoof && CountActiveExtrudeDirections() == 1 && activeAxis >= 0 &&
                    TryGetRoofSnapAxisStep(source, axisRotation, activeAxis, activeIndex > 0 ? 1 : -1, Mathf.Abs(activeAxis == 0 ? source.StepSize.x : (activeAxis == 1 ? source.StepSize.y : source.StepSize.z)), out adjustedStep, out Vector3 snappedAxisStep)) {
                    // The roof step vector is multiplied by the index's magnitude; its sign
                    // already points in the requested direction.
                    localDelta = snappedAxisStep * Mathf.Abs(activeIndex);
                } else {
                    // Dividing by ix recovers the nominal per-copy step on this axis. Example: ix
                    // = 2 with a 2-unit reference step gives localDelta.x = 4 and a nominal 2; a
                    // 2-unit snap spacing then puts the copy at 4 again.
                    if (ix != 0 && TryGetSnapAxisStep(source, axisRotation, 0, ix > 0 ? 1 : -1, Mathf.Abs(localDelta.x / ix), out adjustedStep)) {
                        localDelta.x = (ix > 0 ? 1f : -1f) * adjustedStep * Mathf.Abs(ix);
                    }
                    if (iy != 0 && TryGetSnapAxisStep(source, axisRotation, 1, iy > 0 ? 1 : -1, Mathf.Abs(localDelta.y / iy), out adjustedStep)) {
                        localDelta.y = (iy > 0 ? 1f : -1f) * adjustedStep * Mathf.Abs(iy);
                    }
                    if (iz != 0 && TryGetSnapAxisStep(source, axisRotation, 2, iz > 0 ? 1 : -1, Mathf.Abs(localDelta.z / iz), out adjustedStep)) {
                        localDelta.z = (iz > 0 ? 1f : -1f) * adjustedStep * Mathf.Abs(iz);
                    }
                }
                worldDelta = axisRotation * localDelta;
            }
            Vector3 scaledLocalCenter = Vector3.Scale(source.LocalBoundsCenter, source.LocalScale);
            Vector3 rotatedLocalCenter = source.Rotation * scaledLocalCenter;
            // The rotated bounds centre is added and then subtracted, so the copy lands at the
            // source position shifted by worldDelta.
            return source.WorldPosition + rotatedLocalCenter + worldDelta - rotatedLocalCenter;
        }

        /// <summary>
        /// Each step component is raised to ExtrudeMinimumStep so a flat or empty axis still moves
        /// copies apart. Example: step (2, 3, 2) with ix = 1 and iz = -2, and two active
        /// directions, gives (2, 0, -4) before rotation.
        /// </summary>
        private Vector3 ComputeExtrudeWorldDelta(int ix, int iy, int iz, Vector3 stepSize) {
            stepSize.x = Mathf.Max(stepSize.x, ExtrudeMinimumStep);
            stepSize.y = Mathf.Max(stepSize.y, ExtrudeMinimumStep);
            stepSize.z = Mathf.Max(stepSize.z, ExtrudeMinimumStep);
            Quaternion axisRotation = GetExtrudeAxisRotation();
            // With only one direction active, just the first non-zero index is used and any others
            // are ignored.
            if (CountActiveExtrudeDirections() == 1) {
                if (ix != 0) {
                    return axisRotation * (Vector3.right * (ix * stepSize.x));
                }
                if (iy != 0) {
                    return axisRotation * (Vector3.up * (iy * stepSize.y));
                }
                if (iz != 0) {
                    return axisRotation * (Vector3.forward * (iz * stepSize.z));
                }
            }
            Vector3 axisDelta = new Vector3(ix * stepSize.x, iy * stepSize.y, iz * stepSize.z);
            return axisRotation * axisDelta;
        }
        /// <summary>
        /// Number of directions with a positive copy count; the position code treats 1 as the
        /// single-axis case.
        /// </summary>
        private static int CountActiveExtrudeDirections() {
            int count = 0;
            for (int i = 0; i < ExtrudeDirectionCount; i++) {
                if (_extrudeDirectionCounts[i] > 0) {
                    count++;
                }
            }
            return count;
        }
        /// <summary>
        /// Builds a visual-only preview at the computed slot and returns null on any failure,
        /// destroying a half-built clone so no stray object is left.
        /// </summary>
        private GameObject TryCreateExtrudePreviewCopy(ExtrudeSourceState source, int ix, int iy, int iz) {
            if (source == null || string.IsNullOrEmpty(source.PrefabName)) {
                return null;
            }
            GameObject prefab = ResolvePrefabByName(source.PrefabName);
            if (prefab == null) {
                return null;
            }
            GameObject clone = null;
            try {
                Vector3 clonePosition = ComputeExtrudeCopyPosition(source, ix, iy, iz);
                clone = InstantiateVisualOnlyPreviewStatic(prefab, clonePosition, source.Rotation);
                if (clone == null) {
                    return null;
                }
                // Keeps the source's display name so the preview reads like the piece it copies,
                // falling back to the prefab name plus "(Clone)".
                clone.name = string.IsNullOrEmpty(source.DisplayName) ? prefab.name + "(Clone)" : source.DisplayName;
                clone.transform.localScale = source.LocalScale;
                // Runtime helper children are stripped, then renderers are forced on, so the
                // preview shows the piece's own meshes.
                StripStudioRuntimeChildren(clone);
                ForceEnableNewPasteRenderers(clone);
            } catch {
                if (clone != null) {
                    UnityEngine.Object.Destroy(clone);
                }
                return null;
            }
            return clone;
        }

        /// <summary>
        /// Copies the display name when present and the source's local scale; position and rotation
        /// are set at instantiation.
        /// </summary>
        private void ApplyExtrudeCopyTransform(GameObject go, ExtrudeSourceState source) {
            if (go == null || source == null) {
                return;
            }
            if (!string.IsNullOrEmpty(source.DisplayName)) {
                go.name = source.DisplayName;
            }
            go.transform.localScale = source.LocalScale;
        }

        /// <summary>
        /// Turns a committed copy into a normal built object. Structural support is registered for
        /// every WearNTear before it is enabled, and the transform is saved before the optional
        /// re-hold for the editor.
        /// </summary>
        private void PrepareCommittedExtrudeWorldObject(GameObject go, bool reholdForEditor) {
            if (go == null) {
                return;
            }
            PrepareFreshBuildObjectForMove(go);
            EnsureNetworkedPasteIsAwake(go);
            MarkPiecesAsEditorPlacedLikeHammer(go);
            WearNTear[] wearNTears = go.GetComponentsInChildren<WearNTear>(true);
            if (wearNTears != null) {
                for (int i = 0; i < wearNTears.Length; i++) {
                    WearNTear wnt = wearNTears[i];
                    if (wnt == null) {
                        continue;
                    }
                    RegisterForcedStructuralSupport(wnt);
                    wnt.enabled = true;
                }
            }
            PersistGameObjectTransform(go);
            if (reholdForEditor) {
                HoldWearNTearsOnObject(go, null);
            }
        }

        /// <summary>
        /// Spawns a real copy, prepares it for moving and holds its WearNTear components, then
        /// checks it as a staging instance. A copy that fails the check is destroyed before it is
        /// remembered, and any exception is logged with the prefab name.
        /// </summary>
        private GameObject TryCommitExtrudeCopy(ExtrudeSourceState source, int ix, int iy, int iz) {
            if (source == null || string.IsNullOrEmpty(source.PrefabName)) {
                return null;
            }
            GameObject prefab = ResolvePrefabByName(source.PrefabName);
            if (prefab == null) {
                return null;
            }
            // The position is computed outside the try, so an exception here is not caught or
            // logged by this method.
            Vector3 clonePosition = ComputeExtrudeCopyPosition(source, ix, iy, iz);
            GameObject clone = null;
            try {
                clone = InstantiateClipboardPrefab(prefab, clonePosition, source.Rotation);
                if (clone == null) {
                    return null;
                }
                ApplyExtrudeCopyTransform(clone, source);
                StripStudioRuntimeChildren(clone);
                ForceEnableNewPasteRenderers(clone);
                PrepareFreshBuildObjectForMove(clone);
                HoldWearNTearsOnObject(clone, null);
                if (!ValidateEditorStagingInstance(clone)) {
                    UnityEngine.Object.Destroy(clone);
                    return null;
                }
                return RememberEditorPlacedObjectForExitAndReturn(clone);
            } catch (Exception ex) {
                UnityEngine.Debug.LogWarning("[AxiomHover] Extrude commit failed for '" + source.PrefabName + "': " + ex.Message + ".");
                if (clone != null) {
                    UnityEngine.Object.Destroy(clone);
                }
                return null;
            }
        }
        /// <summary>
        /// Like TryCommitExtrudeCopy, but without PrepareFreshBuildObjectForMove. The clone is
        /// remembered for exit before validation, and is destroyed afterwards if validation fails.
        /// </summary>
        private GameObject TryInstantiateExtrudeCopy(ExtrudeSourceState source, int ix, int iy, int iz) {
            if (source == null || string.IsNullOrEmpty(source.PrefabName)) {
                return null;
            }
            GameObject prefab = ResolvePrefabByName(source.PrefabName);
            if (prefab == null) {
                return null;
            }
            GameObject clone = null;
            try {
                Vector3 clonePosition = ComputeExtrudeCopyPosition(source, ix, iy, iz);
                clone = InstantiateClipboardPrefab(prefab, clonePosition, source.Rotation);
                if (clone == null) {
                    return null;
                }
                clone.name = string.IsNullOrEmpty(source.DisplayName) ? (prefab.name + "(Clone)") : source.DisplayName;
                clone.transform.localScale = source.LocalScale;
                StripStudioRuntimeChildren(clone);
                ForceEnableNewPasteRenderers(clone);
                HoldWearNTearsOnObject(clone, null);
                RememberEditorPlacedObjectForExit(clone);
            } catch {
                if (clone != null) {
                    UnityEngine.Object.Destroy(clone);
                }
                return null;
            }
            if (!ValidateEditorStagingInstance(clone)) {
                UnityEngine.Object.Destroy(clone);
                return null;
            }
            return clone;
        }

        /// <summary>
        /// For a flat, wide selection the gizmo sits 0.08 units above the top face so it is not
        /// buried in the floor. Otherwise it uses the bounds centre, or the selection centre when
        /// there are no bounds.
        /// </summary>
        private Vector3 GetExtrudeGizmoAnchor() {
            if (TryGetCurrentSelectionBounds(out Bounds bounds)) {
                if (IsFlatHorizontalExtrudeSelection()) {
                    return new Vector3(bounds.center.x, bounds.max.y + 0.08f, bounds.center.z);
                }
                return bounds.center;
            }
            return GetSelectionCenter();
        }

        /// <summary>
        /// Flat means the smaller horizontal side is at least 0.5 and the height is at most 35% of
        /// it. Example: bounds of 4 × 0.2 × 4 give 0.2 ≤ 1.4, so the selection counts as flat.
        /// </summary>
        private bool IsFlatHorizontalExtrudeSelection() {
            if (!TryGetCurrentSelectionBounds(out Bounds bounds)) {
                return false;
            }
            float horizontalSpan = Mathf.Min(bounds.size.x, bounds.size.z);
            return horizontalSpan >= 0.5f && bounds.size.y <= horizontalSpan * 0.35f;
        }

        /// <summary>
        /// The selection is refreshed first so the axis rotation reflects the current targets.
        /// </summary>
        private Quaternion GetExtrudeGizmoRotation() {
            RefreshSelection();
            return GetExtrudeAxisRotation();
        }

        /// <summary>
        /// Hides the gizmo when the tool is off, nothing is selected or there is no camera.
        /// Otherwise it places, orients and rescales the gizmo, resets the arrow lengths, turns the
        /// labels to face the camera and reapplies the highlight.
        /// </summary>
        private void UpdateExtrudeGizmo(Camera camera) {
            if (!_extrudeToolActive || _selectedTargets.Count == 0 || camera == null) {
                HideExtrudeGizmo();
                return;
            }
            EnsureExtrudeGizmo();
            if (_extrudeGizmoRoot == null) {
                return;
            }
            Vector3 anchor = GetExtrudeGizmoAnchor();
            _extrudeGizmoRoot.transform.position = anchor;
            _extrudeGizmoRoot.transform.rotation = GetExtrudeGizmoRotation();
            // Depth along the camera's forward axis, clamped to the near plane so an anchor behind
            // the camera never gives a zero or negative scale.
            float distanceToCamera = Mathf.Max(camera.nearClipPlane, Vector3.Dot(anchor - camera.transform.position, camera.transform.forward));
            float viewHeight = camera.orthographic ? (camera.orthographicSize * 2f) : (2f * distanceToCamera * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f));
            // Scales one gizmo unit to about 80/0.84 ≈ 95 pixels. Example: 60° FOV at depth 10
            // gives a view height of 11.55; × 80 / 1080 px / 0.84 ≈ 1.02 world units.
            float worldScale = Mathf.Max(0.001f, viewHeight * 80f / Mathf.Max(1, camera.pixelHeight) / 0.84f);
            _extrudeGizmoRoot.transform.localScale = Vector3.one * worldScale;
            UpdateExtrudeGizmoArrowLengths();
            for (int i = 0; i < _extrudeGizmoDirectionLabels.Length; i++) {
                Transform labelTransform = _extrudeGizmoDirectionLabels[i];
                if (labelTransform != null) {
                    labelTransform.rotation = camera.transform.rotation;
                    TextMesh textMesh = labelTransform.GetComponent<TextMesh>();
                    textMesh.text = GetExtrudeDirectionLetter((ExtrudeDirection)i);
                }
            }
            HighlightExtrudeGizmoDirection(_extrudeHighlightedDirection);
            _extrudeGizmoRoot.SetActive(true);
        }

        /// <summary>
        /// Resets all six arrows to the same length each update, overriding the placement made when
        /// they were created.
        /// </summary>
        private void UpdateExtrudeGizmoArrowLengths() {
            if (_extrudeGizmoRoot == null) {
                return;
            }
            const float arrowLength = 0.8f;
            SetExtrudeGizmoArrowLength("+X", Vector3.right, arrowLength);
            SetExtrudeGizmoArrowLength("-X", Vector3.left, arrowLength);
            SetExtrudeGizmoArrowLength("+Y", Vector3.up, arrowLength);
            SetExtrudeGizmoArrowLength("-Y", Vector3.down, arrowLength);
            SetExtrudeGizmoArrowLength("+Z", Vector3.forward, arrowLength);
            SetExtrudeGizmoArrowLength("-Z", Vector3.back, arrowLength);
        }

        /// <summary>
        /// Finds the shaft and head by name, so these names must match the ones the creation code
        /// gives the parts. Example: with length 0.8 the shaft is 0.576 long and centred at 0.288,
        /// the head sits at 0.84 and the label at 1.04.
        /// </summary>
        private void SetExtrudeGizmoArrowLength(string label, Vector3 direction, float length) {
            if (_extrudeGizmoRoot == null) {
                return;
            }
            string shaftName = "ValheimStudio_ExtrudeGizmo_" + label + "_Shaft";
            string headName = "ValheimStudio_ExtrudeGizmo_" + label + "_Head";
            Transform shaft = _extrudeGizmoRoot.transform.Find(shaftName);
            Transform head = _extrudeGizmoRoot.transform.Find(headName);
            if (shaft == null || head == null) {
                return;
            }
            const float minLength = 0.35f;
            const float minLabelOffset = 0.55f;
            float shaftLength = Mathf.Max(length * 0.72f, minLength);
            float headOffset = Mathf.Max(length * 1.05f, minLabelOffset);
            shaft.localPosition = direction * (shaftLength * 0.5f);
            head.localPosition = direction * headOffset;
            Vector3 shaftScale = shaft.localScale;
            // Only the shaft's scale along its own axis is changed, so its 0.05 thickness on the
            // other two axes is kept.
            if (Mathf.Abs(direction.x) > 0.5f) {
                shaftScale.x = shaftLength;
            } else if (Mathf.Abs(direction.y) > 0.5f) {
                shaftScale.y = shaftLength;
            } else {
                shaftScale.z = shaftLength;
            }
            shaft.localScale = shaftScale;
            // Maps labels to slots in the order +X, -X, +Y, -Y, +Z, -Z; any other label falls
            // through to slot 5.
            int labelIndex = label == "+X" ? 0 : (label == "-X" ? 1 : (label == "+Y" ? 2 : (label == "-Y" ? 3 : (label == "+Z" ? 4 : 5))));
            if (_extrudeGizmoDirectionLabels[labelIndex] != null) {
                _extrudeGizmoDirectionLabels[labelIndex].localPosition = direction * (headOffset + 0.2f);
            }
        }

        private void HideExtrudeGizmo() {
            if (_extrudeGizmoRoot != null) {
                _extrudeGizmoRoot.SetActive(false);
            }
        }

        /// <summary>
        /// Creates the gizmo once and keeps it across scene loads. It starts hidden with +X
        /// highlighted, and UpdateExtrudeGizmo shows it.
        /// </summary>
        private void EnsureExtrudeGizmo() {
            if (_extrudeGizmoRoot != null) {
                return;
            }
            _extrudeGizmoRoot = new GameObject(ExtrudeGizmoRootName);
            UnityEngine.Object.DontDestroyOnLoad(_extrudeGizmoRoot);
            CreateExtrudeGizmoArrow("+X", Vector3.right, StudioPalette.AxisPositiveX, ExtrudeDirection.PositiveX);
            CreateExtrudeGizmoArrow("-X", Vector3.left, StudioPalette.AxisNegativeX, ExtrudeDirection.NegativeX);
            CreateExtrudeGizmoArrow("+Y", Vector3.up, StudioPalette.AxisPositiveY, ExtrudeDirection.PositiveY);
            CreateExtrudeGizmoArrow("-Y", Vector3.down, StudioPalette.AxisNegativeY, ExtrudeDirection.NegativeY);
            CreateExtrudeGizmoArrow("+Z", Vector3.forward, StudioPalette.AxisPositiveZ, ExtrudeDirection.PositiveZ);
            CreateExtrudeGizmoArrow("-Z", Vector3.back, StudioPalette.AxisNegativeZ, ExtrudeDirection.NegativeZ);
            HighlightExtrudeGizmoDirection(ExtrudeDirection.PositiveX);
            _extrudeGizmoRoot.SetActive(false);
        }

        /// <summary>
        /// Builds an arrow's shaft, head and label in the given colour and tags each with its
        /// direction. The shaft is stretched only along the arrow's axis.
        /// </summary>
        private void CreateExtrudeGizmoArrow(string label, Vector3 direction, Color color, ExtrudeDirection extrudeDirection) {
            float shaftLength = 1.05f;
            float headLength = 0.72f;
            Vector3 shaftScale = new Vector3(0.05f, 0.05f, 0.05f);
            if (Mathf.Abs(direction.x) > 0.5f) {
                shaftScale = new Vector3(shaftLength, 0.05f, 0.05f);
            } else if (Mathf.Abs(direction.y) > 0.5f) {
                shaftScale = new Vector3(0.05f, shaftLength, 0.05f);
            } else {
                shaftScale = new Vector3(0.05f, 0.05f, shaftLength);
            }
            CreateExtrudeGizmoPart(label + "_Shaft", extrudeDirection, direction * (headLength * 0.5f), shaftScale, color);
            // The initial head position is replaced on the next update by
            // SetExtrudeGizmoArrowLength.
            CreateExtrudeGizmoPart(label + "_Head", extrudeDirection, direction * headLength, Vector3.one * 0.16f, color);
            CreateExtrudeGizmoDirectionLabel(extrudeDirection, color);
        }

        /// <summary>
        /// Returns the one-letter label for each direction, with a separate letter set when the
        /// language is not English. Any value not listed, including NegativeZ, takes the default.
        /// </summary>
        private static string GetExtrudeDirectionLetter(ExtrudeDirection direction) {
            switch (direction) {
                case ExtrudeDirection.PositiveX: return StudioLanguage.IsEnglish ? "R" : "R";
                case ExtrudeDirection.NegativeX: return StudioLanguage.IsEnglish ? "L" : "L";
                case ExtrudeDirection.PositiveY: return StudioLanguage.IsEnglish ? "U" : "H";
                case ExtrudeDirection.NegativeY: return StudioLanguage.IsEnglish ? "D" : "R";
                case ExtrudeDirection.PositiveZ: return StudioLanguage.IsEnglish ? "F" : "V";
                default: return StudioLanguage.IsEnglish ? "B" : "H";
            }
        }
    }
}
