using System.IO;
using Vortice;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.MediaFoundation;

namespace Alvemex.Core.Rendering;

/// <summary>
/// A video played through the Media Foundation media engine on the caller's D3D11 device.
/// <see cref="IMFMediaEngine.TransferVideoFrame"/> converts and scales each frame into a
/// BGRA texture in one GPU pass, cropped and placed as a <see cref="VideoPlacement"/> says.
///
/// Windows cannot decode codecs it ships no decoder for: H.264 works out of the box,
/// VP9 and AV1 need a free video extension from the Microsoft Store, HEVC/H.265 the paid one.
/// </summary>
public sealed class VideoWallpaper : IDisposable
{
    /// <summary>The container extensions the video pipeline accepts.</summary>
    public static readonly string[] SupportedExtensions =
        [".mp4", ".m4v", ".mov", ".webm", ".mkv", ".avi", ".wmv"];

    private IMFMediaEngine? _engine;
    private IMFDXGIDeviceManager? _dxgiManager;        // kept alive while the engine uses it
    /// <summary>
    /// The engine holds this callback natively; were the delegate collected, calls from MF would
    /// land in freed memory.
    /// </summary>
    private MediaEngineNotifyDelegate? _notify;         // and so does this, or its vtable dangles

    public string? LastError { get; private set; }
    public bool IsReady { get; private set; }           // loadeddata / canplay seen
    public bool FirstFrameSeen { get; private set; }

    /// <summary>The engine's events in the order they arrived, capped at 60: a copy taken under
    /// the lock, since MF's thread may still be adding.</summary>
    public IReadOnlyList<string> EventLog { get { lock (_events) return _events.ToArray(); } }

    public int ReadyState
    {
        get
        {
            // COM calls can throw once the engine is shut down; -1 marks "unknown" to callers
            // instead.
            try { return _engine == null ? -1 : (int)_engine.ReadyState; }
            catch { return -1; }
        }
    }

    public double Duration
    {
        get
        {
            try { return _engine?.Duration ?? -1; }
            catch { return -1; }
        }
    }

    public double Position
    {
        get
        {
            try { return _engine?.CurrentTime ?? -1; }
            catch { return -1; }
        }
    }

    public bool HasVideoTrack
    {
        get
        {
            try { return _engine?.HasVideo() ?? false; }
            catch { return false; }
        }
    }

    public (int, int) NativeSize
    {
        get
        {
            try
            {
                if (_engine == null) return (0, 0);
                _engine.GetNativeVideoSize(out int width, out int height);
                return (width, height);
            }
            catch { return (0, 0); }
        }
    }

    /// <summary>Fires once, on the engine's thread, when the source turns out to be
    /// unplayable — so the caller can fall back without polling.</summary>
    public event Action<string>? DecodeFailed;

