/*
 * Tests server-to-client sky synchronisation at two levels. End to end, a dedicated server runs in
 * a child process with in-process clients. In isolation, the request wire format, the global-event
 * state machine and the client's state receiver are checked. ServerProcess picks a free port,
 * writes the server config, launches the game assembly and waits for the listening line.
 * StartClient places each client in a subfolder of the server's folder, and Until drives client
 * frames until a condition holds or 20 seconds pass. Sky reads the received SkyState by
 * reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using AstralSkies;
using Xunit;

public class SyncTests
{
    // A dedicated server in a child process (one host per process), fed lines on its standard input.
    sealed class ServerProcess : IDisposable
    {
        readonly Process process;
        /// <summary>
        /// Filled by the output event on a thread-pool thread, so every append and every read holds
        /// a lock on this builder.
        /// </summary>
        readonly StringBuilder output = new StringBuilder();
        /// <summary>
        /// The free loopback port chosen by the probe socket, passed to the server and to every
        /// client.
        /// </summary>
        public readonly int Port;
        /// <summary>
        /// A unique temp folder per server; client folders are created inside it, so deleting it
        /// removes them too.
        /// </summary>
        public readonly string Directory = Path.Combine(Path.GetTempPath(), "astral-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// admins is passed through "--admins", and config becomes the whole config file, which is
        /// empty by default.
        /// </summary>
        public ServerProcess(string admins, string config = "")
        {
            // Binding to port 0 makes the OS pick a free port. The socket closes at the end of the
            // using block, leaving that number for the server.
            using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                Port = ((IPEndPoint)probe.LocalEndPoint).Port;
            }
            System.IO.Directory.CreateDirectory(Path.Combine(Directory, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(Directory, "BepInEx", "config", "com.ellavex.astralskies.cfg"), config);
            // Game.dll is expected in the same folder as the assembly that defines Host.
            string game = Path.Combine(Path.GetDirectoryName(typeof(Host).Assembly.Location), "Game.dll");
            // ArgumentList passes each item as one argument, so a folder path containing spaces
            // needs no quoting.
            process = Process.Start(new ProcessStartInfo("dotnet")
            {
                ArgumentList = { game, "--server", "--port", Port.ToString(), "--admins", admins, "--dir", Directory },
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            });
            // The last event carries null Data, which Append skips, so only a newline is added.
            process.OutputDataReceived += (_, e) => { lock (output) output.Append(e.Data).Append('\n'); };
            // Asynchronous reading starts only here, after the handler is attached, so no line is
            // lost.
            process.BeginOutputReadLine();
            // Polls every 50 ms for up to 20 s for the server's listening line.
            var clock = Stopwatch.StartNew();
            while (!Output.Contains("ZNet: listening") && clock.Elapsed.TotalSeconds < 20) System.Threading.Thread.Sleep(50);
            if (!Output.Contains("ZNet: listening"))
            {
                // Assert.Fail throws out of the constructor, so the caller's using never disposes
                // this object. Disposing here kills the child process and removes its folder
                // first.
                Dispose();
                Assert.Fail("The server did not start: " + Output);
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can search it while output keeps
        /// arriving.
        /// </summary>
        public string Output { get { lock (output) return output.ToString(); } }

        /// <summary>
        /// Each call writes one line to the server's standard input, where it is taken as a console
        /// command.
        /// </summary>
        public void Run(string line) => process.StandardInput.WriteLine(line);

        public void Dispose()
        {
            // Kill(true) also ends the child processes. InvalidOperationException, raised when the
            // process is already gone, is ignored so disposal still goes on.
            try { if (!process.HasExited) { process.Kill(true); process.WaitForExit(); } } catch (InvalidOperationException) { }
            process.Dispose();
            // The delete can fail while files are still held open; the leftover folder is then
            // ignored.
            try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { }
        }
    }

    static Host StartClient(ServerProcess server, string name)
    {
        // In the server's folder, which goes with it.
        string dir = Path.Combine(server.Directory, name);
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        // Each client runs at Performance quality, which is why the ready line expects a 512 px
        // Moon.
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "com.ellavex.astralskies.cfg"), "[11 - Experience]\nQuality = Performance\n");
        return Host.Start(["--client", "--port", server.Port.ToString(), "--name", name, "--dir", dir]);
    }

    // Runs the client's frames (real time) until the condition holds, at most 20 s.
    static void Until(Host client, Func<bool> done)
    {
        // Checks the condition before each batch of 5 real-time frames, so a condition already
        // true costs no frames.
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < 20) client.Frames(5);
    }

    /// <summary>
    /// Reads the Plugin's private instance field "sync" by name, so renaming that field breaks
    /// these tests at run time. Current() can be null before any state arrives, which is why a
    /// caller uses "?.".
    /// </summary>
    static SkyState Sky(Host client) =>
        ((SkySync)typeof(Plugin).GetField("sync", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(client.Plugin)).Current();

    [Fact]
    public void ServerSkyStateAndRaidReachAClient()
    {
        // The server config fixes the seed and latitude that the client must then report.
        using var server = new ServerProcess("admin", "[18 - Server]\nSkySeed = 4242\nSkyLatitude = 42.5\n");
        Host client = StartClient(server, "player");
        try
        {
            Until(client, () => client.Output.Contains("Astronomical sky ready") && client.Output.Contains("Server sync=True."));
            Assert.Contains("Astronomical sky ready: direct sphere / Performance / Moon 512 px. Server sync=True.", client.Output);
            SkyState sky = Sky(client);
            // Compared as one tuple: seed, latitude, day length, and no night or blood at the
            // start.
            Assert.Equal((4242, 42.5f, 1200.0, false, false), (sky.seed, sky.latitude, sky.dayLength, sky.night, sky.blood));

            // time 0 is midnight, so the raid that follows falls at night.
            server.Run("time 0");
            server.Run("raid army_eikthyr");
            Until(client, () => client.Output.Contains("Global nocturnal raid"));
            Assert.Contains("Global nocturnal raid: blood moon ON (army_eikthyr).", client.Output);
            sky = Sky(client);
            // After the raid the client state must show night, blood and the raid's event name.
            Assert.Equal((true, true, "army_eikthyr"), (sky.night, sky.blood, sky.eventName));
            Assert.DoesNotContain("[Exception", client.Output + server.Output);
        }
        finally { client.Dispose(); }
    }

    [Fact]
    public void OnlyAnAdminClientStartsAndStopsAGlobalBloodMoon()
    {
        using var server = new ServerProcess("admin");
        // Sets midnight on the server before any client joins, since a blood moon needs night.
        server.Run("time 0");
        // Guest goes first, then admin, against the same server; each client is disposed before
        // the next starts.
        foreach (string name in new[] { "guest", "admin" })
        {
            Host client = StartClient(server, name);
            try
            {
                // Global requests need the server's direct state.
                Until(client, () => Sky(client)?.globalApi == 1);
                // The two lines run in order: devcommands first, then a blood-moon request for 60
                // seconds.
                client.Run("devcommands\nas_event_global blood 60");
                if (name == "guest")
                {
                    Until(client, () => client.Output.Contains("Denied"));
                    Assert.Contains("[Console] Denied: a server admin with a player in the world is required.", client.Output);
                    // continue skips the admin steps, and the finally block still disposes the
                    // guest.
                    continue;
                }
                Until(client, () => client.Output.Contains("Forced global blood moon ON."));
                Assert.Contains("[Console] Global event started: Blood moon for 60 seconds.", client.Output);
                Assert.Contains("Forced global blood moon ON.", client.Output);
                // Frames between commands let the request reach the server and the reply come back
                // before the next command.
                client.Frames(35);
                client.Run("as_event_global status");
                Until(client, () => client.Output.Contains("Global event active"));
                Assert.Contains("[Console] Global event active: Blood moon, ", client.Output);
                client.Frames(35);
                client.Run("as_event_global off");
                Until(client, () => client.Output.Contains("Global blood moon OFF."));
                Assert.Contains("[Console] Global event stopped.", client.Output);
            }
            finally { client.Dispose(); }
        }
        string log = server.Output;
        // Kinds match GlobalEventState.Parse: 3 is blood, -1 is status and 0 is stop.
        Assert.Contains("Admin global sky command: connection=admin; kind=3; seconds=60; result=started", log);
        Assert.Contains("Admin global sky command: connection=admin; kind=-1; seconds=0; result=status", log);
        Assert.Contains("Admin global sky command: connection=admin; kind=0; seconds=0; result=stopped", log);
        // The guest's request must not appear among the admin command log lines.
        Assert.DoesNotContain("connection=guest", log);
    }

    [Fact]
    public void GlobalRequestWireReadsOnlyWellFormedRequests()
    {
        // Write and Read round-trip an "id|kind|seconds" line.
        Assert.True(GlobalRequestWire.Read(GlobalRequestWire.Write(7, 3, 60), out long id, out int kind, out int seconds));
        Assert.Equal((7L, 3, 60), (id, kind, seconds));
        // A status request has kind -1 and 0 seconds.
        Assert.True(GlobalRequestWire.Read("8|-1|0", out _, out kind, out _));
        Assert.Equal(-1, kind);
        // Kinds 1 and 2 are accepted at both 5 and 600 seconds.
        Assert.True(GlobalRequestWire.Read("9|1|5", out _, out _, out _));
        Assert.True(GlobalRequestWire.Read("9|2|600", out _, out _, out _));
        // Rejected inputs: null or empty text, a wrong field count, an id that is zero, negative,
        // signed or padded with 59 zeros, kind 4 or -2, seconds below 5 or above 600, nonzero
        // seconds with kind 0 or -1, a space and "-0".
        foreach (string bad in new[] { null, "", "1|3", "1|3|60|0", "0|3|60", "-1|3|60", "+1|3|60", "1|4|60", "1|-2|0",
            "1|3|4", "1|3|601", "1|0|5", "1|-1|5", "1|3| 60", "1|3|-0", new string('0', 59) + "1|3|60" })
            Assert.False(GlobalRequestWire.Read(bad, out _, out _, out _), bad);
    }

    [Fact]
    public void GlobalEventStartChecksKindTimeAndSky()
    {
        // "status" parses to kind -1 with 0 seconds, and any extra argument after it is refused.
        Assert.True(GlobalEventState.Parse(["as_event_global", "status"], out int kind, out int seconds));
        Assert.Equal((-1, 0), (kind, seconds));
        Assert.True(GlobalEventState.Parse(["as_event_global", "blood", "30"], out kind, out seconds));
        Assert.Equal((3, 30), (kind, seconds));
        Assert.False(GlobalEventState.Parse(["as_event_global", "status", "5"], out _, out _));

        // The arguments of Start are kind, seconds, start time, night, raid, day fraction and
        // latitude, as the following tests show.
        var ev = new GlobalEventState();
        // Midnight (fraction 0) has a full Moon high at latitude 60; noon (0.5) the Sun.
        Assert.Equal("invalid", ev.Start(4, 60, 0, true, false, 0, 60));
        Assert.Equal("invalid", ev.Start(3, 4, 0, true, false, 0, 60));
        Assert.Equal("invalid", ev.Start(3, 60, double.NaN, true, false, 0, 60));
        // Kind 2 is refused while a raid is on.
        Assert.Equal("raid", ev.Start(2, 60, 0, true, true, 0, 60));
        // Kind 1 is refused at night, and kind 3 by day at noon.
        Assert.Equal("day", ev.Start(1, 60, 0, true, false, 0, 60));
        Assert.Equal("night", ev.Start(3, 60, 0, false, false, 0.5, 60));
        // A NaN day fraction, or kind 1 at fraction 0.26 at latitude 60, gives "horizon".
        Assert.Equal("horizon", ev.Start(3, 60, 0, true, false, double.NaN, 60));
        Assert.Equal("horizon", ev.Start(1, 60, 0, false, false, 0.26, 60));
        // Refusals change nothing: kind stays 0 and revision stays 0.
        Assert.Equal((0, 0L), (ev.Kind, ev.Revision));
        // Each start raises the revision; the second start replaces the first even though a raid
        // is on.
        Assert.Equal("started", ev.Start(1, 60, 0, false, false, 0.5, 60));
        Assert.Equal("started", ev.Start(3, 60, 0, true, true, 0, 60));
        Assert.Equal((3, 2L), (ev.Kind, ev.Revision));
        // Kind 0 stops the event and still raises the revision, to 3.
        Assert.Equal("stopped", ev.Start(0, 0, 0, true, false, 0, 60));
        Assert.Equal((0, 3L), (ev.Kind, ev.Revision));
    }

    [Fact]
    public void GlobalEventEndsOnExpiryNightFlipOrRaidOnHostAndClient()
    {
        var ev = new GlobalEventState();
        // Starts a 60-second blood moon at time 100.
        ev.Start(3, 60, 100, true, false, 0, 60);
        var sky = new SkyState { night = true };
        // Thirty seconds in, Apply writes the remaining 30 s, the forced kind, revision 1 and
        // blood onto the sky, while raidBlood stays false.
        ev.Apply(sky, 130);
        Assert.Equal((1, 3, 30f, 1L, true, false), (sky.globalApi, sky.forcedKind, sky.forcedSeconds, sky.forcedRevision, sky.blood, sky.raidBlood));
        sky = new SkyState { night = true };
        // At 160 the 60 s are spent, so the forced kind and blood are cleared and the revision
        // rises to 2.
        ev.Apply(sky, 160);
        Assert.Equal((0, 0f, false, 2L), (sky.forcedKind, sky.forcedSeconds, sky.blood, sky.forcedRevision));

        // A lunar eclipse ends on a raid, a blood moon at daybreak, any event on a clock step back of more than 600 s.
        ev.Start(2, 60, 100, true, false, 0, 60);
        ev.Apply(new SkyState { night = true, blood = true }, 110);
        Assert.Equal(0, ev.Kind);
        ev.Start(3, 60, 100, true, false, 0, 60);
        ev.Apply(new SkyState { night = false }, 110);
        Assert.Equal(0, ev.Kind);
        ev.Start(3, 60, 1000, true, false, 0, 60);
        ev.Apply(new SkyState { night = true }, 400);
        Assert.Equal(0, ev.Kind);

        // A client counts the received seconds down and ends the event by the same rules.
        var client = new SkyState { globalApi = 1, forcedKind = 3, forcedSeconds = 10, night = true, blood = true };
        // Reconcile subtracts the elapsed seconds: 10 − 4 = 6 left, so blood stays on.
        GlobalEventState.Reconcile(client, 4);
        Assert.Equal((3, 6f, true), (client.forcedKind, client.forcedSeconds, client.blood));
        // A further 7 s is more than the 6 left, so the event and blood end.
        GlobalEventState.Reconcile(client, 7);
        Assert.Equal((0, 0f, false), (client.forcedKind, client.forcedSeconds, client.blood));
        client = new SkyState { globalApi = 1, forcedKind = 3, forcedSeconds = 10, night = false, blood = true };
        // Daylight ends the forced blood moon at once, even with no time elapsed.
        GlobalEventState.Reconcile(client, 0);
        Assert.Equal((0, false), (client.forcedKind, client.blood));
    }

    [Fact]
    public void ClientTakesOnlyNewerValidStatesFromTheServer()
    {
        var receiver = new StateReceiver();
        // Per the assertions, a true second argument or a third argument of 5 against 1 is
        // refused.
        Assert.False(receiver.Accept(new SkyState { sequence = 1 }, true, 1, 1, 0));
        Assert.False(receiver.Accept(new SkyState { sequence = 1 }, false, 5, 1, 0));
        // Blood without night is refused, and so is a forced blood moon in this sequence-1 state.
        Assert.False(receiver.Accept(new SkyState { sequence = 1, blood = true }, false, 1, 1, 0));
        Assert.False(receiver.Accept(new SkyState { sequence = 1, forcedKind = 3, forcedSeconds = 10, night = true, blood = true }, false, 1, 1, 0));
        // Accepted at time 10; that receipt time is what Fresh measures from.
        Assert.True(receiver.Accept(new SkyState { sequence = 2, seed = 4242 }, false, 1, 1, 10));
        // The same or a lower sequence is refused, and the stored state keeps seed 4242.
        Assert.False(receiver.Accept(new SkyState { sequence = 2 }, false, 1, 1, 11));
        Assert.False(receiver.Accept(new SkyState { sequence = 1 }, false, 1, 1, 11));
        Assert.Equal(4242, receiver.State.seed);
        // Fresh holds from the receipt at 10 up to, but not including, 35, and is false before the
        // receipt.
        Assert.True(receiver.Fresh(34.9));
        Assert.False(receiver.Fresh(35));
        Assert.False(receiver.Fresh(9));
    }
}
