/*
 * Renders a night sky of catalogue stars, a procedural Milky Way, constellation guides, planets
 * and meteors as additive meshes replayed into a Unity CommandBuffer. Construction loads an
 * embedded star catalogue into static meshes and builds the galactic band meshes; Update rebuilds
 * these when the matching settings change. Update also recomputes the equatorial-to-horizontal
 * rotation, sets per-draw gains in property blocks and refills the planet, meteor and particle
 * meshes, skipping work when too little has changed. Draw then issues every mesh with those
 * blocks, passing each through the shared HorizonField first. The nested Builder accumulates
 * vertices, colours and triangles and hands them to HorizonField.Capture.
 */
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Math = System.Math;

namespace AstralSkies;

internal sealed class GpuSky : System.IDisposable {
    readonly Settings config;
    public Matrix4x4 Rotation { get; private set; } = Matrix4x4.identity;
    Matrix4x4 calibration = Matrix4x4.identity;
    Material material;
    /// <summary>
    /// Eight star meshes: a star's bucket is its magnitude band times two plus the parity of its
    /// id, so each band is split into two halves that Update flickers out of step.
    /// </summary>
    readonly Mesh[] stars = new Mesh[8];
    readonly MaterialPropertyBlock[] properties = new MaterialPropertyBlock[8];
    readonly HorizonField horizon = new HorizonField();
    /// <summary>
    /// refresh is how many updates per second the quality allows; segments is the ring resolution
    /// used for star and anchor spots.
    /// </summary>
    readonly int refresh, segments;
    readonly string quality;
    float builtStarSize;
    Mesh galaxyHalo, galaxyStars, galaxyParticles;
    readonly MaterialPropertyBlock galaxyHaloProperties = new MaterialPropertyBlock();
    readonly MaterialPropertyBlock galaxyStarProperties = new MaterialPropertyBlock();
    readonly MaterialPropertyBlock particleProperties = new MaterialPropertyBlock();
    readonly Builder particleBuilder;
    /// <summary>
    /// The built values snapshot the galaxy settings so Update can spot changes, and
    /// nextGalaxyBuild spaces galaxy rebuilds at least 0.25 seconds apart.
    /// </summary>
    float builtWidth, builtContrast, builtDensity, nextGalaxyBuild;
    Vector3 galaxyPole, galaxyA, galaxyB;
    /// <summary>
    /// Negative while constellation lines are off or the sky is invisible; otherwise the unscaled
    /// time when the staged reveal began.
    /// </summary>
    float guideStarted = -1;
    /// <summary>
    /// Each of the twelve meshes holds one twelfth of the length of every guide path, so fading
    /// them in order draws each path from its first star to its last.
    /// </summary>
    readonly Mesh[] guideLines = new Mesh[12];
    readonly MaterialPropertyBlock[] lineProperties = new MaterialPropertyBlock[12];
    /// <summary>
    /// One line mesh and one anchor mesh per figure, used when a single figure is highlighted and,
    /// for figure 14, for the separate triangle overlay.
    /// </summary>
    readonly Mesh[] focusLines = new Mesh[GuideCatalog.Figures.Length];
    readonly Mesh[] focusAnchors = new Mesh[GuideCatalog.Figures.Length];
    readonly MaterialPropertyBlock focusProperties = new MaterialPropertyBlock();
    readonly MaterialPropertyBlock triangleProperties = new MaterialPropertyBlock();
    int focusedGuide = -1;
    float focusStrength;
    /// <summary>
    /// The index is stored as given; Draw uses it only when GuideCatalog.Visible accepts it.
    /// Strength is clamped to 0..1.
    /// </summary>
    public void SetGuideFocus(int index, float strength) { focusedGuide = index; focusStrength = Mathf.Clamp01(strength); }
    /// <summary>
    /// Starts at -1 rather than 0 so the first Update cannot take the invisible early exit; Draw
    /// also skips everything while this is zero or below.
    /// </summary>
    float previousVisibility = -1;

    Mesh dynamicMesh, galaxy, constellations, deepSky;
    readonly MaterialPropertyBlock fadeProperties = new MaterialPropertyBlock();
    readonly MaterialPropertyBlock guideProperties = new MaterialPropertyBlock();
    readonly MaterialPropertyBlock galaxyProperties = new MaterialPropertyBlock();
    readonly MaterialPropertyBlock deepProperties = new MaterialPropertyBlock();
    readonly Builder dynamicBuilder;
    /// <summary>
    /// NaN makes the first day-change comparison false, so the first Update cannot be throttled
    /// away.
    /// </summary>
    double previousDay = double.NaN;
    float nextFrame;
    /// <summary>
    /// One magnitude per star bucket, shared by each parity pair, standing for its band when
    /// estimating moonlight washout.
    /// </summary>
    readonly float[] representativeMag = { 0.5f, 0.5f, 2.5f, 2.5f, 4.5f, 4.5f, 6f, 6f };

