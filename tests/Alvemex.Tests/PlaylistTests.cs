/*
 * Drives the playlist scheduler and the schedule editor with fixed inputs, so every expected id,
 * position and time can be traced by hand. Start builds a PlaylistState. Advance and
 * AdvanceAvoiding move that state only when IsDue allows it, and ScheduledItem picks an item by
 * time of day, wrapping past midnight. The tests also pin the seeded random source and hash, and
 * check how typed schedule rows are parsed and validated.
 */
using Alvemex.Core.Library;
using Xunit;

namespace Alvemex.Tests;

public sealed class PlaylistTests
{
    private static readonly DateTime T0 = new(2026, 3, 1, 10, 0, 0);
    /// <summary>
    /// No interval is set, so the default applies; the first test shows it is 30 minutes, since 29
    /// minutes is not due and 30 is.
    /// </summary>
    private static readonly Playlist Cycle = new("Cycle", ["a", "b", "c"]);
    /// <summary>
    /// Entries are listed 21:00 before 09:00, and the schedule tests still expect the clock, not
    /// list order, to decide.
    /// </summary>
    private static readonly Playlist Cut = new("Cut", ["light", "dark"])
    {
        Schedule = [new(new TimeOnly(21, 0), "dark"), new(new TimeOnly(9, 0), "light")],
    };

    [Fact]
    public void An_interval_playlist_starts_on_its_first_item_and_advances_when_due()
    {
        // At T0 (10:00) a plain interval playlist begins at position 0.
        var state = PlaylistScheduler.Start(Cycle, T0, seed: 1);
        Assert.Equal(("a", 0), (state.CurrentId, state.Position));

        // Not yet due: Advance leaves the state alone.
        Assert.Equal(state, PlaylistScheduler.Advance(Cycle, state, T0.AddMinutes(29)));

        // Three 30-minute steps go a, b, c, then wrap back to a at position 0, so ChangedAt is the
        // time of the third step.
        state = PlaylistScheduler.Advance(Cycle, state, T0.AddMinutes(30));
        state = PlaylistScheduler.Advance(Cycle, state, T0.AddMinutes(60));
        state = PlaylistScheduler.Advance(Cycle, state, T0.AddMinutes(90));

        Assert.Equal(("a", 0, T0.AddMinutes(90)), (state.CurrentId, state.Position, state.ChangedAt));
    }

    [Fact]
    public void IsDue_clamps_a_zero_interval_and_never_moves_one_item_or_none()
    {
        // A zero interval is treated as one minute: 59 seconds after start is not due, and 60
        // seconds is.
        var fast = Cycle with { IntervalMinutes = 0 };
        var state = PlaylistScheduler.Start(fast, T0, 1);
        var single = new Playlist("One", ["a"]);

        Assert.False(PlaylistScheduler.IsDue(fast, state, T0.AddSeconds(59)));
        Assert.True(PlaylistScheduler.IsDue(fast, state, T0.AddMinutes(1)));
        // A one-item playlist is never due, even a day later.
        Assert.False(PlaylistScheduler.IsDue(single, PlaylistScheduler.Start(single, T0, 1), T0.AddDays(1)));
        // Nothing playable: never due, so the manager does not spin on it.
        Assert.False(PlaylistScheduler.IsDue(Cycle, PlaylistScheduler.Start(Cycle, T0, 1, _ => false), T0.AddDays(1)));
    }

    [Fact]
    public void A_shuffled_playlist_is_reproducible_and_never_repeats_at_a_pass_boundary()
    {
        var ids = new[] { "a", "b", "c", "d", "e" };
        var shuffled = new Playlist("S", ids) { Shuffle = true };

        // The negative seed is reinterpreted unchecked as a ulong, and the order must match
        // ShuffleOrder on the same ids and value, so the shuffle depends only on those inputs.
        var state = PlaylistScheduler.Start(shuffled, T0, seed: -7);
        Assert.Equal(PlaylistScheduler.ShuffleOrder(ids, unchecked((ulong)-7), null), state.Order);
        // Sorting both sides proves the shuffled order is a permutation: no id lost or doubled.
        Assert.Equal(ids.Order(), state.Order.Order());

        // Two items: without the bar every other pass boundary would repeat the wallpaper.
        var pair = new Playlist("P", ["x", "y"]) { Shuffle = true, IntervalMinutes = 1 };
        // Forty one-minute advances over two items cross many pass boundaries, and every step must
        // change the current id.
        var s = PlaylistScheduler.Start(pair, T0, 3);
        for (var minute = 1; minute <= 40; minute++)
        {
            var next = PlaylistScheduler.Advance(pair, s, T0.AddMinutes(minute));
            Assert.NotEqual(s.CurrentId, next.CurrentId);
            s = next;
        }
    }

