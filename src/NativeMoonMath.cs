/*
 * Scales the moon by the clamped raid-to-normal size ratio, blended through
 * SolarLunar.RaidDiameter.
 */
namespace AstralSkies {
internal static class NativeMoonMath {
    internal static double RaidScale(double normal, double raid, double blend) {
        return SolarLunar.RaidDiameter(1, SkyMath.Clamp(raid, 1, 40) / SkyMath.Clamp(normal, 1, 15), blend);
    }
}
}
