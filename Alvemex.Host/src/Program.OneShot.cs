using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Alvemex.Core;
using Alvemex.Core.App;
using Alvemex.Core.Diagnostics;
using Alvemex.Core.Library;
using Alvemex.Core.Playback;
using Alvemex.Core.Rendering;
using Alvemex.Host;

// The host's one-shot commands: each runs, reports and hands back the exit code.
static partial class Program
{
    /// <summary>The colour --self-test presents and then looks for on screen.</summary>
    static readonly Rgb SelfTestColour = new(255, 0, 255);

    /// <summary>The colour of the page --web-test and --web-switch-test load.</summary>
    static readonly Rgb WebTestColour = new(30, 144, 255);

    /// <summary>
    /// The commands that need no desktop. Returns their exit code, or null when none was asked
    /// and the host should go on to start its session.
    /// </summary>
    static int? RunOneShot(HostOptions options)
    {
        if (options.MakeTestClip is string clip)
        {
            try
            {
                long bytes = TestClip.Write(clip, options.ClipKind, Log);
                Log($"wrote the {options.ClipKind} clip to {Path.GetFullPath(clip)} ({bytes:N0} bytes)");
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Could not write the {options.ClipKind} clip: {e.Message}");
                return 1;
            }
        }

        if (options.UpdateDownloader)
        {
            // Run off the main thread: nothing pumps the main-thread context while this waits.
            // RunAsync writes the result to the log itself, so it is only printed here.
            ToolUpdateResult result = Task.Run(() => ToolUpdater.RunAsync()).GetAwaiter().GetResult();
            if (result.Failed) Console.Error.WriteLine(result.ToString());
            else Console.WriteLine(result.ToString());
            return result.Failed ? 1 : 0;
        }

        if (options.InstallUpscaler)
        {
            UpscalerInstallResult result = Task.Run(() => UpscalerInstaller.RunAsync()).GetAwaiter().GetResult();
            if (result.Installed) Console.WriteLine(result.ToString());
            else Console.Error.WriteLine(result.ToString());
            return result.Installed ? 0 : 1;
        }

        if (options.ProbeCodecs)
        {
            CodecSupport codecs = DecoderProbe.Detect();
            Log($"H.264 yes, VP9 {(codecs.Vp9 ? "yes" : "no")}, AV1 {(codecs.Av1 ? "yes" : "no")}" +
                (codecs.Trustworthy ? "" : " (the probe could not be trusted; assuming H.264 only)"));
            foreach (VideoCodecFamily family in new[] { VideoCodecFamily.Vp9, VideoCodecFamily.Av1 })
                if (codecs.WhyNot(family) is string why) Log(family + ": " + why);
            return 0;
        }

        if (options.ProbeDecode is string file)
            return ProbeDecode(file, options);

        return null;
    }

    /// <summary>
    /// Decode one file the way the wallpaper would, on the GPU the settings choose: 0 once a
    /// frame has come out, 1 when none does.
    /// </summary>
    static int ProbeDecode(string file, HostOptions options)
    {
        if (!File.Exists(file))
        {
            Console.Error.WriteLine("not decoded: file not found: " + file);
            return 1;
        }
        var (settings, _) = Settings.Load(options.SettingsPath ?? Settings.DefaultPath);
        GpuPreference gpu = options.ApplyTo(settings.Power).Settings.Gpu;

        using var graphics = new GraphicsDevice();
        if (!graphics.Initialize(gpu))
        {
            Console.Error.WriteLine("not decoded: no graphics device: " + graphics.LastError);
            return 1;
        }
        using var video = new VideoWallpaper();
        using var frame = new VideoFrameSurface(graphics);
        if (!video.Initialize(graphics.Device, Path.GetFullPath(file), loop: false, muted: true))
        {
            Console.Error.WriteLine("not decoded: " + video.LastError);
            return 1;
        }

        // The engine loads on its own threads; a frame is asked for until one arrives, the engine
        // reports an error, or ten seconds pass.
        var clock = Stopwatch.StartNew();
        bool decoded = false;
        while (!decoded && video.LastError == null && clock.Elapsed < TimeSpan.FromSeconds(10))
        {
            WallpaperSession.Pump(TimeSpan.FromMilliseconds(50));
            var (width, height) = video.NativeSize;
            decoded = video.IsReady && video.IsFrameDue() && frame.Receive(video, width, height);
        }

        var (w, h) = video.NativeSize;
        if (decoded)
        {
            Log($"decoded: {Path.GetFileName(file)} {w}x{h}, {video.Duration:0.##}s, first frame after {clock.ElapsedMilliseconds} ms");
            return 0;
        }
        Console.Error.WriteLine("not decoded: " + (video.LastError ?? frame.LastError ??
            $"no frame within {clock.Elapsed.TotalSeconds:0} s (engine events: {string.Join(", ", video.EventLog)})"));
        return 1;
    }

