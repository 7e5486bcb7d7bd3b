/*
 * Renders a star field through Unity command buffers. The constructor reads a star catalogue
 * embedded in the assembly and builds fixed meshes: eight star buckets, guide figures, a galactic
 * band with halo and background stars, and deep-sky glows. Each Update recomputes per-layer gains,
 * the sky rotation and the per-frame meshes (planets, meteors, galactic particles, daylight
 * stars). Draw then queues those meshes using the state the last Update left behind, so Update
 * must run before Draw. Every mesh passes through the shared HorizonField, both when Builder
 * captures its geometry and when DrawMesh asks it to prepare a draw.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace AstralSkies {
    internal sealed class GpuSky : IDisposable {
        /// <summary>
        /// Read live on every Update; the sizes, gains and switches on it take effect without
        /// rebuilding, except the star-size and galaxy values watched below.
        /// </summary>
        private readonly Settings config;
        /// <summary>
        /// Update rate in frames per second; Update spaces heavy frames 1/refresh seconds apart.
        /// </summary>
        private readonly int refresh;
        private readonly int segments;
        /// <summary>
        /// Quality name compared literally against "High" and "Performance" and passed to
        /// SolarLunar for detail counts.
        /// </summary>
        private readonly string quality;
        private Material staticMaterial;
        /// <summary>
        /// Rebuilt each Update with planet spots and meteor trails; it is created as a moving
        /// builder, unlike the catalogue builders.
        /// </summary>
        private readonly Builder dynamicBuilder;
        private Mesh dynamicMesh;
        private Mesh galaxy;
        private Mesh constellations;
        private Mesh deepSky;
        private Mesh galaxyHalo;
        private Mesh galaxyStars;
        private Mesh galaxyParticles;
        private readonly Builder particleBuilder;
        /// <summary>
        /// Galaxy settings the current band meshes were built from; Update rebuilds when the config
        /// no longer matches them.
        /// </summary>
        private float builtWidth;
        private float builtContrast;
        private float builtDensity;
        /// <summary>
        /// Galaxy rebuilds are held at least 0.25 s apart, so a slider being dragged does not
        /// rebuild every frame.
        /// </summary>
        private float nextGalaxyBuild;
        /// <summary>
        /// Band frame saved by BuildDiffuseSky so the per-frame particles lie on the same band as
        /// the static galaxy meshes.
        /// </summary>
        private Vector3 galaxyPole;
        private Vector3 galaxyA;
        private Vector3 galaxyB;
        /// <summary>
        /// Star-size values come in two sets: built* holds what the catalogue meshes use, observed*
        /// the config seen last frame; each change moves catalogueAfter 0.2 s ahead, so a rebuild
        /// waits until the values stop changing.
        /// </summary>
        private float builtStarSize;
        private float builtStarHalo;
        private float builtAnchor;
        private float builtNamed;
        private float observedStarSize;
        private float observedStarHalo;
        private float observedAnchor;
        private float observedNamed;
        private float catalogueAfter;
        private float focusStrength;
        /// <summary>
        /// True only when the field shader loaded and the horizon reports that vertex fading is
        /// active.
        /// </summary>
        public bool VertexFadeActive => staticMaterial && horizon.VertexFadeActive;
        public bool BackgroundPreparation => horizon.BackgroundActive;
        public long PreparationSequence => horizon.PublishSequence;
        public long PreparationBytes => horizon.PublishedBytes;
        public double PreparationWorkerMs => horizon.WorkerMilliseconds;
        public double PreparationPublishMs => horizon.PublishMilliseconds;
        /// <summary>
        /// Strength is clamped to 0..1; Draw checks the index through GuideCatalog.Visible before
        /// indexing the focus meshes.
        /// </summary>
        public void SetGuideFocus(int index, float strength) { focusedGuide = index; focusStrength = Mathf.Clamp01(strength); }

        /// <summary>
        /// Mask used by daytime particles and by the daylight star field to dim points near the
        /// given direction.
        /// </summary>
        public void SetMoonMask(Vector3 direction, float radius, bool enabled) {
            particleMoon = direction; particleMoonRadius = radius; particleMoonMask = enabled;
            // Points whose dot product with the direction exceeds the cosine of the radius widened
            // by 0.0032 rad get the lunar mask, so those outside skip the mask call entirely.
            particleMoonDot = Mathf.Cos(radius + 0.0032f);
        }
        private Material material;
        public Matrix4x4 Rotation { get; private set; } = Matrix4x4.identity;
        private Matrix4x4 calibration = Matrix4x4.identity;
        /// <summary>
        /// Eight catalogue buckets, each with its own property block so its gain and twinkle can
        /// differ.
        /// </summary>
        private readonly Mesh[] stars = new Mesh[8];
        private readonly MaterialPropertyBlock[] properties = new MaterialPropertyBlock[8];
        private readonly HorizonField horizon = new HorizonField();
        private readonly SkyFieldShader fieldShader = new SkyFieldShader();
        private readonly MaterialPropertyBlock galaxyHaloProperties = new MaterialPropertyBlock();
        private readonly MaterialPropertyBlock galaxyStarProperties = new MaterialPropertyBlock();
        private readonly MaterialPropertyBlock particleProperties = new MaterialPropertyBlock();
        private float nextFrame, previousParticles;
        private Vector3 particleMoon;
        private float particleMoonRadius, particleMoonDot;
        private bool particleMoonMask;
        private Builder dayBuilder;
        private Mesh dayMesh;
        private float previousDayField;
        private float guideStarted = -1f;
        /// <summary>
        /// Twelve reveal stages; every guide polyline is split along its length across all twelve,
        /// so the stages light up in sequence from first star to last.
        /// </summary>
        private readonly Mesh[] guideLines = new Mesh[12];
        private readonly MaterialPropertyBlock[] lineProperties = new MaterialPropertyBlock[12];
        /// <summary>
        /// One line mesh and one anchor mesh per guide figure, drawn alone when a figure is focused
        /// or the triangle is shown.
        /// </summary>
        private readonly Mesh[] focusLines = new Mesh[GuideCatalog.Figures.Length];
        private readonly Mesh[] focusAnchors = new Mesh[GuideCatalog.Figures.Length];
        private readonly MaterialPropertyBlock focusProperties = new MaterialPropertyBlock();
        private readonly MaterialPropertyBlock triangleProperties = new MaterialPropertyBlock();
        private int focusedGuide = -1;
        /// <summary>
        /// Starts at -1 so the first Update cannot take the early return, which requires a previous
        /// value of exactly 0.
        /// </summary>
        private float previousVisibility = -1f;
        private readonly StellarMotion stellarMotion = new StellarMotion();
        private readonly MaterialPropertyBlock fadeProperties = new MaterialPropertyBlock();
        private readonly MaterialPropertyBlock guideProperties = new MaterialPropertyBlock();
        private readonly MaterialPropertyBlock galaxyProperties = new MaterialPropertyBlock();
        private readonly MaterialPropertyBlock deepProperties = new MaterialPropertyBlock();
        /// <summary>
        /// NaN makes the day-difference test fail on the first call, so the first Update is always
        /// a full frame.
        /// </summary>
        private double previousDay = double.NaN;
        /// <summary>
        /// One magnitude per bucket, repeated for the odd and even halves of each band: 0.5 for
        /// stars brighter than 1.5, 2.5 below 3.5, 4.5 below 5.5 and 6 for the rest; only moon
        /// washout uses it.
        /// </summary>
        private readonly float[] representativeMag = { 0.5f, 0.5f, 2.5f, 2.5f, 4.5f, 4.5f, 6f, 6f };

        /// <summary>
        /// The background worker on the horizon is switched on before any builder captures
        /// geometry.
        /// </summary>
        public GpuSky(Settings settings, string activeQuality, Action<string> log = null) {
            horizon.EnableBackground(log);
            config = settings;
            quality = activeQuality;
            dynamicBuilder = new Builder(horizon, true);
            particleBuilder = new Builder(horizon, true) { Segments = 8 };
            // Applied graphics settings win when ready; otherwise refresh and star segments fall
            // back to the quality preset, and planets reuse the star segment count.
            refresh = settings.AppliedGraphics.Ready ? settings.AppliedGraphics.Refresh : SolarLunar.Refresh(quality);
            segments = settings.AppliedGraphics.Ready ? settings.AppliedGraphics.StarSegments : SolarLunar.StarSegments(quality);
            dynamicBuilder.Segments = settings.AppliedGraphics.Ready ? settings.AppliedGraphics.PlanetSegments : segments;
            // If any step of setup throws, Dispose releases the meshes and materials created so
            // far and the exception is rethrown to the caller.
            try {
                Initialize(log);
            } catch {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Order matters: the catalogue fills the daylight star cache, and the day field's builder
        /// reads builtStarHalo later, which BuildCatalogue sets.
        /// </summary>
        private void Initialize(Action<string> log) {
            UnityEngine.Shader shader = UnityEngine.Shader.Find("Hidden/Internal-Colored");
            if (!shader || !shader.isSupported) throw new NotSupportedException("GPU sky shader unavailable");
            // Additive One/One blending with no culling and no depth writes lets overlapping glows
            // sum; the depth test still hides them behind nearer geometry.
            material = new Material(shader) { name = "AstralSkies radial lights", hideFlags = HideFlags.HideAndDontSave };
            material.SetInt("_SrcBlend", (int)BlendMode.One);
            material.SetInt("_DstBlend", (int)BlendMode.One);
            material.SetInt("_Cull", (int)CullMode.Off);
            material.SetInt("_ZWrite", 0);
            material.SetInt("_ZTest", (int)CompareFunction.LessEqual);
            material.SetColor("_Color", Color.white);
            Shader fieldProgram = fieldShader.Load(log);
            // The radiance material exists only when the field shader loads; without it all meshes
            // draw with the plain additive material and vertex fade stays off.
            if (fieldProgram) { staticMaterial = new Material(fieldProgram) { name = "AstralSkies resident horizon radiance", hideFlags = HideFlags.HideAndDontSave }; horizon.EnableVertexFade(); }
            BuildCatalogue();
            dynamicMesh = NewMesh("Planets and meteors"); dynamicMesh.MarkDynamic();
            BuildDiffuseSky();
            InitializeDayField();
        }
        private readonly List<DayStar> dayStars = new List<DayStar>(DaySkySelection.Capacity);
        private readonly MaterialPropertyBlock dayProperties = new MaterialPropertyBlock();

        /// <summary>
        /// Builds every catalogue-derived mesh from the embedded CSV: the eight star buckets, the
        /// combined guide anchors, the twelve reveal stages and each figure's focus meshes.
        /// Existing meshes are reused and refilled, so a rebuild allocates no new Mesh objects.
        /// </summary>
        private void BuildCatalogue() {
            // Cleared because CacheDayStar adds to the list again while the CSV is read.
            dayStars.Clear();
            // Built and observed are set equal so that Update does not schedule another rebuild
            // straight away.
            builtStarSize = observedStarSize = config.StarSize.Value; builtStarHalo = observedStarHalo = config.StarHalo.Value;
            builtAnchor = observedAnchor = config.GuideAnchorSize.Value; builtNamed = observedNamed = config.NamedStarSize.Value;
            Dictionary<int, Vector3> directions = new Dictionary<int, Vector3>();
            Builder[] builders = new Builder[8];
            for (int i = 0; i < 8; i++) {
                builders[i] = new Builder(horizon) { Segments = segments };
                if (properties[i] == null) properties[i] = new MaterialPropertyBlock();
            }
            // A missing resource, a line with fewer than five fields or text that does not parse
            // makes this throw; during construction that disposes the sky.
            using (System.IO.Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("AstralSkies.stars.csv"))
            using (StreamReader reader = new StreamReader(s)) {
                string line;
                while ((line = reader.ReadLine()) != null) {
                    // Empty lines and lines starting with '#' are skipped.
                    if (line.Length == 0 || line[0] == '#') continue;
                    string[] parts = line.Split(',');
                    int hr = int.Parse(parts[0], CultureInfo.InvariantCulture);
                    double ra = double.Parse(parts[1], CultureInfo.InvariantCulture) * Mathf.Deg2Rad;
                    double dec = double.Parse(parts[2], CultureInfo.InvariantCulture) * Mathf.Deg2Rad;
                    double mag = double.Parse(parts[3], CultureInfo.InvariantCulture);
                    double ci = double.Parse(parts[4], CultureInfo.InvariantCulture);
                    // Right ascension and declination become a unit vector with z toward the
                    // declination pole; ra 0, dec 0 gives (1, 0, 0).
                    Vector3 direction = new Vector3((float)(Math.Cos(dec) * Math.Cos(ra)), (float)(Math.Cos(dec) * Math.Sin(ra)), (float)Math.Sin(dec));
                    // A repeated hr overwrites the earlier direction here, but both rows still add
                    // a spot.
                    directions[hr] = direction;
                    int magnitudeIndex = mag < 1.5 ? 0 : mag < 3.5 ? 1 : mag < 5.5 ? 2 : 3;
                    // Even and odd hr go to separate buckets of the same magnitude band; for
                    // example mag 2.0 gives index 1, and hr 57 lands in bucket 3.
                    int shaderBucket = magnitudeIndex * 2 + ((hr & 1) == 0 ? 0 : 1);
                    // Tint is white blended 40% toward the colour of a temperature derived from
                    // the fifth column (ci).
                    Color tint = Color.Lerp(Color.white, SkyTextures.TemperatureColor(4600 * (1.0 / (0.92 * ci + 1.7) + 1.0 / (0.92 * ci + 0.62))), 0.4f);
                    // Stars brighter than magnitude 2 grow: mag -1 gives (1.15 + 3 × 0.14) = 1.57
                    // times StarSize/1024, while any star at 2 or fainter gets 1.15 times that.
                    float r = (1.15f + (float)Math.Max(0, 2 - mag) * 0.14f) * builtStarSize / 1024f;
                    if (GuideCatalog.StarNames.ContainsKey(hr)) r *= builtNamed;
                    builders[shaderBucket].Spot(direction, r, tint * (float)Astronomy.StellarFlux(mag), builtStarHalo);
                    CacheDayStar(hr, mag, direction, tint, r);
                }
            }
            for (int i = 0; i < 8; i++) {
                if (!stars[i]) stars[i] = NewMesh("Catalogue " + i);
                builders[i].Apply(stars[i]);
            }

            Builder anchors = new Builder(horizon) { Segments = segments };
            // A set, so a star shared by several figures becomes one anchor in the combined mesh
            // instead of stacking additive brightness.
            HashSet<int> anchorMembers = new HashSet<int>();
            Builder[] reveal = new Builder[12];
            for (int i = 0; i < 12; i++) {
                reveal[i] = new Builder(horizon);
                if (lineProperties[i] == null) lineProperties[i] = new MaterialPropertyBlock();
            }
            // A figure that names an hr missing from the CSV throws a key lookup error here.
            for (int figureIndex = 0; figureIndex < GuideCatalog.Figures.Length; figureIndex++) {
                Builder individualLines = new Builder(horizon);
                Builder individualAnchors = new Builder(horizon) { Segments = segments };
                foreach (int hr in GuideCatalog.Members[figureIndex]) {
                    individualAnchors.Spot(directions[hr], 0.0034f * builtAnchor * builtNamed, new Color(0.09f, 0.14f, 0.16f), 1f);
                    // Summer triangle members are kept out of the combined anchors and reveal
                    // lines; Draw shows that figure through its own focus mesh.
                    if (figureIndex != GuideCatalog.SummerTriangle) anchorMembers.Add(hr);
                }
                foreach (int[] polyline in GuideCatalog.Figures[figureIndex]) {
                    for (int i = 1; i < polyline.Length; i++) {
                        Vector3 start = directions[polyline[i - 1]], end = directions[polyline[i]];
                        // Each polyline edge is slerped into 12 pieces so the line follows the
                        // sphere instead of cutting a chord.
                        const int samples = 12;
                        for (int s = 0; s < samples; s++) {
                            Vector3 a = Vector3.Slerp(start, end, s / (float)samples), b = Vector3.Slerp(start, end, (s + 1) / (float)samples);
                            individualLines.Line(a, b, 0.00065f, new Color(0.025f, 0.045f, 0.055f));
                            // The stage is the piece's fraction along the whole polyline times 12,
                            // capped at 11: with three stars (two edges), i = 2 and s = 6 gives (1
                            // + 0.5) / 2 × 12 = 9.
                            if (figureIndex != GuideCatalog.SummerTriangle) reveal[Math.Min(samples - 1, (int)((i - 1 + s / (float)samples) / (polyline.Length - 1) * samples))].Line(a, b, 0.00065f, new Color(0.025f, 0.045f, 0.055f));
                        }
                    }
                }
                if (!focusLines[figureIndex]) focusLines[figureIndex] = NewMesh("Guide focus lines " + figureIndex);
                individualLines.Apply(focusLines[figureIndex]);
                if (!focusAnchors[figureIndex]) focusAnchors[figureIndex] = NewMesh("Guide focus anchors " + figureIndex);
                individualAnchors.Apply(focusAnchors[figureIndex]);
            }
            foreach (int hr in anchorMembers)
                anchors.Spot(directions[hr], 0.0034f * builtAnchor * builtNamed, new Color(0.09f, 0.14f, 0.16f), 1f);
            if (!constellations) constellations = NewMesh("Constellation anchors");
            anchors.Apply(constellations);
            for (int i = 0; i < 12; i++) {
                if (!guideLines[i]) guideLines[i] = NewMesh("Guide reveal " + i);
                reveal[i].Apply(guideLines[i]);
            }
        }
        /// <summary>
        /// Rebuilds the galactic band, its wider halo, the seeded background stars and the deep-sky
        /// ellipses from the current galaxy settings and records those settings as built.
        /// </summary>
        private void BuildDiffuseSky() {
            builtWidth = config.GalaxyWidth.Value;
            builtContrast = config.GalaxyContrast.Value;
            builtDensity = config.GalaxyDensity.Value;
            Builder band = new Builder(horizon), halo = new Builder(horizon);
            // The band is laid out around this pole; basisA and basisB span its great circle.
            Vector3 pole = V(CelestialDetail.Equatorial(192.85948, 27.12825));
            // basisA is perpendicular to both the pole and up, and basisB completes a right-handed
            // frame with the pole.
            Vector3 basisA = Vector3.Cross(pole, Vector3.up).normalized;
            Vector3 basisB = Vector3.Cross(pole, basisA);
            galaxyPole = pole; galaxyA = basisA; galaxyB = basisB;
            int columns = config.AppliedGraphics.Ready ? config.AppliedGraphics.Columns : SolarLunar.GalaxyColumns(quality), rows = config.AppliedGraphics.Ready ? config.AppliedGraphics.Rows : SolarLunar.GalaxyRows(quality);
            float expansion = (float)CelestialDetail.GalaxyHaloExpansion(builtWidth);
            for (int column = 0; column < columns; column++)
                for (int row = 0; row < rows; row++) {
                    float longitude0 = column * Mathf.PI * 2f / columns, longitude1 = (column + 1) * Mathf.PI * 2f / columns;
                    // Latitudes run from -0.24 to +0.24 times the width; with width 1 and 4 rows
                    // the edges are -0.24, -0.12, 0, 0.12 and 0.24.
                    float latitude0 = (-0.24f + row * 0.48f / rows) * builtWidth, latitude1 = (-0.24f + (row + 1) * 0.48f / rows) * builtWidth;
                    band.Quad(BandDirection(basisA, basisB, pole, longitude0, latitude0), BandDirection(basisA, basisB, pole, longitude1, latitude0), BandDirection(basisA, basisB, pole, longitude0, latitude1), BandDirection(basisA, basisB, pole, longitude1, latitude1), BandColor(longitude0, latitude0), BandColor(longitude1, latitude0), BandColor(longitude0, latitude1), BandColor(longitude1, latitude1));
                    // The halo reuses the band grid with latitudes stretched by the expansion, but
                    // its colours are read at unstretched latitudes, so its brightness profile
                    // stretches with it.
                    halo.Quad(BandDirection(basisA, basisB, pole, longitude0, latitude0 * expansion), BandDirection(basisA, basisB, pole, longitude1, latitude0 * expansion), BandDirection(basisA, basisB, pole, longitude0, latitude1 * expansion), BandDirection(basisA, basisB, pole, longitude1, latitude1 * expansion), HaloColor(longitude0, latitude0), HaloColor(longitude1, latitude0), HaloColor(longitude0, latitude1), HaloColor(longitude1, latitude1));
                }
            if (!galaxy) galaxy = NewMesh("Procedural galactic clouds and dust lane");
            band.Apply(galaxy);
            if (!galaxyHalo) galaxyHalo = NewMesh("Galactic radiance");
            halo.Apply(galaxyHalo);
            Builder stars = new Builder(horizon) { Segments = 6 };
            // Background star count by quality (1400 ultra, 900 High, 160 Performance, 450
            // otherwise) times density; density 0.5 on High gives 450.
            int count = (int)((SolarLunar.UltraDetail(quality) ? 1400 : quality == "High" ? 900 : quality == "Performance" ? 160 : 450) * builtDensity);
            for (uint i = 0; i < count; i++) {
                float longitude = (float)SkyMath.Random(i * 7u + 101u) * Mathf.PI * 2f;
                // Seeds are fixed per index, so every rebuild places the same stars; summing two
                // draws and subtracting one piles latitudes up near the band's centre line.
                float latitude = ((float)SkyMath.Random(i * 7u + 102u) + (float)SkyMath.Random(i * 7u + 103u) - 1f) * 0.15f * builtWidth;
                float strength = 0.025f + 0.075f * (float)SkyMath.Random(i * 7u + 104u);
                stars.Spot(BandDirection(basisA, basisB, pole, longitude, latitude), 0.00038f + 0.00025f * (float)SkyMath.Random(i * 7u + 105u), new Color(0.8f, 0.87f, 1f) * strength, 1f);
            }
            if (!galaxyStars) galaxyStars = NewMesh("Artistic galactic background stars");
            stars.Apply(galaxyStars);
            // Created empty and marked dynamic, because Update refills it every full frame.
            if (!galaxyParticles) { galaxyParticles = NewMesh("Optional galactic particles"); galaxyParticles.MarkDynamic(); }

            // Andromeda gets a wide dim ellipse plus a small warm core; the Pleiades get one
            // bluish ellipse.
            Builder deep = new Builder(horizon) { EllipseSegments = config.AppliedGraphics.Ready ? config.AppliedGraphics.DeepSegments : 48 };
            deep.Ellipse(V(CelestialDetail.Andromeda), 0.027f, 0.009f, 38f, new Color(0.16f, 0.17f, 0.19f));
            deep.Ellipse(V(CelestialDetail.Andromeda), 0.006f, 0.003f, 38f, new Color(0.35f, 0.31f, 0.26f));
            deep.Ellipse(V(CelestialDetail.Pleiades), 0.015f, 0.012f, 0f, new Color(0.025f, 0.07f, 0.13f));
            if (!deepSky) deepSky = NewMesh("Andromeda and Pleiades approximate diffuse glow");
            deep.Apply(deepSky);
        }

        /// <summary>
        /// Latitude 0 lies on the great circle spanned by a and b, and positive latitude tilts
        /// toward the pole; the result is unit length when a, b and pole are orthonormal.
        /// </summary>
        private static Vector3 BandDirection(Vector3 a, Vector3 b, Vector3 pole, float longitude, float latitude)
            => (a * Mathf.Cos(longitude) + b * Mathf.Sin(longitude)) * Mathf.Cos(latitude) + pole * Mathf.Sin(latitude);

        private Color BandColor(float longitude, float latitude)
            => Color.white * (float)CelestialDetail.GalaxyProfile(longitude, latitude, builtWidth, builtContrast);

        /// <summary>
        /// Latitude is measured in band widths; the Gaussian falls off from the centre, Smooth ends
        /// the halo near 0.24 widths, and the cosine factor runs from 1.0 at longitude 0 to 0.4 at
        /// π.
        /// </summary>
        private Color HaloColor(float longitude, float latitude) {
            float normalized = latitude / builtWidth;
            return Color.white * (float)(0.2 * Math.Exp(-normalized * normalized / 0.025) * SolarLunar.Smooth((0.24 - Math.Abs(normalized)) / 0.06) * (0.7 + 0.3 * Math.Cos(longitude)));
        }

        /// <summary>
        /// Any palette name not listed falls back to the cool default.
        /// </summary>
        private static Color GalacticTint(string palette) {
            switch (palette) {
                case "Neutral": return new Color(0.095f, 0.090f, 0.085f);
                case "Copper": return new Color(0.120f, 0.070f, 0.035f);
                case "Amethyst": return new Color(0.100f, 0.055f, 0.130f);
                case "Emerald": return new Color(0.045f, 0.105f, 0.080f);
                default: return new Color(0.075f, 0.083f, 0.100f);
            }
        }

        /// <summary>
        /// Scales a whole mesh through the material's _Color while its vertex colours stay fixed.
        /// </summary>
        private static void Gain(MaterialPropertyBlock block, float gain) {
            block.SetColor("_Color", new Color(gain, gain, gain, 1f));
        }

        /// <summary>
        /// 32-bit indices let a mesh pass 65535 vertices; hidden, unsaved meshes are not cleaned up
        /// with scenes, which is why Dispose destroys each one.
        /// </summary>
        private static Mesh NewMesh(string name) {
            return new Mesh { name = "AstralSkies " + name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, hideFlags = HideFlags.HideAndDontSave };
        }

        private struct DayStar {
            public int Hr;
            public double Magnitude;
            public Vector3 Direction;
            public Color Tint;
            public float Radius;
        }

        private static Vector3 Face(int f, double u, double v) {
            SkyMath.FaceDirection(f, u, v, out double x, out double y, out double z);
            return new Vector3((float)x, (float)y, (float)z);
        }

        private static Vector3 V(Astronomy.Vector v) => new Vector3((float)v.x, (float)v.y, (float)v.z);

        /// <summary>
        /// Per-frame driver. It decides whether anything must change, rebuilds the catalogue or
        /// galaxy after settings settle, and takes a new sky rotation from the horizon. It then
        /// sets every layer gain, regenerates the particle, planet, meteor and day meshes, and
        /// hands the frame to the horizon.
        /// </summary>
        public void Update(SkyState state, float blood, float visibility) {
            bool wantParticles = config.DayParticles.Value && config.GalaxyParticles.Value && config.DayParticlesSupported;
            bool wantDayStars = config.DayParticlesSupported && (config.DayStars.Value || config.DayPlanets.Value && config.Planets.Value);
            // Skips all work only when the sky was and stays invisible and neither daytime
            // particles nor daylight stars are wanted now or were showing last time.
            if (visibility <= 0f && previousVisibility == 0f && !wantParticles && previousParticles == 0f && !wantDayStars && previousDayField == 0f) return;
            if (observedStarSize != config.StarSize.Value || observedStarHalo != config.StarHalo.Value || observedAnchor != config.GuideAnchorSize.Value || observedNamed != config.NamedStarSize.Value) {
                observedStarSize = config.StarSize.Value;
                observedStarHalo = config.StarHalo.Value;
                observedAnchor = config.GuideAnchorSize.Value;
                observedNamed = config.NamedStarSize.Value;
                catalogueAfter = Time.unscaledTime + 0.2f;
            }
            // Rebuilds the catalogue once the 0.2 s quiet period has passed and the star values
            // differ from those the meshes were built with.
            if (Time.unscaledTime >= catalogueAfter && (builtStarSize != observedStarSize || builtStarHalo != observedStarHalo || builtAnchor != observedAnchor || builtNamed != observedNamed)) BuildCatalogue();
            if (Time.unscaledTime >= nextGalaxyBuild) {
                if (builtWidth != config.GalaxyWidth.Value || builtContrast != config.GalaxyContrast.Value || builtDensity != config.GalaxyDensity.Value) {
                    BuildDiffuseSky();
                    nextGalaxyBuild = Time.unscaledTime + 0.25f;
                }
            }
            // True when visibility crosses zero in either direction, which forces a full frame so
            // layers switch on or off immediately.
            bool visibilityChanged = visibility <= 0f != previousVisibility <= 0f;
            double days = state.worldSeconds / state.dayLength;
            float fade = (float)HorizonPresentation.Fade(config.HorizonMode.Value, config.HorizonFadeDegrees.Value);
            bool vertexFade = config.HorizonMode.Value != "Legacy";
            // A rotation finished by the horizon's background preparation is adopted here even on
            // frames that are not otherwise due.
            bool staticSwapped = horizon.PollStatic(fade, vertexFade, out Matrix4x4 swappedRotation, out double swappedStellarAngle);
            if (staticSwapped) { Rotation = swappedRotation; config.StellarAngle = swappedStellarAngle; }
            // Written as negated less-than tests so the NaN in previousDay counts as a change; a
            // full frame is due after 1/refresh seconds, after 0.01 day of sky time, or on a
            // visibility crossing.
            bool frameDue = !(Time.unscaledTime < nextFrame) || !(Math.Abs(days - previousDay) < 0.01) || visibilityChanged;
            // Neither a swap nor a due frame leaves every gain and mesh as it was.
            if (!staticSwapped && !frameDue) return;
            if (frameDue) nextFrame = Time.unscaledTime + 1f / refresh;
            previousDay = days;
            previousVisibility = visibility;
            Gain(fadeProperties, Mathf.Pow(visibility, 0.65f) * (config.SkyGain.Value * config.StarBrightness.Value));
            Gain(guideProperties, visibility * (config.SkyGain.Value * config.StarBrightness.Value) * config.GuideGain.Value * config.EffectiveGuideIdle);
            if (config.GuideEnabled && visibility > 0f) { if (guideStarted < 0f) guideStarted = Time.unscaledTime; }
            else guideStarted = -1f;
            // Seconds since the guide turned on, divided by 3; guideStarted at -1 means it is off
            // and keeps every stage dark.
            float revealTime = guideStarted < 0f ? 0f : (Time.unscaledTime - guideStarted) / 3f;
            for (int i = 0; i < 12; i++) {
                // Stage i fades in over its own quarter second: one second after start revealTime
                // × 12 is 4, so stages 0–3 are full and stage 4 has not begun; all twelve finish
                // after 3 s.
                float local = config.SeatedObservation ? 1f : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(revealTime * 12f - i));
                Gain(lineProperties[i], visibility * (config.SkyGain.Value * config.StarBrightness.Value) * config.GuideGain.Value * config.EffectiveGuideIdle * local);
            }
            if (frameDue) {
                double stellarClock = stellarMotion.Apply(Astronomy.SiderealAngle(days), config.StellarSpeed.Value);
                // Its columns are the horizontal images of the x, y and z axes, so the matrix
                // carries catalogue directions into the local sky.
                Matrix4x4 worldToHorizonCentered = Matrix4x4.identity;
                Vector3 east = V(Astronomy.Horizontal(new Astronomy.Vector(1, 0, 0), state.latitude, stellarClock));
                Vector3 north = V(Astronomy.Horizontal(new Astronomy.Vector(0, 1, 0), state.latitude, stellarClock));
                Vector3 up = V(Astronomy.Horizontal(new Astronomy.Vector(0, 0, 1), state.latitude, stellarClock));
                worldToHorizonCentered.SetColumn(0, new Vector4(east.x, east.y, east.z, 0));
                worldToHorizonCentered.SetColumn(1, new Vector4(north.x, north.y, north.z, 0));
                worldToHorizonCentered.SetColumn(2, new Vector4(up.x, up.y, up.z, 0));
                // NorthYaw in degrees becomes a rotation about the vertical axis, applied after
                // the horizon matrix.
                float calibrationYaw = config.NorthYaw.Value * Mathf.Deg2Rad;
                calibration = Matrix4x4.identity;
                calibration.m00 = calibration.m22 = Mathf.Cos(calibrationYaw);
                calibration.m02 = Mathf.Sin(calibrationYaw);
                calibration.m20 = -calibration.m02;
                worldToHorizonCentered = calibration * worldToHorizonCentered;
                // The horizon may return the rotation at once or deliver it later through
                // PollStatic; either way Rotation and StellarAngle change together.
                if (horizon.RequestStatic(worldToHorizonCentered, stellarClock, fade, vertexFade, out Matrix4x4 requestedRotation, out double requestedAngle)) { Rotation = requestedRotation; config.StellarAngle = requestedAngle; }
            }
            // Planets use the angle of the rotation actually adopted, so they stay aligned with
            // the stars even when the static swap lags.
            double gmst = config.StellarAngle;
            double nightFade = config.ExternalMoon ? 0 : SkyMath.Illumination(state.Phase);
            // On blood nights the moon term blends toward 0.35; in daytime it is zero.
            nightFade = state.night ? nightFade * (1 - blood) + 0.35 * blood : 0;
            // Example: visibility 0.5, a full moon term of 1 and MoonWashout 1 give 0.25 × 0.4 =
            // 0.1 times the sky gain.
            float night = visibility * visibility * (1 - 0.6f * (float)nightFade * config.MoonWashout.Value) * (config.SkyGain.Value * config.StarBrightness.Value);
            Color galacticTint = GalacticTint(config.MilkyWayPalette.Value);
            Astronomy.Vector tintedGalaxy = CelestialDetail.GalacticSaturation(new Astronomy.Vector(galacticTint.r, galacticTint.g, galacticTint.b), config.GalaxySaturation.Value);
            Color galactic = new Color((float)tintedGalaxy.x, (float)tintedGalaxy.y, (float)tintedGalaxy.z) * (night * Mathf.Max(config.MilkyWay.Value, config.GalacticGlow.Value));
            if (config.CopperAtmosphere.Value) galactic = AtmosphereFrame.CopperTint(galactic, blood * config.CopperStrength.Value);
            galactic.a = 1f; galaxyProperties.SetColor("_Color", galactic);
            Color haze = galactic * config.GalaxyRadiance.Value; haze.a = 1f; galaxyHaloProperties.SetColor("_Color", haze);
            Gain(galaxyStarProperties, night * Mathf.Max(config.MilkyWay.Value, config.GalacticGlow.Value));
            bool daytimeSparkles = wantParticles;
            float daytimeWeight = daytimeSparkles ? (float)DaySparkles.DayWeight(visibility) : 0f;
            // Daytime particle energy is weight × opacity (clamped 0..1) × brightness (clamped
            // 0..8) × 3, and zero when daytime sparkles are off.
            float luminousParticles = daytimeWeight * (float)(SkyMath.Clamp(config.DayParticleOpacity.Value, 0.0, 1.0) * SkyMath.Clamp(config.DayParticleBrightness.Value, 0.0, 8.0)) * 3f;
            // The daytime part uses the tint without the night factor, so particles can still show
            // when the night term is near zero.
            Color particle = galactic * (config.GalaxyParticleStrength.Value * 3f) + new Color((float)tintedGalaxy.x, (float)tintedGalaxy.y, (float)tintedGalaxy.z) * luminousParticles;
            particle.a = 1f; particleProperties.SetColor("_Color", particle); previousParticles = daytimeSparkles ? luminousParticles : 0f;
            particleBuilder.Clear();
            if (config.GalaxyParticles.Value) {
                int count = quality == "Performance" ? 24 : SolarLunar.UltraDetail(quality) ? 120 : 64;
                double density = daytimeSparkles ? DaySparkles.Density(visibility, config.DayParticleDensity.Value) : 1.0;
                // Particle positions are rebuilt from fixed seeds each frame, so they only drift
                // with world time instead of jumping.
                for (uint i = 0; i < count; i++) {
                    float visibleFraction = (float)DaySparkles.MemberFade((int)i, count, density);
                    // The first member with no visible fraction ends the loop, so every later
                    // member is skipped as well.
                    if (visibleFraction <= 0f) break;
                    double phase = SkyMath.Random(i * 11u + 42u) * Math.PI * 2;
                    float longitude = (float)(SkyMath.Random(i * 11u + 43u) * Math.PI * 2 + Math.Sin(state.worldSeconds * 0.003 + phase) * 0.006);
                    float latitude = (float)((SkyMath.Random(i * 11u + 44u) - 0.5) * 0.2 * builtWidth + Math.Sin(state.worldSeconds * 0.007 + phase) * 0.002);
                    float twinkle = (float)(0.25 + 0.75 * SolarLunar.Smooth(0.5 + 0.5 * Math.Sin(state.worldSeconds * 0.12 + phase)));
                    Vector3 particleDirection = BandDirection(galaxyA, galaxyB, galaxyPole, longitude, latitude);
                    // Only in daytime mode is the particle taken into display space and tested
                    // against the moon cone; points masked down to zero are then left out.
                    if (daytimeSparkles && particleMoonMask) {
                        Vector3 observed = config.DisplayFieldDirection(Rotation.MultiplyVector(particleDirection));
                        float lunarAlignment = Vector3.Dot(observed, particleMoon);
                        if (lunarAlignment > particleMoonDot) visibleFraction *= (float)DaySparkles.LunarMask(lunarAlignment, particleMoonRadius);
                    }
                    if (visibleFraction > 0f) particleBuilder.Spot(particleDirection, 0.0008f, Color.white * (twinkle * visibleFraction), 1f);
                }
            }
            particleBuilder.Apply(galaxyParticles);
            Gain(deepProperties, night * config.DeepSkyGain.Value);
            for (int i = 0; i < 8; i++) {
                // Each bucket twinkles at its own rate and phase by up to 6% times the
                // Scintillation setting.
                float scintillation = 1f + config.Scintillation.Value * (float)(0.06 * Math.Sin(state.worldSeconds * (1.4 + i * 0.17) + i * 2.3));
                // The exponent grows by 0.25 per magnitude band (0.65, 0.9, 1.15, 1.4), so fainter
                // buckets dim sooner: at visibility 0.5 the factors are about 0.64 and 0.38.
                float value = Mathf.Pow(visibility, 0.65f + i / 2 * 0.25f) * (config.SkyGain.Value * config.StarBrightness.Value) * scintillation * (float)Astronomy.MoonWashout(representativeMag[i], nightFade, config.MoonWashout.Value * 0.6f);
                properties[i].SetColor("_Color", new Color(value, value, value, 1f));
            }
            dynamicBuilder.Clear();
            // Planet indices 0–5 except 2 are drawn, and only up to day 365250.
            if (visibility > 0f && config.Planets.Value && days <= 365250)
                for (int i = 0; i < 6; i++) {
                    if (i == 2) continue;
                    // Directions are already horizontal here, which is why Draw places this mesh
                    // with the calibration matrix rather than Rotation.
                    Vector3 dir = V(Astronomy.Horizontal(Astronomy.Geocentric(i, days), state.latitude, gmst)).normalized;
                    float magnitude = (float)Astronomy.PlanetMagnitude(i, days);
                    Astronomy.Vector tintVector = CelestialDetail.PlanetTint(i, config.PlanetTintEmphasis(i));
                    Color tint = new Color((float)tintVector.x, (float)tintVector.y, (float)tintVector.z);
                    float energy = (float)Astronomy.StellarFlux(magnitude) * config.PlanetBrightness.Value * config.PlanetGain.Value * config.PlanetLightMultiplier(i);
                    float radius = (1.3f + Mathf.Max(0f, 1f - magnitude) * 0.16f) * config.PlanetSize.Value / 1024f;
                    // Caps halo energy so that, once the sky-gain factor in fadeProperties
                    // multiplies it, it stays at most 0.7 before PlanetHalo and visibility.
                    float haloEnergy = Mathf.Min(energy * 0.09f, 0.7f / Mathf.Max(0.01f, config.SkyGain.Value * config.StarBrightness.Value));
                    if (config.PlanetHalo.Value > 0f) dynamicBuilder.Spot(dir, radius * 2.4f, tint * (haloEnergy * config.PlanetHalo.Value), 1f);
                    dynamicBuilder.Spot(dir, radius, tint * energy, 1f);
                }
            if (visibility > 0 && config.Meteors.Value && state.night) {
                // The shower calls use seed offsets 193 and 719 so their meteors do not repeat the
                // sporadic ones.
                AddMeteor(state, 0, 1.0); // sporadic
                if (config.MeteorShowers.Value) { AddMeteor(state, 193, 1.7); AddMeteor(state, 719, 1.3); }
            }
            dynamicBuilder.Apply(dynamicMesh);
            // The day field is refreshed before the horizon begins its frame, so the frame starts
            // with this pass's geometry.
            UpdateDayField(state, visibility, days);
            horizon.BeginFrame(Rotation, calibration, dynamicMesh, fade, vertexFade);
            if (staticMaterial) {
                staticMaterial.SetFloat("_HorizonFade", horizon.ShaderFade);
                staticMaterial.SetFloat("_HorizonSmooth", horizon.ShaderSmooth ? 1f : 0f);
            }
        }

        /// <summary>
        /// Queues this frame's draws on the command buffer. Day stars and particles may draw while
        /// the night sky is invisible; everything else needs the visibility from the last Update.
        /// With additive blending and no depth writes the draw order does not change the summed
        /// colour.
        /// </summary>
        public void Draw(CommandBuffer commands, Camera camera) {
            if (!config.Stars.Value) return;
            Matrix4x4 local = Rotation;
            if (previousDayField > 0f && horizon.HasGeometry(dayMesh))
                DrawMesh(commands, dayMesh, local, material, 0, 0, dayProperties);
            if ((previousVisibility > 0f || previousParticles > 0f) && config.GalaxyParticles.Value && horizon.HasGeometry(galaxyParticles)) DrawMesh(commands, galaxyParticles, local, material, 0, 0, particleProperties);
            // Below this line everything belongs to the night sky and stops when the last Update
            // saw zero visibility.
            if (previousVisibility <= 0f) return;
            if (config.GalaxyRadiance.Value > 0f) DrawMesh(commands, galaxyHalo, local, material, 0, 0, galaxyHaloProperties);
            if (config.GalaxyDensity.Value > 0f) DrawMesh(commands, galaxyStars, local, material, 0, 0, galaxyStarProperties);
            if (galaxy) DrawMesh(commands, galaxy, local, material, 0, 0, galaxyProperties);
            if (config.DeepSky.Value) DrawMesh(commands, deepSky, local, material, 0, 0, deepProperties);
            if (config.GuideEnabled) {
                // Reveal stages draw only when guide connections are on, each with the gain its
                // stage reached in Update.
                if (config.EffectiveGuideIdle > 0f) { DrawMesh(commands, constellations, local, material, 0, 0, guideProperties); if (config.GuideConnections) for (int i = 0; i < 12; i++) DrawMesh(commands, guideLines[i], local, material, 0, 0, lineProperties[i]); }
                float brightness = previousVisibility * (config.SkyGain.Value * config.StarBrightness.Value) * config.GuideGain.Value;
                if (config.SummerTriangle.Value && config.GuideConnections && config.EffectiveGuideIdle > 0f) {
                    // The triangle fades in over the full 3 s as one piece, instead of in twelve
                    // stages.
                    Gain(triangleProperties, brightness * config.EffectiveGuideIdle * (config.SeatedObservation ? 1f : Mathf.SmoothStep(0f, 1f, guideStarted < 0f ? 0f : (Time.unscaledTime - guideStarted) / 3f)));
                    DrawMesh(commands, focusLines[GuideCatalog.SummerTriangle], local, material, 0, 0, triangleProperties);
                }
                if (config.EffectiveGuideHighlight && GuideCatalog.Visible(focusedGuide, config.SummerTriangle.Value) && focusStrength > 0f) {
                    // A focused figure gains more when the idle level is low: idle 0.5 gives 1.0
                    // times brightness times strength.
                    Gain(focusProperties, brightness * (1.5f - config.EffectiveGuideIdle) * focusStrength);
                    DrawMesh(commands, focusAnchors[focusedGuide], local, material, 0, 0, focusProperties);
                    if (config.GuideConnections) DrawMesh(commands, focusLines[focusedGuide], local, material, 0, 0, focusProperties);
                }
            }
            for (int i = 0; i < 8; i++) DrawMesh(commands, stars[i], local, material, 0, 0, properties[i]);
            // Planets and meteors were computed in horizontal coordinates, so only the north
            // calibration is applied.
            if (horizon.HasGeometry(dynamicMesh)) DrawMesh(commands, dynamicMesh, calibration, material, 0, 0, fadeProperties);
        }

        /// <summary>
        /// Every draw goes through here: the horizon can veto the mesh, vertex-fade meshes switch
        /// to the radiance material, and the matrix is lowered by HorizonShift on its Y
        /// translation.
        /// </summary>
        private void DrawMesh(CommandBuffer commands, Mesh mesh, Matrix4x4 matrix, Material material, int submesh, int pass, MaterialPropertyBlock properties) {
            if (!horizon.TryPrepare(mesh)) return;
            if (staticMaterial && horizon.VertexFadeMesh(mesh)) material = staticMaterial;
            // The matrix is a struct copy, so the shift does not touch Rotation or calibration.
            matrix.m13 -= config.HorizonShift;
            commands.DrawMesh(mesh, matrix, material, submesh, pass, properties);
        }

        /// <summary>
        /// Adds one meteor, if one is active at this time, to the dynamic builder as a head spot
        /// plus a fading trail. Every random value comes from the meteor's serial and seed, so the
        /// same meteor keeps its path and colour across frames.
        /// </summary>
        private void AddMeteor(SkyState s, int offset, double rateScale) {
            int seed = s.seed + offset;
            double displayRate = CelestialDetail.MeteorRate(s.rate, config.MeteorDensity.Value) * rateScale;
            // Offset 0 uses the sporadic generator and any other offset the shower generator; both
            // report the serial and the time since the meteor started.
            bool started = offset == 0
                ? Astronomy.Meteor(s.worldSeconds, displayRate, seed, out long serial, out double start)
                : CelestialDetail.ShowerMeteor(s.worldSeconds, displayRate, seed, out serial, out start);
            if (!started) return;
            uint h = (uint)serial * 13u + (uint)seed;
            double azimuth = SkyMath.Random(h + 1u) * Math.PI * 2;
            // The radiant sits between 0.6 and 1.1 rad above the horizon, with azimuth measured
            // from +z toward +x and y up.
            double altitude = 0.6 + SkyMath.Random(h + 2u) * 0.5;
            Vector3 radiant = new Vector3((float)(Math.Cos(altitude) * Math.Sin(azimuth)), (float)Math.Sin(altitude), (float)(Math.Cos(altitude) * Math.Cos(azimuth)));
            Vector3 east = Vector3.Cross(radiant, Vector3.up).normalized;
            Vector3 north = Vector3.Cross(radiant, east).normalized;
            double rotation = 0.3 + SkyMath.Random(h + 4u) * 1.1;
            Vector3 d = (east * (float)Math.Cos(rotation) + north * (float)Math.Sin(rotation)).normalized;
            // Shower meteors replace the random heading with one pointing away from the fixed sun
            // vector's projection across the radiant.
            if (offset != 0) { Vector3 sun = new Vector3(0.3f, 0.8f, 0.5f).normalized; d = (radiant * Vector3.Dot(radiant, sun) - sun).normalized; }
            bool fireball = SkyMath.Random(h + 17u) < 0.07;
            double duration = Astronomy.MeteorDuration(serial, seed);
            double speed = (fireball ? 0.12 : 0.18) + SkyMath.Random(h + 5u) * 0.12;
            // The sine rises and falls over the duration, so brightness is zero at the start and
            // at the end.
            float b = (float)(Math.Sin(Math.PI * start / duration) * (0.9 + SkyMath.Random(h + 6u) * 1.7)) * config.MeteorGain.Value;
            if (offset != 0) b *= (float)SolarLunar.ShowerEnvelope(s.worldSeconds - start);
            if (fireball) b *= 2.8f;
            Vector3 previous = Vector3.zero;
            // The trail samples up to 32 earlier ages, spaced wider for fireballs, and stops once
            // it reaches before the start or within 0.02 of the horizon.
            for (int i = 0; i < 32; i++) {
                double age = start - i * (fireball ? 0.025 : 0.014);
                if (age < 0) break;
                Vector3 pos = (radiant * (float)Math.Cos(age * speed) + d * (float)Math.Sin(age * speed)).normalized;
                if (pos.y <= 0.02f) break;
                Color color = (fireball ? new Color(1f, 0.79f, 0.5f) : new Color(0.88f, 0.94f, 1f)) * b * (1 - i / 32f);
                // The head is a spot; each later sample adds a wide glow at 13% and a thin core,
                // both fading linearly with i / 32.
                if (i == 0) dynamicBuilder.Spot(pos, (fireball ? 2.5f : 1.5f) / 1024f, color, 1f);
                else { dynamicBuilder.Line(previous, pos, 0.0014f, color * 0.13f); dynamicBuilder.Line(previous, pos, 0.00048f, color); }
                previous = pos;
            }
        }

        /// <summary>
        /// Destroys every mesh and material this class created; it is also called from the
        /// constructor after a partial setup, so each destroy first checks the object exists.
        /// </summary>
        public void Dispose() {
            horizon.Clear();
            if (dayMesh) Object.Destroy(dayMesh);
            foreach (Mesh mesh in stars) if (mesh) Object.Destroy(mesh);
            foreach (Mesh mesh in focusLines) if (mesh) Object.Destroy(mesh);
            foreach (Mesh mesh in focusAnchors) if (mesh) Object.Destroy(mesh);
            foreach (Mesh mesh in guideLines) if (mesh) Object.Destroy(mesh);
            if (galaxyHalo) Object.Destroy(galaxyHalo);
            if (galaxyStars) Object.Destroy(galaxyStars);
            if (galaxyParticles) Object.Destroy(galaxyParticles);
            if (dynamicMesh) Object.Destroy(dynamicMesh);
            if (galaxy) Object.Destroy(galaxy);
            if (constellations) Object.Destroy(constellations);
            if (deepSky) Object.Destroy(deepSky);
            if (material) Object.Destroy(material);
            if (staticMaterial) Object.Destroy(staticMaterial);
            fieldShader.Dispose();
        }

        /// <summary>
        /// Only stars that pass the selection, with the third argument set to true, are kept, up to
        /// the selection's capacity.
        /// </summary>
        private void CacheDayStar(int hr, double magnitude, Vector3 direction, Color tint, float radius) {
            if (dayStars.Count < DaySkySelection.Capacity && DaySkySelection.Star(hr, magnitude, true))
                dayStars.Add(new DayStar { Hr = hr, Magnitude = magnitude, Direction = direction, Tint = tint, Radius = radius });
        }

        /// <summary>
        /// Its gain stays at 1, because day-field energy is put straight into the vertex colours.
        /// </summary>
        private void InitializeDayField() {
            dayBuilder = new Builder(horizon, true) { Segments = segments };
            dayMesh = NewMesh("Selective daylight stars and planets");
            dayMesh.MarkDynamic();
            Gain(dayProperties, 1f);
        }

        /// <summary>
        /// Returns 0 when no moon mask is set, which zeroes every day-field energy; otherwise 1
        /// outside the cone and the lunar mask value inside it.
        /// </summary>
        private float DayMoonFade(Vector3 equatorial) {
            if (!particleMoonMask) return 0f;
            float alignment = Vector3.Dot(config.DisplayFieldDirection(Rotation.MultiplyVector(equatorial)), particleMoon);
            return alignment > particleMoonDot ? (float)DaySparkles.LunarMask(alignment, particleMoonRadius) : 1f;
        }

        /// <summary>
        /// Rebuilds the daylight stars and planets with the daytime weight; the mesh is drawn with
        /// Rotation, so planets use geocentric directions rather than horizontal ones.
        /// </summary>
        private void UpdateDayField(SkyState state, float visibility, double days) {
            float weight = config.DayParticlesSupported && (config.DayStars.Value || config.DayPlanets.Value && config.Planets.Value) ? (float)DaySparkles.DayWeight(visibility) : 0f;
            // When the weight drops to zero, one more pass applies an empty mesh; after that,
            // previousDayField at 0 stops further work.
            if (weight <= 0f && previousDayField <= 0f) return;
            dayBuilder.Clear();
            previousDayField = weight;
            if (weight > 0f) {
                if (config.DayStars.Value && config.DayStarBrightness.Value > 0f)
                    foreach (DayStar star in dayStars) {
                        // Re-tested with the current DayBigDipper setting, so changing it needs no
                        // catalogue rebuild.
                        if (!DaySkySelection.Star(star.Hr, star.Magnitude, config.DayBigDipper.Value)) continue;
                        float energy = weight * config.DayStarBrightness.Value * DayMoonFade(star.Direction) * (float)Astronomy.StellarFlux(star.Magnitude);
                        if (energy > 0f) dayBuilder.Spot(star.Direction, star.Radius, star.Tint * energy, builtStarHalo);
                    }
                if (config.DayPlanets.Value && config.Planets.Value && days <= 365250 && config.DayPlanetBrightness.Value > 0f)
                    for (int i = 0; i < 6; i++) {
                        if (i == 2) continue;
                        Vector3 direction = V(Astronomy.Geocentric(i, days)).normalized;
                        float magnitude = (float)Astronomy.PlanetMagnitude(i, days);
                        float energy = weight * config.DayPlanetBrightness.Value * DayMoonFade(direction) * (float)Astronomy.StellarFlux(magnitude) * config.PlanetBrightness.Value * config.PlanetGain.Value * config.PlanetLightMultiplier(i);
                        if (energy <= 0f) continue;
                        Astronomy.Vector tintVector = CelestialDetail.PlanetTint(i, config.PlanetTintEmphasis(i));
                        Color tint = new Color((float)tintVector.x, (float)tintVector.y, (float)tintVector.z);
                        float radius = (1.3f + Mathf.Max(0f, 1f - magnitude) * 0.16f) * config.PlanetSize.Value / 1024f;
                        dayBuilder.Spot(direction, radius, tint * energy, config.PlanetHalo.Value);
                    }
            }
            dayBuilder.Apply(dayMesh);
        }

        /// <summary>
        /// Collects vertices, colours and triangles for one mesh and hands them to the horizon on
        /// Apply. Lists persist between Apply calls, so a builder that is reused must be cleared
        /// first.
        /// </summary>
        private sealed class Builder {
            private readonly HorizonField horizon;
            private readonly bool dynamic;
            public int Segments = 12;
            public int EllipseSegments = 48;
            private readonly List<Vector3> vertices = new List<Vector3>();
            private readonly List<Color> colors = new List<Color>();
            private readonly List<int> triangles = new List<int>();
            public Builder(HorizonField h, bool moving = false) { horizon = h; dynamic = moving; }
            /// <summary>
            /// Alpha is zeroed on every vertex; with One/One blending this leaves destination alpha
            /// unchanged.
            /// </summary>
            private void AddColor(Color color) { color.a = 0f; colors.Add(color); }
            public void Clear() { vertices.Clear(); colors.Clear(); triangles.Clear(); }
            /// <summary>
            /// A spot is a centre vertex, an inner ring at 0.7 radius with half colour and an outer
            /// ring at 2 × haloExtent radius fading to clear; Segments 8 gives 17 vertices and 24
            /// triangles.
            /// </summary>
            public void Spot(Vector3 direction, float radius, Color color, float haloExtent = 1f) {
                int first = vertices.Count;
                // Crossing with right instead of up near the vertical avoids a near-zero tangent.
                Vector3 a = Vector3.Cross(direction, Mathf.Abs(direction.y) > 0.9 ? Vector3.right : Vector3.up).normalized, b = Vector3.Cross(direction, a);
                vertices.Add(direction); AddColor(color);
                for (int ring = 0; ring < 2; ring++)
                    for (int i = 0; i < Segments; i++) {
                        float angle = i * Mathf.PI * 2 / Segments;
                        vertices.Add(direction + (a * Mathf.Cos(angle) + b * Mathf.Sin(angle)) * radius * (ring == 0 ? 0.7f : 2f * haloExtent));
                        AddColor(ring == 0 ? color * 0.5f : Color.clear);
                    }
                // Each segment adds a core triangle from the centre plus two that fill the annulus
                // between the rings.
                for (int i = 0; i < Segments; i++) {
                    int next = (i + 1) % Segments;
                    int c = first + 1 + i, cn = first + 1 + next, o = first + 1 + Segments + i, on = first + 1 + Segments + next;
                    triangles.Add(first); triangles.Add(c); triangles.Add(cn);
                    triangles.Add(c); triangles.Add(o); triangles.Add(on);
                    triangles.Add(c); triangles.Add(on); triangles.Add(cn);
                }
            }
            /// <summary>
            /// Vertices a and b form one edge and c and d the opposite one; the two triangles share
            /// the b–c diagonal.
            /// </summary>
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color ca, Color cb, Color cc, Color cd) {
                int i = vertices.Count; vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d); AddColor(ca); AddColor(cb); AddColor(cc); AddColor(cd);
                triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2); triangles.Add(i + 2); triangles.Add(i + 1); triangles.Add(i + 3);
            }
            /// <summary>
            /// A soft elliptical glow: concentric rings on a tangent frame turned by angle degrees
            /// from the projection of forward, with brightness falling as a Gaussian that reaches
            /// zero at the rim.
            /// </summary>
            public void Ellipse(Vector3 direction, float major, float minor, float angle, Color color) {
                Vector3 spatial = (Vector3.forward - direction * Vector3.Dot(Vector3.forward, direction)).normalized;
                Vector3 a = Vector3.Cross(Vector3.forward, direction).normalized;
                Vector3 m = spatial * Mathf.Cos(angle * Mathf.Deg2Rad) + a * Mathf.Sin(angle * Mathf.Deg2Rad);
                Vector3 n = Vector3.Cross(direction, m).normalized;
                // At least four rings; the default 48 segments gives 8.
                int rings = Math.Max(4, EllipseSegments / 6);
                for (int ring = 0; ring < rings; ring++)
                    for (int i = 0; i < EllipseSegments; i++) {
                        float innerRadius = ring / (float)rings, outerRadius = (ring + 1) / (float)rings;
                        float angle0 = i * Mathf.PI * 2 / EllipseSegments, angle1 = (i + 1) * Mathf.PI * 2 / EllipseSegments;
                        Vector3 p0 = m * (Mathf.Cos(angle0) * major) + n * (Mathf.Sin(angle0) * minor);
                        Vector3 p1 = m * (Mathf.Cos(angle1) * major) + n * (Mathf.Sin(angle1) * minor);
                        // At half radius the factor is exp(-1) − exp(-4), about 0.35; subtracting
                        // exp(-4) makes the outer edge exactly zero.
                        Color inner = color * (Mathf.Exp(-innerRadius * innerRadius * 4f) - Mathf.Exp(-4f));
                        Color outer = color * (Mathf.Exp(-outerRadius * outerRadius * 4f) - Mathf.Exp(-4f));
                        Quad((direction + p0 * innerRadius).normalized, (direction + p1 * innerRadius).normalized, (direction + p0 * outerRadius).normalized, (direction + p1 * outerRadius).normalized, inner, inner, outer, outer);
                    }
            }
            public void Line(Vector3 start, Vector3 end, float width, Color color) {
                // The offset is perpendicular to the plane through both ends, so the strip is
                // width wide on each side across the great-circle path.
                Vector3 side = Vector3.Cross(start, end).normalized * width;
                int i = vertices.Count;
                vertices.Add(start - side); vertices.Add(start + side); vertices.Add(end - side); vertices.Add(end + side);
                for (int j = 0; j < 4; j++) AddColor(color);
                triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2); triangles.Add(i + 2); triangles.Add(i + 1); triangles.Add(i + 3);
            }
            /// <summary>
            /// The horizon receives the lists and the moving flag; the builder keeps its contents
            /// until Clear.
            /// </summary>
            public void Apply(Mesh mesh) => horizon.Capture(mesh, vertices, colors, triangles, dynamic);
        }
    }

}
