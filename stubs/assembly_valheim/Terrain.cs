// Stand-in for the game's terrain (not the game's code): height grids with paint masks, the terrain compiler's
// level/raise/smooth edits stored as deltas over the base heights, terrain modifiers and the terrain collider.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

// A square zone of terrain: (m_width + 1)^2 height vertices m_scale apart, centred on the transform, and a
// m_width^2 paint mask. Heights are relative to the transform; current = base + the compiler's deltas.
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        /// <summary>
        /// These flag values differ from the game's Biome enum, which numbers the biomes in another
        /// order (there Swamp is 2 and AshLands is 32), so stored or compared raw values do not
        /// carry over.
        /// </summary>
        None = 0, Meadows = 1, BlackForest = 2, Swamp = 4, Mountain = 8, Plains = 16,
        Ocean = 32, Mistlands = 64, AshLands = 128, DeepNorth = 256
    }

    public static Color m_paintMaskNothing = new Color(0f, 0f, 0f, 1f);
    public static Color m_paintMaskDirt = new Color(1f, 0f, 0f, 1f);
    public static Color m_paintMaskCultivated = new Color(0f, 1f, 0f, 1f);
    public static Color m_paintMaskPaved = new Color(0f, 0f, 1f, 1f);

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;
    public Biome m_biome = Biome.Meadows;
    // Non-zero while a rebuild is queued for LateUpdate.
    public int m_doLateUpdate;
    private float[] m_baseHeights;
    private readonly List<float> m_heights = new List<float>();
    private Color[] m_paintMask;
    private float m_minHeight, m_maxHeight;

    private void Awake()
    {
        s_heightmaps.Add(this);
        Generate();
        if (GetComponent<HeightmapCollider>() == null) gameObject.AddComponent<HeightmapCollider>();
    }

    private void OnDestroy() { s_heightmaps.Remove(this); }

    private void LateUpdate()
    {
        if (m_doLateUpdate == 0) return;
        m_doLateUpdate = 0;
        Rebuild();
    }

    // Base heights of this zone: flat ground at the transform's height.
    public void Generate()
    {
        // Nothing in this stub writes the base heights, so they stay zero. The game instead fills
        // each zone's base heights from its world generator.
        int n = (m_width + 1) * (m_width + 1);
        if (m_baseHeights == null || m_baseHeights.Length != n) m_baseHeights = new float[n];
        Rebuild();
    }

    // Rebuilds now (wait false) or in LateUpdate (wait true). paintOnly leaves the heights as they are.
    public void Poke(bool wait = false, bool paintOnly = false)
    {
        if (wait) { m_doLateUpdate = 1; return; }
        m_doLateUpdate = 0;
        if (paintOnly) RebuildPaint(); else Rebuild();
    }

    public bool HaveQueuedRebuild() { return m_doLateUpdate != 0; }

    private void Rebuild()
    {
        m_heights.Clear();
        m_heights.AddRange(m_baseHeights);
        ClearPaint();
        TerrainComp comp = GetCompiler();
        if (comp != null) comp.ApplyToHeightmap(m_paintMask, m_heights);
        m_minHeight = float.PositiveInfinity; m_maxHeight = float.NegativeInfinity;
        foreach (float h in m_heights) { if (h < m_minHeight) m_minHeight = h; if (h > m_maxHeight) m_maxHeight = h; }
    }

    private void RebuildPaint()
    {
        ClearPaint();
        TerrainComp comp = GetCompiler();
        if (comp != null) comp.ApplyPaint(m_paintMask);
    }

    private void ClearPaint()
    {
        if (m_paintMask == null || m_paintMask.Length != m_width * m_width) m_paintMask = new Color[m_width * m_width];
        for (int i = 0; i < m_paintMask.Length; i++) m_paintMask[i] = m_paintMaskNothing;
    }

    private TerrainComp GetCompiler()
    {
        TerrainComp comp = TerrainComp.FindTerrainCompiler(transform.position);
        return comp != null && comp.Heightmap == this ? comp : null;
    }

    internal float BaseHeight(int index) { return m_baseHeights[index]; }

    // Height of vertex (x, z) relative to the transform.
    public float GetHeight(int x, int z)
    {
        x = Mathf.Clamp(x, 0, m_width); z = Mathf.Clamp(z, 0, m_width);
        return m_heights[z * (m_width + 1) + x];
    }

    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        Vector3 p = worldPos - transform.position;
        x = Mathf.RoundToInt(p.x / m_scale + m_width * 0.5f);
        y = Mathf.RoundToInt(p.z / m_scale + m_width * 0.5f);
    }

    // World position of the corner of paint mask cell (x, y), on the ground.
    public Vector3 VertexMaskToWorld(int x, int y)
    {
        Vector3 p = transform.position + new Vector3((x - m_width * 0.5f) * m_scale, 0f, (y - m_width * 0.5f) * m_scale);
        p.y += GetHeight(x, y);
        return p;
    }

    public Color GetPaintMask(int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_width) return m_paintMaskNothing;
        return m_paintMask[y * m_width + x];
    }

    internal bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f + radius;
        Vector3 p = transform.position;
        return point.x >= p.x - half && point.x <= p.x + half && point.z >= p.z - half && point.z <= p.z + half;
    }

    // World height at (x, z) inside this zone, bilinear between the vertices.
    internal float WorldHeight(float wx, float wz)
    {
        Vector3 p = transform.position;
        float fx = Mathf.Clamp((wx - p.x) / m_scale + m_width * 0.5f, 0f, m_width);
        float fz = Mathf.Clamp((wz - p.z) / m_scale + m_width * 0.5f, 0f, m_width);
        int x0 = Mathf.Min((int)fx, m_width - 1), z0 = Mathf.Min((int)fz, m_width - 1);
        float tx = fx - x0, tz = fz - z0;
        float h00 = GetHeight(x0, z0), h10 = GetHeight(x0 + 1, z0), h01 = GetHeight(x0, z0 + 1), h11 = GetHeight(x0 + 1, z0 + 1);
        return p.y + Mathf.Lerp(Mathf.Lerp(h00, h10, tx), Mathf.Lerp(h01, h11, tx), tz);
    }

    internal void HeightRange(out float min, out float max)
    {
        min = m_minHeight + transform.position.y; max = m_maxHeight + transform.position.y;
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp comp = GetCompiler();
        if (comp != null) return comp;
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(TerrainComp.PrefabName) : null;
        if (prefab == null) return null;
        GameObject go = ZNetScene.instance.Instantiate(prefab, transform.position, Quaternion.identity);
        comp = go.GetComponent<TerrainComp>();
        comp.Bind(this);
        return comp;
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap h in s_heightmaps) if (h != null && h.IsPointInside(point)) return h;
        return null;
    }

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap h in s_heightmaps) if (h != null && h.IsPointInside(point, radius) && !heightmaps.Contains(h)) heightmaps.Add(h);
    }

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        Heightmap h = FindHeightmap(worldPos);
        height = h != null ? h.WorldHeight(worldPos.x, worldPos.z) : 0f;
        return h != null;
    }
}

