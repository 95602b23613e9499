namespace Alvemex.Core.Library;

/// <summary>What one clip will cost before Alvemex commits to building it, held as data.</summary>
public readonly record struct PingPongCost(
    long DiskBytes,
    long DiskWhileBuildingBytes,
    double FastSeconds,
    double SlowSeconds)
{
    /// <summary>
    /// States both the disk cost and the build time as real numbers, in
    /// seconds or minutes, rather than as vague words.
    /// </summary>
    public string Describe()
    {
        var disk = $"About {Megabytes(DiskBytes)} MB on disk once built";
        // The while-building figure is shown only when it differs. Cost always makes it 1.5 times
        // the final size, so it normally appears.
        if (DiskWhileBuildingBytes > DiskBytes)
            disk += $" ({Megabytes(DiskWhileBuildingBytes)} MB while it builds)";
        return $"{disk}, and roughly {Span(FastSeconds)} to {Span(SlowSeconds)} to build, "
            + "depending on whether your graphics card can encode video.";
    }

    /// <summary>
    /// Rounds to the nearest megabyte by adding half a MiB before dividing, and never reports 0.
    /// Example: 1.4 MiB gives 1, 1.6 MiB gives 2, 100 bytes gives 1.
    /// </summary>
    static long Megabytes(long bytes) => Math.Max(1, (bytes + 524_288) / 1_048_576);

    /// <summary>
    /// How long a build takes. Whole seconds below a minute, never fewer than
    /// one; a minute or more is said in whole minutes, rounded up.
    /// </summary>
    static string Span(double seconds)
    {
        if (seconds < 60)
        {
            // Math.Round uses banker's rounding, so 2.5 seconds reads as 2 and 3.5 as 3. Anything
            // under half a second still reads as 1 second.
            var s = Math.Max(1, Math.Round(seconds));
            return $"{s} second{(s == 1 ? "" : "s")}";
        }
        // Example: 61 seconds reads as 2 minutes, and exactly 120 reads as 2 minutes.
        var minutes = Math.Ceiling(seconds / 60);
        return $"{minutes} minute{(minutes == 1 ? "" : "s")}";
    }
}

/// <summary>
/// Forward-then-backward copy of a looping clip, so its loop point no longer
/// decodes from a keyframe.
///
/// The copy is REAL work and not instant: building it takes roughly 0.25
/// seconds per clip second with a hardware encoder and about 2 with the
/// software fallback - half a minute to four minutes for a two-minute clip.
/// It must never cost 30 seconds of planning to save 10. So Alvemex
/// rebuilds without asking only when the build is measurably short, and
/// offers it otherwise.
///
/// Apart from ForgetSource, this stays a model: it builds ffmpeg arguments
/// and parses ffmpeg output, and runs no process itself.
/// </summary>
public static class PingPong
{
    /// <summary>Bumping this is the whole invalidation story: a stale copy never matches.</summary>
    public const int SchemaVersion = 3;

    /// <summary>
    /// The longest clip Alvemex will reverse, ten minutes. Longer clips simply
    /// loop as they are.
    /// </summary>
    public const double MaxClipSeconds = 600;

    /// <summary>
    /// The two estimates the pill can speak, measured in hardware H.264 and
    /// software openh264. They are measurements; a GPU can still beat the fast
    /// one, and a very short clip still pays process startup, so the pill says
    /// both ends of the range.
    /// </summary>
    public const double FastBuildSecondsPerClipSecond = 0.25;
    public const double SlowBuildSecondsPerClipSecond = 2.0;

    /// <summary>The shortest segment Assess plans, whatever the memory budget allows.</summary>
    public const double MinSegmentSeconds = 2.0;

    /// <summary>
    /// The share of the memory budget the reversed segment may hold.
    /// </summary>
    public const double MemoryHeadroom = 0.6;

    /// <summary>1080p, assumed where a clip's size is not known.</summary>
    public const int UnknownWidth = 1920, UnknownHeight = 1080;

    /// <summary>How long a build may take before it is offered rather than started.</summary>
    public const double DefaultRebuildWithoutAskingSeconds = 120;

