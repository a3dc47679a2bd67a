// Stand-in for BepInEx's configuration (ConfigFile, ConfigEntry<T>, ConfigDefinition): a working
// .cfg store. Bind reads the file's value, Save writes every entry, Reload reads the file again
// and says so once (ConfigReloaded), without a SettingChanged per entry. Values are written in the invariant culture, enums by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// A null section or key becomes an empty string here, and no character is refused; BepInEx
        /// throws for a null and for characters such as '=', '[', ']' or a line break.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section ?? ""; Key = key ?? ""; }
        public bool Equals(ConfigDefinition o) => o is not null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract class ConfigEntryBase
    {
        internal readonly ConfigFile File;
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        internal abstract object DefaultValue { get; }
        internal abstract void Load(string text);

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, string description)
        {
            File = file;
            Definition = definition;
            Description = description ?? "";
        }

        public string GetSerializedValue() => Format(BoxedValue);

        // A value that does not parse is reported and ignored, keeping the current one.
        public void SetSerializedValue(string value)
        {
            object parsed;
            try { parsed = Parse(SettingType, (value ?? "").Trim()); }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException or InvalidCastException)
            {
                Console.Out.WriteLine($"[Warning:BepInEx] Config value of {Definition} could not be parsed and is ignored: \"{value}\"");
                return;
            }
            BoxedValue = parsed;
        }

        internal static string Format(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        internal static object Parse(Type type, string text)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        private readonly T _default;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, description)
        {
            _value = _default = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                File.OnSettingChanged(this);
            }
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => _value; set => Value = (T)value; }
        internal override object DefaultValue => _default;

        // Bind and Reload take the file's value silently: SettingChanged is for values set in play.
        internal override void Load(string text)
        {
            try { _value = (T)Parse(typeof(T), text); }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException or InvalidCastException)
            {
                Console.Out.WriteLine($"[Warning:BepInEx] Config value of {Definition} could not be parsed, default kept: \"{text}\"");
            }
        }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _byDefinition = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // The file's values as last read, kept even for keys nobody binds so Save does not lose them.
        private Dictionary<ConfigDefinition, string> _fileValues = new Dictionary<ConfigDefinition, string>();
        private readonly List<ConfigDefinition> _fileOrder = new List<ConfigDefinition>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(path);
            if (System.IO.File.Exists(ConfigFilePath)) Read();
            if (saveOnInit) Save();
        }

        /// <summary>
        /// Any T binds here; BepInEx throws an ArgumentException when T has no registered type
        /// converter.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            if (_byDefinition.TryGetValue(definition, out ConfigEntryBase existing))
                return existing as ConfigEntry<T>
                    ?? throw new ArgumentException($"{definition} is already bound as {existing.SettingType.Name}");
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            if (_fileValues.TryGetValue(definition, out string text)) entry.Load(text);
            _entries.Add(entry);
            _byDefinition[definition] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry(ConfigDefinition definition, out ConfigEntryBase entry) => _byDefinition.TryGetValue(definition, out entry);

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        public void Reload()
        {
            Read();
            foreach (var entry in _entries)
                if (_fileValues.TryGetValue(entry.Definition, out string text)) entry.Load(text);
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        private void Read()
        {
            var values = new Dictionary<ConfigDefinition, string>();
            _fileOrder.Clear();
            string section = "";
            if (System.IO.File.Exists(ConfigFilePath))
            {
                foreach (string raw in System.IO.File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    if (!values.ContainsKey(definition)) _fileOrder.Add(definition);
                    values[definition] = line.Substring(eq + 1).Trim();
                }
            }
            _fileValues = values;
        }

        /// <summary>
        /// No header naming the owning plug-in is written here; BepInEx writes one when the file is
        /// created with plug-in metadata.
        /// </summary>
        public void Save()
        {
            // Bound entries first in binding order, then values only the file knows; grouped by section.
            var definitions = _entries.Select(e => e.Definition)
                .Concat(_fileOrder.Where(d => !_byDefinition.ContainsKey(d) && _fileValues.ContainsKey(d))).ToList();
            var text = new StringBuilder();
            foreach (string section in definitions.Select(d => d.Section).Distinct())
            {
                text.Append('[').Append(section).Append("]\n");
                foreach (var definition in definitions.Where(d => d.Section == section))
                {
                    text.Append('\n');
                    if (_byDefinition.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        foreach (string line in entry.Description.Split('\n'))
                            if (line.Trim().Length > 0) text.Append("## ").Append(line.TrimEnd()).Append('\n');
                        text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                        text.Append("# Default value: ").Append(ConfigEntryBase.Format(entry.DefaultValue)).Append('\n');
                        if (entry.SettingType.IsEnum)
                            text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
                        text.Append(definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append('\n');
                        _fileValues[definition] = entry.GetSerializedValue();
                    }
                    else text.Append(definition.Key).Append(" = ").Append(_fileValues[definition]).Append('\n');
                }
                text.Append('\n');
            }
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            System.IO.File.WriteAllText(ConfigFilePath, text.ToString());
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() =>
            _entries.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
