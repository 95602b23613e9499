using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Alvemex.Core;
using Alvemex.Core.App;
using Alvemex.Core.Diagnostics;
using Alvemex.Core.Desktop;
using Alvemex.Core.Library;
using Alvemex.Core.Playback;
using Alvemex.Core.Rendering;
using Alvemex.Core.Screensaver;

namespace Alvemex.Host;

/// <summary>
/// The screensaver itself. Windows starts /s when the user goes away and ends it when they come
/// back. It is built to the contract in https://learn.microsoft.com/windows/win32/com/how-to-write-a-screen-saver
/// and runs a standalone wallpaper session of its own.
/// </summary>
internal static class ScreensaverRunner
{
    internal const int UOI_NAME = 2;

    [DllImport("user32.dll")]
    private static extern nint GetThreadDesktop(uint threadId);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool GetUserObjectInformationW(nint handle, int index, byte[] buffer, int length, out int needed);

    /// <summary>
    /// Opens Alvemex on the Screensaver tab and ends. The Settings button does this rather than
    /// opening a dialog of its own: everything a user can set is on that tab, and a second
    /// configuration program is two places drifting apart.
    /// </summary>
    public static int Configure()
    {
        DiagnosticLog.Start("screensaver");
        try
        {
            var exe = Path.Combine(AppContext.BaseDirectory, "Alvemex.App.exe");
            Process.Start(new ProcessStartInfo(exe, "--tab screensaver") { UseShellExecute = true, WorkingDirectory = AppContext.BaseDirectory });
            DiagnosticLog.Write("configure: opened Alvemex on the Screensaver tab");
        }
        catch (Exception e)
        {
            DiagnosticLog.Error("configure: could not open Alvemex", e);
        }
        // Returns 0 even when the app could not be launched. The failure is only in the log.
        return 0;
    }

