// Stand-in for the BepInEx loader: the plug-in config file (config/<GUID>.cfg) and its entries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Any section and key are accepted here, while BepInEx throws for characters such as '=',
        /// '[', ']' or line breaks.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigDefinition definition, string description, object defaultValue)
        {
            Definition = definition; Description = description; DefaultValue = defaultValue;
        }

        internal string Text() => BoxedValue is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture)
            : BoxedValue is bool b ? (b ? "true" : "false") : BoxedValue?.ToString() ?? "";

        /// <summary>Sets the value from the file's text; a text that does not parse leaves the default.</summary>
        internal bool Parse(string s)
        {
            try
            {
                BoxedValue = SettingType == typeof(string) ? s
                    : SettingType == typeof(bool) ? bool.Parse(s)
                    : Convert.ChangeType(s, SettingType, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException) { return false; }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here only stores it. In BepInEx, the setter raises SettingChanged and
        /// saves the file when SaveOnConfigSet is on.
        /// </summary>
        public T Value { get; set; }
        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, string description)
            : base(definition, description, defaultValue) { Value = defaultValue; }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly List<ConfigDefinition> _order = new List<ConfigDefinition>();
        /// <summary>Values read from the file, by section and key, kept until their entry is bound.</summary>
        readonly Dictionary<ConfigDefinition, string> _file = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin _owner;

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && !line.StartsWith("#") && line.IndexOf('=') > 0)
                {
                    int eq = line.IndexOf('=');
                    _file[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>Returns the entry with the file's value when the file holds it; otherwise the default, and the file is written.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out var old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(def, defaultValue, description);
            _entries[def] = entry;
            _order.Add(def);
            if (!(_file.TryGetValue(def, out var text) && entry.Parse(text))) Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n");
            // Keys read from the file but never bound are not written back; BepInEx keeps them as
            // orphaned entries. Nor does this stub write the setting-type and default-value lines
            // that BepInEx puts above each key.
            foreach (var section in _order.Select(d => d.Section).Distinct())
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var d in _order.Where(d => d.Section == section))
                {
                    var e = _entries[d];
                    if (!string.IsNullOrEmpty(e.Description))
                        foreach (var l in e.Description.Split('\n')) sb.Append("## ").Append(l).Append('\n');
                    sb.Append(d.Key).Append(" = ").Append(e.Text()).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() =>
            _order.Select(d => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(d, _entries[d])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
