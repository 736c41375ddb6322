// Stand-in for BepInEx 6 (IL2CPP): the BepInPlugin attribute, BasePlugin, Paths, the config file
// (ConfigFile/ConfigEntry in BepInEx's ini-like layout) and ManualLogSource console logging.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; set; } = Environment.CurrentDirectory;
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            // A plugin class without a BepInPlugin attribute gets its type name as GUID and name
            // and version 0.0.0 here; BepInEx reads the attribute and has no such fallback.
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? new BepInPlugin(GetType().Name, GetType().Name, "0.0.0");
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>Puts T on a new kept GameObject, as BepInEx's IL2CPP chainloader does.</summary>
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            // Nothing is registered with Il2CppInterop's class injector here; BepInEx registers a
            // type that is not yet registered before it adds the component.
            var go = new UnityEngine.GameObject("_BepInEx_" + typeof(T).Name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return (T)(object)go.AddComponent(typeof(T));
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public class ManualLogSource
    {
        /// <summary>The console shows these levels by default, as BepInEx's does.</summary>
        public static LogLevel ConsoleLevels = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            if ((level & ConsoleLevels) != 0)
            {
                Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
            }
        }

        /// <summary>
        /// Only the Error, Warning and Info shortcuts exist in this stub; BepInEx's ManualLogSource
        /// also has LogFatal, LogMessage and LogDebug.
        /// </summary>
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public Type SettingType { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Format(BoxedValue);

        /// <summary>A value that doesn't parse is ignored, as BepInEx does.</summary>
        public void SetSerializedValue(string text)
        {
            // A value that fails to parse is dropped silently in this stub; BepInEx logs a warning
            // naming the setting before it ignores the value.
            try
            {
                BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, text, true)
                    : Convert.ChangeType(text.Trim(), SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or ArgumentException or OverflowException)
            {
            }
        }

        /// <summary>
        /// Strings are written as they are in this stub, while BepInEx's converter escapes special
        /// characters such as backslashes and newlines.
        /// </summary>
        internal static string Format(object value) => value is bool b ? (b ? "true" : "false")
            : value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";

        internal void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description)) sb.AppendLine("## " + Description.Replace("\n", "\n## "));
            sb.AppendLine("# Setting type: " + SettingType.Name);
            // No "Acceptable values" line is written for enum settings here, unlike BepInEx, which
            // lists an enum's names under the default value.
            sb.AppendLine("# Default value: " + Format(DefaultValue));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public T Value
        {
            get => _value;
            set
            {
                // This stub applies no acceptable-value clamping and raises no SettingChanged
                // event, both of which BepInEx's ConfigEntry does on a change.
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                File?.OnChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new();
        // Values read from the file that no Bind has claimed yet, kept so saving doesn't lose them.
        private readonly List<(string Section, string Key, string Value)> _orphans = new();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (System.IO.File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            // Section and key are not checked for invalid characters such as '=', '[' or ']' here;
            // BepInEx rejects them with an ArgumentException.
            var existing = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>
            {
                Section = section, Key = key, Description = description,
                SettingType = typeof(T), DefaultValue = defaultValue, Value = defaultValue,
            };
            int orphan = _orphans.FindIndex(o => o.Section == section && o.Key == key);
            if (orphan >= 0)
            {
                entry.SetSerializedValue(_orphans[orphan].Value);
                _orphans.RemoveAt(orphan);
            }
            entry.File = this;
            _entries.Add(entry);
            OnChanged();
            return entry;
        }

        /// <summary>Reads the file again: bound entries take its values, the rest are kept for later binds.</summary>
        public void Reload()
        {
            _orphans.Clear();
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                var entry = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (entry != null) entry.SetSerializedValue(value);
                else _orphans.Add((section, key, value));
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                sb.AppendLine($"## Plugin GUID: {_owner.GUID}");
                sb.AppendLine();
            }

            var all = _entries.Select(e => (e.Section, e.Key, Value: e.GetSerializedValue(), Entry: e))
                .Concat(_orphans.Select(o => (o.Section, o.Key, o.Value, Entry: (ConfigEntryBase)null)));
            foreach (var group in all.GroupBy(x => x.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine($"[{group.Key}]");
                foreach (var item in group)
                {
                    sb.AppendLine();
                    item.Entry?.WriteDescription(sb);
                    sb.AppendLine($"{item.Key} = {item.Value}");
                }
                sb.AppendLine();
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            System.IO.File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnChanged()
        {
            if (SaveOnConfigSet) Save();
        }
    }
}