    public static int Run()
    {
        DiagnosticLog.Start("screensaver", "desktop '" + DesktopName() + "', pid " + Environment.ProcessId);
        // Windows will never show this process a crash dialog; without this the only thing left of a
        // crash is "Failed to start", with nothing written down.
        DiagnosticLog.CatchCrashes();

        // With no settings file, defaults are used and nothing is written.
        var settings = File.Exists(Settings.DefaultPath) ? Settings.Load().Settings : new AlvemexSettings();
        var power = settings.Power;
        var accessibility = settings.Accessibility;
        var library = new WallpaperLibrary(WallpaperLibrary.DefaultRoot);
        var test = ScreensaverDiagnostics.Read(Log);
        // Diagnostics only: play a named library item rather than what the playlist had chosen for
        // this moment. The item is still checked to exist like any other choice.
        if (test?.ItemId is { Length: > 0 } forcedItem)
        {
            Log($"diagnostics: playing item {forcedItem} instead of the usual choice");
            // The with expression leaves the loaded settings untouched; only this run's copy names
            // the item.
            settings = settings with { Screensaver = settings.Screensaver with { ItemId = forcedItem } };
        }

        var report = AskDesktop(Log);

        using var session = new WallpaperSession
        {
            Standalone = true,
            GpuPreference = power.Gpu,
            FlashGuardEnabled = accessibility.FlashGuard,
            WebMonitors = settings.Web.Monitors,
        };
        session.SetEnhance(settings.Enhance.ToEnhance());
        var transitions = settings.Transitions.Sanitised();
        // A transition time of zero turns transitions off when they are disabled.
        session.TransitionSeconds = transitions.Enabled ? transitions.Seconds : 0;
        session.TransitionId = transitions.DefaultId;
        session.MaxConcurrentTransitions = transitions.MaxConcurrent;
        session.VideoFailed += msg => Log($"VIDEO ERROR: {msg}");
        session.WebFailed += msg => Log($"WEB ERROR: {msg}");
        session.TransitionNote += Log;
        var start = session.Start(Log);
        if (!start.Success)
        {
            Log("could not open the screensaver windows: " + start.Message);
            // The desktop is told the saver ended even when no window opened, so it does not keep
            // waiting for an end that never comes.
            TellDesktopItEnded(Log);
            return 1;
        }
        Log($"GPU in use: {session.Graphics?.Adapter}");

        // The black the viewer sees the whole time the decision is being made. Do not wait for a decision
        // first: if the library scan or the file check hangs, the screen has to already be black.
        session.ShowSolidColour(0, 0, 0);
        if (accessibility.AltersAppearance)
        {
            session.SetAppearance(accessibility.Dim, accessibility.Saturation);
        }
        var plan = ScreensaverPlanner.Decide(
            settings,
            report,
            session.Monitors,
            library.Find,
            item => LibraryCommands.ContentFor(library, item),
            DateTime.Now,
            Environment.TickCount);
        foreach (var note in plan.Notes)
        {
            Log(note);
        }
        // Diagnostics only: play this page instead of the library.
        if (test?.WebUrl is { Length: > 0 } page)
        {
            Log($"diagnostics: playing the page {page}");
            // PerScreen is emptied as well as Shared replaced, otherwise per-screen items from the
            // plan would still be played over the page on their monitors.
            plan = plan with { Shared = WallpaperContent.Web(page, allowNetwork: false, muted: true), PerScreen = new Dictionary<string, WallpaperContent>() };
        }
        if (plan.Shared is { } shared)
        {
            Log($"playing {shared.Kind.ToString().ToLowerInvariant()}: {Path.GetFileName(shared.Path)}");
            if (!session.SwitchTo(shared, Log))
            {
                Log("could not play it: " + (session.LastRenderError ?? session.WebLastError));
            }
        }
        else
        {
            Log("nothing to play; the screens stay black");
        }
        foreach (var (screen, content) in plan.PerScreen)
        {
            Log($"{screen}: {Path.GetFileName(content.Path)}");
            if (!session.SwitchTo(content, Log, screen))
            {
                Log($"{screen}: could not play it: {session.LastRenderError}");
            }
        }
        // Sound is set only after every switch has been issued, so a switch cannot reset the
        // volume chosen here.
        if (plan.Shared is { } sh)
        {
            session.SetSound(sh.Muted, sh.Volume);
        }
        foreach (var (screen, content) in plan.PerScreen)
        {
            session.SetSound(content.Muted, content.Volume, screen);
        }

        // Watch other apps the same way the desktop wallpaper does.
        var watcher = new SystemWatcher();
        // The session's own surfaces are passed in before any probing, so the probes can take
        // account of the saver's windows.
        watcher.SetOwnWindows(session.Surfaces.Select(s => s.Handle));
        watcher.SetScreenShareApps(accessibility.ScreenShareApps);
        watcher.StartWatchingPowerMode();

        using var control = new ControlWindow("Alvemex screensaver", quitOnClose: false);
        control.DisplayOff += off =>
        {
            watcher.SetDisplayOff(off);
            Log("display " + (off ? "off" : "on"));
        };
        control.Signal += watcher.Apply;

        var playlist = plan.Playlist;
        var playlistState = plan.PlaylistState;
        Task<bool>? switching = null;
        using var pacer = new FramePacer();
        // The playback policy is sampled coarsely rather than on every frame.
        var probeEvery = TimeSpan.FromMilliseconds(400);
        DateTime probedAt = DateTime.MinValue;
        PlaybackDecision? applied = null;
        int fpsCap = power.FpsCap;

        // The reason the loop left, for the log line after it.
        string endReason = "";
        var started = DateTime.UtcNow;
        // Whether the one-off diagnostics report has been written yet.
        bool reported = false;
        // The web capture runs off this thread; only one is ever in flight.
        Task<byte[]?>? webCapture = null;

        while (true)
        {
            // Elapsed times and probing use UTC, while the playlist uses local time.
            var now = DateTime.UtcNow;
            // A message loop that ended reads as if the user had come back, which has to be told
            // apart from a crash.
            if (!ControlWindow.PumpOnce())
            {
                endReason = "WM_QUIT";
                break;
            }
            MainThreadContext.Instance.Drain();
            // A reason posted by a wallpaper window ends the loop with that reason recorded for
            // the final log line.
            if (WallpaperWindow.ScreensaverEndReason is { } posted)
            {
                endReason = posted;
                break;
            }
            // A switch has to be finished before the next one starts.
            if (switching is { IsCompleted: true })
            {
                switching = null;
            }
            // The playlist waits for any switch in flight, so a switch never cuts in over another.
            if (playlist is not null && switching is null && !session.IsSwitching
                && Advance(playlist, ref playlistState, accessibility, library) is (var item, var content))
            {
                Log($"playlist -> {item.Title}");
                switching = session.SwitchToAsync(content, Log);
            }
            // Throttled: probing the other apps every frame would keep the loop from idling.
            if (now >= probedAt)
            {
                // The next probe time is set before evaluating, so a slow probe does not bring the
                // next one forward.
                probedAt = now + probeEvery;
                watcher.ContentFlashes = session.FlashViolated;
                var decision = PlaybackPolicy.Evaluate(power, accessibility, ScreensaverRules.View(watcher.Probe(session.Monitors)));
                // The decision is applied only when it differs from the last one. Applying it
                // again on every probe would reapply playback changes every 400 ms.
                if (!decision.SameAs(applied))
                {
                    Log("playback: " + decision.Describe());
                    session.ApplyPlayback(decision, Log);
                    applied = decision;
                    fpsCap = decision.FpsCap;
                }
            }

            session.RenderFrame();
            // A one-off report of what has been drawn so far.
            if (!reported && DateTime.UtcNow - started >= TimeSpan.FromSeconds(test?.ReportAfterSeconds ?? 4))
            {
                reported = true;
                Log($"after {(DateTime.UtcNow - started).TotalSeconds:F1}s: {session.PresentCount} frames presented, " +
                    $"video frame {(session.VideoHasRenderedAFrame ? "yes" : "no")}, " +
                    $"web {(session.WebIsReady ? "ready" : session.WebNavigationFailed ? "FAILED" : "not ready")}" +
                    (session.LastRenderError is { } renderError ? ", last error: " + renderError : ""));
                // Diagnostics only: the last frame itself, so a run shows what is on screen rather
                // than only that something was drawn.
                if (test?.CaptureDir is { Length: > 0 } dir)
                {
                    Log($"diagnostics: captured {session.CaptureScreens(dir, "screensaver")} screen(s) to {dir}");
                    if (session.WebIsReady)
                    {
                        webCapture = session.CaptureWebPreviewAsync();
                    }
                }
            }
            // The capture is polled each frame instead of awaited, so the render loop never blocks
            // on it. A faulted or empty capture is dropped without a file.
            if (webCapture is { IsCompleted: true } done)
            {
                webCapture = null;
                // CaptureDir is read again here because the capture can only have started when it
                // was set. The null check keeps the compiler satisfied.
                if (done is { Status: TaskStatus.RanToCompletion, Result: { } png } && test?.CaptureDir is { } webDir)
                {
                    File.WriteAllBytes(Path.Combine(webDir, "screensaver-web.png"), png);
                    Log("diagnostics: captured the web wallpaper");
                }
            }
            // The frame is paced from the time taken at the top of the iteration, so the time
            // spent rendering counts against the frame budget.
            pacer.EndFrame(now, fpsCap, session.DecoderMode == PlaybackMode.Running);
        }
        Log($"ending after {(DateTime.UtcNow - started).TotalSeconds:F0}s: {endReason}; {session.PresentCount} frames presented");
        TellDesktopItEnded(Log);
        return 0;
    }

