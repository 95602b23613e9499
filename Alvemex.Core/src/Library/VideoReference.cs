namespace Alvemex.Core.Library;

/// <summary>
/// A video the app has worked out how to use, and whether it can.
///
/// Holds where the video comes from, the URL or path as given, and, when it cannot be used, why.
/// </summary>
public readonly record struct VideoReference(VideoOrigin Origin, string Url, string? Problem = null);
