/*
 * Edits the game's terrain for a studio tool, covering height brushes (raise, lower, smooth,
 * flatten, dig), surface paint, and stroke-based undo and redo. Most edits start with
 * TryGetAffectedTerrainCompilers, which fills a shared static list with the owned terrain
 * compilers near the point. The edit then snapshots each compiler once per stroke and changes its
 * private delta arrays, either directly through reflection or by invoking the compiler's own
 * level, raise and smooth methods. It ends in FinalizeTerrainCompChange, which saves, sends the
 * network object when owned, rebuilds heightmaps and resets grass. A stroke is bracketed by
 * BeginTerrainUndoStroke and EndTerrainUndoStroke, and the end call pushes the compilers that
 * actually changed as one batch. The working lists are static and cleared at the start of each
 * edit, so one edit must finish before the next begins.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValheimAxiom.Studio.Terrain
{
    internal static class ValheimTerrainBridge
    {
        /// <summary>
        /// Private TerrainComp fields copied into an undo snapshot. A name that does not exist at
        /// run time is skipped by both capture and restore. m_operations is stored but ignored when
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
        /// Snapshots taken before the first edit of the current stroke, keyed by compiler instance
        /// ID. Only the first capture per compiler is kept, so several edits in one stroke undo
        /// back to the state before all of them.
        /// </summary>
        private static readonly Dictionary<int, TerrainCompilerState> ActiveStrokeBefore =
            new Dictionary<int, TerrainCompilerState>();

        /// <summary>
        /// Finished strokes, newest on top, capped at 100 batches by EndTerrainUndoStroke. Undo
        /// moves a batch onto the redo stack and redo moves it back; only ClearRedoHistory empties
        /// the redo stack.
        /// </summary>
        private static readonly Stack<TerrainHistoryBatch> TerrainUndoStack = new Stack<TerrainHistoryBatch>();
        private static readonly Stack<TerrainHistoryBatch> TerrainRedoStack = new Stack<TerrainHistoryBatch>();

        /// <summary>
        /// One compiler plus copies of its history fields, keyed by field name.
        /// </summary>
        private sealed class TerrainCompilerState
        {
            public TerrainComp Compiler;
            public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        }

        /// <summary>
        /// One undoable stroke. Before and After are filled in pairs, so the same index refers to
        /// the same compiler in both lists.
        /// </summary>
        private sealed class TerrainHistoryBatch
        {
            public readonly List<TerrainCompilerState> Before = new List<TerrainCompilerState>();
            public readonly List<TerrainCompilerState> After = new List<TerrainCompilerState>();
        }

        /// <summary>
        /// Working lists refilled by TryGetAffectedTerrainCompilers, and AffectedHeightmaps also by
        /// FinalizeTerrainChange. FinalizeTerrainCompChange saves whatever compilers the list still
        /// holds, so no other lookup may run between an edit's own lookup and its finalize call.
        /// </summary>
        private static readonly List<Heightmap> AffectedHeightmaps = new List<Heightmap>(9);
        private static readonly List<TerrainComp> AffectedTerrainCompilers = new List<TerrainComp>(9);

        /// <summary>
        /// Heightmap vertex spacing in world units. It stays 2 unless EnsureInitialized reads a
        /// scale above 0.1 from the heightmap at the origin.
        /// </summary>
        private static float _gridCellSize = 2f;
        /// <summary>
        /// Reused raycast buffer. When a cast fills all 128 slots, SampleWaterSurfaceHeight repeats
        /// it with RaycastAll so no hit is lost.
        /// </summary>
        private static readonly RaycastHit[] WaterSurfaceHitBuffer = new RaycastHit[128];
        private static readonly RaycastHit[] TerrainHitBuffer = new RaycastHit[128];

        /// <summary>
        /// Dig prefab names that ApplyDigStamp tries in this order.
        /// </summary>
        private static readonly string[] DigPrefabCandidates = { "digg_v2", "digg" };

        /// <summary>
        /// Non-public TerrainComp fields read by the direct brushes: the heightmap, the grid width,
        /// the level and smooth delta arrays, and the per-vertex modified flags. These use only
        /// NonPublic binding, unlike the history lookups, which also include public members.
        /// </summary>
        private static readonly FieldInfo FlattenMapField = typeof(TerrainComp).GetField("m_hmap", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo FlattenWidthField = typeof(TerrainComp).GetField("m_width", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo FlattenLevelField = typeof(TerrainComp).GetField("m_levelDelta", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo FlattenSmoothField = typeof(TerrainComp).GetField("m_smoothDelta", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo FlattenModifiedField = typeof(TerrainComp).GetField("m_modifiedHeight", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Changes every vertex within the radius by writing the compilers' delta arrays directly.
        /// A positive depth lowers and a negative one raises. With smoothing, depth is ignored and
        /// each vertex moves toward the mean of nine ground samples. Returns false when no owned
        /// compiler is near or when anything throws.
        /// </summary>
        private static bool ApplyNeighbourBrush(Vector3 center, float radius, bool square, bool smoothing, float depth)
        {
            if (!TryGetAffectedTerrainCompilers(center, radius))
                return false;

            try
            {
                // Queued rebuilds are flushed first so the heights read below include earlier
                // edits.
                foreach (TerrainComp compiler in AffectedTerrainCompilers)
                {
                    Heightmap map = (Heightmap)FlattenMapField.GetValue(compiler);
                    if (map.HaveQueuedRebuild())
                        map.Poke(wait: false);
                }

                // Ground samples are cached by world x and z, since neighbouring vertices share
                // most of their 3×3 sample points.
                Dictionary<Vector2, float> samples = new Dictionary<Vector2, float>();
                Func<float, float, float> sampleHeight = (x, z) =>
                {
                    Vector2 key = new Vector2(x, z);
                    if (!samples.TryGetValue(key, out float height))
                    {
                        height = SampleGroundHeight(new Vector3(x, center.y, z));
                        samples[key] = height;
                    }

                    return height;
                };

                // Writes are collected and run only after every compiler has been read. If
                // anything throws during the computation, no array is changed.
                List<Action> writes = new List<Action>();
                foreach (TerrainComp compiler in AffectedTerrainCompilers)
                {
                    Heightmap map = (Heightmap)FlattenMapField.GetValue(compiler);
                    int width = (int)FlattenWidthField.GetValue(compiler);
                    float[] level = (float[])FlattenLevelField.GetValue(compiler);
                    float[] smooth = (float[])FlattenSmoothField.GetValue(compiler);
                    bool[] modified = (bool[])FlattenModifiedField.GetValue(compiler);
                    // Must come before any write so the undo snapshot holds the untouched arrays.
                    CaptureBeforeTerrainChange(compiler);

                    map.WorldToVertex(center, out int centerX, out int centerZ);
                    // Vertex half-extent of the scan, one cell wider than the radius. For example,
                    // radius 5 and scale 2 give ceil(2.5)+1 = 4 cells each way.
                    int cells = Mathf.CeilToInt(radius / map.m_scale) + 1;
                    // Bounds are clamped to 0..width inclusive because each row has width+1
                    // vertices, matching the index formula below.
                    for (int z = Mathf.Max(0, centerZ - cells); z <= Mathf.Min(width, centerZ + cells); z++)
                    {
                        for (int x = Mathf.Max(0, centerX - cells); x <= Mathf.Min(width, centerX + cells); x++)
                        {
                            // World position of the vertex, with the grid centred on the
                            // heightmap. For example, width 64, scale 1 and x = 32 give exactly
                            // the heightmap's own x.
                            float wx = map.transform.position.x + (x - width * 0.5f) * map.m_scale;
                            float wz = map.transform.position.z + (z - width * 0.5f) * map.m_scale;
                            float dx = wx - center.x;
                            float dz = wz - center.z;
                            // Square brushes use the larger axis distance, giving a square of
                            // half-side radius. Round brushes use Euclidean distance.
                            float distance = square ? Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) : Mathf.Sqrt(dx * dx + dz * dz);
                            if (distance > radius)
                                continue;

                            int index = z * (width + 1) + x;
                            float ground = map.GetHeight(x, z);
                            // Raise passes a negative depth, so this becomes a positive delta.
                            float delta = -depth;
                            if (smoothing)
                            {
                                float average = 0f;
                                for (int oz = -1; oz <= 1; oz++)
                                {
                                    for (int ox = -1; ox <= 1; ox++)
                                        average += sampleHeight(wx + ox * map.m_scale, wz + oz * map.m_scale);
                                }

                                // The weight falls from 1 at the centre to 0 at the edge. At half
                                // the radius SmoothStep gives 0.5, so fade is 0.5.
                                float fade = 1f - Mathf.SmoothStep(0f, 1f, distance / radius);
                                // The mean of nine world heights is converted into the heightmap's
                                // local space and compared with the vertex height. Only 65% of the
                                // gap, scaled by fade, is applied per pass. For example, a local
                                // target of 3, a vertex at 1 and fade 1 give a delta of 1.3.
                                delta = (average / 9f - map.transform.position.y - ground) * 0.65f * fade;
                            }

                            // The current offset is the sum of both delta arrays; the deferred
                            // write folds all of it into level.
                            float before = level[index] + smooth[index];
                            float after = before + delta;
                            // Without the unlimited flags the offset is kept within ±8, but a
                            // vertex already beyond a limit is only kept from moving further out.
                            // For example, before −3 with delta −10 gives −8, while before −10
                            // with delta −1 stays at −10.
                            if (!UnlimitedDepth)
                                after = Mathf.Max(Mathf.Min(-8f, before), after);
                            if (!UnlimitedHeight)
                                after = Mathf.Min(Mathf.Max(8f, before), after);
                            // Vertices whose new value is not finite are skipped rather than
                            // written.
                            if (float.IsNaN(after) || float.IsInfinity(after))
                                continue;

                            // Copied into a variable declared in this iteration so each deferred
                            // write keeps its own value and index.
                            float result = after;
                            writes.Add(() =>
                            {
                                level[index] = result;
                                smooth[index] = 0f;
                                modified[index] = true;
                            });
                        }
                    }
                }

                foreach (Action write in writes)
                    write();
                // Saves the compilers still in AffectedTerrainCompilers and rebuilds the
                // heightmaps. This relies on the list still holding the result of the lookup at
                // the top.
                FinalizeTerrainCompChange(center, radius);
                return true;
            }
            catch (Exception exception)
            {
                // The base exception's message is logged, so a reflection wrapper does not hide
                // the real cause.
                Debug.LogWarning("[AxiomTerrain] Terrain brush failed: " + exception.GetBaseException().Message);
                return false;
            }
        }
        /// <summary>
        /// When set, the direct brushes skip the −8 lower limit (UnlimitedDepth) or the +8 upper
        /// limit (UnlimitedHeight) on a vertex's offset. ApplyExactFlatten and the compiler's own
        /// methods do not read these flags.
        /// </summary>
        public static bool UnlimitedDepth;
        public static bool UnlimitedHeight;

        /// <summary>
        /// Caps used by the clamp helpers: stamp radius up to 4, depth per operation up to 1.5, dig
        /// sides up to 16 and brush radius up to 16.
        /// </summary>
        private const float MaxStampRadius = 4f;
        private const float MaxStampDepthPerOp = 1.5f;
        private const float MaxDigWidthLength = 16f;
        private const float MaxBrushRadius = 16f;

        /// <summary>
        /// Runs the one-time reflection setup first, so the value comes from a live heightmap when
        /// one existed at that moment.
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
        /// True once the networked scene exists; reading it also runs the one-time setup.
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
        /// Starts a stroke by dropping snapshots left over from an earlier one. Edits after this
        /// add the compilers they touch for the first time.
        /// </summary>
        public static void BeginTerrainUndoStroke()
        {
            ActiveStrokeBefore.Clear();
        }

        /// <summary>
        /// Closes a stroke by capturing each snapshotted compiler again and keeping it only if its
        /// history fields differ. A stroke that changed nothing adds no batch. Returns true only
        /// when a batch was pushed.
        /// </summary>
        public static bool EndTerrainUndoStroke()
        {
            if (ActiveStrokeBefore.Count == 0)
                return false;

            TerrainHistoryBatch batch = new TerrainHistoryBatch();
            foreach (TerrainCompilerState before in ActiveStrokeBefore.Values)
            {
                if (before == null || before.Compiler == null)
                    continue;

                TerrainCompilerState after = CaptureTerrainCompiler(before.Compiler);
                if (TerrainCompilerStatesEqual(before, after))
                    continue;

                batch.Before.Add(before);
                batch.After.Add(after);
            }

            // Cleared before the empty check so a stroke with no real change cannot leak into the
            // next one.
            ActiveStrokeBefore.Clear();
            if (batch.Before.Count == 0)
                return false;

            TerrainUndoStack.Push(batch);
            // ToArray lists the stack top first, so re-pushing from the second-to-last element
            // down to index 0 drops only the oldest batch and keeps the newest on top. For
            // example, 101 batches become 100.
            while (TerrainUndoStack.Count > 100)
            {
                TerrainHistoryBatch[] retained = TerrainUndoStack.ToArray();
                TerrainUndoStack.Clear();
                for (int index = retained.Length - 2; index >= 0; index--)
                    TerrainUndoStack.Push(retained[index]);
            }

            // Tells the selection history that a terrain step now sits on this stack.
            ValheimAxiom.Studio.Selection.StudioSelectionHover.RegisterTerrainUndoAction();
            return true;
        }

        /// <summary>
        /// Only this call empties the redo stack; ending a stroke does not.
        /// </summary>
        public static void ClearRedoHistory()
        {
            TerrainRedoStack.Clear();
        }

        /// <summary>
        /// Restores the Before states of the newest batch. When no state could be applied, false is
        /// returned and the popped batch goes to neither stack.
        /// </summary>
        public static bool UndoLastChange()
        {
            if (TerrainUndoStack.Count == 0)
                return false;

            TerrainHistoryBatch batch = TerrainUndoStack.Pop();
            if (!ApplyTerrainHistoryStates(batch.Before))
                return false;

            TerrainRedoStack.Push(batch);
            return true;
        }

        /// <summary>
        /// Reapplies the After states of the newest undone batch, with the same failure handling as
        /// UndoLastChange.
        /// </summary>
        public static bool RedoLastChange()
        {
            if (TerrainRedoStack.Count == 0)
                return false;

            TerrainHistoryBatch batch = TerrainRedoStack.Pop();
            if (!ApplyTerrainHistoryStates(batch.After))
                return false;

            TerrainUndoStack.Push(batch);
            return true;
        }

        /// <summary>
        /// Restores each snapshot, saves it, rebuilds its heightmap with wait true and resets grass
        /// within 32 units of the compiler. A failure on one compiler is logged and the rest
        /// continue. The result is true if at least one was restored.
        /// </summary>
        private static bool ApplyTerrainHistoryStates(List<TerrainCompilerState> states)
        {
            bool changed = false;
            for (int index = 0; index < states.Count; index++)
            {
                TerrainCompilerState state = states[index];
                if (state == null || state.Compiler == null)
                    continue;

                try
                {
                    RestoreTerrainCompiler(state);
                    PersistTerrainCompiler(state.Compiler);
                    // Looked up here with both public and non-public binding, unlike the cached
                    // FlattenMapField.
                    FieldInfo mapField = typeof(TerrainComp).GetField("m_hmap", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    Heightmap map = mapField != null ? mapField.GetValue(state.Compiler) as Heightmap : null;
                    if (map != null)
                        map.Poke(wait: true);
                    ResetGrass(state.Compiler.transform.position, 32f);
                    changed = true;
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("[AxiomTerrain] Undo/redo restore failed: " + exception.GetBaseException().Message);
                }
            }

            return changed;
        }

        /// <summary>
        /// Called by every editing path before it changes a compiler. Only the first call per
        /// compiler within a stroke takes a snapshot.
        /// </summary>
        private static void CaptureBeforeTerrainChange(TerrainComp compiler)
        {
            if (compiler == null)
                return;

            int id = compiler.GetInstanceID();
            if (!ActiveStrokeBefore.ContainsKey(id))
                ActiveStrokeBefore.Add(id, CaptureTerrainCompiler(compiler));
        }

        /// <summary>
        /// Copies each history field that exists on TerrainComp. Arrays are cloned so later writes
        /// to the live arrays do not change the snapshot; non-array values are stored as they are.
        /// </summary>
        private static TerrainCompilerState CaptureTerrainCompiler(TerrainComp compiler)
        {
            EnsureInitialized();
            TerrainCompilerState state = new TerrainCompilerState { Compiler = compiler };
            Type compilerType = typeof(TerrainComp);
            for (int index = 0; index < TerrainHistoryFields.Length; index++)
            {
                FieldInfo field = compilerType.GetField(TerrainHistoryFields[index], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null)
                    continue;

                object value = field.GetValue(compiler);
                Array array = value as Array;
                state.Values[field.Name] = array != null ? array.Clone() : value;
            }

            return state;
        }

        /// <summary>
        /// Writes each stored value back. Arrays are cloned again so the snapshot stays intact if
        /// the same batch is undone or redone later.
        /// </summary>
        private static void RestoreTerrainCompiler(TerrainCompilerState state)
        {
            Type compilerType = typeof(TerrainComp);
            foreach (KeyValuePair<string, object> pair in state.Values)
            {
                FieldInfo field = compilerType.GetField(pair.Key, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null)
                    continue;

                Array array = pair.Value as Array;
                field.SetValue(state.Compiler, array != null ? array.Clone() : pair.Value);
            }
        }

        /// <summary>
        /// Compares two snapshots field by field and element by element with object.Equals,
        /// skipping m_operations. A missing key, a different field count or a length mismatch
        /// counts as a difference.
        /// </summary>
        private static bool TerrainCompilerStatesEqual(TerrainCompilerState a, TerrainCompilerState b)
        {
            if (a == null || b == null || a.Values.Count != b.Values.Count)
                return false;

            foreach (KeyValuePair<string, object> pair in a.Values)
            {
                if (string.Equals(pair.Key, "m_operations", StringComparison.Ordinal))
                    continue;
                if (!b.Values.TryGetValue(pair.Key, out object other))
                    return false;

                Array array = pair.Value as Array;
                Array otherArray = other as Array;
                if (array == null || otherArray == null)
                {
                    if (!object.Equals(pair.Value, other))
                        return false;
                    continue;
                }

                if (array.Length != otherArray.Length)
                    return false;
                for (int index = 0; index < array.Length; index++)
                {
                    if (!object.Equals(array.GetValue(index), otherArray.GetValue(index)))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Casts the viewport mouse ray against the terrain layer only, up to 2000 units. A
        /// near-zero hit normal is replaced with straight up.
        /// </summary>
        public static bool TryGetGroundPoint(Camera camera, out Vector3 point, out Vector3 normal)
        {
            point = Vector3.zero;
            normal = Vector3.up;
            if (camera == null)
                return false;
            if (!ValheimAxiom.UI.Studio.WorkspaceCanvasModule.TryGetViewportMouseRay(camera, out Ray ray))
                return false;
            if (!RaycastTerrain(ray, out RaycastHit hit))
                return false;

            point = hit.point;
            normal = hit.normal.sqrMagnitude > 0.0001f ? hit.normal.normalized : Vector3.up;
            return true;
        }

        /// <summary>
        /// Casts straight down at the given position and returns the highest water
        /// surface hit, or the global water level when that is higher.
        /// </summary>
        private static float SampleWaterSurfaceHeight(float x, float z)
        {
            // The ray starts at height 5000 and runs 10000 down, so it covers heights from 5000 to
            // −5000, and trigger colliders are included.
            int count = Physics.RaycastNonAlloc(
                new Vector3(x, 5000f, z),
                Vector3.down,
                WaterSurfaceHitBuffer,
                10000f,
                ~0,
                QueryTriggerInteraction.Collide);

            RaycastHit[] hits = WaterSurfaceHitBuffer;
            // A full buffer may mean some hits did not fit, so the cast is repeated with
            // RaycastAll to get every hit.
            if (count == WaterSurfaceHitBuffer.Length)
            {
                hits = Physics.RaycastAll(new Vector3(x, 5000f, z), Vector3.down, 10000f, ~0, QueryTriggerInteraction.Collide);
                count = hits.Length;
            }

            // Stays negative infinity when no water is hit and no global water level can be read.
            float surface = float.NegativeInfinity;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    if (IsWaterSurfaceHit(hits[i]) && hits[i].point.y > surface)
                        surface = hits[i].point.y;
                }
            }

            try
            {
                if (ZoneSystem.instance != null && ZoneSystem.instance.m_waterLevel > surface)
                    surface = ZoneSystem.instance.m_waterLevel;
            }
            catch
            {
                // Ignore until Valheim's runtime is ready.
            }

            return surface;
        }

        /// <summary>
        /// Uses the ray through the screen centre, then lifts the point to the water surface when
        /// that surface is more than 0.05 above the terrain hit. This moves a point on a lake bed
        /// up to the surface.
        /// </summary>
        public static bool TryGetViewportCenterGroundPoint(Camera camera, out Vector3 point)
        {
            point = Vector3.zero;
            if (camera == null)
                return false;

            Ray ray = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            if (!RaycastTerrain(ray, out RaycastHit hit))
                return false;

            point = hit.point;
            float waterY = SampleWaterSurfaceHeight(point.x, point.z);
            if (waterY > point.y + 0.05f)
                point.y = waterY;

            return true;
        }

        /// <summary>
        /// Tries the heightmap first, then a downward ray against the terrain layer from height
        /// 5000. If both fail, the input y is returned unchanged.
        /// </summary>
        public static float SampleGroundHeight(Vector3 worldPoint)
        {
            if (Heightmap.GetHeight(worldPoint, out float height))
                return height;

            int mask = LayerMask.GetMask("terrain");
            if (Physics.Raycast(
                    new Vector3(worldPoint.x, 5000f, worldPoint.z),
                    Vector3.down,
                    out RaycastHit hit,
                    10000f,
                    mask,
                    QueryTriggerInteraction.Ignore))
            {
                return hit.point.y;
            }

            return worldPoint.y;
        }

        /// <summary>
        /// Unlike SampleGroundHeight, this hits every layer (triggers ignored), so objects standing
        /// on the ground count. The second ray, from 200 above fallbackY with length 500, is tried
        /// only after the first misses. fallbackY is returned when both miss.
        /// </summary>
        public static float RaycastGroundHeight(float x, float z, float fallbackY = 0f)
        {
            if (Physics.Raycast(
                    new Vector3(x, 5000f, z),
                    Vector3.down,
                    out RaycastHit hit,
                    10000f,
                    ~0,
                    QueryTriggerInteraction.Ignore))
            {
                return hit.point.y;
            }

            if (Physics.Raycast(
                    new Vector3(x, fallbackY + 200f, z),
                    Vector3.down,
                    out hit,
                    500f,
                    ~0,
                    QueryTriggerInteraction.Ignore))
            {
                return hit.point.y;
            }

            return fallbackY;
        }

        /// <summary>
        /// The radius is clamped to 0.5..16; the brush ignores depth when smoothing.
        /// </summary>
        public static bool ApplySmooth(Vector3 center, float radius, bool square = false)
        {
            radius = ClampBrushRadius(radius);
            return ApplyNeighbourBrush(center, radius, square, smoothing: true, depth: 0f);
        }

        /// <summary>
        /// The amount is clamped to 0.005..20 and passed as a negative depth, which the brush turns
        /// into a raise. The +8 limit still applies unless UnlimitedHeight is set.
        /// </summary>
        public static bool ApplyRaise(Vector3 center, float radius, float amount, bool square = false)
        {
            radius = ClampBrushRadius(radius);
            amount = Mathf.Clamp(amount, 0.005f, 20f);
            return ApplyNeighbourBrush(center, radius, square, smoothing: false, depth: -amount);
        }

        /// <summary>
        /// The depth per call is limited to 1.5, the same cap used for stamps.
        /// </summary>
        public static bool ApplyLower(Vector3 center, float radius, float depth, bool square = false)
        {
            radius = ClampBrushRadius(radius);
            depth = Mathf.Clamp(depth, 0.005f, MaxStampDepthPerOp);
            return ApplyNeighbourBrush(center, radius, square, smoothing: false, depth: depth);
        }

        /// <summary>
        /// A NaN target means flatten to the ground height under the centre.
        /// </summary>
        public static bool ApplyFlatten(Vector3 center, float radius, float targetHeight, bool square = false)
        {
            if (float.IsNaN(targetHeight))
                targetHeight = SampleGroundHeight(center);

            Vector3 target = center;
            target.y = targetHeight;
            return ApplyExactFlatten(target, ClampBrushRadius(radius), square);
        }

        /// <summary>
        /// Sizes are clamped to 1..16 and depth to 0.05..1.5, then the pit is levelled below the
        /// ground height sampled at the centre.
        /// </summary>
        public static bool ApplyDigRectangle(Vector3 center, float width, float length, float depth)
        {
            width = Mathf.Clamp(width, 1f, MaxDigWidthLength);
            length = Mathf.Clamp(length, 1f, MaxDigWidthLength);
            depth = ClampStampDepth(depth);
            float groundY = SampleGroundHeight(center);
            Vector3 groundCenter = center;
            groundCenter.y = groundY;
            return ApplyDigSquarePit(groundCenter, width, length, depth);
        }

        /// <summary>
        /// Levels a round area to depth below the ground at the centre, then smooths it with power
        /// 0.25.
        /// </summary>
        public static bool ApplyDigCircle(Vector3 center, float radius, float depth)
        {
            radius = ClampBrushRadius(radius);
            depth = ClampStampDepth(depth);
            Vector3 target = center;
            target.y = SampleGroundHeight(center) - depth;
            return InvokeTerrainCompLevel(target, radius, square: false, smoothPower: 0.25f);
        }

        private static float ClampBrushRadius(float radius)
        {
            return Mathf.Clamp(radius, 0.5f, MaxBrushRadius);
        }

        private static float ClampStampRadius(float radius)
        {
            return Mathf.Clamp(radius, 0.5f, MaxStampRadius);
        }

        private static float ClampStampDepth(float depth)
        {
            return Mathf.Clamp(depth, 0.05f, MaxStampDepthPerOp);
        }

        /// <summary>
        /// Levels a square whose half-side is half the longer side, at the ground height minus
        /// depth. For example, width 6 and length 10 give radius 5.
        /// </summary>
        private static bool ApplyDigSquarePit(Vector3 groundCenter, float width, float length, float depth)
        {
            EnsureInitialized();
            float groundY = SampleGroundHeight(groundCenter);
            float targetY = groundY - depth;
            Vector3 target = groundCenter;
            target.y = targetY;

            float radius = Mathf.Max(width, length) * 0.5f;
            return InvokeTerrainCompLevel(target, radius, square: true, smoothPower: 0.25f);
        }

        /// <summary>
        /// Digs by spawning a dig prefab, copying and clamping its TerrainModifier settings,
        /// applying it and then destroying the instance. Candidates are tried in order, and a
        /// missing prefab, failed spawn or exception moves on to the next. When square is set,
        /// every pass uses the first name.
        /// </summary>
        private static bool ApplyDigStamp(Vector3 center, float radius, float depth, bool square)
        {
            EnsureInitialized();
            if (ZNetScene.instance == null)
                return false;

            int beginIndex = 0;
            for (int index = beginIndex; index < DigPrefabCandidates.Length; index++)
            {
                string prefabName = square ? DigPrefabCandidates[0] : DigPrefabCandidates[index];
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab == null)
                    continue;

                // The first candidate name always gives a square shape.
                bool shapeSquare = square || string.Equals(prefabName, "digg_v2", StringComparison.OrdinalIgnoreCase);
                float groundY = SampleGroundHeight(center);
                Vector3 groundCenter = center;
                groundCenter.y = groundY;

                try
                {
                    // The spawned radius is clamped to 4, while activation below finalizes with
                    // the radius as given.
                    GameObject modifierInstance = SpawnDigModifier(prefab, prefabName, groundCenter, ClampStampRadius(radius), depth, shapeSquare);
                    if (modifierInstance == null)
                        continue;

                    ActivateDigModifier(modifierInstance, groundCenter, radius);
                    return true;
                }
                catch (Exception exception)
                {
                    Debug.LogWarning($"[AxiomTerrain] Dig stamp '{prefabName}' failed: {exception.Message}");
                }
            }

            return false;
        }

        /// <summary>
        /// Creates an inactive instance at the ground point with identity rotation and unit scale.
        /// Returns null when either the instance or the prefab lacks a TerrainModifier.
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
                return null;

            instance.transform.SetPositionAndRotation(groundCenter, Quaternion.identity);
            instance.transform.localScale = Vector3.one;

            TerrainModifier modifier = instance.GetComponent<TerrainModifier>();
            TerrainModifier prefabModifier = prefab.GetComponent<TerrainModifier>();
            if (modifier == null || prefabModifier == null)
                return null;

            CopyDigModifierFromPrefab(modifier, prefabModifier, radius, depth, square);
            return instance;
        }

        /// <summary>
        /// Level settings come from the prefab, with the caller's radius (at least 0.5) and a
        /// depth-limited offset. Smoothing is turned off for square digs.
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
        /// The offset magnitude is the smallest of the requested depth, the prefab's own magnitude
        /// (0.5 if that is near zero) and 1.5. It keeps the prefab's sign, or is negative when the
        /// prefab offset is near zero. For example, prefab −0.5 with depth 1.2 gives −0.5, and
        /// prefab 0 with depth 0.3 gives −0.3.
        /// </summary>
        private static float ResolveDigLevelOffset(float prefabOffset, float depth)
        {
            depth = ClampStampDepth(depth);
            float baseMagnitude = Mathf.Abs(prefabOffset) > 0.001f
                ? Mathf.Abs(prefabOffset)
                : 0.5f;
            float magnitude = Mathf.Min(depth, baseMagnitude, MaxStampDepthPerOp);
            if (Mathf.Abs(prefabOffset) > 0.001f)
                return Mathf.Sign(prefabOffset) * magnitude;

            return -magnitude;
        }

        /// <summary>
        /// Activates the instance, applies its modifier, saves the compiler under the centre
        /// (creating one if needed), rebuilds the nearby heightmaps and then destroys the temporary
        /// instance.
        /// </summary>
        private static void ActivateDigModifier(GameObject instance, Vector3 center, float radius)
        {
            if (instance == null)
                return;

            if (!instance.activeSelf)
                instance.SetActive(true);

            TerrainModifier modifier = instance.GetComponent<TerrainModifier>();
            if (modifier != null)
                InvokeTerrainModifierApply(modifier);

            object compiler = FindTerrainCompilerObject(center);
            FinalizeTerrainCompChange(center, radius, compiler);

            try
            {
                UnityEngine.Object.Destroy(instance);
            }
            catch
            {
                // Ignore.
            }
        }

        /// <summary>
        /// Applies a modifier by calling the first method found among Apply (cached), OnSpawned and
        /// Awake. Any exception is swallowed.
        /// </summary>
        private static void InvokeTerrainModifierApply(TerrainModifier modifier)
        {
            if (modifier == null)
                return;

            try
            {
                if (_terrainModifierApplyMethod != null)
                {
                    _terrainModifierApplyMethod.Invoke(modifier, null);
                    return;
                }

                MethodInfo onSpawned = typeof(TerrainModifier).GetMethod(
                    "OnSpawned",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (onSpawned != null)
                {
                    onSpawned.Invoke(modifier, null);
                    return;
                }

                MethodInfo awake = typeof(TerrainModifier).GetMethod(
                    "Awake",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (awake != null)
                    awake.Invoke(modifier, null);
            }
            catch
            {
                // Best-effort.
            }
        }

        /// <summary>
        /// Sets every vertex inside the shape to exactly center.y. Unlike the neighbour brush, it
        /// writes in place per compiler and applies no ±8 limit.
        /// </summary>
        private static bool ApplyExactFlatten(Vector3 center, float radius, bool square)
        {
            if (!TryGetAffectedTerrainCompilers(center, radius))
                return false;

            try
            {
                foreach (TerrainComp compiler in AffectedTerrainCompilers)
                {
                    Heightmap map = (Heightmap)FlattenMapField.GetValue(compiler);
                    int width = (int)FlattenWidthField.GetValue(compiler);
                    float[] level = (float[])FlattenLevelField.GetValue(compiler);
                    float[] smooth = (float[])FlattenSmoothField.GetValue(compiler);
                    bool[] modified = (bool[])FlattenModifiedField.GetValue(compiler);
                    if (map.HaveQueuedRebuild())
                        map.Poke(wait: false);
                    CaptureBeforeTerrainChange(compiler);

                    map.WorldToVertex(center, out int centerX, out int centerZ);
                    int cells = Mathf.CeilToInt(radius / map.m_scale) + 1;
                    // The target converted to the heightmap's local height.
                    float desired = center.y - map.transform.position.y;
                    for (int z = Mathf.Max(0, centerZ - cells); z <= Mathf.Min(width, centerZ + cells); z++)
                    {
                        for (int x = Mathf.Max(0, centerX - cells); x <= Mathf.Min(width, centerX + cells); x++)
                        {
                            float dx = map.transform.position.x + (x - width * 0.5f) * map.m_scale - center.x;
                            float dz = map.transform.position.z + (z - width * 0.5f) * map.m_scale - center.z;
                            bool inShape = square ? (Mathf.Abs(dx) <= radius && Mathf.Abs(dz) <= radius) : (dx * dx + dz * dz <= radius * radius);
                            if (!inShape)
                                continue;

                            int index = z * (width + 1) + x;
                            // The gap between target and current vertex height is added, and the
                            // old smooth delta is folded into level before smooth is zeroed, so
                            // level+smooth changes by exactly that gap. For example, level 1,
                            // smooth 0.5, height 4 and target 2 give level −0.5 and smooth 0.
                            level[index] += desired - map.GetHeight(x, z) + smooth[index];
                            smooth[index] = 0f;
                            modified[index] = true;
                        }
                    }
                }

                FinalizeTerrainCompChange(center, radius);
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[AxiomTerrain] Exact flatten failed: {exception.GetBaseException().Message}");
                return false;
            }
        }

        /// <summary>
        /// Calls the compiler's own level method on each affected compiler, then its smooth method
        /// when smoothPower exceeds 0.001 and that method was found. Returns false when no compiler
        /// is near, the level method was not found, or a call throws.
        /// </summary>
        private static bool InvokeTerrainCompLevel(Vector3 worldPos, float radius, bool square, float smoothPower)
        {
            if (!TryGetAffectedTerrainCompilers(worldPos, radius))
            {
                return false;
            }
            if (_terrainCompLevelMethod == null)
                return false;

            try
            {
                // The arguments are built once and reused for every compiler.
                object[] args = { worldPos, radius, square };
                for (int index = 0; index < AffectedTerrainCompilers.Count; index++)
                {
                    TerrainComp compiler = AffectedTerrainCompilers[index];
                    CaptureBeforeTerrainChange(compiler);
                    _terrainCompLevelMethod.Invoke(compiler, args);
                    if (smoothPower > 0.001f && _terrainCompSmoothMethod != null)
                    {
                        _terrainCompSmoothMethod.Invoke(
                            compiler,
                            new object[]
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
            catch (Exception exception)
            {
                Debug.LogWarning($"[AxiomTerrain] Level failed: {exception.GetBaseException().Message}");
                return false;
            }
        }

        /// <summary>
        /// Same flow as InvokeTerrainCompLevel, but using the compiler's raise method with amount
        /// and smoothPower passed through.
        /// </summary>
        private static bool InvokeTerrainCompRaise(Vector3 worldPos, float radius, float amount, bool square, float smoothPower)
        {
            if (!TryGetAffectedTerrainCompilers(worldPos, radius))
            {
                return false;
            }
            if (_terrainCompRaiseMethod == null)
                return false;

            try
            {
                object[] args = { worldPos, radius, amount, square, smoothPower };
                for (int index = 0; index < AffectedTerrainCompilers.Count; index++)
                {
                    CaptureBeforeTerrainChange(AffectedTerrainCompilers[index]);
                    _terrainCompRaiseMethod.Invoke(AffectedTerrainCompilers[index], args);
                }

                FinalizeTerrainCompChange(worldPos, radius);
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[AxiomTerrain] Raise failed: {exception.GetBaseException().Message}");
                return false;
            }
        }

        /// <summary>
        /// Same flow, using only the compiler's smooth method.
        /// </summary>
        private static bool InvokeTerrainCompSmooth(Vector3 worldPos, float radius, bool square, float smoothPower)
        {
            if (!TryGetAffectedTerrainCompilers(worldPos, radius))
            {
                return false;
            }
            if (_terrainCompSmoothMethod == null)
                return false;

            try
            {
                object[] args = { worldPos, radius, square, smoothPower };
                for (int index = 0; index < AffectedTerrainCompilers.Count; index++)
                {
                    CaptureBeforeTerrainChange(AffectedTerrainCompilers[index]);
                    _terrainCompSmoothMethod.Invoke(AffectedTerrainCompilers[index], args);
                }

                FinalizeTerrainCompChange(worldPos, radius);
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[AxiomTerrain] Smooth failed: {exception.GetBaseException().Message}");
                return false;
            }
        }

        /// <summary>
        /// Refills both shared lists with the heightmaps within the radius (at least 0.5) and their
        /// compilers, creating compilers where needed. A compiler is kept only if its network view
        /// is valid and this client owns it after trying to claim it. Errors on one heightmap are
        /// logged and skipped. Returns true when at least one compiler was kept.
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
                    continue;

                try
                {
                    // Fall back to creating the compiler when none exists yet.
                    TerrainComp compiler = TerrainComp.FindTerrainCompiler(heightmap.transform.position);
                    if (compiler == null)
                        compiler = heightmap.GetAndCreateTerrainCompiler();
                    if (compiler == null)
                        continue;

                    ZNetView netView = compiler.GetComponent<ZNetView>();
                    if (netView == null || !netView.IsValid())
                        continue;

                    // Take ownership so the changes can be saved.
                    if (!netView.IsOwner())
                        netView.ClaimOwnership();
                    if (!netView.IsOwner())
                        continue;

                    AffectedTerrainCompilers.Add(compiler);
                }
                catch (Exception exception)
                {
                    Debug.LogWarning($"[AxiomTerrain] Heightmap compiler unavailable: {exception.GetBaseException().Message}");
                }
            }

            return AffectedTerrainCompilers.Count > 0;
        }

        /// <summary>
        /// Saves every compiler left from the last lookup, then rebuilds the heightmaps and resets
        /// grass.
        /// </summary>
        private static void FinalizeTerrainCompChange(Vector3 center, float radius)
        {
            for (int index = 0; index < AffectedTerrainCompilers.Count; index++)
                PersistTerrainCompiler(AffectedTerrainCompilers[index]);
            FinalizeTerrainChange(center, radius);
        }

        /// <summary>
        /// Variant for a single compiler found separately, used after a dig stamp.
        /// </summary>
        private static void FinalizeTerrainCompChange(Vector3 center, float radius, object compiler)
        {
            PersistTerrainCompiler(compiler);
            FinalizeTerrainChange(center, radius);
        }

        /// <summary>
        /// Calls Save with false when its only parameter is a bool, and otherwise with no
        /// arguments. It then forces the compiler's network object to be sent when this client owns
        /// it. Does nothing if Save was not found.
        /// </summary>
        private static void PersistTerrainCompiler(object compiler)
        {
            if (compiler == null || _terrainCompSaveMethod == null)
                return;

            try
            {
                ParameterInfo[] parameters = _terrainCompSaveMethod.GetParameters();
                if (parameters != null && parameters.Length == 1 && parameters[0].ParameterType == typeof(bool))
                    _terrainCompSaveMethod.Invoke(compiler, new object[] { false });
                else
                    _terrainCompSaveMethod.Invoke(compiler, null);

                Component component = compiler as Component;
                ZNetView view = component != null ? component.GetComponent<ZNetView>() : null;
                if (view != null && view.IsValid() && view.IsOwner())
                    ZDOMan.instance.ForceSendZDO(view.GetZDO().m_uid);
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[AxiomTerrain] Terrain save failed: {exception.GetBaseException().Message}");
            }
        }

        /// <summary>
        /// Returns the compiler at the point, or creates one on the heightmap there. Returns null
        /// on failure.
        /// </summary>
        private static object FindTerrainCompilerObject(Vector3 worldPos)
        {
            EnsureInitialized();
            try
            {
                TerrainComp compiler = TerrainComp.FindTerrainCompiler(worldPos);
                if (compiler != null)
                    return compiler;

                Heightmap heightmap = Heightmap.FindHeightmap(worldPos);
                return heightmap != null ? heightmap.GetAndCreateTerrainCompiler() : null;
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[AxiomTerrain] Terrain compiler creation failed: {exception.GetBaseException().Message}");
                return null;
            }
        }

        /// <summary>
        /// Refills AffectedHeightmaps for the area, rebuilds each one with wait true and resets
        /// grass. A failing heightmap does not stop the others, and AffectedTerrainCompilers is
        /// left unchanged.
        /// </summary>
        private static void FinalizeTerrainChange(Vector3 center, float radius)
        {
            AffectedHeightmaps.Clear();
            Heightmap.FindHeightmap(center, Mathf.Max(0.5f, radius), AffectedHeightmaps);
            for (int index = 0; index < AffectedHeightmaps.Count; index++)
            {
                Heightmap heightmap = AffectedHeightmaps[index];
                if (heightmap == null)
                    continue;

                try
                {
                    heightmap.Poke(wait: true);
                }
                catch
                {
                    // Ignore heightmap poke errors during edits.
                }
            }

            ResetGrass(center, radius);
        }

        /// <summary>
        /// Reads a prefab's level radius. Returns 2 for a missing prefab or modifier, or for a
        /// radius of 0.1 or less.
        /// </summary>
        private static float ReadModifierLevelRadius(GameObject prefab)
        {
            if (prefab == null)
                return 2f;

            TerrainModifier modifier = prefab.GetComponent<TerrainModifier>();
            if (modifier == null)
                return 2f;

            return modifier.m_levelRadius > 0.1f ? modifier.m_levelRadius : 2f;
        }

        /// <summary>
        /// Terrain layer only, up to 2000 units, with triggers ignored.
        /// </summary>
        private static bool RaycastTerrain(Ray ray, out RaycastHit hit)
        {
            return Physics.Raycast(ray, out hit, 2000f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Walks from the hit collider up through its parents. A WaterVolume component, or a name
        /// containing "water" in any letter case, marks a water hit.
        /// </summary>
        private static bool IsWaterSurfaceHit(RaycastHit hit)
        {
            if (hit.collider == null)
                return false;

            for (Transform current = hit.collider.transform; current != null; current = current.parent)
            {
                if (current.GetComponent<WaterVolume>() != null)
                    return true;

                string name = current.name ?? string.Empty;
                if (name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("WaterPlane", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Prefers a network-aware instance and deactivates it so it stays inactive until
        /// ActivateDigModifier turns it on. Otherwise it falls back to a plain inactive clone.
        /// </summary>
        private static GameObject TryCreateInactiveModifier(GameObject prefab, Vector3 position, Quaternion rotation, string prefabName)
        {
            GameObject spawned = TryZNetSceneInstantiate(prefab, prefabName, position, rotation);
            if (spawned != null)
            {
                spawned.SetActive(false);
                spawned.transform.SetPositionAndRotation(position, rotation);
                return spawned;
            }

            return TryInactiveInstantiate(prefab, position, rotation);
        }

        /// <summary>
        /// Instantiates by name through the scene when the name is registered, and otherwise clones
        /// the prefab directly. A result counts only if it has a TerrainModifier; exceptions give
        /// null.
        /// </summary>
        private static GameObject TryZNetSceneInstantiate(GameObject prefab, string prefabName, Vector3 position, Quaternion rotation)
        {
            if (ZNetScene.instance == null)
                return null;

            try
            {
                if (!string.IsNullOrEmpty(prefabName) && ZNetScene.instance.GetPrefab(prefabName) != null)
                {
                    GameObject byName = TryInstantiateByName(prefabName, position, rotation);
                    if (IsValidDigInstance(byName))
                        return byName;
                }

                GameObject direct = UnityEngine.Object.Instantiate(prefab, position, rotation);
                if (IsValidDigInstance(direct))
                    return direct;
            }
            catch
            {
                // Instantiation may fail; fall back to the caller's alternative.
            }

            return null;
        }

        /// <summary>
        /// Finds the scene's Instantiate(string, Vector3, Quaternion) overload by reflection and
        /// returns null when no such overload exists.
        /// </summary>
        private static GameObject TryInstantiateByName(string prefabName, Vector3 position, Quaternion rotation)
        {
            MethodInfo method = FindInstanceMethod(typeof(ZNetScene), "Instantiate", typeof(string), typeof(Vector3), typeof(Quaternion));
            if (method == null)
                return null;

            return method.Invoke(ZNetScene.instance, new object[] { prefabName, position, rotation }) as GameObject;
        }

        /// <summary>
        /// Plain clone that is deactivated at once. Disabled network views in it, including those
        /// on inactive children, are re-enabled. An instance without a TerrainModifier is destroyed
        /// and null is returned.
        /// </summary>
        private static GameObject TryInactiveInstantiate(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            if (prefab == null)
                return null;

            try
            {
                GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
                if (go == null)
                    return null;

                go.SetActive(false);
                go.transform.SetPositionAndRotation(position, rotation);

                ZNetView[] views = go.GetComponentsInChildren<ZNetView>(true);
                if (views != null)
                {
                    for (int index = 0; index < views.Length; index++)
                    {
                        ZNetView view = views[index];
                        if (view != null && !view.enabled)
                            view.enabled = true;
                    }
                }

                if (IsValidDigInstance(go))
                    return go;

                UnityEngine.Object.Destroy(go);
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

        /// <summary>
        /// Finds the heightmap at a point and calls Generate and then Poke on it. Each is called
        /// with true when it takes one bool, or with no arguments when it takes none. Errors are
        /// ignored.
        /// </summary>
        private static void TriggerHeightmapRegen(Vector3 center)
        {
            if (_findHeightmapMethod == null)
                return;

            try
            {
                object heightmap = _findHeightmapMethod.Invoke(null, new object[] { center });
                if (heightmap == null)
                    return;

                if (_heightmapGenerateMethod != null)
                {
                    ParameterInfo[] parameters = _heightmapGenerateMethod.GetParameters();
                    if (parameters != null && parameters.Length == 1 && parameters[0].ParameterType == typeof(bool))
                        _heightmapGenerateMethod.Invoke(heightmap, new object[] { true });
                    else if (parameters != null && parameters.Length == 0)
                        _heightmapGenerateMethod.Invoke(heightmap, null);
                }

                if (_heightmapPokeMethod != null)
                {
                    ParameterInfo[] parameters = _heightmapPokeMethod.GetParameters();
                    if (parameters != null && parameters.Length == 1 && parameters[0].ParameterType == typeof(bool))
                        _heightmapPokeMethod.Invoke(heightmap, new object[] { true });
                    else if (parameters != null && parameters.Length == 0)
                        _heightmapPokeMethod.Invoke(heightmap, null);
                }
            }
            catch
            {
                // Heightmap regen not critical when prefab already forced a local update.
            }
        }

        /// <summary>
        /// Clears grass over a radius of at least 1; errors are ignored.
        /// </summary>
        private static void ResetGrass(Vector3 center, float radius)
        {
            try
            {
                if (ClutterSystem.instance != null)
                    ClutterSystem.instance.ResetGrass(center, Mathf.Max(1f, radius));
            }
            catch
            {
                // Clutter reset is cosmetic.
            }
        }

        // Cached reflection.

        private static bool _initialized;
        /// <summary>
        /// Reflection handles filled once by EnsureInitialized. Any of them may stay null when the
        /// member is not found, and the methods that use them check for null first.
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
        /// Runs once: the flag is set before any lookup, so a failure is logged and not retried.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (_initialized)
                return;

            _initialized = true;
            try
            {
                Type terrainCompType = typeof(TerrainComp);
                _terrainCompFindMethod = terrainCompType.GetMethod("FindTerrainCompiler", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                _terrainCompLevelMethod = FindTerrainCompShapeMethod(terrainCompType, "LevelTerrain");
                _terrainCompRaiseMethod = FindTerrainCompShapeMethod(terrainCompType, "RaiseTerrain");
                _terrainCompSmoothMethod = FindTerrainCompShapeMethod(terrainCompType, "SmoothTerrain");
                _terrainCompSaveMethod = terrainCompType.GetMethod("Save", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _terrainModifierApplyMethod = typeof(TerrainModifier).GetMethod("Apply", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                // Looked up by assembly-qualified name. A null result ends setup early, leaving
                // the TerrainComp handles set and the heightmap handles and grid size at their
                // defaults.
                Type heightmapType = Type.GetType("Heightmap, assembly_valheim");
                if (heightmapType == null)
                    return;

                _findHeightmapMethod = FindStaticMethod(heightmapType, "FindHeightmap", typeof(Vector3));
                _heightmapGetHeightMethod = FindHeightmapGetHeightMethod(heightmapType);
                _heightmapPokeMethod = FindInstanceMethod(heightmapType, "Poke", typeof(bool));
                if (_heightmapPokeMethod == null)
                    _heightmapPokeMethod = FindInstanceMethod(heightmapType, "Poke");
                _heightmapGenerateMethod = FindInstanceMethod(heightmapType, "Generate", typeof(bool));
                if (_heightmapGenerateMethod == null)
                    _heightmapGenerateMethod = FindInstanceMethod(heightmapType, "Generate");
                _heightmapScaleField = heightmapType.GetField("m_scale", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                if (_heightmapScaleField != null && _findHeightmapMethod != null)
                {
                    try
                    {
                        // Reads the scale of the heightmap at the world origin. When there is
                        // none, GridCellSize stays 2.
                        object sample = _findHeightmapMethod.Invoke(null, new object[] { Vector3.zero });
                        if (sample != null)
                        {
                            float scale = Convert.ToSingle(_heightmapScaleField.GetValue(sample));
                            if (scale > 0.1f)
                                _gridCellSize = scale;
                        }
                    }
                    catch
                    {
                        // Fall back to 2m default.
                    }
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[AxiomTerrain] Initialization failed: {exception.Message}");
            }
        }

        /// <summary>
        /// Returns the first instance method with this name that takes at least three parameters,
        /// the first being a Vector3. When several overloads match, the winner depends on
        /// reflection order.
        /// </summary>
        private static MethodInfo FindTerrainCompShapeMethod(Type terrainCompType, string name)
        {
            if (terrainCompType == null)
                return null;

            MethodInfo[] methods = terrainCompType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            for (int index = 0; index < methods.Length; index++)
            {
                MethodInfo method = methods[index];
                if (!string.Equals(method.Name, name, StringComparison.Ordinal))
                    continue;

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters == null || parameters.Length < 3)
                    continue;

                if (parameters[0].ParameterType != typeof(Vector3))
                    continue;

                return method;
            }

            return null;
        }

        /// <summary>
        /// Prefers GetHeight(Vector3, by-ref second parameter) and falls back to GetHeight(float,
        /// float). Returns null when neither exists.
        /// </summary>
        private static MethodInfo FindHeightmapGetHeightMethod(Type heightmapType)
        {
            MethodInfo[] methods = heightmapType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            for (int index = 0; index < methods.Length; index++)
            {
                MethodInfo method = methods[index];
                if (!string.Equals(method.Name, "GetHeight", StringComparison.Ordinal))
                    continue;

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters == null || parameters.Length != 2)
                    continue;

                if (parameters[0].ParameterType != typeof(Vector3) || !parameters[1].ParameterType.IsByRef)
                    continue;

                return method;
            }

            for (int index = 0; index < methods.Length; index++)
            {
                MethodInfo method = methods[index];
                if (!string.Equals(method.Name, "GetHeight", StringComparison.Ordinal))
                    continue;

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters == null || parameters.Length != 2)
                    continue;

                if (parameters[0].ParameterType != typeof(float) || parameters[1].ParameterType != typeof(float))
                    continue;

                return method;
            }

            return null;
        }

        /// <summary>
        /// Returns the first static method with this name whose parameter types match exactly.
        /// </summary>
        private static MethodInfo FindStaticMethod(Type type, string name, params Type[] parameterTypes)
        {
            if (type == null)
                return null;

            MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            for (int index = 0; index < methods.Length; index++)
            {
                MethodInfo method = methods[index];
                if (!string.Equals(method.Name, name, StringComparison.Ordinal))
                    continue;

                if (MatchesParameters(method, parameterTypes))
                    return method;
            }

            return null;
        }

        private static MethodInfo FindInstanceMethod(Type type, string name, params Type[] parameterTypes)
        {
            if (type == null)
                return null;

            MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            for (int index = 0; index < methods.Length; index++)
            {
                MethodInfo method = methods[index];
                if (!string.Equals(method.Name, name, StringComparison.Ordinal))
                    continue;

                if (MatchesParameters(method, parameterTypes))
                    return method;
            }

            return null;
        }

        /// <summary>
        /// No requested types means the method must take no parameters. Otherwise the counts must
        /// be equal and the types must match position by position.
        /// </summary>
        private static bool MatchesParameters(MethodInfo method, Type[] parameterTypes)
        {
            ParameterInfo[] parameters = method.GetParameters();
            if (parameterTypes == null || parameterTypes.Length == 0)
                return parameters == null || parameters.Length == 0;

            if (parameters == null || parameters.Length != parameterTypes.Length)
                return false;

            for (int index = 0; index < parameterTypes.Length; index++)
            {
                if (parameters[index].ParameterType != parameterTypes[index])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Paints the surface mask of every affected compiler inside the shape. Unlike the height
        /// brushes, it scans the whole pitch×pitch mask and saves and rebuilds each compiler as it
        /// goes. Grass is reset once at the end.
        /// </summary>
        internal static bool PaintSurface(Vector3 center, float radius, bool square, StudioTerrainBrushMode mode)
        {
            if (!TryGetAffectedTerrainCompilers(center, radius))
                return false;
            try
            {
                foreach (TerrainComp compiler in AffectedTerrainCompilers)
                {
                    Heightmap map = (Heightmap)typeof(TerrainComp).GetField("m_hmap", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(compiler);
                    // A pending late update is flushed before the mask is read.
                    if (map.m_doLateUpdate != 0)
                        map.Poke(wait: false);

                    Color[] paint = (Color[])typeof(TerrainComp).GetField("m_paintMask", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(compiler);
                    bool[] modified = (bool[])typeof(TerrainComp).GetField("m_modifiedPaint", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(compiler);
                    int pitch = (int)typeof(TerrainComp).GetField("m_pitch", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(compiler);
                    CaptureBeforeTerrainChange(compiler);
                    for (int z = 0; z < pitch; z++)
                    {
                        for (int x = 0; x < pitch; x++)
                        {
                            // The mask vertex position is shifted half a unit on x and z before
                            // the shape test.
                            Vector3 worldPosition = map.VertexMaskToWorld(x, z) + new Vector3(0.5f, 0f, 0.5f);
                            float dx = worldPosition.x - center.x;
                            float dz = worldPosition.z - center.z;
                            bool inside = square ? (Mathf.Abs(dx) <= radius && Mathf.Abs(dz) <= radius) : (dx * dx + dz * dz <= radius * radius);
                            if (!inside)
                                continue;
                            int index = z * pitch + x;
                            // Starts from the compiler's value if the cell was painted before, and
                            // otherwise from the heightmap's own mask. Modes without a case below
                            // keep that value.
                            Color value = modified[index] ? paint[index] : map.GetPaintMask(x, z);
                            switch (mode)
                            {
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
                            paint[index] = value;
                            modified[index] = true;
                        }
                    }
                    PersistTerrainCompiler(compiler);
                    map.Poke(false, true);
                }
                // A square reaches out to its corners, so the grass radius is the half-diagonal
                // plus 1. For example, radius 4 gives about 6.66 for a square and 5 for a circle.
                ResetGrass(center, square ? radius * Mathf.Sqrt(2f) + 1f : radius + 1f);
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[AxiomTerrain] Bodenbelag: " + exception.GetBaseException().Message);
                return false;
            }
        }
    }
}
