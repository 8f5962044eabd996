using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PortalMap
{
    /// <summary>
    /// 대상 포탈 위에서 현재 모드와 모드 변경 단축키를 표시.
    /// ZInput.IsGamepadActive()에 따라 현재 입력 디바이스에 맞는 단축키(Y 또는 수정 키+E)만 표시.
    /// </summary>
    [HarmonyPatch]
    public static class PortalHoverHints
    {
        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.GetHoverText))]
        [HarmonyPostfix]
        private static void Postfix(TeleportWorld __instance, ref string __result)
        {
            ZNetView nview = __instance.m_nview;
            if (nview == null || !nview.IsValid() || Player.m_localPlayer == null) return;
            if (!PortalMapGeneralConfig.IsEligiblePortal(__instance.gameObject)) return;
            ZDO zdo = nview.GetZDO();
            if (!PortalZdoFields.IsInitialized(zdo)) return;

            long playerId = Player.m_localPlayer.GetPlayerID();
            string normalizedId = PlayerIdentity.GetMyNormalizedId();
            bool canManage = PortalAccessEvaluator.CanManage(zdo, playerId, normalizedId);
            bool korean = IsKorean();

            PortalMode mode = PortalZdoFields.GetMode(zdo);
            string modeColor = ColorUtility.ToHtmlStringRGB(mode.GetColor());

            var lines = new List<string>
            {
                $"\n[PortalMap] <color=#{modeColor}>{ModeLabel(mode, korean)}</color>"
            };

            if (canManage && PortalMapGeneralConfig.AllowNonPublicPortals.Value)
            {
                string actionKey = ZInput.IsGamepadActive() ? "<color=yellow><b>Y</b></color>" : $"{FormatShortcut(PortalModeHotkey.ModifierKey.Value)}+<color=yellow><b>E</b></color>";
                lines.Add($"[{actionKey}] {(korean ? "모드 변경" : "Cycle mode")}");
            }

            __result += string.Join("\n", lines);
        }

        private static bool IsKorean() => Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Korean";

        private static string ModeLabel(PortalMode mode, bool korean)
        {
            if (!korean) return mode.ToString();
            return mode switch
            {
                PortalMode.Public => "공개",
                PortalMode.Private => "개인",
                PortalMode.Guild => "길드",
                _ => mode.ToString()
            };
        }

        private static string FormatShortcut(KeyboardShortcut shortcut)
        {
            IEnumerable<string> parts = shortcut.Modifiers.Select(k => k.ToString());
            return string.Join("+", parts.Append(shortcut.MainKey.ToString()));
        }
    }
}