    public static long BytesPerSecond(int width, int height, double fps)
        => (long)((long)UnknownSafe(width, UnknownWidth) * UnknownSafe(height, UnknownHeight) * 3 / 2
           * Math.Max(1, fps));

    static int UnknownSafe(int value, int assumed) => value > 0 ? value : assumed;

    public static PingPongPlan Assess(
        double durationSeconds,
        int width,
        int height,
        double fps,
        long memoryBudgetBytes,
        long freeDiskBytes,
        long sourceBytes,
        double startSeconds = 0)
    {
        if (!double.IsFinite(durationSeconds) || durationSeconds <= 0)
            return new PingPongPlan(false, "Alvemex does not know how long this clip is yet.", 0, 0, 0, 0, 0);

        // A long loop reverses for nothing audible and costs its full length in
        // disk and milliseconds. Refuse it outright rather than let a "5-hour
        // timelapse" wallpaper build a 30 GB segment.
        if (durationSeconds > MaxClipSeconds)
            return new PingPongPlan(false,
                $"This clip is too long to reverse (over {MaxClipSeconds / 60:0} minutes). "
                + "Ping-pong suits short loops; a clip this long can simply loop as it is.",
                durationSeconds, 0, 0, 0, 0);

        // Three passes above the clip itself: the decode, the reversed temp, and
        // the assembled copy, which exist together until the temp is deleted.
        var unpackedPasses = Math.Max(1, sourceBytes) * 3;
        if (freeDiskBytes < unpackedPasses)
            return new PingPongPlan(false,
                $"There is not enough disk space: about {unpackedPasses / 1024 / 1024} MB is needed while it builds.",
                durationSeconds, 0, 0, 0, 0);

        var perSecond = BytesPerSecond(width, height, fps);
        // The memory budget is floored at one byte, so a zero or negative budget still plans a
        // segment. Example: a 1 GB budget at 1080p and 30 fps is about 93 MB of raw frames per
        // second, so about 6.9 seconds fit in 60% of it.
        var maxKeep = Math.Max(1, memoryBudgetBytes) * MemoryHeadroom / perSecond;
        // The minimum wins over the memory limit, so a small budget still gets a two-second
        // segment even though that exceeds the headroom.
        var segment = Math.Max(maxKeep, MinSegmentSeconds);

        // Whole frames, so the frame that leads into the loop point is in the
        // buffer and the junction does not stutter. Rounding down, so the
        // segment still fits the headroom computed above.
        if (fps > 0)
            segment = Math.Max(1, Math.Floor(segment * fps)) / fps;

        // The clamp comes after the frame rounding, so a clip shorter than the segment keeps its
        // own length, which need not be a whole number of frames.
        segment = Math.Min(segment, durationSeconds);

        return new PingPongPlan(true, null, durationSeconds, segment,
            (long)(segment * perSecond), fps, Math.Max(0, startSeconds));
    }

    /// <summary>
    /// Whether the wallpaper plays the whole source, so the reversed tail can be
    /// appended and the copy can replace the original outright. With a trim
    /// it cannot: the clip ends at Out, not at clip end.
    /// </summary>
    public static bool ForwardIsWholeSource(double trimStart, double trimEnd, double durationSeconds)
        => trimStart <= 0.001
           && (double.IsInfinity(trimEnd) || durationSeconds <= 0 || trimEnd >= durationSeconds - 0.05);

    /// <summary>
    /// The length the preview's target is derived from:
    /// two forward passes minus the frame they share.
    /// </summary>
    public static double ExpectedSeconds(double sourceSeconds, double fps)
        => Math.Max(0, (sourceSeconds * 2) - (fps > 0 ? 1 / fps : 0));

