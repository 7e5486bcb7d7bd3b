/*
 * Supplies the sun and moon math used by the sky, quality-string lookup tables, and a 512×512
 * textured sun disc built from an embedded square image. SolarLunar and SolarSurfaceMath are pure
 * functions. SolarSurface is polled each frame: Update waits for style or detail changes to
 * settle, then Build decodes the chosen image once per style, resamples it into a disc with
 * darkened edges, and exposes the texture only while it matches the current style. Failures stay
 * latched until a setting changes, and user-facing status keys are written back to the shared
 * Settings.
 */
using System;
using System.Collections.Generic;

namespace AstralSkies
{
    internal static class SolarLunar
    {
        /// <summary>
        /// The phase's fractional part becomes a point on the z=0 unit circle. The first argument's
        /// fractional part minus 0.5 becomes the rotation passed to Astronomy.Horizontal, so 0.5
        /// gives zero rotation and 0.75 gives π/2.
        /// </summary>
        public static Astronomy.Vector Direction(double fraction, double phase, double latitude)
        {
            var angle = 2 * Math.PI * SkyMath.Fraction(phase);
            var celestial = new Astronomy.Vector(Math.Cos(angle), Math.Sin(angle), 0);
            return Astronomy.Horizontal(celestial, latitude, 2 * Math.PI * (SkyMath.Fraction(fraction) - .5));
        }

        /// <summary>
        /// Pulls phase linearly toward 0.5 by blend clamped to [0,1]. Blend 0 leaves it unchanged
        /// and blend 1 returns exactly 0.5; for example, phase 0.1 with blend 0.5 gives 0.1 +
        /// 0.4·0.5 = 0.3.
        /// </summary>
        public static double BloodPhase(double phase, double blend)
        {
            return phase + (.5 - phase) * SkyMath.Clamp(blend, 0, 1);
        }

        /// <summary>
        /// Ramps from 0 at altitude −0.015 to 1 at altitude 0.055, eased by Smooth; altitude 0.02
        /// gives t = 0.5 and a result of 0.5.
        /// </summary>
        public static double Horizon(double altitude)
        {
            return Smooth((altitude + .015) / .07);
        }

