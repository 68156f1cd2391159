// Stand-in for the game's build pieces and items (not the game's code): pieces with snap points and recipes,
// piece tables, items, the item database, crafting stations, wards and per-object material overrides.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_canBeRemoved = true;
    // Set once a player (or a tool acting for one) has put the piece into the world.
    private bool m_placed;
    private long m_creator;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("creator", uid);
    }

    public long GetCreator() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator", m_creator) : m_creator; }

    public bool IsPlacedByPlayer() { return m_placed || GetCreator() != 0L; }

    internal void SetPlaced() { m_placed = true; }

    // The piece's snap points: direct children tagged "snappoint".
    public void GetSnapPoints(List<Transform> points)
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform child = transform.GetChild(i);
            if (child.CompareTag("snappoint")) points.Add(child);
        }
    }

    public Transform FindClosestSnappoint(Vector3 p)
    {
        List<Transform> points = new List<Transform>();
        GetSnapPoints(points);
        Transform best = null;
        float bestDistance = float.MaxValue;
        foreach (Transform t in points)
        {
            float d = Vector3.Distance(t.position, p);
            if (d < bestDistance) { bestDistance = d; best = t; }
        }
        return best;
    }
}

// The pieces a build tool offers.
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public Sprite GetIcon() { return m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null; }
    }

    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public string m_description = "";
        public Sprite[] m_icons = new Sprite[0];
        public PieceTable m_buildPieces;
    }

    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(ZNetView.PrefabName(gameObject));
    }

    public Sprite GetIcon() { return m_itemData.GetIcon(); }
}

// Every item prefab of the game.
public class ObjectDB : MonoBehaviour
{
    private static ObjectDB s_instance;
    public static ObjectDB instance { get { return s_instance; } }

    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() { s_instance = this; }
    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items) if (item != null && item.name == name) return item;
        return null;
    }
}

// A workbench-like station: pieces that name it can be built within m_rangeBuild of one.
public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> s_stations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 20f;

    private void Awake() { s_stations.Add(this); }
    private void OnDestroy() { s_stations.Remove(this); }

    public static bool HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation s in s_stations)
            if (s != null && s.isActiveAndEnabled && s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild) return true;
        return false;
    }
}

// A ward: inside its radius only its creator may build or remove.
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_areas = new List<PrivateArea>();

    public float m_radius = 10f;
    public bool m_enabledByDefault = true;
    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake() { m_nview = GetComponent<ZNetView>(); m_piece = GetComponent<Piece>(); s_areas.Add(this); }
    private void OnDestroy() { s_areas.Remove(this); }

    public bool IsEnabled() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool("enabled", m_enabledByDefault) : m_enabledByDefault; }

    /// <summary>
    /// Only the ward's creator is admitted here, whereas the game's ward also admits the players on
    /// its permitted list.
    /// </summary>
    public bool IsPermitted(long playerID) { return m_piece != null && m_piece.GetCreator() == playerID; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CheckAccess(Vector3 point, float radius = 0f)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in s_areas)
        {
            if (area == null || !area.isActiveAndEnabled || !area.IsEnabled()) continue;
            if (Vector3.Distance(area.transform.position, point) > area.m_radius + radius) continue;
            if (!area.IsPermitted(me)) return false;
        }
        return true;
    }
}

// Colour overrides on an object's renderers (highlights, support colours), remembering the colours they replaced.
public class MaterialMan
{
    private static MaterialMan s_instance;
    public static MaterialMan instance { get { return s_instance; } }

    private readonly Dictionary<Material, Dictionary<int, Color>> m_original = new Dictionary<Material, Dictionary<int, Color>>();

    public MaterialMan() { s_instance = this; }

    public void SetValue(GameObject go, int nameID, Color value, bool includeInactive)
    {
        if (go == null) return;
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(includeInactive))
            foreach (Material m in r.materials)
            {
                if (m == null) continue;
                if (!m_original.TryGetValue(m, out Dictionary<int, Color> saved)) m_original[m] = saved = new Dictionary<int, Color>();
                if (!saved.ContainsKey(nameID)) saved[nameID] = m.GetColor(nameID);
                m.SetColor(nameID, value);
            }
    }

    public void ResetValue(GameObject go, int nameID)
    {
        if (go == null) return;
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            foreach (Material m in r.materials)
                if (m != null && m_original.TryGetValue(m, out Dictionary<int, Color> saved) && saved.TryGetValue(nameID, out Color c))
                {
                    m.SetColor(nameID, c);
                    saved.Remove(nameID);
                }
    }
}
