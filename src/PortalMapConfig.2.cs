using BepInEx.Configuration;
using ServerSync;

namespace PortalMap
{
    public static class PortalMapConfig
    {
        public static readonly ConfigSync ConfigSync = new("PotalMap") { DisplayName = "PotalMap", CurrentVersion = PortalMapPlugin.ModVersion, MinimumRequiredVersion = PortalMapPlugin.ModVersion };

        public static ConfigEntry<T> Bind<T>(ConfigFile config, string group, string name, T value, string description, bool synchronized = true)
        {
            ConfigEntry<T> entry = config.Bind(group, name, value, description);
            SyncedConfigEntry<T> syncedEntry = ConfigSync.AddConfigEntry(entry);
            syncedEntry.SynchronizedConfig = synchronized;
            return entry;
        }
    }
}