    /// <summary>
    /// Asks the desktop process what it was playing, over IPC rather than reading the settings
    /// file: that file holds what the desktop was configured with, not what its playlist had
    /// decided when this saver started.
    /// </summary>
    private static DesktopReport? AskDesktop(Action<string> log)
    {
        try
        {
            if (!HostIpcClient.IsHostRunning())
            {
                log("no desktop wallpaper is running");
                return null;
            }
            // This gets 1500 ms, against 500 ms for the end notice, because the reply carries
            // state the plan depends on.
            var reply = HostIpcClient.Send(new IpcRequest("screensaver", new Dictionary<string, string> { ["pid"] = Environment.ProcessId.ToString() }), timeoutMs: 1500);
            if (!reply.Ok || reply.Data is not { } data)
            {
                log("the desktop wallpaper did not answer: " + reply.Message);
                return null;
            }
            var report = ReadReport(data);
            log("desktop is showing " + (report.CurrentItemId ?? "no library item") + (report.PlaylistName is null ? "" : $", playlist '{report.PlaylistName}'"));
            return report;
        }
        catch (Exception e)
        {
            log("could not ask the desktop wallpaper: " + e.Message);
            return null;
        }
    }

    /// <summary>The answer's shape in a form the planner can read.</summary>
    internal static DesktopReport ReadReport(System.Text.Json.JsonElement data)
    {
        string? Str(string name) => data.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : null;
        PlaylistState? state = null;
        // A playlist state is built only when the name, the order array, a round-trip timestamp
        // and an integer position are all present. If any one is missing, the state stays null
        // while the current item and playlist name are still returned.
        if (Str("playlist") is not null && data.TryGetProperty("playlistOrder", out var order)
            && order.ValueKind == System.Text.Json.JsonValueKind.Array
            && DateTime.TryParse(Str("playlistChangedAt"), null, System.Globalization.DateTimeStyles.RoundtripKind, out var changed)
            && data.TryGetProperty("playlistPosition", out var pos) && pos.TryGetInt32(out var position))
        {
            // Array entries that are not strings become empty ids rather than nulls, so the order
            // keeps its length and positions stay aligned.
            state = new PlaylistState(Str("playlistCurrent"), changed, position, [.. order.EnumerateArray().Select(e => e.GetString() ?? "")]);
        }
        return new DesktopReport(Str("currentId"), Str("playlist"), state);
    }

