using HarmonyLib;
using UnityEngine;

namespace PortalMap;

// Client → server RPC: asks the server to change the mode of a portal:
// - Send(): client-side sender.
// - OnReceive(): server-side handler. Authenticates the sender, checks permission again, then writes the ZDO.
[HarmonyPatch]
public static class PortalModeRpc
{
    private const string RpcName = "PortalMap ChangePortalMode";
    private const float CooldownSeconds = 0.5f;

    // ----- One-time handler registration -----

    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    [HarmonyPostfix]
    private static void RegisterHandler() => ZRoutedRpc.instance.Register<ZDOID, int>(RpcName, OnReceive);

    // ----- Client-side senders -----

    public static void Send(ZDOID portalId, PortalMode mode) => ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, portalId, (int)mode);

    // ----- Server-side handler -----

    // Ignore duplicate requests in the cooldown window, verify permission, then mutate the authoritative ZDO.
    private static void OnReceive(long sender, ZDOID portalId, int mode)
    {
        if (!RpcCooldownGuard.TryConsume(sender, RpcName + portalId, CooldownSeconds)) return;

        var zdo = ZDOMan.instance.GetZDO(portalId);
        if (zdo == null) return;

        if (!PlayerIdentity.TryGetOnlinePlayerIdentity(sender, out var charId, out _)) return;
        PlayerIdentity.TryGetOnlineNormalizedId(sender, out var normalizedId);
        if (!PortalAccessEvaluator.CanManage(zdo, charId, normalizedId)) return;

        PortalZdoFields.SetMode(zdo, (PortalMode)mode);
        PortalTracking.RefreshPin(zdo);
    }
}
