/*
 * Builds unit direction vectors from a polar angle and an azimuth, and gives a halo's falloff over
 * a 0 to 1 fraction, either as a disc brightest at the centre or as a ring peaking at the middle.
 */
using System;

namespace AstralSkies {
internal static class LunarHaloMath {
    public static Astronomy.Vector Direction(double angle, double azimuth) {
        var sin = Math.Sin(angle);
        return new Astronomy.Vector(sin * Math.Cos(azimuth), sin * Math.Sin(azimuth), Math.Cos(angle));
    }

    public static double Profile(double fraction, bool ring) {
        if (double.IsNaN(fraction) || fraction < 0 || fraction > 1) return 0;
        if (!ring) return Math.Max(0, (Math.Exp(-fraction * fraction * 6) - Math.Exp(-6)) / (1 - Math.Exp(-6)));
        // The ring peaks at fraction .5. Here z reaches ±3 at both ends, so z² is 9 and
        // subtracting exp(-9) makes both ends exactly zero, just as exp(-6) does for the disc at
        // fraction 1.
        double z = (fraction - .5) * 6;
        return Math.Max(0, (Math.Exp(-z * z) - Math.Exp(-9)) / (1 - Math.Exp(-9)));
    }
}
}
