// Stand-in for the game's network layer (not the game's code): ZDO store, net views, the prefab scene and the world save.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public static class StringExtensionMethods
{
    // A hash that is the same in every run (FNV-1a over the UTF-16 code units).
    public static int GetStableHashCode(this string str)
    {
        // The game's own stable hash is a different algorithm, so hashes from this stub do not
        // match the game's, and a null string hashes like the empty string here where the game's
        // version throws.
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str ?? "") { hash ^= c; hash *= 16777619u; }
            return (int)hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object obj) { return obj is ZDOID o && Equals(o); }
    public override int GetHashCode() { return HashCode.Combine(UserID, ID); }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}

// One networked object's state: prefab, pose, owner and named values (keys hashed).
public class ZDO
{
    public ZDOID m_uid;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    private uint m_dataRevision;
    internal uint m_sentRevision;
    internal bool m_destroyed;
    internal readonly Dictionary<int, object> m_data = new Dictionary<int, object>();

    internal ZDO(ZDOID uid, int prefab, Vector3 position, long owner)
    {
        m_uid = uid; m_prefab = prefab; m_position = position; m_owner = owner;
    }

    public bool IsValid() { return !m_destroyed; }
    public int GetPrefab() { return m_prefab; }
    public Vector3 GetPosition() { return m_position; }
    public void SetPosition(Vector3 pos) { if (m_position != pos) { m_position = pos; SetDirty(); } }
    public Quaternion GetRotation() { return m_rotation; }
    public void SetRotation(Quaternion rot) { if (m_rotation != rot) { m_rotation = rot; SetDirty(); } }
    public long GetOwner() { return m_owner; }
    public void SetOwner(long uid) { if (m_owner != uid) { m_owner = uid; SetDirty(); } }
    public bool IsOwner() { return ZDOMan.instance != null && m_owner == ZDOMan.instance.GetMyID(); }
    public uint DataRevision { get { return m_dataRevision; } }
    public void SetDirty() { m_dataRevision++; }

    // Float first: callers that set by reflection take the first Set overload that fits the value.
    public void Set(string name, float value) { Put(name.GetStableHashCode(), value); }
    public void Set(string name, int value) { Put(name.GetStableHashCode(), value); }
    public void Set(string name, long value) { Put(name.GetStableHashCode(), value); }
    public void Set(string name, bool value) { Put(name.GetStableHashCode(), value); }
    public void Set(string name, string value) { Put(name.GetStableHashCode(), value); }
    public void Set(string name, Vector3 value) { Put(name.GetStableHashCode(), value); }
    public void Set(string name, Quaternion value) { Put(name.GetStableHashCode(), value); }
    public void Set(string name, byte[] value) { Put(name.GetStableHashCode(), value); }
    public void Set(int hash, float value) { Put(hash, value); }
    public void Set(int hash, int value) { Put(hash, value); }
    public void Set(int hash, long value) { Put(hash, value); }
    public void Set(int hash, string value) { Put(hash, value); }
    public void Set(int hash, Vector3 value) { Put(hash, value); }
    public void Set(int hash, Quaternion value) { Put(hash, value); }

    private void Put(int hash, object value)
    {
        if (m_data.TryGetValue(hash, out object old) && Equals(old, value)) return;
        m_data[hash] = value;
        SetDirty();
    }

    private T Get<T>(int hash, T defaultValue) { return m_data.TryGetValue(hash, out object v) && v is T t ? t : defaultValue; }

