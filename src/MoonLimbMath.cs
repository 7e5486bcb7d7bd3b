/*
 * Helpers for the pixels of a square moon texture. Coverage fades a pixel's alpha near the disc
 * rim. Padding maps pixels in a band around the rim to a source pixel just inside it.
 */
using System;

namespace AstralSkies {
internal static class MoonLimbMath {
    internal static byte Coverage(int x, int y, int size, byte source) {
        if (size < 1 || source == 0) return 0;
        // Maps the pixel centre to the range -1..1. Example: size 4 and x 0 give (1 - 4) / 4 =
        // -0.75.
        double nx = (2 * x + 1d - size) / size, ny = (2 * y + 1d - size) / size;
        // The distance to the rim in pixels: the normalized distance is scaled back up by half the
        // size.
        double edge = SolarLunar.Smooth((1 - Math.Sqrt(nx * nx + ny * ny)) * size * .5);
        return (byte)Math.Round(source * edge);
    }

    internal static bool Padding(int x, int y, int size, out int source) {
        source = 0;
        if (size < 4) return false;
        double dx = x + .5 - size * .5, dy = y + .5 - size * .5;
        double distance = Math.Sqrt(dx * dx + dy * dy), radius = size * .5;
        // Only pixels from one inside to two outside the radius count. The exact centre is
        // excluded to avoid dividing by zero.
        if (distance < radius - 1 || distance > radius + 2 || distance == 0) return false;
        // Pulls the pixel along its radius to two pixels inside the rim, then clamps the result to
        // the texture's bounds.
        double scale = (radius - 2) / distance;
        int sx = Math.Max(0, Math.Min(size - 1, (int)Math.Floor(dx * scale + radius)));
        int sy = Math.Max(0, Math.Min(size - 1, (int)Math.Floor(dy * scale + radius)));
        source = sy * size + sx;
        return true;
    }
}
}
