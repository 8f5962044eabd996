// Stand-in for the game's portal pieces, not the game: a built piece with its creator, the portal
// with its tag, hover text, interaction and glow, and its trigger. The stand-in pairs no portals:
// a portal's vanilla glow stays off and walking in shows the "not connected" message.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    private ZNetView m_nview;
    private long m_creator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_creator;
}

public class TeleportWorld : MonoBehaviour, Interactable
{
    public ZNetView m_nview;
    public Transform m_proximityRoot;
    public GameObject m_target_found;
    public float m_activationRange = 5f;
    public bool m_allowAllItems;
    /// <summary>Set when the vanilla interaction opened the portal's name input.</summary>
    public bool m_nameInputShown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => m_nview = GetComponent<ZNetView>();

    private void Update()
    {
        if (m_nview.IsValid()) UpdatePortal();
    }

    public string GetText() => m_nview.GetZDO().GetString(ZDOVars.s_tag);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => $"Portal \"{GetText()}\"\n[<color=yellow><b>E</b></color>] Set tag";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        m_nameInputShown = true;
        return true;
    }

    /// <summary>What the name input hands back once the player has typed a name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string text)
    {
        if (m_nview.IsValid()) RPC_SetTag(ZNet.GetUID(), text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetTag(long sender, string tag) => m_nview.GetZDO().Set(ZDOVars.s_tag, tag);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePortal() => m_target_found.SetActive(false);

    public void Teleport(Player player) => player.Message(MessageHud.MessageType.Center, "$msg_portal_notconnected");
}

public class TeleportWorldTrigger : MonoBehaviour
{
    public TeleportWorld m_teleportWorld;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => m_teleportWorld = GetComponentInParent<TeleportWorld>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider colliderIn)
    {
        var player = colliderIn.GetComponentInParent<Player>();
        if (player != null) m_teleportWorld.Teleport(player);
    }
}
