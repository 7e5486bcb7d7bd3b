/*
 * Each frame, picks the sky object nearest the screen centre and shows its name as a fading
 * caption under the crosshair. The constructor loads a star table from an embedded CSV into
 * direction and magnitude maps. Tick projects the sun, moon, named stars, planets, deep-sky
 * objects and constellation figures to pixel offsets from the centre. It keeps the closest hit
 * inside that object's reticle radius that no solid surface blocks, then stores the caption and
 * fade. Draw, run in the GUI pass, only renders what Tick last stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace AstralSkies;

sealed class SkyObserver
{
    /// <summary>
    /// Unit equatorial directions keyed by the integer id in the CSV's first column; magnitudes
    /// below uses the same keys, and a repeated id overwrites the earlier row.
    /// </summary>
    readonly Dictionary<int, Astronomy.Vector> catalogue = new Dictionary<int, Astronomy.Vector>();
    readonly Dictionary<int, double> magnitudes = new Dictionary<int, double>();
    readonly Settings config;
    readonly GameApi api;
    readonly GuideCatalog.Focus guideFocus = new GuideCatalog.Focus();
    string target = "";
    /// <summary>
    /// since is when the current target was first chosen, and alpha is its caption opacity, derived
    /// from since.
    /// </summary>
    float since, alpha;
    string caption = "";
    GUIStyle style;

    public int FocusedGuide { get { return guideFocus.Index; } }
    public float GuideFocus { get { return guideFocus.Strength; } }

    public SkyObserver(Settings c, GameApi a)
    {
        config = c; api = a;
        // Rows are id, two angles and a magnitude; the angles are parsed culture-invariantly so a
        // comma decimal separator cannot break them.
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AstralSkies.stars.csv"))
        using (var reader = new StreamReader(stream))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Blank lines and lines starting with # are skipped; any other malformed row
                // throws from Parse and fails construction.
                if (line.StartsWith("#") || line.Length == 0) continue;
                var f = line.Split(',');
                int hr = int.Parse(f[0]);
                catalogue[hr] = CelestialDetail.Equatorial(double.Parse(f[1], CultureInfo.InvariantCulture), double.Parse(f[2], CultureInfo.InvariantCulture));
                magnitudes[hr] = double.Parse(f[3], CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// Narrows to float and renormalises, so every world direction used for picking is unit length.
    /// </summary>
    static Vector3 V(Astronomy.Vector v) { return new Vector3((float)v.x, (float)v.y, (float)v.z).normalized; }

    public void Reset() { target = caption = ""; alpha = 0; guideFocus.Reset(); }

    public void Tick(SkyState state, bool gpu, bool menuOpen, bool coherent, float blood, Matrix4x4 fieldRotation)
    {
        var camera = Camera.main;
        // Any missing precondition clears the caption at once instead of letting it fade.
        if (state == null || menuOpen || !config.Enabled.Value || !camera) { Reset(); return; }
        bool starsVisible = gpu && config.Stars.Value && api.StarVisibility(config.TwilightLength.Value) >= 0.04f;

        // Turns a catalogue direction into a world direction with the current star-field rotation.
        Vector3 ToWorld(Astronomy.Vector v) { return fieldRotation.MultiplyVector(V(v)).normalized; }

        double dayNumber = state.worldSeconds / state.dayLength;
        double best = double.PositiveInfinity;
        string selected = "";
        string selectedKind = null;
        Vector3 selectedDirection = Vector3.zero;
        int selectedStar = -1;
        int selectedGuide = -1;
        var view = camera.worldToCameraMatrix;
        var projection = camera.projectionMatrix;
        double height = camera.pixelHeight;
        // Focal length in pixels: m11 is the cotangent of half the vertical field of view, so 60°
        // at 1080 px gives about 1.732 × 540 ≈ 935.
        double focal = Math.Abs(projection.m11) * height * 0.5;

        bool ProjectSafe(Vector3 d, out double distance)
        {
            distance = double.PositiveInfinity;
            // Directions within about 1.4° of the horizon or below it are never pickable.
            if (d.y <= 0.025f) return false;
            var inView = view.MultiplyVector(d);
            // Unity cameras look down negative view-space z, so z ≥ 0 is behind the camera.
            if (inView.z >= 0) return false;
            var clip = projection.MultiplyPoint(inView);
            double x = clip.x * camera.pixelWidth * 0.5, y = clip.y * height * 0.5;
            // Squared pixel distance from the screen centre; Consider and ConsiderGuide compare
            // only these squared values.
            distance = x * x + y * y;
            return !double.IsNaN(distance) && !double.IsInfinity(distance);
        }
        void Consider(string name, Vector3 d, double core = 0, string kind = null, int hr = -1)
        {
            double distance;
            if (!ProjectSafe(d, out distance)) return;
            double radius = ReticleHit.PointRadius(core, focal, height);
            // The strict comparison means that on a tie the object considered first wins, so the
            // sun beats the moon, which beats stars, planets and deep-sky objects.
            if (distance < best && ReticleHit.Contains(distance, radius) && Clear(camera, d))
            { best = distance; selected = name; selectedDirection = d; selectedKind = kind; selectedStar = hr; }
        }

        double fraction;
        if (config.Identify.Value && coherent && api.TryDayFraction(out fraction))
        {
            var frame = config.CelestialFrame(state, fraction, blood, visible: true);
            // The sun and moon use the tangent of their angular radius as the hit core, so a
            // larger disc is easier to target.
            Consider(Translations.Get("as_ui_sun"), CelestialDiscs.Calibrated(frame.Sun, config.NorthYaw.Value), Math.Tan(frame.SunRadius));
            SolarLunar.BloodPhase(state.Phase, blood);
            // The blood-moon name is chosen once the blood factor passes one half.
            bool bloodMoon = blood > 0.5f;
            Consider(bloodMoon ? Translations.Get("as_ui_blood_moon") : Translations.Get("as_ui_moon_ec7f31"), CelestialDiscs.Calibrated(frame.Moon, config.NorthYaw.Value), Math.Tan(frame.MoonRadius));
        }
        if (config.Identify.Value && starsVisible)
        {
            foreach (var name in GuideCatalog.StarNames)
                if (catalogue.TryGetValue(name.Key, out var v))
                    Consider(Translations.Get("as_star_hr_" + name.Key), ToWorld(v),
                        ReticleHit.StarCore(magnitudes[name.Key], config.StarSize.Value, config.ConstellationLines.Value && GuideCatalog.StarGuide(name.Key) >= 0),
                        "as_observation_star", name.Key);
            // Planets are only offered for the first 365250 in-game days.
            if (config.Planets.Value && dayNumber <= 365250d)
            {
                string[] planetNames = Translations.PlanetNames(); // indexed by the 0..5 planet id; Earth (2) is skipped below
                for (int p = 0; p < 6; p++)
                {
                    if (p == 2) continue;
                    // Brighter planets get a wider hit angle: magnitude 1 or fainter gives 0.91 ×
                    // size / 1024, magnitude −2 gives 0.7 × (1.3 + 3 × 0.16) = 1.246 × size /
                    // 1024.
                    double angle = 0.7d * (1.3d + Math.Max(0d, 1d - Astronomy.PlanetMagnitude(p, dayNumber)) * 0.16d) * config.PlanetSize.Value / 1024d;
                    Consider(planetNames[p], ToWorld(Astronomy.Geocentric(p, dayNumber)), angle);
                }
            }
            if (config.DeepSky.Value)
            {
                Consider(Translations.Get("as_ui_andromeda_m31_00a09c"), ToWorld(CelestialDetail.Andromeda));
                Consider(Translations.Get("as_ui_pleiades_m45_371709"), ToWorld(CelestialDetail.Pleiades));
            }
        }
        // Only stars set a kind, so only star names get the observation wording and an optional
        // constellation line.
        if (selectedKind != null)
        {
            selected = Translations.Format(selectedKind, selected);
            string star = GuideCatalog.StarConstellationKey(selectedStar);
            if (config.GuideNames.Value && star != null) selected += "\n" + Translations.Format("as_observation_constellation", Translations.Get(star));
        }

        // A separate nearest-figure search with its own best distance, so a figure never displaces
        // an object picked above.
        if (config.Identify.Value && (config.GuideNames.Value || config.GuideHighlight.Value) && config.ConstellationLines.Value && starsVisible)
        {
            string guide = "";
            double guideBest = double.PositiveInfinity;
            Vector3 guideDirection = Vector3.zero;
            void ConsiderGuide(int index, Vector3 d, double radius)
            {
                if (ProjectSafe(d, out var distance) && distance < guideBest && ReticleHit.Contains(distance, radius) && Clear(camera, d))
                { guideBest = distance; selectedGuide = index; guide = Translations.Get(GuideCatalog.Keys[index]); guideDirection = d; }
            }
            Vector3 cameraAxis = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)).direction;
            for (int group = 0; group < GuideCatalog.Members.Length; group++)
            {
                if (!GuideCatalog.Visible(group, config.SummerTriangle.Value)) continue;
                foreach (int star in GuideCatalog.Members[group])
                    ConsiderGuide(group, ToWorld(catalogue[star]), ReticleHit.PointRadius(ReticleHit.StarCore(magnitudes[star], config.StarSize.Value, true), focal, height));
                if (!config.GuideAnchorsOnly.Value) foreach (int path in GuideCatalog.PathGroups[group])
                {
                    int[] points = GuideCatalog.Paths[path];
                    for (int index = 1; index < points.Length; index++)
                    {
                        Vector3 a = ToWorld(catalogue[points[index - 1]]), b = ToWorld(catalogue[points[index]]);
                        // Each figure segment is tested at the point of its great-circle arc
                        // nearest the view axis, so aiming anywhere along a line selects the
                        // figure.
                        Astronomy.Vector closest = GuideCatalog.ClosestOnArc(new Astronomy.Vector(cameraAxis.x, cameraAxis.y, cameraAxis.z), new Astronomy.Vector(a.x, a.y, a.z), new Astronomy.Vector(b.x, b.y, b.z));
                        ConsiderGuide(group, V(closest), ReticleHit.LineRadius(focal, height));
                    }
                }
            }
            // With no object picked, the altitude readout follows the figure instead.
            if (selected.Length == 0 && config.GuideNames.Value) selectedDirection = guideDirection;
            // Figures 0 and 14 are labelled as asterisms; every other figure is labelled as a
            // constellation.
            if (guide.Length > 0) guide = Translations.Format(selectedGuide == 0 || selectedGuide == 14 ? "as_observation_asterism" : "as_observation_constellation", guide);
            selected = ObservationLabel.Choose(selected, guide, config.GuideNames.Value);
        }
        // A picked star overrides the nearest figure, so the highlight follows the star's own
        // constellation, or none when the result is negative.
        if (selectedStar >= 0) selectedGuide = GuideCatalog.StarGuide(selectedStar);

        guideFocus.Tick(config.GuideHighlight.Value && config.ConstellationLines.Value ? selectedGuide : -1, Time.unscaledTime);
        if (selected != target) { target = selected; since = Time.unscaledTime; }
        // The caption stays hidden for one second after the target changes, then fades in over a
        // third of a second; 1.2 s after the change gives (1.2 − 1) × 3 = 0.6.
        alpha = target.Length == 0 ? 0 : Mathf.Clamp01((Time.unscaledTime - since - 1f) * 3f);
        caption = target;
        if (target.Length > 0)
        {
            // The direction is unit length with y up, so asin(y) is the altitude: y = 0.5 gives
            // 30°.
            double altitude = Math.Asin(Mathf.Clamp(selectedDirection.y, -1f, 1f)) * 180.0 / Math.PI;
            string extra = "  ·  " + altitude.ToString("F0") + "°";
            int first = caption.IndexOf('\n');
            // The altitude goes at the end of the first line, before any constellation line.
            caption = first < 0 ? caption + extra : caption.Insert(first, extra);
        }
    }

    static bool Clear(Camera camera, Vector3 direction)
    {
        // Occlusion uses the solid static surfaces that a player would treat as blocking a sighting.
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain", "piece");
        // The ray reaches the far clip plane and ignores triggers; any hit hides the object.
        return !Physics.Raycast(camera.transform.position, direction, camera.farClipPlane, mask, QueryTriggerInteraction.Ignore);
    }

    public void Draw()
    {
        // The style is built lazily because GUI.skin is only available during a GUI pass.
        if (style == null) style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerCenter, fontSize = 16, fontStyle = FontStyle.Bold, wordWrap = true };
        MenuFonts.Apply(style);
        var saved = GUI.color;
        try
        {
            // Themes are matched by exact string, and any other value falls back to the cyan
            // colour.
            bool nordic = config.Theme.Value == "Nordic Bronze", blood = config.Theme.Value == "Blood Moon";
            Color identity = nordic ? new Color(.88f,.72f,.47f) : blood ? new Color(.94f,.63f,.60f) : new Color(.54f,.80f,.85f);
            if (alpha > 0)
            {
                // Centred, at most 760 px or 88% of the screen wide, 34 px below the centre, and
                // as tall as the wrapped text needs.
                float width = Mathf.Min(760f, Screen.width * .88f), height = style.CalcHeight(new GUIContent(caption), width); var rectangle = new Rect((Screen.width-width)/2f, Screen.height/2f + 34f, width, height);
                Label(rectangle, caption, identity, alpha);
            }
        }
        finally { GUI.color = saved; }
    }

    void Label(Rect rect, string text, Color color, float opacity)
    {
        // A black copy offset by one pixel is drawn first as a shadow, and both passes use the
        // same fade opacity.
        GUI.color = new Color(0, 0, 0, opacity); GUI.Label(new Rect(rect.x+1, rect.y+1, rect.width, rect.height), text, style);
        GUI.color = new Color(color.r, color.g, color.b, opacity); GUI.Label(rect, text, style);
    }
}
