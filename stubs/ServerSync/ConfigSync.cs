// Stand-in for the ServerSync library, not ServerSync: it holds the settings the code registers
// and their sync flags. No server is contacted.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public class ConfigSync
    {
        public readonly string Name;
        public string DisplayName, CurrentVersion, MinimumRequiredVersion;
        public readonly List<OwnConfigEntryBase> Entries = new List<OwnConfigEntryBase>();
        public OwnConfigEntryBase LockingEntry;

        public ConfigSync(string name) => Name = name;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry<T> { BaseConfig = configEntry, SourceConfig = configEntry };
            Entries.Add(synced);
            return synced;
        }

        /// <summary>
        /// A second call here silently replaces the locking entry, whereas ServerSync throws when
        /// the locking entry is set twice.
        /// </summary>
        public OwnConfigEntryBase AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
            => LockingEntry = new SyncedConfigEntry<T> { BaseConfig = lockingConfig, SourceConfig = lockingConfig };
    }

    public abstract class OwnConfigEntryBase
    {
        public ConfigEntryBase BaseConfig;
        public bool SynchronizedConfig = true;
    }

    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public ConfigEntry<T> SourceConfig;
    }
}
