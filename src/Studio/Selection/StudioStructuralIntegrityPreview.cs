/*
 * Computes an estimated structural-support value for building pieces (WearNTear components) and
 * shows it as highlight colours and as on-screen forecasts of how many pieces could still be
 * stacked on top. Refresh, SetSelected, SetWorldInspection and ScanLoadedWorld choose the root
 * pieces. BeginCalculation turns the roots plus the selected pieces into a work queue, and Tick
 * drives ProcessPending a slice at a time, repeating whole passes until the cached values stop
 * changing. Each piece's value comes from TryEvaluate, which reads private bounds, material and
 * layer-mask data through reflection and combines the cached values of overlapping neighbours.
 * Finished values are published into Entries, which Tick, RefreshInspectionHighlight,
 * RemainingLabel and DrawNumbers read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;
using ValheimAxiom.Core;
using ValheimAxiom.UI.Studio;

namespace ValheimAxiom.Studio.Selection;

// Passive Valheim-wide structural preview.
internal static class StudioStructuralIntegrityPreview
{
    /// <summary>
    /// Published result for one piece. SupportColorValue is -1 when the piece has full support,
    /// otherwise a 0..1 value. Height feeds the stacking forecast, LabelCenter anchors the screen
    /// label, and Unsupported means the piece takes no-support wear while below its minimum
    /// support.
    /// </summary>
    private sealed class PreviewEntry
    {
        internal WearNTear Wear;
        internal float SupportColorValue;
        internal float Support;
        internal float Height;
        internal Vector3 LabelCenter;
        internal bool Unsupported;
    }

    /// <summary>
    /// One overlap box copied out of the piece's private bounds list; TryEvaluate collects the
    /// colliders inside each box as support candidates.
    /// </summary>
    private sealed class SupportBound
    {
        internal Vector3 Position;
        internal Vector3 Size;
        internal Quaternion Rotation;
    }

    /// <summary>
    /// A contact point below a piece's centre of mass, with the support it would pass on after
    /// vertical loss; two such points on opposite sides can brace a piece.
    /// </summary>
    private sealed class SupportPoint
    {
        internal Vector3 Position;
        internal float Value;
    }

    /// <summary>
    /// Published results keyed by the WearNTear component's instance id. Only ProcessPending adds
    /// entries, and only once a calculation has settled.
    /// </summary>
    private static readonly Dictionary<int, PreviewEntry> Entries = new(128);
    /// <summary>
    /// Working support values for the running calculation. Every queued piece starts at 0, so a
    /// piece reads whatever its neighbours reached earlier in this pass or in the previous one.
    /// </summary>
    private static readonly Dictionary<int, float> SupportCache = new(128);
    /// <summary>
    /// Overlap boxes per piece; BeginCalculation clears it, so boxes are read once per calculation.
    /// </summary>
    private static readonly Dictionary<int, List<SupportBound>> BoundCache = new();
    /// <summary>
    /// Pieces that could not be evaluated in the current pass; ProcessPending clears it at the
    /// start of every pass.
    /// </summary>
    private static readonly HashSet<int> Failed = new();
    private static readonly List<WearNTear> Roots = new();
    private static readonly Dictionary<int, WearNTear> Selected = new();
    private static readonly MethodInfo ResetMethod = typeof(WearNTear).GetMethod(
        "ResetHighlight", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    /// <summary>
    /// Pieces under the objects passed to the last Refresh. A neighbour under an
    /// EditorStagingMarker counts as support only if it is in this set.
    /// </summary>
    private static readonly HashSet<int> StagedIds = new();
    /// <summary>
    /// Deduplicates PendingWear. Neighbours are appended while a pass runs, and the pass loop reads
    /// Count each time, so they are evaluated in that same pass.
    /// </summary>
    private static readonly HashSet<int> QueuedIds = new();
    private static readonly List<WearNTear> PendingWear = new(128);
    /// <summary>
    /// Shared overlap buffer, doubled on demand up to 8192 colliders; it is kept after growing.
    /// </summary>
    private static Collider[] OverlapBuffer = new Collider[256];

    private static readonly BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly BindingFlags StaticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Private WearNTear members reached by reflection. When one is missing, the code either falls
    /// back or treats the piece as not evaluable.
    /// </summary>
    private static readonly FieldInfo BoundsField = typeof(WearNTear).GetField("m_bounds", InstanceFlags);
    private static readonly FieldInfo CollidersField = typeof(WearNTear).GetField("m_colliders", InstanceFlags);
    private static readonly FieldInfo SupportEnabledField = typeof(WearNTear).GetField("m_supports", InstanceFlags);
    private static readonly FieldInfo MaterialTypeField = typeof(WearNTear).GetField("m_materialType", InstanceFlags);
    private static readonly FieldInfo ComOffsetField = typeof(WearNTear).GetField("m_comOffset", InstanceFlags);
    private static readonly FieldInfo CorrectComField = typeof(WearNTear).GetField("m_forceCorrectCOMCalculation", InstanceFlags);
    private static readonly FieldInfo RayMaskField = typeof(WearNTear).GetField("s_rayMask", StaticFlags);
    private static readonly MethodInfo SetupCollidersMethod = typeof(WearNTear).GetMethod("SetupColliders", InstanceFlags);
    private static readonly MethodInfo MaterialPropertiesMethod = typeof(WearNTear).GetMethod("GetMaterialProperties", InstanceFlags);
    /// <summary>
    /// Field handles for the element type of the bounds list, valid only for _cachedBoundType.
    /// </summary>
    private static FieldInfo _boundPositionField;
    private static FieldInfo _boundSizeField;
    private static FieldInfo _boundRotationField;
    private static bool _changed;
    private static bool _unresolved;
    private static bool _running;
    /// <summary>
    /// Number of repeat passes in the current calculation, capped at 512.
    /// </summary>
    private static int _pass;
    private static float _nextRefresh;
    private static float _nextHighlightTime;
    /// <summary>
    /// int.MinValue means not resolved yet; GetSupportMask fills both values on its first call.
    /// </summary>
    private static int _terrainLayer = int.MinValue;
    private static int _supportMask = int.MinValue;
    private static int _pendingIndex;
    private static Type _cachedBoundType;
    private static GUIStyle _numberStyle;
    private static float _nextForecast;
    internal static bool MenuActive;
    internal static bool ConnectedPicking;

    /// <summary>
    /// Collects every WearNTear under the given objects, including inactive children, as both the
    /// staged set and the root list, then restarts the calculation. With world inspection on,
    /// ScanLoadedWorld replaces these roots with the loaded world pieces; staged pieces still join
    /// as neighbours through StagedIds.
    /// </summary>
    internal static void Refresh(IList<GameObject> stagedObjects)
    {
        if (stagedObjects == null) return;
        StagedIds.Clear();
        QueuedIds.Clear();
        PendingWear.Clear();
        for (int i = 0; i < stagedObjects.Count; i++)
        {
            GameObject stagedObject = stagedObjects[i];
            if (stagedObject == null) continue;
            WearNTear[] stagedWear = stagedObject.GetComponentsInChildren<WearNTear>(true);
            for (int j = 0; j < stagedWear.Length; j++)
            {
                if (stagedWear[j] == null) continue;
                int id = stagedWear[j].GetInstanceID();
                if (QueuedIds.Add(id)) PendingWear.Add(stagedWear[j]);
                StagedIds.Add(id);
            }
        }
        Roots.Clear();
        Roots.AddRange(PendingWear);
        if (WorldInspectionEnabled) ScanLoadedWorld(); else BeginCalculation();
    }

    /// <summary>
    /// Rebuilds the queue from the roots and the selected pieces and seeds every queued piece with
    /// 0 support, discarding earlier working values, bounds and failures. Published Entries stay in
    /// place until the new calculation finishes. An empty queue leaves _running false, so Tick
    /// retries after the two-second delay.
    /// </summary>
    private static void BeginCalculation()
    {
        PendingWear.Clear();
        QueuedIds.Clear();
        foreach (WearNTear wear in Roots) Queue(wear);
        foreach (WearNTear wear in Selected.Values) Queue(wear);
        SupportCache.Clear();
        foreach (WearNTear wear in PendingWear)
            if (wear != null) SupportCache[wear.GetInstanceID()] = 0f;
        BoundCache.Clear();
        Failed.Clear();
        _pendingIndex = 0;
        _pass = 0;
        _changed = false;
        _running = PendingWear.Count > 0;
        _nextRefresh = Time.unscaledTime + 2f;
    }

    /// <summary>
    /// Adds a piece to the running queue at most once and gives it a 0 support value unless it
    /// already has one, so lookups in TryEvaluate find a value.
    /// </summary>
    private static void Queue(WearNTear wear)
    {
        if (wear != null && QueuedIds.Add(wear.GetInstanceID()))
        {
            PendingWear.Add(wear);
            if (!SupportCache.ContainsKey(wear.GetInstanceID()))
                SupportCache[wear.GetInstanceID()] = 0f;
        }
    }

    /// <summary>
    /// Cancels any pending ResetHighlight invoke, then calls ResetHighlight directly; any exception
    /// from reflection is swallowed.
    /// </summary>
    private static void Reset(WearNTear wear)
    {
        if (wear == null) return;
        try
        {
            wear.CancelInvoke("ResetHighlight");
            ResetMethod?.Invoke(wear, null);
        }
        catch { }
    }

    /// <summary>
    /// Kept as a no-op, so hovering changes no highlight.
    /// </summary>
    internal static void SetHover(WearNTear wear)
    {
        // Hovering is intentionally passive.
    }
    /// <summary>
    /// A newly selected piece without a published entry joins the running calculation, or starts a
    /// new one when none is running. Deselecting removes the piece and clears its highlight.
    /// Zeroing _nextHighlightTime makes the next Tick repaint at once.
    /// </summary>
    internal static void SetSelected(WearNTear wear, bool selected)
    {
        if (wear == null) return;
        int id = wear.GetInstanceID();
        if (selected)
        {
            Selected[id] = wear;
            if (!Entries.ContainsKey(id))
            {
                if (_running) Queue(wear);
                else BeginCalculation();
            }
        }
        else
        {
            Selected.Remove(id);
            Reset(wear);
        }
        _nextHighlightTime = 0f;
    }

    /// <summary>
    /// Succeeds only when a published entry exists and holds this same component. The value is -1
    /// for full support, otherwise 0..1.
    /// </summary>
    internal static bool TryGetColorValue(WearNTear wear, out float value)
    {
        value = -1f;
        if (wear == null) return false;
        if (!Entries.TryGetValue(wear.GetInstanceID(), out var entry) || entry == null || entry.Wear != wear) return false;
        value = entry.SupportColorValue;
        return true;
    }

    /// <summary>
    /// Runs once per frame. When idle, it rescans the world every 5 s (with inspection on) and
    /// recalculates every 2 s. While running, it evaluates up to 96 pieces. Highlights are redrawn
    /// at most every 0.14 s: inside the menu, with colours, or reset when colours are off; outside
    /// the menu, with the standard highlight. Without world inspection, only selected pieces are
    /// drawn.
    /// </summary>
    internal static void Tick()
    {
        if (WorldInspectionEnabled && !_running && Time.unscaledTime >= _nextWorldScan)
            ScanLoadedWorld();
        if (!_running && Time.unscaledTime >= _nextRefresh) BeginCalculation();
        if (_running) ProcessPending(96);
        if (Entries.Count == 0 || Time.unscaledTime < _nextHighlightTime) return;
        _nextHighlightTime = Time.unscaledTime + 0.14f;
        RemoveDeadEntries();
        foreach (var entry in Entries.Values)
        {
            if (entry == null || entry.Wear == null || !entry.Wear.gameObject.activeInHierarchy) continue;
            if (!WorldInspectionEnabled && !Selected.ContainsKey(entry.Wear.GetInstanceID())) continue;
            try
            {
                if (MenuActive)
                {
                    if (ShowColors) HighlightStructure(entry);
                    else Reset(entry.Wear);
                }
                else
                    entry.Wear.Highlight();
                // Cancels the highlight's pending reset so the highlight stays until the next
                // refresh.
                entry.Wear.CancelInvoke("ResetHighlight");
            }
            catch { }
        }
    }

    /// <summary>
    /// Clears highlights on every published piece except the selected ones.
    /// </summary>
    internal static void SuspendHighlights()
    {
        foreach (var entry in Entries.Values)
        {
            if (entry != null && entry.Wear != null && !Selected.ContainsKey(entry.Wear.GetInstanceID())) Reset(entry.Wear);
        }
    }


    /// <summary>
    /// Drops all highlights, turns world inspection off and empties every queue, cache and result,
    /// so the next Tick with no roots finds nothing to do.
    /// </summary>
    internal static void Clear()
    {
        foreach (var entry in Entries.Values)
        {
            if (entry == null || entry.Wear == null) continue;
            try
            {
                var resetMethod = typeof(WearNTear).GetMethod("ResetHighlight", InstanceFlags);
                if (resetMethod != null) resetMethod.Invoke(entry.Wear, null);
            }
            catch { }
        }
        WorldInspectionEnabled = false;
        Entries.Clear();
        SupportCache.Clear();
        BoundCache.Clear();
        Failed.Clear();
        Roots.Clear();
        Selected.Clear();
        _running = false;
        StagedIds.Clear();
        QueuedIds.Clear();
        PendingWear.Clear();
        _pendingIndex = 0;
    }


    /// <summary>
    /// Evaluates queued pieces from _pendingIndex onward and stops after the budget or 3 ms,
    /// resuming on the next call. A finished pass repeats while any value moved by more than 0.001
    /// or a neighbour was unresolved. When the passes settle, or after 512 of them, the results are
    /// published.
    /// </summary>
    private static void ProcessPending(int budget)
    {
        // A new pass starts, so failures and unresolved flags from the previous pass no longer
        // apply.
        if (_pendingIndex == 0)
        {
            Failed.Clear();
            _unresolved = false;
        }
        Stopwatch frameTimer = Stopwatch.StartNew();
        int processed = 0;
        while (processed < budget && _pendingIndex < PendingWear.Count)
        {
            WearNTear wear = PendingWear[_pendingIndex];
            if (wear != null && wear.gameObject.activeInHierarchy)
            {
                int id = wear.GetInstanceID();
                SupportCache.TryGetValue(id, out float previous);
                if (TryEvaluate(wear, out float current))
                {
                    SupportCache[id] = current;
                    if (Mathf.Abs(current - previous) > 0.001f) _changed = true;
                }
                else Failed.Add(id);
            }
            // The piece just evaluated still counts as done before the time limit ends this slice.
            if (frameTimer.ElapsedMilliseconds >= 3L) { _pendingIndex++; break; }
            processed++;
            _pendingIndex++;
        }
        // Not at the end of the list yet; the next Tick continues from here.
        if (_pendingIndex < PendingWear.Count) return;
        // Background chains can span several pieces. Reusing the bounded pass budget lets supports
        // deeper in the chain feed their neighbours before the preview catches up.
        if ((_changed || _unresolved) && ++_pass < 512)
        {
            _changed = false;
            _pendingIndex = 0;
            return;
        }
        // The calculation has settled: schedule the next one, then publish. Failed pieces lose
        // their entry and highlight, and the rest get a new or updated entry.
        _running = false;
        _nextRefresh = Time.unscaledTime + 2f;

        foreach (WearNTear wear in PendingWear)
        {
            if (wear == null) continue;
            int id = wear.GetInstanceID();
            if (Failed.Contains(id))
            {
                if (Entries.TryGetValue(id, out PreviewEntry invalidEntry) && invalidEntry != null)
                {
                    Reset(invalidEntry.Wear);
                    Entries.Remove(id);
                }
                continue;
            }
            if (!SupportCache.TryGetValue(id, out float support)) continue;
            if (!TryGetColorValue(wear, support, out float colorValue) ||
                !TryGetMaterialProperties(wear, out _, out float minSupport, out _, out _)) continue;
            if (!Entries.TryGetValue(id, out var entry)) Entries[id] = entry = new PreviewEntry { Wear = wear };
            // Unsupported only for pieces that take no-support wear; e.g. with min 10, a support
            // of 8 marks it.
            bool newlyUnsupported = wear.m_noSupportWear && support < minSupport;
            // A piece that has recovered loses its old highlight, unless it is selected, in which
            // case Tick repaints it.
            if (entry.Unsupported && !newlyUnsupported && !Selected.ContainsKey(id)) Reset(wear);
            entry.Unsupported = newlyUnsupported;
            entry.SupportColorValue = colorValue;
            entry.Support = support;
            entry.Height = GetPieceHeight(wear, out entry.LabelCenter);
        }
    }

    /// <summary>
    /// Keys are collected first because a Dictionary cannot be changed while it is being
    /// enumerated.
    /// </summary>
    private static void RemoveDeadEntries()
    {
        List<int> dead = null;
        foreach (var pair in Entries)
        {
            if (pair.Value != null && pair.Value.Wear != null) continue;
            dead ??= new List<int>();
            dead.Add(pair.Key);
        }
        if (dead == null) return;
        for (int i = 0; i < dead.Count; i++) Entries.Remove(dead[i]);
    }

    /// <summary>
    /// Computes one piece's support from its overlap boxes. Terrain contact gives full support
    /// (max). Any solid collider that does not belong to a piece returns max at once. Otherwise,
    /// the best value passed on by a neighbour wins, capped at max. Returns false, marking the
    /// piece failed, when bounds or material data are missing, the buffer overflows, a neighbour
    /// failed this pass, or an exception occurs.
    /// </summary>
    private static bool TryEvaluate(WearNTear wear, out float support)
    {
        support = 0f;
        if (wear == null) return false;
        int id = wear.GetInstanceID();
        try
        {
            // SetupColliders is invoked before m_bounds is read, so the list is filled for pieces
            // that have not built it yet.
            if (!BoundCache.TryGetValue(id, out List<SupportBound> bounds))
            {
                EnsureBounds(wear);
                bounds = ReadBounds(wear);
                BoundCache[id] = bounds;
            }
            if (bounds == null || bounds.Count == 0) return false;
            if (!TryGetMaterialProperties(wear, out float max, out float min, out float horizontalLoss, out float verticalLoss)) return false;
            Vector3 com = GetCenterOfMass(wear);
            bool grounded = false;
            float maximumSupport = 0f;
            List<SupportPoint> supportPoints = new(8);
            int mask = GetSupportMask();
            Collider[] ownColliders = CollidersField != null ? CollidersField.GetValue(wear) as Collider[] : null;
            for (int i = 0; i < bounds.Count; i++)
            {
                SupportBound bound = bounds[i];
                // When the buffer comes back full, there may have been more hits, so it doubles
                // and the query repeats. A buffer still full at 8192 entries fails the piece
                // rather than using a partial list.
                int count = Physics.OverlapBoxNonAlloc(bound.Position, bound.Size, OverlapBuffer, bound.Rotation, mask);
                while (count == OverlapBuffer.Length && OverlapBuffer.Length < 8192)
                {
                    OverlapBuffer = new Collider[OverlapBuffer.Length * 2];
                    count = Physics.OverlapBoxNonAlloc(bound.Position, bound.Size, OverlapBuffer, bound.Rotation, mask);
                }
                if (count == OverlapBuffer.Length) return false;
                for (int j = 0; j < count; j++)
                {
                    Collider candidate = OverlapBuffer[j];
                    // Skips triggers, colliders on rigidbodies and the piece's own colliders, so a
                    // piece never supports itself.
                    if (candidate == null || candidate.isTrigger || candidate.attachedRigidbody != null || IsOwnCollider(candidate, ownColliders)) continue;
                    if (_terrainLayer >= 0 && candidate.gameObject.layer == _terrainLayer)
                    {
                        grounded = true;
                        continue;
                    }
                    WearNTear other = candidate.GetComponentInParent<WearNTear>();
                    if (other == null)
                    {
                        support = max;
                        SupportCache[id] = support;
                        return true;
                    }
                    // Skips neighbours with supports disabled, the piece itself, inactive pieces,
                    // and staged pieces that were not passed to Refresh.
                    if (SupportEnabledField != null && !Convert.ToBoolean(SupportEnabledField.GetValue(other))) continue;
                    if (other == wear || !other.gameObject.activeInHierarchy) continue;
                    if (other.GetComponentInParent<EditorStagingMarker>() != null && !StagedIds.Contains(other.GetInstanceID())) continue;
                    int otherId = other.GetInstanceID();
                    // The neighbour joins the queue, so support spreads outward from the roots
                    // through every touching piece.
                    Queue(other);
                    // Failure spreads upward: a piece resting on a failed neighbour fails in the
                    // same pass.
                    if (Failed.Contains(otherId))
                    {
                        Failed.Add(id);
                        return false;
                    }
                    if (!SupportCache.TryGetValue(otherId, out float otherSupport))
                    {
                        _unresolved = true;
                        return false;
                    }
                    Vector3 otherCom = GetCenterOfMass(other);
                    // Distance is centre of mass to centre of mass plus 0.1. Without forced
                    // correct centre-of-mass calculation, the shorter distance to the neighbour's
                    // origin is used. Example: neighbour support 100, horizontal loss 0.1,
                    // distance 2 gives 100 - 0.1*2*100 = 80.
                    float distance = Vector3.Distance(com, otherCom) + 0.1f;
                    float verticalDistance = Vector3.Distance(com, other.transform.position) + 0.1f;
                    bool corrected = CorrectComField != null && Convert.ToBoolean(CorrectComField.GetValue(wear));
                    if (verticalDistance < distance && !corrected) distance = verticalDistance;
                    maximumSupport = Mathf.Max(maximumSupport, otherSupport - horizontalLoss * distance * otherSupport);
                    Vector3 point = FindSupportPoint(com, other, candidate);
                    // Contacts more than 0.05 above the centre of mass add no slope or bracing
                    // value, though the horizontal value above still counts.
                    if (point.y >= com.y + 0.05f) continue;
                    Vector3 direction = (point - com).normalized;
                    // The slope maps the downward component to 0..1: straight down (y = -1) gives
                    // acos(0)/(π/2) = 1, so only vertical loss applies; nearly level gives about
                    // 0, so loss approaches horizontal loss.
                    if (direction.y < 0f)
                    {
                        float slope = Mathf.Acos(1f - Mathf.Abs(direction.y)) / (Mathf.PI * 0.5f);
                        float slopeLoss = Mathf.Lerp(horizontalLoss, verticalLoss, slope);
                        maximumSupport = Mathf.Max(maximumSupport, otherSupport - slopeLoss * distance * otherSupport);
                    }
                    supportPoints.Add(new SupportPoint { Position = point, Value = otherSupport - verticalLoss * distance * otherSupport });
                }
            }
            // Terrain contact means full support, whatever the neighbours give.
            if (grounded) support = max;
            else
            {
                // Two support points whose horizontal directions from the centre of mass are at
                // least 100° apart brace the piece with their average. Example: values 70 and 90
                // on opposite sides give 80 if that beats the best single value.
                for (int first = 0; first < supportPoints.Count - 1; first++)
                {
                    Vector3 firstDirection = supportPoints[first].Position - com;
                    firstDirection.y = 0f;
                    for (int second = first + 1; second < supportPoints.Count; second++)
                    {
                        float average = (supportPoints[first].Value + supportPoints[second].Value) * 0.5f;
                        if (average <= maximumSupport) continue;
                        Vector3 secondDirection = supportPoints[second].Position - com;
                        secondDirection.y = 0f;
                        if (Vector3.Angle(firstDirection, secondDirection) >= 100f) maximumSupport = average;
                    }
                }
                support = Mathf.Min(maximumSupport, max);
            }
            SupportCache[id] = support;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Rebuilds the piece's collider and bounds data; it does nothing if either reflection handle
    /// is missing.
    /// </summary>
    private static void EnsureBounds(WearNTear wear)
    {
        if (BoundsField == null || SetupCollidersMethod == null) return;
        SetupCollidersMethod.Invoke(wear, null);
    }

    /// <summary>
    /// Copies position, size and rotation out of each element of m_bounds. Returns null when the
    /// field is not enumerable or an element type lacks one of the fields, which makes TryEvaluate
    /// fail the piece.
    /// </summary>
    private static List<SupportBound> ReadBounds(WearNTear wear)
    {
        if (BoundsField == null) return null;
        object values = BoundsField.GetValue(wear);
        if (!(values is System.Collections.IEnumerable enumerable)) return null;
        List<SupportBound> result = new();
        foreach (object item in enumerable)
        {
            if (item == null) continue;
            // Field handles are looked up again only when the element type differs from the last
            // one seen.
            CacheBoundFields(item.GetType());
            if (_boundPositionField == null || _boundSizeField == null || _boundRotationField == null) return null;
            result.Add(new SupportBound
            {
                Position = (Vector3)_boundPositionField.GetValue(item),
                Size = (Vector3)_boundSizeField.GetValue(item),
                Rotation = (Quaternion)_boundRotationField.GetValue(item)
            });
        }
        return result;
    }

    private static void CacheBoundFields(Type type)
    {
        if (type == _cachedBoundType) return;
        _cachedBoundType = type;
        _boundPositionField = type.GetField("m_pos", InstanceFlags);
        _boundSizeField = type.GetField("m_size", InstanceFlags);
        _boundRotationField = type.GetField("m_rot", InstanceFlags);
    }

    /// <summary>
    /// The four values are out parameters, so reflection writes them back into the arguments array.
    /// A max support of 0 or less counts as no data.
    /// </summary>
    private static bool TryGetMaterialProperties(WearNTear wear, out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        maxSupport = minSupport = horizontalLoss = verticalLoss = 0f;
        if (MaterialPropertiesMethod == null) return false;
        object[] arguments = { 0f, 0f, 0f, 0f };
        MaterialPropertiesMethod.Invoke(wear, arguments);
        maxSupport = Convert.ToSingle(arguments[0]);
        minSupport = Convert.ToSingle(arguments[1]);
        horizontalLoss = Convert.ToSingle(arguments[2]);
        verticalLoss = Convert.ToSingle(arguments[3]);
        return maxSupport > 0f;
    }

    /// <summary>
    /// Full support gives -1, shown in blue. Otherwise the scale runs from min up to half of max.
    /// Example: max 100, min 10 gives a span of 40, so support 30 maps to 0.5 (yellow) and 50 or
    /// more maps to 1 (green).
    /// </summary>
    private static bool TryGetColorValue(WearNTear wear, float support, out float value)
    {
        value = -1f;
        if (!TryGetMaterialProperties(wear, out float max, out float min, out _, out _)) return false;
        if (support >= max) return true;
        value = Mathf.Clamp01((support - min) / (max * 0.5f - min));
        return true;
    }

    /// <summary>
    /// World-space centre of mass: the stored offset rotated into the piece's frame; with no offset
    /// field, the origin.
    /// </summary>
    private static Vector3 GetCenterOfMass(WearNTear wear)
    {
        Vector3 offset = ComOffsetField != null ? (Vector3)ComOffsetField.GetValue(wear) : Vector3.zero;
        return wear.transform.position + wear.transform.rotation * offset;
    }

    /// <summary>
    /// Unity only supports ClosestPoint on convex colliders. A non-convex mesh is therefore probed
    /// with a 10-unit ray straight down, and when the ray misses, the midpoint between both centres
    /// of mass is used.
    /// </summary>
    private static Vector3 FindSupportPoint(Vector3 com, WearNTear other, Collider collider)
    {
        if (collider is MeshCollider meshCollider && !meshCollider.convex)
        {
            if (meshCollider.Raycast(new Ray(com, Vector3.down), out RaycastHit hit, 10f)) return hit.point;
            return (com + GetCenterOfMass(other)) * 0.5f;
        }
        return collider.ClosestPoint(com);
    }

    private static bool IsOwnCollider(Collider candidate, Collider[] own)
    {
        if (own == null) return false;
        for (int i = 0; i < own.Length; i++) if (own[i] == candidate) return true;
        return false;
    }

    /// <summary>
    /// Resolved once: the game's own ray mask, or a mask of named layers when that is missing or
    /// zero. NameToLayer returns -1 for an unknown layer, which turns the terrain check in
    /// TryEvaluate off.
    /// </summary>
    private static int GetSupportMask()
    {
        if (_supportMask != int.MinValue) return _supportMask;
        try
        {
            _supportMask = RayMaskField != null ? Convert.ToInt32(RayMaskField.GetValue(null)) : 0;
        }
        catch { _supportMask = 0; }
        if (_supportMask == 0) _supportMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
        _terrainLayer = LayerMask.NameToLayer("terrain");
        return _supportMask;
    }

    internal static bool WorldInspectionEnabled { get; private set; }
    internal static bool ShowColors = true;
    internal static bool ShowNumbers = true;
    internal static bool UseBuildPiece = true;
    private static readonly Dictionary<int, string> ForecastLabels = new();
    private static float _nextWorldScan;

    /// <summary>
    /// Status text: the queue size and the 1-based pass number while running, otherwise the number
    /// of published pieces.
    /// </summary>
    internal static string InspectionStatus
    {
        get
        {
            return _running
                ? "Prüfung läuft: " + PendingWear.Count + " Bauteile, Durchlauf " + (_pass + 1)
                : Entries.Count + " Bauteile berechnet";
        }
    }

    /// <summary>
    /// Turning inspection off clears every published highlight and recalculates from the selected
    /// pieces alone. Old entries remain, but Tick only draws selected ones.
    /// </summary>
    internal static void SetWorldInspection(bool enabled)
    {
        WorldInspectionEnabled = enabled;
        ForecastLabels.Clear();
        _nextForecast = 0f;
        if (enabled) { ScanLoadedWorld(); }
        else
        {
            foreach (var entry in Entries.Values) Reset(entry.Wear);
            Roots.Clear();
            BeginCalculation();
        }
    }

    /// <summary>
    /// Uses every active loaded piece that is not under an EditorStagingMarker as a root, then
    /// restarts the calculation; Tick repeats this every 5 s while idle.
    /// </summary>
    internal static void ScanLoadedWorld()
    {
        Roots.Clear();
        foreach (WearNTear wear in WearNTear.GetAllInstances())
        {
            if (wear == null || !wear.gameObject.activeInHierarchy) continue;
            if (wear.GetComponentInParent<EditorStagingMarker>() != null) continue;
            Roots.Add(wear);
        }
        _nextWorldScan = Time.unscaledTime + 5f;
        BeginCalculation();
    }

    /// <summary>
    /// -1 (full support) is blue, 0.66 and above green, 0.33 and above yellow, lower values red.
    /// </summary>
    private static Color StructuralColor(float value)
    {
        if (value < 0f) return new Color(0.25f, 0.65f, 1f);
        if (value >= 0.66f) return Color.green;
        if (value >= 0.33f) return Color.yellow;
        return Color.red;
    }

    /// <summary>
    /// Tints the piece and sets its emission to 40% of the same colour through the material
    /// manager.
    /// </summary>
    private static void HighlightStructure(PreviewEntry entry)
    {
        if (MaterialMan.instance == null) return;
        Color color = StructuralColor(entry.SupportColorValue);
        MaterialMan.instance.SetValue(entry.Wear.gameObject, Shader.PropertyToID("_Color"), color, false);
        MaterialMan.instance.SetValue(entry.Wear.gameObject, Shader.PropertyToID("_EmissionColor"), color * 0.4f, false);
    }

    private static float GetPieceHeight(WearNTear wear, out Vector3 center)
    {
        // Visual center matters more than the logical position: large monuments, announcers and
        // custom stacks often have an origin far from their geometry.
        center = wear.transform.position;
        Bounds bounds = new(center, Vector3.zero);
        bool found = false;
        Collider[] colliders = wear.GetComponentsInChildren<Collider>(true);
        foreach (Collider collider in colliders)
        {
            if (collider == null || collider.isTrigger) continue;
            if (!found) { bounds = collider.bounds; found = true; }
            else bounds.Encapsulate(collider.bounds);
        }
        // With no solid colliders, the label stays at the piece's origin.
        if (found) center = bounds.center;

        // Height is the vertical span of the snap points when above 0.05, e.g. snaps at y 10 and
        // 12 give 2. Otherwise it is the collider bounds height (at least 0.1), or 1 with no
        // colliders.
        Piece piece = wear.GetComponent<Piece>();
        if (piece != null)
        {
            List<Transform> snaps = new();
            piece.GetSnapPoints(snaps);
            float minimum = float.MaxValue, maximum = float.MinValue;
            foreach (Transform snap in snaps)
            {
                if (snap == null) continue;
                minimum = Mathf.Min(minimum, snap.position.y);
                maximum = Mathf.Max(maximum, snap.position.y);
            }
            if (maximum - minimum > 0.05f) return maximum - minimum;
        }
        return found ? Mathf.Max(0.1f, bounds.size.y) : 1f;
    }

    /// <summary>
    /// Forecasts how many more pieces of the given kind could stack on the source before support
    /// drops below their minimum. The first gap is half of both heights, each later gap is the next
    /// piece's height, and 0.1 is added each time. Example: support 100, vertical loss 0.1, heights
    /// 2 and 2, min 50 gives 79, 62.4, then 49.3, so the result is 2. Unsupported sources give 0,
    /// and results are capped at 99.
    /// </summary>
    private static int EstimateExtraPieces(PreviewEntry source, WearNTear next, float nextHeight)
    {
        if (source.Unsupported || !TryGetMaterialProperties(next, out float max, out float min, out _, out float verticalLoss)) return 0;
        float support = source.Support;
        for (int count = 0; count < 99; count++)
        {
            float distance = (count == 0 ? (source.Height + nextHeight) * 0.5f : nextHeight) + 0.1f;
            support = Mathf.Min(max, support * Mathf.Max(0f, 1f - verticalLoss * distance));
            if (support < min) return count;
        }
        return 99;
    }

    internal static void RefreshInspectionHighlight(WearNTear wear)
    {
        if (wear == null) return;
        if (ShowColors && Entries.TryGetValue(wear.GetInstanceID(), out PreviewEntry entry)) HighlightStructure(entry);
        else Reset(wear);
    }

    /// <summary>
    /// Matches by GameObject instance id, not by the component id used as the key, so every entry
    /// is scanned. The forecast uses the active build prefab when allowed, otherwise the piece
    /// itself. A placeholder is returned until the object has a published entry.
    /// </summary>
    internal static string RemainingLabel(int objectId)
    {
        foreach (var entry in Entries.Values)
        {
            if (entry.Wear == null || entry.Wear.gameObject.GetInstanceID() != objectId) continue;
            GameObject prefab = UseBuildPiece && ZNetScene.instance != null && !string.IsNullOrEmpty(StudioSelectionHover.ActiveBuildPrefabName)
                ? ZNetScene.instance.GetPrefab(StudioSelectionHover.ActiveBuildPrefabName)
                : null;
            WearNTear buildWear = prefab != null ? prefab.GetComponent<WearNTear>() : null;
            Vector3 ignoredLabelCenter;
            int count = EstimateExtraPieces(entry, buildWear != null ? buildWear : entry.Wear,
                buildWear != null ? GetPieceHeight(buildWear, out ignoredLabelCenter) : entry.Height);
            return "~" + count + " Bauteile darüber";
        }
        return "wird berechnet …";
    }

    /// <summary>
    /// Draws forecast labels with IMGUI, only while the menu and the editor are active. The labels
    /// are rebuilt at most every 0.5 s, and only for selected pieces. With more than one piece
    /// selected, only pieces whose estimate is exactly 2 get a label.
    /// </summary>
    internal static void DrawNumbers(Camera camera)
    {
        if (!MenuActive || !ShowNumbers || camera == null || !EditorState.IsActive) return;
        if (_numberStyle == null)
            _numberStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 13, fontStyle = FontStyle.Bold };
        if (Time.unscaledTime >= _nextForecast)
        {
            _nextForecast = Time.unscaledTime + 0.5f;
            ForecastLabels.Clear();
            GameObject prefab = UseBuildPiece && ZNetScene.instance != null && !string.IsNullOrEmpty(StudioSelectionHover.ActiveBuildPrefabName)
                ? ZNetScene.instance.GetPrefab(StudioSelectionHover.ActiveBuildPrefabName)
                : null;
            WearNTear buildWear = prefab != null ? prefab.GetComponent<WearNTear>() : null;
            float nextHeight = buildWear != null ? GetPieceHeight(buildWear, out _) : 0f;
            foreach (var entry in Entries.Values)
            {
                if (entry.Wear == null || !Selected.ContainsKey(entry.Wear.GetInstanceID())) continue;
                int count = EstimateExtraPieces(entry, buildWear != null ? buildWear : entry.Wear,
                    buildWear != null ? nextHeight : entry.Height);
                if (Selected.Count != 1 && count != 2) continue;
                ForecastLabels[entry.Wear.GetInstanceID()] = "~" + count;
            }
        }
        foreach (var entry in Entries.Values)
        {
            if (entry.Wear == null || !entry.Wear.gameObject.activeInHierarchy) continue;
            Vector3 screen = camera.WorldToScreenPoint(entry.LabelCenter);
            if (screen.z <= 0f || !WorkspaceCanvasModule.IsStructuralLabelInViewport(screen)) continue;
            if (!ForecastLabels.TryGetValue(entry.Wear.GetInstanceID(), out string label)) continue;
            // IMGUI measures y from the top, so the screen y is flipped. The 46×22 box is centred
            // on the point, and a black copy offset by one pixel sits under the white text.
            Rect area = new(screen.x - 23f, Screen.height - screen.y - 11f, 46f, 22f);
            _numberStyle.normal.textColor = Color.black;
            GUI.Label(new Rect(area.x + 1f, area.y + 1f, area.width, area.height), label, _numberStyle);
            _numberStyle.normal.textColor = Color.white;
            GUI.Label(area, label, _numberStyle);
        }
    }
}
