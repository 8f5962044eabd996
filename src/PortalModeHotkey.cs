/*
 * Lets a player who may manage a portal cycle its access mode instead of using it. On keyboard, a
 * Harmony prefix on TeleportWorld.Interact takes over E while the configured key is held. On
 * gamepad, a prefix on InventoryGui.Update polls Y against the hovered portal. Both paths share
 * TryCycleMode, which checks the portal and the player's rights, then sends the next mode by RPC.
 * Init must run before any interaction, because IsModifierHeld reads ModifierKey.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PortalMap
{
    /// <summary>
    /// 관리 권한이 있는 포탈과 상호작용할 때 수정 키(기본 LeftShift)+E, 또는 패드의 Y로 포탈의 접근 모드를 순환 변경한다.
    /// </summary>
    [HarmonyPatch]
    public static class PortalModeHotkey
    {
        public static ConfigEntry<KeyboardShortcut> ModifierKey = null!;

        public static void Init(ConfigFile config)
        {
            ModifierKey = PortalMapConfig.Bind(config, "1 - General", "Modifier key for mode toggle", new KeyboardShortcut(KeyCode.LeftShift),
                "Modifier key held while interacting with your own portal (E) to cycle its access mode.", false);
        }

        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Interact))]
        [HarmonyPrefix]
        private static bool OnInteract(TeleportWorld __instance, bool hold, ref bool __result)
        {
            // Repeated hold interactions go to the original Interact, so only a fresh press can
            // cycle the mode.
            if (hold) return true;
            if (!IsModifierHeld()) return true;
            if (!TryCycleMode(__instance)) return true;
            // Setting true and returning false skips the original Interact and reports the
            // interaction as handled.
            __result = true;
            return false;
        }

        /// <summary>
        /// 패드에서 채팅/콘솔/인벤토리가 비활성일 때 Y로 로컬 플레이어가 조준 중인 포탈의 모드를 전환한다.
        /// 포탈 선택 세션 중에는 동작하지 않는다.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        [HarmonyPrefix]
        private static void OnInventoryGuiUpdate()
        {
            if (PortalMapSession.Active) return;
            if (!ZInput.GetButtonDown("JoyButtonY")) return;
            if (Chat.instance != null && Chat.instance.HasFocus() || Console.IsVisible() || InventoryGui.IsVisible()) return;
            GameObject hover = Player.m_localPlayer?.m_hovering;
            if (hover == null) return;
            var portal = hover.GetComponentInParent<TeleportWorld>();
            if (portal == null) return;
            TryCycleMode(portal);
            // Consumes the Y press after a cycle attempt.
            ZInput.ResetButtonStatus("JoyButtonY");
        }

        private static bool TryCycleMode(TeleportWorld portal)
        {
            ZNetView nview = portal.m_nview;
            if (nview == null || !nview.IsValid() || Player.m_localPlayer == null) return false;
            if (!PortalMapGeneralConfig.IsEligiblePortal(portal.gameObject)) return false;

            ZDO zdo = nview.GetZDO();
            // The owner is set up first, because CanManage reads it from the same ZDO.
            PortalZdoFields.EnsureOwnerInitialized(nview, zdo);
            bool canManage = PortalAccessEvaluator.CanManage(zdo, Player.m_localPlayer.GetPlayerID(), PlayerIdentity.GetMyNormalizedId());
            if (!canManage) return false;
            if (!PortalMapGeneralConfig.AllowNonPublicPortals.Value) return false;

            // The next mode comes from the stored mode and is normalized by SquashPortalMode. The
            // ZDO is not written here; the RPC applies the change.
            PortalMode next = PortalZdoFields.GetMode(zdo).Next().SquashPortalMode();
            PortalModeRpc.Send(zdo.m_uid, next);
            return true;
        }

        private static bool IsModifierHeld()
        {
            KeyboardShortcut shortcut = ModifierKey.Value;
            // The main key and every listed modifier must be down. The default LeftShift has no
            // modifiers, so it needs only LeftShift held.
            return Input.GetKey(shortcut.MainKey) && shortcut.Modifiers.All(Input.GetKey);
        }
    }
}
