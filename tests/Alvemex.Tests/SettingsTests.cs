/*
 * Tests loading, round-tripping, damage handling, migration of an old key, and cleanup of bad
 * values on read. Each test instance gets its own temporary directory, which Dispose removes, so
 * Load can create and write files without disturbing other tests. Load returns the settings
 * together with a Problem string, and Serialize and Deserialize are the JSON pair beneath it.
 */
using Alvemex.Core;
using Alvemex.Core.App;
using Alvemex.Core.Library;
using Alvemex.Core.Playback;
using Xunit;

namespace Alvemex.Tests;

public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// The "N" format gives a hyphen-free name, and the field is set per instance, so each test
    /// gets a fresh directory.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "alvemex-settings-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Delete is recursive because Load creates nested folders inside it.
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public void Load_of_a_missing_file_writes_the_defaults_and_reads_them_back()
    {
        // Neither folder exists yet, so Load must create the whole path before writing.
        var path = Path.Combine(_dir, "nested", "settings.json");

        var first = Settings.Load(path);
        // The first call writes the defaults, and the second reads that file back, so both paths
        // are covered.
        var second = Settings.Load(path);

        Assert.Equal(new AlvemexSettings(), first.Settings);
        Assert.Null(first.Problem);
        Assert.True(File.Exists(path));
        Assert.Equal(first.Settings, second.Settings);
        Assert.Null(second.Problem);
    }

    [Fact]
    public void Serialize_then_Deserialize_gives_the_same_settings()
    {
        // Every section holds a non-default value, so a field dropped on either side breaks the
        // equality check.
        var settings = new AlvemexSettings
        {
            Power = new PowerSettings { OnBattery = PauseAction.Stop, PerMonitor = false, FpsCap = 60, Gpu = GpuPreference.Discrete },
            Accessibility = new AccessibilitySettings { OnFlashing = PauseAction.Warn, ScreenShareApps = ["Zoom"], Dim = 0.3 },
            Playlists =
            [
                new Playlist("Day", ["a1", "b2"]) { Shuffle = true, IntervalMinutes = 5 },
                new Playlist("Cut", ["a1", "b2"]) { Schedule = [new(new TimeOnly(9, 0), "a1"), new(new TimeOnly(21, 30), "b2")] },
            ],
            ActivePlaylist = "Cut",
            LastWallpaper = new LastWallpaper(WallpaperKind.Video, @"C:\w\v.mp4", ItemId: "a1"),
            FlashingPaths = [new FlashingPath(@"C:\w\f.mp4", new DateTime(2026, 1, 2, 3, 4, 5), 7)],
            VirtualDesktopWallpapers = new Dictionary<string, string> { ["desk-1"] = "a1" },
            MonitorWallpapers = MonitorAssignments.With(MonitorAssignments.None, "DISPLAY1|1920x1080", new MonitorAssignment("b2")),
            Screensaver = new ScreensaverSettings { ItemId = "b2", PlaySound = true },
            FirstRunShown = true,
        };

        var json = Settings.Serialize(settings);

        Assert.Equal(settings, Settings.Deserialize(json));
        // Enums are written by name, as the hand-editable file promises.
        Assert.Contains("\"onBattery\": \"stop\"", json);
    }

    [Fact]
    public void An_unreadable_file_loads_as_full_defaults_and_is_left_alone()
    {
        Directory.CreateDirectory(_dir);
        var path = Path.Combine(_dir, "settings.json");
        // A type mismatch inside one section: no partial merge of the readable parts.
        const string damaged = "{ \"activePlaylist\": \"Day\", \"power\": { \"fpsCap\": \"fast\" } }";
        File.WriteAllText(path, damaged);

        var (settings, problem) = Settings.Load(path);

        // The damaged file yields full defaults, not its readable activePlaylist, together with a
        // problem naming the path.
        Assert.Equal(new AlvemexSettings(), settings);
        Assert.NotNull(problem);
        Assert.Contains(path, problem);
        // The file is not overwritten, so the damaged text stays as it was on disk.
        Assert.Equal(damaged, File.ReadAllText(path));
    }

    [Theory]
    // Only the old name: carried over (comments and trailing commas are read by both passes).
    [InlineData("// old file\n{ \"power\": { \"onBatterySaver\": \"stop\", }, }", PauseAction.Stop)]
    // Both names: the new one wins.
    [InlineData("{ \"power\": { \"onBatterySaver\": \"stop\", \"onPowerSaving\": \"mute\" } }", PauseAction.Mute)]
    // An old value nobody knows leaves the default.
    [InlineData("{ \"power\": { \"onBatterySaver\": \"nap\" } }", PauseAction.Pause)]
    public void The_old_onBatterySaver_rule_is_carried_to_onPowerSaving(string json, PauseAction expected)
    {
        Assert.Equal(expected, Settings.Deserialize(json).Power.OnPowerSaving);
    }

    [Fact]
    public void A_null_document_reads_as_the_defaults()
    {
        // A JSON null document reads as the defaults rather than as a null settings object.
        Assert.Equal(new AlvemexSettings(), Settings.Deserialize("null"));
    }

    [Fact]
    public void Nulls_and_out_of_range_values_are_made_usable_on_read()
    {
        var read = Settings.Deserialize(
            "{ \"power\": { \"fpsCap\": 0, \"fpsCapOnBattery\": 500 }, \"accessibility\": { \"onFlashing\": \"mute\" }," +
            "  \"playlists\": null, \"monitorWallpapers\": null, \"screensaver\": null }");

        // An fpsCap of 0 is raised to the minimum and 500 is lowered to the maximum.
        Assert.Equal(PowerSettings.MinimumFpsCap, read.Power.FpsCap);
        Assert.Equal(PowerSettings.MaximumFpsCap, read.Power.FpsCapOnBattery);
        // "mute" for onFlashing is read back as Pause.
        Assert.Equal(PauseAction.Pause, read.Accessibility.OnFlashing);
        Assert.Empty(read.Playlists);
        Assert.Empty(read.MonitorWallpapers);
        // Null collections become empty and a null screensaver section is replaced, so callers
        // need no null checks.
        Assert.NotNull(read.Screensaver);
    }
}
