/*
 * Builds a star cubemap and a shaded moon texture, then keeps both updated at runtime. Generate is
 * a coroutine: it paints a faint band into `baseline`, stamps catalogue stars from an embedded
 * CSV, dims everything by horizon extinction, copies the result into `working` and uploads it,
 * then loads the moon data and shades it once before setting Ready. After that, UpdateMoon shades
 * on a background task and collects the result on a later call. UpdateMeteor draws meteor trails
 * into `working` and uses the `dirty` flags to restore faces from `baseline`. Stamp is the
 * Gaussian splat that both stars and meteors use.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;

namespace AstralSkies
{
    internal sealed class SkyTextures : IDisposable
    {
        public Cubemap Stars { get; private set; }
        public Texture2D Moon { get; private set; }
        public Texture2D MoonSilhouette { get; private set; }
        public bool Ready { get; private set; }
        public string MoonError { get; private set; }

        readonly int size;
        readonly int seed;
        readonly int targetMoon;
        readonly float latitude;
        /// <summary>
        /// One flag per cube face: set when a meteor stamp touches that face's `working` pixels,
        /// and cleared once the face is uploaded with no meteor active.
        /// </summary>
        readonly bool[] dirty = new bool[6];
        /// <summary>
        /// `baseline` holds the finished static sky for each face and is never drawn on after
        /// Generate; `working` is the per-face copy that meteors are drawn into.
        /// </summary>
        Color32[][] baseline, working;
        Color32[] albedo, moonPixels;
        /// <summary>
        /// The pending background shading task; only one runs at a time, and its result is
        /// collected by a later UpdateMoon call.
        /// </summary>
        System.Threading.Tasks.Task<Color32[]> moonJob;
        Vector3[] normals;
        byte[] mask;
        int moonResolution;
        /// <summary>
        /// Setting `phaseStep` to int.MinValue (it is reset to this after a fault or a style
        /// change) forces the next UpdateMoon to reshade; `visibilityStep` 255 means full
        /// brightness, so faces upload unscaled.
        /// </summary>
        int phaseStep = int.MinValue, bloodStep = -1, visibilityStep = 255;
        EclipseMath.Frame lastEclipse;
        /// <summary>
        /// Scratch buffer for visibility-scaled uploads, allocated on first use and reused for
        /// every face.
        /// </summary>
        Color32[] fadedFace;
        float meteorGain = 2f, nextMeteorFrame, nextMoonFrame;
        /// <summary>
        /// `lastMoonStyle` and `lastMoonDetail` track the most recent shading request;
        /// `jobMoonStyle` and `jobMoonDetail` are what the in-flight task was started with, and are
        /// compared against the caller's values when its result arrives.
        /// </summary>
        string lastMoonStyle = "Current", jobMoonStyle = "Current";
        float lastMoonDetail = 1f, jobMoonDetail = 1f;
        bool disposed;

        public SkyTextures(int resolution, int skySeed, float skyLatitude, int moonSize = 1024)
        {
            size = resolution;
            seed = skySeed;
            latitude = skyLatitude;
            targetMoon = moonSize;
        }

        /// <summary>
        /// Yields after each band face and after the first upload so the caller can spread the work
        /// over frames; Ready is set only at the end, and UpdateMeteor does nothing until then.
        /// </summary>
        public IEnumerator Generate(float milkyWay, float starSize = 1.6f, float shootingStarGain = 2f, float namedStarSize = 1f)
        {
            meteorGain = shootingStarGain;
            Stars = new Cubemap(size, TextureFormat.RGBA32, false)
            {
                name = "AstralSkies BSC5P",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            baseline = new Color32[6][];
            working = new Color32[6][];

            double lat = latitude * Math.PI / 180.0;
            double azimuth = 3.366032919684153;
            double tilt = 0.4734772828041517;
            // Builds a unit pole vector from two fixed angles, tilted by latitude with the same
            // rotation the catalogue loop applies to each star, so the band turns with the stars.
            double poleX = Math.Cos(tilt) * Math.Sin(azimuth);
            double poleY = Math.Sin(lat) * Math.Sin(tilt)
                + Math.Cos(lat) * Math.Cos(tilt) * Math.Cos(azimuth);
            double poleZ = Math.Cos(lat) * Math.Sin(tilt)
                - Math.Sin(lat) * Math.Cos(tilt) * Math.Cos(azimuth);

            for (int face = 0; face < 6; face++)
            {
                Color32[] pixels = new Color32[size * size];
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        float milk = 0f;
                        if (milkyWay > 0f)
                        {
                            SkyMath.FaceDirection(
                                face, (x + 0.5) / size * 2 - 1, (y + 0.5) / size * 2 - 1,
                                out double directionX, out double directionY, out double directionZ);
                            // `plane` is the absolute cosine between the pixel direction and the
                            // pole, so the band is brightest along the great circle perpendicular
                            // to it. For example, plane 0 gives 0.04·milkyWay, while plane 0.2
                            // gives exp(−2.6)·0.04 ≈ 0.003·milkyWay.
                            double plane = Math.Abs(directionX * poleX + directionY * poleY + directionZ * poleZ);
                            milk = (float)(Math.Exp(-plane * plane * 65.0) * 0.04 * milkyWay);
                        }
                        pixels[y * size + x] = new Color(milk * 0.88f, milk * 0.91f, milk, 1f);
                    }
                }
                baseline[face] = pixels;
                yield return null;
            }

            // Each row reads as id, right ascension and declination in degrees, magnitude, and
            // B−V. If the resource is missing, the exception ends the coroutine before Ready is
            // set; a malformed row throws a parse exception the same way.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AstralSkies.stars.csv")
                ?? throw new InvalidDataException("BSC5P catalogue missing"))
            using (StreamReader reader = new StreamReader(stream))
            {
                string row;
                while ((row = reader.ReadLine()) != null)
                {
                    if (row.StartsWith("#") || row.Length == 0)
                        continue;
                    string[] f = row.Split(',');
                    double ra = double.Parse(f[1], CultureInfo.InvariantCulture) * Math.PI / 180;
                    double dec = double.Parse(f[2], CultureInfo.InvariantCulture) * Math.PI / 180;
                    double magnitude = double.Parse(f[3], CultureInfo.InvariantCulture);
                    double bv = double.Parse(f[4], CultureInfo.InvariantCulture);
                    // Rotates the equatorial unit vector about x by the latitude, with y as up. A
                    // star at declination 90° gets y = sin(latitude), so the celestial pole stands
                    // at an altitude equal to the latitude.
                    double x = Math.Cos(dec) * Math.Sin(ra);
                    double y = Math.Sin(lat) * Math.Sin(dec) + Math.Cos(lat) * Math.Cos(dec) * Math.Cos(ra);
                    double z = Math.Cos(lat) * Math.Sin(dec) - Math.Sin(lat) * Math.Cos(dec) * Math.Cos(ra);
                    // Flux relative to magnitude −1.46, compressed by the power 0.38. Magnitude
                    // −1.46 gives 1, magnitude 1.04 gives 0.1^0.38 ≈ 0.42, and magnitude 6.54
                    // gives about 0.06.
                    float lum = (float)Math.Pow(Math.Pow(10, -0.4 * (magnitude + 1.46)), 0.38);
                    // For B−V 0.65: 4600·(1/2.298 + 1/1.218) ≈ 4600·1.256 ≈ 5780 K.
                    double kelvin = 4600 * (1 / (0.92 * bv + 1.7) + 1 / (0.92 * bv + 0.62));
                    Color color = TemperatureColor(kelvin);
                    color = Color.Lerp(Color.white, color, 0.45f);
                    // Brighter stars get wider splats. Magnitude 0 at the default starSize 1.6
                    // gives (0.55 + 0.18)·1.6 ≈ 1.17 px; anything at magnitude 2 or dimmer gets
                    // 0.88 px.
                    float radius = (0.55f + (float)Math.Max(0, 2 - magnitude) * 0.09f) * starSize;
                    if (GuideCatalog.StarNames.ContainsKey(int.Parse(f[0], CultureInfo.InvariantCulture)))
                        radius *= namedStarSize;
                    // Drawn into `baseline` without marking faces dirty, because this is the
                    // static layer.
                    Stamp(baseline, x, y, z, color * lum, radius, false);
                }
            }

            for (int face = 0; face < 6; face++)
            {
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        SkyMath.FaceDirection(face, (x + 0.5) / size * 2 - 1, (y + 0.5) / size * 2 - 1,
                            out _, out double directionY, out _);
                        // Applied after all stamping, so band and stars are scaled alike by
                        // EnvironmentMath.Extinction of each pixel's up component.
                        float atmosphere = (float)EnvironmentMath.Extinction(directionY);
                        Color pixel = baseline[face][y * size + x];
                        baseline[face][y * size + x] = new Color(
                            pixel.r * atmosphere,
                            pixel.g * atmosphere,
                            pixel.b * atmosphere, pixel.a);
                    }
                }
            }

            for (int face = 0; face < 6; face++)
            {
                // `working` starts as an exact copy, so meteor drawing never alters `baseline`.
                working[face] = (Color32[])baseline[face].Clone();
                Stars.SetPixelData(working[face], 0, (CubemapFace)face);
            }
            Stars.Apply(false, false);
            yield return null;

            // A moon failure does not stop the sky: MoonError keeps the message and Moon is
            // destroyed and nulled, so UpdateMoon later returns at its Moon check. Ready is still
            // false at this point, so this first UpdateMoon shades synchronously.
            try
            {
                LoadMoon();
                UpdateMoon(0.5, 0f);
            }
            catch (Exception error)
            {
                MoonError = error.GetBaseException().Message;
                if (Moon)
                    UnityEngine.Object.Destroy(Moon);
                Moon = null;
            }
            Ready = true;
        }

        void LoadMoon()
        {
            // The stream is a 4-character tag, an Int32 size that must be 2048, then size rows of
            // size records of 10 bytes each: RGB, three Int16 normal components, and one coverage
            // byte.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AstralSkies.moon_surface.bin.gz")
                ?? throw new InvalidDataException("NASA lunar surface missing"))
            using (var gzip = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress))
            using (var reader = new BinaryReader(gzip))
            {
                if (new string(reader.ReadChars(4)) != "ASLM")
                    throw new InvalidDataException("Invalid lunar asset header");
                int sourceSize = reader.ReadInt32();
                if (sourceSize != 2048)
                    throw new InvalidDataException("Unexpected lunar resolution");
                // Downsamples by an integer stride. A target of 1024 gives stride 2; 512 gives
                // stride 4; anything of 2048 or more is clamped to 2048, giving stride 1.
                moonResolution = Math.Min(targetMoon, sourceSize);
                int stride = sourceSize / moonResolution;
                int count = moonResolution * moonResolution;
                albedo = new Color32[count];
                normals = new Vector3[count];
                mask = new byte[count];
                moonPixels = new Color32[count];
                byte[] row = new byte[sourceSize * 10];
                for (int sourceY = 0; sourceY < sourceSize; sourceY++)
                {
                    // Every row is read in full even when it is skipped, because the gzip stream
                    // can only be read forward; a zero-byte read means the data ended early.
                    for (int read = 0; read < row.Length;)
                    {
                        int n = reader.Read(row, read, row.Length - read);
                        if (n == 0)
                            throw new EndOfStreamException("Truncated lunar row");
                        read += n;
                    }
                    // Keeps the centre sample of each stride block. With stride 2, source rows and
                    // columns 1, 3, 5… map to target indices 0, 1, 2….
                    if (sourceY % stride != stride / 2)
                        continue;
                    for (int sourceX = stride / 2; sourceX < sourceSize; sourceX += stride)
                    {
                        int o = sourceX * 10;
                        int index = sourceY / stride * moonResolution + sourceX / stride;
                        albedo[index] = new Color32(row[o], row[o + 1], row[o + 2], 255);
                        // Signed 16-bit components are scaled to roughly −1..1.
                        normals[index] = new Vector3(BitConverter.ToInt16(row, o + 3) / 32767f,
                            BitConverter.ToInt16(row, o + 5) / 32767f, BitConverter.ToInt16(row, o + 7) / 32767f);
                        mask[index] = row[o + 9];
                    }
                }
                for (int y = 0; y < moonResolution; y++)
                    for (int x = 0; x < moonResolution; x++)
                    {
                        int index = y * moonResolution + x;
                        // Coverage is recomputed for the limb. Transparent pixels for which
                        // Padding reports a source index take that pixel's albedo and normal;
                        // ShadeMoon then shades them instead of writing transparent black, because
                        // their normals are no longer near zero.
                        mask[index] = MoonLimbMath.Coverage(x, y, moonResolution, mask[index]);
                        if (mask[index] == 0 && MoonLimbMath.Padding(x, y, moonResolution, out int nearest))
                        {
                            albedo[index] = albedo[nearest];
                            normals[index] = normals[nearest];
                        }
                        // White with coverage as alpha. This array becomes the silhouette texture
                        // and is then reused as the shading output buffer.
                        moonPixels[index] = new Color32(255, 255, 255, mask[index]);
                    }
            }

            MoonSilhouette = new Texture2D(moonResolution, moonResolution, TextureFormat.RGBA32, false)
            {
                name = "AstralSkies matched lunar silhouette",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            MoonSilhouette.SetPixels32(moonPixels);
            // The second argument drops the CPU copy because the silhouette is never written
            // again; Moon is applied with `false` because it is rewritten on every reshade.
            MoonSilhouette.Apply(false, true);

            Moon = new Texture2D(moonResolution, moonResolution, TextureFormat.RGBA32, false)
            {
                name = "AstralSkies NASA LROC LOLA",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
        }
        /// <summary>
        /// Piecewise fit of blackbody colour, using temperature in hundreds of kelvin clamped to
        /// 2000–30000 K. At 5780 K (t ≈ 57.8), red is 255, green ≈ 99.47·ln 57.8 − 161.1 ≈ 242, and
        /// blue ≈ 138.5·ln 47.8 − 305 ≈ 231.
        /// </summary>
        internal static Color TemperatureColor(double kelvin)
        {
            double t = SkyMath.Clamp(kelvin, 2000, 30000) / 100;
            double r = t <= 66 ? 255 : 329.698727446 * Math.Pow(t - 60, -0.1332047592);
            double g = t <= 66 ? 99.4708025861 * Math.Log(t) - 161.1195681661
                : 288.1221695283 * Math.Pow(t - 60, -0.0755148492);
            double b = t >= 66 ? 255
                : t <= 19 ? 0 : 138.5177312231 * Math.Log(t - 10) - 305.0447927307;
            return new Color((float)SkyMath.Clamp(r / 255, 0, 1), (float)SkyMath.Clamp(g / 255, 0, 1), (float)SkyMath.Clamp(b / 255, 0, 1), 1f);
        }
        /// <summary>
        /// First collects any finished job; if one is still running, it returns at once so jobs
        /// never overlap. A faulted job resets `phaseStep` and rethrows its AggregateException. If
        /// style or detail changed while the job ran, the stale result is not uploaded and a
        /// reshade is forced.
        /// </summary>
        public void UpdateMoon(double phase, float blood, EclipseMath.Frame eclipse = default, string style = "Current", float detail = 1f)
        {
            if (moonJob != null)
            {
                if (!moonJob.IsCompleted)
                    return;
                System.Threading.Tasks.Task<Color32[]> finished = moonJob;
                moonJob = null;
                if (finished.IsFaulted)
                {
                    phaseStep = int.MinValue;
                    throw finished.Exception;
                }
                moonPixels = finished.Result;
                if (jobMoonStyle != style || jobMoonDetail != detail)
                {
                    phaseStep = int.MinValue;
                    nextMoonFrame = 0f;
                }
                else
                {
                    Moon.SetPixels32(moonPixels);
                    Moon.Apply(false, false);
                }
            }
            // A style or detail change clears the throttle so the reshade isn't delayed.
            if (lastMoonStyle != style || lastMoonDetail != detail)
                nextMoonFrame = 0;
            if (!Moon || Time.unscaledTime < nextMoonFrame)
                return;
            // Phase is quantised to 512 steps (phase 0.5 gives 256) and blood to 32 steps; only
            // changes in these steps, in the eclipse frame beyond the stated tolerances, or in
            // style or detail cause a reshade.
            int p = (int)Math.Floor(phase * 512);
            int b = Mathf.RoundToInt(blood * 32);
            bool eclipseChanged = Math.Abs(eclipse.LunarCoverage - lastEclipse.LunarCoverage) > 0.005
                || Math.Abs(eclipse.ShadowX - lastEclipse.ShadowX) > 0.015
                || Math.Abs(eclipse.ShadowY - lastEclipse.ShadowY) > 0.015
                || (eclipse.LunarCoverage > 0) != (lastEclipse.LunarCoverage > 0);
            eclipseChanged |= Math.Abs(eclipse.NightMoonVisibility - lastEclipse.NightMoonVisibility) > 0.002;
            if (p == phaseStep && b == bloodStep && !eclipseChanged
                && lastMoonStyle == style && lastMoonDetail == detail)
                return;
            lastMoonStyle = jobMoonStyle = style;
            lastMoonDetail = jobMoonDetail = detail;
            lastEclipse = eclipse;
            phaseStep = p;
            bloodStep = b;
            // Reshades at most every 0.2 s during an eclipse or a partial blood moon, and
            // otherwise every 1 s.
            nextMoonFrame = Time.unscaledTime
                + (eclipse.LunarCoverage > 0 || (blood > 0 && blood < 1) ? .2f : 1f);

            // The task works on locals captured here, so fields reassigned later, such as those
            // Dispose sets to null, don't change what a running job reads.
            Color32[] source = albedo;
            Vector3[] surface = normals;
            byte[] coverage = mask;
            Color32[] output = moonPixels;
            // Only the first call from Generate runs before Ready; shading inline there means Moon
            // has content by the time Ready becomes true.
            if (!Ready)
            {
                ShadeMoon(source, surface, coverage, output, p, blood, eclipse, style, detail);
                Moon.SetPixels32(output);
                Moon.Apply(false, false);
            }
            else
            {
                moonJob = System.Threading.Tasks.Task.Run(() =>
                {
                    ShadeMoon(source, surface, coverage, output, p, blood, eclipse, style, detail);
                    return output;
                });
            }
        }

        static void ShadeMoon(Color32[] source, Vector3[] surface, byte[] coverage, Color32[] output,
            int p, float blood, EclipseMath.Frame eclipse, string style = "Current", float detail = 1f)
        {
            // The sun direction in the x–z plane turns once per cycle. At p = 0, sunZ is −1; at p
            // = 256 (half phase), sunZ is +1, so normals with positive z are fully lit.
            double angle = p / 512.0 * Math.PI * 2;
            float sunX = (float)Math.Sin(angle), sunZ = -(float)Math.Cos(angle);
            // Base fill light ranges from 0.016 when SkyMath.Illumination is 0 down to 0.003 when
            // it is 1, and is then adjusted by NightMoonCycle.Earthshine.
            double nightLight = 0.003 + 0.013 * Math.Pow(1 - SkyMath.Illumination(p / 512.0), 2);
            nightLight = NightMoonCycle.Earthshine(nightLight, eclipse.NightMoonVisibility);
            MoonSurfaceTone tone = new MoonSurfaceTone(style, detail);
            for (int i = 0; i < output.Length; i++)
            {
                if (coverage[i] == 0 && surface[i].sqrMagnitude < .5f)
                {
                    output[i] = new Color32(0, 0, 0, 0);
                    continue;
                }
                var s = surface[i];
                // `blood` blends the sun direction toward straight +z lighting; at blood 1,
                // `direct` is just max(0, s.z).
                float direct = Math.Max(0, (s.x * sunX + s.z * sunZ) * (1 - blood) + s.z * blood);
                // The ratio 2·direct/(direct + max(.02, s.z)), capped at 1, equals 1 when direct =
                // s.z and about 0.67 when direct = s.z/2. The result is then dimmed by up to 22%
                // at full blood.
                double light = (nightLight + (1 - nightLight) * Math.Min(1, 2 * direct / (direct + Math.Max(.02f, s.z)))) * (1 - .22 * blood);
                double umbra = EclipseMath.LunarShadow(s.x, s.y, eclipse) * (1 - blood);
                Color32 px = source[i];
                double r = px.r, g = px.g, b = px.b;
                if (!tone.Current)
                    tone.Apply(ref r, ref g, ref b);
                // The umbra darkens blue 97%, green 92% and red 67%, so shadowed regions turn red;
                // alpha stays the coverage value.
                output[i] = new Color32(
                    (byte)(r * light * (1 - .67 * umbra)), (byte)(g * light * (1 - .92 * umbra)),
                    (byte)(b * light * (1 - .97 * umbra)), coverage[i]);
            }
        }

        /// <summary>
        /// Throttled to one pass every 1/30 s. Visibility times gain is quantised to 0–255, and a
        /// change in that value re-uploads every face.
        /// </summary>
        public void UpdateMeteor(double seconds, double rate, bool enabled, float visibility, float gain = 1f)
        {
            if (!Ready || Time.unscaledTime < nextMeteorFrame)
                return;
            // The visible pixels are deterministic; 30 Hz makes the sub-pixel trajectory visibly smooth.
            nextMeteorFrame = Time.unscaledTime + 0.033333335f;
            const int meteorFrames = 36;
            int nextVisibility = Mathf.RoundToInt(Mathf.Clamp01(visibility) * gain * 255f);
            bool visibilityChanged = nextVisibility != visibilityStep;
            visibilityStep = nextVisibility;
            bool changed = visibilityChanged;
            // Faces drawn on during the previous pass are reset from `baseline` before this pass's
            // trail is stamped.
            for (int face = 0; face < 6; face++)
            {
                if (!dirty[face]) continue;
                Array.Copy(baseline[face], working[face], baseline[face].Length);
                changed = true;
            }
            bool meteorOverlap = enabled && SkyMath.Meteor(seconds, rate, seed,
                out _, out _);
            if (meteorOverlap)
            {
                SkyMath.Meteor(seconds, rate, seed, out long id, out double age);
                // Direction and altitude come from hashes of the meteor id and seed, so one meteor
                // keeps one path for its whole life. Altitude lies in 0.28–1.13 rad, and the sine
                // envelope rises and falls over the meteor's duration.
                uint hash = unchecked((uint)id * 13u + (uint)seed);
                double azimuth = SkyMath.Random(hash + 1) * Math.PI * 2;
                double altitude = 0.28 + SkyMath.Random(hash + 2) * 0.85;
                float envelope = (float)Math.Sin(Math.PI * age / Astronomy.MeteorDuration(id, seed));
                for (int frame = 0; frame < meteorFrames; frame++)
                {
                    double pathAge = age - frame * .012;
                    if (pathAge < 0)
                        continue;
                    double frameAltitude = altitude - pathAge * .16;
                    double frameAzimuth = azimuth + pathAge * .24;
                    // The trail is 36 samples spaced 0.012 s back in time, fading linearly; sample
                    // 18 has half the head's strength. The path drops 0.16 rad of altitude and
                    // gains 0.24 rad of azimuth per second.
                    float strength = envelope * (1f - frame / (float)meteorFrames) * meteorGain;
                    Stamp(working, Math.Cos(frameAltitude) * Math.Cos(frameAzimuth), Math.Sin(frameAltitude),
                        Math.Cos(frameAltitude) * Math.Sin(frameAzimuth), new Color(.88f, .94f, 1f) * strength, .9f, true);
                }
            }
            if (changed || meteorOverlap)
            {
                for (int face = 0; face < 6; face++)
                {
                    // Only faces that were restored or drawn on are uploaded, unless visibility
                    // changed, in which case every face is.
                    if (!dirty[face] && !visibilityChanged) continue;
                    if (visibilityStep == 255)
                        Stars.SetPixelData(working[face], 0, (CubemapFace)face);
                    else
                    {
                        if (fadedFace == null)
                            fadedFace = new Color32[size * size];
                        // Scales each channel by visibilityStep/255; for example, red 200 at step
                        // 128 becomes 100.
                        for (int i = 0; i < fadedFace.Length; i++)
                        {
                            Color32 pixel = working[face][i];
                            fadedFace[i] = new Color32(
                                (byte)Math.Min(255, pixel.r * visibilityStep / 255),
                                (byte)Math.Min(255, pixel.g * visibilityStep / 255),
                                (byte)Math.Min(255, pixel.b * visibilityStep / 255), 255);
                        }
                        Stars.SetPixelData(fadedFace, 0, (CubemapFace)face);
                    }
                    // Faces uploaded while a meteor is active stay marked, so the next pass
                    // restores them from `baseline`.
                    dirty[face] = meteorOverlap;
                }
                Stars.Apply(false, false);
            }
        }

        /// <summary>
        /// Adds a Gaussian splat centred on a direction. `cx` and `cy` are continuous pixel
        /// coordinates on the face chosen by SkyMath.Project. With `mark`, every face touched is
        /// flagged dirty.
        /// </summary>
        void Stamp(Color32[][] faces, double x, double y, double z, Color color, float radius, bool mark)
        {
            SkyMath.Project(x, y, z, out int face, out double u, out double v);
            double cx = (u + 1) * .5 * size - .5, cy = (v + 1) * .5 * size - .5;
            // At least two pixels each way; radius 0.9 gives span 2 and radius 1.17 gives span 3.
            int span = Math.Max(2, (int)Math.Ceiling(radius * 2));
            for (int yy = (int)Math.Floor(cy) - span; yy <= (int)Math.Floor(cy) + span; yy++)
                for (int xx = (int)Math.Floor(cx) - span; xx <= (int)Math.Floor(cx) + span; xx++)
                {
                    int targetFace = face;
                    int px = xx, py = yy;
                    // Samples that fall off the face are re-projected through their 3D direction
                    // onto the neighbouring face and clamped into range, so splats cross cube
                    // edges.
                    if (px < 0 || px >= size || py < 0 || py >= size)
                    {
                        SkyMath.FaceDirection(face, (xx + .5) / size * 2 - 1, (yy + .5) / size * 2 - 1,
                            out double dx, out double dy, out double dz);
                        SkyMath.Project(dx, dy, dz, out targetFace, out double neighborU, out double neighborV);
                        px = Mathf.Clamp((int)((neighborU + 1) * .5 * size), 0, size - 1);
                        py = Mathf.Clamp((int)((neighborV + 1) * .5 * size), 0, size - 1);
                    }
                    // Weight is exp(−d²/r²), measured from the unclamped offset; alpha is then
                    // forced to 1.
                    float weight = (float)Math.Exp(-((xx - cx) * (xx - cx) + (yy - cy) * (yy - cy)) / (radius * radius));
                    Color dst = faces[targetFace][py * size + px] + color * weight;
                    dst.a = 1;
                    faces[targetFace][py * size + px] = dst;
                    if (mark)
                        dirty[targetFace] = true;
                }
        }

        /// <summary>
        /// A second call returns at once. Clearing Ready makes UpdateMeteor return immediately, and
        /// nulling the Unity objects makes the Moon checks in UpdateMoon fail.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            Ready = false;
            if (Stars) UnityEngine.Object.Destroy(Stars);
            if (Moon) UnityEngine.Object.Destroy(Moon);
            if (MoonSilhouette) UnityEngine.Object.Destroy(MoonSilhouette);
            Stars = null;
            Moon = null;
            MoonSilhouette = null;
            baseline = null;
            working = null;
            fadedFace = null;
            albedo = null;
            normals = null;
            moonPixels = null;
            mask = null;
        }
    }
}
