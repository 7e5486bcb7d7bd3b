/*
 * Computes a night weight from the day fraction, then pulls the frame's moon toward a path at
 * clamped latitude that stays at least 6° plus the moon radius above y = 0. The moon moves along a
 * bowed chord, and where that newly brings it near the sun it is lifted along the orbit normal.
 * Apply runs these steps in that order. It leaves the frame as it is during events, during either
 * eclipse coverage, or when the weight is zero.
 */
using System;

namespace AstralSkies {
// During ordinary night, blend the moon toward a client-local lunar arc that
// stays above the horizon.
internal static class NightMoonCycle {
  public static double Weight(double fraction, double twilight) {
    if (double.IsNaN(fraction) || double.IsInfinity(fraction)) return 0d;
    // Clamping twilight to 1..2.5 gives 0.25..0.10. With twilight 1, the Smooth argument goes from
    // 0 at a distance of 0.2 from 0.5 to 1 at a distance of 0.25.
    double nearestMidnight = 0.35 - 0.1 * SkyMath.Clamp(twilight, 1d, 2.5);
    double transition = 0.05;
    double distance = Math.Abs(SkyMath.Fraction(fraction) - 0.5);
    return SolarLunar.Smooth((distance - (nearestMidnight - transition)) / transition);
  }

  private static Astronomy.Vector NightPath(double fraction, double latitude, double radius) {
    Astronomy.Vector direction = SolarLunar.Direction(fraction, 0.5, SkyMath.Clamp(latitude, -75d, 75d));
    // π/30 is 6°. Below this height the horizontal part is rescaled so the vector keeps unit
    // length at exactly that height. A direction with no horizontal part falls back to +x.
    double minimumHeight = Math.Sin(Math.PI / 30d + radius);
    if (direction.y >= minimumHeight) return direction;

    double horizontal = Math.Sqrt(direction.x * direction.x + direction.z * direction.z);
    double factor = Math.Sqrt(1d - minimumHeight * minimumHeight) / Math.Max(horizontal, 1e-12);
    return horizontal > 1e-12 ? new Astronomy.Vector(direction.x * factor, minimumHeight, direction.z * factor) : new Astronomy.Vector(Math.Sqrt(1d - minimumHeight * minimumHeight), minimumHeight, 0d);
  }

  private static Astronomy.Vector Blend(Astronomy.Vector from, Astronomy.Vector to, double weight, double latitude) {
    if (weight >= 1d) return to;
    if (weight <= 0d) return from;

    Astronomy.Vector normal = OrbitNormal(latitude);
    // The sin(π·weight) term bows the path out along the orbit normal before it is normalised. The
    // bow is 0.5 at weight 0.5 and 0 at either end.
    Astronomy.Vector chord = Add(Add(EclipseMath.Scale(from, 1d - weight), EclipseMath.Scale(to, weight)), EclipseMath.Scale(normal, 0.5 * Math.Sin(Math.PI * weight)));
    return EclipseMath.Unit(chord);
  }

  private static Astronomy.Vector OrbitNormal(double latitude) {
    double tilt = SkyMath.Clamp(latitude, -90d, 90d) * SkyMath.Deg;
    return new Astronomy.Vector(0d, Math.Abs(Math.Sin(tilt)), Math.Cos(tilt) * (latitude < 0d ? -1 : 1));
  }

  private static Astronomy.Vector AvoidAddedSolarOverlap(EclipseMath.Frame original, Astronomy.Vector moon, double latitude) {
    double collision = original.SunRadius + original.MoonRadius;
    // An overlap the frame already had is left alone, as is a moon in the hemisphere facing away
    // from the sun.
    if (EclipseMath.Dot(original.Sun, original.Moon) >= Math.Cos(collision) || EclipseMath.Dot(original.Sun, moon) <= 0d) return moon;

    Astronomy.Vector normal = OrbitNormal(latitude);
    Astronomy.Vector secondary = EclipseMath.Cross(original.Sun, normal);
    double along = EclipseMath.Dot(moon, secondary);
    double vertical = EclipseMath.Dot(moon, normal);
    const double epsilon = 0.002;
    const double floor = -0.99;
    double sin = Math.Sin(collision + epsilon);
    // This is a parabola in the along/vertical plane. A moon below it is given this normal
    // component, clamped to ±0.99, and keeps its tangential direction.
    double requiredVertical = 2d * sin - along * along / (2d * sin);
    if (vertical >= requiredVertical) return moon;
    requiredVertical = SkyMath.Clamp(requiredVertical, floor, 0.99);
    Astronomy.Vector tangential = EclipseMath.Unit(moon - EclipseMath.Scale(normal, vertical));
    return Add(EclipseMath.Scale(tangential, Math.Sqrt(1d - requiredVertical * requiredVertical)), EclipseMath.Scale(normal, requiredVertical));
  }

  private static Astronomy.Vector Add(Astronomy.Vector a, Astronomy.Vector b) { return new Astronomy.Vector(a.x + b.x, a.y + b.y, a.z + b.z); }

  public static EclipseMath.Frame Apply(EclipseMath.Frame frame, double fraction, double latitude, double twilight, double blood, bool eventActive, bool eclipses) {
    if (eventActive || frame.SolarCoverage > 0d || frame.LunarCoverage > 0d) return frame;

    double weight = Weight(fraction, twilight) * (1d - SolarLunar.Smooth(blood));
    if (weight <= 0d) return frame;
    if (eclipses && frame.Moon.y > 0.055) {
      double elongation = Math.Acos(SkyMath.Clamp(EclipseMath.Dot(frame.Sun, frame.Moon), -1d, 1d));
      double separation = Math.Min(elongation, Math.PI - elongation);
      // The weight fades in from 0 at a separation of pair to full at 4×pair. Separation is
      // measured from conjunction or opposition, whichever is nearer.
      double pair = frame.SunRadius + Math.Max(frame.MoonRadius, frame.SunRadius * 2.65);
      weight *= SolarLunar.Smooth((separation - pair) / (pair * 3d));
    }

    Astronomy.Vector moon = Blend(frame.Moon, NightPath(fraction, latitude, frame.MoonRadius), weight, latitude);
    frame.Moon = AvoidAddedSolarOverlap(frame, moon, latitude);
    frame.NightMoonVisibility = weight;
    return frame;
  }

  public static double Earthshine(double ordinary, double visibility) { return Math.Max(ordinary, 0.08 * SkyMath.Clamp(visibility, 0d, 1d)); }
}
}
