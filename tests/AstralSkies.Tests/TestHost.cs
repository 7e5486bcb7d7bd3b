using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// The engine stand-in is static: one host at a time in this process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A listen host in a fresh work folder, without a network port.
sealed class TestHost : IDisposable
{
    public readonly string Directory = Path.Combine(Path.GetTempPath(), "astral-" + Guid.NewGuid().ToString("N"));
    public Host Host { get; private set; }

    public TestHost(params string[] args) { Start(args); }

    public void Start(params string[] args)
    {
        System.IO.Directory.CreateDirectory(Directory);
        Host = global::Host.Start([.. args, "--port", "0", "--dir", Directory]);
    }

    public string Run(string lines) => Host.Run(lines);

    public string ConfigPath => Path.Combine(Directory, "BepInEx", "config", "com.ellavex.astralskies.cfg");

    // A listen host at the fast quality whose config, written by a first start, has the given "[Section/]Key = value" lines set.
    public static TestHost Configured(params string[] settings) => Configured(true, settings);

    // The same; waitForSky false returns it at once instead of once the sky is ready.
    public static TestHost Configured(bool waitForSky, params string[] settings)
    {
        var host = new TestHost();
        host.Host.Dispose();
        string text = File.ReadAllText(host.ConfigPath);
        foreach (string setting in settings.Append("Quality = Performance"))
        {
            int slash = setting.IndexOf('/');
            string line = setting[(slash + 1)..];
            Match old = new Regex("^" + line[..line.IndexOf(" = ")] + " = .*$", RegexOptions.Multiline)
                .Match(text, slash < 0 ? 0 : text.IndexOf("[" + setting[..slash] + "]"));
            Assert.True(old.Success, setting);
            text = text[..old.Index] + line + text[(old.Index + old.Length)..];
        }
        File.WriteAllText(host.ConfigPath, text);
        host.Start();
        if (waitForSky) StartTests.RunUntil(host, "Astronomical sky ready");
        return host;
    }

    // The value of Section/Key in the saved .cfg.
    public string Cfg(string section, string key)
    {
        string current = null;
        foreach (string line in File.ReadAllLines(ConfigPath))
        {
            if (line.StartsWith("[")) current = line.Trim('[', ']');
            else if (current == section && line.StartsWith(key + " = ")) return line.Substring(key.Length + 3);
        }
        return null;
    }

    public void Dispose()
    {
        Host?.Dispose();
        Host = null;
        try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { }
    }
}
