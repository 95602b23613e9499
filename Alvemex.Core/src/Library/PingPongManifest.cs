namespace Alvemex.Core.Library;

/// <summary>
/// The validity tuple of a ping-pong artifact: what the stored output was
/// built from, so a changed source can invalidate the old output.
/// </summary>
/// <remarks>
/// <see cref="SchemaVersion"/> versions the tuple and its encoding together;
/// <see cref="SourceSha256"/> identifies the source bytes, with
/// <see cref="SourceLengthBytes"/> beside it. <see cref="Encoder"/> and
/// <see cref="BuiltUtc"/> record how and when the output was built, and
/// <see cref="OutputBytes"/> its expected size.
/// </remarks>
public sealed record PingPongManifest(
    int SchemaVersion,
    string SourceSha256,
    long SourceLengthBytes,
    string Encoder,
    DateTime BuiltUtc,
    long OutputBytes);
