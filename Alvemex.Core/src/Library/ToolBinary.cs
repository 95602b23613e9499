namespace Alvemex.Core.Library;

/// <summary>
/// Where a helper program (yt-dlp, ffmpeg) is resolved from — the one rule both of them
/// follow (import what is already installed, updates go into LocalApplicationData).
///
/// Order is part of the contract: the updated copy outranks the install's own binary, so an
/// update reaches users without a new release being pushed. PATH last.
/// </summary>
public static class ToolBinary
{
    /// <summary>
    /// This is the per-user folder that updates are written to; CandidatePaths ranks it first.
    /// </summary>
    public static string UpdateDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Alvemex", "bin");

    /// <summary>Every place worth looking, in priority order.</summary>
    public static IReadOnlyList<string> CandidatePaths(
        string executableName, string updateDirectory, string appDirectory, string? pathVariable)
    {
        var paths = new List<string>();
        if (!string.IsNullOrWhiteSpace(updateDirectory))
            paths.Add(Path.Combine(updateDirectory, executableName));
        if (!string.IsNullOrWhiteSpace(appDirectory))
            paths.Add(Path.Combine(appDirectory, executableName));
        // Empty PATH segments such as ";;" are skipped, and quoted entries are unquoted, because
        // Path.Combine would otherwise keep the quotes.
        foreach (var directory in (pathVariable ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = directory.Trim().Trim('"');
            if (trimmed.Length > 0)
                paths.Add(Path.Combine(trimmed, executableName));
        }
        return paths;
    }

    /// <summary>First candidate that exists. Pure, so the order is testable without a PATH.</summary>
    public static string? Resolve(IEnumerable<string> candidates, Func<string, bool> exists)
    {
        // Duplicate candidates are harmless, since the first one that exists wins.
        foreach (var candidate in candidates)
        {
            bool found;
            // A probe that throws, such as a malformed path or denied access, counts as "not here"
            // and does not abort the lookup.
            try { found = exists(candidate); }
            catch { continue; }
            if (found) return candidate;
        }
        return null;
    }

    /// <summary>The real lookup: the updated copy, then the install's, then PATH.</summary>
    public static string? Locate(string executableName) => Resolve(
        CandidatePaths(executableName, UpdateDirectory, AppContext.BaseDirectory,
            Environment.GetEnvironmentVariable("PATH")),
        File.Exists);
}

public static class YtDlpBinary
{
    public const string ExecutableName = "yt-dlp.exe";

    public static string UpdateDirectory => ToolBinary.UpdateDirectory;

    public static IReadOnlyList<string> CandidatePaths(
        string updateDirectory, string appDirectory, string? pathVariable)
        => ToolBinary.CandidatePaths(ExecutableName, updateDirectory, appDirectory, pathVariable);

    public static string? Resolve(IEnumerable<string> candidates, Func<string, bool> exists)
        => ToolBinary.Resolve(candidates, exists);

    public static string? Locate() => ToolBinary.Locate(ExecutableName);
}

public static class FfmpegBinary
{
    public const string ExecutableName = "ffmpeg.exe";

    public static IReadOnlyList<string> CandidatePaths(
        string updateDirectory, string appDirectory, string? pathVariable)
        => ToolBinary.CandidatePaths(ExecutableName, updateDirectory, appDirectory, pathVariable);

    public static string? Locate() => ToolBinary.Locate(ExecutableName);
}