        /// <summary>
        /// Smoothstep 3t² − 2t³ on t clamped to [0,1], with zero slope at both ends; Smooth(0.25) =
        /// 0.15625.
        /// </summary>
        public static double Smooth(double t)
        {
            t = SkyMath.Clamp(t, 0, 1);
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// Returns 0 whenever CelestialDetail.Shower reports no shower. Progress repeats every
        /// ShowerPeriod, fades in over its first 8 units and fades out over the last 10 units
        /// before ShowerDuration.
        /// </summary>
        public static double ShowerEnvelope(double start)
        {
            if (!CelestialDetail.Shower(start, out _)) return 0;
            var progress = start % CelestialDetail.ShowerPeriod;
            return Smooth(progress / 8) * Smooth((CelestialDetail.ShowerDuration - progress) / 10);
        }

        /// <summary>
        /// Linked mode scales the sun size by ratio; otherwise the independent value is used.
        /// Either result is clamped to [1,15], so sun 4 with ratio 5 gives 20, which becomes 15.
        /// </summary>
        public static double MoonDiameter(double sun, double independent, double ratio, bool linked)
        {
            return SkyMath.Clamp(linked ? sun * ratio : independent, 1, 15);
        }

        /// <summary>
        /// Blend at or below 0 yields normal, at or above 1 yields raid, and values in between are
        /// eased.
        /// </summary>
        public static double RaidDiameter(double normal, double raid, double blend)
        {
            return normal + (raid - normal) * Smooth(blend);
        }

        /// <summary>
        /// Saturating curve with k = 0.14: 0 at strength 0, 0.5 at strength ≈ 7.14, and approaching
        /// 1 as strength grows.
        /// </summary>
        public static double HaloOpacity(double strength)
        {
            return .14 * strength / (1 + .14 * strength);
        }

        /// <summary>
        /// Exact, case-sensitive match on four strings; any other value, including null, is false.
        /// </summary>
        public static bool UltraDetail(string quality)
        {
            return quality == "Ultra" || quality == "Ultra45" || quality == "Ultra60" || quality == "Ultra90";
        }

        /// <summary>
        /// Unrecognised strings, including "Balanced" and null, fall through to 12, which sits
        /// between Performance and High.
        /// </summary>
        public static int StarSegments(string quality)
        {
            if (quality == "Performance") return 8;
            if (quality == "High") return 16;
            if (quality == "Ultra") return 24;
            if (quality == "Ultra45") return 28;
            if (quality == "Ultra60") return 32;
            return quality == "Ultra90" ? 40 : 12;
        }

        /// <summary>
        /// As in GalaxyRows and CubeSize, all Ultra variants share the top value, and "Balanced" or
        /// unknown strings take the middle default.
        /// </summary>
        public static int GalaxyColumns(string quality)
        {
            if (quality == "Performance") return 160;
            if (quality == "High") return 480;
            return UltraDetail(quality) ? 640 : 320;
        }

        public static int GalaxyRows(string quality)
        {
            if (quality == "Performance") return 16;
            if (quality == "High") return 32;
            return UltraDetail(quality) ? 48 : 24;
        }

        public static int CubeSize(string quality)
        {
            if (quality == "Performance") return 512;
            if (quality == "High") return 2048;
            return UltraDetail(quality) ? 4096 : 1024;
        }

        /// <summary>
        /// Every Ultra variant gets its own value here; "Balanced" and unknown strings get 15.
        /// </summary>
        public static int Refresh(string quality)
        {
            if (quality == "Performance") return 10;
            if (quality == "High") return 20;
            if (quality == "Ultra") return 30;
            if (quality == "Ultra45") return 45;
            if (quality == "Ultra60") return 60;
            return quality == "Ultra90" ? 90 : 15;
        }

        /// <summary>
        /// Only Performance and Balanced get less than 2048; every other string, including unknown
        /// ones, gets the largest size.
        /// </summary>
        public static int MoonPixels(string quality)
        {
            if (quality == "Performance") return 512;
            return quality == "Balanced" ? 1024 : 2048;
        }

        /// <summary>
        /// Six faces × pixels² × 8 bytes per texel, expressed in MiB; 1024 gives 6·1,048,576·8 /
        /// 1,048,576 = 48.
        /// </summary>
        public static double CubeMiB(int pixels)
        {
            return 6.0 * pixels * pixels * 8.0 / (1024 * 1024);
        }

        /// <summary>
        /// Ordered from lowest to highest detail; the lookups above compare against these exact
        /// strings.
        /// </summary>
        public static readonly string[] Qualities =
        {
            "Performance", "Balanced", "High", "Ultra", "Ultra45", "Ultra60", "Ultra90"
        };
    }

    internal sealed class SolarSurface : IDisposable
    {
        private readonly Settings config;
        private UnityEngine.Texture2D texture;
        private UnityEngine.Color32[] source;
        private int sourceSize;
        /// <summary>
        /// Style whose decoded pixels are cached in source; it is set only after a successful
        /// decode.
        /// </summary>
        private string loaded = "";
        private string requested = "";
        /// <summary>
        /// Style the current texture was built for; Texture hides the texture when this differs
        /// from the setting.
        /// </summary>
        private string built = "";
        /// <summary>
        /// Starts at −1 so the first real detail value always counts as a change.
        /// </summary>
        private float detail = -1f;
        private float requestedDetail = -1f;
        /// <summary>
        /// Unscaled time before which no build starts. It is pushed 0.2 s ahead on every change, so
        /// a dragged slider triggers one rebuild after it settles.
        /// </summary>
        private float after;
        /// <summary>
        /// Latches after a Build exception and is cleared only when style or detail changes.
        /// </summary>
        private bool failed;

        private static System.Reflection.MethodInfo imageLoader;
        /// <summary>
        /// Resolves ImageConversion.LoadImage by reflection once and caches it statically.
        /// Type.GetType with throwOnError true throws if the module is absent. The false argument
        /// keeps the texture readable for GetPixels32.
        /// </summary>
        private static bool Load(UnityEngine.Texture2D target, byte[] bytes)
        {
            if (imageLoader == null)
            {
                imageLoader = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", true)
                    .GetMethod("LoadImage", new[] { typeof(UnityEngine.Texture2D), typeof(byte[]), typeof(bool) });
            }
            if (imageLoader == null) throw new NotSupportedException("Native ImageConversion.LoadImage(Texture2D, byte[], bool) unavailable");
            return (bool)imageLoader.Invoke(null, new object[] { target, bytes, false });
        }

