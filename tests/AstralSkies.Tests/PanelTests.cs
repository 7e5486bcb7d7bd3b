/*
 * Tests the F8 panel through TestHost scripts and tests its rule types on their own. The scripts
 * press keys, click controls by their drawn text, and read back a text dump of the panel and the
 * written config. The rule types are MenuInputState, the Settings favourite slots and
 * AuroraColorPicker. A "click <label> <text>" line types text into that field or sets that slider
 * to the value, and Cfg reads one config entry back. Open starts a configured host without waiting
 * for the sky and opens the panel after two frames.
 */
using System;
using System.IO;
using AstralSkies;
using BepInEx.Configuration;
using Xunit;

// The F8 panel as the host draws it: opening and the input guard, settings, quality, presets, favourites,
// colour pickers, theme and size; and the rules these rest on.
public class PanelTests
{
    // A host at the lightest quality (its sky builds fastest), with the F8 panel open.
    static TestHost Open(string lines = "")
    {
        // waitForSky false returns before the sky is ready; two frames then pass before F8 is
        // pressed.
        var host = TestHost.Configured(waitForSky: false);
        host.Run("frames 2\nkey F8\n" + lines);
        return host;
    }

    [Fact]
    public void F8OpensTheEnglishPanelWhileInputIsGuardedAndEscapeClosesIt()
    {
        using var host = TestHost.Configured(waitForSky: false);
        host.Run("frames 2");
        Assert.Contains("F8 input protection installed: player, camera, cursor and closing-click guard.", host.Host.Output);
        // Not over the game menu.
        host.Run("key Escape\nkey F8");
        Assert.Contains("menu=True", host.Run("input"));
        Assert.DoesNotContain("ASTRAL SKIES", host.Run("panel"));
        // Escape closes the menu again, so F8 now opens the panel.
        host.Run("key Escape\nkey F8");
        foreach (string tab in new[] { "Sky", "Details", "Interface", "Observation" })
        {
            string panel = host.Run("click " + tab + "\npanel");
            // Every tab keeps the same four tab buttons and shows no raw as_ translation key.
            Assert.Contains("Button: Observation\nButton: Sky\nButton: Details\nButton: Interface\n", panel);
            Assert.DoesNotContain("as_", panel);
        }
        // While the panel is open, game input, player control and camera look are all off.
        Assert.Contains("input: TakeInput=False; PlayerController.TakeInput=False; menu=False; inventory=False; camera look=False", host.Run("input"));
        host.Run("key Escape");
        Assert.DoesNotContain("ASTRAL SKIES", host.Run("panel"));
        // Right after Escape, input is still blocked; two frames later it is restored.
        Assert.Contains("input: TakeInput=False", host.Run("input"));
        host.Run("frames 2");
        Assert.Contains("input: TakeInput=True; PlayerController.TakeInput=True; menu=False; inventory=False; camera look=True", host.Run("input"));
        Assert.DoesNotContain("[Exception", host.Host.Output);
        Assert.DoesNotContain("[Error", host.Host.Output);
    }

    [Fact]
    public void ClosingKeyIsIgnoredOnTheOpeningFrameAndInputStaysBlockedUntilReleased()
    {
        // MenuInputState runs on frame numbers: a close key on the opening frame is ignored, and
        // on the next frame it closes.
        var state = new MenuInputState();
        state.Show(10);
        Assert.False(state.CloseKey(10));
        Assert.True(state.Open);
        Assert.True(state.CloseKey(11));
        Assert.False(state.Open);
        // Blocking outlasts the close: it holds at frame 12 and while the second argument is true
        // at 13, and clears only with false at 13.
        state.Tick(12, false);
        Assert.True(state.Blocked);
        state.Tick(13, true);
        Assert.True(state.Blocked);
        state.Tick(13, false);
        Assert.False(state.Blocked);
    }

    [Fact]
    public void ToggleAndSliderWriteTheirValuesToTheConfig()
    {
        // 2.53 snaps to 2.55 on the slider's 0.05 grid, and the − button then gives 2.5.
        using var host = Open("click ○ Constellation guides Off\nclick Named star size 2.53");
        string panel = host.Run("panel");
        Assert.Contains("Button: ●  Constellation guides   On\n", panel);
        Assert.Contains("Slider: Named star size | 2.55 / 3 = 2.55\n", panel);
        Assert.Equal("true", host.Cfg("09 - Observation", "ConstellationGuide"));
        Assert.Equal("2.55", host.Cfg("09 - Observation", "NamedStarSize"));
        // The slider's − steps down by its step.
        host.Run("click −");
        Assert.Equal("2.5", host.Cfg("09 - Observation", "NamedStarSize"));
    }

