/*
 * Keeps the source snap point and rotation used by the last build or paste placement, so that a
 * later placement of the same prefab or the same object layout can start with the same choice. A
 * layout is recorded as a key string made from prefab names, offsets and yaw. The key for a paste
 * is checked against the stored one before anything is restored. The file also computes where a
 * placed prefab or selection lands on a hit surface. It runs the left-mouse click and
 * drag-rectangle selection state machine, and decides when UI or other modes block viewport input.
 * Its F quick pick copies the aimed object into a one-entry clipboard and starts a repeat paste
 * move from it, resetting earlier placement and memory state before doing so.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using ValheimAxiom.Core;
using ValheimAxiom.Studio.Terrain;
using ValheimAxiom.UI.Studio;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimAxiom.Studio.Selection
{
    public sealed partial class StudioSelectionHover
    {
        /// <summary>
        /// Reapplies the remembered build source-snap choice to a pending build move, but only when
        /// a memory exists, the move has source offsets, and both prefab names match after
        /// CleanCloneName, ignoring case.
        /// </summary>
        private void RestoreLastBuildSourceSnapIfNeeded()
        {
            if (!_activeBuildMovePending || !_hasLastBuildSourceSnapOffset || _directMoveSourceSnapOffsets.Count == 0)
            {
                return;
            }

            if (!string.Equals(CleanCloneName(_lastBuildSourceSnapPrefabName), CleanCloneName(_activeBuildPrefabName), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            int restoredIndex = -1;
            // A stored negative index is carried over as -1, without any lookup.
            if (_lastBuildSourceSnapIndex < 0)
            {
                restoredIndex = -1;
            }
            else if (_lastBuildSourceSnapIndex < _directMoveSourceSnapOffsets.Count)
            {
                restoredIndex = _lastBuildSourceSnapIndex;
            }
            else
            {
                // If the stored index no longer fits (say index 5 with only 3 offsets now), the
                // stored offset vector is looked up instead. An index outside the list leaves the
                // current choice untouched.
                int closestIndex = FindClosestSourceOffsetIndex(_lastBuildSourceSnapOffset);
                if (closestIndex < 0 || closestIndex >= _directMoveSourceSnapOffsets.Count)
                {
                    return;
                }

                restoredIndex = closestIndex;
            }

            // Cycle and last target id are reset together with the index, so the snap search
            // starts a new cycle instead of continuing one that was begun with the old index.
            _directMoveSourceSnapIndex = restoredIndex;
            _directMoveSnapCycle = 0;
            _directMoveLastSnapTargetId = 0;
        }

        /// <summary>
        /// First stores the index-based memory through RememberLastPastePlacementState. Then, only
        /// for a quick-pick repeat paste that has a camera and no chosen source index (below zero),
        /// it derives an offset from the placement candidate under the cursor.
        /// </summary>
        private void RememberLastPasteSourceSnapBeforeEnd(Camera camera = null)
        {
            RememberLastPastePlacementState(includeRotation: false);

            if (!_activeDirectMoveFromPaste || !_quickPickRepeatActive || camera == null || _directMoveSourceSnapIndex >= 0 || _directMoveSourceSnapOffsets.Count == 0)
            {
                return;
            }

            MovePlacementCandidate currentCandidate;
            if (!TryFindBuildPlacementCandidate(camera, out currentCandidate) || currentCandidate == null)
            {
                return;
            }

            Vector3 vanillaSnapPoint;
            bool hasVanillaSnapPoint = TrySelectVanillaLikePlacementSnap(currentCandidate, camera, out vanillaSnapPoint);
            Vector3 visualSourceSnapOffset;
            // Fallback order: the side offset at the snap point from
            // TrySelectVanillaLikePlacementSnap. If that fails, GetPlacementSourceSnapOffset is
            // used at that snap point, or at the raw candidate point when no snap point was found.
            if (!hasVanillaSnapPoint || !TryGetBuildMoveSideSourceSnapOffset(currentCandidate, vanillaSnapPoint, camera, out visualSourceSnapOffset))
            {
                Vector3 placementPoint = hasVanillaSnapPoint ? vanillaSnapPoint : currentCandidate.Point;
                visualSourceSnapOffset = GetPlacementSourceSnapOffset(currentCandidate, placementPoint, camera);
            }

            _lastPasteSourceSnapOffset = visualSourceSnapOffset;
            // The key prefers the move's snap signature over the clipboard one. Unlike
            // RememberLastPastePlacementState, this path never builds a key from the start states.
            _lastPasteSourceSnapSignature = !string.IsNullOrEmpty(_activeDirectMoveSnapSignature)
                ? _activeDirectMoveSnapSignature
                : _activeClipboardMemorySignature;
            // The offset field is overwritten even when both keys are empty. The flag then stays
            // false, so RestoreLastPasteSourceSnapIfNeeded ignores that offset.
            _hasLastPasteSourceSnapOffset = !string.IsNullOrEmpty(_lastPasteSourceSnapSignature);
        }

        /// <summary>
        /// Stores the current paste's source snap offset, and the rotation when asked, under a
        /// layout key that RestoreLastPasteSourceSnapIfNeeded later compares against.
        /// </summary>
        private void RememberLastPastePlacementState(bool includeRotation)
        {
            if (!_activeDirectMoveFromPaste)
            {
                return;
            }

            // Key fallback: the move's snap signature, then the clipboard signature, then one
            // built from the start states. With all three empty, nothing is stored.
            string signature = _activeDirectMoveSnapSignature;
            if (string.IsNullOrEmpty(signature))
            {
                signature = _activeClipboardMemorySignature;
            }
            if (string.IsNullOrEmpty(signature))
            {
                signature = BuildDirectMoveSnapMemorySignature();
            }
            if (string.IsNullOrEmpty(signature))
            {
                return;
            }

            // Only a valid index overwrites the offset memory. With index -1 the earlier offset
            // memory stays, while rotation is still stored when requested.
            int sourceIndex = _directMoveSourceSnapIndex;
            if (sourceIndex >= 0 && sourceIndex < _directMoveSourceSnapOffsets.Count)
            {
                _lastPasteSourceSnapOffset = _directMoveSourceSnapOffsets[sourceIndex];
                _lastPasteSourceSnapSignature = signature;
                _hasLastPasteSourceSnapOffset = true;
            }

            if (includeRotation)
            {
                RememberLastPasteRotationState(signature);
            }
        }

        private void RememberLastPasteRotationState(string signature)
        {
            if (string.IsNullOrEmpty(signature))
            {
                return;
            }

            // Nothing is stored when no start state has a live transform.
            Quaternion unsnappedRotationDelta;
            if (TryGetCurrentDirectMoveRotationDelta(out unsnappedRotationDelta))
            {
                Quaternion rotationDelta;
                // The delta measured against the original clipboard rotations is preferred.
                // Otherwise the move's own rotation is composed with the rotation already applied
                // at paste time. Unity's a*b applies b first, so the paste-time rotation comes
                // before the rotation made during this move.
                if (!TryGetPasteRotationDeltaFromOriginalClipboard(out rotationDelta))
                {
                    rotationDelta = _hasActivePasteAppliedRotationDelta
                        ? unsnappedRotationDelta * _activePasteAppliedRotationDelta
                        : unsnappedRotationDelta;
                }
                _lastPasteRotationDelta = rotationDelta;
                _lastPasteRotationSignature = signature;
                _hasLastPasteRotationDelta = true;
            }
        }

        /// <summary>
        /// Finds one rotation that turns every clipboard rotation into the matching current
        /// rotation. Entries are paired by list position, so both lists must have the same count.
        /// Example: clipboard yaws 0 and 90 with current yaws 30 and 120 give 30 each, and a 30°
        /// yaw is returned. A current yaw of 125 instead gives deltas 5° apart, above the 1°
        /// tolerance, so the result is false.
        /// </summary>
        private bool TryGetPasteRotationDeltaFromOriginalClipboard(out Quaternion rotationDelta)
        {
            rotationDelta = Quaternion.identity;
            if (!_activeDirectMoveFromPaste ||
                _clipboardObjects.Count == 0 ||
                _clipboardObjects.Count != _directMoveStartStates.Count)
            {
                return false;
            }

            bool found = false;
            for (int i = 0; i < _directMoveStartStates.Count; i++)
            {
                MoveObjectState state = _directMoveStartStates[i];
                ClipboardObjectState clipboardObject = _clipboardObjects[i];
                // One null entry fails the whole result instead of being skipped. Mixing positions
                // would compare unrelated objects.
                if (state == null || state.Transform == null || clipboardObject == null)
                {
                    return false;
                }

                Quaternion objectRotationDelta = state.Transform.rotation * Quaternion.Inverse(clipboardObject.Rotation);
                if (!found)
                {
                    rotationDelta = objectRotationDelta;
                    found = true;
                    continue;
                }

                if (Quaternion.Angle(rotationDelta, objectRotationDelta) > 1f)
                {
                    return false;
                }
            }

            return found;
        }

        /// <summary>
        /// Returns current rotation times the inverse of the start rotation for the first start
        /// state with a live transform. A 20° yaw turn since the start gives 20° yaw. Null entries
        /// are skipped; the later entries are not checked.
        /// </summary>
        private bool TryGetCurrentDirectMoveRotationDelta(out Quaternion rotationDelta)
        {
            rotationDelta = Quaternion.identity;
            if (_directMoveStartStates.Count == 0)
            {
                return false;
            }

            for (int i = 0; i < _directMoveStartStates.Count; i++)
            {
                MoveObjectState state = _directMoveStartStates[i];
                if (state == null || state.Transform == null)
                {
                    continue;
                }

                rotationDelta = state.Transform.rotation * Quaternion.Inverse(state.StartRotation);
                return true;
            }

            return false;
        }

        private void RestoreLastPasteSourceSnapIfNeeded()
        {
            if (!_activeDirectMoveFromPaste || !_hasLastPasteSourceSnapOffset || _directMoveSourceSnapOffsets.Count == 0)
            {
                return;
            }

            // Unlike the remembering side, the clipboard signature is not a fallback here. Only
            // the move's signature, or one built from the start states, is compared with the
            // stored key, ignoring case.
            string signature = _activeDirectMoveSnapSignature;
            if (string.IsNullOrEmpty(signature))
            {
                signature = BuildDirectMoveSnapMemorySignature();
            }
            if (string.IsNullOrEmpty(signature))
            {
                return;
            }

            if (!string.Equals(_lastPasteSourceSnapSignature, signature, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Restoring matches the stored offset vector rather than an index, and a lookup
            // outside the current list changes nothing.
            int closestIndex = FindClosestSourceOffsetIndex(_lastPasteSourceSnapOffset);
            if (closestIndex < 0 || closestIndex >= _directMoveSourceSnapOffsets.Count)
            {
                return;
            }

            _directMoveSourceSnapIndex = closestIndex;
            _directMoveSnapCycle = 0;
            _directMoveLastSnapTargetId = 0;
        }

        /// <summary>
        /// Builds an order-independent layout key. Each live object gives "name@x,y,z#yaw", with
        /// values in hundredths. Example: Beam at offset (1.234, 0, -0.5) with yaw 90 gives
        /// "Beam@123,0,-50#9000". Entries are sorted ignoring case and joined with "|", so
        /// selection order doesn't change the key. Pitch and roll are left out. The key is empty
        /// when no state has a live transform.
        /// </summary>
        private string BuildDirectMoveSnapMemorySignature()
        {
            if (_directMoveStartStates.Count == 0)
            {
                return string.Empty;
            }

            List<string> parts = new List<string>(_directMoveStartStates.Count);
            Vector3 center = _directMoveStartCenter;
            for (int i = 0; i < _directMoveStartStates.Count; i++)
            {
                MoveObjectState state = _directMoveStartStates[i];
                if (state == null || state.Transform == null)
                {
                    continue;
                }

                GameObject go = state.GameObject;
                // Name fallback: ResolvePrefabNameForUndo, then the display name, the GameObject
                // name and the literal "object". CleanCloneName is applied to the result.
                string prefabName = go != null ? ResolvePrefabNameForUndo(go) : string.Empty;
                if (string.IsNullOrEmpty(prefabName))
                {
                    prefabName = !string.IsNullOrEmpty(state.DisplayName)
                        ? state.DisplayName
                        : (go != null ? go.name : "object");
                }

                // Offsets use the transforms' current positions against the stored start center,
                // so the key reflects where the objects sit when it is built.
                Vector3 offset = state.Transform.position - center;
                Vector3 euler = state.Transform.rotation.eulerAngles;
                parts.Add(
                    CleanCloneName(prefabName) +
                    "@" + FormatSnapMemoryFloat(offset.x) + "," + FormatSnapMemoryFloat(offset.y) + "," + FormatSnapMemoryFloat(offset.z) +
                    "#" + FormatSnapMemoryFloat(euler.y));
            }

            if (parts.Count == 0)
            {
                return string.Empty;
            }

            parts.Sort(StringComparer.OrdinalIgnoreCase);
            return string.Join("|", parts.ToArray());
        }

        /// <summary>
        /// Same key format built from clipboard entries, using their stored offset and rotation.
        /// Names come from PrefabName, then DisplayName, then "object", without
        /// ResolvePrefabNameForUndo. A quick pick stores one entry at zero offset, which gives
        /// "name@0,0,0#yaw".
        /// </summary>
        private string BuildClipboardSnapMemorySignature()
        {
            if (_clipboardObjects.Count == 0)
            {
                return string.Empty;
            }

            List<string> parts = new List<string>(_clipboardObjects.Count);
            for (int i = 0; i < _clipboardObjects.Count; i++)
            {
                ClipboardObjectState clipboardObject = _clipboardObjects[i];
                if (clipboardObject == null)
                {
                    continue;
                }

                Vector3 offset = clipboardObject.OffsetFromCenter;
                Vector3 euler = clipboardObject.Rotation.eulerAngles;
                string prefabName = !string.IsNullOrEmpty(clipboardObject.PrefabName)
                    ? clipboardObject.PrefabName
                    : (!string.IsNullOrEmpty(clipboardObject.DisplayName) ? clipboardObject.DisplayName : "object");
                parts.Add(
                    CleanCloneName(prefabName) +
                    "@" + FormatSnapMemoryFloat(offset.x) + "," + FormatSnapMemoryFloat(offset.y) + "," + FormatSnapMemoryFloat(offset.z) +
                    "#" + FormatSnapMemoryFloat(euler.y));
            }

            if (parts.Count == 0)
            {
                return string.Empty;
            }

            parts.Sort(StringComparer.OrdinalIgnoreCase);
            return string.Join("|", parts.ToArray());
        }

        /// <summary>
        /// Scales to hundredths and rounds to a whole number. 0.456 becomes 45.6 and then "46", so
        /// a change of less than half a hundredth usually leaves the key unchanged.
        /// </summary>
        private static string FormatSnapMemoryFloat(float value)
        {
            return Mathf.Round(value * 100f).ToString("0");
        }

        /// <summary>
        /// Snaps the yaw to whole steps counted from baseYaw, not from zero. A step at or below
        /// 0.001 turns snapping off. Example: with base 10, yaw 52 and step 45, the
        /// delta 42 rounds to 45, giving 55.
        /// </summary>
        private static float QuantizeYawRelative(float yaw, float baseYaw, float stepDegrees)
        {
            if (stepDegrees <= 0.001f)
            {
                return yaw;
            }

            // DeltaAngle gives the shortest signed difference, so wrap-around is handled. Base 350
            // with yaw 10 gives delta 20; with step 45 it rounds to 0, and the result is 350.
            float deltaYaw = Mathf.DeltaAngle(baseYaw, yaw);
            float snappedDelta = Mathf.Round(deltaYaw / stepDegrees) * stepDegrees;
            return NormalizeYaw(baseYaw + snappedDelta);
        }

        /// <summary>
        /// Wraps the yaw into [0, 360); the added step corrects the negative
        /// remainder that % leaves.
        /// </summary>
        private static float NormalizeYaw(float yaw)
        {
            yaw %= 360f;
            if (yaw < 0f)
            {
                yaw += 360f;
            }
            return yaw;
        }
        /// <summary>
        /// Computes the world position for a prefab placed at a hit candidate. Without a candidate
        /// it keeps the prefab's own position, or zero when there is no prefab.
        /// </summary>
        private static Vector3 ComputePrefabBuildPlacementPosition(GameObject prefab, MovePlacementCandidate candidate)
        {
            if (candidate == null)
            {
                return prefab != null && prefab.transform != null ? prefab.transform.position : Vector3.zero;
            }

            // A normal that is nearly zero falls back to world up.
            Vector3 normal = candidate.Normal.sqrMagnitude > 0.0001f ? candidate.Normal.normalized : Vector3.up;
            if (_activeBuildPlacementIsVegetation)
            {
                // Vegetation normally has its pivot/root near the visual base. Keep that
                // pivot on the hit point and only lift it slightly. The bounds-anchor path
                // below is better for blocks/wood, but it makes trees look floaty if the
                // collider/bounds center is above the visible base.
                return candidate.Point + normal * ClipboardPasteSurfaceOffset;
            }

            Bounds bounds;
            if (TryGetObjectBounds(prefab, out bounds))
            {
                // Pieces (see ShouldUseBottomAnchoredBuildPlacement) are anchored at the bounds
                // center. Other objects are anchored at their transform position.
                Vector3 anchor = prefab.transform != null ? prefab.transform.position : bounds.center;
                if (!ShouldUseBottomAnchoredBuildPlacement(prefab))
                {
                    anchor = bounds.center;
                }

                // The helper's offset along the normal is subtracted, then the surface offset is
                // added. Example: with up normal, hit (0,2,0) and a helper result of -0.5, the
                // result is (0,2.5,0) plus the surface offset.
                float lowestSideOffset = GetBoundsExtremeOffset(bounds, anchor, normal, true);
                return candidate.Point - normal * lowestSideOffset + normal * ClipboardPasteSurfaceOffset;
            }

            return candidate.Point + normal * ClipboardPasteSurfaceOffset;
        }

        /// <summary>
        /// A Piece component on the prefab or any child, inactive ones included, selects
        /// bounds-center anchoring. A null prefab, no Piece, or a lookup that throws keep the pivot
        /// anchor.
        /// </summary>
        private static bool ShouldUseBottomAnchoredBuildPlacement(GameObject prefab)
        {
            if (prefab == null)
            {
                return true;
            }

            try
            {
                Piece anyPiece = prefab.GetComponentInChildren<Piece>(true);
                if (anyPiece != null)
                {
                    return false;
                }
            }
            catch
            {
            }

            return true;
        }
        /// <summary>
        /// Returns where the selection center should go so the selection rests on the candidate
        /// surface. Without a candidate it returns the start center plus the base delta. A hit
        /// without start bounds or a root state just gets the lifted hit point. The first start
        /// state serves as root.
        /// </summary>
        private Vector3 ComputeBottomAnchoredBuildPlacementCenter(MovePlacementCandidate candidate)
        {
            if (candidate == null)
            {
                return _directMoveStartCenter + _directMoveBaseDelta;
            }

            Vector3 normal = candidate.Normal.sqrMagnitude > 0.0001f ? candidate.Normal.normalized : Vector3.up;
            Vector3 sourcePoint = candidate.Point;

            if (_directMoveStartStates.Count == 0 || !_directMoveHasStartBounds)
            {
                return sourcePoint + normal * DirectMoveSnapSurfaceLift;
            }

            MoveObjectState rootState = _directMoveStartStates[0];
            if (rootState == null)
            {
                return sourcePoint + normal * DirectMoveSnapSurfaceLift;
            }

            if (_activeBuildPlacementIsVegetation)
            {
                // The root pivot goes on the lifted hit point, then the center-to-pivot offset is
                // added because the result is a center. Example: pivot (0,0,0), center (0,1,0),
                // hit (5,2,5), up normal gives (5,3,5) plus the lift.
                Vector3 vegetationRootPosition = rootState.StartPosition;
                Vector3 rootPivotOffset = _directMoveStartCenter - vegetationRootPosition;
                return sourcePoint + normal * DirectMoveSnapSurfaceLift + rootPivotOffset;
            }

            Vector3 rootPosition = rootState.StartPosition;
            // Other objects measure the start selection bounds from the root's start position
            // along the normal. The ground point is shifted by that offset before the
            // pivot-to-center offset is added.
            float lowestSideOffset = GetBoundsExtremeOffset(_directMoveStartSelectionBounds, rootPosition, normal, true);
            Vector3 adjustedGroundPoint = sourcePoint - normal * lowestSideOffset + normal * DirectMoveSnapSurfaceLift;
            Vector3 pivotToCenterOffset = _directMoveStartCenter - rootPosition;
            return adjustedGroundPoint + pivotToCenterOffset;
        }
        /// <summary>
        /// Left-mouse state machine. A press records a start point, holding past a pixel threshold
        /// turns it into a drag rectangle, and release either selects the rectangle or handles a
        /// click. Per-frame state lives in the drag fields.
        /// </summary>
        private void HandleSelectionInput(
            HoverTarget targetUnderMouse,
            Camera camera)
        {
            // Each blocker resets the press and drag and clears the preview. A release over UI,
            // outside the viewport, or in another mode is therefore dropped without any selection.
            if (StudioTerrainEditor.Instance != null && StudioTerrainEditor.Instance.IsActive)
            {
                _leftMouseSelectionDown = false;
                _dragSelecting = false;
                ClearDragPreviewVisuals();
                return;
            }

            if (_blueprintCaptureStudioActive)
            {
                _leftMouseSelectionDown = false;
                _dragSelecting = false;
                ClearDragPreviewVisuals();
                return;
            }

            if (IsPointerBlockedByUi())
            {
                _leftMouseSelectionDown = false;
                _dragSelecting = false;
                ClearDragPreviewVisuals();
                return;
            }

            if (FourPointSelectionMode)
            {
                HandleFourPointSelectionInput(targetUnderMouse, camera);
                return;
            }

            // The move gizmo takes the input first; when it consumes the input, selection doesn't
            // see this frame.
            if (HandleMoveGizmoInput(camera))
            {
                return;
            }

            if (Input.GetMouseButtonDown(0))
            {
                if (IsPointerBlockedByUi())
                {
                    _leftMouseSelectionDown = false;
                    _dragSelecting = false;
                    return;
                }

                _leftMouseSelectionDown = true;
                _dragSelecting = false;
                _dragSelectionStartMouse = Input.mousePosition;
                _dragSelectionCurrentMouse = _dragSelectionStartMouse;
                // Stored only for a valid, selectable target, otherwise it is reset to the
                // default.
                _pendingSelectionAxisAnchorTarget = targetUnderMouse.IsValid && IsSelectableTarget(targetUnderMouse)
                    ? targetUnderMouse
                    : default(HoverTarget);
                ClearStudioTextInputFocus();

                return;
            }

            if (_leftMouseSelectionDown && Input.GetMouseButton(0))
            {
                _dragSelectionCurrentMouse = Input.mousePosition;

                if (!_dragSelecting)
                {
                    Vector2 start = new Vector2(_dragSelectionStartMouse.x, _dragSelectionStartMouse.y);
                    Vector2 current = new Vector2(_dragSelectionCurrentMouse.x, _dragSelectionCurrentMouse.y);

                    // A press becomes a drag only after moving DragSelectStartPixels; smaller
                    // movement ends as a click on release.
                    if (Vector2.Distance(start, current) >= DragSelectStartPixels)
                    {
                        _dragSelecting = true;
                        _dragSelectionThroughDepth = IsDragSelectThroughDepthActive();
                        _dragSelectionAdditive = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                        _nextDragPreviewTime = 0f;
                    }
                }

                if (_dragSelecting)
                {
                    // Both modes only latch on during a drag. Pressing Alt or the through-depth
                    // input turns them on, and releasing does not turn them off.
                    if (IsDragSelectThroughDepthActive())
                    {
                        _dragSelectionThroughDepth = true;
                    }

                    if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                    {
                        _dragSelectionAdditive = true;
                    }

                    UpdateDragSelectionPreview(camera, _dragSelectionStartMouse, _dragSelectionCurrentMouse);
                }

                return;
            }

            if (_leftMouseSelectionDown && Input.GetMouseButtonUp(0))
            {
                bool wasDragSelecting = _dragSelecting;
                // A click reads Alt at release time, while a drag uses the latched additive flag.
                bool additive = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

                _dragSelectionCurrentMouse = Input.mousePosition;
                _leftMouseSelectionDown = false;
                _dragSelecting = false;

                if (wasDragSelecting)
                {
                    SelectTargetsInScreenRectangle(
                        camera,
                        _dragSelectionStartMouse,
                        _dragSelectionCurrentMouse,
                        _dragSelectionAdditive);
                }
                else
                {
                    ClearDragPreviewVisuals();
                    HandleSelectionClick(targetUnderMouse, camera, additive);
                }

                return;
            }
        }
        /// <summary>
        /// Any of three conditions blocks: text input active, pointer over studio UI, or mouse
        /// outside the studio viewport.
        /// </summary>
        private static bool IsPointerBlockedByUi()
        {
            return WorkspaceCanvasModule.IsTextInputActive() ||
                   WorkspaceCanvasModule.IsMouseOverStudioUi() ||
                   !IsMouseInsideStudioViewport();
        }


        /// <summary>
        /// Takes focus away from an InputField that is the selected object or one of its parents,
        /// then clears the EventSystem selection. Exceptions are swallowed, so a failure leaves
        /// focus as it was.
        /// </summary>
        private static void ClearStudioTextInputFocus()
        {
            try
            {
                EventSystem eventSystem = EventSystem.current;
                if (eventSystem == null || eventSystem.currentSelectedGameObject == null)
                {
                    return;
                }

                InputField inputField = eventSystem.currentSelectedGameObject.GetComponent<InputField>();
                if (inputField == null)
                {
                    inputField = eventSystem.currentSelectedGameObject.GetComponentInParent<InputField>();
                }

                if (inputField == null)
                {
                    return;
                }

                inputField.DeactivateInputField();
                eventSystem.SetSelectedGameObject(null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A failing check counts as inside, so viewport input isn't blocked by it.
        /// </summary>
        private static bool IsMouseInsideStudioViewport()
        {
            try
            {
                return WorkspaceCanvasModule.IsMouseInsideViewportFrame();
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Right mouse cancels placement only when the pointer is over studio UI or outside the
        /// viewport. Inside the free viewport it is left alone. Text input, an open modal, or an
        /// exception return false.
        /// </summary>
        private static bool ShouldRightMouseCancelPlacement()
        {
            try
            {
                if (WorkspaceCanvasModule.IsTextInputActive() || WorkspaceCanvasModule.IsModalUiOpen)
                {
                    return false;
                }

                if (IsMouseInsideStudioViewport() && !WorkspaceCanvasModule.IsMouseOverStudioUi())
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns false only when F wasn't pressed or text input is active. Every other case
        /// consumes the key and returns true, even when nothing was picked.
        /// </summary>
        private bool HandleQuickPickBuildMaterial(Camera camera)
        {
            if (!GetPlainKeyDown(KeyCode.F, "f"))
            {
                return false;
            }

            if (WorkspaceCanvasModule.IsTextInputActive())
            {
                return false;
            }

            if (camera == null || IsPointerBlockedByUi() || !IsMouseInsideStudioViewport())
            {
                return true;
            }

            bool replaceActivePlacement = IsMiddleClickReplacingActivePlacement();
            HoverTarget target;
            // If the click raycast misses, the hovered target is used, unless it is the object
            // being placed while a placement is being replaced.
            if (!FindClickTarget(camera, out target, replaceActivePlacement))
            {
                if (_hoveredTarget.IsValid)
                {
                    if (!replaceActivePlacement || !ShouldIgnoreForMiddleClickPick(_hoveredTarget))
                    {
                        target = _hoveredTarget;
                    }
                }
            }

            if (!target.IsValid || target.Piece == null)
            {
                LogClick("Build pick: F traf kein Valheim-Bauteil.");
                return true;
            }

            // The prefab name comes from ResolvePrefabNameForUndo, falling back to the cleaned
            // Piece name.
            GameObject sourceObject = target.GameObject != null ? target.GameObject : target.Piece.gameObject;
            string prefabName = ResolvePrefabNameForUndo(sourceObject);
            if (string.IsNullOrEmpty(prefabName) && target.Piece != null)
            {
                prefabName = CleanCloneName(target.Piece.name);
            }

            if (string.IsNullOrEmpty(prefabName))
            {
                LogClick("Build pick: konnte Prefab-Namen aus F-Ziel nicht bestimmen.");
                return true;
            }

            string label = TryGetPieceDisplayName(target.Piece, prefabName);
            WorkspaceCanvasModule.SelectBuildPrefabFromWorldObject(prefabName, label);

            // Records whether the left button is already held at this moment; the flag is named
            // for suppressing confirm until mouse up.
            if (QuickPickTargetAsClipboardPaste(sourceObject, prefabName, label, camera))
            {
                _quickPickSuppressConfirmUntilMouseUp = Input.GetMouseButton(0);
                LogClick("Quick-Pick: F hat '" + label + "' (" + prefabName + ") wie Ctrl+V eingefügt und Repeat-Placement aktiviert. LMB setzt, RMB/Esc beendet.");
            }
            else
            {
                ClearQuickPickRepeatState();
                LogClick("Quick-Pick: F konnte '" + label + "' (" + prefabName + ") nicht als Paste-Objekt starten.");
            }

            return true;
        }

        /// <summary>
        /// True while a direct move drag, a pending build move, or a paste move is active.
        /// </summary>
        private bool IsMiddleClickReplacingActivePlacement()
        {
            return _directMoveDragging || _activeBuildMovePending || _activeDirectMoveFromPaste;
        }

        /// <summary>
        /// When a placement is being replaced, it skips the object being placed: the root (or the
        /// object itself) that matches the active build move object either way in the hierarchy, or
        /// a selected root during a drag.
        /// </summary>
        private bool ShouldIgnoreForMiddleClickPick(HoverTarget target)
        {
            if (!IsMiddleClickReplacingActivePlacement() || !target.IsValid)
            {
                return false;
            }

            GameObject targetObject = target.GameObject;
            if (targetObject == null && target.Piece != null)
            {
                targetObject = target.Piece.gameObject;
            }

            if (targetObject == null)
            {
                return false;
            }

            GameObject root = ResolveDeletableRoot(targetObject);
            if (root == null)
            {
                root = targetObject;
            }

            if (_activeBuildMoveObject != null && IsSameObjectOrChild(root, _activeBuildMoveObject))
            {
                return true;
            }

            if (_directMoveDragging && IsSelectedObject(root))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// The active build object is always skipped while build placement is on.
        /// ignoreActivePlacement adds the middle-click rules.
        /// </summary>
        private bool ShouldRaycastIgnorePlacementBlocker(HoverTarget target, bool ignoreActivePlacement)
        {
            if (!target.IsValid)
            {
                return false;
            }

            GameObject targetObject = target.GameObject;
            if (targetObject == null && target.Piece != null)
            {
                targetObject = target.Piece.gameObject;
            }

            if (targetObject == null)
            {
                return false;
            }

            GameObject root = ResolveDeletableRoot(targetObject);
            if (root == null)
            {
                root = targetObject;
            }

            if (_buildPlacementActive && _activeBuildMoveObject != null && IsSameObjectOrChild(root, _activeBuildMoveObject))
            {
                return true;
            }

            if (ignoreActivePlacement && ShouldIgnoreForMiddleClickPick(target))
            {
                return true;
            }

            return false;
        }

        private static bool IsSameObjectOrChild(GameObject a, GameObject b)
        {
            if (a == null || b == null)
            {
                return false;
            }

            if (a == b)
            {
                return true;
            }

            Transform ta = a.transform;
            Transform tb = b.transform;
            if (ta == null || tb == null)
            {
                return false;
            }

            // The check works in either direction and at any depth; IsChildOf also holds for the
            // same transform.
            return ta.IsChildOf(tb) || tb.IsChildOf(ta);
        }

        /// <summary>
        /// Ends whichever placement is running before a quick pick starts, then clears the repeat
        /// state.
        /// </summary>
        private void CancelCurrentPlacementBeforeQuickPick()
        {
            bool wasDirectMove = _directMoveDragging;
            bool wasBuildPending = _activeBuildMovePending;
            bool wasRepeatPaste = _activeDirectMoveFromPaste && _quickPickRepeatActive;
            // Flags and staged objects are captured before EndDirectMove, since ending the move
            // may change the state they are read from.
            List<GameObject> createdRepeatObjects = wasRepeatPaste
                ? CaptureActiveDirectMoveStagedObjects()
                : null;

            if (wasDirectMove)
            {
                EndDirectMove(false);
            }

            // A pending build move is cancelled instead of deleting repeat-paste objects, because
            // the two branches are exclusive. Repeat-paste objects are deleted without undo and
            // the selection is cleared.
            if (wasBuildPending)
            {
                CancelActiveBuildMoveObject(true, true);
            }
            else if (wasRepeatPaste)
            {
                FastDeleteSelectedStagedObjectsNoUndo(createdRepeatObjects);
                ClearSelection();
            }

            ClearQuickPickRepeatState();
        }
        /// <summary>
        /// Makes the aimed object's root the only clipboard entry, at zero offset with its rotation
        /// and scale, centered at its position. It then pastes relative to the aim and starts a
        /// move. The result is false when the paste doesn't start, and the repeat state is cleared
        /// then.
        /// </summary>
        private bool QuickPickTargetAsClipboardPaste(GameObject sourceObject, string prefabName, string label, Camera camera)
        {
            if (sourceObject == null || string.IsNullOrEmpty(prefabName))
            {
                return false;
            }

            GameObject root = ResolveDeletableRoot(sourceObject);
            if (root == null)
            {
                root = sourceObject;
            }

            // The source transform and bounds are read before
            // CancelCurrentPlacementBeforeQuickPick, which may delete staged objects.
            Vector3 sourcePosition = root.transform.position;
            Quaternion sourceRotation = root.transform.rotation;
            Vector3 sourceScale = root.transform.localScale;
            string displayName = string.IsNullOrEmpty(root.name)
                ? (string.IsNullOrEmpty(label) ? prefabName : label)
                : root.name;

            Bounds bounds;
            bool hasBounds = TryGetObjectBounds(root, out bounds);

            CancelCurrentPlacementBeforeQuickPick();
            // Build snap memory is cleared on the shared Instance, so no earlier build choice is
            // restored into this pick.
            if (Instance != null)
            {
                Instance._hasLastBuildSourceSnapOffset = false;
                Instance._lastBuildSourceSnapOffset = Vector3.zero;
                Instance._lastBuildSourceSnapIndex = -1;
                Instance._lastBuildSourceSnapPrefabName = string.Empty;
            }

            ClearBuildPlacementPrefab();
            ClearPastePlacementMemory();

            _clipboardObjects.Clear();
            _clipboardCenter = sourcePosition;
            _clipboardHasBounds = hasBounds;
            _clipboardBounds = bounds;

            ClipboardObjectState state = new ClipboardObjectState();
            state.PrefabName = prefabName;
            state.DisplayName = displayName;
            state.OffsetFromCenter = Vector3.zero;
            state.Rotation = sourceRotation;
            state.LocalScale = sourceScale;
            _clipboardObjects.Add(state);

            // The key is built after the single entry is added, so it describes this clipboard.
            _activeClipboardMemorySignature = BuildClipboardSnapMemorySignature();
            _quickPickRepeatActive = true;
            _quickPickRepeatPrefabName = prefabName;
            _quickPickRepeatLabel = label ?? prefabName;

            // try/finally restores the original-location setting even if the paste throws.
            bool previousPasteAtOriginalLocation = _pasteAtOriginalLocation;
            try
            {
                // F always pastes relative to the current aim, even if normal Ctrl+V mode is
                // configured as original-location paste. The target is treated as a clipboard object.
                _pasteAtOriginalLocation = false;
                bool started = PasteClipboardAndStartMove(camera);
                if (!started)
                {
                    ClearQuickPickRepeatState();
                }

                return started;
            }
            finally
            {
                _pasteAtOriginalLocation = previousPasteAtOriginalLocation;
            }
        }
        /// <summary>
        /// Finds which snap point of sourceObject the cursor aims at, in that object's local space.
        /// ApplyQuickPickSourceSnapLocalPoint turns it back into world space on the placed root.
        /// </summary>
        private bool TryGetQuickPickAimedSnapLocalPoint(GameObject sourceObject, Camera camera, out Vector3 localSnapPoint)
        {
            localSnapPoint = Vector3.zero;
            if (sourceObject == null || camera == null)
            {
                return false;
            }

            Ray ray = camera.ScreenPointToRay(Input.mousePosition);
            // All layers are hit and triggers ignored. RaycastAll returns hits in no set order, so
            // they are sorted by distance next.
            RaycastHit[] hits = Physics.RaycastAll(ray, _selectionRange, ~0, QueryTriggerInteraction.Ignore);
            if (hits == null || hits.Length == 0)
            {
                return false;
            }

            Array.Sort(hits, delegate(RaycastHit a, RaycastHit b)
            {
                return a.distance.CompareTo(b.distance);
            });

            // The nearest qualifying hit decides. If it yields no snap point, the method returns
            // false instead of trying farther hits.
            for (int i = 0; i < hits.Length; i++)
            {
                Collider hitCollider = hits[i].collider;
                if (hitCollider == null || hitCollider.isTrigger)
                {
                    continue;
                }

                GameObject hitObject = hitCollider.gameObject;
                if (hitObject == null || SelectionGlow.IsGlowObject(hitObject) || IsMoveGizmoObject(hitObject) || IsRotationGizmoObject(hitObject))
                {
                    continue;
                }

                HoverTarget target = ResolveTargetFromCollider(hitCollider);
                if (!target.IsValid)
                {
                    continue;
                }

                if (!IsSameObjectOrChild(target.GameObject, sourceObject))
                {
                    continue;
                }

                if (ShouldRaycastIgnorePlacementBlocker(target, true))
                {
                    continue;
                }

                Vector3 exactHitPoint = hits[i].point;
                Vector3 aimedSnapPoint;
                // TryFindVanillaPieceSnapPoint is tried first. Otherwise the collected snap point
                // nearest the hit is used.
                if (!TryFindVanillaPieceSnapPoint(sourceObject, exactHitPoint, out aimedSnapPoint))
                {
                    List<Vector3> localSnapPoints = new List<Vector3>(16);
                    CollectPieceSnapPoints(sourceObject, localSnapPoints);
                    if (localSnapPoints.Count == 0)
                    {
                        return false;
                    }

                    int aimedSnapIndex = FindClosestSnapPointIndex(localSnapPoints, exactHitPoint);
                    if (aimedSnapIndex < 0 || aimedSnapIndex >= localSnapPoints.Count)
                    {
                        return false;
                    }

                    aimedSnapPoint = localSnapPoints[aimedSnapIndex];
                }

                localSnapPoint = sourceObject.transform.InverseTransformPoint(aimedSnapPoint);
                return true;
            }

            return false;
        }

        private void ApplyQuickPickSourceSnapLocalPoint(Vector3 localSnapPoint, Camera camera)
        {
            if (_directMoveStartStates.Count == 0 || _directMoveSourceSnapOffsets.Count == 0)
            {
                return;
            }

            MoveObjectState rootState = _directMoveStartStates[0];
            GameObject rootObject = rootState != null && rootState.GameObject != null
                ? rootState.GameObject
                : (rootState != null && rootState.Transform != null ? rootState.Transform.gameObject : null);

            if (rootObject == null || rootObject.transform == null)
            {
                return;
            }

            // The local point is re-expressed on the placed root and made relative to the start
            // center, so it can be compared with the source snap offsets.
            Vector3 requestedWorldOffset = rootObject.transform.TransformPoint(localSnapPoint) - _directMoveStartCenter;
            int requestedIndex = FindClosestSourceOffsetIndex(requestedWorldOffset);
            if (requestedIndex < 0 || requestedIndex >= _directMoveSourceSnapOffsets.Count)
            {
                return;
            }

            _directMoveSourceSnapIndex = requestedIndex;
            _directMoveSnapCycle = 0;
            _directMoveLastSnapTargetId = 0;

            // The move is updated at once so the new source point shows without waiting for the
            // next frame. The log shows the index counting from 1.
            UpdateDirectMove(camera);
            LogClick("Quick-Pick: Quell-Snap-Punkt passend zum anvisierten Snap-Punkt gewählt (" + (requestedIndex + 1).ToString() + "/" + _directMoveSourceSnapOffsets.Count.ToString() + ").");
        }

        /// <summary>
        /// Also clears the paste confirm suppression, not only the quick-pick flags.
        /// </summary>
        private void ClearQuickPickRepeatState()
        {
            _quickPickRepeatActive = false;
            _quickPickSuppressConfirmUntilMouseUp = false;
            _pasteSuppressConfirmUntilMouseUp = false;
            _quickPickRepeatLabel = string.Empty;
            _quickPickRepeatPrefabName = string.Empty;
        }

        /// <summary>
        /// True only when instant confirm mode is on and the active move comes from a paste.
        /// </summary>
        private bool IsPasteInstantConfirmMode()
        {
            return IsInstantPlacementConfirmMode() && _activeDirectMoveFromPaste;
        }
    }
}
