/*
 * Tests PlaybackPolicy.Evaluate, which turns power and accessibility settings plus a SystemState
 * snapshot of the screens into a decision for each monitor and for playback overall. The file also
 * covers the power rule parser, the mapping of flash-guard choices onto settings, the response to
 * a flash, and the decision whether to restore the last wallpaper. States and monitors are changed
 * only through with-expressions, so each test starts from the defaults and sets just the fields it
 * is about.
 */
using Alvemex.Core;
using Alvemex.Core.App;
using Alvemex.Core.Library;
using Alvemex.Core.Playback;
using Xunit;

namespace Alvemex.Tests;

public sealed class PlaybackTests
{
    /// <summary>
    /// Only the monitors are given, so every other field of the state keeps its default.
    /// </summary>
    private static SystemState Screens(params MonitorActivity[] monitors) => new() { Monitors = monitors };
    /// <summary>
    /// The two shared monitors are only ever copied with changes, so no test alters what another
    /// sees.
    /// </summary>
    private static readonly MonitorActivity Left = new("Left");
    private static readonly MonitorActivity Right = new("Right");

    [Fact]
    public void Nothing_happening_runs_every_screen_unmuted_at_the_normal_cap()
    {
        var decision = PlaybackPolicy.Evaluate(new PowerSettings(), Screens(Left, Right));

        Assert.True(decision.AllRunning);
        Assert.Equal(PlaybackMode.Running, decision.DecoderMode);
        // When nothing lowers it, the cap stays at 30.
        Assert.Equal(30, decision.FpsCap);
        Assert.Null(decision.StoppedBecause);
    }

    [Fact]
    public void The_strongest_action_in_force_wins_and_every_reason_is_kept()
    {
        var state = Screens(Left with { HasFullscreenWindow = true }) with { OnBattery = true };

        // The battery rule set to Stop outweighs the pause from fullscreen, so the screen stops.
        // The reason text keeps both triggers, battery first.
        var decision = PlaybackPolicy.Evaluate(new PowerSettings { OnBattery = PauseAction.Stop }, state);

        Assert.Equal(new MonitorPlayback("Left", PlaybackMode.Stopped, true, "on battery, fullscreen"), decision.Monitors[0]);
    }

    [Fact]
    public void A_warning_about_flashing_never_lifts_a_pause_from_another_trigger()
    {
        var warnOnly = new AccessibilitySettings { OnFlashing = PauseAction.Warn };
        var state = Screens(Left) with { ContentFlashes = true };

        // With only a warning, the flashing screen keeps running and is not muted.
        var warned = PlaybackPolicy.Evaluate(new PowerSettings(), warnOnly, state).Monitors[0];
        var alsoFull = PlaybackPolicy.Evaluate(new PowerSettings(), warnOnly,
            state with { Monitors = [Left with { HasFullscreenWindow = true }] }).Monitors[0];
        var guardOff = PlaybackPolicy.Evaluate(new PowerSettings(), new AccessibilitySettings { FlashGuard = false }, state);

        Assert.Equal((PlaybackMode.Running, false), (warned.Mode, warned.Muted));
        // Adding a fullscreen window still pauses the screen: the flash warning does not cancel
        // that pause.
        Assert.Equal(PlaybackMode.Paused, alsoFull.Mode);
        // With the guard switched off, flashing content changes nothing.
        Assert.True(guardOff.AllRunning);
    }

    [Fact]
    public void A_mute_rule_keeps_the_screen_running_but_silent()
    {
        var decision = PlaybackPolicy.Evaluate(new PowerSettings { OnBattery = PauseAction.Mute },
            Screens(Left) with { OnBattery = true });

        Assert.Equal(new MonitorPlayback("Left", PlaybackMode.Running, true, "on battery"), decision.Monitors[0]);
        // A mute keeps the screen running, so nothing stopped and StoppedBecause stays null.
        Assert.True(decision.Muted);
        Assert.Null(decision.StoppedBecause);
    }

