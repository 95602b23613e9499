using System.Text.Json;

namespace Alvemex.Core.Library;

public sealed record ResolutionOption(VideoFormatChoice Format, bool Playable)
{
    public int Height => Format.Height;
    public int Width => Format.Width;
}

/// <summary>
/// Everything about video formats and choosing between them, in one place.
///
/// yt-dlp lists video and audio streams separately. Only video formats are considered here, and each
/// is marked by whether its codec is one this machine can play.
/// </summary>
public static class VideoFormats
{
    /// <summary>
    /// Parses the JSON that yt-dlp prints with -J, without shelling out per format. One call rather than
    /// one per candidate resolution.
    /// </summary>
    public static IReadOnlyList<VideoFormatChoice> Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("formats", out var formats) || formats.ValueKind != JsonValueKind.Array)
                return [];

            var list = new List<VideoFormatChoice>();
            foreach (var f in formats.EnumerateArray())
            {
                var choice = ReadFormat(f);
                if (choice is not null) list.Add(choice);
            }
            return list;
        }
        catch (JsonException) { return []; }
    }

    private static VideoFormatChoice? ReadFormat(JsonElement f)
    {
        if (f.ValueKind != JsonValueKind.Object) return null;
        string? vcodec = Text(f, "vcodec");
        string? ext = Text(f, "ext");
        // Audio-only entries report vcodec "none" and storyboards "images"; neither can be played
        // as video.
        if (vcodec is null || vcodec == "none" || vcodec == "images") return null;
        if (ext == "mhtml") return null;

        string? protocol = Text(f, "protocol");
        bool hls = protocol?.StartsWith("m3u8", StringComparison.Ordinal) == true;
        // HLS is accepted; everything else must be plain HTTP.
        if (protocol is not null && !hls && !protocol.StartsWith("http", StringComparison.Ordinal)) return null;

        // A format without a positive height has no resolution to group under, so it is dropped; a
        // missing width is kept as 0.
        if (Int(f, "height") is not { } h || h <= 0) return null;
        if (Text(f, "format_id") is not { } id) return null;

        return new VideoFormatChoice(
            FormatId: id,
            Width: Int(f, "width") ?? 0,
            Height: h,
            Fps: Number(f, "fps"),
            Codec: FamilyOf(vcodec),
            VideoCodec: vcodec,
            Bytes: Long(f, "filesize") ?? Long(f, "filesize_approx"),
            Hdr: IsHdr(f, vcodec),
            Hls: hls);
    }

    /// <summary>
    /// One option per resolution, tallest first: the best format at that height, playable codecs first.
    /// </summary>
    public static IReadOnlyList<ResolutionOption> Options(
        IReadOnlyList<VideoFormatChoice> all, IReadOnlySet<VideoCodecFamily> playable)
    {
        var result = new List<ResolutionOption>();
        foreach (var group in all.GroupBy(f => f.Height).OrderByDescending(g => g.Key))
        {
            // Sorting on playability comes first, so a playable codec always wins over a larger or
            // preferred one that cannot be decoded; only among equals do preference, non-HLS, then
            // larger size decide.
            var pick = group
                .OrderByDescending(f => playable.Contains(f.Codec))
                .ThenBy(f => Preference(f.Codec))   // tie-break only; see below
                .ThenBy(f => f.Hls)
                .ThenByDescending(f => f.Bytes ?? 0)
                .First();
            // Playable is recomputed from the pick, so it is false only when no format at this
            // height has a playable codec.
            result.Add(new ResolutionOption(pick, playable.Contains(pick.Codec)));
        }
        return result;
    }

    /// <summary>
    /// Codec order used to break ties within one resolution: H.264 first, then VP9, then AV1.
    /// </summary>
    private static int Preference(VideoCodecFamily codec) => codec switch
    {
        VideoCodecFamily.H264 => 0,
        VideoCodecFamily.Vp9 => 1,
        VideoCodecFamily.Av1 => 2,
        _ => 3,
    };

    /// <summary>Highest of those the screen can actually show, falling back to the lowest so there is
    /// always something to preselect.</summary>
    public static ResolutionOption? Preselect(IReadOnlyList<ResolutionOption> options, int tallestScreenHeight)
    {
        var usable = options.Where(o => o.Playable).ToList();
        // An empty list of options also ends here with null.
        if (usable.Count == 0) return null;   // nothing the decoder handles; the caller surfaces that
        // Options arrive tallest first, so the first playable one that fits is the tallest that
        // fits; if none fits, usable[^1] is the shortest playable option.
        return usable.FirstOrDefault(o => o.Height <= tallestScreenHeight)
               ?? usable[^1];
    }

    /// <summary>"av01.0.13M.10" -> Av1, "avc1.640028" -> H264, "vp09..." -> Vp9.</summary>
    public static VideoCodecFamily FamilyOf(string vcodec)
    {
        // Matching is on lowercased prefixes, so "AVC1.4D401F" and "avc1.640028" both give H264.
        var v = vcodec.Trim().ToLowerInvariant();
        if (v.StartsWith("avc1", StringComparison.Ordinal) || v.StartsWith("h264", StringComparison.Ordinal))
            return VideoCodecFamily.H264;
        if (v.StartsWith("vp9", StringComparison.Ordinal) || v.StartsWith("vp09", StringComparison.Ordinal))
            return VideoCodecFamily.Vp9;
        if (v.StartsWith("av01", StringComparison.Ordinal) || v.StartsWith("av1", StringComparison.Ordinal))
            return VideoCodecFamily.Av1;
        return VideoCodecFamily.Other;
    }

    private static bool IsHdr(JsonElement f, string vcodec)
    {
        string? dr = Text(f, "dynamic_range");
        // Any stated range other than SDR, such as "HDR10" or "HLG", counts as HDR.
        if (dr is not null && !dr.Equals("SDR", StringComparison.OrdinalIgnoreCase)) return true;
        // Without dynamic_range, fall back to the codec string, where vp9.2 is profile 2, the 10-bit profile.
        return vcodec.StartsWith("vp9.2", StringComparison.OrdinalIgnoreCase);
    }

    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() is { Length: > 0 } s ? s : null : null;

    private static int? Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;

    private static long? Long(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var i) ? i : null;

    private static double? Number(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) ? d : null;
}
