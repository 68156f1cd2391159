/*
 * Drives two editor features on one shared instance: it highlights hovered and selected world
 * objects, and it extrudes a selection into a grid of copies along six axis directions. For
 * highlighting, building pieces (WearNTear) get the game's own selection and support highlight,
 * called through reflection, while other objects get a glow tinted by their support value. Player
 * hover fields and WearNTear methods are looked up by reflection once and cached in static fields.
 * Extrusion keeps per-direction counts in static arrays, and a frame update compares a text
 * signature of selection and counts to know when to rebuild its source cache. Preview ghosts are
 * rebuilt after a short debounce, and committing places real copies, then resets counts, caches
 * and selection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ValheimAxiom.Core;
using UnityEngine;

namespace ValheimAxiom.Studio.Selection
{
    public sealed partial class StudioSelectionHover : EditorModule
    {
        /// <summary>
        /// Matches names case-insensitively. "Beech" must be a prefix, while every other keyword
        /// may appear anywhere, so "BlueberryBush" matches through both "berry" and "bush". Null or
        /// empty names never match.
        /// </summary>
        private static bool HasAmbientWorldName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            return name.StartsWith("Beech", StringComparison.OrdinalIgnoreCase) ||
                name.IndexOf("bush", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("shrub", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("sapling", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("berry", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("mushroom", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("vegetation", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("pickable", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Selected building pieces are also marked selected in the structural integrity preview
        /// and get the game's highlight directly. All other objects fall through to the glow path
        /// in ApplyHighlight.
        /// </summary>
        private void RefreshSelectedHighlight(HoverTarget target)
        {
            if (!target.IsValid || target.GameObject == null)
            {
                return;
            }

            // Objects with this exact name are skipped, so neither path ever highlights them.
            if (target.GameObject.name == "ValheimStudio_BlueprintGhost")
            {
                return;
            }

            if (target.WearNTear != null)
            {
                StudioStructuralIntegrityPreview.SetSelected(target.WearNTear, true);
                RefreshVanillaSelectionHighlight(target.WearNTear);
                return;
            }

            ApplyHighlight(target);
        }

        private static void KeepSelectionHighlightAlive(HoverTarget target)
        {
        }

        /// <summary>
        /// Writes the current hover into the local player's fields, then chooses which piece the
        /// structural integrity preview should show as hovered.
        /// </summary>
        private void RefreshHover()
        {
            SetPlayerHoverState(_cachedPlayer, _hoveredPiece, _hoveredObject);

            WearNTear previewTarget = _hoveredTarget.WearNTear;
            // While the pointer is over UI, the hover preview is cleared so that nothing under a
            // panel is previewed.
            if (IsPointerBlockedByUi())
            {
                previewTarget = null;
            }
            else if (_buildPlacementActive || _directMoveDragging)
            {
                // During placement or a direct-move drag, the stored hover target is replaced by a
                // new raycast at the mouse position. The editor camera is used if there is one,
                // otherwise Camera.main, and a failed raycast or a missing camera leaves the
                // preview empty.
                var cam = EditorHost.ActiveCamera != null ? EditorHost.ActiveCamera : Camera.main;
                HoverTarget blueprintPreviewTarget;
                previewTarget = cam != null &&
                    TryRaycastScreenPoint(cam, Input.mousePosition, out blueprintPreviewTarget, false, true)
                        ? blueprintPreviewTarget.WearNTear
                        : null;
            }

            StudioStructuralIntegrityPreview.SetHover(previewTarget);
        }

        private void ApplyHighlight(HoverTarget target)
        {
            if (!target.IsValid || target.GameObject == null)
            {
                return;
            }

            // The glow is removed first so that it does not stack with the game's own highlight.
            // Any exception from the reflected calls is swallowed, so a failed support update only
            // leaves that piece without its highlight.
            if (target.WearNTear != null)
            {
                SelectionGlow.Remove(target.GameObject);
                try
                {
                    PrepareSupportIfNeeded(target.WearNTear);
                    RefreshVanillaSelectionHighlight(target.WearNTear);
                }
                catch
                {
                }
                return;
            }

            // Objects that are not building pieces get a glow whose color and emission are derived
            // from the same support value, with the emission scaled down to 0.35.
            float supportValue = GetSupportColorValue(target);
            SelectionGlow.Apply(target.GameObject, GetSupportColor(supportValue, 0.16f), GetSupportEmissionColor(supportValue) * 0.35f);
        }

        /// <summary>
        /// Undoes both highlight paths: it removes the glow, unmarks the piece in the integrity
        /// preview, and calls the game's ResetHighlight through reflection when that method was
        /// found.
        /// </summary>
        private void RemoveHighlight(HoverTarget target)
        {
            if (target.GameObject != null)
            {
                SelectionGlow.Remove(target.GameObject);
            }

            if (target.WearNTear != null)
            {
                StudioStructuralIntegrityPreview.SetSelected(target.WearNTear, false);
                try
                {
                    CacheVanillaMembers();
                    if (_resetHighlightMethod != null)
                    {
                        _resetHighlightMethod.Invoke(target.WearNTear, null);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Throttles the reflected UpdateSupport call per object instance ID, so repeated highlight
        /// refreshes within SupportPrepCacheSeconds reuse the earlier result.
        /// </summary>
        private void PrepareSupportIfNeeded(WearNTear wearNTear)
        {
            if (wearNTear == null)
            {
                return;
            }

            int id = wearNTear.GetInstanceID();
            float now = Time.unscaledTime;
            float lastPrepared;
            if (_supportPreparedAt.TryGetValue(id, out lastPrepared) &&
                now - lastPrepared < SupportPrepCacheSeconds)
            {
                return;
            }

            // Keeps the timestamp map bounded: once it holds more than 4096 entries it is emptied,
            // and each piece runs UpdateSupport again on its next request.
            if (_supportPreparedAt.Count > 4096)
            {
                _supportPreparedAt.Clear();
            }

            // The timestamp is stored before the invoke, so a call that throws is also throttled
            // until the cache window expires.
            _supportPreparedAt[id] = now;
            try
            {
                CacheVanillaMembers();
                if (_updateSupportMethod != null)
                {
                    _updateSupportMethod.Invoke(wearNTear, null);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resets all hover and selection state. Preview, visual and glow cleanup runs before the
        /// fields are nulled. The player's hover fields are cleared on the player found through
        /// reflection, not on the cached player.
        /// </summary>
        private void ClearHover()
        {
            StudioStructuralIntegrityPreview.SetHover(null);
            ClearDragPreviewVisuals();
            ClearSelectionVisuals(true);
            SelectionGlow.ClearAll();
            _selectedTargets.Clear();
            _selectionHighlightRefreshedAt.Clear();
            _selectedTarget = default(HoverTarget);
            _selectedObject = null;
            SetPlayerHoverState(GetLocalPlayer(), null, null);
            _hoveredTarget = default(HoverTarget);
            _hoveredPiece = null;
            _hoveredObject = null;
            // Empty arrays are assigned instead of null, so later loops over these renderers need
            // no null check.
            _hoveredRenderers = new Renderer[0];
            _lastValidTarget = default(HoverTarget);
            _lastValidTargetTime = 0f;
            _rendererFallbackCache = new Renderer[0];
            _rendererFallbackCacheTime = 0f;
            _keepHoverUntil = 0f;
        }

        private void ResetOldHover()
        {
        }

        /// <summary>
        /// Lookups run only once per process. The flag is set before the lookups, so a member that
        /// is not found stays null and is never searched for again. Every caller checks for null
        /// before use.
        /// </summary>
        private static void CacheVanillaMembers()
        {
            if (_vanillaMembersCached)
            {
                return;
            }

            _vanillaMembersCached = true;
            _localPlayerField = FindFieldNoLog(typeof(Player), "m_localPlayer");
            _hoveringPieceField = FindFieldNoLog(typeof(Player), "m_hoveringPiece");
            _hoveringField = FindFieldNoLog(typeof(Player), "m_hovering");
            _hoveringObjectField = FindFieldNoLog(typeof(Player), "m_hoveringObject");
            EnsurePiecePlaceableFieldCached();
            _resetHighlightMethod = FindMethodNoLog(typeof(WearNTear), "ResetHighlight");
            _updateSupportMethod = FindMethodNoLog(typeof(WearNTear), "UpdateSupport");
            _getSupportColorValueMethod = FindMethodNoLog(typeof(WearNTear), "GetSupportColorValue");
        }

        /// <summary>
        /// Searches instance and static members of any visibility, so private fields of the game
        /// types can be found. Null type or empty name returns null.
        /// </summary>
        private static FieldInfo FindFieldNoLog(Type type, string name)
        {
            if (type == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            return type.GetField(
                name,
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Type.GetMethod with a bare name throws AmbiguousMatchException when several overloads
        /// share that name.
        /// </summary>
        private static MethodInfo FindMethodNoLog(Type type, string name)
        {
            if (type == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            return type.GetMethod(
                name,
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Scans every method and returns the first one with this exact name in GetMethods order.
        /// This avoids the ambiguity exception that overloads cause in GetMethod.
        /// </summary>
        private static MethodInfo FindFirstMethodNoLog(Type type, string name)
        {
            if (type == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            MethodInfo[] methods = type.GetMethods(
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (methods == null)
            {
                return null;
            }

            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                if (method != null && method.Name == name)
                {
                    return method;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the static local player field, so it passes null as the instance. A missing field
        /// or any exception yields null.
        /// </summary>
        private static Player GetLocalPlayer()
        {
            try
            {
                CacheVanillaMembers();
                if (_localPlayerField == null)
                {
                    return null;
                }

                return _localPlayerField.GetValue(null) as Player;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Pushes the editor's hover choice into the player's private hover fields. With a null
        /// player nothing is written, and reflection errors are swallowed.
        /// </summary>
        private static void SetPlayerHoverState(Player player, Piece piece, GameObject go)
        {
            if (player == null)
            {
                return;
            }

            try
            {
                CacheVanillaMembers();
                SetFieldIfCompatible(_hoveringPieceField, player, piece);
                SetFieldIfCompatible(_hoveringField, player, go);
                SetFieldIfCompatible(_hoveringObjectField, player, go);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Null is always written, which clears the field. A non-null value is written only when
        /// its runtime type can be assigned to the field type, otherwise the field keeps its old
        /// value.
        /// </summary>
        private static void SetFieldIfCompatible(FieldInfo field, object target, object value)
        {
            if (field == null || target == null)
            {
                return;
            }

            if (value == null)
            {
                field.SetValue(target, null);
                return;
            }

            if (field.FieldType.IsAssignableFrom(value.GetType()))
            {
                field.SetValue(target, value);
            }
        }
        public static bool ExtrudeToolActive
        {
            get { return _extrudeToolActive; }
        }

        /// <summary>
        /// Direction enum values index the static arrays directly, so the arrays must hold one slot
        /// per enum value in enum order.
        /// </summary>
        public static bool IsExtrudeDirectionEnabled(ExtrudeDirection direction)
        {
            return _extrudeDirectionEnabled[(int)direction];
        }

        public static int GetExtrudeDirectionCount(ExtrudeDirection direction)
        {
            return _extrudeDirectionCounts[(int)direction];
        }

        public static int GetExtrudePreviewCount()
        {
            // Reports zero when no editor instance exists.
            return Instance == null ? 0 : Instance._extrudePreviewObjects.Count;
        }

        /// <summary>
        /// The static flag changes even without an instance, but only a live instance starts or
        /// ends a session, which clears or rebuilds preview ghosts.
        /// </summary>
        public static void SetExtrudeToolActive(bool active)
        {
            _extrudeToolActive = active;
            if (Instance == null)
            {
                return;
            }

            if (active)
            {
                Instance.BeginExtrudeSession();
            }
            else
            {
                Instance.EndExtrudeSession(false);
            }
        }

        public static void SetExtrudeHighlightedDirection(ExtrudeDirection direction)
        {
            _extrudeHighlightedDirection = direction;
        }

        /// <summary>
        /// Clamps the count to 0..ExtrudeCountMaximum and derives the enabled flag from it. A
        /// request of -3 stores 0, disables the direction and leaves the highlighted direction
        /// unchanged. A positive count also makes this direction the highlighted one. Each change
        /// schedules a debounced preview rebuild.
        /// </summary>
        public static void SetExtrudeDirectionCount(ExtrudeDirection direction, int count)
        {
            int index = (int)direction;
            _extrudeDirectionCounts[index] = Mathf.Clamp(count, 0, ExtrudeCountMaximum);
            _extrudeDirectionEnabled[index] = _extrudeDirectionCounts[index] > 0;
            if (_extrudeDirectionCounts[index] > 0)
            {
                _extrudeHighlightedDirection = direction;
            }

            if (Instance != null)
            {
                Instance.ScheduleExtrudePreviewRefresh();
            }
        }

        /// <summary>
        /// Zeroes every direction and disables it, but leaves the highlighted direction as it was.
        /// </summary>
        public static void ResetExtrudeCounts()
        {
            for (int i = 0; i < ExtrudeDirectionCount; i++)
            {
                _extrudeDirectionCounts[i] = 0;
                _extrudeDirectionEnabled[i] = false;
            }

            if (Instance != null)
            {
                Instance.ScheduleExtrudePreviewRefresh();
            }
        }

        public static string GetExtrudeDirectionLabel(ExtrudeDirection direction)
        {
            switch (direction)
            {
                case ExtrudeDirection.PositiveX:
                    return "+X";
                case ExtrudeDirection.NegativeX:
                    return "-X";
                case ExtrudeDirection.PositiveY:
                    return "+Y";
                case ExtrudeDirection.NegativeY:
                    return "-Y";
                case ExtrudeDirection.PositiveZ:
                    return "+Z";
                case ExtrudeDirection.NegativeZ:
                    return "-Z";
                default:
                    return "?";
            }
        }

        /// <summary>
        /// Returns the German UI hint naming the side of the object and the matching axis color.
        /// Unknown values give an empty string.
        /// </summary>
        public static string GetExtrudeDirectionHint(ExtrudeDirection direction)
        {
            switch (direction)
            {
                case ExtrudeDirection.PositiveX:
                    return "rechts (Rot)";
                case ExtrudeDirection.NegativeX:
                    return "links (Rot)";
                case ExtrudeDirection.PositiveY:
                    return "hoch (Grün)";
                case ExtrudeDirection.NegativeY:
                    return "runter (Grün)";
                case ExtrudeDirection.PositiveZ:
                    return "vorne (Blau)";
                case ExtrudeDirection.NegativeZ:
                    return "hinten (Blau)";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Exposes only the footprint size to callers and discards the step sizes that are computed
        /// alongside it.
        /// </summary>
        public static bool TryGetSelectionExtrudeSize(out Vector3 size)
        {
            size = Vector3.zero;
            if (Instance == null)
            {
                return false;
            }

            Vector3 steps;
            return Instance.TryComputeExtrudeStepSizes(out steps, out size);
        }

        /// <summary>
        /// Debounces refreshes. Repeated calls keep pushing the refresh time forward, so the
        /// preview is rebuilt once changes stop for 0.08 seconds.
        /// </summary>
        public void ScheduleExtrudePreviewRefresh()
        {
            _extrudePreviewDirty = true;
            _extrudePreviewRefreshTime = Time.unscaledTime + 0.08f;
        }

        /// <summary>
        /// Commits the extrusion. It runs the same checks as the preview (a selection, an enabled
        /// direction, readable sources, computable steps), then clones every source into each grid
        /// cell. It returns the number of objects created, and 0 with a logged reason at the first
        /// check that fails.
        /// </summary>
        public int ExecuteExtrudeSelection()
        {
            RefreshSelection();
            if (_selectedTargets.Count == 0)
            {
                LogClick("Extrude: keine Auswahl.");
                return 0;
            }

            if (!HasAnyExtrudeDirectionEnabled())
            {
                LogClick("Extrude: Schieberegler > 0 setzen oder Auswahl prüfen.");
                return 0;
            }

            List<ExtrudeSourceState> sources = GetExtrudeSourceStates();
            if (sources.Count == 0)
            {
                LogClick("Extrude: Auswahl konnte nicht gelesen werden.");
                return 0;
            }

            Vector3 footprint;
            if (!TryComputeExtrudeStepSizes(out _extrudeLastStepSizes, out footprint))
            {
                LogClick("Extrude: Schrittgröße konnte nicht berechnet werden.");
                return 0;
            }

            // Each axis covers an inclusive index range around the origin. For example, minX = -1
            // and maxX = 2 with Y and Z fixed at 0 give cells -1, 1 and 2 once the origin is
            // skipped, so two sources can yield up to six clones.
            int minX = GetExtrudeAxisMinIndex(ExtrudeDirection.NegativeX, ExtrudeDirection.PositiveX);
            int maxX = GetExtrudeAxisMaxIndex(ExtrudeDirection.NegativeX, ExtrudeDirection.PositiveX);
            int minY = GetExtrudeAxisMinIndex(ExtrudeDirection.NegativeY, ExtrudeDirection.PositiveY);
            int maxY = GetExtrudeAxisMaxIndex(ExtrudeDirection.NegativeY, ExtrudeDirection.PositiveY);
            int minZ = GetExtrudeAxisMinIndex(ExtrudeDirection.NegativeZ, ExtrudeDirection.PositiveZ);
            int maxZ = GetExtrudeAxisMaxIndex(ExtrudeDirection.NegativeZ, ExtrudeDirection.PositiveZ);

            List<GameObject> created = new List<GameObject>(8);
            for (int ix = minX; ix <= maxX; ix++)
            {
                for (int iy = minY; iy <= maxY; iy++)
                {
                    for (int iz = minZ; iz <= maxZ; iz++)
                    {
                        // Cell (0,0,0) is where the sources already are, so copying there would
                        // duplicate them in place.
                        if (ix == 0 && iy == 0 && iz == 0)
                        {
                            continue;
                        }

                        for (int i = 0; i < sources.Count; i++)
                        {
                            GameObject clone = TryCommitExtrudeCopy(sources[i], ix, iy, iz);
                            if (clone != null)
                            {
                                created.Add(clone);
                            }
                        }
                    }
                }
            }

            if (created.Count == 0)
            {
                LogClick("Extrude: keine Objekte erstellt. Prefab/Auswahl prüfen.");
                return 0;
            }

            // After a successful commit the previews, selection, glows, cached sources, signatures
            // and counts are all reset. The next UpdateExtrudeTool pass then treats the new state
            // as a fresh session.
            ClearExtrudePreview(true);
            ClearSelection();
            SelectionGlow.ClearAll();
            _extrudeSourceSignature = string.Empty;
            _extrudeCachedSources.Clear();
            _extrudeAxisReferenceReady = false;
            _extrudeSessionSignature = string.Empty;
            ResetExtrudeCounts();
            ScheduleExtrudePreviewRefresh();
            RefreshSelection();

            // Counted only for the log message. It does not affect the return value.
            int persisted = 0;
            for (int i = 0; i < created.Count; i++)
            {
                if (IsPersistableWorldObject(created[i]))
                {
                    persisted++;
                }
            }

            LogClick("Extrude: " + created.Count + " Objekt(e) dauerhaft platziert" + (persisted > 0 ? " (" + persisted + " mit Welt-ZDO)" : string.Empty) +
                ". Schritt X/Y/Z: " +
                _extrudeLastStepSizes.x.ToString("0.##") + " / " +
                _extrudeLastStepSizes.y.ToString("0.##") + " / " +
                _extrudeLastStepSizes.z.ToString("0.##") + " m. Neue Auswahl möglich.");
            return created.Count;
        }

        /// <summary>
        /// Empties both signatures and the source cache so that the next tool update rebuilds from
        /// the current selection. If no axis anchor exists yet, one is taken from the first
        /// selected target so the extrusion axes follow that object.
        /// </summary>
        private void BeginExtrudeSession()
        {
            _extrudeSessionSignature = string.Empty;
            _extrudeSourceSignature = string.Empty;
            _extrudeCachedSources.Clear();
            _extrudeAxisReferenceReady = false;
            if (!_hasSelectionAxisAnchor && _selectedTargets.Count > 0 && _selectedTargets[0].IsValid)
            {
                CaptureSelectionAxisAnchorFromTarget(_selectedTargets[0]);
            }
            ClearExtrudePreview(true);
            ScheduleExtrudePreviewRefresh();
        }

        /// <summary>
        /// The discardPreview argument is not read. Ghosts are always destroyed and any pending
        /// refresh is cancelled.
        /// </summary>
        private void EndExtrudeSession(bool discardPreview)
        {
            ClearExtrudePreview(true);
            _extrudeSessionSignature = string.Empty;
            _extrudeSourceSignature = string.Empty;
            _extrudeCachedSources.Clear();
            _extrudePreviewDirty = false;
            HideExtrudeGizmo();
        }

        /// <summary>
        /// Runs every frame. While the tool is off or the editor is inactive it only hides the
        /// gizmo. It rebuilds the preview once the debounce time has passed, and a change in the
        /// session signature triggers a source-cache rebuild and another scheduled refresh.
        /// </summary>
        private void UpdateExtrudeTool(Camera camera)
        {
            if (!_extrudeToolActive || !EditorState.IsActive)
            {
                HideExtrudeGizmo();
                return;
            }

            if (_extrudePreviewDirty && Time.unscaledTime >= _extrudePreviewRefreshTime)
            {
                RefreshExtrudePreview(false);
            }

            // The session signature covers the selection and all counts. A change in counts alone
            // reaches RebuildExtrudeSourceCache, which returns early because the selection part
            // still matches, so only the preview is rescheduled.
            string sessionSignature = BuildExtrudeSessionSignature();
            if (!string.Equals(sessionSignature, _extrudeSessionSignature, StringComparison.Ordinal))
            {
                _extrudeSessionSignature = sessionSignature;
                RebuildExtrudeSourceCache();
                ScheduleExtrudePreviewRefresh();
            }

            UpdateExtrudeGizmo(camera);
        }

        /// <summary>
        /// Refreshes the selection and then encodes its count followed by each object's instance
        /// ID. Two objects with IDs 120 and -44 give "2|120|-44". Order matters, so the same
        /// objects selected in a different order produce a different signature. A missing object
        /// contributes 0.
        /// </summary>
        private string BuildExtrudeSelectionSignature()
        {
            RefreshSelection();
            if (_selectedTargets.Count == 0)
            {
                return "empty";
            }

            var builder = new System.Text.StringBuilder(Mathf.Min(256, 8 + _selectedTargets.Count * 8));
            builder.Append(_selectedTargets.Count);
            for (int i = 0; i < _selectedTargets.Count; i++)
            {
                HoverTarget target = _selectedTargets[i];
                builder.Append('|');
                builder.Append(target.GameObject != null ? target.GameObject.GetInstanceID() : 0);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Appends one ":count" per direction to the selection signature. For example,
        /// "2|120|-44:1:0:0:0:0:0" changes as soon as any slider changes.
        /// </summary>
        private string BuildExtrudeSessionSignature()
        {
            var builder = new System.Text.StringBuilder(96);
            builder.Append(BuildExtrudeSelectionSignature());
            for (int i = 0; i < ExtrudeDirectionCount; i++)
            {
                builder.Append(':');
                builder.Append(_extrudeDirectionCounts[i]);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Rebuilds the source states only when the selected objects differ from the last build,
        /// then recomputes the axis rotation and reference step from them.
        /// </summary>
        private void RebuildExtrudeSourceCache()
        {
            string signature = BuildExtrudeSelectionSignature();
            if (string.Equals(signature, _extrudeSourceSignature, StringComparison.Ordinal))
            {
                return;
            }

            _extrudeSourceSignature = signature;
            _extrudeCachedSources.Clear();
            _extrudeCachedSources.AddRange(BuildExtrudeSourceStates());
            UpdateExtrudeAxisReference(_extrudeCachedSources);
        }

        /// <summary>
        /// Starts by clearing the ready flag, so an empty list or a null first source leaves the
        /// step at its fallback. The rotation comes from the selection anchor if there is one,
        /// otherwise from the first source. Several sources share one step equal to their combined
        /// extent in that rotated frame, while a single source uses its own StepSize.
        /// </summary>
        private void UpdateExtrudeAxisReference(List<ExtrudeSourceState> sources)
        {
            _extrudeAxisReferenceReady = false;
            if (sources == null || sources.Count == 0)
            {
                return;
            }

            ExtrudeSourceState first = sources[0];
            if (first == null)
            {
                return;
            }

            if (_hasSelectionAxisAnchor)
            {
                _extrudeAxisRotation = GetSelectionAxisRotation();
            }
            else
            {
                _extrudeAxisRotation = first.Rotation;
            }
            _extrudeReferenceStepSize = sources.Count > 1
                ? GetExtrudeSelectionSnapExtent(sources, _extrudeAxisRotation)
                : first.StepSize;
            _extrudeAxisReferenceReady = true;
        }

        /// <summary>
        /// Picks the first available rotation in this order: selection anchor, cached reference,
        /// the first selected object's current rotation, identity.
        /// </summary>
        private Quaternion GetExtrudeAxisRotation()
        {
            if (_hasSelectionAxisAnchor)
            {
                return GetSelectionAxisRotation();
            }

            if (_extrudeAxisReferenceReady)
            {
                return _extrudeAxisRotation;
            }

            if (_selectedTargets.Count > 0 && _selectedTargets[0].GameObject != null)
            {
                return _selectedTargets[0].GameObject.transform.rotation;
            }

            return Quaternion.identity;
        }

        /// <summary>
        /// Until a reference has been computed, the step defaults to 2 on each axis.
        /// </summary>
        private Vector3 GetExtrudeReferenceStepSize()
        {
            return _extrudeAxisReferenceReady
                ? _extrudeReferenceStepSize
                : Vector3.one * 2f;
        }

        /// <summary>
        /// Measures how large the whole selection is along the extrusion axes. Points are rotated
        /// into the axis frame by the inverse rotation and an axis-aligned box is grown around them
        /// there, so the extent follows the selection's own orientation rather than world axes.
        /// </summary>
        private static Vector3 GetExtrudeSelectionSnapExtent(List<ExtrudeSourceState> sources, Quaternion axisRotation)
        {
            if (sources == null || sources.Count < 2)
            {
                return sources != null && sources.Count == 1 ? sources[0].StepSize : Vector3.one * 2f;
            }

            var inverseAxis = Quaternion.Inverse(axisRotation);
            var min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            var max = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
            int pointCount = 0;

            for (int i = 0; i < sources.Count; i++)
            {
                ExtrudeSourceState source = sources[i];
                if (source != null && source.SnapPointOffsets != null && source.SnapPointOffsets.Length > 0)
                {
                    for (int p = 0; p < source.SnapPointOffsets.Length; p++)
                    {
                        var rawPoint = source.WorldPosition + source.SnapPointOffsets[p];
                        var axisPoint = inverseAxis * rawPoint;
                        min = Vector3.Min(min, axisPoint);
                        max = Vector3.Max(max, axisPoint);
                        pointCount++;
                    }
                }
            }

            // With fewer than two snap points in total, the extent falls back to the eight corners
            // of each source's box: half of StepSize scaled by LocalScale, centered at the
            // rotated, scaled bounds center. Two unrotated sources at x = 0 and x = 2, each with
            // step 2 and scale 1, span x from -1 to 3, which gives an extent of 4.
            if (pointCount < 2)
            {
                min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
                max = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
                pointCount = 0;

                for (int i = 0; i < sources.Count; i++)
                {
                    ExtrudeSourceState source = sources[i];
                    if (source == null)
                    {
                        continue;
                    }

                    Vector3 rawHalfExtent = Vector3.Scale(source.StepSize * 0.5f, source.LocalScale);
                    Vector3 localCenter = source.WorldPosition + source.Rotation * Vector3.Scale(source.LocalBoundsCenter, source.LocalScale);
                    for (int sx = -1; sx <= 1; sx += 2)
                    {
                        for (int sy = -1; sy <= 1; sy += 2)
                        {
                            for (int sz = -1; sz <= 1; sz += 2)
                            {
                                Vector3 localCorner = source.Rotation * Vector3.Scale(rawHalfExtent, new Vector3(sx, sy, sz));
                                Vector3 rawPoint = localCenter + localCorner;
                                Vector3 axisPoint = inverseAxis * rawPoint;
                                min = Vector3.Min(min, axisPoint);
                                max = Vector3.Max(max, axisPoint);
                                pointCount++;
                            }
                        }
                    }
                }
            }

            // Reached only when every source is null. The first entry is then read directly.
            if (pointCount == 0)
            {
                return sources[0].StepSize;
            }

            // Each component is raised to at least ExtrudeMinimumStep, so a flat selection never
            // yields a zero step.
            Vector3 extent = max - min;
            return new Vector3(
                Mathf.Max(ExtrudeMinimumStep, extent.x),
                Mathf.Max(ExtrudeMinimumStep, extent.y),
                Mathf.Max(ExtrudeMinimumStep, extent.z));
        }

        /// <summary>
        /// Returns the shared cache list itself, not a copy, so callers see later rebuilds and must
        /// not modify it. An empty cache is rebuilt on demand.
        /// </summary>
        private List<ExtrudeSourceState> GetExtrudeSourceStates()
        {
            if (_extrudeCachedSources.Count == 0)
            {
                RebuildExtrudeSourceCache();
            }

            return _extrudeCachedSources;
        }

        /// <summary>
        /// Destroys the previous ghosts and rebuilds them over the same index ranges as the commit,
        /// skipping the origin. The dirty flag is cleared first, so any early return still ends the
        /// pending refresh. With force set, the new ghosts become the selection.
        /// </summary>
        private void RefreshExtrudePreview(bool force)
        {
            _extrudePreviewDirty = false;
            ClearExtrudePreview(true);
            RefreshSelection();
            if (_selectedTargets.Count == 0)
            {
                return;
            }

            if (!HasAnyExtrudeDirectionEnabled())
            {
                return;
            }

            List<ExtrudeSourceState> sources = GetExtrudeSourceStates();
            if (sources.Count == 0)
            {
                return;
            }

            Vector3 footprint;
            if (!TryComputeExtrudeStepSizes(out _extrudeLastStepSizes, out footprint))
            {
                return;
            }

            int minX = GetExtrudeAxisMinIndex(ExtrudeDirection.NegativeX, ExtrudeDirection.PositiveX);
            int maxX = GetExtrudeAxisMaxIndex(ExtrudeDirection.NegativeX, ExtrudeDirection.PositiveX);
            int minY = GetExtrudeAxisMinIndex(ExtrudeDirection.NegativeY, ExtrudeDirection.PositiveY);
            int maxY = GetExtrudeAxisMaxIndex(ExtrudeDirection.NegativeY, ExtrudeDirection.PositiveY);
            int minZ = GetExtrudeAxisMinIndex(ExtrudeDirection.NegativeZ, ExtrudeDirection.PositiveZ);
            int maxZ = GetExtrudeAxisMaxIndex(ExtrudeDirection.NegativeZ, ExtrudeDirection.PositiveZ);

            for (int ix = minX; ix <= maxX; ix++)
            {
                for (int iy = minY; iy <= maxY; iy++)
                {
                    for (int iz = minZ; iz <= maxZ; iz++)
                    {
                        if (ix == 0 && iy == 0 && iz == 0)
                        {
                            continue;
                        }

                        for (int i = 0; i < sources.Count; i++)
                        {
                            GameObject ghost = TryCreateExtrudePreviewCopy(sources[i], ix, iy, iz);
                            if (ghost != null)
                            {
                                _extrudePreviewObjects.Add(ghost);
                            }
                        }
                    }
                }
            }

            ApplyExtrudePreviewVisuals();
            if (force && _extrudePreviewObjects.Count > 0)
            {
                SelectExtrudePreviewObjects();
            }

            UpdateEditorHeldStructuralProtectionThrottled();
        }

        /// <summary>
        /// Renderer.materials hands back per-renderer material instances, so lowering alpha to 0.62
        /// changes only the ghosts and not the shared prefab materials. Glow objects and materials
        /// without a _Color property are left untouched.
        /// </summary>
        private void ApplyExtrudePreviewVisuals()
        {
            for (int i = 0; i < _extrudePreviewObjects.Count; i++)
            {
                GameObject ghost = _extrudePreviewObjects[i];
                if (ghost == null)
                {
                    continue;
                }

                Renderer[] renderers = ghost.GetComponentsInChildren<Renderer>(true);
                for (int r = 0; r < renderers.Length; r++)
                {
                    Renderer renderer = renderers[r];
                    if (renderer == null || SelectionGlow.IsGlowObject(renderer.gameObject))
                    {
                        continue;
                    }

                    Material[] materials = renderer.materials;
                    for (int m = 0; m < materials.Length; m++)
                    {
                        if (materials[m] == null || !materials[m].HasProperty("_Color"))
                        {
                            continue;
                        }

                        Color color = materials[m].color;
                        color.a = 0.62f;
                        materials[m].color = color;
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the current selection with the ghosts that resolve to valid hover targets.
        /// Glows are cleared first so that earlier selection highlights do not remain.
        /// </summary>
        private void SelectExtrudePreviewObjects()
        {
            ClearSelection();
            SelectionGlow.ClearAll();
            for (int i = 0; i < _extrudePreviewObjects.Count; i++)
            {
                GameObject ghost = _extrudePreviewObjects[i];
                if (ghost == null)
                {
                    continue;
                }

                HoverTarget target = ResolveTargetFromTransform(ghost.transform);
                if (target.IsValid)
                {
                    AddSelection(target);
                }
            }

            RefreshSelection();
        }

        /// <summary>
        /// With destroyObjects false, the list is only emptied and the ghost objects stay in the
        /// scene. Unity's Destroy takes effect at the end of the frame, so the objects still exist
        /// for the rest of it.
        /// </summary>
        private void ClearExtrudePreview(bool destroyObjects)
        {
            if (destroyObjects)
            {
                for (int i = 0; i < _extrudePreviewObjects.Count; i++)
                {
                    GameObject ghost = _extrudePreviewObjects[i];
                    if (ghost != null)
                    {
                        UnityEngine.Object.Destroy(ghost);
                    }
                }
            }

            _extrudePreviewObjects.Clear();
        }

        /// <summary>
        /// The footprint is the union of world-axis boxes of size StepSize centered on each source,
        /// which ignores rotation. The returned steps come from the cached reference step, not from
        /// this footprint. It fails when there are no sources or all of them are null.
        /// </summary>
        private bool TryComputeExtrudeStepSizes(out Vector3 steps, out Vector3 footprint)
        {
            steps = Vector3.zero;
            footprint = Vector3.zero;

            List<ExtrudeSourceState> sources = GetExtrudeSourceStates();
            if (sources.Count == 0)
            {
                return false;
            }

            Bounds footprintBounds = new Bounds(sources[0].WorldPosition, Vector3.zero);
            bool hasFootprint = false;

            for (int i = 0; i < sources.Count; i++)
            {
                ExtrudeSourceState source = sources[i];
                if (source == null)
                {
                    continue;
                }

                Bounds snapActualBounds = new Bounds(source.WorldPosition, source.StepSize);
                if (!hasFootprint)
                {
                    footprintBounds = snapActualBounds;
                    hasFootprint = true;
                }
                else
                {
                    footprintBounds.Encapsulate(snapActualBounds);
                }
            }

            if (!hasFootprint)
            {
                return false;
            }

            footprint = footprintBounds.size;
            steps = GetExtrudeReferenceStepSize();
            return true;
        }

        /// <summary>
        /// Snaps a size to the nearest entry of ExtrudeCommonAxisSizes that lies within that
        /// entry's tolerance of 18 percent plus 0.08. For a candidate of 2 the tolerance is 0.44,
        /// so 2.3 snaps to 2 and 2.5 does not. With no match the raw size is kept, and the result
        /// is clamped to [ExtrudeMinimumStep, 16].
        /// </summary>
        private static float SnapExtrudeAxisSize(float size)
        {
            if (size <= ExtrudeMinimumStep)
            {
                return ExtrudeMinimumStep;
            }

            float best = size;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < ExtrudeCommonAxisSizes.Length; i++)
            {
                float candidate = ExtrudeCommonAxisSizes[i];
                float distance = Mathf.Abs(size - candidate);
                float tolerance = candidate * 0.18f + 0.08f;
                if (distance <= tolerance && distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }

            return Mathf.Clamp(best, ExtrudeMinimumStep, 16f);
        }

        private static Vector3 SanitizeExtrudeStepVector(Vector3 size)
        {
            return new Vector3(
                ClampExtrudeAxisSize(size.x),
                ClampExtrudeAxisSize(size.y),
                ClampExtrudeAxisSize(size.z));
        }

        /// <summary>
        /// Raises the size to at least ExtrudeMinimumStep and caps it at 16. For example, 20
        /// becomes 16, and 0 or a negative value becomes the minimum.
        /// </summary>
        private static float ClampExtrudeAxisSize(float size)
        {
            return Mathf.Clamp(Mathf.Max(size, ExtrudeMinimumStep), ExtrudeMinimumStep, 16f);
        }
    }
}