    /// <summary>
    /// Tells the desktop the screensaver has ended. Best-effort, quick, and a failure is a
    /// note rather than anything shown to the viewer.
    /// </summary>
    private static void TellDesktopItEnded(Action<string> log)
    {
        try
        {
            if (!HostIpcClient.IsHostRunning())
            {
                return;
            }
            var reply = HostIpcClient.Send(new IpcRequest("screensaver-end", new Dictionary<string, string> { ["pid"] = Environment.ProcessId.ToString() }), timeoutMs: 500);
            if (!reply.Ok)
            {
                log("the desktop did not hear that the screensaver ended (" + reply.Message + "); it will notice on its own");
            }
        }
        catch (Exception e)
        {
            log("could not tell the desktop the screensaver ended (" + e.Message + "); it will notice on its own");
        }
    }

    /// <summary>
    /// Moves the playlist on when it is due: the item now current and its content, or null when
    /// it was not due or the screen keeps what it has.
    /// </summary>
    internal static (LibraryItem Item, WallpaperContent Content)? Advance(Playlist playlist, ref PlaylistState playlistState,
        AccessibilitySettings accessibility, WallpaperLibrary library)
    {
        if (!PlaylistScheduler.IsDue(playlist, playlistState, DateTime.Now)) return null;
        // Flashing items are skipped when the user asked for that.
        if (accessibility.FlashGuard && accessibility.SkipFlashingWallpaper)
        {
            // The set is rebuilt on each due tick, so items marked as flashing since the
            // last change are avoided too.
            var avoid = library.Items.Where(i => i.KnownToFlash).Select(i => i.Id).ToHashSet();
            var (next, moved) = PlaylistScheduler.AdvanceAvoiding(playlist, playlistState, DateTime.Now, avoid);
            // Nowhere better to go still consumes the timer, or the next call asks again a
            // tick later and loops on a list that will not answer.
            playlistState = moved ? next : playlistState with { ChangedAt = DateTime.Now };
        }
        else
        {
            playlistState = PlaylistScheduler.Advance(playlist, playlistState, DateTime.Now);
        }
        // Each lookup can come back empty: no current id, an item gone from the library,
        // or no playable content. In those cases the state still advances, but the screen
        // keeps what it had.
        if (playlistState.CurrentId is { } id && library.Find(id) is { } item && LibraryCommands.ContentFor(library, item) is { } content)
            return (item, content);
        return null;
    }

