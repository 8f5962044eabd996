/*
 * Checks that loading the plug-in binds default config values, registers Harmony patches under the
 * mod id and logs its load message.
 */
using BepInEx;
using HarmonyLib;
using Xunit;

namespace PortalMap.Tests;

public class LoadTests : GameTest
{
    public LoadTests(World world) : base(world) { }

    [Fact]
    public void Loading_binds_default_settings_applies_patches_and_logs()
    {
        Assert.Equal(StoneOreMode.StoneToStone, W.Plugin.Config["1 - General", "Stone Portal ore transport"].BoxedValue);
        Assert.Equal(1, W.Plugin.Config["3 - Portal Fuel", "Fuel cost per use"].BoxedValue);
        // Each of the three game methods must list the mod id among its patch owners.
        foreach (var method in new[]
                 {
                     AccessTools.Method(typeof(Minimap), nameof(Minimap.SetMapMode)),
                     AccessTools.Method(typeof(TeleportWorld), nameof(TeleportWorld.Interact)),
                     AccessTools.Method(typeof(Game), nameof(Game.Start)),
                 })
            Assert.Contains(PortalMapPlugin.ModGuid, Harmony.GetPatchInfo(method).Owners);
        Assert.Contains("PotalMap 1.0.14 loaded.", W.Log.ToString());
    }
}
