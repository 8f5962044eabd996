/*
 * On the server only, force-sends portal ZDOs to clients at three moments: when a peer connects,
 * when a portal is registered, and every 5 seconds. Each path skips portals that fail
 * IsEligiblePortal, so the vanilla-only limit also restricts what is sent. The connect path
 * targets only the new peer, while the other two use the overload without a peer ID.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace PortalMap;

/// <summary>
/// 서버가 대상 포탈 ZDO를 클라이언트에 강제 전송합니다: 피어 접속 시, 포탈 등록 시,
/// 그리고 5초마다 한 번씩.
/// </summary>
[HarmonyPatch]
public static class PortalFullSync
{
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.AddPeer))]
    [HarmonyPostfix]
    static void OnPeerConnected(ZNetPeer netPeer)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
        foreach (var zdo in ZDOMan.instance.GetPortalList())
        {
            if (!PortalMapGeneralConfig.IsEligiblePortal(zdo)) continue;
            // Sends each eligible portal to the peer that just joined, so that peer has them
            // without waiting for the periodic pass.
            ZDOMan.instance.ForceSendZDO(netPeer.m_uid, zdo.m_uid);
        }
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.AddIfPortal))]
    [HarmonyPostfix]
    static void OnPortalRegistered(ZDO zdo)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
        if (!ZDOMan.instance.GetPortalList().Contains(zdo) || !PortalMapGeneralConfig.IsEligiblePortal(zdo)) return;

        ZDOMan.instance.ForceSendZDO(zdo.m_uid);
    }

    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    [HarmonyPostfix]
    static void StartPeriodicResync()
    {
        // Runs on the Game object's coroutine runner and starts every time Game.Start runs,
        // including on clients.
        Game.instance.StartCoroutine(PeriodicResyncLoop());
    }

    private static IEnumerator PeriodicResyncLoop()
    {
        while (true)
        {
            yield return new WaitForSeconds(5f);
            // Uses continue instead of ending the loop, so a loop started before the server role
            // is known keeps checking on every tick.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) continue;
            foreach (var zdo in ZDOMan.instance.GetPortalList())
            {
                if (!PortalMapGeneralConfig.IsEligiblePortal(zdo)) continue;
                ZDOMan.instance.ForceSendZDO(zdo.m_uid);
            }
        }
    }
}
