using System.Diagnostics;
using System.Text.Json;
using Alvemex.Core;

namespace Alvemex.Core.Library;

/// <summary>
/// Runs ffmpeg for the reversed copy and owns what that copy is allowed to occupy.
/// </summary>
public static class PingPongBuilder
{
    /// <summary>The memory ceiling a reversed copy is planned against: 1 GiB.</summary>
    public const long DefaultMemoryBudgetBytes = 1L << 30;

    /// <summary>
    /// CamelCase on both write and read, so a manifest only round-trips through this same options
    /// object; ReadManifest depends on that.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>Build (or reuse) the reversed copy. Never throws - a copy that cannot be made says why and lets the live wall run instead.</summary>
    public static async Task<PingPongResult> BuildAsync(
        string sourcePath, string sourceSha256, double trimStart, double trimEnd,
        double durationSeconds, int width, int height, double fps, string cacheRoot,
        IProgress<double>? progress = null, CancellationToken ct = default,
        long memoryBudgetBytes = DefaultMemoryBudgetBytes, string? ffmpegPath = null)
    {
        // An explicit path skips the lookup entirely, so it is trusted as given and only fails
        // later when the process will not start.
        var ffmpeg = ffmpegPath ?? FfmpegBinary.Locate();
        if (ffmpeg is null) return PingPongResult.Failed("ffmpeg is not installed beside Alvemex, so the reversed copy cannot be built.");
        if (!File.Exists(sourcePath)) return PingPongResult.Failed("That clip is no longer on disk.");

        // Work files live in the system temp, never the cache: a cancelled build must leave nothing that looks like a copy.
        var work = Path.Combine(Path.GetTempPath(), "alvemex-pingpong-" + Guid.NewGuid().ToString("N")[..12]);
        try
        {
            var source = new FileInfo(sourcePath);
            // The probe's findings are read from stderr, not the exit code, so a probe that fails
            // still yields whatever it printed, possibly nothing.
            var probe = await RunAsync(ffmpeg, PingPong.ProbeArguments(sourcePath), null, ct);
            var detail = PingPong.ParseProbe(probe.Error);
            // What the file itself reports wins; the caller's figures are only used where the probe has nothing to say.
            if (detail.Seconds is { } d) durationSeconds = d;
            if (detail.Fps is { } f) fps = f;
            if (detail.Width is { } w) width = w;
            if (detail.Height is { } h) height = h;

            // A whole-source forward leg ignores trimStart and uses the probed duration as the length.
            var forwardIsWhole = PingPong.ForwardIsWholeSource(trimStart, trimEnd, durationSeconds);
            var start = forwardIsWhole ? 0 : Math.Clamp(trimStart, 0, durationSeconds);
            // An infinite trimEnd means "to the end"; otherwise end is held between start and the
            // duration, so a reversed trim gives length zero and the plan decides.
            var end = double.IsInfinity(trimEnd) ? durationSeconds : Math.Clamp(trimEnd, start, durationSeconds);
            var length = forwardIsWhole ? durationSeconds : end - start;
            // When the free space cannot be read this is long.MaxValue, so the disk check never blocks
            // a build.
            var free = FreeBytesOn(cacheRoot);
            var plan = PingPong.Assess(length, width, height, fps, memoryBudgetBytes, free, source.Length, start);
            if (!plan.Allowed) return PingPongResult.Failed(plan.Reason);

            // The cache key uses the caller's trim values, not the clamped ones, so FindUsable must be
            // given the same figures to hit.
            var output = PingPong.CachePath(cacheRoot, sourceSha256, trimStart, trimEnd);
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            Directory.CreateDirectory(work);

            // Source bits per second plus 10%, held between 400 kbit/s and 40 Mbit/s. A 50 MB clip
            // lasting 20 s gives 50,000,000 × 8 / 20 × 1.1 = 22 Mbit/s.
            var bitrate = (int)Math.Clamp(source.Length * 8d / Math.Max(1, durationSeconds) * 1.1, 400_000, 40_000_000);
            // One progress step per segment, one for the forward leg, and one for the join.
            double steps = plan.SegmentCount + 2;
            string? encoder = null;
            var reversed = new List<string>();
            for (var i = 0; i < plan.SegmentCount; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Zero-padded so ascending order is chronological: the join needs no second reverse.
                var part = Path.Combine(work, $"rev{i:D3}.mp4");
                // Each segment's progress is its own fraction; adding i and dividing by steps maps
                // it onto the whole build.
                var (used, failure) = await EncodeSegmentAsync(ffmpeg, sourcePath, plan.SeekSeconds(i), plan.SegmentLength(i), bitrate, part, encoder, plan.DropsTurnFrame(i),
                    done => progress?.Report(Math.Clamp((i + done) / steps, 0, 1)), ct);
                if (used is null)
                    return PingPongResult.Failed(PingPong.Explain(failure));
                // The first encoder that works is pinned, so every later segment and the forward
                // leg share one encoder and can be joined without re-encoding.
                encoder ??= used;
                reversed.Add(part);
            }

            ct.ThrowIfCancellationRequested();
            progress?.Report(plan.SegmentCount / steps);
            var forward = Path.Combine(work, "fwd.mp4");
            // With no segments no encoder was chosen, and the last entry of the chain is used.
            var (passed, forwardFailure) = await EncodeForwardAsync(ffmpeg, sourcePath, plan.SeekSeconds(0), plan.AlignedSeconds, bitrate, forward, encoder ?? PingPong.EncoderChain()[^1],
                done => progress?.Report(Math.Clamp((plan.SegmentCount + done) / steps, 0, 1)), ct);
            if (passed is null)
                return PingPongResult.Failed(PingPong.Explain(forwardFailure));

            ct.ThrowIfCancellationRequested();
            var listFile = Path.Combine(work, "join.txt");
            // The forward leg comes first, then the reversed segments in ascending order, giving
            // the back-and-forth loop.
            await File.WriteAllLinesAsync(listFile, PingPong.ConcatListLines([forward], reversed), ct);
            var joined = Path.Combine(work, "pingpong.mp4");
            var joining = await RunAsync(ffmpeg, PingPong.BuildConcatArguments(listFile, joined), null, ct);
            if (joining.ExitCode != 0 || !File.Exists(joined) || new FileInfo(joined).Length == 0)
                return PingPongResult.Failed(PingPong.Explain(joining.Error));

            // The copy only reaches the cache once it is complete, and the manifest is written
            // after it, so a copy without a manifest can fail validation.
            File.Move(joined, output, overwrite: true);
            // The manifest is what a later run is checked against: matching digests or the copy is not ours.
            await File.WriteAllTextAsync(ManifestPathFor(output),
                JsonSerializer.Serialize(new PingPongManifest(PingPong.SchemaVersion, sourceSha256, source.Length, encoder ?? "unknown",
                    DateTime.UtcNow, new FileInfo(output).Length), Json), ct);
            progress?.Report(1);
            return new PingPongResult(true, output, null, encoder);
        }
        catch (OperationCanceledException) { return PingPongResult.Failed("The reversed copy was cancelled."); }
        catch (Exception e) { return PingPongResult.Failed(PingPong.Explain(e.Message)); }
        finally { try { Directory.Delete(work, recursive: true); } catch { } }
    }