    [Theory]
    [InlineData(true, false, 15, 15)]
    [InlineData(false, true, 15, 15)]
    [InlineData(true, false, 60, 30)] // a battery cap above the normal one never raises it
    public void The_battery_cap_applies_on_battery_or_power_saving_even_when_kept_running(
        bool onBattery, bool powerSaving, int batteryCap, int expected)
    {
        // Power saving is set to keep running, yet the battery cap still applies. For example, a
        // cap of 60 is held down to the normal 30.
        var settings = new PowerSettings { OnPowerSaving = PauseAction.KeepRunning, FpsCapOnBattery = batteryCap };

        var decision = PlaybackPolicy.Evaluate(settings, Screens(Left) with { OnBattery = onBattery, PowerSaving = powerSaving });

        Assert.Equal(expected, decision.FpsCap);
        Assert.True(decision.AllRunning);
    }

    [Theory]
    [InlineData(true, PlaybackMode.Paused, PlaybackMode.Running, PlaybackMode.Running)]
    [InlineData(false, PlaybackMode.Paused, PlaybackMode.Paused, PlaybackMode.Paused)]
    public void A_fullscreen_window_pauses_its_own_screen_or_all_of_them(
        bool perMonitor, PlaybackMode left, PlaybackMode right, PlaybackMode decoder)
    {
        var state = Screens(Left with { HasFullscreenWindow = true }, Right);

        // Per monitor, only the left screen pauses and the decoder keeps running. Otherwise all
        // screens and the decoder pause. In both cases fullscreen is reported as the reason.
        var decision = PlaybackPolicy.Evaluate(new PowerSettings { PerMonitor = perMonitor }, state);

        Assert.Equal(new[] { left, right }, decision.Monitors.Select(m => m.Mode));
        Assert.Equal(decoder, decision.DecoderMode);
        Assert.Equal("fullscreen", decision.StoppedBecause);
    }

    [Theory]
    [InlineData(0.9, PlaybackMode.Paused)]
    [InlineData(0.89, PlaybackMode.Running)]
    public void A_covering_window_counts_from_the_coverage_threshold(double covered, PlaybackMode expected)
    {
        // The boundary is 0.9: a screen covered to exactly 0.9 pauses, while 0.89 keeps running.
        var decision = PlaybackPolicy.Evaluate(new PowerSettings { OnOccluded = PauseAction.Pause },
            Screens(Left with { CoveredFraction = covered }));

        Assert.Equal(expected, decision.Monitors[0].Mode);
    }

    [Fact]
    public void StoppedBecause_leaves_out_the_users_own_pause()
    {
        var paused = Screens(Left) with { ManuallyPaused = true };

        Assert.Null(PlaybackPolicy.Evaluate(new PowerSettings(), paused).StoppedBecause);
        // The user's own pause gives no reason, but a lock added to it is reported as "locked".
        Assert.Equal("locked", PlaybackPolicy.Evaluate(new PowerSettings(), paused with { Locked = true }).StoppedBecause);
    }

    [Fact]
    public void Apply_reads_a_rule_with_any_case_spacing_and_underscore()
    {
        // Surrounding spaces, mixed case and an underscore in the trigger name are all accepted.
        var (after, error) = PowerRuleParser.Apply(new PowerSettings(), " Power_Saving = Stop ");

        Assert.Null(error);
        Assert.Equal(new PowerSettings { OnPowerSaving = PauseAction.Stop }, after);
    }

    [Theory]
    [InlineData("fullscreen", "must look like trigger=action")]
    [InlineData("lid=pause", "unknown trigger 'lid'")]
    [InlineData("lid=nap", "unknown action 'nap'")]
    public void Apply_refuses_a_bad_rule_with_its_reason(string spec, string reason)
    {
        var (settings, error) = PowerRuleParser.Apply(new PowerSettings(), spec);

        // A rule that cannot be read leaves the settings null and puts the reason in the error
        // text.
        Assert.Null(settings);
        Assert.Contains(reason, error);
    }

