using System.Globalization;

namespace Alvemex.Core.Library;

/// <summary>
/// The pieces of upscaling that can be decided without touching a GPU or a process: which saved
/// copy is used, whether the original wallpaper is left alone, the arguments the tool is given,
/// whether an output is accepted, and the short message each bar shows.
/// </summary>
public static class Upscale
{
    public const int SchemaVersion = 2;
    public const string DefaultModel = "realesrgan-x4plus";

    /// <summary>
    /// Below "this wallpaper is already large enough".
    /// </summary>
    public const double WorthDoingBelow = 0.75;

    /// <summary>
    /// 4 GiB: 4 x 1024^3 = 4,294,967,296 bytes.
    /// </summary>
    public const long CacheBudgetBytes = 4L * 1024 * 1024 * 1024;

    /// <summary>
    /// What the estimate assumes about this GPU. Written down because a wrong number is a wrong
    /// wait, not a wrong answer.
    /// </summary>
    public const double MeasuredOutputPixelsPerSecond = 1_200_000;

    public const string NotInstalledMessage = "The upscaler is not installed. Alvemex will keep showing the original wallpaper.";
    public const string SourceMissingMessage = "That wallpaper's file is missing.";
    public const string CancelledMessage = "The upscale was cancelled.";
    public const string AnimatedMessage = "This wallpaper is animated, and upscaling it would keep only its first frame. Alvemex will keep showing the original.";

    public static string BuiltMessage(int width, int height) =>
        string.Create(CultureInfo.InvariantCulture, $"Upscaled to {width}x{height}.");

    /// <summary>
    /// The realesrgan models carry their native 4x in the network, so the tool is always asked for
    /// 4x with them; other models get the requested scale.
    /// </summary>
    public static int ToolScale(string model, int scale)
    {
        // Ordinal prefix match, so any model whose name begins with the default name gets 4 as
        // well.
        if (!model.StartsWith(DefaultModel, StringComparison.Ordinal))
        {
            return scale;
        }
        return 4;
    }

    /// <summary>
    /// Smallest scale a source of srcW x srcH can be upscaled to so the screen gets at least
    /// native pixels. 0 means the wallpaper is already that big.
    /// </summary>
    public static int ChooseScale(int srcW, int srcH, int dstW, int dstH)
    {
        // Any zero or negative size is treated as nothing to do rather than dividing by zero.
        if (srcW <= 0 || srcH <= 0 || dstW <= 0 || dstH <= 0) return 0;
        // The tighter axis decides: a 1280x720 source on 2560x1600 needs max(2.0, 2.22) = 2.22,
        // which gives scale 3.
        double need = Math.Max((double)dstW / srcW, (double)dstH / srcH);
        if (need <= 1) return 0;
        if (need <= 2) return 2;
        if (need <= 3) return 3;
        return 4;
    }

    /// <summary>
    /// Whether there is anything to do: the wallpaper is smaller than where it is shown. Upscaling a
    /// picture that already fits only spends time and disk.
    /// </summary>
    public static bool IsWorthDoing(int srcW, int srcH, IReadOnlyList<(int W, int H)> screens, out string reason)
    {
        if (srcW <= 0 || srcH <= 0)
        {
            reason = "Alvemex could not read this wallpaper's size.";
            return false;
        }
        // Screens with a zero or negative side are dropped so they cannot divide by zero or decide
        // the outcome.
        var monitors = (screens ?? Array.Empty<(int, int)>()).Where(s => s.W > 0 && s.H > 0).ToList();
        if (monitors.Count == 0)
        {
            reason = "No screens to measure against.";
            return false;
        }
        // The screen with the lowest coverage decides.
        int targetW = 0, targetH = 0;
        double worst = double.MaxValue;
        foreach (var (w, h) in monitors)
        {
            // Coverage is the worse axis for this screen: 1280x720 on 1920x1080 is min(0.67, 0.67)
            // = 0.67, under 0.75, so it counts as too small.
            double cover = Math.Min((double)srcW / w, (double)srcH / h);
            if (cover < worst) { worst = cover; targetW = w; targetH = h; }
        }
        // A picture covering 75% or more of every screen is left alone even though ChooseScale
        // would still ask for 2x.
        if (worst >= WorthDoingBelow)
        {
            reason = string.Create(CultureInfo.InvariantCulture,
                $"This wallpaper is already large enough for your screens ({srcW}x{srcH}). ")
                + "Upscaling it would take time and disk space and would not look better.";
            return false;
        }
        // Can only trigger when worst is below 0.75 yet no scale is needed, which the coverage
        // test normally rules out.
        if (ChooseScale(srcW, srcH, targetW, targetH) == 0)
        {
            reason = string.Create(CultureInfo.InvariantCulture,
                $"This wallpaper is already large enough for your screens ({srcW}x{srcH}).");
            return false;
        }
        reason = "";
        return true;
    }

