/*
 * Selects a whole assembly of connected building pieces from one clicked piece. It also arms and
 * disarms the build placement prefab, and it declares the shared hover, drag-select, gizmo,
 * direct-move, blueprint-capture and extrude state that the rest of the module uses. Assembly
 * selection first records every selectable piece's snap points in a spatial hash grid and links
 * two pieces whenever their snap points lie within 0.18 of each other. It then adds links for
 * colliders that touch or nearly touch, and runs a breadth-first search from the seed. The
 * connected set found this way is either added to the selection or, on an additive click where
 * every member is already selected, removed from it.
 */
using BepInEx.Configuration;
using HarmonyLib;
using BepInEx;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using ValheimAxiom.Core;
using ValheimAxiom.Studio.Selection;
using Object = UnityEngine.Object;

namespace ValheimAxiom.Studio.Selection
{
    public sealed partial class StudioSelectionHover : EditorModule
    {
        /// <summary>
        /// Serves as both the largest snap-point distance that still counts as a connection and the
        /// grid cell size. Because the two are equal, any matching point always lies in the same
        /// cell or one of the 26 neighbouring cells.
        /// </summary>
        private const float ConnectedSnapPointTolerance = 0.18f;
        /// <summary>
        /// Static, so the flag is shared by every instance. In the code shown it changes only
        /// through SetConnectedSnapSelectionEnabled.
        /// </summary>
        private static bool _connectedSnapSelectionEnabled;

        public static bool ConnectedSnapSelectionEnabled => _connectedSnapSelectionEnabled;
        public static void SetConnectedSnapSelectionEnabled(bool enabled)
        {
            _connectedSnapSelectionEnabled = enabled;
        }
        /// <summary>
        /// Padding used for the overlap query box and the largest surface gap that
        /// AreCollidersTouching still treats as contact.
        /// </summary>
        private const float ConnectedCollisionTolerance = 0.06f;
        /// <summary>
        /// Builds an undirected graph keyed by instance ID, where targets maps ID to target and
        /// connections maps ID to its neighbour set. Every target in targets gets an entry in
        /// connections, so later lookups only fail for IDs outside the scan. The method returns
        /// before touching the selection if the seed is invalid or not selectable.
        /// </summary>
        private void SelectConnectedSnapAssembly(HoverTarget seed, bool additiveClick)
        {
            if (!seed.IsValid || seed.GameObject == null || !IsSelectableTarget(seed))
            {
                return;
            }

            var targets = new Dictionary<int, HoverTarget>(128);
            var connections = new Dictionary<int, HashSet<int>>(128);
            var snapCells = new Dictionary<Vector3Int, List<ConnectedSnapPoint>>(256);
            // Compares squared distances so no square root is needed per pair: 0.18 squared is
            // 0.0324.
            float snapToleranceSqr = ConnectedSnapPointTolerance * ConnectedSnapPointTolerance;
            float cellSize = ConnectedSnapPointTolerance;
            int seedId = seed.GameObject.GetInstanceID();
            // The seed is registered before the scan, so it takes part in the search even if
            // FindObjectsByType does not return it as a Piece. If it is found later, ContainsKey
            // keeps this entry instead of replacing it.
            targets[seedId] = seed;
            connections[seedId] = new HashSet<int>();

            var scanned = new HashSet<int>();
            Piece[] pieces = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None);
            if (pieces != null)
            {
                for (int pieceIndex = 0; pieceIndex < pieces.Length; pieceIndex++)
                {
                    Piece piece = pieces[pieceIndex];
                    if (piece == null)
                    {
                        continue;
                    }

                    HoverTarget target = ResolveTargetFromTransform(piece.transform);
                    if (!target.IsValid || target.GameObject == null || !IsSelectableTarget(target))
                    {
                        continue;
                    }

                    int id = target.GameObject.GetInstanceID();
                    // Several Piece components can resolve to the same target object, so each
                    // target's snap points are collected only once.
                    if (!scanned.Add(id))
                    {
                        continue;
                    }

                    if (!targets.ContainsKey(id))
                    {
                        targets[id] = target;
                        connections[id] = new HashSet<int>();
                    }

                    HashSet<int> ownConnections = connections[id];
                    var points = new List<Vector3>(16);
                    CollectPieceSnapPoints(target.GameObject, points);
                    for (int i = 0; i < points.Count; i++)
                    {
                        Vector3 point = points[i];
                        Vector3Int center = GetConnectedSnapCell(point, cellSize);
                        // Checks the 3x3x3 block of cells around the point. Example: x = 0.35
                        // falls in cell floor(0.35/0.18) = 1, and x = 0.5 falls in cell
                        // floor(2.78) = 2. The points are 0.15 apart, which is within tolerance,
                        // and they sit in adjacent cells, so the neighbour search finds them.
                        for (int x = -1; x <= 1; x++)
                        for (int y = -1; y <= 1; y++)
                        for (int z = -1; z <= 1; z++)
                        {
                            Vector3Int neighbor = new Vector3Int(center.x + x, center.y + y, center.z + z);
                            if (!snapCells.TryGetValue(neighbor, out List<ConnectedSnapPoint> others))
                            {
                                continue;
                            }

                            for (int otherIndex = 0; otherIndex < others.Count; otherIndex++)
                            {
                                ConnectedSnapPoint other = others[otherIndex];
                                // Buckets still hold this piece's own earlier points, so the ID
                                // check keeps a piece from linking to itself. Points farther apart
                                // than the tolerance are skipped even when they share a cell.
                                if (other.ObjectId == id || (point - other.Position).sqrMagnitude > snapToleranceSqr)
                                {
                                    continue;
                                }

                                ownConnections.Add(other.ObjectId);
                                // Adds the reverse link so the graph stays symmetric. Each pair of
                                // points is compared only once, when the later of the two is
                                // processed, so this is the only place the earlier piece learns
                                // about the link.
                                if (connections.TryGetValue(other.ObjectId, out HashSet<int> otherConnections))
                                {
                                    otherConnections.Add(id);
                                }
                            }
                        }

                        // The point goes into its bucket only after the neighbour search. This way
                        // it is never compared with itself, and only pieces scanned later will
                        // test against it.
                        if (!snapCells.TryGetValue(center, out List<ConnectedSnapPoint> bucket))
                        {
                            bucket = new List<ConnectedSnapPoint>(4);
                            snapCells[center] = bucket;
                        }

                        bucket.Add(new ConnectedSnapPoint { ObjectId = id, Position = point });
                    }
                }
            }

