// Stand-in for BepInEx's ConfigFile, a real .cfg file (loader not available here)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    internal static readonly ManualLogSource Log = new("BepInEx");

    readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
    // Keys read from the file that no Bind has claimed yet; kept on Save, taken by a later Bind.
    readonly Dictionary<ConfigDefinition, string> orphans = new();
    readonly BepInPlugin owner;
    bool loading;

    // An existing file is read at once; a missing one is written only by saveOnInit, a Bind or Save.
    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;

    // Raised after any bound entry changes, with sender = the entry.
    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
    {
        if (entries.TryGetValue(configDefinition, out var existing))
            return existing as ConfigEntry<T> ?? throw new ArgumentException("Setting " + configDefinition + " is already bound with type " + existing.SettingType.Name);
        var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
        entries.Add(configDefinition, entry);
        if (orphans.Remove(configDefinition, out string text))
        {
            loading = true;
            try { entry.SetSerializedValue(text); }
            finally { loading = false; }
        }
        if (SaveOnConfigSet) Save();
        return entry;
    }

    // Re-reads the file into bound entries; keys with no entry become orphans.
    public void Reload()
    {
        // BepInEx also raises a ConfigReloaded event after reloading; this stub has no such event.
        orphans.Clear();
        string section = "";
        loading = true;
        try
        {
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1].Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals <= 0) continue;
                var definition = new ConfigDefinition(section, line[..equals].Trim());
                string value = line[(equals + 1)..].Trim();
                if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                else orphans[definition] = value;
            }
        }
        finally { loading = false; }
    }

    // Writes every bound entry and orphan, sections in ordinal order.
    public void Save()
    {
        // Lines end in '\n' on every platform, where BepInEx writes them with
        // StreamWriter.WriteLine and so with Environment.NewLine.
        var text = new StringBuilder();
        if (owner != null)
            text.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append('\n')
                .Append("## Plugin GUID: ").Append(owner.GUID).Append('\n');
        var sections = entries.Keys.Concat(orphans.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
        foreach (string section in sections)
        {
            text.Append('\n').Append('[').Append(section).Append("]\n");
            foreach (var entry in entries.Values.Where(e => e.Definition.Section == section))
            {
                text.Append('\n');
                if (entry.Description.Description.Length > 0)
                    foreach (string line in entry.Description.Description.Split('\n')) text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                text.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)).Append('\n');
                if (entry.Description.AcceptableValues != null) text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append('\n');
            }
            foreach (var orphan in orphans.Where(o => o.Key.Section == section))
                text.Append('\n').Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append('\n');
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
    }

    internal void OnSettingChanged(ConfigEntryBase entry)
    {
        if (SaveOnConfigSet && !loading) Save();
        var args = new SettingChangedEventArgs(entry);
        SettingChanged?.Invoke(entry, args);
        entry.RaiseSettingChanged(args);
    }
}
