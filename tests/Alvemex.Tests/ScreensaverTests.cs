/*
 * Tests how the screensaver starts and what it shows. ScreensaverArgs.Parse maps the command-line
 * switches, together with whether the process was launched as a screensaver, to a launch mode.
 * ScreensaverPlanner.Decide turns settings and an optional desktop report into shared content,
 * per-screen content, playlist state and readable notes instead of exceptions.
 * ScreensaverRules.View strips session state before PlaybackPolicy decides, so the saver keeps
 * playing while the session is locked or the saver is showing.
 */
using Alvemex.Core;
using Alvemex.Core.App;
using Alvemex.Core.Desktop;
using Alvemex.Core.Library;
using Alvemex.Core.Playback;
using Alvemex.Core.Screensaver;
using Xunit;

namespace Alvemex.Tests;

public sealed class ScreensaverTests
{
    [Theory]
    [InlineData("", true, ScreensaverLaunch.Configure)]
    [InlineData("", false, ScreensaverLaunch.NotScreensaver)]
    [InlineData("/S", false, ScreensaverLaunch.Run)]
    [InlineData("--screensaver", false, ScreensaverLaunch.Run)]
    [InlineData("/p:1234", true, ScreensaverLaunch.Preview)]
    [InlineData("/p 1234", true, ScreensaverLaunch.Preview)]
    [InlineData("/c:5", true, ScreensaverLaunch.Configure)]
    [InlineData("--help", true, ScreensaverLaunch.NotScreensaver)]
    [InlineData("/plogs", true, ScreensaverLaunch.NotScreensaver)]
    [InlineData("/x", true, ScreensaverLaunch.NotScreensaver)]
    [InlineData("s", true, ScreensaverLaunch.NotScreensaver)]
    public void Parse_reads_the_switch_Windows_passes(string line, bool launchedAsScr, ScreensaverLaunch expected)
    {
        // Splitting on spaces and dropping empties turns "/p 1234" into two arguments and "" into
        // none.
        var args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // With no arguments, only a launch as a screensaver means Configure. "/plogs", "/x" and a
        // bare "s" are not taken as switches.
        Assert.Equal(expected, ScreensaverArgs.Parse(args, launchedAsScr));
    }

    private static readonly DateTime Now = new(2026, 3, 1, 12, 0, 0);
    private static readonly MonitorInfo Main = new("DISPLAY1", 0, 0, 1920, 1080, true, 96);
    private static readonly MonitorInfo Side = new("DISPLAY2", 1920, 0, 1920, 1080, false, 96);
    private static readonly Playlist Day = new("Day", ["a", "b"]);

    /// <summary>
    /// The item lookup knows only a, b and c, and marks the ids listed as missing. The content
    /// factory returns null for c, so c exists but cannot play, while the others become looping,
    /// unmuted videos.
    /// </summary>
    private static ScreensaverPlan Decide(AlvemexSettings settings, DesktopReport? desktop, params string[] missing) =>
        ScreensaverPlanner.Decide(settings, desktop, [Main, Side],
            id => id is "a" or "b" or "c" ? PlaybackTests.Item(id, missing: missing.Contains(id)) : null,
            item => item.Id == "c" ? null : WallpaperContent.Video(item.RelativePath, loop: true, muted: false),
            Now, seed: 5);

    [Fact]
    public void The_chosen_wallpaper_plays_alone_and_silent_when_sound_is_off()
    {
        // A chosen screensaver item wins over both the active playlist and the desktop's report.
        var settings = new AlvemexSettings { Playlists = [Day], Screensaver = new ScreensaverSettings { ItemId = "b" } };

        var plan = Decide(settings, new DesktopReport("a", "Day", null));

        Assert.Equal("items/b/v.mp4", plan.Shared?.Path);
        // The plan is muted even though the factory made the video unmuted, because PlaySound is
        // left off.
        Assert.True(plan.Shared?.Muted);
        Assert.Null(plan.Playlist);
        Assert.Empty(plan.Notes);
    }

