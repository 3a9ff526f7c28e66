// Stand-in for ServerSync, the library that syncs config entries and custom values from the
// server to clients. It keeps the entries it is given; a CustomSyncedValue holds its value and
// raises ValueChanged when it is assigned locally or received (a host delivers a received value
// by setting Value).
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public class ConfigSync
    {
        public ConfigSync(string name) => Name = name;
        public string Name { get; }
        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public bool ModRequired { get; set; }
        public ConfigEntryBase LockingEntry { get; private set; }
        public readonly List<object> Entries = new();

        public ConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
        {
            LockingEntry = lockingConfig;
            return lockingConfig;
        }

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry<T>(configEntry);
            Entries.Add(synced);
            return synced;
        }
    }

    public class SyncedConfigEntry<T>
    {
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;
        public ConfigEntry<T> SourceConfig { get; }
        public bool SynchronizedConfig { get; set; } = true;
    }

    public class CustomSyncedValue<T>
    {
        T _value;
        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default, int priority = 0)
        {
            ConfigSync = configSync;
            Identifier = identifier;
            Priority = priority;
            _value = value;
        }
        public ConfigSync ConfigSync { get; }
        public string Identifier { get; }
        public int Priority { get; }
        public event Action ValueChanged;
        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                ValueChanged?.Invoke();
            }
        }
        public void AssignLocalValue(T value) => Value = value;
    }
}
