/*
 * Pure numeric helpers: a smoothstep fade driven by altitude, a brightness scale that dims bright
 * colours harder than dark ones, and a hue rotation with saturation scaling around the colour's
 * Rec. 709 luma that keeps that luma unchanged.
 */
namespace AstralSkies;

internal static class EnvironmentMath
{
	public static double Extinction(double altitude)
	{
		if (double.IsNaN(altitude) || double.IsInfinity(altitude))
		{
			return 0;
		}
		// Altitude is divided by sin(12°) ≈ 0.2079 and clamped to 0..1, so the fade is complete at
		// that height; for example, altitude 0.1 gives x ≈ 0.481.
		double x = System.Math.Max(0, System.Math.Min(1, altitude / System.Math.Sin(System.Math.PI / 15)));
		// Smoothstep 3x² − 2x³, flat at both ends; x ≈ 0.481 gives about 0.472.
		return x * x * (3 - 2 * x);
	}

	public static void AuroraBrightness(float brightness, ref float r, ref float g, ref float b)
	{
		if (brightness == 1f)
		{
			return;
		}
		double peak = System.Math.Max(r, System.Math.Max(g, b));
		// A brightness of 1 or more multiplies directly, while a lower value is divided by 1 + (1
		// − brightness) × peak; for example, brightness 0.5 on a colour peaking at 1 gives 0.5 /
		// 1.5 ≈ 0.333.
		double factor = ((!(brightness < 1f)) ? ((double)brightness) : ((double)brightness / (1.0 + (1f - brightness) * System.Math.Max(0.0, peak))));
		r = (float)((double)r * factor);
		g = (float)((double)g * factor);
		b = (float)((double)b * factor);
	}

	public static void AuroraColor(float r, float g, float b, float hue, float saturation, out float rr, out float gg, out float bb)
	{
		if (hue == 0f && saturation == 1f)
		{
			rr = r;
			gg = g;
			bb = b;
			return;
		}
		double luma = 0.2126 * (double)r + 0.7152 * (double)g + 0.0722 * (double)b;
		double angle = (double)hue * (System.Math.PI / 180.0);
		double blueShift = (((double)b - luma) * System.Math.Cos(angle) - ((double)r - luma) * System.Math.Sin(angle)) * (double)saturation;
		double redShift = (((double)b - luma) * System.Math.Sin(angle) + ((double)r - luma) * System.Math.Cos(angle)) * (double)saturation;
		double blueDelta = blueShift;
		// Green takes whatever offset makes the luma-weighted sum of the three deltas zero, so the
		// output keeps the input's luma.
		double greenDelta = 0.0 - (0.2126 * redShift + 0.0722 * blueDelta) / 0.7152;
		// The scale shrinks all deltas together so that no channel's luma plus delta drops below
		// zero; a negative delta d caps it at luma / −d.
		double scale = 1.0;
		if (redShift < 0.0)
		{
			scale = System.Math.Min(scale, luma / (0.0 - redShift));
		}
		if (greenDelta < 0.0)
		{
			scale = System.Math.Min(scale, luma / (0.0 - greenDelta));
		}
		if (blueDelta < 0.0)
		{
			scale = System.Math.Min(scale, luma / (0.0 - blueDelta));
		}
		// The clamp at zero catches rounding left after scaling.
		rr = (float)System.Math.Max(0.0, luma + redShift * scale);
		gg = (float)System.Math.Max(0.0, luma + greenDelta * scale);
		bb = (float)System.Math.Max(0.0, luma + blueDelta * scale);
	}
}
