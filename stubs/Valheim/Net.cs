// Stand-in for the game's network and object-data layer that src/MovingDay calls: ZPackage, ZDOID, ZDO,
// ZDOMan, ZDOVars, ZNet, ZNetPeer, ZRoutedRpc, ZNetView and ZNetScene. One process plays the host, and
// may also play a client connected to it; the package really serialises, the routed RPC really delivers to
// the registered handler of the peer addressed, and ZDOMan really holds and destroys the object records
// (one table, which the client sees as if synced). Written from the plug-in's calls only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    public void Write(int v) => m_writer.Write(v);
    public void Write(uint v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v);
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public byte[] GetArray() => m_stream.ToArray();
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default(ZDOID);
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;
    int m_prefab;
    long m_owner;
    internal bool m_valid = true;
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    public uint DataRevision { get; private set; }
    public bool IsValid() => m_valid;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { m_position = pos; DataRevision++; }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { m_rotation = rot; DataRevision++; }
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public void Set(int hash, byte[] value) { m_values[hash] = value; DataRevision++; }
    public void Set(int hash, long value) { m_values[hash] = value; DataRevision++; }
    public void Set(int hash, string value) { m_values[hash] = value; DataRevision++; }
    T Get<T>(int hash, T def) => m_values.TryGetValue(hash, out object v) && v is T t ? t : def;
    public int GetInt(int hash, int def = 0) => Get(hash, def);
    public long GetLong(int hash, long def = 0L) => Get(hash, def);
    public string GetString(int hash, string def = "") => Get(hash, def);
}

public class ZDOMan
{
    public static ZDOMan instance;
    static long s_sessionID;
    uint m_nextUid = 1;
    private Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public ZDOMan(long sessionID) { s_sessionID = sessionID; instance = this; }
    public static long GetSessionID() => s_sessionID;
    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, m_nextUid++) };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefab);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    /// <summary>Only the owner may destroy a record; the scene then drops the object that shows it.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid() || zdo.GetOwner() != s_sessionID) return;
        m_objectsByID.Remove(zdo.m_uid);
        if (ZNetScene.instance != null) ZNetScene.instance.OnZDODestroyed(zdo);
        zdo.m_valid = false;
    }
    public readonly List<ZDOID> m_changed = new List<ZDOID>();
    public void ZDOSectorInvalidated(ZDO zdo) { if (zdo != null && !m_changed.Contains(zdo.m_uid)) m_changed.Add(zdo.m_uid); }
    public void ClientChanged(ZDOID id) { if (!m_changed.Contains(id)) m_changed.Add(id); }
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_creatorName = "creatorName".GetStableHashCode();
    public static readonly int s_crafterName = "crafterName".GetStableHashCode();
    public static readonly int s_authorDisplayName = "authorDisplayName".GetStableHashCode();
    public static readonly int s_author = "author".GetStableHashCode();
    public static readonly int s_creatorIndex = "creatorIndex".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_dataCount = "dataCount".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_TCData = "TCData".GetStableHashCode();
}

public class ZNetPeer
{
    public ISocket m_socket;
    public long m_uid;
}

public interface ISocket { string GetHostName(); }

/// <summary>The connection to a client in the same process, known by the client's host name.</summary>
class LocalSocket : ISocket
{
    readonly string m_hostName;
    public LocalSocket(string hostName) { m_hostName = hostName; }
    public string GetHostName() => m_hostName;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public readonly List<string> m_adminList = new List<string>();
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    readonly World m_world = new World();
    readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
    ZRoutedRpc m_routedRpc;
    ZNet m_server;
    string m_hostName;
    void Awake()
    {
        instance = this;
        m_routedRpc = ZRoutedRpc.instance;
        if (m_routedRpc != null) m_routedRpc.m_net = this;
    }
    public bool IsServer() => m_isServer;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    /// <summary>The server is; a client is when the server's admin list names its host.</summary>
    public bool LocalPlayerIsAdminOrHost() => m_isServer || (m_server != null && m_server.IsAdmin(m_hostName));
    /// <summary>Joins this peer, as the machine hostName, to a server in the same process: the server lists it among its peers and routed calls pass between the two.</summary>
    public void Connect(ZNet server, string hostName)
    {
        m_isServer = false;
        m_server = server;
        m_hostName = hostName;
        server.m_peers.Add(new ZNetPeer { m_uid = m_routedRpc.m_id, m_socket = new LocalSocket(hostName) });
        m_routedRpc.m_server = server.m_routedRpc;
        server.m_routedRpc.m_clients.Add(m_routedRpc);
    }
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public World GetWorld() => m_world;
    public List<PlayerInfo> GetPlayerList() => m_players;

