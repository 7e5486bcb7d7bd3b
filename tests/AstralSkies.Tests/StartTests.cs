/*
 * Runs the whole plugin in a TestHost and reads the host's console output. A listen host must log
 * loading and reach sky-ready without errors, and a config edited between two starts in the same
 * folder must take effect. A dedicated server must never initialise the sky. ResourceTests reads
 * the embedded star catalogue and English translation table and checks them against GuideCatalog
 * and TranslationStore.
 */
using System;
using System.IO;
using System.Linq;
using AstralSkies;
using Xunit;

public class StartTests
{
    /// <summary>
    /// Advances the host 30 frames at a time until the output contains the text or about limit
    /// frames have run. It returns the whole output either way, so the caller's Contains assertion
    /// is what reports a timeout.
    /// </summary>
    internal static string RunUntil(TestHost host, string text, int limit = 600)
    {
        // i counts frames, so the default limit of 600 allows at most 20 batches of 30.
        for (int i = 0; i < limit && !host.Host.Output.Contains(text); i += 30) host.Run("frames 30");
        return host.Host.Output;
    }

    [Fact]
    public void ListenHostLoadsThePluginAndTheSkyBecomesReady()
    {
        using var host = new TestHost();
        string output = RunUntil(host, "Astronomical sky ready");
        Assert.Contains("Astral Skies 0.6.2 loaded. Client:", output);
        Assert.Contains("Direct spherical sky initialized: Balanced", output);
        Assert.Contains("Astronomical sky ready: direct sphere / Balanced / Moon 1024 px. Server sync=True.", output);
        Assert.DoesNotContain("[Error", output);
        Assert.DoesNotContain("[Exception", output);
        Assert.DoesNotContain("continue with native Moon", output);
    }

    [Fact]
    public void ConfigFileIsWrittenAndAChangedValueIsReadAtTheNextStart()
    {
        using var host = new TestHost();
        host.Run("frames 5");
        // The host is shut down before its config file is read and edited, then Start relaunches
        // it in the same folder.
        host.Host.Dispose();
        string text = File.ReadAllText(host.ConfigPath);
        Assert.Contains("Quality = Balanced", text);
        File.WriteAllText(host.ConfigPath, text.Replace("Quality = Balanced", "Quality = High"));
        // Start reuses the same Directory, so the new host reads the edited file and must log the
        // High quality.
        host.Start();
        Assert.Contains("Direct spherical sky initialized: High", RunUntil(host, "Astronomical sky ready"));
    }

    [Fact]
    public void DedicatedServerRunsHeadless()
    {
        // The "--server" flag selects the headless mode, whose log line is checked below.
        using var host = new TestHost("--server");
        host.Run("frames 30");
        string output = host.Host.Output;
        Assert.Contains("Astral Skies 0.6.2 loaded. Headless server: synchronization and optional native storm wind.", output);
        // A headless server must not build the spherical sky at all.
        Assert.DoesNotContain("Direct spherical sky", output);
        Assert.DoesNotContain("[Error", output);
    }
}

public class ResourceTests
{
    [Fact]
    public void CatalogueHoldsEveryGuideStar()
    {
        // The catalogue is a resource embedded in the plugin assembly, so it is read through
        // Plugin's assembly.
        using var reader = new StreamReader(typeof(Plugin).Assembly.GetManifestResourceStream("AstralSkies.stars.csv"));
        // Lines are split on '\n', and empty lines and lines starting with '#' are skipped. Every
        // field is parsed with the invariant culture so the decimal point is '.' on any machine.
        var rows = reader.ReadToEnd().Split('\n').Where(l => l.Length > 0 && l[0] != '#')
            .Select(l => l.Split(',').Select(f => double.Parse(f, System.Globalization.CultureInfo.InvariantCulture)).ToArray()).ToList();
        Assert.True(rows.Count > 9000);
        // Every data row must have exactly five numeric fields.
        Assert.All(rows, r => Assert.Equal(5, r.Length));
        // The first column, taken as an int, is the key the guide tables use. Every named star and
        // every constellation member must be present in it.
        var hr = rows.Select(r => (int)r[0]).ToHashSet();
        Assert.All(GuideCatalog.StarNames.Keys, h => Assert.Contains(h, hr));
        Assert.All(GuideCatalog.Members.SelectMany(m => m), h => Assert.Contains(h, hr));
    }

    [Fact]
    public void EnglishTablePassesTheStoreChecks()
    {
        // The store's reader rejects the whole table for one key that is not as_[a-z0-9_]+.
        var store = new TranslationStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")),
            language => typeof(Plugin).Assembly.GetManifestResourceStream("AstralSkies.Translations." + language + ".json"));
        // The store reads the tables through the given stream factory and keeps its files in a
        // fresh temp folder.
        Assert.Equal("Export sky", store.Get("English", "as_ui_export_sky"));
        // French must return the same text as English for this key.
        Assert.Equal(store.Get("English", "as_ui_export_sky"), store.Get("French", "as_ui_export_sky"));
        Assert.Equal("Aldebaran (α Tauri)", store.Get("English", "as_star_hr_1457"));
        // Format must fill every placeholder, so no '{' may remain in the result.
        Assert.DoesNotContain("{", store.Format("English", "as_preview_started", "Solar eclipse", 30));
        Assert.Contains("0.6.2", store.Format("English", "as_ui_import_preview", "Night", "0.6.2"));
    }
}
