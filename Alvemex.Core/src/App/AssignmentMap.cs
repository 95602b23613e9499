using Alvemex.Core.Desktop;

namespace Alvemex.Core.App;

/// <summary>What is chosen for one screen, keyed by monitor rather than by array slot.</summary>
public readonly record struct MonitorAssignment(
    string? ItemId = null,
    string? PlaylistName = null,
    bool Paused = false)
{
    /// <summary>True when the assignment chooses an item, a playlist or a pause.</summary>
    public bool SaysAnything => !string.IsNullOrWhiteSpace(ItemId)
                             || !string.IsNullOrWhiteSpace(PlaylistName)
                             || Paused;
}

/// <summary>
/// Monitor assignments as data, unit-testable without a display or a window.
///
/// <para>Setting an assignment that says nothing clears that monitor's entry instead.</para>
/// </summary>
public static class MonitorAssignments
{
    /// <summary>
    /// A shared empty map; With and Without copy before writing, so it is never changed.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, MonitorAssignment> None = new Dictionary<string, MonitorAssignment>();

    public static bool Any(IReadOnlyDictionary<string, MonitorAssignment> map) => map.Count > 0;

    /// <summary>Set <paramref name="stableId"/>, or clear it when the assignment says nothing.</summary>
    public static IReadOnlyDictionary<string, MonitorAssignment> With(
        IReadOnlyDictionary<string, MonitorAssignment> map, string stableId, MonitorAssignment assignment)
    {
        // An assignment that says nothing removes the entry, so the map never holds an empty
        // assignment.
        if (!assignment.SaysAnything) return Without(map, stableId);
        // Copies instead of mutating, so callers holding the old map keep seeing it unchanged.
        return new Dictionary<string, MonitorAssignment>(map) { [stableId] = assignment };
    }

    public static IReadOnlyDictionary<string, MonitorAssignment> Without(
        IReadOnlyDictionary<string, MonitorAssignment> map, string stableId)
    {
        // Returns the same instance when nothing changes; callers can compare references to see
        // whether anything happened.
        if (!map.ContainsKey(stableId)) return map;
        var next = new Dictionary<string, MonitorAssignment>(map);
        next.Remove(stableId);
        return next;
    }

    /// <summary>The assignment in force for a monitor, resolved by identity. Null when the map holds none for it.</summary>
    public static MonitorAssignment? EffectiveFor(
        IReadOnlyDictionary<string, MonitorAssignment> map, IReadOnlyList<MonitorInfo> present, MonitorInfo monitor)
    {
        // Lookup goes through MonitorIdentity with the screens now present, not a plain key match
        // on the monitor.
        return MonitorIdentity.TryValue(map, present, monitor, out var assignment) ? assignment : null;
    }
}
