/*
 * Holds a fixed list of setting keys with text values and serialises it once into a single
 * snapshot string. Each key joins a section name and a setting name with '/'. Each value is text,
 * whether it reads as a flag, a number, a name or a #RRGGBB colour. Create walks the list in
 * order, Base64-encodes both halves of every pair and joins them after an AS4 header. The snapshot
 * is therefore ready as soon as the type is initialised.
 */
using System;
using System.Text;

namespace AstralSkies {
// Visibility-first overlay for Observation Anchors. This snapshot also sets
// every visible overlay day/night opacity and speed parameter.
internal static class ObservationBalancedPreset {
  /// <summary>
  /// List order only sets the order of pairs in the snapshot. Each inner array is read as key at
  /// index 0 and value at index 1: an entry with fewer than two elements throws during type
  /// initialisation, and any extra elements are ignored. The Arcs part of the Deep North Profiles
  /// value holds the same numbers and colours as the separate Deep North entries (0.3, 0, 1.45,
  /// 1.25, 0.65, 1.65, 3, the three colours, 0.25). Editing one without the other makes them
  /// disagree.
  /// </summary>
  internal static readonly string[][] Values = {
    new[] {"03 - Stars/Enabled", "true"},
    new[] {"05 - Sun and Moon/Enabled", "true"},
    new[] {"04 - Planets/Enabled", "true"},
    new[] {"08 - Meteors/Enabled", "true"},
    new[] {"08 - Meteors/PeriodicShowers", "true"},
    new[] {"10 - Horizon/HideYggdrasil", "true"},
    new[] {"10 - Horizon/ShowHighClouds", "false"},
    new[] {"10 - Horizon/ShowHorizonClouds", "true"},
    new[] {"10 - Horizon/ShowLowClouds", "true"},
    new[] {"10 - Horizon/PresentationMode", "Altitude"},
    new[] {"10 - Horizon/FadeDegrees", "25"},
    new[] {"10 - Horizon/MaximumDipDegrees", "25"},
    new[] {"10 - Horizon/ResponseHeight", "200"},
    new[] {"17 - Deep North/ShowAurora", "true"},
    new[] {"17 - Deep North/Intensity", "0.3"},
    new[] {"17 - Deep North/HueDegrees", "0"},
    new[] {"17 - Deep North/Saturation", "1.45"},
    new[] {"17 - Deep North/Preset", "Arcs"},
    new[] {"17 - Deep North/Profiles", "AP3;Vanilla:true,1,0,1,1,1,1,0,#32FF80,#36CBDD,#BA70FF,1;Custom:true,3,75,1.6,1,1,1,0,#32FF80,#36CBDD,#BA70FF,1;Curtains:true,0.6,0,1.80000007,1.35,0.650000036,3,3,#32FF80,#36CBDD,#BA70FF,0.7;Arcs:true,0.3,0,1.45,1.25,0.65,1.65,3,#FF0000,#FFE28C,#FF00BF,0.25"},
    new[] {"17 - Deep North/Width", "1.25"},
    new[] {"17 - Deep North/Height", "0.65"},
    new[] {"17 - Deep North/Density", "1.65"},
    new[] {"17 - Deep North/Brightness", "0.25"},
    new[] {"17 - Deep North/ColorCount", "3"},
    new[] {"17 - Deep North/Color1", "#FF0000"},
    new[] {"17 - Deep North/Color2", "#FFE28C"},
    new[] {"17 - Deep North/Color3", "#FF00BF"},
    new[] {"09 - Observation/ConstellationGuide", "true"},
    new[] {"09 - Observation/IdentifyAtReticle", "true"},
    new[] {"09 - Observation/GuideNames", "true"},
    new[] {"09 - Observation/GuideAnchorsOnly", "false"},
    new[] {"09 - Observation/GuideHighlight", "true"},
    new[] {"09 - Observation/SummerTriangle", "true"},
    new[] {"09 - Observation/GuideIdleOpacity", "0.25"},
    new[] {"05 - Sun and Moon/CoherentSunMoon", "true"},
    new[] {"06 - Day Sky/DaySky", "true"},
    new[] {"13 - Blood Moon/CopperAtmosphere", "true"},
    new[] {"13 - Blood Moon/ShowBloodMoon", "true"},
    new[] {"13 - Blood Moon/ShowNotice", "true"},
    new[] {"13 - Blood Moon/NordicNotice", "false"},
    new[] {"03 - Stars/Brightness", "1.25"},
    new[] {"07 - Galaxy/MilkyWayStrength", "0"},
    new[] {"05 - Sun and Moon/Brightness", "1"},
    new[] {"04 - Planets/Brightness", "1"},
    new[] {"03 - Stars/MoonWashout", "0.8"},
    new[] {"03 - Stars/Scintillation", "0.5"},
    new[] {"03 - Stars/SkyGain", "2.6"},
    new[] {"03 - Stars/StarSize", "0.9"},
    new[] {"04 - Planets/PlanetGain", "0.35"},
    new[] {"04 - Planets/PlanetSize", "0.8"},
    new[] {"09 - Observation/GuideGain", "0.4"},
    new[] {"07 - Galaxy/GalacticGlow", "1.25"},
    new[] {"07 - Galaxy/DeepSky", "true"},
    new[] {"07 - Galaxy/DeepSkyGain", "1"},
    new[] {"08 - Meteors/MeteorDensity", "6"},
    new[] {"08 - Meteors/MeteorGain", "2"},
    new[] {"06 - Day Sky/TwilightLength", "1.8"},
    new[] {"05 - Sun and Moon/MoonGain", "2"},
    new[] {"13 - Blood Moon/BloodMoonDiameter", "30"},
    new[] {"13 - Blood Moon/CopperStrength", "0.35"},
    new[] {"13 - Blood Moon/Darkening", "0.2"},
    new[] {"05 - Sun and Moon/SunDiameter", "6.2"},
    new[] {"05 - Sun and Moon/SunHalo", "10.2"},
    new[] {"06 - Day Sky/DayRichness", "0.4"},
    new[] {"06 - Day Sky/TwilightWarmth", "1"},
    new[] {"05 - Sun and Moon/MoonDiameter", "15"},
    new[] {"05 - Sun and Moon/MoonSunRatio", "1.1"},
    new[] {"05 - Sun and Moon/LinkMoonToSun", "false"},
    new[] {"06 - Day Sky/Brightness", "0.6"},
    new[] {"06 - Day Sky/Saturation", "1"},
    new[] {"13 - Blood Moon/RedStrength", "1"},
    new[] {"07 - Galaxy/MilkyWayPalette", "Amethyst"},
    new[] {"04 - Planets/PlanetColorStrength", "1.2"},
    new[] {"12 - Eclipses/Enabled", "true"},
    new[] {"12 - Eclipses/ShowNotice", "true"},
    new[] {"12 - Eclipses/SharedDiameter", "5.8"},
    new[] {"07 - Galaxy/Width", "1.95"},
    new[] {"07 - Galaxy/Contrast", "2.6"},
    new[] {"07 - Galaxy/Saturation", "1.75"},
    new[] {"07 - Galaxy/Radiance", "0.75"},
    new[] {"07 - Galaxy/BackgroundStars", "2"},
    new[] {"07 - Galaxy/Particles", "true"},
    new[] {"07 - Galaxy/ParticleStrength", "3.9"},
    new[] {"09 - Observation/Activation", "Aimed"},
    new[] {"09 - Observation/IdentificationSeconds", "0.5"},
    new[] {"09 - Observation/HighlightSeconds", "0.5"},
    new[] {"09 - Observation/AimTolerance", "1.5"},
    new[] {"09 - Observation/ReleaseHoldSeconds", "1"},
    new[] {"09 - Observation/FadeSeconds", "0.35"},
    new[] {"09 - Observation/ShowAngles", "true"},
    new[] {"09 - Observation/AnchorSize", "0.6"},
    new[] {"03 - Stars/HaloSize", "0.9"},
    new[] {"04 - Planets/HaloStrength", "0.35"},
    new[] {"05 - Sun and Moon/SurfaceStyle", "NASA"},
    new[] {"05 - Sun and Moon/SurfaceDetail", "0.65"},
    new[] {"05 - Sun and Moon/WarmRim", "1"},
    new[] {"11 - Astronomy/PositionModel", "Valheim"},
    new[] {"11 - Astronomy/NorthLatitude", "80"},
    new[] {"11 - Astronomy/SouthLatitude", "10"},
    new[] {"11 - Astronomy/TransitionSeconds", "4"},
    new[] {"11 - Astronomy/PositionTwilight", "true"},
    new[] {"05 - Sun and Moon/SunBrightness", "1.05"},
    new[] {"05 - Sun and Moon/SunGlare", "0.2"},
    new[] {"05 - Sun and Moon/MoonOwner", "AstralSkies"},
    new[] {"05 - Sun and Moon/CoherentCycleVersion", "V2"},
    new[] {"07 - Galaxy/DaytimeParticles", "true"},
    new[] {"07 - Galaxy/DayParticleOpacity", "0.34"},
    new[] {"07 - Galaxy/DayParticleDensity", "1"},
    new[] {"07 - Galaxy/DayParticleBrightness", "5.5"},
    new[] {"11 - Astronomy/ArtisticStellarSpeed", "1"},
    new[] {"05 - Sun and Moon/LunarShafts", "true"},
    new[] {"05 - Sun and Moon/LunarShaftColor", "#5900FF"},
    new[] {"05 - Sun and Moon/LunarShaftIntensity", "3"},
    new[] {"05 - Sun and Moon/LunarShaftLength", "5.85"},
    new[] {"12 - Eclipses/EclipseCoronaColor", "#8CFFFF"},
    new[] {"12 - Eclipses/EclipseCoronaStrength", "1"},
    new[] {"12 - Eclipses/EclipseChromosphere", "0.3"},
    new[] {"12 - Eclipses/EclipseSkyFloor", "0.325"},
    new[] {"05 - Sun and Moon/SolarShaftMode", "Custom"},
    new[] {"05 - Sun and Moon/SolarShaftColor", "#EBD8A4"},
    new[] {"05 - Sun and Moon/SolarShaftIntensity", "2.55"},
    new[] {"05 - Sun and Moon/SolarShaftLength", "0.75"},
    new[] {"05 - Sun and Moon/LunarGlow", "true"},
    new[] {"05 - Sun and Moon/LunarGlowStrength", "0.78"},
    new[] {"05 - Sun and Moon/LunarGlowExtent", "4.5"},
    new[] {"05 - Sun and Moon/LunarRing", "true"},
    new[] {"05 - Sun and Moon/LunarRingStrength", "0.42"},
    new[] {"05 - Sun and Moon/LunarRingRadius", "6.5"},
    new[] {"05 - Sun and Moon/LunarRingWidth", "0.85"},
    new[] {"05 - Sun and Moon/LunarHaloColor", "#8000FF"},
    new[] {"05 - Sun and Moon/MoonSurfaceStyle", "Relief"},
    new[] {"05 - Sun and Moon/MoonSurfaceDetail", "1.7"},
    new[] {"12 - Eclipses/EclipseChromosphereExtent", "0.025"},
    new[] {"06 - Stars and Planets/DaytimeBrightStars", "true"},
    new[] {"06 - Stars and Planets/DaytimeBigDipper", "true"},
    new[] {"06 - Stars and Planets/DaytimePlanets", "true"},
    new[] {"06 - Stars and Planets/DaytimeStarBrightness", "1.6"},
    new[] {"06 - Stars and Planets/DaytimePlanetBrightness", "1.5"},
    new[] {"04 - Planets/MercurySaturation", "1"},
    new[] {"04 - Planets/VenusSaturation", "5"},
    new[] {"04 - Planets/MarsSaturation", "1.3"},
    new[] {"04 - Planets/JupiterSaturation", "4"},
    new[] {"04 - Planets/SaturnSaturation", "4.2"},
    new[] {"04 - Planets/MercuryBrightness", "1"},
    new[] {"04 - Planets/VenusBrightness", "0.85"},
    new[] {"04 - Planets/MarsBrightness", "0.75"},
    new[] {"04 - Planets/JupiterBrightness", "0.65"},
    new[] {"04 - Planets/SaturnBrightness", "0.75"}
  };

  /// <summary>
  /// Base64 output uses only letters, digits, '+', '/' and '=', so the ';' and ':' separators can
  /// never appear inside an encoded part. The raw Profiles value contains both characters, so this
  /// matters. UTF-8 keeps any non-ASCII text intact.
  /// </summary>
  private static string Encode(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }

  private static string Create() {
    // AS4 comes before the first ';', so the result reads AS4;key:value;key:value and so on.
    var builder = new StringBuilder("AS4");
    // Every pair adds ';', the encoded key, ':' and the encoded value. A null key or value throws
    // inside GetBytes, which fails type initialisation.
    foreach (string[] entry in Values) builder.Append(';').Append(Encode(entry[0])).Append(':').Append(Encode(entry[1]));
    return builder.ToString();
  }

  /// <summary>
  /// Static field initialisers run in textual order, so Values is built before Create reads it. If
  /// this field were moved above Values, Create would iterate a null array and type initialisation
  /// would fail. The string is built only once, so later edits to the contents of Values' inner
  /// arrays do not show up in it.
  /// </summary>
  internal static readonly string Snapshot = Create();
}
}
