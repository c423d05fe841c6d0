// Stand-in for the ConditionalConfigSync mod, which syncs settings from the game's server. There is
// no network and no server here: each ConfigSync keeps what it was given, for a host to read.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ConditionalConfigSync
{
    public enum ModRequirementMode
    {
        IfAvailable
    }

    public enum ConfigSyncMode
    {
        ServerWins,
        ClientOwn
    }

    public class ConfigSync
    {
        public static readonly List<ConfigSync> Instances = new List<ConfigSync>();

        public ConfigSync(string name)
        {
            Name = name;
            Instances.Add(this);
        }

        public string Name { get; }
        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public bool ModRequired { get; set; }
        public ModRequirementMode ModRequirementMode { get; set; }
        public ConfigEntry<bool> LockingConfigEntry { get; private set; }
        public Dictionary<ConfigEntryBase, ConfigSyncMode> Entries { get; } = new Dictionary<ConfigEntryBase, ConfigSyncMode>();

        public void AddLockingConfigEntry(ConfigEntry<bool> entry)
        {
            LockingConfigEntry = entry;
        }

        public void AddConfigEntry<T>(ConfigEntry<T> entry, ConfigSyncMode mode)
        {
            Entries[entry] = mode;
        }
    }
}