    /// <summary>
    /// If Initialize throws, Dispose destroys whatever meshes and material were already made before
    /// the exception is passed on.
    /// </summary>
    public GpuSky(Settings settings, string activeQuality) {
        config = settings;
        quality = activeQuality;
        dynamicBuilder = new Builder(horizon, true);
        particleBuilder = new Builder(horizon, true) { Segments = 8 };
        refresh = SolarLunar.Refresh(quality);
        segments = SolarLunar.StarSegments(quality);
        dynamicBuilder.Segments = segments;
        try { Initialize(); }
        catch { Dispose(); throw; }
    }
    /// <summary>
    /// Sets up an additive material on the built-in coloured shader, then builds the catalogue, the
    /// dynamic mesh and the galaxy; an unsupported shader throws here, which the constructor
    /// handles.
    /// </summary>
    void Initialize() {
        Shader shader = Shader.Find("Hidden/Internal-Colored");
        if (!shader || !shader.isSupported) throw new System.NotSupportedException("GPU sky shader unavailable");
        material = new Material(shader) { name = "AstralSkies radial lights", hideFlags = HideFlags.HideAndDontSave };
        // One/One blending sums overlapping glows, so the vertex alpha that Builder zeroes has no
        // effect and draw order does not change the summed colour.
        material.SetInt("_SrcBlend", (int)BlendMode.One);
        material.SetInt("_DstBlend", (int)BlendMode.One);
        material.SetInt("_Cull", (int)CullMode.Off);
        material.SetInt("_ZWrite", 0); material.SetInt("_ZTest", (int)CompareFunction.LessEqual);
        material.SetColor("_Color", Color.white);
        BuildCatalogue();
        dynamicMesh = NewMesh("Planets and meteors"); dynamicMesh.MarkDynamic();
        BuildDiffuseSky();
    }
    /// <summary>
    /// Also run again from Update when StarSize changes: meshes and property blocks are created
    /// only when missing and are otherwise refilled in place.
    /// </summary>
    void BuildCatalogue() {
        builtStarSize = config.StarSize.Value;
        var points = new System.Collections.Generic.Dictionary<int, Vector3>();
        var builders = new Builder[8];
        for (int i = 0; i < 8; i++) { builders[i] = new Builder(horizon, false) { Segments = segments }; properties[i] ??= new MaterialPropertyBlock(); }
        // Each data line holds id, right ascension and declination in degrees, magnitude and B-V
        // colour index; blank lines and lines starting with # are skipped.
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AstralSkies.stars.csv"))
        using (var reader = new StreamReader(stream)) {
            string line;
            while ((line = reader.ReadLine()) != null) {
                if (line.Length == 0 || line[0] == '#') continue;
                string[] f = line.Split(',');
                int id = int.Parse(f[0], System.Globalization.CultureInfo.InvariantCulture);
                double ra = double.Parse(f[1], System.Globalization.CultureInfo.InvariantCulture) * (Math.PI / 180), dec = double.Parse(f[2], System.Globalization.CultureInfo.InvariantCulture) * (Math.PI / 180);
                double mag = double.Parse(f[3], System.Globalization.CultureInfo.InvariantCulture), bv = double.Parse(f[4], System.Globalization.CultureInfo.InvariantCulture);
                // Unit vector in equatorial axes with x toward right ascension 0 and z toward the
                // celestial pole; for example ra 90° and dec 0 give (0, 1, 0).
                Vector3 d = new Vector3((float)(System.Math.Cos(dec) * System.Math.Cos(ra)), (float)(System.Math.Cos(dec) * System.Math.Sin(ra)), (float)System.Math.Sin(dec));
                // Positions are kept by id for the constellation pass; a repeated id replaces the
                // stored position, though both stars are still drawn.
                points[id] = d;
                // Estimates temperature from B-V: bv 0 gives 4600 × (1/1.7 + 1/0.62) ≈ 10100 K, bv
                // 0.65 gives about 5800 K.
                double temperature = 4600 * (1 / (0.92 * bv + 1.7) + 1 / (0.92 * bv + 0.62));
                var color = Color.Lerp(Color.white, SkyTextures.TemperatureColor(temperature), 0.4f);
                // Stars fainter than magnitude 2 share the base radius 1.15; brighter ones gain
                // 0.14 per magnitude, so magnitude -1.46 gets about 1.63, all scaled by
                // StarSize/1024.
                float radius = (1.15f + (float)System.Math.Max(0, 2 - mag) * .14f) * builtStarSize / 1024f;
                // Bands split at 1.5, 3.5 and 5.5; for example magnitude 2.0 with id 7 lands in
                // band 1, odd, bucket 3.
                int bucket = (mag < 1.5 ? 0 : mag < 3.5 ? 1 : mag < 5.5 ? 2 : 3) * 2 + (id & 1);
                // Brightness is baked into the vertex colour through the stellar flux; Update only
                // sets a per-bucket multiplier on top.
                builders[bucket].Spot(d, radius, color * (float)Astronomy.StellarFlux(mag));
            }
        }
        for (int i = 0; i < 8; i++) {
            if (!stars[i]) stars[i] = NewMesh("Catalogue " + i);
            builders[i].Apply(stars[i]);
        }
        // Despite its name this builder collects the anchor spots of every guide star shown in the
        // general overlay.
        var lines = new Builder(horizon, false) { Segments = segments };
        var visibleGuide = new HashSet<int>();
        var lineBuckets = new Builder[12];
        for (int i = 0; i < 12; i++) { lineBuckets[i] = new Builder(horizon, false); lineProperties[i] ??= new MaterialPropertyBlock(); }
        // Figure 14 gets its own focus meshes but is kept out of the shared anchors and reveal
        // buckets, since Draw shows it only under the SummerTriangle setting.
        for (int f = 0; f < GuideCatalog.Figures.Length; f++) {
            var specific = new Builder(horizon, false);
            var anchors = new Builder(horizon, false) { Segments = segments };
            foreach (int id in GuideCatalog.Members[f]) {
                anchors.Spot(points[id], .0034f, new Color(.09f, .14f, .16f));
                if (f != 14) visibleGuide.Add(id);
            }
            foreach (int[] path in GuideCatalog.Figures[f])
                for (int p = 1; p < path.Length; p++) {
                    Vector3 a = points[path[p - 1]], c = points[path[p]];
                    for (int part = 0; part < 12; part++) {
                        // Each edge is split into twelve slerped pieces so the line follows the
                        // sphere instead of a straight chord between the stars.
                        Vector3 from = Vector3.Slerp(a, c, part / 12f), to = Vector3.Slerp(a, c, (part + 1) / 12f);
                        specific.Line(from, to, .00065f, new Color(.025f, .045f, .055f));
                        // The bucket is the fraction of the whole path reached: for a three-star
                        // path, edge p = 2 and part 6 give (1 + 0.5) / 2 × 12 = 9.
                        if (f != 14) lineBuckets[Math.Min(11, (int)(((p - 1 + part / 12f) / (path.Length - 1)) * 12))].Line(from, to, .00065f, new Color(.025f, .045f, .055f));
                    }
                }
            if (!focusLines[f]) focusLines[f] = NewMesh("Guide focus lines " + f);
            if (!focusAnchors[f]) focusAnchors[f] = NewMesh("Guide focus anchors " + f);
            specific.Apply(focusLines[f]);
            anchors.Apply(focusAnchors[f]);
        }
        // The set drops stars shared by several figures, so no anchor is drawn twice and doubled
        // by additive blending.
        foreach (int id in visibleGuide) lines.Spot(points[id], .0034f, new Color(.09f, .14f, .16f));
        if (!constellations) constellations = NewMesh("Constellation anchors");
        lines.Apply(constellations);
        for (int i = 0; i < 12; i++) {
            if (!guideLines[i]) guideLines[i] = NewMesh("Guide reveal " + i);
            lineBuckets[i].Apply(guideLines[i]);
        }
    }
    /// <summary>
    /// Rebuilds the galaxy cloud, halo, background stars and deep-sky glows from the current width,
    /// contrast and density, which are recorded for change detection.
    /// </summary>
    void BuildDiffuseSky() {
        builtWidth = config.GalaxyWidth.Value; builtContrast = config.GalaxyContrast.Value; builtDensity = config.GalaxyDensity.Value;
        var cloud = new Builder(horizon, false);
        var halo = new Builder(horizon, false);
        // The pole comes from fixed equatorial coordinates; a and b are perpendicular to it and to
        // each other, spanning the band's plane as the longitude axes.
        Vector3 pole = V(CelestialDetail.Equatorial(192.85948, 27.12825)), a = Vector3.Cross(pole, Vector3.up).normalized, b = Vector3.Cross(pole, a);
        galaxyPole = pole; galaxyA = a; galaxyB = b;
        int columns = SolarLunar.GalaxyColumns(quality), rows = SolarLunar.GalaxyRows(quality);
        float haloExpansion = (float)CelestialDetail.GalaxyHaloExpansion(builtWidth);
        // The grid covers all longitudes in columns and latitudes from -0.24 to 0.24 times the
        // width in rows; with width 1 and 8 rows each row spans 0.06 radians.
        for (int column = 0; column < columns; column++) for (int row = 0; row < rows; row++) {
            float l0 = column * 2 * Mathf.PI / columns, l1 = (column + 1) * 2 * Mathf.PI / columns;
            float b0 = (-.24f + row * .48f / rows) * builtWidth, b1 = (-.24f + (row + 1) * .48f / rows) * builtWidth;
            cloud.Quad(BandDirection(a,b,pole,l0,b0), BandDirection(a,b,pole,l1,b0), BandDirection(a,b,pole,l0,b1), BandDirection(a,b,pole,l1,b1),
                BandColor(l0,b0), BandColor(l1,b0), BandColor(l0,b1), BandColor(l1,b1));
            // The halo reuses the grid with latitudes stretched by the expansion factor, but its
            // colours are sampled at unstretched latitudes, spreading the same falloff over a
            // wider strip.
            halo.Quad(BandDirection(a,b,pole,l0,b0*haloExpansion), BandDirection(a,b,pole,l1,b0*haloExpansion), BandDirection(a,b,pole,l0,b1*haloExpansion), BandDirection(a,b,pole,l1,b1*haloExpansion),
                HaloColor(l0,b0), HaloColor(l1,b0), HaloColor(l0,b1), HaloColor(l1,b1));
        }
        if (!galaxy) galaxy = NewMesh("Procedural galactic clouds and dust lane");
        cloud.Apply(galaxy);
        if (!galaxyHalo) galaxyHalo = NewMesh("Galactic radiance");
        halo.Apply(galaxyHalo);
        var glow = new Builder(horizon, false) { Segments = 6 };
        // Count depends on quality and scales with density; High at density 0.5 gives 450, and
        // density 0 gives no stars.
        int stars = (int)((SolarLunar.UltraDetail(quality) ? 1400 : quality == "High" ? 900 : quality == "Performance" ? 160 : 450) * builtDensity);
        // Seeds i*7+101 through i*7+105 give each star its own fixed values, so every rebuild
        // reproduces the same layout.
        for (uint i = 0; i < stars; i++) {
            float l = (float)SkyMath.Random(i * 7 + 101) * Mathf.PI * 2;
            // Adding two draws and subtracting 1 centres the latitude on the plane, with more
            // stars near it than toward the edges.
            float ba = ((float)SkyMath.Random(i * 7 + 102) + (float)SkyMath.Random(i * 7 + 103) - 1) * .15f * builtWidth;
            float intensity = .025f + .075f * (float)SkyMath.Random(i * 7 + 104);
            glow.Spot(BandDirection(a,b,pole,l,ba), .00038f + .00025f * (float)SkyMath.Random(i * 7 + 105), new Color(.8f,.87f,1) * intensity);
        }
        if (!galaxyStars) galaxyStars = NewMesh("Artistic galactic background stars");
        glow.Apply(galaxyStars);
        // Created empty here; Update refills it every time it runs.
        if (!galaxyParticles) { galaxyParticles = NewMesh("Optional galactic particles"); galaxyParticles.MarkDynamic(); }
        var g = new Builder(horizon, false);
        // Andromeda is a wide dim ellipse plus a small warmer core, both tilted 38°; the Pleiades
        // glow is untilted and nearly round.
        g.Ellipse(V(CelestialDetail.Andromeda), .027f, .009f, 38, new Color(.16f, .17f, .19f));
        g.Ellipse(V(CelestialDetail.Andromeda), .006f, .003f, 38, new Color(.35f, .31f, .26f));
        g.Ellipse(V(CelestialDetail.Pleiades), .015f, .012f, 0, new Color(.025f, .07f, .13f));
        if (!deepSky) deepSky = NewMesh("Andromeda and Pleiades approximate diffuse glow");
        g.Apply(deepSky);
    }
    /// <summary>
    /// Maps band longitude and latitude to a direction; latitude 0 lies in the plane of a and b,
    /// and the result is unit length because a, b and pole are orthonormal.
    /// </summary>
    static Vector3 BandDirection(Vector3 a, Vector3 b, Vector3 pole, float longitude, float latitude) =>
        (a * Mathf.Cos(longitude) + b * Mathf.Sin(longitude)) * Mathf.Cos(latitude) + pole * Mathf.Sin(latitude);
    Color BandColor(float longitude, float latitude) => Color.white * (float)CelestialDetail.GalaxyProfile(longitude, latitude, builtWidth, builtContrast);
    /// <summary>
    /// Distance is latitude in units of width. A Gaussian with falloff 0.025 is cut by a smoothing
    /// term on (0.24 - |d|) / 0.06 and lifted by 0.7..1.0 with longitude; at d = 0.1 the Gaussian
    /// is already down to about 0.67.
    /// </summary>
    Color HaloColor(float longitude, float latitude) {
        float distance = latitude / builtWidth;
        return Color.white * (float)(.2 * System.Math.Exp(-distance * distance / .025) * SolarLunar.Smooth((.24 - System.Math.Abs(distance)) / .06) *
            (.7 + .3 * System.Math.Cos(longitude)));
    }

