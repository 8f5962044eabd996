// Stand-in for the game's networking, not the game: ZNet as a listen server with its player list,
// routed RPCs that run here, network views that make their ZDO on Awake, and the scene's destroy.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct PlatformUserID
{
    private readonly string m_id;
    public PlatformUserID(string id) => m_id = id;
    public override string ToString() => m_id ?? "";
}

public struct CrossNetworkUserInfo
{
    public PlatformUserID m_id;
    public string m_displayName;
}

public class UserInfo
{
    /// <summary>Host: the user signed in on this machine.</summary>
    public static UserInfo LocalUser = new UserInfo();

    public string Name = "";
    public PlatformUserID UserId;
    public static UserInfo GetLocalUser() => LocalUser;
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public CrossNetworkUserInfo m_userInfo;
    }

    public static ZNet instance;
    /// <summary>Host: false makes this process a client.</summary>
    public bool m_isServer = true;
    public readonly List<PlayerInfo> m_players = new List<PlayerInfo>();

    private void Awake()
    {
        instance = this;
        new ZDOMan(new System.Random().Next(1, int.MaxValue));
        new ZRoutedRpc();
    }

    public bool IsServer() => m_isServer;
    public static long GetUID() => ZDOMan.instance.GetSessionID();
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, System.Action<long, object[]>> m_functions = new Dictionary<string, System.Action<long, object[]>>();

    public ZRoutedRpc() => instance = this;

    public void Register<T, U>(string name, System.Action<long, T, U> f) => m_functions[name] = (sender, args) => f(sender, (T)args[0], (U)args[1]);

    /// <summary>Target 0 runs the handler in this process, with the local peer as the sender.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == 0L) Deliver(ZNet.GetUID(), methodName, parameters);
    }

    /// <summary>Host: a call arriving from the given peer.</summary>
    public void Deliver(long sender, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName, out var f)) f(sender, parameters);
    }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Host: an existing ZDO the next view takes instead of making a new one.</summary>
    public static ZDO m_initZDO;
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = m_initZDO;
        m_initZDO = null;
        if (m_zdo != null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public void ResetZDO() => m_zdo = null;
    public void ClaimOwnership() => m_zdo?.SetOwner(ZNet.GetUID());
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(GameObject go)
    {
        var nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null)
        {
            ZDOMan.instance.DestroyZDO(nview.GetZDO());
            nview.ResetZDO();
        }
        UnityEngine.Object.Destroy(go);
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        var clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}
