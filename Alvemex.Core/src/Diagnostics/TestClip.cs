using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Vortice.MediaFoundation;
using static Vortice.MediaFoundation.MediaFactory;

namespace Alvemex.Core.Diagnostics;

/// <summary>
/// Generates a small real H.264 file for the backend harness.
///
/// This is the file every per-technique CI job decodes with the shipped
/// mpv.dll, so its known shape is what makes those jobs mean something: a
/// fixed 300 frames at a fixed 30 fps, 10 seconds. Timestamps are assigned
/// here, per sample, at the clip's own frame period.
///
/// Content carries a horizontal bar that moves across every one of the 300
/// frames, deliberately. A mostly still clip has large static backgrounds, and
/// a codec whose cost is "skip unchanged blocks" then takes its best path over
/// nearly all of the frame, which understates the decode cost.
/// </summary>
public static class TestClip
{
    // Full 1080p on purpose. Capping the harness at 720p understates real use
    // and - more to the point - understates the cost this project exists to
    // control: the whole point of measuring playback is to find the case that
    // is expensive, and a small frame hides exactly that.
    public const int Width = 1920;
    public const int Height = 1080;
    public const int Fps = 30;
    public const int Seconds = 10;
    public const int BitrateBitsPerSecond = 8_000_000;

    /// <summary>
    /// Decoded frame count is the contract (exactly 300, regardless of codec).
    /// Container-reported duration is NOT, and must not be asserted exactly.
    /// </summary>
    public const string DurationQuirk =
        "note: the container reports one second less than the frames written; all frames are present and decode at the right timestamps";

    // MFVideoInterlace_Progressive.
    private const uint InterlaceProgressive = 2;

    /// <summary>
    /// For example 30*10 = 300 frames, and 8_000_000 / 1_000_000 = 8 Mbit/s.
    /// </summary>
    public static string Recipe =>
        $"{Width}x{Height} H.264, {Fps} fps, {Fps * Seconds} frames, {BitrateBitsPerSecond / 1_000_000} Mbit/s target, moving plasma + scrolling bar";

    /// <summary>Cost is the plasma clip the harness has always used; Strobing
    /// is the same H.264 signalling with two pure-colour frames alternating,
    /// for the refresh-rate blanking reference. Counted stamps a binary frame
    /// index in corner blocks - see <see cref="PaintIndexed"/>.</summary>
    public enum ClipKind { Cost, Strobing, Counted }

    public static long Write(string path, Action<string>? log = null)
    {
        return Write(path, ClipKind.Cost, log);
    }

