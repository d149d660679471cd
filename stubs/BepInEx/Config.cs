// Stand-in for the BepInEx loader: a config file of sections and "Key = Value" lines that binds
// typed entries, reads what the file already holds and writes itself back on every change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are taken unchecked here, while BepInEx throws ArgumentException when
        /// either has leading or trailing whitespace or characters such as newline, tab, quotes or
        /// brackets.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, string description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? "";
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }

        internal string Serialized => ConfigFile.Format(BoxedValue);

        /// <summary>The value as the file writes it.</summary>
        public string GetSerializedValue() => Serialized;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _unbound = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public IEnumerable<ConfigDefinition> Keys => _entries.Keys;

        /// <summary>Whether a changed value is written to the file at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>The bound entry; throws KeyNotFoundException when none is.</summary>
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            if (_unbound.TryGetValue(definition, out string text))
            {
                try { entry.BoxedValue = Parse(text, typeof(T)); }
                catch (Exception) { }
                _unbound.Remove(definition);
            }
            _entries[definition] = entry;
            // This saves on every new binding, even when SaveOnConfigSet is false, while BepInEx
            // saves here only when it is true.
            Save();
            return entry;
        }

        public bool TryGetEntry<T>(ConfigDefinition definition, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(definition, out ConfigEntryBase found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        public void Reload()
        {
            _unbound.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                // A value that fails to parse throws out of Reload here, while BepInEx catches it,
                // logs a warning and keeps the old value.
                if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                    entry.BoxedValue = Parse(value, entry.SettingType);
                else
                    _unbound[definition] = value;
            }
        }

        /// <summary>
        /// Only bound entries are written, so lines still held in _unbound drop out of the file,
        /// while BepInEx writes such orphaned entries back as well.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            string section = null;
            foreach (ConfigEntryBase entry in SortedEntries())
            {
                if (entry.Definition.Section != section)
                {
                    section = entry.Definition.Section;
                    text.Append("[").Append(section).Append("]\n\n");
                }
                if (entry.Description.Length > 0) text.Append("## ").Append(entry.Description).Append('\n');
                text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                text.Append("# Default value: ").Append(Format(entry.DefaultValue)).Append('\n');
                text.Append(entry.Definition.Key).Append(" = ").Append(entry.Serialized).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private List<ConfigEntryBase> SortedEntries()
        {
            var list = new List<ConfigEntryBase>(_entries.Values);
            list.Sort((a, b) =>
            {
                int bySection = string.CompareOrdinal(a.Definition.Section, b.Definition.Section);
                return bySection != 0 ? bySection : string.CompareOrdinal(a.Definition.Key, b.Definition.Key);
            });
            return list;
        }

        internal static string Format(object value)
        {
            switch (value)
            {
                case null: return "";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case bool b: return b ? "true" : "false";
                case IFormattable formattable: return formattable.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        private static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A key with its modifiers, as a setting's type; the plug-in only tells such settings apart.</summary>
    public struct KeyboardShortcut
    {
    }
}
