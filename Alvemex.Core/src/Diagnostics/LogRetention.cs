/*
 * Yields the paths whose last write time falls before keepDays days earlier than now; it runs
 * lazily, each time the result is enumerated.
 */
namespace Alvemex.Core.Diagnostics;

/// <summary>
/// Decides which session logs have aged out.
/// </summary>
public static class LogRetention
{
    public static IEnumerable<string> Expired(IEnumerable<(string Path, DateTime LastWriteUtc)> files, int keepDays, DateTime now)
    {
        // A negative keepDays yields nothing; otherwise the cutoff would land in the future and
        // every file would expire.
        if (keepDays < 0)
        {
            yield break;
        }

        DateTime cutoff = now.AddDays(-keepDays);
        foreach ((string path, DateTime modifiedUtc) in files)
        {
            // The comparison is strict, so a file written exactly at the cutoff is kept.
            if (modifiedUtc < cutoff)
            {
                yield return path;
            }
        }
    }
}