    public static bool IsSupported(string path) =>
        SupportedExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public bool Initialize(ID3D11Device device, string path, bool loop = true, bool muted = true)
    {
        try
        {
            if (!File.Exists(path)) { LastError = "File not found: " + path; return false; }

            // Media Foundation must be started before any of its factories are used.
            MediaFoundationRuntime.EnsureStarted();

            _dxgiManager = MediaFactory.MFCreateDXGIDeviceManager();
            // The engine decodes on the caller's device through this manager, so frames stay on
            // the GPU and can be copied into its textures.
            _dxgiManager.ResetDevice(device).CheckError();

            using (var attrs = MediaFactory.MFCreateAttributes(4))
            {
                attrs.Set(MediaEngineAttributeKeys.DxgiManager.Guid, _dxgiManager);
                // BGRA matches the destination texture, so no second conversion is needed.
                attrs.Set(MediaEngineAttributeKeys.VideoOutputFormat.Guid, (uint)Format.B8G8R8A8_UNorm);

                // The field is assigned before the engine sees the delegate, so it is rooted from
                // the first callback on.
                _notify = OnEngineEvent;
                using var factory = new IMFMediaEngineClassFactory();
                _engine = factory.CreateInstance(MediaEngineCreateFlags.None, attrs, _notify);
            }

            _engine.Muted = muted;
            _engine.Loop = loop;
            // AutoPlay starts playback once loaded, so no Play call is needed after SetSource.
            _engine.AutoPlay = true;
            _engine.SetSource(path).CheckError();
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    // MF invokes this on its own worker thread.
    private readonly List<string> _events = new();          // append under lock — MF's thread writes

    private void OnEngineEvent(MediaEngineEvent mediaEvent, nuint param1, int param2)
    {
        lock (_events) if (_events.Count < 60) _events.Add(mediaEvent.ToString());
        if (mediaEvent == MediaEngineEvent.Error)
        {
            // For Error events param1 carries the MediaEngineErr code.
            LastError = DescribeError((MediaEngineErr)(int)param1);
            DecodeFailed?.Invoke(LastError);
            return;
        }
        // Either event means a frame can be drawn; IsReady is never cleared again.
        if (mediaEvent is MediaEngineEvent.LoadedData or MediaEngineEvent.Canplay)
            IsReady = true;
    }

    private static string DescribeError(MediaEngineErr err) => err switch
    {
        MediaEngineErr.Aborted => "Playback was aborted.",
        MediaEngineErr.Network => "Network error while loading the video.",
        MediaEngineErr.Decode => "Decode error - the file may be damaged.",
        MediaEngineErr.SrcNotSupported =>
            "Windows cannot decode this video. VP9 and AV1 need a free video extension from " +
            "the Microsoft Store; HEVC/H.265 needs the paid one. H.264 works out of the box, " +
            "and the file may simply be damaged.",
        _ => $"Media Engine error ({err}).",
    };

    public void Play()
    {
        try { _engine?.Play(); }
        catch (Exception ex) { LastError = ex.Message; }
    }

    public void Pause()
    {
        try { _engine?.Pause(); }
        catch (Exception ex) { LastError = ex.Message; }
    }

    public void SetMuted(bool muted)
    {
        if (_engine != null) _engine.Muted = muted;
    }

    public void SetVolume(double volume)
    {
        if (_engine == null) return;
        try { _engine.Volume = Sound.Clamp(volume); }
        catch (Exception ex) { LastError = ex.Message; }
    }

    /// <summary>Seeks to <paramref name="seconds"/> (never before 0) once the length is known.</summary>
    public void Seek(double seconds)
    {
        try
        {
            // Before the length is known the engine may not accept a seek, so it is skipped.
            if (_engine != null && Duration > 0)
                _engine.CurrentTime = Math.Max(0, seconds);
        }
        catch (Exception ex) { LastError = ex.GetType().Name + ": " + ex.Message; }
    }

    public void SetLoop(bool loop)
    {
        try
        {
            if (_engine != null) _engine.Loop = loop;
        }
        catch (Exception ex) { LastError = ex.GetType().Name + ": " + ex.Message; }
    }

    public void SetRate(double rate)
    {
        if (_engine == null) return;
        try
        {
            // Both rates are set so the rate holds after the engine restarts playback, as on a
            // loop, not only for the current run.
            _engine.DefaultPlaybackRate = rate;
            _engine.PlaybackRate = rate;
        }
        catch (Exception ex) { LastError = ex.Message; }
    }

    /// <summary>Whether the engine has a new frame ready to be transferred.</summary>
    public bool IsFrameDue()
    {
        if (_engine == null) return false;
        // The out value is a presentation time, not needed here; true means a new frame is due.
        try { return _engine.OnVideoStreamTick(out _); }
        catch (Exception ex) { LastError = ex.GetType().Name + ": " + ex.Message; return false; }
    }

    /// <summary>
    /// Copies the current frame into <paramref name="destination"/> as
    /// <paramref name="placement"/> says; what lies outside its destination is filled black.
    /// Throws are returned as false and remembered in <see cref="LastError"/>.
    /// </summary>
    public bool TransferFrame(ID3D11Texture2D destination, VideoPlacement placement)
    {
        if (_engine == null) return false;
        try
        {
            var crop = placement.SourceCrop;
            // A full-frame crop passes null so the engine takes its whole-source path.
            VideoNormalizedRect? source = crop.X != 0f || crop.Y != 0f || crop.Width != 1f || crop.Height != 1f
                ? new VideoNormalizedRect { Left = crop.Left, Top = crop.Top, Right = crop.Right, Bottom = crop.Bottom }
                : null;
            var dst = placement.Destination;
            // Opaque black fills the texture outside the destination rectangle, giving letterbox
            // bars.
            _engine.TransferVideoFrame(destination, source, new RawRect(dst.Left, dst.Top, dst.Right, dst.Bottom),
                new ColorBgra(0, 0, 0, 255));
            FirstFrameSeen = true;
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    /// <summary>The whole frame, stretched over the whole of a <paramref name="width"/> × <paramref name="height"/> texture.</summary>
    public bool TransferFrame(ID3D11Texture2D destination, int width, int height)
        => TransferFrame(destination, new VideoPlacement(new System.Drawing.RectangleF(0f, 0f, 1f, 1f),
            new System.Drawing.Rectangle(0, 0, width, height), false));

    /// <summary>As <see cref="TransferFrame(ID3D11Texture2D, int, int)"/>, but only when a new frame is due.</summary>
    public bool TryTransferFrame(ID3D11Texture2D destination, int width, int height)
        => IsFrameDue() && TransferFrame(destination, width, height);

    public void Dispose()
    {
        // Shutdown stops the engine's threads before its objects are released; a failed shutdown
        // must not block the release.
        try { _engine?.Shutdown(); } catch { }
        _engine?.Dispose();
        // Released after the engine, which uses it until shut down.
        _dxgiManager?.Dispose();
        // Dropped only after Shutdown, so no callback comes in once the delegate is gone.
        _notify = null;
    }
}