    /// <summary>
    /// The tests and measurements that need the running session. Called once the session has
    /// started and its appearance, enhance and transitions are set, before or after the startup
    /// wallpaper is applied: the measurements apply it themselves when nothing is on screen yet.
    /// Returns their exit code, or null when none was asked.
    /// </summary>
    static int? RunSessionTest(HostOptions options, LiveState state)
    {
        WallpaperSession session = state.session;

        if (options.SelfTest)
        {
            if (!session.ShowSolidColour((byte)SelfTestColour.R, (byte)SelfTestColour.G, (byte)SelfTestColour.B))
            {
                Console.Error.WriteLine("self-test: present failed: " + session.LastRenderError);
                return 1;
            }
            state.RenderFor(TimeSpan.FromSeconds(1));
            return Verified("self-test", SelfTestColour, session);
        }

        if (options.WebTest)
        {
            string page = WriteTestPage();
            Task<bool> started = session.StartWebAsync(new Uri(page).AbsoluteUri, false, Log);
            if (!WallpaperSession.RunUntilComplete(started, TimeSpan.FromSeconds(20)) || !started.Result)
            {
                Console.Error.WriteLine("web-test: the page did not start: " + (session.WebLastError ?? "timed out"));
                return 1;
            }
            Log("web-test: WebView2 " + session.WebBrowserVersion);
            state.RenderFor(TimeSpan.FromSeconds(1));
            return Verified("web-test", WebTestColour, session);
        }

        if (options.AnimBench == 0 && options.EnhanceBench == 0 && !options.WebSwitchTest && options.Cycle == 0)
            return null;

        // The measurements run on the startup wallpaper; it is applied here when the host has not
        // applied it yet.
        if (session.CurrentContent.Kind == WallpaperKind.None && !state.ApplyStartupWallpaper()) return 1;
        state.RenderFor(TimeSpan.FromMilliseconds(500));

        if (options.AnimBench > 0) return AnimBench(options.AnimBench, session);
        if (options.EnhanceBench > 0) return EnhanceBench(options.EnhanceBench, options, session);
        if (options.WebSwitchTest) return WebSwitchTest(options.SyncSwitch, state);
        return Cycle(options.Cycle, state);
    }

    /// <summary>Look at the desktop for the expected colour: 0 when it is there, 1 when not.</summary>
    static int Verified(string what, Rgb expected, WallpaperSession session)
    {
        bool ok = session.VerifyOnScreen(expected, out IReadOnlyList<Rgb> samples);
        string seen = string.Join(" ", samples);
        if (ok)
        {
            Log($"{what}: PASS, {expected} is on screen ({samples.Count} samples)");
            return 0;
        }
        Console.Error.WriteLine($"{what}: FAIL, expected {expected}, saw {(seen.Length == 0 ? "nothing (no desktop to sample)" : seen)}");
        return 1;
    }

    /// <summary>A page that is one known colour edge to edge, written to the temp folder.</summary>
    static string WriteTestPage()
    {
        string path = Path.Combine(Path.GetTempPath(), "alvemex-web-test.html");
        File.WriteAllText(path,
            $"<!doctype html><html><head><meta charset=\"utf-8\"><title>Alvemex web test</title></head>" +
            $"<body style=\"margin:0;height:100vh;background:rgb({WebTestColour.R},{WebTestColour.G},{WebTestColour.B})\"></body></html>");
        return path;
    }

    /// <summary>Present n animated frames and report what one costs.</summary>
    static int AnimBench(int frames, WallpaperSession session)
    {
        if (!session.ImageIsAnimated)
        {
            Console.Error.WriteLine("anim-bench: needs an animated image (--image <gif>)");
            return 1;
        }
        var ms = new List<double>(frames);
        for (int i = 0; i < frames; i++)
        {
            var clock = Stopwatch.StartNew();
            if (!session.BenchAnimatedFrame())
            {
                Console.Error.WriteLine("anim-bench: frame " + i + " failed: " + session.LastRenderError);
                return 1;
            }
            ms.Add(clock.Elapsed.TotalMilliseconds);
            WallpaperSession.Pump(TimeSpan.FromMilliseconds(1));
        }
        Log($"anim-bench: {frames} frames of {session.AnimatedFrameCount}, on {(session.AnimatedOnGpu ? "the GPU" : "the CPU")}: " +
            $"median {Med(ms):0.00} ms, max {ms.Max():0.00} ms per frame");
        return 0;
    }

