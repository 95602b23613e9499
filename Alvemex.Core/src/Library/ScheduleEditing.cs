namespace Alvemex.Core.Library;

/// <summary>
/// The schedule grid's contract: parse what the user typed into a time, and turn a whole
/// grid into either a schedule the manager can trust or ONE sentence naming what's wrong
/// with it. PURE — nothing here knows what a control is (every piece of behaviour
/// worth defining gets a pure function with tests, i.e. one that works without a running app).
/// </summary>
public static class ScheduleEditing
{
    // Every spelling a UK/EU keyboard produces for a wall-clock time. Hours 0-23, minutes
    // 00-59 — anything the user typed outside that (33:61, 1pm) is rejected rather than
    // "fixed up", because silently rewriting what someone typed about the time BEFORE their
    // vacation is exactly the no-silent-invention rule this app holds itself to.
    private static readonly string[] Formats = ["H:mm", "HH:mm", "H.mm", "HH.mm", "Hmm", "%H"];

    public static bool TryParseTime(string text, out TimeOnly time)
    {
        time = default;
        text = text.Trim();
        // An empty or whitespace-only entry is rejected before any format is tried, so a blank
        // cell never parses as midnight.
        if (text.Length == 0) return false;
        // Formats are tried in order and the first exact match wins; "%H" takes a bare hour, so
        // "7" becomes 07:00.
        foreach (var format in Formats)
        {
            if (TimeOnly.TryParseExact(text, format,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out time))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Rows of raw text in, a schedule sorted by start time out, or the first problem as a
    /// sentence.
    /// </summary>
    public static (IReadOnlyList<ScheduleEntry>? Schedule, string? Error) Build(
        IEnumerable<(string TimeText, string? ItemId)> rows)
    {
        var entries = new List<ScheduleEntry>();
        foreach (var (timeText, itemId) in rows)
        {
            if (!TryParseTime(timeText, out var time))
                return (null, $"'{timeText.Trim()}' is not a time — use HH:mm, e.g. 07:30");
            if (string.IsNullOrEmpty(itemId))
                return (null, $"the {time:HH\\:mm} entry has no wallpaper chosen");
            // Duplicate start times are refused because ScheduledItem could not tell which of the
            // two entries was meant.
            if (entries.Any(e => e.From == time))
                return (null, $"two entries start at {time:HH\\:mm}");
            entries.Add(new ScheduleEntry(time, itemId));
        }
        // The schedule comes back sorted whatever order the rows were typed in; an empty grid
        // gives an empty schedule with no error.
        return (entries.OrderBy(e => e.From).ToList(), null);
    }
}
