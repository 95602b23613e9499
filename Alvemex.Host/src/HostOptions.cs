using Alvemex.Core;
using Alvemex.Core.Diagnostics;
using Alvemex.Core.Playback;
using Alvemex.Core.Rendering;

namespace Alvemex.Host;

/// <summary>Command-line options for the host.</summary>
public sealed record HostOptions
{
    public string? ImagePath { get; init; }
    public string? VideoPath { get; init; }
    public string? WebSource { get; init; }

    /// <summary>
    /// Whether the web wallpaper's network is allowed (--allow-network).
    /// Off by default.
    /// </summary>
    public bool AllowNetwork { get; init; }

    /// <summary>--update-feed: where the updater checks for a new version.</summary>
    public string? UpdateFeed { get; init; }

    /// <summary>Whether a web wallpaper runs in one browser per monitor or only on the primary.</summary>
    public WebMonitors? WebMonitors { get; init; }

    /// <summary>
    /// Show a known-colour web page on the desktop just long enough to
    /// verify it on screen, then exit.
    /// </summary>
    public bool WebTest { get; init; }

    /// <summary>Paths to copy into the library (--import, repeatable).</summary>
    public IReadOnlyList<string> ImportPaths { get; init; } = [];

    /// <summary>--library: list what the library holds, with each item's id.</summary>
    public bool ListLibrary { get; init; }

    /// <summary>--library-root: where the library lives (defaults to a known location).</summary>
    public string? LibraryRoot { get; init; }

    /// <summary>--play: a library item by id.</summary>
    public string? PlayId { get; init; }

    /// <summary>--playlist: run a playlist from settings.json by name.</summary>
    public string? PlaylistName { get; init; }

    /// <summary>True when this run is a library command rather than a wallpaper.</summary>
    public bool IsLibraryCommand => ImportPaths.Count > 0 || ListLibrary;

    /// <summary>
    /// Fill is used when --fit is absent.
    /// </summary>
    public FitMode Fit { get; init; } = FitMode.Fill;

    /// <summary>A frame rate cap on presents (--fps), or null to keep the settings' cap.</summary>
    public int? FpsCap { get; init; }

    /// <summary>
    /// A frame rate cap used while on battery (--fps-battery), or null to
    /// keep the settings' value.
    /// </summary>
    public int? FpsCapOnBattery { get; init; }

    /// <summary>Media is muted unless --audio is given.</summary>
    public bool Muted { get; init; } = true;

    /// <summary>Playback volume, 0 to 1 (--volume 80).</summary>
    public double Volume { get; init; } = 1.0;

    /// <summary>How long to run before exiting on its own. 0 runs until killed.</summary>
    public int HoldSeconds { get; init; }

    /// <summary>
    /// How long to keep retrying the attach before giving up, in seconds
    /// (--attach-timeout, default 30, up to 300).
    /// </summary>
    public int AttachTimeoutSeconds { get; init; } = 30;

    /// <summary>Render a known pixel, verify it on screen, and exit non-zero on failure.</summary>
    public bool SelfTest { get; init; }

    /// <summary>Check for a newer yt-dlp now, report, and exit (--update-downloader).</summary>
    public bool UpdateDownloader { get; init; }

    /// <summary>
    /// Report which video codecs Media Foundation will decode from a file
    /// and exit (--probe-codecs).
    /// </summary>
    public bool ProbeCodecs { get; init; }

    /// <summary>
    /// --probe-decode: try to decode one specific file and exit.
    /// 0 for decoded, 1 for not.
    /// </summary>
    public string? ProbeDecode { get; init; }

    /// <summary>
    /// Set by --help, -h or /?.
    /// </summary>
    public bool ShowHelp { get; init; }

    /// <summary>Log RAM and CPU every few seconds while running.</summary>
    public bool Meter { get; init; }

