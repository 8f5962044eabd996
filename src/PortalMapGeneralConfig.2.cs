using BepInEx.Configuration;
using UnityEngine;

namespace PortalMap
{
    public static class PortalMapGeneralConfig
    {
        public static ConfigEntry<bool> AllowNonPublicPortals = null!;
        public static ConfigEntry<bool> LimitToVanillaPortals = null!;
        public static ConfigEntry<PortalMode> DefaultPortalMode = null!;
        public static ConfigEntry<bool> DeclutterPortalPins = null!;
        public static ConfigEntry<float> PinClusterRadius = null!;
        public static ConfigEntry<float> PinSpreadRadius = null!;
        public static ConfigEntry<bool> AllowOreBetweenStonePortals = null!;
        public static readonly Color StonePortalColor = new(0.55f, 0.55f, 0.55f);
        private static readonly int PortalWoodHash = "portal_wood".GetStableHashCode();
        private static readonly int PortalStoneHash = "portal_stone".GetStableHashCode();

        public static void Init(ConfigFile config)
        {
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
            AllowOreBetweenStonePortals = PortalMapConfig.Bind(config, "1 - General", "Allow ore between Stone Portals", true,
                "If on, carrying ore/metal through the portal browser is allowed when the entered portal is a Stone Portal (portal_stone), whatever the chosen destination (including Wood Portals). If off, ore is always blocked like a normal wood portal.");
        }

        /// <summary>GameObject 버전 (UI/상호작용 경로용).</summary>
        public static bool IsEligiblePortal(GameObject go)
        {
            string prefab = Utils.GetPrefabName(go);
            if (LimitToVanillaPortals.Value && prefab != "portal_wood" && prefab != "portal_stone") return false;
            return true;
        }

        /// <summary>해시 버전 (ZDO만 다루는 서버 경로: PortalFullSync)</summary>
        public static bool IsEligiblePortal(ZDO zdo)
        {
            int prefab = zdo.GetPrefab();
            if (LimitToVanillaPortals.Value && prefab != PortalWoodHash && prefab != PortalStoneHash) return false;
            return true;
        }

        /// <summary>GameObject 버전 (Utils.GetPrefabName으로 prefab 이름 비교)</summary>
        public static bool IsStonePortal(GameObject go) => Utils.GetPrefabName(go) == "portal_stone";

        /// <summary>ZDO 버전 (prefab 해시 직접 비교)</summary>
        public static bool IsStonePortal(ZDO zdo) => zdo.GetPrefab() == PortalStoneHash;
    }
}