        /// <summary>
        /// Returns null while failed or while the texture belongs to another style, so callers keep
        /// their existing disc.
        /// </summary>
        public UnityEngine.Texture2D Texture { get { return failed || built != config.SunStyle.Value ? null : texture; } }

        public SolarSurface(Settings settings) { config = settings; }

        public void Update()
        {
            // The "Current" style or a non-positive detail disables the surface. Clearing
            // requested makes re-enabling count as a change, which restarts the delay.
            if (config.SunStyle.Value == "Current" || config.SunDetail.Value <= 0)
            {
                config.SolarSurfaceStatus = "";
                requested = "";
                return;
            }
            if (requested != config.SunStyle.Value || requestedDetail != config.SunDetail.Value)
            {
                requested = config.SunStyle.Value;
                requestedDetail = config.SunDetail.Value;
                after = UnityEngine.Time.unscaledTime + .2f;
                failed = false;
            }
            // After a failure nothing is retried until a setting changes, which clears failed
            // above.
            if (failed) return;
            if (built == requested && detail == requestedDetail)
            {
                config.SolarSurfaceStatus = "";
                return;
            }
            if (UnityEngine.Time.unscaledTime < after)
            {
                config.SolarSurfaceStatus = "as_ui_solar_preparing";
                return;
            }
            try
            {
                // Any Build exception becomes a latched failure with one warning; the previously
                // built texture is kept.
                Build();
                config.SolarSurfaceStatus = "";
            }
            catch (Exception exception)
            {
                failed = true;
                config.SolarSurfaceStatus = "as_ui_solar_unavailable";
                UnityEngine.Debug.LogWarning("AstralSkies solar surface unavailable; retaining current disc: " + exception.Message);
            }
        }

