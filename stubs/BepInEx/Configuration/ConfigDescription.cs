// Stand-in for BepInEx's ConfigDescription (loader not available here)
namespace BepInEx.Configuration;

public sealed class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        // BepInEx throws on null; this stub stores empty.
        Description = description ?? "";
        AcceptableValues = acceptableValues;
        Tags = tags ?? new object[0];
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public object[] Tags { get; }
}
