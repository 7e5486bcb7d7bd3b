/*
 * Builds orientation quaternions from a forward and an up vector in double precision. Unit
 * normalizes a vector, and Basis turns forward and up into an orthonormal right, vertical and
 * facing triple. Look reads that triple as the columns of a rotation matrix, converts it to a
 * quaternion and renormalizes it through Quaternion. On non-finite or near-zero input each method
 * returns false, leaving outputs at default or the identity rotation.
 */
using static AstralSkies.Astronomy;
using System;
using UnityEngine;

namespace AstralSkies;

/// <summary>Pure quaternion orientation helpers executable without Unity player globals.</summary>
internal static class RotationMath
{
    public static bool Finite(double x) => !double.IsNaN(x) && !double.IsInfinity(x);

    public static bool Unit(Vector v, out Vector result)
    {
        result = default;
        if (!Finite(v.x) || !Finite(v.y) || !Finite(v.z)) return false;
        // Dividing by the largest component first keeps the squares from overflowing: (3e200,
        // 4e200, 0) scales to (0.75, 1, 0), length 1.25, giving (0.6, 0.8, 0).
        double max = Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));
        if (max < 1e-30) return false;
        double x = v.x / max, y = v.y / max, z = v.z / max, length = Math.Sqrt(x * x + y * y + z * z);
        result = new Vector(x / length, y / length, z / length);
        return true;
    }

    private static Vector Cross(Vector a, Vector b)
        => new Vector(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    public static bool Basis(Vector forward, Vector up, out Vector right, out Vector vertical, out Vector facing)
    {
        facing = vertical = right = default;
        if (!Unit(forward, out facing)) return false;
        // The return value is ignored; an invalid up leaves requestedUp at default, so right comes
        // out zero and the fallback on the next line applies.
        Unit(up, out var requestedUp);
        right = Cross(requestedUp, facing);
        // When up is zero or parallel to forward, world X is used if forward lies within about 26
        // degrees of vertical, otherwise world Y.
        if (right.Length < 1e-6) right = Cross(Math.Abs(facing.y) > 0.9 ? new Vector(1, 0, 0) : new Vector(0, 1, 0), facing);
        return Unit(right, out right) && Unit(Cross(facing, right), out vertical);
    }

    public static bool Quaternion(double x, double y, double z, double w, out double nx, out double ny, out double nz, out double nw)
    {
        nx = ny = nz = 0; nw = 1;
        if (!Finite(x) || !Finite(y) || !Finite(z) || !Finite(w)) return false;
        double max = Math.Max(Math.Max(Math.Abs(x), Math.Abs(y)), Math.Max(Math.Abs(z), Math.Abs(w)));
        if (max < 1e-30) return false;
        x /= max; y /= max; z /= max; w /= max;
        double length = Math.Sqrt(x * x + y * y + z * z + w * w);
        nx = x / length; ny = y / length; nz = z / length; nw = w / length;
        return true;
    }

    public static bool Look(Vector forward, Vector up, out double x, out double y, out double z, out double w)
    {
        x = y = z = 0; w = 1;
        if (!Basis(forward, up, out var right, out var vertical, out var facing)) return false;
        // The branches pick the largest of w, x, y and z to compute first, so the divisions use
        // the biggest scale. Forward (0,0,1) with up (0,1,0) gives right (1,0,0), vertical
        // (0,1,0), trace 3, scale 4 and the identity (0,0,0,1).
        double trace = right.x + vertical.y + facing.z;
        if (trace > 0) {
            double scale = Math.Sqrt(trace + 1) * 2; w = 0.25 * scale; x = (vertical.z - facing.y) / scale;
            y = (facing.x - right.z) / scale; z = (right.y - vertical.x) / scale;
        } else if (right.x > vertical.y && right.x > facing.z) {
            double scale = Math.Sqrt(1 + right.x - vertical.y - facing.z) * 2; w = (vertical.z - facing.y) / scale;
            x = 0.25 * scale; y = (vertical.x + right.y) / scale; z = (facing.x + right.z) / scale;
        } else if (vertical.y > facing.z) {
            double scale = Math.Sqrt(1 + vertical.y - right.x - facing.z) * 2; w = (facing.x - right.z) / scale;
            x = (vertical.x + right.y) / scale; y = 0.25 * scale; z = (facing.y + vertical.z) / scale;
        } else {
            double scale = Math.Sqrt(1 + facing.z - right.x - vertical.y) * 2; w = (right.y - vertical.x) / scale;
            x = (facing.x + right.z) / scale; y = (facing.y + vertical.z) / scale; z = 0.25 * scale;
        }
        return Quaternion(x, y, z, w, out x, out y, out z, out w);
    }
}