    [Theory]
    [InlineData(FlashGuardChoice.Off, FlashGuardChoice.Off)]
    [InlineData(FlashGuardChoice.Warn, FlashGuardChoice.Warn)]
    [InlineData(FlashGuardChoice.Skip, FlashGuardChoice.Skip)]
    [InlineData(FlashGuardChoice.Pause, FlashGuardChoice.Pause)]
    public void FlashGuardChoices_Read_gives_back_what_Write_wrote(FlashGuardChoice choice, FlashGuardChoice read)
    {
        // These settings start from a mix that the choice must overwrite, so Write followed by
        // Sanitised still has to read back as the chosen value.
        var twisted = new AccessibilitySettings { FlashGuard = false, OnFlashing = PauseAction.Warn, SkipFlashingWallpaper = true };

        Assert.Equal(read, FlashGuardChoices.Read(FlashGuardChoices.Write(new AccessibilitySettings(), choice)));
        Assert.Equal(read, FlashGuardChoices.Read(FlashGuardChoices.Write(twisted, choice).Sanitised()));
    }

    [Theory]
    [InlineData(false, true, FlashOutcome.Pause)]
    [InlineData(true, false, FlashOutcome.Pause)]
    [InlineData(true, true, FlashOutcome.SkipToNext)]
    public void A_flash_skips_only_when_asked_and_a_playlist_runs(bool skip, bool playlist, FlashOutcome expected)
    {
        // The response skips to the next wallpaper only when skipping is asked for and a playlist
        // runs. Every other case pauses.
        Assert.Equal(expected, FlashResponsePlan.Decide(skip, playlist).Outcome);
    }

    /// <summary>
    /// The hash reuses the id, so test items differ only by id, FlashedAt and Missing.
    /// </summary>
    internal static LibraryItem Item(string id, DateTime? flashedAt = null, bool missing = false) => new()
    {
        Id = id, Kind = WallpaperKind.Video, RelativePath = $"items/{id}/v.mp4", Title = id, Sha256 = id,
        FlashedAt = flashedAt, Missing = missing,
    };

    [Fact]
    public void ShouldRestore_holds_back_only_a_known_flashing_file_under_the_guard()
    {
        var guard = new AccessibilitySettings();
        var flashing = Item("f", DateTime.UtcNow);
        var remembered = new FlashingPath("/w/f.mp4", DateTime.UtcNow, 9);

        // An item never seen flashing is restored under the guard. A flashing item, or a
        // remembered flashing path with no item, is held back.
        Assert.True(RestoreDecision.ShouldRestore(Item("n"), null, guard));
        Assert.False(RestoreDecision.ShouldRestore(flashing, null, guard));
        Assert.False(RestoreDecision.ShouldRestore(null, remembered, guard));
        // Turning the guard off, or choosing Warn, restores even a known flashing item.
        Assert.True(RestoreDecision.ShouldRestore(flashing, remembered, guard with { FlashGuard = false }));
        Assert.True(RestoreDecision.ShouldRestore(flashing, remembered, FlashGuardChoices.Write(guard, FlashGuardChoice.Warn)));
    }

    [Fact]
    public void ItemFor_matches_the_id_first_then_the_path()
    {
        var byId = Item("id1");
        var byPath = Item("p1");
        var lookedUp = new List<string>();
        // The path lookup records every path it receives, so the last assertion can check which
        // paths were passed.
        LibraryItem? For(string path, string? id) => RestoreDecision.ItemFor(new LastWallpaper(WallpaperKind.Video, path, ItemId: id),
            i => i == "id1" ? byId : null, p => { lookedUp.Add(p); return p == "/w/p.mp4" ? byPath : null; });

        Assert.Same(byId, For("/w/p.mp4", "id1"));
        // An id that matches nothing falls back to the path lookup, and a null id goes straight to
        // it.
        Assert.Same(byPath, For("/w/p.mp4", "gone"));
        Assert.Same(byPath, For("/w/p.mp4", null));
        Assert.Null(For("", "gone"));
        Assert.Null(RestoreDecision.ItemFor(null, _ => byId, _ => byPath));
        // An empty path is never handed to the path lookup.
        Assert.DoesNotContain("", lookedUp);
    }
}