    /// <summary>
    /// Arguments for realesrgan-ncnn-vulkan. -m names the directory holding the model files; the
    /// default is a directory called "models" next to the executable, which a portable layout
    /// should not depend on.
    /// </summary>
    public static string[] BuildArguments(string input, string output, string model, int scale, string? modelDirectory = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(input);
        ArgumentException.ThrowIfNullOrWhiteSpace(output);
        // The range is checked on the requested scale, before ToolScale can replace it with 4.
        if (scale is < 2 or > 4)
        {
            throw new ArgumentOutOfRangeException(nameof(scale), "the model offers 2, 3 and 4");
        }
        // The scale passed with -s is the tool's scale, not necessarily the one asked for.
        var args = new List<string> { "-i", input, "-o", output, "-n", model, "-s", ToolScale(model, scale).ToString(CultureInfo.InvariantCulture) };
        if (!string.IsNullOrWhiteSpace(modelDirectory))
        {
            args.Add("-m");
            args.Add(modelDirectory);
        }
        return args.ToArray();
    }

    /// <summary>
    /// The files that must exist before the tool runs.
    /// </summary>
    public static IReadOnlyList<string> RequiredModelFiles(string model) => [model + ".bin", model + ".param"];

    /// <summary>
    /// The scale that covers every screen at its native resolution, for a picture already known to
    /// be too small: the largest scale any single screen needs, and 2x when none needs one.
    /// </summary>
    public static int ScaleForScreens(int srcW, int srcH, IReadOnlyList<(int W, int H)> screens)
    {
        int best = 0;
        foreach (var (w, h) in screens ?? Array.Empty<(int, int)>())
        {
            best = Math.Max(best, ChooseScale(srcW, srcH, w, h));
        }
        // Falls back to 2x when no screen needs enlarging or the list is empty or null, since the
        // caller already decided the picture is too small.
        return best == 0 ? 2 : best;
    }

    public static readonly int[] ScalesLargestFirst = [4, 3, 2];

    /// <summary>
    /// The scale to apply at startup: the largest built copy, or null to draw the original. A
    /// pending, failed, animated or stale record built nothing, so it never applies in its place.
    /// </summary>
    public static int? BuiltScale(WallpaperKind kind, bool enabled, Func<int, bool> isUsable)
    {
        if (kind != WallpaperKind.Image || !enabled) return null;
        // Tried largest first, so when several copies are usable the sharpest one wins.
        foreach (int scale in ScalesLargestFirst)
        {
            if (isUsable(scale)) return scale;
        }
        return null;
    }

    /// <summary>
    /// A progress line from realesrgan-ncnn-vulkan: a percentage ("34.08%"), and nothing else (node
    /// offsets in the same stream are not progress). Null for anything that is not one.
    /// </summary>
    public static double? ReadProgress(string line)
    {
        string trimmed = (line ?? "").Trim();
        // Lines without a trailing percent sign, including node offsets, are not progress.
        if (!trimmed.EndsWith('%')) return null;
        // Only a sign and a decimal point are allowed, in invariant culture, so "34,08%" or "1e2%"
        // is rejected; NaN and infinity are rejected too.
        if (!double.TryParse(trimmed[..^1].Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double number)
            || !double.IsFinite(number))
        {
            return null;
        }
        // Clamped to 0..1, so "-5%" reads as 0 and "120%" as 1.
        return Math.Clamp(number / 100.0, 0, 1);
    }

