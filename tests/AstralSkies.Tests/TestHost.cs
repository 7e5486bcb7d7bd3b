using System;
using System.IO;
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

    public void Dispose()
    {
        Host?.Dispose();
        Host = null;
        try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { }
    }
}
