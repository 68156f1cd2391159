// Stand-in for the game's world content (not the game's code): zone settings with the vegetation table,
// vegetation kinds, the fade-in of spawned vegetation, grass patches that follow the paint mask, water.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    [Serializable]
    public class ZoneVegetation
    {
        public string m_name = "";
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
    }

    private static ZoneSystem s_instance;
    public static ZoneSystem instance { get { return s_instance; } }

    public float m_waterLevel = -2f;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();

    private void Awake() { s_instance = this; }
    private void OnDestroy() { if (s_instance == this) s_instance = null; }
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 30f;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsOwner() && m_nview.GetZDO().GetFloat("health", -1f) < 0f) m_nview.GetZDO().Set("health", m_health);
    }
}

// Marker kinds of vegetation and world objects (the stand-in gives them no behaviour).
public class TreeLog : MonoBehaviour { }
public class Sapling : MonoBehaviour { }
public class Plant : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
public class StaticPickup : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public class WaterVolume : MonoBehaviour { }

// New vegetation starts hidden and shows after m_fadeTime of game time.
public class LodFadeInOut : MonoBehaviour
{
    public float m_fadeTime = 0.5f;
    private float m_fadeEnd = -1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_fadeEnd = Time.time + m_fadeTime;
        SetVisible(false);
    }

    private void Update()
    {
        if (m_fadeEnd < 0f || Time.time < m_fadeEnd) return;
        m_fadeEnd = -1f;
        SetVisible(true);
    }

    private void SetVisible(bool visible)
    {
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.forceRenderingOff = !visible;
    }
}

// Grass around the camera in square patches: a patch has grass (at its ground height) unless its paint
// mask cell is painted. Reset patches are rebuilt on the next update.
public class ClutterSystem : MonoBehaviour
{
    private static ClutterSystem s_instance;
    public static ClutterSystem instance { get { return s_instance; } }

    public float m_grassPatchSize = 2f;
    public float m_distance = 40f;
    // Ground height of each built patch; NaN where there is no grass.
    private readonly Dictionary<(int, int), float> m_patches = new Dictionary<(int, int), float>();

    private void Awake() { s_instance = this; }
    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    private void Update()
    {
        Camera cam = Camera.main;
        if (cam == null) return;
        Vector3 c = cam.transform.position;
        int r = Mathf.CeilToInt(m_distance / m_grassPatchSize);
        int cx = Mathf.FloorToInt(c.x / m_grassPatchSize), cz = Mathf.FloorToInt(c.z / m_grassPatchSize);
        for (int z = cz - r; z <= cz + r; z++)
            for (int x = cx - r; x <= cx + r; x++)
                if (!m_patches.ContainsKey((x, z))) m_patches[(x, z)] = BuildPatch(x, z);
    }

    private float BuildPatch(int x, int z)
    {
        Vector3 p = new Vector3((x + 0.5f) * m_grassPatchSize, 0f, (z + 0.5f) * m_grassPatchSize);
        Heightmap h = Heightmap.FindHeightmap(p);
        if (h == null) return float.NaN;
        h.WorldToVertex(p, out int vx, out int vz);
        if (h.GetPaintMask(vx, vz) != Heightmap.m_paintMaskNothing) return float.NaN;
        return h.WorldHeight(p.x, p.z);
    }

    public void ResetGrass(Vector3 center, float radius)
    {
        List<(int, int)> stale = new List<(int, int)>();
        foreach ((int, int) key in m_patches.Keys)
        {
            float px = (key.Item1 + 0.5f) * m_grassPatchSize - center.x, pz = (key.Item2 + 0.5f) * m_grassPatchSize - center.z;
            if (px * px + pz * pz <= (radius + m_grassPatchSize) * (radius + m_grassPatchSize)) stale.Add(key);
        }
        foreach ((int, int) key in stale) m_patches.Remove(key);
    }
}
