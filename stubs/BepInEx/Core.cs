// Stand-in for the BepInEx loader surface shared by BepInEx 5 and 6: the plug-in attribute, the
// loader's paths, the BepInEx 5 BaseUnityPlugin, the log source, and the config file with its
// entries, which reads and writes a plain "[Section] Key = Value" .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is accepted but not kept here; BepInEx's attribute parses it and exposes it as a
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    /// <summary>Where the loader keeps its files; the host sets the config folder.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    /// <summary>A BepInEx 5 plug-in: a MonoBehaviour given its log and its config file on creation.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            // A plug-in class with no BepInPlugin attribute falls back to its type name in this
            // stub, where BepInEx 5 throws on creating it.
            string name = meta?.Name ?? GetType().Name;
            Logger = new ManualLogSource(name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? name) + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>A named log source; each line goes to the console and to LogEvent.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        /// <summary>Every line written by any source: level, source name, text.</summary>
        public static event Action<string, string, string> LogEvent;

        public static bool WriteToConsole = true;

        public void Log(string level, object data)
        {
            string text = data?.ToString();
            if (WriteToConsole) Console.WriteLine($"[{level,-7}:{SourceName,10}] {text}");
            LogEvent?.Invoke(level, SourceName, text);
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A key and its modifier keys, written as "Main + Modifier + ...".</summary>
    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers ?? Array.Empty<KeyCode>();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        public override string ToString() =>
            MainKey == KeyCode.None ? "" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? Array.Empty<KeyCode>()));

        /// <summary>
        /// An unknown key name makes Enum.Parse throw here; BepInEx's Deserialize catches that and
        /// returns an empty shortcut.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }

        internal string Serialized => Write(BoxedValue);

        internal static string Write(object value) => value switch
        {
            null => "",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(section, key, description)
        {
            _file = file;
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            // Every set writes the whole file in this stub, even an unchanged value, and no
            // SettingChanged event is raised as BepInEx does.
            set
            {
                _value = value;
                _file.Save();
            }
        }

        public override object BoxedValue { get => _value; set => Value = (T)value; }
        public override Type SettingType => typeof(T);
    }

    /// <summary>The settings of one plug-in, kept in one .cfg file.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new();
        private readonly Dictionary<(string, string), string> _fromFile = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            _entries[(section, key)] = entry;
            if (_fromFile.TryGetValue((section, key), out string text))
            {
                try { entry.BoxedValue = Read(text, typeof(T)); }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException)
                {
                    entry.BoxedValue = defaultValue;
                }
            }
            Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue((section, key), out var found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        private static object Read(string text, Type type) => ConfigEntryBase.Read(text, type);

        /// <summary>
        /// Reload only refreshes the text read from the file; entries already bound keep their
        /// values, whereas BepInEx's Reload applies the new values to them.
        /// </summary>
        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1].Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _fromFile[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        /// <summary>
        /// Keys read from the file but never bound are not written back in this stub, unlike
        /// BepInEx, which keeps such orphaned entries.
        /// </summary>
        public void Save()
        {
            if (string.IsNullOrEmpty(ConfigFilePath)) return;
            var lines = new List<string>();
            foreach (var group in _entries.Values.GroupBy(e => e.Section).OrderBy(g => g.Key))
            {
                lines.Add($"[{group.Key}]");
                lines.Add("");
                foreach (var entry in group)
                {
                    lines.Add("## " + entry.Description);
                    lines.Add($"# Setting type: {entry.SettingType.Name}");
                    lines.Add($"{entry.Key} = {entry.Serialized}");
                    lines.Add("");
                }
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