// The heightmap's collider on the "terrain" layer: rays hit the height surface from above.
internal sealed class HeightmapCollider : Collider
{
    private Heightmap m_hmap;

    private void Awake()
    {
        m_hmap = GetComponent<Heightmap>();
        gameObject.layer = LayerMask.NameToLayer("terrain");
    }

    public override Bounds bounds
    {
        get
        {
            if (m_hmap == null) return new Bounds(transform.position, Vector3.zero);
            m_hmap.HeightRange(out float min, out float max);
            float size = m_hmap.m_width * m_hmap.m_scale;
            // The ground is solid a little below the lowest point.
            min -= 1f;
            Vector3 c = transform.position;
            return new Bounds(new Vector3(c.x, (min + max) * 0.5f, c.z), new Vector3(size, max - min, size));
        }
    }

    public override bool RaycastStandIn(Ray ray, float maxDistance, out RaycastHit hit)
    {
        hit = default(RaycastHit);
        if (m_hmap == null) return false;
        Bounds b = bounds;
        b.Expand(new Vector3(0f, 0.02f, 0f));
        if (!ClipToBox(ray, b, maxDistance, out float t0, out float t1)) return false;
        float step = m_hmap.m_scale * 0.25f;
        float prevT = t0;
        if (Gap(ray, t0) < 0f) return false; // starts under the ground
        for (float t = Mathf.Min(t0 + step, t1); ; t = Mathf.Min(t + step, t1))
        {
            float gap = Gap(ray, t);
            if (gap <= 0f)
            {
                // Bisection between the last point above and the first below the ground.
                float lo = prevT, hi = t;
                for (int i = 0; i < 24; i++) { float mid = (lo + hi) * 0.5f; if (Gap(ray, mid) > 0f) lo = mid; else hi = mid; }
                Vector3 p = ray.GetPoint(hi);
                float e = m_hmap.m_scale * 0.5f;
                float dx = m_hmap.WorldHeight(p.x + e, p.z) - m_hmap.WorldHeight(p.x - e, p.z);
                float dz = m_hmap.WorldHeight(p.x, p.z + e) - m_hmap.WorldHeight(p.x, p.z - e);
                hit.point = new Vector3(p.x, m_hmap.WorldHeight(p.x, p.z), p.z);
                hit.normal = new Vector3(-dx, 2f * e, -dz).normalized;
                hit.distance = hi;
                return true;
            }
            prevT = t;
            if (t >= t1) return false;
        }
    }

