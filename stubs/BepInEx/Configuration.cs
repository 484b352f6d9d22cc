// Stand-in for the BepInEx loader's configuration (not the loader itself): a plain .cfg file of
// [Section] and "Key = value" lines. A bound setting reads a value already in the file, keeps to its
// acceptable range, and every change saves the file with all bound settings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
        internal object Default;

        internal static string Write(object value) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public T Value
        {
            get => value;
            set
            {
                var acceptable = Description.AcceptableValues;
                this.value = acceptable == null ? value : (T)acceptable.Clamp(value);
                // Saves on every set, even of an unchanged value, and raises no SettingChanged
                // event; BepInEx returns early on an equal value and otherwise raises that event
                // and saves.
                File.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (System.IO.File.Exists(path)) Load();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath => path;

        private void Load()
        {
            var section = "";
            foreach (var raw in System.IO.File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') is var split && split > 0)
                    stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (TryGetEntry(section, key, out ConfigEntry<T> existing)) return existing;
            var entry = new ConfigEntry<T>
            {
                File = this, Section = section, Key = key, Default = defaultValue,
                Description = configDescription ?? new ConfigDescription("")
            };
            entries.Add(entry);
            T value = defaultValue;
            if (stored.TryGetValue((section, key), out var text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            entry.Value = value;
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            return entry != null;
        }

        public void Save()
        {
            var text = new StringBuilder();
            // Only bound settings are written, so keys read from the file that nothing binds are
            // lost at the next save; BepInEx keeps them as orphaned entries and writes them back.
            foreach (var group in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var entry in group)
                {
                    text.Append("## ").AppendLine(entry.Description.Description);
                    text.Append("# Default value: ").AppendLine(ConfigEntryBase.Write(entry.Default));
                    if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.Append(entry.Key).Append(" = ").AppendLine(ConfigEntryBase.Write(entry.BoxedValue)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, text.ToString());
        }
    }
}
