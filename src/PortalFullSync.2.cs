using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace PortalMap
{
    /// <summary>
    /// 게임 기본 동작은 플레이어 근처의 ZDO만 클라이언트로 보내므로, 멀리 있는 포탈의 ZDO는 클라이언트에 로드되지 않을 수 있다.
    /// 서버에서 신규 접속/포탈 등록 시 대상 포탈 ZDO를 강제 전송하고,
    /// 보조적으로 주기적 재전송(PeriodicResyncLoop)을 수행한다.
    /// </summary>
    [HarmonyPatch]
    public static class PortalFullSync
    {
        [HarmonyPatch(typeof(ZDOMan), "AddPeer")]
        [HarmonyPostfix]
        private static void OnPeerConnected(ZNetPeer netPeer)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            foreach (ZDO zdo in ZDOMan.instance.GetPortalList())
            {
                if (!PortalMapGeneralConfig.IsEligiblePortal(zdo)) continue;
                ZDOMan.instance.ForceSendZDO(netPeer.m_uid, zdo.m_uid);
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "AddIfPortal")]
        [HarmonyPostfix]
        private static void OnPortalRegistered(ZDO zdo)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            if (!PortalMapGeneralConfig.IsEligiblePortal(zdo)) return;
            ZDOMan.instance.ForceSendZDO(zdo.m_uid);
        }

        [HarmonyPatch(typeof(Game), "Start")]
        [HarmonyPostfix]
        private static void StartPeriodicResync()
        {
            Game.instance.StartCoroutine(PeriodicResyncLoop());
        }

        private static IEnumerator PeriodicResyncLoop()
        {
            while (true)
            {
                yield return new WaitForSeconds(5f);
                if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) continue;
                foreach (ZDO zdo in ZDOMan.instance.GetPortalList())
                {
                    if (!PortalMapGeneralConfig.IsEligiblePortal(zdo)) continue;
                    ZDOMan.instance.ForceSendZDO(zdo.m_uid);
                }
            }
        }
    }
}
