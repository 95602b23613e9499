namespace Alvemex.Core.Library;

/// <summary>A downloaded video, complete on disk and ready for the library to import.</summary>
public sealed record FetchedVideo(string FilePath);
