// Stand-in for BepInEx, the plug-in loader that hosts this plug-in in the game: the plug-in base
// class and attributes, the config folder, main-thread dispatch, a small working .cfg file
// (Bind, Save, Reload) and a log that writes to the console. Only what the plug-in calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// BaseUnityPlugin's constructor reads the class's BepInPlugin attribute to name its logger and
    /// to place its config at the GUID plus .cfg under Paths.ConfigPath, so that path must be set
    /// before a plug-in is created. Bound entries take their value from the file and, while
    /// SaveOnConfigSet is true, rewrite it on every bind or change. ThreadingHelper hands delegates
    /// to Engine.Post.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string guid, DependencyFlags flags) { DependencyGUID = guid; Flags = flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
    }

    public static class Paths
    {
        /// <summary>
        /// Empty unless the host assigns it; BepInEx sets it to its own config folder.
        /// </summary>
        public static string ConfigPath { get; set; } = "";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class ThreadingHelper
    {
        public static ISynchronizeInvoke SynchronizingObject { get; } = new MainThread();

        // Hands the work to the engine's main-thread queue, which runs it on the next frame.
        sealed class MainThread : ISynchronizeInvoke
        {
            public bool InvokeRequired => true;
            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                var done = new TaskCompletionSource<object>();
                Engine.Post(() =>
                {
                    try { done.SetResult(method.DynamicInvoke(args)); }
                    catch (Exception error) { done.SetException(error); }
                });
                return done.Task;
            }
            public object EndInvoke(IAsyncResult result) => ((Task<object>)result).Result;
            public object Invoke(Delegate method, object[] args) => EndInvoke(BeginInvoke(method, args));
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Empty in this stub; BepInEx's Chainloader tracks the loaded plug-ins, for example in its
    /// PluginInfos dictionary.
    /// </summary>
    public static class Chainloader
    {
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        /// <summary>
        /// Writes straight to the console; BepInEx instead passes each entry to its registered log
        /// listeners.
        /// </summary>
        void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
    }

    public class ConfigDescription
    {
        /// <summary>
        /// acceptableValues is dropped, so nothing is clamped; BepInEx keeps it as AcceptableValues
        /// and clamps each value set through the entry.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            Tags = tags;
        }
        public string Description { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract string Text { get; }
        internal abstract void Load(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        internal ConfigEntry(ConfigFile file, string section, string key, T value, ConfigDescription description)
            : base(file, section, key, description) => _value = value;
        public event EventHandler SettingChanged;
        public T Value
        {
            get => _value;
            set
            {
                if (Set(value) && ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }
        public override string Text => _value is bool flag ? (flag ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture);
        bool Set(T value)
        {
            if (EqualityComparer<T>.Default.Equals(_value, value)) return false;
            _value = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }
        internal override void Load(string text)
        {
            // A value that does not parse keeps the current one, as a hand-edited typo should.
            try { Set((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
            catch (Exception error) when (error is FormatException || error is InvalidCastException || error is OverflowException) { }
        }
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath) => ConfigFilePath = configPath;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Binding the same section and key again adds a second entry here, whereas BepInEx
            // hands back the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (Read().TryGetValue(section + "\n" + key, out string text)) entry.Load(text);
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            string section = null;
            foreach (var entry in _entries)
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    text.Append('[').Append(section).Append("]\n\n");
                }
                text.Append("## ").Append(entry.Description?.Description).Append('\n');
                text.Append(entry.Key).Append(" = ").Append(entry.Text).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        /// Re-reads the file; each entry whose value changed raises SettingChanged.
        public void Reload()
        {
            var values = Read();
            foreach (var entry in _entries)
                if (values.TryGetValue(entry.Section + "\n" + entry.Key, out string text)) entry.Load(text);
        }

        Dictionary<string, string> Read()
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int at = line.IndexOf('=');
                if (at > 0) values[section + "\n" + line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim();
            }
            return values;
        }
    }
}
