/*
 * BepInEx entry point that binds configuration, registers it with ServerSync and applies every
 * Harmony patch in the assembly. Awake sets Instance and Log, loads localization, runs SetupConfig
 * and then patches. Two file watchers run separately. One reloads this plugin's own config file
 * once writes settle; the other, started by Watch, follows the territory CFG folder and triggers
 * TerritoryNet.Reload on the server. Each collapses a burst of file events into a single reload.
 * OnDestroy disposes both watchers, resets the territory subsystems and removes the patches.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using UnityEngine;

namespace Territory
{
    /// <summary>
    /// BiomeLock is a soft dependency: the plugin loads without it, and when it is present BepInEx
    /// loads it first.
    /// </summary>
    [BepInPlugin(GUID, "Territory", Version), BepInDependency("caldebex.BiomeLock", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class TerritoryPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// This is attached as a tag to LockConfiguration's description. Configuration manager
        /// tools read the Browsable field by name and hide the entry when it is false.
        /// </summary>
        private sealed class ConfigurationManagerAttributes
        {
            public bool? Browsable = false;
        }
        public const string GUID = "caldebex.Territory";
        public const string Version = "1.0.3";
        internal static TerritoryPlugin Instance;
        internal static ManualLogSource Log;
        internal static ConfigSync ConfigSync;
        /// <summary>
        /// This is a synced string under the key Territories, and each change to it is forwarded to
        /// TerritoryNet.OnStateSynced.
        /// </summary>
        internal static CustomSyncedValue<string> StateSync;
        static ConfigEntry<bool> _serverConfigLocked;
        internal static ConfigEntry<bool> ShowOnMap,
            ShowMapInfo,
            LiveTerrainRefresh,
            BypassBiomeLock;
        internal static ConfigEntry<float> MaxTerritorySize,
            OwnerTerrainCooldown;
        internal static ConfigEntry<string> OwnerBiomes;

        void SetupConfig()
        {
            // Saving is paused while entries are bound, so the file is written once at the end
            // instead of once per Bind.
            Config.SaveOnConfigSet = false;
            // This is set only once ConfigSync, the lock entry and StateSync are all in place. If
            // any of that throws, the error is logged and the entries below are still bound, but
            // the file is not saved here and its watcher is not started.
            var bound = false;
            try
            {
                ConfigSync = new ConfigSync(Info.Metadata.GUID)
                {
                    DisplayName = Info.Metadata.Name,
                    CurrentVersion = Info.Metadata.Version.ToString(),
                    MinimumRequiredVersion = Info.Metadata.Version.ToString(),
                    ModRequired = true
                };
                _serverConfigLocked = Config.Bind("01 - General", "LockConfiguration", true,
                    new ConfigDescription("If true, the server locks synchronized configs.", null, new ConfigurationManagerAttributes { Browsable = false }));
                ConfigSync.AddLockingConfigEntry(_serverConfigLocked);

                StateSync = new CustomSyncedValue<string>(ConfigSync, "Territories", "", priority: 0);
                StateSync.ValueChanged += TerritoryNet.OnStateSynced;
                bound = true;
            }
            catch (Exception error)
            {
                Log.LogError("[ConfigSync] " + error);
            }

            ShowOnMap = Cfg("01 - General", "ShowOnMap", true, "Paint territory areas on the map and minimap.");
            ShowOnMap.SettingChanged += (_, _) => TerritoryMap.Paint();
            ShowMapInfo = Cfg("01 - General", "ShowMapInfo", true, "Show territory name, owner and access when hovering it on the large map.");
            MaxTerritorySize = Cfg("01 - General", "MaxTerritorySize", 500f, "Largest allowed side in meters of the area a territory affects: Size plus twice the larger of ProtectionBorderWidth and GroundSlopeWidth. Territories above it are ignored with an error in the server log.");
            // The limit is clamped to at least 1 meter, so a configured 0 or -20 becomes 1. A
            // change made on the server also reloads the territories under the new limit.
            TerritoryFiles.MaxTerritorySize = Mathf.Max(1f, MaxTerritorySize.Value);
            MaxTerritorySize.SettingChanged += (_, _) =>
            {
                TerritoryFiles.MaxTerritorySize = Mathf.Max(1f, MaxTerritorySize.Value);
                if (TerritoryNet.IsServer) TerritoryNet.Reload();
            };
            LiveTerrainRefresh = Cfg("01 - General", "LiveTerrainRefresh", false, "Rebuild the terrain of a territory right away when its terrain changes, both from the totem menu and from editing the territory CFG, for owners and administrators alike. When false, terrain changes only appear after leaving the area and coming back.");
            LiveTerrainRefresh.SettingChanged += (_, _) => TerritoryMenu.Refresh(redraw: true);
            OwnerBiomes = Cfg("01 - General", "OwnerBiomes", string.Join(", ", Schema.DefaultOwnerBiomes), "Biomes the territory owner can choose at the totem, separated by commas, in menu order. Valid names: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, DeepNorth. Empty hides the biome choice. Only offered when ForceBiome is enabled in the territory CFG. Follows LiveTerrainRefresh.");
            ApplyOwnerBiomes();
            OwnerBiomes.SettingChanged += (_, _) =>
            {
                ApplyOwnerBiomes();
                TerritoryMenu.Refresh(redraw: true);
            };
            OwnerTerrainCooldown = Cfg<float>("01 - General", "OwnerTerrainCooldown", 5f, "Minutes the territory owner must wait between biome or ground changes made at the totem. Administrators are not limited.");
            BypassBiomeLock = Cfg("01 - General", "BiomeLockBypass", false, "Requires BiomeLock 1.2.1 or newer. When true, BiomeLock restrictions are lifted inside any territory. When false, BiomeLock applies inside territories as anywhere else, and the owner cannot choose at the totem a biome that BiomeLock has not unlocked for them yet. Administrators are not limited.");
            BypassBiomeLock.SettingChanged += (_, _) => TerritoryMenu.Refresh(redraw: true);

            if (bound) Config.Save();
            // Saving on set is restored only after the single save above.
            Config.SaveOnConfigSet = true;
            if (bound) SetupConfigWatcher();
        }

        static void ApplyOwnerBiomes()
        {
            // Rejected names only produce a warning; the accepted ones replace Schema.OwnerBiomes.
            Schema.OwnerBiomes = Schema.ParseOwnerBiomes(OwnerBiomes.Value, out var rejected);
            if (rejected.Count > 0) Log.LogWarning("OwnerBiomes ignores unknown or unavailable biomes: " + string.Join(", ", rejected));
        }

        /// <summary>
        /// Each entry's description says whether it is synced. When ConfigSync is null, the ?.
        /// skips registration and the entry stays local.
        /// </summary>
        ConfigEntry<T> Cfg<T>(string section, string key, T defaultValue, string description, bool synced = true)
        {
            var entry = Config.Bind(section, key, defaultValue,
                new ConfigDescription(description + (synced ? " [Synced with Server]" : " [Not Synced with Server]")));
            var syncedEntry = ConfigSync?.AddConfigEntry(entry);
            if (syncedEntry != null) syncedEntry.SynchronizedConfig = synced;
            return entry;
        }

        /// <summary>
        /// This is the time of the latest config file event, and the reload coroutine measures its
        /// quiet period from it.
        /// </summary>
        DateTime _lastCfgWriteUtc = DateTime.MinValue;
        /// <summary>
        /// Events before this time are dropped; it is set one second past each reload.
        /// </summary>
        DateTime _ignoreEventsUntilUtc = DateTime.MinValue;
        const float ConfigReloadQuietSeconds = 0.75f;
        FileSystemWatcher _configWatcher;
        /// <summary>
        /// This allows one reload coroutine at a time; later events only move _lastCfgWriteUtc
        /// forward.
        /// </summary>
        bool _reloadScheduled;

        void SetupConfigWatcher()
        {
            DisposeConfigWatcher();
            try
            {
                // SynchronizingObject marshals watcher events to the main thread, which the
                // handler needs because it calls StartCoroutine.
                _configWatcher = new FileSystemWatcher(Paths.ConfigPath, Path.GetFileName(Config.ConfigFilePath))
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size |
                                   NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    SynchronizingObject = ThreadingHelper.SynchronizingObject
                };
                _configWatcher.Changed += OnConfigFileChanged;
                _configWatcher.Created += OnConfigFileChanged;
                _configWatcher.Renamed += OnConfigFileChanged;
                _configWatcher.EnableRaisingEvents = true;
            }
            catch (Exception error)
            {
                Log.LogError("[ConfigWatcher] " + error);
                _configWatcher = null;
            }
        }

        void DisposeConfigWatcher()
        {
            if (_configWatcher != null)
            {
                _configWatcher.EnableRaisingEvents = false;
                _configWatcher.Dispose();
                _configWatcher = null;
            }
            // Clearing the flag lets a later SetupConfigWatcher start a new coroutine. A coroutine
            // still waiting finds the watcher null and stops.
            _reloadScheduled = false;
        }

        void OnConfigFileChanged(object sender, FileSystemEventArgs e)
        {
            if (DateTime.UtcNow < _ignoreEventsUntilUtc) return;
            _lastCfgWriteUtc = DateTime.UtcNow;
            if (_reloadScheduled) return;
            _reloadScheduled = true;
            StartCoroutine(ReloadConfigAfterQuietPeriod());
        }

        IEnumerator ReloadConfigAfterQuietPeriod()
        {
            // This waits frame by frame until no event has arrived for ConfigReloadQuietSeconds.
            // For example, events at 0.0 and 0.5 s give a reload at about 1.25 s.
            while ((DateTime.UtcNow - _lastCfgWriteUtc).TotalSeconds < ConfigReloadQuietSeconds)
                yield return null;

            _reloadScheduled = false;
            var watcher = _configWatcher;
            if (watcher == null) yield break;
            // Events are off during the reload, and any that arrive in the following second are
            // ignored through _ignoreEventsUntilUtc.
            watcher.EnableRaisingEvents = false;
            try
            {
                Config.Reload();
                _ignoreEventsUntilUtc = DateTime.UtcNow.AddSeconds(1.0);
            }
            catch (Exception error)
            {
                Log.LogError("[ConfigReload] " + error);
            }
            finally
            {
                // Events are re-enabled only if this watcher is still the current one. If it was
                // disposed or replaced in the meantime, the old instance stays off.
                if (_configWatcher == watcher)
                    watcher.EnableRaisingEvents = true;
            }
        }

        void Awake()
        {
            // Instance and Log are set first because SetupConfig logs its errors through Log.
            Instance = this;
            Log = Logger;
            LocalizationManager.Localizer.Load();
            SetupConfig();
            _harmony = new Harmony(GUID);
            _harmony.PatchAll(typeof(TerritoryPlugin).Assembly);
            Log.LogInfo("Territory " + Version + " loaded.");
        }

        // Only a server reloads from the folder: the server's files are authoritative,
        // and clients must never apply local ones over the synced territories.
        internal void Watch()
        {
            // A second call while already watching does nothing.
            if (_watcher != null) return;
            try
            {
                Directory.CreateDirectory(TerritoryFiles.Folder);
                _watcher = new FileSystemWatcher(TerritoryFiles.Folder, "*.cfg")
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
                };
                _watcher.Changed += FileChanged;
                _watcher.Created += FileChanged;
                _watcher.Deleted += FileChanged;
                _watcher.Renamed += FileChanged;
                _watcher.EnableRaisingEvents = true;
                // DispatchChanges is polled every half second, and only once the watcher exists;
                // if setup fails it is never scheduled.
                InvokeRepeating("DispatchChanges", 0.5f, 0.5f);
                Log.LogInfo("Territory CFG directory: " + TerritoryFiles.Folder);
            }
            catch (Exception error)
            {
                _watcher?.Dispose();
                _watcher = null;
                Log.LogError("Territory CFG folder cannot be watched: " + error.Message);
            }
        }

        internal void Unwatch()
        {
            CancelInvoke("DispatchChanges");
            _watcher?.Dispose();
            _watcher = null;
            // Clearing the stamp drops any change still pending when watching stops.
            System.Threading.Interlocked.Exchange(ref _changedTicks, 0);
        }
        private FileSystemWatcher _watcher;
        /// <summary>
        /// This holds the UTC ticks of the latest folder event, or 0 when none is pending. The
        /// watcher has no SynchronizingObject, so its events can arrive off the main thread, which
        /// is why every access is Interlocked.
        /// </summary>
        private long _changedTicks;
        void FileChanged(object sender, FileSystemEventArgs args) =>
            System.Threading.Interlocked.Exchange(ref _changedTicks, DateTime.UtcNow.Ticks);

        // Editors save in several steps, so the event only stamps the time and this
        // repeating check turns quiet changes into a single reload on the server.
        void DispatchChanges()
        {
            var stamped = System.Threading.Interlocked.Read(ref _changedTicks);
            // A change stamped at t is skipped by the check at t+0.5 and dispatched by the first
            // check at least one second later. Any newer event restamps the time and pushes the
            // dispatch back.
            if (stamped == 0 ||
                unchecked(DateTime.UtcNow.Ticks - stamped) < TimeSpan.TicksPerSecond)
                return;
            // CompareExchange leaves claiming atomic with changes that race in.
            if (System.Threading.Interlocked.CompareExchange(ref _changedTicks, 0, stamped) != stamped)
                return;
            // A client claims the stamp but does not reload.
            if (TerritoryNet.IsServer) TerritoryNet.Reload();
        }

        void OnDestroy()
        {
            // The watchers and the folder polling are stopped before the territory subsystems are
            // reset, and the patches are removed last.
            DisposeConfigWatcher();
            Unwatch();
            TerritoryRuntime.Reset();
            BiomeLockBypass.Unlink();
            TerritoryMenu.Close();
            TerritoryMenu.DisposeInput();
            TerritoryNet.Reset();
            _harmony?.UnpatchSelf();
        }

        Harmony _harmony;
    }
}