    [Fact]
    public void ApplyQualityRebuildsTheSkyAtTheSelectedLevel()
    {
        using var host = new TestHost();
        // The selected quality is written to config at once, but the active level changes only
        // after Apply quality reloads the sky.
        host.Run("frames 2\nkey F8\nclick Details\nclick Graphics quality ›\nclick ○ Performance · 8 halo segments · 10 Hz");
        Assert.Contains("Label: Active level: loading… · selected: Performance\n", host.Run("panel"));
        Assert.Equal("Performance", host.Cfg("02 - Performance", "Quality"));
        host.Run("click Apply quality (reload sky)");
        string output = StartTests.RunUntil(host, "Astronomical sky ready");
        // The Performance level builds with a 512 px Moon.
        Assert.Contains("Direct spherical sky initialized: Performance; Moon 512 px", output);
        Assert.Contains("Astronomical sky ready: direct sphere / Performance / Moon 512 px.", output);
        Assert.Contains("Label: Active level: Performance · selected: Performance\n", host.Run("panel"));
    }

    [Fact]
    public void EachVisualPresetApplies()
    {
        using var host = Open("click Sky");
        // Each preset records its name under 14 - Favorites/VisualPreset and writes its own
        // values, such as a surface style here.
        host.Run("click Realistic");
        Assert.Equal("Realistic", host.Cfg("14 - Favorites", "VisualPreset"));
        Assert.Equal("NASA", host.Cfg("05 - Sun and Moon", "SurfaceStyle"));
        host.Run("click Immersive");
        Assert.Equal("Immersive", host.Cfg("14 - Favorites", "VisualPreset"));
        Assert.Equal("true", host.Cfg("10 - Horizon", "HideYggdrasil"));
        host.Run("click Observation Balanced");
        Assert.Equal("Observation Balanced", host.Cfg("14 - Favorites", "VisualPreset"));
        Assert.Equal("0.9", host.Cfg("03 - Stars", "StarSize"));
    }

    [Fact]
    public void FavoriteSavesLoadsAndRenames()
    {
        using var host = Open("click Sky\nclick Save");
        string panel = host.Run("panel");
        // Save fills the slot under the default name Favorite 1.
        Assert.Contains("Label: Favorite 1\nButton: Load\nButton: Overwrite\n", panel);
        Assert.Contains("Label: Saved to favorite 1.\n", panel);
        // Text typed into the Favorite 1 field is stored by Rename.
        host.Run("click \"Favorite 1\" Night watch\nclick Rename");
        Assert.Equal("Night watch", host.Cfg("14 - Favorites", "Name1"));
        // A setting changed after saving is restored by Load, which also marks Favorite 1 as the
        // preset.
        host.Run("click ○ Hide Yggdrasil Off");
        Assert.Equal("true", host.Cfg("10 - Horizon", "HideYggdrasil"));
        host.Run("click Load");
        Assert.Equal("false", host.Cfg("10 - Horizon", "HideYggdrasil"));
        Assert.Equal("Favorite 1", host.Cfg("14 - Favorites", "VisualPreset"));
        Assert.Contains("Label: Favorite loaded.\n", host.Run("panel"));
        // A control character is refused and the name kept.
        host.Run("click \"Favorite 1\" bad\tname\nclick Rename");
        Assert.Contains("Label: Invalid name: use up to 64 characters and no control characters.\n", host.Run("panel"));
        Assert.Equal("Night watch", host.Cfg("14 - Favorites", "Name1"));
    }

