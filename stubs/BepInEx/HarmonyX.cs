// Stand-in for the one member that HarmonyX, the Harmony build BepInEx ships, adds over Lib.Harmony: Harmony.UnpatchSelf().
namespace HarmonyLib;

public static class HarmonyX
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
