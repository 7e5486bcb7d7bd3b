/*
 * Drives a configured TestHost with console commands (time, raid, biome, pos, frames) and parses
 * its "state" report. The checks show sky changes applied only during the camera pass, with the
 * game's own values back after it. Also tests pieces that need no running world: storm wind
 * bookkeeping, sun-shaft frames on a fresh SunShafts component, night shaft suppression, horizon
 * presentation formulas, and HorizonField clipping with its background buffer job. State and
 * Numbers cut the report at fixed markers.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using AstralSkies;
using UnityEngine;
using UnityStandardAssets.ImageEffects;
using Xunit;

public class WorldTests
{
    // The "state" reply split into what the camera pass saw and what is left after it.
    static (string During, string After) State(TestHost host)
    {
        // The report must contain "during camera pass (", "\nnow:" and "\nwind:" in that order. A
        // missing later marker makes the slice throw.
        string state = host.Run("state");
        int during = state.IndexOf("during camera pass ("), now = state.IndexOf("\nnow:"), wind = state.IndexOf("\nwind:");
        Assert.True(during >= 0, state);
        return (state[during..now], state[now..wind]);
    }

    static float[] Numbers(string text, string after)
    {
        // Reads the comma-separated numbers from just after the marker up to the next ')', parsing
        // them with the invariant culture.
        int start = text.IndexOf(after) + after.Length;
        return Array.ConvertAll(text[start..text.IndexOf(')', start)].Split(", "), s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture));
    }

    [Fact]
    public void CameraPassShowsTheCloneAndThenTheGameSky()
    {
        // Configured also sets Performance quality and waits until the sky is ready.
        using var host = TestHost.Configured();
        var (during, after) = State(host);
        // During the pass the skybox is the plugin's camera copy; after it, the game's material is
        // back with its native star field.
        Assert.Contains("skybox: AstralSkies camera sky (Custom/SkyboxProcedural)", during);
        Assert.Contains("skybox: SkyboxProcedural (Custom/SkyboxProcedural)", after);
        Assert.Contains("_StarFieldTex=Native star field", after);
    }

    [Fact]
    public void HiddenHighCloudsAreOffOnlyDuringThePass()
    {
        // With high clouds hidden, the cloud renderer is off only in the pass section.
        using var host = TestHost.Configured("ShowHighClouds = false");
        var (during, after) = State(host);
        Assert.Contains("hidden renderers: Clouds/offset\n", during);
        Assert.Contains("hidden renderers: none", after);
    }

    [Fact]
    public void NocturnalRaidTurnsTheMoonToBloodAndShowsTheNotice()
    {
        // The transition is shortened to 0.5 s so that the blend is complete after a few frames.
        using var host = TestHost.Configured("18 - Server/TransitionSeconds = 0.5");
        // An excluded event at night is no raid (the sky state is sampled once a second).
        string excluded = host.Run("time 0\nraid fimbulwinter\nframes 31");
        Assert.Contains("event=fimbulwinter; night=True; synchronized=True; bloodSignal=False", excluded);
        Assert.DoesNotContain("blood moon ON", excluded);
        // A raid that is not excluded, at night, turns the global blood moon on.
        Assert.Contains("Global nocturnal raid: blood moon ON (army_eikthyr).", host.Run("raid army_eikthyr\nframes 31"));
        // The blend reaches full blood over the 0.5 s transition.
        string state = host.Run("frames 20\nstate");
        Assert.Contains("GUI labels: Blood Moon: a nocturnal raid is in progress", state);
        // The coherent Moon disc is drawn with the full blood tint (green x0.28, blue x0.09).
        float[] moon = Numbers(state, "disc AstralSkies NASA LROC LOLA colour=(");
        // Tint ratios are taken against red, so they hold whatever the Moon's brightness:
        // green/red 0.28 and blue/red 0.09.
        Assert.Equal(0.28f, moon[1] / moon[0], 3);
        Assert.Equal(0.09f, moon[2] / moon[0], 3);
        // "raid none" ends the raid, and the blood moon turns off.
        Assert.Contains("Global blood moon OFF.", host.Run("raid none\nframes 31"));
    }

    [Fact]
    public void WithoutCoherentDiscsTheNativeMoonColourTurnsRed()
    {
        // With coherent discs off, the native Moon's shader colour carries the tint instead.
        using var host = TestHost.Configured("CoherentSunMoon = false", "18 - Server/TransitionSeconds = 0.5");
        host.Run("time 0\nraid army_eikthyr\nframes 40");
        var (during, after) = State(host);
        // The red colour is set only for the pass; afterwards _MoonColor is white again.
        Assert.Contains("_MoonColor=(1.000, 0.280, 0.095, 1.000)", during);
        Assert.Contains("_MoonColor=(1.000, 1.000, 1.000, 1.000)", after);
    }

    [Fact]
    public void DedicatedServerHoldsTheStormWindDuringABloodMoon()
    {
        using var host = new TestHost("--server");
        host.Run("time 0\nraid army_eikthyr");
        // Allows 60 frames for the headless server to react to the raid.
        Assert.Contains("Blood-moon storm sea ON: native wind target 1", StartTests.RunUntil(host, "storm sea ON", 60));
        // The weather's next natural target, in a new 10 s slot, turns the wind but is held at the storm strength.
        Match storm = Wind(host.Run("state")), held = Wind(host.Run("time 0.02\nframes 2\nstate"));
        // The direction must change to the new natural target, while the intensity stays at the
        // storm's 1.000.
        Assert.NotEqual(storm.Groups[1].Value, held.Groups[1].Value);
        Assert.Equal(("1.000", "1.000"), (storm.Groups[2].Value, held.Groups[2].Value));
        // Ending the raid must restore the natural wind, so the intensity is no longer 1.000.
        string after = host.Run("raid none\nframes 31\nstate");
        Assert.Contains("Blood-moon storm sea OFF: latest natural wind target restored.", after);
        Assert.NotEqual("1.000", Wind(after).Groups[2].Value);
    }

    /// <summary>
    /// Group 1 is the bracketed direction and group 2 the intensity.
    /// </summary>
    static Match Wind(string state) => Regex.Match(state, @"wind: target dir=(\([^)]*\)) intensity=([\d.]+)");

    [Fact]
    public void SunShaftGuardSuppressesTheShaftsAtNight()
    {
        using var host = TestHost.Configured();
        // The guard is installed at start, before any night.
        Assert.Contains("Night/eclipses native sun-shaft guard installed (image-effect scope).", host.Host.Output);
        // By day the pass renders the shafts at their stored 1.150.
        Assert.Contains("sun shafts: intensity 1.150 now; rendered with 1.150 in the last pass", host.Run("frames 1\nstate"));
        string night = host.Run("time 0\nframes 2\nstate");
        Assert.Contains("Night/eclipse native sun-shaft guard active", night);
        // At midnight the stored value is unchanged, yet the pass rendered 0.000.
        Assert.Contains("sun shafts: intensity 1.150 now; rendered with 0.000 in the last pass", night);
    }

    [Fact]
    public void DeepNorthAuroraAtNightTakesTheChosenDesign()
    {
        using var host = TestHost.Configured("Preset = Curtains");
        // The biome is switched and the clock set to midnight so the aurora shows.
        host.Run("biome DeepNorth\ntime 0\nframes 2");
        var (during, after) = State(host);
        Assert.Contains("_AuroraA=AstralSkies Curtains structure _AuroraD=AstralSkies Curtains striations", during);
        // During the pass the aurora runs at full strength with the plugin's gradients and no
        // blend.
        Assert.Contains("aurora: _AuroraStrength=1.000 _AuroraGradientBlend=0.000 _AuroraGradientCurrent=AstralSkies scoped native aurora gradient _AuroraGradientNext=AstralSkies scoped native aurora gradient", during);
        // After the pass the native gradient and structure are back.
        Assert.Contains("_AuroraGradientCurrent=Native aurora gradient", after);
        Assert.Contains("_AuroraA=Native aurora structure", after);
    }

    [Fact]
    public void AltitudeHorizonLowersTheDomeByTheHeightAboveTheSea()
    {
        // Altitude mode shifts the dome by the eye's height above the water level.
        using var host = TestHost.Configured("PresentationMode = Altitude");
        // Eyes at 201.8 over the sea at 30: 15 deg x 169.8 / (169.8 + 200) = 6.89 deg, tan 0.121.
        host.Run("pos 0 200 0\nframes 2");
        Assert.Contains("dome AstralSkies optional horizon unit dome y offset=-0.121", State(host).During);
        // The level is read from the world: over a sea at 100 the dip is 15 x 99.8 / 299.8 = 4.99 deg.
        ZoneSystem.instance.m_waterLevel = 100f;
        host.Run("frames 2");
        Assert.Contains("dome AstralSkies optional horizon unit dome y offset=-0.087", State(host).During);
    }

    [Fact]
    public void StormWindStateRecordsTheNaturalWindAndForcesOneWhileActive()
    {
        // While inactive, Target returns the natural value it is given.
        var state = new StormWindState();
        Assert.Equal(0.4f, state.Target(0.4f));
        // Entering without a recorded target takes the sampled wind as the natural one.
        state.Enter(new Astronomy.Vector(1, 0, 0), 0.3f);
        Assert.True(state.Active);
        Assert.Equal(0.3f, state.Intensity);
        // While active, Target forces 1 whatever natural value comes in.
        Assert.Equal(1f, state.Target(0.6f));
        // A later natural target replaces it and is what Exit leaves to restore.
        state.Record(new Astronomy.Vector(0, 0, 1), 0.6f);
        state.Enter(new Astronomy.Vector(1, 0, 0), 0.2f);
        // A second Enter keeps the recorded 0.6 and ignores the sampled 0.2; Direction is the
        // recorded (0, 0, 1).
        Assert.Equal(0.6f, state.Intensity);
        Assert.Equal(1.0, state.Direction.z);
        state.Exit();
        // After Exit, Target passes the natural value through again.
        Assert.Equal(0.6f, state.Target(0.6f));
        // Reset discards the recorded natural wind.
        state.Reset();
        Assert.False(state.HasNatural);
    }

    // A fresh native sun-shaft effect (intensity 1.15, radius 0.75, blur 2.5, white) with its field accessors.
    static void WithShafts(Action<SunShafts, NativeShaftAccess> test)
    {
        var go = new GameObject("shafts");
        // The GameObject is destroyed in finally, so a failing test still removes it.
        try { test(go.AddComponent<SunShafts>(), new NativeShaftAccess(typeof(SunShafts))); }
        finally { UnityEngine.Object.Destroy(go); }
    }

    [Fact]
    public void SuppressionScalesTheShaftsAndRestoreKeepsAnotherWritersValue() => WithShafts((shafts, access) =>
    {
        // Suppression 1 scales the intensity by 1 − 1, so it becomes 0.
        SunRayFrame frame = SunRayFrame.Begin(shafts, access, null, null, new SunRayPolicy { Suppression = 1f });
        Assert.Equal(0f, shafts.sunShaftIntensity);
        frame.Restore();
        Assert.Equal(1.15f, shafts.sunShaftIntensity);
        // 1.15 × (1 − 0.5) = 0.575.
        frame = SunRayFrame.Begin(shafts, access, null, null, new SunRayPolicy { Suppression = 0.5f });
        Assert.Equal(0.575f, shafts.sunShaftIntensity);
        // Another writer changes the value while the frame is open. Restore leaves that 2 in place
        // rather than writing back 1.15.
        shafts.sunShaftIntensity = 2f;
        frame.Restore();
        Assert.Equal(2f, shafts.sunShaftIntensity);
    });

    [Fact]
    public void SolarAndMoonTuningChangeTheShaftsUntilRestored() => WithShafts((shafts, access) =>
    {
        // Solar: 1.15 x (1 - 0.4) x 1.5, blur x length, colour x tint.
        SunRayFrame frame = SunRayFrame.Begin(shafts, access, null, null,
            new SunRayPolicy { Suppression = 0.4f, TuneSolar = true, Strength = 1.5f, Length = 2f, Tint = new Color(1f, 0.5f, 0.25f) });
        // 1.15 × 0.6 × 1.5 = 1.035; blur 2.5 × 2 = 5; white times the tint gives the tint.
        Assert.Equal((1.035f, 5f, new Color(1f, 0.5f, 0.25f)), (shafts.sunShaftIntensity, shafts.sunShaftBlurRadius, shafts.sunColor));
        frame.Restore();
        Assert.Equal((1.15f, 2.5f, Color.white), (shafts.sunShaftIntensity, shafts.sunShaftBlurRadius, shafts.sunColor));
        // An invalid length drops the tuning and keeps the suppression.
        frame = SunRayFrame.Begin(shafts, access, null, null, new SunRayPolicy { Suppression = 0.5f, TuneSolar = true, Strength = 1f, Length = 0f });
        // Length 0 drops the tuning, so only the suppression applies: 0.575 with the blur left at
        // 2.5.
        Assert.Equal((0.575f, 2.5f), (shafts.sunShaftIntensity, shafts.sunShaftBlurRadius));
        frame.Restore();
        // Moon beams take their own strength whatever the suppression, with depth on.
        shafts.useDepthTexture = false;
        frame = SunRayFrame.Begin(shafts, access, null, null,
            new SunRayPolicy { Suppression = 1f, TargetMoon = true, Strength = 0.5f, Length = 1f, Radius = 0.01f, Tint = Color.red });
        // 1.15 × 0.5 = 0.575 even with suppression 1; the radius and colour are taken from the
        // policy.
        Assert.Equal((0.575f, 0.01f, true, Color.red), (shafts.sunShaftIntensity, shafts.maxRadius, shafts.useDepthTexture, shafts.sunColor));
        frame.Restore();
        // Restore brings back all four fields, including depth off.
        Assert.Equal((1.15f, 0.75f, false, Color.white), (shafts.sunShaftIntensity, shafts.maxRadius, shafts.useDepthTexture, shafts.sunColor));
    });

    [Fact]
    public void NightShaftSuppressionFollowsTheHourBloodAndEclipse()
    {
        // Arguments are day fraction, then two further inputs: noon gives 0, midnight 1, and
        // fraction 0.275 gives 0.5.
        Assert.Equal(0, SkyMath.NightShaftSuppression(0.5, 0, 0), 9);
        Assert.Equal(1, SkyMath.NightShaftSuppression(0, 0, 0), 9);
        Assert.Equal(0.5, SkyMath.NightShaftSuppression(0.275, 0, 0), 9);
        // At noon the result is the larger of the two further inputs, 0.3.
        Assert.Equal(0.3, SkyMath.NightShaftSuppression(0.5, 0.3, 0.1), 9);
        // A NaN hour is ignored, and the larger further input, 0.6, is used.
        Assert.Equal(0.6, SkyMath.NightShaftSuppression(double.NaN, 0.3, 0.6), 9);
    }

    [Fact]
    public void HorizonPresentationShiftFadeAndReferenceAltitude()
    {
        // Arguments are mode, eye height, sea level, dip cap and response height; Legacy mode
        // never shifts.
        Assert.Equal(0, HorizonPresentation.Shift("Legacy", 201.8, 30, 15, 200));
        // An eye 1 above the sea gives no shift, and neither does a NaN sea level.
        Assert.Equal(0, HorizonPresentation.Shift("Altitude", 31, 30, 15, 200), 9);
        Assert.Equal(0, HorizonPresentation.Shift("Altitude", 201.8, double.NaN, 15, 200));
        // The dip is capped at 25 degrees and the response height is at least 10.
        Assert.Equal(Math.Tan(25 * 100.0 / 110 * Math.PI / 180), HorizonPresentation.Shift("Altitude", 132, 30, 40, 1), 9);
        // Legacy mode, or a NaN altitude, gives the fixed LegacyFade.
        Assert.Equal(HorizonPresentation.LegacyFade, HorizonPresentation.Fade("Legacy", 5));
        Assert.Equal(HorizonPresentation.LegacyFade, HorizonPresentation.Fade("Altitude", double.NaN));
        // Altitude 0 gives sin(1°), and 90 gives 0.5.
        Assert.Equal(Math.Sin(Math.PI / 180), HorizonPresentation.Fade("Altitude", 0), 12);
        Assert.Equal(0.5, HorizonPresentation.Fade("Altitude", 90), 12);
        // A point at 10 deg on the unit dome lowered by 0.1 is seen lower; ReferenceAltitude maps it back.
        double a = 10 * Math.PI / 180, shift = 0.1, x = Math.Cos(a), y = Math.Sin(a) - shift;
        Assert.Equal(Math.Sin(a), HorizonPresentation.ReferenceAltitude(y / Math.Sqrt(x * x + y * y), shift), 12);
    }

    [Fact]
    public void HorizonClipsAMovingMeshAgainAndLaysOutABufferARejectedJobGrew()
    {
        // Two corners above the horizon and one below; turned upside down, only the lower one is left.
        var horizon = new HorizonField();
        Mesh moving = new();
        // One triangle, with two corners above the horizon and one below, is captured as a moving
        // mesh.
        horizon.Capture(moving, new() { new(1, 0.5f, 0), new(-1, 0.5f, 0), new(0, -0.5f, 1) }, new() { Color.white, Color.white, Color.white }, new() { 0, 1, 2 }, true);
        horizon.Update(Matrix4x4.identity, Matrix4x4.identity, moving);
        // Clipping the triangle at the horizon leaves a quad, which is two triangles or 6 indices.
        Assert.Equal(6, moving.triangles.Length);
        Matrix4x4 flip = Matrix4x4.identity;
        flip.m00 = flip.m11 = -1;
        // Flipping x and y puts only one corner above the horizon, leaving one triangle, 3
        // indices.
        horizon.Update(Matrix4x4.identity, flip, moving);
        Assert.Equal(3, moving.triangles.Length);

        // A bigger capture grows the buffer in a background job that a new fade then drops.
        var background = new HorizonField();
        // Turns on background work for this field.
        background.EnableBackground(null);
        Mesh sky = new();
        void Capture(int corners)
        {
            var points = new List<Vector3>();
            var colours = new List<Color>();
            var indices = new List<int>();
            for (int i = 0; i < corners; i++) { points.Add(new(Mathf.Cos(i), Mathf.Sin(i * 0.7f), Mathf.Sin(i))); colours.Add(Color.white); indices.Add(i); }
            background.Capture(sky, points, colours, indices);
        }
        Capture(3);
        // The first request uses the 3-corner capture; the second follows a 300-corner capture
        // that needs a bigger buffer.
        background.RequestStatic(Matrix4x4.identity, 0, 0.2f, false, out _, out _);
        Capture(300);
        background.RequestStatic(Matrix4x4.identity, 0, 0.2f, false, out _, out _);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Polls for up to 5 s, requesting again with the newer fade 0.3 on each pass.
        while (!background.PollStatic(0.3f, false, out _, out _) && clock.ElapsedMilliseconds < 5000)
        {
            background.RequestStatic(Matrix4x4.identity, 0, 0.3f, false, out _, out _);
            System.Threading.Thread.Sleep(1);
        }
        background.Clear();
        // The mesh must hold 512 vertices, the buffer grown for the 300-corner capture, even
        // though the job's result was dropped.
        Assert.Equal(512, sky.vertexCount);
    }
}
