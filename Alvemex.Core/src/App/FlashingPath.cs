namespace Alvemex.Core.App;

/// <summary>A file remembered as flashing: when it was seen and its peak rate of flashes per second.</summary>
public sealed record FlashingPath(string Path, DateTime FlashedAt, int PeakFlashesPerSecond)
{
    /// <summary>The remembered entry for <paramref name="path"/>, compared case-insensitively, or null.</summary>
    public static FlashingPath? Find(IReadOnlyList<FlashingPath> known, string? path)
    {
        // A null path matches no entry rather than reaching the comparison.
        if (path is null)
            return null;
        // Paths are compared ordinal and case-insensitive, so "C:\A.mp4" and "c:\a.mp4" count as
        // one file. The first match wins, which is the newest entry when the list was built by
        // Remember.
        return known.FirstOrDefault(k => string.Equals(k.Path, path, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The list with <paramref name="path"/> put first, any older entry for it dropped, and at most <paramref name="keep"/> entries.</summary>
    public static IReadOnlyList<FlashingPath> Remember(IReadOnlyList<FlashingPath> known, string path, DateTime when, int peak, int keep = 50) =>
        new[] { new FlashingPath(path, when, peak) }
            .Concat(known.Where(k => !string.Equals(k.Path, path, StringComparison.OrdinalIgnoreCase)))
            .Take(keep)
            .ToList();
}