    /// <summary>Time n frames in every enhance mode and compare each with enhance off.</summary>
    static int EnhanceBench(int frames, HostOptions options, WallpaperSession session)
    {
        Enhance kept = session.Enhance;
        // Sharpening is timed at the --sharpen amount when one was given, otherwise at half.
        double sharpness = options.Sharpen > 0 ? options.Sharpen : 0.5;
        var modes = Enhance.SettingsOrder
            .SelectMany(r => new[] { new Enhance(r), new Enhance(r, sharpness) })
            .ToList();
        double? off = null;
        try
        {
            foreach (Enhance mode in modes)
            {
                session.SetEnhance(mode);
                var ms = new List<double>(frames);
                for (int i = 0; i < frames; i++)
                {
                    var clock = Stopwatch.StartNew();
                    if (!session.BenchFrame())
                    {
                        Console.Error.WriteLine($"enhance-bench: nothing to draw ({mode.Describe()}): {session.LastRenderError}");
                        return 1;
                    }
                    ms.Add(clock.Elapsed.TotalMilliseconds);
                    WallpaperSession.Pump(TimeSpan.FromMilliseconds(1));
                }
                double median = Med(ms);
                off ??= median;
                Log($"enhance-bench: {mode.Describe(),-24} median {median:0.00} ms {session.BenchUnit}" +
                    (mode.IsIdentity ? "" : $" ({median - off.Value:+0.00;-0.00} ms against off)"));
            }
            return 0;
        }
        finally
        {
            session.SetEnhance(kept);
        }
    }

    /// <summary>
    /// Switch from the running wallpaper to the test page, and report what the render loop managed
    /// while the browser started: with --sync-switch through the blocking switch, during which it
    /// manages nothing, otherwise through the asynchronous one with the loop running.
    /// </summary>
    static int WebSwitchTest(bool sync, LiveState state)
    {
        WallpaperSession session = state.session;
        var content = WallpaperContent.Web(new Uri(WriteTestPage()).AbsoluteUri, false);
        long presentsBefore = session.PresentCount;
        var clock = Stopwatch.StartNew();
        bool ok;
        var gaps = new List<double>();
        if (sync)
        {
            ok = session.SwitchTo(content, Log);
        }
        else
        {
            Task<bool> switching = session.SwitchToAsync(content, Log);
            double last = 0;
            while (!switching.IsCompleted && clock.Elapsed < TimeSpan.FromSeconds(45))
            {
                WallpaperSession.Pump(TimeSpan.FromMilliseconds(5));
                MainThreadContext.Instance.Drain();
                session.RenderFrame();
                double now = clock.Elapsed.TotalMilliseconds;
                gaps.Add(now - last);
                last = now;
            }
            ok = switching.IsCompleted && switching.Status == TaskStatus.RanToCompletion && switching.Result;
        }
        long presents = session.PresentCount - presentsBefore;
        double took = clock.Elapsed.TotalMilliseconds;
        Log($"web-switch-test ({(sync ? "blocking" : "asynchronous")} switch): {(ok ? "switched" : "did not switch")} " +
            $"in {took:0} ms; {presents} presents meanwhile" +
            (gaps.Count == 0
                ? $"; the render loop was held for all {took:0} ms"
                : $"; {gaps.Count} loop turns, median {Med(gaps):0.0} ms apart, longest {gaps.Max():0} ms"));
        if (!ok) Console.Error.WriteLine("web-switch-test: " + (session.WebLastError ?? session.LastRenderError ?? "the switch failed"));
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Stop and re-apply the wallpaper n times, reporting the managed heap after each, so a leak
    /// shows as growth that does not level off.
    /// </summary>
    static int Cycle(int cycles, LiveState state)
    {
        WallpaperSession session = state.session;
        long start = GC.GetTotalMemory(forceFullCollection: true);
        Log($"cycle: managed heap {start / 1024.0 / 1024.0:0.0} MB before");
        var growth = new List<double>(cycles);
        long previous = start;
        for (int i = 1; i <= cycles; i++)
        {
            // Solid black releases every decoder and image, which is what stopping means here.
            session.ShowSolidColour(0, 0, 0);
            state.RenderFor(TimeSpan.FromMilliseconds(200));
            if (!state.ApplyStartupWallpaper()) return 1;
            state.RenderFor(TimeSpan.FromMilliseconds(500));
            long now = GC.GetTotalMemory(forceFullCollection: true);
            growth.Add((now - previous) / 1024.0);
            previous = now;
            Log($"cycle {i}/{cycles}: managed heap {now / 1024.0 / 1024.0:0.0} MB, " +
                $"working set {Environment.WorkingSet / 1024.0 / 1024.0:0} MB");
        }
        Log($"cycle: {cycles} cycles, heap {(previous - start) / 1024.0:+0;-0} KB overall, median {Med(growth):+0;-0} KB per cycle");
        return 0;
    }
}
