/*
 * Moves the current selection in two ways: by dragging a single arrow of the move gizmo, and by a
 * "direct move" that is started with the SelectionMove shortcut, follows the cursor, and ends on a
 * confirming click or on Escape or a right-click cancel. HandleDirectMoveInput is the per-frame
 * entry point. It switches from Select to Move, hands arrow presses to HandleMoveGizmoInput, and
 * handles build, paste, blueprint-ghost and quick-pick placements. An arrow drag captures each
 * object's start state, writes start plus one shared delta every frame, and turns the result into
 * one undo batch on release. A direct move keeps a base delta and reference points (start world
 * point and mouse position) that are reset whenever snapping, freezing or point snap changes the
 * position, so cursor motion continues from the new spot.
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
        /// Runs once per frame while the button is held. It projects the cursor's travel on the
        /// drag plane, measured from the point grabbed at drag start, onto the axis. For example,
        /// with axis (1,0,0), a start point of (2,0,5) and a hit at (3.5,1,5), the dot product
        /// gives 1.5 and the delta is (1.5,0,0). Every object is then placed at its own captured
        /// start position plus that delta, so rounding never builds up across frames.
        /// </summary>
        private void UpdateMoveDrag(Camera camera)
        {
            if (!_moveDragging || camera == null || _activeMoveAxis == MoveAxis.None)
            {
                return;
            }

            Ray ray = camera.ScreenPointToRay(Input.mousePosition);
            float enter;
            // If the ray runs parallel to the plane or meets it behind the camera, the frame is
            // skipped and the objects keep last frame's position.
            if (!_moveDragPlane.Raycast(ray, out enter))
            {
                return;
            }

            Vector3 axis = GetDirectMoveAxisVector(_activeMoveAxis, camera);
            Vector3 worldPoint = ray.GetPoint(enter);
            float axisDistance = Vector3.Dot(worldPoint - _moveDragStartWorldPoint, axis);
            // Blueprint ghosts scale the travel by a sensitivity factor, and they also skip all
            // snapping below.
            if (_blueprintGhostPending)
            {
                axisDistance *= BlueprintGhostGizmoSensitivity;
            }

            Vector3 delta = axis * axisDistance;
            // Snapping needs snap-to-object on and free placement off. Point snap is tried first.
            // When it fails it hands back the unchanged delta, so ApplyObjectSnap always works
            // from the raw axis delta.
            if (!_blueprintGhostPending && !_moveFreePlacement && _moveSnapToObject)
            {
                Vector3 pointSnappedDelta;
                if (!TryApplyMoveDragPointSnap(delta, axis, out pointSnappedDelta))
                {
                    delta = ApplyObjectSnap(pointSnappedDelta, _activeMoveAxis);
                }
                else
                {
                    delta = pointSnappedDelta;
                }
            }

            // Entries whose object was destroyed during the drag are skipped, while the rest still
            // move.
            for (int i = 0; i < _moveDragStartStates.Count; i++)
            {
                MoveObjectState state = _moveDragStartStates[i];
                if (state == null || state.Transform == null)
                {
                    continue;
                }

                state.Transform.position = state.StartPosition + delta;
            }

            // The selection is refreshed before the gizmo is repositioned, so the gizmo follows
            // the moved objects in the same frame.
            RefreshSelection();
            UpdateMoveGizmo(camera);
        }

        /// <summary>
        /// Ends an arrow drag. With commit it records end transforms, persists them, and pushes one
        /// undo entry. Without commit, or with nothing captured, it only drops the drag state and
        /// leaves the transforms where the last UpdateMoveDrag put them.
        /// </summary>
        private void EndMoveDrag(bool commit)
        {
            if (!_moveDragging)
            {
                return;
            }

            // The axis is kept before it is reset, because the commit log below still reports it.
            MoveAxis committedAxis = _activeMoveAxis;
            _moveDragging = false;
            _activeMoveAxis = MoveAxis.None;
            HighlightMoveGizmoAxis(MoveAxis.None);

            if (!commit || _moveDragStartStates.Count == 0)
            {
                _moveDragStartStates.Clear();
                _moveSnapTargets.Clear();
                _moveDragHasStartBounds = false;
                return;
            }

            MoveSelectionBatch batch = new MoveSelectionBatch();
            float maximumDistance = 0f;
            for (int i = 0; i < _moveDragStartStates.Count; i++)
            {
                MoveObjectState state = _moveDragStartStates[i];
                if (state == null || state.Transform == null)
                {
                    continue;
                }

                // End rotation and scale are stored along with position, so the undo entry holds
                // the whole transform even though this drag only changes position.
                state.EndPosition = state.Transform.position;
                state.EndRotation = state.Transform.rotation;
                state.EndLocalScale = state.Transform.localScale;
                PersistMoveStateTransform(state);

                // Only the largest single-object travel decides whether undo is recorded. With
                // moves of 0.02 and 0.5 the maximum is 0.5. A drag where every object moved less
                // than MoveUndoMinDistance still persists its transforms but adds no undo entry.
                float distance = Vector3.Distance(state.StartPosition, state.EndPosition);
                if (distance > maximumDistance)
                {
                    maximumDistance = distance;
                }

                batch.Objects.Add(state);
            }

            if (batch.Objects.Count > 0 && maximumDistance >= MoveUndoMinDistance)
            {
                // A new move clears redo. The move batch and its action type are pushed onto two
                // parallel stacks, and both are then trimmed to their limits.
                ClearRedoHistory();
                _moveUndoStack.Push(batch);
                _undoActionStack.Push(UndoActionType.Move);
                TrimMoveUndoStack();
                TrimUndoActionStack();

                LogClick("Move: committed " + batch.Objects.Count + " object(s) on " + committedAxis + ". Ctrl+Z reverts this move. Undo history: " + _moveUndoStack.Count + "/" + UndoHistoryLimit + ".");
            }

            // Start states, snap targets and the bounds flag belong to a single drag, so they are
            // cleared whether or not an undo entry was written.
            _moveDragStartStates.Clear();
            _moveSnapTargets.Clear();
            _moveDragHasStartBounds = false;
            // When an arrow drag ran inside an active direct move, the direct move is rebased on
            // the committed transform so cursor-follow continues from there. There is no camera
            // parameter here, so the active editor camera is used, falling back to Camera.main.
            if (commit && _directMoveDragging)
            {
                Camera editorCamera = EditorHost.ActiveCamera != null ? EditorHost.ActiveCamera : Camera.main;
                RebaseDirectMoveFromCurrentTransform(editorCamera);
            }
            RefreshSelection();
        }

        /// <summary>
        /// A left press on an arrow of the move gizmo starts an axis drag; while it runs, the
        /// held button moves the selection and the release commits it. Returns true whenever the
        /// gizmo took the input.
        /// </summary>
        private bool HandleMoveGizmoInput(Camera camera)
        {
            if (_moveDragging)
            {
                if (Input.GetMouseButtonUp(0))
                {
                    EndMoveDrag(true);
                    return true;
                }

                if (Input.GetMouseButton(0))
                {
                    UpdateMoveDrag(camera);
                    return true;
                }

                // A release that never arrived as an up event, such as with focus lost, still
                // commits, so the drag never stays stuck on.
                EndMoveDrag(true);
                return true;
            }

            // New arrow drags start only in Move mode without rotation mode, with a camera, and
            // with something selected. Otherwise the input is left for other handlers.
            if (_toolMode != StudioToolMode.Move || _rotationMode || camera == null || _selectedTargets.Count == 0)
            {
                return false;
            }

            if (!Input.GetMouseButtonDown(0) || IsPointerBlockedByUi())
            {
                return false;
            }

            MoveAxis axis;
            if (!TryPickMoveAxis(camera, out axis))
            {
                return false;
            }

            // A false result from BeginMoveDrag, such as no capturable objects or a plane miss,
            // also leaves the click unconsumed.
            return BeginMoveDrag(axis, camera);
        }

        /// <summary>
        /// The drag plane contains the axis and faces the camera as far as it can, so the cursor
        /// ray meets it at a usable angle; travel is later projected onto the axis. Snap targets and
        /// the selection's own snap points are gathered once, at the start.
        /// </summary>
        private bool BeginMoveDrag(MoveAxis axis, Camera camera)
        {
            _moveDragStartStates.Clear();
            CaptureMoveStartStates(_moveDragStartStates);
            if (_moveDragStartStates.Count == 0)
            {
                return false;
            }

            Vector3 axisVector = GetDirectMoveAxisVector(axis, camera);
            Vector3 anchor = _moveGizmoRoot != null ? _moveGizmoRoot.transform.position : GetSelectionCenter();
            // Crossing the axis with (forward × axis) gives the part of the camera forward vector
            // that is perpendicular to the axis, so the plane contains the axis. For example, axis
            // (1,0,0) with forward (0,0,1) gives forward × axis = (0,1,0), then axis × (0,1,0) =
            // (0,0,1), a plane facing the camera.
            Vector3 normal = Vector3.Cross(axisVector, Vector3.Cross(camera.transform.forward, axisVector));
            // When the camera looks almost straight along the axis the cross product nearly
            // vanishes. The plane then simply faces the camera, and projected travel along the
            // axis stays close to zero.
            if (normal.sqrMagnitude < 0.0001f)
            {
                normal = camera.transform.forward;
            }

            _moveDragPlane = new Plane(normal.normalized, anchor);
            Ray ray = camera.ScreenPointToRay(Input.mousePosition);
            float enter;
            if (!_moveDragPlane.Raycast(ray, out enter))
            {
                // A miss clears the captured states so no half-started drag is left behind.
                _moveDragStartStates.Clear();
                return false;
            }

            _moveDragStartWorldPoint = ray.GetPoint(enter);
            // The start center is the reference that every source snap offset below, and every
            // later source point, is measured from.
            _moveDragStartCenter = GetSelectionCenter();
            _moveDragHasStartBounds = TryGetSelectionBoundsFromMoveStates(_moveDragStartStates, out _moveDragStartSelectionBounds);
            RefreshMoveSnapTargets(_moveDragStartCenter);
            _moveDragSourceSnapOffsets.Clear();
            for (int i = 0; i < _moveDragStartStates.Count; i++)
            {
                MoveObjectState state = _moveDragStartStates[i];
                if (state == null || state.GameObject == null)
                {
                    continue;
                }

                // Each object's snap points are gathered into scratch storage and stored as
                // offsets from the start center. Duplicates are dropped, so shared corners of
                // adjacent pieces are tested only once.
                _sourceSnapScratchPoints.Clear();
                CollectPieceSnapPoints(state.GameObject, _sourceSnapScratchPoints);
                for (int p = 0; p < _sourceSnapScratchPoints.Count; p++)
                {
                    AddUniqueVector(_moveDragSourceSnapOffsets, _sourceSnapScratchPoints[p] - _moveDragStartCenter);
                }
            }

            // The drag flags are set only after every step has succeeded, so an early return never
            // leaves _moveDragging true.
            _activeMoveAxis = axis;
            _moveDragging = true;
            HighlightMoveGizmoAxis(axis);
            LogClick("Move: dragging " + axis + " arrow.");
            return true;
        }

        /// <summary>
        /// Shifts the drag delta along the axis so that one of the selection's snap points lands on
        /// a target snap point within MoveSnapDistance. The pair must also lie within that distance
        /// sideways. On false snappedDelta is the unchanged delta.
        /// </summary>
        private bool TryApplyMoveDragPointSnap(Vector3 delta, Vector3 axisVector, out Vector3 snappedDelta)
        {
            snappedDelta = delta;
            if (!IsMoveSnapAxisEnabled(_activeMoveAxis) || _moveSnapTargets.Count == 0 || _moveDragSourceSnapOffsets.Count == 0 || axisVector.sqrMagnitude < 0.0001f)
            {
                return false;
            }

            // Normalised so that the dot products below are true distances along the axis.
            axisVector.Normalize();
            // Source points are rebuilt each call from the start center plus the current delta
            // plus each stored offset.
            Vector3 currentCenter = _moveDragStartCenter + delta;
            // Starting the best distance at the snap range means only pairs strictly closer along
            // the axis are accepted, and the closest pair over all targets wins.
            float bestDistance = MoveSnapDistance;
            float bestDelta = 0f;
            bool found = false;
            for (int ti = 0; ti < _moveSnapTargets.Count; ti++)
            {
                MoveSnapTarget target = _moveSnapTargets[ti];
                if (target == null || target.GameObject == null || target.SnapPoints == null)
                {
                    continue;
                }

                for (int pi = 0; pi < target.SnapPoints.Count; pi++)
                {
                    Vector3 point = target.SnapPoints[pi];
                    for (int si = 0; si < _moveDragSourceSnapOffsets.Count; si++)
                    {
                        Vector3 sourcePoint = currentCenter + _moveDragSourceSnapOffsets[si];
                        // The signed distance along the axis that would carry this source point
                        // level with the target point.
                        float signed = Vector3.Dot(point - sourcePoint, axisVector);
                        float absolute = Mathf.Abs(signed);
                        if (absolute >= bestDistance)
                        {
                            continue;
                        }

                        // This rejects pairs whose sideways gap after the shift is larger than the
                        // snap range. For example, with a range of 0.5, source (0,0,0), target
                        // (0.3,0.2,0) and axis X, the signed distance is 0.3 and the sideways gap
                        // is 0.2, so the pair is accepted with a best distance of 0.3.
                        if (((sourcePoint + axisVector * signed) - point).magnitude > MoveSnapDistance)
                        {
                            continue;
                        }

                        bestDistance = absolute;
                        bestDelta = signed;
                        found = true;
                    }
                }
            }

            if (!found)
            {
                return false;
            }

            // The correction is added on top of the raw delta, so the snapped result still lies on
            // the drag axis.
            snappedDelta = delta + axisVector * bestDelta;
            return true;
        }

        private bool HandleDirectMoveInput(Camera camera)
        {
            if (camera == null)
            {
                return false;
            }

            // Outside Move mode only one case is handled: in Select mode with a selection, the
            // SelectionMove shortcut switches to Move and starts a direct move in the same frame.
            if (_toolMode != StudioToolMode.Move)
            {
                if (_toolMode == StudioToolMode.Select &&
                    _selectedTargets.Count > 0 &&
                    !IsPointerBlockedByUi() &&
                    UI.Studio.StudioShortcutBindings.IsShortcutDown("SelectionMove"))
                {
                    SetToolMode(StudioToolMode.Move);
                    LogClick("Move G: switched from Select to Move and started direct move.");
                    return BeginDirectMove(camera);
                }

                return false;
            }

            // If the dismiss shortcut finds nothing to dismiss, input falls through to the normal
            // handling below.
            if (GetBuildDismissShortcutDown())
            {
                if (TryDismissActiveBuildPlacement())
                {
                    return true;
                }
            }

            // A pending build object in rotation mode takes all input. Only a left click that is
            // inside the viewport and not over UI confirms the placement.
            if (_activeBuildMovePending && _rotationMode)
            {
                // This suppression flag is cleared once the button is no longer held. If that
                // frame is the release itself, the frame is consumed, so the release of the click
                // that set the flag never counts as a confirm.
                if (_buildSuppressConfirmUntilMouseUp && !Input.GetMouseButton(0))
                {
                    _buildSuppressConfirmUntilMouseUp = false;
                    if (Input.GetMouseButtonUp(0))
                    {
                        return true;
                    }
                }

                if (Input.GetMouseButtonDown(0))
                {
                    if (IsPointerBlockedByUi() || !IsMouseInsideStudioViewport())
                    {
                        return true;
                    }

                    // The source snap and rotation are recorded before EndDirectMove, so they
                    // describe the placement being confirmed.
                    RememberLastBuildSourceSnapBeforeEnd(camera);
                    RememberLastCommittedBuildRotation(_activeBuildMoveObject);
                    EndDirectMove(true);
                    _rotationMode = false;
                    HideRotationGizmo();

                    CommitActiveBuildMoveObject(camera);

                    LogClick("Build: confirmed placement from rotation gizmo.");

                    return true;
                }

                // Any other input in this state is consumed, so nothing behind the rotation gizmo
                // reacts.
                return true;
            }

            if (_directMoveDragging)
            {
                // Axis and Q/E keys are read first in every frame of a direct move, before any
                // click handling.
                UpdateDirectMoveAxisShortcuts(camera);

                // An arrow drag started or running on the gizmo takes priority. While it is active
                // the rest of this branch is skipped.
                if (HandleMoveGizmoInput(camera))
                {
                    return true;
                }

                // Pressing the move shortcut again shows the axis gizmo and rebases, but only
                // during paste or build placement. During an ordinary direct move the key falls
                // through unhandled.
                if (UI.Studio.StudioShortcutBindings.IsShortcutDown("SelectionMove"))
                {
                    if (_activeDirectMoveFromPaste || _activeBuildMovePending)
                    {
                        _moveGizmoExplicitlyRequested = true;
                        RebaseDirectMoveFromCurrentTransform(camera);
                        UpdateMoveGizmo(camera);
                        UpdateRotationGizmo(camera);
                        LogClick("Move G: Achsen-Gizmo aktiv. Rote/grüne/blaue Pfeile ziehen oder X/Y/Z für Feinjustierung. R = Rotationsring. LMB in der Leere bestätigt die Platzierung.");
                        return true;
                    }
                }

                // Cancel is Escape, or a right click when ShouldRightMouseCancelPlacement allows
                // it. The placement kind and the staged paste objects are read before
                // EndDirectMove(false) resets the direct-move state.
                if (Input.GetKeyDown(KeyCode.Escape) || (Input.GetMouseButtonDown(1) && ShouldRightMouseCancelPlacement()))
                {
                    bool wasBuildPlacement = _activeBuildMovePending;
                    bool wasPastePlacement = _activeDirectMoveFromPaste;
                    bool wasQuickPickRepeatPlacement = wasPastePlacement && _quickPickRepeatActive;
                    List<GameObject> deferredCancelTargets = wasPastePlacement ? CaptureActiveDirectMoveStagedObjects() : null;
                    EndDirectMove(false);
                    if (wasBuildPlacement)
                    {
                        CancelActiveBuildMoveObject(true, true);
                        LogClick("Build: cancelled selected build object before commit.");
                    }
                    else if (wasPastePlacement)
                    {
                        // A cancelled paste deletes its staged objects without undo and returns to
                        // Select mode, which also ends any quick-pick repeat.
                        FastDeleteSelectedStagedObjectsNoUndo(deferredCancelTargets);
                        SetToolMode(StudioToolMode.Select);
                        ClearQuickPickRepeatState();
                        LogClick(wasQuickPickRepeatPlacement ?
                            "Quick-Pick: Repeat-Placement beendet und aktuelle Vorschau entfernt." :
                            "Paste: unbestätigte Vorschau verworfen und entfernt.");
                    }

                    return true;
                }

                if (_blueprintGhostPending)
                {
                    // Enter places a blueprint ghost where it is. If it was not yet placed, one
                    // position update and a preview placement run first, and then the move is
                    // committed.
                    bool placeAtCurrentLocationShortcut = Input.GetKeyDown(KeyCode.Return) ||
                                                          Input.GetKeyDown(KeyCode.KeypadEnter);
                    if (placeAtCurrentLocationShortcut)
                    {
                        if (!_blueprintGhostPlaced)
                        {
                            UpdateDirectMove(camera);
                            PlaceBlueprintGhostPreview(camera);
                        }

                        RememberLastPasteSourceSnapBeforeEnd(null);
                        EndDirectMove(true);
                        return true;
                    }
                }

                // The five suppression flags below are handled the same way. Each one consumes
                // only the release frame of the click that set it, and then clears itself.
                if (_buildSuppressConfirmUntilMouseUp && !Input.GetMouseButton(0))
                {
                    _buildSuppressConfirmUntilMouseUp = false;
                    if (Input.GetMouseButtonUp(0))
                    {
                        return true;
                    }
                }

                if (_quickPickSuppressConfirmUntilMouseUp && !Input.GetMouseButton(0))
                {
                    _quickPickSuppressConfirmUntilMouseUp = false;
                    if (Input.GetMouseButtonUp(0))
                    {
                        return true;
                    }
                }

                if (_pasteSuppressConfirmUntilMouseUp && !Input.GetMouseButton(0))
                {
                    _pasteSuppressConfirmUntilMouseUp = false;
                    if (Input.GetMouseButtonUp(0))
                    {
                        return true;
                    }
                }

                if (_directMoveTargetSnapSuppressConfirmUntilMouseUp && !Input.GetMouseButton(0))
                {
                    _directMoveTargetSnapSuppressConfirmUntilMouseUp = false;
                    if (Input.GetMouseButtonUp(0))
                    {
                        return true;
                    }
                }

                if (_directMoveSourceSnapSuppressConfirmUntilMouseUp && !Input.GetMouseButton(0))
                {
                    _directMoveSourceSnapSuppressConfirmUntilMouseUp = false;
                    if (Input.GetMouseButtonUp(0))
                    {
                        return true;
                    }
                }

                // The pickers are refreshed before the click is judged, so freeze state and marker
                // positions match what the user sees this frame.
                RefreshDirectMoveSourceSnapPicker(camera);
                RefreshDirectMoveTargetSnapPicker(camera);

                if (Input.GetMouseButtonDown(0))
                {
                    // Clicks over UI are swallowed. During build placement, clicks outside the
                    // viewport are swallowed as well.
                    if (IsPointerBlockedByUi() || (_activeBuildMovePending && !IsMouseInsideStudioViewport()))
                    {
                        return true;
                    }

                    if (!_blueprintGhostPending && ShouldDeferDirectMoveConfirmClick())
                    {
                        return true;
                    }

                    // Clicking on snap markers is available for ghosts, in non-instant confirm
                    // mode, or while T is held. A source marker hit is checked before a target
                    // marker hit. Either one sets a suppression flag, so the release of this click
                    // does not confirm.
                    if (_blueprintGhostPending || !IsInstantPlacementConfirmMode() || Input.GetKey(KeyCode.T))
                    {
                        if (TryApplyDirectMoveVisibleSourceSnap(camera, Input.mousePosition))
                        {
                            _directMoveSourceSnapSuppressConfirmUntilMouseUp = true;
                            return true;
                        }

                        if (TryApplyDirectMoveVisibleTargetSnap(camera, Input.mousePosition))
                        {
                            _directMoveTargetSnapSuppressConfirmUntilMouseUp = true;
                            return true;
                        }
                    }

                    // For ghosts, Ctrl or Command with a click pins a point-snap target instead of
                    // placing.
                    if (_blueprintGhostPending && IsCtrlOrCommandDown())
                    {
                        TryPinDirectMoveSnapTarget(camera);
                        return true;
                    }

                    // For ghosts a plain click never ends the move. A click with T held that
                    // missed every marker does nothing, and otherwise the ghost preview is placed
                    // once.
                    if (_blueprintGhostPending)
                    {
                        if (Input.GetKey(KeyCode.T))
                        {
                            return true;
                        }

                        if (!_blueprintGhostPlaced)
                        {
                            UpdateDirectMove(camera);
                            PlaceBlueprintGhostPreview(camera);
                        }
                        return true;
                    }

                    if (IsCtrlOrCommandDown())
                    {
                        TryPinDirectMoveSnapTarget(camera);
                        return true;
                    }

                    // The placement kind is read before EndDirectMove, which is where the paste
                    // and build state it depends on ends. Quick-pick repeat counts only for paste
                    // moves that are not build placements.
                    bool buildPlacement = _activeBuildMovePending;
                    bool quickPickRepeatPlacement = !buildPlacement && _quickPickRepeatActive && _activeDirectMoveFromPaste;
                    if (buildPlacement)
                    {
                        UpdateDirectMove(camera);
                        RememberLastBuildSourceSnapBeforeEnd(camera);
                        RememberLastCommittedBuildRotation(_activeBuildMoveObject);
                    }
                    else if (_activeDirectMoveFromPaste)
                    {
                        UpdateDirectMove(camera);
                        RememberLastPasteSourceSnapBeforeEnd(camera);
                    }

                    EndDirectMove(true);

                    // Rotation mode is turned off only for build and quick-pick repeat placements.
                    // An ordinary move keeps it.
                    if (_rotationMode && (buildPlacement || quickPickRepeatPlacement))
                    {
                        _rotationMode = false;
                        HideRotationGizmo();
                    }

                    if (buildPlacement)
                    {
                        CommitActiveBuildMoveObject(camera);
                    }
                    else if (quickPickRepeatPlacement)
                    {
                        // A quick-pick repeat immediately starts the next placement. If that
                        // fails, the repeat state is cleared so the next click behaves normally.
                        if (!TryStartNextQuickPickRepeat(camera))
                        {
                            ClearQuickPickRepeatState();
                            LogClick("Quick-Pick: Repeat-Placement konnte nicht fortgesetzt werden.");
                        }
                    }

                    return true;
                }

                // While the source picker is frozen the object does not follow the cursor. Only
                // pickers and gizmos are redrawn.
                if (_directMoveSourceSnapFreezeActive)
                {
                    RefreshDirectMoveSourceSnapPicker(camera);
                    RefreshDirectMoveTargetSnapPicker(camera);
                    UpdateMoveGizmo(camera);
                    UpdateRotationGizmo(camera);
                    return true;
                }

                // While an arrow or rotation drag is running, that drag owns the transform, so the
                // direct move only redraws the gizmos.
                if (!_moveDragging && !_rotationDragging)
                {
                    UpdateDirectMove(camera);
                }
                else
                {
                    UpdateMoveGizmo(camera);
                    UpdateRotationGizmo(camera);
                }

                return true;
            }

            // With no direct move running, one only starts on the shortcut, with a selection, and
            // with the pointer free of UI.
            if (_selectedTargets.Count == 0 || IsPointerBlockedByUi())
            {
                return false;
            }

            return UI.Studio.StudioShortcutBindings.IsShortcutDown("SelectionMove") && BeginDirectMove(camera);
        }

        private bool BeginDirectMove(Camera camera)
        {
            if (camera == null || _selectedTargets.Count == 0)
            {
                return false;
            }

            // A running arrow drag is committed first, so its undo entry is recorded before new
            // start states are captured from the moved positions.
            if (_moveDragging)
            {
                EndMoveDrag(true);
            }

            _directMoveStartStates.Clear();
            CaptureMoveStartStates(_directMoveStartStates);
            if (_directMoveStartStates.Count == 0)
            {
                return false;
            }

            HoldMoveStatesStructuralIntegrityUntilEditorExit(_directMoveStartStates, "Move G");

            _directMoveStartCenter = GetSelectionCenter();
            _directMoveHasStartBounds = TryGetSelectionBoundsFromMoveStates(_directMoveStartStates, out _directMoveStartSelectionBounds);
            _moveDragStartSelectionBounds = _directMoveStartSelectionBounds;
            _moveDragHasStartBounds = _directMoveHasStartBounds;
            // The current delta is the offset now applied from the start center. The base delta is
            // the offset that cursor-relative motion starts from again after each rebase. Both
            // begin at zero, and all snap cycle and pinned-reference state is reset with them.
            _directMoveCurrentDelta = Vector3.zero;
            _directMoveBaseDelta = Vector3.zero;
            _directMoveSnapCycle = 0;
            _directMoveSourceSnapIndex = -1;
            _directMoveLastSnapTargetId = 0;
            ClearDirectMovePinnedSnapReference();
            _directMoveStartMousePosition = Input.mousePosition;
            _directMoveHasCursorMovement = false;
            // The pending paste flag is used up here. It marks this move as a paste placement,
            // keeps the gizmo hidden until it is requested, and lets a non-empty paste signature
            // replace the one computed from the current selection.
            bool appliedPasteSnapRestore = _pendingPasteSnapRestore;
            _activeDirectMoveFromPaste = appliedPasteSnapRestore;
            RefreshMoveSnapTargets(_directMoveStartCenter);
            RefreshDirectMoveSourceSnapOffsets();
            _moveGizmoExplicitlyRequested = !appliedPasteSnapRestore;
            _pendingPasteSnapRestore = false;
            _activeDirectMoveSnapSignature = BuildDirectMoveSnapMemorySignature();
            if (_activeDirectMoveFromPaste && !string.IsNullOrEmpty(_pendingPasteSnapMemorySignature))
            {
                _activeDirectMoveSnapSignature = _pendingPasteSnapMemorySignature;
            }
            _pendingPasteSnapMemorySignature = string.Empty;
            // Build and quick-pick repeat placements skip restoring the last paste source snap,
            // and they also skip the automatic source point choice below.
            bool buildPlacement = _activeBuildMovePending || _quickPickRepeatActive;
            if (!buildPlacement)
            {
                RestoreLastPasteSourceSnapIfNeeded();
            }

            _directMoveAxis = MoveAxis.None;
            _directMoveDragging = true;
            HighlightMoveGizmoAxis(MoveAxis.None);
            ResetDirectMovePlane(camera, _directMoveStartCenter);
            Vector3 hitPoint;
            // The grab point is chosen in order: a hit on a selected object, then the cursor point
            // on the move plane, and finally the start center with no grab offset.
            if (TryFindSelectedHitPoint(camera, out hitPoint))
            {
                _directMoveStartWorldPoint = hitPoint;
                _directMoveGrabOffset = hitPoint - _directMoveStartCenter;
                _directMoveHasGrabOffset = true;
            }
            else if (TryGetDirectMoveCursorPoint(camera, out _directMoveStartWorldPoint))
            {
                _directMoveGrabOffset = _directMoveStartWorldPoint - _directMoveStartCenter;
                _directMoveHasGrabOffset = true;
            }
            else
            {
                _directMoveStartWorldPoint = _directMoveStartCenter;
                _directMoveGrabOffset = Vector3.zero;
                _directMoveHasGrabOffset = false;
            }

            if (!buildPlacement && _directMoveSourceSnapOffsets.Count > 0)
            {
                // The returned index is range-checked before use, so a negative or stale result
                // leaves the source index at -1, meaning automatic.
                int autoSourceIndex = FindClosestSourceOffsetIndex(_directMoveStartWorldPoint - _directMoveStartCenter);
                if (autoSourceIndex >= 0 && autoSourceIndex < _directMoveSourceSnapOffsets.Count)
                {
                    _directMoveSourceSnapIndex = autoSourceIndex;
                }
            }

            if (!_activeBuildMovePending)
            {
                LogClick("Move G: direct move armed at current position (" + (_moveFreePlacement ? "free" : "snap") + "), with the nearest source snap point active. Q/E cycles source points; 4 starts explicit point-to-point snap.");
            }
            else
            {
                LogClick("Build/Move: Platzierung aktiv. 4 schaltet Punkt-Snap an: Source-Punkt am bewegten Objekt und Ziel-Punkt am Hover-Objekt wählen.");
            }

            return true;
        }

        private void UpdateDirectMoveAxisShortcuts(Camera camera)
        {
            // Each frame handles at most one key. Q and E are checked before X, Z and Y, so a
            // frame with several keys pressed only cycles the snap point.
            if (GetDirectMoveSnapKeyDown(KeyCode.Q, "q"))
            {
                CycleDirectMoveSnap(-1, camera);
            }
            else if (GetDirectMoveSnapKeyDown(KeyCode.E, "e"))
            {
                CycleDirectMoveSnap(1, camera);
            }
            else if (GetPlainKeyDown(KeyCode.X, "x"))
            {
                ToggleDirectMoveAxis(MoveAxis.X, camera);
            }
            else if (GetPlainKeyDown(KeyCode.Z, "z"))
            {
                ToggleDirectMoveAxis(MoveAxis.Z, camera);
            }
            else if (GetPlainKeyDown(KeyCode.Y, "y"))
            {
                ToggleDirectMoveAxis(MoveAxis.Y, camera);
            }
        }


        private bool GetDirectMoveSnapKeyDown(KeyCode keyCode, string keyName)
        {
            // While a Ctrl point snap is active, either SafeGetKeyDown or Input.GetKeyDown
            // triggers the key. Otherwise GetPlainKeyDown alone decides.
            if (_directMoveCtrlPointSnapActive)
            {
                return SafeGetKeyDown(keyName) || Input.GetKeyDown(keyCode);
            }

            return GetPlainKeyDown(keyCode, keyName);
        }

        private void CycleDirectMoveSnap(int direction, Camera camera)
        {
            int sourceCount;
            int selectedCorner;
            SelectDirectMoveSourceSnapCorner(direction, camera, out selectedCorner, out sourceCount);

            // Changing the source point restarts target cycling. If a Ctrl point snap is active it
            // is applied again with the new source point. The log is 1-based, so corner index 2 of
            // 5 shows as "3/5", and a negative index shows as "auto".
            _directMoveSnapCycle = 0;
            _directMoveLastSnapTargetId = 0;
            if (_directMoveCtrlPointSnapActive && ApplyDirectMoveCtrlPointSnap(camera))
            {
                LogClick("Move G: Q/E active source snap " + (selectedCorner >= 0 ? (selectedCorner + 1).ToString() : "auto") + "/" + (sourceCount > 0 ? sourceCount.ToString() : "0") + " against Ctrl-click point. Vanilla target snap remains unchanged.");
                RememberLastPasteSourceSnapBeforeEnd(null);
                return;
            }

            LogClick("Move G: Q/E active source snap " + (selectedCorner >= 0 ? (selectedCorner + 1).ToString() : "auto") + "/" + (sourceCount > 0 ? sourceCount.ToString() : "0") + " against object under mouse (vanilla Piece snap points).");
            RememberLastPasteSourceSnapBeforeEnd(null);
        }

        private void TryPinDirectMoveSnapTarget(Camera camera)
        {
            if (camera == null)
            {
                return;
            }

            MovePlacementCandidate candidate;
            // A candidate with no target counts as a miss, the same as no candidate at all.
            if (!TryFindBuildPlacementCandidate(camera, out candidate) || candidate == null || candidate.Target == null)
            {
                LogClick("Move G: Ctrl+click point snap missed. Aim at a non-selected object or build piece.");
                return;
            }

            // Objects in the selection cannot serve as their own snap reference.
            if (IsSelectedObject(candidate.Target))
            {
                LogClick("Move G: Ctrl+click ignored selected object as snap reference.");
                return;
            }

            _directMoveCtrlPointSnapActive = true;
            _directMoveCtrlPointSnapTarget = candidate.Point;
            _directMoveLastSnapTargetId = 0;
            _directMoveSnapCycle = 0;
            FlashDirectMoveCtrlSnapReference(candidate.Target);
            // With no valid source index, one is derived from the vector between the current
            // center (start plus base delta) and the clicked point.
            if (_directMoveSourceSnapIndex < 0 || _directMoveSourceSnapIndex >= _directMoveSourceSnapOffsets.Count)
            {
                _directMoveSourceSnapIndex = FindClosestSourceOffsetIndex(_directMoveCtrlPointSnapTarget - (_directMoveStartCenter + _directMoveBaseDelta));
            }

            if (ApplyDirectMoveCtrlPointSnap(camera))
            {
                LogClick("Move G: Ctrl+click point snap set on '" + CleanCloneName(candidate.Target.name) + "'. Q/E cycles selected source snap points; normal vanilla snap target is still object under mouse.");
                return;
            }

            LogClick("Move G: Ctrl+click point stored, but no selected source snap point was available.");
        }

        /// <summary>
        /// Computes the delta that puts the chosen source snap point exactly on the Ctrl-clicked
        /// point. The center must sit at target minus offset. For example, with start (0,0,0), base
        /// delta (1,0,0), target (5,2,0) and offset (1,0,0), the center goes to (4,2,0), so the
        /// delta is (4,2,0).
        /// </summary>
        private bool ApplyDirectMoveCtrlPointSnap(Camera camera)
        {
            if (!_directMoveDragging || !_directMoveCtrlPointSnapActive || _directMoveSourceSnapOffsets.Count == 0)
            {
                return false;
            }

            int sourceIndex = _directMoveSourceSnapIndex;
            if (sourceIndex < 0 || sourceIndex >= _directMoveSourceSnapOffsets.Count)
            {
                sourceIndex = FindClosestSourceOffsetIndex(_directMoveCtrlPointSnapTarget - (_directMoveStartCenter + _directMoveBaseDelta));
            }

            Vector3 sourceOffset = _directMoveSourceSnapOffsets[sourceIndex];
            Vector3 sourceWorldTarget = _directMoveCtrlPointSnapTarget - sourceOffset;
            Vector3 bestDelta = sourceWorldTarget - _directMoveStartCenter;

            // With an axis locked, only travel along it is kept. In the example above, axis X
            // gives (3,2,0) from the current center, an amount of 3, and a final delta of
            // (1,0,0)+(3,0,0) = (4,0,0). The Y gap stays.
            if (_directMoveAxis != MoveAxis.None)
            {
                Vector3 axis = GetDirectMoveAxisVector(_directMoveAxis, camera);
                Vector3 currentCenter = _directMoveStartCenter + _directMoveBaseDelta;
                Vector3 targetedDelta = sourceWorldTarget - currentCenter;
                float amount = Vector3.Dot(targetedDelta, axis);
                bestDelta = _directMoveBaseDelta + axis * amount;
            }

            // After the jump, the base delta, the plane, the cursor reference and the mouse start
            // are all reset. Later cursor motion then counts from the snapped spot instead of
            // pulling the object back.
            ApplyDirectMoveDelta(bestDelta);
            _directMoveBaseDelta = _directMoveCurrentDelta;
            ResetDirectMovePlane(camera, _directMoveStartCenter + _directMoveBaseDelta);
            Vector3 cursorPoint;
            if (TryGetDirectMoveCursorPoint(camera, out cursorPoint))
            {
                _directMoveStartWorldPoint = cursorPoint;
            }
            else
            {
                _directMoveStartWorldPoint = _directMoveStartCenter + _directMoveBaseDelta;
            }

            _directMoveStartMousePosition = Input.mousePosition;
            _directMoveHasCursorMovement = false;
            ResetDirectMoveAxisReference(camera);
            return true;
        }

        private void SetDirectMovePinnedSnapReference(GameObject target)
        {
            // Clearing first also switches off any Ctrl point snap and the pickers before the new
            // pinned target is stored.
            ClearDirectMovePinnedSnapReference();
            _directMovePinnedSnapTarget = target;
            RefreshDirectMovePinnedSnapTargetHighlight();
        }

        /// <summary>
        /// Only highlights the reference object. Unlike SetDirectMovePinnedSnapReference, it does
        /// not store it as the pinned target.
        /// </summary>
        private void FlashDirectMoveCtrlSnapReference(GameObject target)
        {
            if (target == null)
            {
                return;
            }

            ClearDirectMovePinnedSnapTargetHighlight();
            _directMovePinnedSnapHighlightTarget = target;
            SelectionGlow.Apply(target, PinnedSnapReferenceOverlayColor, PinnedSnapReferenceEmissionColor);
        }

        private void ClearDirectMovePinnedSnapReference()
        {
            // Resets every pinned, corner and Ctrl point-snap value, the target picker, the source
            // picker visuals, and the freeze and suppression flags that depend on them.
            ClearDirectMovePinnedSnapTargetHighlight();
            _directMovePinnedSnapTarget = null;
            _directMoveHasPinnedCornerSnap = false;
            _directMovePinnedSourceSnapOffset = Vector3.zero;
            _directMovePinnedTargetSnap = Vector3.zero;
            _directMoveCtrlPointSnapActive = false;
            _directMoveCtrlPointSnapTarget = Vector3.zero;
            _directMoveLastSnapTargetId = 0;
            ClearDirectMoveTargetSnapPicker();
            ClearDirectMoveSourceSnapPickerVisualsOnly();
            _directMoveSourceSnapFreezeActive = false;
            _directMoveSourceSnapSuppressConfirmUntilMouseUp = false;
        }

        private void SetDirectMoveSourceSnapPickerMode(bool enabled, bool log)
        {
            // Any toggle ends a freeze and its pending release suppression, even when the mode
            // does not actually change.
            bool wasEnabled = _directMoveSourceSnapPickerModeActive;
            _directMoveSourceSnapPickerModeActive = enabled;
            _directMoveSourceSnapFreezeActive = false;
            _directMoveSourceSnapFreezeDelta = Vector3.zero;
            _directMoveSourceSnapSuppressConfirmUntilMouseUp = false;
            if (!enabled)
            {
                ClearDirectMoveSourceSnapPickerVisualsOnly();
            }

            if (wasEnabled && !enabled && _directMoveDragging)
            {
                // Rebase the drag only after the explicit point-snap selection is finished.
                Camera pickerExitCamera = EditorHost.ActiveCamera != null ? EditorHost.ActiveCamera : Camera.main;
                RebaseDirectMoveFromCurrentTransform(pickerExitCamera);
            }

            if (log)
            {
                LogClick(enabled ? "Move G: Punkt-Snap (4) AN. Erst Source-Snappunkt am bewegten Objekt wählen, dann Ziel-Snappunkt am Hover-Objekt anklicken. H hält das bewegte Objekt stabil." : "Move G: Punkt-Snap (4) AUS. Objekt bleibt an der Maus; Q/E Source-Snap und Achsen-Gizmo bleiben nutzbar.");
            }
        }

        private void RefreshDirectMoveSourceSnapPicker(Camera camera)
        {
            // T freezes and shows the picker in any direct move. H does so only while point-snap
            // picker mode is on.
            bool holdToFreeze = Input.GetKey(KeyCode.T);
            bool keyboardFreeze = _directMoveSourceSnapPickerModeActive && Input.GetKey(KeyCode.H);
            // The release of a freeze is handled before the early return below, so releasing T or
            // H always rebases, even on frames where the picker is not shown.
            if (_directMoveSourceSnapFreezeActive && !holdToFreeze && !keyboardFreeze)
            {
                // Convert the frozen visible/source position back into a normal drag delta once
                // the temporary show/pick state ends. This prevents the object from jumping back
                // to its pre-selection position when the T/H view state is released.
                _directMoveSourceSnapFreezeActive = false;
                _directMoveSourceSnapFreezeDelta = Vector3.zero;
                _directMoveBaseDelta = _directMoveCurrentDelta;
                Vector3 tReleaseCursorPoint;
                if (TryGetDirectMoveCursorPoint(camera, out tReleaseCursorPoint))
                {
                    _directMoveStartWorldPoint = tReleaseCursorPoint;
                }
                else
                {
                    _directMoveStartWorldPoint = _directMoveStartCenter + _directMoveCurrentDelta;
                }

                _directMoveStartMousePosition = Input.mousePosition;
                _directMoveHasCursorMovement = false;
                ResetDirectMoveAxisReference(camera);
            }

            // If the picker is not to be shown, its visuals are cleared, unless picker mode stays
            // on during an active direct move.
            if (!_directMoveDragging || camera == null || !((_directMoveSourceSnapPickerModeActive || holdToFreeze) && _directMoveSourceSnapOffsets.Count > 0 && !IsPointerBlockedByUi()))
            {
                if (!_directMoveSourceSnapPickerModeActive || !_directMoveDragging)
                {
                    ClearDirectMoveSourceSnapPickerVisualsOnly();
                }
                return;
            }

            bool pickerVisible = holdToFreeze || (_directMoveSourceSnapPickerModeActive && Input.GetKey(KeyCode.H));
            if (pickerVisible && !_directMoveSourceSnapFreezeActive)
            {
                // Freeze only for the duration of the picker. While frozen, clicking a
                // source-snap point selects it.
                _directMoveSourceSnapFreezeActive = true;
                _directMoveSourceSnapFreezeDelta = _directMoveCurrentDelta;
                LogClick(holdToFreeze ? "Move G: T gehalten - Bewegung eingefroren; alle Source-Snappunkte werden angezeigt. Punkt anklicken, dann T loslassen." : "Move G: H gehalten - bewegtes Objekt für Punkt-Snap eingefroren. Source-Snappunkt direkt anklicken oder Q/E nutzen.");
            }
            else if (!pickerVisible && _directMoveSourceSnapFreezeActive)
            {
                _directMoveSourceSnapFreezeActive = false;
                _directMoveSourceSnapFreezeDelta = Vector3.zero;
                _directMoveBaseDelta = _directMoveCurrentDelta;
                Vector3 releaseCursorPoint;
                if (TryGetDirectMoveCursorPoint(camera, out releaseCursorPoint))
                {
                    _directMoveStartWorldPoint = releaseCursorPoint;
                }
                else
                {
                    _directMoveStartWorldPoint = _directMoveStartCenter + _directMoveCurrentDelta;
                }

                _directMoveStartMousePosition = Input.mousePosition;
                _directMoveHasCursorMovement = false;
                ResetDirectMoveAxisReference(camera);
            }

            // Only T shows the batch of all source markers. Otherwise the batch marker and the
            // selected marker objects are hidden.
            if (holdToFreeze)
            {
                EnsureDirectMoveSourceSnapBatchMarkers(camera);
            }
            else
            {
                if (_directMoveSourceSnapBatchMarker != null)
                {
                    _directMoveSourceSnapBatchMarker.SetActive(false);
                }
                if (_directMoveSourceSnapSelectedMarker != null)
                {
                    _directMoveSourceSnapSelectedMarker.SetActive(false);
                }
            }

            RefreshDirectMoveSourceSnapMarkerVisuals(camera);
        }

        private Vector3 GetDirectMoveSourceSnapPickerCenter()
        {
            // While frozen the markers are drawn around the delta captured at freeze time, so they
            // stay put while the cursor moves.
            return _directMoveStartCenter + (_directMoveSourceSnapFreezeActive ? _directMoveSourceSnapFreezeDelta : _directMoveCurrentDelta);
        }

        private bool TryApplyDirectMoveVisibleSourceSnap(Camera camera, Vector3 mousePosition)
        {
            // Source points can be picked by mouse only in picker mode or while T is held, and
            // only when the selection has source snap offsets.
            if (!_directMoveDragging || (!_directMoveSourceSnapPickerModeActive && !Input.GetKey(KeyCode.T)) || camera == null || _directMoveSourceSnapOffsets.Count == 0)
            {
                return false;
            }

            int pickedIndex;
            if (!TryPickDirectMoveSourceSnapByMouse(camera, mousePosition, out pickedIndex))
            {
                return false;
            }

            // A picked point restarts target cycling. If a Ctrl point snap is active, it is
            // applied at once so the new source point lands on the stored point.
            _directMoveSourceSnapIndex = pickedIndex;
            _directMoveSnapCycle = 0;
            _directMoveLastSnapTargetId = 0;
            RefreshDirectMoveSourceSnapMarkerVisuals(camera);
            if (_directMoveCtrlPointSnapActive)
            {
                ApplyDirectMoveCtrlPointSnap(camera);
                RememberLastPasteSourceSnapBeforeEnd(null);
            }

            LogClick("Move G: Source-Snappunkt " + (_directMoveSourceSnapIndex + 1) + "/" + _directMoveSourceSnapOffsets.Count + " am bewegten Objekt gewählt. Jetzt Ziel-Snappunkt am Zielobjekt anklicken.");
            return true;
        }

        /// <summary>
        /// Picks the source marker nearest the mouse in screen space, among those whose pick radius
        /// contains the mouse. On equal distances the lower index wins because of the strict
        /// comparison.
        /// </summary>
        private bool TryPickDirectMoveSourceSnapByMouse(Camera camera, Vector3 mousePosition, out int pickedIndex)
        {
            pickedIndex = -1;
            if (camera == null || _directMoveSourceSnapOffsets.Count == 0)
            {
                return false;
            }

            Vector3 pickerCenter = GetDirectMoveSourceSnapPickerCenter();
            float bestDistance = float.MaxValue;
            for (int i = 0; i < _directMoveSourceSnapOffsets.Count; i++)
            {
                Vector3 markerWorld = pickerCenter + _directMoveSourceSnapOffsets[i];
                Vector3 markerScreen = camera.WorldToScreenPoint(markerWorld);
                // Markers at or behind the camera plane project to unusable screen points and
                // cannot be picked.
                if (markerScreen.z <= 0.01f)
                {
                    continue;
                }

                float markerScale = GetFourPointSelectionMarkerScale(markerWorld, camera, i == _directMoveSourceSnapIndex);
                // Compute the world-space radius extent with a tiny probe and project that
                // probe into the viewport. This keeps the invisible click target aligned with
                // the visible marker, including when the camera is very close to or very far
                // away from the selected object.
                float worldRadius = Mathf.Max(markerScale * 0.5f, 0.01f);
                Vector3 markerRightScreen = camera.WorldToScreenPoint(markerWorld + camera.transform.right * worldRadius);
                float screenRadiusX = Mathf.Abs(markerRightScreen.x - markerScreen.x);
                // The pick radius is the marker's projected radius plus 10 pixels, and never below
                // 16. For example, a marker scale of 0.4 gives a world radius of 0.2. If that
                // projects to 12 pixels the radius is 22, so a mouse 15 pixels away (225 ≤ 484) is
                // picked.
                float pickRadius = Mathf.Max(16f, screenRadiusX + 10f);
                float dx = markerScreen.x - mousePosition.x;
                float dy = markerScreen.y - mousePosition.y;
                // Squared distances are compared against the squared radius, so no square root is
                // needed.
                float distanceSquared = dx * dx + dy * dy;
                if (distanceSquared <= pickRadius * pickRadius && distanceSquared < bestDistance)
                {
                    bestDistance = distanceSquared;
                    pickedIndex = i;
                }
            }

            return pickedIndex >= 0;
        }

    }
}
