// Stand-in for BepInEx's PluginInfo (loader not available here)
namespace BepInEx;

public sealed class PluginInfo
{
    public BaseUnityPlugin Instance { get; set; }
    public BepInPlugin Metadata { get; set; }
    public string Location { get; set; }
}