    /// <summary>The sidecar naming the source and encoder, so a stale copy is recognised rather than played.</summary>
    public static string ManifestPathFor(string outputPath) => Path.ChangeExtension(outputPath, ".json");

    /// <summary>The sidecar a copy was written with, or null when there is none or it would not read.</summary>
    public static PingPongManifest? ReadManifest(string outputPath)
    {
        try
        {
            var manifest = ManifestPathFor(outputPath);
            return File.Exists(manifest)
                ? JsonSerializer.Deserialize<PingPongManifest>(File.ReadAllText(manifest), Json)
                : null;
        }
        catch { return null; }
    }

    /// <summary>The path of a usable copy of this exact cut for this exact source, or <c>null</c>.</summary>
    public static string? FindUsable(string cacheRoot, string sourcePath, string sourceSha256, double trimStart, double trimEnd)
    {
        try
        {
            var candidate = PingPong.CachePath(cacheRoot, sourceSha256, trimStart, trimEnd);
            if (!File.Exists(candidate)) return null;
            var source = new FileInfo(sourcePath);
            if (!source.Exists) return null;
            // A copy is used only when its recorded facts still match: a file could have been replaced in place.
            return PingPong.IsValid(ReadManifest(candidate), sourceSha256, source.Length) ? candidate : null;
        }
        catch { return null; }
    }

    /// <summary>Encode one segment, walking the encoder chain until one succeeds with the bitrate held constant.</summary>
    /// <remarks>Returns the encoder that produced it, or null with the last failure.</remarks>
    static async Task<(string? encoder, string? failure)> EncodeSegmentAsync(string ffmpeg, string source, double seek, double length, int bitrate, string destination, string? knownEncoder, bool dropFirstFrame, Action<double> progress, CancellationToken ct)
    {
        string? failure = null;
        // A pinned encoder is tried alone; a failure is not retried with other encoders.
        foreach (var encoder in knownEncoder is null ? PingPong.EncoderChain() : [knownEncoder])
        {
            ct.ThrowIfCancellationRequested();
            var run = await RunAsync(ffmpeg, PingPong.BuildSegmentArguments(source, seek, length, encoder, bitrate, destination, dropFirstFrame),
                line => { if (PingPong.ParseProgressSeconds(line) is { } at && length > 0) progress?.Invoke(Math.Clamp(at / length, 0, 1)); }, ct);
            if (run.ExitCode == 0 && File.Exists(destination) && new FileInfo(destination).Length > 0)
                return (encoder, null);
            failure = run.Error;
            // A partial output is removed so the next encoder in the chain starts fresh.
            try { if (File.Exists(destination)) File.Delete(destination); } catch { }
        }
        return (null, failure);
    }