    [Fact]
    public void SplitMix64_and_Fnv1a64_give_the_published_values()
    {
        var rng = new SplitMix64(0);
        // Two consecutive draws from seed 0 and the hash of "a" are fixed, so any change to the
        // generator or the hash fails here and would alter every stored shuffle.
        Assert.Equal(0xE220A8397B1DCDAFUL, rng.Next());
        Assert.Equal(0x6E789E6AA1B965F4UL, rng.Next());
        Assert.Equal(0xAF63DC4C8601EC8CUL, SplitMix64.Fnv1a64("a"));
    }

    [Fact]
    public void A_schedule_follows_the_clock_and_wraps_past_midnight()
    {
        // At 10:00 the 09:00 entry is in force, so the start is "light".
        var state = PlaylistScheduler.Start(Cut, T0, 1);
        Assert.Equal("light", state.CurrentId);
        // At 20:59 the 21:00 entry has not yet arrived, so the state is not due.
        Assert.False(PlaylistScheduler.IsDue(Cut, state, T0.Date.AddHours(20).AddMinutes(59)));

        state = PlaylistScheduler.Advance(Cut, state, T0.Date.AddHours(21));
        Assert.Equal("dark", state.CurrentId);
        // 03:00 the next day: the 21:00 entry still holds.
        Assert.Equal("dark", PlaylistScheduler.ScheduledItem(Cut, T0.Date.AddDays(1).AddHours(3), ["light", "dark"]));
        // An entry whose item is not available is skipped; none available falls back to the first id.
        Assert.Equal("light", PlaylistScheduler.ScheduledItem(Cut, T0.Date.AddHours(22), ["light"]));
        // At 10:00 the schedule names "light", but only "other" is available, so the fallback
        // returns it.
        Assert.Equal("other", PlaylistScheduler.ScheduledItem(Cut, T0, ["other"]));
    }

    [Fact]
    public void AdvanceAvoiding_skips_ids_it_cannot_show_and_says_when_nothing_is_left()
    {
        var state = PlaylistScheduler.Start(Cycle, T0, 1);
        var due = T0.AddMinutes(30);

        // From "a" at position 0, with "b" excluded, the step skips to "c" at position 2 and
        // reports it as shown.
        var (next, shown) = PlaylistScheduler.AdvanceAvoiding(Cycle, state, due, new HashSet<string> { "b" });
        Assert.True(shown);
        Assert.Equal(("c", 2), (next.CurrentId, next.Position));

        // With every other item excluded, nothing can be shown, and the state comes back
        // unchanged.
        var (same, none) = PlaylistScheduler.AdvanceAvoiding(Cycle, state, due, new HashSet<string> { "b", "c" });
        Assert.False(none);
        Assert.Equal(state, same);

        // A schedule still moves to what the clock names, but reports it cannot be shown.
        var cut = PlaylistScheduler.Start(Cut, T0, 1);
        // A schedule takes the clock's item even when it is excluded, and only the flag reports
        // that it cannot be shown.
        var (night, nightShown) = PlaylistScheduler.AdvanceAvoiding(Cut, cut, T0.Date.AddHours(21), new HashSet<string> { "dark" });
        Assert.Equal("dark", night.CurrentId);
        Assert.False(nightShown);
    }

    /// <summary>
    /// Accepted forms are a bare hour, padding spaces, a dot separator, and four digits with no
    /// separator.
    /// </summary>
    [Theory]
    [InlineData("7", 7, 0)]
    [InlineData(" 7:30 ", 7, 30)]
    [InlineData("07.30", 7, 30)]
    [InlineData("0730", 7, 30)]
    public void TryParseTime_reads_the_typed_spellings(string text, int hour, int minute)
    {
        Assert.True(ScheduleEditing.TryParseTime(text, out var time));
        Assert.Equal(new TimeOnly(hour, minute), time);
    }

    [Theory]
    [InlineData("")]
    [InlineData("24:00")]
    [InlineData("1pm")]
    public void TryParseTime_refuses_what_is_not_a_wall_clock_time(string text)
    {
        // Empty text, hour 24 and an am/pm suffix are all refused.
        Assert.False(ScheduleEditing.TryParseTime(text, out _));
    }

    [Fact]
    public void Build_sorts_the_rows_or_names_the_first_problem()
    {
        // Rows given as 21:00 then 9 come back sorted by time, with a null Error.
        var (schedule, error) = ScheduleEditing.Build([("21:00", "dark"), ("9", "light")]);
        Assert.Null(error);
        Assert.Equal(new[] { new ScheduleEntry(new TimeOnly(9, 0), "light"), new ScheduleEntry(new TimeOnly(21, 0), "dark") }, schedule);

        // The message quotes the row trimmed of its leading space, and the valid 09:00 row before
        // it does not stop the report.
        Assert.Contains("'25:00' is not a time", ScheduleEditing.Build([("09:00", "a"), (" 25:00", "b")]).Error);
        Assert.Contains("09:00 entry has no wallpaper", ScheduleEditing.Build([("9:00", "")]).Error);
        // "9" and "09.00" both parse to 09:00, so duplicates are caught by parsed time, not by
        // text.
        Assert.Contains("two entries start at 09:00", ScheduleEditing.Build([("9", "a"), ("09.00", "b")]).Error);
    }
}
