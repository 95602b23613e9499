namespace Alvemex.Core.Library;

/// <summary>One video stream yt-dlp offers for a link, as <see cref="VideoFormats.Parse"/> reads it.</summary>
public sealed record VideoFormatChoice(
    string FormatId,
    int Width,
    int Height,
    double? Fps,
    VideoCodecFamily Codec,
    string VideoCodec,
    long? Bytes,
    bool Hdr,
    bool Hls)
{
    /// <summary>The codec as a person names it, e.g. "AV1".</summary>
    public string CodecLabel => Codec switch
    {
        VideoCodecFamily.H264 => "H.264",
        VideoCodecFamily.Vp9 => "VP9",
        VideoCodecFamily.Av1 => "AV1",
        _ => VideoCodec,
    };

    /// <summary>The resolution as a person names it, e.g. "2160p60 HDR".</summary>
    public string Label => $"{Height}p" + (Fps is > 30 ? $"{Math.Round(Fps.Value)}" : "") + (Hdr ? " HDR" : "");
}
