using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace Alvemex.Core.Rendering;

/// <summary>
/// Asks Windows which codecs it can decode, so the player can leave a format alone
/// until the machine really decodes it.
///
/// The AV1 Video Extension installs a real MF decoder, so enumerating the decoders
/// is the honest question; the answer changes the day the user installs the
/// extension. The answer is cached for the life of the process, because enumerating
/// MFTs costs and the set of codecs does not change while the app runs.
///
/// Media Foundation names a codec by a FourCC in its subtype GUID: VP9 is "VP90",
/// AV1 is "AV01".
/// </summary>
public static class DecoderProbe
{
    private static readonly object Lock = new();
    private static CodecSupport? _cached;
    private const string H264FourCc = "H264";
    private const string Vp9FourCc = "VP90";
    private const string Av1FourCc = "AV01";
    /// <summary>
    /// A FourCC no decoder is expected to claim. Its answer goes to FromProbe alongside the real
    /// ones.
    /// </summary>
    private const string NonsenseFourCc = "ZZZZ";

    /// MFT_ENUM_FLAG_ALL | SORTANDFILTER | UNTRUSTED_STOREMFT: every kind of decoder,
    /// sorted and filtered, Store-installed ones included.
    private const uint DecoderEnumFlags = 0x47Fu;

    /// Measures once per process and logs the answer the one time it is measured.
    public static CodecSupport Detect()
    {
        // The lock makes concurrent first callers share one measurement and one log line.
        lock (Lock)
        {
            if (_cached is { } cached)
                return cached;
            var measured = Measure();
            _cached = measured;
            Diagnostics.DiagnosticLog.Write(
                $"codec probe: H.264 yes, VP9 {(measured.Vp9 ? "yes" : "no")}, "
                + $"AV1 {(measured.Av1 ? "yes" : "no")}"
                + (measured.Trustworthy ? "" : " (PROBE NOT TRUSTED -- assuming H.264 only)"));
            return measured;
        }
    }

    public static CodecSupport Measure()
    {
        try
        {
            // Media Foundation must be started before MFTEnumEx is called.
            MediaFoundationRuntime.EnsureStarted();
            return CodecSupport.FromProbe(
                h264: HasDecoder(H264FourCc),
                vp9: HasDecoder(Vp9FourCc),
                av1: HasDecoder(Av1FourCc),
                nonsense: HasDecoder(NonsenseFourCc));
        }
        catch (Exception ex)
        {
            Diagnostics.DiagnosticLog.Error("could not ask Windows which codecs it decodes", ex);
            // Any failure, including starting Media Foundation, yields the assumed support rather
            // than an exception.
            return CodecSupport.Assume;
        }
    }

    /// The same measurement as <see cref="Measure"/>, without the fallback: the raw answers.
    public static (bool H264, bool Vp9, bool Av1, bool Nonsense) RawAnswers()
    {
        // Unlike Measure, this lets exceptions from EnsureStarted reach the caller.
        MediaFoundationRuntime.EnsureStarted();
        return (HasDecoder(H264FourCc), HasDecoder(Vp9FourCc), HasDecoder(Av1FourCc), HasDecoder(NonsenseFourCc));
    }

    public static bool HasDecoder(string fourCc) => CountDecoders(fourCc) > 0;

    /// Enumerates the MF decoders for a FourCC. Every IMFActivate it hands back holds a
    /// reference that MUST be released, and FreeCoTaskMem only frees the array.
    private static int CountDecoders(string fourCc)
    {
        var input = new RegisterTypeInfo
        {
            GuidMajorType = MediaTypeGuids.Video,
            GuidSubtype = VideoFormatGuids.FromFourCC(new Vortice.FourCC(fourCc))
        };

        nint handles = nint.Zero;
        uint count = 0;
        try
        {
            // On success, handles points to count IMFActivate pointers, allocated with CoTaskMem.
            MediaFactory.MFTEnumEx(
                TransformCategoryGuids.VideoDecoder,
                DecoderEnumFlags,
                input,
                null,
                out handles,
                out count);
            return (int)count;
        }
        catch
        {
            // An enumeration that throws counts as no decoder for that FourCC.
            return 0;
        }
        finally
        {
            // Runs on success and failure alike, so the activates are released even when the count
            // is not used.
            if (handles != nint.Zero)
            {
                for (uint index = 0; index < count; index++)
                {
                    // Each slot is one pointer wide. For example, index 2 on a 64-bit process is
                    // read at byte offset 16.
                    var activateRaw = Marshal.ReadIntPtr(handles, (int)index * nint.Size);
                    if (activateRaw != nint.Zero)
                        Marshal.Release(activateRaw);
                }
                Marshal.FreeCoTaskMem(handles);
            }
        }
    }
}
