// Stand-in for BepInEx (not BepInEx's code): the plugin base class, its attribute, the game's paths and
// the .cfg config file that the project binds its settings in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version stays the raw string here, whereas BepInEx parses it into a System.Version.
        /// </summary>
        public string Version { get; }
    }

    /// <summary>Folders of the game install. The host sets GameRootPath before it loads a plugin.</summary>
    public static class Paths
    {
        /// <summary>
        /// Defaults to a folder under the system temp path and can be set from outside, unlike
        /// BepInEx, where the game root is read-only and taken from the running game's executable.
        /// </summary>
        public static string GameRootPath { get; set; } = Path.Combine(Path.GetTempPath(), "ValheimAxiomGame");
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile _config;

        /// <summary>The plugin's own config file, BepInEx/config/&lt;GUID&gt;.cfg, read when first asked for.</summary>
        public ConfigFile Config
        {
            get
            {
                if (_config == null)
                {
                    // A plugin class without BepInPlugin falls back to its type name for the file
                    // here, whereas BepInEx refuses to create such a plugin.
                    BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
                    _config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info != null ? info.GUID : GetType().Name) + ".cfg"));
                }
                return _config;
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, string description) { Section = section; Key = key; Description = description; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        internal abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, T defaultValue, string description) : base(section, key, description) { Value = defaultValue; }
        public T Value { get; set; }
        internal override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A .cfg file: "[Section]" lines, then "Key = Value" lines; "#" starts a comment line.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();
        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _fileValues[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>Returns the entry bound under section and key, holding the file's value if it has one, else the default.
        /// A newly bound entry is written to the file at once.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = section + "\n" + key;
            if (_entries.TryGetValue(id, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            ConfigEntry<T> entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (_fileValues.TryGetValue(id, out string text))
            {
                try { entry.Value = (T)Parse(text, typeof(T)); }
                catch (FormatException) { }
                catch (ArgumentException) { }
                catch (OverflowException) { }
            }
            _entries[id] = entry;
            Save();
            return entry;
        }

        /// <summary>Writes every bound entry, and every value read from the file that nothing bound in this run, as it was read.</summary>
        public void Save()
        {
            StringBuilder text = new StringBuilder();
            List<(string Section, string Key, string Description, string Value)> entries = new List<(string, string, string, string)>();
            foreach (ConfigEntryBase entry in _entries.Values) entries.Add((entry.Section, entry.Key, entry.Description ?? string.Empty, Format(entry.BoxedValue)));
            foreach (KeyValuePair<string, string> pair in _fileValues)
            {
                int cut = pair.Key.IndexOf('\n');
                if (!_entries.ContainsKey(pair.Key)) entries.Add((pair.Key.Substring(0, cut), pair.Key.Substring(cut + 1), null, pair.Value));
            }
            entries.Sort((a, b) => a.Section != b.Section ? string.CompareOrdinal(a.Section, b.Section) : string.CompareOrdinal(a.Key, b.Key));
            string section = null;
            foreach (var entry in entries)
            {
                // Each entry gets at most a one-line description here, with no file header and no
                // setting type or default value lines as BepInEx writes them.
                if (entry.Section != section) { section = entry.Section; text.Append(text.Length > 0 ? "\n" : "").Append('[').Append(section).Append("]\n"); }
                if (entry.Description != null) text.Append("# ").Append(entry.Description.Replace("\n", " ")).Append('\n');
                text.Append(entry.Key).Append(" = ").Append(entry.Value).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private static object Parse(string text, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(string)) return text;
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Format(object value)
        {
            return value is IFormattable formattable && !(value is Enum) ? formattable.ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(value);
        }
    }
}
