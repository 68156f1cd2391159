/*
 * Keeps the WearNTear structural components of pasted, moved and editor-placed objects at full
 * support while the editor is open, and turns staging objects into real spawned world objects. The
 * hold functions gather WearNTear components from an object's subtree and nearest ancestor and
 * record each one once, with its prior enabled flag, in _editorHeldStructural and
 * _editorHeldStructuralIds. Each held component has network ownership claimed, its support fields
 * set to 1 and is disabled, and a throttled refresh reapplies this once a second. Staging objects
 * are queued in _deferredEditorPersistObjects and finalized by respawning their prefab and
 * remapping selection, move states and undo/redo batches to the new object.
 * ReleaseEditorHeldStructuralIntegrity is the exit path: it flushes the queue, restores each
 * component's enabled state, persists transforms and empties the held lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimAxiom.Core;

namespace ValheimAxiom.Studio.Selection
{
    public sealed partial class StudioSelectionHover : EditorModule
    {
        /// <summary>
        /// Sets a float on a ZDO-like object without binding to one signature. It scans instance
        /// methods named "Set" that take two parameters and passes the key as a string or as its
        /// stable hash, depending on the first parameter's type. The value is converted to the
        /// second parameter's type, and the first fitting overload in reflection's listing order is
        /// invoked. It returns false for a null object, an empty key or no fitting overload.
        /// </summary>
        private static bool TryInvokeZdoSetFloat(object zdo, string key, float value)
        {
            if (zdo == null || string.IsNullOrEmpty(key))
            {
                return false;
            }

            try
            {
                MethodInfo[] methods = zdo.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (methods == null)
                {
                    return false;
                }

                // Hashed once before the loop and used only by overloads whose key parameter is an
                // int.
                int hash = GetStableHashCodeCompat(key);
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method == null || method.Name != "Set")
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters == null || parameters.Length != 2)
                    {
                        continue;
                    }

                    object keyArg;
                    Type keyType = parameters[0].ParameterType;
                    if (keyType == typeof(string))
                    {
                        keyArg = key;
                    }
                    else if (keyType == typeof(int))
                    {
                        keyArg = hash;
                    }
                    else
                    {
                        continue;
                    }

                    object converted;
                    if (!TryConvertReflectionArg(value, parameters[1].ParameterType, out converted))
                    {
                        continue;
                    }

                    // An exception thrown here reaches the outer catch and ends the search with
                    // false, so no later overload is tried.
                    method.Invoke(zdo, new object[] { keyArg, converted });
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Looks up the game's StringExtensionMethods.GetStableHashCode by name at runtime so int
        /// keys match the ones the game computes. If the type or method is absent, returns null or
        /// throws, it falls back to a local hash. A null or empty string gives 0.
        /// </summary>
        private static int GetStableHashCodeCompat(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            try
            {
                Type extensionsType = AccessTools.TypeByName("StringExtensionMethods");
                if (extensionsType != null)
                {
                    MethodInfo hashMethod = extensionsType.GetMethod("GetStableHashCode", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic, null, new[] { typeof(string) }, null);
                    if (hashMethod != null)
                    {
                        object result = hashMethod.Invoke(null, new object[] { text });
                        if (result != null)
                        {
                            return Convert.ToInt32(result);
                        }
                    }
                }
            }
            catch
            {
            }

            unchecked
            {
                // The fallback starts at 5381, and each character multiplies by 33 and xors in the
                // character code, wrapping silently inside unchecked. Example for "a" (97): 5381 *
                // 33 = 177573 (0x2B5A5), xor 0x61 gives 0x2B5C4 = 177604.
                int hash = 5381;
                for (int i = 0; i < text.Length; i++)
                {
                    // (hash << 5) + hash is hash * 33.
                    hash = (((hash << 5) + hash) ^ text[i]);
                }
                return hash;
            }
        }
        /// <summary>
        /// An empty or null list returns before the pending paste-refresh state is touched, so an
        /// earlier pending refresh stays scheduled.
        /// </summary>
        private void HoldPastedStructureUntilEditorExit(List<GameObject> pastedObjects)
        {
            if (pastedObjects == null || pastedObjects.Count == 0)
            {
                return;
            }

            // No post-paste recalculation cycle is kept. The pasted objects are held as
            // the single local source of structural integrity until F8 exits the editor.
            _pendingPasteSupportRefresh.Clear();
            _pendingPasteSupportUntil = 0f;
            _nextPendingPasteSupportRefresh = 0f;
            HoldObjectsStructuralIntegrityUntilEditorExit(pastedObjects);
        }

        /// <summary>
        /// Collects the GameObjects behind move states that still have a transform and holds their
        /// structural components.
        /// </summary>
        private void HoldMoveStatesStructuralIntegrityUntilEditorExit(List<MoveObjectState> states, string reason)
        {
            if (states == null || states.Count == 0)
            {
                return;
            }

            var objects = new List<GameObject>(states.Count);
            for (int i = 0; i < states.Count; i++)
            {
                MoveObjectState state = states[i];
                if (state != null && state.Transform != null)
                {
                    objects.Add(state.Transform.gameObject);
                }
            }

            int held = HoldObjectsStructuralIntegrityUntilEditorExit(objects);
            // held counts only components that were not already held, so moving an already guarded
            // selection again logs nothing. Logging is also suppressed while a build move or a
            // paste snap restore is pending.
            if (held > 0 && !_activeBuildMovePending && !_pendingPasteSnapRestore)
            {
                LogClick("Structural Integrity: selected moved object(s) guarded for " + held + " WearNTear component(s) until F8 exit (" + reason + "). Unselected neighbours are not modified.");
            }
        }

        /// <summary>
        /// One HashSet is shared across all objects, so a component reached from two of them, such
        /// as a child of one and an ancestor of another, is handled once per call. Returns the
        /// number of components newly held.
        /// </summary>
        private int HoldObjectsStructuralIntegrityUntilEditorExit(List<GameObject> objects)
        {
            if (objects == null || objects.Count == 0)
            {
                return 0;
            }

            int held = 0;
            var considered = new HashSet<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                held += HoldWearNTearsOnObject(objects[i], considered);
            }

            return held;
        }

        /// <summary>
        /// Holds every WearNTear in go's subtree, inactive ones included, then the nearest
        /// WearNTear on go or its ancestors. With considered set to null there is no per-call
        /// dedup, but HoldStructuralIntegrityUntilEditorExit still refuses ids it already holds, so
        /// the count stays correct.
        /// </summary>
        private int HoldWearNTearsOnObject(GameObject go, HashSet<int> considered)
        {
            if (go == null)
            {
                return 0;
            }

            int held = 0;
            WearNTear[] wears = go.GetComponentsInChildren<WearNTear>(true);
            if (wears != null)
            {
                for (int i = 0; i < wears.Length; i++)
                {
                    WearNTear wear = wears[i];
                    if (wear == null)
                    {
                        continue;
                    }

                    int id = wear.GetInstanceID();
                    // HashSet.Add returns false for an id seen earlier in this call, which skips
                    // it.
                    if (considered != null && !considered.Add(id))
                    {
                        continue;
                    }

                    if (HoldStructuralIntegrityUntilEditorExit(wear))
                    {
                        held++;
                    }
                }
            }

            // GetComponentInParent checks go itself first, so if go carries its own WearNTear this
            // returns the same component the children pass already saw. It is then skipped here or
            // refused as already held.
            WearNTear parent = go.GetComponentInParent<WearNTear>();
            if (parent != null)
            {
                int id = parent.GetInstanceID();
                if (considered == null || considered.Add(id))
                {
                    if (HoldStructuralIntegrityUntilEditorExit(parent))
                    {
                        held++;
                    }
                }
            }

            return held;
        }

        /// <summary>
        /// Rate limits the protection refresh to once per second of unscaled time, so pausing or
        /// changing the time scale does not stop it. Example: a call at 10.2 refreshes and
        /// schedules 11.2, and calls at 10.5 through 11.1 return early.
        /// </summary>
        private void UpdateEditorHeldStructuralProtectionThrottled()
        {
            if (_editorHeldStructural.Count == 0)
            {
                return;
            }

            if (Time.unscaledTime < _nextEditorHeldProtectionRefreshTime)
            {
                return;
            }

            _nextEditorHeldProtectionRefreshTime = Time.unscaledTime + 1f;
            UpdateEditorHeldStructuralProtection();
        }

        /// <summary>
        /// Records the object for persistence and then finalizes it at once with re-hold enabled.
        /// Returns the new world object, or go itself when it is not staging or finalization
        /// failed. On success the finalize step drops the queued staging entry again, and on
        /// failure it stays queued for the editor-exit flush.
        /// </summary>
        private GameObject RememberEditorPlacedObjectForExitAndReturn(GameObject go)
        {
            RememberEditorPlacedObjectForExit(go);

            GameObject finalized;
            if (TryFinalizeEditorStagingObject(go, true, out finalized))
            {
                return finalized;
            }

            return go;
        }

        /// <summary>
        /// Objects that are not staging get their transform persisted immediately. Staging objects
        /// are queued.
        /// </summary>
        private void RememberEditorPlacedObjectForExit(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            // Non-staging objects are persisted immediately. Staging objects are remembered
            // and made real objects when the editor is released.
            if (!IsEditorStagingObject(go))
            {
                PersistGameObjectTransform(go);
                return;
            }

            // The id set keeps the queue free of duplicates when the same object is remembered
            // more than once.
            int id = go.GetInstanceID();
            if (_deferredEditorPersistObjectIds.Add(id))
            {
                _deferredEditorPersistObjects.Add(go);
            }
        }

        /// <summary>
        /// Drops go from the deferred queue, together with any queued entry that
        /// IsSameObjectOrChild relates to go in either argument order and any destroyed entry. It
        /// then removes held structural entries for go's components without restoring their enabled
        /// state. This suits the finalize path, which destroys the staged object right after
        /// calling it.
        /// </summary>
        private void ForgetEditorPlacedObjectForExit(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            int id = go.GetInstanceID();
            _deferredEditorPersistObjectIds.Remove(id);
            for (int i = _deferredEditorPersistObjects.Count - 1; i >= 0; i--)
            {
                GameObject candidate = _deferredEditorPersistObjects[i];
                // Destroyed Unity objects compare equal to null, so stale entries are pruned here
                // as well. The loop runs backwards so RemoveAt does not skip the following
                // element.
                if (candidate == null || candidate == go || IsSameObjectOrChild(candidate, go) || IsSameObjectOrChild(go, candidate))
                {
                    if (candidate != null)
                    {
                        _deferredEditorPersistObjectIds.Remove(candidate.GetInstanceID());
                    }
                    _deferredEditorPersistObjects.RemoveAt(i);
                }
            }

            var wearIds = new HashSet<int>();
            // Exceptions from the component lookups are swallowed, and whatever ids were gathered
            // before the failure are still used.
            try
            {
                WearNTear[] wears = go.GetComponentsInChildren<WearNTear>(true);
                if (wears != null)
                {
                    for (int i = 0; i < wears.Length; i++)
                    {
                        if (wears[i] != null)
                        {
                            wearIds.Add(wears[i].GetInstanceID());
                        }
                    }
                }

                WearNTear parent = go.GetComponentInParent<WearNTear>();
                if (parent != null)
                {
                    wearIds.Add(parent.GetInstanceID());
                }
            }
            catch
            {
            }

            if (wearIds.Count == 0)
            {
                return;
            }

            // Held entries whose component was destroyed are also removed, along with their stale
            // ids where possible.
            for (int i = _editorHeldStructural.Count - 1; i >= 0; i--)
            {
                EditorHeldStructuralState held = _editorHeldStructural[i];
                WearNTear wear = held != null ? held.Wear : null;
                if (wear == null || wearIds.Contains(wear.GetInstanceID()))
                {
                    if (wear != null)
                    {
                        _editorHeldStructuralIds.Remove(wear.GetInstanceID());
                    }
                    _editorHeldStructural.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Finalizes or persists every queued object, tallies converted, saved and deferred counts,
        /// and writes one log line: converted wins, then saved (only with DebugLogging), then
        /// deferred.
        /// </summary>
        private void FlushDeferredEditorPersistence(bool reholdStructuralForEditor)
        {
            if (_deferredEditorPersistObjects.Count == 0)
            {
                return;
            }

            // The queue is snapshotted and cleared before the loop, so staging objects that fail
            // and are re-remembered go into a fresh queue and are not revisited in this pass.
            List<GameObject> objects = new List<GameObject>(_deferredEditorPersistObjects);
            _deferredEditorPersistObjects.Clear();
            _deferredEditorPersistObjectIds.Clear();

            int converted = 0;
            int saved = 0;
            int deferred = 0;
            for (int i = 0; i < objects.Count; i++)
            {
                GameObject go = objects[i];
                if (go == null)
                {
                    continue;
                }

                // Read before finalizing, because a successful finalize destroys the staging
                // object.
                bool wasStaging = IsEditorStagingObject(go);
                GameObject finalized;
                if (!TryFinalizeEditorStagingObject(go, reholdStructuralForEditor, out finalized) || finalized == null)
                {
                    // TryFinalizeEditorStagingObject returns true for non-staging objects, so only
                    // a staging object that could not be converted is queued again for a later
                    // retry.
                    if (go != null && IsEditorStagingObject(go))
                    {
                        RememberEditorPlacedObjectForExit(go);
                        deferred++;
                    }
                    continue;
                }

                if (wasStaging && finalized != go)
                {
                    converted++;
                    RemapEditorObjectReference(go, finalized);
                }

                EnsureNetworkedPasteIsAwake(finalized);
                // Staging objects were already persisted inside the finalize step. Only objects
                // that were real from the start need their transform saved here.
                if (!wasStaging)
                {
                    saved += PersistGameObjectTransform(finalized);
                }
            }

            if (converted > 0)
            {
                LogClick("Editor: " + converted + " Staging-Objekt(e) als echte Welt-Objekte gespeichert.");
            }
            else if (saved > 0 && DebugLogging)
            {
                LogClick("Editor: " + saved + " verschobene Objekt-Transform(s) gespeichert.");
            }
            else if (deferred > 0)
            {
                Debug.LogWarning("[AxiomHover] Editor: " + deferred + " Staging-Objekt(e) konnten noch nicht in Welt-ZDOs umgewandelt werden. Beim Speichern wird erneut versucht.");
            }
        }

        /// <summary>
        /// Replaces a staging object with a real spawned instance of the same prefab. It copies
        /// position, rotation, scale and name, enables and registers forced support on each
        /// WearNTear, persists the new object, and moves editor references and the rotation anchor
        /// over. It then forgets and destroys the staged object. Non-staging input returns true
        /// unchanged, and on failure finalized stays the staged object and false is returned.
        /// </summary>
        private bool TryFinalizeEditorStagingObject(GameObject staged, bool reholdStructuralForEditor, out GameObject finalized)
        {
            finalized = staged;
            if (staged == null)
            {
                return false;
            }

            if (!IsEditorStagingObject(staged))
            {
                return true;
            }

            string prefabName = ResolvePrefabNameForUndo(staged);
            GameObject prefab = ResolvePrefabByName(prefabName);
            if (prefab == null && !string.IsNullOrEmpty(prefabName))
            {
                // Falls back to the undo resolver by wrapping the prefab name in a
                // DeletedObjectState.
                prefab = ResolvePrefabForUndo(new DeletedObjectState { PrefabName = prefabName });
            }

            if (prefab == null)
            {
                Debug.LogWarning("[AxiomHover] Finalize staging failed: prefab not found for '" + prefabName + "'.");
                return false;
            }

            // Captured before the staged object is destroyed below.
            Vector3 pos = staged.transform.position;
            Quaternion rot = staged.transform.rotation;
            Vector3 scale = staged.transform.localScale;
            string name = staged.name;

            GameObject real;
            if (!TrySpawnClipboardPrefabWithValheim(prefab, pos, rot, out real) || real == null)
            {
                Debug.LogWarning("[AxiomHover] Finalize staging failed: Valheim spawn failed for '" + prefabName + "'. Staging object kept.");
                finalized = staged;
                return false;
            }

            real.transform.localScale = scale;
            if (!string.IsNullOrEmpty(name))
            {
                real.name = name;
            }

            PrepareFreshBuildObjectForMove(real);
            EnsureNetworkedPasteIsAwake(real);
            MarkPiecesAsEditorPlacedLikeHammer(real);

            WearNTear[] wears = real.GetComponentsInChildren<WearNTear>(true);
            if (wears != null)
            {
                for (int i = 0; i < wears.Length; i++)
                {
                    WearNTear wear = wears[i];
                    if (wear == null)
                    {
                        continue;
                    }

                    // Components are enabled here, so a later re-hold records WasEnabled as true
                    // and the editor-exit restore turns them back on.
                    RegisterForcedStructuralSupport(wear);
                    wear.enabled = true;
                }
            }

            PersistGameObjectTransform(real);
            RemapEditorObjectReference(staged, real);
            ConnectedRotationAnchor anchor;
            // Copies the connected rotation anchor point so rotating around the anchor continues
            // on the new object.
            if (_connectedRotationAnchors.TryGetValue(staged, out anchor))
            {
                _connectedRotationAnchors.GetOrCreateValue(real).LocalPoint = anchor.LocalPoint;
            }
            // Must run while staged still exists, because it walks staged's components to drop
            // held entries that would otherwise point at destroyed components.
            ForgetEditorPlacedObjectForExit(staged);
            // DestroyImmediate removes the staged object now instead of at the end of the frame.
            UnityEngine.Object.DestroyImmediate(staged);

            if (reholdStructuralForEditor)
            {
                // Passing null skips the per-call dedup; HoldStructuralIntegrityUntilEditorExit
                // still rejects components that are already held.
                HoldWearNTearsOnObject(real, null);
            }

            finalized = real;
            return true;
        }

        /// <summary>
        /// Repoints every editor reference to oldGo, including references to objects related to it
        /// through IsSameObjectOrChild, at newGo. Selected targets are re-resolved from newGo's
        /// transform, and if that resolution is invalid the old target is kept. Direct move start
        /// states are updated, glow is cleared, the selection is refreshed, and the undo and redo
        /// stacks are remapped.
        /// </summary>
        private void RemapEditorObjectReference(GameObject oldGo, GameObject newGo)
        {
            if (oldGo == null || newGo == null || oldGo == newGo)
            {
                return;
            }

            for (int i = 0; i < _selectedTargets.Count; i++)
            {
                HoverTarget target = _selectedTargets[i];
                if (!target.IsValid)
                {
                    continue;
                }

                if (target.GameObject == oldGo || IsSameObjectOrChild(oldGo, target.GameObject) || IsSameObjectOrChild(target.GameObject, oldGo))
                {
                    // The highlight on the old target is removed only when a valid replacement
                    // exists, so a failed resolution leaves the selection unchanged.
                    HoverTarget remapped = ResolveTargetFromTransform(newGo.transform);
                    if (remapped.IsValid)
                    {
                        RemoveHighlight(target);
                        _selectedTargets[i] = remapped;
                    }
                }
            }

            for (int i = 0; i < _directMoveStartStates.Count; i++)
            {
                MoveObjectState state = _directMoveStartStates[i];
                if (state == null)
                {
                    continue;
                }

                // Falls back to the transform's GameObject when a state stores only a Transform.
                GameObject candidate = state.GameObject != null ? state.GameObject : (state.Transform != null ? state.Transform.gameObject : null);
                if (candidate == null)
                {
                    continue;
                }

                if (candidate == oldGo || IsSameObjectOrChild(oldGo, candidate) || IsSameObjectOrChild(candidate, oldGo))
                {
                    state.GameObject = newGo;
                    state.Transform = newGo.transform;
                }
            }

            SelectionGlow.ClearAll();
            RefreshSelection();
            RemapMoveUndoBatchReferences(oldGo, newGo);
        }

        private void RemapMoveUndoBatchReferences(GameObject oldGo, GameObject newGo)
        {
            if (oldGo == null || newGo == null || oldGo == newGo)
            {
                return;
            }

            RemapMoveUndoBatchReferencesInStack(_moveUndoStack, oldGo, newGo);
            RemapMoveUndoBatchReferencesInStack(_moveRedoStack, oldGo, newGo);
        }

        /// <summary>
        /// ToArray copies only the batch references. Because batches and states are reference
        /// objects, editing them updates the stack's contents without rebuilding the stack.
        /// </summary>
        private static void RemapMoveUndoBatchReferencesInStack(Stack<MoveSelectionBatch> stack, GameObject oldGo, GameObject newGo)
        {
            if (stack == null || stack.Count == 0)
            {
                return;
            }

            MoveSelectionBatch[] batches = stack.ToArray();
            for (int batchIndex = 0; batchIndex < batches.Length; batchIndex++)
            {
                MoveSelectionBatch batch = batches[batchIndex];
                if (batch == null)
                {
                    continue;
                }

                for (int i = 0; i < batch.Objects.Count; i++)
                {
                    MoveObjectState state = batch.Objects[i];
                    if (state == null)
                    {
                        continue;
                    }

                    GameObject candidate = state.GameObject != null ? state.GameObject : (state.Transform != null ? state.Transform.gameObject : null);
                    if (candidate == null)
                    {
                        continue;
                    }

                    if (candidate == oldGo || IsSameObjectOrChild(oldGo, candidate) || IsSameObjectOrChild(candidate, oldGo))
                    {
                        state.GameObject = newGo;
                        state.Transform = newGo.transform;
                    }
                }

                // Placement redo states store only a GameObject, so the Transform is not touched
                // here.
                for (int i = 0; i < batch.PlacementRedoStates.Count; i++)
                {
                    DeletedObjectState state = batch.PlacementRedoStates[i];
                    if (state == null || state.GameObject == null)
                    {
                        continue;
                    }

                    if (state.GameObject == oldGo || IsSameObjectOrChild(oldGo, state.GameObject) || IsSameObjectOrChild(state.GameObject, oldGo))
                    {
                        state.GameObject = newGo;
                    }
                }
            }
        }

        /// <summary>
        /// Finalizes quick-pick objects right away. Each entry is reduced to its deletable root (or
        /// itself), and each root is handled once. A successfully finalized root has its list slot
        /// replaced, optionally gets an undo record, leaves the deferred queue and is woken on the
        /// network.
        /// </summary>
        private void FinalizeQuickPickCommittedObjectsImmediately(List<GameObject> objects, bool recordUndo = true)
        {
            if (objects == null || objects.Count == 0)
            {
                return;
            }

            HashSet<int> seenFinalized = new HashSet<int>();
            int modified = 0;
            for (int i = 0; i < objects.Count; i++)
            {
                GameObject go = objects[i];
                if (go == null)
                {
                    continue;
                }

                GameObject root = ResolveDeletableRoot(go);
                if (root == null)
                {
                    root = go;
                }

                // Roots are deduplicated by instance id taken before finalizing, because a staging
                // root is destroyed and replaced during finalization.
                int finalIdBefore = root.GetInstanceID();
                if (!seenFinalized.Add(finalIdBefore))
                {
                    continue;
                }

                bool wasStaging = IsEditorStagingObject(root);
                GameObject finalized;
                if (!TryFinalizeEditorStagingObject(root, true, out finalized) || finalized == null)
                {
                    continue;
                }

                if (wasStaging && finalized != root)
                {
                    RemapEditorObjectReference(root, finalized);
                }

                // Only slot i is replaced; later entries with the same root are skipped by the
                // dedup and keep their original reference.
                objects[i] = finalized;
                if (recordUndo)
                {
                    EnsureBuildPlacementUndoRecord(finalized);
                }
                // For a staging root already destroyed by finalization this returns at once, since
                // a destroyed object compares equal to null; the finalize step has already removed
                // it from the queue. For non-staging roots it removes the queued entry.
                RemoveDeferredEditorPersistObject(root);
                EnsureNetworkedPasteIsAwake(finalized);
                if (!wasStaging)
                {
                    modified += PersistGameObjectTransform(finalized);
                }
                else
                {
                    modified++;
                }
            }

            if (modified > 0)
            {
                // The count logged is seenFinalized.Count, which covers every distinct root
                // visited, including any whose finalization failed.
                LogClick("Editor: bestätigte Platzierung als Netzwerkobjekte gespeichert (" + seenFinalized.Count + ").");
            }
        }

        /// <summary>
        /// Performs the same queue pruning as ForgetEditorPlacedObjectForExit but leaves held
        /// structural state alone.
        /// </summary>
        private void RemoveDeferredEditorPersistObject(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            int id = go.GetInstanceID();
            _deferredEditorPersistObjectIds.Remove(id);
            for (int i = _deferredEditorPersistObjects.Count - 1; i >= 0; i--)
            {
                GameObject candidate = _deferredEditorPersistObjects[i];
                if (candidate == null || candidate == go || IsSameObjectOrChild(candidate, go) || IsSameObjectOrChild(go, candidate))
                {
                    if (candidate != null)
                    {
                        _deferredEditorPersistObjectIds.Remove(candidate.GetInstanceID());
                    }
                    _deferredEditorPersistObjects.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Ends the hold early for the components of one object and its nearest ancestor. Each
        /// component gets back the enabled state recorded when it was held, with forced support
        /// registered before and after the switch, and its transform is persisted. The id is
        /// dropped even if that sequence throws, and entries whose component was destroyed are
        /// removed.
        /// </summary>
        private void ReleaseEditorHeldStructuralIntegrityForObject(GameObject go)
        {
            if (go == null || _editorHeldStructural.Count == 0)
            {
                return;
            }

            var wearIds = new HashSet<int>();
            try
            {
                WearNTear[] wears = go.GetComponentsInChildren<WearNTear>(true);
                if (wears != null)
                {
                    for (int i = 0; i < wears.Length; i++)
                    {
                        if (wears[i] != null)
                        {
                            wearIds.Add(wears[i].GetInstanceID());
                        }
                    }
                }

                WearNTear parent = go.GetComponentInParent<WearNTear>();
                if (parent != null)
                {
                    wearIds.Add(parent.GetInstanceID());
                }
            }
            catch
            {
            }

            if (wearIds.Count == 0)
            {
                return;
            }

            for (int i = _editorHeldStructural.Count - 1; i >= 0; i--)
            {
                EditorHeldStructuralState held = _editorHeldStructural[i];
                WearNTear wear = held != null ? held.Wear : null;
                if (wear == null || wearIds.Contains(wear.GetInstanceID()))
                {
                    if (wear != null)
                    {
                        try
                        {
                            RegisterForcedStructuralSupport(wear);
                            wear.enabled = held.WasEnabled;
                            RegisterForcedStructuralSupport(wear);
                            PersistGameObjectTransform(wear.gameObject);
                            _editorHeldStructuralIds.Remove(wear.GetInstanceID());
                        }
                        catch
                        {
                            _editorHeldStructuralIds.Remove(wear.GetInstanceID());
                        }
                    }
                    _editorHeldStructural.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Reapplies the hold to every held component: both support fields back to 1, and the
        /// component disabled again if something re-enabled it. Exceptions are caught per component
        /// so one failure does not stop the rest. Entries with a destroyed component are skipped
        /// but not removed.
        /// </summary>
        private void UpdateEditorHeldStructuralProtection()
        {
            if (_editorHeldStructural.Count == 0)
            {
                return;
            }

            for (int i = _editorHeldStructural.Count - 1; i >= 0; i--)
            {
                EditorHeldStructuralState held = _editorHeldStructural[i];
                WearNTear wear = held != null ? held.Wear : null;
                if (wear == null)
                {
                    continue;
                }

                try
                {
                    // The object stays editor-held until F8 is pressed again. Reset its
                    // temporary editor integrity and keep the component disabled on each refresh.
                    SetFloatFieldIfExists(typeof(WearNTear), wear, "m_support", 1f);
                    SetFloatFieldIfExists(typeof(WearNTear), wear, "m_supportValue", 1f);
                    if (wear.enabled)
                    {
                        wear.enabled = false;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns true only when the component is newly held, which is what the callers' held
        /// counts add up.
        /// </summary>
        private bool HoldStructuralIntegrityUntilEditorExit(WearNTear wear)
        {
            if (wear == null)
            {
                return false;
            }

            int id = wear.GetInstanceID();
            if (_editorHeldStructuralIds.Contains(id))
            {
                // Already held.
                return false;
            }

            var state = new EditorHeldStructuralState();
            state.Wear = wear;
            // Captured before the component is disabled below, so the exit restore returns it to
            // its original state rather than leaving it off.
            state.WasEnabled = wear.enabled;
            // The entry is recorded before the try block, so even if claiming ownership or writing
            // the fields throws, the component is still restored at editor exit.
            _editorHeldStructural.Add(state);
            _editorHeldStructuralIds.Add(id);

            try
            {
                ClaimWearOwnership(wear);

                // Leaving WearNTear disabled prevents the vanilla support/collapse methods from
                // running, while its support value stays 1 until F8 exits and restores the
                // component state.
                SetFloatFieldIfExists(typeof(WearNTear), wear, "m_support", 1f);
                SetFloatFieldIfExists(typeof(WearNTear), wear, "m_supportValue", 1f);
                wear.enabled = false;
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// Runs on editor exit. It clears the structural preview and, if nothing is held, only
        /// flushes the deferred queue. Otherwise it refreshes the held set once more and flushes
        /// the queue without re-holding. Each held component is restored and persisted, the held
        /// lists are cleared, leftover queued objects are reported and the pending paste-refresh
        /// state is reset.
        /// </summary>
        private void ReleaseEditorHeldStructuralIntegrity()
        {
            StudioStructuralIntegrityPreview.Clear();
            if (_editorHeldStructural.Count == 0)
            {
                FlushDeferredEditorPersistence(false);
                return;
            }

            // F8 is the single local convergence point for editor-held structural changes.
            // Do one final update for the held set, persist it once, then re-enable the
            // components so normal gameplay owns them again.
            UpdateEditorHeldStructuralProtection();
            // Passing false means staging objects finalized now keep their WearNTear components
            // enabled instead of being added back to the set that is about to be released.
            FlushDeferredEditorPersistence(false);
            int restored = 0;
            for (int i = 0; i < _editorHeldStructural.Count; i++)
            {
                EditorHeldStructuralState state = _editorHeldStructural[i];
                WearNTear wear = state != null ? state.Wear : null;
                if (wear == null)
                {
                    continue;
                }

                try
                {
                    RegisterForcedStructuralSupport(wear);
                    wear.enabled = state.WasEnabled;
                    RegisterForcedStructuralSupport(wear);
                    PersistGameObjectTransform(wear.gameObject);
                    restored++;
                }
                catch
                {
                }
            }

            _editorHeldStructural.Clear();
            _editorHeldStructuralIds.Clear();
            // The id set is cleared only with an empty queue; otherwise it still mirrors the
            // remaining entries so a later retry keeps them deduplicated.
            if (_deferredEditorPersistObjects.Count == 0)
            {
                _deferredEditorPersistObjectIds.Clear();
            }
            else
            {
                LogClick("Editor: " + _deferredEditorPersistObjects.Count
                    + " platzierte Objekt(e) warten noch auf Welt-Speicherung. F5/Autosave versucht erneut.");
            }
            _pendingPasteSupportRefresh.Clear();
            _pendingPasteSupportUntil = 0f;
            _nextPendingPasteSupportRefresh = 0f;
            LogClick("Structural Integrity: F8 exit restored editor-held components and kept support forced for " + restored + " selected/pasted/moved object(s). Unselected neighbours were not changed.");
        }

        /// <summary>
        /// Copies the release list without nulls or repeated components (by instance id), keeping
        /// the first-occurrence order. A null list yields an empty list.
        /// </summary>
        private List<WearNTear> BuildStructuralRecalcList(List<WearNTear> releaseList)
        {
            var list = new List<WearNTear>(releaseList != null ? releaseList.Count : 0);
            var ids = new HashSet<int>();

            if (releaseList != null)
            {
                for (int i = 0; i < releaseList.Count; i++)
                {
                    AddWearToList(releaseList[i], list, ids);
                }
            }

            return list;
        }

        /// <summary>
        /// Builds the union of the bounds that TryGetObjectBounds reports for each component's
        /// GameObject. Example: boxes spanning (0,0,0)-(1,1,1) and (2,0,0)-(3,1,1) give
        /// (0,0,0)-(3,1,1). Returns false, with zero-sized bounds at the origin, when no component
        /// yields bounds.
        /// </summary>
        private static bool TryGetWearBounds(List<WearNTear> wearList, out Bounds bounds)
        {
            bounds = new Bounds(Vector3.zero, Vector3.zero);
            bool hasBounds = false;
            if (wearList == null)
            {
                return false;
            }

            for (int i = 0; i < wearList.Count; i++)
            {
                WearNTear wear = wearList[i];
                Bounds wearBounds;
                if (wear == null || !TryGetObjectBounds(wear.gameObject, out wearBounds))
                {
                    continue;
                }

                // Seeding from the first real bounds, instead of encapsulating into the initial
                // zero bounds, keeps the origin from being pulled into the result.
                if (!hasBounds)
                {
                    bounds = wearBounds;
                    hasBounds = true;
                }
                else
                {
                    bounds.Encapsulate(wearBounds);
                }
            }

            return hasBounds;
        }

        private static void AddWearToList(WearNTear wear, List<WearNTear> list, HashSet<int> ids)
        {
            if (wear == null || list == null || ids == null)
            {
                return;
            }

            int id = wear.GetInstanceID();
            // HashSet.Add returns false for an id already present, which keeps the list free of
            // duplicates.
            if (!ids.Add(id))
            {
                return;
            }

            list.Add(wear);
        }

        /// <summary>
        /// Claims ownership, then invokes WearNTear's ClearCachedSupport and UpdateSupport by
        /// reflection, each only if found with no parameters. An exception in the first call skips
        /// the second, and all exceptions are swallowed.
        /// </summary>
        private static void RecalculateWearSupport(WearNTear wear)
        {
            if (wear == null)
            {
                return;
            }

            try
            {
                ClaimWearOwnership(wear);

                MethodInfo clear = FindMethodNoLog(typeof(WearNTear), "ClearCachedSupport");
                if (clear != null)
                {
                    ParameterInfo[] parameters = clear.GetParameters();
                    if (parameters.Length == 0)
                    {
                        clear.Invoke(wear, null);
                    }
                }

                MethodInfo update = FindMethodNoLog(typeof(WearNTear), "UpdateSupport");
                if (update != null)
                {
                    ParameterInfo[] parameters = update.GetParameters();
                    if (parameters.Length == 0)
                    {
                        update.Invoke(wear, null);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Claims network ownership only when the ZNetView is valid and this client is not already
        /// the owner; any exception is swallowed.
        /// </summary>
        private static void ClaimWearOwnership(WearNTear wear)
        {
            if (wear == null)
            {
                return;
            }

            try
            {
                ZNetView view = wear.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && !view.IsOwner())
                {
                    view.ClaimOwnership();
                }
            }
            catch
            {
            }
        }

        private void StabilizePastedStructure(List<GameObject> pastedObjects)
        {
            // Holds the pasted structure instead of running a recalculation cycle.
            HoldPastedStructureUntilEditorExit(pastedObjects);
        }

        /// <summary>
        /// Sets both support fields to 1 on one component after claiming ownership, without
        /// disabling it or touching its neighbours.
        /// </summary>
        private static void StabilizeWearNTearForPaste(WearNTear wear, bool initial)
        {
            if (wear == null)
            {
                return;
            }

            try
            {
                ClaimWearOwnership(wear);

                // Keep the support value visually final after a paste/move. This
                // does not cascade into neighbours; each selected object carries itself.
                SetFloatFieldIfExists(typeof(WearNTear), wear, "m_support", 1f);
                SetFloatFieldIfExists(typeof(WearNTear), wear, "m_supportValue", 1f);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns on every renderer in go's subtree, inactive children included, but skips selection
        /// glow objects so the glow's own visibility is left as it is.
        /// </summary>
        private static void ForceEnableNewPasteRenderers(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
            if (renderers == null)
            {
                return;
            }

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || SelectionGlow.IsGlowObject(renderer.gameObject))
                {
                    continue;
                }

                renderer.enabled = true;
            }
        }
    }
}