    public float GetFloat(string name, float defaultValue = 0f) { return Get(name.GetStableHashCode(), defaultValue); }
    public float GetFloat(int hash, float defaultValue = 0f) { return Get(hash, defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return Get(name.GetStableHashCode(), defaultValue); }
    public int GetInt(int hash, int defaultValue = 0) { return Get(hash, defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return Get(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return Get(name.GetStableHashCode(), defaultValue); }
    public Vector3 GetVec3(string name, Vector3 defaultValue) { return Get(name.GetStableHashCode(), defaultValue); }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return Get(hash, defaultValue); }
    public byte[] GetByteArray(string name) { return Get<byte[]>(name.GetStableHashCode(), null); }
}

// The store of all ZDOs of the world, keyed by id; ids are handed out per session.
public class ZDOMan
{
    private static ZDOMan s_instance;
    public static ZDOMan instance { get { return s_instance; } }

    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; s_instance = this; }

    public long GetMyID() { return m_sessionID; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), prefabHash, position, m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) { return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null; }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        zdo.m_destroyed = true;
        ZNetScene.instance?.ReleaseZDO(zdo);
    }

    // Single player: sending is marking the current revision as delivered.
    public void ForceSendZDO(ZDOID id)
    {
        ZDO zdo = GetZDO(id);
        if (zdo != null) zdo.m_sentRevision = zdo.DataRevision;
    }

    internal List<ZDO> AllZDOs() { return new List<ZDO>(m_objectsByID.Values); }
}

// Ties a GameObject to its ZDO. On Awake the view gets a new ZDO from the scene (when there is one).
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        if (ZNetScene.instance == null) return;
        m_zdo = ZNetScene.instance.NewZDOFor(this);
        if (m_zdo != null) ZNetScene.instance.Track(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.Untrack(m_zdo, this);
    }

    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public ZDO GetZDO() { return m_zdo; }
    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.instance.GetMyID());
    }

    // Lets go of the ZDO (the ZDO itself stays in the store).
    public void ResetZDO() { m_zdo = null; }

    internal static string PrefabName(GameObject go)
    {
        string n = go.name;
        int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? n.Substring(0, i) : n).Trim();
    }
}

// Keeps a networked object's pose in its ZDO (owner) or follows the ZDO (others).
public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private Vector3 m_scale = Vector3.one;
    private Vector3 m_targetPos;
    private Quaternion m_targetRot = Quaternion.identity;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); m_targetPos = m_position = transform.position; m_targetRot = m_rotation = transform.rotation; m_scale = transform.localScale; }

    private void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner())
        {
            m_position = m_targetPos = transform.position;
            m_rotation = m_targetRot = transform.rotation;
            m_scale = transform.localScale;
            if (m_syncPosition) zdo.SetPosition(m_position);
            if (m_syncRotation) zdo.SetRotation(m_rotation);
            if (m_syncScale) zdo.Set("scale", m_scale);
            return;
        }
        m_targetPos = zdo.GetPosition();
        m_targetRot = zdo.GetRotation();
        float k = Mathf.Clamp01(Time.deltaTime * 10f);
        if (m_syncPosition) transform.position = m_position = transform.position + (m_targetPos - transform.position) * k;
        if (m_syncRotation) transform.rotation = m_rotation = Quaternion.Lerp(transform.rotation, m_targetRot, k);
        if (m_syncScale) transform.localScale = m_scale = zdo.GetVec3("scale", m_scale);
    }
}

// The prefab registry and the live ZDO to view bookkeeping.
public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;
    public static ZNetScene instance { get { return s_instance; } }

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        s_instance = this;
        foreach (GameObject prefab in m_prefabs) AddPrefab(prefab);
    }

    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    // Adds a prefab to m_prefabs and the by-hash table.
    public void AddPrefab(GameObject prefab)
    {
        if (prefab == null) return;
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) { return name == null ? null : GetPrefab(name.GetStableHashCode()); }
    public GameObject GetPrefab(int hash) { return m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null; }

    public GameObject Instantiate(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        return prefab == null ? null : UnityEngine.Object.Instantiate(prefab, position, rotation);
    }

    public GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation)
    {
        return Instantiate(GetPrefab(prefabName), position, rotation);
    }

    // Removes the object and its ZDO from the world.
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            view.ResetZDO();
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    internal ZDO NewZDOFor(ZNetView view)
    {
        if (ZDOMan.instance == null) return null;
        Transform t = view.transform;
        ZDO zdo = ZDOMan.instance.CreateNewZDO(t.position, ZNetView.PrefabName(view.gameObject).GetStableHashCode());
        zdo.SetRotation(t.rotation);
        zdo.Set("scale", t.localScale);
        return zdo;
    }

    internal void Track(ZDO zdo, ZNetView view) { m_instances[zdo] = view; }
    internal void Untrack(ZDO zdo, ZNetView view) { if (m_instances.TryGetValue(zdo, out ZNetView v) && v == view) m_instances.Remove(zdo); }
    // A ZDO that left the store takes its object along.
    internal void ReleaseZDO(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView v)) return;
        m_instances.Remove(zdo);
        if (v == null) return;
        v.ResetZDO();
        UnityEngine.Object.Destroy(v.gameObject);
    }
}