    public class World { public List<PlayerHistory> m_playerHistory = new List<PlayerHistory>(); }
    public struct PlayerHistory { public string m_displayName; public string m_serverAssignedDisplayName; }
    public struct PlayerInfo { public string m_name; public ZDOID m_characterID; }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    readonly Dictionary<string, Action<long, ZPackage>> m_handlers = new Dictionary<string, Action<long, ZPackage>>();
    internal readonly long m_id;
    internal ZNet m_net;
    internal ZRoutedRpc m_server;
    internal readonly List<ZRoutedRpc> m_clients = new List<ZRoutedRpc>();
    public ZRoutedRpc(long id) { m_id = id; instance = this; }
    public void Register(string name, Action<long> f) => m_handlers[name] = (sender, pkg) => f(sender);
    public void Register<T>(string name, Action<long, T> f) where T : ZPackage => m_handlers[name] = (sender, pkg) => f(sender, (T)pkg);
    /// <summary>With no target the call goes to the server: the one this peer is connected to, or this peer itself.</summary>
    public void InvokeRoutedRPC(string name, params object[] args) => InvokeRoutedRPC((m_server ?? this).m_id, name, args);
    /// <summary>Delivers to the peer with the target id (or to every peer) among the server and its clients.</summary>
    public void InvokeRoutedRPC(long target, string name, params object[] args)
    {
        ZRoutedRpc server = m_server ?? this;
        ZPackage sent = args.Length > 0 && args[0] is ZPackage p ? p : null;
        foreach (ZRoutedRpc peer in new[] { server }.Concat(server.m_clients).ToList())
            if (target == Everybody || target == peer.m_id) peer.Receive(m_id, name, sent);
    }
    /// <summary>While the receiver's handler runs, its network objects are the current ones, as in its own process.</summary>
    void Receive(long sender, string name, ZPackage sent)
    {
        if (!m_handlers.TryGetValue(name, out var handler)) return;
        ZNet net = ZNet.instance;
        ZRoutedRpc rpc = instance;
        ZNet.instance = m_net ?? net;
        instance = this;
        // The package crosses the wire as bytes, so the receiver reads a fresh copy from its start.
        try { handler(sender, sent != null ? new ZPackage(sent.GetArray()) : null); }
        finally { ZNet.instance = net; instance = rpc; }
    }
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    internal static ZDO s_useZDO;
    private ZDO m_zdo;
    void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = s_useZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, name.Replace("(Clone)", "").GetStableHashCode());
        s_useZDO = null;
        m_zdo.SetRotation(transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.GetOwner() == ZDOMan.GetSessionID();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() => m_zdo = null;
    /// <summary>Removes the object from the world through its record.</summary>
    public void Destroy() { if (IsValid()) { ClaimOwnership(); ZDOMan.instance.DestroyZDO(m_zdo); } else UnityEngine.Object.Destroy(gameObject); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    Transform m_prefabRoot;
    void Awake()
    {
        instance = this;
        var root = new GameObject("_Prefabs");
        root.SetActive(false);
        m_prefabRoot = root.transform;
    }
    /// <summary>Keeps an object as a prefab: under an inactive root it never wakes, and clones of it do.</summary>
    public GameObject AddPrefab(GameObject prefab) { prefab.transform.SetParent(m_prefabRoot, false); m_prefabs.Add(prefab); return prefab; }
    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p.name.GetStableHashCode() == hash);
    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    /// <summary>Shows a record that has no object yet, as the scene does when its sector loads.</summary>
    private GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.s_useZDO = zdo;
        try { return UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.s_useZDO = null; }
    }
    internal void OnZDODestroyed(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView view))
        {
            m_instances.Remove(zdo);
            if (view != null) UnityEngine.Object.Destroy(view.gameObject);
        }
    }
}
