using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alvemex.Core.Library;

/// <summary>
/// What the upscale cache's manifest says about one file in it.
/// </summary>
/// <param name="SchemaVersion">Which layout the manifest was written in.</param>
/// <param name="SourceSha256">The source clip's SHA-256.</param>
/// <param name="SourceLengthBytes">The source clip's length when the entry was built.</param>
/// <param name="Model">Which model did the work.</param>
/// <param name="Scale">The factor the frame was enlarged by.</param>
/// <param name="OutputWidth">The frame's width once it is enlarged.</param>
/// <param name="OutputHeight">The frame's height once it is enlarged.</param>
/// <param name="BuiltUtc">When the entry was written.</param>
/// <param name="OutputBytes">The derived file's length.</param>
public sealed record UpscaleManifest(
    int SchemaVersion,
    string SourceSha256,
    long SourceLengthBytes,
    string Model,
    int Scale,
    int OutputWidth,
    int OutputHeight,
    DateTime BuiltUtc,
    long OutputBytes);

/// <summary>
/// One cache entry as the cache's listing sees it.
/// </summary>
/// <param name="Path">The cached copy's file.</param>
/// <param name="Bytes">Its size on disk.</param>
/// <param name="LastUsedUtc">When the entry was last used.</param>
public sealed record UpscaleCacheEntry(string Path, long Bytes, DateTime LastUsedUtc);
