// Stand-in for the game's network layer (the game is not rebuilt here): in-process objects (ZDOs),
// routed calls between this host and peer entries that the host drives, and the scene that makes
// an object for each ZDO.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run (FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string text)
    {
        // This is not the game's stable hash, which uses a different two-accumulator string hash,
        // so hash numbers taken from the game do not carry over to these tables.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0U;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_aggravated = "aggravated".GetStableHashCode();
}

public sealed class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();
    private Vector3 position;
    private Quaternion rotation = Quaternion.identity;
    private int prefab;
    private long owner;
    public ZDOID m_uid;
    public bool Persistent { get; set; }
    public ObjectType Type { get; private set; }
    internal ZDO(ZDOID id, Vector3 position) { m_uid = id; this.position = position; }

    public void SetPrefab(int hash) => prefab = hash;
    public int GetPrefab() => prefab;
    public void SetType(ObjectType type) => Type = type;
    public void SetPosition(Vector3 value) => position = value;
    public Vector3 GetPosition() => position;
    public void SetRotation(Quaternion value) => rotation = value;
    public Quaternion GetRotation() => rotation;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner == ZNet.GetUID();
    public bool IsValid() => ZDOMan.instance?.GetZDO(m_uid) == this;

    private T Get<T>(int hash, T fallback) => values.TryGetValue(hash, out object value) && value is T typed ? typed : fallback;
    public void Set(int hash, float value) => values[hash] = value;
    public void Set(int hash, int value) => values[hash] = value;
    public void Set(int hash, long value) => values[hash] = value;
    public void Set(int hash, bool value) => values[hash] = value;
    public void Set(int hash, string value) => values[hash] = value;
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => values[name.GetStableHashCode()] = value;
    public void Set(string name, ZDOID value) => values[name.GetStableHashCode()] = value;
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => Get(name.GetStableHashCode(), ZDOID.None);
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint nextId;
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(ZNet.GetUID(), ++nextId), position);
        zdo.SetPrefab(prefabHash); zdo.SetOwner(ZNet.GetUID());
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) { if (zdo != null) m_objectsByID.Remove(zdo.m_uid); }
    internal ICollection<ZDO> Objects => m_objectsByID.Values;
    /// <summary>Every peer here shares this one object table, so a forced send has nothing left to move.</summary>
    public void ForceSendZDO(long peerID, ZDOID id) { }
}

public sealed class ZPackage
{
    private readonly List<object> items = new List<object>();
    private int position;
    public ZPackage() { }
    private ZPackage(List<object> items) { this.items = new List<object>(items); }
    internal ZPackage Copy() => new ZPackage(items);
    public void Write(string value) => items.Add(value ?? "");
    public void Write(int value) => items.Add(value);
    public void Write(long value) => items.Add(value);
    public void Write(float value) => items.Add(value);
    public void Write(ZDOID value) => items.Add(value);
    public void Write(Vector3 value) => items.Add(value);
    private T Read<T>()
    {
        // A read whose type differs from the next written value throws here, while the game's
        // package is a byte stream that would read the raw bytes whatever was written.
        if (position >= items.Count || !(items[position] is T value)) throw new System.IO.EndOfStreamException("ZPackage read of " + typeof(T).Name);
        position++;
        return value;
    }
    public string ReadString() => Read<string>();
    public int ReadInt() => Read<int>();
    public long ReadLong() => Read<long>();
    public float ReadSingle() => Read<float>();
    public ZDOID ReadZDOID() => Read<ZDOID>();
    public Vector3 ReadVector3() => Read<Vector3>();
}

public sealed class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ZDOID m_characterID;
    public bool m_ready = true;
    /// <summary>The routed calls sent to this peer, for the host to read.</summary>
    public readonly List<ZRoutedRpc.Call> m_received = new List<ZRoutedRpc.Call>();
    public bool IsReady() => m_ready;
}

public sealed class World
{
    public long m_uid;
    public string m_name;
}

/// <summary>Routed calls, delivered once a frame: to this host's handlers, to an object's handlers,
/// or into a peer entry's list; a peer's own calls come in through <see cref="Receive"/>.</summary>
public sealed class ZRoutedRpc
{
    public sealed class Call
    {
        public long Sender, Target;
        public ZDOID TargetZDO;
        public string Method;
        public object[] Args;
    }
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    private readonly Dictionary<int, Delegate> functions = new Dictionary<int, Delegate>();
    private readonly List<Call> pending = new List<Call>();

