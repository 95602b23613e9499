namespace Alvemex.Core.Library;

/// <summary>
/// Descriptive information about a video: title, authorship, a link to the source, licence, provider
/// and duration.
/// </summary>
public sealed record VideoMetadata(
    string? Title, string? Author, string? AuthorUrl, string? SourceUrl, string? Licence,
    string? Provider, double? DurationSeconds);