    /// <summary>
    /// Any unrecognised palette name falls back to the bluish default.
    /// </summary>
    static Color GalacticTint(string palette) => palette == "Neutral" ? new Color(.095f,.09f,.085f) :
        palette == "Copper" ? new Color(.12f,.07f,.035f) : palette == "Amethyst" ? new Color(.1f,.055f,.13f) :
        palette == "Emerald" ? new Color(.045f,.105f,.08f) : new Color(.075f,.083f,.1f);
    /// <summary>
    /// Writes a grey multiplier with alpha 1 into _Color, which scales the vertex colours of the
    /// next draw.
    /// </summary>
    static void Gain(MaterialPropertyBlock block, float gain) => block.SetColor("_Color", new Color(gain, gain, gain, 1));

    static Mesh NewMesh(string name) {
        // 32-bit indices let large meshes pass 65535 vertices; each spot alone adds 1 + 2 ×
        // Segments. HideAndDontSave meshes are never unloaded automatically, hence the explicit
        // destruction in Dispose.
        Mesh m = new Mesh { name = "AstralSkies " + name, indexFormat = IndexFormat.UInt32, hideFlags = HideFlags.HideAndDontSave };
        return m;
    }
    static Vector3 Face(int f, double u, double v) { SkyMath.FaceDirection(f, u, v, out double x, out double y, out double z); return new Vector3((float)x, (float)y, (float)z); }
    static Vector3 V(Astronomy.Vector v) => new Vector3((float)v.x, (float)v.y, (float)v.z);

