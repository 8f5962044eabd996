// Stand-in for the game's networked object store, not the game: ZDOs holding values under hashed
// keys, the ZDO manager with its portal list, and the peers with the ZDOs queued for each. One
// process, no network.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run (FNV-1a).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // These values differ from the game's own GetStableHashCode, so hashes made here do
            // not match the keys the game uses.
            var hash = (int)2166136261;
            foreach (var c in str) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public struct ZDOID : System.IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => (UserID, ID).GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => $"{UserID}:{ID}";
}

public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    /// <summary>
    /// No data revision is raised when a value is set, unlike the game's ZDO, which counts each
    /// change so it can be sent to peers.
    /// </summary>
    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, string value) => m_strings[hash] = value;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out var v) ? v : defaultValue;

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public void SetOwner(long uid) => m_owner = uid;
}

public class ZNetPeer
{
    public long m_uid;
}

public class ZDOPeer
{
    public ZNetPeer m_peer;
    /// <summary>ZDOs queued to be sent to this peer.</summary>
    public readonly HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();
}

public class ZDOMan
{
    public static ZDOMan instance;

    /// <summary>Prefabs the game counts as portals; the host may add a non-vanilla one.</summary>
    public static readonly HashSet<int> PortalPrefabs = new HashSet<int> { "portal_wood".GetStableHashCode(), "portal_stone".GetStableHashCode() };

    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly List<ZDO> m_portalObjects = new List<ZDO>();
    public readonly List<ZDOPeer> m_peers = new List<ZDOPeer>();

    public ZDOMan(long sessionID)
    {
        instance = this;
        m_sessionID = sessionID;
    }

    public long GetSessionID() => m_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash) => CreateNewZDO(new ZDOID(m_sessionID, m_nextUid++), position, prefabHash);

    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash = 0)
    {
        var zdo = new ZDO { m_uid = uid };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(uid.UserID);
        m_objectsByID[uid] = zdo;
        AddIfPortal(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    public List<ZDO> GetPortalList() => m_portalObjects;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddIfPortal(ZDO zdo)
    {
        if (PortalPrefabs.Contains(zdo.GetPrefab()) && !m_portalObjects.Contains(zdo)) m_portalObjects.Add(zdo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPeer(ZNetPeer netPeer) => m_peers.Add(new ZDOPeer { m_peer = netPeer });

    public void ForceSendZDO(ZDOID id)
    {
        foreach (var peer in m_peers) peer.m_forceSend.Add(id);
    }

    public void ForceSendZDO(long peerID, ZDOID id)
    {
        foreach (var peer in m_peers) if (peer.m_peer.m_uid == peerID) peer.m_forceSend.Add(id);
    }

    public void DestroyZDO(ZDO zdo)
    {
        // Removes the ZDO in this process only; the game also queues its destruction to be sent to
        // the other peers.
        m_objectsByID.Remove(zdo.m_uid);
        m_portalObjects.Remove(zdo);
    }
}
