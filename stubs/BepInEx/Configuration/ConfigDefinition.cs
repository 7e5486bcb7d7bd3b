// Stand-in for BepInEx's ConfigDefinition (loader not available here)
using System;

namespace BepInEx.Configuration;

public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    /// <summary>
    /// BepInEx also rejects names holding '=', brackets and similar; here only null throws.
    /// </summary>
    public ConfigDefinition(string section, string key)
    {
        Section = section ?? throw new ArgumentNullException(nameof(section));
        Key = key ?? throw new ArgumentNullException(nameof(key));
    }

    public string Section { get; }
    public string Key { get; }

    public bool Equals(ConfigDefinition other) =>
        other != null && string.Equals(Section, other.Section, StringComparison.Ordinal) && string.Equals(Key, other.Key, StringComparison.Ordinal);
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => HashCode.Combine(Section, Key);
    public override string ToString() => Section + "." + Key;
}