    public void Update(SkyState state, float blood, float visibility) {
        // Skips all work, rebuilds included, while visibility stays at or below zero after a frame
        // that recorded exactly zero.
        if (visibility <= 0 && previousVisibility == 0) return;
        if (builtStarSize != config.StarSize.Value) BuildCatalogue();
        if (Time.unscaledTime >= nextGalaxyBuild && (builtWidth != config.GalaxyWidth.Value || builtContrast != config.GalaxyContrast.Value || builtDensity != config.GalaxyDensity.Value)) {
            BuildDiffuseSky(); nextGalaxyBuild = Time.unscaledTime + .25f;
        }
        // Day count since the world began, as a fraction of dayLength.
        double day = state.worldSeconds / state.dayLength;
        // Throttle: runs only once the refresh interval has passed, the day has moved by at least
        // 0.01, or visibility has crossed zero. At refresh 30 the interval is about 33 ms.
        if (Time.unscaledTime < nextFrame && System.Math.Abs(day - previousDay) < .01 && (visibility <= 0) == (previousVisibility <= 0)) return;
        nextFrame = Time.unscaledTime + 1f / refresh;
        previousDay = day;
        previousVisibility = visibility;
        // This gain drives the planet and meteor mesh; the 0.65 power fades it slower than linear,
        // so visibility 0.5 gives about 0.64.
        Gain(fadeProperties, Mathf.Pow(visibility, .65f) * (config.SkyGain.Value * config.StarBrightness.Value));
        Gain(guideProperties, visibility * (config.SkyGain.Value * config.StarBrightness.Value) * config.GuideGain.Value * config.GuideIdleOpacity.Value);
        // The reveal clock latches once and resets whenever lines are off or the sky is invisible,
        // so the reveal replays next time.
        if (config.ConstellationLines.Value && visibility > 0) { if (guideStarted < 0) guideStarted = Time.unscaledTime; } else guideStarted = -1;
        float reveal = guideStarted < 0 ? 0 : (Time.unscaledTime - guideStarted) / 3;
        // Reveal counts in units of 3 seconds, and bucket i ramps up as reveal × 12 goes from i to
        // i + 1; after one second buckets 0 to 3 are full and the rest dark.
        for (int i = 0; i < 12; i++) Gain(lineProperties[i], visibility * (config.SkyGain.Value * config.StarBrightness.Value) * config.GuideGain.Value * config.GuideIdleOpacity.Value * Mathf.SmoothStep(0, 1, Mathf.Clamp01(reveal * 12 - i)));
        double sidereal = Astronomy.SiderealAngle(day);
        Matrix4x4 world = Matrix4x4.identity;
        Vector3 x = V(Astronomy.Horizontal(new Astronomy.Vector(1,0,0), state.latitude, sidereal));
        Vector3 y = V(Astronomy.Horizontal(new Astronomy.Vector(0,1,0), state.latitude, sidereal));
        Vector3 zz = V(Astronomy.Horizontal(new Astronomy.Vector(0,0,1), state.latitude, sidereal));
        // The columns are the horizontal images of the three equatorial axes, so the matrix
        // carries catalogue directions onto the local sky at this latitude and sidereal time.
        world.SetColumn(0, new Vector4(x.x,x.y,x.z,0)); world.SetColumn(1, new Vector4(y.x,y.y,y.z,0)); world.SetColumn(2, new Vector4(zz.x,zz.y,zz.z,0));
        float yaw = config.NorthYaw.Value * Mathf.Deg2Rad;
        calibration = Matrix4x4.identity;
        // A rotation about the vertical axis by NorthYaw, applied after the sky rotation so it
        // turns the whole horizontal scene.
        calibration.m00 = calibration.m22 = Mathf.Cos(yaw); calibration.m02 = Mathf.Sin(yaw); calibration.m20 = -calibration.m02;
        world = calibration * world;
        Rotation = world;
        double phase = SkyMath.Illumination(state.Phase);
        // Moon phase sets the washout; blood pushes it toward 0.35 at night, so illumination 0.8
        // with blood 0.5 gives 0.575, and by day it is zero.
        if (state.night) phase = phase * (1 - blood) + .35 * blood; else phase = 0;
        // Visibility squared times a moonlight dimming; visibility 0.5 with full phase and
        // MoonWashout 1 leaves 0.25 × 0.4 = 0.1 before the sky gains.
        float dim = visibility * visibility * (1 - .6f * (float)phase * config.MoonWashout.Value) * (config.SkyGain.Value * config.StarBrightness.Value);
        Color saturatedTint = GalacticTint(config.MilkyWayPalette.Value);
        var saturated = CelestialDetail.GalacticSaturation(new Astronomy.Vector(saturatedTint.r, saturatedTint.g, saturatedTint.b), config.GalaxySaturation.Value);
        Color galacticTint = new Color((float)saturated.x, (float)saturated.y, (float)saturated.z) *
            (dim * Mathf.Max(config.MilkyWay.Value, config.GalacticGlow.Value));
        if (config.CopperAtmosphere.Value) galacticTint = AtmosphereFrame.CopperTint(galacticTint, blood * config.CopperStrength.Value);
        // Scaling a Color also scales alpha, so alpha is put back to 1 after each multiply here
        // and below.
        galacticTint.a = 1;
        galaxyProperties.SetColor("_Color", galacticTint);
        Color haloTint = galacticTint * config.GalaxyRadiance.Value;
        haloTint.a = 1;
        galaxyHaloProperties.SetColor("_Color", haloTint);
        Gain(galaxyStarProperties, dim * Mathf.Max(config.MilkyWay.Value, config.GalacticGlow.Value));
        Color particleTint = galacticTint * (config.GalaxyParticleStrength.Value * 3f);
        particleTint.a = 1;
        particleProperties.SetColor("_Color", particleTint);
        // Particles are rebuilt from fixed seeds each update, drifting slightly with world time;
        // Apply still runs when they are off, leaving the mesh empty.
        particleBuilder.Clear();
        if (config.GalaxyParticles.Value) {
            int count = quality == "Performance" ? 24 : SolarLunar.UltraDetail(quality) ? 120 : 64;
            for (uint i = 0; i < count; i++) {
                double seed = SkyMath.Random(i * 11 + 42) * System.Math.PI * 2;
                float l = (float)(SkyMath.Random(i * 11 + 43) * System.Math.PI * 2 + System.Math.Sin(state.worldSeconds * .003 + seed) * 0.006);
                float latitude = (float)((SkyMath.Random(i * 11 + 44) - .5) * .2 * builtWidth + System.Math.Sin(state.worldSeconds * 0.007 + seed) * 0.002);
                // Brightness is 0.25 plus 0.75 times a smoothed sine with a period of about 52
                // world seconds, phase-shifted per particle.
                float brightness = (float)(0.25f + 0.75f * SolarLunar.Smooth(0.5 + 0.5 * System.Math.Sin(state.worldSeconds * 0.12 + seed)));
                particleBuilder.Spot(BandDirection(galaxyA, galaxyB, galaxyPole, l, latitude), .0008f, Color.white * brightness);
            }
        }
        particleBuilder.Apply(galaxyParticles);
        Gain(deepProperties, dim * config.DeepSkyGain.Value);
        for (int i = 0; i < 8; i++) {
            // Each bucket has its own flicker frequency and phase, up to ±6% times the
            // Scintillation setting.
            float star = 1 + config.Scintillation.Value * (float)(0.06 * System.Math.Sin(state.worldSeconds * (1.4 + i * .17) + i * 2.3));
            // Integer i / 2 gives exponents 0.65, 0.9, 1.15 and 1.4 by band, so fainter bands drop
            // away sooner: at visibility 0.5 band 0 keeps about 0.64, band 3 about 0.38.
            float b = Mathf.Pow(visibility, .65f + i / 2 * .25f) * (config.SkyGain.Value * config.StarBrightness.Value) * star * (float)Astronomy.MoonWashout(representativeMag[i], phase, config.MoonWashout.Value * .6f);
            properties[i].SetColor("_Color", new Color(b, b, b, 1));
        }
        dynamicBuilder.Clear();
        // Planets are added only while day is at most 365250; indices 0 to 5 other than 2 are
        // drawn, five bodies in all.
        if (config.Planets.Value && day <= 365250)
            for (int p = 0; p < 6; p++) {
                if (p == 2) continue;
                Vector3 direction = V(Astronomy.Horizontal(Astronomy.Geocentric(p, day), state.latitude, sidereal)).normalized;
                float mag = (float)Astronomy.PlanetMagnitude(p, day);
                Astronomy.Vector planetColor = CelestialDetail.PlanetTint(p, config.PlanetColorStrength.Value);
                Color tint = new Color((float)planetColor.x, (float)planetColor.y, (float)planetColor.z);
                float planetFlux = (float)Astronomy.StellarFlux(mag) * config.PlanetBrightness.Value * config.PlanetGain.Value;
                float radius = (1.3f + Mathf.Max(0, 1 - mag) * .16f) * config.PlanetSize.Value / 1024f;
                // The halo is capped so that after the sky gain in fadeProperties it stays at or
                // below 0.7; the 0.01 floor avoids dividing by zero.
                float halo = Mathf.Min(planetFlux * .09f, .7f / Mathf.Max(.01f, config.SkyGain.Value * config.StarBrightness.Value));
                dynamicBuilder.Spot(direction, radius * 2.4f, tint * halo);
                dynamicBuilder.Spot(direction, radius, tint * planetFlux);
            }
        if (config.Meteors.Value && state.night) {
            // Offset 0 uses the sporadic meteor model; offsets 193 and 719 seed two shower streams
            // at 1.7 and 1.3 times the rate.
            AddMeteor(state, 0, 1);
            if (config.MeteorShowers.Value) { AddMeteor(state, 193, 1.7); AddMeteor(state, 719, 1.3); }
        }
        dynamicBuilder.Apply(dynamicMesh);
        // Runs after the dynamic mesh is captured so the horizon field sees this frame's geometry.
        horizon.BeginFrame(Rotation, calibration, dynamicMesh);
    }
    public void Draw(CommandBuffer commands, Camera camera) {
        // Uses the visibility from the last Update that ran, not the current frame's.
        if (previousVisibility <= 0 || !config.Stars.Value) return;
        Matrix4x4 world = Rotation;
        if (config.GalaxyRadiance.Value > 0) DrawMesh(commands, galaxyHalo, world, material, 0, 0, galaxyHaloProperties);
        if (config.GalaxyDensity.Value > 0) DrawMesh(commands, galaxyStars, world, material, 0, 0, galaxyStarProperties);
        if (config.GalaxyParticles.Value && horizon.HasGeometry(galaxyParticles)) DrawMesh(commands, galaxyParticles, world, material, 0, 0, particleProperties);
        if (galaxy) DrawMesh(commands, galaxy, world, material, 0, 0, galaxyProperties);
        if (config.DeepSky.Value) DrawMesh(commands, deepSky, world, material, 0, 0, deepProperties);
        if (config.ConstellationLines.Value) {
            DrawMesh(commands, constellations, world, material, 0, 0, guideProperties);
            if (!config.GuideAnchorsOnly.Value) for (int i = 0; i < 12; i++) DrawMesh(commands, guideLines[i], world, material, 0, 0, lineProperties[i]);
            float fieldGain = previousVisibility * (config.SkyGain.Value * config.StarBrightness.Value) * config.GuideGain.Value;
            if (config.SummerTriangle.Value && !config.GuideAnchorsOnly.Value) {
                Gain(triangleProperties, fieldGain * config.GuideIdleOpacity.Value * Mathf.SmoothStep(0, 1, guideStarted < 0 ? 0 : (Time.unscaledTime - guideStarted) / 3));
                DrawMesh(commands, focusLines[14], world, material, 0, 0, triangleProperties);
            }
            if (config.GuideHighlight.Value && GuideCatalog.Visible(focusedGuide, config.SummerTriangle.Value) && focusStrength > 0) {
                // Highlight gain grows as idle opacity falls: idle 0.3 gives 1.2 × fieldGain ×
                // strength.
                Gain(focusProperties, fieldGain * (1.5f - config.GuideIdleOpacity.Value) * focusStrength);
                DrawMesh(commands, focusAnchors[focusedGuide], world, material, 0, 0, focusProperties);
                if (!config.GuideAnchorsOnly.Value) DrawMesh(commands, focusLines[focusedGuide], world, material, 0, 0, focusProperties);
            }
        }
        for (int i = 0; i < 8; i++) DrawMesh(commands, stars[i], world, material, 0, 0, properties[i]);
        // Planets and meteors are already in horizontal coordinates, so only the north-yaw
        // calibration is applied, not the full sky rotation.
        if (horizon.HasGeometry(dynamicMesh)) DrawMesh(commands, dynamicMesh, calibration, material, 0, 0, fadeProperties);
    }
    void DrawMesh(CommandBuffer commands, Mesh mesh, Matrix4x4 matrix, Material shader, int submesh, int pass, MaterialPropertyBlock properties) {
        // Every draw lets the horizon field prepare the mesh before it is queued.
        horizon.Prepare(mesh);
        commands.DrawMesh(mesh, matrix, shader, submesh, pass, properties);
    }
    /// <summary>
    /// Adds one meteor if the chosen model reports one active now; epoch identifies the meteor and
    /// start is its age in seconds, and hashing them keeps its path identical across updates.
    /// </summary>
    void AddMeteor(SkyState s, int offset, double rateScale) {
        int seed = s.seed + offset;
        double rate = CelestialDetail.MeteorRate(s.rate, config.MeteorDensity.Value) * rateScale;
        bool found = offset == 0 ? Astronomy.Meteor(s.worldSeconds, rate, seed, out long epoch, out double start) :
            CelestialDetail.ShowerMeteor(s.worldSeconds, rate, seed, out epoch, out start);
        if (!found) return;
        uint h = (uint)epoch * 13 + (uint)seed;
        double radiant = SkyMath.Random(h + 1) * Math.PI * 2;
        double altitude = 0.6 + SkyMath.Random(h + 2) * .5;
        // Head position in horizontal coordinates with y up, at an altitude between 0.6 and 1.1
        // radians.
        Vector3 head = new Vector3((float)(Math.Cos(altitude) * Math.Sin(radiant)), (float)Math.Sin(altitude), (float)(Math.Cos(altitude) * Math.Cos(radiant)));
        Vector3 tangent = Vector3.Cross(head, Vector3.up).normalized, normal = Vector3.Cross(head, tangent).normalized;
        double bearing = .3 + SkyMath.Random(h + 4) * 1.1;
        Vector3 direction = (tangent * (float)Math.Cos(bearing) + normal * (float)Math.Sin(bearing)).normalized;
        // For showers the direction is minus the radiant's component perpendicular to the head, so
        // the meteor travels away from a fixed radiant.
        if (offset != 0) { Vector3 showerRadiant = new Vector3(.3f,.8f,.5f).normalized; direction = (head*Vector3.Dot(head,showerRadiant)-showerRadiant).normalized; }
        bool bolide = SkyMath.Random(h + 17) < .07;
        double duration = Astronomy.MeteorDuration(epoch, seed), speed = (bolide ? .12 : .18) + SkyMath.Random(h + 5) * .12;
        // The sine is zero at the start and end of the meteor's duration and peaks halfway, with a
        // per-meteor strength of 0.9 to 2.6.
        float gain = (float)(Math.Sin(Math.PI * start / duration) * (.9 + SkyMath.Random(h + 6) * 1.7)) * config.MeteorGain.Value;
        if (offset != 0) gain *= (float)SolarLunar.ShowerEnvelope(s.worldSeconds - start);
        if (bolide) gain *= 2.8f;
        Vector3 previous = Vector3.zero;
        // Samples the trail backward in time, up to 32 steps; it stops before the meteor's start
        // or once the point nears the horizon, and each step fades by step/32.
        for (int step = 0; step < 32; step++) {
            double sample = start - step * (bolide ? .025 : .014); if (sample < 0) break;
            Vector3 position = (head * (float)Math.Cos(sample * speed) + direction * (float)Math.Sin(sample * speed)).normalized;
            if (position.y <= .02f) break;
            Color c = (bolide ? new Color(1, .79f, .5f) : new Color(.88f, .94f, 1)) * gain * (1 - step / 32f);
            if (step == 0) dynamicBuilder.Spot(position, (bolide ? 2.5f : 1.5f) / 1024, c);
            else { dynamicBuilder.Line(previous, position, .0014f, c * .13f); dynamicBuilder.Line(previous, position, .00048f, c); }
            previous = position;
        }
    }

