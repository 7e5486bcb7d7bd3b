/*
 * Tests the visual preset exchange in two ways. One is through the F8 panel of a TestHost,
 * clicking controls by label and reading the panel dump; the other is a VisualExchange built over
 * a throwaway Settings inside Sandbox. Exports are written as JSON to the AstralSkiesPresets
 * folder beside the config. Preview reads a chosen file into Pending and reports per-module change
 * counts. Only Confirm in the panel, or Apply, writes the settings, and it leaves a
 * .before-visual-import-*.bak copy of the config. Module reset follows the same arm, confirm and
 * backup order, and a failed import throws with a translation key as its message.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using AstralSkies;
using BepInEx.Configuration;
using Xunit;

// The F8 panel's visual exchange, module reset and diagnostics, and the import rules they rest on.
public class ExchangeTests
{
    // A host with the F8 panel open on the Sky tab and the exchange unfolded.
    static TestHost OpenExchange()
    {
        // Two frames start the host before F8 opens the panel, and the clicks then reach the Sky
        // tab and unfold the exchange section.
        var host = new TestHost();
        host.Run("frames 2\nkey F8\nclick Sky\nclick Import / export sky");
        return host;
    }

    static string Config(TestHost host) => Path.GetDirectoryName(host.ConfigPath);
    static string Presets(TestHost host) => Path.Combine(Config(host), "AstralSkiesPresets");
    /// <summary>
    /// Backups sit in the config folder, named &lt;config&gt;.before-&lt;kind&gt;-*.bak, where kind
    /// names the action that made them.
    /// </summary>
    static string[] Backups(TestHost host, string kind) => Directory.GetFiles(Config(host), "*.before-" + kind + "-*.bak");

    // Exports the sky, then picks the exported file in the list.
    static string ExportAndPick(TestHost host)
    {
        host.Run("click Export sky");
        // Single also asserts that the preset folder holds exactly one file after the export.
        string file = Path.GetFileName(Directory.GetFiles(Presets(host)).Single());
        host.Run("click \"" + file + "\"");
        return file;
    }

    [Fact]
    public void ExportSkyWritesTheNamedPresetBesideTheConfig()
    {
        using var host = OpenExchange();
        // A click with trailing text types into the named field; the slash becomes an underscore
        // in the file name, while the JSON keeps it escaped as \/.
        host.Run("click \"Export name\" Night / North\nclick Export sky");
        string path = Directory.GetFiles(Presets(host)).Single();
        // The cleaned name is followed by an 8-digit, 6-digit and 3-digit time stamp.
        Assert.Matches(@"^Night _ North-\d{8}-\d{6}-\d{3}\.json$", Path.GetFileName(path));
        string panel = host.Run("panel");
        Assert.Contains("Label: " + path + "\n", panel);
        Assert.Contains("Button: " + Path.GetFileName(path) + "\n", panel);
        string json = File.ReadAllText(path);
        // The keys come out as name, schema, snapshot and then version, which ends the object.
        Assert.StartsWith("{\"name\":\"Night \\/ North\",\"schema\":\"AstralSkies.Visual\\/1\",\"snapshot\":\"AS4;", json);
        Assert.EndsWith("\"version\":\"0.6.2\"}", json);
    }

    [Fact]
    public void RefreshFilesListsAFileAddedToThePresetFolder()
    {
        using var host = OpenExchange();
        string file = ExportAndPick(host);
        File.Copy(Path.Combine(Presets(host), file), Path.Combine(Presets(host), "Shared.json"));
        // The list is not rescanned on its own; only Refresh files picks up the copied file.
        Assert.DoesNotContain("Button: Shared.json", host.Run("panel"));
        host.Run("click Refresh files");
        Assert.Contains("Button: Shared.json\n", host.Run("panel"));
    }

    [Fact]
    public void PreviewShowsTheChangesAndConfirmAppliesThemWithABackup()
    {
        using var host = OpenExchange();
        ExportAndPick(host);
        // Both modules are switched off after the export, so the preview counts one change each,
        // and previewing alone leaves Stars off.
        host.Run("click ● Stars On\nclick ● Meteors On\nclick Preview import");
        Assert.Equal("false", host.Cfg("03 - Stars", "Enabled"));
        string panel = host.Run("panel");
        // The preset name Custom and version 0.6.2 are read from the exported file.
        Assert.Contains("Label: Preset \"Custom\", version 0.6.2. Confirm to apply it.\n", panel);
        Assert.Contains("Label: Stars: 1 change(s)\nLabel: Meteors: 1 change(s)\n", panel);
        host.Run("click Confirm import");
        panel = host.Run("panel");
        Assert.Contains("Label: Changes applied.\n", panel);
        // Once the import is applied, Confirm stays disabled until another preview.
        Assert.Contains("Button: Confirm import (disabled)", panel);
        Assert.Equal("true", host.Cfg("03 - Stars", "Enabled"));
        Assert.Equal("true", host.Cfg("08 - Meteors", "Enabled"));
        // A confirmed import leaves exactly one visual-import backup.
        Assert.Single(Backups(host, "visual-import"));
    }

    [Fact]
    public void CancelImportClearsThePreview()
    {
        using var host = OpenExchange();
        ExportAndPick(host);
        host.Run("click ● Stars On\nclick Preview import");
        Assert.Contains("Button: Confirm import\n", host.Run("panel"));
        // Cancel drops the pending preview, so nothing is summarised, applied or backed up.
        host.Run("click Cancel");
        string panel = host.Run("panel");
        Assert.Contains("Button: Confirm import (disabled)", panel);
        Assert.DoesNotContain("Label: Preset", panel);
        Assert.DoesNotContain("change(s)", panel);
        Assert.Equal("false", host.Cfg("03 - Stars", "Enabled"));
        Assert.Empty(Backups(host, "visual-import"));
    }

    [Fact]
    public void ModuleResetAsksToConfirmThenResetsThatModuleWithABackup()
    {
        using var host = OpenExchange();
        // Stars and Meteors are switched off, then Meteors is chosen as the module to reset.
        host.Run("click ● Stars On\nclick ● Meteors On\nclick Meteors");
        Assert.Contains("Button: Reset Meteors\nButton: Confirm reset (disabled)", host.Run("panel"));
        // Reset only arms the confirm button: Meteors stays false and there is no backup until
        // Confirm reset.
        host.Run("click Reset Meteors");
        Assert.Contains("Button: Confirm reset\n", host.Run("panel"));
        Assert.Equal("false", host.Cfg("08 - Meteors", "Enabled"));
        Assert.Empty(Backups(host, "module-reset"));
        host.Run("click Confirm reset");
        string panel = host.Run("panel");
        Assert.Contains("Label: Changes applied.\n", panel);
        Assert.Contains("Button: Confirm reset (disabled)", panel);
        // The reset brings Meteors back to true but leaves Stars off, so only the chosen module
        // changes.
        Assert.Equal("true", host.Cfg("08 - Meteors", "Enabled"));
        Assert.Equal("false", host.Cfg("03 - Stars", "Enabled"));
        Assert.Single(Backups(host, "module-reset"));
    }

    [Fact]
    public void DiagnosticsCaptureStopsAndExportsAReport()
    {
        using var host = new TestHost();
        // Starting a capture from the graphics quality page disables Start and Export while it
        // runs.
        host.Run("frames 2\nkey F8\nclick Details\nclick Graphics quality ›\nclick Start capture");
        string panel = host.Run("panel");
        Assert.Contains("Button: Start capture (disabled)\nButton: Stop capture\nButton: Export report (disabled)\n", panel);
        // The time left is read right after starting; 95 frames later the capture is stopped by
        // hand, which the report records as its outcome.
        Assert.Contains("Label: Capturing… 33 s left\n", panel);
        host.Run("frames 95\nclick Stop capture\nclick Export report");
        string folder = Path.Combine(Config(host), "AstralSkiesDiagnostics");
        string path = Directory.GetFiles(folder).Single();
        Assert.Matches(@"^AstralSkies-0\.6\.2-\d{8}-\d{6}-\d{3}\.json$", Path.GetFileName(path));
        panel = host.Run("panel");
        // The summary needs at least one frame, with the CPU mean and the 95th-percentile frame
        // time to two decimals.
        Assert.Matches(@"Label: [1-9]\d* frames · CPU mean \d+\.\d\d ms · frame P95 \d+\.\d\d ms\n", panel);
        Assert.Contains("Label: " + path + "\n", panel);
        string json = File.ReadAllText(path);
        Assert.Contains("\"outcome\":\"Manually stopped; completed frames only\"", json);
        Assert.Contains("\"version\":\"0.6.2\"", json);
    }

    // Import rules, on a Settings of its own over a fresh .cfg.
    sealed class Sandbox : IDisposable
    {
        /// <summary>
        /// Each Sandbox gets its own GUID-named temp folder, and Dispose deletes it, ignoring an
        /// IOException.
        /// </summary>
        public readonly string Directory = Path.Combine(Path.GetTempPath(), "astral-" + Guid.NewGuid().ToString("N"));
        public readonly Settings Settings;
        public readonly VisualExchange Exchange;

        public Sandbox()
        {
            System.IO.Directory.CreateDirectory(Directory);
            // The true argument makes BepInEx write the .cfg at once, inside the sandbox folder.
            Settings = new Settings(new ConfigFile(Path.Combine(Directory, "sky.cfg"), true));
            Exchange = new VisualExchange(Settings);
            // The preset folder is created here because the tests write files into it without
            // exporting first.
            System.IO.Directory.CreateDirectory(Exchange.Folder);
        }

        public string Write(string file, string version = "0.6.2", string schema = "AstralSkies.Visual/1", string name = "Test", string snapshot = null)
        {
            // Without a snapshot argument, the file carries the current settings.
            snapshot ??= Settings.CreateVisualSnapshot();
            // The JSON is concatenated without escaping, so callers can place a literal \n or a
            // spliced token in it.
            File.WriteAllText(Path.Combine(Exchange.Folder, file),
                "{\"name\":\"" + name + "\",\"schema\":\"" + schema + "\",\"snapshot\":\"" + snapshot + "\",\"version\":\"" + version + "\"}");
            return file;
        }

        /// <summary>
        /// Any exception type passes, and only its message, a translation key, is compared.
        /// </summary>
        public string Error(string file) => Assert.ThrowsAny<Exception>(() => Exchange.Preview(file)).Message;

        public void Dispose() { try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { } }
    }

    /// <summary>
    /// A token is ';' + Base64(key) + ':' + Base64(value), and the tests splice tokens of this form
    /// into CreateVisualSnapshot's output.
    /// </summary>
    static string Token(string key, string value) =>
        ";" + Convert.ToBase64String(Encoding.UTF8.GetBytes(key)) + ":" + Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

    [Fact]
    public void PreviewRejectsBadNamesOversizedFilesOtherSchemasAndForeignKeys()
    {
        using var box = new Sandbox();
        box.Write("good.json");
        // Refused before reading: an empty name, a non-.json name, any path part, and a
        // 124-character stem, which makes 129 characters with .json.
        foreach (string name in new[] { "", "notes.txt", "../good.json", "sub/good.json", new string('a', 124) + ".json" })
            Assert.Equal("as_ui_import_filename_invalid", box.Error(name));
        // A file one byte over 512 KiB is refused as oversized.
        File.WriteAllText(Path.Combine(box.Exchange.Folder, "big.json"), new string(' ', 512 * 1024 + 1));
        Assert.Equal("as_ui_import_oversized", box.Error("big.json"));
        box.Write("schema.json", schema: "AstralSkies.Visual/2");
        // The JSON escape \n decodes to a newline inside the name, which is refused.
        box.Write("label.json", name: "two\\nlines");
        box.Write("foreign.json", snapshot: box.Settings.CreateVisualSnapshot() + Token("03 - Stars/Bogus", "1"));
        // Replacing the HaloSize token's value 1 with 9 puts the setting out of range.
        box.Write("range.json", snapshot: box.Settings.CreateVisualSnapshot().Replace(Token("03 - Stars/HaloSize", "1"), Token("03 - Stars/HaloSize", "9")));
        foreach (string file in new[] { "schema.json", "label.json", "foreign.json", "range.json" })
        {
            Assert.Equal("as_ui_import_invalid", box.Error(file));
            // A failed preview leaves nothing pending.
            Assert.Null(box.Exchange.Pending);
        }
        Assert.Equal("Test", box.Exchange.Preview("good.json").name);
    }

    [Fact]
    public void PreviewAcceptsVersionsFrom058To062()
    {
        using var box = new Sandbox();
        foreach (string version in new[] { "0.5.8", "0.6.0", "0.6.2" })
            Assert.Equal(version, box.Exchange.Preview(box.Write(version + ".json", version)).version);
        foreach (string version in new[] { "0.5.7", "0.6.2.0", "0.6.3", "1.0", "latest" })
            Assert.Equal("as_ui_import_invalid", box.Error(box.Write(version + ".json", version)));
    }

    [Fact]
    public void ASettingChangedAfterThePreviewMakesItStale()
    {
        using var box = new Sandbox();
        // The file holds 2, the setting is 1.5 at preview time (one Stars change) and 1 by the
        // time Apply runs.
        box.Settings.StarHalo.Value = 2f;
        box.Write("sky.json");
        box.Settings.StarHalo.Value = 1.5f;
        box.Exchange.Preview("sky.json");
        Assert.Equal(1, box.Settings.DescribeVisualImport(box.Exchange.Pending.snapshot)["03 - Stars"]);
        box.Settings.StarHalo.Value = 1f;
        // Apply compares against the values seen at preview, so the change to 1 makes it stale;
        // Pending is cleared and the setting is not written.
        Assert.Equal("as_ui_import_preview_stale", Assert.Throws<InvalidDataException>(() => box.Exchange.Apply()).Message);
        Assert.Null(box.Exchange.Pending);
        Assert.Equal(1f, box.Settings.StarHalo.Value);
        box.Exchange.Preview("sky.json");
        // A fresh preview of the same file applies, writing 2 and leaving one backup.
        Assert.True(box.Exchange.Apply());
        Assert.Equal(2f, box.Settings.StarHalo.Value);
        Assert.Single(System.IO.Directory.GetFiles(box.Directory, "sky.cfg.before-visual-import-*.bak"));
    }

    [Fact]
    public void ExportNamesAreCleanedAndNeverOverwrite()
    {
        using var box = new Sandbox();
        var at = new DateTime(2025, 3, 4, 5, 6, 7, 89);
        // A blank name falls back to Personal sky, and the fixed moment gives the stamp
        // 20250304-050607-089.
        Assert.Equal("Personal sky-20250304-050607-089.json", Path.GetFileName(box.Exchange.Export("  ", at)));
        // Characters not allowed in file names become underscores, and the trailing space and dot
        // are trimmed.
        Assert.Equal("a_b_c-20250304-050607-089.json", Path.GetFileName(box.Exchange.Export(" a<b>c. ", at)));
        // The same name at the same moment gets -02 instead of overwriting the earlier file.
        Assert.Equal("a_b_c-20250304-050607-089-02.json", Path.GetFileName(box.Exchange.Export("a<b>c", at)));
        // The name stored in the file is cut to 64 characters.
        Assert.Equal(new string('x', 64), box.Exchange.Preview(Path.GetFileName(box.Exchange.Export(new string('x', 70), at))).name);
        // A tab in the name is refused with the rename error key.
        Assert.Equal("as_ui_rename_error", Assert.Throws<InvalidDataException>(() => box.Exchange.Export("a\tb", at)).Message);
    }
}
