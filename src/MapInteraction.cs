using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace PortalMap;

// Enhances Minimap's native large-map mode during a portal session:
// - Opens the world map automatically when a portal teleport trigger is entered.
// - Blocks other new-pin interactions while the portal session is active.
[HarmonyPatch]
public static class MapInteraction
{
    // ----- Portal → map -----

    // Skips native portal choice menu and opens map directly.
    [HarmonyPatch(typeof(TeleportWorldTrigger), nameof(TeleportWorldTrigger.OnTriggerEnter))]
    [HarmonyPrefix]
    private static bool OpenMapOnPortalEnter(TeleportWorldTrigger __instance, Collider colliderIn)
    {
        var player = colliderIn.GetComponent<Player>();
        if (player == null || player != Player.m_localPlayer) return true;
        if (__instance.m_teleportWorld != null && !PortalMapGeneralConfig.IsEligiblePortal(__instance.m_teleportWorld.gameObject)) return true;

        // Close Inventory if it is open
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        // Setup flags for PortalMapSession
        PortalMapSession.PendingPortalTrigger = true;
        PortalMapSession.PendingEntryPortalId = __instance.m_teleportWorld != null 
            ? __instance.m_teleportWorld.m_nview?.GetZDO()?.m_uid ?? ZDOID.None 
            : ZDOID.None;
        Minimap.instance.SetMapMode(Minimap.MapMode.Large);
        return false; // Skip original method
    }

    // Keeps 'ESC' key behavior similar to native portal map: one ESC closes map instead of opening native pause flow.
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    [HarmonyPostfix]
    private static void OnPlayerUpdate(Player __instance)
    {
        if (__instance != Player.m_localPlayer || !PortalMapSession.Active) return;
        if (!Input.GetKeyDown(KeyCode.Escape)) return;

        // Close player inventory if inventory is open
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        Minimap.instance.SetMapMode(Minimap.MapMode.Small);
    }

    // ----- Session end: player walks back out of the portal trigger -----
    private class PortalTriggerExitWatcher : MonoBehaviour
    {
        private void OnTriggerExit(Collider other)
        {
            var player = other.GetComponent<Player>();
            if (player == null || player != Player.m_localPlayer) return;
            if (!PortalMapSession.Active) return;

            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        }
    }

    // Watchers are attached per-teleport-trigger instance so each portal handles its own OnTriggerExit.
    // Idempotent: a watcher is only added if the trigger does not already have one.
    [HarmonyPatch(typeof(TeleportWorldTrigger), nameof(TeleportWorldTrigger.Awake))]
    [HarmonyPostfix]
    private static void AttachExitWatcher(TeleportWorldTrigger __instance)
    {
        if (__instance.GetComponent<PortalTriggerExitWatcher>() == null)
            __instance.gameObject.AddComponent<PortalTriggerExitWatcher>();
    }

    // ----- Portal → teleport -----

    // Intercepts left-clicks during a teleport session and teleports the player to the portal under the cursor.
    // Must run before Minimap's own click handler so the native click behavior is skipped.
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapLeftClick))]
    [HarmonyPrefix]
    private static bool TeleportOnPortalPinClick()
    {
        if (!PortalMapSession.Active) return true;

        // Hit-test the clicked world point against the tracked portal list and bail if no portal pin
        // is close enough (click landed on thin air, not on any portal marker).
        var minimap = Minimap.instance;
        var worldPos = minimap.ScreenToWorldPoint(ZInput.pointerPosition);

        if (!PortalTracking.TryGetClosestPortalPin(worldPos, minimap.m_removeRadius * (minimap.m_largeZoom * 2f), out var portalId)) return false;

        // On a successful teleport, close the map to Small.
        if (PortalTeleporter.TryTeleport(portalId)) minimap.SetMapMode(Minimap.MapMode.Small);
        return false;
    }

    // ----- New-pin locking during a portal session -----
    // Covers double-click, pin removal, middle-click, named-pin dialog (ShowPinNameInput), and icon-picker (SelectIcon) entry points in one patch.
    [HarmonyPatch]
    private static class BlockOtherMapClicksDuringPortalSession
    {
        // DeclaredMethod restricts lookup to methods declared on Minimap itself.
        private static IEnumerable<MethodInfo> TargetMethods() => new[]
        {
            AccessTools.DeclaredMethod(typeof(Minimap), "OnMapDblClick"),       // Double-click to add pin
            AccessTools.DeclaredMethod(typeof(Minimap), "RemovePinUnderPointer"), // Remove pin under pointer
            AccessTools.DeclaredMethod(typeof(Minimap), "OnMapMiddleClick"),     // Middle-click to add pin
            AccessTools.DeclaredMethod(typeof(Minimap), nameof(Minimap.ShowPinNameInput)),
            AccessTools.DeclaredMethod(typeof(Minimap), nameof(Minimap.SelectIcon)),
        };

        // Returning false from a Harmony prefix skips the original method entirely.
        private static bool Prefix() => !PortalMapSession.Active;
    }
}
