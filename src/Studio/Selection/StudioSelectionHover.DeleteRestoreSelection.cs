/*
 * Deletes world objects with an undo record, restores them, and manages the editor's multi-object
 * selection. A delete widens the clicked object to its piece root, hides the renderers, colliders
 * and children recorded in a DeletedObjectState, and adds the whole transform tree to a shared
 * soft-deleted ID set. It then destroys the root through the network scene once ownership is held.
 * A restore either reactivates a surviving object or re-instantiates its prefab from the stored
 * name and transform, then clears those soft-deleted marks. The selection list keeps
 * _selectedTarget and _selectedObject pointing at its newest entry, and RefreshSelection prunes
 * entries that became unselectable, for example soft-deleted, terrain, water or non-player pieces.
 */
using System;
using System.Collections.Generic;
using ValheimAxiom.Core;
using UnityEngine;

namespace ValheimAxiom.Studio.Selection
{
    /// <summary>Hover-Hervorhebung und Select/Delete im Bau-/Studio-Weltraum.</summary>
    public sealed partial class StudioSelectionHover : EditorModule
    {
        /// <summary>
        /// True when the object itself, not its children, carries a Renderer or a Collider; null
        /// gives false.
        /// </summary>
        private static bool ChildHasRendererOrCollider(GameObject go)
        {
            if (go == null)
            {
                return false;
            }

            return go.GetComponent<Renderer>() != null || go.GetComponent<Collider>() != null;
        }

