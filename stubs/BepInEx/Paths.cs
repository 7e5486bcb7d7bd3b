// Stand-in for BepInEx's Paths (loader not available here)
using System.IO;

namespace BepInEx;

public static class Paths
{
    static string configPath;

    // Defaults to BepInEx/config under the current directory; the host may set it.
    public static string ConfigPath
    {
        get => configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        set => configPath = value;
    }
}
