/*
 * Resolves what the cursor points at in the studio viewport into a HoverTarget, and runs the life
 * of a build-placement preview. Colliders and transforms are climbed toward the root to find a
 * Piece, WearNTear or ItemDrop owner, and the results are cached by instance ID. When world-object
 * selection is not allowed, only player build pieces qualify. A time-limited renderer list
 * supports fallback picking, and projected renderer bounds keep a hover alive while the cursor
 * stays over the object on screen. Build placement spawns a prefab at the surface under the mouse,
 * selects it and starts a direct move; committing records undo, remembers rotation and re-arms the
 * next preview, while cancelling deletes the preview.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using ValheimAxiom.Core;
using ValheimAxiom.UI;
using ValheimAxiom.UI.Studio;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimAxiom.Studio.Selection
{
    public sealed partial class StudioSelectionHover : EditorModule
    {
        // =========================
        // Hover util
        // =========================

        private void RefreshRendererFallbackCache()
        {
            // The cache is reused while it is younger than RendererFallbackCacheSeconds and was
            // built in the same pieces-only mode. A mode switch forces a rebuild even inside the
            // time window.
            float now = Time.unscaledTime;
            bool piecesOnly = !WorkspaceCanvasModule.IsWorldObjectSelectionAllowed();
            if (_rendererFallbackCache != null
                && now - _rendererFallbackCacheTime < RendererFallbackCacheSeconds
                && piecesOnly == _rendererFallbackCachePiecesOnly)
            {
                return;
            }

            // Time and mode are stamped before the scan, so a scan that throws also counts as a
            // fresh build and is not retried on every call within the window.
            _rendererFallbackCacheTime = now;
            _rendererFallbackCachePiecesOnly = piecesOnly;

            try
            {
                // Scans all renderers the engine returns, which is why the result is held for a
                // time window instead of being rebuilt each call.
                Renderer[] renderers = UnityEngine.Object.FindObjectsOfType<Renderer>();
                // The scratch list is reused across rebuilds; only the final array copy is kept as
                // the cache.
                _rendererFallbackScratch.Clear();
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    if (!IsUsableRendererFallbackCandidateFast(renderer))
                    {
                        continue;
                    }

                    // In pieces-only mode a renderer is kept only when its nearest Piece ancestor
                    // is a player build piece; otherwise every renderer that passes the fast
                    // filter is kept.
                    if (!piecesOnly || TryGetBuildPieceFromRenderer(renderer, out _))
                    {
                        _rendererFallbackScratch.Add(renderer);
                    }
                }

                _rendererFallbackCache = _rendererFallbackScratch.ToArray();
            }
            catch
            {
                // On any exception the cache becomes an empty array rather than null, so calls
                // within the window return early with no candidates.
                _rendererFallbackCache = new Renderer[0];
            }
        }

        /// <summary>
        /// Forces the next refresh to rebuild: a zero timestamp fails the age check unless the
        /// current unscaled time is itself below the cache window. Does nothing when there is no
        /// instance.
        /// </summary>
        public static void InvalidateRendererFallbackCache()
        {
            if (Instance == null)
            {
                return;
            }

            Instance._rendererFallbackCacheTime = 0f;
            Instance._rendererFallbackCache = new Renderer[0];
        }

        /// <summary>
        /// Cheap per-renderer filter that rejects null, disabled, inactive, soft-deleted, glow,
        /// move-gizmo and UI-layer objects, looking only at the renderer's own GameObject.
        /// </summary>
        private static bool IsUsableRendererFallbackCandidateFast(Renderer renderer)
        {
            if (renderer == null || !renderer.enabled)
            {
                return false;
            }

            GameObject go = renderer.gameObject;
            if (go == null || !go.activeInHierarchy)
            {
                return false;
            }

            if (IsSoftDeletedObject(go))
            {
                return false;
            }

            // Very fast checks only. No parent walk, no recursive CleanKey, no canvas search.
            if (SelectionGlow.IsGlowObject(go))
            {
                return false;
            }

            if (IsMoveGizmoObject(go))
            {
                return false;
            }

            // NameToLayer returns -1 when no layer named UI exists, and the layer test is then
            // skipped.
            int uiLayer = LayerMask.NameToLayer("UI");
            if (uiLayer >= 0 && go.layer == uiLayer)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Delegates to the fast check, so both names apply exactly the same tests.
        /// </summary>
        private static bool IsUsableRendererFallbackCandidate(Renderer renderer)
        {
            return IsUsableRendererFallbackCandidateFast(renderer);
        }

        /// <summary>
        /// Walks up at most 24 transforms from the renderer and stops at the first Piece found.
        /// That Piece alone decides the result, so a non-player Piece nearer the renderer hides any
        /// player piece higher up.
        /// </summary>
        private static bool TryGetBuildPieceFromRenderer(Renderer renderer, out Piece piece)
        {
            piece = null;
            if (renderer == null)
            {
                return false;
            }

            Transform t = renderer.transform;
            for (int depth = 0; t != null && depth < 24; t = t.parent, depth++)
            {
                Piece candidate = t.GetComponent<Piece>();
                if (candidate != null)
                {
                    if (IsPlayerBuildPiece(candidate))
                    {
                        piece = candidate;
                        return true;
                    }

                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Memoized form of ResolveTargetFromTransform, keyed by transform instance ID.
        /// </summary>
        private HoverTarget ResolveTargetFromTransformCached(Transform start)
        {
            if (start == null)
            {
                return default(HoverTarget);
            }

            // Fast path: if this transform was already resolved, reuse it even if the chain is long.
            Transform probe = start;
            // Any cached ancestor within 24 hops answers for start, even when resolving from start
            // itself could find a nearer component, so the first cached hit decides.
            for (int hops = 0; probe != null && hops < 24; probe = probe.parent, hops++)
            {
                HoverTarget cachedProbe;
                if (_resolveTargetCacheScratch.TryGetValue(probe.GetInstanceID(), out cachedProbe))
                {
                    return cachedProbe;
                }
            }

            HoverTarget target = ResolveTargetFromTransform(start);

            // Cache the start transform and its parents with the same target.
            probe = start;
            // The loop stores the result for start and each parent up to and including the
            // target's own GameObject, capped at 24. Example: start Mesh, parent Wall (the
            // target), grandparent Root: Mesh and Wall are cached but Root is not, so another
            // child of Root resolves afresh. An invalid target caches the whole chain up to 24
            // levels as invalid.
            for (int i = 0; probe != null && i < 24; probe = probe.parent, i++)
            {
                _resolveTargetCacheScratch[probe.GetInstanceID()] = target;
                if (target.IsValid && target.GameObject != null && probe.gameObject == target.GameObject)
                {
                    break;
                }
            }

            return target;
        }

        /// <summary>
        /// Projects all eight corners of a world-space box and widens the screen rectangle held in
        /// the ref arguments; AddScreenBoundsPoint skips corners behind the camera.
        /// </summary>
        private static void AddBoundsToScreenRect(
            Camera camera,
            Bounds bounds,
            ref bool anyVisible,
            ref float minX,
            ref float minY,
            ref float maxX,
            ref float maxY)
        {
            Vector3 min = bounds.min;
            Vector3 max = bounds.max;

            AddScreenBoundsPoint(camera, new Vector3(min.x, min.y, min.z), ref anyVisible, ref minX, ref minY, ref maxX, ref maxY);
            AddScreenBoundsPoint(camera, new Vector3(min.x, min.y, max.z), ref anyVisible, ref minX, ref minY, ref maxX, ref maxY);
            AddScreenBoundsPoint(camera, new Vector3(min.x, max.y, min.z), ref anyVisible, ref minX, ref minY, ref maxX, ref maxY);
            AddScreenBoundsPoint(camera, new Vector3(min.x, max.y, max.z), ref anyVisible, ref minX, ref minY, ref maxX, ref maxY);
            AddScreenBoundsPoint(camera, new Vector3(max.x, min.y, min.z), ref anyVisible, ref minX, ref minY, ref maxX, ref maxY);
            AddScreenBoundsPoint(camera, new Vector3(max.x, min.y, max.z), ref anyVisible, ref minX, ref minY, ref maxX, ref maxY);
            AddScreenBoundsPoint(camera, new Vector3(max.x, max.y, min.z), ref anyVisible, ref minX, ref minY, ref maxX, ref maxY);
            AddScreenBoundsPoint(camera, new Vector3(max.x, max.y, max.z), ref anyVisible, ref minX, ref minY, ref maxX, ref maxY);
        }

        /// <summary>
        /// Returns the name of the topmost ancestor reached, or the literal text null for a null
        /// transform.
        /// </summary>
        private static string GetRootName(Transform t)
        {
            if (t == null)
            {
                return "null";
            }

            Transform current = t;
            // The loop body is empty; the header climbs toward the root. At most
            // 64 steps are taken, so a very deep object reports an
            // intermediate name.
            for (int i = 0;
                 current.parent != null && i < 64;
                 current = current.parent, i++)
            {
            }

            return current.name;
        }

        /// <summary>
        /// Per-collider memo of ResolveTargetFromCollider, keyed by collider instance ID; invalid
        /// results are cached too.
        /// </summary>
        private HoverTarget GetCachedTargetFromCollider(Collider collider)
        {
            if (collider == null)
            {
                return default(HoverTarget);
            }

            int id = collider.GetInstanceID();
            HoverTarget cached;
            if (_colliderTargetCache.TryGetValue(id, out cached))
            {
                return cached;
            }

            // Once the cache holds more than 4096 entries it is emptied completely before the new
            // entry goes in, so it peaks at 4097 entries and the next miss starts again from one.
            if (_colliderTargetCache.Count > 4096)
            {
                _colliderTargetCache.Clear();
            }

            HoverTarget resolved = ResolveTargetFromCollider(collider);
            _colliderTargetCache[id] = resolved;

            return resolved;
        }

        /// <summary>
        /// Resolution order: a target owning a WearNTear or Piece wins. Otherwise the attached
        /// rigidbody's target is used if it is highlightable. Otherwise a target holding just the
        /// collider's GameObject stands in when nothing valid was found.
        /// </summary>
        private static HoverTarget ResolveTargetFromCollider(Collider collider)
        {
            if (collider == null)
            {
                return default(HoverTarget);
            }

            HoverTarget target = ResolveTargetFromTransform(collider.transform);

            if (target.IsValid)
            {
                if (target.WearNTear != null || target.Piece != null)
                {
                    return target;
                }
            }

            // The attached rigidbody's transform is a second starting point, reached only when the
            // first walk found neither a WearNTear nor a Piece.
            Rigidbody rb = collider.attachedRigidbody;
            if (rb != null)
            {
                HoverTarget rbTarget = ResolveTargetFromTransform(rb.transform);

                if (rbTarget.IsValid && IsHighlightableCandidate(rbTarget))
                {
                    return rbTarget;
                }
            }

            if (!target.IsValid)
            {
                // Falls back to a target with only the collider's GameObject and no Piece or
                // WearNTear.
                return new HoverTarget(collider.gameObject, null, null);
            }

            return target;
        }

        /// <summary>
        /// Climbs from start toward the scene root, keeping the first WearNTear, Piece and ItemDrop
        /// met on the way.
        /// </summary>
        private static HoverTarget ResolveTargetFromTransform(Transform start)
        {
            if (start == null)
            {
                return default(HoverTarget);
            }

            // When world objects may not be selected, only player build pieces are resolved,
            // through the capped walk below.
            if (!WorkspaceCanvasModule.IsWorldObjectSelectionAllowed())
            {
                return ResolveBuildPieceTargetFromTransform(start);
            }

            Transform current = start;

            WearNTear wear = null;
            Piece piece = null;
            ItemDrop item = null;

            // Unlike the build-piece walk, this loop has no depth cap; it ends at the root or once
            // all three components have been found.
            while (current != null)
            {
                if (wear == null)
                {
                    wear = current.GetComponent<WearNTear>();
                }

                if (piece == null)
                {
                    piece = current.GetComponent<Piece>();
                }

                if (item == null)
                {
                    item = current.GetComponent<ItemDrop>();
                }

                if (wear != null && piece != null && item != null)
                {
                    break;
                }

                current = current.parent;
            }

            GameObject go;

            // The owner is chosen in the order Piece, WearNTear, ItemDrop, each at the level where
            // it was first found. Example: a mesh under a WearNTear child of a Piece root resolves
            // to the root object.
            if (piece != null)
            {
                go = piece.gameObject;
            }
            else if (wear != null)
            {
                go = wear.gameObject;
            }
            else if (item != null)
            {
                go = item.gameObject;
            }
            else
            {
                // With none of the known components present, the nearest rendering ancestor serves
                // as the highlight object.
                go = FindBestVisualAnchor(start);
            }

            // ItemDrop only picks the object; HoverTarget receives just the Piece and WearNTear.
            return new HoverTarget(go, piece, wear);
        }

        /// <summary>
        /// Climbs at most 24 levels to the first Piece; a non-player Piece ends the search with an
        /// invalid target, and so does reaching the cap or root without any Piece.
        /// </summary>
        private static HoverTarget ResolveBuildPieceTargetFromTransform(Transform start)
        {
            Transform current = start;
            WearNTear wear = null;
            Piece piece = null;

            for (int depth = 0; current != null && depth < 24; current = current.parent, depth++)
            {
                if (wear == null)
                {
                    wear = current.GetComponent<WearNTear>();
                }

                if (piece == null)
                {
                    Piece candidate = current.GetComponent<Piece>();
                    if (candidate != null)
                    {
                        if (IsPlayerBuildPiece(candidate))
                        {
                            piece = candidate;
                        }
                        else
                        {
                            // Hit a non-player Piece in the way.
                            // Stop instead of highlighting or marking a blocker behind it.
                            return default(HoverTarget);
                        }
                    }
                }

                // Stops at the first player Piece. A WearNTear met at that level or below it is
                // kept alongside.
                if (piece != null)
                {
                    break;
                }
            }

            if (piece == null)
            {
                return default(HoverTarget);
            }

            if (wear == null)
            {
                wear = piece.GetComponent<WearNTear>();
            }

            return new HoverTarget(piece.gameObject, piece, wear);
        }

        private static GameObject FindBestVisualAnchor(Transform start)
        {
            if (start == null)
            {
                return null;
            }

            Transform current = start;

            // The depth cap is 12 levels. If no ancestor within that cap renders,
            // start's own object is used.
            for (int depth = 0;
                 current != null && depth < 12;
                 current = current.parent, depth++)
            {
                // HasUsableRenderer also searches children, so the first level with any usable
                // renderer in its subtree wins, and start qualifies when its own subtree renders.
                if (HasUsableRenderer(current.gameObject))
                {
                    return current.gameObject;
                }
            }

            return start.gameObject;
        }

        /// <summary>
        /// A target is highlightable when it is valid and not soft-deleted, and either carries a
        /// Piece or WearNTear or has a usable renderer in its hierarchy.
        /// </summary>
        private static bool IsHighlightableCandidate(HoverTarget target)
        {
            if (!target.IsValid)
            {
                return false;
            }

            if (IsSoftDeletedObject(target.GameObject))
            {
                return false;
            }

            if (target.WearNTear != null || target.Piece != null)
            {
                return true;
            }

            return HasUsableRenderer(target.GameObject);
        }

        /// <summary>
        /// Stricter than the fast renderer check: it also rejects anything under a Canvas. It then
        /// needs at least one enabled, active, non-glow, non-gizmo renderer among the object and
        /// its children.
        /// </summary>
        private static bool HasUsableRenderer(GameObject go)
        {
            if (go == null || !go.activeInHierarchy)
            {
                return false;
            }

            if (IsSoftDeletedObject(go))
            {
                return false;
            }

            if (SelectionGlow.IsGlowObject(go))
            {
                return false;
            }

            if (IsMoveGizmoObject(go))
            {
                return false;
            }

            if (go.GetComponentInParent<Canvas>() != null)
            {
                return false;
            }

            int uiLayer = LayerMask.NameToLayer("UI");
            if (uiLayer >= 0 && go.layer == uiLayer)
            {
                return false;
            }

            // The includeInactive flag returns inactive children too, so each renderer is
            // re-checked for activeInHierarchy below.
            Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];

                if (renderer != null &&
                    renderer.enabled &&
                    renderer.gameObject.activeInHierarchy &&
                    !SelectionGlow.IsGlowObject(renderer.gameObject) &&
                    !IsMoveGizmoObject(renderer.gameObject))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps a hover alive while the cursor stays inside the screen rectangle spanned by all
        /// hovered renderers, widened by ScreenStickyPaddingPixels on each side.
        /// </summary>
        private bool IsCursorStillVisuallyOnHoveredObject(Camera camera)
        {
            if (_hoveredObject == null ||
                _hoveredRenderers == null ||
                _hoveredRenderers.Length == 0)
            {
                return false;
            }

            Vector3 mouse = Input.mousePosition;
            bool anyVisible = false;

            // Inverted starting extremes let the first visible corner set both the minimum and the
            // maximum.
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;

            for (int i = 0; i < _hoveredRenderers.Length; i++)
            {
                Renderer renderer = _hoveredRenderers[i];

                // Renderers destroyed or disabled since the hover began are skipped; the array
                // captured in SetHover is not rebuilt here.
                if (renderer == null || !renderer.enabled)
                {
                    continue;
                }

                Bounds bounds = renderer.bounds;
                Vector3 min = bounds.min;
                Vector3 max = bounds.max;

                AddScreenBoundsPoint(camera, new Vector3(min.x, min.y, min.z), ref anyVisible, ref minX, ref minY, ref maxX, ref maxY);
                AddScreenBoundsPoint(camera, new Vector3(min.x, min.y, max.z), ref anyVisible, ref minX, ref minY, ref maxX, ref maxY);
                AddScreenBoundsPoint(camera, new Vector3(min.x, max.y, min.z), ref anyVisible, ref minX, ref minY, ref maxX, ref maxY);
                AddScreenBoundsPoint(camera, new Vector3(min.x, max.y, max.z), ref anyVisible, ref minX, ref minY, ref maxX, ref maxY);
                AddScreenBoundsPoint(camera, new Vector3(max.x, min.y, min.z), ref anyVisible, ref minX, ref minY, ref maxX, ref maxY);
                AddScreenBoundsPoint(camera, new Vector3(max.x, min.y, max.z), ref anyVisible, ref minX, ref minY, ref maxX, ref maxY);
                AddScreenBoundsPoint(camera, new Vector3(max.x, max.y, min.z), ref anyVisible, ref minX, ref minY, ref maxX, ref maxY);
                AddScreenBoundsPoint(camera, new Vector3(max.x, max.y, max.z), ref anyVisible, ref minX, ref minY, ref maxX, ref maxY);
            }

            // If every corner lies at or behind the camera plane, the hover is not treated as
            // sticky.
            if (!anyVisible)
            {
                return false;
            }

            // Example: bounds projecting to x 100..200 and y 50..80 with a padding of 10 accept a
            // mouse at (205, 45) but reject one at (215, 45).
            return mouse.x >= minX - ScreenStickyPaddingPixels &&
                   mouse.x <= maxX + ScreenStickyPaddingPixels &&
                   mouse.y >= minY - ScreenStickyPaddingPixels &&
                   mouse.y <= maxY + ScreenStickyPaddingPixels;
        }

        /// <summary>
        /// Projects one world point into pixel space and widens the rectangle. Screen z is the
        /// depth in front of the camera, so points at or below 0.01 are ignored and do not set
        /// anyVisible.
        /// </summary>
        private static void AddScreenBoundsPoint(
            Camera camera,
            Vector3 worldPoint,
            ref bool anyVisible,
            ref float minX,
            ref float minY,
            ref float maxX,
            ref float maxY)
        {
            Vector3 screenPoint = camera.WorldToScreenPoint(worldPoint);
            if (screenPoint.z <= 0.01f)
            {
                return;
            }

            anyVisible = true;

            if (screenPoint.x < minX) minX = screenPoint.x;
            if (screenPoint.y < minY) minY = screenPoint.y;
            if (screenPoint.x > maxX) maxX = screenPoint.x;
            if (screenPoint.y > maxY) maxY = screenPoint.y;
        }

        /// <summary>
        /// Setting the same target again only extends the grace window. A real change resets the
        /// old hover, captures the new renderers once and starts a fresh grace window.
        /// </summary>
        private void SetHover(HoverTarget target)
        {
            if (_hoveredTarget.Equals(target))
            {
                if (target.IsValid)
                {
                    // Each repeat hit on a valid target pushes the expiry MissGraceSeconds past
                    // now, so a brief raycast miss does not drop the hover.
                    _keepHoverUntil = Time.unscaledTime + MissGraceSeconds;
                }

                return;
            }

            Log(
                "Hover CHANGED: " +
                (_hoveredTarget.IsValid ? _hoveredTarget.GameObject.name : "none") +
                " -> " +
                (target.IsValid ? target.GameObject.name : "none"));

            ResetOldHover();

            _hoveredTarget = target;
            _hoveredPiece = target.Piece;
            _hoveredObject = target.GameObject;
            // The renderer list is captured once here, including inactive children, and reused by
            // the sticky screen-rectangle test.
            _hoveredRenderers =
                _hoveredObject != null
                    ? _hoveredObject.GetComponentsInChildren<Renderer>(true)
                    : new Renderer[0];

            // An invalid target leaves _keepHoverUntil unchanged.
            if (target.IsValid)
            {
                _keepHoverUntil = Time.unscaledTime + MissGraceSeconds;
            }
        }

        /// <summary>
        /// Returns true when build mode consumed this frame's input; it returns false only when no
        /// placement is active or there is no camera. Checks run in order: cancel, dismiss
        /// shortcut, release wait after a commit, an already pending preview, UI and viewport, held
        /// left button, once per frame, then spawning.
        /// </summary>
        private bool HandleBuildPlacementInput(Camera camera)
        {
            if (!_buildPlacementActive || string.IsNullOrEmpty(_activeBuildPrefabName))
            {
                return false;
            }

            if (camera == null)
            {
                return false;
            }

            // Escape, or a right click when ShouldRightMouseCancelPlacement allows it, deletes the
            // preview and ends build mode entirely.
            if (Input.GetKeyDown(KeyCode.Escape) || (Input.GetMouseButtonDown(1) && ShouldRightMouseCancelPlacement()))
            {
                CancelActiveBuildMoveObject(true, true);
                _buildPlacementActive = false;
                _activeBuildPlacementIsVegetation = false;
                _buildAwaitMouseReleaseAfterCommit = false;
                _activeBuildPrefabName = string.Empty;
                _activeBuildDisplayName = string.Empty;
                LogClick("Build: cancelled active placement.");
                return true;
            }

            if (GetBuildDismissShortcutDown() && TryDismissActiveBuildPlacement())
            {
                return true;
            }

            // After a commit that could not re-arm, input is swallowed until the left button is
            // released. Both release flags are then cleared so a new preview may spawn.
            if (_buildAwaitMouseReleaseAfterCommit)
            {
                if (Input.GetMouseButton(0))
                {
                    return true;
                }

                _buildAwaitMouseReleaseAfterCommit = false;
                _buildSuppressConfirmUntilMouseUp = false;
            }

            if (_activeBuildMovePending && _activeBuildMoveObject != null)
            {
                // A pending build object is already being moved; consume the input.
                return true;
            }

            // A pointer over UI or outside the viewport still reports the input as consumed,
            // without spawning anything.
            if (IsPointerBlockedByUi() || !IsMouseInsideStudioViewport())
            {
                return true;
            }

            // No new preview spawns while the left button is held.
            if (Input.GetMouseButton(0))
            {
                return true;
            }

            // The frame stamp allows at most one spawn attempt per frame, even if this method runs
            // more than once in it.
            if (_lastBuildPlacementFrame == Time.frameCount)
            {
                return true;
            }
            _lastBuildPlacementFrame = Time.frameCount;

            return TryStartActiveBuildMoveAtMouse(camera);
        }

        /// <summary>
        /// Returns true on every path; failures are handled by logging, throttling or cleanup
        /// rather than through the return value.
        /// </summary>
        private bool TryStartActiveBuildMoveAtMouse(Camera camera)
        {
            // The catch block below sets this throttle after a failed spawn.
            if (Time.unscaledTime < _nextBuildSpawnAttemptTime)
            {
                return true;
            }

            GameObject prefab = ResolvePrefabByName(_activeBuildPrefabName);
            if (prefab == null)
            {
                LogClick("Build: prefab not found for '" + _activeBuildPrefabName + "'.");
                return true;
            }

            MovePlacementCandidate candidate;
            // Without a surface under the mouse, the hint is logged at most once per second.
            if (!TryFindBuildPlacementCandidate(camera, out candidate) || candidate == null)
            {
                if (Time.unscaledTime - _lastBuildNoSurfaceLogTime > 1.0f)
                {
                    _lastBuildNoSurfaceLogTime = Time.unscaledTime;
                    LogClick("Build: move mouse over terrain or a valid surface to place '" + _activeBuildDisplayName + "'.");
                }

                return true;
            }

            // Position and rotation are computed before instantiation, so the preview appears at
            // the surface point with either the remembered yaw or the camera-facing yaw.
            Vector3 pos = ComputePrefabBuildPlacementPosition(prefab, candidate);
            Quaternion rot = GetBuildPlacementRotation(camera, candidate);

            GameObject go = null;

            try
            {
                go = InstantiateBuildPrefab(prefab, pos, rot);
                if (go == null)
                {
                    throw new InvalidOperationException("Instantiate returned null");
                }

                // The new instance loses its studio runtime children, has its renderers forced on,
                // is prepared for moving and is registered for handling on editor exit.
                StripStudioRuntimeChildren(go);
                ForceEnableNewPasteRenderers(go);
                PrepareFreshBuildObjectForMove(go);
                RememberEditorPlacedObjectForExit(go);

                HoverTarget target = ResolveTargetFromTransform(go.transform);
                if (!target.IsValid)
                {
                    target = ResolveTargetFromTransform(go.GetComponentInChildren<Transform>(true));
                }

                // A valid target replaces the whole selection, so the direct move acts only on the
                // new preview.
                if (target.IsValid)
                {
                    ClearSelectionVisuals(false);
                    _selectedTargets.Clear();
                    AddSelection(target);
                    RefreshSelection();
                }

                // Marking the object pending makes HandleBuildPlacementInput consume input instead
                // of spawning another preview.
                _activeBuildMoveObject = go;
                _activeBuildMovePending = true;

                SetToolMode(StudioToolMode.Move);
                // The grab settings apply only when BeginDirectMove succeeds; otherwise the object
                // stays pending without them.
                if (BeginDirectMove(camera))
                {
                    _directMoveSourceSnapIndex = -1;
                    // Vegetation is always bottom-anchored; other prefabs are bottom-anchored when
                    // ShouldUseBottomAnchoredBuildPlacement says so.
                    _activeBuildPlacementBottomAnchor = _activeBuildPlacementIsVegetation || ShouldUseBottomAnchoredBuildPlacement(prefab);

                    if (_activeBuildPlacementBottomAnchor)
                    {
                        // Keep bottom-anchored previews under the cursor instead of anchoring the
                        // clicked bounds face.
                        _directMoveHasGrabOffset = false;
                    }
                    else
                    {
                        // A zero grab offset with the flag set keeps the object's placement point
                        // exactly on the cursor point.
                        _directMoveGrabOffset = Vector3.zero;
                        _directMoveHasGrabOffset = true;
                    }

                    // Seeding the start point and flagging cursor movement lets the immediate
                    // UpdateDirectMove place the preview in this same frame.
                    _directMoveStartWorldPoint = candidate.Point;
                    _directMoveHasCursorMovement = true;
                    UpdateDirectMove(camera);
                }
            }
            catch (Exception ex)
            {
                // Any failure deletes the partial instance and clears the pending state. The next
                // attempt waits 0.35 seconds.
                if (go != null)
                {
                    TryHardDeleteNoDrop(go);
                }

                _activeBuildMoveObject = null;
                _activeBuildMovePending = false;
                _activeBuildPlacementBottomAnchor = false;
                _nextBuildSpawnAttemptTime = Time.unscaledTime + 0.35f;
                // Only the exception type name is logged, not its message.
                Debug.LogWarning("[AxiomHover] Build placement failed for '" + _activeBuildPrefabName + "': " + ex.GetType().Name + ".");
            }

            return true;
        }

        private void EnsureBuildPlacementUndoRecord(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            // Write at most one undo record per newly placed object: skip if the latest
            // placement record already holds it.
            if (_moveUndoStack.Count > 0)
            {
                MoveSelectionBatch top = _moveUndoStack.Peek();
                if (top != null && top.RevertNewEditorPlacementOnUndo)
                {
                    for (int i = 0; i < top.Objects.Count; i++)
                    {
                        MoveObjectState state = top.Objects[i];
                        // The object is taken from the state's GameObject, or else from its
                        // Transform, so records that hold only a transform still match.
                        GameObject existing = state != null
                            ? (state.GameObject != null ? state.GameObject : (state.Transform != null ? state.Transform.gameObject : null))
                            : null;
                        if (existing == go)
                        {
                            return;
                        }
                    }
                }
            }

            // The batch is flagged so that undo removes the placed object. Start and end
            // transforms are equal because the record marks creation, not movement, and a captured
            // object state is kept for redo.
            MoveSelectionBatch batch = new MoveSelectionBatch();
            batch.RevertNewEditorPlacementOnUndo = true;
            batch.Objects.Add(
                new MoveObjectState
                {
                    GameObject = go,
                    Transform = go.transform,
                    DisplayName = CleanCloneName(go.name),
                    StartPosition = go.transform.position,
                    StartRotation = go.transform.rotation,
                    StartLocalScale = go.transform.localScale,
                    EndPosition = go.transform.position,
                    EndRotation = go.transform.rotation,
                    EndLocalScale = go.transform.localScale
                });
            batch.PlacementRedoStates.Add(CaptureDeletedObjectState(go));

            // The new action clears redo history first. Both stacks are pushed together so their
            // tops stay paired, then each is trimmed to its limit.
            ClearRedoHistory();
            _moveUndoStack.Push(batch);
            _undoActionStack.Push(UndoActionType.Move);
            TrimMoveUndoStack();
            TrimUndoActionStack();
            LogClick("Build: placement added to Ctrl+Z history.");
        }

        /// <summary>
        /// Commit order: undo record, rotation memory, exit registration, immediate persist,
        /// integrity preview refresh, then clearing the pending state.
        /// </summary>
        private void CommitActiveBuildMoveObject(Camera camera)
        {
            GameObject go = _activeBuildMoveObject;

            // Record the placement once in the undo history.
            EnsureBuildPlacementUndoRecord(go);

            // Rotation is remembered before the prefab name can be cleared below, so the next
            // preview of the same prefab starts with this yaw.
            RememberLastCommittedBuildRotation(go);

            RememberEditorPlacedObjectForExit(go);

            // Finalize the newly placed object through the same immediate persist path
            // used by committed pasted objects.
            FinalizeQuickPickCommittedObjectsImmediately(new List<GameObject> { go }, true);
            StudioStructuralIntegrityPreview.Refresh(_deferredEditorPersistObjects);

            _activeBuildMoveObject = null;
            _activeBuildMovePending = false;
            _activeBuildPlacementBottomAnchor = false;

            // While build mode stays on, the next preview is spawned straight away; if that fails,
            // input waits for the mouse release.
            if (_buildPlacementActive && !string.IsNullOrEmpty(_activeBuildPrefabName))
            {
                // Build mode stays active: clear the selection and prepare the next preview object.
                ClearSelection();
                _buildAwaitMouseReleaseAfterCommit = false;
                _nextBuildSpawnAttemptTime = 0.0f;
                // Records whether the left button is still down at commit;
                // HandleBuildPlacementInput clears this flag together with the release wait.
                _buildSuppressConfirmUntilMouseUp = Input.GetMouseButton(0);

                // Try to re-arm placement right away so the next preview follows the cursor.
                if (camera != null && !IsPointerBlockedByUi() && IsMouseInsideStudioViewport())
                {
                    // Resetting the frame stamp, together with the zeroed spawn throttle above,
                    // lets the re-arm attempt run in this frame.
                    _lastBuildPlacementFrame = -1;
                    TryStartActiveBuildMoveAtMouse(camera);
                    if (_activeBuildMovePending)
                    {
                        return;
                    }
                }

                // No preview could start, so HandleBuildPlacementInput swallows input until the
                // left button is released.
                _buildAwaitMouseReleaseAfterCommit = true;
                return;
            }

            // Reached when build mode was already off or has no prefab name; all build state is
            // reset.
            _buildPlacementActive = false;
            _activeBuildPlacementIsVegetation = false;
            _buildAwaitMouseReleaseAfterCommit = false;
            _buildSuppressConfirmUntilMouseUp = false;
            _activeBuildPrefabName = string.Empty;
            _activeBuildDisplayName = string.Empty;
        }

        /// <summary>
        /// Clears the pending state first, then removes the preview's glow, drops its exit
        /// registration and deletes it. clearSelection clears the selection only if the preview is
        /// selected; clearBuildSelection also ends build mode.
        /// </summary>
        private void CancelActiveBuildMoveObject(bool clearSelection, bool clearBuildSelection)
        {
            GameObject go = _activeBuildMoveObject;
            _activeBuildMoveObject = null;
            _activeBuildMovePending = false;
            _activeBuildPlacementBottomAnchor = false;
            _buildAwaitMouseReleaseAfterCommit = false;
            _buildSuppressConfirmUntilMouseUp = false;

            if (clearBuildSelection)
            {
                _buildPlacementActive = false;
                _activeBuildPlacementIsVegetation = false;
                _activeBuildPrefabName = string.Empty;
                _activeBuildDisplayName = string.Empty;
            }

            if (go != null)
            {
                // Glow removal errors are swallowed, so the deletion below still proceeds.
                try { SelectionGlow.Remove(go); } catch { }
                if (clearSelection && IsSelectedObject(go))
                {
                    ClearSelection();
                }

                ForgetEditorPlacedObjectForExit(go);
                TryHardDeleteNoDrop(go);
            }
        }

        /// <summary>
        /// Prefers the last committed rotation for this prefab; otherwise faces the camera's
        /// horizontal direction, snapped to VanillaBuildRotationStepDegrees around zero.
        /// </summary>
        private Quaternion GetBuildPlacementRotation(Camera camera, MovePlacementCandidate candidate)
        {
            string memoryKey = GetBuildRotationMemoryKey(_activeBuildPrefabName);
            Quaternion remembered;
            if (!string.IsNullOrEmpty(memoryKey) && _lastCommittedBuildRotations.TryGetValue(memoryKey, out remembered))
            {
                // Reuse the last committed rotation for this prefab in this editor session.
                LogClick("Build: letzte Drehung für '" + memoryKey + "' übernommen.");
                return remembered;
            }

            // Default direction follows the camera's horizontal facing,
            // quantized to the vanilla build rotation step.
            if (camera == null)
            {
                camera = EditorHost.ActiveCamera != null ? EditorHost.ActiveCamera : Camera.main;
            }

            Vector3 forward = camera != null && camera.transform != null
                ? camera.transform.forward
                : Vector3.forward;
            // Flattening drops the pitch. When the camera looks nearly straight up or down, the
            // flattened vector is near zero, so the camera's yaw angle is used instead.
            forward.y = 0.0f;
            if (forward.sqrMagnitude < 0.0001f)
            {
                forward = camera != null && camera.transform != null
                    ? Quaternion.Euler(0.0f, camera.transform.eulerAngles.y, 0.0f) * Vector3.forward
                    : Vector3.forward;
            }

            float yaw = Quaternion.LookRotation(forward.normalized, Vector3.up).eulerAngles.y;
            yaw = QuantizeYawRelative(yaw, 0.0f, VanillaBuildRotationStepDegrees);

            return Quaternion.Euler(0.0f, yaw, 0.0f);
        }

        /// <summary>
        /// Keeps only the yaw, snapped to the build step, and sets pitch and roll to zero.
        /// </summary>
        private static Quaternion QuantizeBuildRotation(Quaternion rotation)
        {
            Vector3 euler = rotation.eulerAngles;
            euler.y = QuantizeYawRelative(euler.y, 0.0f, VanillaBuildRotationStepDegrees);
            euler.x = 0.0f;
            euler.z = 0.0f;
            return Quaternion.Euler(euler);
        }

        private void RememberLastCommittedBuildRotation(GameObject go)
        {
            if (go == null || go.transform == null)
            {
                return;
            }

            // The active prefab name is the key; the object's own name is used only when no prefab
            // name is set.
            string memoryKey = GetBuildRotationMemoryKey(_activeBuildPrefabName);
            if (string.IsNullOrEmpty(memoryKey))
            {
                memoryKey = GetBuildRotationMemoryKey(go.name);
            }

            if (string.IsNullOrEmpty(memoryKey))
            {
                return;
            }

            // Store the final committed rotation by placed piece/prefab name.
            _lastCommittedBuildRotations[memoryKey] = go.transform.rotation;
        }

        /// <summary>
        /// Keys are the trimmed result of CleanCloneName. Empty input gives an empty key, which
        /// callers treat as no memory.
        /// </summary>
        private static string GetBuildRotationMemoryKey(string prefabName)
        {
            if (!string.IsNullOrEmpty(prefabName))
            {
                return CleanCloneName(prefabName).Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Saves the pending preview's current source snap choice before its move ends, and only
        /// when snap offsets exist.
        /// </summary>
        private void RememberLastBuildSourceSnapBeforeEnd(Camera camera)
        {
            if (!_activeBuildMovePending || _directMoveSourceSnapOffsets.Count == 0)
            {
                return;
            }

            int idx = _directMoveSourceSnapIndex;
            _lastBuildSourceSnapIndex = idx;
            _lastBuildSourceSnapPrefabName = _activeBuildPrefabName ?? string.Empty;
            _hasLastBuildSourceSnapOffset = true;
            // An out-of-range index, including the -1 set when the move begins, stores a zero
            // offset while still marking an offset as present.
            _lastBuildSourceSnapOffset = idx >= 0 && idx < _directMoveSourceSnapOffsets.Count
                ? _directMoveSourceSnapOffsets[idx]
                : Vector3.zero;
        }
    }
}
