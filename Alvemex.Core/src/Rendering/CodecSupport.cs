using Alvemex.Core.Library;

namespace Alvemex.Core.Rendering;

/// <summary>
/// What this machine can decode, as opposed to what the file declares. H.264 is always
/// assumed; VP9 and AV1 depend on what Windows has installed, and a file the decoder can't
/// handle would otherwise just come back black. Held here with no GPU dependency so the
/// rule can be tested on its own.
/// </summary>
public readonly record struct CodecSupport(bool Vp9, bool Av1, bool Trustworthy = true)
{
    /// <summary>Trust nothing: treat the runtime as H.264-only until a probe says otherwise.</summary>
    public static CodecSupport Assume => new(false, false, Trustworthy: false);

    /// <summary>
    /// Builds support from a probe. A probe that can't find H.264 is not believed and gives
    /// <see cref="Assume"/>.
    ///
    /// <paramref name="nonsense"/> is the answer to a meaningless codec string: a runtime that
    /// says yes to it is not telling the truth about the others either, so that also gives
    /// <see cref="Assume"/>.
    /// </summary>
    public static CodecSupport FromProbe(bool h264, bool vp9, bool av1, bool nonsense) =>
        h264 && !nonsense ? new CodecSupport(vp9, av1, Trustworthy: true) : Assume;

    /// <summary>Matches on the parsed <see cref="VideoCodecFamily"/>.</summary>
    public bool CanDecode(VideoCodecFamily family) => family switch
    {
        VideoCodecFamily.H264 => true,
        VideoCodecFamily.Vp9 => Vp9,
        VideoCodecFamily.Av1 => Av1,
        _ => false,
    };

    /// <summary>
    /// H.264 is always in the set, matching CanDecode; a new set is built on each read.
    /// </summary>
    public IReadOnlySet<VideoCodecFamily> Playable
    {
        get
        {
            // Families other than these three are never included, since CanDecode rejects them.
            var playable = new HashSet<VideoCodecFamily> { VideoCodecFamily.H264 };
            if (Vp9) playable.Add(VideoCodecFamily.Vp9);
            if (Av1) playable.Add(VideoCodecFamily.Av1);
            return playable;
        }
    }

    /// <summary>The line the library shows under a wallpaper it cannot play here.</summary>
    public string? WhyNot(VideoCodecFamily family) => CanDecode(family) ? null : family switch
    {
        VideoCodecFamily.Vp9 => "Windows on this PC cannot decode VP9. The free 'VP9 Video Extensions' from "
            + "the Microsoft Store adds it, or pick 1080p or lower, which plays as it is.",
        VideoCodecFamily.Av1 => "Windows on this PC cannot decode AV1. The free 'AV1 Video Extension' from "
            + "the Microsoft Store adds it, or pick 1080p or lower, which plays as it is.",
        _ => "Windows on this PC cannot decode this format. Pick 1080p or lower, which plays as it is.",
    };
}
