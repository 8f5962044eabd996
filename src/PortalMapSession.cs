using HarmonyLib;

namespace PortalMap
{
    /// <summary>
    /// 포탈 선택 세션 상태. 세션은 호출측이 SetMapMode(Large)를 트리거하기 직전에 설정해 둔 의도 플래그(PendingPortalTrigger)로만 판단하며,
    /// SetMapMode가 호출될 때마다 플래그를 소비해 끄므로 다른 경로로 열린 맵은 세션이 되지 않는다.
    /// </summary>
    [HarmonyPatch]
    public static class PortalMapSession
    {
        public static bool PendingPortalTrigger;

        public static bool Active { get; private set; }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapMode))]
        [HarmonyPrefix]
        private static void MarkSession(Minimap.MapMode mode)
        {
            Active = mode == Minimap.MapMode.Large && PendingPortalTrigger;
            EntryPortalId = Active ? PendingEntryPortalId : ZDOID.None;
            PendingPortalTrigger = false;
            PendingEntryPortalId = ZDOID.None;
        }

        // 세션 진입에 사용한 포탈 - SetMapMode 시점에 Active가 적용될 때까지 보관.
        public static ZDOID PendingEntryPortalId    = ZDOID.None;
        public static ZDOID EntryPortalId { get; private set; } = ZDOID.None;
    }
}
