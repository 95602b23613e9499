/*
 * Tests rendering pieces one at a time. FramePlan groups monitors into decode jobs by source key,
 * and AnimatedPng reads a declared frame count from raw bytes. MonitorTransition fades over time,
 * MirrorTransform builds flip matrices, ResolutionAdvice warns about upscaling, and DecoderPool is
 * reference-counted under a ceiling. A WallpaperSession with no monitors attached still records
 * its content. Keys builds per-monitor keys through MonitorPlayer.VideoSourceKey, so plans are
 * computed from the same keys the session would use.
 */
using System.Numerics;
using Alvemex.Core;
using Alvemex.Core.Rendering;
using Alvemex.Core.Rendering.Transitions;
using Xunit;

namespace Alvemex.Tests;

public class RenderingTests
{
    /// <summary>
    /// Both clips share loop and mute settings and differ only by file, so their keys differ only
    /// through the path.
    /// </summary>
    private static readonly string ClipA = WallpaperContent.Video("a.mp4", loop: true, muted: true).SourceKey;
    private static readonly string ClipB = WallpaperContent.Video("b.mp4", loop: true, muted: true).SourceKey;

    /// <summary>The keys the session plans from, as each monitor's player derives them.</summary>
    private static List<string> Keys(params string?[] videoKeys)
        => videoKeys.Select(k => new MonitorPlayer { VideoKey = k }.VideoSourceKey).ToList();

    [Fact]
    public void Monitors_showing_one_source_share_one_job_and_others_get_their_own()
    {
        // Compute takes one key and one flag per monitor. Monitors 0 and 2 share ClipA in one job,
        // jobs appear in first-seen order, and surfaces are listed by monitor index.
        var work = FramePlan.Compute(Keys(ClipA, ClipB, ClipA), new[] { true, true, true });

        Assert.Equal(2, work.Count);
        Assert.Equal(new[] { 0, 2 }, work[0].Surfaces);
        Assert.Equal(new[] { 1 }, work[1].Surfaces);
    }

    [Fact]
    public void An_animated_png_declares_its_frames_and_a_chunk_longer_than_any_file_declares_none()
    {
        byte[] signature = [137, 80, 78, 71, 13, 10, 26, 10];
        byte[] acTL = [0, 0, 0, 8, .."acTL"u8, 0, 0, 0, 24, 0, 0, 0, 0, 0, 0, 0, 0];
        // The chunk header here declares a length larger than any file.
        byte[] huge = [0x7F, 0xFF, 0xFF, 0xF0, .."tEXt"u8, 0, 0, 0, 0];

        Assert.Equal(24, AnimatedPng.DeclaredFrames([.. signature, .. acTL]));
        // When that oversized chunk comes before acTL, DeclaredFrames returns 0 instead of reading
        // past the buffer or finding the later chunk.
        Assert.Equal(0, AnimatedPng.DeclaredFrames([.. signature, .. huge, .. acTL]));
    }

    [Fact]
    public void Paused_monitors_and_monitors_without_a_decoder_are_not_planned()
    {
        // Monitor 1 holds no decoder; monitor 2 shows clip B but is paused, so B gets no job.
        var work = FramePlan.Compute(Keys(ClipA, null, ClipB, ClipA), new[] { true, true, false, false });

        var job = Assert.Single(work);
        Assert.Equal(new[] { 0 }, job.Surfaces);
    }

    [Fact]
    public void A_fade_runs_from_the_outgoing_picture_to_the_incoming_one_and_then_ends()
    {
        var before = DateTime.UtcNow;
        // A two-second CrossBlend fade; FrameAt is given a 100 by 50 size.
        var fade = new MonitorTransition(BuiltInTransitions.CrossBlend, 2.0, new MonitorPlayer(), "test", ClipA);

        // At the start time the incoming picture is fully transparent and the outgoing one fully
        // opaque.
        var first = fade.FrameAt(before, 100, 50);
        Assert.Equal(0f, first.Incoming.Opacity);
        Assert.Equal(1f, first.Outgoing.Opacity);
        Assert.False(fade.IsDone(before.AddSeconds(1)));
        var middle = fade.FrameAt(before.AddSeconds(1.2), 100, 50).Incoming.Opacity;
        // At 1.2 seconds the incoming opacity is strictly between its endpoints.
        Assert.InRange(middle, 0.01f, 0.99f);

        // At 2.5 seconds the fade is past its two-second length, so it reports done and holds
        // incoming opacity at 1.
        var end = before.AddSeconds(2.5);
        Assert.True(fade.IsDone(end));
        Assert.Equal(1f, fade.FrameAt(end, 100, 50).Incoming.Opacity);
    }

