// Stand-in for the game's network layer, all in one process: ZDOs (the world's saved objects),
// ZDOMan, ZNetView (an object's link to its ZDO, with RPCs), ZNetScene (prefabs, and instances
// loaded only near a player), routed RPCs between players, ZNet, ZoneSystem (a flat world), ZInput
// and ZCursor.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a hash: the same string gives the same number in every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // This hash gives different numbers from the game's own GetStableHashCode, which uses
            // another algorithm, so a hash the game has stored will not match one computed here.
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_haveSaddle = "HaveSaddle".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
}

public sealed class ZDO
{
    public ZDOID m_uid;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    internal bool m_valid = true;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();

    internal ZDO(ZDOID uid, int prefab, Vector3 position, long owner)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_position = position;
        m_owner = owner;
    }

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => ZDOMan.instance != null && m_owner == ZDOMan.instance.m_sessionID;

    public void Set(int key, float value) => m_floats[key] = value;
    public void Set(int key, int value) => m_ints[key] = value;
    public void Set(int key, long value) => m_longs[key] = value;
    public void Set(int key, string value) => m_strings[key] = value;
    public void Set(int key, bool value) => m_ints[key] = value ? 1 : 0;
    public float GetFloat(int key, float defaultValue = 0f) => m_floats.TryGetValue(key, out float v) ? v : defaultValue;
    public int GetInt(int key, int defaultValue = 0) => m_ints.TryGetValue(key, out int v) ? v : defaultValue;
    public long GetLong(int key, long defaultValue = 0L) => m_longs.TryGetValue(key, out long v) ? v : defaultValue;
    public string GetString(int key, string defaultValue = "") => m_strings.TryGetValue(key, out string v) ? v : defaultValue;
    public bool GetBool(int key, bool defaultValue = false) => m_ints.TryGetValue(key, out int v) ? v != 0 : defaultValue;
}

/// <summary>Holds every ZDO of the world, loaded or not.</summary>
public sealed class ZDOMan
{
    public static ZDOMan instance;
    public long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), prefab, position, m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }

    public IEnumerable<ZDO> GetAllZDOs() => m_objectsByID.Values.ToList();

    /// <summary>Adds the ZDOs of that prefab in steps of 100; true once all have been visited.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        List<ZDO> matching = m_objectsByID.Values.Where(z => z.GetPrefab() == hash).ToList();
        int end = Math.Min(matching.Count, index + 100);
        for (; index < end; index++) zdos.Add(matching[index]);
        return index >= matching.Count;
    }

    /// <summary>Asks the server for a ZDO; in one process every ZDO is already here.</summary>
    public void RequestZDO(ZDOID id) { }
}

public sealed class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); }
    public void Write(string data) => m_writer.Write(data ?? string.Empty);
    public void Write(int data) => m_writer.Write(data);
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public BinaryReader GetReader() => new BinaryReader(new MemoryStream(GetArray()));
}

public class ZNetView : MonoBehaviour
{
    public static ZDO m_initZDO;
    public static bool m_useInitZDO;
    private ZDO m_zdo;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    private void Awake()
    {
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public static string GetPrefabName(GameObject go)
    {
        string name = go.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.instance.m_sessionID); }

    /// <summary>Removes the object and its ZDO from the world.</summary>
    public void Destroy()
    {
        if (IsValid()) ZDOMan.instance.DestroyZDO(m_zdo);
        UnityEngine.Object.Destroy(gameObject);
    }

    public void Register(string name, Action<long> f) => m_functions[name] = (sender, args) => f(sender);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, args) => f(sender, (T)args[0]);

    /// <summary>Runs the named RPC on this object at once: every peer is in this process.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid() && m_functions.TryGetValue(method, out Action<long, object[]> f)) f(ZDOMan.instance.m_sessionID, parameters);
    }
}

public class ZSyncTransform : MonoBehaviour
{
    /// <summary>Writes the object's transform into its ZDO at once.</summary>
    public void SyncNow()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !view.IsOwner()) return;
        view.GetZDO().SetPosition(transform.position);
        view.GetZDO().SetRotation(transform.rotation);
    }

    private void LateUpdate() => SyncNow();
}

