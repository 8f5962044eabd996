/*
 * Appends PortalMap lines to a portal's hover text after the vanilla text is built. The first line
 * shows the portal's mode, coloured and in Korean when that language is selected. A second line
 * shows the key hint for changing mode, but only when CanManage allows it and non-public portals
 * are enabled. Portals that are ineligible or have no PortalMap data keep the vanilla text
 * unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PortalMap;

/// <summary>
/// Adds portal-mode info and key hints to the TeleportWorld prompt (E) text.
/// </summary>
[HarmonyPatch]
public static class PortalHoverHints
{
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.GetHoverText))]
    [HarmonyPostfix]
    static void Postfix(TeleportWorld __instance, ref string __result)
    {
        var netView = __instance.m_nview;
        // Every early return leaves __result as the vanilla text.
        if (netView == null || !netView.IsValid() || Player.m_localPlayer == null) return;
        if (!PortalMapGeneralConfig.IsEligiblePortal(__instance.gameObject)) return;

        var zdo = netView.GetZDO();
        if (!PortalZdoFields.IsInitialized(zdo)) return;

        long playerId = Player.m_localPlayer.GetPlayerID();
        string normalizedId = PlayerIdentity.GetMyNormalizedId();
        bool canManage = PortalAccessEvaluator.CanManage(zdo, playerId, normalizedId);

        bool korean = IsKorean();
        var mode = PortalZdoFields.GetMode(zdo);
        var lines = new List<string>
        {
            $"\n[PortalMap] <color=#{ColorUtility.ToHtmlStringRGB(mode.GetColor())}>{ModeLabel(mode, korean)}</color>"
        };
        if (canManage && PortalMapGeneralConfig.AllowNonPublicPortals.Value)
        {
            // A gamepad shows Y; otherwise the hint is the configured modifier shortcut followed
            // by E.
            var modifierHint = ZInput.IsGamepadActive()
                ? "<color=yellow><b>Y</b></color>"
                : $"{FormatShortcut(PortalModeHotkey.ModifierKey.Value)}+<color=yellow><b>E</b></color>";
            lines.Add($"[{modifierHint}] {(korean ? "모드 변경" : "Cycle mode")}");
        }

        __result += string.Join("\n", lines);
    }

    private static bool IsKorean()
        => Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Korean";

    private static string ModeLabel(PortalMode mode, bool korean) => korean
        ? mode switch
        {
            PortalMode.Public => "공개",
            PortalMode.Private => "개인",
            PortalMode.Guild => "길드",
            _ => mode.ToString()
        }
        : mode.ToString();

    private static string FormatShortcut(KeyboardShortcut shortcut)
    {
        // Modifiers come first and the main key last. Example: modifiers LeftControl with main key
        // LeftShift format as "LeftControl+LeftShift", shown before "+E".
        var parts = shortcut.Modifiers.Select(k => k.ToString())
            .Append(shortcut.MainKey.ToString());
        return string.Join("+", parts);
    }
}