    /// <summary>Stop and re-apply the wallpaper this many times, reporting the managed heap across the cycles.</summary>
    public int Cycle { get; init; }

    /// <summary>
    /// With an animated image: present this many frames to the GPU and
    /// report the cost of each (--anim-bench).
    /// </summary>
    public int AnimBench { get; init; }

    /// <summary>
    /// Switch to a web wallpaper while running an animated image, and
    /// report what the render loop managed while the browser started
    /// (--web-switch-test).
    /// </summary>
    public bool WebSwitchTest { get; init; }

    /// <summary>Use the synchronous switch instead of the default (--sync-switch).</summary>
    public bool SyncSwitch { get; init; }

    /// <summary>Render animated images on the CPU instead (--cpu-images).</summary>
    public bool CpuImages { get; init; }

    /// <summary>
    /// --resampler: the scale filter where the image and the screen differ in size.
    /// Accepts default | cubic | hqcubic | lanczos.
    /// </summary>
    public string? Resampler { get; init; }

    /// <summary>
    /// --sharpen: how hard to sharpen, 0 (off) to 1 (maximum). Off by default.
    /// </summary>
    public double Sharpen { get; init; }

    /// <summary>
    /// --enhance-bench n: time n frames in every enhance mode, compare them,
    /// and exit.
    /// </summary>
    public int EnhanceBench { get; init; }

    /// <summary>
    /// --install-upscaler: download and install the AI upscaler now,
    /// report, and exit.
    /// </summary>
    public bool InstallUpscaler { get; init; }

    /// <summary>
    /// Write the H.264 test clip the cost table is measured with,
    /// to this path, then exit (--make-test-clip).
    ///
    /// A command rather than a checked-in file, so any machine can produce
    /// the identical clip and two cost tables are comparable.
    /// </summary>
    public string? MakeTestClip { get; init; }

    /// <summary>
    /// --exit: tell a running host to quit, then quit.
    ///
    /// Used by the uninstaller, which must not delete the files a running
    /// host is executing from.
    /// </summary>
    public bool ExitRunningHost { get; init; }

    /// <summary>Which clip --make-test-clip writes (--make-flash-clip, --make-counted-clip).</summary>
    public TestClip.ClipKind ClipKind { get; init; } = TestClip.ClipKind.Cost;

    /// <summary>The settings file to read. Defaults to the persisted location.</summary>
    public string? SettingsPath { get; init; }

    /// <summary>Override the GPU choice for this run (--gpu auto|integrated|discrete).</summary>
    public GpuPreference? Gpu { get; init; }

    /// <summary>--per-monitor on|off.</summary>
    public bool? PerMonitor { get; init; }

    /// <summary>A power rule on the command line, each "trigger=action" (repeatable).</summary>
    public IReadOnlyList<string> Rules { get; init; } = [];

    /// <summary>--dim: how much to darken the wallpaper, 0 (none) to 0.9 (almost black).</summary>
    public double? Dim { get; init; }

    /// <summary>--saturation: 1 leaves colour alone, 0 is greyscale.</summary>
    public double? Saturation { get; init; }

    /// <summary>--motion: playback speed scale for video and animated GIF, 0.1 to 1.</summary>
    public double? Motion { get; init; }

    /// <summary>--flash-guard on|off: WCAG 2.3.1 flash detection on the content.</summary>
    public bool? FlashGuard { get; init; }

    /// <summary>
    /// These are the problems found while parsing. ApplyTo(PowerSettings) passes them on at the
    /// front of its bad-rule list.
    /// </summary>
    public IReadOnlyList<string> Errors { get; init; } = [];