    [Theory]
    [InlineData(false, false, 10f, 5f)]
    [InlineData(true, true, 90f, 45f)]
    public void A_mirror_reflects_within_the_visuals_own_bounds(bool horizontal, bool vertical, float x, float y)
    {
        // In a 100 by 50 box, no flip leaves (10, 5) where it is, and both flips give (90, 45): x
        // becomes width minus x and y becomes height minus y.
        var moved = Vector2.Transform(new Vector2(10, 5), MirrorTransform.For(horizontal, vertical, 100, 50));

        Assert.Equal(x, moved.X, 3);
        Assert.Equal(y, moved.Y, 3);
    }

    [Theory]
    [InlineData(1920, 1080, 1920, 1080, false)]
    [InlineData(1920, 1080, 2560, 1440, true)]
    [InlineData(0, 0, 1920, 1080, false)]        // size not known yet
    public void Resolution_advice_speaks_only_when_the_source_is_scaled_up(int sw, int sh, int dw, int dh, bool warns)
    {
        // A note appears only when the display is larger than the source; a zero source size
        // counts as unknown and gives none.
        var note = ResolutionAdvice.Describe(sw, sh, dw, dh, @"\\.\DISPLAY1");

        Assert.Equal(warns, note is not null);
        if (warns) Assert.Contains(@"\\.\DISPLAY1", note);
    }

    [Fact]
    public void The_decoder_pool_refuses_new_sources_past_its_ceiling_but_shares_open_ones()
    {
        var disposed = new List<string>();
        // The factory returns the key itself, and disposal records the key, so the test can see
        // exactly when a source closes.
        var pool = new DecoderPool<string>(k => k, disposed.Add, ceiling: 2);

        Assert.Equal(ClipA, pool.Acquire(ClipA));
        Assert.Equal(ClipB, pool.Acquire(ClipB));
        // Two distinct sources are live, so a third is refused with null.
        Assert.Null(pool.Acquire("third"));
        // A source already open is shared whatever the ceiling.
        Assert.Equal(ClipA, pool.Acquire(ClipA));
        // ClipA was acquired twice but counts once.
        Assert.Equal(2, pool.LiveCount);

        pool.Release(ClipA);
        Assert.Empty(disposed);
        // The first release leaves ClipA open, and only the second, matching the second acquire,
        // disposes it.
        pool.Release(ClipA);
        Assert.Equal(new[] { ClipA }, disposed);
        // The freed slot takes a new source.
        Assert.Equal("third", pool.Acquire("third"));
    }

    [Fact]
    public async Task A_switch_records_the_new_content_with_its_own_volume_even_before_any_monitor_is_attached()
    {
        using var session = new WallpaperSession();
        // The Volume override is applied as a record copy, so page carries 0.25 separately from
        // the muted flag.
        var page = WallpaperContent.Web("file:///C:/walls/page", allowNetwork: false, muted: false) with { Volume = 0.25 };

        // Nothing is attached, so nothing is drawn, but the arrangement is recorded.
        Assert.False(await session.SwitchToAsync(page));

        Assert.Equal(page.SourceKey, session.CurrentContent.SourceKey);
        Assert.Equal(0.25, session.CurrentContent.Volume);
        Assert.False(session.CurrentContent.Muted);
        // An unknown monitor falls back to the recorded shared content.
        Assert.Equal(page, session.ContentOn("no such monitor"));
        // Sound and edits for monitors that are not there change nothing.
        Assert.False(session.SetSound(true, 0.5));
        // A crop edit with no monitors leaves the recorded content equal to page.
        session.ApplyEdit(new CropRect(0, 0, 0.5f, 0.5f), null, 1, 2);
        Assert.Equal(page, session.CurrentContent);
        Assert.False(session.IsSwitching);
    }
}