            // Collision links are added after every snap link exists. This lets the ownConnections
            // check in that method skip pairs that are already linked.
            AddCollisionConnections(targets, connections);

            // Breadth-first search from the seed. component doubles as the visited set, and
            // HashSet.Add returns false for IDs already reached, so each piece is queued at most
            // once. The result always contains at least the seed.
            var component = new HashSet<int>();
            var queue = new Queue<int>();
            component.Add(seedId);
            queue.Enqueue(seedId);
            while (queue.Count > 0)
            {
                int current = queue.Dequeue();
                if (!connections.TryGetValue(current, out HashSet<int> links))
                {
                    continue;
                }

                foreach (int link in links)
                {
                    if (component.Add(link))
                    {
                        queue.Enqueue(link);
                    }
                }
            }

            // An additive click starts out as a possible toggle-off. The loop below clears the
            // flag as soon as any member of the assembly is missing from the current selection.
            bool fullAssemblyAlreadySelected = additiveClick;
            if (fullAssemblyAlreadySelected)
            {
                foreach (int id in component)
                {
                    if (!targets.TryGetValue(id, out HoverTarget target) || IndexOfSelection(target) < 0)
                    {
                        fullAssemblyAlreadySelected = false;
                        break;
                    }
                }
            }

            if (fullAssemblyAlreadySelected)
            {
                // Iterates backwards because RemoveSelectionAt shifts the later entries down.
                // Removes only selected objects that belong to this assembly.
                for (int i = _selectedTargets.Count - 1; i >= 0; i--)
                {
                    GameObject gameObject = _selectedTargets[i].GameObject;
                    if (gameObject != null && component.Contains(gameObject.GetInstanceID()))
                    {
                        RemoveSelectionAt(i);
                    }
                }

                // The focus anchor is dropped only when it belongs to the assembly just
                // deselected. An anchor set by another selection is kept.
                if (_blueprintCaptureStudioSelectionFocusAnchor != null && component.Contains(_blueprintCaptureStudioSelectionFocusAnchor.GetInstanceID()))
                {
                    _blueprintCaptureStudioSelectionFocusAnchor = null;
                }

                LogClick("Snap-Verbund: " + component.Count + " verbundene Bauteile entfernt.");
                RefreshSelection();
                return;
            }

            // A plain click replaces the selection, while an additive click that did not toggle
            // off keeps what was selected and extends it.
            if (!additiveClick)
            {
                ClearSelection();
            }

            // Instance IDs already selected are collected so that existing.Add filters out
            // duplicates before AddSelection is called.
            var existing = new HashSet<int>();
            for (int i = 0; i < _selectedTargets.Count; i++)
            {
                GameObject gameObject = _selectedTargets[i].GameObject;
                if (gameObject != null)
                {
                    existing.Add(gameObject.GetInstanceID());
                }
            }

            int added = 0;
            foreach (int id in component)
            {
                if (!targets.TryGetValue(id, out HoverTarget target) || !existing.Add(id))
                {
                    continue;
                }

                // added counts only the calls that actually grew _selectedTargets, so the log can
                // report the newly marked count separately from the assembly size.
                int beforeCount = _selectedTargets.Count;
                AddSelection(target, false);
                if (_selectedTargets.Count > beforeCount)
                {
                    added++;
                }
            }

