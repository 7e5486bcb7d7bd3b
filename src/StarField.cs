/*
 * Star-field helpers. StellarMotion turns a stream of absolute reference angles into an
 * accumulated angle that can run faster or slower than the reference. DaySparkles supplies the
 * weights for sparkle particles: day fading, overall density, per-index thinning and masking
 * around the moon. Each StellarMotion instance keeps its own state and expects one reference per
 * update.
 */
using System;

namespace AstralSkies
{
    internal sealed class StellarMotion
    {
        private double angle;
        private bool initialized;
        private double previousReference;

        /// <summary>
        /// A non-finite reference returns 0 without touching state. The first call or speed 1 snaps
        /// to the reference. Otherwise the wrapped change is added, multiplied by speed clamped to
        /// [0,4]; from 6.2 to 0.1 the delta is about +0.183, so speed 2 adds about 0.366 rather
        /// than jumping by −6.1.
        /// </summary>
        public double Apply(double reference, double speed)
        {
            if (double.IsNaN(reference) || double.IsInfinity(reference)) return 0;
            if (!initialized || speed == 1)
            {
                angle = reference;
                initialized = true;
            }
            else
            {
                var delta = Math.Atan2(Math.Sin(reference - previousReference), Math.Cos(reference - previousReference));
                angle += delta * SkyMath.Clamp(speed, 0, 4);
            }
            previousReference = reference;
            return angle;
        }

        public void Reset()
        {
            initialized = false;
            angle = previousReference = 0;
        }
    }

    internal static class DaySparkles
    {
        public static double DayWeight(double night)
        {
            return 1 - SkyMath.Clamp(night, 0, 1);
        }

        /// <summary>
        /// Full density at night (1); by day it falls toward dayFraction.
        /// </summary>
        public static double Density(double night, double dayFraction)
        {
            night = SkyMath.Clamp(night, 0, 1);
            return night + (1 - night) * SkyMath.Clamp(dayFraction, 0, 1);
        }

        /// <summary>
        /// capacity·density members are visible: lower indexes are full, one partially fades, and
        /// the rest are 0. Capacity 100 with density 0.255 gives index 25 a value of 0.5 and index
        /// 26 a value of 0.
        /// </summary>
        public static double MemberFade(int index, int capacity, double density)
        {
            return SkyMath.Clamp(capacity * density - index, 0, 1);
        }

        // Afterglow lunar mask: angular distance minus moon and sprite radii, normalized by sprite radius.
        // The default is the particle sprite's outer ring (2 × 0.0008 rad), so the mask reaches 1 at
        // the callers' moonRadius + 0.0032 rad pre-test cone.
        public static double LunarMask(double dot, double moonRadius, double spotRadius = .0016)
        {
            return SolarLunar.Smooth((Math.Acos(SkyMath.Clamp(dot, -1, 1)) - moonRadius - spotRadius)
                / Math.Max(spotRadius, .0001));
        }
    }
}