/// <summary>The scene: holds the prefabs and creates an object for every ZDO near a player.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public const float LoadRange = 80f;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view.gameObject : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab) return null;
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        bool taken = ZNetView.m_initZDO == null;
        ZNetView.m_initZDO = null;
        ZNetView.m_useInitZDO = false;
        if (taken) return go;
        System.Console.Error.WriteLine("No net view took the ZDO of " + prefab.name + "; its object is dropped.");
        Destroy(go);
        return null;
    }

    /// <summary>Creates objects for ZDOs that came near a player and removes those that went far.</summary>
    private void Update()
    {
        if (ZDOMan.instance == null || Player.s_players.Count == 0) return;
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
        {
            bool near = Player.s_players.Any(p => p && Vector3.Distance(p.transform.position, zdo.GetPosition()) <= LoadRange);
            bool loaded = m_instances.TryGetValue(zdo, out ZNetView view) && view;
            if (near && !loaded) CreateObject(zdo);
            else if (!near && loaded && !view.GetComponent<Player>())
            {
                m_instances.Remove(zdo);
                Destroy(view.gameObject);
            }
        }
    }
}

/// <summary>Routed RPCs between peers of this process, delivered on a later frame by ZNet.</summary>
public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();
    private readonly List<(int frame, long sender, long target, string method, object[] args)> m_queue = new List<(int, long, long, string, object[])>();

    public ZRoutedRpc() { instance = this; }

    public void Register<T1, T2>(string name, Action<long, T1, T2> f) => m_functions[name] = (sender, args) => f(sender, (T1)args[0], (T2)args[1]);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        m_queue.Add((Engine.FrameCount, ZDOMan.instance.m_sessionID, targetPeerID, methodName, parameters));

    /// <summary>Runs each queued call as the target peer: its player is the local player meanwhile.</summary>
    internal void Deliver()
    {
        foreach (var call in m_queue.Where(c => c.frame < Engine.FrameCount).ToList())
        {
            m_queue.Remove(call);
            if (!m_functions.TryGetValue(call.method, out Action<long, object[]> f)) continue;
            foreach (Player peer in Player.s_players.Where(p => p && (call.target == Everybody || p.GetZDOID().UserID == call.target)).ToList())
            {
                Player local = Player.m_localPlayer;
                long session = ZDOMan.instance.m_sessionID;
                Player.m_localPlayer = peer;
                ZDOMan.instance.m_sessionID = peer.GetZDOID().UserID;
                try { f(call.sender, call.args); }
                finally
                {
                    Player.m_localPlayer = local;
                    ZDOMan.instance.m_sessionID = session;
                }
            }
        }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_worldUID;
    private void Awake() => instance = this;
    public long GetWorldUID() => m_worldUID;
    private void Update() => ZRoutedRpc.instance?.Deliver();
}

/// <summary>A flat world at height 0 that ends at WorldRadius.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float WorldRadius = 10000f;
    private void Awake() => instance = this;

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = 0f;
        return Math.Abs(p.x) <= WorldRadius && Math.Abs(p.z) <= WorldRadius;
    }
}

/// <summary>Named buttons read from the keyboard; the stand-in has no gamepad, so pad buttons never fire.</summary>
public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> Buttons = new Dictionary<string, KeyCode> { { "Use", KeyCode.E }, { "Jump", KeyCode.Space } };
    private static readonly Dictionary<string, float> LastPressed = new Dictionary<string, float>();

    public static bool GetButtonUp(string name) => Buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyUp(key);

    public static float GetButtonLastPressedTimer(string name)
    {
        if (!Buttons.TryGetValue(name, out KeyCode key)) return float.MaxValue;
        if (Input.GetKeyDown(key)) LastPressed[name] = Time.time;
        return LastPressed.TryGetValue(name, out float t) ? Time.time - t : float.MaxValue;
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; } = CursorLockMode.Locked;
    public static bool Visible { get; private set; }
    public static void Show() => Visible = true;
}
