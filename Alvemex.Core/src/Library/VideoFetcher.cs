using System.Globalization;
using System.Text.Json;
using Alvemex.Core.App;
using Alvemex.Core.Rendering;

namespace Alvemex.Core.Library;

/// <summary>
/// Runs yt-dlp for a link: once with <c>-J</c> to learn what the video is and which streams it
/// offers, then once to download the chosen one into a folder, reporting bytes as they arrive.
/// </summary>
/// <remarks>
/// Neither call throws for a failure the person can act on; it comes back as yt-dlp's own error.
/// Cancellation ends the downloader and throws <see cref="OperationCanceledException"/>.
/// </remarks>
public static class VideoFetcher
{
    private const string NotInstalledMessage = "the downloader (yt-dlp) is not installed beside Alvemex";

    /// <summary>The tag that marks the downloader's progress lines among its other output.</summary>
    private const string ProgressTag = "alvemex-progress";

    /// <summary>Streams not downloaded: thumbnails, subtitles and descriptions stay behind.</summary>
    private static readonly string[] LeftBehind = [".part", ".ytdl", ".json", ".jpg", ".webp", ".png", ".vtt", ".srt", ".description", ".temp"];

    /// <summary>
    /// What the link is and the streams on offer, from <c>yt-dlp -J</c>. The description, or
    /// null and why not.
    /// </summary>
    public static async Task<(VideoDescription? Description, string? Error)> DescribeAsync(VideoReference reference, CancellationToken ct)
    {
        if (reference.Origin == VideoOrigin.Unsupported) return (null, reference.Problem ?? "that link cannot be fetched");
        var ytdlp = YtDlpBinary.Locate();
        if (ytdlp is null) return (null, NotInstalledMessage);

        var output = new System.Text.StringBuilder();
        var run = await PingPongBuilder.RunAsync(ytdlp, [.. CommonArguments(), "-J", "--", reference.Url], line => output.AppendLine(line), ct);
        if (run.ExitCode != 0) return (null, run.Error);

        VideoMetadata metadata;
        try
        {
            using var doc = JsonDocument.Parse(output.ToString());
            var root = doc.RootElement;
            metadata = new VideoMetadata(
                Title: Text(root, "title") ?? reference.Url,
                Author: Text(root, "uploader") ?? Text(root, "channel"),
                AuthorUrl: Text(root, "uploader_url") ?? Text(root, "channel_url"),
                SourceUrl: Text(root, "webpage_url") ?? reference.Url,
                Licence: Text(root, "license"),
                Provider: reference.Origin.ToString().ToLowerInvariant(),
                DurationSeconds: root.TryGetProperty("duration", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetDouble() : null);
        }
        catch (JsonException)
        {
            return (null, "the downloader's answer could not be read");
        }

        // yt-dlp says when it skipped streams it could not get, e.g. without a signed-in browser.
        var incomplete = (run.Error ?? "").Split('\n').Any(line =>
            line.StartsWith("WARNING", StringComparison.Ordinal) && line.Contains("format", StringComparison.OrdinalIgnoreCase));
        return (new VideoDescription(metadata, VideoFormats.Parse(output.ToString()), incomplete), null);
    }

    /// <summary>
    /// Downloads the video into <paramref name="directory"/>: the stream <paramref name="formatId"/>
    /// when one was chosen, otherwise the tallest one no taller than <paramref name="heightCap"/>
    /// in a codec this machine decodes. The soundtrack is added only with <paramref name="includeAudio"/>.
    /// The file, or null and why not.
    /// </summary>
    public static async Task<(FetchedVideo? Fetched, string? Error)> FetchAsync(
        VideoReference reference, VideoMetadata metadata, string directory, int heightCap, string? formatId,
        CodecSupport codecs, IProgress<DownloadProgress>? progress, CancellationToken ct, bool includeAudio)
    {
        if (reference.Origin == VideoOrigin.Unsupported) return (null, reference.Problem ?? "that link cannot be fetched");
        var ytdlp = YtDlpBinary.Locate();
        if (ytdlp is null) return (null, NotInstalledMessage);
        Directory.CreateDirectory(directory);

        var arguments = new List<string>(CommonArguments())
        {
            "-f", FormatSelector(formatId, heightCap, codecs, includeAudio),
            "--merge-output-format", "mp4/mkv",
            // The folder goes in -P rather than the template, so nothing in its path is read as a field.
            "-P", directory,
            "-o", FileNameFor(metadata) + ".%(ext)s",
            "--newline", "--progress",
            "--progress-template", $"download:{ProgressTag} %(progress.downloaded_bytes)s %(progress.total_bytes)s %(progress.total_bytes_estimate)s",
        };
        // Joining a separate video and soundtrack is ffmpeg's work; the one beside Alvemex is named.
        if (FfmpegBinary.Locate() is { } ffmpeg) arguments.AddRange(["--ffmpeg-location", ffmpeg]);
        arguments.AddRange(["--", reference.Url]);

        var run = await PingPongBuilder.RunAsync(ytdlp, [.. arguments], line =>
        {
            if (ReadProgress(line) is { } p) progress?.Report(p);
        }, ct);
        if (run.ExitCode != 0) return (null, run.Error);

        // The folder is this download's own, so the video is the largest file left in it.
        var file = new DirectoryInfo(directory).EnumerateFiles()
            .Where(f => !LeftBehind.Contains(f.Extension, StringComparer.OrdinalIgnoreCase) && f.Length > 0)
            .OrderByDescending(f => f.Length)
            .FirstOrDefault();
        return file is null
            ? (null, "the downloader finished without leaving a video")
            : (new FetchedVideo(file.FullName), null);
    }

    /// <summary>
    /// No playlists, no config files a person may have for their own yt-dlp, and the browser
    /// the import settings name to sign in with, if any.
    /// </summary>
    private static IEnumerable<string> CommonArguments()
    {
        yield return "--ignore-config";
        yield return "--no-playlist";
        var browser = VideoImport.SignInSetting(ImportSettings().SignInBrowser);
        if (browser != "off")
        {
            yield return "--cookies-from-browser";
            yield return browser;
        }
    }

    /// <summary>The import settings as saved; defaults when there is no settings file, which is then not written.</summary>
    private static ImportSettings ImportSettings()
    {
        try
        {
            return File.Exists(Settings.DefaultPath) ? Settings.Load().Settings.Import : new ImportSettings();
        }
        catch { return new ImportSettings(); }
    }

    /// <summary>
    /// yt-dlp's <c>-f</c>. A chosen stream is taken as it is; otherwise the best video-only stream
    /// within the cap whose codec decodes here, then any stream within the cap.
    /// </summary>
    private static string FormatSelector(string? formatId, int heightCap, CodecSupport codecs, bool includeAudio)
    {
        if (!string.IsNullOrWhiteSpace(formatId))
            return includeAudio ? $"{formatId}+bestaudio/{formatId}" : formatId;

        var prefixes = codecs.Playable.Select(family => family switch
        {
            VideoCodecFamily.Vp9 => "vp0?9",
            VideoCodecFamily.Av1 => "av0?1",
            _ => "avc1|h264",
        });
        var video = string.Create(CultureInfo.InvariantCulture,
            $"bv[height<={heightCap}][vcodec~='^({string.Join("|", prefixes)})']");
        var any = string.Create(CultureInfo.InvariantCulture, $"b[height<={heightCap}]");
        return includeAudio ? $"{video}+ba/{video}/{any}" : $"{video}/{any}";
    }

    /// <summary>
    /// The title as a file name, so the library's copy reads as what it is. Characters no file
    /// name may hold become spaces; '%' is doubled for the output template.
    /// </summary>
    private static string FileNameFor(VideoMetadata metadata)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(['\\', '/', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();
        var name = new string((metadata.Title ?? "").Select(c => invalid.Contains(c) || char.IsControl(c) ? ' ' : c).ToArray()).Trim().TrimEnd('.');
        if (name.Length > 80) name = name[..80].Trim();
        return (name.Length == 0 ? "video" : name).Replace("%", "%%");
    }

    /// <summary>One of the progress lines the template above prints, or null for any other line.</summary>
    private static DownloadProgress? ReadProgress(string line)
    {
        var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 4 || parts[0] != ProgressTag) return null;
        // "NA" stands for a figure the source has not stated; the estimate stands in for a missing total.
        if (!TryBytes(parts[1], out var downloaded)) return null;
        long? total = TryBytes(parts[2], out var t) ? t : TryBytes(parts[3], out var e) ? e : null;
        return new DownloadProgress(downloaded, total);
    }

    private static bool TryBytes(string text, out long bytes)
    {
        bytes = 0;
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value) || value < 0)
            return false;
        bytes = (long)value;
        return true;
    }

    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;
}
