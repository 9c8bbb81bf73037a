// Stand-in for the BepInEx plugin loader: a plugin's .cfg file. Bind makes settings (taking the file's value when
// it has one), Save writes a readable file ([Section], "## description", "# Setting type:", "Key = value"),
// Reload reads it back and raises SettingChanged for each value it changes. Keys that no setting claims are kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private readonly object _ioLock = new object();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        // The game stand-in's settings window finds an entry by its section and key.
        public ConfigEntryBase this[string section, string key]
            => _entries.TryGetValue(new ConfigDefinition(section, key), out var entry) ? entry : null;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description ?? "", null));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            var definition = new ConfigDefinition(section, key);
            lock (_ioLock)
            {
                if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries[definition] = entry;
                if (_orphans.TryGetValue(definition, out string text))
                {
                    _orphans.Remove(definition);
                    entry.SetSerializedValue(text);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        // Reads the file; a setting whose value differs takes it (raising SettingChanged, and saving when
        // SaveOnConfigSet is on, as in BepInEx).
        public void Reload()
        {
            lock (_ioLock)
            {
                _orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    string[] split = line.Split(new[] { '=' }, 2);
                    if (split.Length != 2) continue;
                    var definition = new ConfigDefinition(section, split[0].Trim());
                    if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(split[1].Trim());
                    else _orphans[definition] = split[1].Trim();
                }
            }
        }

        // Patched by Harmony (prefix and finalizer): it must stay a real, non-inlined call.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            lock (_ioLock)
            {
                var text = new StringWriter();
                if (_owner != null)
                {
                    text.WriteLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                    text.WriteLine($"## Plugin GUID: {_owner.GUID}");
                    text.WriteLine();
                }
                var all = _entries.Select(x => (def: x.Key, entry: x.Value, value: x.Value.GetSerializedValue()))
                    .Concat(_orphans.Select(x => (def: x.Key, entry: (ConfigEntryBase)null, value: x.Value)));
                foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
                {
                    text.WriteLine($"[{section.Key}]");
                    foreach (var item in section)
                    {
                        text.WriteLine();
                        item.entry?.WriteDescription(text);
                        text.WriteLine($"{item.def.Key} = {item.value}");
                    }
                    text.WriteLine();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        // The file's SettingChanged, then the setting's, then the save (when SaveOnConfigSet);
        // a handler that throws is logged and the others still run.
        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            var args = new SettingChangedEventArgs(entry);
            var handlers = (SettingChanged?.GetInvocationList() ?? new Delegate[0]).Concat(entry.SettingChangedHandlers());
            foreach (var handler in handlers)
            {
                try
                {
                    if (handler is EventHandler plain) plain(sender, args);
                    else ((EventHandler<SettingChangedEventArgs>)handler)(sender, args);
                }
                catch (Exception e) { Log.LogError(e); }
            }
            // Saved after the handlers, so the file gets what they left in force.
            if (SaveOnConfigSet) Save();
        }
    }
}
