using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace PortalMap
{
    [BepInPlugin(ModGuid, "PotalMap", ModVersion)]
    [BepInDependency("org.bepinex.plugins.guilds", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("CaptainSkillTree.SkillTreeMod", BepInDependency.DependencyFlags.SoftDependency)]
    public class PortalMapPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.solmelix.potalmap";
        public const string ModName = "PotalMap";
        public const string ModVersion = "0.1.90";
        public static ManualLogSource Log = null!;

        private void Awake()
        {
            Log = Logger;
            ConfigEntry<bool> lockConfig = PortalMapConfig.Bind(Config, "1 - General", "Lock Configuration", true,
                "If on, the configuration is locked and can be changed by server admins only.");
            PortalMapConfig.ConfigSync.AddLockingConfigEntry(lockConfig);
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
}