    /// <summary>
    /// Whether to accept the tool's output: a readable image at least twice the source in each
    /// direction. Returns the reason to refuse, null when the output is fine.
    /// </summary>
    public static string? AcceptOutput(int srcW, int srcH, int outW, int outH)
    {
        if (outW <= 0 || outH <= 0)
        {
            return "The upscaler produced a file Alvemex could not read.";
        }
        // Overflow-free checks in long; an unknown source size (zero or less) skips the
        // twice-the-source test and accepts any readable output.
        if (srcW > 0 && srcH > 0 && (outW < (long)srcW * 2 || outH < (long)srcH * 2))
        {
            return string.Create(CultureInfo.InvariantCulture,
                $"The upscaler returned a {outW}x{outH} image from a {srcW}x{srcH} one, which is not an upscale. ")
                + "Alvemex will keep showing the original wallpaper.";
        }
        return null;
    }

    /// <summary>One file per wallpaper, model and scale.</summary>
    public static string CachePath(string localAppDataAlvemex, string sourceSha256, string model, int scale)
    {
        // Only the first 16 hex characters of the hash are used to keep the name short; a shorter
        // string is used whole.
        string head = sourceSha256.Length > 16 ? sourceSha256[..16] : sourceSha256;
        return Path.Combine(localAppDataAlvemex, "cache", "upscale", $"{head}-{model}-x{scale}.png");
    }

    /// <summary>
    /// The manifest sits beside the output with the same name and a .json extension.
    /// </summary>
    public static string ManifestPathFor(string outputPath) => Path.ChangeExtension(outputPath, ".json");

    /// <summary>
    /// Whether a manifest describes the asset it is attached to. False after the asset is replaced,
    /// which means the output must not be shown.
    /// </summary>
    public static bool IsValid(UpscaleManifest? manifest, string sourceSha256, long sourceLengthBytes) =>
        manifest is not null
        && manifest.SchemaVersion == SchemaVersion
        && string.Equals(manifest.SourceSha256, sourceSha256, StringComparison.OrdinalIgnoreCase)
        && manifest.SourceLengthBytes == sourceLengthBytes;

    /// <summary>
    /// Which cache files to delete to get back under budget, oldest first. `keep` is never chosen,
    /// because deleting the copy just written would make the apply that triggered this fail; if
    /// that single copy is over budget, it is allowed to stand.
    /// </summary>
    public static IReadOnlyList<string> Evict(IReadOnlyList<UpscaleCacheEntry>? entries, long budgetBytes, string? keep = null)
    {
        if (entries is null || entries.Count == 0) return Array.Empty<string>();
        // Nothing is evicted while the sum stays at or under the budget.
        long total = entries.Sum(e => e.Bytes);
        if (total <= budgetBytes) return Array.Empty<string>();
        var doomed = new List<string>();
        // keep is matched case-insensitively, so a path differing only in letter case still
        // protects the copy just written. If every other entry is evicted and the total is still
        // over budget, the list simply ends there.
        foreach (var e in entries.Where(e => !string.Equals(e.Path, keep, StringComparison.OrdinalIgnoreCase))
                                 .OrderBy(e => e.LastUsedUtc))
        {
            if (total <= budgetBytes) break;
            doomed.Add(e.Path);
            total -= e.Bytes;
        }
        return doomed;
    }