    public void Register(string name, Action<long> f) => functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => functions[name.GetStableHashCode()] = f;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters) =>
        pending.Add(new Call { Sender = ZNet.GetUID(), Target = targetPeerID, TargetZDO = targetZDO, Method = methodName, Args = parameters });
    /// <summary>A call sent by a peer entry; it is delivered with the next frame.</summary>
    public void Receive(long sender, long target, ZDOID targetZDO, string methodName, params object[] parameters) =>
        pending.Add(new Call { Sender = sender, Target = target, TargetZDO = targetZDO, Method = methodName, Args = parameters });

    internal void Update()
    {
        Call[] due = pending.ToArray(); pending.Clear();
        foreach (Call call in due)
        {
            if (call.Target == Everybody || call.Target == ZNet.GetUID()) Handle(call);
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if ((call.Target == Everybody || call.Target == peer.m_uid) && peer.m_uid != call.Sender) peer.m_received.Add(call);
        }
    }

    private void Handle(Call call)
    {
        // Handlers receive the argument objects as passed, and each ZPackage is copied so its
        // reads start at the beginning; the game instead serializes the arguments into bytes and
        // reads them back.
        object[] args = new object[] { call.Sender }.Concat(call.Args.Select(a => a is ZPackage p ? p.Copy() : a)).ToArray();
        if (call.TargetZDO.IsNone())
        {
            if (functions.TryGetValue(call.Method.GetStableHashCode(), out Delegate f)) f.DynamicInvoke(args);
            return;
        }
        GameObject target = ZNetScene.instance ? ZNetScene.instance.FindInstance(call.TargetZDO) : null;
        if (target) target.GetComponent<ZNetView>()?.HandleRoutedRPC(call.Method, args);
    }
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long uid;
    private World m_world;
    private bool m_isServer;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public static long GetUID() => uid;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>Starts a world with this host as its server.</summary>
    public void StartServer(long worldUid, long sessionUid)
    {
        uid = sessionUid; m_isServer = true;
        m_world = new World { m_uid = worldUid, m_name = "World" + worldUid };
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
    }
    public bool IsServer() => m_isServer;
    public World GetWorld() => m_world;
    public long GetWorldUID() => m_world?.m_uid ?? 0L;
    public ZNetPeer GetServerPeer() => null;
    public ZNetPeer GetPeer(long peerUid) => m_peers.FirstOrDefault(p => p.m_uid == peerUid);
    public List<ZNetPeer> GetPeers() => m_peers;
    /// <summary>Adds a connected player: a peer entry and its own character object.</summary>
    public ZNetPeer AddPeer(long peerUid, string playerName, long playerId, Vector3 position)
    {
        ZDO character = ZDOMan.instance.CreateNewZDO(position, Game.instance.m_playerPrefab.name.GetStableHashCode());
        character.SetOwner(peerUid);
        character.Set(ZDOVars.s_playerID, playerId);
        character.Set(ZDOVars.s_playerName, playerName);
        var peer = new ZNetPeer { m_uid = peerUid, m_playerName = playerName, m_characterID = character.m_uid };
        m_peers.Add(peer);
        return peer;
    }
    /// <summary>A player leaves: the peer entry goes and its character object with it.</summary>
    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        ZDOMan.instance.DestroyZDO(ZDOMan.instance.GetZDO(peer.m_characterID));
    }
    private void Update() => ZRoutedRpc.instance?.Update();
}

public sealed class ZNetView : MonoBehaviour
{
    internal static ZDO m_initZDO;
    public bool m_persistent;
    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = m_initZDO;
        m_initZDO = null;
        if (m_zdo == null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.Replace("(Clone)", "").GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        else { transform.position = m_zdo.GetPosition(); transform.rotation = m_zdo.GetRotation(); }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void Register(string name, Action<long> f) => functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => functions[name.GetStableHashCode()] = f;
    internal void HandleRoutedRPC(string method, object[] args)
    {
        if (functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) f.DynamicInvoke(args);
    }
    /// <summary>The owner writes its transform to the object; other peers' objects follow it.</summary>
    private void LateUpdate()
    {
        if (!IsValid()) return;
        // The view copies the transform to and from the ZDO itself, while in the game that is done
        // by a separate ZSyncTransform component and a view alone does not move its object.
        if (IsOwner()) { m_zdo.SetPosition(transform.position); m_zdo.SetRotation(transform.rotation); }
        else { transform.position = m_zdo.GetPosition(); transform.rotation = m_zdo.GetRotation(); }
    }
}

/// <summary>Holds the prefabs by name hash and keeps one object for each ZDO, made and removed each frame.</summary>
public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private void Awake() { instance = this; foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view.gameObject : null;
    }
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        // The ZDO is removed even when this host is not its owner, unlike the game, which deletes
        // the ZDO only for its owner and otherwise drops just the local object.
        if (view && view.GetZDO() != null) { m_instances.Remove(view.GetZDO()); ZDOMan.instance.DestroyZDO(view.GetZDO()); }
        UnityEngine.Object.Destroy(go);
    }
    private void Update()
    {
        if (ZDOMan.instance == null) return;
        foreach (var pair in m_instances.ToArray())
            if (!pair.Value || !pair.Key.IsValid())
            {
                m_instances.Remove(pair.Key);
                if (pair.Value) UnityEngine.Object.Destroy(pair.Value.gameObject);
            }
        // Every ZDO with a known prefab gets an object here regardless of distance, whereas the
        // game creates and removes objects by sector around the local reference position.
        foreach (ZDO zdo in ZDOMan.instance.Objects.ToArray())
        {
            if (m_instances.ContainsKey(zdo)) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (!prefab) continue;
            ZNetView.m_initZDO = zdo;
            GameObject created = UnityEngine.Object.Instantiate(prefab);
            ZNetView.m_initZDO = null;
            if (!created.GetComponent<ZNetView>()) UnityEngine.Object.Destroy(created);
        }
    }
}
