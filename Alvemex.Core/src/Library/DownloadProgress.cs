namespace Alvemex.Core.Library;

/// <summary>
/// Progress through one download: the bytes received so far and, when the
/// source states it, the total. A source with no known length leaves
/// <see cref="TotalBytes"/> null.
/// </summary>
public readonly record struct DownloadProgress(
    long DownloadedBytes,
    long? TotalBytes);
