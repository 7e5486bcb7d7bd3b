/*
 * Runs the console commands through a TestHost, then checks SkyPreview and GlobalEventState
 * directly. The host tests send newline-separated script lines to Run and assert on the text it
 * returns. Each host test types devcommands first, since commands are refused without it, and
 * tests that draw an eclipse set 12 - Eclipses/Enabled = true. A command is followed by "frames N"
 * so the frames it needs pass before the state is read. "time 0" sets the clock to a moment the
 * commands accept as night, while the host starts at a time they treat as day.
 */
using AstralSkies;
using Xunit;

// The console commands as_event, as_eclipse and as_event_global, typed into the host's game console.
public class ConsoleTests
{
    [Fact]
    public void AsEventSolarShowsAnEclipseUntilOff()
    {
        using var host = TestHost.Configured("12 - Eclipses/Enabled = true");
        host.Run("devcommands");
        // The host starts in daytime, so the solar preview is accepted, and the 30 seconds in the
        // reply echo the argument.
        Assert.Contains("[Console] Preview started: Solar eclipse for 30 seconds.", host.Run("as_event solar 30"));
        // Frames and state go in one Run so their output comes back together, and five frames are
        // enough to reach full coverage at stage 3.
        string frames = host.Run("frames 5\nstate");
        Assert.Contains("Solar eclipse geometry: stage=3; coverage=100.000%", frames);
        Assert.Contains("Visible solar eclipse started.", frames);
        Assert.Contains("GUI labels: Preview: Solar eclipse · 30 s left · as_event off", frames);
        Assert.Contains("[Console] Preview stopped.", host.Run("as_event off"));
        // Two frames after off are enough for the geometry to fall back to stage 0 with zero
        // coverage.
        Assert.Contains("Solar eclipse geometry: stage=0; coverage=0.000%", host.Run("frames 2"));
    }

    [Fact]
    public void AsEclipsePlaysPausesResumesSeeksAndStops()
    {
        using var host = TestHost.Configured("12 - Eclipses/Enabled = true");
        host.Run("devcommands");
        Assert.Contains("[Console] Eclipse preview started for 10 seconds.", host.Run("as_eclipse play 10"));
        // 60 frames that reach 20% of a 10 s preview mean each frame advances about 1/30 s.
        host.Run("frames 60");
        Assert.Contains("[Console] Eclipse preview paused.", host.Run("as_eclipse pause"));
        // The 30 frames run while paused, and progress does not move: status still reads 20%.
        Assert.Contains("[Console] Eclipse preview at 20% (Pause)", host.Run("frames 30\nas_eclipse status"));
        Assert.Contains("[Console] Eclipse preview resumed.", host.Run("as_eclipse resume"));
        // seek takes a fraction from 0 to 1 and keeps the current play state, which is Play after
        // resume.
        Assert.Contains("[Console] Eclipse preview at 50% (Play)", host.Run("as_eclipse seek 0.5"));
        string frames = host.Run("frames 2\nstate");
        Assert.Contains("Solar eclipse geometry: stage=3", frames);
        // Two frames after seeking to 0.5 add about 2/30 s of 10 s, which is 50.67%, shown rounded
        // as 51%.
        Assert.Contains("GUI labels: Eclipse preview at 51% (Play) · as_eclipse off", frames);
        Assert.Contains("[Console] Preview stopped.", host.Run("as_eclipse off"));
        Assert.Contains("Solar eclipse geometry: stage=0", host.Run("frames 2"));
    }

    [Fact]
    public void AsEventGlobalForcesABloodMoonAtNight()
    {
        using var host = TestHost.Configured();
        // time 0 turns the sky to night, and two frames let it take effect before the global
        // command runs.
        host.Run("devcommands\ntime 0\nframes 2");
        Assert.Contains("[Console] Global event started: Blood moon for 60 seconds.", host.Run("as_event_global blood 60"));
        Assert.Contains("Forced global blood moon ON.", host.Run("frames 2"));
        // Two frames are far less than a second, so status still reports the full 60 seconds.
        Assert.Contains("[Console] Global event active: Blood moon, 60 seconds left.", host.Run("as_event_global status"));
        Assert.Contains("[Console] Global event stopped.", host.Run("as_event_global off"));
        Assert.Contains("Global blood moon OFF.", host.Run("frames 2"));
        Assert.Contains("[Console] No global sky event is active.", host.Run("as_event_global status"));
    }

