/*
 * Computes screen-space hit radii for stars, points and lines under the reticle and tests a
 * squared distance against them, scaling pixel terms by viewport height over 1080.
 */
using static AstralSkies.Astronomy;
using System;
using System.Linq;
using UnityEngine;

namespace AstralSkies;

/// <summary>Pure visual hit model for the reticle.</summary>
internal static class ReticleHit
{
    internal static double StarCore(double magnitude, double size, bool guideAnchor, double anchorScale = 1)
    {
        double visual = 0.70 * (1.15 + Math.Max(0.0, 2.0 - magnitude) * 0.14) * size / 1024.0;
        return guideAnchor ? Math.Max(visual, 0.7 * 0.0034 * anchorScale) : visual;
    }

    internal static double PointRadius(double core, double focalPixels, double viewportHeight)
        => Math.Max(3.0 * viewportHeight / 1080.0, core * focalPixels + 1.5 * viewportHeight / 1080.0);

    internal static double LineRadius(double focalPixels, double viewportHeight)
        => 0.00065 * focalPixels + 2.0 * viewportHeight / 1080.0;

    /// <summary>
    /// False for negative, infinite or NaN distances (NaN fails the &gt;= test) and for radii of
    /// zero or below.
    /// </summary>
    internal static bool Contains(double distanceSquared, double radius)
        => distanceSquared >= 0 && radius > 0 && !double.IsInfinity(distanceSquared) && distanceSquared <= radius * radius;
}
