/*
 * Binds and owns every setting of a BepInEx sky plugin, together with migration backups, derived
 * render values and visual snapshots. Construction scans and backs up the existing file, lets
 * ConfigurationLayout migrate it, binds all entries with automatic saving off and writes the file
 * once. Methods that change several entries turn SaveOnConfigSet off, assign, restore the flag and
 * save once, so one action becomes one write. Aurora entries share a per-design memory kept in
 * step by SettingChanged handlers, which the restoringAurora flag silences during the class's own
 * writes. Favourites, built-in presets and imports all go through one validated snapshot loader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace AstralSkies {
  /// <summary>
  /// Holds the bound entries as fields. The properties below derive effective values from those
  /// entries on every read, so they reflect edits without any refresh call.
  /// </summary>
  internal sealed class Settings {
    public readonly ConfigEntry<bool> Enabled, Stars, Moon, Meteors, Blood, Notice, Planets, Gpu;
    public readonly ConfigEntry<bool> MeteorShowers, NordicNotice;
    public readonly ConfigEntry<bool> HideTree;
    public readonly ConfigEntry<bool> HideClouds;
    public readonly ConfigEntry<bool> ConstellationLines;
    /// <summary>
    /// Resolution and SkyFps stay bound, but EffectiveResolution and EffectiveHz are taken from
    /// RequestedGraphics and never read these two entries.
    /// </summary>
    public readonly ConfigEntry<int> Resolution, Seed, SkyFps;
    public readonly ConfigEntry<float> StarBrightness, MilkyWay, MoonBrightness, MoonSize;
    public readonly ConfigEntry<float> Cycle, Offset, Rate, Fade, RedStrength, BloodSize, Latitude;
    public readonly ConfigEntry<float> PlanetBrightness, NorthYaw, MoonWashout, Scintillation;
    public readonly ConfigEntry<string> Exclusions;
    // Panel appearance only.
    public readonly ConfigEntry<string> Theme;
    public readonly ConfigEntry<float> UiScale, WindowX, WindowY;
    public readonly ConfigEntry<float> SkyGain, StarSize, PlanetGain, PlanetSize, GuideGain;
    public readonly ConfigEntry<float> GalacticGlow, DeepSkyGain, MeteorDensity, MeteorGain;
    public readonly ConfigEntry<float> TwilightLength, MoonGain, MoonScale;
    public readonly ConfigEntry<bool> DeepSky;
    /// <summary>
    /// Kept so that batch setters can suspend SaveOnConfigSet and write once, and so that hashing,
    /// backups and ConfigDirectory can reach the file path.
    /// </summary>
    private readonly ConfigFile file;
    public readonly ConfigEntry<bool> GuideHighlight, SummerTriangle;
    public readonly ConfigEntry<float> GuideIdleOpacity;
    public readonly ConfigEntry<bool> Identify, GuideNames, GuideAnchorsOnly, CoherentCycle, DaySky, CopperAtmosphere, LocalBloodEnabled;
    public readonly ConfigEntry<bool> StormSea;
    public readonly ConfigEntry<string> Quality, VisualPreset, MilkyWayPalette;
    public readonly ConfigEntry<float> PlanetColorStrength, LocalBloodSize, CopperStrength, BloodDarkening, SunSize, SunHalo, DayRichness, TwilightWarmth, MoonDiameter, MoonSunRatio;
    public readonly ConfigEntry<float> DayBrightness, DaySaturation;
    public readonly ConfigEntry<bool> LinkMoonToSun;
    public readonly ConfigEntry<bool> Eclipses, EclipseNotice;
    public readonly ConfigEntry<float> EclipseScale, EclipseOrbitCycles;
    public readonly ConfigEntry<float> GalaxyWidth, GalaxyContrast, GalaxySaturation, GalaxyRadiance, GalaxyDensity;
    public readonly ConfigEntry<bool> GalaxyParticles;
    public readonly ConfigEntry<float> GalaxyParticleStrength;
    // 0.6.0: independent advanced controls and explicit layout migration. Presets remain non-destructive.
    public ConfigEntry<bool> ExpertQuality;
    /// <summary>
    /// Expert dimensions take their defaults from the quality profile active at binding time.
    /// BepInEx uses a default only when the key is absent, so a file that already holds these keys
    /// keeps its numbers.
    /// </summary>
    public ConfigEntry<int> ExpertSegments, ExpertRefresh, ExpertMoon, ExpertCube, ExpertGalaxyColumns, ExpertGalaxyRows, ConfigLayoutVersion;
    public ConfigEntry<string> GuideActivation, SunStyle;
    public ConfigEntry<float> IdentifyDwell, GuideDwell, AimTolerance, GuideHold, GuideFade, GuideAnchorSize;
    public ConfigEntry<float> StarHalo, PlanetHalo, SunDetail, SunRim;
    public ConfigEntry<bool> ObservationAngles;
    public ConfigEntry<string> PositionModel;
    public ConfigEntry<bool> AllowPosition, PositionTwilight;
    public ConfigEntry<float> PositionNorth, PositionSouth, PositionSmoothing, SunBrightness, SunGlare;
    public ConfigEntry<bool> ConfineCursor;
    public ConfigEntry<int> DetailMoon, DetailStars, DetailPlanets, DetailGalaxy, DetailDeepSky;
    // Per-planet display emphasis. The Earth slot is never bound and stays null.
    public ConfigEntry<float>[] PlanetSaturation, PlanetLight;
    public ConfigEntry<string> MoonOwner, LunarShaftColor, CoronaColor, SolarShaftMode, SolarShaftColor, LunarHaloColor, MoonStyle;
    public ConfigEntry<bool> DayStars, DayBigDipper, DayPlanets, CustomNameColor;
    public ConfigEntry<string> NameColor; // celestial identification text only, never object colours of stars/planets.
    public ConfigEntry<string> CoherentCycleVersion;
    public ConfigEntry<float> MoonDetail, ChromosphereExtent, DayStarBrightness, DayPlanetBrightness;
    public ConfigEntry<bool> DayParticles, LunarShafts, LunarGlow, LunarRing;
    public ConfigEntry<float> SolarShaftIntensity, SolarShaftLength, LunarGlowStrength, LunarGlowExtent, LunarRingStrength, LunarRingRadius, LunarRingWidth;
    public ConfigEntry<float> DayParticleOpacity, DayParticleDensity, DayParticleBrightness, StellarSpeed;
    // The eclipse corona chooses its colour and local radiance independently from the disc/glare.
    public ConfigEntry<float> LunarShaftIntensity, LunarShaftLength, CoronaStrength, Chromosphere, EclipseSkyFloor;
    public ConfigEntry<bool> ShowHighClouds, ShowHorizonClouds, ShowLowClouds, AuroraEnabled;
    public ConfigEntry<string> AuroraPreset, AuroraProfiles, AuroraColor1, AuroraColor2, AuroraColor3;
    public ConfigEntry<float> AuroraIntensity, AuroraHue, AuroraSaturation, AuroraWidth, AuroraHeight, AuroraDensity, AuroraBrightness;
    public ConfigEntry<int> AuroraColorCount;
    // Cloud migration metadata only. Canonical cloud controls are ShowHighClouds and ShowHorizonClouds.
    public ConfigEntry<int> CloudLayersVersion;
    public ConfigEntry<bool> EnvironmentDiagnostics;
    /// <summary>
    /// Every "section/key" pair found in the raw file before binding, plus the names
    /// ConfigurationLayout.AddLegacyViews adds. Presence checks decide which one-time backups to
    /// make.
    /// </summary>
    private HashSet<string> originalKeys;
    /// <summary>
    /// True while this class writes aurora entries itself. AuroraEdited and AuroraSelectionChanged
    /// then return at once, so restoring a design does not count as a user edit or cause a nested
    /// design switch.
    /// </summary>
    private bool restoringAurora;
    /// <summary>
    /// Name of the design whose memory slot receives the live aurora values on the next
    /// RememberAurora. It can briefly differ from AuroraPreset.Value, and ApplyAuroraDesign relies
    /// on that difference to save the old design before loading the new one.
    /// </summary>
    private string activeAuroraProfile;
    /// <summary>
    /// Per-design aurora memory, serialized into AuroraProfiles after every change so that the file
    /// and this dictionary stay in step.
    /// </summary>
    private Dictionary<string, AuroraMemory.Value> auroraProfiles;
    public ConfigEntry<string> HorizonMode;
    public ConfigEntry<float> HorizonFadeDegrees, HorizonMaxDip, HorizonResponseHeight, NamedStarSize;
    /// <summary>
    /// Convenience overload that wraps a plain description string and defers to the layout-aware
    /// overload below.
    /// </summary>
    static ConfigEntry<T> Bind<T>(ConfigFile c, string section, string key, T value, string description) {
      return Bind(c, section, key, value, new ConfigDescription(description));
    }
    static ConfigEntry<T> Bind<T>(ConfigFile c, string section, string key, T value, ConfigDescription description) {
      // The requested section and key go through ConfigurationLayout.Definition, so the entry may
      // be stored under a different section than the call names. The prefix checks below look at
      // that resulting section.
      ConfigDefinition definition = ConfigurationLayout.Definition(section, key);
      // Entries that end up in "18 - Server" get a "[Server Enforced]" tag on their description.
      // The acceptable values and tags are carried over unchanged.
      if (definition.Section == "18 - Server") {
        description = new ConfigDescription("[Server Enforced] " + description.Description,
            description.AcceptableValues, description.Tags);
      }
      // Every compatibility entry except ConfigLayoutVersion itself gets the "[Compatibility]"
      // tag.
      if (definition.Section == "19 - Compatibility" && key != "ConfigLayoutVersion") {
        description = new ConfigDescription("[Compatibility] " + description.Description,
            description.AcceptableValues, description.Tags);
      }
      return c.Bind(definition, value, description);
    }
    /// <summary>
    /// Builds the Sun/Moon frame for one moment. EclipseMath.Evaluate gives the calendar frame
    /// first. The V2 night cycle may then reshape it, and a preview may finally replace it. Passing
    /// supported=false skips both later stages and turns eclipses off in the evaluation.
    /// </summary>
    public EclipseMath.Frame CelestialFrame(SkyState state, double fraction, float blood, bool supported = true) {
      // For appearance kinds 1 and 2 the orbital day is pinned to 0. Otherwise it is world seconds
      // divided by day length, for example 4500 s over a 1800 s day gives day 2.5.
      double day = state.AppearanceKind == 1 || state.AppearanceKind == 2 ? 0d : state.worldSeconds / state.dayLength;
      EclipseMath.Frame calendar = EclipseMath.Evaluate(day, fraction, state.Phase, state.cycle, state.latitude,
          state.eclipseOrbitCycles, EclipseScale.Value, SunSize.Value, EffectiveMoonDiameter,
          LocalBloodSize.Value, blood, supported && !ExternalMoon && Eclipses.Value && CoherentCycle.Value && Moon.Value);
      // The night-visible path applies only under CoherentCycleVersion "V2" with the same
      // ownership and coherent-disc conditions. A nonzero appearance kind is passed through as a
      // flag.
      if (supported && !ExternalMoon && CoherentCycle.Value && Moon.Value && NightVisibleCycle)
        calendar = NightMoonCycle.Apply(calendar, fraction, state.latitude, EffectiveTwilight, blood,
            state.AppearanceKind != 0, Eclipses.Value);
      // Writing the test as !(progress >= 0) also rejects NaN, so a NaN preview progress returns
      // the calendar frame just as a negative one does. Only preview kind 1 is previewed.
      if (!supported || ExternalMoon || state.previewKind != 1 || !(state.previewProgress >= 0d)) return calendar;
      return EclipseMath.Preview(calendar, state.previewProgress);
    }
    public float EffectiveMoonDiameter { get { return (float)SolarLunar.MoonDiameter(SunSize.Value,
        MoonDiameter.Value, MoonSunRatio.Value, LinkMoonToSun.Value); } }
    /// <summary>
    /// Raid-time Moon diameter, derived by SolarLunar from the effective normal diameter, the
    /// configured blood-moon size and the blood weight passed in.
    /// </summary>
    public float MoonDiameterAt(float blood) { return (float)SolarLunar.RaidDiameter(EffectiveMoonDiameter, LocalBloodSize.Value, blood); }
    /// <summary>
    /// Sets the Moon diameter, clamped to 1–15. When the Moon is linked to the Sun, it also
    /// rewrites the ratio so the link reproduces the value. Example: 6.6 with a Sun size of 3
    /// stores ratio 2.2, while 20 is first clamped to 15.
    /// </summary>
    public void SetMoonDiameter(float value) {
      value = (float)SkyMath.Clamp(value, 1d, 15d);
      // Both entries are written with automatic saving off, and the finally block restores the
      // flag and saves once, so a failure part-way still leaves the flag as it was.
      bool old = file.SaveOnConfigSet; file.SaveOnConfigSet = false;
      try { MoonDiameter.Value = value; if (LinkMoonToSun.Value) MoonSunRatio.Value = value / SunSize.Value; }
      finally { file.SaveOnConfigSet = old; file.Save(); }
    }
    /// <summary>
    /// Increased by ApplyQuality. A reader that keeps the last value it saw can tell that a new
    /// apply was requested.
    /// </summary>
    public int QualityRevision { get; private set; }
    public bool QualityLoading { get; set; }
    /// <summary>
    /// Writes a fixed readability trio for blood-moon nights: copper atmosphere on at 0.65 strength
    /// and 0.20 darkening, saved as one write.
    /// </summary>
    public void ApplyBloodReadability() {
      bool old = file.SaveOnConfigSet; file.SaveOnConfigSet = false;
      try { CopperAtmosphere.Value = true; CopperStrength.Value = 0.65f; BloodDarkening.Value = 0.20f; }
      finally { file.SaveOnConfigSet = old; file.Save(); }
    }
    /// <summary>
    /// Only increases the revision and saves. Rebuilding from the new quality is left to whoever
    /// watches QualityRevision.
    /// </summary>
    public void ApplyQuality() {
      QualityRevision++; Save();
    }
    /// <summary>
    /// Caps the requested fallback cube size at the device's largest cubemap. Example: a 1024
    /// request on a device reporting 512 gives 512.
    /// </summary>
    public int EffectiveResolution { get { return Math.Min(RequestedGraphics.Cube, SystemInfo.maxCubemapSize); } }
    // Update target only; Unity presents at the monitor/driver refresh unless VSync is disabled.
    public int EffectiveHz { get { return RequestedGraphics.Refresh; } }
    public int EffectiveMoon { get { return RequestedGraphics.Moon; } }
    public void Save() => file.Save();
    /// <summary>
    /// Applies a named preset. "Realistic", "Observation Balanced" and "Immersive" are snapshot
    /// strings loaded through LoadVisualSnapshot, which also records the label. Every other name is
    /// written field by field below.
    /// </summary>
    public void ApplyVisualPreset(string name) {
      if (name == "Realistic") {
        // A built-in snapshot that fails validation throws instead of returning false, because no
        // user input is involved in it.
        if (!LoadVisualSnapshot(RealisticPreset.Snapshot, "Realistic")) throw new InvalidOperationException("Invalid built-in Realistic preset");
        return;
      }
      if (name == "Observation Balanced") {
        if (!LoadVisualSnapshot(ObservationBalancedPreset.Snapshot, name)) throw new InvalidOperationException("Invalid built-in Observation Balanced preset");
        return;
      }
      if (name == "Immersive") {
        if (!LoadVisualSnapshot(ImmersivePreset.Snapshot, "Immersive")) throw new InvalidOperationException("Invalid built-in Immersive preset");
        return;
      }
      file.SaveOnConfigSet = false;
      try {
        // Any other string is stored as the preset name, including unknown names. Unknown names
        // fall through to the middle values of the three-way choices below.
        VisualPreset.Value = name;
        // "Astral Panorama" sets a fixed list, including unlinked 15-diameter Moon and blood moon,
        // hidden tree, both cloud layers off and eclipses off. Its return inside the try still
        // runs the finally block, so it is saved too.
        if (name == "Astral Panorama") {
          SunSize.Value = 6.2f; LinkMoonToSun.Value = false; MoonDiameter.Value = 15f;
          LocalBloodSize.Value = 15f; SunHalo.Value = 10.2f; DayBrightness.Value = 0.6f;
          DaySaturation.Value = 1f; DayRichness.Value = 0.4f; TwilightWarmth.Value = 1f;
          CopperStrength.Value = 0.35f;
          SkyGain.Value = 2.4f; StarSize.Value = 1f; PlanetGain.Value = 3f; PlanetColorStrength.Value = 1.5f;
          PlanetSize.Value = 2f; GuideGain.Value = .7f; MoonGain.Value = 2f; MilkyWayPalette.Value = "Amethyst";
          GalacticGlow.Value = 1f; DeepSky.Value = true; DeepSkyGain.Value = 1f; TwilightLength.Value = 1.8f;
          MeteorDensity.Value = 6f; MeteorGain.Value = 2f; HideTree.Value = true;
          // SetClouds runs inside the suspended-save block, so both cloud flags are saved in the
          // single write below.
          SetClouds(false, false);
          Stars.Value = true; Planets.Value = true; ConstellationLines.Value = true; Eclipses.Value = false;
          GalaxyWidth.Value = 1f; GalaxyContrast.Value = 1f; GalaxySaturation.Value = 1f; GalaxyRadiance.Value = 0f;
          GalaxyDensity.Value = 0f; GalaxyParticles.Value = false; return;
        }
        // Each line picks Subtle, Spectacular or the middle value. Example: "Subtle" gives SkyGain
        // 1.7, "Spectacular" gives 4.2, and "Balanced" or any other name gives 3.2.
        bool subtle = name == "Subtle", spectacular = name == "Spectacular";
        SkyGain.Value = subtle ? 1.7f : spectacular ? 4.2f : 3.2f;
        StarSize.Value = subtle ? 1.15f : spectacular ? 1.9f : 1.6f;
        PlanetGain.Value = subtle ? 1.5f : spectacular ? 3.5f : 3f;
        PlanetSize.Value = subtle ? 1.5f : spectacular ? 2.7f : 2.3f;
        GalacticGlow.Value = subtle ? .2f : spectacular ? .7f : .45f;
        DeepSkyGain.Value = subtle ? .6f : spectacular ? 1.5f : 1f;
        MeteorDensity.Value = subtle ? 2 : spectacular ? 10 : 6; MeteorGain.Value = subtle ? 1 : spectacular ? 3 : 2;
        CopperStrength.Value = subtle ? .18f : spectacular ? .6f : .35f;
        SunHalo.Value = subtle ? 2 : spectacular ? 5 : 3; DayBrightness.Value = subtle ? .8f : spectacular ? 1.1f : 1f;
        DaySaturation.Value = subtle ? .85f : spectacular ? 1.6f : 1.15f; DayRichness.Value = subtle ? .25f : spectacular ? .9f : .55f;
        TwilightWarmth.Value = subtle ? .3f : spectacular ? .9f : .6f;
        // Twilight length separates only Subtle (1.4) from everything else (1.8). This branch
        // leaves disc sizes, clouds, eclipses and galaxy shape as they were.
        TwilightLength.Value = subtle ? 1.4f : 1.8f;
      } finally { file.SaveOnConfigSet = true; file.Save(); }
    }
    /// <summary>
    /// Holds the text ConfigurationLayout.Migrate returned during construction.
    /// </summary>
    public string MigrationStatus { get; private set; } = "";
    public string ActiveQuality { get; set; } = "";
    /// <summary>
    /// Multiplies TwilightLength in EffectiveTwilight. Example: 1.8 with a factor of 1.5 gives 2.7.
    /// </summary>
    public float PositionTwilightFactor { get; set; } = 1f;
    public string SolarSurfaceStatus { get; set; } = "";
    /// <summary>
    /// NaN until some caller assigns an observed altitude, so readers can tell "not yet known"
    /// apart from any real angle.
    /// </summary>
    public float ObservedMoonAltitude { get; set; } = Single.NaN;
    public string ExternalMoonStatus { get; set; } = "as_061_external_absent";
    /// <summary>
    /// Also NaN until assigned. A NaN angle never compares equal to a real one.
    /// </summary>
    public double StellarAngle { get; set; } = Double.NaN;
    /// <summary>
    /// Raw text of every "section/key" value read from the file before binding, keyed as in
    /// originalKeys. The aurora and cloud checks use these strings, not the values BepInEx parsed.
    /// </summary>
    readonly Dictionary<string, string> originalValues = new Dictionary<string, string>();
    /// <summary>
    /// Exactly two favourite slots. Index 0 is shown to users as "Favorite 1" and index 1 as
    /// "Favorite 2".
    /// </summary>
    readonly ConfigEntry<string>[] favorites = new ConfigEntry<string>[2];
    readonly ConfigEntry<string>[] favoriteNames = new ConfigEntry<string>[2];
    // Binds the migration-aware layout, preserving every legacy value.
    public Settings(ConfigFile c) {
      file = c;
      // The three Preserve steps read the file before Migrate rewrites it, so their key checks and
      // backups see the layout that was on disk.
      PreserveObservationConfig(c);
      PreserveNightCycleConfig(c);
      PreserveEnvironmentConfig(c);
      MigrationStatus = ConfigurationLayout.Migrate(c);
      // Binding hundreds of entries would otherwise allow a save per change. Saving stays off
      // until the single Save at the end of the constructor.
      c.SaveOnConfigSet = false;
      // The allowed quality names come from SolarLunar.Qualities. A stored value outside that list
      // is handled by BepInEx's acceptable-value check.
      Quality = Bind(c, "11 - Experience", "Quality", "Balanced", new ConfigDescription("Graphics quality: direct sky mesh detail, maximum update rate and Moon definition. Ultra45/60/90 are optional demanding levels, not guaranteed game FPS. Use Apply quality in F8 to rebuild resources.", new AcceptableValueList<string>(SolarLunar.Qualities)));
      VisualPreset = Bind(c, "11 - Experience", "VisualPreset", "Custom", "Last visual preset selected. Editing controls customizes it; only pressing a preset applies values.");
      Identify = Bind(c, "11 - Experience", "IdentifyAtReticle", true, "Identify a visible supported object after aiming for one second. GPU sky required. Local setting.");
      GuideNames = Bind(c, "11 - Experience", "GuideNames", true, "Identify constellation stars/lines at the reticle. Requires guides and IdentifyAtReticle. Seated observation independently labels all on-screen supported figures and planets.");
      GuideHighlight = Bind(c, "11 - Experience", "GuideHighlight", true, "Highlight a whole figure after aiming for one second. Requires guides and IdentifyAtReticle.");
      SummerTriangle = Bind(c, "11 - Experience", "SummerTriangle", false, "Optional Vega-Deneb-Altair asterism. Separate from the 14 main figures.");
      // Only Manual activation uses this saved value. EffectiveGuideIdle substitutes 0 in Aimed
      // mode and 1 during seated observation.
      GuideIdleOpacity = Float(c, "11 - Experience", "GuideIdleOpacity", .25f, 0f, 1f, "[Local, Manual mode] Fraction of guide brightness when not targeted: 0 hides the idle overlay, 1 shows it fully. Aimed mode uses 0; seated observation temporarily uses 1 without overwriting this saved value.");
      GuideAnchorsOnly = Bind(c, "11 - Experience", "GuideAnchorsOnly", false, "Show anchor highlights without connecting lines.");
      Eclipses = Bind(c, "15 - Eclipses", "Enabled", false, "Opt-in solar/lunar eclipses. Links apparent Sun/Moon size through EclipseScale; keeps previous independent sizes untouched. Requires coherent discs.");
      EclipseNotice = Bind(c, "15 - Eclipses", "ShowNotice", true, "Optional local banner when a visible eclipse starts. No chat message is sent.");
      EclipseScale = Float(c, "15 - Eclipses", "SharedDiameter", 3f, 1f, 15f, "Common apparent size. Moon varies +/-5.5 percent for total/annular eclipses; raid Moon remains independent.");
      // Requested under "6 - Server", so its final section and any server tag depend on what
      // ConfigurationLayout.Definition maps it to.
      EclipseOrbitCycles = Float(c, "6 - Server", "EclipseOrbitCycles", 6f, 2f, 24f,
          "Fictional nodal precession period in lunar cycles. Shared orbit, not a guaranteed event interval. Restart session after changing.");
      StormSea = Bind(c, "6 - Server", "BloodMoonStormSea", true,
          "Server option: use native maximum wind and storm-like waves during nocturnal raid blood moons. Affects sailing wind and water physics; install 0.5.4+ on server and all clients. Does not force rain/clouds. Admin debug wind has priority. Local visual opt-out does not disable shared weather.");
      GalaxyWidth = Float(c, "16 - Galaxy", "Width", 1f, .5f, 5f, "Galactic band width; rebuilds local geometry without stretching a texture.");
      GalaxyContrast = Float(c, "16 - Galaxy", "Contrast", 1f, .3f, 3f, "Cloud and dark-lane contrast.");
      GalaxySaturation = Float(c, "16 - Galaxy", "Saturation", 1f, 0f, 3f, "Milky Way palette saturation: 0 grayscale, 1 original, 3 enhanced; also applies to radiance and particles. GPU only.");
      GalaxyRadiance = Float(c, "16 - Galaxy", "Radiance", 0f, 0f, 3f, "Optional diffuse glow outside the structured band.");
      GalaxyDensity = Float(c, "16 - Galaxy", "BackgroundStars", 0f, 0f, 2f, "Additional artistic faint galactic stars, independent of real catalogue objects.");
      GalaxyParticles = Bind(c, "16 - Galaxy", "Particles", false, "Optional fantasy galactic sparkles; not astronomical dust simulation.");
      GalaxyParticleStrength = Float(c, "16 - Galaxy", "ParticleStrength", .35f, 0f, 5f, "Subtle world-clock galactic particle animation strength.");
      CoherentCycle = Bind(c, "11 - Experience", "CoherentSunMoon", true, "Local coherent Sun/Moon reference cycle. Equinoctial model with optional inclined eclipse orbit. Falls back to native discs if unsupported.");
      DaySky = Bind(c, "11 - Experience", "DaySky", true, "Enhance native daytime atmosphere without changing biome weather presets.");
      CopperAtmosphere = Bind(c, "11 - Experience", "CopperAtmosphere", true, "Local copper sky, fog and ambient-light tint during synchronized blood moon.");
      LocalBloodEnabled = Bind(c, "5 - Blood moon", "ShowBloodMoon", true,
          "Local visual opt-out: disables raid Moon, copper tint, raid darkening and raid banner for this player only. " +
          "Does not change server raids or other players.");
      BloodDarkening = Float(c, "5 - Blood moon", "Darkening", .20f, 0f, 1f, "Local nighttime raid darkening: 0 keeps normal lighting; 1 strongest with readability floors. New profiles default to 20 percent; existing values retained. Separate from luminance-preserving copper tint.");
      LocalBloodSize = Float(c, "12 - Discs", "BloodMoonDiameter", 15f, 1f, 40f, "Blood Moon diameter on the same reference scale as Sun/Moon, not multiplied by normal Moon. Local appearance only.");
      CopperStrength = Float(c, "11 - Experience", "CopperStrength", .35f, 0f, 1f, "Copper atmosphere strength; render-time only, restored after each camera.");
      SunSize = Float(c, "12 - Discs", "SunDiameter", 3f, 1f, 15f, "Solar apparent diameter. New shared scale: 1 is the reference disc, default 3.");
      MoonDiameter = Float(c, "12 - Discs", "MoonDiameter", 3.3f, 1f, 15f, "Independent lunar diameter on the solar reference scale; used when unlinked.");
      LinkMoonToSun = Bind(c, "12 - Discs", "LinkMoonToSun", true,
          "Keep the Moon proportional when changing Sun size. Editing the Moon slider adjusts the ratio.");
      // The lower bound 0.06666667 is 1/15, the smallest ratio that pairs the largest Sun (15)
      // with the smallest Moon (1).
      MoonSunRatio = Float(c, "12 - Discs", "MoonSunRatio", 1.1f, 0.06666667f, 15f,
          "Linked Moon/Sun diameter ratio. Result is limited to the 1-15 lunar range.");
      SunHalo = Float(c, "12 - Discs", "SunHalo", 2f, 2f, 15f, "Soft solar halo strength and extent in coherent mode. Alpha remains bounded.");
      DayBrightness = Float(c, "13 - Day sky", "Brightness", 1f, 0.1f, 3f, "Native daytime sky exposure multiplier; 0.1 dark, 1 neutral, 3 bright. Requires supported sky shader.");
      DaySaturation = Float(c, "13 - Day sky", "Saturation", 1f, 0f, 3f, "Native daytime sky tint saturation; 0 grey tint, 1 neutral, 3 vivid. Not a whole-screen colour filter.");
      DayRichness = Float(c, "11 - Experience", "DayRichness", .55f, 0f, 1f, "Subtle native daytime atmosphere enhancement.");
      TwilightWarmth = Float(c, "11 - Experience", "TwilightWarmth", .6f, 0f, 3f, "Warm dawn/dusk sky tint.");
      SkyGain = Float(c, "10 - Visual detail", "SkyGain", 3.2f, .5f, 8f, "Extra celestial-field exposure, applied on top of the existing star brightness.");
      StarSize = Float(c, "10 - Visual detail", "StarSize", 1.6f, .1f, 3f, "Star core size; decorative halo is independent. GPU geometry updates live; CPU fallback needs restart.");
      PlanetGain = Float(c, "10 - Visual detail", "PlanetGain", 3f, 0f, 6f, "Additional planet brightness; zero hides their light. Planets have steady, distinct halos.");
      PlanetSize = Float(c, "10 - Visual detail", "PlanetSize", 2.3f, .1f, 4f, "Planet core size; halo strength is independent. Artistic enhancement, not telescope-resolved discs.");
      GuideGain = Float(c, "10 - Visual detail", "GuideGain", 1f, .2f, 3f, "Brightness of thicker constellation lines and anchor stars.");
      MilkyWayPalette = Bind(c, "10 - Visual detail", "MilkyWayPalette", "Boreal Blue", new ConfigDescription("Artistic diffuse-band palette; catalogue star colours remain unchanged.", new AcceptableValueList<string>("Neutral", "Boreal Blue", "Copper", "Amethyst", "Emerald")));
      PlanetColorStrength = Float(c, "10 - Visual detail", "PlanetColorStrength", 1f, 0f, 2f, "Planet tint emphasis: 0 white, 1 natural-inspired colours, 2 stronger artistic contrast.");
      GalacticGlow = Float(c, "10 - Visual detail", "GalacticGlow", .45f, 0f, 3f, "Procedural Milky Way clouds and dark lane; GPU live control, CPU restart. Set zero to hide.");
      DeepSky = Bind(c, "10 - Visual detail", "DeepSky", true, "Approximate Andromeda glow and Pleiades reflection haze, GPU only. Artistic reconstruction at catalogue directions.");
      DeepSkyGain = Float(c, "10 - Visual detail", "DeepSkyGain", 1f, .2f, 5f, "Diffuse deep-sky object exposure.");
      MeteorDensity = Float(c, "10 - Visual detail", "MeteorDensity", 6f, 1f, 12f, "Local cosmetic rate multiplier; same settings and world clock give the same schedule. Server base rate zero still disables all meteors.");
      MeteorGain = Float(c, "10 - Visual detail", "MeteorGain", 2f, .5f, 4f, "Meteor head/trail brightness.");
      TwilightLength = Float(c, "10 - Visual detail", "TwilightLength", 1.8f, 1f, 2.5f, "Twilight fade duration multiplier. 1.8 keeps stars longer at dawn; noon black except opt-in near-total solar eclipses.");
      MoonGain = Float(c, "10 - Visual detail", "MoonGain", 1.2f, 0f, 10f, "Additional lunar brightness, 0 to 10. Zero removes emitted light, not the foreground lunar silhouette. Retains existing Brightness multiplier.");
      MoonScale = Float(c, "10 - Visual detail", "MoonScale", 1.12f, 1f, 1.6f, "Slightly larger normal Moon; blood Moon remains relative to the normal disc.");
      Theme = Bind(c, "9 - Interface", "Theme", "Boreal Night", new ConfigDescription("F8 panel palette. All interactive states use the selected theme.", new AcceptableValueList<string>("Boreal Night", "Nordic Bronze", "Blood Moon")));
      UiScale = Float(c, "9 - Interface", "Scale", 1f, .5f, 1.6f, "F8 panel scale, in addition to automatic screen scaling.");
      WindowX = Float(c, "9 - Interface", "WindowX", .5f, 0f, 1f, "Horizontal window position within the available screen space. 0=left, 1=right.");
      WindowY = Float(c, "9 - Interface", "WindowY", .5f, 0f, 1f, "Vertical window position within the available screen space. 0=top, 1=bottom.");
      Enabled = Bind(c, "1 - Client", "Enabled", true, "Activer le rendu local / Enable local sky rendering. Does not disable the server broadcaster.");
      ConstellationLines = Bind(c, "2 - Stars", "ConstellationGuide", false, "Optional 14 constellation/asterism figures and a separate Summer Triangle. Off by default; toggle in the F8 panel.");
      HideTree = Bind(c, "8 - Panorama", "HideYggdrasil", false, "Masquer localement Yggdrasil dans le ciel / Hide the sky tree locally. Default: vanilla tree visible.");
      // Still bound because InitializeEnvironment reads its value to seed the two Show cloud
      // entries when the file has no cloud schema number yet.
      HideClouds = Bind(c, "8 - Panorama", "HideClouds", false,
          "Retired 0.5.7 migration input only. Use ShowHighClouds and ShowHorizonClouds. Changing this old key after migration has no rendering effect.");
      Gpu = Bind(c, "2 - Stars", "GpuRendering", true, "GPU animated sky. Disable to use the static CPU catalogue fallback; fallback has no planets or astronomical rotation. Restart required.");
      SkyFps = Bind(c, "2 - Stars", "SkyUpdateHz", 15,
          new ConfigDescription(
              "Retired input, retained for compatibility. Use Quality or Expert UpdateTargetHz in 02 - Performance; this old value no longer controls rendering.",
              new AcceptableValueRange<int>(5, 30)));
      NorthYaw = Float(c, "2 - Stars", "NorthCalibrationDegrees", 0f, -180f, 180f, "Yaw calibration of native sky sampling. Default +Z north; validate against the map before navigating.");
      MoonWashout = Float(c, "2 - Stars", "MoonWashout", .8f, 0f, 1f, "Attenuate faint stars on moonlit nights. Visual approximation.");
      Scintillation = Float(c, "2 - Stars", "Scintillation", .5f, 0f, 1f, "Gentle scintillation in eight star groups. Planets remain steady.");
      Planets = Bind(c, "7 - Planets", "Enabled", true, "Mercury, Venus, Mars, Jupiter, Saturn. JPL approximate orbits; day zero = J2000, one world day = one ephemeris day. GPU mode only.");
      PlanetBrightness = Float(c, "7 - Planets", "Brightness", 1f, 0f, 3f, "Planet exposure multiplier; phase and distance affect brightness.");
      MeteorShowers = Bind(c, "4 - Meteors", "PeriodicShowers", true, "Fictional regular meteor shower: 40 seconds in each 120-second world-clock cycle during the night. GPU mode only.");
      NordicNotice = Bind(c, "5 - Blood moon", "NordicNotice", false, "Optional Hati-themed raid notice. Cosmetic wording only.");
      Stars = Bind(c, "2 - Stars", "Enabled", true, "Catalogue reel BSC5P, constellations sans traits / Real BSC5P star catalogue; constellations without connecting lines.");
      Resolution = Bind(c, "2 - Stars", "CubemapResolution", 1024,
          new ConfigDescription(
              "Retired input, retained for compatibility. Use Expert FallbackCubeDefinition for static fallback only; the direct sky is geometric.",
              new AcceptableValueList<int>(256, 512, 1024)));
      StarBrightness = Float(c, "2 - Stars", "Brightness", 1.25f, .1f, 5f, "Multiplicateur d'exposition des etoiles / Star exposure multiplier.");
      MilkyWay = Float(c, "2 - Stars", "MilkyWayStrength", 0f, 0f, 1f, "Legacy galactic strength; combined with new GalacticGlow using the larger value. GPU live; CPU restart. Set both to zero to hide.");
      Moon = Bind(c, "3 - Moon", "Enabled", true, "Phases de lune / Moon phases.");
      MoonBrightness = Float(c, "3 - Moon", "Brightness", 1f, 0f, 10f, "Lunar disc brightness, 0 to 10; retained separately from the additional MoonGain multiplier.");
      MoonSize = Float(c, "3 - Moon", "SizeMultiplier", 1f, .5f, 2f, "Taille relative a la lune native / Relative to native moon size.");
      Meteors = Bind(c, "4 - Meteors", "Enabled", true, "Etoiles filantes cosmétiques / Cosmetic shooting stars.");
      Notice = Bind(c, "5 - Blood moon", "ShowNotice", true, "Banniere FR/EN au debut du raid nocturne / FR/EN banner on nocturnal raid start.");
      RedStrength = Float(c, "5 - Blood moon", "RedStrength", 1f, 0f, 1f, "Intensite de la couleur rouge / Red tint strength.");
      BloodSize = Float(c, "6 - Server", "BloodMoonSizeMultiplier", 3f, 1f, 5f, "Diametre de la lune de sang / Blood moon apparent diameter multiplier. Default 3x, intentionally fantastical.");
      Latitude = Float(c, "6 - Server", "SkyLatitude", 60f, -90f, 90f, "Latitude du ciel terrestre de reference / Reference Earth sky latitude, degrees. Restart clients after changing.");
      Blood = Bind(c, "6 - Server", "BloodMoonEnabled", true, "Autorite serveur / Server authoritative. Night AND an active random raid => full red moon worldwide.");
      Cycle = Float(c, "6 - Server", "LunarCycleDays", 29.53f, 4f, 120f, "Duree du cycle en jours de jeu / Cycle in world days, sent to clients.");
      Offset = Float(c, "6 - Server", "PhaseOffsetDays", 14.765f, -120f, 120f, "Decalage lunaire en jours / Phase offset in days. Default starts near full moon.");
      Rate = Float(c, "6 - Server", "MeteorsPerMinute", 1f, 0f, 12f, "Frequence par minute de temps du monde (pas par joueur) / Rate per world-time minute.");
      Fade = Float(c, "6 - Server", "TransitionSeconds", 4f, .5f, 20f, "Fondu local en secondes / Local transition seconds, server-defined.");
      Seed = Bind(c, "6 - Server", "SkySeed", 73129, "Graine des meteores / Shared meteor seed. Does not randomize real star positions. Applied at connection; restart clients after changing.");
      // Must follow the HideClouds binding, since the cloud migration reads that value. It also
      // attaches the aurora handlers once all aurora entries are normalized.
      InitializeEnvironment(c);
      InitializeFavorites(c);
      Exclusions = Bind(c, "6 - Server", "ExcludedEventNames", "fimbulwinter,fimbulvinter", "Evenements a exclure, noms internes separes par virgules / Excluded event names, comma separated. Boss forced events are not random raids.");
      // Initialize060 reads Quality.Value for its expert defaults, so it has to come after Quality
      // is bound.
      Initialize060(c);
      Initialize061(c);
      InitializeHorizon(c);
      InitializeObservation(c);
      // TrackConfiguration is attached last, so corrections made during construction do not raise
      // ConfigurationRevision.
      c.SaveOnConfigSet = true; c.Save(); TrackConfiguration(c);
    }
    /// <summary>
    /// Every float entry gets an inclusive AcceptableValueRange from lo to hi, and goes through the
    /// layout-aware Bind like all other entries.
    /// </summary>
    static ConfigEntry<float> Float(ConfigFile c, string s, string k, float v, float lo, float hi, string d) { return Bind(c, s, k, v, new ConfigDescription(d, new AcceptableValueRange<float>(lo, hi))); }
    /// <summary>
    /// Folder of the bound .cfg file, taken from ConfigFilePath.
    /// </summary>
    public string ConfigDirectory { get { return Path.GetDirectoryName(file.ConfigFilePath); } }
    public long ConfigurationRevision { get; private set; }
    /// <summary>
    /// Counts every SettingChanged raised by the file after construction, including changes made
    /// inside batch writes. Comparing two readings tells whether anything changed between them.
    /// </summary>
    void TrackConfiguration(ConfigFile c) {
      c.SettingChanged += delegate { ConfigurationRevision++; };
    }
    // Hashes the configuration file as currently saved.
    public string ConfigurationHash() {
      // Hashes the bytes on disk, not the values in memory, so unsaved edits do not affect the
      // result. BitConverter produces "AB-CD-…". Removing the dashes and lowercasing gives 64 hex
      // characters.
      using (FileStream stream = File.OpenRead(file.ConfigFilePath))
      using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
    public bool PositionAvailable { get; set; }
    /// <summary>
    /// Base twilight multiplier scaled by the position factor supplied from outside.
    /// </summary>
    public float EffectiveTwilight { get { return TwilightLength.Value * PositionTwilightFactor; } }
    public bool NativeSeated { get; set; }
    /// <summary>
    /// Guides need ConstellationLines. In Seated mode they also need NativeSeated. Example: lines
    /// on, Seated mode and the player standing gives false, while Manual or Aimed mode gives true
    /// whatever the posture.
    /// </summary>
    public bool GuideEnabled { get { return ConstellationLines.Value && (GuideActivation.Value != "Seated" || NativeSeated); } }
    /// <summary>
    /// True only when guides are on, the mode is Seated and the player is seated. It drives the
    /// temporary overrides below.
    /// </summary>
    public bool SeatedObservation { get { return GuideEnabled && GuideActivation.Value == "Seated" && NativeSeated; } }
    /// <summary>
    /// Seated observation always draws connecting lines. Otherwise GuideAnchorsOnly hides them.
    /// </summary>
    public bool GuideConnections { get { return SeatedObservation || !GuideAnchorsOnly.Value; } }
    // Temporary observation override only; the user's saved idle setting remains untouched.
    public float EffectiveGuideIdle { get { return SeatedObservation ? 1f : GuideActivation.Value == "Aimed" ? 0f : GuideIdleOpacity.Value; } }
    /// <summary>
    /// Highlighting is off during seated observation. Otherwise it follows GuideHighlight, and
    /// Aimed mode forces it on.
    /// </summary>
    public bool EffectiveGuideHighlight { get { return !SeatedObservation && (GuideHighlight.Value || GuideActivation.Value == "Aimed"); } }
    /// <summary>
    /// Changes only in ActivateQuality, so edits to Quality or expert entries do not reach it until
    /// the next activation.
    /// </summary>
    internal GraphicsSelection AppliedGraphics { get; private set; }
    /// <summary>
    /// Built fresh on each read, in three steps: the named quality profile, then expert overrides
    /// when ExpertQuality is on, then per-part detail overrides. The null checks let the getter run
    /// even before Initialize060 has bound those entries.
    /// </summary>
    internal GraphicsSelection RequestedGraphics {
      get {
        GraphicsSelection selection = GraphicsSelection.Profile(Quality.Value);
        if (ExpertQuality != null && ExpertQuality.Value) {
          selection.Expert = true; selection.Segments = ExpertSegments.Value; selection.Refresh = ExpertRefresh.Value;
          selection.Moon = ExpertMoon.Value; selection.Cube = ExpertCube.Value;
          selection.Columns = ExpertGalaxyColumns.Value; selection.Rows = ExpertGalaxyRows.Value;
        }
        // A detail value of 0 means "follow the profile". Example: StarDetail 0 with profile
        // segments 16 gives 16 star segments, while StarDetail 32 gives 32.
        selection.StarSegments = DetailStars != null && DetailStars.Value > 0 ? DetailStars.Value : selection.Segments;
        selection.PlanetSegments = DetailPlanets != null && DetailPlanets.Value > 0 ? DetailPlanets.Value : selection.Segments;
        // Deep-sky divisions do not come from the profile. Without a nonzero override they are
        // always 48.
        selection.DeepSegments = DetailDeepSky != null && DetailDeepSky.Value > 0 ? DetailDeepSky.Value : 48;
        if (DetailMoon != null && DetailMoon.Value > 0) selection.Moon = DetailMoon.Value;
        if (DetailGalaxy != null && DetailGalaxy.Value > 0) {
          // Detail levels map to fixed mesh sizes: 1 gives 320×24, 2 gives 640×48, and 3 (or any
          // other positive value) gives 960×64. These override both the profile and the expert
          // columns and rows.
          selection.Columns = DetailGalaxy.Value == 1 ? 320 : DetailGalaxy.Value == 2 ? 640 : 960;
          selection.Rows = DetailGalaxy.Value == 1 ? 24 : DetailGalaxy.Value == 2 ? 48 : 64;
        }
        return selection;
      }
    }
    void Initialize060(ConfigFile c) {
      // Local helper for the detail entries. All of them default to 0, which defers to the profile
      // or expert values, and they accept only the listed values.
      ConfigEntry<int> Detail(string key, int[] allowed, string description) {
        return Bind(c, "02 - Performance", key, 0,
            new ConfigDescription("[Reload sky] 0 follows the existing profile/expert settings. " + description,
            new AcceptableValueList<int>(allowed)));
      }
      // Profile dimensions of the current quality, used only as defaults for the expert keys bound
      // just below.
      GraphicsSelection defaults = GraphicsSelection.Profile(Quality.Value);
      ExpertQuality = Bind(c, "02 - Performance", "ExpertControls", false,
          "Use the independent controls below instead of preset dimensions/rate. Apply quality in F8 to activate. Off preserves all existing quality profiles.");
      ExpertSegments = Bind(c, "02 - Performance", "StarHaloSegments", defaults.Segments,
          new ConfigDescription("[Reload sky] Segments per stellar halo; more geometry costs CPU and GPU.", new AcceptableValueRange<int>(8, 48)));
      ExpertRefresh = Bind(c, "02 - Performance", "UpdateTargetHz", defaults.Refresh,
          new ConfigDescription("[Reload sky] Maximum CPU sky update cadence, not a game FPS target.",
          new AcceptableValueRange<int>(5, 120)));
      ExpertMoon = Bind(c, "02 - Performance", "MoonDefinition", defaults.Moon,
          new ConfigDescription("[Reload sky] Lunar texture pixels per side.",
          new AcceptableValueList<int>(512, 1024, 2048)));
      ExpertCube = Bind(c, "02 - Performance", "FallbackCubeDefinition", defaults.Cube,
          new ConfigDescription("[Reload sky] Static fallback star-cube definition only; direct sky uses geometry.",
          new AcceptableValueList<int>(256, 512, 1024)));
      ExpertGalaxyColumns = Bind(c, "02 - Performance", "GalaxyColumns", defaults.Columns, new ConfigDescription("[Reload sky] Galactic mesh longitude divisions.", new AcceptableValueList<int>(160, 320, 480, 640, 960)));
      ExpertGalaxyRows = Bind(c, "02 - Performance", "GalaxyRows", defaults.Rows, new ConfigDescription("[Reload sky] Galactic mesh latitude divisions.", new AcceptableValueList<int>(16, 24, 32, 48, 64)));
      ConfigLayoutVersion = Bind(c, "19 - Compatibility", "ConfigLayoutVersion", 1,
          "Functional layout schema; legacy CFG and visual snapshot keys remain readable.");
      // These three strings drive GuideEnabled, SeatedObservation, EffectiveGuideIdle and
      // EffectiveGuideHighlight. Any other value behaves like Manual in those properties.
      GuideActivation = Bind(c, "09 - Observation", "Activation", "Manual", new ConfigDescription("[Local, live] Manual uses the guide toggle; Aimed reveals the target figure; Seated uses native IsSitting(). Posture never changes saved choices.", new AcceptableValueList<string>("Manual", "Aimed", "Seated")));
      IdentifyDwell = Float(c, "09 - Observation", "IdentificationSeconds", 1f, .1f, 5f, "[Local, live] Continuous aiming delay before an object caption.");
      GuideDwell = Float(c, "09 - Observation", "HighlightSeconds", 1f, .1f, 5f, "[Local, live] Continuous aiming delay before a figure highlight; independent of individual star names.");
      AimTolerance = Float(c, "09 - Observation", "AimTolerance", 1f, .5f, 4f, "[Local, live] Reticle hit tolerance multiplier, independent of drawn core/halo sizes and scaled to viewport height/FOV.");
      GuideHold = Float(c, "09 - Observation", "ReleaseHoldSeconds", 0f, 0f, 4f, "[Local, live] Keep the previous figure/caption briefly after losing its target. Zero preserves the earlier immediate release.");
      GuideFade = Float(c, "09 - Observation", "FadeSeconds", .35f, .05f, 2f, "[Local, live] Guide appearance and release fade duration.");
      ObservationAngles = Bind(c, "09 - Observation", "ShowAngles", true, "[Local, live] Show altitude and azimuth with the identified object.");
      GuideAnchorSize = Float(c, "09 - Observation", "AnchorSize", 1f, .1f, 3f, "[Local] Guide marker size independent of catalogue cores. Geometry rebuilds after an adjustment delay.");
      StarHalo = Float(c, "03 - Stars", "HaloSize", 1f, .35f, 3f, "[Local] Decorative halo extent only; catalogue star core and measured directions are retained. Geometry rebuilds after an adjustment delay.");
      PlanetHalo = Float(c, "04 - Planets", "HaloStrength", 1f, 0f, 2f, "[Local, live] Decorative planet halo brightness; does not move or resize the planet core.");
      SunStyle = Bind(c, "05 - Sun and Moon", "SurfaceStyle", "Current", new ConfigDescription("[Local, live] Current analytic disc; Astrophotography uses HMI continuum; NASA uses AIA 171 false-colour EUV. Decorative imagery, not a live feed.", new AcceptableValueList<string>("Current", "Astrophotography", "NASA")));
      SunDetail = Float(c, "05 - Sun and Moon", "SurfaceDetail", .25f, 0f, 1f, "[Local] Blend of photographic surface detail; zero keeps the current surface. Texture updates after an adjustment delay.");
      SunRim = Float(c, "05 - Sun and Moon", "WarmRim", 0f, 0f, 1f, "[Local, live] Optional subtle warm edge on photographic styles, suppressed with eclipse glare and horizon fade.");
      // Only "Fixed" and "Valheim" are accepted. The server-side permission is the separate
      // AllowPosition entry bound below.
      PositionModel = Bind(c, "11 - Astronomy", "PositionModel", "Fixed", new ConfigDescription("[Local, live] Fixed keeps the server reference. Valheim makes the Deep North Sun lower and the Ashlands Sun higher, as an artistic map model. Server may disable this option; time/phases/weather are unchanged.", new AcceptableValueList<string>("Fixed", "Valheim")));
      PositionNorth = Float(c, "11 - Astronomy", "NorthLatitude", 82f, 60f, 89f, "[Local, live] Artistic effective latitude at north edge (+Z). Higher values give a lower noon Sun.");
      PositionSouth = Float(c, "11 - Astronomy", "SouthLatitude", 8f, -20f, 30f, "[Local, live] Artistic effective latitude at south edge (-Z). Near zero gives a high noon Sun, not a terrestrial south pole.");
      PositionSmoothing = Float(c, "11 - Astronomy", "TransitionSeconds", 4f, .5f, 20f, "[Local, live] Exponential visual smoothing after movement, native teleport or changing model. Does not move the player.");
      PositionTwilight = Bind(c, "11 - Astronomy", "PositionTwilight", false,
          "[Local, live] Optional longer local stellar twilight in the north, smoothed; does not change simulated day length or weather.");
      AllowPosition = Bind(c, "18 - Server", "AllowClientPositionAstronomy", true, "[Live after server synchronization] Allow clients to choose the artistic positional sky. Fixed server SkyLatitude, shared clock/phases/events remain authoritative. Older servers omit this optional policy and allow local visual choice.");
      SunBrightness = Float(c, "05 - Sun and Moon", "SunBrightness", 1f, 0f, 2f, "[Local, live] Solar disc radiance. Lower it to reduce white clipping/bloom and reveal surface detail. Does not change world lighting or eclipse geometry. 1 preserves previous appearance.");
      SunGlare = Float(c, "05 - Sun and Moon", "SunGlare", 1f, 0f, 1f, "[Local, live] Solar halo and decorative rim brightness, independent of halo extent and disc radiance. 1 preserves previous appearance; 0 hides decorative glare.");
      ConfineCursor = Bind(c, "15 - Interface", "ConfineCursor", true, "Keep the F8 cursor within the game window while focused. Alt-Tab remains available; losing focus cancels drags/drafts and leaves the panel open.");
      DetailMoon = Detail("MoonDetail", new[] { 0, 512, 1024, 2048 }, "Moon texture pixels per side."); DetailStars = Detail("StarDetail", new[] { 0, 8, 12, 16, 24, 32, 48 }, "Segments per catalogue light halo, not a texture resolution or new catalogue stars.");
      DetailPlanets = Detail("PlanetDetail", new[] { 0, 8, 12, 16, 24, 32, 48 }, "Segments per planetary light halo. Planets remain unresolved lights, without a photographic surface map."); DetailGalaxy = Detail("GalaxyDetail", new[] { 0, 1, 2, 3 }, "Structured Milky Way mesh: 1=320x24, 2=640x48, 3=960x64. Procedural geometry, not a photograph.");
      DetailDeepSky = Detail("DeepSkyDetail", new[] { 0, 24, 48, 96, 192 }, "Angular divisions of Andromeda/Pleiades diffuse profiles. More geometry improves smoothness, not photographic detail.");
      // Six slots indexed by body, from Mercury to Saturn. Slot 2 is skipped in the loop, so
      // PlanetTintEmphasis and PlanetLightMultiplier fall back to 1 for it.
      PlanetSaturation = new ConfigEntry<float>[6]; PlanetLight = new ConfigEntry<float>[6];
      string[] names = new[] { "Mercury", "Venus", "Earth", "Mars", "Jupiter", "Saturn" };
      // Each planet gets two entries, named after the planet with a "Saturation" or "Brightness"
      // suffix, in the planets section.
      for (int i=0;i<6;i++) if (i != 2) { PlanetSaturation[i] = Float(c, "04 - Planets", names[i] + "Saturation", 1f, 0f, 6f, "[Local, live] Individual display tint emphasis, multiplied by existing PlanetColorStrength. 1 preserves the previous colour. Artistic contrast, not spectral photometry."); PlanetLight[i] = Float(c, "04 - Planets", names[i] + "Brightness", 1f, 0f, 2f, "[Local, live] Individual light multiplier. Lower to avoid HDR/bloom washing colour to white; 1 preserves previous exposure."); }
    }
    /// <summary>
    /// Global colour strength times the planet's own saturation. Example: strength 1.5 and a
    /// saturation of 2 gives 3, and an unbound slot gives 1.5. Indices outside 0–5 throw.
    /// </summary>
    public float PlanetTintEmphasis(int body) { return PlanetColorStrength.Value*(PlanetSaturation[body]==null?1f:PlanetSaturation[body].Value); }
    public float PlanetLightMultiplier(int body) { return PlanetLight[body]==null?1f:PlanetLight[body].Value; }
    /// <summary>
    /// Freezes the current request as the applied graphics and records which quality name was
    /// active.
    /// </summary>
    public void ActivateQuality() { ActiveQuality = Quality.Value; AppliedGraphics = RequestedGraphics; }
    /// <summary>
    /// Choosing a named quality also turns expert controls off, so the profile dimensions take
    /// effect again. Both entries are saved as one write.
    /// </summary>
    public void SelectQuality(string name) {
      bool old = file.SaveOnConfigSet; file.SaveOnConfigSet = false;
      try { Quality.Value = name; ExpertQuality.Value = false; }
      finally { file.SaveOnConfigSet = old; file.Save(); }
    }
    /// <summary>
    /// The V2 night-visible path needs the version entry bound and set exactly to "V2". Before
    /// Initialize061 binds it, this property is false.
    /// </summary>
    public bool NightVisibleCycle { get { return CoherentCycleVersion != null && CoherentCycleVersion.Value == "V2"; } }
    /// <summary>
    /// External ownership is read the same guarded way. Any value other than "External" keeps
    /// AstralSkies in charge.
    /// </summary>
    public bool ExternalMoon { get { return MoonOwner != null && MoonOwner.Value == "External"; } }
    public bool ExternalMoonDetected { get; set; }
    public bool LunarShaftAvailable { get; set; }
    public bool DayParticlesSupported { get; set; }
    void Initialize061(ConfigFile c) {
      // New files default to V1. BepInEx keeps any stored value, so an existing V2 choice
      // survives.
      CoherentCycleVersion = Bind(c, "05 - Sun and Moon", "CoherentCycleVersion", "V1", new ConfigDescription("[Local, live] V1 retains the phase-dependent reference orbit. V2 is an artistic night-visible Moon path from dusk through dawn, with restrained earthshine for the unlit body. Keeps the calendar phase, Sun, world clock and weather. Actual eclipses, forced events and raids take priority; terrain/clouds and saved brightness still apply. Requires CoherentSunMoon and AstralSkies ownership. Existing profiles keep V1.", new AcceptableValueList<string>("V1", "V2")));
      MoonOwner = Bind(c, "05 - Sun and Moon", "MoonOwner", "AstralSkies", new ConfigDescription("[Local, live] AstralSkies owns its celestial cycle. External delegates Sun/Moon discs, lunar lighting and eclipses to the native/external owner; retains stars, day palette, clouds and auroras. Positional paths, AS lunar visuals/labels/previews are suspended without changing saved preferences. MoonPhases is optional.", new AcceptableValueList<string>("AstralSkies", "External")));
      DayParticles = Bind(c, "07 - Galaxy", "DaytimeParticles", false,
          "[Local, live, GPU] Keep only optional galactic sparkles in daylight. Requires Particles and the direct star field. Does not enable the BSC catalogue, planets or guides in daylight.");
      DayParticleOpacity = Float(c, "07 - Galaxy", "DayParticleOpacity", .18f, 0f, 1f, "[Local, live] Daylight particle visibility. Night settings stay independent; dawn/dusk interpolate smoothly.");
      DayParticleDensity = Float(c, "07 - Galaxy", "DayParticleDensity", .35f, 0f, 1f, "[Local, live] Daylight fraction of the existing quality-dependent sparkles. Stable particle identities, no per-frame random selection.");
      DayParticleBrightness = Float(c, "07 - Galaxy", "DayParticleBrightness", 1.5f, 0f, 8f, "[Local, live] Daylight sparkle radiance only; does not change bloom or catalogue exposure.");
      StellarSpeed = Float(c, "11 - Astronomy", "ArtisticStellarSpeed", 1f, 0f, 4f, "[Local, live, direct GPU] Artistic speed of stars, galaxy and guides, with matching identification. 1 restores astronomical reference; 0 freezes the stellar frame. Planet lights share the artistic frame and matching identification; their orbital dates, Sun/Moon, world clock, phases and events are unchanged.");
      LunarShafts = Bind(c, "05 - Sun and Moon", "LunarShafts", false,
          "[Local, live] Opt-in isolated native moon beams. Off retains the existing night-ray guard. Requires a supported coherent Moon or MoonPhases 1.0.1 adapter, native sun shafts and depth textures. No global bloom change.");
      // The colour strings here are stored as entered. LoadVisualSnapshot checks the four shaft,
      // corona and halo colours with VisualColor.Valid before accepting them from a snapshot.
      LunarShaftColor = Bind(c, "05 - Sun and Moon", "LunarShaftColor", "#B8DCFF", "[Local, live] Moon-beam tint, #RRGGBB (cool white, blue or cyan). Not the lunar disc, halo or ambient colour.");
      LunarShaftIntensity = Float(c, "05 - Sun and Moon", "LunarShaftIntensity", 1f, 0f, 15f, "[Local, live] Isolated Moon-beam intensity, up to 15; zero retained for compatibility. Multiplied by illumination, horizon visibility and eclipse/raid suppression. Does not increase disc/glow brightness.");
      LunarShaftLength = Float(c, "05 - Sun and Moon", "LunarShaftLength", 1f, .25f, 10f, "[Local, live] Native radial-blur extent multiplier, up to 10, not a physical length. Source mask remains restricted to the Moon.");
      CoronaColor = Bind(c, "12 - Eclipses", "EclipseCoronaColor", "#FFF4E6", "[Local, live] Eclipse corona colour, #RRGGBB. Neutral warm white by default; independent of the ordinary decorative rim.");
      CoronaStrength = Float(c, "12 - Eclipses", "EclipseCoronaStrength", .35f, 0f, 3f, "[Local, live] Corona radiance 0-300%, near totality only, behind the lunar silhouette. Independent of ordinary solar glare.");
      Chromosphere = Float(c, "12 - Eclipses", "EclipseChromosphere", 0f, 0f, 1f, "[Local, live] Optional thin reddish solar limb near totality. Actual lunar geometry can obscure it completely; never drawn over the occulting disc.");
      EclipseSkyFloor = Float(c, "12 - Eclipses", "EclipseSkyFloor", .12f, .035f, .5f, "[Local, live] Minimum eclipse sky/ambient light relative to the current environment, reached at totality. No change outside a solar eclipse. Directional light retains a separate low floor.");
      SolarShaftMode = Bind(c, "05 - Sun and Moon", "SolarShaftMode", "Native", new ConfigDescription("[Local, live] Daytime native rays: Native retains current weather/effect values; Custom applies local tint/intensity/extent; Off hides only daytime rays. Does not enable a disabled graphics effect.", new AcceptableValueList<string>("Native", "Custom", "Off")));
      SolarShaftColor = Bind(c, "05 - Sun and Moon", "SolarShaftColor", "#FFF4E6", "[Local, live] Custom solar-ray tint multiplied by the current native weather colour; separate from the disc, glare, Moon and environment.");
      SolarShaftIntensity = Float(c, "05 - Sun and Moon", "SolarShaftIntensity", 1f, 0f, 3f, "[Local, live] Daytime image-effect multiplier, Custom mode only. Eclipse suppression remains active.");
      SolarShaftLength = Float(c, "05 - Sun and Moon", "SolarShaftLength", 1f, .25f, 3f, "[Local, live] Daytime native radial-blur extent, Custom mode only. Screen-space rays, not volumetric world lighting.");
      LunarGlow = Bind(c, "05 - Sun and Moon", "LunarGlow", false,
          "[Local, live] Optional soft atmospheric glow behind the Moon, independent of moon beams, disc brightness and ambient light. Off on upgrade.");
      LunarGlowStrength = Float(c, "05 - Sun and Moon", "LunarGlowStrength", .15f, 0f, 1f, "[Local, live] Soft lunar glow opacity, additionally attenuated by phase, weather and horizon.");
      LunarGlowExtent = Float(c, "05 - Sun and Moon", "LunarGlowExtent", 3f, 1f, 10f, "[Local, live] Soft-glow angular radius as a multiple of the displayed lunar radius.");
      LunarRing = Bind(c, "05 - Sun and Moon", "LunarRing", false,
          "[Local, live] Optional broad atmospheric lunar ring. Artistic approximation; independent of the source-restricted native radial rays. Off on upgrade.");
      LunarRingStrength = Float(c, "05 - Sun and Moon", "LunarRingStrength", .12f, 0f, 1f, "[Local, live] Atmospheric lunar-ring opacity; phase/weather/horizon attenuation also applies.");
      LunarRingRadius = Float(c, "05 - Sun and Moon", "LunarRingRadius", 22f, 1f, 30f, "[Local, live] Angular distance from the Moon to the atmospheric ring, in degrees (1-30); independent of apparent Moon size.");
      LunarRingWidth = Float(c, "05 - Sun and Moon", "LunarRingWidth", 1f, .25f, 4f, "[Local, live] Atmospheric ring half-width in degrees, with a smooth profile.");
      LunarHaloColor = Bind(c, "05 - Sun and Moon", "LunarHaloColor", "#CEE0FF", "[Local, live] Soft lunar atmosphere and ring tint, #RRGGBB; separate from disc, night ambient light, moon beams and solar rays.");
      ChromosphereExtent = Float(c, "12 - Eclipses", "EclipseChromosphereExtent", .08f, .005f, .2f, "[Local, live] Artistic solar-limb height relative to the photosphere radius. A small height can be completely hidden by a larger Moon. The red limb never draws in front of the Moon.");
      MoonStyle = Bind(c, "05 - Sun and Moon", "MoonSurfaceStyle", "Current", new ConfigDescription("[Local, live] Current retains the existing NASA LROC/LOLA surface. Cold adds a subtle cool tint; Relief enhances terrain contrast from the same data. No effect in External ownership.", new AcceptableValueList<string>("Current", "Cold", "Relief")));
      MoonDetail = Float(c, "05 - Sun and Moon", "MoonSurfaceDetail", 1f, 0f, 2f, "[Local, live] Strength of the optional Cold/Relief surface style. Does not change disc brightness, phases, resolution, physical lighting or existing Current appearance.");
      DayStars = Bind(c, "06 - Stars and Planets", "DaytimeBrightStars", false,
          "[Local, live, direct GPU] Artistic daylight visibility of a bounded bright-star selection (magnitude <=1.5), optionally with the seven Big Dipper stars. Does not enable the full BSC catalogue or guide lines in daylight.");
      DayBigDipper = Bind(c, "06 - Stars and Planets", "DaytimeBigDipper", true, "[Local, live] Include the seven Big Dipper stars in the optional daylight selection. Requires DaytimeBrightStars; no automatic guide overlay.");
      DayPlanets = Bind(c, "06 - Stars and Planets", "DaytimePlanets", false,
          "[Local, live, direct GPU] Artistic daylight planet visibility. Requires Planets. Uses the same position, colour, horizon/cloud attenuation and stellar frame as the night lights.");
      DayStarBrightness = Float(c, "06 - Stars and Planets", "DaytimeStarBrightness", 1f, 0f, 8f,
          "[Local, live] Brightness of the selective daylight stars, independent of night exposure and galactic particles.");
      DayPlanetBrightness = Float(c, "06 - Stars and Planets", "DaytimePlanetBrightness", 1f, 0f, 8f,
          "[Local, live] Brightness of the optional daylight planet selection, independent of night exposure.");
      CustomNameColor = Bind(c, "02 - Interface", "CustomObjectNameColor", false, "[Local, live] Use the chosen ObjectNameColor for celestial identification labels. Off follows the current interface theme. Interface preferences remain independent of visual favourites.");
      NameColor = Bind(c, "02 - Interface", "ObjectNameColor", "#8ACCD9", "[Local, live] Celestial identification text colour, #RRGGBB. Set with the F8 Interface palette. Applies to Sun, Moon, stars, planets and constellation names; leaves their actual sky colours unchanged.");
    }
    /// <summary>
    /// Reads the file as text before anything is bound, so that later steps can tell which keys
    /// existed and what raw text they held. It then makes the one-time backups for the horizon,
    /// low-cloud, cloud and aurora migrations.
    /// </summary>
    void PreserveEnvironmentConfig(ConfigFile c) {
      // Record every key and value already present in the file before binding.
      originalKeys = new HashSet<string>(StringComparer.Ordinal);
      // With no file there is nothing to record or back up, and every later step sees empty key
      // and value sets.
      if (!File.Exists(c.ConfigFilePath)) return; string section = "";
      foreach(string raw in File.ReadAllLines(c.ConfigFilePath)) {
        // Lines starting with # or ; are skipped, and bracketed lines set the section. Example:
        // "Brightness = 1.5" under "[17 - Deep North]" records key "17 - Deep North/Brightness"
        // with value "1.5". Lines with no '=' after the first character are ignored.
        string line=raw.Trim(); if(line.StartsWith("#")||line.StartsWith(";")) continue; if(line.StartsWith("[")&&line.EndsWith("]")) section=line.Substring(1,line.Length-2);
        else { int separator=line.IndexOf('='); if(separator>0) { string key=section+"/"+line.Substring(0,separator).Trim(); originalKeys.Add(key); originalValues[key]=line.Substring(separator+1).Trim(); } }
      }
      // Lets the layout add names under which moved keys can also be found, so the checks below
      // work whichever layout the file used.
      ConfigurationLayout.AddLegacyViews(originalValues, originalKeys);
      // The horizon backup is made only when the file lacks the horizon PresentationMode key.
      if (!originalKeys.Contains("10 - Horizon/PresentationMode")) PreserveHorizonConfig(c);
      // The low-cloud backup keeps its fixed name and is never overwritten once it exists.
      if(!originalKeys.Contains("10 - Horizon/ShowLowClouds")) {
        string path=c.ConfigFilePath+".pre-0.6.1-low-clouds.bak"; if(!File.Exists(path)) File.Copy(c.ConfigFilePath,path);
      }
      string backup=c.ConfigFilePath+".pre-0.5.8.bak";
      // NeedsCloudMigration reads only originalValues, so it gives the same answer here and later
      // in InitializeEnvironment.
      if (NeedsCloudMigration() && !File.Exists(backup)) File.Copy(c.ConfigFilePath,backup);
      string oldProfiles; Dictionary<string, AuroraMemory.Value> oldMemory;
      // The aurora backup is taken unless a profiles string exists, starts with "AP3;", parses,
      // and the stored Brightness and three colours are well formed. Any one failing check copies
      // the file first.
      if (!originalValues.TryGetValue("17 - Deep North/Profiles", out oldProfiles)||!oldProfiles.StartsWith("AP3;",StringComparison.Ordinal)||
          !AuroraMemory.TryParse(oldProfiles,out oldMemory)||InvalidAuroraFloat("Brightness")||InvalidAuroraColor("Color1")||InvalidAuroraColor("Color2")||InvalidAuroraColor("Color3")) PreserveAuroraConfig(c);
    }
    /// <summary>
    /// Unlike the other backups, this one never overwrites: a second run adds a GUID to the name.
    /// It is static, because SaveFavorite also calls it.
    /// </summary>
    static void PreserveAuroraConfig(ConfigFile c) {
      string path=c.ConfigFilePath+".pre-0.5.9-aurora-profiles.bak";
      if (!File.Exists(c.ConfigFilePath)) return;
      if (File.Exists(path)) path=c.ConfigFilePath+".pre-0.5.9-aurora-profiles."+Guid.NewGuid().ToString("N")+".bak";
      File.Copy(c.ConfigFilePath,path);
    }
    /// <summary>
    /// Migration is needed when the schema number is missing, is not an integer, or is below 1.
    /// Example: "0" or "abc" returns true, and "1" returns false.
    /// </summary>
    bool NeedsCloudMigration() {
      string version;
      int layout;
      return !originalValues.TryGetValue("8 - Panorama/CloudLayersVersion",out version)||
             !int.TryParse(version,out layout)||layout<1;
    }
    void InitializeEnvironment(ConfigFile c) {
      // When migrating, both Show defaults become the opposite of the old HideClouds. BepInEx
      // applies a default only for absent keys, so Show keys already present keep their values.
      bool migrate = NeedsCloudMigration();
      ShowHighClouds=Bind(c, "8 - Panorama", "ShowHighClouds", migrate ? !HideClouds.Value : true,
          "Local high cloud layer. Independent of horizon clouds and native aurora.");
      ShowHorizonClouds=Bind(c, "8 - Panorama", "ShowHorizonClouds", migrate ? !HideClouds.Value : true,
          "Local horizon cloud layer. Does not change fog, mist, precipitation or weather simulation.");
      ShowLowClouds=Bind(c, "10 - Horizon", "ShowLowClouds", true,
          "[Local, live] Decorative low cloud/mist banks. Independent of high and horizon clouds. " +
          "Existing profiles retain native low clouds. Does not change weather simulation, atmospheric fog, precipitation or Mistlands mist.");
      CloudLayersVersion=Bind(c, "8 - Panorama", "CloudLayersVersion", 1,
          "Cloud migration schema. HideClouds is retired; the two Show keys are authoritative.");
      // Raises a stored schema below 1 to 1, so that later starts no longer treat the file as
      // needing migration.
      if (CloudLayersVersion.Value < 1) CloudLayersVersion.Value=1;
      AuroraEnabled=Bind(c, "17 - Deep North", "ShowAurora", true,
          "Allow native aurora in Deep North. Never forces visibility, weather or time.");
      AuroraPreset=Bind(c, "17 - Deep North", "Preset", "Vanilla",
          new ConfigDescription("Vanilla follows live native values. Custom tints native shapes; Curtains/Arcs replace structure masks on the scoped camera material, preserving native weather visibility.", new AcceptableValueList<string>("Vanilla", "Custom", "Curtains", "Arcs")));
      AuroraIntensity=Float(c, "17 - Deep North", "Intensity", 1f, 0f, 3f,
          "Multiplier of native aurora radiance. Native weather visibility and gradient alpha are preserved.");
      AuroraBrightness=Float(c, "17 - Deep North", "Brightness", 1f, 0f, 2f,
          "Aurora luminosity. Below 1 dims radiance and compresses HDR peaks; 1 retains the existing appearance; above 1 boosts radiance. Does not change global bloom, weather visibility or gradient alpha.");
      AuroraHue=Float(c, "17 - Deep North", "HueDegrees", 0f, -180f, 180f, "Relative hue rotation of both animated native gradients; 0 retains native hues.");
      AuroraSaturation=Float(c, "17 - Deep North", "Saturation", 1f, 0f, 2f, "Relative native saturation with luminance preserved.");
      AuroraWidth=Float(c, "17 - Deep North", "Width", 1f, .25f, 3f, "Relative horizontal scale of Curtains/Arcs. 1 retains design scale.");
      AuroraHeight=Float(c, "17 - Deep North", "Height", 1f, .25f, 2f, "Relative vertical thickness of Curtains/Arcs above the native start altitude.");
      AuroraDensity=Float(c, "17 - Deep North", "Density", 1f, 0f, 3f, "Relative curtain/arc band thickness, independent of brightness. 0 hides its structure; texture refresh waits until slider input settles.");
      AuroraColorCount=Bind(c, "17 - Deep North", "ColorCount", 0,
          new ConfigDescription("0 uses the selected design palette; 1-3 use the selected RGB gradient stops.", new AcceptableValueRange<int>(0,3)));
      AuroraColor1=Bind(c, "17 - Deep North", "Color1", "#32FF80", "First gradient colour, #RRGGBB. Included in the per-design memory.");
      AuroraColor2=Bind(c, "17 - Deep North", "Color2", "#36CBDD", "Second gradient colour, #RRGGBB.");
      AuroraColor3=Bind(c, "17 - Deep North", "Color3", "#BA70FF", "Third gradient colour, #RRGGBB.");
      // Each check looks at the raw text captured before binding. Example: a stored "1,5" fails
      // invariant-culture parsing and resets Intensity to 1, while a missing key resets nothing.
      if (InvalidAuroraFloat("Intensity")) AuroraIntensity.Value=1f; // only an existing malformed/non-finite value
      if (InvalidAuroraFloat("Brightness")) AuroraBrightness.Value=1f;
      if (InvalidAuroraFloat("HueDegrees")) AuroraHue.Value=0f;
      if (InvalidAuroraFloat("Saturation")) AuroraSaturation.Value=1f;
      if (InvalidAuroraFloat("Width")) AuroraWidth.Value=1f;
      if (InvalidAuroraFloat("Height")) AuroraHeight.Value=1f;
      if (InvalidAuroraFloat("Density")) AuroraDensity.Value=1f;
      // Colours are checked against the bound value. Any string AuroraMemory.ValidHex rejects
      // falls back to its default stop.
      if (!AuroraMemory.ValidHex(AuroraColor1.Value)) AuroraColor1.Value="#32FF80";
      if (!AuroraMemory.ValidHex(AuroraColor2.Value)) AuroraColor2.Value="#36CBDD";
      if (!AuroraMemory.ValidHex(AuroraColor3.Value)) AuroraColor3.Value="#BA70FF";
      AuroraProfiles=Bind(c, "17 - Deep North", "Profiles", "",
          "AP3 per-design appearance, shape, gradient and luminosity memories. AP1/AP2 remain readable. Included in AS3 favorites; legacy active settings remain authoritative on upgrade.");
      // Unreadable or empty profile text starts from AuroraMemory.Defaults() rather than failing.
      if (!AuroraMemory.TryParse(AuroraProfiles.Value,out auroraProfiles)) auroraProfiles=AuroraMemory.Defaults();
      // The live values are stored into the active design's slot, so on start-up the active
      // settings win over what the saved memory held for that design.
      activeAuroraProfile=AuroraPreset.Value; RememberAurora(); AuroraProfiles.Value=AuroraMemory.Serialize(auroraProfiles);
      EnvironmentDiagnostics=Bind(c,"18 - Diagnostics", "Environment", false,
          "Opt-in bounded native sky/cloud/aurora adapter diagnostics. No global renderer scan.");
      // Handlers are attached only after every normalization above. Earlier, those corrections
      // would have triggered AuroraEdited, and in Vanilla mode that switches the preset to Custom.
      AuroraIntensity.SettingChanged += AuroraEdited; AuroraBrightness.SettingChanged += AuroraEdited;
      AuroraHue.SettingChanged += AuroraEdited; AuroraSaturation.SettingChanged += AuroraEdited;
      AuroraEnabled.SettingChanged += AuroraEdited; AuroraPreset.SettingChanged += AuroraSelectionChanged;
      AuroraWidth.SettingChanged += AuroraEdited; AuroraHeight.SettingChanged += AuroraEdited;
      AuroraDensity.SettingChanged += AuroraEdited; AuroraColorCount.SettingChanged += AuroraEdited;
      AuroraColor1.SettingChanged += AuroraEdited; AuroraColor2.SettingChanged += AuroraEdited; AuroraColor3.SettingChanged += AuroraEdited;
    }
    /// <summary>
    /// False when the key was not in the file. True when the stored text does not parse as an
    /// invariant-culture float or parses to NaN or infinity.
    /// </summary>
    bool InvalidAuroraFloat(string key) {
      string value; if(!originalValues.TryGetValue("17 - Deep North/"+key,out value)) return false;
      float number; return !float.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out number)||float.IsNaN(number)||float.IsInfinity(number);
    }
    /// <summary>
    /// True only when the colour key existed and its raw text fails AuroraMemory.ValidHex.
    /// </summary>
    bool InvalidAuroraColor(string key) { string value; return originalValues.TryGetValue("17 - Deep North/"+key,out value)&&!AuroraMemory.ValidHex(value); }
    void RememberAurora() {
      // Overwrites the slot of activeAuroraProfile with all twelve live aurora values, including
      // shape, brightness and gradient colours.
      auroraProfiles[activeAuroraProfile]=new AuroraMemory.Value(AuroraEnabled.Value, AuroraIntensity.Value, AuroraHue.Value, AuroraSaturation.Value) { width=AuroraWidth.Value, height=AuroraHeight.Value, density=AuroraDensity.Value, brightness=AuroraBrightness.Value, colors=AuroraColorCount.Value, color1=AuroraColor1.Value, color2=AuroraColor2.Value, color3=AuroraColor3.Value };
    }
    /// <summary>
    /// Writes a memory back into the live entries. Callers set restoringAurora first, so these
    /// writes do not reach AuroraEdited.
    /// </summary>
    void RestoreAuroraValues(AuroraMemory.Value values) {
      AuroraEnabled.Value=values.enabled; AuroraIntensity.Value=values.intensity; AuroraBrightness.Value=values.brightness;
      AuroraHue.Value=values.hue; AuroraSaturation.Value=values.saturation;
      AuroraWidth.Value=values.width; AuroraHeight.Value=values.height; AuroraDensity.Value=values.density; AuroraColorCount.Value=values.colors;
      AuroraColor1.Value=values.color1; AuroraColor2.Value=values.color2; AuroraColor3.Value=values.color3;
    }
    public bool SetAuroraColor(int slot,string hex) {
      // Accepts slots 0–2 and a valid hex string, and stores it in upper case. Example: slot 1
      // with "#36cbdd" stores "#36CBDD". The write then triggers AuroraEdited like a manual edit.
      if(slot<0||slot>2||!AuroraMemory.ValidHex(hex)) return false;
      (slot==0?AuroraColor1:slot==1?AuroraColor2:AuroraColor3).Value=hex.ToUpperInvariant(); return true;
    }
    void AuroraEdited(object sender,EventArgs args) {
      // Skips the class's own restores, which also stops this handler from re-entering itself.
      if(restoringAurora) return;
      bool old=file.SaveOnConfigSet; file.SaveOnConfigSet=false; restoringAurora=true;
      try {
        // Editing any aurora value while in Vanilla moves the user to Custom, and the edited
        // values are saved under Custom. Toggling ShowAurora alone keeps Vanilla. Setting the
        // active profile first lets AuroraSelectionChanged ignore the preset write.
        if(AuroraPreset.Value=="Vanilla"&&sender!=AuroraEnabled) { activeAuroraProfile="Custom"; AuroraPreset.Value="Custom"; }
        RememberAurora(); AuroraProfiles.Value=AuroraMemory.Serialize(auroraProfiles);
      } finally { restoringAurora=false; file.SaveOnConfigSet=old; file.Save(); }
    }
    /// <summary>
    /// A user choice of preset loads that design's memory, unless the change came from this class.
    /// </summary>
    void AuroraSelectionChanged(object sender,EventArgs args) { if(!restoringAurora) ApplyAuroraDesign(AuroraPreset.Value); }
    public void ApplyAuroraDesign(string design) {
      if(!AuroraMemory.Supported(design)) throw new ArgumentOutOfRangeException("design");
      // Nothing to do when both the memory slot and the preset already name the design. After a
      // user selection only the preset has changed, so the call goes on.
      if(activeAuroraProfile==design&&AuroraPreset.Value==design) return;
      bool old=file.SaveOnConfigSet; file.SaveOnConfigSet=false; restoringAurora=true;
      try {
        // At this point the live values still belong to the previous design, so they are saved
        // under activeAuroraProfile before the switch.
        RememberAurora();
        AuroraMemory.Value selected=auroraProfiles[design];
        activeAuroraProfile=design;
        RestoreAuroraValues(selected); AuroraPreset.Value=design; AuroraProfiles.Value=AuroraMemory.Serialize(auroraProfiles);
      } finally { restoringAurora=false; file.SaveOnConfigSet=old; file.Save(); }
    }
    /// <summary>
    /// Two separate writes with no batching. Inside ApplyVisualPreset they share the suspended
    /// save, and elsewhere each one follows SaveOnConfigSet.
    /// </summary>
    public void SetClouds(bool high,bool horizon) { ShowHighClouds.Value=high; ShowHorizonClouds.Value=horizon; }
    public void ResetAurora() {
      bool old=file.SaveOnConfigSet; file.SaveOnConfigSet=false;
      restoringAurora=true;
      // Saves the current values under their design, restores the Vanilla starting values, then
      // stores those values as the Vanilla memory, so one write records both.
      try { RememberAurora(); activeAuroraProfile="Vanilla"; RestoreAuroraValues(new AuroraMemory.Value(true,1f,0f,1f)); AuroraPreset.Value="Vanilla"; RememberAurora(); AuroraProfiles.Value=AuroraMemory.Serialize(auroraProfiles); }
      finally { restoringAurora=false; file.SaveOnConfigSet=old; file.Save(); }
    }
    // Exactly two saved snapshots plus optional personal names.
    void InitializeFavorites(ConfigFile c) {
      // Empty by default. HasFavorite treats an empty string as an unused slot.
      for (int i = 0; i < 2; i++) favorites[i] = Bind(c, "14 - Favorites", "Favorite" + (i + 1),
          "", "Personal visual snapshot. Use Save/Load in F8; quality, interface and server settings are excluded.");
      for (int i = 0; i < 2; i++) favoriteNames[i] = Bind(c, "14 - Favorites", "Name" + (i + 1),
          "", "Optional personal name; never translated or changed by loading another snapshot.");
    }
    /// <summary>
    /// The full set of entries a snapshot carries. Quality, interface, server and favourite entries
    /// are left out. Bound planet entries are appended. Call it only after construction, because
    /// several members are unbound before then.
    /// </summary>
    ConfigEntryBase[] VisualEntries() {
      return new ConfigEntryBase[] { Stars, Moon, Planets, Meteors, MeteorShowers, HideTree,
          ShowHighClouds, ShowHorizonClouds, ShowLowClouds, HorizonMode, HorizonFadeDegrees, HorizonMaxDip, HorizonResponseHeight,
          AuroraEnabled, AuroraIntensity, AuroraHue, AuroraSaturation, AuroraPreset, AuroraProfiles,
          AuroraWidth, AuroraHeight, AuroraDensity, AuroraBrightness, AuroraColorCount, AuroraColor1, AuroraColor2, AuroraColor3,
          ConstellationLines, Identify, GuideNames, GuideAnchorsOnly, GuideHighlight, SummerTriangle, GuideIdleOpacity,
          CoherentCycle, DaySky, CopperAtmosphere, LocalBloodEnabled, Notice, NordicNotice,
          StarBrightness, MilkyWay, MoonBrightness, PlanetBrightness, MoonWashout, Scintillation, SkyGain, StarSize,
          PlanetGain, PlanetSize, GuideGain,
          GalacticGlow, DeepSky, DeepSkyGain, MeteorDensity, MeteorGain, TwilightLength, MoonGain, LocalBloodSize, CopperStrength, BloodDarkening,
          SunSize, SunHalo, DayRichness, TwilightWarmth, MoonDiameter, MoonSunRatio, LinkMoonToSun, DayBrightness, DaySaturation, RedStrength,
          MilkyWayPalette, PlanetColorStrength,
          Eclipses, EclipseNotice, EclipseScale,
          GalaxyWidth, GalaxyContrast, GalaxySaturation, GalaxyRadiance, GalaxyDensity, GalaxyParticles, GalaxyParticleStrength,
          GuideActivation, IdentifyDwell, GuideDwell, AimTolerance, GuideHold, GuideFade, ObservationAngles, GuideAnchorSize, NamedStarSize,
          StarHalo, PlanetHalo, SunStyle, SunDetail, SunRim,
          PositionModel, PositionNorth, PositionSouth, PositionSmoothing, PositionTwilight,
          SunBrightness, SunGlare, MoonOwner, CoherentCycleVersion, DayParticles, DayParticleOpacity, DayParticleDensity, DayParticleBrightness, StellarSpeed,
          LunarShafts, LunarShaftColor, LunarShaftIntensity, LunarShaftLength, CoronaColor, CoronaStrength, Chromosphere, EclipseSkyFloor, SolarShaftMode, SolarShaftColor, SolarShaftIntensity, SolarShaftLength,
          LunarGlow, LunarGlowStrength, LunarGlowExtent, LunarRing, LunarRingStrength, LunarRingRadius, LunarRingWidth,
          LunarHaloColor, MoonStyle, MoonDetail, ChromosphereExtent, DayStars, DayBigDipper, DayPlanets, DayStarBrightness, DayPlanetBrightness }
        .Concat(PlanetSaturation.Where(e => e != null))
        .Concat(PlanetLight.Where(e => e != null))
        .ToArray();
    }
    /// <summary>
    /// Snapshot and reset key: the entry's final section and key joined by '/'.
    /// </summary>
    static string EntryKey(ConfigEntryBase entry) { return entry.Definition.Section + "/" + entry.Definition.Key; }
    /// <summary>
    /// Base64 keeps ';' and ':' out of tokens, since the Base64 alphabet holds neither, so
    /// splitting a snapshot on them is unambiguous. Decode throws FormatException on malformed
    /// text.
    /// </summary>
    static string Encode(string value) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(value)); }
    static string Decode(string value) { return Encoding.UTF8.GetString(Convert.FromBase64String(value)); }
    /// <summary>
    /// Out-of-range slots report false instead of throwing.
    /// </summary>
    public bool HasFavorite(int slot) { return slot >= 0 && slot < 2 && !string.IsNullOrEmpty(favorites[slot].Value); }
    public void SaveFavorite(int slot) {
      if (slot < 0 || slot >= 2) throw new ArgumentOutOfRangeException("slot");
      // Before an existing favourite is overwritten, the whole file is backed up if the old
      // snapshot is not AS4 or lacks a token for a newer key. Each missing key makes its own
      // backup.
      if(HasFavorite(slot)&&!favorites[slot].Value.StartsWith("AS4;",StringComparison.Ordinal)) PreserveAuroraConfig(file);
      // The search text ";key:" matches the exact prefix that CreateVisualSnapshot writes for a
      // token, so a key name appearing inside a value cannot match.
      if(HasFavorite(slot)&&!favorites[slot].Value.Contains(";"+Encode(EntryKey(CoherentCycleVersion))+":")) BackupConfig(file.ConfigFilePath,"before-night-cycle-favourite");
      if(HasFavorite(slot)&&!favorites[slot].Value.Contains(";"+Encode(EntryKey(HorizonMode))+":")) BackupConfig(file.ConfigFilePath,"before-horizon-favourite");
      if(HasFavorite(slot)&&!favorites[slot].Value.Contains(";"+Encode(EntryKey(ShowLowClouds))+":")) BackupConfig(file.ConfigFilePath,"before-low-cloud-favourite");
      if(HasFavorite(slot)&&!favorites[slot].Value.Contains(";"+Encode(EntryKey(NamedStarSize))+":")) BackupConfig(file.ConfigFilePath,"before-named-star-favourite");
      // The favourite stores the snapshot string itself, and one Save writes it at once.
      favorites[slot].Value = CreateVisualSnapshot();
      file.Save();
    }
    public string FavoriteName(int slot) { return favoriteNames[slot].Value; }
    // Current preset name, or the matching favourite's nonblank personal label. Empty custom values are safe.
    public string SuggestedExportName() {
      string preset=VisualPreset.Value;
      // Example: preset "Favorite 2" with the personal name "Dusk" suggests "Dusk". A blank name,
      // or a preset like "Immersive", suggests the preset name itself.
      for(int i=0;i<2;i++) if(preset=="Favorite "+(i+1)&&!string.IsNullOrWhiteSpace(FavoriteName(i))) return FavoriteName(i);
      return preset;
    }
    public void RenameFavorite(int slot, string name) {
      // Names may be empty but must be at most 64 characters with no control characters. A bad
      // slot also raises ArgumentException.
      if (slot < 0 || slot > 1 || name == null || name.Length > 64 || Array.Exists(name.ToCharArray(), Char.IsControl)) throw new ArgumentException("Invalid favorite name");
      favoriteNames[slot].Value = name;
    }
    // Visual controls only, without quality, interface, server or favourite names. BepInEx preserves entry types.
    public string CreateVisualSnapshot() {
      StringBuilder builder = new StringBuilder("AS4");
      // Output has the form "AS4;k1:v1;k2:v2…", with every key and serialized value in Base64.
      // Values are BepInEx's own serialized text, which keeps them readable by TomlTypeConverter
      // later.
      foreach (var entry in VisualEntries()) builder.Append(';').Append(Encode(EntryKey(entry))).Append(':').Append(Encode(entry.GetSerializedValue()));
      return builder.ToString();
    }
    // Parses without saving/limiting and rejects the whole snapshot if any token/type is invalid.
    public bool ValidateVisualImport(string snapshot) {
      // Rejects null and anything over 262144 characters before any parsing.
      if (snapshot == null || snapshot.Length > 262144) return false;
      HashSet<string> allowed = new HashSet<string>();
      foreach (var entry in VisualEntries()) allowed.Add(EntryKey(entry));
      try { foreach (string token in snapshot.Split(';').Skip(1)) {
        string[] parts = token.Split(':'); if (parts.Length != 2) return false;
        // Unlike the loader, validation rejects unknown keys. Only the HideClouds key, which has
        // no entry of its own, is allowed outside the visual set.
        var decodedKey=Decode(parts[0]); if(decodedKey!="8 - Panorama/HideClouds"&&!allowed.Contains(ConfigurationLayout.Canonical(decodedKey))) return false;
      } } catch (FormatException) { return false; }
      // A dry run of the loader then checks the header, types, ranges and aurora consistency
      // without writing anything.
      return LoadVisualSnapshot(snapshot, "", false);
    }
    public bool ApplyVisualImport(string snapshot, string label) {
      if (!ValidateVisualImport(snapshot)) return false;
      // Each import gets its own GUID-named backup of the file before any value changes.
      File.Copy(file.ConfigFilePath, file.ConfigFilePath + ".before-visual-import-" + Guid.NewGuid().ToString("N") + ".bak");
      return LoadVisualSnapshot(snapshot, label);
    }
    // Counts, per section, the keys whose validated tokens differ from current values.
    public Dictionary<string, int> DescribeVisualImport(string snapshot) {
      Dictionary<string, int> result=new Dictionary<string, int>();
      if(!ValidateVisualImport(snapshot)) return result;
      Dictionary<string,string> current=new Dictionary<string,string>();
      // Values are compared as serialized text, not as parsed values.
      foreach(var entry in VisualEntries()) current[EntryKey(entry)]=entry.GetSerializedValue(); string[] parts;
      foreach(string token in snapshot.Split(';').Skip(1)) {
        parts=token.Split(':'); string key=ConfigurationLayout.Canonical(Decode(parts[0])), value;
        // Counts are grouped by the text before the first '/'. Example: two differing keys in
        // section "A" give result["A"] = 2. Keys with no current entry are not counted.
        if(current.TryGetValue(key,out value)&&value!=Decode(parts[1])) { string module=key.Substring(0,key.IndexOf('/')); int old; result[module]=result.TryGetValue(module,out old)?old+1:1; }
      }
      return result;
    }
    public bool LoadFavorite(int slot) {
      if (!HasFavorite(slot)) return false;
      return LoadVisualSnapshot(favorites[slot].Value, "Favorite " + (slot + 1));
    }
    /// <summary>
    /// The single parser for favourites, presets and imports. It builds every change first and
    /// writes nothing until all of them pass. apply=false stops after validation.
    /// </summary>
    bool LoadVisualSnapshot(string snapshot, string label, bool apply=true) {
      var allowed = new Dictionary<string, ConfigEntryBase>();
      foreach (var entry in VisualEntries()) allowed.Add(EntryKey(entry), entry);
      var updates = new Dictionary<ConfigEntryBase, object>(); Dictionary<string, AuroraMemory.Value> importedProfiles=null;
      try {
        // Only headers AS1–AS4 are accepted. Anything else, including an empty string, returns
        // false.
        string[] tokens = snapshot.Split(';'); if (tokens[0]!="AS1"&&tokens[0]!="AS2"&&tokens[0]!="AS3"&&tokens[0]!="AS4") return false;
        bool? legacyHideClouds = null;
        for (int i = 1; i < tokens.Length; i++) {
          string[] pair = tokens[i].Split(':'); if (pair.Length != 2) return false;
          // A HideClouds token is allowed once and stored aside, not applied. Other keys are first
          // mapped to their current canonical names.
          string key = Decode(pair[0]); if (key=="8 - Panorama/HideClouds") { if(legacyHideClouds!=null) return false; legacyHideClouds=(bool)TomlTypeConverter.ConvertToValue(Decode(pair[1]),typeof(bool)); continue; } key=ConfigurationLayout.Canonical(key);
          // Keys with no visual entry are skipped here rather than rejected. Only
          // ValidateVisualImport is strict about them.
          ConfigEntryBase entry; if (!allowed.TryGetValue(key, out entry)) continue;
          // Two tokens resolving to the same entry, for example an old and a new name of one key,
          // reject the whole snapshot.
          if (updates.ContainsKey(entry)) return false;
          // Values are parsed to the entry's own type. Parse failures raise exceptions that the
          // catch blocks below turn into false.
          object value = TomlTypeConverter.ConvertToValue(Decode(pair[1]), entry.SettingType);
          if (value is float) {
            float number = (float)value;
            if (Single.IsNaN(number) || Single.IsInfinity(number)) return false;
          }
          // Out-of-range or unlisted values are rejected, not clamped. A snapshot is either taken
          // as a whole or refused.
          if (entry.Description.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(value)) return false;
          if(entry==AuroraColor1||entry==AuroraColor2||entry==AuroraColor3) { if(!AuroraMemory.ValidHex((string)value)) return false; }
          if(entry==LunarShaftColor||entry==CoronaColor||entry==SolarShaftColor||entry==LunarHaloColor) { if(!VisualColor.Valid((string)value)) return false; }
          updates.Add(entry, value);
        }
        object profileToken;
        // With a profiles token, the imported per-design memory must agree with the imported
        // active aurora values.
        if(updates.TryGetValue(AuroraProfiles, out profileToken)) {
          if(!AuroraMemory.TryParse((string)profileToken,out importedProfiles)) return false;
          // hasShape is true for every profile token except AP1, and hasBrightness is true only for AP3.
          // AP1 tokens lack shape and colour fields. AP1 and AP2 tokens both lack brightness.
          bool hasShape=!((string)profileToken).StartsWith("AP1;",StringComparison.Ordinal), hasBrightness=((string)profileToken).StartsWith("AP3;",StringComparison.Ordinal);
          // Imported memories get the fields their format lacks from the local memory of the same
          // design.
          foreach(string design in AuroraMemory.Designs) { var imported=importedProfiles[design]; var local=auroraProfiles[design];
            if(!hasShape) { imported.width=local.width; imported.height=local.height; imported.density=local.density; imported.colors=local.colors; imported.color1=local.color1; imported.color2=local.color2; imported.color3=local.color3; }
            if(!hasBrightness) imported.brightness=local.brightness; importedProfiles[design]=imported; }
          object presetToken, enabledToken, intensityToken, hueToken, saturationToken;
          // A snapshot with profiles must also carry the preset, ShowAurora, intensity, hue and
          // saturation tokens, or it is refused.
          if(!updates.TryGetValue(AuroraPreset,out presetToken)||!updates.TryGetValue(AuroraEnabled,out enabledToken)||!updates.TryGetValue(AuroraIntensity,out intensityToken)||!updates.TryGetValue(AuroraHue,out hueToken)||!updates.TryGetValue(AuroraSaturation,out saturationToken)) return false;
          // The active design's stored memory must match the imported live values, with floats
          // compared by AuroraSnapshotNumber.
          var active=importedProfiles[(string)presetToken]; if(active.enabled!=(bool)enabledToken||!AuroraSnapshotNumber(active.intensity,(float)intensityToken)||!AuroraSnapshotNumber(active.hue,(float)hueToken)||!AuroraSnapshotNumber(active.saturation,(float)saturationToken)) return false;
          if(!hasShape) RetainMissingAuroraAppearance(updates, active);
          if(!hasBrightness&&!updates.ContainsKey(AuroraBrightness)) updates.Add(AuroraBrightness, active.brightness);
          if(!AuroraAppearanceMatches(updates,active)) return false;
        } else if(tokens[0]=="AS3"||tokens[0]=="AS4"||(updates.Count==0&&legacyHideClouds==null)) return false;
        else { object activeToken; string activeDesign=updates.TryGetValue(AuroraPreset,out activeToken)?(string)activeToken:AuroraPreset.Value; RetainMissingAuroraAppearance(updates,auroraProfiles[activeDesign]); }
        // Restoring CoherentCycle from a snapshot without the version key pins the version to V1.
        if(updates.ContainsKey(CoherentCycle)&&!updates.ContainsKey(CoherentCycleVersion)) updates.Add(CoherentCycleVersion,"V1");
        // Snapshots without these keys get their starting values: Legacy horizon, low clouds shown
        // and named-star size 1.
        if((updates.Count>0||legacyHideClouds!=null)&&!updates.ContainsKey(HorizonMode)) updates.Add(HorizonMode,"Legacy");
        if((updates.Count>0||legacyHideClouds!=null)&&!updates.ContainsKey(ShowLowClouds)) updates.Add(ShowLowClouds,true);
        if((updates.Count>0||legacyHideClouds!=null)&&!updates.ContainsKey(NamedStarSize)) updates.Add(NamedStarSize,1f);
        // Legacy HideClouds fills both Show entries with its opposite, unless the snapshot set
        // them itself.
        if(legacyHideClouds!=null) { if(!updates.ContainsKey(ShowHighClouds)) updates.Add(ShowHighClouds,!legacyHideClouds.Value); if(!updates.ContainsKey(ShowHorizonClouds)) updates.Add(ShowHorizonClouds,!legacyHideClouds.Value); }
      } catch (FormatException) {
        return false;
      } catch (ArgumentException) {
        return false;
      } catch (OverflowException) {
        return false;
      }
      if (updates.Count == 0) return false;
      // Dry runs end here with nothing assigned.
      if(!apply) return true;
      bool old = file.SaveOnConfigSet;
      file.SaveOnConfigSet = false;
      try {
        // Handlers are silenced, and the current values are saved into the design they belong to
        // before being replaced.
        restoringAurora=true; RememberAurora();
        // BoxedValue bypasses typed access. Values were already converted to each entry's type
        // above.
        foreach (var change in updates) change.Key.BoxedValue = change.Value;
        if(importedProfiles!=null) auroraProfiles=importedProfiles;
        // The active design follows the newly loaded preset, and its slot is refreshed from the
        // loaded live values before serialization.
        activeAuroraProfile=AuroraPreset.Value; RememberAurora(); AuroraProfiles.Value=AuroraMemory.Serialize(auroraProfiles);
        // Records where the values came from: a preset name, a favourite label, or the caller's
        // import label.
        VisualPreset.Value = label;
      } finally { restoringAurora=false; file.SaveOnConfigSet = old; file.Save(); }
      return true;
    }
    /// <summary>
    /// Fills aurora shape, brightness and colour updates from a memory wherever the snapshot left
    /// them out. Values already present are kept.
    /// </summary>
    void RetainMissingAuroraAppearance(Dictionary<ConfigEntryBase,object> updates, AuroraMemory.Value v) {
      // Keep the given design's shape and colour values wherever the snapshot has none.
      Action<ConfigEntryBase,object> setMissing=(entry,value)=>{ if(!updates.ContainsKey(entry)) updates.Add(entry,value); };
      setMissing(AuroraWidth,v.width); setMissing(AuroraHeight,v.height); setMissing(AuroraDensity,v.density);
      setMissing(AuroraBrightness,v.brightness); setMissing(AuroraColorCount,v.colors); setMissing(AuroraColor1,v.color1);
      setMissing(AuroraColor2,v.color2); setMissing(AuroraColor3,v.color3);
    }
    /// <summary>
    /// True only when every shape, brightness and colour update is present and equal to the memory.
    /// Floats use the tolerance, other types use Equals.
    /// </summary>
    bool AuroraAppearanceMatches(Dictionary<ConfigEntryBase,object> updates, AuroraMemory.Value v) {
      Func<ConfigEntryBase,object,bool> match=(entry,value)=>{ object actual;
        return updates.TryGetValue(entry,out actual)&&(actual is float&&value is float?AuroraSnapshotNumber((float)actual,(float)value):actual.Equals(value)); };
      return match(AuroraWidth,v.width)&&match(AuroraHeight,v.height)&&match(AuroraDensity,v.density)&&
        match(AuroraBrightness,v.brightness)&&match(AuroraColorCount,v.colors)&&match(AuroraColor1,v.color1)&&match(AuroraColor2,v.color2)&&match(AuroraColor3,v.color3);
    }
    /// <summary>
    /// Relative tolerance of 2e-6 with a floor scale of 1. Example: 1 and 1.000001 match
    /// (difference 1e-6 ≤ 2e-6), while 100 and 100.0003 do not (difference about 3e-4 &gt; 2e-4).
    /// </summary>
    static bool AuroraSnapshotNumber(float a,float b) { return Math.Abs(a-b)<=2e-6f*Math.Max(1f,Math.Max(Math.Abs(a),Math.Abs(b))); }
    public float HorizonShift { get; set; }
    public bool HorizonNativeSupported { get; set; }

    /// <summary>
    /// Lowers a direction by HorizonShift and renormalizes. Example: (1,0,0) with shift 0.1 becomes
    /// about (0.995,−0.0995,0). A zero shift returns the input untouched.
    /// </summary>
    public Vector3 DisplayFieldDirection(Vector3 direction) { return HorizonShift != 0f ? new Vector3(direction.x,direction.y-HorizonShift,direction.z).normalized : direction; }
    void InitializeHorizon(ConfigFile c) {
      // "Legacy" is also the value the snapshot loader supplies when a snapshot lacks this key.
      HorizonMode=Bind(c, "10 - Horizon", "PresentationMode", "Legacy",
        new ConfigDescription("[Local, live] Legacy retains the existing 12-degree horizon. Soft adjusts its fade without lowering it. Altitude lowers the background progressively above water, using the main camera for reflections too. Cosmetic projection; Sun/Moon paths and events remain unchanged. Native background projection requires the supported sky shader and the coherent AstralSkies discs.",
        new AcceptableValueList<string>("Legacy", "Soft", "Altitude")));
      HorizonFadeDegrees=Float(c, "10 - Horizon", "FadeDegrees", 6f, 1f, 30f,
        "[Local, live] Extinction transition above the background horizon, in degrees, in Soft/Altitude modes. Legacy always retains its original 12-degree fade.");
      HorizonMaxDip=Float(c, "10 - Horizon", "MaximumDipDegrees", 15f, 0f, 25f,
        "[Local, live] Maximum artistic downward background extension at high altitude, in degrees. Does not move the player, Sun/Moon or their simulated directions.");
      HorizonResponseHeight=Float(c, "10 - Horizon", "ResponseHeight", 200f, 10f, 2000f,
        "[Local, live] Height above the native water level at which half the maximum extension is reached (after the first 2 units). Reflected cameras use the main view's height.");
    }
    /// <summary>
    /// Makes a single fixed-name backup. An existing one is never replaced.
    /// </summary>
    static void PreserveHorizonConfig(ConfigFile c) {
      string path=c.ConfigFilePath+".pre-0.6.1-horizon.bak"; if(File.Exists(c.ConfigFilePath)&&!File.Exists(path)) File.Copy(c.ConfigFilePath,path);
    }
    // Backs up an existing file that has no coherent cycle version key yet.
    static void PreserveNightCycleConfig(ConfigFile config) {
      // Returns as soon as the version key appears in the Sun-and-Moon section of the file.
      // Otherwise it backs up the file once before the key is bound.
      string path = config.ConfigFilePath;
      if (!File.Exists(path)) return; string section = "";
      foreach(string raw in File.ReadAllLines(path)) { string line=raw.Trim(); if(line.StartsWith("[")&&line.EndsWith("]")) section=line.Substring(1,line.Length-2);
        int separator=line.IndexOf('='); if(section=="05 - Sun and Moon"&&separator>0&&line.Substring(0,separator).Trim()=="CoherentCycleVersion") return; }
      BackupConfig(path,"pre-night-cycle-v2");
    }
    // One unique personal backup for each new migration predating the change; never restored automatically.
    static void BackupConfig(string path,string purpose) {
      if(!File.Exists(path)) return; string backup=path+"."+purpose+".bak";
      if(File.Exists(backup)) backup=path+"."+purpose+"."+Guid.NewGuid().ToString("N")+".bak"; File.Copy(path,backup); }
    /// <summary>
    /// Only V1 and V2 are accepted. Choosing either also turns CoherentCycle on, because the cycle
    /// version has no effect without it. Both are saved as one write.
    /// </summary>
    public void SelectCoherentCycle(string version) {
      if (version != "V1" && version != "V2") throw new ArgumentException("Unknown coherent cycle");
      bool old = file.SaveOnConfigSet; file.SaveOnConfigSet = false;
      try { CoherentCycleVersion.Value = version; CoherentCycle.Value = true; }
      finally { file.SaveOnConfigSet=old; file.Save(); }
    }
    /// <summary>
    /// Same scan as for the night cycle, looking for NamedStarSize in the observation section
    /// before it is bound.
    /// </summary>
    static void PreserveObservationConfig(ConfigFile config) {
      string path = config.ConfigFilePath;
      if(!File.Exists(path)) return; string section="";
      foreach(string raw in File.ReadAllLines(path)) { string line=raw.Trim(); if(line.StartsWith("[")&&line.EndsWith("]")) section=line.Substring(1,line.Length-2);
        int separator=line.IndexOf('='); if(section=="09 - Observation"&&separator>0&&line.Substring(0,separator).Trim()=="NamedStarSize") return; }
      BackupConfig(path,"pre-observation-test9");
    }
    void InitializeObservation(ConfigFile config) {
      // Included in VisualEntries. Snapshots lacking it load with 1.
      NamedStarSize=Float(config,"09 - Observation","NamedStarSize",1f,0.1f,3f,"[Local] Named BSC5P star size multiplier, including guide markers; independent of unnamed stars and planets. 1 preserves earlier sizes. Rebuilds after an adjustment delay. Included in visual presets and favourites.");
    }
    // Backs up the file, then restores the defaults of every visual entry in one section.
    public void ResetVisualModule(string module) {
      // Only the names in ResetModules are accepted. The file is backed up with a GUID name before
      // any value changes.
      if (Array.IndexOf(ResetModules, module) < 0) throw new ArgumentException("Unknown visual module");
      File.Copy(file.ConfigFilePath, file.ConfigFilePath + ".before-module-reset-" + Guid.NewGuid().ToString("N") + ".bak");
      bool old = file.SaveOnConfigSet;
      file.SaveOnConfigSet = false;
      try {
        // Sections are matched against the final layout section of each entry. A module with no
        // matching visual entry changes nothing but the preset name.
        foreach (var entry in VisualEntries()) if (entry.Definition.Section == module) entry.BoxedValue = entry.DefaultValue;
        // Values reset in one section no longer describe a named preset.
        VisualPreset.Value = "Custom";
      } finally {
        file.SaveOnConfigSet = old;
        file.Save();
      }
    }
    /// <summary>
    /// Eleven section names that ResetVisualModule accepts.
    /// </summary>
    internal static readonly string[] ResetModules = new[] { "03 - Stars", "04 - Planets", "05 - Sun and Moon", "06 - Day Sky", "07 - Galaxy", "08 - Meteors", "09 - Observation", "10 - Horizon", "11 - Astronomy", "12 - Eclipses", "13 - Blood Moon" };
  }
}