    /// <summary>
    /// This method never throws on bad input. An unknown "--" option and a bad --gpu value go to
    /// Errors. Most other bad values are dropped without a report. A value option given as the last
    /// argument has no value to read, so its guard fails and it falls to the default arm, where it
    /// is reported as unknown. When an option repeats, the last value wins, except --import and
    /// --rule, which collect every value.
    /// </summary>
    public static HostOptions Parse(string[] args)
    {
        // These locals start at the same defaults as the property initialisers. Without the
        // option, the resulting record matches a default-constructed one.
        string? image = null,
            video = null,
            settings = null,
            web = null,
            updateFeed = null;
        WebMonitors? webMonitors = null;
        var rules = new List<string>();
        bool? perMonitor = null,
            flashGuard = null;
        double? dim = null,
            saturation = null,
            motion = null;
        GpuPreference? gpu = null;
        var fit = FitMode.Fill;
        int? fpsCap = null,
            fpsCapOnBattery = null;
        var muted = true;
        var volume = 1.0;
        var hold = 0;
        var attachTimeout = 30;
        bool showHelp = false,
            selfTest = false,
            meter = false,
            updateDownloader = false,
            probeCodecs = false,
            webTest = false,
            allowNetwork = false;
        string? probeDecode = null;
        var cycle = 0;
        var animBench = 0;
        bool cpuImages = false,
            webSwitchTest = false,
            syncSwitch = false;
        string? resampler = null;
        var sharpen = 0.0;
        var enhanceBench = 0;
        var installUpscaler = false;
        string? makeTestClip = null;
        bool exitRunningHost = false;
        var clipKind = TestClip.ClipKind.Cost;
        var listLibrary = false;
        var importPaths = new List<string>();
        string? libraryRoot = null,
            playId = null,
            playlistName = null;
        var errors = new List<string>();

        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                // Each "when i + 1 < args.Length" guard makes sure a value follows the option.
                // args[++i] then consumes that value, so the loop does not read it again as an
                // option.
                case "--image" when i + 1 < args.Length:
                    image = args[++i];
                    break;
                case "--video" when i + 1 < args.Length:
                    video = args[++i];
                    break;
                case "--web" when i + 1 < args.Length:
                    web = args[++i];
                    break;
                case "--allow-network":
                    allowNetwork = true;
                    break;
                case "--update-feed" when i + 1 < args.Length:
                    updateFeed = args[++i];
                    break;
                case "--web-monitors" when i + 1 < args.Length:
                    var wm = args[++i].ToLowerInvariant();
                    // Only "primary" or "one" gives Primary. Any other word, including a typo,
                    // gives All.
                    webMonitors = wm is "primary" or "one"
                        ? Alvemex.Core.Playback.WebMonitors.Primary
                        : Alvemex.Core.Playback.WebMonitors.All;
                    break;
                case "--web-test":
                    webTest = true;
                    break;
                case "--import" when i + 1 < args.Length:
                    importPaths.Add(args[++i]);
                    break;
                case "--library":
                    listLibrary = true;
                    break;
                case "--library-root" when i + 1 < args.Length:
                    libraryRoot = args[++i];
                    break;
                case "--play" when i + 1 < args.Length:
                    playId = args[++i];
                    break;
                case "--playlist" when i + 1 < args.Length:
                    playlistName = args[++i];
                    break;
                case "--fit" when i + 1 < args.Length:
                    // If TryParse fails it leaves fit at default(FitMode), not at the Fill it held
                    // before. So "--fit bogus" resets any earlier --fit.
                    Enum.TryParse(args[++i], ignoreCase: true, out fit);
                    break;
                case "--fps" when i + 1 < args.Length:
                    // An unparsable value leaves the cap null, so the settings' cap stays in
                    // force. The 1 to 144 clamp is applied when the record is built.
                    if (int.TryParse(args[++i], out var fps))
                        fpsCap = fps;
                    break;
                case "--fps-battery" when i + 1 < args.Length:
                    if (int.TryParse(args[++i], out var onBattery))
                        fpsCapOnBattery = onBattery;
                    break;
                case "--hold" when i + 1 < args.Length:
                    // A failed int.TryParse writes 0 into its out variable. So "--hold x" means
                    // run until killed, "--cycle x" means 0, and "--attach-timeout x" becomes 0,
                    // which the later clamp raises to 1.
                    int.TryParse(args[++i], out hold);
                    break;
                case "--attach-timeout" when i + 1 < args.Length:
                    int.TryParse(args[++i], out attachTimeout);
                    break;
                case "--audio":
                    muted = false;
                    break;
                case "--volume" when i + 1 < args.Length:
                    // The current volume is passed as the fallback for ParsePercent.
                    volume = Sound.ParsePercent(args[++i], volume);
                    break;
                case "--self-test":
                    selfTest = true;
                    break;
                case "--update-downloader":
                    updateDownloader = true;
                    break;
                case "--probe-codecs":
                    probeCodecs = true;
                    break;
                case "--probe-decode" when i + 1 < args.Length:
                    probeDecode = args[++i];
                    break;
                case "--meter":
                    meter = true;
                    break;
                case "--cycle" when i + 1 < args.Length:
                    int.TryParse(args[++i], out cycle);
                    break;
                case "--anim-bench" when i + 1 < args.Length:
                    int.TryParse(args[++i], out animBench);
                    break;
                case "--cpu-images":
                    cpuImages = true;
                    break;
                case "--resampler" when i + 1 < args.Length:
                    resampler = args[++i];
                    break;
                case "--enhance-bench" when i + 1 < args.Length:
                    int.TryParse(args[++i], out enhanceBench);
                    break;
                case "--install-upscaler":
                    installUpscaler = true;
                    break;
                case "--sharpen" when i + 1 < args.Length:
                    // The invariant culture makes "0.5" parse the same under every system locale.
                    // A failed parse sets sharpen to 0, which is off.
                    double.TryParse(
                        args[++i],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out sharpen
                    );
                    break;
                case "--exit":
                    exitRunningHost = true;
                    break;
                case "--make-test-clip" when i + 1 < args.Length:
                    makeTestClip = args[++i];
                    break;
                // These three options share one path. The kind comes from whichever of them
                // appears last.
                case "--make-flash-clip" when i + 1 < args.Length:
                    makeTestClip = args[++i];
                    clipKind = TestClip.ClipKind.Strobing;
                    break;
                case "--make-counted-clip" when i + 1 < args.Length:
                    makeTestClip = args[++i];
                    clipKind = TestClip.ClipKind.Counted;
                    break;
                case "--web-switch-test":
                    webSwitchTest = true;
                    break;
                case "--sync-switch":
                    syncSwitch = true;
                    break;
                case "--settings" when i + 1 < args.Length:
                    settings = args[++i];
                    break;
                case "--rule" when i + 1 < args.Length:
                    rules.Add(args[++i]);
                    break;
                case "--per-monitor" when i + 1 < args.Length:
                    var pm = args[++i].ToLowerInvariant();
                    // Only on, true, yes or 1 count as true. Any other word, including a typo,
                    // turns the setting off rather than leaving it unset.
                    perMonitor = pm is "on" or "true" or "yes" or "1";
                    break;
                case "--dim" when i + 1 < args.Length:
                    // Unlike --sharpen, a failed parse here leaves the value null, so the
                    // persisted setting is kept.
                    if (
                        double.TryParse(
                            args[++i],
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var d
                        )
                    )
                        dim = d;
                    break;
                case "--saturation" when i + 1 < args.Length:
                    if (
                        double.TryParse(
                            args[++i],
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var s
                        )
                    )
                        saturation = s;
                    break;
                case "--motion" when i + 1 < args.Length:
                    if (
                        double.TryParse(
                            args[++i],
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var mo
                        )
                    )
                        motion = mo;
                    break;
                case "--flash-guard" when i + 1 < args.Length:
                    var fg = args[++i].ToLowerInvariant();
                    // Any word other than on, true, yes or 1 turns the flash guard off.
                    flashGuard = fg is "on" or "true" or "yes" or "1";
                    break;
                case "--gpu" when i + 1 < args.Length:
                    if (PowerRuleParser.TryParseGpu(args[++i], out var parsedGpu))
                        gpu = parsedGpu;
                    else
                        errors.Add($"unknown --gpu value '{args[i]}'; expected auto, integrated or discrete");
                    break;

                case "--help" or "-h" or "/?":
                    showHelp = true;
                    break;

                default:
                    // Bare words that are not options are ignored without a report. So are
                    // single-dash words other than -h.
                    if (args[i].StartsWith("--"))
                        errors.Add($"unknown option '{args[i]}'");
                    break;
            }
        }

        // The clamps are applied here, once, whatever order the options came in. For example,
        // --fps 500 gives 144, --fps 0 gives 1, --attach-timeout 900 gives 300, and --hold -5
        // gives 0. EnhanceBench is not clamped.
        return new HostOptions
        {
            ImagePath = image,
            VideoPath = video,
            WebSource = web,
            AllowNetwork = allowNetwork,
            UpdateFeed = updateFeed,
            WebMonitors = webMonitors,
            WebTest = webTest,
            ImportPaths = importPaths,
            ListLibrary = listLibrary,
            LibraryRoot = libraryRoot,
            PlayId = playId,
            PlaylistName = playlistName,
            Fit = fit,
            FpsCap = fpsCap is { } f ? Math.Clamp(f, PowerSettings.MinimumFpsCap, PowerSettings.MaximumFpsCap) : null,
            FpsCapOnBattery = fpsCapOnBattery is { } b ? Math.Clamp(b, PowerSettings.MinimumFpsCap, PowerSettings.MaximumFpsCap) : null,
            Muted = muted,
            Volume = volume,
            HoldSeconds = Math.Max(0, hold),
            AttachTimeoutSeconds = Math.Clamp(attachTimeout, 1, 300),
            SelfTest = selfTest,
            UpdateDownloader = updateDownloader,
            ProbeCodecs = probeCodecs,
            ProbeDecode = probeDecode,
            ShowHelp = showHelp,
            Meter = meter,
            Cycle = Math.Max(0, cycle),
            AnimBench = Math.Max(0, animBench),
            WebSwitchTest = webSwitchTest,
            SyncSwitch = syncSwitch,
            CpuImages = cpuImages,
            Resampler = resampler,
            Sharpen = sharpen,
            EnhanceBench = enhanceBench,
            InstallUpscaler = installUpscaler,
            MakeTestClip = makeTestClip,
            ClipKind = clipKind,
            ExitRunningHost = exitRunningHost,
            SettingsPath = settings,
            Gpu = gpu,
            PerMonitor = perMonitor,
            Dim = dim,
            Saturation = saturation,
            Motion = motion,
            FlashGuard = flashGuard,
            Rules = rules,
            Errors = errors,
        };
    }

    /// <summary>
    /// Settings with the per-setting command-line overrides applied, plus any
    /// rule tokens that did not parse. Accessibility triggers are left to the
    /// accessibility overload.
    /// </summary>
    public (PowerSettings Settings, IReadOnlyList<string> BadRules) ApplyTo(PowerSettings persisted)
    {
        // The parse errors are copied in first, so the caller gets every complaint from one list.
        // The accessibility overload starts empty, so each error is reported only once.
        var bad = new List<string>(Errors);
        var settings = persisted;
        foreach (var raw in Rules)
        {
            // Only the part before the first '=' is the trigger, trimmed and lower-cased, so
            // "Battery = pause" and "battery=pause" name the same trigger. A token with no '='
            // keeps its whole text as the trigger.
            var trigger = raw.Split('=', 2)[0].Trim().ToLowerInvariant();
            // These three triggers belong to the accessibility overload. Skipping them here keeps
            // them out of the bad-rule list, since the power parser would not know them.
            if (trigger is "reduced-motion" or "screen-share" or "flashing")
                continue;
            // Apply returns a tuple, or null for a token it has nothing to say about. A null
            // settings value with a reason marks a bad token. A token that fails leaves the
            // settings as they were, and later tokens still apply.
            if (PowerRuleParser.Apply(settings, raw) is var (parsed, reason))
            {
                if (parsed is not null)
                    settings = parsed;
                else
                    bad.Add(reason!);
            }
        }

        // The single-value flags are applied after all the rules, so --fps, --fps-battery, --gpu
        // and --per-monitor win over anything the rules set. Sanitised then runs last over the
        // merged result.
        if (FpsCap is { } cap)
            settings = settings with
            {
                FpsCap = cap,
            };
        if (FpsCapOnBattery is { } batteryCap)
            settings = settings with
            {
                FpsCapOnBattery = batteryCap,
            };
        if (Gpu is { } adapter)
            settings = settings with
            {
                Gpu = adapter,
            };
        if (PerMonitor is { } per)
            settings = settings with
            {
                PerMonitor = per,
            };

        return (settings.Sanitised(), bad);
    }

    /// <summary>Accessibility settings with the command-line overrides applied.</summary>
    public (AccessibilitySettings Settings, IReadOnlyList<string> BadRules) ApplyTo(
        AccessibilitySettings persisted
    )
    {
        var bad = new List<string>();
        var settings = persisted;
        foreach (var raw in Rules)
        {
            // With TrimEntries, "flashing = stop" splits into "flashing" and "stop". A token with
            // no '=' is skipped without a report, unlike in the power overload, where the power
            // parser sees it.
            var eq = raw.Split('=', 2, StringSplitOptions.TrimEntries);
            if (eq.Length != 2)
                continue;
            var trigger = eq[0].ToLowerInvariant();
            // Every trigger outside these three belongs to the power overload, which reports it
            // there if it is bad.
            if (trigger is not ("reduced-motion" or "screen-share" or "flashing"))
                continue;
            if (!PowerRuleParser.TryParseAction(eq[1], out var action))
            {
                bad.Add($"unknown action '{eq[1]}' in '{raw}'");
                continue;
            }
            // Any trigger that reaches the discard arm can only be "flashing", because the filter
            // above lets through only these three. Repeated rules for the same trigger leave the
            // last one in force.
            settings = trigger switch
            {
                "reduced-motion" => settings with {
                    OnReducedMotion = action,
                },
                "screen-share" => settings with {
                    OnScreenShare = action,
                },
                _ => settings with {
                    OnFlashing = action,
                },
            };
        }

        // The command-line values are stored as given. Ranges such as 0 to 0.9 for dim are left to
        // Sanitised on return.
        if (Dim is { } dim)
            settings = settings with
            {
                Dim = dim,
            };
        if (Saturation is { } sat)
            settings = settings with
            {
                Saturation = sat,
            };
        if (Motion is { } motion)
            settings = settings with
            {
                MotionScale = motion,
            };
        if (FlashGuard is { } guard)
            settings = settings with
            {
                FlashGuard = guard,
            };
        // bad is built only from this method's own rule tokens.
        return (settings.Sanitised(), bad);
    }

    /// <summary>
    /// This text duplicates the defaults and ranges that Parse and the settings types enforce. Keep
    /// the two in step when either changes.
    /// </summary>
    public static void PrintHelp()
    {
        Console.WriteLine(
            """
            Alvemex host

            Content
              --image <path>        still or animated image (jpg/png/apng/gif/bmp/webp/tif)
              --video <path>        looping video wallpaper (mp4/webm/mkv/mov/avi/wmv)
              --web <url|file.html> sandboxed web wallpaper (network denied unless --allow-network)
              --web-monitors all|primary  one browser per monitor (default) or one on the primary only
              --fit <mode>          Fill | Fit | Stretch | Center        (default Fill)
              --audio               unmute the wallpaper, video or web   (default muted)
              --play <id>           a library item
              --playlist <name>     run a playlist from settings.json (interval/shuffle/schedule)
              (no content given: restores the last wallpaper from settings.json)

            Library (these run and exit; they do not touch the desktop)
              --import <file|folder>   copy into the library (repeatable); web wallpapers are folders with index.html
              --library                list the library, flagging missing files
              --library-root <dir>     library folder (default %LOCALAPPDATA%\Alvemex\Library)

            Power rules (override settings.json for this run)
              --rule <trigger>=<action>   repeatable. Triggers: fullscreen maximized focused
                                          occluded battery battery-saver locked rdp display-off
                                          reduced-motion screen-share flashing
                                          Actions: keep | mute | pause | stop   (stop frees memory)
              --per-monitor on|off  window rules affect only their own monitor (default on)
              --fps <n>             cap presents per second, 1-144       (default 30)
              --fps-battery <n>     cap on battery / battery saver       (default 15)
              --gpu auto|integrated|discrete   which GPU renders + decodes (default integrated)
              --settings <path>     settings file                        (default %LOCALAPPDATA%\Alvemex\settings.json)

            Accessibility (override settings.json for this run)
              --dim <0-0.9>         darken the wallpaper so icon labels stay legible (default 0)
              --saturation <0-1>    1 = unchanged, 0 = greyscale                    (default 1)
              --motion <0.1-1>      playback speed scale for video and GIF          (default 1)
              --flash-guard on|off  WCAG 2.3.1 flash detection on the content       (default on)
              Windows "Animation effects" off is honoured as the reduced-motion trigger.

            Diagnostics
              --meter               print this process's RAM/CPU/GPU/fps every few seconds
              --cycle <n>           stop and restore the wallpaper N times, reporting memory (leak check)
              --anim-bench <n>      with --image <gif>: present N frames and report ms per frame
              --resampler <name>    default | cubic | hqcubic | lanczos  (sharpening and resampling)
              --sharpen <0..1>      how hard to sharpen; 0 is off, and off is the default
              --enhance-bench <n>   time n frames in every enhance mode and compare, exit
              --install-upscaler    download and install the AI upscaler, report, exit
              --cpu-images          rasterise animated frames on the CPU instead of the GPU
              --exit                tell a running host to quit, then quit. Used by the
                                    uninstaller, which must not delete the files a running
                                    host is executing from.
              --make-test-clip <p>  write the 1080p H.264 clip the cost table is measured with,
                                    then exit. Generated from a fixed recipe rather than shipped,
                                    so any machine can produce the identical file and the rows
                                    of two cost tables are comparable.
              --make-flash-clip <p> write a clip that deliberately breaks WCAG 2.3.1, then
                                    exit. The positive control for the flash guard: if the
                                    guard does not fire on this, it is not working.
              --make-counted-clip <p> write the cost clip with each frame's own number painted
                                    across the top, then exit. Lets a check ask which frame is
                                    really on screen; the scrolling bar cannot answer that,
                                    because its position repeats every eighty-three frames.
              --web-switch-test     with --image <gif>: switch to a web wallpaper and report what
                                    the render loop managed while the browser started
              --sync-switch         use the blocking switch (the control case for the above)
              --self-test           render a known colour, verify it on screen, exit
              --update-downloader   check for a newer yt-dlp now, report, exit
              --probe-codecs        report which video codecs Windows can decode, exit
              --probe-decode <file> try to decode one file, report, exit (0 decoded, 1 not)
              --web-test            load a known-colour web page, verify it on screen, exit
              --hold <sec>          run for N seconds then exit          (default: forever)
              --attach-timeout <s>  how long to retry attaching at start (default 30)

            Runs until you pick Exit from the tray icon, or press Ctrl+C.
            """
        );
    }
}