    [Fact]
    public void FavoriteRulesRejectBadNamesAndSlotsAndKeepEmptySlotsUnloaded()
    {
        string folder = Path.Combine(Path.GetTempPath(), "astral-" + Guid.NewGuid().ToString("N"));
        var settings = new Settings(new ConfigFile(Path.Combine(folder, "astral.cfg"), true));
        // Valid indices here are 0 and 1: 64 characters is the longest accepted name, and an empty
        // name is allowed.
        settings.RenameFavorite(1, new string('a', 64));
        Assert.Equal(64, settings.FavoriteName(1).Length);
        settings.RenameFavorite(1, "");
        Assert.Equal("", settings.FavoriteName(1));
        // 65 characters, a null name and index 2 throw, while a negative or empty slot just
        // reports false.
        Assert.Throws<ArgumentException>(() => settings.RenameFavorite(0, new string('a', 65)));
        Assert.Throws<ArgumentException>(() => settings.RenameFavorite(0, null));
        Assert.Throws<ArgumentException>(() => settings.RenameFavorite(2, "x"));
        Assert.False(settings.HasFavorite(0));
        Assert.False(settings.HasFavorite(-1));
        Assert.False(settings.LoadFavorite(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => settings.SaveFavorite(2));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ColourPickersTakeAHexValueAndApplyIt()
    {
        // The aurora picker opens from the first colour swatch, showing its current value.
        using var host = Open("click Details\nclick Deep North (aurora) ›\nclick Colours: 1\nclick ■ #32FF80");
        Assert.Contains("Label: Aurora colour 1\n", host.Run("panel"));
        // Lower-case hex typed in is stored in upper case.
        host.Run("click \"#32FF80\" #ff8800\nclick Use as colour 1");
        Assert.Equal("#FF8800", host.Cfg("17 - Deep North", "Color1"));
        Assert.Contains("Label: Colour 1\nButton: ■ #FF8800\n", host.Run("panel"));
        // A single light colour: the lunar halo.
        host.Run("click ‹ Details\nclick Day, night and horizon ›\nclick Night sky ›\nclick ○ Soft lunar glow Off\nclick ■ #CEE0FF");
        Assert.Contains("Label: Lunar atmosphere\nLabel: Pick a swatch or adjust hue, saturation and value, then press Use.\n", host.Run("panel"));
        host.Run("click \"#CEE0FF\" #FFD0A0\nclick Use this colour");
        Assert.Equal("#FFD0A0", host.Cfg("05 - Sun and Moon", "LunarHaloColor"));
        Assert.Contains("Label: Light colour\nButton: ■ #FFD0A0\n", host.Run("panel"));
    }

    [Fact]
    public void PickerAppliesOnlyWhileItsContextIsUnchanged()
    {
        var picker = new AuroraColorPicker();
        // OpenLight needs a setting path and a hex value starting with #, and matching ignores hex
        // case.
        Assert.False(picker.OpenLight("", "#CEE0FF"));
        Assert.False(picker.OpenLight("05 - Sun and Moon/LunarHaloColor", "CEE0FF"));
        Assert.False(picker.IsOpen);
        Assert.True(picker.OpenLight("05 - Sun and Moon/LunarHaloColor", "#cee0ff"));
        Assert.True(picker.MatchesLight("05 - Sun and Moon/LunarHaloColor", "#CEE0FF"));
        Assert.False(picker.MatchesLight("02 - Interface/ObjectNameColor", "#CEE0FF"));
        picker.SetHex("#FFD0A0");
        // A refused write keeps the picker open for another try; a changed setting closes it unwritten.
        Assert.False(picker.ApplyLight("05 - Sun and Moon/LunarHaloColor", "#CEE0FF", value => false));
        Assert.True(picker.IsOpen);
        string written = null;
        // #112233 differs from #CEE0FF seen at opening, so the writer is never called.
        Assert.False(picker.ApplyLight("05 - Sun and Moon/LunarHaloColor", "#112233", value => { written = value; return true; }));
        Assert.False(picker.IsOpen);
        Assert.Null(written);
        picker.OpenLight("05 - Sun and Moon/LunarHaloColor", "#CEE0FF");
        picker.SetHex("#ffd0a0");
        Assert.True(picker.ApplyLight("05 - Sun and Moon/LunarHaloColor", "#CEE0FF", value => { written = value; return true; }));
        Assert.Equal("#FFD0A0", written);
        Assert.False(picker.IsOpen);
        // The aurora form: only slots below the colour count, and not after the design changed.
        Assert.False(picker.Open(1, "Custom", 1, "#32FF80"));
        Assert.True(picker.Open(0, "Custom", 1, "#32FF80"));
        Assert.False(picker.Apply("Curtains", 1, "#32FF80", (slot, value) => true));
        Assert.False(picker.IsOpen);
    }

    [Fact]
    public void ThemeAndInterfaceSizeChange()
    {
        // 1.25 shows as 125 %, and + then steps by 0.05 to 1.3.
        using var host = Open("click Interface\nclick ○ Nordic Bronze\nclick Interface size 1.25");
        string panel = host.Run("panel");
        Assert.Contains("Button: ●  Nordic Bronze\n", panel);
        Assert.Contains("Label: 125 %\n", panel);
        Assert.Equal("Nordic Bronze", host.Cfg("15 - Interface", "Theme"));
        Assert.Equal("1.25", host.Cfg("15 - Interface", "Scale"));
        host.Run("click +");
        Assert.Equal("1.3", host.Cfg("15 - Interface", "Scale"));
    }
}
