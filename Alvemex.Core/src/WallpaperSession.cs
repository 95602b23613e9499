using System.Diagnostics;
using Alvemex.Core.Desktop;
using Alvemex.Core.Playback;
using Alvemex.Core.Rendering;
using Rgb = Alvemex.Core.Diagnostics.Rgb;

namespace Alvemex.Core;

/// <summary>
/// Owns the whole lifecycle of one live wallpaper: the graphics device, one DirectComposition swap chain
/// per monitor bound to that monitor's WorkerW, the video or colour content, and the frame loop.
///
/// Created once, kept running. Switching wallpaper, sound or playback state changes what is drawn -
/// it does not destroy the session or take the desktop behind it. The host's display-change handler asks
/// <see cref="DisplayLayoutChanged"/> and, when the layout moved, calls <see cref="Reattach"/>.
/// </summary>
public sealed class WallpaperSession : IDisposable
{
    private readonly List<MonitorSurface> _surfaces = new();
    private readonly List<WebWallpaper> _webs = new();
    private WallpaperWindow? _webParent;
    /// <summary>
    /// What is being shown. Two levels, because monitors do not have to agree: one wallpaper
    /// spanning a stack is the common case, but the same screen is asked for on a desk with
    /// three.
    /// </summary>
    private SessionContent _content = SessionContent.None;

    public IReadOnlyList<MonitorInfo> Monitors { get; private set; } = Array.Empty<MonitorInfo>();
    public ShellTopology? Topology { get; private set; }
    public IReadOnlyList<MonitorSurface> Surfaces => _surfaces;
    public bool IsRunning => _surfaces.Count > 0;

    public GpuPreference GpuPreference { get; set; } = GpuPreference.Integrated;
    public int MaxLiveDecoders { get; set; } = 4;
    public bool GpuImageScaling { get; set; } = true;
    public int MaxConcurrentTransitions { get; set; } = 1;

    /// <summary>What every monitor shows unless it has its own. Kept for the existing callers.</summary>
    public WallpaperContent CurrentContent => _content.Shared;

    /// <summary>The whole arrangement, for callers that need to save it.</summary>
    public SessionContent SessionContent => _content;

    /// <summary>
    /// What a monitor is showing; the shared content when that monitor is not known.
    /// </summary>
    public WallpaperContent ContentOn(string monitorStableId)
        => _surfaces.FirstOrDefault(s => s.Monitor.StableId == monitorStableId)?.Player.Content
            ?? _content.Shared;

    /// <summary>Whether the screens show different things, which is when per-monitor controls are worth drawing.</summary>
    public bool HasPerScreenWallpapers => !_content.IsUniform(Monitors);
    public GraphicsDevice? Graphics { get; private set; }

    /// <summary>Frames actually presented, across all monitors. Climbs even when the picture is unchanged.</summary>
    private long _presentCount;
    public long PresentCount => Interlocked.Read(ref _presentCount);

    public PlaybackMode DecoderMode => _decoderMode;
    private PlaybackMode _decoderMode = PlaybackMode.Running;
    private bool _policyMuted;
    private double _dim;
    private double _saturation = 1.0;
    private double _playbackRate = 1.0;

    /// <summary>
    /// How many times a still image or solid colour is written to the swap chain when it is put up.
    /// <para>
    /// A DirectComposition swap chain hands its back buffers around in the order the window manager
    /// likes, not the order the app drew them, and a newly bound swap chain can show a block of stale
    /// GPU memory until every buffer has been written once. Writing the same content a couple of
    /// times up front pays that before the user sees anything, for a few extra milliseconds of one
    /// swap chain.
    /// </para>
    /// <para>
    /// Video does not need this - it re-presents every frame as a matter of course.
    /// </para>
    /// </summary>
    private const int StillPresents = 2;

    private GpuImage? _still;
    private bool _stoppedByPolicy;
    private bool _reattaching;

    private DecoderPool<VideoSource>? _videoPool;
    private DecoderPool<AnimatedSource>? _animatedPool;

    private VideoWallpaper? PrimaryVideo
        => PrimaryPlayer(p => p.Video is not null)?.Video?.Video;

    private AnimatedSource? PrimaryAnimated
        => PrimaryPlayer(p => p.Animated is not null)?.Animated;

    /// <summary>
    /// The player diagnostics and the power model read, which predate the per-monitor split and
    /// mean "the screen a panel would call the front one".
    /// </summary>
    private MonitorPlayer? PrimaryPlayer(Func<MonitorPlayer, bool> wanted)
        => (_surfaces.FirstOrDefault(s => s.Monitor.IsPrimary && wanted(s.Player))
            ?? _surfaces.FirstOrDefault(s => wanted(s.Player)))?.Player;

    /// <summary>
    /// Videos currently live on screen. The outgoing one stays alive (and playing) for the whole
    /// transition - stopping it here would freeze the very blend being shown.
    /// Several monitors can name the same video; those share a decoder, so each is handed out once.
    /// </summary>
    private IEnumerable<VideoSource> LiveVideos => _surfaces
        .SelectMany(s => new[] { s.Player.Video, s.Transition?.Outgoing.Video })
        .Where(v => v is not null)
        .Distinct()!;

    private IEnumerable<AnimatedSource> LiveAnimations => _surfaces
        .SelectMany(s => new[] { s.Player.Animated, s.Transition?.Outgoing.Animated })
        .Where(a => a is not null)
        .Distinct()!;

    /// <summary>Decoders currently held, for tests and diagnostics.</summary>
    public int LiveDecoderCount => _videoPool?.LiveCount ?? 0;

    /// <summary>Which monitors a change applies to; null means all of them (the long-standing behaviour).</summary>
    private List<MonitorSurface> Targets(string? monitorStableId)
    {
        if (monitorStableId is null) return new List<MonitorSurface>(_surfaces);
        var match = _surfaces.FirstOrDefault(s => s.Monitor.StableId == monitorStableId);
        return match is null ? new List<MonitorSurface>() : new List<MonitorSurface> { match };
    }

    /// <summary>
    /// Opt-in guard against photosensitive content. Turning it off also forgets every
    /// measurement taken so far.
    /// </summary>
    public bool FlashGuardEnabled
    {
        get => _flashGuardEnabled;
        set
        {
            _flashGuardEnabled = value;
            if (!value) _flash.Clear();
        }
    }

    /// <summary>
    /// Flash analysers keyed by monitor and source, so a video on one monitor and a backdrop on
    /// another are judged separately.
    /// </summary>
    private readonly Dictionary<(string Screen, string Key), FlashAnalyzer> _flash = new();
    private DateTime _nextFlashSample = DateTime.MinValue;
    private bool _flashGuardEnabled = true;

    public event Action<FlashTrip>? FlashDetected;

    /// <summary>
    /// Any monitor violating, judged per monitor and only for content that monitor still shows.
    /// </summary>
    public bool FlashViolated => _flash.Any(e => e.Value.Violated && IsShowing(e.Key.Screen, e.Key.Key));

    public int FlashPeakPerSecond => _flash.Count == 0
        ? 0
        : _flash.Values.Max(a => a.PeakFlashesPerSecond);
    public bool IsStillAttached()
    {
        if (Topology is null || _surfaces.Count == 0) return false;
        return _surfaces.All(s => DesktopAttach.IsStillAttached(s.Handle, Topology));
    }