        /// <summary>
        /// Scans the recorded children by reference identity, so the cost is linear in the number
        /// of recorded children. A null state or object gives false.
        /// </summary>
        private static bool ContainsChildState(DeletedObjectState state, GameObject go)
        {
            if (state == null || go == null)
            {
                return false;
            }

            for (int i = 0; i < state.ChildGameObjects.Count; i++)
            {
                ChildGameObjectDeletedState child = state.ChildGameObjects[i];
                if (child != null && ReferenceEquals(child.GameObject, go))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Widens the recorded object to its deletable root, drops its selection glow, and
        /// refreshes the stored prefab name when it resolves to a registered prefab. It then hides
        /// and soft-marks the tree before destroying it. On success the state ends with
        /// WasHardDestroyed set and no GameObject, which sends a later RestoreDeletedObject down
        /// its re-instantiate path. If ownership cannot be claimed it returns before hiding, and
        /// the state keeps pointing at the root.
        /// </summary>
        private static void DeleteObjectForUndo(DeletedObjectState state)
        {
            if (state == null || state.GameObject == null)
            {
                return;
            }

            GameObject deleteRoot = ResolveDeletableRoot(state.GameObject);
            if (deleteRoot == null)
            {
                return;
            }

            // Written back so the hide step, and a state left behind by a failed ownership claim,
            // refer to the root rather than the clicked child.
            state.GameObject = deleteRoot;

            // Glow cleanup failures are swallowed so that they cannot stop the delete.
            try
            {
                SelectionGlow.Remove(deleteRoot);
                SelectionGlow.ClearAll();
            }
            catch
            {
            }

            // Looks up the name already stored in PrefabName, as given and then cleaned. For
            // example, a stored "wood_wall(Clone)" that only resolves as "wood_wall" is rewritten
            // to "wood_wall", the name a restore will instantiate.
            GameObject prefab = ResolvePrefabForUndo(state);
            if (prefab != null)
            {
                state.PrefabName = CleanCloneName(prefab.name);
            }

            ZNetView ownerView = GetComponentForDelete<ZNetView>(deleteRoot);
            // Editor staging network objects skip the ownership claim and go straight to hiding
            // and destroying.
            if (ownerView != null && ownerView.IsValid() && !IsEditorStagingNetworkObject(ownerView))
            {
                // Without ownership the piece cannot be destroyed, so it is left visible and intact.
                ownerView.ClaimOwnership();
                if (!ownerView.IsOwner())
                {
                    UnityEngine.Debug.LogWarning("[AxiomSync] Löschen fehlgeschlagen: Netzwerkzuständigkeit fehlt für " + deleteRoot.name);
                    return;
                }
            }

            // Hiding and soft-marking come before the destroy, so that IsSoftDeletedObject, and
            // with it IsSelectableTarget, rejects the object and its children even while the
            // destroyed object is still present in the scene.
            HideDeletedObject(state, null, 0);
            MarkSoftDeletedTree(deleteRoot, true);

            TryHardDeleteNoDrop(deleteRoot);
            // The flag and the cleared reference together make RestoreDeletedObject rebuild the
            // object from PrefabName and the recorded transform.
            state.WasHardDestroyed = true;
            state.GameObject = null;
        }

        /// <summary>
        /// A valid, non-staging ZNetView found on the object, a parent or a child decides the path.
        /// The object holding that view is destroyed through ZNetScene after an ownership claim, so
        /// the destroyed object can be a parent of the one passed in. Anything without such a view
        /// is removed with GameObject.Destroy.
        /// </summary>
        private static void TryHardDeleteNoDrop(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            ZNetView nview = GetComponentForDelete<ZNetView>(go);
            if (nview != null && nview.IsValid() && !IsEditorStagingNetworkObject(nview))
            {
                nview.ClaimOwnership();
                if (!nview.IsOwner())
                {
                    UnityEngine.Debug.LogWarning("[AxiomSync] Löschen fehlgeschlagen: Netzwerkzuständigkeit fehlt für " + go.name);
                    return;
                }

                ZNetScene.instance.Destroy(nview.gameObject);
                return;
            }

            GameObject.Destroy(go);
        }

        /// <summary>
        /// Finds the ZDOMan type, reads its static "instance" from a field or property, and invokes
        /// the first instance DestroyZDO overload whose single parameter accepts the given object.
        /// It returns true only when that invoke completes. A missing type, missing instance,
        /// missing overload or thrown exception all give false.
        /// </summary>
        private static bool TryDestroyZdoByReflection(object zdo)
        {
            if (zdo == null)
            {
                return false;
            }

            try
            {
                // The game assembly is searched first, because Type.GetType with an unqualified
                // name only looks in the executing assembly and mscorlib.
                System.Type zdoManType = null;
                System.Reflection.Assembly assembly = typeof(ZNetView).Assembly;
                if (assembly != null)
                {
                    zdoManType = assembly.GetType("ZDOMan");
                }
                if (zdoManType == null)
                {
                    zdoManType = System.Type.GetType("ZDOMan");
                }
                if (zdoManType == null)
                {
                    return false;
                }

                object instance = null;
                // A static field named "instance" is tried first, and a static property of that
                // name only when the field is absent or null.
                System.Reflection.FieldInfo instanceField = zdoManType.GetField("instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                if (instanceField != null)
                {
                    instance = instanceField.GetValue(null);
                }
                if (instance == null)
                {
                    System.Reflection.PropertyInfo instanceProperty = zdoManType.GetProperty("instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                    if (instanceProperty != null)
                    {
                        instance = instanceProperty.GetValue(null, null);
                    }
                }
                if (instance == null)
                {
                    return false;
                }

                // Public and non-public instance methods are listed so the overload can be chosen
                // by parameter shape, not by a single GetMethod lookup that could be ambiguous.
                System.Reflection.MethodInfo[] methods = zdoManType.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                for (int i = 0; i < methods.Length; i++)
                {
                    System.Reflection.MethodInfo method = methods[i];
                    if (method == null || method.Name != "DestroyZDO")
                    {
                        continue;
                    }

                    System.Reflection.ParameterInfo[] parameters = method.GetParameters();
                    if (parameters == null || parameters.Length != 1)
                    {
                        continue;
                    }

                    System.Type parameterType = parameters[0].ParameterType;
                    // IsAssignableFrom also accepts a parameter declared as a base type or
                    // interface of the runtime object.
                    if (parameterType == null || !parameterType.IsAssignableFrom(zdo.GetType()))
                    {
                        continue;
                    }

                    // WICHTIG: Nicht ClaimOwnership() aufrufen.
                    // Auf einem Offline-/Single-Player-Host kann ClaimOwnership die ZDO während
                    // der Netzwerk-Zuständigkeitsprüfung entfernen und dadurch Valheims
                    // "HandleApplying error / Missing ZDO info" auslösen. ZDOMan.DestroyZDO
                    // erledigt den lokalen Entfernungswunsch sicher ohne diesen Claim-Schritt.
                    method.Invoke(instance, new object[] { zdo });
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Looks up a parameterless instance method by exact name, public or not, and returns its
        /// result. It returns null for null input, an empty name, a missing method, a void method
        /// or any thrown exception, so callers cannot tell these cases apart.
        /// </summary>
        private static object TryInvokeNoArgs(object target, string methodName)
        {
            if (target == null || string.IsNullOrEmpty(methodName))
            {
                return null;
            }

            try
            {
                System.Reflection.MethodInfo method = target.GetType().GetMethod(methodName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, System.Type.EmptyTypes, null);
                if (method == null)
                {
                    return null;
                }

                return method.Invoke(target, null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// MarkSoftDeletedTree stores every object of a deleted tree in the set, so the own-ID and
        /// ancestor checks cover the tree as it was when marked. The component lookups also search
        /// parents and children. An object whose Piece, WearNTear or ZNetView owner sits in a child
        /// and is marked therefore also counts as deleted.
        /// </summary>
        internal static bool IsSoftDeletedObject(GameObject go)
        {
            if (go == null)
            {
                return false;
            }

            if (_softDeletedObjectIds.Contains(go.GetInstanceID()))
            {
                return true;
            }

            UnityEngine.Transform current = go.transform;
            // The walk upward is capped at 64 levels. A soft-deleted
            // ancestor above that depth is only caught by the component lookups below.
            int depth = 0;
            while (current != null && depth < 64)
            {
                if (_softDeletedObjectIds.Contains(current.gameObject.GetInstanceID()))
                {
                    return true;
                }

                current = current.parent;
                depth++;
            }

            // Exceptions from the component lookups are swallowed and fall through to false.
            try
            {
                Piece piece = GetComponentForDelete<Piece>(go);
                if (piece != null && _softDeletedObjectIds.Contains(piece.gameObject.GetInstanceID()))
                {
                    return true;
                }

                WearNTear wear = GetComponentForDelete<WearNTear>(go);
                if (wear != null && _softDeletedObjectIds.Contains(wear.gameObject.GetInstanceID()))
                {
                    return true;
                }

                ZNetView nview = GetComponentForDelete<ZNetView>(go);
                if (nview != null && _softDeletedObjectIds.Contains(nview.gameObject.GetInstanceID()))
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Adds or removes the root and every descendant by instance ID, so marking and unmarking
        /// are exact mirrors. Objects parented under the root after marking are only caught by
        /// IsSoftDeletedObject's ancestor walk. The root is handled even if the transform lookup
        /// returns null.
        /// </summary>
        private static void MarkSoftDeletedTree(GameObject go, bool deleted)
        {
            if (go == null)
            {
                return;
            }

            if (deleted)
            {
                _softDeletedObjectIds.Add(go.GetInstanceID());
            }
            else
            {
                _softDeletedObjectIds.Remove(go.GetInstanceID());
            }

            // Inactive children are included, which matters because HideDeletedObject has already
            // deactivated the recorded children when this runs during a delete.
            UnityEngine.Transform[] transforms = go.GetComponentsInChildren<UnityEngine.Transform>(true);
            if (transforms == null)
            {
                return;
            }

            for (int i = 0; i < transforms.Length; i++)
            {
                UnityEngine.Transform t = transforms[i];
                if (t == null || t.gameObject == null)
                {
                    continue;
                }

                if (deleted)
                {
                    _softDeletedObjectIds.Add(t.gameObject.GetInstanceID());
                }
                else
                {
                    _softDeletedObjectIds.Remove(t.gameObject.GetInstanceID());
                }
            }
        }

        /// <summary>
        /// Tries Piece, WearNTear, ItemDrop and then ZNetView, each searched on the object, its
        /// parents and its children, and returns the object that holds the first match. For
        /// example, a click on a wall's child mesh resolves to the object carrying the wall's
        /// Piece. Glow overlays give null, so they are never treated as deletable, and an object
        /// with none of these components is its own root.
        /// </summary>
        private static GameObject ResolveDeletableRoot(GameObject go)
        {
            if (go == null)
            {
                return null;
            }

            if (SelectionGlow.IsGlowObject(go))
            {
                return null;
            }

            Piece piece = GetComponentForDelete<Piece>(go);
            if (piece != null)
            {
                return piece.gameObject;
            }

            WearNTear wear = GetComponentForDelete<WearNTear>(go);
            if (wear != null)
            {
                return wear.gameObject;
            }

            ItemDrop itemDrop = GetComponentForDelete<ItemDrop>(go);
            if (itemDrop != null)
            {
                return itemDrop.gameObject;
            }

            ZNetView nview = GetComponentForDelete<ZNetView>(go);
            if (nview != null)
            {
                return nview.gameObject;
            }

            return go;
        }

        /// <summary>
        /// The object's own component wins, then the nearest one up the hierarchy, then one in the
        /// children, including inactive children. So a component on an ancestor is preferred over
        /// one on a child.
        /// </summary>
        private static T GetComponentForDelete<T>(GameObject go) where T : Component
        {
            if (go == null)
            {
                return null;
            }

            T direct = go.GetComponent<T>();
            if (direct != null)
            {
                return direct;
            }

            T inParent = go.GetComponentInParent<T>();
            if (inParent != null)
            {
                return inParent;
            }

            return go.GetComponentInChildren<T>(true);
        }

        /// <summary>
        /// Uses the deletable root's name with clone suffixes removed, and falls back to the
        /// object's own name when no root resolves, as for glow objects.
        /// </summary>
        private static string ResolvePrefabNameForUndo(GameObject go)
        {
            if (go == null)
            {
                return string.Empty;
            }

            GameObject deleteRoot = ResolveDeletableRoot(go);
            if (deleteRoot != null)
            {
                return CleanCloneName(deleteRoot.name);
            }

            return CleanCloneName(go.name);
        }

        /// <summary>
        /// Strips every "(Clone)" that instantiating adds, so "wood_wall(Clone)" gives the prefab
        /// name "wood_wall". Null gives an empty string.
        /// </summary>
        private static string CleanCloneName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            // Trim also removes the space left before the suffix, so "wall (Clone)" gives "wall".
            return name.Replace("(Clone)", string.Empty).Trim();
        }


        /// <summary>
        /// Looks up the stored name first. The cleaned name is only tried when cleaning changed it,
        /// compared without case, so an unchanged name is not looked up twice. A missing ZNetScene,
        /// a missing prefab or any exception gives null.
        /// </summary>
        private static GameObject ResolvePrefabForUndo(DeletedObjectState state)
        {
            if (state == null || string.IsNullOrEmpty(state.PrefabName))
            {
                return null;
            }

            try
            {
                if (ZNetScene.instance == null)
                {
                    return null;
                }

                GameObject prefab = ZNetScene.instance.GetPrefab(state.PrefabName);
                if (prefab != null)
                {
                    return prefab;
                }

                string cleaned = CleanCloneName(state.PrefabName);
                if (!string.Equals(cleaned, state.PrefabName, StringComparison.OrdinalIgnoreCase))
                {
                    return ZNetScene.instance.GetPrefab(cleaned);
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Find-or-create by name, so repeated calls share one holder. A new holder is placed far
        /// below the world, hidden from the hierarchy and not saved, and kept across scene loads.
        /// </summary>
        private static GameObject GetHiddenDeleteRoot()
        {
            GameObject root = GameObject.Find("ValheimStudio_DeletedObjects_UndoBuffer");
            if (root != null)
            {
                return root;
            }

            root = new GameObject("ValheimStudio_DeletedObjects_UndoBuffer");
            root.transform.position = new Vector3(0f, -100000f, 0f);
            root.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(root);
            return root;
        }

        /// <summary>
        /// Disables exactly the renderers, colliders and child objects captured in the state and
        /// skips entries that are null or already destroyed. The root GameObject stays active and
        /// in place. RestoreDeletedObject reverses each change with the flag recorded for that
        /// entry.
        /// </summary>
        private static void HideDeletedObject(DeletedObjectState state, UnityEngine.Transform hiddenRoot, int index)
        {
            if (state == null || state.GameObject == null)
            {
                return;
            }

            GameObject go = state.GameObject;
            _ = go;

            for (int i = 0; i < state.Renderers.Count; i++)
            {
                RendererDeletedState rState = state.Renderers[i];
                if (rState != null && rState.Renderer != null)
                {
                    rState.Renderer.enabled = false;
                }
            }

            for (int i = 0; i < state.Colliders.Count; i++)
            {
                ColliderDeletedState cState = state.Colliders[i];
                if (cState != null && cState.Collider != null)
                {
                    cState.Collider.enabled = false;
                }
            }

            for (int i = 0; i < state.ChildGameObjects.Count; i++)
            {
                ChildGameObjectDeletedState childState = state.ChildGameObjects[i];
                if (childState != null && childState.GameObject != null)
                {
                    childState.GameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Takes one of two paths. A surviving object is reactivated, reparented and put back at
        /// its sibling index. Otherwise the prefab is instantiated at the recorded pose with the
        /// recorded name and scale. Both paths then force the recorded transform, and only the
        /// surviving path replays the recorded active and enabled flags. Finally the soft-delete
        /// marks are cleared and the object goes to the editor instance, either to be finalized or
        /// to be remembered for exit.
        /// </summary>
        private static void RestoreDeletedObject(DeletedObjectState state)
        {
            if (state == null)
            {
                return;
            }

            GameObject go = state.GameObject;

            // If the stored object is still alive despite the flag, it is restored in place
            // instead of a duplicate being instantiated beside it.
            if (state.WasHardDestroyed && go != null)
            {
                state.WasHardDestroyed = false;
            }

            if (state.WasHardDestroyed || go == null)
            {
                GameObject prefab = ResolvePrefabForUndo(state);
                if (prefab == null)
                {
                    // With no resolvable prefab the restore stops here, and the state is left
                    // unchanged.
                    UnityEngine.Debug.LogWarning("[AxiomHover] DeleteV7 undo failed: prefab not found for '" + state.DisplayName + "' / '" + state.PrefabName + "'.");
                    return;
                }

                try
                {
                    go = InstantiateEditorStagingPrefabStatic(prefab, state.Position, state.Rotation);
                    if (!string.IsNullOrEmpty(state.DisplayName))
                    {
                        go.name = state.DisplayName;
                    }
                    go.transform.localScale = state.LocalScale;
                    state.GameObject = go;
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogWarning("[AxiomHover] DeleteV7 undo instantiate failed for '" + state.DisplayName + "': " + ex.GetType().Name + ".");
                    return;
                }
            }
            else
            {
                try
                {
                    // Each in-place step has its own try, so a failure in one, such as
                    // reparenting, does not skip the rest.
                    go.SetActive(true);
                }
                catch
                {
                }

                try
                {
                    // A null Parent detaches the object to the scene root, and the world position
                    // is kept through the reparent.
                    go.transform.SetParent(state.Parent, true);
                }
                catch
                {
                }

                try
                {
                    if (state.Parent != null)
                    {
                        // A negative recorded index is clamped to 0, so -1 puts the object first
                        // among its siblings.
                        go.transform.SetSiblingIndex(Mathf.Max(0, state.SiblingIndex));
                    }
                }
                catch
                {
                }
            }

            // Applied on both paths, so a reparented object ends at its recorded world pose even
            // if the parent has moved since.
            try
            {
                go.transform.position = state.Position;
                go.transform.rotation = state.Rotation;
                go.transform.localScale = state.LocalScale;
            }
            catch
            {
            }

            // The recorded renderer, collider and child lists belong to the surviving instance, so
            // they are replayed only when the object was not rebuilt from its prefab.
            if (!state.WasHardDestroyed)
            {
                for (int i = 0; i < state.ChildGameObjects.Count; i++)
                {
                    ChildGameObjectDeletedState childState = state.ChildGameObjects[i];
                    if (childState != null && childState.GameObject != null)
                    {
                        childState.GameObject.SetActive(childState.WasActiveSelf);
                    }
                }

                for (int i = 0; i < state.Renderers.Count; i++)
                {
                    RendererDeletedState rState = state.Renderers[i];
                    if (rState != null && rState.Renderer != null)
                    {
                        rState.Renderer.enabled = rState.WasEnabled;
                    }
                }

                for (int i = 0; i < state.Colliders.Count; i++)
                {
                    ColliderDeletedState cState = state.Colliders[i];
                    if (cState != null && cState.Collider != null)
                    {
                        cState.Collider.enabled = cState.WasEnabled;
                    }
                }

                try
                {
                    // The root was forced active above for the restore steps and is set back to
                    // its recorded state last.
                    go.SetActive(state.WasActiveSelf);
                }
                catch
                {
                }
            }

            // Without this step IsSelectableTarget would keep rejecting the restored tree as
            // deleted. For a fresh instance nothing was marked, and the call has no effect.
            MarkSoftDeletedTree(go, false);

            if (Instance != null)
            {
                GameObject finalized;
                // Finalizing can return a different object, so the state is pointed at it, and the
                // next delete or undo acts on the live object.
                if (Instance.TryFinalizeEditorStagingObject(go, EditorState.IsActive, out finalized))
                {
                    state.GameObject = finalized;
                    PersistGameObjectTransform(finalized);
                }
                else
                {
                    Instance.RememberEditorPlacedObjectForExit(go);
                }
            }
        }



        /// <summary>
        /// If the target is already the only selection, only the current-target fields are
        /// refreshed, which keeps its highlight and axis anchor. Otherwise the anchor, visuals and
        /// list are cleared before adding, so AddSelection captures a fresh anchor from this
        /// target. If AddSelection rejects the target, the selection ends empty and
        /// RefreshSelection returns at once.
        /// </summary>
        private void SelectSingle(HoverTarget target)
        {
            if (_selectedTargets.Count == 1 && IsSelected(target))
            {
                _selectedTarget = target;
                _selectedObject = target.GameObject;
                RefreshSelection();
                return;
            }

            ClearSelectionAxisAnchor();
            ClearSelectionVisuals();
            _selectedTargets.Clear();
            AddSelection(target);
            LogClick("Selection count: " + _selectedTargets.Count + ".");

            // Logs diagnostics for at most eight selected objects.
            for (int i = 0; i < Mathf.Min(8, _selectedTargets.Count); i++)
            {
                GameObject selectedObject = _selectedTargets[i].GameObject;
                if (selectedObject == null)
                {
                    continue;
                }

                ZNetView netView = GetComponentForDelete<ZNetView>(selectedObject);
                UnityEngine.Debug.Log("[AxiomSelection] " + selectedObject.name + " | Piece=" + (GetComponentForDelete<Piece>(selectedObject) != null) + " | Network=" + (netView != null && netView.IsValid()) + " | Position=" + selectedObject.transform.position);
            }

            RefreshSelection();
        }

        /// <summary>
        /// Invalid or unselectable targets leave the selection untouched. Otherwise the target is
        /// removed if present or appended if not, and the highlights are refreshed.
        /// </summary>
        private void ToggleSelection(HoverTarget target, string actionLabel)
        {
            if (!target.IsValid || !IsSelectableTarget(target))
            {
                LogClick(actionLabel + ": no selectable target. Selection unchanged.");
                return;
            }

            int existingIndex = IndexOfSelection(target);
            if (existingIndex >= 0)
            {
                RemoveSelectionAt(existingIndex);
                LogClick(actionLabel + ": removed '" + target.GameObject.name + "'. Selection count: " + _selectedTargets.Count + ".");
            }
            else
            {
                AddSelection(target);
                LogClick(actionLabel + ": added '" + target.GameObject.name + "'. Selection count: " + _selectedTargets.Count + ".");
            }

            RefreshSelection();
        }

        private void AddSelection(HoverTarget target)
        {
            AddSelection(target, true);
        }

        /// <summary>
        /// Passing false skips the linear duplicate scan, so the caller must make sure the target
        /// is not already in the list. The added target becomes the current target.
        /// </summary>
        private void AddSelection(HoverTarget target, bool checkAlreadySelected)
        {
            if (!target.IsValid || !IsSelectableTarget(target) || (checkAlreadySelected && IsSelected(target)))
            {
                return;
            }

            bool wasEmpty = _selectedTargets.Count == 0;
            _selectedTargets.Add(target);
            // The axis anchor is captured only for the first entry of an empty selection, and only
            // when no anchor already exists.
            if (wasEmpty && !_hasSelectionAxisAnchor)
            {
                CaptureSelectionAxisAnchorFromTarget(target);
            }
            _selectedTarget = target;
            _selectedObject = target.GameObject;

            // Structural pieces are also marked selected in the integrity preview, and their
            // support is prepared.
            if (target.WearNTear != null)
            {
                StudioStructuralIntegrityPreview.SetSelected(target.WearNTear, true);
                PrepareSupportIfNeeded(target.WearNTear);
            }
        }

        /// <summary>
        /// Out-of-range indices are ignored. The removed entry loses its highlight and its refresh
        /// timestamp. The current target becomes the new last entry, or is reset together with the
        /// axis anchor when the list is now empty.
        /// </summary>
        private void RemoveSelectionAt(int index)
        {
            if (index < 0 || index >= _selectedTargets.Count)
            {
                return;
            }

            HoverTarget removed = _selectedTargets[index];
            _selectedTargets.RemoveAt(index);
            RemoveHighlight(removed);
            if (removed.GameObject != null)
            {
                _selectionHighlightRefreshedAt.Remove(removed.GameObject.GetInstanceID());
            }

            if (_selectedTargets.Count > 0)
            {
                _selectedTarget = _selectedTargets[_selectedTargets.Count - 1];
                _selectedObject = _selectedTarget.GameObject;
            }
            else
            {
                _selectedTarget = default(HoverTarget);
                _selectedObject = null;
                ClearSelectionAxisAnchor();
            }
        }


        private void ClearSelection()
        {
            // Visuals are cleared while the list is still filled, because ClearSelectionVisuals
            // walks _selectedTargets to find what to unhighlight.
            ClearSelectionVisuals();
            SelectionGlow.ClearAll();
            _selectedTargets.Clear();
            _selectionHighlightRefreshedAt.Clear();
            _blueprintCaptureStudioSelectionFocusAnchor = null;
            _selectedTarget = default(HoverTarget);
            _selectedObject = null;
            ClearSelectionAxisAnchor();
        }

        /// <summary>
        /// An unconfirmed placement (build preview, pending build move, pasted objects still
        /// following the cursor) is dropped first, so its staged objects are removed instead of
        /// being left in the world unselected. A plain move still in progress is cancelled.
        /// </summary>
        public void DeselectAllFromShortcut()
        {
            if (HasUnconfirmedPlacement)
            {
                TryDismissActiveBuildPlacement();
            }

            if (_directMoveDragging)
            {
                EndDirectMove(false);
            }

            // The count is read before ClearSelection empties the list, so the log reports how
            // many were deselected.
            int selectedCount = _selectedTargets.Count;
            ClearSelection();
            LogClick("Deselect: " + selectedCount + " ausgewählte Objekt(e) abgewählt.");
        }

        /// <summary>
        /// Runs at most once per frame. A full pass, which prunes targets that became invalid or
        /// unselectable and refreshes highlights, happens only when the ordered set of selected
        /// objects changed or the refresh interval elapsed. Otherwise it only keeps the current
        /// target on the last entry.
        /// </summary>
        private void RefreshSelection()
        {
            if (_selectedTargets.Count == 0)
            {
                return;
            }

            // The frame guard lets several callers in the same frame share one refresh.
            if (_lastSelectionRefreshFrame == Time.frameCount)
            {
                return;
            }

            _lastSelectionRefreshFrame = Time.frameCount;

            KeepVanillaSelectionHighlightsAlive();

            int signature = ComputeSelectionTargetSignature();
            bool structureChanged = signature != _lastSelectionFullRefreshSignature;
            bool refreshTick = Time.unscaledTime >= _nextSelectionFullRefreshTime;
            if (!structureChanged && !refreshTick)
            {
                HoverTarget last = _selectedTargets[_selectedTargets.Count - 1];
                if (last.IsValid && last.GameObject != null)
                {
                    _selectedTarget = last;
                    _selectedObject = last.GameObject;
                }
                return;
            }

            _nextSelectionFullRefreshTime = Time.unscaledTime + SelectionFullRefreshInterval;

            // Iterates backwards so RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = _selectedTargets.Count - 1; i >= 0; i--)
            {
                HoverTarget selected = _selectedTargets[i];
                if (!selected.IsValid || selected.GameObject == null || !IsSelectableTarget(selected))
                {
                    _selectedTargets.RemoveAt(i);
                    continue;
                }

                RefreshSelectedHighlight(selected);
            }

            if (_selectedTargets.Count > 0)
            {
                _selectedTarget = _selectedTargets[_selectedTargets.Count - 1];
                _selectedObject = _selectedTarget.GameObject;
            }
            else
            {
                _selectedTarget = default(HoverTarget);
                _selectedObject = null;
            }

            // Recomputed after pruning, so the removals themselves do not count as a change on the
            // next frame.
            _lastSelectionFullRefreshSignature = ComputeSelectionTargetSignature();
        }

        /// <summary>
        /// At or above BulkSelectionVisualThreshold the work is spread over frames. For example,
        /// with three times the threshold selected, the divisor is 3 and each frame refreshes every
        /// third entry starting at frameCount % 3, so each target is refreshed every third frame.
        /// Below the threshold every target is refreshed every frame.
        /// </summary>
        private void KeepVanillaSelectionHighlightsAlive()
        {
            int count = _selectedTargets.Count;
            if (count == 0)
            {
                return;
            }

            int staggerDivisor = count >= BulkSelectionVisualThreshold ? Mathf.Max(1, count / BulkSelectionVisualThreshold) : 1;
            int start = Time.frameCount % staggerDivisor;
            for (int i = start; i < count; i += staggerDivisor)
            {
                HoverTarget target = _selectedTargets[i];
                if (target.WearNTear != null && target.GameObject != null)
                {
                    RefreshVanillaSelectionHighlight(target.WearNTear);
                }
            }
        }

        /// <summary>
        /// While the integrity menu is open, the preview's inspection highlight is refreshed
        /// instead of the game's.
        /// </summary>
        private void RefreshVanillaSelectionHighlight(WearNTear wear)
        {
            if (StudioStructuralIntegrityPreview.MenuActive)
            {
                StudioStructuralIntegrityPreview.RefreshInspectionHighlight(wear);
                return;
            }

            int id = wear.gameObject.GetInstanceID();
            float now = Time.unscaledTime;
            float lastRefresh;
            // An entry refreshed less than 0.08 seconds ago is skipped to limit Highlight
            // calls.
            if (_selectionHighlightRefreshedAt.TryGetValue(id, out lastRefresh) && now - lastRefresh < 0.08f)
            {
                return;
            }

            try
            {
                // Cancelling the pending "ResetHighlight" invoke stops that scheduled call from
                // removing the highlight. The timestamp is stored only when both calls succeed, so
                // a failed attempt is retried without waiting.
                wear.Highlight();
                wear.CancelInvoke("ResetHighlight");
                _selectionHighlightRefreshedAt[id] = now;
            }
            catch
            {
            }
        }

        /// <summary>
        /// An order-sensitive 17/31 hash over the count and each instance ID, with destroyed or
        /// null objects contributing 0. Overflow wraps silently. For example, a single object with
        /// ID 42 gives (17*31+1)*31+42 = 16410. Reordering the same objects also counts as a
        /// change.
        /// </summary>
        private int ComputeSelectionTargetSignature()
        {
            int signature = 17;
            signature = signature * 31 + _selectedTargets.Count;
            for (int i = 0; i < _selectedTargets.Count; i++)
            {
                HoverTarget target = _selectedTargets[i];
                signature = signature * 31 + (target.GameObject != null ? target.GameObject.GetInstanceID() : 0);
            }

            return signature;
        }




        /// <summary>
        /// Removes the highlight and refresh timestamp of every valid target but leaves the list
        /// itself untouched.
        /// </summary>
        private void ClearSelectionVisuals(bool forceRemoveHovered = false)
        {
            for (int i = 0; i < _selectedTargets.Count; i++)
            {
                HoverTarget target = _selectedTargets[i];
                if (target.IsValid)
                {
                    RemoveHighlight(target);
                    if (target.GameObject != null)
                    {
                        _selectionHighlightRefreshedAt.Remove(target.GameObject.GetInstanceID());
                    }
                }
            }

            SelectionGlow.CleanupOrphansThrottled();
        }

        private void ResetSelectedVisual()
        {
            ClearSelectionVisuals();
        }

        private bool IsSelected(HoverTarget target)
        {
            return IndexOfSelection(target) >= 0;
        }

        /// <summary>
        /// An invalid target returns -1 without scanning. Otherwise matching uses
        /// HoverTarget.Equals over the whole list.
        /// </summary>
        private int IndexOfSelection(HoverTarget target)
        {
            if (!target.IsValid)
            {
                return -1;
            }

            for (int i = 0; i < _selectedTargets.Count; i++)
            {
                if (_selectedTargets[i].Equals(target))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// -1 means unknown: no WearNTear, no resolvable method, a null result or an exception. The
        /// integrity snapshot is preferred, and a negative value from it is reported as full
        /// support.
        /// </summary>
        private static float GetSupportColorValue(HoverTarget target)
        {
            if (target.WearNTear == null)
            {
                return -1f;
            }

            float snapshotColorValue;
            if (StudioStructuralIntegrityPreview.TryGetColorValue(target.WearNTear, out snapshotColorValue))
            {
                return snapshotColorValue < 0f ? 1f : snapshotColorValue;
            }

            try
            {
                // Resolves the game's support-color method, which is then invoked on the piece by
                // reflection.
                CacheVanillaMembers();
                if (_getSupportColorValueMethod == null)
                {
                    return -1f;
                }

                object value = _getSupportColorValueMethod.Invoke(target.WearNTear, null);
                if (value == null)
                {
                    return -1f;
                }

                // The game, like the snapshot above, gives -1 at full support, so a negative value
                // is reported as full; anything else is clamped to 0..1.
                float support = Convert.ToSingle(value);
                if (support < 0f)
                {
                    return 1f;
                }

                return Mathf.Clamp01(support);
            }
            catch
            {
                return -1f;
            }
        }

        /// <summary>
        /// Maps support to a rounded percentage, so 0.456 gives 46. Unknown support stays -1.
        /// </summary>
        private static int SupportPercent(float support)
        {
            if (support < 0f)
            {
                return -1;
            }

            return Mathf.RoundToInt(Mathf.Clamp01(support) * 100f);
        }

        /// <summary>
        /// The upper bounds are exclusive, so exactly 0.45 is "medium" and exactly 0.92 is
        /// "anchored".
        /// </summary>
        private static string SupportLabel(float support)
        {
            if (support < 0f)
            {
                return "unknown";
            }

            if (support < 0.20f)
            {
                return "critical";
            }

            if (support < 0.45f)
            {
                return "weak";
            }

            if (support < 0.70f)
            {
                return "medium";
            }

            if (support < 0.92f)
            {
                return "stable";
            }

            return "anchored";
        }

        /// <summary>
        /// One entry per live selected object for the inspector, numbered from 1 in selection
        /// order. The preview texture is only looked up for a single selection, the only case the
        /// inspector shows it.
        /// </summary>
        public SelectionInfo[] GetSelectionInfos()
        {
            List<SelectionInfo> infos = new List<SelectionInfo>(_selectedTargets.Count);
            GameObject firstObject = null;
            for (int i = 0; i < _selectedTargets.Count; i++)
            {
                HoverTarget target = _selectedTargets[i];
                GameObject go = target.GameObject;
                if (go == null)
                {
                    continue;
                }

                float support = GetSupportColorValue(target);
                SelectionInfo info = new SelectionInfo();
                // Numbered by the entries actually added, so destroyed targets leave no gaps. For
                // example, targets A, destroyed, B give indices 1 and 2.
                info.Index = infos.Count + 1;
                info.InstanceId = go.GetInstanceID();
                info.Name = CleanCloneName(go.name);
                info.PieceName = target.Piece != null ? TryGetPieceDisplayName(target.Piece, CleanCloneName(target.Piece.name)) : string.Empty;
                info.HasWearNTear = target.WearNTear != null;
                info.Position = go.transform.position;
                info.CenterPosition = GetObjectBoundsCenter(go);
                info.Rotation = go.transform.eulerAngles;
                info.Scale = go.transform.localScale;
                info.SupportValue = support;
                info.SupportPercent = SupportPercent(support);
                info.SupportLabel = SupportLabel(support);
                if (infos.Count == 0)
                {
                    firstObject = go;
                }

                infos.Add(info);
            }

            if (infos.Count == 1)
            {
                // Copied out, changed and written back, which stays correct whether SelectionInfo
                // is a struct or a class.
                SelectionInfo single = infos[0];
                single.PreviewTexture = GetOrCreateSelectionPreview(firstObject);
                infos[0] = single;
            }

            return infos.ToArray();
        }

        /// <summary>
        /// Unknown support gets a fixed blue. Known support runs from red at 0 to yellow at 0.5 to
        /// green at 1. For example, 0.25 gives (1, 0.44, 0.05) and 0.75 gives (0.6, 0.89, 0.125).
        /// </summary>
        private static Color GetSupportColor(float support, float alpha)
        {
            if (support < 0f)
            {
                return new Color(0.16f, 0.72f, 1f, alpha);
            }

            float clamped = Mathf.Clamp01(support);
            Color critical = new Color(1f, 0.10f, 0.05f, alpha);
            Color warning = new Color(1f, 0.78f, 0.05f, alpha);
            Color strong = new Color(0.20f, 1f, 0.20f, alpha);
            Color color;

            if (clamped < 0.5f)
            {
                color = Color.Lerp(critical, warning, clamped / 0.5f);
            }
            else
            {
                color = Color.Lerp(warning, strong, (clamped - 0.5f) / 0.5f);
            }

            color.a = alpha;
            return color;
        }

        /// <summary>
        /// Scales the support color by 2.2 for emission, so channels can exceed 1. For example,
        /// 0.75 gives (1.32, 1.958, 0.275).
        /// </summary>
        private static Color GetSupportEmissionColor(float support)
        {
            Color color = GetSupportColor(support, 1f);
            return new Color(color.r * 2.2f, color.g * 2.2f, color.b * 2.2f, 1f);
        }

        /// <summary>
        /// Rejection checks run in order: invalid target, soft-deleted, terrain, zone and water
        /// names, terrain and water layers, then the workspace's world-selection rule, before the
        /// final highlightable check. The blueprint ghost is accepted before the name and layer
        /// checks.
        /// </summary>
        private static bool IsSelectableTarget(HoverTarget target)
        {
            if (!target.IsValid || target.GameObject == null)
            {
                return false;
            }

            if (IsSoftDeletedObject(target.GameObject))
            {
                return false;
            }

            GameObject go = target.GameObject;
            if (go.name == "ValheimStudio_BlueprintGhost")
            {
                return true;
            }

            string objectName = go.name ?? string.Empty;
            if (objectName == "Terrain" || objectName == "WaterSurface" || objectName == "_Zone(Clone)" || objectName == "_Zone")
            {
                return false;
            }

            // NameToLayer returns -1 for an unknown layer name, and the guards then skip that
            // layer test.
            int terrainLayer = LayerMask.NameToLayer("terrain");
            int waterLayer = LayerMask.NameToLayer("Water");
            if ((terrainLayer >= 0 && go.layer == terrainLayer) || (waterLayer >= 0 && go.layer == waterLayer))
            {
                return false;
            }

            if (global::ValheimAxiom.UI.Studio.WorkspaceCanvasModule.IsWorldObjectSelectionAllowed() == false)
            {
                // Nur menschliche Baustück-Pieces (keine statische Vanilla-Umgebung, instanzbasiert geprüft)
                if (target.Piece == null || !IsPlayerBuildPiece(target.Piece))
                {
                    return false;
                }
            }

            return IsHighlightableCandidate(target);
        }


        /// <summary>
        /// The flag is set before the lookup, so a field that does not exist is looked up only once
        /// and stays null.
        /// </summary>
        private static void EnsurePiecePlaceableFieldCached()
        {
            if (_piecePlaceableFieldResolved)
            {
                return;
            }

            _piecePlaceableFieldResolved = true;
            _piecePlaceableField = FindFieldNoLog(typeof(Piece), "m_placeable");
        }

        /// <summary>
        /// Ambient plants, trees, pickables and ambient-named pieces are rejected. Staged editor
        /// objects are accepted, and that answer is returned without being cached. Names starting
        /// with "$piece_" count as player pieces. Otherwise the piece's placeable field decides,
        /// with a WearNTear or a valid ZNetView as the fallback when the field is absent. Results
        /// are cached per piece instance ID, and an exception caches whatever result was reached,
        /// false unless already set.
        /// </summary>
        private static bool IsPlayerBuildPiece(Piece piece)
        {
            if (piece == null)
            {
                return false;
            }

            int pieceId = piece.GetInstanceID();
            bool cachedResult;
            if (_playerBuildPieceCache.TryGetValue(pieceId, out cachedResult))
            {
                return cachedResult;
            }

            bool result = false;
            try
            {
                if (HasAmbientWorldName(piece.name)
                    || (piece.gameObject != null && HasAmbientWorldName(piece.gameObject.name))
                    || piece.GetComponentInParent<Plant>() != null
                    || piece.GetComponentInParent<TreeBase>() != null
                    || piece.GetComponentInParent<Pickable>() != null
                )
                {
                    result = false;
                }
                else if (piece.GetComponentInParent<EditorStagingMarker>() != null)
                {
                    return true;
                }
                else
                {
                    string pieceName = piece.name ?? string.Empty;
                    if (pieceName.StartsWith("$piece_", StringComparison.OrdinalIgnoreCase))
                    {
                        result = true;
                    }
                    else
                    {
                        EnsurePiecePlaceableFieldCached();
                        if (_piecePlaceableField != null)
                        {
                            object placeableValue = _piecePlaceableField.GetValue(piece);
                            // A bool field value is used directly, and any other non-null value
                            // counts as placeable.
                            if (placeableValue is bool) result = (bool)placeableValue;
                            else result = placeableValue != null;
                        }
                        else
                        {
                            // Fallback: Piece-/WearNTear-Komponente ohne Vanilla-placeable-Feld —
                            // ein:e Spieler:in platziert bewusst, statische Umgebungsgeometrie traegt
                            // weder Piece noch gueltige ZNetView.
                            if (piece.GetComponent<WearNTear>() != null)
                            {
                                result = true;
                            }
                            else
                            {
                                ZNetView nview = piece.GetComponent<ZNetView>();
                                result = nview != null && nview.IsValid();
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // The cache is dropped wholesale once it exceeds 8192 entries, and then refills one
            // piece at a time.
            if (_playerBuildPieceCache.Count > 8192)
            {
                _playerBuildPieceCache.Clear();
            }

            _playerBuildPieceCache[pieceId] = result;
            return result;
        }

    }
}