            // The clicked seed becomes the focus anchor, even when every piece of its assembly was
            // already selected.
            _blueprintCaptureStudioSelectionFocusAnchor = seed.GameObject;
            LogClick("Snap-Verbund: " + component.Count + " verbundene Bauteile gefunden, " + added + " markiert.");
            RefreshSelection();
        }

        /// <summary>
        /// Links targets whose colliders overlap or nearly touch. Only targets already in the
        /// dictionary can be linked; nothing new is discovered here. With fewer than two targets
        /// there is nothing to pair, so the method returns at once.
        /// </summary>
        private static void AddCollisionConnections(Dictionary<int, HoverTarget> targets, Dictionary<int, HashSet<int>> connections)
        {
            if (targets == null || targets.Count < 2)
            {
                return;
            }

            // The results buffer is shared across all colliders and keeps any size it grows to
            // during this call.
            Collider[] results = new Collider[128];
            Vector3 tolerance = Vector3.one * ConnectedCollisionTolerance;
            foreach (KeyValuePair<int, HoverTarget> pair in targets)
            {
                int selectedId = pair.Key;
                HoverTarget selectedTarget = pair.Value;
                if (!selectedTarget.IsValid || selectedTarget.GameObject == null)
                {
                    continue;
                }

                Collider[] colliders = selectedTarget.GameObject.GetComponentsInChildren<Collider>(true);
                for (int colliderIndex = 0; colliderIndex < colliders.Length; colliderIndex++)
                {
                    Collider collider = colliders[colliderIndex];
                    if (!IsUsableConnectionCollider(collider))
                    {
                        continue;
                    }

                    Bounds bounds = collider.bounds;
                    // Colliders whose bounds are practically zero-sized are skipped. Their world
                    // bounds cannot overlap anything meaningfully.
                    if (bounds.extents.sqrMagnitude <= 0.000001f)
                    {
                        continue;
                    }

                    // The query box is the collider's axis-aligned world bounds, widened by 0.06
                    // on each side and not rotated, so it can report colliders that are not
                    // actually touching. AreCollidersTouching filters those out later.
                    Vector3 halfExtents = bounds.extents + tolerance;
                    int count = Physics.OverlapBoxNonAlloc(bounds.center, halfExtents, results, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
                    // A completely full buffer may mean results were cut off, so the query is
                    // repeated with a buffer twice as large: 128, 256, 512, 1024, then 2048. The
                    // loop stops at 2048 even if that buffer fills too.
                    while (count == results.Length && results.Length < 2048)
                    {
                        results = new Collider[results.Length * 2];
                        count = Physics.OverlapBoxNonAlloc(bounds.center, halfExtents, results, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
                    }

                    for (int resultIndex = 0; resultIndex < count; resultIndex++)
                    {
                        Collider otherCollider = results[resultIndex];
                        if (!IsUsableConnectionCollider(otherCollider))
                        {
                            continue;
                        }

                        HoverTarget otherTarget = ResolveTargetFromCollider(otherCollider);
                        if (!otherTarget.IsValid || otherTarget.GameObject == null || !IsSelectableTarget(otherTarget))
                        {
                            continue;
                        }

                        int otherId = otherTarget.GameObject.GetInstanceID();
                        // Each unordered pair is tested only from the side with the lower instance
                        // ID, which halves the number of touch tests.
                        if (otherId == selectedId || otherId < selectedId || !targets.ContainsKey(otherId))
                        {
                            continue;
                        }

                        // Pairs already linked by a snap point or an earlier collider skip the
                        // comparatively expensive touch test.
                        if (!connections.TryGetValue(selectedId, out HashSet<int> ownConnections) ||
                            ownConnections.Contains(otherId) ||
                            !AreCollidersTouching(collider, otherCollider, ConnectedCollisionTolerance))
                        {
                            continue;
                        }

                        ownConnections.Add(otherId);
                        if (connections.TryGetValue(otherId, out HashSet<int> otherConnections))
                        {
                            otherConnections.Add(selectedId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Disabled, inactive and trigger colliders never create connections, on either side of a
        /// pair.
        /// </summary>
        private static bool IsUsableConnectionCollider(Collider collider)
        {
            return collider != null && collider.enabled && collider.gameObject.activeInHierarchy && !collider.isTrigger;
        }

        /// <summary>
        /// Collider.ClosestPoint in Unity works only for box, sphere, capsule and convex mesh
        /// colliders. Other colliders, such as non-convex meshes, can count as touching only
        /// through actual penetration.
        /// </summary>
        private static bool SupportsConnectedClosestPoint(Collider collider)
        {
            return collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider || (collider is MeshCollider meshCollider && meshCollider.convex);
        }

        /// <summary>
        /// Combines three tests, cheapest first. It rejects the pair if the bounds are apart,
        /// accepts it if the colliders penetrate, and otherwise accepts it only if the estimated
        /// gap between the surfaces is at most tolerance.
        /// </summary>
        private static bool AreCollidersTouching(Collider a, Collider b, float tolerance)
        {
            if (!IsUsableConnectionCollider(a) || !IsUsableConnectionCollider(b))
            {
                return false;
            }

            Bounds aBounds = a.bounds;
            Bounds bBounds = b.bounds;
            // Bounds.Expand adds its amount to the full size, so tolerance * 2 widens each side by
            // tolerance. With 0.06, a box 1 unit wide becomes 1.12 wide.
            aBounds.Expand(tolerance * 2f);
            if (!aBounds.Intersects(bBounds))
            {
                return false;
            }

            // Uses each collider's own transform pose. A true result means the shapes overlap, so
            // no gap estimate is needed.
            if (Physics.ComputePenetration(a, a.transform.position, a.transform.rotation, b, b.transform.position, b.transform.rotation, out Vector3 _, out float _))
            {
                return true;
            }

            if (!SupportsConnectedClosestPoint(a) || !SupportsConnectedClosestPoint(b))
            {
                return false;
            }

            float toleranceSqr = tolerance * tolerance;
            // Estimates the gap with one alternating projection: the point on a nearest to b's
            // centre, then the point on b nearest to that. Two boxes 0.04 apart give a gap of
            // 0.04, which is within 0.06, so they count as touching. A gap of 0.1 does not.
            Vector3 aNear = a.ClosestPoint(bBounds.center);
            Vector3 bNear = b.ClosestPoint(aNear);
            if ((aNear - bNear).sqrMagnitude <= toleranceSqr)
            {
                return true;
            }

            // Repeats the estimate starting from b's side, because a single projection from one
            // centre can miss close contact near the other collider's edges.
            Vector3 bNearToA = b.ClosestPoint(aBounds.center);
            Vector3 aNearToB = a.ClosestPoint(bNearToA);
            return (bNearToA - aNearToB).sqrMagnitude <= toleranceSqr;
        }

        /// <summary>
        /// Uses floor instead of truncation, so negative coordinates get their own cells. For
        /// example, -0.01 maps to cell -1, not 0. Truncation would make cell 0 twice as wide as the
        /// others and break the neighbour-cell guarantee.
        /// </summary>
        private static Vector3Int GetConnectedSnapCell(Vector3 position, float cellSize)
        {
            return new Vector3Int(
                Mathf.FloorToInt(position.x / cellSize),
                Mathf.FloorToInt(position.y / cellSize),
                Mathf.FloorToInt(position.z / cellSize));
        }

        /// <summary>
        /// The static accessors below return false when no instance exists, instead of failing.
        /// </summary>
        public static StudioSelectionHover Instance { get; private set; }
        public static bool BuildPlacementActive => _buildPlacementActive;

        public static bool ActiveBuildMovePending => Instance != null && Instance._activeBuildMovePending;
        public static bool IsDirectMoveActive => Instance != null && Instance._directMoveDragging;
        /// <summary>
        /// True whenever something is selected, a direct move is dragging, a build move is pending,
        /// or build placement is armed.
        /// </summary>
        public static bool IsSnapPointPickerContext => Instance != null && (Instance._selectedTargets.Count > 0 || Instance._directMoveDragging || Instance._activeBuildMovePending || BuildPlacementActive);
        public bool IsHeldPastePreviewActive()
        {
            return _directMoveDragging && _activeDirectMoveFromPaste;
        }
        /// <summary>
        /// Counts a held paste preview as unconfirmed only while it is still being dragged.
        /// </summary>
        public bool HasUnconfirmedPlacement => _buildPlacementActive || _activeBuildMovePending || (_directMoveDragging && _activeDirectMoveFromPaste);

        public static string ActiveBuildPrefabName => _activeBuildPrefabName;
        public static string ActiveBuildDisplayName => _activeBuildDisplayName;

        /// <summary>
        /// Null or empty names return false without a lookup.
        /// </summary>
        public static bool IsBuildPlacementPrefabAvailable(string prefabName)
        {
            return !string.IsNullOrEmpty(prefabName) && ResolvePrefabByName(prefabName) != null;
        }

        public static void SetBuildPlacementPrefab(string prefabName, string displayName)
        {
            SetBuildPlacementPrefab(prefabName, displayName, false);
        }

        /// <summary>
        /// Static, so it can arm placement before an instance exists. Any running direct move and
        /// pending build move on the instance is ended first. An empty or null prefab name leaves
        /// placement disarmed.
        /// </summary>
        public static void SetBuildPlacementPrefab(string prefabName, string displayName, bool vegetation)
        {
            if (Instance != null)
            {
                if (Instance._directMoveDragging)
                {
                    Instance.EndDirectMove(false);
                }

                Instance.CancelActiveBuildMoveObject(true, false);
            }

            string normalizedPrefab = string.IsNullOrEmpty(prefabName) ? string.Empty : prefabName.Trim();
            if (vegetation && normalizedPrefab.Length > 0)
            {
                // For vegetation, the search-cache entry may be evicted so that the name is
                // resolved again, and the prefab name is replaced by the cleaned name of the
                // resolved object.
                string asset = CleanCloneName(normalizedPrefab).Trim();
                if (ShouldPreferVegetationAlias(asset))
                {
                    _prefabSearchCache.Remove(asset);
                }

                GameObject resolvedVegetation = ResolvePrefabByName(normalizedPrefab);
                // An unresolvable vegetation name disarms placement and returns early. Remembered
                // rotations and snap offsets are left untouched in that case.
                if (resolvedVegetation == null)
                {
                    LogClick("Vegetation: '" + (string.IsNullOrEmpty(displayName) ? normalizedPrefab : displayName) + "' is not a placeable world object.");
                    _buildPlacementActive = false;
                    _activeBuildPlacementIsVegetation = false;
                    _activeBuildPrefabName = string.Empty;
                    _activeBuildDisplayName = string.Empty;
                    return;
                }

                normalizedPrefab = CleanCloneName(resolvedVegetation.name);
            }

            // Forgets any remembered committed rotation for this prefab, so each new arming starts
            // from a fresh rotation.
            string rotationMemoryKey = GetBuildRotationMemoryKey(normalizedPrefab);
            if (!string.IsNullOrEmpty(rotationMemoryKey))
            {
                _lastCommittedBuildRotations.Remove(rotationMemoryKey);
            }

            // Resets the remembered source snap offset and index, and records which prefab that
            // memory now belongs to.
            if (Instance != null)
            {
                Instance._hasLastBuildSourceSnapOffset = false;
                Instance._lastBuildSourceSnapOffset = Vector3.zero;
                Instance._lastBuildSourceSnapIndex = -1;
                Instance._lastBuildSourceSnapPrefabName = normalizedPrefab;
            }
            _activeBuildPrefabName = normalizedPrefab;
            // The display name falls back to the prefab name when empty, and is trimmed otherwise.
            _activeBuildDisplayName = string.IsNullOrEmpty(displayName) ? _activeBuildPrefabName : displayName.Trim();
            _buildPlacementActive = !string.IsNullOrEmpty(_activeBuildPrefabName);
            _activeBuildPlacementIsVegetation = _buildPlacementActive && vegetation;
            if (_buildPlacementActive && Instance != null)
            {
                // Clears the wait-for-mouse-release flags so that the newly armed prefab can be
                // placed without first releasing a button held from the last commit.
                Instance._buildAwaitMouseReleaseAfterCommit = false;
                Instance._buildSuppressConfirmUntilMouseUp = false;
                if (!string.Equals(CleanCloneName(Instance._lastBuildSourceSnapPrefabName), CleanCloneName(_activeBuildPrefabName), StringComparison.OrdinalIgnoreCase))
                {
                    Instance._hasLastBuildSourceSnapOffset = false;
                    Instance._lastBuildSourceSnapIndex = -1;
                }
            }
            if (_buildPlacementActive)
            {
                string placementKind = vegetation ? "Vegetation" : "Build";
                LogClick(placementKind + ": selected prefab '" + _activeBuildDisplayName + "' (" + _activeBuildPrefabName + "). Instant G-Move placement armed.");
            }
        }
        /// <summary>
        /// Cancels any pending build move and then resets every armed-placement field, including
        /// the mouse-release flags on the instance, so that a later arming starts clean.
        /// </summary>
        public static void ClearBuildPlacementPrefab()
        {
            if (Instance != null)
            {
                Instance.CancelActiveBuildMoveObject(true, false);
            }

            _buildPlacementActive = false;
            _activeBuildPlacementIsVegetation = false;
            if (Instance != null)
            {
                Instance._buildAwaitMouseReleaseAfterCommit = false;
                Instance._buildSuppressConfirmUntilMouseUp = false;
            }
            _activeBuildPrefabName = string.Empty;
            _activeBuildDisplayName = string.Empty;
        }

        private float _keepHoverUntil;
        private HoverTarget _hoveredTarget;
        private Piece _hoveredPiece;
        private GameObject _hoveredObject;
        private HoverTarget _selectedTarget;
        private GameObject _selectedObject;
        private bool _leftMouseSelectionDown;
        private bool _dragSelecting;
        private bool _dragSelectionThroughDepth;
        private bool _dragSelectionAdditive;
        private Vector3 _dragSelectionStartMouse;
        private Vector3 _dragSelectionCurrentMouse;
        public bool IsDragSelecting => _dragSelecting;
        public Vector2 DragSelectionStartScreen => new Vector2(_dragSelectionStartMouse.x, _dragSelectionStartMouse.y);
        public Vector2 DragSelectionCurrentScreen => new Vector2(_dragSelectionCurrentMouse.x, _dragSelectionCurrentMouse.y);
        private GameObject _activeBuildMoveObject;
        private bool _activeBuildMovePending;
        private bool _activeBuildPlacementBottomAnchor;
        private float _lastBuildNoSurfaceLogTime;
        private float _nextBuildSpawnAttemptTime;
        private bool _buildAwaitMouseReleaseAfterCommit;
        private bool _buildSuppressConfirmUntilMouseUp;
        /// <summary>
        /// Static, like the prefab names, so placement state is read through the static properties
        /// even when Instance is null.
        /// </summary>
        private static bool _buildPlacementActive;
        private static bool _activeBuildPlacementIsVegetation;
        /// <summary>
        /// Public bounds on the number of polygon selection points: at least 4 and at most 30.
        /// </summary>
        public const int PolygonSelectionPointMinimum = 4;
        public const int PolygonSelectionPointMaximum = 30;
        private GameObject _fourPointSelectionPreviewMarker;
        private GameObject _fourPointSelectionHoverObject;
        private HoverTarget _fourPointSelectionHighlightTarget;
        private int _fourPointSelectionHoverSnapIndex;
        private bool _fourPointSelectionSnapFreezeActive;
        private Material _fourPointSelectionPreviewMaterial;
        private Material _fourPointSelectionPlacedMaterial;
        private const string DeleteSystemVersion = "DeleteV7 true no-drop ZDO delete undo-respawn";
        private const int InitialMaxHits = 256;
        private const int MaxMaxHits = 1024;
        private const float SelectionRangeDefault = 50f;
        private const float MissGraceSeconds = 0.08f;
        private const float ScreenStickyPaddingPixels = 5f;
        private const float SupportPrepCacheSeconds = 8f;
        private const float ClickMemorySeconds = 0.30f;
        /// <summary>
        /// Together with the offset, index and prefab-name fields, this holds the remembered source
        /// snap point for build placement. All of them are reset whenever a new prefab is armed.
        /// </summary>
        private bool _hasLastBuildSourceSnapOffset;
        private bool _hasLastPasteSourceSnapOffset;
        private bool _hasLastPasteRotationDelta;
        private bool _hasActivePasteAppliedRotationDelta;
        private bool _pendingPasteSnapRestore;
        private bool _activeDirectMoveFromPaste;
        private bool _blueprintGhostRequested;
        private bool _blueprintGhostPending;
        private bool _blueprintGhostPlaced;
        private GameObject _blueprintGhostRoot;

        private bool _moveGizmoExplicitlyRequested;
        private bool _hasSelectionAxisAnchor;
        private HoverTarget _pendingSelectionAxisAnchorTarget;
        private bool _quickPickRepeatActive;
        private bool _quickPickSuppressConfirmUntilMouseUp;
        private bool _pasteSuppressConfirmUntilMouseUp;
        private bool _screenshotMode;
        private const float RendererFallbackCacheSeconds = 8f;
        private const float RendererFallbackPaddingPixels = 4f;
        private const float RendererFallbackMaxExtent = 28f;
        private const float SelectionHighlightRefreshSeconds = 0.12f;
        private const float DragSelectStartPixels = 8f;
        private const float DragPreviewRefreshSeconds = 0.12f;
        private const float DragSelectSampleStepPixels = 30f;
        private const int DragSelectMaxColumns = 28;
        private const int DragSelectMaxRows = 20;
        private const float DragPreviewSampleStepPixels = 64f;
        private const int DragPreviewMaxColumns = 12;
        private const int DragPreviewMaxRows = 8;
        private const float DragSelectDepthBandMeters = 4f;
        private const float DragSelectThroughBehindEpsilon = 0.04f;
        private const int DefaultUndoHistoryLimit = 10;
        private const int MaxUndoHistoryLimit = 100;
        private const string MoveGizmoRootName = "ValheimStudio_MoveGizmo";
        private const float MoveGizmoBaseScale = 1.0f;
        private const float MoveGizmoMinScale = 0.45f;
        private const float MoveGizmoMaxScale = 6.0f;
        private const float MoveUndoMinDistance = 0.001f;
        private const string RotationGizmoRootName = "ValheimStudio_RotationGizmo";
        private const float RotationGizmoBaseScale = 1.0f;
        private const float RotationGizmoMinScale = 0.55f;
        private const float RotationGizmoMaxScale = 7.0f;

        private float _nextDragPreviewTime;

        private bool _rendererFallbackCachePiecesOnly;

        private const float MoveSnapDistance = 0.95f;
        private const float DirectMoveAutoSnapPointDistance = 0.24f;
        private const float DirectMoveManualTargetSnapDistance = 4.0f;
        private const float DirectMoveSnapSurfaceLift = 0.018f;
        private const float ClipboardPasteSurfaceOffset = 0.035f;
        private const float DirectMoveStartDeadzonePixels = 2.0f;
        private const float BlueprintGhostGizmoSensitivity = 0.35f;
        private const float ClipboardPasteOverlapNudge = 0.30f;
        private const float DirectMoveSupportRayExtra = 3.0f;
        private const int PreviewTextureSize = 128;
        private const int PreviewLayer = 30;
        private const float RotationDragMinDegrees = 0.15f;
        private const float MoveGizmoSurfaceOffset = 0.46f;
        private const float MoveGizmoSizeOffsetFactor = 0.1f;
        private const float VanillaBuildRotationStepDegrees = 22.5f;
        private const float RotationStepMinDegrees = 1f;
        private const float RotationStepMaxDegrees = 360f;

        /// <summary>
        /// Static fields that hold scene lighting and fog values.
        /// </summary>
        private static Color _editorTimeOriginalAmbientLight;
        private static Color _editorTimeOriginalAmbientEquatorColor;
        private static Color _editorTimeOriginalAmbientSkyColor;
        private static Color _editorTimeOriginalAmbientGroundColor;
        private static Light _editorTimeOriginalSun;
        private static Quaternion _editorTimeOriginalSunRotation;
        private static Color _editorTimeOriginalSunColor;
        private static float _editorTimeOriginalSunIntensity;
        private static bool _editorWeatherOriginalFog;
        private static Color _editorWeatherOriginalFogColor;
        private static FogMode _editorWeatherOriginalFogMode;
        private static float _editorWeatherOriginalFogDensity;

        private GameObject _moveGizmoRoot;
        private MoveAxis _activeMoveAxis;
        private bool _moveDragging;
        private Plane _moveDragPlane;
        private Vector3 _moveDragStartWorldPoint;
        private Vector3 _moveDragStartCenter;
        private Bounds _moveDragStartSelectionBounds;
        private bool _moveDragHasStartBounds;
        private GameObject _rotationGizmoRoot;
        private bool _rotationMode;
        private bool _rotationDragging;
        private bool _rotationSnapPickerWasActive;
        private MoveAxis _activeRotationAxis;
        private Vector2 _rotationDragStartMouse;
        private Vector3 _rotationDragCenter;
        private Vector3 _rotationDragVisualCenter;
        private Vector3 _rotationDragAxis;
        private float _rotationDragLastDegrees;
        private bool _directMoveDragging;
        private Plane _directMovePlane;
        private Vector3 _directMoveStartWorldPoint;
        private Vector3 _directMoveStartCenter;
        private MoveAxis _directMoveAxis;
        private Bounds _directMoveStartSelectionBounds;
        private bool _directMoveHasStartBounds;
        private Vector3 _directMoveCurrentDelta;
        private Vector3 _directMoveBaseDelta;
        private int _directMoveSnapCycle;
        private int _directMoveLastSnapTargetId;
        private GameObject _directMovePinnedSnapTarget;
        private GameObject _directMovePinnedSnapHighlightTarget;
        private bool _directMoveHasPinnedCornerSnap;
        private Vector3 _directMovePinnedSourceSnapOffset;
        private Vector3 _directMovePinnedTargetSnap;
        private bool _directMoveCtrlPointSnapActive;
        private Vector3 _directMoveCtrlPointSnapTarget;

        private GameObject _directMoveTargetSnapObject;
        private GameObject _directMoveTargetSnapHighlightTarget;
        private int _directMoveTargetSnapIndex;
        private bool _directMoveTargetSnapFreezeActive;
        private bool _directMoveTargetSnapSuppressConfirmUntilMouseUp;
        private GameObject _directMoveSourceSnapBatchMarker;
        private GameObject _directMoveSourceSnapSelectedMarker;
        private Mesh _directMoveSourceSnapBatchMesh;
        private bool _directMoveSourceSnapPickerModeActive;
        private bool _directMoveSourceSnapFreezeActive;
        private Vector3 _directMoveSourceSnapFreezeDelta;
        private bool _directMoveSourceSnapSuppressConfirmUntilMouseUp;
        private float _directMoveAxisStartScalar;
        private bool _directMoveHasAxisScalar;
        private Vector3 _directMoveStartMousePosition;
        private bool _directMoveHasCursorMovement;
        private Vector3 _directMoveGrabOffset;
        private bool _directMoveHasGrabOffset;
        private bool _sourceSnapUiCacheFromSelection;
        private float _nextSelectionFullRefreshTime;
        private int _lastSelectionFullRefreshSignature;
        private const float SelectionFullRefreshInterval = 0.12f;
        private const int DragPreviewGlowMaxTargets = 512;
        private const int BulkSelectionVisualThreshold = 64;

        /// <summary>
        /// Cached reflection handles. Each group has a bool marking it resolved, so a lookup that
        /// returns null is not repeated.
        /// </summary>
        private static FieldInfo _piecePlaceableField;
        private static bool _piecePlaceableFieldResolved;
        private Vector3 _clipboardCenter;
        private Bounds _clipboardBounds;
        private bool _clipboardHasBounds;
        private float _pendingPasteSupportUntil;
        private float _nextPendingPasteSupportRefresh;
        private float _nextEditorHeldProtectionRefreshTime;
        private HoverTarget _lastValidTarget;
        private float _lastValidTargetTime;
        private float _rendererFallbackCacheTime;
        private bool _clickDiagnosticActive;
        private Player _cachedPlayer;
        private static FieldInfo _localPlayerField;
        private static FieldInfo _hoveringPieceField;
        private static FieldInfo _hoveringField;
        private static FieldInfo _hoveringObjectField;
        private static bool _vanillaMembersCached;
        private static MethodInfo _pieceFindClosestSnappointMethod;
        private static bool _pieceSnapMembersCached;
        private static MethodInfo _zNetSceneSpawnMethod;
        private static MethodInfo _instantiatePrefabSpawnMethod;
        private static bool _spawnMembersCached;

        private static MethodInfo _resetHighlightMethod;
        private static MethodInfo _updateSupportMethod;
        private static MethodInfo _getSupportColorValueMethod;

        private static bool _blueprintCaptureStudioActive;
        /// <summary>
        /// The capture studio's scene objects, lights and saved camera values are static, so they
        /// are shared by every instance of the module.
        /// </summary>
        private static GameObject _blueprintCaptureStudioRoot;
        private static GameObject _blueprintCaptureStudioRoomRoot;
        private static GameObject _blueprintCaptureStudioObjectRoot;
        private static Light _blueprintCaptureStudioKeyLight;
        private static Light _blueprintCaptureStudioFillLight;
        private static Material _blueprintCaptureStudioRoomMaterial;
        private static Vector3 _blueprintCaptureStudioCameraSavedPosition;
        private static Quaternion _blueprintCaptureStudioCameraSavedRotation;
        private static float _blueprintCaptureStudioCameraSavedFov;
        private static CameraClearFlags _blueprintCaptureStudioCameraSavedClearFlags;
        private static Color _blueprintCaptureStudioCameraSavedBackground;
        private static int _blueprintCaptureStudioCameraSavedCullingMask;
        private static bool _blueprintCaptureStudioCameraSaved;
        private static Vector3 _blueprintCaptureStudioFocusPoint;
        private static Camera _blueprintCaptureStudioCamera;
        private static BlueprintCaptureStudioCameraStabilizer _blueprintCaptureStudioCameraStabilizer;
        private static byte[] _nextBlueprintThumbnailOverridePng;
        private static Vector3 _blueprintCaptureStudioSourceOrigin;
        private static bool _blueprintCaptureStudioSourceOriginValid;
        /// <summary>
        /// Set to the seed of the last connected-assembly selection and cleared when that assembly
        /// is deselected.
        /// </summary>
        private static GameObject _blueprintCaptureStudioSelectionFocusAnchor;
        private const float BlueprintCaptureStudioPreviewNeighborhoodRadius = 80f;
        private const float BlueprintCaptureStudioMaxPreviewRendererExtent = 24f;
        private static int _blueprintCaptureStudioWorldBakedRendererCount;
        private const int BlueprintCaptureStudioLayer = 30;
        private static GUIStyle _centeredLabelStyle;

        private static Transform _editorStagingInstantiateParent;

        private const int ExtrudeDirectionCount = 6;
        /// <summary>
        /// The extrude tool uses six directions and allows counts up to 50.
        /// </summary>
        private const int ExtrudeCountMaximum = 50;
        private const float ExtrudeMinimumStep = 0.02f;
        private const float ExtrudeMaxRendererAxisSize = 16f;
        private const float ExtrudeMaxFootprintAxis = 16f;
        private const string ExtrudeGizmoRootName = "ValheimStudio_ExtrudeGizmo";
        private static bool _extrudeToolActive;
        private bool _extrudePreviewDirty;
        private float _extrudePreviewRefreshTime;
        private GameObject _extrudeGizmoRoot;
        private bool _extrudeAxisReferenceReady;

        /// <summary>
        /// Public static flags, so other code can read and set the brush mode directly.
        /// </summary>
        public static bool VegetationBrushEnabled;
        public static bool VegetationBrushDeleteMode;
        private LineRenderer _vegetationBrushRing;

    }
}
