/*
 * Edits the game's terrain around world points by driving its terrain compiler and heightmap
 * components, largely through reflection, and records the edits for undo and redo. Each public
 * brush call clamps its inputs, samples the ground height, then gathers every heightmap within the
 * radius and its locally owned compiler into shared scratch lists. Each compiler is snapshotted
 * before its first change in a stroke, then modified, saved and sent over the network, and
 * afterwards the heightmaps are rebuilt and grass is reset. A stroke is framed by
 * BeginTerrainUndoStroke and EndTerrainUndoStroke, which pair each first snapshot with a fresh one
 * and push only changed pairs; undo and redo write a batch's saved field values back. Reflection
 * handles are resolved once, lazily, by EnsureInitialized.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using UnityEngine;
using ValheimAxiom.Studio.Selection;
using ValheimAxiom.UI.Studio;

namespace ValheimAxiom.Studio.Terrain
{
    /// <summary>
    /// All state is static and shared. The affected lists are refilled by every brush call, so a
    /// brush call started while another is still looping over them would clear them mid-loop.
    /// </summary>
    internal static class ValheimTerrainBridge
    {
        /// <summary>
        /// Set at the start of the first EnsureInitialized call, before any lookup runs, so a
        /// lookup that fails is not retried.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// Reflection handles filled by EnsureInitialized. Each stays null when its member is not
        /// found, and the ones invoked here are checked for null before use.
        /// </summary>
        private static MethodInfo _findHeightmapMethod;
        private static MethodInfo _heightmapGetHeightMethod;
        private static MethodInfo _heightmapPokeMethod;
        private static MethodInfo _heightmapGenerateMethod;
        private static FieldInfo _heightmapScaleField;
        private static MethodInfo _terrainCompFindMethod;
        private static MethodInfo _terrainCompLevelMethod;
        private static MethodInfo _terrainCompRaiseMethod;
        private static MethodInfo _terrainCompSmoothMethod;
        private static MethodInfo _terrainCompSaveMethod;
        private static MethodInfo _terrainModifierApplyMethod;
        /// <summary>
        /// Names of the TerrainComp fields snapshotted for undo. A name that doesn't resolve is
        /// skipped during capture. m_operations is captured and restored, but it is ignored when
        /// deciding whether a stroke changed anything.
        /// </summary>
        private static readonly string[] TerrainHistoryFields =
        {
            "m_modifiedHeight",
            "m_levelDelta",
            "m_smoothDelta",
            "m_modifiedPaint",
            "m_paintMask",
            "m_operations"
        };
        /// <summary>
        /// First snapshot of each compiler touched during the current stroke, keyed by Unity
        /// instance ID. Repeated edits of the same compiler within one stroke therefore keep the
        /// state from before the first edit.
        /// </summary>
        private static readonly Dictionary<int, TerrainCompilerState> ActiveStrokeBefore =
            new Dictionary<int, TerrainCompilerState>();
        /// <summary>
        /// Undo history with the newest batch on top; EndTerrainUndoStroke caps it at 100 batches.
        /// </summary>
        private static readonly Stack<TerrainHistoryBatch> TerrainUndoStack =
            new Stack<TerrainHistoryBatch>();
        /// <summary>
        /// Batches popped by undo and waiting for redo; ClearRedoHistory empties it.
        /// </summary>
        private static readonly Stack<TerrainHistoryBatch> TerrainRedoStack =
            new Stack<TerrainHistoryBatch>();
        /// <summary>
        /// Upper bounds for the clamp helpers, all in world units: stamp radius, depth per level
        /// operation, dig rectangle side, and brush radius.
        /// </summary>
        private const float MaxStampRadius = 4f;
        private const float MaxStampDepthPerOp = 1.5f;
        private const float MaxDigWidthLength = 16f;
        private const float MaxBrushRadius = 16f;
        /// <summary>
        /// Scratch lists reused by every brush call. TryGetAffectedTerrainCompilers refills both,
        /// and FinalizeTerrainChange refills the heightmap list again, so their contents hold only
        /// within one call.
        /// </summary>
        private static readonly List<Heightmap> AffectedHeightmaps = new List<Heightmap>(9);
        private static readonly List<TerrainComp> AffectedTerrainCompilers =
            new List<TerrainComp>(9);

        /// <summary>
        /// Snapshot of one compiler's history fields, keyed by field name. Array values are cloned
        /// on capture, so later writes into the live arrays leave the snapshot untouched.
        /// </summary>
        private sealed class TerrainCompilerState
        {
            public TerrainComp Compiler;
            public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        }

        /// <summary>
        /// One undoable step. Before and After are filled together, so the same index refers to the
        /// same compiler; undo applies Before and redo applies After.
        /// </summary>
        private sealed class TerrainHistoryBatch
        {
            public readonly List<TerrainCompilerState> Before = new List<TerrainCompilerState>();
            public readonly List<TerrainCompilerState> After = new List<TerrainCompilerState>();
        }
        /// <summary>
        /// World size of one heightmap grid cell. It is 2 until EnsureInitialized reads m_scale
        /// from a heightmap at the world origin.
        /// </summary>
        private static float _gridCellSize = 2f;
        /// <summary>
        /// Fixed buffer for the non-allocating water-surface raycast. When a cast fills all 128
        /// slots, the sampler repeats the cast with the allocating RaycastAll.
        /// </summary>
        private static readonly RaycastHit[] WaterSurfaceHitBuffer = new RaycastHit[128];
        private static readonly RaycastHit[] TerrainHitBuffer = new RaycastHit[128];
        /// <summary>
        /// Dig prefab names looked up in ZNetScene by ApplyDigStamp; the name 'digg_v2' also
        /// switches that method to square leveling.
        /// </summary>
        private static readonly string[] DigPrefabCandidates = { "digg_v2", "digg" };
        /// <summary>
        /// TerrainComp fields read by ApplyExactFlatten, resolved once at type load with non-public
        /// instance binding. If one is not found its handle is null, and the GetValue call in the
        /// flatten then throws; that method's catch logs the exception.
        /// </summary>
        private static readonly FieldInfo FlattenMapField = typeof(TerrainComp).GetField(
            "m_hmap",
            BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo FlattenWidthField = typeof(TerrainComp).GetField(
            "m_width",
            BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo FlattenLevelField = typeof(TerrainComp).GetField(
            "m_levelDelta",
            BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo FlattenSmoothField = typeof(TerrainComp).GetField(
            "m_smoothDelta",
            BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo FlattenModifiedField = typeof(TerrainComp).GetField(
            "m_modifiedHeight",
            BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Reading this value forces lazy initialization, so it reflects the loaded heightmap scale
        /// whenever one was found.
        /// </summary>
        public static float GridCellSize
        {
            get
            {
                EnsureInitialized();
                return _gridCellSize;
            }
        }

        /// <summary>
        /// True when a ZNetScene exists. The reflection lookups run first, but whether they succeed
        /// does not affect the result.
        /// </summary>
        public static bool IsAvailable
        {
            get
            {
                EnsureInitialized();
                return ZNetScene.instance != null;
            }
        }

        /// <summary>
        /// Starts a stroke by discarding snapshots left from any earlier stroke; the undo and redo
        /// stacks are left as they are.
        /// </summary>
        public static void BeginTerrainUndoStroke()
        {
            ActiveStrokeBefore.Clear();
        }

        /// <summary>
        /// Closes a stroke. Returns false when nothing was snapshotted or nothing changed;
        /// otherwise pushes one batch, notifies the selection hover and returns true.
        /// </summary>
        public static bool EndTerrainUndoStroke()
        {
            if (ActiveStrokeBefore.Count == 0)
            {
                return false;
            }

            TerrainHistoryBatch batch = new TerrainHistoryBatch();
            foreach (TerrainCompilerState before in ActiveStrokeBefore.Values)
            {
                if (before == null || before.Compiler == null)
                {
                    continue;
                }

                // The snapshot taken now is the after state. Pairs whose history fields all match
                // are dropped, so a stroke that changed nothing besides m_operations adds no undo
                // entry.
                TerrainCompilerState after = CaptureTerrainCompiler(before.Compiler);
                if (TerrainCompilerStatesEqual(before, after))
                {
                    continue;
                }

                batch.Before.Add(before);
                batch.After.Add(after);
            }

            // Cleared before the empty check, so a stroke with no changes also leaves no snapshots
            // behind.
            ActiveStrokeBefore.Clear();
            if (batch.Before.Count == 0)
            {
                return false;
            }

            TerrainUndoStack.Push(batch);
            // Drops the oldest batch. ToArray lists the newest batch first, and pushing from the
            // second-to-last element down to index 0 rebuilds the stack without the last, oldest
            // one. With 101 batches, indices 99 down to 0 are pushed back, leaving 100 with the
            // newest on top.
            while (TerrainUndoStack.Count > 100)
            {
                TerrainHistoryBatch[] retained = TerrainUndoStack.ToArray();
                TerrainUndoStack.Clear();
                for (int index = retained.Length - 2; index >= 0; index--)
                {
                    TerrainUndoStack.Push(retained[index]);
                }
            }

            // Reached only when a batch was actually pushed.
            StudioSelectionHover.RegisterTerrainUndoAction();
            return true;
        }

        public static void ClearRedoHistory()
        {
            TerrainRedoStack.Clear();
        }

        /// <summary>
        /// Pops the newest batch and writes its Before states back. On success the batch moves onto
        /// the redo stack; the method returns false when the stack is empty or no state could be
        /// restored.
        /// </summary>
        public static bool UndoLastChange()
        {
            if (TerrainUndoStack.Count == 0)
            {
                return false;
            }

            TerrainHistoryBatch batch = TerrainUndoStack.Pop();
            if (!ApplyTerrainHistoryStates(batch.Before))
            {
                return false;
            }

            TerrainRedoStack.Push(batch);
            return true;
        }

        /// <summary>
        /// Mirrors UndoLastChange: pops from redo, applies the After states, and on success pushes
        /// the batch back onto undo.
        /// </summary>
        public static bool RedoLastChange()
        {
            if (TerrainRedoStack.Count == 0)
            {
                return false;
            }

            TerrainHistoryBatch batch = TerrainRedoStack.Pop();
            if (!ApplyTerrainHistoryStates(batch.After))
            {
                return false;
            }

            TerrainUndoStack.Push(batch);
            return true;
        }

        /// <summary>
        /// For each snapshot, restores the fields, saves and network-sends the compiler, forces a
        /// heightmap rebuild and resets grass. A failure on one compiler is logged and the rest
        /// continue. The result is true if at least one state was restored.
        /// </summary>
        private static bool ApplyTerrainHistoryStates(List<TerrainCompilerState> states)
        {
            bool applied = false;
            for (int index = 0; index < states.Count; index++)
            {
                TerrainCompilerState state = states[index];
                if (state == null || state.Compiler == null)
                {
                    continue;
                }

                try
                {
                    RestoreTerrainCompiler(state);
                    PersistTerrainCompiler(state.Compiler);
                    // The heightmap is read from the compiler's m_hmap field on each pass, so the
                    // rebuild targets the heightmap the restored compiler holds.
                    FieldInfo heightmapField = typeof(TerrainComp).GetField(
                        "m_hmap",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    Heightmap heightmap = heightmapField != null
                        ? heightmapField.GetValue(state.Compiler) as Heightmap
                        : null;
                    if (heightmap != null)
                    {
                        heightmap.Poke(forceRebuild: true);
                    }

                    // Uses a fixed grass reset radius of 32 around the compiler's position,
                    // independent of the brush size of the original edit.
                    ResetGrass(state.Compiler.transform.position, 32f);
                    applied = true;
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogWarning("[AxiomTerrain] Undo/redo restore failed: " + ex.GetBaseException().Message);
                }
            }

            return applied;
        }

        /// <summary>
        /// Must run before a compiler is modified. Only the first call per compiler within a stroke
        /// records a snapshot; later calls for the same instance ID are ignored.
        /// </summary>
        private static void CaptureBeforeTerrainChange(TerrainComp compiler)
        {
            if (compiler == null)
            {
                return;
            }

            int id = compiler.GetInstanceID();
            if (!ActiveStrokeBefore.ContainsKey(id))
            {
                ActiveStrokeBefore.Add(id, CaptureTerrainCompiler(compiler));
            }
        }

        /// <summary>
        /// Reads each history field by name. Arrays are cloned, a shallow copy, so later writes
        /// into the live array don't reach the snapshot; other values are stored as they are.
        /// </summary>
        private static TerrainCompilerState CaptureTerrainCompiler(TerrainComp compiler)
        {
            EnsureInitialized();
            TerrainCompilerState state = new TerrainCompilerState
            {
                Compiler = compiler
            };

            Type type = typeof(TerrainComp);
            for (int index = 0; index < TerrainHistoryFields.Length; index++)
            {
                FieldInfo field = type.GetField(
                    TerrainHistoryFields[index],
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null)
                {
                    continue;
                }

                object value = field.GetValue(compiler);
                Array array = value as Array;
                state.Values[field.Name] = array != null ? array.Clone() : value;
            }

            return state;
        }

        /// <summary>
        /// Writes every saved field back, cloning arrays again so the stored snapshot stays
        /// independent of the compiler and can be applied again by a later undo or redo.
        /// </summary>
        private static void RestoreTerrainCompiler(TerrainCompilerState state)
        {
            Type type = typeof(TerrainComp);
            foreach (KeyValuePair<string, object> item in state.Values)
            {
                FieldInfo field = type.GetField(
                    item.Key,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null)
                {
                    continue;
                }

                Array array = item.Value as Array;
                field.SetValue(state.Compiler, array != null ? array.Clone() : item.Value);
            }
        }

        /// <summary>
        /// Compares two snapshots field by field, skipping m_operations. Differing field counts, or
        /// a key that is missing from right, count as different.
        /// </summary>
        private static bool TerrainCompilerStatesEqual(TerrainCompilerState left, TerrainCompilerState right)
        {
            if (left == null || right == null || left.Values.Count != right.Values.Count)
            {
                return false;
            }

            foreach (KeyValuePair<string, object> pair in left.Values)
            {
                if (string.Equals(pair.Key, "m_operations", StringComparison.Ordinal))
                {
                    continue;
                }

                object otherValue;
                if (!right.Values.TryGetValue(pair.Key, out otherValue))
                {
                    return false;
                }

                Array leftArray = pair.Value as Array;
                Array rightArray = otherValue as Array;
                // If either side isn't an array, plain object.Equals decides, so null matches only
                // null.
                if (leftArray == null || rightArray == null)
                {
                    if (!object.Equals(pair.Value, otherValue))
                    {
                        return false;
                    }

                    continue;
                }

                if (leftArray.Length != rightArray.Length)
                {
                    return false;
                }

                // Compares arrays element by element through boxed values; the cost grows linearly
                // with the array length.
                for (int index = 0; index < leftArray.Length; index++)
                {
                    if (!object.Equals(leftArray.GetValue(index), rightArray.GetValue(index)))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Casts the workspace viewport's mouse ray against the terrain layer only. The outputs
        /// stay at zero and up when the camera is null, no viewport ray is available, or nothing is
        /// hit.
        /// </summary>
        public static bool TryGetGroundPoint(Camera camera, out Vector3 point, out Vector3 normal)
        {
            point = Vector3.zero;
            normal = Vector3.up;

            if (camera == null)
            {
                return false;
            }

            Ray ray;
            if (!WorkspaceCanvasModule.TryGetViewportMouseRay(camera, out ray))
            {
                return false;
            }

            RaycastHit hit;
            if (!RaycastTerrain(ray, out hit))
            {
                return false;
            }

            point = hit.point;
            // A near-zero normal, with squared length at most 0.0001, falls back to straight up
            // instead of being normalized.
            normal = hit.normal.sqrMagnitude > 0.0001f ? hit.normal.normalized : Vector3.up;
            return true;
        }

        /// <summary>
        /// Finds the highest water hit on a vertical ray from y 5000 down 10000 units, counting
        /// trigger colliders, then raises it to ZoneSystem's water level when that is higher. With
        /// no water hit and no ZoneSystem, the result is negative infinity, which never exceeds a
        /// ground height in the caller's comparison.
        /// </summary>
        private static float SampleWaterSurfaceHeight(float x, float z)
        {
            Vector3 origin = new Vector3(x, 5000f, z);
            int hitCount = Physics.RaycastNonAlloc(
                origin,
                Vector3.down,
                WaterSurfaceHitBuffer,
                10000f,
                ~0,
                QueryTriggerInteraction.Collide);
            RaycastHit[] hitBuffer = WaterSurfaceHitBuffer;
            // A full buffer may mean hits were dropped, so the cast is repeated with RaycastAll,
            // which returns every hit.
            if (hitCount == hitBuffer.Length)
            {
                hitBuffer = Physics.RaycastAll(
                    origin,
                    Vector3.down,
                    10000f,
                    ~0,
                    QueryTriggerInteraction.Collide);
                hitCount = hitBuffer.Length;
            }

            float surface = float.NegativeInfinity;
            if (hitCount > 0)
            {
                for (int index = 0; index < hitCount; index++)
                {
                    if (IsWaterSurfaceHit(hitBuffer[index]) && hitBuffer[index].point.y > surface)
                    {
                        surface = hitBuffer[index].point.y;
                    }
                }
            }

            // Errors while reading the zone system are swallowed, leaving the raycast result in
            // place.
            try
            {
                if (ZoneSystem.instance != null && ZoneSystem.instance.m_waterLevel > surface)
                {
                    surface = ZoneSystem.instance.m_waterLevel;
                }
            }
            catch
            {
            }

            return surface;
        }

        /// <summary>
        /// Casts through the centre of the camera's viewport rather than the mouse position. The
        /// point is lifted to the water surface when water lies more than 0.05 above the ground;
        /// ground at 20 and water at 30 give y 30.
        /// </summary>
        public static bool TryGetViewportCenterGroundPoint(Camera camera, out Vector3 point)
        {
            point = Vector3.zero;
            if (camera == null)
            {
                return false;
            }

            RaycastHit hit;
            Ray ray = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            if (!RaycastTerrain(ray, out hit))
            {
                return false;
            }

            point = hit.point;
            float water = SampleWaterSurfaceHeight(point.x, point.z);
            if (water > point.y + 0.05f)
            {
                point.y = water;
            }

            return true;
        }

        /// <summary>
        /// Tries the heightmap's static height lookup first, then a terrain-layer ray from y 5000
        /// down 10000 units. If both fail, the input y is returned unchanged.
        /// </summary>
        public static float SampleGroundHeight(Vector3 worldPoint)
        {
            float height;
            if (Heightmap.GetHeight(worldPoint, out height))
            {
                return height;
            }

            RaycastHit hit;
            int mask = LayerMask.GetMask("terrain");
            if (Physics.Raycast(new Vector3(worldPoint.x, 5000f, worldPoint.z), Vector3.down, out hit, 10000f, mask, QueryTriggerInteraction.Ignore))
            {
                return hit.point.y;
            }

            return worldPoint.y;
        }

        /// <summary>
        /// Unlike SampleGroundHeight, this ray hits colliders on every layer. A second ray starts
        /// 200 above fallbackY and travels 500; fallbackY is returned only when both rays miss.
        /// </summary>
        public static float RaycastGroundHeight(float x, float z, float fallbackY = 0f)
        {
            RaycastHit hit;
            int terrainLayers = ~0;
            if (Physics.Raycast(new Vector3(x, 5000f, z), Vector3.down, out hit, 10000f, terrainLayers, QueryTriggerInteraction.Ignore))
            {
                return hit.point.y;
            }

            if (Physics.Raycast(new Vector3(x, fallbackY + 200f, z), Vector3.down, out hit, 500f, terrainLayers, QueryTriggerInteraction.Ignore))
            {
                return hit.point.y;
            }

            return fallbackY;
        }

        /// <summary>
        /// Snaps the centre to ground height, then smooths at power 0.35 with the radius clamped to
        /// 0.5–16.
        /// </summary>
        public static bool ApplySmooth(Vector3 center, float radius, bool square = false)
        {
            radius = ClampBrushRadius(radius);
            center.y = SampleGroundHeight(center);
            return InvokeTerrainCompSmooth(center, radius, square, 0.35f);
        }

        /// <summary>
        /// Clamps the amount to 0.005–8 and passes it with smooth power 1. The centre's y is passed
        /// as given, not snapped to the ground.
        /// </summary>
        public static bool ApplyRaise(Vector3 center, float radius, float amount, bool square = false)
        {
            radius = ClampBrushRadius(radius);
            amount = Mathf.Clamp(amount, 0.005f, 8f);
            return InvokeTerrainCompRaise(center, radius, amount, square, 1f);
        }

        /// <summary>
        /// Lowers the terrain by leveling toward ground minus depth. Ground 30 with depth 2 clamps
        /// the depth to 1.5 and gives a level target of 28.5; a 0.3 smooth pass follows.
        /// </summary>
        public static bool ApplyLower(Vector3 center, float radius, float depth, bool square = false)
        {
            radius = ClampBrushRadius(radius);
            depth = Mathf.Clamp(depth, 0.005f, MaxStampDepthPerOp);
            float ground = SampleGroundHeight(center);
            Vector3 level = center;
            level.y = ground - depth;
            return InvokeTerrainCompLevel(level, radius, square, 0.3f);
        }

        /// <summary>
        /// A NaN targetHeight means flatten to the ground height sampled under the centre.
        /// Otherwise ApplyExactFlatten sets the vertices to targetHeight directly.
        /// </summary>
        public static bool ApplyFlatten(Vector3 center, float radius, float targetHeight, bool square = false)
        {
            if (float.IsNaN(targetHeight))
            {
                targetHeight = SampleGroundHeight(center);
            }

            Vector3 sample = center;
            sample.y = targetHeight;
            return ApplyExactFlatten(sample, ClampBrushRadius(radius), square);
        }

        /// <summary>
        /// Clamps both sides to 1–16 and the depth to 0.05–1.5 before the pit is leveled.
        /// </summary>
        public static bool ApplyDigRectangle(Vector3 center, float width, float length, float depth)
        {
            width = Mathf.Clamp(width, 1f, MaxDigWidthLength);
            length = Mathf.Clamp(length, 1f, MaxDigWidthLength);
            depth = ClampStampDepth(depth);
            float ground = SampleGroundHeight(center);
            Vector3 pitCenter = center;
            pitCenter.y = ground;
            return ApplyDigSquarePit(pitCenter, width, length, depth);
        }

        /// <summary>
        /// Levels a circle to ground minus depth with smooth power 0.25. A radius of 20 and depth
        /// of 0.01 clamp to 16 and 0.05.
        /// </summary>
        public static bool ApplyDigCircle(Vector3 center, float radius, float depth)
        {
            radius = ClampBrushRadius(radius);
            depth = ClampStampDepth(depth);
            Vector3 level = center;
            level.y = SampleGroundHeight(center) - depth;
            return InvokeTerrainCompLevel(level, radius, false, 0.25f);
        }

        private static float ClampBrushRadius(float radius)
        {
            return Mathf.Clamp(radius, 0.5f, MaxBrushRadius);
        }

        private static float ClampStampRadius(float radius)
        {
            return Mathf.Clamp(radius, 0.5f, MaxStampRadius);
        }

        /// <summary>
        /// Its depth floor of 0.05 is higher than the 0.005 floor that ApplyLower uses.
        /// </summary>
        private static float ClampStampDepth(float depth)
        {
            return Mathf.Clamp(depth, 0.05f, MaxStampDepthPerOp);
        }

        /// <summary>
        /// Digs the pit as one square level operation whose radius is half the longer side: width 4
        /// and length 10 give radius 5. The ground is sampled again at the centre, which
        /// ApplyDigRectangle already placed at ground height.
        /// </summary>
        private static bool ApplyDigSquarePit(Vector3 groundCenter, float width, float length, float depth)
        {
            EnsureInitialized();
            float ground = SampleGroundHeight(groundCenter);
            Vector3 level = groundCenter;
            level.y = ground - depth;
            float radius = Mathf.Max(width, length) * 0.5f;
            return InvokeTerrainCompLevel(level, radius, true, 0.25f);
        }

        /// <summary>
        /// Spawns a dig prefab's terrain modifier at ground level, configures and applies it, then
        /// destroys it. A candidate that is missing, yields no instance or throws moves on to the
        /// next; false comes back when none succeeds.
        /// </summary>
        private static bool ApplyDigStamp(Vector3 center, float radius, float depth, bool square)
        {
            EnsureInitialized();
            if (ZNetScene.instance == null)
            {
                return false;
            }

            for (int i = 0; i < DigPrefabCandidates.Length; i++)
            {
                string prefabName = square ? DigPrefabCandidates[0] : DigPrefabCandidates[i];
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab == null)
                {
                    continue;
                }

                // Square leveling is used when requested, or whenever the prefab name is
                // 'digg_v2', compared ignoring case.
                bool useSquare = square || string.Equals(
                    prefabName,
                    "digg_v2",
                    StringComparison.OrdinalIgnoreCase);

                float groundY = SampleGroundHeight(center);
                Vector3 groundCenter = center;
                groundCenter.y = groundY;

                try
                {
                    GameObject instance = SpawnDigModifier(
                        prefab,
                        prefabName,
                        groundCenter,
                        ClampStampRadius(radius),
                        depth,
                        useSquare);
                    if (instance == null)
                    {
                        continue;
                    }

                    ActivateDigModifier(instance, groundCenter, radius);
                    return true;
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogWarning("[AxiomTerrain] Dig stamp '" + prefabName + "' failed: " + ex.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// Creates an inactive instance at the ground centre, then copies the leveling settings
        /// from the prefab's TerrainModifier using the given radius, depth and shape. Returns null
        /// if either the instance or the prefab lacks a TerrainModifier.
        /// </summary>
        private static GameObject SpawnDigModifier(
            GameObject prefab,
            string prefabName,
            Vector3 groundCenter,
            float radius,
            float depth,
            bool square)
        {
            GameObject instance = TryCreateInactiveModifier(prefab, groundCenter, Quaternion.identity, prefabName);
            if (instance == null)
            {
                return null;
            }

            // Resets the transform to the ground centre, identity rotation and unit scale,
            // whatever instantiation produced.
            instance.transform.SetPositionAndRotation(groundCenter, Quaternion.identity);
            instance.transform.localScale = Vector3.one;

            TerrainModifier modifier = instance.GetComponent<TerrainModifier>();
            TerrainModifier prefabModifier = prefab.GetComponent<TerrainModifier>();
            if (modifier == null || prefabModifier == null)
            {
                return null;
            }

            CopyDigModifierFromPrefab(modifier, prefabModifier, radius, depth, square);

            return instance;
        }

        /// <summary>
        /// Smoothing is kept only for round digs, and only when the prefab smooths. Radius has a
        /// floor of 0.5; the remaining leveling and flag values come from the prefab unchanged.
        /// </summary>
        private static void CopyDigModifierFromPrefab(
            TerrainModifier modifier,
            TerrainModifier prefabModifier,
            float radius,
            float depth,
            bool square)
        {
            modifier.m_level = prefabModifier.m_level;
            modifier.m_levelRadius = Mathf.Max(0.5f, radius);
            modifier.m_levelOffset = ResolveDigLevelOffset(prefabModifier.m_levelOffset, depth);
            modifier.m_square = square;
            modifier.m_smooth = !square && prefabModifier.m_smooth;
            modifier.m_smoothRadius = prefabModifier.m_smoothRadius;
            modifier.m_smoothPower = prefabModifier.m_smoothPower;
            modifier.m_playerModifiction = prefabModifier.m_playerModifiction;
            modifier.m_useTerrainCompiler = prefabModifier.m_useTerrainCompiler;
        }

        /// <summary>
        /// Limits the depth by the prefab's own offset magnitude and the per-operation cap, keeping
        /// the prefab's sign. A prefab offset of -0.5 with depth 1.2 yields -0.5. An offset within
        /// 0.001 of zero counts as magnitude 0.5 with a negative result, so depth 0.3 gives -0.3.
        /// </summary>
        private static float ResolveDigLevelOffset(float prefabOffset, float depth)
        {
            depth = ClampStampDepth(depth);
            float magnitude = Mathf.Abs(prefabOffset) > 0.001f
                ? Mathf.Abs(prefabOffset)
                : 0.5f;

            float applied = Mathf.Min(depth, magnitude, MaxStampDepthPerOp);
            if (Mathf.Abs(prefabOffset) > 0.001f)
            {
                return Mathf.Sign(prefabOffset) * applied;
            }

            return -applied;
        }

        /// <summary>
        /// In order: activates the instance, applies its modifier, saves and sends the compiler
        /// under the centre, rebuilds the heightmaps and resets grass, and only then destroys the
        /// instance.
        /// </summary>
        private static void ActivateDigModifier(GameObject instance, Vector3 center, float radius)
        {
            if (instance == null)
            {
                return;
            }

            if (!instance.activeSelf)
            {
                instance.SetActive(true);
            }

            TerrainModifier modifier = instance.GetComponent<TerrainModifier>();
            if (modifier != null)
            {
                InvokeTerrainModifierApply(modifier);
            }

            object compiler = FindTerrainCompilerObject(center);
            FinalizeTerrainCompChange(center, radius, compiler);

            try
            {
                UnityEngine.Object.Destroy(instance);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the cached Apply method when it was found, otherwise the first of OnSpawned or
        /// Awake that exists. Any exception is swallowed, so the caller carries on either way.
        /// </summary>
        private static void InvokeTerrainModifierApply(TerrainModifier modifier)
        {
            if (modifier == null)
            {
                return;
            }

            try
            {
                if (_terrainModifierApplyMethod != null)
                {
                    _terrainModifierApplyMethod.Invoke(modifier, null);
                    return;
                }

                MethodInfo spawned = typeof(TerrainModifier).GetMethod(
                    "OnSpawned",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (spawned != null)
                {
                    spawned.Invoke(modifier, null);
                    return;
                }

                MethodInfo awake = typeof(TerrainModifier).GetMethod(
                    "Awake",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (awake != null)
                {
                    awake.Invoke(modifier, null);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the target height straight into each owned compiler's level deltas for every
        /// vertex inside the brush, then saves and rebuilds once for all of them. Any exception is
        /// logged and returns false.
        /// </summary>
        private static bool ApplyExactFlatten(Vector3 center, float radius, bool square)
        {
            if (!TryGetAffectedTerrainCompilers(center, radius))
            {
                return false;
            }

            try
            {
                foreach (TerrainComp compiler in AffectedTerrainCompilers)
                {
                    Heightmap heightmap = (Heightmap)FlattenMapField.GetValue(compiler);
                    int width = (int)FlattenWidthField.GetValue(compiler);
                    float[] levelDelta = (float[])FlattenLevelField.GetValue(compiler);
                    float[] smoothDelta = (float[])FlattenSmoothField.GetValue(compiler);
                    bool[] modifiedHeight = (bool[])FlattenModifiedField.GetValue(compiler);
                    // Pushes any queued rebuild through with Poke(false) before the current
                    // heights are read.
                    if (heightmap.HaveQueuedRebuild())
                    {
                        heightmap.Poke(false);
                    }

                    // The snapshot is taken before the loop writes to levelDelta, smoothDelta and
                    // modifiedHeight. These are the live arrays, so capturing afterwards would
                    // record the flattened state.
                    CaptureBeforeTerrainChange(compiler);

                    int centerMaskX;
                    int centerMaskY;
                    heightmap.WorldToVertex(center, out centerMaskX, out centerMaskY);
                    // The vertex grid holds width+1 vertices per row, so row vy starts at index vy
                    // * (width+1).
                    int paddedWidth = width + 1;
                    // The search window is the radius divided by the cell size, rounded up, plus
                    // one cell of margin, clamped to the grid. Radius 5 with scale 1 gives 6
                    // cells, so a centre vertex at 30 scans 24 to 36.
                    int radiusCells = Mathf.CeilToInt(radius / heightmap.m_scale) + 1;
                    int minY = Mathf.Max(0, centerMaskY - radiusCells);
                    int maxY = Mathf.Min(width, centerMaskY + radiusCells);
                    int minX = Mathf.Max(0, centerMaskX - radiusCells);
                    int maxX = Mathf.Min(width, centerMaskX + radiusCells);
                    // Converts the target to a height relative to the heightmap's y position.
                    float targetLocalHeight = center.y - heightmap.transform.position.y;

                    for (int vy = minY; vy <= maxY; vy++)
                    {
                        for (int vx = minX; vx <= maxX; vx++)
                        {
                            // Computes the vertex's world offset from the brush centre; the grid
                            // is centred on the heightmap, so vertex width/2 sits at its position.
                            // With width 64, scale 1 and vx 40, the x offset is heightmap x + 8
                            // minus centre x.
                            float cellX = heightmap.transform.position.x + (vx - width * 0.5f) * heightmap.m_scale - center.x;
                            float cellZ = heightmap.transform.position.z + (vy - width * 0.5f) * heightmap.m_scale - center.z;
                            // A square brush tests each axis against the radius, covering a square
                            // of side 2r; a round brush tests the squared distance.
                            bool inside = square
                                ? Mathf.Abs(cellX) <= radius && Mathf.Abs(cellZ) <= radius
                                : cellX * cellX + cellZ * cellZ <= radius * radius;
                            if (!inside)
                            {
                                continue;
                            }

                            int index = vy * paddedWidth + vx;
                            // Shifts levelDelta by the target minus the current height plus the
                            // pending smooth delta, then zeroes the smooth delta. Target 10,
                            // height 12 and smoothDelta 0.5 add -1.5 to levelDelta.
                            levelDelta[index] += targetLocalHeight - heightmap.GetHeight(vx, vy) + smoothDelta[index];
                            smoothDelta[index] = 0f;
                            modifiedHeight[index] = true;
                        }
                    }
                }

                // Runs one save, send and rebuild pass for all compilers after every grid has been
                // written.
                FinalizeTerrainCompChange(center, radius);
                return true;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[AxiomTerrain] Exact flatten failed: " + ex.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Captures, levels and then smooths each affected compiler with the same centre, radius
        /// and shape; the smooth pass runs when smoothPower exceeds 0.001 and a smooth method was
        /// found. The argument array is shared across compilers. If the reflected method rejects
        /// these arguments, Invoke throws, and the call logs and returns false.
        /// </summary>
        private static bool InvokeTerrainCompLevel(Vector3 worldPos, float radius, bool square, float smoothPower)
        {
            if (!TryGetAffectedTerrainCompilers(worldPos, radius))
            {
                return false;
            }

            if (_terrainCompLevelMethod == null)
            {
                return false;
            }

            try
            {
                object[] args = new object[] { worldPos, radius, square };
                for (int i = 0; i < AffectedTerrainCompilers.Count; i++)
                {
                    TerrainComp compiler = AffectedTerrainCompilers[i];
                    CaptureBeforeTerrainChange(compiler);
                    _terrainCompLevelMethod.Invoke(compiler, args);
                    if (smoothPower > 0.001f && _terrainCompSmoothMethod != null)
                    {
                        _terrainCompSmoothMethod.Invoke(compiler, new object[]
                        {
                            worldPos,
                            radius,
                            square,
                            smoothPower
                        });
                    }
                }

                FinalizeTerrainCompChange(worldPos, radius);
                return true;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[AxiomTerrain] Level failed: " + ex.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Follows the same pattern as leveling, passing five arguments (centre, radius, amount,
        /// square, smooth power) to the cached RaiseTerrain overload.
        /// </summary>
        private static bool InvokeTerrainCompRaise(Vector3 worldPos, float radius, float amount, bool square, float smoothPower)
        {
            if (!TryGetAffectedTerrainCompilers(worldPos, radius))
            {
                return false;
            }

            if (_terrainCompRaiseMethod == null)
            {
                return false;
            }

            try
            {
                object[] args = new object[] { worldPos, radius, amount, square, smoothPower };
                for (int i = 0; i < AffectedTerrainCompilers.Count; i++)
                {
                    CaptureBeforeTerrainChange(AffectedTerrainCompilers[i]);
                    _terrainCompRaiseMethod.Invoke(AffectedTerrainCompilers[i], args);
                }

                FinalizeTerrainCompChange(worldPos, radius);
                return true;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[AxiomTerrain] Raise failed: " + ex.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Follows the same pattern, passing the centre, radius, shape and power to the cached
        /// SmoothTerrain overload for each compiler.
        /// </summary>
        private static bool InvokeTerrainCompSmooth(Vector3 worldPos, float radius, bool square, float smoothPower)
        {
            if (!TryGetAffectedTerrainCompilers(worldPos, radius))
            {
                return false;
            }

            if (_terrainCompSmoothMethod == null)
            {
                return false;
            }

            try
            {
                object[] args = new object[] { worldPos, radius, square, smoothPower };
                for (int i = 0; i < AffectedTerrainCompilers.Count; i++)
                {
                    CaptureBeforeTerrainChange(AffectedTerrainCompilers[i]);
                    _terrainCompSmoothMethod.Invoke(AffectedTerrainCompilers[i], args);
                }

                FinalizeTerrainCompChange(worldPos, radius);
                return true;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[AxiomTerrain] Smooth failed: " + ex.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Refills both scratch lists. Every heightmap within max(0.5, radius) of the point is
        /// mapped to the compiler at its position, or to a newly created one. True when at least
        /// one compiler remains.
        /// </summary>
        private static bool TryGetAffectedTerrainCompilers(Vector3 worldPos, float radius)
        {
            EnsureInitialized();
            AffectedHeightmaps.Clear();
            AffectedTerrainCompilers.Clear();
            Heightmap.FindHeightmap(worldPos, Mathf.Max(0.5f, radius), AffectedHeightmaps);
            for (int index = 0; index < AffectedHeightmaps.Count; index++)
            {
                Heightmap heightmap = AffectedHeightmaps[index];
                if (heightmap == null)
                {
                    continue;
                }

                try
                {
                    TerrainComp compiler =
                        TerrainComp.FindTerrainCompiler(heightmap.transform.position);
                    if (compiler == null)
                    {
                        compiler = heightmap.GetAndCreateTerrainCompiler();
                    }

                    if (compiler == null)
                    {
                        continue;
                    }

                    // A compiler without a valid network view is left out.
                    ZNetView view = compiler.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid())
                    {
                        continue;
                    }

                    if (!view.IsOwner())
                    {
                        view.ClaimOwnership();
                    }

                    // Ownership is checked again after claiming it; a compiler that is still not
                    // owned is left out, so only locally owned compilers are edited.
                    if (!view.IsOwner())
                    {
                        continue;
                    }

                    AffectedTerrainCompilers.Add(compiler);
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogWarning("[AxiomTerrain] Heightmap compiler unavailable: " + ex.GetBaseException().Message);
                }
            }

            return AffectedTerrainCompilers.Count > 0;
        }

        /// <summary>
        /// Saves and sends every compiler gathered by the last TryGetAffectedTerrainCompilers call,
        /// then rebuilds the heightmaps and resets grass.
        /// </summary>
        private static void FinalizeTerrainCompChange(Vector3 center, float radius)
        {
            for (int index = 0; index < AffectedTerrainCompilers.Count; index++)
            {
                PersistTerrainCompiler(AffectedTerrainCompilers[index]);
            }

            FinalizeTerrainChange(center, radius);
        }

        /// <summary>
        /// Variant for a single compiler that was found separately. A null compiler skips saving,
        /// but the rebuild still runs.
        /// </summary>
        private static void FinalizeTerrainCompChange(Vector3 center, float radius, object compiler)
        {
            PersistTerrainCompiler(compiler);
            FinalizeTerrainChange(center, radius);
        }

        /// <summary>
        /// Calls the cached Save method with false when it takes one bool parameter, otherwise with
        /// no arguments. Then forces the compiler's ZDO to be sent when this client owns it.
        /// Exceptions are logged, not rethrown.
        /// </summary>
        private static void PersistTerrainCompiler(object compiler)
        {
            if (compiler == null || _terrainCompSaveMethod == null)
            {
                return;
            }

            try
            {
                ParameterInfo[] pars = _terrainCompSaveMethod.GetParameters();
                if (pars != null && pars.Length == 1 && pars[0].ParameterType == typeof(bool))
                {
                    _terrainCompSaveMethod.Invoke(compiler, new object[] { false });
                }
                else
                {
                    _terrainCompSaveMethod.Invoke(compiler, null);
                }

                Component compilerComponent = compiler as Component;
                ZNetView view = compilerComponent != null
                    ? compilerComponent.GetComponent<ZNetView>()
                    : null;
                if (view != null && view.IsValid() && view.IsOwner())
                {
                    ZDOMan.instance.ForceSendZDO(view.GetZDO().m_uid);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[AxiomTerrain] Terrain save failed: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Returns the compiler at the point, or one created through the heightmap there. Returns
        /// null when neither exists or an exception occurs.
        /// </summary>
        private static object FindTerrainCompilerObject(Vector3 worldPos)
        {
            EnsureInitialized();
            try
            {
                TerrainComp compiler = TerrainComp.FindTerrainCompiler(worldPos);
                if (compiler != null)
                {
                    return compiler;
                }

                Heightmap heightmap = Heightmap.FindHeightmap(worldPos);
                return heightmap != null ? heightmap.GetAndCreateTerrainCompiler() : null;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[AxiomTerrain] Terrain compiler creation failed: " + ex.GetBaseException().Message);
                return null;
            }
        }

        /// <summary>
        /// Repopulates AffectedHeightmaps from the centre and radius, forces each heightmap to
        /// rebuild and resets grass. A rebuild error on one heightmap is ignored so the others
        /// still update.
        /// </summary>
        private static void FinalizeTerrainChange(Vector3 center, float radius)
        {
            AffectedHeightmaps.Clear();
            Heightmap.FindHeightmap(center, Mathf.Max(0.5f, radius), AffectedHeightmaps);
            for (int index = 0; index < AffectedHeightmaps.Count; index++)
            {
                Heightmap heightmap = AffectedHeightmaps[index];
                if (heightmap == null)
                {
                    continue;
                }

                try
                {
                    heightmap.Poke(forceRebuild: true);
                }
                catch
                {
                }
            }

            ResetGrass(center, radius);
        }

        private static float ReadModifierLevelRadius(GameObject prefab)
        {
            if (prefab == null)
            {
                return 2f;
            }

            TerrainModifier modifier = prefab.GetComponent<TerrainModifier>();
            if (modifier == null)
            {
                return 2f;
            }

            return modifier.m_levelRadius > 0.1f ? modifier.m_levelRadius : 2f;
        }

        /// <summary>
        /// Terrain layer only, up to 2000 units, ignoring triggers.
        /// </summary>
        private static bool RaycastTerrain(Ray ray, out RaycastHit hit)
        {
            int terrainLayer = LayerMask.GetMask("terrain");
            return Physics.Raycast(
                ray,
                out hit,
                2000f,
                terrainLayer,
                QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Walks from the hit collider up through its parents. A WaterVolume component, or a name
        /// containing "water" in any letter case at any level, counts as water.
        /// </summary>
        private static bool IsWaterSurfaceHit(RaycastHit hit)
        {
            if (hit.collider == null)
            {
                return false;
            }

            Transform current = hit.collider.transform;
            while (current != null)
            {
                if (current.GetComponent<WaterVolume>() != null)
                {
                    return true;
                }

                // A null name is read as empty, so IndexOf cannot throw.
                string name = current.name ?? string.Empty;
                if (name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("WaterPlane", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                current = current.parent;
            }

            return false;
        }

        /// <summary>
        /// Prefers a network-scene instance, deactivated and repositioned; falls back to a plain
        /// inactive copy of the prefab.
        /// </summary>
        private static GameObject TryCreateInactiveModifier(GameObject prefab, Vector3 position, Quaternion rotation, string prefabName)
        {
            GameObject instance = TryZNetSceneInstantiate(prefab, prefabName, position, rotation);
            if (instance != null)
            {
                instance.SetActive(false);
                instance.transform.SetPositionAndRotation(position, rotation);
                return instance;
            }

            return TryInactiveInstantiate(prefab, position, rotation);
        }

        /// <summary>
        /// Tries ZNetScene's Instantiate by name when the prefab is registered, then plain
        /// Object.Instantiate. A result counts only if it carries a TerrainModifier, and any
        /// exception makes the method return null.
        /// </summary>
        private static GameObject TryZNetSceneInstantiate(
            GameObject prefab,
            string prefabName,
            Vector3 position,
            Quaternion rotation)
        {
            if (ZNetScene.instance == null)
            {
                return null;
            }

            try
            {
                if (!string.IsNullOrEmpty(prefabName))
                {
                    GameObject byName = ZNetScene.instance.GetPrefab(prefabName) != null
                        ? TryInstantiateByName(prefabName, position, rotation)
                        : null;
                    if (IsValidDigInstance(byName))
                    {
                        return byName;
                    }
                }

                // Reached when no name was given, or the by-name attempt produced nothing usable.
                GameObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
                if (IsValidDigInstance(instance))
                {
                    return instance;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Looks up ZNetScene's instance method Instantiate(string, Vector3, Quaternion) by exact
        /// parameter types on every call. Returns null if the method is absent or the result isn't
        /// a GameObject.
        /// </summary>
        private static GameObject TryInstantiateByName(string prefabName, Vector3 position, Quaternion rotation)
        {
            MethodInfo method = FindInstanceMethod(
                typeof(ZNetScene),
                "Instantiate",
                typeof(string),
                typeof(Vector3),
                typeof(Quaternion));
            if (method == null)
            {
                return null;
            }

            return method.Invoke(ZNetScene.instance, new object[] { prefabName, position, rotation }) as GameObject;
        }

        /// <summary>
        /// Instantiates the prefab, deactivates the instance and re-enables any disabled ZNetView
        /// in its hierarchy. An instance without a TerrainModifier is destroyed and null is
        /// returned.
        /// </summary>
        private static GameObject TryInactiveInstantiate(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            if (prefab == null)
            {
                return null;
            }

            try
            {
                GameObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
                if (instance == null)
                {
                    return null;
                }

                instance.SetActive(false);
                instance.transform.SetPositionAndRotation(position, rotation);

                // Passing true includes inactive objects. That is needed here: the root was just
                // deactivated, so without it no views would be found.
                ZNetView[] netViews = instance.GetComponentsInChildren<ZNetView>(true);
                if (netViews != null)
                {
                    for (int i = 0; i < netViews.Length; i++)
                    {
                        ZNetView view = netViews[i];
                        if (view != null && view.enabled == false)
                        {
                            view.enabled = true;
                        }
                    }
                }

                if (IsValidDigInstance(instance))
                {
                    return instance;
                }

                UnityEngine.Object.Destroy(instance);
            }
            catch
            {
            }

            return null;
        }

        private static bool IsValidDigInstance(GameObject instance)
        {
            return instance != null && instance.GetComponent<TerrainModifier>() != null;
        }

        private static void TriggerHeightmapRegen(Vector3 center)
        {
            if (_findHeightmapMethod == null)
            {
                return;
            }

            try
            {
                object heightmap = _findHeightmapMethod.Invoke(null, new object[] { center });
                if (heightmap == null)
                {
                    return;
                }

                if (_heightmapGenerateMethod != null)
                {
                    ParameterInfo[] pars = _heightmapGenerateMethod.GetParameters();
                    if (pars != null && pars.Length == 1 && pars[0].ParameterType == typeof(bool))
                    {
                        _heightmapGenerateMethod.Invoke(heightmap, new object[] { true });
                    }
                    else if (pars != null && pars.Length == 0)
                    {
                        _heightmapGenerateMethod.Invoke(heightmap, null);
                    }
                }

                if (_heightmapPokeMethod != null)
                {
                    ParameterInfo[] pars = _heightmapPokeMethod.GetParameters();
                    if (pars != null && pars.Length == 1 && pars[0].ParameterType == typeof(bool))
                    {
                        _heightmapPokeMethod.Invoke(heightmap, new object[] { true });
                    }
                    else if (pars != null && pars.Length == 0)
                    {
                        _heightmapPokeMethod.Invoke(heightmap, null);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Asks the clutter system to rebuild grass around the centre with a radius of at least 1.
        /// A missing system or any error is ignored.
        /// </summary>
        private static void ResetGrass(Vector3 center, float radius)
        {
            try
            {
                if (ClutterSystem.instance != null)
                {
                    ClutterSystem.instance.ResetGrass(center, Mathf.Max(1f, radius));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs the reflection lookups once. Because the flag is set first, an exception part-way
        /// through is logged once, and the remaining handles stay null from then on.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;

            try
            {
                Type terrainCompType = typeof(TerrainComp);
                _terrainCompFindMethod = terrainCompType.GetMethod(
                    "FindTerrainCompiler",
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                _terrainCompLevelMethod = FindTerrainCompShapeMethod(terrainCompType, "LevelTerrain");
                _terrainCompRaiseMethod = FindTerrainCompShapeMethod(terrainCompType, "RaiseTerrain");
                _terrainCompSmoothMethod = FindTerrainCompShapeMethod(terrainCompType, "SmoothTerrain");
                // Save and Apply are looked up by name alone. If either were overloaded, GetMethod
                // would throw AmbiguousMatchException, which the outer catch logs.
                _terrainCompSaveMethod = terrainCompType.GetMethod(
                    "Save",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _terrainModifierApplyMethod = typeof(TerrainModifier).GetMethod(
                    "Apply",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Resolves Heightmap by name from assembly_valheim. If that fails the method
                // returns early, after the TerrainComp and TerrainModifier handles are already
                // set.
                Type heightmapType = Type.GetType("Heightmap, assembly_valheim");
                if (heightmapType == null)
                {
                    return;
                }

                _findHeightmapMethod = FindStaticMethod(heightmapType, "FindHeightmap", typeof(Vector3));
                _heightmapGetHeightMethod = FindHeightmapGetHeightMethod(heightmapType);
                _heightmapPokeMethod = FindInstanceMethod(heightmapType, "Poke", typeof(bool));
                if (_heightmapPokeMethod == null)
                {
                    _heightmapPokeMethod = FindInstanceMethod(heightmapType, "Poke");
                }

                _heightmapGenerateMethod = FindInstanceMethod(heightmapType, "Generate", typeof(bool));
                if (_heightmapGenerateMethod == null)
                {
                    _heightmapGenerateMethod = FindInstanceMethod(heightmapType, "Generate");
                }

                _heightmapScaleField = heightmapType.GetField(
                    "m_scale",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Takes the grid size from the heightmap at the world origin, if one is loaded. A
                // value of 0.1 or below is ignored, leaving 2.
                if (_heightmapScaleField != null && _findHeightmapMethod != null)
                {
                    try
                    {
                        object sample = _findHeightmapMethod.Invoke(null, new object[] { Vector3.zero });
                        if (sample != null)
                        {
                            float cell = Convert.ToSingle(_heightmapScaleField.GetValue(sample));
                            if (cell > 0.1f)
                            {
                                _gridCellSize = cell;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[AxiomTerrain] Initialization failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first instance overload with this name that takes at least three parameters
        /// and has Vector3 as its first. With several such overloads, the choice follows GetMethods
        /// order, which reflection does not guarantee.
        /// </summary>
        private static MethodInfo FindTerrainCompShapeMethod(Type terrainCompType, string name)
        {
            if (terrainCompType == null)
            {
                return null;
            }

            MethodInfo[] methods = terrainCompType.GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            for (int index = 0; index < methods.Length; index++)
            {
                MethodInfo method = methods[index];
                if (!string.Equals(method.Name, name, StringComparison.Ordinal))
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters != null && parameters.Length >= 3
                    && parameters[0].ParameterType == typeof(Vector3))
                {
                    return method;
                }
            }

            return null;
        }

        /// <summary>
        /// Prefers GetHeight(Vector3, by-ref) and falls back to GetHeight(float, float); null when
        /// neither exists.
        /// </summary>
        private static MethodInfo FindHeightmapGetHeightMethod(Type heightmapType)
        {
            MethodInfo[] methods = heightmapType.GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            for (int index = 0; index < methods.Length; index++)
            {
                MethodInfo method = methods[index];
                if (!string.Equals(method.Name, "GetHeight", StringComparison.Ordinal))
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters == null || parameters.Length != 2)
                {
                    continue;
                }

                if (parameters[0].ParameterType == typeof(Vector3)
                    && parameters[1].ParameterType.IsByRef)
                {
                    return method;
                }
            }

            for (int index = 0; index < methods.Length; index++)
            {
                MethodInfo method = methods[index];
                if (!string.Equals(method.Name, "GetHeight", StringComparison.Ordinal))
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters != null && parameters.Length == 2
                    && parameters[0].ParameterType == typeof(float)
                    && parameters[1].ParameterType == typeof(float))
                {
                    return method;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks up a static method by name and exact parameter types, including non-public ones.
        /// </summary>
        private static MethodInfo FindStaticMethod(Type type, string name, params Type[] parameterTypes)
        {
            if (type == null)
            {
                return null;
            }

            MethodInfo[] methods = type.GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            for (int index = 0; index < methods.Length; index++)
            {
                MethodInfo method = methods[index];
                if (!string.Equals(method.Name, name, StringComparison.Ordinal))
                {
                    continue;
                }

                if (MatchesParameters(method, parameterTypes))
                {
                    return method;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks up an instance method by name and exact parameter types, including non-public
        /// ones.
        /// </summary>
        private static MethodInfo FindInstanceMethod(Type type, string name, params Type[] parameterTypes)
        {
            if (type == null)
            {
                return null;
            }

            MethodInfo[] methods = type.GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            for (int index = 0; index < methods.Length; index++)
            {
                MethodInfo method = methods[index];
                if (!string.Equals(method.Name, name, StringComparison.Ordinal))
                {
                    continue;
                }

                if (MatchesParameters(method, parameterTypes))
                {
                    return method;
                }
            }

            return null;
        }

        /// <summary>
        /// An empty or null type list matches only parameterless methods. Otherwise the counts must
        /// agree and each type must be identical; conversions and base types are not accepted.
        /// </summary>
        private static bool MatchesParameters(MethodInfo method, Type[] parameterTypes)
        {
            ParameterInfo[] parameters = method.GetParameters();
            if (parameterTypes == null || parameterTypes.Length == 0)
            {
                return parameters == null || parameters.Length == 0;
            }

            if (parameters == null || parameters.Length != parameterTypes.Length)
            {
                return false;
            }

            for (int index = 0; index < parameterTypes.Length; index++)
            {
                if (parameters[index].ParameterType != parameterTypes[index])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Repaints the surface mask of every owned compiler within the radius according to mode,
        /// then saves each compiler and rebuilds its heightmap. The private fields are looked up by
        /// reflection on every call. Any exception is logged and makes the method return false.
        /// </summary>
        internal static bool PaintSurface(
            Vector3 center,
            float radius,
            bool square,
            StudioTerrainBrushMode mode)
        {
            if (!TryGetAffectedTerrainCompilers(center, radius))
            {
                return false;
            }

            try
            {
                foreach (TerrainComp compiler in AffectedTerrainCompilers)
                {
                    Heightmap heightmap = (Heightmap)typeof(TerrainComp)
                        .GetField("m_hmap", BindingFlags.Instance | BindingFlags.NonPublic)
                        .GetValue(compiler);
                    // A pending late update is handled with Poke(false) before the mask is read.
                    if (heightmap.m_doLateUpdate != 0)
                    {
                        heightmap.Poke(false);
                    }

                    Color[] mask = (Color[])typeof(TerrainComp)
                        .GetField("m_paintMask", BindingFlags.Instance | BindingFlags.NonPublic)
                        .GetValue(compiler);
                    bool[] modifiedPaint = (bool[])typeof(TerrainComp)
                        .GetField("m_modifiedPaint", BindingFlags.Instance | BindingFlags.NonPublic)
                        .GetValue(compiler);
                    int pitch = (int)typeof(TerrainComp)
                        .GetField("m_pitch", BindingFlags.Instance | BindingFlags.NonPublic)
                        .GetValue(compiler);
                    // The snapshot is taken before anything is written into the live mask arrays.
                    CaptureBeforeTerrainChange(compiler);

                    // Every mask cell of the compiler is tested, not just a window around the
                    // centre; a pitch of 64 means 4096 tests per compiler.
                    for (int vy = 0; vy < pitch; vy++)
                    {
                        for (int vx = 0; vx < pitch; vx++)
                        {
                            // The vertex-mask position is shifted by half a unit on x and z before
                            // the distance test.
                            Vector3 cell = heightmap.VertexMaskToWorld(vx, vy)
                                + new Vector3(0.5f, 0f, 0.5f);
                            float dx = cell.x - center.x;
                            float dz = cell.z - center.z;
                            bool inside = square
                                ? Mathf.Abs(dx) <= radius && Mathf.Abs(dz) <= radius
                                : dx * dx + dz * dz <= radius * radius;
                            if (!inside)
                            {
                                continue;
                            }

                            int index = vy * pitch + vx;
                            // Starts from the compiler's stored paint when the cell was modified
                            // before, otherwise from the heightmap's current paint. A mode not
                            // listed below keeps that value, but the cell is still marked
                            // modified.
                            Color value = modifiedPaint[index]
                                ? mask[index]
                                : heightmap.GetPaintMask(vx, vy);
                            switch (mode)
                            {
                                // RemoveGrass and DirtPath both write the dirt mask; RestoreGrass
                                // and ResetSurface both write the empty mask.
                                case StudioTerrainBrushMode.RemoveGrass:
                                    value = Heightmap.m_paintMaskDirt;
                                    break;
                                case StudioTerrainBrushMode.RestoreGrass:
                                    value = Heightmap.m_paintMaskNothing;
                                    break;
                                case StudioTerrainBrushMode.DirtPath:
                                    value = Heightmap.m_paintMaskDirt;
                                    break;
                                case StudioTerrainBrushMode.StonePath:
                                    value = Heightmap.m_paintMaskPaved;
                                    break;
                                case StudioTerrainBrushMode.Cultivate:
                                    value = Heightmap.m_paintMaskCultivated;
                                    break;
                                case StudioTerrainBrushMode.ResetSurface:
                                    value = Heightmap.m_paintMaskNothing;
                                    break;
                            }

                            mask[index] = value;
                            modifiedPaint[index] = true;
                        }
                    }

                    PersistTerrainCompiler(compiler);
                    heightmap.Poke(false, true);
                }

                // For a square brush, grass is reset out to the corner distance r·√2 plus one, so
                // radius 4 gives about 6.66. A round brush uses the radius plus one.
                ResetGrass(center, square ? radius * Mathf.Sqrt(2f) + 1f : radius + 1f);
                return true;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[AxiomTerrain] Bodenbelag: " + ex.GetBaseException().Message);
                return false;
            }
        }
    }
}
