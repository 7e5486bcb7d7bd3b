// Stand-in for BepInEx's BepInPlugin attribute (loader not available here)
using System;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = new Version(Version);
    }

    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }
}
