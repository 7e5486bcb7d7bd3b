/*
 * Visibility and brightness rules for sky bodies: discs use SolarLunar.Horizon, other bodies use
 * EnvironmentMath.Extinction, and moon radiance keeps a 0.16 floor.
 */
namespace AstralSkies {
	internal static class CelestialAppearance {
		public static bool Identifiable(double altitude, bool disc) => disc ? SolarLunar.Horizon(altitude) > 0 : EnvironmentMath.Extinction(altitude) > 0;
		public static double MoonOpacity(double altitude) => SolarLunar.Horizon(altitude);
		public static double MoonRadiance(double fraction, double twilight, double brightness, double gain) => brightness * gain * (.16 + .84 * SkyMath.NightVisibility(fraction, twilight));
	}
}
