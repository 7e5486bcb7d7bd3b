/*
 * Fixed sky directions and deterministic formulas for the galactic band, planet tints and meteor
 * shower timing, with no stored state. Equatorial turns right ascension and declination, scaled by
 * SkyMath.Deg, into a unit-length direction vector. GalacticLight builds the band's brightness
 * from sums of sinusoids, and GalaxyProfile reshapes that light with width and contrast. The
 * shower functions divide time into a repeating 120-second cycle, and ShowerMeteor combines that
 * window with Astronomy.Meteor.
 */
using System;

namespace AstralSkies {
	// Catalogue constants and deterministic appearance helpers.
	internal static class CelestialDetail {
		public static readonly Astronomy.Vector Andromeda = Equatorial(10.6847, 41.2687);
		public static readonly Astronomy.Vector Pleiades = Equatorial(56.75, 24.1167);
		public const double ShowerPeriod = 120, ShowerDuration = 40;

		public static Astronomy.Vector Equatorial(double ra, double dec) {
			ra *= SkyMath.Deg; dec *= SkyMath.Deg;
			double cosDec = Math.Cos(dec);
			return new Astronomy.Vector(cosDec * Math.Cos(ra), cosDec * Math.Sin(ra), Math.Sin(dec));
		}
		public static double GalacticLight(double longitude, double latitude) {
			// Band width and clumping vary with longitude through fixed sine terms, so the pattern
			// repeats exactly on every call.
			double width = .06 + .015 * Math.Sin(3 * longitude + .4);
			double clump = .67 + .18 * Math.Sin(5 * longitude + latitude * 23) +
				.09 * Math.Sin(17 * longitude + .8 - latitude * 39) +
				.035 * Math.Sin(43 * longitude + latitude * 117) + .025 * Math.Cos(71 * longitude - latitude * 193);
			// line is 1 at longitude 0 and 0 at π, so the brightness factor below ranges from 0.55
			// to 1.4 and favours one side of the sky.
			double line = .5 + .5 * Math.Cos(longitude);
			double axis = latitude - .018 * Math.Sin(4 * longitude);
			// A narrow dark lane follows a wavy axis: dust is 0.3 on the axis and about 0.95 at
			// 0.02 from it.
			double dust = 1 - .7 * Math.Exp(-axis * axis / .00015);
			// The argument is 0 at |latitude| 0.24 and 1 at 0.18.
			double plane = SolarLunar.Smooth((.24 - Math.Abs(latitude)) / .06);
			return Math.Exp(-latitude * latitude / (2 * width * width)) * clump * (.55 + .85 * line * line) * dust * plane;
		}
		#region Galaxy
		// Width scales the latitude axis; contrast bounds relative faintness.
		public static double GalaxyProfile(double longitude, double latitude, double width, double contrast) {
			double light = GalacticLight(longitude, latitude / width);
			// Contrast acts as an exponent: at 1 the light passes unchanged, at 0 every positive
			// value becomes 0.35, and values in between move toward 0.35.
			return light <= 0 ? 0 : Math.Pow(light, contrast) * Math.Pow(.35, 1 - contrast);
		}
		/// <summary>
		/// Narrow widths hit the 1.5 cap, and beyond that the expansion shrinks in inverse
		/// proportion to width.
		/// </summary>
		public static double GalaxyHaloExpansion(double width) => Math.Min(1.5, 1.5697963267948967 / (.24 * width));
		public static Astronomy.Vector GalacticSaturation(Astronomy.Vector color, double saturation) {
			if (saturation == 1) return color;
			double luma = .2126 * color.x + .7152 * color.y + .0722 * color.z;
			double minimum = Math.Min(color.x, Math.Min(color.y, color.z));
			double factor = SkyMath.Clamp(saturation, 0, 3);
			// The factor is capped so the lowest channel stops exactly at zero, e.g. (0.2, 0.5,
			// 0.8) has luma about 0.458, which caps the factor near 1.78.
			if (minimum < luma) factor = Math.Min(factor, luma / (luma - minimum));
			return new Astronomy.Vector(luma + (color.x - luma) * factor, luma + (color.y - luma) * factor,
				luma + (color.z - luma) * factor);
		}
		#endregion
		#region Planets
		public static Astronomy.Vector PlanetTint(int body, double emphasis) {
			// An unknown body stays neutral.
			double r = 1, g = 1, b = 1;
			// Known body indices get a base tint; any other index stays white.
			if (body == 0) { r = .9; g = .88; b = .85; }
			else if (body == 1) { r = 1; g = .96; b = .86; }
			else if (body == 3) { r = 1; g = .55; b = .32; }
			else if (body == 4) { r = 1; g = .9; b = .76; }
			else if (body == 5) { r = 1; g = .86; b = .6; }
			emphasis = SkyMath.Clamp(emphasis, 0, 12);
			// Up to 2, emphasis scales each channel's distance from white before SkyMath.Clamp
			// with bounds 0 and 1, e.g. body 3 at emphasis 2 gives green 1 - 0.45 * 2 = 0.1.
			double chroma = Math.Min(2, emphasis);
			r = SkyMath.Clamp(1 + (r - 1) * chroma, 0, 1); g = SkyMath.Clamp(1 + (g - 1) * chroma, 0, 1);
			b = SkyMath.Clamp(1 + (b - 1) * chroma, 0, 1);
			if (emphasis > 2) {
				// Emphasis beyond 2 fades the hue towards white.
				double luma = Math.Max(r, Math.Max(g, b)), white = emphasis / 2;
				// Above 2, each channel's distance below the brightest channel is multiplied by
				// emphasis / 2 and floored at 0, e.g. emphasis 4 doubles it.
				r = Math.Max(0, luma - (luma - r) * white); g = Math.Max(0, luma - (luma - g) * white);
				b = Math.Max(0, luma - (luma - b) * white);
			}
			return new Astronomy.Vector(r, g, b);
		}
		#endregion
		#region Meteors
		// One 40-second shower window begins every 120 seconds.
		public static bool Shower(double seconds, out double remaining) {
			// Negative or non-finite time is never a shower and reports 0 remaining.
			if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) { remaining = 0; return false; }
			// At 250 s the phase is 10, so a shower is active with 30 s left. At 170 s the phase
			// is 50, so none is active and the next begins in 70 s.
			double phase = seconds % ShowerPeriod; bool active = phase < ShowerDuration;
			remaining = active ? ShowerDuration - phase : ShowerPeriod - phase; return active;
		}
		/// <summary>
		/// The shower window is checked at seconds minus the age reported by Astronomy.Meteor, not
		/// at the current time.
		/// </summary>
		public static bool ShowerMeteor(double seconds, double rate, int seed, out long slot, out double age) =>
			Astronomy.Meteor(seconds, rate, seed, out slot, out age) && Shower(seconds - age, out _);
		#endregion
		/// <summary>
		/// A non-positive base rate gives 0; otherwise the scaled rate goes through SkyMath.Clamp
		/// with bounds 0.05 and 12.
		/// </summary>
		public static double MeteorRate(double baseRate, double density) => baseRate <= 0 ? 0 : SkyMath.Clamp(baseRate * density, .05, 12);
	}
}
