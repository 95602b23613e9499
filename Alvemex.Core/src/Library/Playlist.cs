using System.Text.Json.Serialization;

namespace Alvemex.Core.Library;

/// <summary>
/// A named selection of library items cycled on the wall by an interval.
/// A playlist with a non-empty <see cref="Schedule"/> is a CUT instead: a timeline the user draws over the day,
/// where the wall clock decides which item plays.
/// </summary>
/// <param name="ItemIds">Exact library item ids. Order defines the cycle.</param>
public sealed record Playlist(
    string Name,
    IReadOnlyList<string> ItemIds)
{
    /// <summary>Minutes between changes in a plain cycle.</summary>
    public int IntervalMinutes { get; init; } = 30;

    public bool Shuffle { get; init; }

    /// <summary>
    /// Empty = plain cycle on <see cref="IntervalMinutes"/>; non-empty = a CUT that follows the wall clock.
    /// </summary>
    public IReadOnlyList<ScheduleEntry> Schedule { get; init; } = [];

    /// <summary>True when this playlist is a CUT: the day-timeline overlay (hh:mm → item), not an interval cycle.</summary>
    [JsonIgnore] public bool IsScheduled => Schedule.Count > 0;

    /// <summary>
    /// Lists are compared item by item; the default record equality would compare list references
    /// only.
    /// </summary>
    public bool Equals(Playlist? other) =>
        other is not null && Name == other.Name && IntervalMinutes == other.IntervalMinutes && Shuffle == other.Shuffle
        && ItemIds.SequenceEqual(other.ItemIds) && Schedule.SequenceEqual(other.Schedule);

    /// <summary>
    /// Only the list counts go into the hash, which is consistent with Equals because equal lists
    /// have equal counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Name, IntervalMinutes, Shuffle, ItemIds.Count, Schedule.Count);
}

/// <summary>
/// Runtime state of one playlist: which item it is currently on, since when, where in the shuffled deck, and the deck order itself.
/// </summary>
public readonly record struct PlaylistState(string? CurrentId, DateTime ChangedAt, int Position, IReadOnlyList<string> Order)
{
    /// <summary>
    /// Order is compared by content, the same reason as Playlist.Equals.
    /// </summary>
    public bool Equals(PlaylistState other) =>
        CurrentId == other.CurrentId && ChangedAt == other.ChangedAt && Position == other.Position && Order.SequenceEqual(other.Order);

    /// <summary>
    /// Order is left out of the hash; equal states still hash the same.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(CurrentId, ChangedAt, Position);
}
