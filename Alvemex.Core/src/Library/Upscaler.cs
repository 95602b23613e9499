using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Text.Json;
using Alvemex.Core.Rendering;

namespace Alvemex.Core.Library;

/// <summary>
/// Runs realesrgan-ncnn-vulkan for the larger copy of a still wallpaper and owns what those
/// copies may occupy. What is decided without a process is in <see cref="Upscale"/>.
/// </summary>
public static class Upscaler
{
    /// <summary>CamelCase both ways, so a manifest round-trips through this options object only.</summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Build (or rebuild) the copy of <paramref name="sourcePath"/> at <paramref name="scale"/>.
    /// Never throws - a copy that cannot be made says why and the original keeps playing.
    /// </summary>
    /// <param name="upscalerPath">The tool to run; null looks it up (<see cref="UpscalerBinary.Locate"/>).</param>
    public static async Task<UpscaleResult> BuildAsync(
        string cacheRoot, string sourcePath, string sourceSha256, int scale, string model,
        string? upscalerPath, IProgress<double>? progress, CancellationToken ct)
    {
        var tool = upscalerPath ?? UpscalerBinary.Locate();
        if (tool is null || !File.Exists(tool)) return UpscaleResult.Failed(Upscale.NotInstalledMessage);
        if (!File.Exists(sourcePath)) return UpscaleResult.Failed(Upscale.SourceMissingMessage);
        if (IsAnimated(sourcePath)) return UpscaleResult.Failed(Upscale.AnimatedMessage);

        // The models are named to the tool explicitly rather than left to its working directory.
        var models = UpscalerInstaller.ModelDirectory(Path.GetDirectoryName(Path.GetFullPath(tool))!);
        var missing = Upscale.RequiredModelFiles(model).FirstOrDefault(f => !File.Exists(Path.Combine(models, f)));
        // Explained in the words the tool's own failure to open the file gets.
        if (missing is not null) return UpscaleResult.Failed(Upscale.Explain("fopen " + Path.Combine(models, missing) + " failed"));

        var (srcW, srcH) = (0, 0);
        // An unreadable size only skips the twice-the-source test in AcceptOutput.
        try { (srcW, srcH) = ImageDecoder.ReadSize(sourcePath); } catch { }

        var output = Upscale.CachePath(cacheRoot, sourceSha256, model, scale);
        // Work files live in the system temp, never the cache: a cancelled build must leave nothing that looks like a copy.
        var work = Path.Combine(Path.GetTempPath(), "alvemex-upscale-" + Guid.NewGuid().ToString("N")[..12] + ".png");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            progress?.Report(0);
            // The tool's percentages arrive on stderr; the rest of stderr is kept for the explanation.
            var run = await PingPongBuilder.RunAsync(tool, Upscale.BuildArguments(sourcePath, work, model, scale, models), null, ct,
                line =>
                {
                    if (Upscale.ReadProgress(line) is not { } p) return false;
                    progress?.Report(p);
                    return true;
                });
            if (run.ExitCode != 0 || !File.Exists(work) || new FileInfo(work).Length == 0)
                return UpscaleResult.Failed(Upscale.Explain(run.Error ?? ""));

            // The network enlarges by its own factor; the copy kept is the size that was asked for.
            if (Upscale.ToolScale(model, scale) != scale) ResizeInPlace(work, Upscale.ToolScale(model, scale), scale);

            var (outW, outH) = (0, 0);
            try { (outW, outH) = ImageDecoder.ReadSize(work); } catch { }
            if (Upscale.AcceptOutput(srcW, srcH, outW, outH) is { } refusal) return UpscaleResult.Failed(refusal);

            // The copy only reaches the cache once it is complete, and the manifest is written
            // after it, so a copy without a manifest fails validation.
            File.Move(work, output, overwrite: true);
            await File.WriteAllTextAsync(Upscale.ManifestPathFor(output),
                JsonSerializer.Serialize(new UpscaleManifest(Upscale.SchemaVersion, sourceSha256, new FileInfo(sourcePath).Length,
                    model, scale, outW, outH, DateTime.UtcNow, new FileInfo(output).Length), Json), ct);
            progress?.Report(1);
            return UpscaleResult.Built(output, Upscale.BuiltMessage(outW, outH));
        }
        catch (OperationCanceledException) { return UpscaleResult.Failed(Upscale.CancelledMessage); }
        catch (Exception e) { return UpscaleResult.Failed(Upscale.Explain(e.Message)); }
        finally { try { if (File.Exists(work)) File.Delete(work); } catch { } }
    }

    /// <summary>The path of a usable copy of this source at this model and scale, or <c>null</c>.</summary>
    public static string? FindUsable(string cacheRoot, string sourcePath, string sourceSha256, string model, int scale)
    {
        try
        {
            var candidate = Upscale.CachePath(cacheRoot, sourceSha256, model, scale);
            if (!File.Exists(candidate)) return null;
            var source = new FileInfo(sourcePath);
            if (!source.Exists) return null;
            // A copy is used only when its recorded facts still match: a file could have been replaced in place.
            return Upscale.IsValid(ReadManifest(candidate), sourceSha256, source.Length) ? candidate : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Drop every copy whose manifest names another schema, then trim the cache to its budget,
    /// oldest-used first, never removing <paramref name="keep"/>.
    /// </summary>
    public static void TrimCache(string cacheRoot, long budgetBytes, string? keep)
    {
        var entries = new List<UpscaleCacheEntry>();
        foreach (var file in CachedFiles(cacheRoot))
        {
            var manifest = ReadManifest(file.FullName);
            // A copy with no readable manifest is left to the budget pass; only a manifest naming
            // another schema is removed outright.
            if (manifest is not null && manifest.SchemaVersion != Upscale.SchemaVersion)
            {
                Delete(file.FullName);
                continue;
            }
            entries.Add(new UpscaleCacheEntry(file.FullName, file.Length, file.LastAccessTimeUtc));
        }

        foreach (var stale in Upscale.Evict(entries, budgetBytes, keep))
            Delete(stale);
    }

    /// <summary>
    /// Deletes every cached copy of a hash, so an edited or removed source cannot keep matching
    /// its old copy. Returns how many copies were removed.
    /// </summary>
    public static int ForgetSource(string localAppDataAlvemex, string sourceSha256)
    {
        // Cut as CachePath cuts the hash; the trailing dash keeps one prefix from matching a longer id.
        var prefix = (sourceSha256.Length > 16 ? sourceSha256[..16] : sourceSha256) + "-";
        var removed = 0;
        foreach (var file in CachedFiles(localAppDataAlvemex).Where(f => f.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
        {
            if (Delete(file.FullName)) removed++;
        }
        return removed;
    }

    /// <summary>The copies in the cache now; empty when the folder is not there or cannot be read.</summary>
    static IReadOnlyList<FileInfo> CachedFiles(string cacheRoot)
    {
        try
        {
            // Found through CachePath, so it follows any change to the cache layout.
            var dir = Path.GetDirectoryName(Upscale.CachePath(cacheRoot, "x", Upscale.DefaultModel, 2))!;
            if (!Directory.Exists(dir)) return [];
            return Directory.EnumerateFiles(dir, "*.png").Select(f => new FileInfo(f)).ToList();
        }
        catch { return []; }
    }

    /// <summary>Removes a copy and its manifest. False when the copy is still held, by a wallpaper playing it.</summary>
    static bool Delete(string copy)
    {
        try { File.Delete(Upscale.ManifestPathFor(copy)); } catch { }
        try { File.Delete(copy); return true; } catch { return false; }
    }

    /// <summary>The sidecar a copy was written with, or null when there is none or it would not read.</summary>
    static UpscaleManifest? ReadManifest(string outputPath)
    {
        try
        {
            var manifest = Upscale.ManifestPathFor(outputPath);
            return File.Exists(manifest)
                ? JsonSerializer.Deserialize<UpscaleManifest>(File.ReadAllText(manifest), Json)
                : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// An animated GIF or WEBP, or a PNG declaring APNG frames: upscaling would keep its first
    /// frame only.
    /// </summary>
    static bool IsAnimated(string path)
    {
        if (AnimatedPng.DeclaredFrames(path) > 1) return true;
        if (!AnimatedImage.IsSupported(path)) return false;
        using var image = new AnimatedImage();
        return image.Load(path) && image.IsAnimated;
    }

    /// <summary>Scales the tool's output from its own factor down to the one asked for, in place.</summary>
    static void ResizeInPlace(string path, int toolScale, int scale)
    {
        Bitmap resized;
        using (var large = new Bitmap(new MemoryStream(File.ReadAllBytes(path))))
        {
            var width = Math.Max(1, (int)Math.Round(large.Width * (double)scale / toolScale));
            var height = Math.Max(1, (int)Math.Round(large.Height * (double)scale / toolScale));
            resized = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(resized);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.CompositingMode = CompositingMode.SourceCopy;
            using var edges = new ImageAttributes();
            edges.SetWrapMode(WrapMode.TileFlipXY);
            g.DrawImage(large, new Rectangle(0, 0, width, height), 0, 0, large.Width, large.Height, GraphicsUnit.Pixel, edges);
        }
        using (resized) resized.Save(path, ImageFormat.Png);
    }
}