// The session: network time and the world save.
public class ZNet : MonoBehaviour
{
    private static ZNet m_instance;
    public static ZNet instance { get { return m_instance; } }

    public string m_worldName = "StandInWorld";
    // Folder the world file is written to (<folder>/<world name>.db).
    public string m_saveFolder = Path.Combine(Path.GetTempPath(), "assembly_valheim-standin", "worlds");
    private double m_netTime;

    private void Awake()
    {
        m_instance = this;
        new ZDOMan(new System.Random().NextInt64(1L, long.MaxValue));
    }

    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    private void Update() { UpdateNetTime(Time.deltaTime); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateNetTime(float dt) { m_netTime += dt; }

    public double GetTimeSeconds() { return m_netTime; }

    public string GetWorldSavePath() { return Path.Combine(m_saveFolder, m_worldName + ".db"); }

    // Writes every ZDO (prefab, pose, scale and values) to the world file.
    public void Save(bool sync)
    {
        // The sync flag is ignored. The file is always written on the calling thread, as
        // line-based invariant-culture text rather than the game's binary world format.
        CultureInfo ci = CultureInfo.InvariantCulture;
        StringBuilder sb = new StringBuilder();
        sb.Append("world ").Append(m_worldName).Append('\n');
        sb.Append("time ").Append(m_netTime.ToString("R", ci)).Append('\n');
        List<ZDO> all = ZDOMan.instance != null ? ZDOMan.instance.AllZDOs() : new List<ZDO>();
        all.Sort((a, b) => a.m_uid.ID.CompareTo(b.m_uid.ID));
        foreach (ZDO zdo in all)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            Vector3 p = zdo.GetPosition(), s = zdo.GetVec3("scale", Vector3.one);
            Quaternion r = zdo.GetRotation();
            sb.Append("zdo ").Append(zdo.m_uid).Append(' ').Append(prefab != null ? prefab.name : zdo.GetPrefab().ToString(ci))
              .Append(" pos ").Append(V(ci, p.x, p.y, p.z)).Append(" rot ").Append(V(ci, r.x, r.y, r.z, r.w))
              .Append(" scale ").Append(V(ci, s.x, s.y, s.z)).Append(" owner ").Append(zdo.GetOwner()).Append('\n');
            foreach (KeyValuePair<int, object> kv in zdo.m_data)
                sb.Append("  data ").Append(kv.Key).Append(' ').Append(kv.Value.GetType().Name).Append(' ').Append(Format(ci, kv.Value)).Append('\n');
        }
        Directory.CreateDirectory(m_saveFolder);
        File.WriteAllText(GetWorldSavePath(), sb.ToString());
    }

    private static string V(CultureInfo ci, params float[] v)
    {
        string[] parts = new string[v.Length];
        for (int i = 0; i < v.Length; i++) parts[i] = v[i].ToString("R", ci);
        return string.Join(",", parts);
    }

    private static string Format(CultureInfo ci, object v)
    {
        switch (v)
        {
            case float f: return f.ToString("R", ci);
            case Vector3 a: return V(ci, a.x, a.y, a.z);
            case Quaternion q: return V(ci, q.x, q.y, q.z, q.w);
            case byte[] b: return Convert.ToBase64String(b);
            case IFormattable x: return x.ToString(null, ci);
            default: return v.ToString();
        }
    }
}