    private float Gap(Ray ray, float t)
    {
        Vector3 p = ray.GetPoint(t);
        return p.y - m_hmap.WorldHeight(p.x, p.z);
    }

    private static bool ClipToBox(Ray ray, Bounds b, float maxDistance, out float t0, out float t1)
    {
        t0 = 0f; t1 = maxDistance;
        Vector3 min = b.min, max = b.max, o = ray.origin, d = ray.direction;
        for (int i = 0; i < 3; i++)
        {
            if (Mathf.Abs(d[i]) < 1E-9f) { if (o[i] < min[i] || o[i] > max[i]) return false; continue; }
            float a = (min[i] - o[i]) / d[i], c = (max[i] - o[i]) / d[i];
            if (a > c) { float s = a; a = c; c = s; }
            t0 = Mathf.Max(t0, a); t1 = Mathf.Min(t1, c);
            if (t0 > t1) return false;
        }
        return true;
    }
}

// The networked record of one heightmap's edits: level and smooth deltas per vertex and painted mask cells.
public class TerrainComp : MonoBehaviour
{
    internal const string PrefabName = "TerrainCompiler";
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();

    private ZNetView m_nview;
    private Heightmap m_hmap;
    private int m_width;
    private int m_pitch;
    private int m_operations;
    private bool[] m_modifiedHeight;
    private float[] m_levelDelta;
    private float[] m_smoothDelta;
    private bool[] m_modifiedPaint;
    private Color[] m_paintMask;

    internal Heightmap Heightmap { get { return m_hmap; } }

