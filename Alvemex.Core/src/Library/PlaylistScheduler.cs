namespace Alvemex.Core.Library;

/// <summary>
/// Decides which wallpaper a playlist shows "now", and when it is next due. No UI, no timers,
/// no player calls — the host polls <see cref="IsDue"/> once a minute and applies the answer,
/// acting only when the id changes.
///
/// Two modes, picked by whether the playlist has a schedule:
///
///   Interval — cycle <see cref="Playlist.ItemIds"/>, advancing every
///   <see cref="Playlist.IntervalMinutes"/>. With <see cref="Playlist.Shuffle"/> the order is a
///   permutation, re-drawn at the end of each pass with the last played item barred from
///   opening the next pass — without that bar a small playlist plays the same wallpaper at
///   every pass boundary while still passing "no repeat within a pass".
///
///   Scheduled — show the entry whose <see cref="ScheduleEntry.From"/> most recently passed
///   ("09:00 light, 21:00 dark" holds dark from 21:00 until 09:00). No repeat logic needed:
///   the clock does the cycling, and a repeat is what the user scheduled.
///
/// PURE: "now" and the shuffle seed are passed in. (Decide what to change as a
/// pure function, perform it elsewhere: the host does the enqueueing.)
/// </summary>
public static class PlaylistScheduler
{
    /// <summary>
    /// State for a playlist that starts playing: the first item the playlist WOULD show.
    /// When nothing is playable the state is empty and the manager ends the playlist.
    /// </summary>
    public static PlaylistState Start(
        Playlist playlist, DateTime now, int seed, Func<string, bool>? available = null)
    {
        // An id the availability check rejects is dropped for the whole run, so Order only holds
        // ids that were playable when the playlist started; with no check given, every id counts
        // as playable.
        var playable = playlist.ItemIds.Where(id => available?.Invoke(id) ?? true).ToList();
        // Position -1 plus an empty Order is the "nothing playable" state that IsDue reads as
        // never due.
        if (playable.Count == 0) return new PlaylistState(null, now, -1, Array.Empty<string>());

        if (playlist.IsScheduled)
        {
            // Position stays -1 for a scheduled playlist because the clock, not a cursor, picks
            // the item.
            return new PlaylistState(ScheduledItem(playlist, now, playable), now, -1, playable);
        }

        // The seed is cast straight to ulong, so a negative int seed still gives a valid,
        // reproducible order.
        var order = playlist.Shuffle ? ShuffleOrder(playable, (ulong)seed, null) : playable;
        return new PlaylistState(order[0], now, 0, order);
    }

    /// <summary>True when the wallpaper it shows should change: the schedule has a new
    /// current entry, or the interval has elapsed since this item appeared. A playlist with
    /// nothing playable is never due — the manager must not spin on it.</summary>
    public static bool IsDue(Playlist playlist, PlaylistState state, DateTime now)
    {
        if (state.Order.Count == 0) return false;

        if (playlist.IsScheduled)
            return ScheduledItem(playlist, now, state.Order) != state.CurrentId;

        // One item that plays for good has nothing to advance to.
        if (state.Order.Count == 1) return false;
        // An interval of zero or less is clamped to one minute, so a bad setting cannot make the
        // playlist due on every poll.
        return now - state.ChangedAt >= TimeSpan.FromMinutes(Math.Max(1, playlist.IntervalMinutes));
    }

    /// <summary>The state a new item appears in. Interval playlists step forward one (and the
    /// element returns in a different permutation when a shuffled pass wraps); scheduled
    /// playlists show whatever the clock names.</summary>
    public static PlaylistState Advance(Playlist playlist, PlaylistState state, DateTime now)
    {
        if (!IsDue(playlist, state, now)) return state;

        if (playlist.IsScheduled)
        {
            // Position is meaningless for a clock-driven playlist.
            return state with { CurrentId = ScheduledItem(playlist, now, state.Order), ChangedAt = now };
        }

        // Position only ever moves forward by one; reaching Order.Count is what marks the end of a
        // pass.
        var position = state.Position + 1;
        var order = state.Order;
        if (position >= order.Count)
        {
            position = 0;
            if (playlist.Shuffle)
                order = ShuffleOrder(order, ReshuffleSeed(state.CurrentId, now), avoidFirst: state.CurrentId);
        }
        return new PlaylistState(order[position], now, position, order);
    }

