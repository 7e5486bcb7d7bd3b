/*
 * Computes sky geometry and lighting for the renderer: which catalog stars stay visible by day,
 * solar and lunar eclipse geometry, eclipse dimming of global shader colors, aurora color
 * adjustment and horizon extinction, plus an optional moon position read from another loaded
 * plugin through reflection. EclipseMath.Evaluate is the core path: it places sun and moon as unit
 * direction vectors, Coverage turns their angular separation and radii into a fraction of disc
 * covered, and MoonBasis with LunarShadow place the umbra on the moon disc. EclipseShaderFrame
 * must be constructed to dim the colors and later restored. ExternalMoon binds nothing until Tick
 * has run, so TryMoon returns false before that.
 */
using System;
using Object = UnityEngine.Object;

namespace AstralSkies
{
    internal static class DaySkySelection
    {
        internal const int Capacity = 64;

        internal static bool Dipper(int hr) => Array.IndexOf(GuideCatalog.Members[0], hr) >= 0;
        /// <summary>
        /// A star is kept when its magnitude is finite and it is brighter than or equal to 1.5, or
        /// when the caller asks for the dipper group and its number is in the first GuideCatalog
        /// group; for example magnitude 2.0 passes only through that second branch.
        /// </summary>
        internal static bool Star(int hr, double magnitude, bool dipper) => RotationMath.Finite(magnitude) && (magnitude <= 1.5 || dipper && Dipper(hr));
    }
    internal static class EclipseMath
    {
        public const double ReferenceRadius = 0.00465;
        /// <summary>
        /// Glare falls linearly with coverage: 0.3 coverage leaves 0.7 glare, and inputs outside
        /// 0..1 are clamped first.
        /// </summary>
        public static double SolarGlare(double coverage) { return 1.0 - SkyMath.Clamp(coverage, 0, 1); }

        /// <summary>
        /// The ramp argument is 0 at coverage 0.999 and 1 at full coverage, so the corona appears
        /// only in the last thousandth of totality.
        /// </summary>
        public static double Corona(double coverage) { return SolarLunar.Smooth((coverage - 0.999) / 0.001); }
        /// <summary>
        /// Stars reach at most 0.12 and only in the last 2% of coverage; the sky-floor factor is 1
        /// for a floor of 0.035 or less and 0 at 0.5 or more, so an already bright floor suppresses
        /// the reveal.
        /// </summary>
        public static double StarReveal(double coverage, double skyFloor) { return 0.12 * SkyMath.Clamp((0.5 - skyFloor) / 0.465, 0, 1) * SolarLunar.Smooth((coverage - 0.98) / 0.02); }
        public static bool DrawLunarSurface(double solarCoverage) { return solarCoverage <= 0.0; }

