// Stand-in for BepInEx's ConfigEntryBase and ConfigEntry<T> (loader not available here)
using System;

namespace BepInEx.Configuration;

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
    {
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = description ?? new ConfigDescription("");
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    // The default as passed to Bind, not clamped.
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

    // Text that does not parse leaves the value as it is, with a warning.
    public void SetSerializedValue(string value)
    {
        // Only these three exception types are caught, where BepInEx catches every exception and
        // logs it as a warning.
        try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
        catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
        {
            ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value);
        }
    }

    internal abstract void RaiseSettingChanged(SettingChangedEventArgs args);
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    T current;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(configFile, definition, typeof(T), defaultValue, description)
    {
        current = Clamp(defaultValue);
    }

    // Raised after a change with sender = this entry.
    public event EventHandler SettingChanged;

    public T Value
    {
        get => current;
        set
        {
            value = Clamp(value);
            if (Equals(current, value)) return;
            current = value;
            ConfigFile.OnSettingChanged(this);
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }

    T Clamp(T input) => Description.AcceptableValues == null ? input : (T)Description.AcceptableValues.Clamp(input);

    internal override void RaiseSettingChanged(SettingChangedEventArgs args) => SettingChanged?.Invoke(this, args);
}