    /// <summary>
    /// Called once per process, before any window or browser is created - the DPI context is
    /// captured when those are created, so setting it later changes nothing.
    ///
    /// Per-monitor-v2 is a prerequisite for the session's monitor identity to mean anything: under the
    /// default system-DPI context the monitor sizes and DPIs on a mixed-DPI stack all quietly describe
    /// the same screen.
    /// </summary>
    public static void ConfigureDpiAwareness()
    {
        // WebView2 captures the DPI context at startup; setting it afterwards does nothing.
        Interop.Win32.SetProcessDpiAwarenessContext(Interop.Win32.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
    }

    /// <summary>
    /// A free-standing wallpaper window rather than one parented under the desktop's WorkerW.
    /// <para>
    /// Nothing else in the session changes: the same DirectComposition swap chain, the same decoders, the same
    /// frame loop. Only the window underneath it does, and there is no shell topology to discover.
    /// </para>
    /// </summary>
    public bool Standalone { get; init; }

    public SessionStartResult Start(Action<string>? log = null)
    {
        ShellTopology? topology = null;
        if (!Standalone)
        {
            // forceSpawn asks discovery to create the WorkerW when it is not there yet, which a
            // freshly started shell may not have built.
            topology = ShellTopology.Discover(forceSpawn: true);
            Topology = topology;
            if (!topology.IsUsable)
                return new SessionStartResult(false, $"Shell desktop windows not found. {topology}",
                    topology, null, null);
        }

        Graphics = new GraphicsDevice();
        // GPU preference is read here, so changing it only takes effect at the next Start or
        // reattach.
        if (!Graphics.Initialize(GpuPreference))
            return new SessionStartResult(false, "Graphics device failed: " + Graphics.LastError,
                topology, null, null);

        // Bounds concurrent decoders on large desktops; monitors showing the same source share one.
        _videoPool = new DecoderPool<VideoSource>(_ => null, v => v.Dispose(), MaxLiveDecoders);
        // Animated sources allow 16 live decoders, against MaxLiveDecoders for video.
        _animatedPool = new DecoderPool<AnimatedSource>(_ => null, a => a.Dispose(), 16);   // GIF/WebP/APNG are cheaper

        Monitors = Alvemex.Core.Desktop.Monitors.Enumerate();
        if (Monitors.Count == 0) return new SessionStartResult(false, "No monitors reported.",
            topology, null, null);

        // One surface per monitor. In standalone mode there is no topology and the attach step does not exist.
        foreach (var info in Monitors)
        {
            var surface = Standalone
                ? MonitorSurface.CreateStandalone(info, Graphics, log)
                : MonitorSurface.Create(info, topology!, Graphics, log);
            // A monitor whose surface could not be created is skipped. Start still succeeds as
            // long as at least one monitor attached.
            if (surface is not null) _surfaces.Add(surface);
        }
        if (_surfaces.Count == 0)
            return new SessionStartResult(false, "Could not attach any monitor surface.",
                topology, null, null);

        return new SessionStartResult(true,
            $"Attached {_surfaces.Count} of {Monitors.Count} monitor(s).",
            topology,
            _surfaces.Select(s => s.Handle).ToList(),
            Monitors);
    }

    /// <summary>
    /// Retries the whole attach with a growing backoff until it works or the timeout passes.
    ///
    /// <para>One attempt is the wrong shape for this operation: its result flips with machine state the
    /// caller cannot see - explorer.exe restarting, another wallpaper engine mid-handover, a shell still
    /// building WorkerW shortly after logon.</para>
    ///
    /// <para>A timeout, not a number of attempts: the cadence is the backoff and the bound is wall time.
    /// Everything a failed attempt built is torn down before the next one.</para>
    /// </summary>
    public SessionStartResult StartWithRetry(TimeSpan timeout, Action<string>? log = null)
    {
        int[] delaysMs = { 250, 500, 1000, 2000, 3000, 5000 };
        var deadline = DateTime.UtcNow + timeout;
        int attempt = 0;
        var last = new SessionStartResult(false, "not attempted", null, null, null);
        // The deadline is checked only before an attempt. One that starts just before the timeout
        // still runs to the end, and the last result is returned.
        while (DateTime.UtcNow < deadline)
        {
            last = Start(log);
            if (last.Success) return last;

            // Delay grows with the attempt and then holds at the last entry: attempt 0 waits 250
            // ms, attempt 3 waits 2000 ms, attempt 5 and later wait 5000 ms.
            int delay = delaysMs[Math.Min(attempt, delaysMs.Length - 1)];
            log?.Invoke($"attach attempt {attempt + 1} failed ({last.Message}); retrying in {delay}ms");
            // Start() may have part-built a surface before it returned; never leave one behind.
            Teardown();
            Thread.Sleep(delay);
            attempt++;
        }
        return last;
    }

    public bool ShowSolidColour(byte r, byte g, byte b, string? monitorStableId = null)
    {
        var content = WallpaperContent.Solid(r, g, b);
        // An unknown monitor leaves the recorded arrangement untouched, as ShowImage does.
        if (monitorStableId is not null && Targets(monitorStableId).Count == 0) return false;
        // Content is recorded before decoders are released and the colour drawn, so the mirror and
        // content are in place for the presents below.
        Adopt(content, monitorStableId);
        ReleaseDecoders(monitorStableId);
        var targets = Targets(monitorStableId);
        // With no targets the result is false, so an unknown monitor id reports failure instead of
        // success.
        bool allOk = targets.Count > 0;
        foreach (var s in targets)
            for (int i = 0; i < StillPresents; i++)
                allOk &= Present(s, s.Surface.PresentSolid(r / 255f, g / 255f, b / 255f, 1f, s.IsHandingOver));
        return allOk;
    }

    /// <summary>
    /// Records what one monitor shows, or replaces the whole arrangement when no monitor is named.
    /// </summary>
    private void Adopt(WallpaperContent content, string? monitorStableId)
    {
        if (monitorStableId is null)
        {
            // A whole-desktop change discards every per-monitor entry, leaving one shared content.
            _content = new SessionContent(content);
            // Everything the whole-desktop action set is gone, so per-monitor answers are gone with it.
            foreach (var old in _surfaces) Give(old, content);
            return;
        }

        _content = _content.With(monitorStableId, content);
        foreach (var s in Targets(monitorStableId)) Give(s, content);
    }

    /// <summary>
    /// <para>Mirroring is part of the content and part of what the surface was holding, so handing
    /// content to a surface applies it too. Applying it to the live surface without recording it is
    /// how the two diverge: the next colour or image write presents with the default sampling rect
    /// and the picture flips back.</para>
    /// </summary>
    private void Give(MonitorSurface surface, WallpaperContent content)
    {
        surface.Player.Content = content;
        surface.Surface.SetMirror(content.MirrorHorizontal, content.MirrorVertical);
    }

    /// <summary>
    /// Puts back the whole arrangement, each monitor with its own content.
    /// </summary>
    private void Restore(SessionContent previous)
    {
        _content = previous;
        var bound = previous.Bind(Monitors);
        foreach (var s in _surfaces)
            Give(s, bound.TryGetValue(s.Monitor.StableId, out var mine) ? mine : previous.Shared);
    }

    /// <summary>
    /// Paint a fallback panel with a message on the targeted monitors.
    /// </summary>
    public bool ShowFallback(string message, string? hint = null, string? monitorStableId = null)
    {
        Adopt(WallpaperContent.None, monitorStableId);
        // The note is set for the whole session even when only one monitor shows the fallback.
        ContentNote = message;
        ReleaseDecoders(monitorStableId);
        var targets = Targets(monitorStableId);
        bool allOk = targets.Count > 0;
        foreach (var s in targets)
        {
            // Rendered per surface, so each monitor gets text laid out for its own size.
            var img = FallbackWallpaper.Render(s.Width, s.Height, message, hint);
            allOk &= Present(s, s.Surface.PresentBgra(img.Bgra, img.Stride, s.IsHandingOver));
        }
        return allOk;
    }

    /// <summary>
    /// <para>Native GIF, animated WebP and animated PNG play frame-by-frame with their real
    /// per-frame delays - straight to a DComposition surface, so the CPU cost is one frame's
    /// read + upload, never the whole animation.</para>
    /// <para>A file that does not animate is shown as a still image.</para>
    /// </summary>
    public bool ShowImage(string path, FitMode fit = FitMode.Fill, string? monitorStableId = null,
        bool mirrorHorizontal = false, bool mirrorVertical = false, Enhance? enhanceOverride = null)
    {
        var content = WallpaperContent.Image(path, fit) with {
            MirrorHorizontal = mirrorHorizontal,
            MirrorVertical = mirrorVertical,
            EnhanceOverride = enhanceOverride };
        ContentNote = null;
        var targets = Targets(monitorStableId);
        // Returns before Adopt, so a request for an unknown monitor leaves the recorded
        // arrangement untouched.
        if (targets.Count == 0) return false;
        Adopt(content, monitorStableId);
        ReleaseDecoders(monitorStableId);

        // Animated GIF/WebP/APNG plays frame-by-frame.
        if (AnimatedImage.IsSupported(path))
        {
            AnimatedSource? source = null;
            foreach (var s in targets)
            {
                // Monitors showing the same animated file share one decoder.
                source = _animatedPool?.Acquire(content.SourceKey, () =>
                {
                    var image = new AnimatedImage();
                    // A file that loads but does not animate is disposed here, and the code below
                    // shows it as a still.
                    if (image.Load(path) && image.IsAnimated) return new AnimatedSource(image);
                    image.Dispose();
                    return null;
                });
                // The first monitor whose acquire returns nothing ends the loop, and ShowImage
                // falls through to the still path.
                if (source is null) break;
                s.Player.AnimatedKey = content.SourceKey;
                s.Player.Animated = source;
                s.Player.AnimatedFit = fit;
            }
            if (source is not null)
            {
                // Frames are scaled on the GPU when Direct2D is available; otherwise the CPU path draws them.
                source.Image.Rate = _playbackRate;
                if (GpuImageScaling && Graphics?.D2D is not null)
                    source.Gpu ??= new GpuImage(Graphics!);
                (int w,int h)=source.Image.NativeSize;
				AssessResolution(w,h);
                return PresentAnimatedFrame(force: true);
            }
        }

        // Set after the animated path has returned, so this note is used only when the file is
        // drawn as a still.
        ContentNote = AnimatedPng.NoteFor(path);
        (int cw,int ch)=ImageDecoder.ReadSize(path);
		// The warning carries the source's native size, whichever path draws it.
		AssessResolution(cw,ch);

        // An identity enhance keeps the plain decode path below.
        var enhance=EnhanceFor(content);
		// The GPU path runs only for a non-identity enhance. If it fails, the CPU decode below
		// still draws the image.
		if(!enhance.IsIdentity&&ShowStillOnGpu(path,fit,targets,enhance))return true;

        bool allOk = true;
        foreach (var s in targets)
        {
            // Decoded per monitor at that monitor's size and fit, so screens of different sizes
            // each get their own buffer.
            var img = ImageDecoder.Decode(path, s.Width, s.Height, fit);
            for (int i = 0; i < StillPresents; i++)
                allOk &= Present(s, s.Surface.PresentBgra(img.Bgra, img.Stride, s.IsHandingOver));
        }
        return allOk;
    }

    /// <summary>
    /// A still image, uploaded once at native size and scaled by Direct2D to each surface rather
    /// than by WIC into the BGRA buffer the composition surface then uploads.
    /// </summary>
    private bool ShowStillOnGpu(string path, FitMode fit, IReadOnlyList<MonitorSurface> targets, Enhance enhance)
    {
        if (Graphics?.D2D is null) return false;

        DecodedImage native;
        try { native = ImageDecoder.DecodeNative(path); }
        catch { return false; }
        // A zero or negative size yields no texture; returning false sends the caller to the CPU
        // path.
        if (native.Width <= 0 || native.Height <= 0) return false;

        // One upload, then the same texture is drawn to every monitor.
        _still ??= new GpuImage(Graphics);
        // On failure the cached image is disposed and dropped, so the next still starts with a new
        // one.
        if (!_still.Upload(native) || _still.Bitmap is null)
        {
            _still.Dispose();
            _still = null;
            return false;
        }

        bool allOk = true;
        foreach (var s in targets)
        {
            // Placement comes from the native size, not the monitor's, so the one texture serves
            // every screen.
            var dest = ImageDecoder.DestinationRect(native.Width, native.Height, s.Width, s.Height, fit);
            for (int i = 0; i < StillPresents; i++)
            {
                var ok=s.Surface.PresentImage(_still.Bitmap, dest, new Vortice.Mathematics.Color4(0,0,0,1),
                    enhance.InterpolationFor(native.Width, native.Height, dest.Width, dest.Height),
                   sampleLuminance: false, toIncoming: s.IsHandingOver, source: null, enhance: enhance);
				allOk&=Present(s,ok);
            }
        }
        return allOk;
    }

    /// <summary>Why the enhancer's high-quality scaling is unavailable, or null.</summary>
    public string? EnhanceNote => Graphics?.Enhancer?.LanczosProblem;

    /// <summary>The wallpaper's own enhance when it has one, otherwise the session's.</summary>
    private Enhance EnhanceFor(WallpaperContent content) => content.EnhanceOverride ?? Enhance;

    public bool AnimatedOnGpu => PrimaryAnimated?.Gpu is not null;

    public long AnimatedDroppedFrames => PrimaryAnimated?.Image.DroppedFrames ?? 0;

    private bool PresentAnimatedFrame(bool force = false)
    {
        var work = AnimationWork(force);
        if (work.Count == 0) return false;
        bool allOk = true;
        foreach (var job in work) allOk &= PresentAnimation(job);
        return allOk;
    }

    /// <summary>One job per animated source, listing every monitor that shows it.</summary>
    private IReadOnlyList<DecoderWork> AnimationWork(bool force)
    {
        if (_surfaces.Count == 0) return Array.Empty<DecoderWork>();
        return FramePlan.Compute(
            _surfaces.Select(s => s.Player.AnimatedSourceKey).ToList(),
            _surfaces.Select(s => force || s.IsRunning).ToList());
    }

    private bool PresentAnimation(DecoderWork work)
    {
        var source = _surfaces[work.Surfaces[0]].Player.Animated;
        if (source is null) return false;
        return source.Gpu is null
            ? PresentAnimatedOnCpu(source, work)
            : PresentAnimatedOnGpu(source, work);
    }

    /// <summary>
    /// Uploads the current frame once at native size and draws it to every monitor of the job.
    /// An upload failure drops the GPU path for this source and falls back to the CPU one.
    /// </summary>
    private bool PresentAnimatedOnGpu(AnimatedSource source, DecoderWork work)
    {
        var frame = source.Image.RenderNativeFrame();
        if (frame is null) return false;
        // An upload failure turns this source to CPU for good; Gpu stays null until a new source
        // is built.
        if (!source.Gpu!.Upload(frame) || source.Gpu.Bitmap is null)
        {
            source.Gpu.Dispose();
            source.Gpu = null;
            return PresentAnimatedOnCpu(source, work);
        }

        // Luminance is measured once on the native frame and credited to every monitor in the job.
        if (FlashGuardEnabled)
        {
            var luminance = FlashAnalyzer.MeanLuminance(frame.Bgra, frame.Width, frame.Height, frame.Stride, 4);
            foreach (var idx in work.Surfaces)
                ObserveLuminance(_surfaces[idx], _surfaces[idx].Player.Content, luminance);
        }

        bool allOk = true;
        foreach (var idx in work.Surfaces)
        {
            var s = _surfaces[idx];
            var dest = ImageDecoder.DestinationRect(frame.Width, frame.Height, s.Width, s.Height, s.Player.AnimatedFit);
            var enhance = EnhanceFor(s.Player.Content);
            allOk &= Present(s, s.Surface.PresentImage(source.Gpu.Bitmap, dest, new Vortice.Mathematics.Color4(0, 0, 0, 1),
                enhance.InterpolationFor(frame.Width, frame.Height, dest.Width, dest.Height),
                sampleLuminance: false, toIncoming: s.IsHandingOver, source: null, enhance: enhance));
        }
        return allOk;
    }

    private bool PresentAnimatedOnCpu(AnimatedSource source, DecoderWork work)
    {
        bool allOk = true;
        foreach (var idx in work.Surfaces)
        {
            var s = _surfaces[idx];
            // The CPU path renders the frame again for each monitor's size and fit.
            var frame = source.Image.RenderCurrentFrame(s.Width, s.Height, s.Player.AnimatedFit);
            if (frame is null)
            {
                allOk = false;
                continue;
            }
            allOk &= Present(s, s.Surface.PresentBgra(frame.Bgra, frame.Stride, s.IsHandingOver));
            if (FlashGuardEnabled)
                ObserveLuminance(s, s.Player.Content,
                    FlashAnalyzer.MeanLuminance(frame.Bgra, frame.Width, frame.Height, frame.Stride, 8));
        }
        return allOk;
    }

    /// <summary>Counts a successful present and passes its result through.</summary>
    private bool Present(MonitorSurface surface, bool ok)
    {
        // The increment is interlocked to pair with the Interlocked.Read in PresentCount, which
        // keeps the 64-bit counter whole when read from another thread.
        if (ok) Interlocked.Increment(ref _presentCount);
        return ok;
    }

    /// <summary>
    /// <see cref="Enhance.None"/> until <see cref="SetEnhance"/> is called.
    /// </summary>
    public Enhance Enhance { get; private set; } = Enhance.None;

    private readonly List<string> _resolutionWarnings = new();

	/// <summary>
	/// Latest source-resolution assessment, replaced every time a source is assessed; empty when the
	/// source covers every screen at native size.
	/// </summary>
	public IReadOnlyList<string> ResolutionWarnings=>_resolutionWarnings;

	/// <summary>Reset and populate from one source-size assessment, so no wording from a previous
	/// source is left standing.</summary>
	private void AssessResolution(int srcWidth,int srcHeight)
	{
		// Cleared before the size check, so a source with an unknown size leaves no warning from
		// the previous one.
		_resolutionWarnings.Clear();
		if(srcWidth<=0||srcHeight<=0)return;
		foreach(var s in _surfaces)
		{
			var note=ResolutionAdvice.Describe(srcWidth,srcHeight,s.Width,s.Height,s.Monitor.DeviceName);
			if(note is not null)_resolutionWarnings.Add(note);
		}
	}

	public string? ContentNote { get; private set; }
    public bool ImageIsAnimated => PrimaryAnimated?.Image.IsAnimated ?? false;
    public int AnimatedFrameCount => PrimaryAnimated?.Image.FrameCount ?? 0;
    public TimeSpan AnimatedLoopDuration => PrimaryAnimated?.Image.LoopDuration ?? TimeSpan.Zero;

    /// <summary>
    /// <para>Plays a video on the targeted monitors, each cropped to its own screen from one source
    /// frame. The file is decoded once and the frame handed to every surface, rather than one decode
    /// per monitor for a picture that is the same everywhere.</para>
    /// </summary>
    public bool StartVideo(string path, bool loop = true, bool muted = true,
        FitMode fit = FitMode.Fill, CropRect? crop = null,
        IReadOnlyDictionary<string, CropRect>? cropByMonitor = null, double trimStart = 0,
        double trimEnd = double.PositiveInfinity, string? monitorStableId = null,
        bool mirrorHorizontal = false, bool mirrorVertical = false, string? transitionId = null,
        double volume = 1.0, Enhance? enhanceOverride = null)
    {
        var content = WallpaperContent.Video(path, loop, muted, fit, crop, cropByMonitor, trimStart, trimEnd) with {
            MirrorHorizontal = mirrorHorizontal,
            MirrorVertical = mirrorVertical,
            TransitionId = transitionId,
            Volume = Sound.Clamp(volume),
            EnhanceOverride = enhanceOverride };
        ContentNote = null;
        var targets = Targets(monitorStableId);
        // Checked before Adopt, so a missing device or unknown monitor leaves the arrangement as
        // it was.
        if (Graphics is null || targets.Count == 0) return false;

        Adopt(content, monitorStableId);
        ReleaseDecoders(monitorStableId);

        VideoSource? source = null;
        foreach (var s in targets)
        {
            // One decoder per file, shared by every monitor that shows it; the pool owns it.
            source = _videoPool?.Acquire(content.SourceKey, () =>
            {
                var video = new VideoWallpaper();
                // Failure is forwarded through the session event, so hosts never subscribe to
                // individual decoders.
                video.DecodeFailed += msg => VideoFailed?.Invoke(msg);
                // Loop and mute are construction-time, so this uses the same mute the playback pass
                // will compute.
                if (video.Initialize(Graphics.Device, path, loop,
                        Sound.IsSilent(muted, _policyMuted, content.Volume)))
                {
                    video.SetVolume(content.Volume);
                    return new VideoSource(video);
                }
                video.Dispose();
                return null;
            });
            // The loop stops at the first failed acquire; that one failure makes the whole call
            // return false.
            if (source is null) return false;
            s.Player.VideoKey = content.SourceKey;
            s.Player.Video = source;
        }
        if (source is null) return false;
        // A trimmed clip turns off the decoder's own looping, and the trim seek in RenderVideo
        // decides where playback goes.
        if (!content.Trim.IsWholeClip(source.Video.Duration))
            source.Video.SetLoop(false);
        source.Video.SetRate(_playbackRate);
        // A video started while policy pauses or stops playback is created paused.
        source.Playing = _decoderMode == PlaybackMode.Running;
        if (source.Playing) source.Video.Play(); else source.Video.Pause();
        // Reconciles shared decoders, since a monitor the user paused must not play this one.
        SyncDecoders();
        return true;
    }

    /// <summary>
    /// Which monitors host a web wallpaper: every monitor, or only the primary one while the
    /// others show a plain backdrop.
    /// </summary>
    public Alvemex.Core.Playback.WebMonitors WebMonitors { get; set; }

    /// <summary>
    /// <para>Creates and ready-checks every per-monitor web wallpaper before they join the session.</para>
    /// <para>While <paramref name="keepCurrentUntilReady"/> is true nothing visible changes
    /// until the batch is in and the first paint has happened (or the wait ran out), and a batch
    /// that could not start at all puts the previous arrangement back.</para>
    /// </summary>
    public async Task<bool> StartWebAsync(string url, bool allowNetwork = false,
        Action<string>? log = null, bool keepCurrentUntilReady = false,
        bool muted = true, double volume = 1.0)
    {
        // The previous arrangement is kept, so a failed start with keepCurrentUntilReady can be
        // put back.
        var previous = _content;
        var unifiedVolume = Sound.Clamp(volume);
        // Recorded as whole-desktop content before any check. A web wallpaper always replaces
        // every monitor's entry.
        Adopt(WallpaperContent.Web(url, allowNetwork, muted) with { Volume = unifiedVolume }, null);
        ContentNote = null;
        if (Graphics is null || _surfaces.Count == 0) return false;

        // The primary monitor hosts the page when WebMonitors is Primary, and the first surface is
        // used if none is primary.
        var parent = _surfaces.FirstOrDefault(s => s.Monitor.IsPrimary) ?? _surfaces[0];

        // Without keepCurrentUntilReady the old content goes now. With it, release waits until the
        // new pages have painted.
        if (!keepCurrentUntilReady) ReleaseDecoders();

        if (_webParent is null)
            _webParent = WallpaperWindow.CreateHidden("web-parent");
        if (_webParent is null)
        {
            log?.Invoke("could not create the hidden browser parent window");
            if (keepCurrentUntilReady) Restore(previous);
            return false;
        }

        var created = new List<WebWallpaper>();
        var backdropOnly = new List<MonitorSurface>();
        bool allOk = true;
        foreach (var s in _surfaces)
        {
            if (WebMonitors == Alvemex.Core.Playback.WebMonitors.Primary && !ReferenceEquals(s, parent))
            {
                // These monitors get the solid backdrop below instead of a browser.
                backdropOnly.Add(s);
                continue;
            }
            var visual = s.Surface.AcquireOverlayVisual();
            if (visual is null)
            {
                log?.Invoke($"{s.Monitor.DeviceName}: no overlay visual: {s.Surface.LastError}");
                allOk = false;
                continue;
            }

            var web = new WebWallpaper();
            web.Failed += msg => WebFailed?.Invoke($"{s.Monitor.DeviceName}: {msg}");
            // Volume and mute are set before the page exists, so it starts with the right sound.
            web.SetVolume(unifiedVolume);
            web.SetMuted(Sound.IsSilent(muted, _policyMuted, unifiedVolume));
            // Scale is the monitor DPI over 96, so 144 DPI gives 1.5.
            if (!await web.InitializeAsync(_webParent.Handle, visual,
                    s.Width, s.Height, s.Monitor.Dpi / 96.0,
                    url, allowNetwork))
            {
                log?.Invoke($"{s.Monitor.DeviceName}: web init failed: {web.LastError}");
                web.Dispose();
                // The overlay visual borrowed above is handed back when init fails, so the next
                // attempt can take it again.
                s.Surface.ReleaseOverlayVisual(visual);
                allOk = false;
                continue;
            }

            created.Add(web);
        }
        // Partial success is kept. Only a batch with no page at all counts as a failed start.
        if (created.Count == 0)
        {
            if (keepCurrentUntilReady) { Restore(previous); log?.Invoke("web start failed; keeping the current wallpaper"); }
            return false;
        }

        // Nothing replaces what is on screen until the first paint - bounded, so a page that never
        // settles cannot pin whatever was showing before forever.
        await WaitForFirstPaintAsync(created);

        if (keepCurrentUntilReady) ReleaseDecoders();

        foreach (var s in backdropOnly)
            Present(s, s.Surface.PresentSolid(16 / 255f, 20 / 255f, 24 / 255f, 1f, s.IsHandingOver));

        foreach (var web in created)
        {
            // Start each wallpaper in the current effective playback state.
            web.SetActive(_decoderMode == PlaybackMode.Running);
            _webs.Add(web);
        }
        // One commit publishes every new overlay visual together.
        Graphics.Commit();
        return allOk;
    }

    /// <summary>
    /// How long a web start waits for the first paint. The wait ends early once every page has
    /// painted or failed to navigate, since no amount of waiting fixes a dead URL.
    /// </summary>
    public static readonly TimeSpan WebReadyWait = TimeSpan.FromSeconds(8);
    private static async Task WaitForFirstPaintAsync(List<WebWallpaper> webs)
    {
        var deadline = DateTime.UtcNow + WebReadyWait;
        // Polls every 50 ms and ends early when no page is still pending. A failed navigation
        // counts as settled.
        while (DateTime.UtcNow < deadline
            && webs.Any(w => !w.IsReady && !w.NavigationFailed))
        {
            await Task.Delay(50);
        }
        // A short grace after the first paint before the old content goes.
        await Task.Delay(200);
    }

    /// <summary>
    /// Fires once per monitor when a page fails. Argument is "&lt;device name&gt;: &lt;reason&gt;",
    /// so a blank page never looks like a user config error.
    /// </summary>
    public event Action<string>? WebFailed;

    /// <summary>True once there are monitor webs and all of them have made their first paint.</summary>
    public bool WebIsReady => _webs.Count > 0 && _webs.All(w => w.IsReady);

    /// <summary>A dead URL never resolves on its own, so polling for it would just wait out the timeout.</summary>
    public bool WebNavigationFailed => _webs.Any(w => w.NavigationFailed);

    /// <summary>Blocked requests, summed across monitor webs.</summary>
    public int WebBlockedRequests => _webs.Sum(w => w.BlockedRequests);

    /// <summary>Documents served with a Content-Security-Policy, summed across monitor webs.</summary>
    public int WebCspDocuments => _webs.Sum(w => w.CspDocumentsServed);

    /// <summary>Mapped gallery/media URLs observed, summed across monitor webs.</summary>
    public int WebMappedRequestsSeen => _webs.Sum(w => w.MappedRequestsSeen);

    /// <summary>Negotiated browser runtime version; the first live web that knows it. Null before any
    /// web wallpaper exists.</summary>
    public string? WebBrowserVersion => _webs.FirstOrDefault()?.BrowserVersion;

    public int WebBlockedPopups => _webs.Sum(w => w.BlockedPopups);

    /// <summary>The first error a monitor web has recorded, or null.</summary>
    public string? WebLastError => _webs.FirstOrDefault(w => w.LastError is not null)?.LastError;

    /// <summary>Hook for hosts that marshal web message handling back to their UI thread.</summary>
    public static Action? WhileWaiting { get; set; }
    /// <summary>
    /// <para>Blocking glue for host code that runs on the thread that owns this session's
    /// message pump: waits for the task while pumping window messages.</para>
    /// </summary>
    public static bool RunUntilComplete(Task task, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        // Deadline is wall time. A task that finishes between checks is still seen, because
        // IsCompleted is read again on return.
        while (!task.IsCompleted && DateTime.UtcNow < deadline)
        {
            Pump(TimeSpan.FromMilliseconds(20));
            // Take anything a worker thread queued before blocking again: without this a
            // marshalled load could not return until the wait ended.
            App.MainThreadContext.Instance.Drain();
            WhileWaiting?.Invoke();
        }
        // One last drain after the loop ends, so work queued right at completion is not left
        // waiting.
        App.MainThreadContext.Instance.Drain();
        return task.IsCompleted;
    }

    /// <summary>
    /// Re-measures the video source once its native size is actually known.
    /// </summary>
    public void AssessVideoResolution()
    {
        var (w, h) = VideoNativeSize;
        AssessResolution(w, h);
    }

    public event Action<string>? VideoFailed;

    public string? LastRenderError =>
        _surfaces.FirstOrDefault()?.Surface.LastError
        ?? PrimaryVideo?.LastError
        ?? Graphics?.LastError;
    public bool VideoHasRenderedAFrame => PrimaryVideo?.FirstFrameSeen ?? false;
    public int VideoReadyState => PrimaryVideo?.ReadyState ?? -1;
    public bool VideoHasTrack => PrimaryVideo?.HasVideoTrack ?? false;
    public double VideoDuration => PrimaryVideo?.Duration ?? -1;
    public double VideoPosition => PrimaryVideo?.Position ?? -1;
    public (int W, int H) VideoNativeSize => PrimaryVideo?.NativeSize ?? (0, 0);
    public IReadOnlyList<string> VideoEventLog => PrimaryVideo?.EventLog ?? Array.Empty<string>();

    /// <summary>Per-monitor video position, or -1 when that monitor has no decoder.</summary>
    public double VideoPositionOn(string monitorStableId)
        => _surfaces.FirstOrDefault(s => s.Monitor.StableId == monitorStableId)?.Player.Video?.Video.Position ?? -1;

    public double VideoDurationOn(string monitorStableId)
        => _surfaces.FirstOrDefault(s => s.Monitor.StableId == monitorStableId)?.Player.Video?.Video.Duration ?? -1;

    /// <summary>Whether the stop policy has released the decoders of content that needs one.</summary>
    public bool DecoderReleased
        => _content.Shared.Kind is WallpaperKind.Image or WallpaperKind.Video or WallpaperKind.Web
        && !_surfaces.Any(s => s.Player.HasDecoder) && _webs.Count == 0
            ? _stoppedByPolicy
            : false;

    /// <summary>
    /// <para>Applies a policy snapshot without losing the desktop attach.</para>
    /// <para>The session keeps the same swap chains and decoders and only changes what they do:
    /// playing or paused, muted or not, releasing decoders on stop and restoring the content
    /// once playback may show again.</para>
    /// </summary>
    public void ApplyPlayback(PlaybackDecision decision, Action<string>? log = null)
    {
        _lastDecision = decision;
        if (_switching) _decisionChangedDuringSwitch = true;
        var previousMode = _decoderMode;

        foreach (var surface in _surfaces)
        {
            // Plans are matched by device name, not stable id. A missing match gives the default
            // value, whose null MonitorId means no plan.
            var plan = decision.Monitors.FirstOrDefault(m => m.MonitorId == surface.Monitor.DeviceName);
            // A monitor the snapshot did not choose for follows the global mode.
            surface.Mode = plan.MonitorId is null ? decision.DecoderMode : plan.Mode;
        }
        _decoderMode = decision.DecoderMode;
        _policyMuted = decision.Muted;
        // Rates are pushed only on a change, to every live source including the outgoing side of a
        // fade.
        if (decision.PlaybackRate != _playbackRate)
        {
            _playbackRate = decision.PlaybackRate;
            foreach (var v in LiveVideos) v.Video.SetRate(_playbackRate);
            foreach (var a in LiveAnimations) a.Image.Rate = _playbackRate;
        }

        if (_decoderMode is PlaybackMode.Running or PlaybackMode.Reduced)
        {
            // Not during a switch or reattach: those restore content themselves, and the switch
            // re-applies the latest decision when it finishes.
            if (_stoppedByPolicy && !IsSwitching)
            {
                _stoppedByPolicy = false;
                log?.Invoke("restoring content after stop");
                RestoreContent(_content, log);
            }
        }
        else if (_decoderMode == PlaybackMode.Stopped && !_stoppedByPolicy)
        {
            // Decoders are released; the last frame stays on the desktop surface.
            _stoppedByPolicy = true;
            ReleaseDecoders();
            log?.Invoke("decoder released (stop): memory freed, last frame stays on screen");
        }

        SyncDecoders();
        foreach (var v in LiveVideos)
        {
            // Sound follows the shared content for every live video, even on monitors with their
            // own settings.
            v.Video.SetMuted(Sound.IsSilent(_content.Shared.Muted, _policyMuted, _content.Shared.Volume));
            v.Video.SetVolume(_content.Shared.Volume);
        }
        // Both == and != have the same precedence, so this compares "was running" with "is
        // running" and only toggles webs when that changes.
        if (_webs.Count > 0 && previousMode == PlaybackMode.Running != (_decoderMode == PlaybackMode.Running))
            foreach (var web in _webs) web.SetActive(_decoderMode == PlaybackMode.Running);
        foreach (var web in _webs) { web.SetVolume(_content.Shared.Volume); web.SetMuted(Sound.IsSilent(_content.Shared.Muted, _policyMuted, _content.Shared.Volume)); }
    }

    /// <summary>
    /// <para>Brightness (1.0 = normal) and saturation (0 = greyscale, 1.0 = normal) over whatever is
    /// on screen, applied to every monitor and re-applied after a re-attach. Returns false when any
    /// surface could not apply it.</para>
    /// </summary>
    public bool SetAppearance(double dim, double saturation)
    {
        _dim = dim;
        _saturation = saturation;
        bool allOk = true;
        foreach (var s in _surfaces)
        {
            allOk &= s.Surface.SetAppearance(dim, saturation);
        }
        return allOk;
    }

    public bool SetEnhance(Enhance enhance)
    {
        var sane=enhance.Sanitised();
        // The setting is sanitised before comparing, so a value that cleans to the current one
        // causes no redraw.
        if(sane==Enhance)return true;
        Enhance=sane;
        var content=CurrentContent;
        // Only a still image is redrawn; video and animation pick up the enhance on their next
        // frame.
        if(content.Kind!=WallpaperKind.Image||content.Path is null)return true;
        if(_content.ByMonitor is null)return ShowImage(content.Path,content.Fit,null,content.MirrorHorizontal,content.MirrorVertical,content.EnhanceOverride);
        // Only the screens showing the shared image are redrawn; those with their own wallpaper
        // keep it, and the arrangement, with the entries of screens not plugged in, is put back.
        var arrangement=_content;
        bool allOk=true;
        foreach(var (stableId,shown) in arrangement.Bind(Monitors))
            if(shown.Equals(content))allOk&=ShowImage(content.Path,content.Fit,stableId,content.MirrorHorizontal,content.MirrorVertical,content.EnhanceOverride);
        _content=arrangement;
        return allOk;
    }

    /// <summary>
    /// Reflects the already-presented content through its source rectangle. Aspect/crop unchanged, no
    /// decoder or transition, and it is recorded in the content for any later replacement.
    /// </summary>
    public bool SetMirror(bool horizontal,bool vertical,string? monitorStableId=null)
    {
        var targets=Targets(monitorStableId);
        if(targets.Count==0)return false;

        bool allOk=true;
        foreach(var s in targets)
        {
            var content=s.Player.Content with{MirrorHorizontal=horizontal,MirrorVertical=vertical};
            s.Player.Content=content;
            // With no monitor named, the shared content is rewritten, and per-monitor entries keep
            // their own mirror values.
            _content=monitorStableId is null
                ?_content.WithShared(_content.Shared with{MirrorHorizontal=horizontal,MirrorVertical=vertical})
                :_content.With(s.Monitor.StableId,content);
            allOk&=s.Surface.SetMirror(horizontal,vertical);
        }
        return allOk;
    }

    /// <summary>
    /// <para>Sound for one screen while the rest keep theirs, or for every screen when no monitor is named.</para>
    /// <para>Decoder muting still answers to <see cref="ApplyPlayback"/>'s policy; this records
    /// what a video should be muted to once that policy allows it.</para>
    /// </summary>
    public bool SetSound(bool muted, double volume, string? monitorStableId = null)
    {
        var targets = Targets(monitorStableId);
        if (targets.Count == 0) return false;
        var v = Sound.Clamp(volume);
        foreach (var s in targets)
        {
            var content = s.Player.Content with { Muted = muted, Volume = v };
            s.Player.Content = content;
            _content = monitorStableId is null
                ? _content.WithShared(_content.Shared with { Muted = muted, Volume = v })
                : _content.With(s.Monitor.StableId, content);
        }

        // Silence is worked out once from the given values. A named screen changes only its own
        // video; pages are whole-desktop, so only a change for every screen reaches them.
        bool silent = Sound.IsSilent(muted, _policyMuted, v);
        var videos = monitorStableId is null ? LiveVideos : targets.Select(s => s.Player.Video).OfType<VideoSource>();
        foreach (var src in videos) { src.Video.SetVolume(v); src.Video.SetMuted(silent); }
        if (monitorStableId is null) foreach (var web in _webs) { web.SetVolume(v); web.SetMuted(silent); }
        return true;
    }

    /// <summary>Fade length for content changes, in seconds. Zero - the default - draws the new content at once.</summary>
    public double TransitionSeconds { get; set; }

    /// <summary>
    /// What the fade looks like, by its transition id. Empty - the default - leaves the choice to
    /// the transition budget.
    /// </summary>
    public string? TransitionId { get; set; }

    /// <summary>Monitors currently blending. Zero outside a switch, which is the normal case.</summary>
    public int TransitionsRunning => _surfaces.Count(s => s.Transition is not null);
    public int HandoversRunning => _surfaces.Where(s => s.Transition is not null)
        .Select(s => s.Transition!.IncomingSourceKey)
        .Distinct(StringComparer.Ordinal).Count();

    /// <summary>Fires with the reason a fade did or did not happen, so the log says why - otherwise the wallpaper just goes flat and that looks like a renderer fault.</summary>
    public event Action<string>? TransitionNote;

    /// <summary>
    /// <para>Starts a content change fading over the wallpaper that is already there, instead of
    /// replacing it. The outgoing player keeps drawing on its own layer while the new content
    /// starts on the surface.</para>
    /// <para>Returns false - and the caller just draws the new content directly - whenever no
    /// blending is possible:</para>
    /// <list type="bullet">
    /// <item>fades are off;</item>
    /// <item>nothing is on screen yet, so there is no old content to fade out of;</item>
    /// <item>a transition for this monitor is already running;</item>
    /// <item>the transition budget has no room for another handover or declines the effect;</item>
    /// <item>the composition will not take the second layer.</item>
    /// </list>
    /// </summary>
    private bool BeginTransition(MonitorSurface surface, WallpaperContent incoming, string reason)
    {
        // The negated comparison also rejects a NaN TransitionSeconds, which "<= 0" would let
        // through.
        if (surface.Transition is not null || !(TransitionSeconds > 0)) return false;
        // A surface with nothing on it has nothing to fade out of.
        if (!surface.Player.HasDecoder && surface.Player.Content.Kind == WallpaperKind.None)
            return false;
        // Running transitions are counted by distinct incoming source key. Several monitors
        // switching to the same file use one slot of MaxConcurrentTransitions.
        if (!TransitionBudget.HasRoomForHandover(_surfaces.Where(x => x.Transition is not null).Select(x => x.Transition!.IncomingSourceKey), incoming.SourceKey, MaxConcurrentTransitions)) return false;
        // A switch to the exact source already shown is passed to the budget, which can weigh it
        // differently from a new decoder.
        var exactlyShared = surface.Player.Content.SourceKey == incoming.SourceKey;
        var requested = TransitionBudget.Requested(incoming.TransitionId, surface.Player.Content.TransitionId, TransitionId);
        // The requested effect is narrowed when Windows animations are turned off. The note below
        // tells the user why the effect changed.
        var effective = TransitionBudget.ForReducedMotion(requested, !Interop.Win32.AnimationsEnabled());
        if (effective != requested) TransitionNote?.Invoke($"{surface.Monitor.DeviceName}: animation effects are off, so a blend instead of {requested}");
        var plan = TransitionBudget.Choose(
            effective,
            TransitionSeconds,
            incoming.Kind is WallpaperKind.Video,
            exactlyShared,
            LiveDecoderCount,
            MaxLiveDecoders);
        if (plan.Effect is null) return false;
        if (plan.Note is not null) TransitionNote?.Invoke($"{surface.Monitor.DeviceName}: {plan.Note}");
        // Surface layer setup comes last, after every check that can refuse, so a refusal never
        // leaves a second layer begun with no transition recorded.
        if (!surface.Surface.BeginTransition())
        {
            // No second layer, so there is nothing to fade and nowhere to put two surfaces.
            TransitionNote?.Invoke($"{surface.Monitor.DeviceName}: no second layer ({surface.Surface.LastError}); switching straight over");
            return false;
        }

        // The old player moves into the transition and keeps drawing. The new player starts with
        // the same content record, and the following Show* call replaces it through Give.
        var outgoing = surface.Player;
        surface.Player = new MonitorPlayer { Content = outgoing.Content };
        // The incoming source key is stored so the budget and HandoversRunning can count this
        // handover.
        surface.Transition = new MonitorTransition(plan.Effect, TransitionSeconds, outgoing, reason, incoming.SourceKey);
        TransitionNote?.Invoke($"{surface.Monitor.DeviceName}: {plan.Effect.DisplayName} over {TransitionSeconds:0.##}s "
            + $"(blending {(surface.Surface.CanBlendLayers ? "available" : "UNAVAILABLE - the switch will look instant")})");
        return true;
    }

    /// <summary>
    /// Ends one transition and returns the outgoing player's decoders to their pools.
    /// </summary>
    private void FinishTransition(MonitorSurface surface, bool keepIncoming)
    {
        var t = surface.Transition;
        if (t is null) return;
        // Transition is cleared before the surface ends its layers, so a re-entrant frame never
        // reads a transition whose layers are gone.
        surface.Transition = null;
        surface.Surface.EndTransition(keepIncoming);

        // Only the outgoing player's keys are released; the incoming player holds its own
        // acquisitions from the Show* call.
        if (t.Outgoing.VideoKey is { } videoKey) _videoPool?.Release(videoKey);
        if (t.Outgoing.AnimatedKey is { } animatedKey) _animatedPool?.Release(animatedKey);
        // Resynced because a decoder that only the outgoing side wanted may now have to pause.
        SyncDecoders();
    }

    /// <summary>
    /// Abandon every fade in progress, keeping the NEW content - for a dispose that must not leave
    /// an animation running against surfaces being torn down.
    /// </summary>
    public void CancelTransitions()
    {
        // The list is copied first, because FinishTransition changes the Transition property the
        // filter reads.
        foreach (var s in _surfaces.Where(x => x.Transition is not null).ToList())
            FinishTransition(s, keepIncoming: true);
    }

    public bool SetUserPaused(string monitorStableId, bool paused)
    {
        var surface = _surfaces.FirstOrDefault(s => s.Monitor.StableId == monitorStableId);
        if (surface is null) return false;
        surface.UserPaused = paused;
        // Pausing one monitor can pause a shared decoder only when no other running monitor still
        // wants it.
        SyncDecoders();                 // resume still honours the global rule
        return true;
    }

    /// <summary>
    /// Plays each live video decoder only while playback runs and at least one running monitor
    /// shows it, either as its content or as the outgoing side of a fade; otherwise pauses it.
    /// </summary>
    private void SyncDecoders()
    {
        // Several monitors can name the same decoder, so play if anything wanting this decoder
        // is running, and only pause once every claim has gone.
        foreach (var src in LiveVideos)
        {
            // Only Running mode plays. Reduced and Stopped leave every decoder paused here,
            // whatever the surfaces want.
            var wanted = _decoderMode == PlaybackMode.Running && _surfaces.Any(s =>
                s.IsRunning && (ReferenceEquals(s.Player.Video, src) || ReferenceEquals(s.Transition?.Outgoing.Video, src)));
            // Play or Pause is called only on a change of state, so repeated syncs do not re-issue
            // commands to the decoder.
            if (wanted != src.Playing)
            {
                src.Playing = wanted;
                if (wanted) src.Video.Play(); else src.Video.Pause();
            }
        }
    }

    /// <summary>Kind alone cannot see which image, so the path joins the key whenever there is one.</summary>
    private static string FlashKey(WallpaperContent content)
        => content.Path ?? content.Kind.ToString();

    /// <summary>Whether a monitor is still given this content. Content swaps on the same monitor
    /// leave the old analysers behind; a trip on one of them must not refuse the new content.</summary>
    private bool IsShowing(string screen, string key)
        => _surfaces.Any(s => s.Monitor.StableId == screen
            && (FlashKey(OnScreenPlayer(s).Content) == key || FlashKey(s.Player.Content) == key));

    /// <summary>Bounds the state - a user who cycles through 40 videos must end up holding the
    /// analysers for what is on screen, not all forty.</summary>
    private void ForgetFlashesOffScreen()
    {
        // Keys are copied to a list because removing from the dictionary while enumerating it
        // would throw.
        foreach (var key in _flash.Keys.Where(k => !IsShowing(k.Screen, k.Key)).ToList())
            _flash.Remove(key);
    }

    private void ObserveLuminance(MonitorSurface surface, WallpaperContent content, double luminance)
    {
        // (screen, source), so each is judged against the photosensitivity window on its own.
        var key = (Screen: surface.Monitor.StableId, Key: FlashKey(content));
        // The first sample for a (screen, source) pair creates its analyser.
        if (!_flash.TryGetValue(key, out var analyzer))
            _flash[key] = analyzer = new FlashAnalyzer();
        var wasViolated = analyzer.Violated;
        analyzer.Observe(DateTime.UtcNow, luminance);
        // Reports only on the change from clean to violated, so one trip raises one event, not one
        // per frame.
        if (!analyzer.Violated || wasViolated) return;
        // The same source already violating on another monitor has been reported there.
        if (_flash.Any(e => e.Key.Key == key.Key && e.Key.Screen != key.Screen && e.Value.Violated)) return;
        FlashDetected?.Invoke(new FlashTrip(
            surface.Monitor.StableId, surface.Monitor.DeviceName, content, analyzer.PeakFlashesPerSecond));
    }

    /// <summary>
    /// Advances decode and redraws the latest frame on the owning thread.
    /// No-op until a host has created a surface.
    /// </summary>
    public void RenderFrame()
    {
        // A session that never started, or was torn down, has no surfaces to draw.
        if (_surfaces.Count == 0) return;

        // Group by source rather than looping surfaces, so a file shown on several monitors is
        // decoded once per frame.
        foreach (var job in FramePlan.Compute(
            _surfaces.Select(s => s.Player.AnimatedSourceKey).ToList(),
            _surfaces.Select(s => s.IsRunning).ToList()))
        {
            var source = _surfaces[job.Surfaces[0]].Player.Animated;
            // Only sources whose next frame is due are presented. A 100 ms frame delay at 60
            // render calls a second redraws about ten times a second, not sixty.
            if (source is not null && source.Image.AdvanceIfDue(DateTime.UtcNow))
                PresentAnimation(job);
        }

        // At most one luminance sample per interval, not one per surface per source.
        var sampleThisFrame = FlashGuardEnabled && DateTime.UtcNow >= _nextFlashSample;
        // 16 ms between samples, about 60 luminance samples a second at most across all monitors.
        if (sampleThisFrame) _nextFlashSample = DateTime.UtcNow.AddMilliseconds(16);

        // Mid-transition this plans the outgoing player's video; the incoming side is planned
        // separately below.
        foreach (var job in FramePlan.Compute(
            _surfaces.Select(s => OnScreenPlayer(s).VideoSourceKey).ToList(),
            _surfaces.Select(s => s.IsRunning).ToList()))
            RenderVideo(job, sampleThisFrame, OnScreenPlayer, toIncoming: false);

        // Both sides of a switch play for the whole blend. The incoming side uses its own player
        // rather than OnScreenPlayer, which is still the outgoing one until the blend ends.
        if (TransitionsRunning > 0)
        {
            foreach (var job in FramePlan.Compute(
                _surfaces.Select(s => s.Transition is null ? "" : s.Player.VideoSourceKey).ToList(),
                _surfaces.Select(s => s.IsRunning).ToList()))
                RenderVideo(job, sampleThisFrame: false, pick: s => s.Player, toIncoming: true);
            // Runs after both sides have drawn, so the blend frame uses this pass's pictures.
            AdvanceTransitions();
        }
    }

    public bool BenchAnimatedFrame()
    {
        var sources = LiveAnimations.ToList();
        if (sources.Count == 0) return false;
        // Every animation is forced one frame forward regardless of its delays, so each benchmark
        // iteration measures a real new frame.
        foreach (var source in sources) source.Image.ForceAdvance();
        return PresentAnimatedFrame(force: true);
    }

    public bool BenchFrame()
    {
        if (_surfaces.Count == 0) return false;
        var content = CurrentContent;
        // Video benchmarks force one frame per source without waiting for IsFrameDue. Drawn
        // reports whether any job existed.
        if (content.Kind == WallpaperKind.Video)
        {
            bool drawn = false;
            foreach (var job in FramePlan.Compute(
                _surfaces.Select(s => OnScreenPlayer(s).VideoSourceKey).ToList(),
                _surfaces.Select(s => s.IsRunning).ToList()))
            { RenderVideo(job, sampleThisFrame: false, pick: OnScreenPlayer, toIncoming: false, force: true); drawn = true; }
            return drawn;
        }

        // Animated images are native: the honest unit is one decoded frame.
        if (ImageIsAnimated) return BenchAnimatedFrame();
        if (content.Kind == WallpaperKind.Image && content.Path is not null)
            return ShowImage(content.Path, content.Fit, null, content.MirrorHorizontal, content.MirrorVertical, content.EnhanceOverride);
        return false;
    }

    /// <summary>What one iteration of the benchmark costs, in words a caller can label honestly.</summary>
    public string BenchUnit => CurrentContent.Kind == WallpaperKind.Video || ImageIsAnimated
        ? "per frame"
        : "per switch (a still is drawn once, so its steady cost per frame is zero)";

    /// <summary>
    /// The player doing the on-screen work. Mid-switch that is still the outgoing one, which is
    /// what lets a loop keep playing while the new content is held, instead of freezing on the
    /// switch frame.
    /// </summary>
    private static MonitorPlayer OnScreenPlayer(MonitorSurface surface)
        => surface.Transition?.Outgoing ?? surface.Player;

    /// <summary>
    /// Draws every in-flight fade for its progress and completes the ones that are done.
    /// </summary>
    private void AdvanceTransitions()
    {
        var now = DateTime.UtcNow;
        foreach (var s in _surfaces.ToList())
        {
            var t = s.Transition;
            if (t is null) continue;
            s.Surface.ApplyTransitionFrame(t.FrameAt(now, s.Width, s.Height));
            if (t.IsDone(now))
            {
                FinishTransition(s, keepIncoming: true);
                ForgetFlashesOffScreen();
            }
        }
    }

    private void RenderVideo(DecoderWork job, bool sampleThisFrame,
        Func<MonitorSurface, MonitorPlayer> pick, bool toIncoming, bool force = false)
    {
        // The first surface of the job stands for the shared decoder. Every surface in a job names
        // the same source.
        var surface = _surfaces[job.Surfaces[0]];
        var source = pick(surface).Video;
        if (source is null) return;
        var video = source.Video;
        // Checked once per source, not per monitor, so sharing a decoder across screens does not
        // speed its playback.
        if (!force && !video.IsFrameDue()) return;                                // draw rate honoured however many monitors share the source

        // The trim seek runs for the incoming side or when no fade is running. The outgoing player
        // mid-fade is never seeked.
        if (surface.Transition is null || toIncoming)
        {
            var trim = pick(surface).Content.Trim;
            if (trim.SeekTo(video.Position, video.Duration) is { } seekTo)
                video.Seek(seekTo);
        }

        var (nativeW, nativeH) = video.NativeSize;
        // One decoded frame into every monitor: each surface gets its own crop and placement.
        foreach (var idx in job.Surfaces)
        {
            var s = _surfaces[idx];
            var content = pick(s).Content;
            // Each monitor gets its own crop from the same native frame through CropFor, so one
            // decode can frame three screens differently.
            var placement = VideoFit.Compute(nativeW, nativeH, s.Width, s.Height, content.Fit, content.CropFor(s.Monitor.StableId));

            // Whether the drawn rectangle covers the whole monitor.
            bool covers = placement.Destination.X <= 0 && placement.Destination.Y <= 0
                && placement.Destination.Width >= s.Width && placement.Destination.Height >= s.Height;

            // Distorting placements and non-identity enhances go through Direct2D; the rest
            // transfer the frame straight into the back buffer.
            var enhance=EnhanceFor(content);
            // The && binds tighter than ||. A distorting placement always takes the Direct2D path;
            // an enhance takes it only when Direct2D exists.
            bool presented = placement.Distorts || !enhance.IsIdentity && Graphics?.D2D is not null
                ? PresentVideoFrameViaD2D(s, source, placement, sampleThisFrame, toIncoming, enhance)
                : s.Surface.PresentWith(back => video.TransferFrame(back, placement), sampleThisFrame, !covers, toIncoming);
            // Counted per monitor, so PresentCount rises by the number of screens sharing the
            // frame.
            Present(s, presented);

            // The surface only has a value when this frame was sampled.
            if (sampleThisFrame && s.Surface.LastLuminance is { } luminance)
                ObserveLuminance(s, content, luminance);
        }
    }

    /// <summary>
    /// Receives the decoded frame into a Direct2D bitmap and draws it with the placement's source
    /// crop and the resolved <see cref="Enhance"/>. False when the frame or bitmap is unavailable.
    /// </summary>
    private bool PresentVideoFrameViaD2D(MonitorSurface s, VideoSource source, VideoPlacement placement,
        bool sample, bool toIncoming, Enhance enhance)
    {
        if (Graphics is null) return false;
        // One frame surface is created per source on first use and reused for every monitor and
        // frame after that.
        source.Frame ??= new VideoFrameSurface(Graphics);

        var (width, height) = source.Video.NativeSize;
        // Only the crop rectangle of the native frame is sampled. For example, a crop of half the
        // width on a 3840x2160 source reads 1920 pixels across.
        return source.Frame.Receive(source.Video, width, height) && source.Frame.Bitmap is { } frameBitmap
            && s.Surface.PresentImage(frameBitmap,
                placement.Destination, new Vortice.Mathematics.Color4(0, 0, 0, 1),
                enhance.InterpolationFor(width, height, placement.Destination.Width, placement.Destination.Height),
                sampleLuminance: sample, toIncoming: toIncoming, source: VideoFit.PixelSourceRect(placement.SourceCrop, width, height), enhance: enhance);
    }

    /// <summary>
    /// <para>Reattach after a lost WorkerW, a shell restart or a monitor change.</para>
    /// <para>Everything is torn down and started again, then the content, appearance and
    /// enhance are put back under the current playback policy.</para>
    /// </summary>
    public bool Reattach(Action<string>? log = null)
    {
        // Guards re-entry, since a reattach pumps messages while waiting and a display event can
        // arrive inside it.
        if (_reattaching)
        {
            log?.Invoke("reattach ignored: already in progress");
            return false;
        }
        // Tearing down mid-switch would destroy the new content.
        if (_switching)
        {
            log?.Invoke("reattach ignored: a wallpaper switch is in progress");
            return false;
        }
        _reattaching = true;
        // Fades are cancelled before the flag-protected work, so the teardown in ReattachCore
        // never runs against a surface mid-blend.
        CancelTransitions();
        try
        {
            // The current arrangement is passed in before Teardown, because teardown and the new
            // Start leave the surfaces empty.
            return ReattachCore(_content, log);
        }
        finally { _reattaching = false; }
    }

    private bool ReattachCore(SessionContent previous, Action<string>? log)
    {
        log?.Invoke($"reattaching (content: {previous.Shared.Kind})");
        Teardown();
        // Allows 20 seconds of wall time for the shell to come back after a restart, with
        // StartWithRetry's backoff between attempts.
        var fresh = StartWithRetry(TimeSpan.FromSeconds(20), log);
        if (!fresh.Success)
        {
            log?.Invoke("reattach failed: " + fresh.Message);
            return false;
        }
        log?.Invoke($"reattached across {_surfaces.Count} monitor(s)");
        // The new surfaces start at normal appearance.
        if (!Appearance.IsIdentity(_dim, _saturation))
            SetAppearance(_dim, _saturation);
		// Fresh session = no enhance, so take the full SetEnhance path again.
		if(!Enhance.IsIdentity){var keep=Enhance;Enhance=Enhance.None;SetEnhance(keep);}
		// Content comes back under the current policy, so a session stopped by policy gets its
		// last frame drawn and its decoders released again.
		return RestoreUnderPolicy(previous, log);
    }

    /// <summary>
    /// Z-order repair only - positional, so it is cheap enough to call on every display event
    /// and simply does nothing when the shell has not undone the position.
    /// </summary>
    public int RepairDesktopZOrder(Action<string>? log = null)
    {
        if (Topology is null || _surfaces.Count == 0) return 0;
        int repaired = 0;
        foreach (var s in _surfaces)
        {
            if (DesktopAttach.RepairZOrder(s.Handle, Topology))
            {
                repaired++;
                log?.Invoke($"{s.Monitor.DeviceName}: wallpaper had drifted above the desktop icons; moved back behind them");
            }
        }
        return repaired;
    }

    /// <summary>
    /// <para>Applies the user's answer about framing, trim and mirroring to the shared video and to
    /// every monitor showing the same file. <paramref name="cropByMonitor"/> is replaced wholesale.</para>
    /// <param name="crop">The resting calibration. Null means the full source frame.</param>
    /// <param name="cropByMonitor">Per-monitor framing, or null/empty for none.</param>
    /// <param name="trimStart">Resting trim start, seconds.</param>
    /// <param name="trimEnd">Resting trim end, seconds; +Infinity for "no end trim".</param>
    /// </summary>
    public void ApplyEdit(CropRect? crop, IReadOnlyDictionary<string, CropRect>? cropByMonitor,
        double trimStart, double trimEnd,
        bool? mirrorHorizontal = null, bool? mirrorVertical = null)
    {
        // Only video content honours the edit.
        if (_content.Shared.Kind != WallpaperKind.Video) return;

        string? videoPath = _content.Shared.Path;

        _content = _content.WithShared(Edited(_content.Shared));
        // Trim is one per file, so every monitor showing it gets the same edit.
        if (_content.ByMonitor is not null)
            foreach (var (stableId, content) in _content.ByMonitor.ToList())
                if (content.Kind == WallpaperKind.Video
                    && string.Equals(content.Path, videoPath, StringComparison.OrdinalIgnoreCase))
                    _content = _content.With(stableId, Edited(content));
        Restore(_content);

        // Whole-clip restore is what lets a loop resume seamlessly once the user resets.
        foreach (var v in LiveVideos)
            v.Video.SetLoop(_content.Shared.Trim.IsWholeClip(v.Video.Duration) && _content.Shared.Loop);

        WallpaperContent Edited(WallpaperContent c) => c with
        {
            Crop = crop,
            CropByMonitor = cropByMonitor,
            TrimStart = trimStart,
            TrimEnd = trimEnd,
            MirrorHorizontal = mirrorHorizontal ?? c.MirrorHorizontal,
            MirrorVertical = mirrorVertical ?? c.MirrorVertical,
        };
    }

    public bool DisplayLayoutChanged()
    {
        var current = Alvemex.Core.Desktop.Monitors.Enumerate();
        return MonitorLayout.LayoutChanged(Monitors, current);
    }

    /// <summary>
    /// Switches to a new wallpaper without re-attaching to the shell, waiting for the switch while
    /// pumping messages.
    /// </summary>
    public bool SwitchTo(WallpaperContent content, Action<string>? log = null, string? monitorStableId = null)
    {
        var task = SwitchToAsync(content, log, monitorStableId);
        if (!RunUntilComplete(task, TimeSpan.FromSeconds(45)))
        {
            log?.Invoke("switch timed out");
            return false;
        }
        return task.Status == TaskStatus.RanToCompletion && task.Result;
    }

    public Task<bool> SwitchToAsync(WallpaperContent content, Action<string>? log = null, string? monitorStableId = null)
    {
        if (IsSwitching)
        {
            log?.Invoke("switch ignored: another switch is in progress");
            return Task.FromResult(false);
        }

        // Carried against the current shared content before the target is built, so the
        // per-monitor and whole-desktop paths both use the carried value.
        content = Sound.Carry(content, _content.Shared);
        _switching = true;
        SwitchingTo = content;
        // Only the part that changed.
        var target = monitorStableId is null ? new SessionContent(content) : _content.With(monitorStableId, content);
        // _switching is set synchronously before Finish first awaits. A second SwitchToAsync made
        // in the meantime is therefore refused by IsSwitching rather than racing this one.
        return Finish();
        async Task<bool> Finish()
        {
            // Reset inside the async part, so only decisions that arrive while this switch runs
            // trigger the re-apply below.
            _decisionChangedDuringSwitch = false;
            bool ok;
            try
            {
                ok = await RestoreUnderPolicyAsync(target, log, crossFade: true, monitorStableId);
            }
            finally
            {
                // Cleared in finally, so a restore that throws cannot leave every later switch and
                // reattach refused.
                _switching = false;
                SwitchingTo = null;
            }
            // The power rules changed while switching; apply the latest now that the switch is over.
            if (_decisionChangedDuringSwitch && _lastDecision is { } latest)
            {
                log?.Invoke("re-applying the power rules: they changed while the wallpaper was switching");
                ApplyPlayback(latest, log);
            }
            return ok;
        }
    }

    public bool IsSwitching => _switching || _reattaching;
    public WallpaperContent? SwitchingTo { get; private set; }

    private bool _switching;

    /// <summary>
    /// <para>Whether a playback decision arrived while a switch was running.</para>
    /// <para>The switch restores under the state it started with, so a decision made in the
    /// meantime is applied again once it is over.</para>
    /// </summary>
    private bool _decisionChangedDuringSwitch;
    private PlaybackDecision? _lastDecision;

    /// <summary>
    /// <para>Restores content with playback temporarily running, then puts the playback mode
    /// back: decoders released again when the policy still says stop, paused otherwise.</para>
    /// </summary>
    private bool RestoreUnderPolicy(SessionContent content, Action<string>? log)
    {
        var task = RestoreUnderPolicyAsync(content, log, false);
        if (!RunUntilComplete(task, TimeSpan.FromSeconds(45)))
        {
            log?.Invoke("restore timed out");
            return false;
        }
        return task.Status == TaskStatus.RanToCompletion && task.Result;
    }

    private async Task<bool> RestoreUnderPolicyAsync(SessionContent content, Action<string>? log, bool crossFade, string? monitorStableId = null)
    {
        // Policy state is captured and then lifted to Running for the length of the restore,
        // because the Show* calls and StartVideo only start decoders playing in Running mode. Both
        // values are put back at the end whatever happens, so the caller's policy survives the
        // restore.
        bool wasStopped = _stoppedByPolicy;
        var mode = _decoderMode;
        _stoppedByPolicy = false;
        _decoderMode = PlaybackMode.Running;

        bool contentOk = await RestoreContentAsync(content, log, crossFade, monitorStableId);

        if (contentOk && mode != PlaybackMode.Running)
        {
            // Give the decoders a beat to produce a first frame before pausing or releasing them.
            var settle = DateTime.UtcNow.AddMilliseconds(1500);
            // Waits at most 1500 ms, rendering as it goes so decoders can deliver a frame; pausing
            // before then would leave an empty surface. With no live videos, or once every one has
            // shown a frame, the loop exits at once.
            while (DateTime.UtcNow < settle && LiveVideos.Any(v => !v.Video.FirstFrameSeen))
            {
                Pump(TimeSpan.FromMilliseconds(30));
                RenderFrame();
            }
            _decoderMode = mode;
            // Either the policy was already stopped or the captured mode is Stopped: the decoders
            // just started are released again and the last frame stays on screen.
            if (wasStopped || mode == PlaybackMode.Stopped)
            {
                _stoppedByPolicy = true;
                ReleaseDecoders();
                log?.Invoke("decoder released again (policy still says stop)");
            }
            else
            {
                // Any other non-running mode (such as Reduced) keeps the content loaded but pauses
                // videos and deactivates webs. Playing is cleared so SyncDecoders sees the true
                // state later.
                foreach (var v in LiveVideos) { v.Playing = false; v.Video.Pause(); }
                foreach (var web in _webs) web.SetActive(false);
            }
        }
        else
        {
            _decoderMode = mode;
            // No settle step on this branch. A failed restore keeps the stopped flag only if it
            // was set before. A successful one in Running mode clears it, since live decoders
            // exist again.
            _stoppedByPolicy = wasStopped && !contentOk;
        }
        return contentOk;
    }

    /// <summary>
    /// <para>Re-applies the whole arrangement: the shared content to every screen, then each
    /// screen that has its own.</para>
    /// <para>Bounded because the restore can wait on a web page load; the synchronous entry
    /// point must never strand a message pump.</para>
    /// </summary>
    private bool RestoreContent(SessionContent content, Action<string>? log)
    {
        var task = RestoreContentAsync(content, log, false);
        if (!RunUntilComplete(task, TimeSpan.FromSeconds(40)))
        {
            log?.Invoke("content restore timed out");
            return false;
        }
        return task.Status == TaskStatus.RanToCompletion && task.Result;
    }

    private async Task<bool> RestoreContentAsync(SessionContent content, Action<string>? log, bool crossFade, string? monitorStableId = null)
    {
        // A switch of one screen restores that screen alone, fading over what it had.
        if (monitorStableId is not null)
        {
            bool oneOk = await RestoreOneAsync(content.ByMonitor![monitorStableId], monitorStableId, log, crossFade);
            ForgetFlashesOffScreen();
            return oneOk;
        }
        bool allOk = await RestoreOneAsync(content.Shared, null, log, crossFade);
        var bound = content.Bind(Monitors);
        foreach (var s in _surfaces)
            if (bound.TryGetValue(s.Monitor.StableId, out var mine) && !mine.Equals(content.Shared))
                allOk &= await RestoreOneAsync(mine, s.Monitor.StableId, log, false);
        ForgetFlashesOffScreen();
        return allOk;
    }

    /// <summary>One screen's restore (or every screen's when no monitor is named), fading over what
    /// it had if asked to.</summary>
    private async Task<bool> RestoreOneAsync(WallpaperContent content, string? monitorStableId,
        Action<string>? log, bool crossFade)
    {
        // Before the Show* calls below, which is where the decoder is replaced.
        if (crossFade)
            foreach (var s in Targets(monitorStableId)) BeginTransition(s, content, $"switching to {content.Kind}");
        try
        {
            return content.Kind switch
            {
                WallpaperKind.Solid => ShowSolidColour(content.R, content.G, content.B, monitorStableId),
                WallpaperKind.Image => ShowImage(content.Path!, content.Fit, monitorStableId, content.MirrorHorizontal, content.MirrorVertical, content.EnhanceOverride),
                WallpaperKind.Video => StartVideo(content.Path!, content.Loop, content.Muted, content.Fit,
                    content.Crop, content.CropByMonitor, content.TrimStart, content.TrimEnd, monitorStableId,
                    content.MirrorHorizontal, content.MirrorVertical,
                    content.TransitionId, volume: content.Volume, enhanceOverride: content.EnhanceOverride),
                WallpaperKind.Web => await StartWebAsync(content.Path!, content.AllowNetwork, log, crossFade, content.Muted, volume: content.Volume),
                _ => true,
            };
        }
        catch (Exception ex)
        {
            log?.Invoke("could not restore content: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// <para>Diagnostics-only: saves each monitor surface's current BACK buffer as a PNG - the
    /// drawn pixels before <c>Present</c>, not what the display scans out, so the files can
    /// prove what was submitted rather than what the screen then did with it.</para>
    /// <para>Every monitor, not just the first one, so a test of one screen never measures another.</para>
    /// </summary>
    public int CaptureScreens(string dir, string prefix)
    {
        var saved = 0;
        for (int i = 0; i < _surfaces.Count; i++)
        {
            var s = _surfaces[i];
            var bytes = s.Surface.CaptureBackBuffer(out int stride);
            if (bytes is not null)
            {
                // Files use the monitor's own number when it has one, otherwise the position in
                // the list from 1.
                var number = s.Monitor.Number > 0 ? s.Monitor.Number : i + 1;
                if (Diagnostics.FrameDump.SavePng(bytes, s.Width, s.Height, stride,
                    Path.Combine(dir, $"{prefix}-{number}.png")))
                    saved++;
            }
        }
        return saved;
    }

    /// <summary>
    /// What the primary monitor's back buffer holds as raw BGRA, with its dimensions and stride;
    /// null when there is no surface or nothing could be read.
    /// </summary>
    public byte[]? CapturePrimaryFrame(out int width, out int height, out int stride)
    {
        width = height = stride = 0;
        // The primary monitor is preferred; with none flagged, the first surface is used.
        var s = _surfaces.FirstOrDefault(x => x.Monitor.IsPrimary) ?? _surfaces.FirstOrDefault();
        if (s is null) return null;
        var bytes = s.Surface.CaptureBackBuffer(out stride);
        if (bytes is null) return null;
        width = s.Width; height = s.Height;
        return bytes;
    }

    public Task<byte[]?> CaptureWebPreviewAsync()
        => _webs.FirstOrDefault() is { } web ? web.CapturePngAsync() : Task.FromResult<byte[]?>(null);

    /// <summary>
    /// Samples the desktop with the icons out of the way and checks that it shows the expected
    /// colour. False without a shell topology.
    /// </summary>
    public bool VerifyOnScreen(Rgb expected, out IReadOnlyList<Rgb> samples)
    {
        samples = Array.Empty<Rgb>();
        if (Topology is null) return false;
        // Samples span the whole virtual desktop, so every monitor is checked in one pass.
        samples = Diagnostics.SurfaceVerifier.SampleWithDesktopExposed(Topology.VirtualX, Topology.VirtualY,
            Topology.VirtualWidth, Topology.VirtualHeight);
        return Diagnostics.SurfaceVerifier.MatchesColour(samples, expected);
    }

    /// <summary>
    /// Pumps window messages on the calling thread for the given time, sleeping briefly whenever
    /// the queue is empty.
    /// </summary>
    public static void Pump(TimeSpan duration)
    {
        var end = DateTime.UtcNow + duration;
        while (DateTime.UtcNow < end)
        {
            while (Interop.Win32.PeekMessageW(out var msg, IntPtr.Zero, 0, 0,
                Interop.Win32.PM_REMOVE))
            {
                Interop.Win32.TranslateMessage(ref msg);
                Interop.Win32.DispatchMessageW(ref msg);
            }
            // Sleeps 10 ms after each drained queue, so a 20 ms pump spins at most about twice.
            Thread.Sleep(10);
        }
    }

    private void ReleaseDecoders(string? monitorStableId = null)
    {
        foreach (var s in Targets(monitorStableId))
        {
            // Return the slot; decoder teardown is the pool's job.
            if (s.Player.VideoKey is { } videoKey) _videoPool?.Release(videoKey);
            s.Player.VideoKey = null;
            s.Player.Video = null;
            if (s.Player.AnimatedKey is { } animatedKey) _animatedPool?.Release(animatedKey);
            s.Player.AnimatedKey = null;
            s.Player.Animated = null;
        }
        // The cached still and all webs are dropped even when only one monitor was targeted.
        _still?.Dispose();
        _still = null;
        ReleaseWebs(_webs);
        _webs.Clear();
    }

    /// <summary>
    /// Disposes a batch of web wallpapers and returns each overlay visual it had borrowed.
    /// </summary>
    private void ReleaseWebs(IEnumerable<WebWallpaper> webs)
    {
        foreach (var web in webs)
        {
            var visual = web.Visual;
            web.Dispose();
            if (visual is not null)
                foreach (var surface in _surfaces) surface.Surface.ReleaseOverlayVisual(visual);
        }
    }

    private void Teardown()
    {
        // A fade animates the decoders and surfaces being released here; cancel first
        // so none of that runs against half-destroyed objects.
        CancelTransitions();
        ReleaseDecoders();
        _videoPool?.Dispose(); _videoPool = null;
        _animatedPool?.Dispose(); _animatedPool = null;
        foreach (var s in _surfaces) s.Dispose();
        _surfaces.Clear();
        // The device goes after the surfaces and decoders built on it.
        Graphics?.Dispose();
        Graphics = null;
        _webParent?.Dispose();
        _webParent = null;
    }

    public void Dispose() => Teardown();
}
