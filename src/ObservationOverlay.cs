/*
 * Holds overlay limits and decides whether a projected point should be annotated.
 */
namespace AstralSkies {
// Dynamic skyward annotations for Observation Anchors.
internal static class ObservationOverlay {
  public const int Capacity = 20;
  public const float RefreshSeconds = 0.2f;

  /// <summary>
  /// Requires a positive finite depth, x and y within 0..1, and an identifiable reference altitude.
  /// </summary>
  public static bool OnScreen(double x, double y, double depth, double referenceAltitude) {
    return depth > 0d && x >= 0d && x <= 1d && y >= 0d && y <= 1d &&
        !double.IsInfinity(depth) && !double.IsNaN(depth) &&
        CelestialAppearance.Identifiable(referenceAltitude, false);
  }
}
}
