/*
 * Tests observation and startup behaviour through TestHost scripts: a star caption while aiming,
 * latitude that follows player position, an external Moon snapshot, translation override files,
 * config layout migration and rotation diagnostics. It then calls the rule types behind these
 * behaviours directly. Host tests that need the sky run StartTests.RunUntil until the ready
 * message appears. LastLabels keeps only the text after the last "GUI labels: " marker, so only
 * the latest frame's labels are checked. Numbers taken from the output are parsed with the
 * invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AstralSkies;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

public class ObservationTests
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// 12 is the length of "GUI labels: ", so the slice starts just after the marker.
    /// </summary>
    static string LastLabels(string output) => output[(output.LastIndexOf("GUI labels: ", StringComparison.Ordinal) + 12)..];

    [Fact]
    public void AimingAtVegaCaptionsItAndSittingLabelsTheFigures()
    {
        // waitForSky false leaves the waiting to the test, and Seated activation is what makes
        // sitting add figure labels.
        using var host = TestHost.Configured(waitForSky: false, "Activation = Seated", "ConstellationGuide = true");
        host.Run("time 0");
        StartTests.RunUntil(host, "Astronomical sky ready");
        // The sky turns while the caption waits out its dwell, so the aim follows Vega (the sky's
        // background preparation may take a few more frames to settle).
        string aim = "", standing = "";
        // There are up to 120 one-frame steps, labels are read from step 40 on, and the loop ends
        // once the caption starts with Vega.
        for (int i = 0; i < 120 && !standing.StartsWith("Vega"); i++)
        {
            // The aim is renewed every frame so it keeps up with the turning sky.
            aim = host.Run("aim hr 7001\nframes 1");
            if (i >= 40) standing = LastLabels(host.Run("state"));
        }
        Match angles = Regex.Match(aim, @"altitude (\S+) deg, azimuth (\S+) deg");
        // The caption rounds the angles of its own frame, so they may differ by one from the aim's.
        Match caption = Regex.Match(standing, @"^Vega  ·  (\d+)° / (\d+)°\nConstellation: Lyra");
        Assert.True(caption.Success, aim + standing);
        // Each caption angle must lie within one degree of the altitude and azimuth the aim
        // reported.
        Assert.InRange(double.Parse(caption.Groups[1].Value, Inv), double.Parse(angles.Groups[1].Value, Inv) - 1, double.Parse(angles.Groups[1].Value, Inv) + 1);
        Assert.InRange(double.Parse(caption.Groups[2].Value, Inv), double.Parse(angles.Groups[2].Value, Inv) - 1, double.Parse(angles.Groups[2].Value, Inv) + 1);
        // Standing shows no Cygnus label; sitting adds it and standing up removes it again.
        Assert.DoesNotContain("Cygnus", standing);
        Assert.Contains("Cygnus", LastLabels(host.Run("sit\nframes 2\nstate")));
        Assert.DoesNotContain("Cygnus", LastLabels(host.Run("stand\nframes 2\nstate")));
    }

    [Fact]
    public void MovingThePlayerNorthRaisesTheSkyLatitude()
    {
        // The Valheim position model ties the sky latitude to the player's position.
        using var host = TestHost.Configured(waitForSky: false, "PositionModel = Valheim");
        StartTests.RunUntil(host, "Astronomical sky ready");
        static double Latitude(string panel) => double.Parse(Regex.Matches(panel, @"Sky latitude: (\S+)°").Last().Groups[1].Value, Inv);
        double origin = Latitude(host.Run("key F8\nframes 2\npanel"));
        // z 8000 is north; 60 frames let the latitude drift before the panel's last Sky latitude
        // line is read.
        double north = Latitude(host.Run("pos 0 31 8000\nframes 60\npanel"));
        double south = Latitude(host.Run("pos 0 31 -8000\nframes 60\npanel"));
        // At the origin the latitude equals 60 to one decimal place.
        Assert.Equal(60, origin, 1);
        Assert.True(north > origin + 5, "north " + north);
        Assert.True(south < origin - 5, "south " + south);
    }

    [Fact]
    public void ExternalMoonIsAbsentUntilLoadedThenItsSnapshotPlacesTheMoon()
    {
        using var host = TestHost.Configured(waitForSky: false, "MoonOwner = External", "LunarGlow = true");
        host.Run("time 0");
        StartTests.RunUntil(host, "Astronomical sky ready");
        // The Moon details page reports no external plug-in, and state lists no lunar draw.
        string before = host.Run("key F8\nclick Details\nclick \"Sun, Moon and eclipses  ›\"\nframes 31\npanel\nstate");
        Assert.Contains("Label: No external Moon plug-in detected.", before);
        Assert.Contains("lunar draws: none", before);
        // The loaded plug-in supplies the unit direction (0, 0.6, 0.8), and the glow uses it
        // unchanged.
        string loaded = host.Run("moon load\nmoon 0 0.6 0.8\nframes 31\npanel\nstate");
        Assert.Contains("Label: External Moon plug-in detected and supported.", loaded);
        Assert.Contains("lunar draws: AstralSkies soft lunar glow toward (0.000, 0.600, 0.800)", loaded);
        // (0.6, 0.5, 0.6) has length about 0.985, and dividing by it gives the normalised (0.609,
        // 0.508, 0.609).
        Assert.Contains("lunar draws: AstralSkies soft lunar glow toward (0.609, 0.508, 0.609)", host.Run("moon 0.6 0.5 0.6\nframes 2\nstate"));
    }

    [Fact]
    public void FrenchOverrideFileEntryIsUsedAndAMissingOrBlankOneShowsEnglish()
    {
        // Beside the plug-in's assembly; the folders made here are removed again.
        string top = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Translations"), folder = Path.Combine(top, "AstralSkies");
        string file = Path.Combine(folder, "French.json");
        // The Translations tree is deleted only if this test created it; otherwise only
        // French.json is removed.
        bool created = !Directory.Exists(top);
        Directory.CreateDirectory(folder);
        try
        {
            // as_ui_details is overridden, the blank as_ui_sky falls back to English Sky, and
            // Interface has no entry at all.
            File.WriteAllText(file, "{\"as_ui_details\": \"Détails\", \"as_ui_sky\": \"  \"}");
            using var host = new TestHost();
            string panel = host.Run("lang French\nframes 2\nkey F8\npanel");
            Assert.Contains("Button: Détails", panel);
            Assert.Contains("Button: Sky", panel);
            Assert.Contains("Button: Interface", panel);
        }
        finally
        {
            File.Delete(file);
            if (created) Directory.Delete(top, true);
        }
    }

    [Fact]
    public void OldLayoutConfigIsMigratedWithABackupAndTheNextStartReportsTheCurrentLayout()
    {
        using var host = new TestHost();
        // The first host is stopped and the config folder emptied, so the old-layout file is the
        // only input.
        host.Host.Dispose();
        string config = Path.GetDirectoryName(host.ConfigPath);
        foreach (string f in Directory.GetFiles(config)) File.Delete(f);
        // In the old layout Stars was section 2 and Server section 6.
        const string old = "[2 - Stars]\nBrightness = 1.5\nConstellationGuide = true\n\n[6 - Server]\nSkyLatitude = 45\n";
        File.WriteAllText(host.ConfigPath, old);
        host.Start();
        host.Run("frames 1");
        host.Host.Dispose();
        // Migration keeps the untouched old text as a .pre-0.6.0.bak copy.
        Assert.Equal(old, File.ReadAllText(host.ConfigPath + ".pre-0.6.0.bak"));
        string text = File.ReadAllText(host.ConfigPath);
        Assert.DoesNotContain("[6 - Server]", text);
        // The regex requires SkyLatitude inside 18 - Server, stopping at the next section header.
        Assert.Matches(@"\n\[18 - Server\](?:(?!\n\[)[\s\S])*\nSkyLatitude = 45\n", text);
        // Layout version 1 is recorded under 19 - Compatibility.
        Assert.Matches(@"\n\[19 - Compatibility\](?:(?!\n\[)[\s\S])*\nConfigLayoutVersion = 1\n", text);
        host.Start();
        // On a second start the diagnostics report names the layout in its migration field, and no
        // second backup is made.
        host.Run("frames 1\nkey F8\nclick Details\nclick \"Graphics quality  ›\"\nclick \"Start capture\"\nframes 2\nclick \"Stop capture\"\nclick \"Export report\"");
        string report = Directory.GetFiles(Path.Combine(config, "AstralSkiesDiagnostics"), "*.json").Single();
        Assert.Contains("\"migration\":\"Configuration layout 1\"", File.ReadAllText(report));
        Assert.Single(Directory.GetFiles(config, "*.pre-0.6.0*"));
    }

    [Fact]
    public void NonUnitRotationsAreReportedThreeTimes()
    {
        using var host = new TestHost();
        // Four non-unit quaternions each log Unity's error, but only the first three get a
        // numbered diagnostic.
        string output = host.Run("frames 1\nrotate Sun 0 0 0 2\nrotate Sun 0 0.5 0 0.5\nrotate Sun 1 1 0 0\nrotate Sun 0 0 0 3");
        Assert.Equal(4, Regex.Matches(output, @"\[Error:Unity\] Rotation quaternions must be unit length").Count);
        for (int i = 1; i <= 3; i++) Assert.Contains("Rotation diagnostic " + i + "/3. AstralSkies active operation: none (does not identify the source). Callback trace:", output);
        Assert.DoesNotContain("Rotation diagnostic 4/3", output);
    }

    // Rules

    [Fact]
    public void ObjectLabelWinsAndTheGuideLabelShowsOnlyWhenGuidesAreShown()
    {
        // The object label wins over the guide label, which shows only when the third argument is
        // true; nulls give an empty string.
        Assert.Equal("Vega", ObservationLabel.Choose("Vega", "Constellation: Lyra", true));
        Assert.Equal("Constellation: Lyra", ObservationLabel.Choose("", "Constellation: Lyra", true));
        Assert.Equal("", ObservationLabel.Choose("", "Constellation: Lyra", false));
        Assert.Equal("", ObservationLabel.Choose(null, null, true));
    }

    [Fact]
    public void LatitudeDriftsTowardsTheEdgeTargetsAndEasesBack()
    {
        // 5000 moves halfway from 40 toward the north target 80, giving 60, and -5000 halfway
        // toward -20, giving 10; a far position stops at the target 89.
        Assert.Equal(60, PositionAstronomy.Target(40, 5000, 80, -20), 9);
        Assert.Equal(10, PositionAstronomy.Target(40, -5000, 80, -20), 9);
        Assert.Equal(89, PositionAstronomy.Target(40, 1e6, 89, -20), 9);
        var drift = new PositionAstronomy();
        var source = new SkyState { latitude = 40 };
        // The Fixed model hands on the synchronized state itself.
        Assert.Same(source, drift.Apply(source, 10000, false, 80, -20, 0.5, 1, false));
        // With it true, each call moves part way toward 80 without reaching it in one step.
        float first = drift.Apply(source, 10000, true, 80, -20, 0.5, 1, false).latitude;
        Assert.InRange(first, 40.1, 79.9);
        float second = drift.Apply(source, 10000, true, 80, -20, 0.5, 1, false).latitude;
        Assert.InRange(second, first + 0.1, 79.9);
        // With no player (NaN) it eases back towards the synchronized latitude.
        Assert.InRange(drift.Apply(source, double.NaN, true, 80, -20, 0.5, 1, false).latitude, 40.1, second - 0.1);
    }

    [Fact]
    public void TranslationEntriesMustKeepTheEnglishPlaceholdersAndTags()
    {
        string folder = Path.Combine(Path.GetTempPath(), "astral-lang-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            // English comes through the supplied stream factory, and the other languages are files
            // in the folder.
            var english = "{\"as_a\": \"{0} of {1}\", \"as_b\": \"<b>{0}</b>\", \"as_c\": \"Sky\", \"as_d\": \"{0}\"}";
            File.WriteAllText(Path.Combine(folder, "French.json"),
                "{\"as_a\": \"{1} de {0}\", \"as_b\": \"{0}\", \"as_c\": \"Ciel\", \"as_d\": \"{0:Q}}\"}");
            File.WriteAllText(Path.Combine(folder, "Russian.json"), "{\"as_c\": \"Небо\", \"As_Bad\": \"x\"}");
            var store = new TranslationStore(folder, language => language == "English" ? new MemoryStream(System.Text.Encoding.UTF8.GetBytes(english)) : null);
            // Reordered placeholders are kept because both {0} and {1} are still present.
            Assert.Equal("{1} de {0}", store.Get("French", "as_a"));
            // An entry that drops the <b> tags falls back to English.
            Assert.Equal("<b>{0}</b>", store.Get("French", "as_b"));
            // The short code fr finds the French file.
            Assert.Equal("Ciel", store.Get("fr", "as_c"));
            // {0:Q}} changes the placeholder text, so the English {0} is used.
            Assert.Equal("{0}", store.Get("French", "as_d"));
            // An unknown key comes back unchanged.
            Assert.Equal("as_missing", store.Get("French", "as_missing"));
            // One malformed key rejects the whole file.
            Assert.Equal("Sky", store.Get("Russian", "as_c"));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void LegacyKeysMapToTheirCurrentSectionsAndAnUnknownLayoutIsRefused()
    {
        // Canonical maps old section/key paths to current ones and leaves current paths as they
        // are.
        Assert.Equal("18 - Server/SkyLatitude", ConfigurationLayout.Canonical("6 - Server/SkyLatitude"));
        Assert.Equal("19 - Compatibility/LegacyMoonScale", ConfigurationLayout.Canonical("10 - Visual detail/MoonScale"));
        Assert.Equal("03 - Stars/Brightness", ConfigurationLayout.Canonical("03 - Stars/Brightness"));
        ConfigDefinition definition = ConfigurationLayout.Definition("2 - Stars", "ConstellationGuide");
        Assert.Equal(("09 - Observation", "ConstellationGuide"), (definition.Section, definition.Key));

        using var host = new TestHost();
        host.Host.Dispose();
        // The file declares layout version 2, which this build refuses.
        const string unsupported = "[19 - Compatibility]\nConfigLayoutVersion = 2\n\n[2 - Stars]\nBrightness = 1.5\n";
        File.WriteAllText(host.ConfigPath, unsupported);
        host.Start();
        host.Run("frames 2\nkey F8\npanel");
        string output = host.Host.Output;
        Assert.Contains("[Error:Astral Skies] AstralSkies configuration could not be loaded. The plugin is disabled;", output);
        Assert.Contains("Unsupported configuration layout 2; existing file retained.", output);
        // The plug-in disables itself, so the panel draws nothing.
        Assert.Contains("panel: nothing drawn", output);
        host.Host.Dispose();
        // The refused file stays exactly as written, and no migration backup is made.
        Assert.Equal(unsupported, File.ReadAllText(host.ConfigPath));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(host.ConfigPath), "*.pre-0.6.0*"));
    }

    [Fact]
    public void RotationReportNamesThePluginsActiveOperation()
    {
        var lines = new List<string>();
        // Diagnostic lines go to the supplied callback, and the using disposes the listener at the
        // end.
        using var diagnostics = new RotationDiagnostics(lines.Add);
        // Operation is static, so the finally clears it and other tests do not see it.
        RotationDiagnostics.Operation = "Apply normalized sky light rotation";
        try { Debug.LogError("Rotation quaternions must be unit length."); }
        finally { RotationDiagnostics.Operation = null; }
        Assert.StartsWith("Rotation diagnostic 1/3. AstralSkies active operation: Apply normalized sky light rotation.", Assert.Single(lines));
    }
}
