// Stand-in for BepInEx's ConfigFile: a plugin's .cfg file, read when a setting is bound and written back
// (sections, descriptions, types, defaults, acceptable values, key = value) on Bind and on each change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Unlike BepInEx's ConfigFile, this one has no SaveOnConfigSet switch and no SettingChanged or
    /// ConfigReloaded events: Bind and each change of a bound value always save the file, and a
    /// reload tells no one.
    /// </summary>
    public class ConfigFile
    {
        private readonly object _ioLock = new object();
        private readonly BepInPlugin _ownerMetadata;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file for settings that are not bound yet.
        private readonly Dictionary<ConfigDefinition, string> _orphanedEntries = new Dictionary<ConfigDefinition, string>();
        private bool _loading;

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            }
            var definition = new ConfigDefinition(section, key);
            lock (_ioLock)
            {
                if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
                {
                    return existing as ConfigEntry<T>
                        ?? throw new ArgumentException($"The setting {definition} is already bound as {existing.SettingType}");
                }
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries[definition] = entry;
                if (_orphanedEntries.TryGetValue(definition, out string stored))
                {
                    entry.SetSerializedValue(stored);
                    _orphanedEntries.Remove(definition);
                }
                Save();
                return entry;
            }
        }

        // Reads the file again: bound settings take the stored values, the rest are kept for a later Bind.
        public void Reload()
        {
            lock (_ioLock)
            {
                _orphanedEntries.Clear();
                _loading = true;
                try
                {
                    ReadFile();
                }
                finally
                {
                    _loading = false;
                }
            }
        }

        private void ReadFile()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                {
                    entry.SetSerializedValue(value);
                }
                else
                {
                    _orphanedEntries[definition] = value;
                }
            }
        }

        // Writes every bound setting with its description, and keeps the lines of settings not bound yet.
        public void Save()
        {
            lock (_ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (directory != null)
                {
                    Directory.CreateDirectory(directory);
                }
                using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
                {
                    if (_ownerMetadata != null)
                    {
                        writer.WriteLine($"## Settings file was created by plugin {_ownerMetadata.Name} v{_ownerMetadata.Version}");
                        writer.WriteLine($"## Plugin GUID: {_ownerMetadata.GUID}");
                        writer.WriteLine();
                    }
                    var all = _entries.Select(e => (e.Key, Entry: e.Value, Value: (string)null))
                        .Concat(_orphanedEntries.Select(o => (o.Key, Entry: (ConfigEntryBase)null, Value: o.Value)));
                    foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine("[" + section.Key + "]");
                        foreach (var item in section.OrderBy(x => x.Key.Key, StringComparer.Ordinal))
                        {
                            writer.WriteLine();
                            item.Entry?.WriteDescription(writer);
                            writer.WriteLine(item.Key.Key + " = " + (item.Entry != null ? item.Entry.GetSerializedValue() : item.Value));
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        // A bound setting's change is written at once; values taken from the file itself are not.
        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (!_loading && _entries.ContainsKey(entry.Definition))
            {
                Save();
            }
        }
    }
}