    /// <summary>
    /// What to say about how long it will take and how big the result will be, before the run.
    /// Time scales with the pixels the network produces at the tool's scale; the size follows the
    /// pixels of the requested output.
    /// </summary>
    public static string Estimate(int srcW, int srcH, int scale, double outputPixelsPerSecond = MeasuredOutputPixelsPerSecond)
    {
        int tool = ToolScale(DefaultModel, scale);
        // Time uses the network's pixels: with a realesrgan model a 1000x500 source at scale 2
        // still runs at 4x, 4000x2000 = 8,000,000 pixels, about 7 seconds at 1,200,000 per second.
        long network = (long)srcW * tool * srcH * tool;
        // Size uses the requested scale: 2000x1000 = 2,000,000 pixels, times 1.15 bytes over
        // 1,048,576, rounds to 2 MB.
        long output = (long)srcW * scale * srcH * scale;
        double seconds = network / outputPixelsPerSecond;
        double megabytes = Math.Round(output * 1.15 / (1024.0 * 1024.0));
        // Never shows "about 0 seconds"; a tiny source still reads as about 1 second.
        double shownSeconds = Math.Max(1, Math.Round(seconds));
        // Below 90 seconds the wait is given in whole seconds; from 90 on it is minutes to one
        // decimal, so 150 seconds reads "about 2.5 minutes".
        string time = seconds < 90
            ? (string.Create(CultureInfo.InvariantCulture, $"about {shownSeconds} second{(shownSeconds == 1 ? "" : "s")}"))
            : ("about " + (Math.Round(seconds / 60, 1)).ToString("0.#", CultureInfo.InvariantCulture) + " minutes");
        string size = megabytes >= 1
            ? string.Create(CultureInfo.InvariantCulture, $"roughly {megabytes} MB on disk")
            : "under 1 MB on disk";
        return string.Create(CultureInfo.InvariantCulture,
            $"{(long)srcW * scale}x{(long)srcH * scale}, {time} on a GPU like this one, {size}.");
    }

    /// <summary>Turn the tool's stderr into what a person can act on.</summary>
    public static string Explain(string stderr)
    {
        // Lower-cased once so every match below is case-insensitive; the first matching group
        // wins, so order matters when stderr holds several errors.
        string text = (stderr ?? "").ToLowerInvariant();
        if (text.Contains("vkcreateinstance") || text.Contains("no vulkan device") || text.Contains("vkenumerate") || text.Contains("invalid gpu device"))
        {
            return "This computer's graphics driver does not support Vulkan, which the upscaler needs. Alvemex will keep showing the original wallpaper.";
        }
        if (text.Contains("out of memory") || text.Contains("vkallocatememory") || text.Contains("failed to allocate"))
        {
            return "The graphics card ran out of memory upscaling this wallpaper. A smaller scale may work. Alvemex will keep showing the original.";
        }
        // "unsupported" is broad and is checked before the model-file patterns, so a stderr
        // containing both is reported as an unreadable image.
        if (text.Contains("decode image") || text.Contains("unsupported"))
        {
            return "The upscaler could not read this image. Alvemex will keep showing the original.";
        }
        if (text.Contains("encode image"))
        {
            return "The upscaler could not save the larger copy; the disk may be full. Alvemex will keep showing the original.";
        }
        if (text.Contains("find_blob_index_by_name") || text.Contains("param is empty") || text.Contains("fopen")
            || text.Contains("modelbin read") || text.Contains("load_model") || text.Contains("unknown model dir type"))
        {
            return "The upscaler's model files are missing or damaged. Re-downloading it should fix this. Alvemex will keep showing the original wallpaper.";
        }
        return "The upscale did not finish. Alvemex will keep showing the original wallpaper.";
    }
}

/// <summary>
/// Where the upscaler binary lives.
/// </summary>
public static class UpscalerBinary
{
    public const string ExecutableName = "realesrgan-ncnn-vulkan.exe";

    public static string? Locate() => ToolBinary.Locate(ExecutableName);

    public static string InstallDirectory => ToolBinary.UpdateDirectory;
}

/// <summary>
/// The outcome of an upscale.
/// </summary>
public sealed record UpscaleResult(bool Ok, string? OutputPath, string Message)
{
    public static UpscaleResult Built(string path, string message) => new(true, path, message);
    public static UpscaleResult Failed(string message) => new(false, null, message);
}
