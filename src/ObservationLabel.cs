namespace AstralSkies {
// Prefer the object's own label; fall back to the constellation guide label
// only when the guide is shown.
internal static class ObservationLabel {
  internal static string Choose(string objectLabel, string guideLabel, bool showGuide) {
    // The guide label is used only when the object label is empty and the guide is shown. Never
    // returns null.
    if (string.IsNullOrEmpty(objectLabel)) return showGuide ? guideLabel ?? "" : "";
    return objectLabel;
  }
}
}
