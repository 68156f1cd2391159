// Stand-in for the game's structural integrity (not the game's code): support found through overlapping
// neighbours and the ground, health kept in the ZDO, wear from missing support and rain, highlights.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood }

    public struct BoundData
    {
        public Vector3 m_pos;
        public Quaternion m_rot;
        public Vector3 m_size;
    }

    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    private static int s_rayMask;
    private static readonly Collider[] s_overlap = new Collider[256];
    private static readonly int s_emission = Shader.PropertyToID("_EmissionColor");

    public float m_health = 100f;
    public MaterialType m_materialType;
    // Whether this piece carries the pieces resting on it.
    public bool m_supports = true;
    public Vector3 m_comOffset = Vector3.zero;
    public bool m_forceCorrectCOMCalculation;
    // Whether the piece wears down while it lacks support (or, without a roof, in the rain).
    public bool m_noSupportWear = true;
    public bool m_noRoofWear = true;
    public GameObject m_snow;
    public GameObject m_snowWorn;
    public GameObject m_snowBroken;

    private ZNetView m_nview;
    private Collider[] m_colliders;
    private List<BoundData> m_bounds;
    private float m_support;
    private bool m_haveRoof = true;
    private float m_lastWearTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (s_rayMask == 0) s_rayMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
        SetupColliders();
        m_support = GetMaxSupport();
        s_allInstances.Add(this);
    }

    private void OnDestroy() { s_allInstances.Remove(this); }

    public static List<WearNTear> GetAllInstances() { return s_allInstances; }

    // The support probes: one box per solid collider, slightly grown so touching neighbours count.
    private void SetupColliders()
    {
        List<Collider> solid = new List<Collider>();
        foreach (Collider c in GetComponentsInChildren<Collider>(true)) if (!c.isTrigger) solid.Add(c);
        m_colliders = solid.ToArray();
        m_bounds = new List<BoundData>();
        foreach (Collider c in m_colliders)
        {
            BoundData b = new BoundData();
            if (c is BoxCollider box)
            {
                Transform t = box.transform;
                Vector3 s = t.lossyScale;
                b.m_pos = t.TransformPoint(box.center);
                b.m_rot = t.rotation;
                b.m_size = new Vector3(Mathf.Abs(box.size.x * s.x), Mathf.Abs(box.size.y * s.y), Mathf.Abs(box.size.z * s.z)) * 0.5f;
            }
            else
            {
                Bounds wb = c.bounds;
                b.m_pos = wb.center; b.m_rot = Quaternion.identity; b.m_size = wb.extents;
            }
            b.m_size += new Vector3(0.05f, 0.05f, 0.05f);
            m_bounds.Add(b);
        }
    }

    // Support the material gives at most, the least it needs, and the share lost per metre sideways / down.
    private void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: maxSupport = 1200f; minSupport = 80f; horizontalLoss = 0.9f; verticalLoss = 0.12f; break;
            case MaterialType.Iron: maxSupport = 1600f; minSupport = 25f; horizontalLoss = 0.09f; verticalLoss = 0.08f; break;
            case MaterialType.HardWood: maxSupport = 150f; minSupport = 12f; horizontalLoss = 0.15f; verticalLoss = 0.1f; break;
            default: maxSupport = 110f; minSupport = 12f; horizontalLoss = 0.2f; verticalLoss = 0.12f; break;
        }
    }

    private Vector3 CenterOfMass() { return transform.position + transform.rotation * m_comOffset; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSupport()
    {
        SetupColliders();
        GetMaterialProperties(out float max, out _, out float horizontalLoss, out float verticalLoss);
        int terrain = LayerMask.NameToLayer("terrain");
        Vector3 com = CenterOfMass();
        float best = 0f;
        foreach (BoundData b in m_bounds)
        {
            int count = Physics.OverlapBoxNonAlloc(b.m_pos, b.m_size, s_overlap, b.m_rot, s_rayMask);
            for (int i = 0; i < count; i++)
            {
                Collider c = s_overlap[i];
                if (c == null || c.isTrigger || c.attachedRigidbody != null || System.Array.IndexOf(m_colliders, c) >= 0) continue;
                WearNTear other = c.GetComponentInParent<WearNTear>();
                if (c.gameObject.layer == terrain || other == null) { m_support = max; return; }
                if (other == this || !other.m_supports || !other.isActiveAndEnabled) continue;
                Vector3 otherCom = other.CenterOfMass();
                float distance = Vector3.Distance(com, otherCom) + 0.1f;
                float loss = otherCom.y < com.y - 0.05f ? verticalLoss : horizontalLoss;
                best = Mathf.Max(best, other.m_support - loss * distance * other.m_support);
            }
        }
        m_support = Mathf.Min(best, max);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSupport() { return m_support; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxSupport() { GetMaterialProperties(out float max, out _, out _, out _); return max; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveSupport()
    {
        GetMaterialProperties(out _, out float min, out _, out _);
        return GetSupport() >= min;
    }

    // Supported, or a piece that does not need support.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSupported() { return !m_noSupportWear || HaveSupport(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved()
    {
        Piece piece = GetComponent<Piece>();
        return piece == null || piece.m_canBeRemoved;
    }

    // Only the owner of the object may turn it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRotated() { return m_nview == null || !m_nview.IsValid() || m_nview.IsOwner(); }

    // -1 at full support, otherwise 0..1 from the least support needed to half the most.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSupportColorValue()
    {
        GetMaterialProperties(out float max, out float min, out _, out _);
        float support = GetSupport();
        if (support >= max) return -1f;
        return Mathf.Clamp01((support - min) / (max * 0.5f - min));
    }

    public float GetMaxHealth() { return m_health; }

    private float GetHealth() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetHealthPercentage() { return Mathf.Clamp01(GetHealth() / m_health); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWear() { return 1f - GetHealthPercentage(); }

    // Back to full health; false when nothing was damaged.
    public bool Repair()
    {
        if (m_nview == null || !m_nview.IsValid() || GetHealth() >= m_health) return false;
        m_nview.GetZDO().Set("health", m_health);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(float damage)
    {
        // Unlike the game, Damage here takes a bare amount and applies it straight away. The
        // game's Damage takes hit data, applies the piece's damage modifiers and sends the hit to
        // the owner over RPC. Here a call from a client that is not the owner is dropped by
        // ApplyDamage.
        if (m_nview == null || !m_nview.IsValid()) return;
        ApplyDamage(damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(float damage)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || damage <= 0f) return;
        float health = GetHealth() - damage;
        m_nview.GetZDO().Set("health", health);
        if (health <= 0f) Destroy();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy()
    {
        // This only removes the object. The game also plays the piece's destruction effects and
        // drops its resources.
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Remove()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership();
        Destroy();
    }

    // One wear step (run by the updater, at most every half second): support, cover, material look, then damage from what is missing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear(float time)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_lastWearTime > 0f && time - m_lastWearTime < 0.5f) return;
        float dt = m_lastWearTime > 0f ? time - m_lastWearTime : 0f;
        m_lastWearTime = time;
        UpdateSupport();
        UpdateCover(dt);
        UpdateAshlandsMaterialValues(dt);
        if (dt <= 0f) return;
        if (m_noSupportWear && !HaveSupport()) ApplyDamage(m_health * 0.5f * dt);
        else if (m_noRoofWear && !m_haveRoof && EnvMan.instance != null && EnvMan.instance.IsWet()) ApplyDamage(m_health * 0.002f * dt);
    }

    // Whether something solid is above the piece.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCover(float dt)
    {
        Vector3 top = CenterOfMass() + Vector3.up * 0.6f;
        m_haveRoof = false;
        foreach (RaycastHit hit in Physics.RaycastAll(top, Vector3.up, 100f, s_rayMask, QueryTriggerInteraction.Ignore))
            if (System.Array.IndexOf(m_colliders, hit.collider) < 0) { m_haveRoof = true; break; }
    }

    // In the AshLands the pieces glow with heat; elsewhere they do not.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAshlandsMaterialValues(float dt)
    {
        Heightmap h = Heightmap.FindHeightmap(transform.position);
        bool hot = h != null && (h.m_biome & Heightmap.Biome.AshLands) != 0;
        if (hot && MaterialMan.instance != null) MaterialMan.instance.SetValue(gameObject, s_emission, new Color(0.4f, 0.1f, 0f, 1f), false);
    }

    public void Highlight()
    {
        if (MaterialMan.instance == null) return;
        CancelInvoke("ResetHighlight");
        Color c = GetSupportColorValue() >= 0f ? Color.Lerp(new Color(1f, 0f, 0f), new Color(0f, 1f, 0f), GetSupportColorValue()) : new Color(0f, 0f, 1f);
        MaterialMan.instance.SetValue(gameObject, s_emission, c * 0.4f, true);
        Invoke("ResetHighlight", 0.2f);
    }

    public void ResetHighlight()
    {
        if (MaterialMan.instance != null) MaterialMan.instance.ResetValue(gameObject, s_emission);
    }
}

// Runs the wear step of every piece.
public class WearNTearUpdater : MonoBehaviour
{
    private void Update() { UpdateWearNTear(Time.time, Time.deltaTime); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWearNTear(float time, float deltaTime)
    {
        foreach (WearNTear w in WearNTear.GetAllInstances().ToArray())
            if (w != null && w.isActiveAndEnabled) w.UpdateWear(time);
    }
}
