/*
 * Binds every client, server and visual option of the sky renderer into one BepInEx config file
 * and exposes derived values (moon diameter, cubemap size, refresh rate) built from them. The
 * constructor first reads the raw file text so that migrations and validity checks see what was on
 * disk before binding, then binds entries and runs cloud and aurora setup. Aurora controls are
 * backed by a per-design memory kept in sync through SettingChanged handlers, with the
 * restoringAurora flag suppressing those handlers during batch writes. Presets and favorites go
 * through one snapshot loader that validates every field before writing any. Batch writers turn
 * off SaveOnConfigSet and save once at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace AstralSkies {
    /// <summary>
    /// A single instance is tied to the ConfigFile passed to its constructor. Every write in this
    /// class goes to that file.
    /// </summary>
    internal sealed class Settings {
        public readonly ConfigEntry<bool> Enabled, Stars, Moon, Meteors, Blood, Notice,
            Planets, Gpu, MeteorShowers, NordicNotice, HideTree, HideClouds, ConstellationLines;
        public readonly ConfigEntry<int> Resolution, Seed, SkyFps;
        public readonly ConfigEntry<float> StarBrightness, MilkyWay, MoonBrightness, MoonSize;
        public readonly ConfigEntry<float> Cycle, Offset, Rate, Fade, RedStrength, BloodSize, Latitude;
        public readonly ConfigEntry<float> PlanetBrightness, NorthYaw, MoonWashout, Scintillation;
        public readonly ConfigEntry<string> Exclusions;
        public readonly ConfigEntry<string> Theme;
        public readonly ConfigEntry<float> UiScale, WindowX, WindowY;
        public readonly ConfigEntry<float> SkyGain, StarSize, PlanetGain, PlanetSize, GuideGain, GalacticGlow;
        public readonly ConfigEntry<float> DeepSkyGain, MeteorDensity, MeteorGain, TwilightLength, MoonGain, MoonScale;
        public readonly ConfigEntry<bool> DeepSky;
        /// <summary>
        /// The file whose SaveOnConfigSet flag the batch methods switch off while they write
        /// several entries. Each of them then saves once in a finally block.
        /// </summary>
        private readonly ConfigFile file;
        public readonly ConfigEntry<bool> GuideHighlight, SummerTriangle;
        public readonly ConfigEntry<float> GuideIdleOpacity;
        public readonly ConfigEntry<bool> Identify, GuideNames, GuideAnchorsOnly, CoherentCycle, DaySky, CopperAtmosphere, LocalBloodEnabled, StormSea;
        public readonly ConfigEntry<string> Quality, VisualPreset, MilkyWayPalette;
        public readonly ConfigEntry<float> PlanetColorStrength, LocalBloodSize, CopperStrength, BloodDarkening;
        public readonly ConfigEntry<float> SunSize, SunHalo, DayRichness, TwilightWarmth, MoonDiameter;
        public readonly ConfigEntry<float> MoonSunRatio, DayBrightness, DaySaturation;
        public readonly ConfigEntry<bool> LinkMoonToSun;
        public readonly ConfigEntry<bool> Eclipses, EclipseNotice, GalaxyParticles;
        public readonly ConfigEntry<float> EclipseScale, EclipseOrbitCycles;
        public readonly ConfigEntry<float> GalaxyWidth, GalaxyContrast, GalaxySaturation, GalaxyRadiance, GalaxyDensity, GalaxyParticleStrength;
        /// <summary>
        /// These are not readonly because they are bound inside InitializeEnvironment rather than
        /// in the constructor body, and C# only allows readonly fields to be assigned in the
        /// constructor itself.
        /// </summary>
        public ConfigEntry<bool> ShowHighClouds, ShowHorizonClouds, AuroraEnabled;
        public ConfigEntry<string> AuroraPreset, AuroraProfiles, AuroraColor1, AuroraColor2, AuroraColor3;
        public ConfigEntry<float> AuroraIntensity, AuroraHue, AuroraSaturation, AuroraWidth, AuroraHeight, AuroraDensity, AuroraBrightness;
        public ConfigEntry<int> AuroraColorCount, CloudLayersVersion;
        public ConfigEntry<bool> EnvironmentDiagnostics;
        /// <summary>
        /// Holds each "section/key" pair found in the config file before any Bind call, in ordinal
        /// comparison.
        /// </summary>
        private HashSet<string> originalKeys;
        /// <summary>
        /// Re-entrancy guard. While it is true, AuroraEdited and AuroraSelectionChanged return at
        /// once, so code that writes several aurora entries does not record a half-updated profile
        /// or switch designs partway through.
        /// </summary>
        private bool restoringAurora;
        /// <summary>
        /// The design name whose memory slot RememberAurora overwrites. It can briefly differ from
        /// AuroraPreset.Value, for example inside AuroraSelectionChanged before ApplyAuroraDesign
        /// has run.
        /// </summary>
        private string activeAuroraProfile;
        /// <summary>
        /// Per-design aurora memory. After every change it is serialized back into the
        /// AuroraProfiles entry so that it persists with the file.
        /// </summary>
        private Dictionary<string,AuroraMemory.Value> auroraProfiles;
        /// <summary>
        /// The day is forced to 0.0 when AppearanceKind is 1 or 2; otherwise it is worldSeconds /
        /// dayLength (for example, 3600 / 1800 gives day 2.0). Eclipses are only evaluated when the
        /// caller passes supported and Eclipses, CoherentCycle and Moon are all on.
        /// </summary>
        public EclipseMath.Frame CelestialFrame(SkyState state, double fraction, float blood, bool supported = true) {
            double day = state.AppearanceKind == 1 || state.AppearanceKind == 2 ? 0.0 : state.worldSeconds / state.dayLength;
            return EclipseMath.Evaluate(day, fraction, state.Phase, state.cycle, state.latitude,
                state.eclipseOrbitCycles, EclipseScale.Value, SunSize.Value, EffectiveMoonDiameter, LocalBloodSize.Value, blood, supported && Eclipses.Value && CoherentCycle.Value && Moon.Value);
        }
        /// <summary>
        /// Linked or independent Moon diameter as computed by SolarLunar from the Sun size, the
        /// independent diameter, the ratio and the link flag.
        /// </summary>
        public float EffectiveMoonDiameter {
            get { return (float)SolarLunar.MoonDiameter(SunSize.Value, MoonDiameter.Value, MoonSunRatio.Value, LinkMoonToSun.Value); }
        }

        /// <summary>
        /// Raid Moon diameter, derived from the effective normal diameter, the BloodMoonDiameter
        /// setting and the blood weight passed in.
        /// </summary>
        public float MoonDiameterAt(float blood) {
            return (float)SolarLunar.RaidDiameter(EffectiveMoonDiameter, LocalBloodSize.Value, blood);
        }
        /// <summary>
        /// Clamps the input to 1–15, so 20 becomes 15. When linked, it also rewrites the ratio so
        /// that the linked result reproduces the slider value: 6.6 with a Sun size of 3 gives a
        /// ratio of 2.2. Auto-save is paused so both writes end in one save, which runs in finally
        /// even if a setter throws.
        /// </summary>
        public void SetMoonDiameter(float value) {
            value = (float)SkyMath.Clamp(value, 1d, 15d);
            bool save = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try {
                MoonDiameter.Value = value;
                if (LinkMoonToSun.Value) MoonSunRatio.Value = value / SunSize.Value;
            } finally {
                file.SaveOnConfigSet = save;
                file.Save();
            }
        }
        /// <summary>
        /// Only ever increased, by ApplyQuality. A changed value marks a new quality request within
        /// the session.
        /// </summary>
        public int QualityRevision { get; private set; }
        public bool QualityLoading { get; set; }
        /// <summary>
        /// Starts as the empty string until something assigns it.
        /// </summary>
        public string ActiveQuality { get; set; } = "";
        /// <summary>
        /// Writes the three blood-moon readability values as one batch with a single save, then
        /// restores the previous auto-save flag.
        /// </summary>
        public void ApplyBloodReadability() {
            bool save = file.SaveOnConfigSet;
            file.SaveOnConfigSet=false;
            try {
                CopperAtmosphere.Value=true; CopperStrength.Value=.65f; BloodDarkening.Value=.2f;
            } finally {
                file.SaveOnConfigSet=save; file.Save();
            }
        }
        /// <summary>
        /// Bumps the revision before saving, so the counter changes even when no entry value
        /// changed.
        /// </summary>
        public void ApplyQuality() { QualityRevision++; Save(); }
        /// <summary>
        /// The quality's cube size capped by the device maximum. If Quality asks for 2048 and the
        /// GPU reports 1024, the result is 1024.
        /// </summary>
        public int EffectiveResolution { get { return Math.Min(SolarLunar.CubeSize(Quality.Value), UnityEngine.SystemInfo.maxCubemapSize); } }
        public int EffectiveHz { get { return SolarLunar.Refresh(Quality.Value); } }
        public int EffectiveMoon { get { return SolarLunar.MoonPixels(Quality.Value); } }
        public void Save() { file.Save(); }
        /// <summary>
        /// "Realistic" and "Immersive" are loaded as built-in snapshots, and failing to load one is
        /// treated as a programming error and throws. Every other name is written field by field
        /// and recorded in VisualPreset. Afterwards the finally block leaves auto-save switched on
        /// and saves once.
        /// </summary>
        public void ApplyVisualPreset(string name) {
            if (name == "Realistic") {
                if (!LoadVisualSnapshot(RealisticPreset.Snapshot, "Realistic")) { throw new InvalidOperationException("Invalid built-in Realistic preset"); }
                return;
            }
            if (name == "Immersive") {
                if (!LoadVisualSnapshot(ImmersivePreset.Snapshot, "Immersive")) { throw new InvalidOperationException("Invalid built-in Immersive preset"); }
                return;
            }
            file.SaveOnConfigSet = false;
            try {
                VisualPreset.Value = name;
                // A fixed bundle of values. The early return still runs the finally block, so the
                // file is saved.
                if (name == "Astral Panorama") {
                    SunSize.Value=6.2f; LinkMoonToSun.Value=false; MoonDiameter.Value=15f; LocalBloodSize.Value=15f;
                    SunHalo.Value=10.2f; DayBrightness.Value=.6f; DaySaturation.Value=1f; DayRichness.Value=.4f; TwilightWarmth.Value=1f; CopperStrength.Value=.35f;
                    SkyGain.Value=2.4f; StarSize.Value=1f; PlanetGain.Value=3f; PlanetColorStrength.Value=1.5f; PlanetSize.Value=2f; GuideGain.Value=.7f; MoonGain.Value=2f;
                    MilkyWayPalette.Value="Amethyst"; GalacticGlow.Value=1f; DeepSky.Value=true; DeepSkyGain.Value=1f; TwilightLength.Value=1.8f;
                    MeteorDensity.Value=6f; MeteorGain.Value=2f;
                    // Hides both the high and the horizon cloud layers through the Show keys. The
                    // retired HideClouds key is left untouched.
                    HideTree.Value=true; SetClouds(false,false);
                    Stars.Value=true; Planets.Value=true; ConstellationLines.Value=true;
                    Eclipses.Value=false; GalaxyWidth.Value=1f; GalaxyContrast.Value=1f; GalaxySaturation.Value=1f;
                    GalaxyRadiance.Value=0f; GalaxyDensity.Value=0f; GalaxyParticles.Value=false;
                    return;
                }
                // s marks "Subtle" and i marks "Spectacular". Any other name, such as "Balanced"
                // or "Custom", takes the third, middle value in each conditional below. For
                // example, "Subtle" gives SkyGain 1.7.
                bool s = name == "Subtle", i = name == "Spectacular";
                SkyGain.Value = s ? 1.7f : i ? 4.2f : 3.2f;
                StarSize.Value = s ? 1.15f : i ? 1.9f : 1.6f;
                PlanetGain.Value = s ? 1.5f : i ? 3.5f : 3f;
                PlanetSize.Value = s ? 1.5f : i ? 2.7f : 2.3f;
                GalacticGlow.Value = s ? .2f : i ? .7f : .45f;
                DeepSkyGain.Value = s ? .6f : i ? 1.5f : 1f;
                MeteorDensity.Value = s ? 2 : i ? 10 : 6;
                MeteorGain.Value = s ? 1 : i ? 3 : 2;
                CopperStrength.Value = s ? .18f : i ? .6f : .35f;
                SunHalo.Value = s ? 2f : i ? 5f : 3f;
                DayBrightness.Value=s?.8f:i?1.1f:1f;
                DaySaturation.Value=s?.85f:i?1.6f:1.15f;
                DayRichness.Value=s?.25f:i?.9f:.55f;
                TwilightWarmth.Value=s?.3f:i?.9f:.6f;
                // Only Subtle differs here. Spectacular and every other name both get 1.8.
                TwilightLength.Value=s?1.4f:1.8f;
            } finally { file.SaveOnConfigSet = true; file.Save(); }
        }

        /// <summary>
        /// Raw text values from the file before binding, keyed "section/key". Lookups depend on the
        /// exact section names, such as "17 - Deep North". A key repeated in the file keeps its
        /// last value.
        /// </summary>
        private readonly Dictionary<string,string> originalValues = new Dictionary<string,string>();
        /// <summary>
        /// Two favorite slots, bound by InitializeFavorites as Favorite1 and Favorite2.
        /// </summary>
        private readonly ConfigEntry<string>[] favorites = new ConfigEntry<string>[2];

        /// <summary>
        /// The order matters. The raw file is read before any Bind, so originalValues reflects what
        /// was on disk. HideClouds must be bound before InitializeEnvironment because the cloud
        /// migration reads it.
        /// </summary>
        public Settings(ConfigFile c) {
            file=c;
            PreserveEnvironmentConfig(c);
            // Outside the batch methods, each individual setter persists immediately.
            c.SaveOnConfigSet = true;
            // Restricted to the names in SolarLunar.Qualities. Changing it does not rebuild
            // anything until ApplyQuality is called.
            Quality = c.Bind("11 - Experience","Quality","Balanced",
                new ConfigDescription("Graphics quality: direct sky mesh detail, maximum update rate and Moon definition. Ultra45/60/90 are optional demanding levels, not guaranteed game FPS. Use Apply quality in F8 to rebuild resources.", new AcceptableValueList<string>(SolarLunar.Qualities)));
            VisualPreset = c.Bind("11 - Experience","VisualPreset","Custom","Last visual preset selected. Editing controls customizes it; only pressing a preset applies values.");
            Identify=c.Bind("11 - Experience","IdentifyAtReticle",true,"Identify a visible supported object after aiming for one second. GPU sky required. Local setting.");
            GuideNames=c.Bind("11 - Experience","GuideNames",true,"Identify constellation stars/lines after aiming for one second. Requires guides and IdentifyAtReticle. No persistent sky labels.");
            GuideHighlight=c.Bind("11 - Experience","GuideHighlight",true,"Highlight a whole figure after aiming for one second. Requires guides and IdentifyAtReticle.");
            SummerTriangle=c.Bind("11 - Experience","SummerTriangle",false,"Optional Vega-Deneb-Altair asterism. Separate from the 14 main figures.");
            // Float binds with an AcceptableValueRange, here 0–1.
            GuideIdleOpacity=Float(c,"11 - Experience","GuideIdleOpacity",.25f,0,1,
                "Guide brightness when not targeted: 0 hides the teaching overlay until aimed at; 1 restores full background brightness.");
            GuideAnchorsOnly=c.Bind("11 - Experience","GuideAnchorsOnly",false,"Show anchor highlights without connecting lines.");
            Eclipses=c.Bind("15 - Eclipses","Enabled",false,"Opt-in solar/lunar eclipses. Links apparent Sun/Moon size through EclipseScale; keeps previous independent sizes untouched. Requires coherent discs.");
            EclipseNotice=c.Bind("15 - Eclipses","ShowNotice",true,"Optional local banner when a visible eclipse starts. No chat message is sent.");
            EclipseScale=Float(c,"15 - Eclipses","SharedDiameter",3f,1f,15f,"Common apparent size. Moon varies +/-5.5 percent for total/annular eclipses; raid Moon remains independent.");
            // Stored under the server section, unlike the other eclipse keys in "15 - Eclipses".
            EclipseOrbitCycles=Float(c,"6 - Server","EclipseOrbitCycles",6f,2f,24f,"Fictional nodal precession period in lunar cycles. Shared orbit, not a guaranteed event interval. Restart session after changing.");
            StormSea = c.Bind("6 - Server","BloodMoonStormSea",true,"Server option: use native maximum wind and storm-like waves during nocturnal raid blood moons. Affects sailing wind and water physics; install 0.5.4+ on server and all clients. Does not force rain/clouds. Admin debug wind has priority. Local visual opt-out does not disable shared weather.");
            GalaxyWidth=Float(c,"16 - Galaxy","Width",1f,.5f,5f,"Galactic band width; rebuilds local geometry without stretching a texture.");
            GalaxyContrast=Float(c,"16 - Galaxy","Contrast",1f,.3f,3f,"Cloud and dark-lane contrast.");
            GalaxySaturation=Float(c,"16 - Galaxy","Saturation",1f,0,3f,"Milky Way palette saturation: 0 grayscale, 1 original, 3 enhanced; also applies to radiance and particles. GPU only.");
            GalaxyRadiance=Float(c,"16 - Galaxy","Radiance",0f,0,3f,"Optional diffuse glow outside the structured band.");
            GalaxyDensity=Float(c,"16 - Galaxy","BackgroundStars",0f,0,2f,"Additional artistic faint galactic stars, independent of real catalogue objects.");
            GalaxyParticles=c.Bind("16 - Galaxy","Particles",false,"Optional fantasy galactic sparkles; not astronomical dust simulation.");
            GalaxyParticleStrength=Float(c,"16 - Galaxy","ParticleStrength",.35f,0,5f,"Subtle world-clock galactic particle animation strength.");
            CoherentCycle = c.Bind("11 - Experience","CoherentSunMoon", true, "Local coherent Sun/Moon reference cycle. Equinoctial model with optional inclined eclipse orbit. Falls back to native discs if unsupported.");
            DaySky = c.Bind("11 - Experience","DaySky", true, "Enhance native daytime atmosphere without changing biome weather presets.");
            CopperAtmosphere = c.Bind("11 - Experience","CopperAtmosphere", true, "Local copper sky, fog and ambient-light tint during synchronized blood moon.");
            LocalBloodEnabled=c.Bind("5 - Blood moon","ShowBloodMoon",true,"Local visual opt-out: disables raid Moon, copper tint, raid darkening and raid banner for this player only. Does not change server raids or other players.");
            BloodDarkening=Float(c,"5 - Blood moon","Darkening",.2f,0,1,"Local nighttime raid darkening: 0 keeps normal lighting; 1 strongest with readability floors. New profiles default to 20 percent; existing values retained. Separate from luminance-preserving copper tint.");
            // Lives in the discs section but is also the BloodMoonDiameter used by MoonDiameterAt
            // and by eclipse evaluation.
            LocalBloodSize=Float(c,"12 - Discs","BloodMoonDiameter",15f,1f,40f,"Blood Moon diameter on the same reference scale as Sun/Moon, not multiplied by normal Moon. Local appearance only.");
            CopperStrength=Float(c,"11 - Experience","CopperStrength",.35f,0,1,"Copper atmosphere strength; render-time only, restored after each camera.");
            SunSize=Float(c,"12 - Discs","SunDiameter",3f,1f,15f,"Solar apparent diameter. New shared scale: 1 is the reference disc, default 3.");
            MoonDiameter=Float(c,"12 - Discs","MoonDiameter",3.3f,1f,15f,"Independent lunar diameter on the solar reference scale; used when unlinked.");
            LinkMoonToSun=c.Bind("12 - Discs","LinkMoonToSun",true,"Keep the Moon proportional when changing Sun size. Editing the Moon slider adjusts the ratio.");
            // The range 1/15–15 lets the linked result reach any diameter between 1 and 15 for Sun
            // sizes between 1 and 15.
            MoonSunRatio=Float(c,"12 - Discs","MoonSunRatio",1.1f,1f/15f,15f,"Linked Moon/Sun diameter ratio. Result is limited to the 1-15 lunar range.");
            SunHalo=Float(c,"12 - Discs","SunHalo",2f,2f,15f,"Soft solar halo strength and extent in coherent mode. Alpha remains bounded.");
            DayBrightness=Float(c,"13 - Day sky","Brightness",1f,.1f,3,"Native daytime sky exposure multiplier; 0.1 dark, 1 neutral, 3 bright. Requires supported sky shader.");
            DaySaturation=Float(c,"13 - Day sky","Saturation",1f,0,3,"Native daytime sky tint saturation; 0 grey tint, 1 neutral, 3 vivid. Not a whole-screen colour filter.");
            DayRichness=Float(c,"11 - Experience","DayRichness",.55f,0,1,"Subtle native daytime atmosphere enhancement.");
            TwilightWarmth=Float(c,"11 - Experience","TwilightWarmth",.6f,0,3,"Warm dawn/dusk sky tint.");
            SkyGain=Float(c,"10 - Visual detail","SkyGain",3.2f,.5f,8,"Extra celestial-field exposure, applied on top of the existing star brightness.");
            StarSize=Float(c,"10 - Visual detail","StarSize",1.6f,.8f,3,"Star point size. GPU geometry updates live; CPU fallback needs restart.");
            PlanetGain=Float(c,"10 - Visual detail","PlanetGain",3,.5f,6,"Additional planet brightness; planets have steady, distinct halos.");
            PlanetSize=Float(c,"10 - Visual detail","PlanetSize",2.3f,1,4,"Planet point/halo size; artistic enhancement, not telescope-resolved discs.");
            GuideGain=Float(c,"10 - Visual detail","GuideGain",1,.2f,3,"Brightness of thicker constellation lines and anchor stars.");
            MilkyWayPalette=c.Bind("10 - Visual detail","MilkyWayPalette","Boreal Blue",new ConfigDescription("Artistic diffuse-band palette; catalogue star colours remain unchanged.",new AcceptableValueList<string>("Neutral","Boreal Blue","Copper","Amethyst","Emerald")));
            PlanetColorStrength=Float(c,"10 - Visual detail","PlanetColorStrength",1,0,2,"Planet tint emphasis: 0 white, 1 natural-inspired colours, 2 stronger artistic contrast.");
            GalacticGlow=Float(c,"10 - Visual detail","GalacticGlow",.45f,0,3,"Procedural Milky Way clouds and dark lane; GPU live control, CPU restart. Set zero to hide.");
            DeepSky=c.Bind("10 - Visual detail","DeepSky",true,"Approximate Andromeda glow and Pleiades reflection haze, GPU only. Artistic reconstruction at catalogue directions.");
            DeepSkyGain=Float(c,"10 - Visual detail","DeepSkyGain",1,.2f,5,"Diffuse deep-sky object exposure.");
            MeteorDensity=Float(c,"10 - Visual detail","MeteorDensity",6,1,12,"Local cosmetic rate multiplier; same settings and world clock give the same schedule. Server base rate zero still disables all meteors.");
            MeteorGain=Float(c,"10 - Visual detail","MeteorGain",2,.5f,4,"Meteor head/trail brightness.");
            TwilightLength=Float(c,"10 - Visual detail","TwilightLength",1.8f,1,2.5f,"Twilight fade duration multiplier. 1.8 keeps stars longer at dawn; noon black except opt-in near-total solar eclipses.");
            MoonGain=Float(c,"10 - Visual detail","MoonGain",1.2f,.5f,2,"Additional lunar brightness.");
            MoonScale=Float(c,"10 - Visual detail","MoonScale",1.12f,1,1.6f,"Slightly larger normal Moon; blood Moon remains relative to the normal disc.");
            Theme=c.Bind("9 - Interface","Theme","Boreal Night",new ConfigDescription("F8 panel palette. All interactive states use the selected theme.",new AcceptableValueList<string>("Boreal Night","Nordic Bronze","Blood Moon")));
            UiScale=Float(c,"9 - Interface","Scale",1,.5f,1.4f,"F8 panel scale, in addition to automatic screen scaling.");
            WindowX=Float(c,"9 - Interface","WindowX",.5f,0,1,"Horizontal window position within the available screen space. 0=left, 1=right.");
            WindowY=Float(c,"9 - Interface","WindowY",.5f,0,1,"Vertical window position within the available screen space. 0=top, 1=bottom.");
            Enabled = c.Bind("1 - Client","Enabled", true, "Activer le rendu local / Enable local sky rendering. Does not disable the server broadcaster.");
            ConstellationLines = c.Bind("2 - Stars","ConstellationGuide", false, "Optional 14 constellation/asterism figures and a separate Summer Triangle. Off by default; toggle in the F8 panel.");
            HideTree = c.Bind("8 - Panorama","HideYggdrasil", false, "Masquer localement Yggdrasil dans le ciel / Hide the sky tree locally. Default: vanilla tree visible.");
            // Still bound so that InitializeEnvironment can read it as the migration source for
            // the two Show keys.
            HideClouds = c.Bind("8 - Panorama","HideClouds", false, "Retired 0.5.7 migration input only. Use ShowHighClouds and ShowHorizonClouds. Changing this old key after migration has no rendering effect.");
            Gpu = c.Bind("2 - Stars","GpuRendering", true, "GPU animated sky. Disable to use the static CPU catalogue fallback; fallback has no planets or astronomical rotation. Restart required.");
            SkyFps = c.Bind("2 - Stars","SkyUpdateHz", 15, new ConfigDescription("GPU cubemap refresh rate. 15 default; reduce to 5 on slower GPUs.", new AcceptableValueRange<int>(5,30)));
            NorthYaw = Float(c,"2 - Stars","NorthCalibrationDegrees",0,-180,180,"Yaw calibration of native sky sampling. Default +Z north; validate against the map before navigating.");
            MoonWashout = Float(c,"2 - Stars","MoonWashout",.8f,0,1,"Attenuate faint stars on moonlit nights. Visual approximation.");
            Scintillation = Float(c,"2 - Stars","Scintillation",.5f,0,1,"Gentle scintillation in eight star groups. Planets remain steady.");
            Planets=c.Bind("7 - Planets","Enabled",true,"Mercury, Venus, Mars, Jupiter, Saturn. JPL approximate orbits; day zero = J2000, one world day = one ephemeris day. GPU mode only.");
            PlanetBrightness=Float(c,"7 - Planets","Brightness",1,.1f,3,"Planet exposure multiplier; phase and distance affect brightness.");
            MeteorShowers=c.Bind("4 - Meteors","PeriodicShowers",true,"Fictional regular meteor shower: 40 seconds in each 120-second world-clock cycle during the night. GPU mode only.");
            NordicNotice=c.Bind("5 - Blood moon","NordicNotice",false,"Optional Hati-themed raid notice. Cosmetic wording only.");
            Stars = c.Bind("2 - Stars","Enabled", true, "Catalogue reel BSC5P, constellations sans traits / Real BSC5P star catalogue; constellations without connecting lines.");
            Resolution = c.Bind("2 - Stars","CubemapResolution", 1024, new ConfigDescription("256, 512 or 1024. Restart required / Redemarrage requis. 1024 recommended at 1440p; 512 reduces RAM and CPU cost.", new AcceptableValueList<int>(256,512,1024)));
            StarBrightness = Float(c,"2 - Stars","Brightness", 1.25f, .1f, 5, "Multiplicateur d'exposition des etoiles / Star exposure multiplier.");
            MilkyWay = Float(c,"2 - Stars","MilkyWayStrength", 0, 0, 1, "Legacy galactic strength; combined with new GalacticGlow using the larger value. GPU live; CPU restart. Set both to zero to hide.");
            Moon = c.Bind("3 - Moon","Enabled", true, "Phases de lune / Moon phases.");
            MoonBrightness = Float(c,"3 - Moon","Brightness", 1, .1f, 3, "Luminosite du disque / Disc brightness.");
            MoonSize = Float(c,"3 - Moon","SizeMultiplier", 1, .5f, 2, "Taille relative a la lune native / Relative to native moon size.");
            Meteors = c.Bind("4 - Meteors","Enabled", true, "Etoiles filantes cosmétiques / Cosmetic shooting stars.");
            Notice = c.Bind("5 - Blood moon","ShowNotice", true, "Banniere FR/EN au debut du raid nocturne / FR/EN banner on nocturnal raid start.");
            RedStrength = Float(c,"5 - Blood moon","RedStrength", 1, 0, 1, "Intensite de la couleur rouge / Red tint strength.");
            BloodSize = Float(c,"6 - Server","BloodMoonSizeMultiplier", 3, 1, 5, "Diametre de la lune de sang / Blood moon apparent diameter multiplier. Default 3x, intentionally fantastical.");
            Latitude = Float(c,"6 - Server","SkyLatitude", 60, -90, 90, "Latitude du ciel terrestre de reference / Reference Earth sky latitude, degrees. Restart clients after changing.");
            Blood = c.Bind("6 - Server","BloodMoonEnabled", true, "Autorite serveur / Server authoritative. Night AND an active random raid => full red moon worldwide.");
            Cycle = Float(c,"6 - Server","LunarCycleDays", 29.53f, 4, 120, "Duree du cycle en jours de jeu / Cycle in world days, sent to clients.");
            Offset = Float(c,"6 - Server","PhaseOffsetDays", 14.765f, -120, 120, "Decalage lunaire en jours / Phase offset in days. Default starts near full moon.");
            Rate = Float(c,"6 - Server","MeteorsPerMinute", 1, 0, 12, "Frequence par minute de temps du monde (pas par joueur) / Rate per world-time minute.");
            Fade = Float(c,"6 - Server","TransitionSeconds", 4, .5f, 20, "Fondu local en secondes / Local transition seconds, server-defined.");
            Seed = c.Bind("6 - Server","SkySeed", 73129, "Graine des meteores / Shared meteor seed. Does not randomize real star positions. Applied at connection; restart clients after changing.");
            // Must follow the HideClouds bind above. It also subscribes the aurora handlers, so
            // every aurora write after this point triggers them.
            InitializeEnvironment(c);
            InitializeFavorites(c);
            Exclusions = c.Bind("6 - Server","ExcludedEventNames","fimbulwinter,fimbulvinter","Evenements a exclure, noms internes separes par virgules / Excluded event names, comma separated. Boss forced events are not random raids.");
        }
        /// <summary>
        /// Wraps Bind with an AcceptableValueRange of lo to hi. The snapshot loader checks values
        /// against this range.
        /// </summary>
        private static ConfigEntry<float> Float(ConfigFile c, string s, string k, float v, float lo, float hi, string d) { return c.Bind(s,k,v,new ConfigDescription(d,new AcceptableValueRange<float>(lo,hi))); }
        /// <summary>
        /// Parses the file as INI text. Each line is trimmed; lines starting with # or ; are
        /// skipped; [name] sets the section; and a line with = after position 0 is recorded. For
        /// example, "Width = 1.5" under [17 - Deep North] becomes key "17 - Deep North/Width" with
        /// value "1.5". If the file is missing it returns with empty sets. A cloud-migration backup
        /// is copied once. An aurora backup is made when Profiles is absent, is not AP3, fails to
        /// parse, or the Brightness or Color1–3 text is invalid.
        /// </summary>
        private void PreserveEnvironmentConfig(ConfigFile c){originalKeys=new HashSet<string>(StringComparer.Ordinal);if(!File.Exists(c.ConfigFilePath))return;string section="";foreach(string raw in File.ReadAllLines(c.ConfigFilePath)){string l=raw.Trim();if(l.StartsWith("#")||l.StartsWith(";"))continue;if(l.StartsWith("[")&&l.EndsWith("]")){section=l.Substring(1,l.Length-2);continue;}int e=l.IndexOf('=');if(e<=0)continue;string key=section+"/"+l.Substring(0,e).Trim();originalKeys.Add(key);originalValues[key]=l.Substring(e+1).Trim();}string backup=c.ConfigFilePath+".pre-0.5.8.bak";string auroraRaw;Dictionary<string,AuroraMemory.Value> originalAurora;if(NeedsCloudMigration()&&!File.Exists(backup))File.Copy(c.ConfigFilePath,backup);if(!originalValues.TryGetValue("17 - Deep North/Profiles",out auroraRaw)||!auroraRaw.StartsWith("AP3;",StringComparison.Ordinal)||!AuroraMemory.TryParse(auroraRaw,out originalAurora)||InvalidAuroraFloat("Brightness")||InvalidAuroraColor("Color1")||InvalidAuroraColor("Color2")||InvalidAuroraColor("Color3"))PreserveAuroraConfig(c);}
        /// <summary>
        /// Does nothing if the config file does not exist. When the fixed backup name is already
        /// taken, it adds a GUID in "N" format, so earlier backups are never overwritten.
        /// </summary>
        private static void PreserveAuroraConfig(ConfigFile c){string backup=c.ConfigFilePath+".pre-0.5.9-aurora-profiles.bak";if(!File.Exists(c.ConfigFilePath))return;if(File.Exists(backup))backup=c.ConfigFilePath+".pre-0.5.9-aurora-profiles."+Guid.NewGuid().ToString("N")+".bak";File.Copy(c.ConfigFilePath,backup);}
        /// <summary>
        /// True when CloudLayersVersion is missing, not an integer, or below 1. "0" and "abc" need
        /// migration; "1" does not. It reads the pre-bind text, so the answer stays the same after
        /// CloudLayersVersion is bound.
        /// </summary>
        private bool NeedsCloudMigration(){string raw;int version;return !originalValues.TryGetValue("8 - Panorama/CloudLayersVersion",out raw) || !int.TryParse(raw,out version)||version<1;}
        private void InitializeEnvironment(ConfigFile c){
            bool migrate=NeedsCloudMigration();
            // When migrating, both layers default to the inverse of the legacy HideClouds. The
            // default only applies if the key is absent from the file.
            ShowHighClouds=c.Bind("8 - Panorama","ShowHighClouds",migrate ? !HideClouds.Value : true,"Local high cloud layer. Independent of horizon clouds and native aurora.");
            ShowHorizonClouds=c.Bind("8 - Panorama","ShowHorizonClouds",migrate ? !HideClouds.Value : true,"Local horizon cloud layer. Does not change fog, mist, precipitation or weather simulation.");
            CloudLayersVersion=c.Bind("8 - Panorama","CloudLayersVersion",1,"Cloud migration schema. HideClouds is retired; the two Show keys are authoritative.");
            // Raised to at least 1, so the next launch no longer sees a migration as needed.
            if(CloudLayersVersion.Value<1)CloudLayersVersion.Value=1;
            AuroraEnabled=c.Bind("17 - Deep North","ShowAurora",true,"Allow native aurora in Deep North. Never forces visibility, weather or time.");
            AuroraPreset=c.Bind("17 - Deep North","Preset","Vanilla",new ConfigDescription("Vanilla follows live native values. Custom tints native shapes; Curtains/Arcs replace structure masks on the scoped camera material, preserving native weather visibility.",new AcceptableValueList<string>("Vanilla","Custom","Curtains","Arcs")));
            AuroraIntensity=Float(c,"17 - Deep North","Intensity",1f,0,3,"Multiplier of native aurora radiance. Native weather visibility and gradient alpha are preserved.");
            AuroraBrightness=Float(c,"17 - Deep North","Brightness",1f,0,2,"Aurora luminosity. Below 1 dims radiance and compresses HDR peaks; 1 retains the existing appearance; above 1 boosts radiance. Does not change global bloom, weather visibility or gradient alpha.");
            AuroraHue=Float(c,"17 - Deep North","HueDegrees",0f,-180,180,"Relative hue rotation of both animated native gradients; 0 retains native hues.");
            AuroraSaturation=Float(c,"17 - Deep North","Saturation",1f,0,2,"Relative native saturation with luminance preserved.");
            AuroraWidth=Float(c,"17 - Deep North","Width",1f,.25f,3,"Relative horizontal scale of Curtains/Arcs. 1 retains design scale.");
            AuroraHeight=Float(c,"17 - Deep North","Height",1f,.25f,2,"Relative vertical thickness of Curtains/Arcs above the native start altitude.");
            AuroraDensity=Float(c,"17 - Deep North","Density",1,0,3,"Relative curtain/arc band thickness, independent of brightness. 0 hides its structure; texture refresh waits until slider input settles.");
            AuroraColorCount=c.Bind("17 - Deep North","ColorCount",0,new ConfigDescription("0 uses the selected design palette; 1-3 use the selected RGB gradient stops.",new AcceptableValueRange<int>(0,3)));
            AuroraColor1=c.Bind("17 - Deep North","Color1","#32FF80","First gradient colour, #RRGGBB. Included in the per-design memory.");
            AuroraColor2=c.Bind("17 - Deep North","Color2","#36CBDD","Second gradient colour, #RRGGBB.");
            AuroraColor3=c.Bind("17 - Deep North","Color3","#BA70FF","Third gradient colour, #RRGGBB.");
            // Invalid originals are reset to their defaults. Floats are judged on the original
            // text rather than the bound value; colors are judged on the bound value. The handlers
            // are not attached yet, so these writes do not trigger AuroraEdited.
            if(InvalidAuroraFloat("Intensity"))AuroraIntensity.Value=1f;if(InvalidAuroraFloat("Brightness"))AuroraBrightness.Value=1f;if(InvalidAuroraFloat("HueDegrees"))AuroraHue.Value=0f;if(InvalidAuroraFloat("Saturation"))AuroraSaturation.Value=1f;if(InvalidAuroraFloat("Width"))AuroraWidth.Value=1f;if(InvalidAuroraFloat("Height"))AuroraHeight.Value=1f;if(InvalidAuroraFloat("Density"))AuroraDensity.Value=1f;if(!AuroraMemory.ValidHex(AuroraColor1.Value))AuroraColor1.Value="#32FF80";if(!AuroraMemory.ValidHex(AuroraColor2.Value))AuroraColor2.Value="#36CBDD";if(!AuroraMemory.ValidHex(AuroraColor3.Value))AuroraColor3.Value="#BA70FF";
            AuroraProfiles=c.Bind("17 - Deep North","Profiles","","AP3 per-design appearance, shape, gradient and luminosity memories. AP1/AP2 remain readable. Included in AS3 favorites; legacy active settings remain authoritative on upgrade.");
            // If the stored memory does not parse, default memories are used. The live aurora keys
            // are then written into the slot of the current preset, so legacy individual settings
            // win over stored memory for the active design before it is serialized back.
            if(!AuroraMemory.TryParse(AuroraProfiles.Value,out auroraProfiles))auroraProfiles=AuroraMemory.Defaults();activeAuroraProfile=AuroraPreset.Value;RememberAurora();AuroraProfiles.Value=AuroraMemory.Serialize(auroraProfiles);
            EnvironmentDiagnostics=c.Bind("18 - Diagnostics","Environment",false,"Opt-in bounded native sky/cloud/aurora adapter diagnostics. No global renderer scan.");
            // Subscribed last, after every initial write. ShowAurora counts as an edit; Preset
            // routes to the design switch instead.
            AuroraIntensity.SettingChanged+=AuroraEdited;AuroraBrightness.SettingChanged+=AuroraEdited;AuroraHue.SettingChanged+=AuroraEdited;AuroraSaturation.SettingChanged+=AuroraEdited;AuroraEnabled.SettingChanged+=AuroraEdited;AuroraPreset.SettingChanged+=AuroraSelectionChanged;
            AuroraWidth.SettingChanged+=AuroraEdited;AuroraHeight.SettingChanged+=AuroraEdited;AuroraDensity.SettingChanged+=AuroraEdited;AuroraColorCount.SettingChanged+=AuroraEdited;AuroraColor1.SettingChanged+=AuroraEdited;AuroraColor2.SettingChanged+=AuroraEdited;AuroraColor3.SettingChanged+=AuroraEdited;
        }
        /// <summary>
        /// A key missing from the file is not invalid. A present value is invalid if it does not
        /// parse under the invariant culture or is NaN or Infinity, so "1,5" counts as invalid. A
        /// color is only invalid when it is present and fails ValidHex.
        /// </summary>
        private bool InvalidAuroraFloat(string key){string raw;if(!originalValues.TryGetValue("17 - Deep North/" + key,out raw))return false;float value;return !float.TryParse(raw,NumberStyles.Float,CultureInfo.InvariantCulture,out value)||float.IsNaN(value)||float.IsInfinity(value);}private bool InvalidAuroraColor(string key){string raw;return originalValues.TryGetValue("17 - Deep North/"+key,out raw)&&!AuroraMemory.ValidHex(raw);}
        /// <summary>
        /// Overwrites the active design's slot with a new value built from all twelve live aurora
        /// entries.
        /// </summary>
        private void RememberAurora(){auroraProfiles[activeAuroraProfile]=new AuroraMemory.Value(AuroraEnabled.Value,AuroraIntensity.Value,AuroraHue.Value,AuroraSaturation.Value){width=AuroraWidth.Value,height=AuroraHeight.Value,density=AuroraDensity.Value,brightness=AuroraBrightness.Value,colors=AuroraColorCount.Value,color1=AuroraColor1.Value,color2=AuroraColor2.Value,color3=AuroraColor3.Value};}
        /// <summary>
        /// Writes all twelve fields. Each write raises SettingChanged, so callers set
        /// restoringAurora first to keep AuroraEdited from re-recording partial state.
        /// </summary>
        private void RestoreAuroraValues(AuroraMemory.Value values){AuroraEnabled.Value=values.enabled;AuroraIntensity.Value=values.intensity;AuroraBrightness.Value=values.brightness;AuroraHue.Value=values.hue;AuroraSaturation.Value=values.saturation;AuroraWidth.Value=values.width;AuroraHeight.Value=values.height;AuroraDensity.Value=values.density;AuroraColorCount.Value=values.colors;AuroraColor1.Value=values.color1;AuroraColor2.Value=values.color2;AuroraColor3.Value=values.color3;}
        /// <summary>
        /// Accepts slots 0–2 and valid hex only, and returns false otherwise. The stored text is
        /// uppercased, so "#36cbdd" becomes "#36CBDD". The write fires AuroraEdited, which records
        /// the change in the profile memory.
        /// </summary>
        public bool SetAuroraColor(int slot,string hex){if(slot<0||slot>2||!AuroraMemory.ValidHex(hex))return false;(slot==0?AuroraColor1:slot==1?AuroraColor2:AuroraColor3).Value=hex.ToUpperInvariant();return true;}
        /// <summary>
        /// Editing a control while "Vanilla" is selected switches to "Custom", except when toggling
        /// ShowAurora. activeAuroraProfile changes first, so the edited values land in the Custom
        /// slot and the Vanilla memory stays intact. The guard stops the preset write from
        /// re-entering the design switch.
        /// </summary>
        private void AuroraEdited(object sender,EventArgs args){if(restoringAurora)return;bool save=file.SaveOnConfigSet;file.SaveOnConfigSet=false;restoringAurora=true;try{if(AuroraPreset.Value=="Vanilla" && !ReferenceEquals(sender,AuroraEnabled)){activeAuroraProfile="Custom";AuroraPreset.Value="Custom";}RememberAurora();AuroraProfiles.Value=AuroraMemory.Serialize(auroraProfiles);}finally{restoringAurora=false;file.SaveOnConfigSet=save;file.Save();}}
        /// <summary>
        /// Fires for any change to Preset, including edits made in the config manager, and loads
        /// that design's remembered values.
        /// </summary>
        private void AuroraSelectionChanged(object sender,EventArgs args){if(!restoringAurora)ApplyAuroraDesign(AuroraPreset.Value);}
        /// <summary>
        /// Throws for unsupported names and does nothing if the design is already active and
        /// selected. When it is reached from AuroraSelectionChanged, Preset already equals design
        /// but activeAuroraProfile is still the old one, so the switch goes ahead. The current
        /// values are stored into the old design before the new design's memory is restored.
        /// </summary>
        public void ApplyAuroraDesign(string design){if(!AuroraMemory.Supported(design))throw new ArgumentOutOfRangeException("design");if(activeAuroraProfile==design&&AuroraPreset.Value==design)return;bool save=file.SaveOnConfigSet;file.SaveOnConfigSet=false;restoringAurora=true;try{RememberAurora();AuroraMemory.Value remembered=auroraProfiles[design];activeAuroraProfile=design;RestoreAuroraValues(remembered);AuroraPreset.Value=design;AuroraProfiles.Value=AuroraMemory.Serialize(auroraProfiles);}finally{restoringAurora=false;file.SaveOnConfigSet=save;file.Save();}}
        /// <summary>
        /// Two separate writes. With auto-save on, each one saves.
        /// </summary>
        public void SetClouds(bool high,bool horizon){ShowHighClouds.Value=high;ShowHorizonClouds.Value=horizon;}
        /// <summary>
        /// Stores the current values under the old design, then applies enabled true, intensity 1,
        /// hue 0 and saturation 1 as Vanilla and records them as its memory.
        /// </summary>
        public void ResetAurora(){bool save=file.SaveOnConfigSet;file.SaveOnConfigSet=false;restoringAurora=true;try{RememberAurora();activeAuroraProfile="Vanilla";RestoreAuroraValues(new AuroraMemory.Value(true,1,0,1));AuroraPreset.Value="Vanilla";RememberAurora();AuroraProfiles.Value=AuroraMemory.Serialize(auroraProfiles);}finally{restoringAurora=false;file.SaveOnConfigSet=save;file.Save();}}
        /// <summary>
        /// Slots default to empty, which HasFavorite treats as an empty slot.
        /// </summary>
        private void InitializeFavorites(ConfigFile c) { for(int i=0;i<favorites.Length;i++) favorites[i]=c.Bind("14 - Favorites","Favorite"+(i+1),"","Personal visual snapshot. Use Save/Load in F8; quality, interface and server settings are excluded."); }
        /// <summary>
        /// Defines what snapshots contain and what the loader accepts. The loader skips keys
        /// missing from this list, so adding an entry here does not break older snapshots.
        /// </summary>
        private ConfigEntryBase[] VisualEntries() { return new ConfigEntryBase[]{Stars,Moon,Planets,Meteors,MeteorShowers,HideTree,ShowHighClouds,ShowHorizonClouds,AuroraEnabled,AuroraIntensity,AuroraHue,AuroraSaturation,AuroraPreset,AuroraProfiles,AuroraWidth,AuroraHeight,AuroraDensity,AuroraBrightness,AuroraColorCount,AuroraColor1,AuroraColor2,AuroraColor3,ConstellationLines,Identify,GuideNames,GuideAnchorsOnly,GuideHighlight,SummerTriangle,GuideIdleOpacity,CoherentCycle,DaySky,CopperAtmosphere,LocalBloodEnabled,Notice,NordicNotice,StarBrightness,MilkyWay,MoonBrightness,PlanetBrightness,MoonWashout,Scintillation,SkyGain,StarSize,PlanetGain,PlanetSize,GuideGain,GalacticGlow,DeepSky,DeepSkyGain,MeteorDensity,MeteorGain,TwilightLength,MoonGain,LocalBloodSize,CopperStrength,BloodDarkening,SunSize,SunHalo,DayRichness,TwilightWarmth,MoonDiameter,MoonSunRatio,LinkMoonToSun,DayBrightness,DaySaturation,RedStrength,MilkyWayPalette,PlanetColorStrength,Eclipses,EclipseNotice,EclipseScale,GalaxyWidth,GalaxyContrast,GalaxySaturation,GalaxyRadiance,GalaxyDensity,GalaxyParticles,GalaxyParticleStrength}; }
        /// <summary>
        /// Builds the same "section/key" form used by originalValues and the snapshot keys.
        /// </summary>
        private static string EntryKey(ConfigEntryBase entry) { return entry.Definition.Section+"/"+entry.Definition.Key; }
        /// <summary>
        /// Base64 of UTF-8 keeps ';' and ':' inside keys or values from breaking the field split in
        /// the loader.
        /// </summary>
        private static string Encode(string value) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(value)); }
        private static string Decode(string value) { return Encoding.UTF8.GetString(Convert.FromBase64String(value)); }
        /// <summary>
        /// False for slots out of range as well as for empty slots.
        /// </summary>
        public bool HasFavorite(int slot) { return slot>=0 && slot<favorites.Length && !string.IsNullOrEmpty(favorites[slot].Value); }
        /// <summary>
        /// Throws for a bad slot. Before overwriting an older, non-AS3 snapshot it backs up the
        /// whole file. The format is "AS3" followed, for each entry, by ";" plus base64 key, ":"
        /// and base64 value.
        /// </summary>
        public void SaveFavorite(int slot) {
            if(slot<0||slot>=favorites.Length) throw new ArgumentOutOfRangeException("slot");
            if(HasFavorite(slot) && !favorites[slot].Value.StartsWith("AS3;",StringComparison.Ordinal)) PreserveAuroraConfig(file);
            StringBuilder builder=new StringBuilder("AS3");
            foreach(ConfigEntryBase entry in VisualEntries()) builder.Append(';').Append(Encode(EntryKey(entry))).Append(':').Append(Encode(entry.GetSerializedValue()));
            favorites[slot].Value=builder.ToString(); file.Save();
        }
        /// <summary>
        /// Slot 0 is labelled "Favorite 1", and that label becomes the VisualPreset value on
        /// success.
        /// </summary>
        public bool LoadFavorite(int slot) {
            if(!HasFavorite(slot)) return false;
            return LoadVisualSnapshot(favorites[slot].Value,"Favorite "+(slot+1).ToString(CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Runs in two phases. First every field is parsed and validated into updates without
        /// touching any entry, so a failure returns false with nothing changed. Only then are all
        /// values written in one batch.
        /// </summary>
        private bool LoadVisualSnapshot(string snapshot,string label) {
            Dictionary<string,ConfigEntryBase> entries=new Dictionary<string,ConfigEntryBase>();
            foreach(ConfigEntryBase entry in VisualEntries()) entries.Add(EntryKey(entry),entry);
            Dictionary<ConfigEntryBase,object> updates=new Dictionary<ConfigEntryBase,object>();Dictionary<string,AuroraMemory.Value> importedAurora=null;
            try{
                // AS1, AS2 and AS3 headers are accepted. Any other header rejects the snapshot.
                string[] fields=snapshot.Split(';');if(fields[0]!="AS1"&&fields[0]!="AS2"&&fields[0]!="AS3")return false;bool? importedClouds=null;
                for(int i=1;i<fields.Length;i++) {
                    string[] parts=fields[i].Split(':');
                    if(parts.Length!=2)return false;string key=Decode(parts[0]);
                    // The legacy HideClouds field may appear at most once. It is turned into Show
                    // values after parsing.
                    if(key=="8 - Panorama/HideClouds") { if(importedClouds.HasValue)return false;importedClouds=(bool)TomlTypeConverter.ConvertToValue(Decode(parts[1]),typeof(bool));continue; }
                    // Unknown keys are ignored. A repeated known key rejects the whole snapshot.
                    ConfigEntryBase entry; if(!entries.TryGetValue(key,out entry))continue;if(updates.ContainsKey(entry))return false;
                    object value=TomlTypeConverter.ConvertToValue(Decode(parts[1]),entry.SettingType);
                    if(value is float) { float number=(float)value; if(float.IsNaN(number)||float.IsInfinity(number))return false; }
                    // Values are checked against the bound range or list and rejected rather than
                    // clamped. For example, SunDiameter 20 fails the 1–15 range.
                    if(entry.Description.AcceptableValues!=null && !entry.Description.AcceptableValues.IsValid(value))return false;
                    if(ReferenceEquals(entry,AuroraColor1)||ReferenceEquals(entry,AuroraColor2)||ReferenceEquals(entry,AuroraColor3)) if(!AuroraMemory.ValidHex((string)value))return false;
                    updates.Add(entry,value);
                }
                object profileRaw; if(updates.TryGetValue(AuroraProfiles,out profileRaw)) {
                    // AP1 memories take their appearance fields from the current memory, and any
                    // non-AP3 memory keeps the current brightness.
                    if(!AuroraMemory.TryParse((string)profileRaw,out importedAurora))return false;bool migrateLegacy=((string)profileRaw).StartsWith("AP1;",StringComparison.Ordinal),preserveBrightness=!((string)profileRaw).StartsWith("AP3;",StringComparison.Ordinal);
                    foreach(string design in AuroraMemory.Designs) { AuroraMemory.Value imported=importedAurora[design],existing=auroraProfiles[design];if(migrateLegacy) { imported.width=existing.width;imported.height=existing.height;imported.density=existing.density;imported.colors=existing.colors;imported.color1=existing.color1;imported.color2=existing.color2;imported.color3=existing.color3; }if(preserveBrightness) imported.brightness=existing.brightness;importedAurora[design]=imported; }
                    // The snapshot must also carry the preset, enabled, intensity, hue and
                    // saturation, and these must agree with the imported memory for that preset.
                    object presetRaw,enabledRaw,intensityRaw,hueRaw,saturationRaw; if(!updates.TryGetValue(AuroraPreset,out presetRaw)||!updates.TryGetValue(AuroraEnabled,out enabledRaw)||!updates.TryGetValue(AuroraIntensity,out intensityRaw)||!updates.TryGetValue(AuroraHue,out hueRaw)||!updates.TryGetValue(AuroraSaturation,out saturationRaw))return false;
                    AuroraMemory.Value active=importedAurora[(string)presetRaw];
                    if(active.enabled!=(bool)enabledRaw||!AuroraSnapshotNumber(active.intensity,(float)intensityRaw)||!AuroraSnapshotNumber(active.hue,(float)hueRaw)||!AuroraSnapshotNumber(active.saturation,(float)saturationRaw))return false;
                    // Legacy snapshots have missing appearance filled from memory, then the full
                    // appearance must match the chosen design within tolerance.
                    if(migrateLegacy) RetainMissingAuroraAppearance(updates,active);if(preserveBrightness&&!updates.ContainsKey(AuroraBrightness))updates.Add(AuroraBrightness,active.brightness);if(!AuroraAppearanceMatches(updates,active))return false;
                } else {
                    // An AS3 snapshot always includes Profiles, so one without it is rejected, as
                    // is a snapshot with nothing usable. Missing appearance is taken from the
                    // memory of the selected design.
                    if(fields[0]=="AS3")return false;if(updates.Count==0 && importedClouds==null)return false;
                    object selectedRaw;string selected=updates.TryGetValue(AuroraPreset,out selectedRaw)?(string)selectedRaw:AuroraPreset.Value;RetainMissingAuroraAppearance(updates,auroraProfiles[selected]);
                }
                // Each Show key is derived only if the snapshot did not set it. A legacy hide
                // value of true becomes false for both layers.
                if(importedClouds.HasValue) { if(!updates.ContainsKey(ShowHighClouds))updates.Add(ShowHighClouds,!importedClouds.Value);if(!updates.ContainsKey(ShowHorizonClouds))updates.Add(ShowHorizonClouds,!importedClouds.Value); }
            }catch(FormatException){return false;}catch(ArgumentException){return false;}catch(OverflowException){return false;}
            if(updates.Count==0)return false;
            bool save=file.SaveOnConfigSet; file.SaveOnConfigSet=false;
            try {
                // The current values are first stored under the old design. Writes go through
                // BoxedValue with the handlers suppressed. The memory is then replaced, the active
                // design follows the resulting Preset, and that slot is re-recorded so the memory
                // matches the live entries before serialization.
                restoringAurora=true;RememberAurora();foreach(KeyValuePair<ConfigEntryBase,object> update in updates) update.Key.BoxedValue=update.Value;if(importedAurora!=null) auroraProfiles=importedAurora;activeAuroraProfile=AuroraPreset.Value;RememberAurora();AuroraProfiles.Value=AuroraMemory.Serialize(auroraProfiles);VisualPreset.Value=label;
            } finally { restoringAurora=false;file.SaveOnConfigSet=save; file.Save(); }
            return true;
        }
        /// <summary>
        /// Fills in only the appearance fields that the snapshot did not supply.
        /// </summary>
        private void RetainMissingAuroraAppearance(Dictionary<ConfigEntryBase,object> updates,AuroraMemory.Value v){
            Keep(updates,AuroraWidth,v.width);Keep(updates,AuroraHeight,v.height);Keep(updates,AuroraDensity,v.density);Keep(updates,AuroraBrightness,v.brightness);Keep(updates,AuroraColorCount,v.colors);Keep(updates,AuroraColor1,v.color1);Keep(updates,AuroraColor2,v.color2);Keep(updates,AuroraColor3,v.color3);
        }
        /// <summary>
        /// A field matches only if it is present in the updates and equal to the stored one. Floats
        /// use AuroraSnapshotNumber; other types use Equals.
        /// </summary>
        private bool AuroraAppearanceMatches(Dictionary<ConfigEntryBase,object> updates,AuroraMemory.Value v){
            Func<ConfigEntryBase,object,bool> match=(entry,value)=>{object imported;return updates.TryGetValue(entry,out imported)&&(imported is float && value is float? AuroraSnapshotNumber((float)imported,(float)value):imported.Equals(value));};
            return match(AuroraWidth,v.width)&&match(AuroraHeight,v.height)&&match(AuroraDensity,v.density)&&match(AuroraBrightness,v.brightness)&&match(AuroraColorCount,v.colors)&&match(AuroraColor1,v.color1)&&match(AuroraColor2,v.color2)&&match(AuroraColor3,v.color3);
        }
        /// <summary>
        /// Relative tolerance of 2e-6 scaled by max(1, |a|, |b|). For 0.5 and 0.500001, the limit
        /// is 2e-6 and the difference is 1e-6, so they match. For 180 and 180.0003, the limit is
        /// 0.00036, so they match as well.
        /// </summary>
        private static bool AuroraSnapshotNumber(float a,float b){float scale=Math.Max(1f,Math.Max(Math.Abs(a),Math.Abs(b)));return Math.Abs(a-b)<=2e-6f*scale;}
        /// <summary>
        /// Adds only when absent, so values already in the snapshot always take priority.
        /// </summary>
        private static void Keep(Dictionary<ConfigEntryBase,object> updates,ConfigEntryBase entry,object value){if(!updates.ContainsKey(entry))updates.Add(entry,value);}
    }
}