    private void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        Heightmap h = Heightmap.FindHeightmap(transform.position);
        if (h != null) Bind(h);
    }

    private void OnDestroy() { s_instances.Remove(this); }

    internal void Bind(Heightmap hmap)
    {
        if (m_hmap == hmap) return;
        m_hmap = hmap;
        m_width = hmap.m_width;
        m_pitch = hmap.m_width;
        int n = (m_width + 1) * (m_width + 1);
        m_modifiedHeight = new bool[n]; m_levelDelta = new float[n]; m_smoothDelta = new float[n];
        m_modifiedPaint = new bool[m_pitch * m_pitch]; m_paintMask = new Color[m_pitch * m_pitch];
        Load();
        hmap.Poke(false);
    }

    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        foreach (TerrainComp c in s_instances)
            if (c != null && c.m_hmap != null && c.m_hmap.IsPointInside(pos)) return c;
        return null;
    }

    // Vertices of the shape around worldPos, with their distance from the centre.
    private IEnumerable<KeyValuePair<int, float>> Vertices(Vector3 worldPos, float radius, bool square)
    {
        Vector3 c = m_hmap.transform.position;
        float s = m_hmap.m_scale;
        m_hmap.WorldToVertex(worldPos, out int cx, out int cz);
        int cells = Mathf.CeilToInt(radius / s) + 1;
        for (int z = Mathf.Max(0, cz - cells); z <= Mathf.Min(m_width, cz + cells); z++)
            for (int x = Mathf.Max(0, cx - cells); x <= Mathf.Min(m_width, cx + cells); x++)
            {
                float dx = c.x + (x - m_width * 0.5f) * s - worldPos.x, dz = c.z + (z - m_width * 0.5f) * s - worldPos.z;
                float d = square ? Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) : Mathf.Sqrt(dx * dx + dz * dz);
                if (d <= radius) yield return new KeyValuePair<int, float>(z * (m_width + 1) + x, d);
            }
    }

    private float Current(int i) { return m_hmap.BaseHeight(i) + m_levelDelta[i] + m_smoothDelta[i]; }

    // Sets the ground inside the shape to worldPos.y.
    public void LevelTerrain(Vector3 worldPos, float radius, bool square)
    {
        float target = worldPos.y - m_hmap.transform.position.y;
        foreach (KeyValuePair<int, float> v in Vertices(worldPos, radius, square))
        {
            m_levelDelta[v.Key] = target - m_hmap.BaseHeight(v.Key);
            m_smoothDelta[v.Key] = 0f;
            m_modifiedHeight[v.Key] = true;
        }
        m_operations++;
    }

    // Raises (or lowers, delta < 0) the ground, fading to the rim with the given power.
    public void RaiseTerrain(Vector3 worldPos, float radius, float delta, bool square, float power)
    {
        foreach (KeyValuePair<int, float> v in Vertices(worldPos, radius, square))
        {
            float fade = power > 0f ? Mathf.Pow(1f - v.Value / radius, power) : 1f;
            m_levelDelta[v.Key] += delta * fade;
            m_modifiedHeight[v.Key] = true;
        }
        m_operations++;
    }

    // Moves each vertex toward the mean of its 3x3 neighbourhood, fading to the rim with the given power.
    public void SmoothTerrain(Vector3 worldPos, float radius, bool square, float power)
    {
        List<KeyValuePair<int, float>> verts = new List<KeyValuePair<int, float>>(Vertices(worldPos, radius, square));
        float[] target = new float[verts.Count];
        int row = m_width + 1;
        for (int k = 0; k < verts.Count; k++)
        {
            int i = verts[k].Key, x = i % row, z = i / row;
            float sum = 0f; int count = 0;
            for (int oz = -1; oz <= 1; oz++)
                for (int ox = -1; ox <= 1; ox++)
                {
                    int nx = x + ox, nz = z + oz;
                    if (nx < 0 || nz < 0 || nx > m_width || nz > m_width) continue;
                    sum += Current(nz * row + nx); count++;
                }
            target[k] = sum / count;
        }
        for (int k = 0; k < verts.Count; k++)
        {
            int i = verts[k].Key;
            float fade = power > 0f ? Mathf.Pow(1f - verts[k].Value / radius, power) : 1f;
            m_smoothDelta[i] += (target[k] - Current(i)) * fade;
            m_modifiedHeight[i] = true;
        }
        m_operations++;
    }

    // Writes the edits to the heightmap's buffers: heights of modified vertices get the deltas on top.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyToHeightmap(Color[] paintMask, List<float> heights)
    {
        for (int i = 0; i < heights.Count && i < m_levelDelta.Length; i++)
            if (m_modifiedHeight[i]) heights[i] = heights[i] + m_levelDelta[i] + m_smoothDelta[i];
        ApplyPaint(paintMask);
    }

    internal void ApplyPaint(Color[] paintMask)
    {
        for (int i = 0; i < paintMask.Length && i < m_paintMask.Length; i++)
            if (m_modifiedPaint[i]) paintMask[i] = m_paintMask[i];
    }

    // Stores the edits in the ZDO.
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || m_hmap == null) return;
        MemoryStream ms = new MemoryStream();
        using (BinaryWriter w = new BinaryWriter(ms))
        {
            w.Write(m_width); w.Write(m_operations);
            for (int i = 0; i < m_levelDelta.Length; i++) { w.Write(m_modifiedHeight[i]); w.Write(m_levelDelta[i]); w.Write(m_smoothDelta[i]); }
            for (int i = 0; i < m_paintMask.Length; i++)
            {
                w.Write(m_modifiedPaint[i]);
                Color c = m_paintMask[i]; w.Write(c.r); w.Write(c.g); w.Write(c.b); w.Write(c.a);
            }
        }
        m_nview.GetZDO().Set("TCData", ms.ToArray());
    }

    private void Load()
    {
        byte[] data = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetByteArray("TCData") : null;
        if (data == null) return;
        using (BinaryReader r = new BinaryReader(new MemoryStream(data)))
        {
            if (r.ReadInt32() != m_width) return;
            m_operations = r.ReadInt32();
            for (int i = 0; i < m_levelDelta.Length; i++) { m_modifiedHeight[i] = r.ReadBoolean(); m_levelDelta[i] = r.ReadSingle(); m_smoothDelta[i] = r.ReadSingle(); }
            for (int i = 0; i < m_paintMask.Length; i++) { m_modifiedPaint[i] = r.ReadBoolean(); m_paintMask[i] = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
        }
    }
}

// A placed terrain edit (dig, level): applies its settings to the terrain compiler under it.
public class TerrainModifier : MonoBehaviour
{
    public bool m_playerModifiction;
    public bool m_useTerrainCompiler = true;
    public bool m_level;
    public float m_levelRadius = 2f;
    public float m_levelOffset;
    public bool m_square = true;
    public bool m_smooth;
    public float m_smoothRadius = 2f;
    public float m_smoothPower = 3f;

    public void Apply()
    {
        if (!m_useTerrainCompiler) return;
        Vector3 pos = transform.position;
        TerrainComp comp = TerrainComp.FindTerrainCompiler(pos);
        if (comp == null)
        {
            Heightmap h = Heightmap.FindHeightmap(pos);
            comp = h != null ? h.GetAndCreateTerrainCompiler() : null;
        }
        if (comp == null) return;
        Vector3 target = pos + Vector3.up * m_levelOffset;
        if (m_level) comp.LevelTerrain(target, m_levelRadius, m_square);
        if (m_smooth) comp.SmoothTerrain(target, m_smoothRadius, m_square, m_smoothPower);
        comp.Heightmap.Poke(true);
    }
}

// A terrain tool piece (hoe, pickaxe dig) as listed in a piece table.
public class TerrainOp : MonoBehaviour
{
}
