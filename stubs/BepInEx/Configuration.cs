// Stand-in for BepInEx's config file: settings bound to a real .cfg file, written with their defaults on first bind and read back after.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile File;
        T _value;

        /// <summary>Setting the value saves the file, so the change outlives the run.</summary>
        public T Value
        {
            get => _value;
            set { _value = value; File?.Save(); }
        }

        public override object BoxedValue => _value;

        internal void Load(T value) => _value = value;
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file, by "section/key", for entries not bound yet.
        readonly Dictionary<string, string> _read = new Dictionary<string, string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1]; continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _read[section + "/" + line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key a second time adds a second entry here, and Save
            // writes it twice; BepInEx's ConfigFile returns the entry already bound instead.
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            entry.Load(_read.TryGetValue(section + "/" + key, out var text) ? (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text) : defaultValue);
            _entries.Add(entry);
            entry.File = this;
            Save();
            return entry;
        }

        static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var writer = new StreamWriter(ConfigFilePath);
            // Only bound entries are written, so a key read from the file but never bound is lost
            // at the first save; BepInEx writes such orphaned keys back.
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                writer.WriteLine($"[{group.Key}]");
                writer.WriteLine();
                foreach (var e in group)
                {
                    writer.WriteLine($"## {e.Description}");
                    writer.WriteLine($"# Setting type: {e.BoxedValue.GetType().Name}");
                    writer.WriteLine($"# Default value: {Format(e.DefaultValue)}");
                    writer.WriteLine($"{e.Key} = {Format(e.BoxedValue)}");
                    writer.WriteLine();
                }
            }
        }
    }
}
