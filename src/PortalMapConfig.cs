/*
 * Holds the single ServerSync instance for the mod, plus a Bind helper that creates each config
 * entry and registers it with that instance. Every setting bound through this helper takes part in
 * server sync.
 */
using BepInEx.Configuration;
using ServerSync;

namespace PortalMap;

public static class PortalMapConfig
{
    public static readonly ConfigSync ConfigSync = new(PortalMapPlugin.ModName)
    {
        DisplayName = PortalMapPlugin.ModName,
        CurrentVersion = PortalMapPlugin.ModVersion,
        MinimumRequiredVersion = PortalMapPlugin.ModVersion
    };

    /// <summary>
    /// Binds a synced config entry: server value pushed to clients on config sync. Set
    /// synchronized: false for purely per-client settings so each player's own choice is kept,
    /// not overwritten by the server.
    /// </summary>
    public static ConfigEntry<T> Bind<T>(ConfigFile config, string group, string name, T value, string description, bool synchronized = true)
    {
        var entry = config.Bind(group, name, value, description);
        // Synchronized defaults to true, so an entry follows the server value unless a caller
        // passes false.
        ConfigSync.AddConfigEntry(entry).SynchronizedConfig = synchronized;
        return entry;
    }

}
