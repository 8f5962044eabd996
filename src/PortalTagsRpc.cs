/*
 * Registers a tag-editing RPC at game start, sends a portal id with a joined tag string, and on
 * receipt drops repeats within one second, unknown portals and non-owners, then stores the split
 * tags on the portal's ZDO.
 */
using HarmonyLib;

namespace PortalMap;

// Client → server RPC: owner edits portal tags.
[HarmonyPatch]
public static class PortalTagsRpc
{
    private const string RpcName = "PortalMap SetTags";
    private const float CooldownSeconds = 1f;

    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    [HarmonyPostfix]
    private static void RegisterHandler() => ZRoutedRpc.instance.Register<ZDOID, string>(RpcName, OnReceive);

    public static void Send(ZDOID portalId, string tagsJoined) => ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, portalId, tagsJoined);

    private static void OnReceive(long sender, ZDOID portalId, string tagsJoined)
    {
        // The cooldown key includes the portal id, so edits to different portals are throttled
        // separately.
        if (!RpcCooldownGuard.TryConsume(sender, RpcName + portalId, CooldownSeconds)) return;

        var zdo = ZDOMan.instance.GetZDO(portalId);
        if (zdo == null) return;

        if (!PlayerIdentity.TryGetOnlinePlayerIdentity(sender, out var charId, out _)) return;
        // Only the recorded owner character may edit tags.
        if (charId != PortalZdoFields.GetOwnerCharId(zdo)) return;

        PortalZdoFields.SetTags(zdo, ZdoStringListField.SplitRaw(tagsJoined));
    }
}