    /// <summary>
    /// What happens once a trimmed edit has settled and Ping-Pong is on.
    /// The decision tree is SPECIFIED BEHAVIOUR, not
    /// presentation: it is what keeps "never spend 30 seconds to save 10" true.
    /// The caller supplies <paramref name="rebuildWithoutAskingSeconds"/> from
    /// Settings, so this stays a pure model with no I/O of its own.
    /// </summary>
    public static AfterEdit WhatToDoAfterEdit(
        bool pingPongEnabled,
        bool haveUsableCopy,
        double keptSeconds,
        long sourceBytes,
        double rebuildWithoutAskingSeconds)
    {
        // The Nothing check runs before the length check, so a disabled feature or a usable copy
        // never leads to AskLater.
        if (!pingPongEnabled || haveUsableCopy)
            return AfterEdit.Nothing;
        // NaN, infinity and zero all mean the length is not known yet, never that the clip is
        // empty.
        if (keptSeconds <= 0 || !double.IsFinite(keptSeconds))
            return AfterEdit.AskLater;

        // The slow estimate, not the fast one: being wrong on the long side
        // should cost a missed optimisation, never a surprise build.
        if (Cost(keptSeconds, sourceBytes).SlowSeconds <= rebuildWithoutAskingSeconds)
            return AfterEdit.RebuildNow;

        return AfterEdit.OfferRebuild;
    }

    /// <summary>
    /// How the player's reported length is to be read, phrased as a pure
    /// decision.
    /// </summary>
    public enum HostReading { Ready, Wait, PlayIt }

    public static (HostReading Reading, double Length) ReadSourceLength(
        string itemId,
        string sourcePath,
        string currentId,
        string playingPath,
        bool switching,
        double duration)
    {
        // Switching is checked first, so no length is ever read from a player that is changing
        // clips, even one already on this id.
        if (switching)
            return (HostReading.Wait, 0);
        // The id comparison ignores case, matching SamePath's treatment of file paths.
        if (!string.Equals(currentId, itemId, StringComparison.OrdinalIgnoreCase))
            return (HostReading.PlayIt, 0);

        // The player can already be on this id while it still plays another
        // file, or no file at all after a restart; the length it reports then
        // belongs to that file. So the length is trusted only when it is read
        // from the clip's own file.
        if (!SamePath(playingPath, sourcePath))
            return (HostReading.Wait, 0);

        if (!double.IsFinite(duration) || duration <= 0)
            return (HostReading.Wait, 0);
        return (HostReading.Ready, duration);
    }

    static bool SamePath(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            return false;
        try
        {
            // Comparing full paths lets relative and absolute spellings of the same file match.
            // The comparison is case-insensitive regardless of file system.
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false; // malformed paths can simply never match
        }
    }

    public static PingPongCost Cost(double durationSeconds, long sourceBytes)
    {
        var seconds = Math.Max(0, durationSeconds);
        var source = Math.Max(1, sourceBytes);
        return new PingPongCost(
            DiskBytes: source * 2,
            DiskWhileBuildingBytes: source * 3,
            FastSeconds: seconds * FastBuildSecondsPerClipSecond,
            SlowSeconds: seconds * SlowBuildSecondsPerClipSecond);
    }

