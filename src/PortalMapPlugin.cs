/*
 * Acts as the plugin entry point. Awake stores the logger, binds the lock entry and every
 * feature's settings, and only then applies all Harmony patches. PortalMapSession tracks whether
 * the large map was opened through a portal. It does this by consuming a pending flag and portal
 * ID at the next map-mode change.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PortalMap;

/// <summary>
/// Soft dependencies make this plugin load after these two when they are installed, while still
/// loading without them.
/// </summary>
[BepInDependency("org.bepinex.plugins.guilds", flags: BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("CaptainSkillTree.SkillTreeMod", flags: BepInDependency.DependencyFlags.SoftDependency)]
[BepInPlugin(ModGuid, ModName, ModVersion)]
public class PortalMapPlugin : BaseUnityPlugin
{
    public const string ModGuid = "com.solmelix.potalmap";
    public const string ModName = "PotalMap";
    public const string ModVersion = "1.0.14";

    public static ManualLogSource Log;

    private void Awake()
    {
        Log = Logger;

        var lockConfig = PortalMapConfig.Bind(Config, "1 - General", "Lock Configuration", true,
            "If on, the configuration is locked and can be changed by server admins only.");
        // Registered as the locking entry, so it controls whether clients may change the synced
        // settings themselves.
        PortalMapConfig.ConfigSync.AddLockingConfigEntry(lockConfig);

        // Settings are bound before PatchAll, so patched game methods never read a config entry
        // that is still null.
        PortalMapGeneralConfig.Init(Config);
        PortalModeHotkey.Init(Config);
        PortalBrowserPanel.Init(Config);
        PortalFuel.Init(Config);
        PortalProximityVfx.Init(Config);
        PortalFavorites.Init(Config);

        new Harmony(ModGuid).PatchAll();
        Log.LogInfo($"{ModName} {ModVersion} loaded.");
    }
}

/// <summary>
/// Session state for a map opened through a portal.
/// </summary>
[HarmonyPatch]
public static class PortalMapSession
{
    /// <summary>
    /// Set before the map is opened from a portal, and cleared by the next SetMapMode call whatever
    /// mode that call sets.
    /// </summary>
    public static bool PendingPortalTrigger;

    public static bool Active { get; private set; }

    /// <summary>
    /// The portal the player used to enter the current portal map session.
    /// ZDOID.None when no session is active.
    /// </summary>
    public static ZDOID PendingEntryPortalId = ZDOID.None;
    public static ZDOID EntryPortalId { get; private set; } = ZDOID.None;

    // The session is active only when the large map is opened while a portal trigger is pending;
    // the pending values are cleared on every SetMapMode call.
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapMode))]
    [HarmonyPrefix]
    static void MarkSession(Minimap.MapMode mode)
    {
        // Example: a pending trigger followed by a switch to Large starts a session with the
        // pending portal ID, while a switch to any other mode ends the session.
        Active = mode == Minimap.MapMode.Large && PendingPortalTrigger;
        EntryPortalId = Active ? PendingEntryPortalId : ZDOID.None;
        PendingPortalTrigger = false;
        PendingEntryPortalId = ZDOID.None;
    }
}
