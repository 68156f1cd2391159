/*
 * Collects snap points from game pieces, records the starting transforms of the selection, and
 * runs move undo/redo along with the mouse-driven rotation gizmo. Undo and redo use two layers of
 * stacks. Action-type marker stacks record the order of move, delete and terrain actions, and
 * per-kind stacks hold the move and delete batches; terrain data lives in the terrain bridge. A
 * rotation drag runs in a fixed order: BeginRotationDrag captures start states and the pivot,
 * UpdateRotationDrag turns mouse motion into a total angle, ApplyRotationDrag rebuilds every
 * transform from its start state, and EndRotationDrag either reverts the objects or pushes a batch
 * onto the undo stack.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ValheimAxiom.Core;

namespace ValheimAxiom.Studio.Selection
{
    public sealed partial class StudioSelectionHover : EditorModule
    {
        /// <summary>
        /// Finds the Piece on the target, searching its parents first and then its children
        /// including inactive ones, and calls the cached reflected closest-snap method with the
        /// reference point. A Transform result, any Component's transform, or a boxed Vector3 is
        /// accepted as the snap point. Any other result, or any exception, returns false.
        /// </summary>
        private static bool TryFindVanillaPieceSnapPoint(
            GameObject target,
            Vector3 reference,
            out Vector3 snapPoint)
        {
            // Assigned first so that every false return leaves the out value at Vector3.zero.
            snapPoint = Vector3.zero;
            if (target == null)
            {
                return false;
            }

            // Fills the reflected method field; if no matching member was found, the field stays
            // null and the lookup gives up.
            CachePieceSnapMembers();
            if (_pieceFindClosestSnappointMethod == null)
            {
                return false;
            }

            // Searching parents first resolves a hit on a child collider to the Piece that owns
            // it; the children search covers a target that sits above its Piece.
            Piece piece = target.GetComponentInParent<Piece>();
            if (piece == null)
            {
                piece = target.GetComponentInChildren<Piece>(true);
            }

            if (piece == null)
            {
                return false;
            }

            try
            {
                // Only a single Vector3 parameter matches the one-element argument array built
                // below; any other signature is rejected before Invoke.
                ParameterInfo[] argumentInfo = _pieceFindClosestSnappointMethod.GetParameters();
                if (argumentInfo.Length != 1 || argumentInfo[0].ParameterType != typeof(Vector3))
                {
                    return false;
                }

                object result = _pieceFindClosestSnappointMethod.Invoke(piece, new object[] { reference });
                Transform resultTransform = result as Transform;
                if (resultTransform == null)
                {
                    Component resultComponent = result as Component;
                    if (resultComponent != null)
                    {
                        resultTransform = resultComponent.transform;
                    }
                }

                if (resultTransform != null)
                {
                    snapPoint = resultTransform.position;
                    return true;
                }

                // A Vector3 return value comes back boxed as object, so the pattern match unboxes
                // it.
                if (result is Vector3 vectorResult)
                {
                    snapPoint = vectorResult;
                    return true;
                }
            }
            catch
            {
            }

            // Reached when the call threw, returned null, or returned a type that is neither a
            // Component nor a Vector3.
            return false;
        }

        /// <summary>
        /// Adds the world positions of a piece's snap points to results without duplicates.
        /// GetSnapPoints is tried first. Only when it yields no non-null transform does the method
        /// fall back to child transforms whose names contain "snap". The shared static scratch list
        /// is cleared before use and again in finally, so it never keeps Transform references
        /// between calls.
        /// </summary>
        private static void AddPieceSnapPoints(Piece piece, List<Vector3> results)
        {
            if (piece == null || results == null)
            {
                return;
            }

            _pieceSnapTransformsScratch.Clear();
            try
            {
                piece.GetSnapPoints(_pieceSnapTransformsScratch);
                bool addedSnaps = false;
                for (int i = 0; i < _pieceSnapTransformsScratch.Count; i++)
                {
                    Transform snapPoint = _pieceSnapTransformsScratch[i];
                    if (snapPoint == null)
                    {
                        continue;
                    }

                    AddUniqueVector(results, snapPoint.position);
                    // Set even when AddUniqueVector skipped a near-duplicate, because a real snap
                    // list was found and the name fallback must not run.
                    addedSnaps = true;
                }

                if (addedSnaps)
                {
                    return;
                }

                _pieceSnapTransformsScratch.Clear();
                // GetComponentsInChildren also returns the piece's own transform, which is why the
                // root is excluded below.
                piece.GetComponentsInChildren<Transform>(true, _pieceSnapTransformsScratch);
                for (int i = 0; i < _pieceSnapTransformsScratch.Count; i++)
                {
                    Transform snapChild = _pieceSnapTransformsScratch[i];
                    if (snapChild == null || snapChild == piece.transform)
                    {
                        continue;
                    }

                    // The match ignores case and can occur anywhere in the name, so names such as
                    // "SnapPoint" or "top_SNAP" both qualify.
                    if (snapChild.name.IndexOf("snap", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    AddUniqueVector(results, snapChild.position);
                }
            }
            finally
            {
                // Runs even if GetSnapPoints throws. The exception still propagates because there
                // is no catch block.
                _pieceSnapTransformsScratch.Clear();
            }
        }

        /// <summary>
        /// Adds points from a single Transform, a single Vector3, or any IEnumerable of those;
        /// items of other types are ignored. A single value returns true even if it was a
        /// near-duplicate. An enumerable returns true only if at least one item was a Transform or
        /// Vector3, so a string or a list of other objects returns false.
        /// </summary>
        private static bool AddSnapPointEnumerable(object value, List<Vector3> results)
        {
            if (value == null || results == null)
            {
                return false;
            }

            bool addedAny = false;
            // The Transform check must come before the IEnumerable check, because a Unity
            // Transform enumerates its child transforms and would otherwise contribute its
            // children instead of itself.
            Transform transform = value as Transform;
            if (transform != null)
            {
                AddUniqueVector(results, transform.position);
                return true;
            }

            if (value is Vector3 vector)
            {
                AddUniqueVector(results, vector);
                return true;
            }

            if (!(value is IEnumerable enumerable))
            {
                return false;
            }

            foreach (object item in enumerable)
            {
                Transform itemTransform = item as Transform;
                if (itemTransform != null)
                {
                    AddUniqueVector(results, itemTransform.position);
                    addedAny = true;
                    continue;
                }

                if (item is Vector3 itemVector)
                {
                    AddUniqueVector(results, itemVector);
                    addedAny = true;
                }
            }

            return addedAny;
        }

        /// <summary>
        /// Linear de-duplication by squared distance: 0.0004 squared means 0.02 world units. For
        /// example, with (1,0,0) already stored, (1.01,0,0) differs by 0.0001 squared and is
        /// skipped, while (1.03,0,0) differs by 0.0009 and is added. Each call costs O(n), so
        /// filling a list costs O(n²).
        /// </summary>
        private static void AddUniqueVector(List<Vector3> points, Vector3 point)
        {
            if (points == null)
            {
                return;
            }

            for (int i = 0; i < points.Count; i++)
            {
                if ((points[i] - point).sqrMagnitude < 0.0004f)
                {
                    return;
                }
            }

            points.Add(point);
        }

        /// <summary>
        /// Leaves delta unchanged unless object snapping is on, drag start bounds exist, and there
        /// is at least one snap target. The enabled axes are applied in X, Y, Z order, and each
        /// ApplyObjectSnap call receives the delta already adjusted by the earlier axes.
        /// </summary>
        private Vector3 ApplyFreeObjectSnap(Vector3 delta)
        {
            if (!_moveSnapToObject || !_moveDragHasStartBounds || _moveSnapTargets.Count == 0)
            {
                return delta;
            }

            if (_moveSnapAxisX)
            {
                delta = ApplyObjectSnap(delta, MoveAxis.X);
            }

            if (_moveSnapAxisY)
            {
                delta = ApplyObjectSnap(delta, MoveAxis.Y);
            }

            if (_moveSnapAxisZ)
            {
                delta = ApplyObjectSnap(delta, MoveAxis.Z);
            }

            return delta;
        }

        /// <summary>
        /// Rebuilds states so that it holds one entry per top-most selected transform. Null, glow
        /// and soft-deleted objects are skipped, as are transforms already present or lying under a
        /// captured ancestor. End values start equal to the start values. Example: selection
        /// [child, parent] first adds child; parent then removes child and adds itself, giving
        /// [parent]. Selection [parent, child] skips child as covered.
        /// </summary>
        private void CaptureMoveStartStates(List<MoveObjectState> states)
        {
            if (states == null)
            {
                return;
            }

            states.Clear();
            for (int i = 0; i < _selectedTargets.Count; i++)
            {
                GameObject selected = _selectedTargets[i].GameObject;
                if (selected == null || SelectionGlow.IsGlowObject(selected) || IsSoftDeletedObject(selected))
                {
                    continue;
                }

                Transform tr = selected.transform;
                if (tr == null || ContainsMoveState(states, tr) || IsTransformCoveredByMoveState(states, tr))
                {
                    continue;
                }

                // Removing nested states before adding the ancestor keeps the list limited to
                // top-most transforms, so a captured child is moved only through its parent.
                RemoveDescendantMoveStates(states, tr);
                states.Add(new MoveObjectState
                {
                    GameObject = selected,
                    Transform = tr,
                    DisplayName = CleanCloneName(selected.name),
                    StartPosition = tr.position,
                    StartRotation = tr.rotation,
                    StartLocalScale = tr.localScale,
                    EndPosition = tr.position,
                    EndRotation = tr.rotation,
                    EndLocalScale = tr.localScale
                });
            }
        }

        /// <summary>
        /// Compares by Transform reference with a linear scan; null entries are tolerated.
        /// </summary>
        private static bool ContainsMoveState(List<MoveObjectState> states, Transform tr)
        {
            if (states == null || tr == null)
            {
                return false;
            }

            for (int i = 0; i < states.Count; i++)
            {
                if (states[i] != null && states[i].Transform == tr)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when tr is some state's transform or lies anywhere below it, since Unity's
        /// IsChildOf also returns true for the transform itself.
        /// </summary>
        private static bool IsTransformCoveredByMoveState(List<MoveObjectState> states, Transform tr)
        {
            if (states == null || tr == null)
            {
                return false;
            }

            for (int i = 0; i < states.Count; i++)
            {
                Transform parent = states[i] != null ? states[i].Transform : null;
                if (parent != null && tr.IsChildOf(parent))
                {
                    return true;
                }
            }

            return false;
        }

        private static void RemoveDescendantMoveStates(List<MoveObjectState> states, Transform tr)
        {
            if (states == null || tr == null)
            {
                return;
            }

            // Iterates backwards so that RemoveAt does not shift unvisited entries and cause one
            // to be skipped.
            for (int i = states.Count - 1; i >= 0; i--)
            {
                Transform candidate = states[i] != null ? states[i].Transform : null;
                // The candidate != tr test is needed because IsChildOf returns true for the
                // transform itself, and an equal entry would otherwise be removed.
                if (candidate != null && candidate.IsChildOf(tr) && candidate != tr)
                {
                    states.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Called whenever a new undoable action is recorded. It clears the move, delete and
        /// action-type redo stacks and the terrain bridge's redo history, so a redo cannot re-apply
        /// a change on top of newer edits.
        /// </summary>
        private void ClearRedoHistory()
        {
            _moveRedoStack.Clear();
            _deleteRedoStack.Clear();
            _redoActionStack.Clear();
            Terrain.ValheimTerrainBridge.ClearRedoHistory();
        }

        /// <summary>
        /// Static entry point that records a terrain change in the shared action order. Only the
        /// Terrain marker is pushed here, because the terrain data itself is kept by the terrain
        /// bridge. Nothing happens when no Instance exists.
        /// </summary>
        public static void RegisterTerrainUndoAction()
        {
            if (Instance == null)
            {
                return;
            }

            Instance.ClearRedoHistory();
            Instance._undoActionStack.Push(UndoActionType.Terrain);
            Instance.TrimUndoActionStack();
        }

        /// <summary>
        /// Pops action markers newest first. A marker dispatches only when its data stack is
        /// non-empty or, for terrain, when the bridge reports success; otherwise the marker is
        /// discarded and the loop moves to an older one. Once no markers remain, the move stack and
        /// then the delete stack are checked directly, so batches still stored there stay
        /// reachable.
        /// </summary>
        public void UndoLastAction()
        {
            while (_undoActionStack.Count > 0)
            {
                UndoActionType actionType = _undoActionStack.Pop();
                if (actionType == UndoActionType.Move && _moveUndoStack.Count > 0)
                {
                    // A move batch whose objects are all gone is dropped together with its marker,
                    // and the loop keeps looking for an older action.
                    if (!HasLiveMoveUndoState(_moveUndoStack.Peek()))
                    {
                        _moveUndoStack.Pop();
                        LogClick("Undo: leeren oder abgebrochenen Vorschau-Schritt übersprungen.");
                        continue;
                    }

                    UndoLastMoveBatch();
                    return;
                }

                if (actionType == UndoActionType.Delete && _deleteUndoStack.Count > 0)
                {
                    UndoLastDeleteBatch();
                    return;
                }

                // A Terrain marker is consumed even when UndoLastChange returns false; the Terrain
                // redo marker is pushed only on success.
                if (actionType == UndoActionType.Terrain && Terrain.ValheimTerrainBridge.UndoLastChange())
                {
                    _redoActionStack.Push(UndoActionType.Terrain);
                    return;
                }
            }

            // Fallback path: stale move batches are discarded until a live one is found or the
            // stack is empty.
            while (_moveUndoStack.Count > 0)
            {
                if (HasLiveMoveUndoState(_moveUndoStack.Peek()))
                {
                    UndoLastMoveBatch();
                    return;
                }

                _moveUndoStack.Pop();
                LogClick("Undo: leeren oder abgebrochenen Vorschau-Schritt übersprungen.");
            }

            if (_deleteUndoStack.Count > 0)
            {
                UndoLastDeleteBatch();
                return;
            }

            LogClick("Ctrl+Z: keine Weltänderungen zum Rückgängigmachen.");
        }

        /// <summary>
        /// A batch counts as live when at least one of its states still refers to an existing
        /// object, using Unity's null check for destroyed objects. Placement batches test the
        /// GameObject, falling back to the Transform's gameObject, because undoing them deletes it.
        /// Plain move batches need the Transform to restore.
        /// </summary>
        private static bool HasLiveMoveUndoState(MoveSelectionBatch batch)
        {
            if (batch == null || batch.Objects == null)
            {
                return false;
            }

            for (int i = 0; i < batch.Objects.Count; i++)
            {
                MoveObjectState state = batch.Objects[i];
                if (state == null)
                {
                    continue;
                }

                GameObject stateObject = state.GameObject != null
                    ? state.GameObject
                    : state.Transform != null ? state.Transform.gameObject : null;
                bool hasLive = batch.RevertNewEditorPlacementOnUndo
                    ? stateObject != null
                    : state.Transform != null;
                if (hasLive)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Pops one move batch and clears the current selection. Placement batches delete their
        /// newly placed objects; other batches restore each transform's start position, rotation
        /// and scale, persist it, and reselect it. The batch then goes onto the move redo stack
        /// with a Move redo marker. The logged count includes only objects that were actually
        /// handled.
        /// </summary>
        private void UndoLastMoveBatch()
        {
            if (_moveUndoStack.Count == 0)
            {
                LogClick("Ctrl+Z/Ctrl+Y: no move undo history.");
                return;
            }

            MoveSelectionBatch batch = _moveUndoStack.Pop();

            ClearSelectionVisuals(false);
            _selectedTargets.Clear();
            _selectionHighlightRefreshedAt.Clear();
            int restored = 0;

            for (int i = 0; i < batch.Objects.Count; i++)
            {
                MoveObjectState state = batch.Objects[i];
                if (state == null)
                {
                    continue;
                }

                GameObject stateObject = state.GameObject != null
                    ? state.GameObject
                    : state.Transform != null ? state.Transform.gameObject : null;
                if (batch.RevertNewEditorPlacementOnUndo)
                {
                    if (stateObject == null)
                    {
                        continue;
                    }

                    // PlacementRedoStates is matched to Objects by index; when it is shorter, the
                    // missing entries are treated as null.
                    DeletedObjectState redoState = i < batch.PlacementRedoStates.Count
                        ? batch.PlacementRedoStates[i]
                        : null;
                    ForgetEditorPlacedObjectForExit(stateObject);
                    TryHardDeleteNoDrop(stateObject);
                    if (redoState != null)
                    {
                        // Marks the redo record as destroyed and drops the dead reference, so the
                        // redo path reads the object from the record again after
                        // RestoreDeletedObject.
                        redoState.WasHardDestroyed = true;
                        redoState.GameObject = null;
                    }

                    restored++;
                    continue;
                }

                if (state.Transform == null)
                {
                    continue;
                }

                // Restores all three start values before persisting, so PersistMoveStateTransform
                // sees the complete reverted transform.
                state.Transform.position = state.StartPosition;
                state.Transform.rotation = state.StartRotation;
                state.Transform.localScale = state.StartLocalScale;
                PersistMoveStateTransform(state);
                restored++;

                HoverTarget target = ResolveTargetFromTransform(state.Transform);
                if (target.IsValid && IsSelectableTarget(target))
                {
                    AddSelection(target);
                }
            }

            // Runs once after the loop, so selection visuals are rebuilt a single time for all
            // reselected objects.
            RefreshSelection();
            _moveRedoStack.Push(batch);
            _redoActionStack.Push(UndoActionType.Move);

            LogClick(
                "Ctrl+Z: reverted move for " +
                restored +
                " object(s). Redo is available from the toolbar right arrow. Move undo history: " +
                _moveUndoStack.Count +
                "/" +
                UndoHistoryLimit +
                ".");
        }

        /// <summary>
        /// Mirrors UndoLastAction using the redo markers. A successful terrain redo pushes a
        /// Terrain marker back onto the undo order. When the markers are exhausted, the move redo
        /// stack and then the delete redo stack are used directly. Redo does not clear any history.
        /// </summary>
        public void RedoLastUndo()
        {
            while (_redoActionStack.Count > 0)
            {
                UndoActionType actionType = _redoActionStack.Pop();
                if (actionType == UndoActionType.Move && _moveRedoStack.Count > 0)
                {
                    RedoLastMoveBatch();
                    return;
                }

                if (actionType == UndoActionType.Delete && _deleteRedoStack.Count > 0)
                {
                    RedoLastDeleteBatch();
                    return;
                }

                if (actionType == UndoActionType.Terrain && Terrain.ValheimTerrainBridge.RedoLastChange())
                {
                    _undoActionStack.Push(UndoActionType.Terrain);
                    return;
                }
            }

            if (_moveRedoStack.Count > 0)
            {
                RedoLastMoveBatch();
                return;
            }

            if (_deleteRedoStack.Count > 0)
            {
                RedoLastDeleteBatch();
                return;
            }

            LogClick("Redo: no redo history.");
        }

        /// <summary>
        /// Re-applies one move batch. Placement batches recreate each deleted object from its redo
        /// record and rebind the state's GameObject and Transform to the new instance, so a later
        /// undo deletes that instance. Other batches apply the stored end values. The batch returns
        /// to the undo stack with a Move marker, and both undo stacks are trimmed.
        /// </summary>
        private void RedoLastMoveBatch()
        {
            if (_moveRedoStack.Count == 0)
            {
                LogClick("Redo: no move redo history.");
                return;
            }

            MoveSelectionBatch batch = _moveRedoStack.Pop();

            ClearSelectionVisuals(false);
            _selectedTargets.Clear();
            _selectionHighlightRefreshedAt.Clear();
            int restored = 0;

            for (int i = 0; i < batch.Objects.Count; i++)
            {
                MoveObjectState state = batch.Objects[i];
                if (state == null)
                {
                    continue;
                }

                if (batch.RevertNewEditorPlacementOnUndo)
                {
                    if (i < batch.PlacementRedoStates.Count)
                    {
                        DeletedObjectState deleted = batch.PlacementRedoStates[i];
                        if (deleted != null)
                        {
                            RestoreDeletedObject(deleted);
                            if (deleted.GameObject != null)
                            {
                                // Rebinding is required because the object destroyed by undo is a
                                // different instance from the one RestoreDeletedObject produces.
                                state.GameObject = deleted.GameObject;
                                state.Transform = deleted.GameObject.transform;
                                HoverTarget target = ResolveTargetFromTransform(deleted.GameObject.transform);
                                if (target.IsValid && IsSelectableTarget(target))
                                {
                                    AddSelection(target);
                                }

                                restored++;
                            }
                        }
                    }

                    // Placement states always end here and never reach the end-transform
                    // assignment below.
                    continue;
                }

                if (state.Transform == null)
                {
                    continue;
                }

                state.Transform.position = state.EndPosition;
                state.Transform.rotation = state.EndRotation;
                state.Transform.localScale = state.EndLocalScale;
                PersistMoveStateTransform(state);
                restored++;

                HoverTarget movedTarget = ResolveTargetFromTransform(state.Transform);
                if (movedTarget.IsValid && IsSelectableTarget(movedTarget))
                {
                    AddSelection(movedTarget);
                }
            }

            RefreshSelection();
            _moveUndoStack.Push(batch);
            _undoActionStack.Push(UndoActionType.Move);
            TrimMoveUndoStack();
            TrimUndoActionStack();

            LogClick(
                "Redo: re-applied move for " +
                restored +
                " object(s). Move undo history: " +
                _moveUndoStack.Count +
                "/" +
                UndoHistoryLimit +
                ".");
        }
        /// <summary>
        /// Stack.ToArray lists items from the top (newest) down, so pushing items[limit-1] through
        /// items[0] rebuilds the stack with the newest batch back on top and drops the oldest ones.
        /// Example: with limit 3 and contents E D C B A from top to bottom, C, D and E are pushed
        /// back, leaving E on top and C at the bottom.
        /// </summary>
        private void TrimMoveUndoStack()
        {
            int limit = UndoHistoryLimit;
            if (_moveUndoStack.Count <= limit)
            {
                return;
            }

            MoveSelectionBatch[] items = _moveUndoStack.ToArray();
            _moveUndoStack.Clear();
            for (int i = Mathf.Min(limit, items.Length) - 1; i >= 0; i--)
            {
                _moveUndoStack.Push(items[i]);
            }
        }

        private void TrimUndoActionStack()
        {
            // Markers get a larger cap than move batches because they also track delete and
            // terrain actions: UndoHistoryLimit 3 gives max(6, 8) = 8, and 10 gives 20.
            int limit = Mathf.Max(UndoHistoryLimit * 2, 8);
            if (_undoActionStack.Count <= limit)
            {
                return;
            }

            UndoActionType[] items = _undoActionStack.ToArray();
            _undoActionStack.Clear();
            for (int i = Mathf.Min(limit, items.Length) - 1; i >= 0; i--)
            {
                _undoActionStack.Push(items[i]);
            }
        }

        /// <summary>
        /// Returns true only when the wheel was turned into a rotation, which lets the caller skip
        /// its other uses of the wheel. It requires the wheel feature to be enabled, the Move tool,
        /// rotation mode, a camera and a non-empty selection.
        /// </summary>
        public bool TryConsumeMoveModeScroll(Camera camera, float wheel)
        {
            if (!_rotationWheelEnabled)
            {
                return false;
            }

            if (_toolMode != StudioToolMode.Move ||
                !_rotationMode ||
                camera == null ||
                _selectedTargets.Count == 0)
            {
                return false;
            }

            // Wheel ticks at or below 0.001 are treated as noise. The
            // vanilla rotation step is used during a pending build move so results match the
            // game's own rotation.
            if (Mathf.Abs(wheel) <= 0.001f || IsPointerBlockedByUi())
            {
                return false;
            }

            float step = _activeBuildMovePending
                ? VanillaBuildRotationStepDegrees
                : _rotationStepDegrees;
            // Scrolling up rotates by +step and scrolling down by -step; the tick's magnitude is
            // ignored, so each event rotates exactly one step.
            RotateSelectionByStep(
                wheel > 0f
                    ? step
                    : -step,
                camera);
            _rotationMode = true;
            UpdateRotationGizmo(camera);
            return true;
        }

        /// <summary>
        /// Flips object snapping on the shortcut's down event only, so holding the key does not
        /// toggle it repeatedly.
        /// </summary>
        private void HandleMoveSnapToggleShortcut()
        {
            if (!GetSnapToggleShortcutDown())
            {
                return;
            }

            SetMoveSnapToObject(!_moveSnapToObject);
            LogClick("Snap: " + (_moveSnapToObject ? "ON" : "OFF") + " via ',' shortcut.");
        }

        /// <summary>
        /// Before toggling, the selection is replaced with the pending build object or with the
        /// objects of a pasted direct drag, so the gizmo acts on what is being placed. It returns
        /// false if nothing ends up selected. Otherwise it forces the Move tool, flips rotation
        /// mode and swaps the visible gizmo.
        /// </summary>
        public bool ToggleRotationModeFromShortcut()
        {
            if (_activeBuildMovePending && _activeBuildMoveObject != null)
            {
                HoverTarget activeBuildTarget = ResolveTargetFromTransform(_activeBuildMoveObject.transform);
                if (activeBuildTarget.IsValid)
                {
                    // The old selection is replaced only when the build object resolves to a valid
                    // target; otherwise it stays as it was.
                    _selectedTargets.Clear();
                    AddSelection(activeBuildTarget);
                }
            }
            else if (_activeDirectMoveFromPaste && _directMoveDragging)
            {
                // The selection is cleared even if none of the states resolve, in which case the
                // count check below returns false.
                _selectedTargets.Clear();
                foreach (MoveObjectState state in _directMoveStartStates)
                {
                    if (state == null || state.Transform == null)
                    {
                        continue;
                    }

                    HoverTarget target = ResolveTargetFromTransform(state.Transform);
                    if (target.IsValid)
                    {
                        AddSelection(target);
                    }
                }
            }

            if (_selectedTargets.Count == 0)
            {
                return false;
            }

            _rotationGizmoEnabled = true;
            // Extrude is switched off during build-like placement before rotation is toggled.
            if (IsBuildLikePlacementMove() && ExtrudeToolActive)
            {
                SetExtrudeToolActive(false);
            }

            if (_toolMode != StudioToolMode.Move)
            {
                SetToolMode(StudioToolMode.Move);
            }

            _rotationMode = !_rotationMode;
            Camera camera = EditorHost.ActiveCamera != null
                ? EditorHost.ActiveCamera
                : Camera.main;
            if (_rotationMode)
            {
                HideMoveGizmo();
                LogClick("Move: R schaltet auf Rotationsgizmo um. Achsen sind weltparallel; drehen um den Snap-Pivot.");
            }
            else
            {
                // When leaving rotation during a direct drag, the drag is rebased on the current
                // transforms so that moving continues from the rotated pose instead of jumping
                // back.
                if (_directMoveDragging)
                {
                    RebaseDirectMoveFromCurrentTransform(camera);
                }

                HideRotationGizmo();
                LogClick("Move: R schaltet auf Bewegungsgizmo um.");
            }

            UpdateRotationGizmo(camera);
            UpdateMoveGizmo(camera);
            return true;
        }

        /// <summary>
        /// Returns true when it consumed mouse input. During a drag, releasing the button commits,
        /// holding it updates, and any other state (the button is up but no release event was seen)
        /// also commits. Without a drag, a new drag starts only on a fresh press that is not over
        /// UI and that hits a gizmo ring.
        /// </summary>
        private bool HandleRotationGizmoInput(Camera camera)
        {
            if (!_rotationGizmoEnabled)
            {
                return false;
            }

            if (_toolMode != StudioToolMode.Move ||
                !_rotationMode ||
                camera == null ||
                _selectedTargets.Count == 0)
            {
                return false;
            }

            if (_rotationDragging)
            {
                if (Input.GetMouseButtonUp(0))
                {
                    EndRotationDrag(true);
                    return true;
                }

                if (Input.GetMouseButton(0))
                {
                    UpdateRotationDrag(camera);
                    return true;
                }

                EndRotationDrag(true);
                return true;
            }

            if (!Input.GetMouseButtonDown(0) || IsPointerBlockedByUi())
            {
                return false;
            }

            MoveAxis axis;
            if (!TryPickRotationAxis(camera, out axis))
            {
                return false;
            }

            return BeginRotationDrag(axis, camera);
        }

        /// <summary>
        /// Active while T is held and there is a selection, direct drag, pending build or pending
        /// blueprint ghost. While active it returns true even when it cannot act, so the click does
        /// not reach other handlers. Releasing T clears the picker visuals once, except during a
        /// direct drag, which still uses them. A click chooses the source snap point used as the
        /// rotation and placement pivot.
        /// </summary>
        private bool HandleRotationSnapPivotPicker(Camera camera)
        {
            bool pickerRequested = (_selectedTargets.Count > 0 ||
                                    _directMoveDragging ||
                                    _activeBuildMovePending ||
                                    _blueprintGhostPending) &&
                                   Input.GetKey(KeyCode.T);
            if (!pickerRequested)
            {
                if (_rotationSnapPickerWasActive)
                {
                    _rotationSnapPickerWasActive = false;
                    if (!_directMoveDragging)
                    {
                        ClearDirectMoveSourceSnapPickerVisualsOnly();
                    }
                }

                return false;
            }

            if (camera == null || IsPointerBlockedByUi())
            {
                return true;
            }

            if (_rotationDragging)
            {
                // A running rotation drag is committed rather than cancelled before the picker
                // takes over the mouse.
                EndRotationDrag(true);
            }

            EnsureSourceSnapCacheForUi();
            if (_directMoveSourceSnapOffsets.Count == 0)
            {
                return true;
            }

            _rotationSnapPickerWasActive = true;
            if (_directMoveDragging)
            {
                RefreshDirectMoveSourceSnapPicker(camera);
                RefreshDirectMoveTargetSnapPicker(camera);
            }
            else
            {
                EnsureDirectMoveSourceSnapBatchMarkers(camera);
                RefreshDirectMoveSourceSnapMarkerVisuals(camera);
            }

            int pickedIndex;
            if (Input.GetMouseButtonDown(0) &&
                TryPickDirectMoveSourceSnapByMouse(camera, Input.mousePosition, out pickedIndex))
            {
                _directMoveSourceSnapIndex = pickedIndex;
                // Choosing a point resets the snap cycle so that cycling starts again from the
                // newly picked point.
                _directMoveSnapCycle = 0;
                RefreshDirectMoveSourceSnapMarkerVisuals(camera);
                LogClick(
                    "Snap-Punkt " +
                    (pickedIndex + 1) +
                    "/" +
                    _directMoveSourceSnapOffsets.Count +
                    " gewählt. Er wird als aktiver Quellpunkt für Drehung und Platzierung verwendet.");
            }

            return true;
        }

        /// <summary>
        /// RaycastAll does not return hits in distance order, so they are sorted nearest first.
        /// Non-gizmo colliders are skipped, so a ring behind scene geometry can still be picked.
        /// The first gizmo hit decides the result; if it maps to MoveAxis.None, no farther hit is
        /// tried.
        /// </summary>
        private bool TryPickRotationAxis(Camera camera, out MoveAxis axis)
        {
            axis = MoveAxis.None;
            if (camera == null || _rotationGizmoRoot == null || !_rotationGizmoRoot.activeInHierarchy)
            {
                return false;
            }

            Ray ray = camera.ScreenPointToRay(Input.mousePosition);
            RaycastHit[] hits = Physics.RaycastAll(ray, SelectionRangeDefault);
            if (hits == null || hits.Length == 0)
            {
                return false;
            }

            Array.Sort(hits, delegate(RaycastHit a, RaycastHit b)
            {
                return a.distance.CompareTo(b.distance);
            });

            for (int i = 0; i < hits.Length; i++)
            {
                Collider collider = hits[i].collider;
                if (collider == null)
                {
                    continue;
                }

                GameObject hitObject = collider.gameObject;
                if (!IsRotationGizmoObject(hitObject))
                {
                    continue;
                }

                axis = AxisFromGizmoObject(hitObject);
                return axis != MoveAxis.None;
            }

            return false;
        }

        /// <summary>
        /// Captures the top-most selected transforms and fixes the drag for its whole duration. The
        /// pivot comes from GetMoveStatesRotationPivot, the screen-angle center is the gizmo root
        /// position (or the pivot when no gizmo exists), and the axis is normalized, falling back
        /// to world up when its vector is near zero. Returns false when no states could be
        /// captured.
        /// </summary>
        private bool BeginRotationDrag(MoveAxis axis, Camera camera)
        {
            if (axis == MoveAxis.None || camera == null || _selectedTargets.Count == 0)
            {
                return false;
            }

            _rotationDragStartStates.Clear();
            CaptureMoveStartStates(_rotationDragStartStates);
            if (_rotationDragStartStates.Count == 0)
            {
                return false;
            }

            _activeRotationAxis = axis;
            _rotationDragging = true;
            _rotationDragStartMouse = Input.mousePosition;
            _rotationDragCenter = GetMoveStatesRotationPivot(_rotationDragStartStates, camera);
            _rotationDragVisualCenter = _rotationGizmoRoot != null
                ? _rotationGizmoRoot.transform.position
                : _rotationDragCenter;
            _rotationDragAxis = AxisToVector(axis);
            if (_rotationDragAxis.sqrMagnitude < 0.0001f)
            {
                _rotationDragAxis = Vector3.up;
            }

            _rotationDragAxis.Normalize();
            _rotationDragLastDegrees = 0f;
            HighlightRotationGizmoAxis(axis);
            LogClick("Move rotate: dragging " + axis + " ring.");
            return true;
        }

        /// <summary>
        /// The rotation is a total angle measured from the drag's start mouse ray around the
        /// gizmo's screen center, not an increment. It stops if the center is behind the camera or
        /// either ray is within 4 pixels (16 squared). Example: a start ray of (100,0) and a
        /// current ray of (0,100) give +90°, which becomes -90° when the camera faces along the
        /// axis.
        /// </summary>
        private void UpdateRotationDrag(Camera camera)
        {
            if (!_rotationDragging || camera == null)
            {
                return;
            }

            Vector3 screenCenter = camera.WorldToScreenPoint(_rotationDragVisualCenter);
            if (screenCenter.z <= 0.01f)
            {
                return;
            }

            Vector2 center = new Vector2(screenCenter.x, screenCenter.y);
            Vector2 startRay = _rotationDragStartMouse - center;
            Vector2 currentRay = new Vector2(Input.mousePosition.x, Input.mousePosition.y) - center;
            if (startRay.sqrMagnitude < 16f ||
                currentRay.sqrMagnitude < 16f)
            {
                return;
            }

            float signedDegrees = Vector2.SignedAngle(startRay, currentRay);
            // The sign flip keeps the on-screen drag direction consistent whichever side of the
            // ring the camera views it from.
            float cameraSideSign = Vector3.Dot(camera.transform.forward, _rotationDragAxis) >= 0f
                ? -1f
                : 1f;
            signedDegrees *= cameraSideSign;
            if (_blueprintGhostPending)
            {
                signedDegrees *= BlueprintGhostGizmoSensitivity;
            }

            if (_rotationDragSnapToStep)
            {
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    // With Shift held, the total snaps to multiples of the step, and steps below
                    // 1° are treated as 1°. For example, a 15° step and 37° give round(2.47) = 2,
                    // so 30°.
                    signedDegrees = Mathf.Round(signedDegrees / Mathf.Max(1f, _rotationStepDegrees)) * Mathf.Max(1f, _rotationStepDegrees);
                }
            }

            // Changes smaller than RotationDragMinDegrees since the last applied angle are
            // ignored, which avoids re-applying transforms for tiny mouse movements.
            if (Mathf.Abs(signedDegrees - _rotationDragLastDegrees) < RotationDragMinDegrees)
            {
                return;
            }

            ApplyRotationDrag(signedDegrees);
            _rotationDragLastDegrees = signedDegrees;
            UpdateRotationGizmo(camera);
        }

        private void ApplyRotationDrag(float totalDegrees)
        {
            // Every call starts from the captured start states, so repeated updates do not
            // accumulate rounding error. Premultiplying applies the rotation around the
            // world-space axis.
            Quaternion deltaRotation = Quaternion.AngleAxis(totalDegrees, _rotationDragAxis);
            for (int i = 0; i < _rotationDragStartStates.Count; i++)
            {
                MoveObjectState state = _rotationDragStartStates[i];
                if (state == null || state.Transform == null)
                {
                    continue;
                }

                Vector3 offset = state.StartPosition - _rotationDragCenter;
                state.Transform.position = _rotationDragCenter + (deltaRotation * offset);
                state.Transform.rotation = deltaRotation * state.StartRotation;
                // During a pending build move, the orientation is reduced to yaw only, passed
                // through QuantizeYawRelative with the vanilla step. The position is then
                // recomputed from the rotation actually applied (new rotation times the inverse of
                // the start rotation), so the orbit around the pivot matches the snapped angle.
                if (_activeBuildMovePending && state.Transform != null)
                {
                    Vector3 vanillaEuler = state.Transform.eulerAngles;
                    vanillaEuler.y = QuantizeYawRelative(
                        vanillaEuler.y,
                        0f,
                        VanillaBuildRotationStepDegrees);
                    vanillaEuler.x = 0f;
                    vanillaEuler.z = 0f;
                    state.Transform.rotation = Quaternion.Euler(vanillaEuler);
                    state.Transform.position = _rotationDragCenter +
                        (state.Transform.rotation *
                         Quaternion.Inverse(state.StartRotation) *
                         (state.StartPosition - _rotationDragCenter));
                }

                // Scale is reset to its start value so that rotation never changes an object's
                // size.
                state.Transform.localScale = state.StartLocalScale;
            }

            RefreshSelection();
        }

        /// <summary>
        /// Cancel puts every object back to its start values without persisting. Commit stores and
        /// persists the end values, and only objects that moved more than about 0.000316 units (the
        /// square root of 1e-7) or turned more than 0.05° join the undo batch. An empty batch
        /// leaves the undo and redo history untouched. Drag state is reset on both paths.
        /// </summary>
        private void EndRotationDrag(bool commit)
        {
            if (!_rotationDragging)
            {
                return;
            }

            if (!commit)
            {
                for (int i = 0; i < _rotationDragStartStates.Count; i++)
                {
                    MoveObjectState state = _rotationDragStartStates[i];
                    if (state == null || state.Transform == null)
                    {
                        continue;
                    }

                    state.Transform.position = state.StartPosition;
                    state.Transform.rotation = state.StartRotation;
                    state.Transform.localScale = state.StartLocalScale;
                }

                LogClick("Move rotate: drag cancelled.");
            }
            else
            {
                MoveSelectionBatch batch = new MoveSelectionBatch();
                for (int i = 0; i < _rotationDragStartStates.Count; i++)
                {
                    MoveObjectState state = _rotationDragStartStates[i];
                    if (state == null || state.Transform == null)
                    {
                        continue;
                    }

                    state.EndPosition = state.Transform.position;
                    state.EndRotation = state.Transform.rotation;
                    state.EndLocalScale = state.Transform.localScale;
                    PersistMoveStateTransform(state);

                    if ((state.EndPosition - state.StartPosition).sqrMagnitude > 1e-07f ||
                        Quaternion.Angle(state.StartRotation, state.EndRotation) > 0.05f)
                    {
                        batch.Objects.Add(state);
                    }
                }

                if (batch.Objects.Count > 0)
                {
                    // A real change invalidates every redo entry before the new batch is pushed;
                    // both stacks are then trimmed to their caps.
                    ClearRedoHistory();
                    _moveUndoStack.Push(batch);
                    _undoActionStack.Push(UndoActionType.Move);
                    TrimMoveUndoStack();
                    TrimUndoActionStack();
                    RememberLastPastePlacementState(true);
                    LogClick(
                        "Move rotate: dragged " +
                        batch.Objects.Count +
                        " object(s) as one group around " +
                        _activeRotationAxis +
                        ". Ctrl+Z reverts this rotation. Undo history: " +
                        _moveUndoStack.Count +
                        "/" +
                        UndoHistoryLimit +
                        ".");
                }
            }

            _rotationDragging = false;
            _activeRotationAxis = MoveAxis.None;
            _rotationDragStartStates.Clear();
            HighlightRotationGizmoAxis(MoveAxis.None);
            // After a committed rotation during a direct drag, the drag is rebased on the new
            // transforms so that continued dragging keeps the rotation.
            if (commit && _directMoveDragging)
            {
                Camera camera = EditorHost.ActiveCamera != null
                    ? EditorHost.ActiveCamera
                    : Camera.main;
                RebaseDirectMoveFromCurrentTransform(camera);
            }
            RefreshSelection();
        }
    }
}
