/*
 * Defines the general settings and checks whether a portal, given as a GameObject or a ZDO, falls
 * under the mod. The GameObject forms compare prefab names and the ZDO forms compare stable hashes
 * of the same two names, so the two forms must agree. The config entries stay null until Init
 * runs, so the eligibility checks must not be called before then.
 */
using BepInEx.Configuration;
using ServerSync;
using UnityEngine;

namespace PortalMap;

public static class PortalMapGeneralConfig
{
    public static ConfigEntry<bool> AllowNonPublicPortals;
    public static ConfigEntry<bool> LimitToVanillaPortals;
    public static ConfigEntry<PortalMode> DefaultPortalMode;
    public static ConfigEntry<bool> DeclutterPortalPins;
    public static ConfigEntry<float> PinClusterRadius;
    public static ConfigEntry<float> PinSpreadRadius;
    public static ConfigEntry<StoneOreMode> StoneOreTransport;

    /// <summary>Tint for Stone Portal (portal_stone) - gray.</summary>
    public static readonly Color StonePortalColor = new(0.55f, 0.55f, 0.55f);

    /// <summary>
    /// LimitToVanillaPortals가 꺼져 있으면 모든 포탈이 대상이고, 켜져 있으면 portal_wood/portal_stone만 대상입니다.
    /// </summary>
    public static bool IsEligiblePortal(GameObject go)
    {
        var name = Utils.GetPrefabName(go);
        // With the limit off, every portal, including non-vanilla pieces, counts as eligible.
        return !LimitToVanillaPortals.Value || name == "portal_wood" || name == "portal_stone";
    }

    /// <summary>
    /// ZDO 판정은 프리팹 이름의 안정 해시로 비교합니다.
    /// </summary>
    private static readonly int PortalWoodHash = "portal_wood".GetStableHashCode();
    /// <summary>
    /// Computed once when the class initializes and compared with ZDO.GetPrefab(), because a ZDO
    /// has no GameObject name to read.
    /// </summary>
    private static readonly int PortalStoneHash = "portal_stone".GetStableHashCode();

    public static bool IsEligiblePortal(ZDO zdo)
    {
        var prefabHash = zdo.GetPrefab();
        return !LimitToVanillaPortals.Value || prefabHash == PortalWoodHash || prefabHash == PortalStoneHash;
    }

    /// <summary>
    /// Ignores LimitToVanillaPortals: it only tells stone from other portals.
    /// </summary>
    public static bool IsStonePortal(ZDO zdo) => zdo.GetPrefab() == PortalStoneHash;

    public static bool IsStonePortal(GameObject go) => Utils.GetPrefabName(go) == "portal_stone";

    public static void Init(ConfigFile config)
    {
        // All of these go through PortalMapConfig.Bind with the default, so every general setting
        // follows the server's values.
        AllowNonPublicPortals = PortalMapConfig.Bind(config, "1 - General", "Allow non public portals", true,
            "If off, the mode-cycle hotkey does nothing and portals stay Public.");
        LimitToVanillaPortals = PortalMapConfig.Bind(config, "1 - General", "Limit to vanilla portals", false,
            "If on, PortalMap ignores non-vanilla portal pieces entirely (mode/pins do not apply to them).");
        DefaultPortalMode = PortalMapConfig.Bind(config, "1 - General", "Default portal mode", PortalMode.Public,
            "Access mode newly placed portals start in.");
        DeclutterPortalPins = PortalMapConfig.Bind(config, "1 - General", "Declutter portal pins", true,
            "If on, portal pins that are close together on the map are spread into a small circle so their icons/names don't overlap.");
        PinClusterRadius = PortalMapConfig.Bind(config, "1 - General", "Pin cluster radius", 15f,
            "Portals within this many meters of each other are treated as one cluster for pin decluttering.");
        PinSpreadRadius = PortalMapConfig.Bind(config, "1 - General", "Pin spread radius", 10f,
            "How far apart (in meters) clustered portal pins are spread on the map.");
        // Defaults to StoneToStone, where ore passes only when both the entered portal and the
        // destination are stone portals.
        StoneOreTransport = PortalMapConfig.Bind(config, "1 - General", "Stone Portal ore transport", StoneOreMode.StoneToStone,
            "Blocked: ore/metal is always blocked like a normal wood portal. StoneToStone: allowed only when BOTH the "
            + "entered portal and the chosen destination are Stone Portals (portal_stone). StoneToAll: entering a Stone "
            + "Portal allows ore to any destination (Stone or Wood). All: ore is allowed everywhere, even when entering "
            + "a Wood Portal (disables the vanilla ore restriction for this mod's teleports).");
    }
}
