using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Alvemex.Core.Rendering;

/// <summary>
/// Recognises animated PNGs (APNG) from their chunk headers, so the app can explain why one
/// is shown as a still instead of animating.
/// </summary>
public static class AnimatedPng
{
    /// <summary>The eight-byte PNG signature every valid file begins with.</summary>
    private static ReadOnlySpan<byte> Signature => [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>
    /// The number of frames a PNG declares, or 0 when it declares none / isn't a PNG / isn't
    /// parseable. Only the chunk *headers* are read — no image data is decoded here.
    ///
    /// APNG is identified by an <c>acTL</c> chunk, and that chunk must appear before the first
    /// image chunk (<c>IDAT</c>). Scanning stops at <c>IDAT</c> rather than trusting the walk to
    /// the end, because a crafted file can embed a second <c>acTL</c> later in the stream and
    /// we mean what the file declares up front, not what an attacker planted after the pixels.
    /// </summary>
    public static int DeclaredFrames(ReadOnlySpan<byte> bytes)
    {
        // Anything shorter than the signature, or not starting with it, counts as not a PNG.
        if (bytes.Length < Signature.Length || !bytes[..Signature.Length].SequenceEqual(Signature))
            return 0;

        // Each chunk is 4-byte length, 4-byte type, data, then 4-byte CRC; i always points at a
        // length field.
        int i = Signature.Length;
        // The loop needs a whole 8-byte header; a partial header at the end ends the scan with 0.
        while (i + 8 <= bytes.Length)
        {
            var length = ReadBigEndian(bytes[i..]);
            var type = bytes.Slice(i + 4, 4);

            // Reaching image data first means no frame count was declared up front.
            if (type.SequenceEqual("IDAT"u8))
                return 0;

            if (type.SequenceEqual("acTL"u8))
            {
                // The chunk data is num_frames (4 bytes) then num_plays (4 bytes), and it
                // must fit inside the file — a truncated chunk declares nothing.
                if (length < 8 || i + 8 + 8 > bytes.Length) return 0;
                // num_frames is big-endian and sits straight after the 8-byte chunk header.
                var frames = ReadBigEndian(bytes[(i + 8)..]);
                // 0 or 1 is a static PNG dressed up; only real counts count. Anything huge
                // is a lie and would make a caller allocate for frames that don't exist.
                return frames is <= 1 or >= int.MaxValue ? 0 : (int)frames;
            }

            // Chunk length is bounded so that i + length + 12 still fits in an int: without that
            // check an adversarial 0xFFFFFFFF length would turn negative and walk backwards.
            if (length > (uint)(int.MaxValue - 12 - i)) return 0;
            // Example: a 13-byte IHDR moves i by 25, from 8 to 33.
            i += (int)length + 12; // length + type + data + CRC
        }
        return 0;
    }

    /// <summary>Reads the first bytes of the file only — never the pixel data.</summary>
    public static int DeclaredFrames(string path)
    {
        // Unreadable files just report 0 frames, which NoteFor turns into no sentence.
        try
        {
            using var stream = File.OpenRead(path);
            // 512 bytes covers chunks before IDAT in ordinary files; an acTL beyond that reads as
            // 0.
            Span<byte> head = stackalloc byte[512];
            // throwOnEndOfStream false lets a short file give a short span instead of an
            // exception.
            var read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            return DeclaredFrames(head[..read]);
        }
        catch (IOException) { return 0; }
        catch (UnauthorizedAccessException) { return 0; }
    }

    /// <summary>
    /// A human sentence for why an APNG is being shown as a still, or null when there's
    /// nothing to explain. Returned rather than written anywhere here, so the caller decides
    /// where the sentence goes.
    /// </summary>
    public static string? NoteFor(string path)
    {
        var frames = DeclaredFrames(path);
        // DeclaredFrames never returns 1, so this null covers both "not APNG" and "unreadable".
        return frames <= 1
            ? null
            : $"This is an animated PNG with {frames} frames. Windows cannot decode APNG animation, " +
              "so Alvemex is showing the first frame — convert it to GIF or MP4, or use it inside a web wallpaper.";
    }

    /// <summary>
    /// Callers must pass at least four bytes; a shorter span throws.
    /// </summary>
    private static uint ReadBigEndian(ReadOnlySpan<byte> b)
        => (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
}

/// <summary>
/// Plays an animated GIF or WEBP at its embedded timing, so it can be a live wallpaper
/// without converting it to video.
///
/// GDI+ decodes the frames; each call composes the current frame into a plain pixel buffer,
/// the same shape a static image has, so the engine can upload it like any other image.
/// </summary>
public sealed class AnimatedImage : IDisposable
{
    /// <summary>
    /// Supported animated image extensions. An animated PNG plays only as far as GDI+ decodes
    /// it; <see cref="AnimatedPng.NoteFor"/> explains that to the user.
    /// </summary>
    public static readonly string[] SupportedExtensions = [".gif", ".png", ".webp"];

    /// <summary>
    /// Matches only on extension; a file may still fail in Load.
    /// </summary>
    public static bool IsSupported(string path)
        => SupportedExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    private int[] _delaysMs = Array.Empty<int>();
    /// <summary>
    /// MinValue makes the first AdvanceIfDue due at once if Load has not set it.
    /// </summary>
    private DateTime _nextFrameDue = DateTime.MinValue;
    // Stepping only one frame per call would make a stall (host busy between ticks) play the
    // animation in fast-forward afterwards. Due frames are dropped instead; we jump at most
    // this many and snap the clock, so the animation stays real-time.
    private const int MaxCatchUpFrames = 8;

    private Bitmap? _source;
    private FrameDimension? _dimension;
    private int _currentFrame;

    // Lazy native-resolution compositing surface, reused across frames and re-created when
    // the source size changes, together with the buffer its pixels are copied into.
    private Bitmap? _nativeCanvas;
    private Graphics? _nativeGraphics;
    private byte[]? _nativeBuffer;

    /// <summary>Speed multiplier; 1.0 = embedded timing.</summary>
    public double Rate { get; set; } = 1.0;

    public int FrameCount { get; private set; }

    /// <summary>Index of the frame currently shown.</summary>
    public int CurrentFrame => _currentFrame;

    /// <summary>Native pixel size of the source image (width, height); (0,0) when not loaded.</summary>
    public (int Width, int Height) NativeSize => _source is null ? (0, 0) : (_source.Width, _source.Height);

    /// <summary>True when the loaded image actually has more than one frame.</summary>
    public bool IsAnimated => FrameCount > 1;

    /// <summary>The last decode/copy failure, kept so QA can report it instead of guessing.</summary>
    public string? LastError { get; private set; }

    /// <summary>Loads the image. Returns false (and leaves IsAnimated false) if it can't be read.</summary>
    public bool Load(string path)
    {
        try
        {
            // A failed load leaves state cleared by Dispose below, so IsAnimated is false.
            _source = new Bitmap(path);
            // Only the first frame dimension is used; for GIF that is the time dimension.
            _dimension = new FrameDimension(_source.FrameDimensionsList[0]);
            FrameCount = _source.GetFrameCount(_dimension);
            _delaysMs = ReadFrameDelays(_source, FrameCount);
            _currentFrame = 0;
            // The first frame's own delay sets when the second frame becomes due.
            _nextFrameDue = DateTime.UtcNow.AddMilliseconds(CurrentFrameDelayMs);
            return true;
        }
        catch (Exception e)
        {
            // LastError is not cleared on success, so it can hold an older failure.
            LastError = $"{e.GetType().Name}: {e.Message}";
            Dispose();
            return false;
        }
    }

    /// <summary>The GDI+ property tag holding per-frame delays, 10ms units (1/100 s).</summary>
    private const int PropertyTagFrameDelay = 0x00005100;
    /// <summary>Browsers treat a 0/minimal GIF delay as 100 ms, so a zero frame replays as 10 fps.</summary>
    private const int ZeroDelayReplacementMs = 100;
    /// <summary>Caps a frame at 50 fps so a degenerate 1 ms embedded delay can't spin the pump.</summary>
    private const int MinimumDelayMs = 20;

    /// <summary>
    /// Per-frame delay in milliseconds, read from the image's own <c>FrameDelay</c> property,
    /// so every file plays at the speed it asks for.
    /// </summary>
    private static int[] ReadFrameDelays(Bitmap bitmap, int frameCount)
    {
        // At least one slot, so CurrentFrameDelayMs always has a delay even for a zero frame
        // count.
        var delays = new int[Math.Max(1, frameCount)];
        Array.Fill(delays, ZeroDelayReplacementMs);
        try
        {
            var item = bitmap.PropertyItems.FirstOrDefault(p => p.Id == PropertyTagFrameDelay);
            if (item?.Value == null) return delays;
            // Stops at whichever runs out first: frames or whole 4-byte entries in the property.
            for (var i = 0; i < frameCount && (i + 1) * 4 <= item.Value.Length; i++)
            {
                // The value is 1/100 s per frame; a missing entry keeps the 100 ms default.
                var ms = BitConverter.ToInt32(item.Value, i * 4) * 10;
                // Example: a stored 1 becomes 10 ms, raised to 20; a stored 0 becomes 100.
                delays[i] = ms <= 0 ? ZeroDelayReplacementMs : Math.Max(MinimumDelayMs, ms);
            }
        }
        catch
        {
            // Unreadable metadata keeps the default delays.
        }
        // Every entry is at least 20 ms, so the loop cannot spin at zero delay.
        return delays;
    }

    /// <summary>This frame's duration at normal speed, after <see cref="Rate"/>.</summary>
    public int CurrentFrameDelayMs => (int)((_delaysMs.Length == 0 ? ZeroDelayReplacementMs : _delaysMs[_currentFrame % _delaysMs.Length]) / Math.Clamp(Rate, 0.1, 1.0));

    /// <summary>Frames we decoded but didn't show because the host stalled past their time.</summary>
    public long DroppedFrames { get; private set; }

    /// <summary>
    /// Advances to the next frame if its delay has elapsed. Returns true when the displayed
    /// frame changed (so the host wallpaper should repaint). If the host stalls, due frames are
    /// dropped rather than replayed at accelerated speed — see MaxCatchUpFrames.
    /// </summary>
    public bool AdvanceIfDue(DateTime now)
    {
        // A still image never advances, so the host never repaints it for animation.
        if (_source is null || FrameCount <= 1) return false;
        // Advancing before the delay elapses would shorten frames.
        if (now < _nextFrameDue) return false;

        // Example: 100 ms frames and a 350 ms stall step 4 frames and record 3 dropped.
        var skipped = 0;
        while (skipped < MaxCatchUpFrames)
        {
            _currentFrame = (_currentFrame + 1) % FrameCount;
            // Adding to the previous due time, not to now, keeps small lateness from drifting the
            // schedule.
            _nextFrameDue = _nextFrameDue.AddMilliseconds(CurrentFrameDelayMs);
            skipped++;
            if (now < _nextFrameDue) break;
        }
        // The frame finally shown is not counted as dropped.
        DroppedFrames += skipped - 1;

        // Still behind (a long stall): drop the backlog and resync to "one frame from now".
        if (_nextFrameDue < now)
            _nextFrameDue = now.AddMilliseconds(CurrentFrameDelayMs);
        // Always true here, since at least one step was taken.
        return true;
    }

    /// <summary>
    /// Renders the current frame at its NATIVE pixel size onto a reused canvas of that size
    /// (first filled with <paramref name="background"/>).
    ///
    /// The returned array is reused between calls, so don't hold it across frames.
    /// </summary>
    /// <param name="background">
    /// What to fill the canvas with before stamping the frame. Needed for alpha-carrying WEBP/GIF:
    /// without a known fill the previous frame's artwork bleeds through as a ghost. null → opaque black.
    /// </param>
    public DecodedImage? RenderNativeFrame(Color? background = null)
    {
        // Returns null when nothing is loaded or the source has no pixels.
        if (_source is null || _dimension is null) return null;
        var w = _source.Width;
        var h = _source.Height;
        if (w <= 0 || h <= 0) return null;
        try
        {
            // The frame must be selected before drawing, or DrawImage draws whichever frame was
            // last selected.
            _source.SelectActiveFrame(_dimension, _currentFrame);
            // The canvas and graphics are kept between frames and rebuilt only when the size
            // changes.
            if (_nativeCanvas is null || _nativeCanvas.Width != w || _nativeCanvas.Height != h)
            {
                _nativeGraphics?.Dispose();
                _nativeCanvas?.Dispose();
                _nativeCanvas = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                _nativeGraphics = Graphics.FromImage(_nativeCanvas);
                _nativeGraphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                _nativeGraphics.PixelOffsetMode = PixelOffsetMode.Half;
                // The frame is drawn 1:1, so the cheapest compositing is enough.
                _nativeGraphics.CompositingQuality = CompositingQuality.HighSpeed;
                // The buffer is sized from the canvas stride, so a new canvas needs a new buffer.
                _nativeBuffer = null; // force a fresh buffer at the new size
            }
            // Clear first so a transparent frame doesn't leave the previous one in place.
            _nativeGraphics!.Clear(background ?? Color.Black);
            // Drawing at explicit w×h keeps GDI+ from rescaling by the image's DPI.
            _nativeGraphics.DrawImage(_source, 0, 0, w, h);

            var rect = new Rectangle(0, 0, w, h);
            var data = _nativeCanvas.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // A bottom-up bitmap has a negative stride; rows are copied one by one into
                // top-down order.
                var stride = Math.Abs(data.Stride);
                // The same array is returned each call, so a caller keeping it sees it overwritten
                // next frame.
                _nativeBuffer ??= new byte[stride * h];
                for (var y = 0; y < h; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, _nativeBuffer, y * stride, stride);

                // Exceptions before this return are caught below and reported through LastError.
                return new DecodedImage(_nativeBuffer, w, h, stride);
            }
            finally { _nativeCanvas.UnlockBits(data); }
        }
        catch (Exception e)
        {
            LastError = $"{e.GetType().Name}: {e.Message}";
            return null;
        }
    }

    /// <summary>
    /// Renders the CURRENT frame onto a <paramref name="width"/> × <paramref name="height"/>
    /// canvas filled with <paramref name="background"/>, placed according to
    /// <paramref name="fit"/> with high-quality resampling.
    /// </summary>
    public DecodedImage? RenderCurrentFrame(int width, int height,
        FitMode fit = FitMode.Fill, Color? background = null)
    {
        // Without a loaded source or a positive target size there is nothing to render.
        if (_source is null || _dimension is null) return null;
        if (width <= 0 || height <= 0) return null;
        try
        {
            // Select the current frame before drawing, as in the native path.
            _source.SelectActiveFrame(_dimension, _currentFrame);
            // Unlike the native path, this allocates a fresh bitmap and buffer on every call.
            using var composed = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(composed))
            {
                // Clear before setting quality modes; the fill covers the letterbox area as well
                // as transparent pixels.
                g.Clear(background ?? Color.Black); // a transparent frame shows its background
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.DrawImage(_source, ImageDecoder.DestinationRect(
                    _source.Width, _source.Height, width, height, fit));
            }
            var rect = new Rectangle(0, 0, width, height);
            var data = composed.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Use the absolute stride so negative-stride bitmaps still fill the buffer
                // top-down.
                var stride = Math.Abs(data.Stride);
                var buffer = new byte[stride * height];
                for (var y = 0; y < height; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, buffer, y * stride, stride);
                // The caller owns this buffer; it is not reused.
                return new DecodedImage(buffer, width, height, stride);
            }
            finally { composed.UnlockBits(data); }
        }
        catch (Exception e)
        {
            LastError = $"{e.GetType().Name}: {e.Message}";
            return null;
        }
    }

    /// <summary>Advances one frame (used by preview/QA; the live loop uses AdvanceIfDue).</summary>
    public void ForceAdvance()
    {
        // Ignores timing and leaves _nextFrameDue as it was.
        if (FrameCount > 1) _currentFrame = (_currentFrame + 1) % FrameCount;
    }

    /// <summary>Total loop duration from the embedded delays.</summary>
    public TimeSpan LoopDuration => TimeSpan.FromMilliseconds(_delaysMs.Sum());

    /// <summary>
    /// Safe to call more than once; each field is nulled after release.
    /// </summary>
    public void Dispose()
    {
        _nativeGraphics?.Dispose(); _nativeGraphics = null;
        _nativeCanvas?.Dispose(); _nativeCanvas = null;
        _nativeBuffer = null;
        _source?.Dispose(); _source = null;
        _dimension = null;
        FrameCount = 0;
    }
}
