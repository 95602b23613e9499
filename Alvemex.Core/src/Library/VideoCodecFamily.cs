namespace Alvemex.Core.Library;

/// <summary>The codec families a downloaded video format is sorted into.</summary>
public enum VideoCodecFamily
{
    H264,
    Vp9,
    Av1,
    Other,
}