    /// <summary>
    /// The null checks skip meshes never created, so the constructor can call this after a failed
    /// Initialize.
    /// </summary>
    public void Dispose() {
        horizon.Clear();
        foreach (var m in stars) if (m) Object.Destroy(m);
        foreach (var m in focusLines) if (m) Object.Destroy(m);
        foreach (var m in focusAnchors) if (m) Object.Destroy(m);
        foreach (var m in guideLines) if (m) Object.Destroy(m);
        if (galaxyHalo) Object.Destroy(galaxyHalo);
        if (galaxyStars) Object.Destroy(galaxyStars);
        if (galaxyParticles) Object.Destroy(galaxyParticles);
        if (dynamicMesh) Object.Destroy(dynamicMesh);
        if (galaxy) Object.Destroy(galaxy);
        if (constellations) Object.Destroy(constellations);
        if (deepSky) Object.Destroy(deepSky);
        if (material) Object.Destroy(material);
    }

    /// <summary>
    /// Collects geometry in lists until Apply hands them to the horizon field with the dynamic
    /// flag; Apply does not empty them, so reused builders call Clear first.
    /// </summary>
    sealed class Builder {
        readonly HorizonField horizon;
        readonly bool dynamic;
        public int Segments = 12;
        public Builder(HorizonField h, bool moving = false) { horizon = h; dynamic = moving; }
        readonly List<Vector3> vertices = new List<Vector3>();
        readonly List<Color> colors = new List<Color>();
        readonly List<int> triangles = new List<int>();
        /// <summary>
        /// Alpha is zeroed on every vertex colour; with One/One blending only the RGB adds to the
        /// sky.
        /// </summary>
        void AddColor(Color color) { color.a = 0; colors.Add(color); }
        public void Clear() { vertices.Clear(); colors.Clear(); triangles.Clear(); }
        /// <summary>
        /// Draws a soft disc: a centre vertex, an inner ring at 0.7 radius with half colour and an
        /// outer ring at 2 radii fading to clear. Segments 12 gives 25 vertices and 36 triangles.
        /// </summary>
        public void Spot(Vector3 direction, float radius, Color color) {
            int b = vertices.Count;
            // The reference axis switches to right near the vertical so the cross product never
            // collapses to zero.
            Vector3 t = Vector3.Cross(direction, Mathf.Abs(direction.y) > .9 ? Vector3.right : Vector3.up).normalized, u = Vector3.Cross(direction, t);
            vertices.Add(direction); AddColor(color);
            for (int ring = 0; ring < 2; ring++)
                for (int i = 0; i < Segments; i++) {
                    float a = i * Mathf.PI * 2 / Segments;
                    vertices.Add(direction + (t * Mathf.Cos(a) + u * Mathf.Sin(a)) * radius * (ring == 0 ? .7f : 2f));
                    AddColor(ring == 0 ? color * .5f : Color.clear);
                }
            for (int i = 0; i < Segments; i++) {
                int j = (i + 1) % Segments;
                int i0 = b + 1 + i, i1 = b + 1 + j, o0 = b + 1 + Segments + i, o1 = b + 1 + Segments + j;
                triangles.Add(b); triangles.Add(i0); triangles.Add(i1);
                triangles.Add(i0); triangles.Add(o0); triangles.Add(o1);
                triangles.Add(i0); triangles.Add(o1); triangles.Add(i1);
            }
        }
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color ca, Color cb, Color cc, Color cd) {
            int i = vertices.Count;
            vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
            AddColor(ca); AddColor(cb); AddColor(cc); AddColor(cd);
            triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2);
            // Vertices a and b form one edge and c and d the opposite one, split along the b-c
            // diagonal.
            triangles.Add(i + 2); triangles.Add(i + 1); triangles.Add(i + 3);
        }
        /// <summary>
        /// Eight rings by 48 angular steps of quads, with colour falling as exp(-4r²) minus exp(-4)
        /// so it reaches zero at the rim; the inner centre keeps about 0.98 of the colour. The
        /// angle in degrees turns the major axis away from world forward projected onto the tangent
        /// plane.
        /// </summary>
        public void Ellipse(Vector3 direction, float major, float minor, float angle, Color color) {
            Vector3 forward = (Vector3.forward - direction * Vector3.Dot(Vector3.forward, direction)).normalized, side = Vector3.Cross(Vector3.forward, direction).normalized;
            Vector3 tangent = forward * Mathf.Cos(angle * Mathf.Deg2Rad) + side * Mathf.Sin(angle * Mathf.Deg2Rad), normal = Vector3.Cross(direction, tangent).normalized;
            const int radialSegments = 8, angularSegments = 48;
            for (int ring = 0; ring < radialSegments; ring++)
                for (int i = 0; i < angularSegments; i++) {
                    float inner = ring / (float)radialSegments, outer = (ring + 1) / (float)radialSegments;
                    float a0 = i * Mathf.PI / (angularSegments / 2f), a1 = (i + 1) * Mathf.PI / (angularSegments / 2f);
                    Vector3 v00 = tangent * (Mathf.Cos(a0) * major) + normal * (Mathf.Sin(a0) * minor);
                    Vector3 v01 = tangent * (Mathf.Cos(a1) * major) + normal * (Mathf.Sin(a1) * minor);
                    Color ci = color * (Mathf.Exp(-inner * inner * 4) - Mathf.Exp(-4)), co = color * (Mathf.Exp(-outer * outer * 4) - Mathf.Exp(-4));
                    Quad((direction + v00 * inner).normalized, (direction + v01 * inner).normalized,
                        (direction + v00 * outer).normalized, (direction + v01 * outer).normalized, ci, ci, co, co);
                }
        }
        public void Line(Vector3 start, Vector3 end, float width, Color color) {
            // The offset is perpendicular to the plane holding both points and the origin, giving
            // a strip of total width twice width around the great-circle edge.
            Vector3 n = Vector3.Cross(start, end).normalized * width;
            int b = vertices.Count;
            vertices.Add(start - n); vertices.Add(start + n); vertices.Add(end - n); vertices.Add(end + n);
            for (int i = 0; i < 4; i++) AddColor(color);
            triangles.Add(b); triangles.Add(b + 1); triangles.Add(b + 2); triangles.Add(b + 2); triangles.Add(b + 1); triangles.Add(b + 3);
        }
        public void Apply(Mesh mesh) => horizon.Capture(mesh, vertices, colors, triangles, dynamic);
    }
}