    /// <summary>Model only; the caller runs ffmpeg with these arguments.</summary>
    public static string[] BuildSegmentArguments(
        string source,
        double seekSeconds,
        double lengthSeconds,
        string encoder,
        int bitrate,
        string destination,
        bool dropFirstFrame = true)
    {
        // -ss comes before -i, so ffmpeg seeks the input before decoding. The invariant format
        // keeps "1.5" from becoming "1,5" in locales with decimal commas.
        var args = new List<string>
        {
            // `-progress pipe:1`: machine-readable progress on stdout, lines like
            // `out_time_ms=1234567`, which drive the pill's percentage.
            // Error-only log level keeps stderr small.
            "-y", "-loglevel", "error", "-progress", "pipe:1",
            "-ss", seekSeconds.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture),
            "-t", lengthSeconds.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture),
            "-i", source, "-an",
            "-vf", dropFirstFrame
                ? "reverse,trim=start_frame=1,setpts=PTS-STARTPTS"
                : "reverse,setpts=PTS-STARTPTS",
            "-c:v", encoder
        };
        args.AddRange(RateControlArguments(encoder, bitrate));
        // yuv420p and +faststart are added after the rate flags so the destination is always the
        // last argument.
        args.AddRange(["-pix_fmt", "yuv420p", "-movflags", "+faststart", destination]);
        return args.ToArray();
    }

    /// <summary>
    /// Same decode rules as the reversed builder, without `reverse`.
    /// A source that cannot be safely reversed can still use Forward mode.
    /// </summary>
    public static string[] BuildForwardArguments(
        string source,
        double seekSeconds,
        double lengthSeconds,
        string encoder,
        int bitrate,
        string destination)
    {
        var args = new List<string>
        {
            "-y", "-loglevel", "error", "-progress", "pipe:1",
            "-ss", seekSeconds.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture),
            "-t", lengthSeconds.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture),
            "-i", source, "-an",
            "-vf", "setpts=PTS-STARTPTS",
            "-c:v", encoder
        };
        args.AddRange(RateControlArguments(encoder, bitrate));
        args.AddRange(["-pix_fmt", "yuv420p", "-movflags", "+faststart", destination]);
        return args.ToArray();
    }

    /// <summary>
    /// Each encoder takes its own flags, and ffmpeg REJECTS the rest. The
    /// hardware encoders get a quality setting; every other encoder, openh264
    /// among them, gets a target bitrate.
    /// </summary>
    public static string[] RateControlArguments(string encoder, int bitrate) => encoder switch
    {
        "h264_nvenc" => ["-rc", "vbr", "-cq", "23"],
        "h264_qsv" => ["-global_quality", "23"],
        "h264_amf" => ["-rc", "cqp", "-qp_i", "23", "-qp_p", "23"],
        _ => ["-b:v", bitrate.ToString(System.Globalization.CultureInfo.InvariantCulture)]
    };

    /// <summary>
    /// Hardware first, everywhere, then the software encoder that always
    /// works. libx264 is deliberately absent: it is GPL.
    /// </summary>
    public static string[] EncoderChain() =>
        ["h264_nvenc", "h264_qsv", "h264_amf", "h264_mf", "libopenh264"];

    /// <summary>
    /// Concat-demuxer list: the forward parts in order, then the reversed
    /// parts from last to first, so playback runs forward and then backward
    /// to where it began.
    /// </summary>
    public static IReadOnlyList<string> ConcatListLines(
        IReadOnlyList<string> forwardParts,
        IReadOnlyList<string> reversedParts)
    {
        // Inside single quotes the concat list cannot escape a quote, so each ' closes the quote,
        // adds an escaped quote and reopens it. Example: it's becomes 'it'\''s'.
        static string Quote(string path) => "file '" + path.Replace("'", "'\\''") + "'";

        var lines = new List<string>(forwardParts.Count + reversedParts.Count);
        foreach (var f in forwardParts)
            lines.Add(Quote(f));

        // Iterating backwards makes the reversed part made from the clip's end play first,
        // straight after the forward parts finish.
        for (var r = reversedParts.Count - 1; r >= 0; r--)
            lines.Add(Quote(reversedParts[r]));

        return lines;
    }

    public static string[] BuildConcatArguments(string listFile, string destination)
        => ["-y", "-loglevel", "error", "-f", "concat", "-safe", "0",
            "-i", listFile, "-c", "copy", "-an", "-movflags", "+faststart", destination];

    /// <summary>
    /// Under LocalApplicationData's Alvemex cache. The trim is part of the
    /// name: one source trimmed four ways is four copies,
    /// and LRU eviction is per copy. Decimal commas become dots, so the name
    /// does not depend on the culture.
    /// </summary>
    public static string CachePath(string localAppDataAlvemex, string sourceSha256, double trimStart, double trimEnd)
    {
        // Only the first 16 hex characters of the hash name the file, and ForgetSource must cut
        // them the same way or it will miss copies.
        var id = sourceSha256.Length > 16 ? sourceSha256[..16] : sourceSha256;
        // An open-ended trim is written "end". Example: trim 1.5 to 10 gives 1.5-10, while 0 to
        // infinity gives 0-end.
        var trim = double.IsInfinity(trimEnd) ? $"{trimStart:0.##}-end" : $"{trimStart:0.##}-{trimEnd:0.##}";
        return Path.Combine(localAppDataAlvemex, "cache", "pingpong",
            $"{id}-{trim}.mp4".Replace(',', '.'));
    }

    /// <summary>
    /// Deletes every cached file of a hash so an edited source cannot keep
    /// matching its old copy by luck. Returns how many
    /// copies were removed.
    /// </summary>
    public static int ForgetSource(string localAppDataAlvemex, string sourceSha256)
    {
        try
        {
            var dir = Path.Combine(localAppDataAlvemex, "cache", "pingpong");
            if (!Directory.Exists(dir))
                return 0;
            var id = sourceSha256.Length > 16 ? sourceSha256[..16] : sourceSha256;
            var removed = 0;
            // The trailing dash keeps one hash prefix from matching a longer different id. Every
            // file with the prefix is deleted, but only .mp4 files count toward the total.
            foreach (var f in Directory.EnumerateFiles(dir, id + "-*"))
            {
                try
                {
                    File.Delete(f);
                    if (f.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
                        removed++;
                }
                catch
                {
                    // A file still being played is in use; the next clear
                    // takes it, because nothing references it any more.
                }
            }
            return removed;
        }
        catch
        {
            // Any failure to reach the directory counts as nothing removed instead of throwing.
            return 0;
        }
    }

    /// <summary>
    /// The manifest is part of the contract: a source the user edits must
    /// fall back rather than play a stale copy. Schema, hash and length must
    /// all match.
    /// </summary>
    public static bool IsValid(PingPongManifest manifest, string sourceSha256, long sourceLengthBytes)
        => manifest is
           {
               // The schema version is matched first, so a copy from an older schema is rejected
               // before its hash is compared.
               SchemaVersion: SchemaVersion
           } m
           && string.Equals(m.SourceSha256, sourceSha256, StringComparison.OrdinalIgnoreCase)
           && m.SourceLengthBytes == sourceLengthBytes;

    /// <summary>
    /// Least-recently-used copies that free <paramref name="budgetBytes"/>.
    /// Pure so the test can prove which copy
    /// goes without touching a disk.
    /// </summary>
    public static IReadOnlyList<string> Evict(
        IReadOnlyList<PingPongCacheEntry> entries,
        long budgetBytes)
    {
        // Sum can overflow with extreme sizes. Entries are taken oldest first until the total
        // fits. When two entries tie on LastUsedUtc, OrderBy keeps them in input order.
        long held = entries.Sum(e => e.Bytes);
        if (held <= budgetBytes)
            return [];

        var victims = new List<string>();
        foreach (var entry in entries.OrderBy(e => e.LastUsedUtc))
        {
            if (held <= budgetBytes) break;
            victims.Add(entry.Path);
            held -= entry.Bytes;
        }
        return victims;
    }

    /// <summary>
    /// Parses `Duration: 01:03:14.2` and the `NNxNN` stream geometry that
    /// ffmpeg prints on stderr when given one input and no output. Null
    /// where a field is absent, so callers keep the
    /// probe they have.
    /// Also scrapes `tbr`/`fps` so ping-pong planning has a real frame rate.
    /// A clip reporting tbr=0 (an unprobeable frame rate) still returns null.
    /// </summary>
    public static PingPongProbe ParseProbe(string stderr)
    {
        if (string.IsNullOrEmpty(stderr))
            return default;

        double? duration = null;
        // e.g. Duration: 00:17:14.23, 1:02:03.4
        var match = System.Text.RegularExpressions.Regex.Match(stderr,
            @"Duration:\s*(\d+):(\d\d):(\d\d(?:\.\d+)?)");
        if (match.Success)
            duration = int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) * 3600
                     + int.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) * 60
                     + double.Parse(match.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);

        double? frameRate = null;
        // tbr is tried before fps, and any value outside 0 to 240 is rejected and the next label
        // tried. If neither fits, the frame rate stays null.
        foreach (var label in new[] { "tbr", "fps" })
        {
            // e.g. 29.97 tbr, 30 fps, 60.000 tbr
            var fpsMatch = System.Text.RegularExpressions.Regex.Match(stderr,
                @"(\d+(?:\.\d+)?)\s*" + label + @"\b");
            if (fpsMatch.Success
                && double.TryParse(fpsMatch.Groups[1].Value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsed)
                && parsed > 0 && parsed <= 240)
            {
                frameRate = parsed;
                break;
            }
        }

        int? width = null, height = null;
        // This takes the first NNxNN anywhere in the text. The two-digit minimum skips small
        // factors such as 1x1. A hex-looking token would also match.
        var size = System.Text.RegularExpressions.Regex.Match(stderr, @"\b(\d{2,5})x(\d{2,5})\b");
        if (size.Success)
        {
            width = int.Parse(size.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            height = int.Parse(size.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        return new PingPongProbe(
            duration is > 0 ? duration : null,
            frameRate,
            width,
            height);
    }

    public static string[] ProbeArguments(string source)
        => ["-hide_banner", "-i", source];

    /// <summary>
    /// Turns `out_time_ms=1234567` on a `-progress pipe:1` line into seconds
    /// processed. Null for every progress line that does not carry a position
    /// (`frame=`, `fps=`, `bitrate=`, `progress=continue`/`end`) and for junk,
    /// so a caller can pipe the whole stream straight through.
    /// Powers the Ping-Pong pill's percentage.
    /// </summary>
    public static double? ParseProgressSeconds(string line)
    {
        if (line is null)
            return null;
        // Find the key rather than slicing a fixed offset.
        var tag = line.IndexOf("out_time_ms=", StringComparison.Ordinal);
        if (tag < 0)
            return null;
        // Despite the _ms name, ffmpeg reports this value in microseconds, hence the division by a
        // million. Example: 1234567 becomes 1.234567 seconds.
        return long.TryParse(line[(tag + "out_time_ms=".Length)..].Trim(),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var microseconds)
            ? microseconds / 1_000_000.0 : null;
    }

    /// <summary>
    /// The pill's copy when a build fails: the raw ffmpeg text is nobody's
    /// model of a problem, so it is turned into one plain notice.
    /// </summary>
    public static string Explain(string stderr)
    {
        if (string.IsNullOrWhiteSpace(stderr))
            return "The forwards-and-backwards copy could not be built. Alvemex will keep playing the original.";
        // The checks run in order and the first match wins, so stderr holding several of these
        // phrases gets the encoder message.
        if (stderr.Contains("Unknown encoder", StringComparison.OrdinalIgnoreCase))
            return "This PC could not encode the reversed copy with any of the encoders available. Alvemex will keep playing the original.";
        if (stderr.Contains("No space left", StringComparison.OrdinalIgnoreCase))
            return "The disk filled up while building the reversed copy. Alvemex will keep playing the original.";
        if (stderr.Contains("Invalid data", StringComparison.OrdinalIgnoreCase))
            return "This clip could not be read all the way through, so it could not be reversed. Alvemex will keep playing the original.";
        return "The forwards-and-backwards copy could not be built. Alvemex will keep playing the original.";
    }

    /// <summary>What to do once a trimmed edit goes idle (<see cref="WhatToDoAfterEdit"/>).</summary>
    public enum AfterEdit
    {
        /// <summary>Ping-Pong is off, or a valid copy is already playing; say nothing.</summary>
        Nothing,

        /// <summary>Measurably short: start the build now.</summary>
        RebuildNow,

        /// <summary>Longer than the time the user allows without asking: offer it instead.</summary>
        OfferRebuild,

        /// <summary>The kept length is not known yet: ask once it is.</summary>
        AskLater,
    }
}

public readonly record struct PingPongCacheEntry(string Path, long Bytes, DateTime LastUsedUtc);

/// <summary>The outcome of a Ping-Pong build.</summary>
public sealed record PingPongResult(bool Ok, string OutputPath, string Problem, string Encoder = null)
{
    public static PingPongResult Failed(string problem) => new(false, null, problem);
}
