namespace Alvemex.Core.Library;

/// <summary>
/// What a probe reports about a video source: the numbers ping-pong sizing
/// needs, each nullable because any of them may be missing for some inputs.
/// </summary>
public readonly record struct PingPongProbe(
    double? Seconds,
    double? Fps,
    int? Width,
    int? Height);
