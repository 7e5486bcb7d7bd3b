/*
 * Keeps a fixed table of setting entries, each a pair of strings: a key in "Section/Name" form and
 * its value written as text. When the type initializes, the table becomes one Snapshot string.
 * That string starts with the marker AS4 and then carries every pair in array order, with the key
 * and the value each Base64-encoded from UTF-8. Create walks Values once and Snapshot stores the
 * result, so the string stays fixed for the life of the process. Values must be filled before
 * Snapshot is built, and the declaration order ensures this.
 */
using BepInEx.Configuration;
using System;
using System.Text;

namespace AstralSkies;

/// <summary>
/// Static and without mutable fields of its own; both readonly fields are set during type
/// initialization, so no setup call is needed before Snapshot is read.
/// </summary>
internal static class RealisticPreset
{
    /// <summary>
    /// Create reads each inner array as index 0 for the key and index 1 for the value, ignoring any
    /// further elements; an inner array shorter than two would throw IndexOutOfRangeException while
    /// the type initializes. Keys are not checked for duplicates, so a repeated key would appear
    /// twice in Snapshot. Some values, such as the Profiles entry, contain ';', ':' and ','
    /// characters of their own.
    /// </summary>
    internal static readonly string[][] Values = {
        new[] { "03 - Stars/Enabled", "true" },
        new[] { "05 - Sun and Moon/Enabled", "true" },
        new[] { "04 - Planets/Enabled", "true" },
        new[] { "08 - Meteors/Enabled", "true" },
        new[] { "08 - Meteors/PeriodicShowers", "true" },
        new[] { "10 - Horizon/HideYggdrasil", "true" },
        new[] { "10 - Horizon/ShowHighClouds", "true" },
        new[] { "10 - Horizon/ShowHorizonClouds", "true" },
        new[] { "10 - Horizon/ShowLowClouds", "true" },
        new[] { "10 - Horizon/PresentationMode", "Altitude" },
        new[] { "10 - Horizon/FadeDegrees", "25" },
        new[] { "10 - Horizon/MaximumDipDegrees", "25" },
        new[] { "10 - Horizon/ResponseHeight", "200" },
        new[] { "17 - Deep North/ShowAurora", "true" },
        new[] { "17 - Deep North/Intensity", "0.3" },
        new[] { "17 - Deep North/HueDegrees", "0" },
        new[] { "17 - Deep North/Saturation", "1.45" },
        new[] { "17 - Deep North/Preset", "Arcs" },
        new[] { "17 - Deep North/Profiles", "AP3;Vanilla:true,1,0,1,1,1,1,0,#32FF80,#36CBDD,#BA70FF,1;Custom:true,3,75,1.6,1,1,1,0,#32FF80,#36CBDD,#BA70FF,1;Curtains:true,0.6,0,1.80000007,1.35,0.650000036,3,3,#32FF80,#36CBDD,#BA70FF,0.7;Arcs:true,0.3,0,1.45,1.25,0.65,1.65,3,#FF0000,#FFE28C,#FF00BF,0.25" },
        new[] { "17 - Deep North/Width", "1.25" },
        new[] { "17 - Deep North/Height", "0.65" },
        new[] { "17 - Deep North/Density", "1.65" },
        new[] { "17 - Deep North/Brightness", "0.25" },
        new[] { "17 - Deep North/ColorCount", "3" },
        new[] { "17 - Deep North/Color1", "#FF0000" },
        new[] { "17 - Deep North/Color2", "#FFE28C" },
        new[] { "17 - Deep North/Color3", "#FF00BF" },
        new[] { "09 - Observation/ConstellationGuide", "true" },
        new[] { "09 - Observation/IdentifyAtReticle", "true" },
        new[] { "09 - Observation/GuideNames", "true" },
        new[] { "09 - Observation/GuideAnchorsOnly", "true" },
        new[] { "09 - Observation/GuideHighlight", "true" },
        new[] { "09 - Observation/SummerTriangle", "true" },
        new[] { "09 - Observation/GuideIdleOpacity", "0.25" },
        new[] { "05 - Sun and Moon/CoherentSunMoon", "true" },
        new[] { "06 - Day Sky/DaySky", "true" },
        new[] { "13 - Blood Moon/CopperAtmosphere", "true" },
        new[] { "13 - Blood Moon/ShowBloodMoon", "true" },
        new[] { "13 - Blood Moon/ShowNotice", "true" },
        new[] { "13 - Blood Moon/NordicNotice", "false" },
        new[] { "03 - Stars/Brightness", "1.25" },
        new[] { "07 - Galaxy/MilkyWayStrength", "0" },
        new[] { "05 - Sun and Moon/Brightness", "1" },
        new[] { "04 - Planets/Brightness", "1" },
        new[] { "03 - Stars/MoonWashout", "0.8" },
        new[] { "03 - Stars/Scintillation", "0.5" },
        new[] { "03 - Stars/SkyGain", "2.4" },
        new[] { "03 - Stars/StarSize", "1" },
        new[] { "04 - Planets/PlanetGain", "0.35" },
        new[] { "04 - Planets/PlanetSize", "0.9" },
        new[] { "09 - Observation/GuideGain", "0.7" },
        new[] { "07 - Galaxy/GalacticGlow", "1.15" },
        new[] { "07 - Galaxy/DeepSky", "true" },
        new[] { "07 - Galaxy/DeepSkyGain", "1" },
        new[] { "08 - Meteors/MeteorDensity", "6" },
        new[] { "08 - Meteors/MeteorGain", "2" },
        new[] { "06 - Day Sky/TwilightLength", "1.8" },
        new[] { "05 - Sun and Moon/MoonGain", "2" },
        new[] { "13 - Blood Moon/BloodMoonDiameter", "30" },
        new[] { "13 - Blood Moon/CopperStrength", "0.35" },
        new[] { "13 - Blood Moon/Darkening", "0.2" },
        new[] { "05 - Sun and Moon/SunDiameter", "6.2" },
        new[] { "05 - Sun and Moon/SunHalo", "10.2" },
        new[] { "06 - Day Sky/DayRichness", "0.4" },
        new[] { "06 - Day Sky/TwilightWarmth", "1" },
        new[] { "05 - Sun and Moon/MoonDiameter", "15" },
        new[] { "05 - Sun and Moon/MoonSunRatio", "1.1" },
        new[] { "05 - Sun and Moon/LinkMoonToSun", "false" },
        new[] { "06 - Day Sky/Brightness", "0.6" },
        new[] { "06 - Day Sky/Saturation", "1" },
        new[] { "13 - Blood Moon/RedStrength", "1" },
        new[] { "07 - Galaxy/MilkyWayPalette", "Boreal Blue" },
        new[] { "04 - Planets/PlanetColorStrength", "1.2" },
        new[] { "12 - Eclipses/Enabled", "true" },
        new[] { "12 - Eclipses/ShowNotice", "true" },
        new[] { "12 - Eclipses/SharedDiameter", "5.8" },
        new[] { "07 - Galaxy/Width", "1.45" },
        new[] { "07 - Galaxy/Contrast", "2.6" },
        new[] { "07 - Galaxy/Saturation", "2.1" },
        new[] { "07 - Galaxy/Radiance", "0.75" },
        new[] { "07 - Galaxy/BackgroundStars", "2" },
        new[] { "07 - Galaxy/Particles", "true" },
        new[] { "07 - Galaxy/ParticleStrength", "2.5" },
        new[] { "09 - Observation/Activation", "Seated" },
        new[] { "09 - Observation/IdentificationSeconds", "0.5" },
        new[] { "09 - Observation/HighlightSeconds", "0.5" },
        new[] { "09 - Observation/AimTolerance", "1.5" },
        new[] { "09 - Observation/ReleaseHoldSeconds", "1" },
        new[] { "09 - Observation/FadeSeconds", "0.35" },
        new[] { "09 - Observation/ShowAngles", "true" },
        new[] { "09 - Observation/AnchorSize", "1" },
        new[] { "03 - Stars/HaloSize", "0.75" },
        new[] { "04 - Planets/HaloStrength", "0.35" },
        new[] { "05 - Sun and Moon/SurfaceStyle", "NASA" },
        new[] { "05 - Sun and Moon/SurfaceDetail", "0.65" },
        new[] { "05 - Sun and Moon/WarmRim", "1" },
        new[] { "11 - Astronomy/PositionModel", "Valheim" },
        new[] { "11 - Astronomy/NorthLatitude", "80" },
        new[] { "11 - Astronomy/SouthLatitude", "10" },
        new[] { "11 - Astronomy/TransitionSeconds", "4" },
        new[] { "11 - Astronomy/PositionTwilight", "true" },
        new[] { "05 - Sun and Moon/SunBrightness", "1.05" },
        new[] { "05 - Sun and Moon/SunGlare", "0.2" },
        new[] { "05 - Sun and Moon/MoonOwner", "AstralSkies" },
        new[] { "05 - Sun and Moon/CoherentCycleVersion", "V2" },
        new[] { "07 - Galaxy/DaytimeParticles", "true" },
        new[] { "07 - Galaxy/DayParticleOpacity", "0.34" },
        new[] { "07 - Galaxy/DayParticleDensity", "1" },
        new[] { "07 - Galaxy/DayParticleBrightness", "5.5" },
        new[] { "11 - Astronomy/ArtisticStellarSpeed", "1" },
        new[] { "05 - Sun and Moon/LunarShafts", "true" },
        new[] { "05 - Sun and Moon/LunarShaftColor", "#B6D4FF" },
        new[] { "05 - Sun and Moon/LunarShaftIntensity", "2.2" },
        new[] { "05 - Sun and Moon/LunarShaftLength", "2.05" },
        new[] { "12 - Eclipses/EclipseCoronaColor", "#8CFFFF" },
        new[] { "12 - Eclipses/EclipseCoronaStrength", "1" },
        new[] { "12 - Eclipses/EclipseChromosphere", "0.3" },
        new[] { "12 - Eclipses/EclipseSkyFloor", "0.325" },
        new[] { "05 - Sun and Moon/SolarShaftMode", "Custom" },
        new[] { "05 - Sun and Moon/SolarShaftColor", "#EBD8A4" },
        new[] { "05 - Sun and Moon/SolarShaftIntensity", "2.55" },
        new[] { "05 - Sun and Moon/SolarShaftLength", "0.75" },
        new[] { "05 - Sun and Moon/LunarGlow", "true" },
        new[] { "05 - Sun and Moon/LunarGlowStrength", "0.68" },
        new[] { "05 - Sun and Moon/LunarGlowExtent", "3.2" },
        new[] { "05 - Sun and Moon/LunarRing", "true" },
        new[] { "05 - Sun and Moon/LunarRingStrength", "0.28" },
        new[] { "05 - Sun and Moon/LunarRingRadius", "5" },
        new[] { "05 - Sun and Moon/LunarRingWidth", "1" },
        new[] { "05 - Sun and Moon/LunarHaloColor", "#CEE0FF" },
        new[] { "05 - Sun and Moon/MoonSurfaceStyle", "Relief" },
        new[] { "05 - Sun and Moon/MoonSurfaceDetail", "1.7" },
        new[] { "12 - Eclipses/EclipseChromosphereExtent", "0.025" },
        new[] { "06 - Stars and Planets/DaytimeBrightStars", "true" },
        new[] { "06 - Stars and Planets/DaytimeBigDipper", "true" },
        new[] { "06 - Stars and Planets/DaytimePlanets", "true" },
        new[] { "06 - Stars and Planets/DaytimeStarBrightness", "1.6" },
        new[] { "06 - Stars and Planets/DaytimePlanetBrightness", "1.5" },
        new[] { "04 - Planets/MercurySaturation", "1" },
        new[] { "04 - Planets/VenusSaturation", "5" },
        new[] { "04 - Planets/MarsSaturation", "1.3" },
        new[] { "04 - Planets/JupiterSaturation", "4" },
        new[] { "04 - Planets/SaturnSaturation", "4.2" },
        new[] { "04 - Planets/MercuryBrightness", "1" },
        new[] { "04 - Planets/VenusBrightness", "0.85" },
        new[] { "04 - Planets/MarsBrightness", "0.9" },
        new[] { "04 - Planets/JupiterBrightness", "0.65" },
        new[] { "04 - Planets/SaturnBrightness", "0.75" }
    };
    /// <summary>
    /// Base64 output uses only letters, digits, '+', '/' and '=', so an encoded key or value can
    /// never contain the ';' or ':' that Snapshot uses as separators. For example "true" is the
    /// UTF-8 bytes 74 72 75 65 (hex) and encodes to "dHJ1ZQ=="; every 3 input bytes become 4 output
    /// characters, padded with '='.
    /// </summary>
    private static string Encode(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
    private static string Create()
    {
        // The AS4 marker has no separator after it; each pair adds its own leading ';', so the
        // string never ends with a stray separator, and an empty table would yield just "AS4".
        var b = new StringBuilder("AS4");
        // Each entry contributes ';' + Encode(key) + ':' + Encode(value), so a value of "true"
        // appears as ":dHJ1ZQ==" after its encoded key. Entries are appended in the order of
        // Values, so the same table always gives the same string.
        foreach (var p in Values) b.Append(';').Append(Encode(p[0])).Append(':').Append(Encode(p[1]));
        return b.ToString();
    }
    /// <summary>
    /// Static field initializers run in textual order, so Values is already filled when Create runs
    /// here. Moving this field above Values would make Create see null, and the type initializer
    /// would fail. Because the string is built only once, later changes to elements of Values do
    /// not alter Snapshot.
    /// </summary>
    internal static readonly string Snapshot = Create();
}
