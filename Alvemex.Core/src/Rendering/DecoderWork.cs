namespace Alvemex.Core.Rendering;

/// <summary>
/// One decoder's share of a frame: the surfaces (indexes into the session's surface list) that
/// show the same source and are drawn from the one decoded frame. The first entry stands for the
/// decoder.
/// </summary>
public sealed record DecoderWork(IReadOnlyList<int> Surfaces);