    /// <summary>Encode the forward leg with the given encoder at the same bitrate as the segments.</summary>
    static async Task<(string? encoder, string? failure)> EncodeForwardAsync(string ffmpeg, string source, double seek, double length, int bitrate,
        string destination, string encoder, Action<double> progress, CancellationToken ct)
    {
        var run = await RunAsync(ffmpeg, PingPong.BuildForwardArguments(source, seek, length, encoder, bitrate, destination),
            line => { if (PingPong.ParseProgressSeconds(line) is { } at && length > 0) progress?.Invoke(Math.Clamp(at / length, 0, 1)); }, ct);
        if (run.ExitCode == 0 && File.Exists(destination) && new FileInfo(destination).Length > 0)
            return (encoder, null);
        try { if (File.Exists(destination)) File.Delete(destination); } catch { }
        return (null, run.Error);
    }

    internal readonly record struct RunResult(int ExitCode, string? Error);

    /// <summary>Run ffmpeg and wait for it, killing it and its children when cancelled.</summary>
    /// <param name="onError">Sees each stderr line first; a line it takes (the upscaler's progress) is not kept.</param>
    internal static async Task<RunResult> RunAsync(string exe, string[] arguments, Action<string>? onOutput, CancellationToken ct, Func<string, bool>? onError = null)
    {
        var start = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var a in arguments) start.ArgumentList.Add(a);
        using var process = new Process { StartInfo = start };
        var errors = new System.Text.StringBuilder();
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) onOutput?.Invoke(e.Data); };
        // Only about the first 4000 characters of stderr are kept, enough for an explanation
        // without growing with a long encode.
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null && onError?.Invoke(e.Data) != true && errors.Length < 4000) errors.AppendLine(e.Data); };
        if (!process.Start()) return new RunResult(-1, Path.GetFileNameWithoutExtension(exe) + " would not start.");
        process.BeginOutputReadLine(); process.BeginErrorReadLine();
        try { await process.WaitForExitAsync(ct); }
        catch (OperationCanceledException) { try { process.Kill(entireProcessTree: true); } catch { } throw; }
        return new RunResult(process.ExitCode, errors.Length > 0 ? errors.ToString() : null);
    }

    static long FreeBytesOn(string path)
    {
        // Falls back to the C: root when the path has no root.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)) ?? "C:\\").AvailableFreeSpace; }
        catch { return long.MaxValue; }
    }

    /// <summary>What is cached now, for the eviction pass and the management tool.</summary>
    public static IReadOnlyList<PingPongCacheEntry> Cached(string cacheRoot)
    {
        try
        {
            // The cache directory is found through CachePath with placeholder values, so it
            // follows any change to the cache layout.
            var dir = Path.GetDirectoryName(PingPong.CachePath(cacheRoot, "x", 0, 0))!;
            if (!Directory.Exists(dir)) return [];
            return Directory.EnumerateFiles(dir, "*.mp4")
                .Select(f => new FileInfo(f)).Select(f => new PingPongCacheEntry(f.FullName, f.Length, f.LastAccessTimeUtc)).ToList();
        }
        catch { return []; }
    }

    /// <summary>Drop every copy whose manifest names another schema, then trim the cache to its budget by deleting oldest-used first.</summary>
    public static void TrimCache(string cacheRoot, long budgetBytes)
    {
        var entries = new List<PingPongCacheEntry>();
        foreach (var entry in Cached(cacheRoot))
        {
            var manifest = ReadManifest(entry.Path);
            // A copy with no readable manifest is kept here and left to the budget pass; only a
            // manifest naming another schema is removed outright.
            if (manifest is not null && manifest.SchemaVersion != PingPong.SchemaVersion)
            {
                try { File.Delete(entry.Path); } catch { }
                try { File.Delete(ManifestPathFor(entry.Path)); } catch { }
                continue;
            }
            entries.Add(entry);
        }

        foreach (var stale in PingPong.Evict(entries, budgetBytes))
        {
            try { File.Delete(stale); } catch { }
            try { File.Delete(ManifestPathFor(stale)); } catch { }
        }
    }
}
