namespace Alvemex.Core.Library;

/// <summary>
/// What the downloader says about a link before anything is fetched: who made it and how long
/// it is, and the video streams on offer.
/// </summary>
/// <param name="FormatListMayBeIncomplete">
/// True when the downloader warned that it skipped streams, so a missing resolution may exist
/// after all (usually once a browser is chosen to sign in with).
/// </param>
public sealed record VideoDescription(
    VideoMetadata Metadata,
    IReadOnlyList<VideoFormatChoice> Formats,
    bool FormatListMayBeIncomplete);