    /// <summary>
    /// Writes the clip synchronously and returns its size in bytes. Any existing file at path is
    /// deleted first. MediaFoundation failures surface as exceptions from the wrapper calls.
    /// </summary>
    public static long Write(string path, ClipKind kind, Action<string>? log = null)
    {
        // MediaFoundation packs two 32-bit values into one UINT64 attribute, high word first. For
        // example, a frame size of 1920x1080 becomes (1920 << 32) | 1080.
        static ulong Pack(uint high, uint low) => ((ulong)high << 32) | low;

        // GetFullPath makes a relative file name resolve to a real directory, so CreateDirectory
        // is given one.
        string dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        if (File.Exists(path))
        {
            File.Delete(path);
        }

        MFStartup(true).CheckError();

        using IMFMediaType output = MFCreateMediaType();
        output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        output.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
        output.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)BitrateBitsPerSecond);
        output.Set(MediaTypeAttributeKeys.InterlaceMode, InterlaceProgressive);
        // Output and input must agree on size, rate and aspect, or SetInputMediaType fails to find
        // an encoder conversion.
        output.Set(MediaTypeAttributeKeys.FrameSize, Pack(Width, Height));
        output.Set(MediaTypeAttributeKeys.FrameRate, Pack(Fps, 1));
        output.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));

        using IMFMediaType input = MFCreateMediaType();
        input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        input.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12);
        input.Set(MediaTypeAttributeKeys.InterlaceMode, InterlaceProgressive);
        input.Set(MediaTypeAttributeKeys.FrameSize, Pack(Width, Height));
        input.Set(MediaTypeAttributeKeys.FrameRate, Pack(Fps, 1));
        input.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));

        using IMFAttributes attrs = MFCreateAttributes(2);

        // Allow a hardware encoder when the machine has one.
        attrs.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 1u);

        using IMFSinkWriter sink = MFCreateSinkWriterFromURL(path, null, attrs);
        int stream = sink.AddStream(output);
        // The input type is set after AddStream and before BeginWriting, the order the sink writer
        // requires.
        sink.SetInputMediaType(stream, input, null);
        sink.BeginWriting();

        int yBytes = Width * Height;
        // NV12 is a full-resolution Y plane plus a half-size interleaved UV plane. 1920*1080 =
        // 2,073,600 bytes of Y, so each frame is 3,110,400 bytes.
        int frameBytes = yBytes + (yBytes / 2);
        // 10^9/30/100 = 333,333 ticks of 100 ns per frame. The integer division drops a third of a
        // tick per frame.
        long duration = 1_000_000_000L / Fps / 100; // 100 ns units
        var nv12 = new byte[frameBytes];
        int total = Fps * Seconds;
        for (int i = 0; i < total; i++)
        {
            switch (kind)
            {
                case ClipKind.Strobing:
                    PaintStrobe(nv12, i);
                    break;
                case ClipKind.Counted:
                    PaintIndexed(nv12, i);
                    break;
                default:
                    Paint(nv12, i);
                    break;
            }

            using IMFMediaBuffer buffer = MFCreateMemoryBuffer(frameBytes);
            // The buffer's own length goes unused; MFCreateMemoryBuffer was asked for exactly
            // frameBytes.
            buffer.Lock(out nint ptr, out int _, out int _);
            Marshal.Copy(nv12, 0, ptr, frameBytes);
            buffer.Unlock();
            // CurrentLength must be set, or the sample carries an empty buffer.
            buffer.CurrentLength = frameBytes;

            using IMFSample sample = MFCreateSample();
            sample.AddBuffer(buffer);
            // For example, frame 299 stamps 299*333,333 = 99,666,567 ticks, about 9.97 s.
            sample.SampleTime = i * duration;
            sample.SampleDuration = duration;
            sink.WriteSample(stream, sample);
            // Logs every 60 frames, which at 30 fps is every 2 seconds of clip, skipping frame 0.
            if (log is not null && i > 0 && i % 60 == 0)
            {
                log($"  {i}/{total} frames");
            }
        }

        // Finalize writes the container index. Without it the file is incomplete and the length
        // returned would not be the final size.
        sink.Finalize();
        return new FileInfo(path).Length;
    }

    /// <summary>
    /// A content digest of the file's media data, not its bytes. Two encodings
    /// of the same frame content can differ in container offsets, so hashing
    /// the whole file would turn a content guard into a flake generator;
    /// hashing mdat keeps it exactly what is checkable.
    /// </summary>
    public static string MediaHash(string path)
    {
        // Walks top-level ISO BMFF boxes only (8-byte big-endian size plus type) and hashes the
        // first mdat found.
        using var fs = File.OpenRead(path);
        var header = new byte[8];
        while (fs.Position + 8 <= fs.Length)
        {
            long boxStart = fs.Position;
            if (fs.Read(header, 0, 8) != 8)
            {
                break;
            }

            long size = ((long)header[0] << 24) | ((long)header[1] << 16) | ((long)header[2] << 8) | header[3];
            string type = Encoding.ASCII.GetString(header, 4, 4);
            // A size of 1 means a 64-bit size follows the header. The box end is still measured
            // from boxStart, which covers those extra 8 bytes.
            if (size == 1)
            {
                byte[] large = new byte[8];
                if (fs.Read(large, 0, 8) != 8)
                {
                    break;
                }

                size = BinaryPrimitives.ReadInt64BigEndian(large);
            }
            else if (size == 0)
            {
                // A size of 0 means the box runs to the end of the file.
                size = fs.Length - boxStart;
            }

            // A size below the header length would never advance the walk, so it stops here rather
            // than loop.
            if (size < 8)
            {
                break;
            }

            if (type == "mdat")
            {
                using SHA256 sha = SHA256.Create();
                // Starts after the header, which is 8 or 16 bytes, so only the payload is hashed.
                long remaining = (boxStart + size) - fs.Position;
                var chunk = new byte[81920];
                while (remaining > 0)
                {
                    int got = fs.Read(chunk, 0, (int)Math.Min(chunk.Length, remaining));
                    if (got <= 0)
                    {
                        break;
                    }

                    _ = sha.TransformBlock(chunk, 0, got, null, 0);
                    remaining -= got;
                }

                _ = sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                // Keeps the first 16 hex characters, 64 bits of the SHA-256, in lowercase.
                return Convert.ToHexString(sha.Hash!)[..16].ToLowerInvariant();
            }

            fs.Position = boxStart + size;
        }

        return "no-mdat";
    }

    private static readonly int[] Sine = BuildSine();

    private static int[] BuildSine()
    {
        var table = new int[256];
        for (int k = 0; k < 256; k++)
        {
            // One full sine period over 256 entries, scaled to -127..127, so any index masked with
            // & 255 wraps cleanly.
            table[k] = (int)Math.Round(Math.Sin((k * 2.0 * Math.PI) / 256.0) * 127.0);
        }

        return table;
    }

    /// <summary>
    /// Paints an NV12 (Y then interleaved UV) frame via direct buffer writes:
    /// a moving plasma with a bright bar scrolling across it.
    /// </summary>
    internal static void Paint(byte[] nv12, int index)
    {
        int yBytes = Width * Height;
        // The bar advances 23 pixels per frame and wraps at the width. Over 300 frames it travels
        // 6,900 px, about 3.6 sweeps.
        int bar = (index * 23) % Width;
        int phase = index * 3;
        for (int y = 0; y < Height; y++)
        {
            int row = y * Width;
            int vy = Sine[((y / 3) + (phase * 2)) & 255];
            for (int x = 0; x < Width; x++)
            {
                // Parsed as Sine[((x/4)+phase) & 255], because + binds tighter than &. The average
                // of two ±127 sines stays within 1..255 around 128 before clamping.
                int v = 128 + ((Sine[(x / 4) + phase & 255] + vy) >> 1);

                // Bright enough to matter, narrow enough that the frames still differ by codec.
                int dist = x - bar;
                // Distance is measured with wraparound, so a bar near the right edge continues at
                // the left.
                if (dist < 0)
                {
                    dist += Width;
                }

                if (dist < 120)
                {
                    v = 235;
                }

                // Clamps to the video-range luma limits 16..235.
                nv12[row + x] = (byte)(v < 16 ? 16 : v > 235 ? 235 : v);
            }
        }

        // UV half, quarter resolution, one interleaved byte pair per 2x2.
        for (int y = 0; y < Height / 2; y++)
        {
            // Each UV row is Width bytes: Width/2 pairs covering two luma rows.
            int row = yBytes + (y * Width);
            int vuv = Sine[((y / 5) + phase) & 255];
            for (int x = 0; x < Width / 2; x++)
            {
                int u = 128 + (Sine[((x / 6) + (phase / 2)) & 255] >> 2);
                int v = 128 + (vuv >> 2);
                nv12[row + (x * 2)] = (byte)u;
                nv12[row + (x * 2) + 1] = (byte)v;
            }
        }
    }

    // Ten flat cells across the top rows carry the binary frame index.
    public const int IndexBlock = 96;

    // Bits 0-8 plus an always-on marker cell.
    // Nine bits cover an 11-second run at 30 fps; the tenth cell is the
    // mark's own presence flag and never carries numeric payload.
    public const int IndexBits = 9;

    // Ten flashes per second.
    public const int StrobeFlashesPerSecond = 10;

    internal static void PaintStrobe(byte[] nv12, int index)
    {
        int yBytes = Width * Height;

        // The half-period this frame falls in, counted without rounding the half-period (1.5
        // frames at 30 fps) to whole frames, so the strobe keeps its rate.
        int halfPeriod = index * 2 * StrobeFlashesPerSecond / Fps;
        byte y = halfPeriod % 2 == 0 ? (byte)16 : (byte)235;
        Array.Fill(nv12, y, 0, yBytes);
        // Neutral chroma, 128, makes the two frames pure black and white.
        Array.Fill(nv12, (byte)128, yBytes, yBytes / 2);
    }

    internal static void PaintIndexed(byte[] nv12, int index)
    {
        Paint(nv12, index);
        // Bit IndexBits is the marker cell, always bright. Ten cells of 96 px take the first 960
        // px of the top 96 rows, overwriting the plasma there.
        for (int bit = 0; bit <= IndexBits; bit++)
        {
            // 9 bits cover indices 0..511. A 300-frame clip needs values up to 299.
            byte y = bit == IndexBits || (index & (1 << bit)) != 0 ? (byte)235 : (byte)16;
            int left = bit * IndexBlock;
            int top = 0;
            for (int j = 0; j < IndexBlock; j++)
            {
                Array.Fill(nv12, y, ((top + j) * Width) + left, IndexBlock);
            }
        }
    }

    /// <summary>Reads the index back from the cells' luma:
    /// threshold halfway between the brightest and darkest cell. Returns -1
    /// when the marker cell is dark - the capture carries no mark at all.</summary>
    public static int ReadIndex(IReadOnlyList<double> blockLuma)
    {
        // Expects at least ten luma values in cell order, marker last. Extra values beyond that
        // still enter the min/max threshold.
        if (blockLuma.Count < IndexBits + 1)
        {
            return -1;
        }

        // If every cell has the same luma, the marker is not above the threshold, so an unmarked
        // or flat capture reads as -1.
        double threshold = (blockLuma.Max() + blockLuma.Min()) / 2.0;
        if (blockLuma[IndexBits] <= threshold)
        {
            return -1;
        }

        int index = 0;
        for (int bit = 0; bit < IndexBits; bit++)
        {
            if (blockLuma[bit] > threshold)
            {
                index |= 1 << bit;
            }
        }

        return index;
    }
}