        private void Build()
        {
            // Decoding happens only when the style changes; a detail-only change just resamples
            // the cached pixels.
            if (loaded != requested)
            {
                var resource = requested == "NASA" ? "aia-171.jpg" : "hmi-continuum.jpg";
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AstralSkies.Solar." + resource))
                using (var memory = new System.IO.MemoryStream())
                {
                    if (stream == null) throw new System.IO.InvalidDataException("Missing credited solar asset");
                    stream.CopyTo(memory);
                    // 2×2 placeholder that LoadImage resizes; the final true requests linear
                    // (non-sRGB) data.
                    var decoded = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, false, true);
                    try
                    {
                        // A square image is required because sampling uses one sourceSize for both
                        // axes. The decoded texture is always destroyed, and only the Color32 copy
                        // is kept.
                        if (!Load(decoded, memory.ToArray()) || decoded.width != decoded.height) throw new System.IO.InvalidDataException("Invalid solar image");
                        source = decoded.GetPixels32();
                        sourceSize = decoded.width;
                        loaded = requested;
                    }
                    finally { UnityEngine.Object.Destroy(decoded); }
                }
            }
            var pixels = new UnityEngine.Color[512 * 512];
            // u = ±1 samples this fraction of the source width from its centre; with a 1024-texel
            // source and the 0.463 factor, the disc edge lands about 474 texels from the centre.
            var scale = (requested == "NASA" ? 0.408f : 0.463f) * sourceSize;
            for (var y = 0; y < 512; y++)
            {
                for (var x = 0; x < 512; x++)
                {
                    // Pixel centres are mapped onto [−1,1], so radius 1 is the disc edge.
                    var u = (x + .5f) / 512f * 2f - 1f;
                    var v = (y + .5f) / 512f * 2f - 1f;
                    var radius = UnityEngine.Mathf.Sqrt(u * u + v * v);
                    // Alpha is (1 − r)·256 clamped, which gives a roughly one-pixel antialiased
                    // rim; pixels outside are cleared without sampling.
                    var alpha = (float)SolarSurfaceMath.Alpha(radius, 512);
                    if (alpha <= 0)
                    {
                        pixels[y * 512 + x] = UnityEngine.Color.clear;
                        continue;
                    }
                    var sx = sourceSize * .5f + u * scale - .5f;
                    var sy = sourceSize * .5f + v * scale - .5f;
                    // Bilinear sampling; clamping to sourceSize − 2 keeps the +1 neighbours inside
                    // the array.
                    var x0 = UnityEngine.Mathf.Clamp((int)sx, 0, sourceSize - 2);
                    var y0 = UnityEngine.Mathf.Clamp((int)sy, 0, sourceSize - 2);
                    var top = UnityEngine.Color.Lerp(source[y0 * sourceSize + x0], source[y0 * sourceSize + x0 + 1], sx - x0);
                    var bottom = UnityEngine.Color.Lerp(source[(y0 + 1) * sourceSize + x0], source[(y0 + 1) * sourceSize + x0 + 1], sx - x0);
                    var direct = UnityEngine.Color.Lerp(top, bottom, sy - y0);
                    // One style boosts each channel separately; the other builds grey from the red
                    // channel alone, multiplied by 1.7.
                    var hue = requested == "NASA"
                        ? new UnityEngine.Color(UnityEngine.Mathf.Clamp01(direct.r * 1.7f), UnityEngine.Mathf.Clamp01(direct.g * 1.50f), UnityEngine.Mathf.Clamp01(direct.b * 1.40f))
                        : UnityEngine.Color.white * UnityEngine.Mathf.Clamp01(direct.r * 1.7f);
                    // Limb shading runs from 1 at the centre to 0.8 at the edge. Detail blends
                    // from that plain grey at 0 to the full image at 1, and Color.Lerp clamps
                    // detail values above 1.
                    var limb = (float)SolarSurfaceMath.Limb(radius);
                    var color = UnityEngine.Color.Lerp(new UnityEngine.Color(limb, limb, limb), hue, requestedDetail);
                    color.a = alpha;
                    pixels[y * 512 + x] = color;
                }
            }
            // HideAndDontSave keeps the texture across scene loads and out of saved assets, so it
            // must be destroyed explicitly, which happens on replacement and in Dispose.
            var made = new UnityEngine.Texture2D(512, 512, UnityEngine.TextureFormat.RGBA32, true, true)
            {
                name = "AstralSkies credited solar " + requested,
                wrapMode = UnityEngine.TextureWrapMode.Clamp,
                filterMode = UnityEngine.FilterMode.Trilinear,
                anisoLevel = 2,
                hideFlags = UnityEngine.HideFlags.HideAndDontSave
            };
            made.SetPixels(pixels);
            // Generates mipmaps, then marks the texture non-readable, dropping its CPU copy.
            made.Apply(true, true);
            // The old texture is destroyed only after its replacement is complete.
            if (texture) UnityEngine.Object.Destroy(texture);
            texture = made;
            built = requested;
            detail = requestedDetail;
        }

        public void Dispose()
        {
            if (texture) UnityEngine.Object.Destroy(texture);
            texture = null;
            // Dropping source frees the decoded pixel cache along with the GPU texture.
            source = null;
        }
    }

    internal static class SolarSurfaceMath
    {
        /// <summary>
        /// Full opacity once (1 − radius)·pixels/2 reaches 1; for 512 that is radius ≤ 1 − 1/256.
        /// </summary>
        internal static double Alpha(double radius, int pixels) { return SkyMath.Clamp((1 - radius) * pixels / 2.0, 0, 1); }
        internal static double Limb(double radius) { return .8 + .2 * Math.Sqrt(Math.Max(0, 1 - radius * radius)); }
        /// <summary>
        /// Gaussian band centred on radius 0.85 with width 0.045, forced to zero at radius 0 and at
        /// radius 1 and beyond by two smoothsteps that reach full strength within 1/24 of each end.
        /// </summary>
        internal static double Rim(double radius) { return Math.Exp(-Math.Pow((radius - .85) / .045, 2)) * SolarLunar.Smooth((1 - radius) * 24) * SolarLunar.Smooth(radius * 24); }
    }
}
