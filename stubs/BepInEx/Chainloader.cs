// Stand-in for BepInEx's Chainloader plug-in table (loader not available here; the host fills it)
using System.Collections.Generic;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
}