    private static string DesktopName()
    {
        try
        {
            var buffer = new byte[512];
            var handle = GetThreadDesktop(GetCurrentThreadId());
            // needed counts the terminating null, which is two bytes in UTF-16, so it is dropped
            // from the decoded text. For example, a desktop named "Default" reports 16 bytes and
            // 14 are decoded. Math.Max keeps a zero count from becoming a negative length.
            return GetUserObjectInformationW(handle, UOI_NAME, buffer, buffer.Length, out var needed)
                ? Encoding.Unicode.GetString(buffer, 0, Math.Max(0, needed - 2))
                : "unknown";
        }
        catch
        {
            return "unknown";
        }
    }

    /// <summary>Writes a line to this runner's diagnostics log.</summary>
    internal static void Log(string message) => DiagnosticLog.Write(message);

    /// <summary>
    /// Optional diagnostics for test runs, read from a file beside the local application data.
    /// </summary>
    /// <remarks>
    /// <see cref="ItemId"/> plays a named library item, <see cref="CaptureDir"/> writes the runner's
    /// own rendering there, <see cref="ReportAfterSeconds"/> says when the report is written, and
    /// <see cref="WebUrl"/> plays a data: page instead of the library.
    /// </remarks>
    internal sealed record ScreensaverDiagnostics(string? ItemId, string? CaptureDir, double ReportAfterSeconds = 4d, string? WebUrl = null)
    {
        public static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Alvemex", "screensaver-diagnostics.json");

        public static ScreensaverDiagnostics? Read(Action<string> log)
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return null;
                }
                // Property names match regardless of case, so "itemId" and "ItemId" both fill
                // ItemId.
                var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var test = System.Text.Json.JsonSerializer.Deserialize<ScreensaverDiagnostics>(File.ReadAllText(FilePath), options);
                if (test is null)
                {
                    return null;
                }
                // The data: prefix is compared without regard to case, so "DATA:" passes too.
                if (test is { WebUrl: { Length: > 0 } page } && !page.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    // Only data: pages are accepted, so the file cannot point the saver at any
                    // other page.
                    log("diagnostics: the page is not a data: page, ignored");
                    // Only the offending field is cleared; the rest of the file still applies.
                    test = test with { WebUrl = null };
                }
                if (test is { CaptureDir: { Length: > 0 } capture } && !IsUnderTemp(capture))
                {
                    // Only a folder under the temp folder is accepted, so the capture cannot be
                    // written anywhere else.
                    log("diagnostics: the capture folder is not under the temp folder, ignored");
                    test = test with { CaptureDir = null };
                }
                log("diagnostics file present: item " + (test.ItemId ?? "(usual)") + ", capture to " + (test.CaptureDir ?? "(none)"));
                return test;
            }
            catch (Exception e)
            {
                log("diagnostics file unreadable, ignored: " + e.Message);
                return null;
            }
        }

        private static bool IsUnderTemp(string dir)
        {
            try
            {
                // The separator is appended so the check matches whole folder names. Without it, a
                // temp folder of C:\Temp would also accept C:\Temp2\x, because "C:\Temp2" starts
                // with "C:\Temp".
                var temp = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.GetTempPath())) + Path.DirectorySeparatorChar;
                // A relative path is refused before GetFullPath runs, since GetFullPath would
                // resolve it against the current directory and could place it under temp only by
                // chance.
                return Path.IsPathFullyQualified(dir) && Path.GetFullPath(dir).StartsWith(temp, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // A path that cannot be resolved cannot be in the temp folder either.
                return false;
            }
        }
    }
}