        public static double Dot(Astronomy.Vector a, Astronomy.Vector b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static Astronomy.Vector Cross(Astronomy.Vector a, Astronomy.Vector b) { return new Astronomy.Vector(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
        public static Astronomy.Vector Scale(Astronomy.Vector a, double s) { return new Astronomy.Vector(a.x * s, a.y * s, a.z * s); }
        /// <summary>
        /// Vectors shorter than 1e-12 return the x axis instead of dividing by a near-zero length,
        /// so callers always get a finite unit vector.
        /// </summary>
        public static Astronomy.Vector Unit(Astronomy.Vector a) { return a.Length <= 1e-12 ? new Astronomy.Vector(1, 0, 0) : Scale(a, 1 / a.Length); }
        /// <summary>
        /// Scales the moon size between 0.945 and 1.055, with a period of 0.93 of a cycle so the
        /// size peak drifts against the phase.
        /// </summary>
        public static double MoonRatio(double days, double cycle) { return 1 + 0.055 * Math.Cos(2 * Math.PI * days / (cycle * 0.93)); }
        /// <summary>
        /// Returns the fraction of the disc of radius r hidden by a disc of radius occultor whose
        /// centre lies distance away, with all three in the same angular units treated as flat.
        /// Worked case: r = occultor = 1, distance = 1 gives a = b = π/3 and k = 3, so (π/3 + π/3 −
        /// 0.5·√3)/π ≈ 0.391.
        /// </summary>
        public static double Coverage(double r, double occultor, double distance)
        {
            if (r <= 0 || occultor <= 0 || distance >= r + occultor) return 0;
            // One disc lies wholly inside the other: a small occultor covers occultor²/r², while a
            // larger one covers everything, hence the cap at 1.
            if (distance <= Math.Abs(r - occultor)) return Math.Min(1, occultor * occultor / (r * r));
            var d = distance; var a = Math.Acos(SkyMath.Clamp((d * d + r * r - occultor * occultor) / (2 * d * r), -1, 1));
            var b = Math.Acos(SkyMath.Clamp((d * d + occultor * occultor - r * r) / (2 * d * occultor), -1, 1));
            // k feeds Heron's formula for the kite between the two centres and the two
            // intersection points; Max guards against a tiny negative value from rounding before
            // the square root.
            var k = (-d + r + occultor) * (d + r - occultor) * (d - r + occultor) * (d + r + occultor);
            return SkyMath.Clamp((r * r * a + occultor * occultor * b - 0.5 * Math.Sqrt(Math.Max(0, k))) / (Math.PI * r * r), 0, 1);
        }
        public struct Frame
        {
            public Astronomy.Vector Sun, Moon;
            public double SunRadius, MoonRadius, SolarCoverage, LunarCoverage, ShadowX, ShadowY, ShadowRadius, NightMoonVisibility;
            /// <summary>
            /// Dimming stays at zero up to 5% solar coverage and then ramps across the remaining
            /// 95%.
            /// </summary>
            public double Dimming => SolarLunar.Smooth((SolarCoverage - 0.05) / 0.95);
        }
        public static Frame Evaluate(double days, double fraction, double phase, double cycle, double latitude, double orbitCycles, double scale, double normalSun, double normalMoon, double raid, double blood, bool enabled)
        {
            var azimuth = SolarLunar.BloodPhase(phase, blood) * 2 * Math.PI;
            // The node line regresses once every orbitCycles cycles; values below 2 are replaced
            // by 6 to avoid a node that spins too fast.
            var nodeLongitude = -2 * Math.PI * days / (cycle * (orbitCycles >= 2 ? orbitCycles : 6));
            // The moon's tilt off its path depends on its angle from the node, so eclipses only
            // happen near the node; during a blood moon the tilt is faded out, and when eclipses
            // are disabled it is zero.
            var inclination = enabled ? 0.08979719001510825 * Math.Sin(azimuth - nodeLongitude) * (1 - SolarLunar.Smooth(blood)) : 0;
            var sun = SolarLunar.Direction(fraction, 0, latitude);
            var celestial = new Astronomy.Vector(Math.Cos(azimuth) * Math.Cos(inclination), Math.Sin(azimuth) * Math.Cos(inclination), Math.Sin(inclination));
            // The hour angle is 0 at a day fraction of 0.5, so the celestial vector is turned with
            // the sun's daily motion.
            var moon = Astronomy.Horizontal(celestial, latitude, 2 * Math.PI * (SkyMath.Fraction(fraction) - 0.5));
            var sr = ReferenceRadius * (enabled ? scale : normalSun);
            var mr = ReferenceRadius * SolarLunar.RaidDiameter(enabled ? scale * MoonRatio(days, cycle) : normalMoon, raid, blood);
            var f = new Frame { Sun = sun, Moon = moon, SunRadius = sr, MoonRadius = mr };
            // With eclipses disabled or a blood moon active, both coverages stay zero and only
            // directions and radii are filled.
            if (!enabled || blood > 0) return f;
            var separation = Math.Acos(SkyMath.Clamp(Dot(sun, moon), -1, 1));
            // Solar coverage needs both bodies above the horizon, and fades in over the first 0.04
            // of height so the eclipse does not switch on at the horizon line.
            if (sun.y > 0 && moon.y > 0) f.SolarCoverage = Coverage(sr, mr, separation) * SolarLunar.Smooth(Math.Min(sun.y, moon.y) / 0.04);
            // The angle between the moon and the antisolar point is the distance used for the
            // Earth-shadow overlap.
            var opposite = Math.PI - separation;
            var umbra = ReferenceRadius * scale * 2.65;
            if (moon.y > 0) f.LunarCoverage = Coverage(mr, umbra, opposite) * SolarLunar.Smooth(moon.y / 0.04);
            // The antisolar direction is projected onto the plane tangent at the moon and divided
            // by tan of the moon radius, so ShadowX, ShadowY and ShadowRadius are measured in moon
            // radii; denom must be positive, meaning the antisolar point lies in front of the
            // moon.
            if (f.LunarCoverage > 0) { MoonBasis(sun, moon, phase, out var right, out var up); var antiSun = Scale(sun, -1); var denom = Dot(antiSun, moon) * Math.Tan(mr); if (denom > 1e-9) { f.ShadowX = Dot(antiSun, right) / denom; f.ShadowY = Dot(antiSun, up) / denom; f.ShadowRadius = Math.Tan(umbra) / Math.Tan(mr); } }
            return f;
        }
        /// <summary>
        /// Builds a screen basis on the moon disc: right points toward the sun, flipped by the sign
        /// of sin(2π·phase), and up is perpendicular to right and to the moon direction. When the
        /// sun is within about 0.01 of the moon's axis, right falls back to the horizontal cross
        /// product, and if the moon is straight up that cross product is near zero, so Unit returns
        /// the x axis.
        /// </summary>
        public static void MoonBasis(Astronomy.Vector sun, Astronomy.Vector moon, double phase, out Astronomy.Vector right, out Astronomy.Vector up)
        {
            var projected = sun - Scale(moon, Dot(sun, moon));
            right = projected.Length > 0.01 ? Scale(Unit(projected), Math.Sin(phase * 2 * Math.PI) >= 0 ? 1 : -1) : Unit(Cross(new Astronomy.Vector(0, 1, 0), moon));
            up = Unit(Cross(right, moon));
        }
        /// <summary>
        /// Returns 1 deep inside the umbra and 0 outside it, with a soft edge 0.28 moon radii wide
        /// measured in the units set by Evaluate.
        /// </summary>
        public static double LunarShadow(double x, double y, Frame frame) { if (frame.LunarCoverage <= 0 || frame.ShadowRadius <= 0) return 0; var ex = x - frame.ShadowX; var ey = y - frame.ShadowY; return SolarLunar.Smooth((frame.ShadowRadius - Math.Sqrt(ex * ex + ey * ey)) / 0.28); }
        /// <summary>
        /// Builds a synthetic solar eclipse from a frame passed by value, so the caller's copy is
        /// untouched. The moon is swung along the horizontal direction perpendicular to the sun: at
        /// progress 0 it sits 1.2·(sum of radii) to one side with zero coverage, at 0.5 it is
        /// centred, and at 1 it sits on the other side. Lunar eclipse fields are cleared.
        /// </summary>
        public static Frame Preview(Frame frame, double progress) { var p = SkyMath.Clamp(progress, 0, 1); var angle = (1 - 2 * p) * (frame.SunRadius + frame.MoonRadius) * 1.2; var radial = Unit(Cross(frame.Sun, new Astronomy.Vector(0, 1, 0))); var first = Scale(frame.Sun, Math.Cos(angle)); var second = Scale(radial, Math.Sin(angle)); frame.Moon = Unit(new Astronomy.Vector(first.x + second.x, first.y + second.y, first.z + second.z)); frame.SolarCoverage = Coverage(frame.SunRadius, frame.MoonRadius, Math.Abs(angle)) * SolarLunar.Smooth(Math.Min(frame.Sun.y, frame.Moon.y) / 0.04); frame.LunarCoverage = frame.ShadowRadius = frame.ShadowX = frame.ShadowY = 0; return frame; }
    }
    /// <summary>
    /// Darkens the sun, sun-fog and ambient shader globals for one eclipse frame and remembers the
    /// previous colors so Restore can put them back.
    /// </summary>
    internal sealed class EclipseShaderFrame
    {
        private struct Entry { public int Id; public UnityEngine.Color Before, Applied; }
        private readonly System.Collections.Generic.List<Entry> entries = new System.Collections.Generic.List<Entry>(3);
        private static System.Reflection.FieldInfo[] fields;
        private static void Resolve()
        {
            // The field list is cached once the type is found; while it is not found, every
            // construction searches the loaded assemblies again.
            if (fields != null) return;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType("EnvMan", false);
                if (type == null) continue;
                fields = new[] { type.GetField("s_sunColor", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public), type.GetField("s_sunFogColor", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public), type.GetField("s_ambientColor", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public) };
                return;
            }
        }
        public EclipseShaderFrame(float eclipse, float ambientFloor = 0.06f)
        {
            if (eclipse <= 0) return;
            Resolve();
            if (fields == null) return;
            for (var i = 0; i < fields.Length; i++)
            {
                var field = fields[i];
                // Each field is expected to hold an int shader property id; missing or differently
                // typed fields are skipped, so fewer than three entries may be recorded.
                if (field == null || field.FieldType != typeof(int)) continue;
                int id;
                try { id = (int)field.GetValue(null); } catch { continue; }
                var before = UnityEngine.Shader.GetGlobalColor(id);
                // Mathf.Lerp clamps eclipse to 0..1. Ambient, at index 2, falls toward
                // ambientFloor and the other two toward 0.015; for example eclipse 0.5 scales sun
                // color by 0.5075.
                var scale = UnityEngine.Mathf.Lerp(1f, i == 2 ? ambientFloor : 0.015f, eclipse);
                var applied = new UnityEngine.Color(before.r * scale, before.g * scale, before.b * scale, before.a);
                entries.Add(new Entry { Id = id, Before = before, Applied = applied });
                UnityEngine.Shader.SetGlobalColor(id, applied);
            }
        }
        /// <summary>
        /// Undoes the colors in reverse order, and only where the global still equals the value
        /// written here, so a color changed by other code in the meantime is left as it is.
        /// </summary>
        public void Restore()
        {
            for (var i = entries.Count - 1; i >= 0; i--)
            {
                var entry = entries[i];
                if (UnityEngine.Shader.GetGlobalColor(entry.Id) == entry.Applied)
                    UnityEngine.Shader.SetGlobalColor(entry.Id, entry.Before);
            }
        }
    }
    internal static class EnvironmentMath
    {
        /// <summary>
        /// Takes an altitude value and returns 0 at or below 0, rising along a smoothstep to 1 at
        /// sin 12° (about 0.208); 0.104 gives x ≈ 0.5 and a result of 0.5. Non-finite input returns
        /// 0.
        /// </summary>
        public static double Extinction(double altitude)
        {
            if (double.IsNaN(altitude) || double.IsInfinity(altitude)) return 0;
            var x = Math.Max(0, Math.Min(1, altitude / Math.Sin(12 * Math.PI / 180)));
            return x * x * (3 - 2 * x);
        }
        public static void AuroraBrightness(float brightness, ref float r, ref float g, ref float b)
        {
            if (brightness == 1) return;
            double peak = Math.Max(r, Math.Max(g, b));
            // Dimming is weighted by peak channel so bright aurora dims more than faint: at
            // brightness 0.5 a peak of 1 scales by 0.5/1.5 ≈ 0.333, a peak of 0 by 0.5. Brightness
            // above 1 scales linearly.
            var scale = brightness < 1 ? brightness / (1 + (1 - brightness) * Math.Max(0, peak)) : brightness;
            r = (float)(r * scale); g = (float)(g * scale); b = (float)(b * scale);
        }
        /// <summary>
        /// Rotates the color's chroma by hue degrees and scales it by saturation while keeping Rec.
        /// 709 luma unchanged; hue 0 with saturation 1 returns the input as is.
        /// </summary>
        public static void AuroraColor(float r, float g, float b, float hue, float saturation, out float rr, out float gg, out float bb)
        {
            if (hue == 0 && saturation == 1) { rr = r; gg = g; bb = b; return; }
            var luma = 0.2126 * r + 0.7152 * g + 0.0722 * b; var angle = hue * Math.PI / 180;
            var cb = b - luma; var cr = r - luma;
            var newCb = (cb * Math.Cos(angle) - cr * Math.Sin(angle)) * saturation;
            var newCr = (cb * Math.Sin(angle) + cr * Math.Cos(angle)) * saturation;
            // Green is solved so the chroma offset has zero luma, keeping the new color's luma
            // equal to the original.
            var newB = newCb; var newR = newCr; var newG = -(0.2126 * newR + 0.0722 * newB) / 0.7152;
            var limit = 1.0;
            // limit shrinks the chroma so that no channel goes below zero; with zero luma and any
            // negative channel the limit is 0 and the result is grey at that luma.
            if (newR < 0) limit = Math.Min(limit, luma / -newR);
            if (newG < 0) limit = Math.Min(limit, luma / -newG);
            if (newB < 0) limit = Math.Min(limit, luma / -newB);
            rr = (float)Math.Max(0, luma + newR * limit);
            gg = (float)Math.Max(0, luma + newG * limit);
            bb = (float)Math.Max(0, luma + newB * limit);
        }
    }
    /// <summary>
    /// Reads moon direction, size, light and eclipse state from another loaded plugin through
    /// compiled reflection delegates, and reports status keys through the shared settings.
    /// </summary>
    internal sealed class ExternalMoon
    {
        const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        readonly Settings settings;
        BepInEx.BaseUnityPlugin plugin;
        Func<bool> active;
        Func<object> snapshot;
        Func<object, bool> valid;
        Func<object, UnityEngine.Vector3> moon;
        Func<object, float> radius;
        Func<object, float> light;
        Func<object, double> solarEclipse;
        Func<object, double> lunarEclipse;
        /// <summary>
        /// next is the unscaled time before which Tick does nothing; sampleValid and the sampled
        /// values cache one snapshot per frame.
        /// </summary>
        float next; bool supported, sampleValid; UnityEngine.Vector3 sampledDirection; float sampledRadius;
        public float LightFactor { get; private set; }
        public bool Eclipsed { get; private set; }
        public ExternalMoon(Settings value) { settings = value; }
        /// <summary>
        /// Compiles a typed getter for an instance field; a missing field or a different field type
        /// throws MissingFieldException, which the caller catches.
        /// </summary>
        static Func<object, T> Field<T>(Type type, string name)
        {
            var field = type.GetField(name, Flags);
            if (field?.FieldType != typeof(T)) throw new MissingFieldException(type.FullName, name);
            var input = System.Linq.Expressions.Expression.Parameter(typeof(object));
            return System.Linq.Expressions.Expression.Lambda<Func<object, T>>(
                System.Linq.Expressions.Expression.Field(System.Linq.Expressions.Expression.Convert(input, type), field), input).Compile();
        }
        /// <summary>
        /// Rebinds every delegate to a new plugin instance; supported stays false unless the
        /// version string matches exactly and all members are found. Resetting sampleFrame forces a
        /// fresh sample on the next TryMoon.
        /// </summary>
        void Resolve(BepInEx.BaseUnityPlugin value, Version version)
        {
            plugin = value; supported = false; sampleFrame = -1;
            if (version.ToString() != "1.0.1") return;
            var type = plugin.GetType(); var owner = System.Linq.Expressions.Expression.Constant(plugin, type);
            var activeProperty = type.GetProperty("Active", Flags); var getSnapshot = type.GetMethod("GetSnapshot", Flags, null, new[] { typeof(bool) }, null);
            if (activeProperty?.PropertyType != typeof(bool) || getSnapshot == null) return;
            active = System.Linq.Expressions.Expression.Lambda<Func<bool>>(System.Linq.Expressions.Expression.Property(owner, activeProperty)).Compile();
            // Calls GetSnapshot(false) and boxes the result, so the field getters can take it as
            // object.
            snapshot = System.Linq.Expressions.Expression.Lambda<Func<object>>(System.Linq.Expressions.Expression.Convert(System.Linq.Expressions.Expression.Call(owner, getSnapshot, System.Linq.Expressions.Expression.Constant(false)), typeof(object))).Compile();
            var geometryType = getSnapshot.ReturnType;
            valid = Field<bool>(geometryType, "Valid"); moon = Field<UnityEngine.Vector3>(geometryType, "MoonDir"); radius = Field<float>(geometryType, "MoonRadiusDisplayDeg"); light = Field<float>(geometryType, "Moonlight01"); solarEclipse = Field<double>(geometryType, "VisualSolarObscuration01");
            // The lunar eclipse value lives in a nested State field, so it is read through two
            // field accesses; if that field is missing, the method returns with supported still
            // false.
            var stateField = geometryType.GetField("State", Flags); var coverageField = stateField?.FieldType.GetField("UmbralCoverage01", Flags);
            if (coverageField?.FieldType != typeof(double)) return;
            var input = System.Linq.Expressions.Expression.Parameter(typeof(object));
            lunarEclipse = System.Linq.Expressions.Expression.Lambda<Func<object, double>>(System.Linq.Expressions.Expression.Field(System.Linq.Expressions.Expression.Field(System.Linq.Expressions.Expression.Convert(input, geometryType), stateField), coverageField), input).Compile();
            supported = true;
        }
        int sampleFrame = -1;
        public void Tick()
        {
            // Detection runs at most once per second of unscaled time.
            if (UnityEngine.Time.unscaledTime < next) return; next = UnityEngine.Time.unscaledTime + 1;
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.codex.valheim.moonphases", out var info)) { plugin = null; settings.ExternalMoonDetected = false; settings.ExternalMoonStatus = "as_061_external_absent"; return; }
            settings.ExternalMoonDetected = true;
            // The instance is compared as a Unity object, so a new or destroyed plugin instance
            // triggers Resolve; any exception from binding or from Active marks the bridge
            // unsupported.
            try { if ((Object)plugin != (Object)info.Instance) Resolve(info.Instance, info.Metadata.Version); settings.ExternalMoonStatus = supported && active() ? "as_061_external_ready" : "as_061_external_unsupported"; }
            catch { settings.ExternalMoonStatus = "as_061_external_unsupported"; supported = false; }
        }
        public bool TryMoon(out UnityEngine.Vector3 direction, out float angularRadius)
        {
            // !plugin uses Unity's object test, so a destroyed plugin also returns false.
            direction = UnityEngine.Vector3.zero; angularRadius = 0; if (!supported || !plugin) return false;
            try
            {
                if (!active()) return false;
                // A snapshot is taken at most once per frame; later calls in the same frame reuse
                // the cached values.
                if (sampleFrame != UnityEngine.Time.frameCount)
                {
                    sampleFrame = UnityEngine.Time.frameCount;
                    var geometry = snapshot();
                    sampledDirection = moon(geometry);
                    // The radius arrives in degrees and is converted to radians.
                    sampledRadius = radius(geometry) * UnityEngine.Mathf.Deg2Rad;
                    LightFactor = UnityEngine.Mathf.Clamp(light(geometry), 0, 1.25f);
                    Eclipsed = solarEclipse(geometry) > 0.001 || lunarEclipse(geometry) > 0.001;
                    // LightFactor and Eclipsed are updated even when the sample is rejected; a
                    // sample counts only if it is flagged valid, the direction is roughly unit
                    // length (squared length above 0.9) and the radius is between 0 and 0.8
                    // radians.
                    sampleValid = valid(geometry) && sampledDirection.sqrMagnitude > 0.9f && sampledRadius > 0 && sampledRadius < 0.8f && !float.IsNaN(sampledRadius);
                }
                direction = sampledDirection; angularRadius = sampledRadius; return sampleValid;
            }
            catch { supported = false; settings.ExternalMoonStatus = "as_061_external_unsupported"; return false; }
        }
    }
}
