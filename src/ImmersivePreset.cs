/*
 * Builds a fixed text snapshot of one settings preset from a table of key and value pairs. Create
 * walks the table in its stored order, Base64-encodes the UTF-8 bytes of each key and each value,
 * and joins them after an AS2 header. The result is computed once, during static initialization,
 * and exposed as Snapshot.
 */
using System;
using System.Text;
namespace AstralSkies{internal static class ImmersivePreset{
/// <summary>
/// Each entry is a section/key path followed by its value as text, whether boolean, number or named
/// choice; Create reads only indices 0 and 1, and the snapshot keeps this order, so reordering
/// entries changes the output string.
/// </summary>
internal static readonly string[][] Values={
new[]{"10 - Visual detail/DeepSky","true"},new[]{"10 - Visual detail/DeepSkyGain","1"},new[]{"10 - Visual detail/GalacticGlow","1.3"},new[]{"10 - Visual detail/GuideGain","0.7"},new[]{"10 - Visual detail/MeteorDensity","6"},new[]{"10 - Visual detail/MeteorGain","2"},new[]{"10 - Visual detail/MilkyWayPalette","Amethyst"},new[]{"10 - Visual detail/MoonGain","2"},new[]{"10 - Visual detail/PlanetColorStrength","1.5"},new[]{"10 - Visual detail/PlanetGain","3"},new[]{"10 - Visual detail/PlanetSize","1.1"},new[]{"10 - Visual detail/SkyGain","2.4"},new[]{"10 - Visual detail/StarSize","1"},new[]{"10 - Visual detail/TwilightLength","1.8"},
new[]{"11 - Experience/CoherentSunMoon","true"},new[]{"11 - Experience/CopperAtmosphere","true"},new[]{"11 - Experience/CopperStrength","0.35"},new[]{"11 - Experience/DayRichness","0.4"},new[]{"11 - Experience/DaySky","true"},new[]{"11 - Experience/GuideAnchorsOnly","true"},new[]{"11 - Experience/GuideHighlight","true"},new[]{"11 - Experience/GuideIdleOpacity","0.25"},new[]{"11 - Experience/GuideNames","true"},new[]{"11 - Experience/IdentifyAtReticle","true"},new[]{"11 - Experience/SummerTriangle","true"},new[]{"11 - Experience/TwilightWarmth","1"},
new[]{"12 - Discs/BloodMoonDiameter","30"},new[]{"12 - Discs/LinkMoonToSun","false"},new[]{"12 - Discs/MoonDiameter","15"},new[]{"12 - Discs/MoonSunRatio","1.1"},new[]{"12 - Discs/SunDiameter","6.2"},new[]{"12 - Discs/SunHalo","10.2"},new[]{"13 - Day sky/Brightness","0.6"},new[]{"13 - Day sky/Saturation","1"},new[]{"15 - Eclipses/Enabled","true"},new[]{"15 - Eclipses/SharedDiameter","10"},new[]{"15 - Eclipses/ShowNotice","true"},new[]{"16 - Galaxy/BackgroundStars","2"},new[]{"16 - Galaxy/Contrast","2.6"},new[]{"16 - Galaxy/ParticleStrength","2.5"},new[]{"16 - Galaxy/Particles","true"},new[]{"16 - Galaxy/Radiance","0.75"},new[]{"16 - Galaxy/Saturation","2.1"},new[]{"16 - Galaxy/Width","1.45"},
new[]{"17 - Deep North/HueDegrees","85"},new[]{"17 - Deep North/Intensity","3"},new[]{"17 - Deep North/Preset","Custom"},new[]{"17 - Deep North/Saturation","2"},new[]{"17 - Deep North/ShowAurora","true"},
new[]{"2 - Stars/Brightness","1.25"},new[]{"2 - Stars/ConstellationGuide","true"},new[]{"2 - Stars/Enabled","true"},new[]{"2 - Stars/MilkyWayStrength","0"},new[]{"2 - Stars/MoonWashout","0.8"},new[]{"2 - Stars/Scintillation","0.5"},new[]{"3 - Moon/Brightness","1"},new[]{"3 - Moon/Enabled","true"},new[]{"4 - Meteors/Enabled","true"},new[]{"4 - Meteors/PeriodicShowers","true"},new[]{"5 - Blood moon/Darkening","0.2"},new[]{"5 - Blood moon/NordicNotice","false"},new[]{"5 - Blood moon/RedStrength","1"},new[]{"5 - Blood moon/ShowBloodMoon","true"},new[]{"5 - Blood moon/ShowNotice","true"},new[]{"7 - Planets/Brightness","1"},new[]{"7 - Planets/Enabled","true"},new[]{"8 - Panorama/HideYggdrasil","true"},new[]{"8 - Panorama/ShowHighClouds","false"},new[]{"8 - Panorama/ShowHorizonClouds","true"}};
/// <summary>
/// Base64 output never contains ';' or ':', so the separators written by Create cannot appear
/// inside an encoded key or value.
/// </summary>
static string Encode(string s)=>Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
/// <summary>
/// Output has the shape AS2;key:value;key:value with one segment per entry; for example the value
/// "true" is written as dHJ1ZQ==.
/// </summary>
static string Create(){var b=new StringBuilder("AS2");foreach(string[] entry in Values)b.Append(';').Append(Encode(entry[0])).Append(':').Append(Encode(entry[1]));return b.ToString();}
/// <summary>
/// C# runs static field initializers in textual order, so this must stay below Values; placed above
/// it, Create would iterate a null array.
/// </summary>
internal static readonly string Snapshot=Create();
}}
