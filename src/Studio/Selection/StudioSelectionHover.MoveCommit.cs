/*
 * Ends a direct move drag and handles the blueprint ghost that can stand in for a paste. On
 * cancel, EndDirectMove restores the captured start transforms. On commit, it records end
 * transforms, may push an undo batch, and then clears the drag fields it shares with the placement
 * code. When a ghost is pending, FinishBlueprintGhostMove either discards it, or spawns real
 * prefabs from the clipboard entries around the ghost's final pose and pushes one batch that
 * removes them on undo. PlaceBlueprintGhostPreview rebases the running drag onto the ghost once it
 * is placed. ClearBlueprintGhostMoveState resets every drag, snap and paste field these paths use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAxiom.Studio.Selection
{
    public sealed partial class StudioSelectionHover
    {
        /// <summary>
        /// Pass commit false to cancel. When no drag is running the call returns at once, so
        /// repeated calls do nothing.
        /// </summary>
        private void EndDirectMove(bool commit)
        {
            if (!_directMoveDragging) return;

            // The drag flag is cleared before anything else, so a nested or repeated call stops at
            // the early return above.
            _directMoveDragging = false;
            _pasteSuppressConfirmUntilMouseUp = false;

            // A ghost drag is finished entirely by FinishBlueprintGhostMove, which does its own
            // reset, so the rest of this method is skipped.
            if (_blueprintGhostPending)
            {
                FinishBlueprintGhostMove(commit);
                return;
            }

            // The axis is kept before it is reset so that the commit log can still say whether the
            // move was free or axis-bound.
            MoveAxis confirmedMoveAxis = _directMoveAxis;
            _directMoveAxis = MoveAxis.None;
            HighlightMoveGizmoAxis(MoveAxis.None);

            if (!commit)
            {
                // A cancelled paste drag still records its placement state. A cancelled ordinary
                // move does not.
                if (_activeDirectMoveFromPaste)
                    RememberLastPastePlacementState(true);

                // Puts back each object's start position, rotation and scale. Entries whose state
                // or transform is null are skipped.
                for (int i = 0; i < _directMoveStartStates.Count; i++)
                {
                    MoveObjectState state = _directMoveStartStates[i];
                    if (state == null || state.Transform == null) continue;
                    state.Transform.position = state.StartPosition;
                    state.Transform.rotation = state.StartRotation;
                    state.Transform.localScale = state.StartLocalScale;
                }

                // The commit path below clears the same drag fields, so a newly added drag field
                // needs clearing in both places.
                _directMoveStartStates.Clear();
                _directMoveSourceSnapOffsets.Clear();
                _moveSnapTargets.Clear();
                _directMoveCurrentDelta = Vector3.zero;
                _directMoveBaseDelta = Vector3.zero;
                _directMoveSnapCycle = 0;
                _directMoveSourceSnapIndex = -1;
                _directMoveLastSnapTargetId = 0;
                ClearDirectMovePinnedSnapReference();
                _directMoveAxisStartScalar = 0f;
                _directMoveHasAxisScalar = false;
                _directMoveHasCursorMovement = false;
                _directMoveStartMousePosition = Vector3.zero;
                _directMoveGrabOffset = Vector3.zero;
                _directMoveHasGrabOffset = false;
                _directMoveHasStartBounds = false;
                _moveDragHasStartBounds = false;
                _activeDirectMoveFromPaste = false;
                _moveGizmoExplicitlyRequested = false;
                _activePasteAppliedRotationDelta = Quaternion.identity;
                _hasActivePasteAppliedRotationDelta = false;
                _pendingPasteSnapRestore = false;
                _pendingPasteSnapMemorySignature = string.Empty;
                _activeDirectMoveSnapSignature = string.Empty;
                RefreshSelection();
                LogClick("Move G: cancelled.");
                return;
            }

            // Every commit records the placement state, whether or not it came from a paste.
            RememberLastPastePlacementState(true);

            // There are three cases. A quick-pick repeat is a paste with repeat active. An active
            // placement is a pending build move, or a paste without repeat. Anything else is an
            // ordinary move of existing pieces. Both placement cases mark the undo batch to revert
            // the new placement.
            bool wasQuickPickPlacement = _activeDirectMoveFromPaste && _quickPickRepeatActive;
            bool wasActivePastePlacement = _activeBuildMovePending || (_activeDirectMoveFromPaste && !wasQuickPickPlacement);
            bool protectPlacedPieces = wasActivePastePlacement || wasQuickPickPlacement;
            // Only paste drags collect their objects, for the finalize call made after the reset.
            List<GameObject> committedPlacedObjects = _activeDirectMoveFromPaste
                ? new List<GameObject>(_directMoveStartStates.Count)
                : null;
            MoveSelectionBatch batch = new MoveSelectionBatch();
            float maxMoveDistance = 0f;
            for (int i = 0; i < _directMoveStartStates.Count; i++)
            {
                MoveObjectState state = _directMoveStartStates[i];
                if (state == null || state.Transform == null) continue;

                // End values are read from the live transforms, which the drag has been updating.
                state.EndPosition = state.Transform.position;
                state.EndRotation = state.Transform.rotation;
                state.EndLocalScale = state.Transform.localScale;

                GameObject placedObject = state.GameObject != null
                    ? state.GameObject
                    : state.Transform.gameObject;

                // New placements are registered for editor exit instead of having their moved
                // transform persisted. Quick-pick and ordinary moves take the persist branch.
                if (wasActivePastePlacement)
                {
                    RememberEditorPlacedObjectForExit(placedObject);
                }
                else
                {
                    PersistMoveStateTransform(state);
                }

                if (committedPlacedObjects != null && placedObject != null)
                    committedPlacedObjects.Add(placedObject);

                // The largest start-to-end distance in the batch decides whether an ordinary move
                // earns an undo entry.
                float distance = Vector3.Distance(state.StartPosition, state.EndPosition);
                if (distance > maxMoveDistance)
                    maxMoveDistance = distance;

                batch.Objects.Add(state);
            }

            // An ordinary move shorter than MoveUndoMinDistance leaves no undo entry. Placements
            // get one whenever the batch is not empty, so that undo can remove them.
            if (batch.Objects.Count > 0 && (maxMoveDistance >= MoveUndoMinDistance || protectPlacedPieces))
            {
                if (protectPlacedPieces)
                {
                    // A state is captured for each placed object so that redo can recreate it
                    // after undo removes it. Entries with neither a GameObject nor a Transform are
                    // skipped.
                    batch.RevertNewEditorPlacementOnUndo = true;
                    for (int i = 0; i < batch.Objects.Count; i++)
                    {
                        MoveObjectState state = batch.Objects[i];
                        if (state == null) continue;
                        GameObject placedObject = state.GameObject != null
                            ? state.GameObject
                            : state.Transform != null ? state.Transform.gameObject : null;
                        if (placedObject == null) continue;
                        batch.PlacementRedoStates.Add(CaptureDeletedObjectState(placedObject));
                    }
                }

                // A new entry discards redo history. The batch and a Move marker go onto two
                // parallel stacks, and both stacks are then trimmed to their limits.
                ClearRedoHistory();
                _moveUndoStack.Push(batch);
                _undoActionStack.Push(UndoActionType.Move);
                TrimMoveUndoStack();
                TrimUndoActionStack();

                // Placement commits skip this log line. Only ordinary moves report the count and
                // the axis.
                if (!wasActivePastePlacement && !wasQuickPickPlacement)
                {
                    LogClick("Move G: committed " + batch.Objects.Count + " object(s)" +
                             (confirmedMoveAxis == MoveAxis.None ? " freely" : " on " + confirmedMoveAxis) +
                             ". Ctrl+Z reverts this move. Undo history: " + _moveUndoStack.Count + "/" + UndoHistoryLimit + ".");
                }
            }

            _directMoveStartStates.Clear();
            _directMoveSourceSnapOffsets.Clear();
            _moveSnapTargets.Clear();
            _directMoveCurrentDelta = Vector3.zero;
            _directMoveBaseDelta = Vector3.zero;
            _directMoveSnapCycle = 0;
            _directMoveSourceSnapIndex = -1;
            _directMoveLastSnapTargetId = 0;
            ClearDirectMovePinnedSnapReference();
            _directMoveAxisStartScalar = 0f;
            _directMoveHasAxisScalar = false;
            _directMoveHasCursorMovement = false;
            _directMoveStartMousePosition = Vector3.zero;
            _directMoveGrabOffset = Vector3.zero;
            _directMoveHasGrabOffset = false;
            _directMoveHasStartBounds = false;
            _moveDragHasStartBounds = false;
            // Pasted objects are finalized after the drag offsets are cleared but before the paste
            // flags and signatures are reset.
            if (committedPlacedObjects != null && committedPlacedObjects.Count > 0)
                FinalizeQuickPickCommittedObjectsImmediately(committedPlacedObjects, true);
            _activeDirectMoveFromPaste = false;
            _moveGizmoExplicitlyRequested = false;
            _activePasteAppliedRotationDelta = Quaternion.identity;
            _hasActivePasteAppliedRotationDelta = false;
            _activeClipboardMemorySignature = string.Empty;
            _pendingPasteSnapRestore = false;
            _pendingPasteSnapMemorySignature = string.Empty;
            _activeDirectMoveSnapSignature = string.Empty;
            UpdateEditorHeldStructuralProtectionThrottled();
            RefreshSelection();
        }
        /// <summary>
        /// Nothing real exists before this point. Cancelling, or a ghost that is already gone,
        /// destroys the preview and clears the selection without spawning anything.
        /// </summary>
        private void FinishBlueprintGhostMove(bool commit)
        {
            GameObject ghost = _blueprintGhostRoot;
            // The ghost's pose is read before DestroyBlueprintGhost, so the spawned pieces use the
            // final preview position and rotation.
            Vector3 commitCenter = ghost != null ? ghost.transform.position : Vector3.zero;
            Quaternion commitRotation = ghost != null ? ghost.transform.rotation : Quaternion.identity;

            if (!commit || ghost == null)
            {
                DestroyBlueprintGhost();
                ClearBlueprintGhostMoveState();
                ClearSelection();
                RefreshSelection();
                LogClick("Blueprint: Ghost-Vorschau abgebrochen; es wurden keine Bauteile erzeugt.");
                return;
            }

            RememberLastPastePlacementState(true);
            DestroyBlueprintGhost();
            ClearSelection();

            List<GameObject> placedObjects = new List<GameObject>(_clipboardObjects.Count);
            MoveSelectionBatch batch = new MoveSelectionBatch { RevertNewEditorPlacementOnUndo = true };

            for (int i = 0; i < _clipboardObjects.Count; i++)
            {
                ClipboardObjectState state = _clipboardObjects[i];
                // Clipboard entries whose prefab name does not resolve are skipped without a log.
                GameObject prefab = ResolvePrefabByName(state.PrefabName);
                if (prefab == null) continue;

                GameObject spawned = null;
                try
                {
                    // Each stored offset is rotated by the ghost's rotation around the ghost's
                    // center. For example, offset (2,0,0) with the ghost turned 90° about Y gives
                    // center + (0,0,-2). The piece's rotation becomes the ghost rotation times its
                    // stored rotation.
                    Vector3 spawnPosition = commitCenter + commitRotation * state.OffsetFromCenter;
                    Quaternion spawnRotation = commitRotation * state.Rotation;

                    if (!TrySpawnClipboardPrefabWithValheim(prefab, spawnPosition, spawnRotation, out spawned) || spawned == null)
                        continue;

                    // An empty display name falls back to the prefab name plus "(Clone)".
                    spawned.name = string.IsNullOrEmpty(state.DisplayName)
                        ? prefab.name + "(Clone)"
                        : state.DisplayName;
                    spawned.transform.localScale = state.LocalScale;

                    // Each spawned piece goes through these preparation calls before it is
                    // selected. An exception in any of them jumps to the catch, which destroys the
                    // partly prepared piece.
                    StripStudioRuntimeChildren(spawned);
                    ForceEnableNewPasteRenderers(spawned);
                    PrepareFreshBuildObjectForMove(spawned);
                    EnsureNetworkedPasteIsAwake(spawned);
                    MarkPiecesAsEditorPlacedLikeHammer(spawned);
                    RememberEditorPlacedObjectForExit(spawned);
                    placedObjects.Add(spawned);

                    HoverTarget target = ResolveTargetFromTransform(spawned.transform);
                    // Only pieces that resolve to a valid target are selected and added to the
                    // undo batch. The others stay in placedObjects and are still held and
                    // finalized.
                    if (target.IsValid)
                    {
                        AddSelection(target);
                        // Start and end hold the same spawn pose, so the batch records no
                        // displacement. What it carries is the placement flag and the redo states.
                        batch.Objects.Add(new MoveObjectState
                        {
                            GameObject = spawned,
                            Transform = spawned.transform,
                            DisplayName = CleanCloneName(spawned.name),
                            StartPosition = spawned.transform.position,
                            StartRotation = spawned.transform.rotation,
                            StartLocalScale = spawned.transform.localScale,
                            EndPosition = spawned.transform.position,
                            EndRotation = spawned.transform.rotation,
                            EndLocalScale = spawned.transform.localScale
                        });
                        batch.PlacementRedoStates.Add(CaptureDeletedObjectState(spawned));
                    }
                }
                catch (Exception exception)
                {
                    // A failure is logged and only that entry's spawn is destroyed. The loop goes
                    // on with the next clipboard entry.
                    Debug.LogWarning("[AxiomHover] Blueprint commit failed for '" + state.PrefabName + "': " + exception.Message + ".");
                    if (spawned != null)
                        UnityEngine.Object.Destroy(spawned);
                }
            }

            if (placedObjects.Count > 0)
                HoldPastedStructureUntilEditorExit(placedObjects);

            // No undo entry is pushed, and redo history is kept, when no spawned piece resolved to
            // a target.
            if (batch.Objects.Count > 0)
            {
                ClearRedoHistory();
                _moveUndoStack.Push(batch);
                _undoActionStack.Push(UndoActionType.Move);
                TrimMoveUndoStack();
                TrimUndoActionStack();
            }

            FinalizeQuickPickCommittedObjectsImmediately(placedObjects, true);
            ClearBlueprintGhostMoveState();
            SelectionGlow.ClearAll();
            SelectionGlow.CleanupOrphans();
            RefreshSelection();
            HideMoveGizmo();
            HideRotationGizmo();
            LogClick("Blueprint: Render-only preview confirmed; " + placedObjects.Count + " real pieces created. Ctrl+Z removes the placement.");
        }

        /// <summary>
        /// Runs once per ghost, because the placed flag makes later calls do nothing. It turns off
        /// rotation mode, forces the move gizmo on, and rebases the drag so that the ghost's
        /// current transform becomes the new start.
        /// </summary>
        private void PlaceBlueprintGhostPreview(Camera camera)
        {
            if (!_blueprintGhostPending || _blueprintGhostPlaced) return;
            _blueprintGhostPlaced = true;
            _rotationMode = false;
            _moveGizmoExplicitlyRequested = true;
            HideRotationGizmo();
            RebaseDirectMoveFromCurrentTransform(camera);
            UpdateMoveGizmo(camera);
            UpdateRotationGizmo(camera);
            LogClick("Blueprint ghost placed. Move/rotate with gizmo; press Enter to create real pieces or Esc to cancel.");
        }

        /// <summary>
        /// Also clears the axis highlight and the snap picker, freeze and confirm-suppression
        /// flags, which EndDirectMove's own reset does not touch.
        /// </summary>
        private void ClearBlueprintGhostMoveState()
        {
            _directMoveStartStates.Clear();
            _directMoveSourceSnapOffsets.Clear();
            _moveSnapTargets.Clear();
            _directMoveCurrentDelta = Vector3.zero;
            _directMoveBaseDelta = Vector3.zero;
            _directMoveSnapCycle = 0;
            _directMoveSourceSnapIndex = -1;
            _directMoveLastSnapTargetId = 0;
            ClearDirectMovePinnedSnapReference();
            _directMoveAxis = MoveAxis.None;
            HighlightMoveGizmoAxis(MoveAxis.None);
            _directMoveAxisStartScalar = 0f;
            _directMoveHasAxisScalar = false;
            _directMoveHasCursorMovement = false;
            _directMoveStartMousePosition = Vector3.zero;
            _directMoveGrabOffset = Vector3.zero;
            _directMoveHasGrabOffset = false;
            _directMoveHasStartBounds = false;
            _moveDragHasStartBounds = false;
            _directMoveSourceSnapPickerModeActive = false;
            _directMoveSourceSnapFreezeActive = false;
            _directMoveCtrlPointSnapActive = false;
            _directMoveTargetSnapFreezeActive = false;
            _directMoveTargetSnapSuppressConfirmUntilMouseUp = false;
            _pasteSuppressConfirmUntilMouseUp = false;
            _activeDirectMoveFromPaste = false;
            _activePasteAppliedRotationDelta = Quaternion.identity;
            _hasActivePasteAppliedRotationDelta = false;
            _pendingPasteSnapRestore = false;
            _pendingPasteSnapMemorySignature = string.Empty;
            _activeDirectMoveSnapSignature = string.Empty;
            _activeClipboardMemorySignature = string.Empty;
            _moveGizmoExplicitlyRequested = false;
        }
    }
}