    [Fact]
    public void The_saver_carries_on_from_the_playlist_the_desktop_reports()
    {
        var settings = new AlvemexSettings { Playlists = [Day], ActivePlaylist = "Day" };
        // The cursor is on "b" at position 1, changed three minutes earlier.
        var cursor = new PlaylistState("b", Now.AddMinutes(-3), 1, ["a", "b"]);

        // The report names "day" in lower case and still resolves to the same Day instance, so
        // playlist names match without regard to case.
        var reported = Decide(settings, new DesktopReport("b", "day", cursor));
        var started = Decide(settings, null, "a");
        var noPlaylist = Decide(settings, new DesktopReport("a", null, null));

        Assert.Same(Day, reported.Playlist);
        Assert.Equal(cursor, reported.PlaylistState);
        Assert.Equal("items/b/v.mp4", reported.Shared?.Path);
        // Nobody reports: the saved playlist starts afresh, without the missing item.
        Assert.Equal(new[] { "b" }, started.PlaylistState.Order);
        Assert.Equal("items/b/v.mp4", started.Shared?.Path);
        // A desktop that reports no playlist is taken at its word.
        Assert.Null(noPlaylist.Playlist);
        Assert.Equal("items/a/v.mp4", noPlaylist.Shared?.Path);
    }

    [Fact]
    public void What_cannot_be_shown_is_noted_rather_than_thrown()
    {
        var settings = new AlvemexSettings
        {
            Playlists = [Day],
            ActivePlaylist = "Day",
            LastWallpaper = new LastWallpaper(WallpaperKind.Video, "/w/gone.mp4", ItemId: "gone"),
            MonitorWallpapers = MonitorAssignments.With(MonitorAssignments.None, Side.StableId, new MonitorAssignment("c")),
        };

        // With a and b missing, Day has nothing playable, "gone" is not in the library, and c
        // cannot be played on the side screen.
        var plan = Decide(settings, null, "a", "b");

        Assert.Null(plan.Shared);
        Assert.Null(plan.Playlist);
        Assert.Empty(plan.PerScreen);
        // Notes come in a fixed order: playlist, then last wallpaper, then per-screen choices.
        Assert.Equal(
            new[]
            {
                "playlist 'Day' has nothing playable",
                "last wallpaper: wallpaper 'gone' is no longer in the library",
                "DISPLAY2: 'c' cannot be played",
            },
            plan.Notes);
    }

    [Fact]
    public void A_bare_last_file_and_per_screen_choices_follow_the_settings()
    {
        var settings = new AlvemexSettings
        {
            LastWallpaper = new LastWallpaper(WallpaperKind.Video, "/w/loose.mp4", MirrorHorizontal: true, Volume: 0.5),
            // Saved at another size: the wallpaper follows the connector and is keyed by today's id.
            MonitorWallpapers = MonitorAssignments.With(MonitorAssignments.None, "DISPLAY2|2560x1440", new MonitorAssignment("b")),
            Screensaver = new ScreensaverSettings { PlaySound = true },
        };

        var plan = Decide(settings, null);

        var shared = plan.Shared!.Value;
        // A last wallpaper with no ItemId is played as its path, keeping its mirror and volume,
        // and PlaySound leaves it unmuted.
        Assert.Equal(("/w/loose.mp4", false, true, 0.5), (shared.Path, shared.Muted, shared.MirrorHorizontal, shared.Volume));
        // The plan is keyed by Side.StableId, even though the assignment was saved under a
        // 2560x1440 key.
        Assert.Equal("items/b/v.mp4", Assert.Single(plan.PerScreen, p => p.Key == Side.StableId).Value.Path);
    }

    [Fact]
    public void The_saver_sees_the_session_without_lock_pause_or_window_activity()
    {
        var seen = new SystemState
        {
            Locked = true, ManuallyPaused = true, ScreensaverShowing = true, OnBattery = true,
            Monitors = [new MonitorActivity("Left") { HasFullscreenWindow = true, CoveredFraction = 1 }],
        };

        // The view drops lock, manual pause, saver showing and the fullscreen, covered window.
        // Only the battery rule is left, so the monitor stays Running and carries the reason "on
        // battery".
        var decision = PlaybackPolicy.Evaluate(new PowerSettings { OnBattery = PauseAction.Mute }, ScreensaverRules.View(seen));

        var left = Assert.Single(decision.Monitors);
        Assert.Equal(new MonitorPlayback("Left", PlaybackMode.Running, true, "on battery"), left);
    }
}