    [Fact]
    public void CommandsAreRefusedWithoutCheatsAtTheWrongTimeAndWithBadArguments()
    {
        using var host = TestHost.Configured("12 - Eclipses/Enabled = true");
        // Equal checks the whole output, so the refusal line is all that is printed, and the
        // frames that follow show nothing started.
        Assert.Equal("[Console] Cheats are not enabled: type devcommands first.\n", host.Run("as_event solar 30"));
        Assert.DoesNotContain("Visible solar eclipse", host.Run("frames 2"));
        host.Run("devcommands");
        // The host still runs in daytime here, so the lunar preview is refused.
        Assert.Contains("[Console] This preview needs night.", host.Run("as_event lunar 30"));
        string help = "[Console] Usage: as_event solar|lunar|blood [seconds 5-600, default 60] | off.";
        // 4 and 601 are one step outside the 5 to 600 second range, and an unknown kind gets the
        // same usage text.
        Assert.Contains(help, host.Run("as_event solar 4"));
        Assert.Contains(help, host.Run("as_event solar 601"));
        Assert.Contains(help, host.Run("as_event purple"));
        // pause, resume and seek without a running eclipse preview, or out of range, answer with the usage.
        Assert.Contains("[Console] Usage: as_eclipse play", host.Run("as_eclipse pause"));
        Assert.Contains("[Console] Usage: as_eclipse play", host.Run("as_eclipse play 4"));
        // Zero seconds is outside the range for the global command as well.
        Assert.Contains("[Console] Usage: as_event_global solar|lunar|blood", host.Run("as_event_global blood 0"));
        host.Run("time 0\nframes 2");
        // After time 0 both day-only commands are refused: the eclipse preview and a global solar
        // eclipse.
        Assert.Contains("[Console] This preview needs daytime.", host.Run("as_eclipse play 30"));
        Assert.Contains("[Console] A solar eclipse needs daytime.", host.Run("as_event_global solar 30"));
        Assert.DoesNotContain("Visible solar eclipse", host.Run("frames 2"));
    }

    [Fact]
    public void PreviewsNeedEclipsesSwitchedOn()
    {
        using var host = TestHost.Configured();
        host.Run("devcommands");
        // With the Eclipses switch left at its default, both eclipse previews are refused with a
        // reason.
        Assert.Contains("[Console] Preview unavailable:", host.Run("as_event solar 30"));
        Assert.Contains("[Console] Preview unavailable:", host.Run("as_eclipse play 60"));
        Assert.Contains("[Console] Usage: as_eclipse play", host.Run("as_eclipse pause"));
    }

    [Fact]
    public void ArgumentsAcceptFiveToSixHundredSecondsAndStatusOnlyForGlobal()
    {
        // Parse maps solar to 1 and blood to 3, and seconds default to 60 when omitted; kind words
        // ignore case.
        Assert.True(SkyPreview.Parse(["as_event", "solar"], out int kind, out int seconds));
        Assert.Equal((1, 60), (kind, seconds));
        Assert.True(SkyPreview.Parse(["as_event", "BLOOD", "600"], out kind, out seconds));
        Assert.Equal((3, 600), (kind, seconds));
        // off yields kind 0 and does not take a seconds argument.
        Assert.True(SkyPreview.Parse(["as_event", "off"], out kind, out _));
        Assert.Equal(0, kind);
        // Refused in turn: a decimal, a negative number, seconds after off, status (global only),
        // a missing kind and a trailing extra word.
        foreach (string[] bad in new[] { new[] { "as_event", "lunar", "5.0" }, ["as_event", "lunar", "-5"], ["as_event", "off", "5"],
            ["as_event", "status"], ["as_event"], ["as_event", "solar", "5", "x"] })
            Assert.False(SkyPreview.Parse(bad, out _, out _));
        // Only the global parser takes status, in any case, and reports it as kind -1.
        Assert.True(GlobalEventState.Parse(["as_event_global", "Status"], out kind, out _));
        Assert.Equal(-1, kind);
    }

    [Fact]
    public void EclipsePreviewHoldsProgressWhilePausedAndSeeksOnlyWithinZeroToOne()
    {
        var preview = new SkyPreview();
        // Pause fails with no preview and also after Start, which starts a plain event preview;
        // only a StartProgress preview pauses.
        Assert.False(preview.Pause(0));
        preview.Start(1, 60, 0, new object());
        Assert.False(preview.Pause(0));
        // Times share the duration's unit: after StartProgress(100, 0), progress at time t is
        // t/100, which gives 0.25 at 25.
        preview.StartProgress(100, 0, new object());
        Assert.Equal(0.25, preview.Progress(25), 6);
        Assert.True(preview.Pause(25));
        // A second pause is refused, and while paused progress stays at 0.25 even when read at 80.
        Assert.False(preview.Pause(26));
        Assert.Equal(0.25, preview.Progress(80), 6);
        Assert.True(preview.Resume(80));
        // Resuming at 80 shifts the timeline by the 55 paused units, so 75 remain, and at 105
        // progress is (105 - 55)/100 = 0.5.
        Assert.Equal(75, preview.Remaining(80));
        Assert.Equal(0.5, preview.Progress(105), 6);
        // Seek takes only fractions from 0 to 1; 0.9 at 105 leaves 10% of 100, so 10 remain.
        Assert.False(preview.Seek(1.5, 105));
        Assert.True(preview.Seek(0.9, 105));
        Assert.Equal(10, preview.Remaining(105));
    }
}