    /// <summary>
    /// Advance, but never to an item the manager could not enqueue (filtered away, at the
    /// wallpaper cap). Returns false when nothing can be shown: the caller ends the playlist
    /// rather than polling it every minute.
    /// </summary>
    public static (PlaylistState State, bool Shown) AdvanceAvoiding(
        Playlist playlist, PlaylistState state, DateTime now, IReadOnlySet<string> avoid)
    {
        if (!IsDue(playlist, state, now)) return (state, false);

        if (playlist.IsScheduled)
        {
            var next = Advance(playlist, state, now);
            return (next, !avoid.Contains(next.CurrentId));
        }

        var order = state.Order;
        if (order.Count == 0) return (state, false);
        var position = state.Position;
        // Two full laps are allowed because a shuffled wrap can swap in a new order halfway
        // through, so one lap could miss items that only appear after the re-draw.
        for (var step = 0; step < 2 * order.Count; step++)
        {
            position++;
            if (position >= order.Count)
            {
                position = 0;
                if (playlist.Shuffle)
                    order = ShuffleOrder(state.Order, ReshuffleSeed(state.CurrentId, now), avoidFirst: state.CurrentId);
            }
            var id = order[position];
            // The current id is skipped as well, so a successful advance never reports "shown"
            // while the wallpaper stays the same.
            if (avoid.Contains(id) || id == state.CurrentId) continue;
            return (new PlaylistState(id, now, position, order), true);
        }
        // Every item was either avoided or is the current one, for example a two-item list with
        // the other item at the cap.
        return (state, false);
    }

    /// <summary>The entry whose From is the latest at or before now, wrapping past midnight
    /// to the last entry of the day (the only one that can be "before From" here).</summary>
    public static string ScheduledItem(Playlist playlist, DateTime now, IReadOnlyList<string> available)
    {
        var items = playlist.Schedule
            .Where(e => available.Contains(e.ItemId))
            .OrderBy(e => e.From)
            .ToList();
        // When no schedule entry names an available item, this falls back to the first available
        // id so the result is never null.
        if (items.Count == 0) return available[0];

        var timeOfDay = TimeOnly.FromDateTime(now);
        var running = items.Where(e => e.From <= timeOfDay).ToList();
        // If no entry has started yet today, the latest entry is still running from last night.
        // For example, with 09:00 and 21:00 at 03:00, the 21:00 entry applies.
        return (running.Count > 0 ? running[^1] : items[^1]).ItemId;
    }

    /// <summary>
    /// Fisher-Yates over SplitMix64, so a shuffle order is reproducible from its seed and
    /// testable without a real RNG. When avoidFirst names the
    /// element the order would open with — the element the last pass ended on — it moves to
    /// the end instead (with 2+ items), so no wallpaper repeats at a pass boundary.
    /// </summary>
    public static List<string> ShuffleOrder(IReadOnlyList<string> ids, ulong seed, string? avoidFirst)
    {
        var order = ids.ToList();
        var rng = new SplitMix64(seed);
        for (var i = order.Count - 1; i > 0; i--)
        {
            // The modulo bias is negligible because i+1 is tiny next to 2^64.
            var j = (int)(rng.Next() % (ulong)(i + 1));
            (order[i], order[j]) = (order[j], order[i]);
        }
        // Move the bar rather than re-draw: a rejected permutation would otherwise make the
        // sequence depend on how many draws the bar happened to force.
        if (order.Count > 1 && order[0] == avoidFirst)
            (order[0], order[^1]) = (order[^1], order[0]);
        return order;
    }

    /// <summary>
    /// Seed for a pass re-draw: the Id folded into one ulong, mixed with the number of
    /// seconds since 1970 — distinct per pass boundary, still time-dependent so two runs of
    /// the same playlist do not open on the same wallpaper.
    /// </summary>
    public static ulong ReshuffleSeed(string? currentId, DateTime now) =>
        SplitMix64.Fnv1a64(currentId ?? "") ^ (ulong)(long)(now - DateTime.UnixEpoch).TotalSeconds;
}
