using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alvemex.Core;
using Alvemex.Core.App;
using Alvemex.Core.Desktop;
using Alvemex.Core.Diagnostics;
using Alvemex.Core.Library;
using Alvemex.Core.Playback;
using Alvemex.Core.Rendering;
using Alvemex.Core.Screensaver;
using Alvemex.Host;

// The host from its command line to its exit code.
static partial class Program
{
    /// <summary>How often the playback rules are weighed against what the machine is doing.</summary>
    static readonly TimeSpan ProbeEvery = TimeSpan.FromMilliseconds(400);

    /// <summary>How often the update checks look at whether a day has passed.</summary>
    static readonly TimeSpan UpdatesEvery = TimeSpan.FromMinutes(1);

    /// <summary>A switch still running after this long is written down once.</summary>
    static readonly TimeSpan SlowSwitch = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Runs the host: the screensaver when Windows starts it as one, the commands that run and
    /// exit, and otherwise the wallpaper, until Exit, Ctrl+C, --hold or the app ends it.
    /// </summary>
    internal static int Run(string[] args)
    {
        // Windows starts a .scr with /s, /c or /p:<hwnd>, which HostOptions would pass over, so
        // they are looked at first.
        bool launchedAsScr = string.Equals(Path.GetExtension(Environment.ProcessPath), ".scr",
            StringComparison.OrdinalIgnoreCase);
        switch (ScreensaverArgs.Parse(args, launchedAsScr))
        {
            case ScreensaverLaunch.Run:
                // Its windows and swap chains need real pixel sizes as much as the wallpaper's do.
                WallpaperSession.ConfigureDpiAwareness();
                return ScreensaverRunner.Run();
            case ScreensaverLaunch.Configure:
                return ScreensaverRunner.Configure();
            case ScreensaverLaunch.Preview:
                // Nothing is drawn into the little monitor of Windows' dialog; what matters is that
                // no second wallpaper host starts in its place.
                return 0;
        }

        HostOptions options = HostOptions.Parse(args);
        if (options.ShowHelp)
        {
            HostOptions.PrintHelp();
            return 0;
        }

        if (options.ExitRunningHost) return ExitRunningHost();
        if (options.IsLibraryCommand) return RunLibraryCommand(options);

        DiagnosticLog.Start("host", string.Join(" ", args));
        DiagnosticLog.CatchCrashes();
        if (RunOneShot(options) is int oneShot) return oneShot;

        string settingsPath = options.SettingsPath ?? Settings.DefaultPath;
        var (settings, problem) = Settings.Load(settingsPath);
        if (problem != null) Log("WARNING: " + problem);
        // The power overload's list starts with the command line's own errors.
        var (power, badRules) = options.ApplyTo(settings.Power);
        var (access, badAccess) = options.ApplyTo(settings.Accessibility);
        foreach (string bad in badRules.Concat(badAccess)) Log("WARNING: " + bad);

        var library = new WallpaperLibrary(options.LibraryRoot ?? WallpaperLibrary.DefaultRoot);
        if (library.LastError is { } libraryProblem) Log("WARNING: library: " + libraryProblem);
        library.Verify();

        var state = new LiveState
        {
            settings = settings,
            settingsPath = settingsPath,
            power = power,
            access = access,
            library = library,
            watcher = new SystemWatcher(),
            stallWatch = new VideoStallWatch(),
            updateFeed = options.UpdateFeed,
            muted = options.Muted,
            volume = options.Volume,
            fit = options.Fit,
            allowNetwork = options.AllowNetwork,
            webSource = options.WebSource,
            videoPath = options.VideoPath,
            imagePath = options.ImagePath,
            playlistState = new PlaylistState(null, DateTime.Now, -1, Array.Empty<string>()),
            running = true,
        };
        if (ChooseStartupContent(options, state) is int refused) return refused;
        return RunWallpaper(options, state);
    }

    /// <summary>
    /// --exit: ask the running host to quit and wait until it has, because the uninstaller that
    /// asks goes on to delete the files that host runs from.
    /// </summary>
    static int ExitRunningHost()
    {
        if (!HostIpcClient.IsHostRunning())
        {
            Console.WriteLine("no Alvemex host is running");
            return 0;
        }
        IpcResponse reply = HostIpcClient.Send(new IpcRequest("exit", null));
        Console.WriteLine(reply.Message);
        if (!reply.Ok) return 1;
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (HostIpcClient.IsHostRunning() && DateTime.UtcNow < deadline) Thread.Sleep(200);
        return 0;
    }

    /// <summary>
    /// --import (each path in turn) and --library: the library's own work, with no desktop
    /// involved. Non-zero when anything was refused.
    /// </summary>
    static int RunLibraryCommand(HostOptions options)
    {
        var library = new WallpaperLibrary(options.LibraryRoot ?? WallpaperLibrary.DefaultRoot);
        if (library.LastError is { } loadProblem) Console.Error.WriteLine("library: " + loadProblem);
        int refused = 0;
        foreach (string path in options.ImportPaths)
        {
            int before = library.Items.Count;
            LibraryItem? item = library.Import(path);
            if (item == null)
            {
                Console.Error.WriteLine($"not imported: {path}: {library.LastError}");
                refused++;
                continue;
            }
            // A duplicate comes back as the entry already held, and the library does not grow.
            bool added = library.Items.Count > before;
            bool thumbnail = File.Exists(library.ThumbnailPathOf(item));
            Console.WriteLine((added ? "imported " : "already in the library: ") + Line(item)
                + (thumbnail ? "  (thumbnail written)" : ""));
        }

        if (options.ListLibrary)
        {
            IReadOnlyList<LibraryItem> missing = library.Verify();
            foreach (LibraryItem item in library.Items)
                Console.WriteLine(Line(item) + (item.Missing ? "  MISSING: " + library.PathOf(item) : ""));
            Console.WriteLine($"{library.Items.Count} item(s) in {library.Root}" +
                (missing.Count > 0 ? $", {missing.Count} with the file missing" : ""));
        }
        return refused == 0 ? 0 : 1;
    }

    /// <summary>One library entry as the library commands print it: id, kind and title.</summary>
    static string Line(LibraryItem item) =>
        $"{item.Id}  {item.Kind.ToString().ToLowerInvariant(),-5}  {item.Title}";

    /// <summary>
    /// What goes up first: the content on the command line, a library item (--play), a
    /// playlist (--playlist, or the one marked active when nothing else was asked for), or the
    /// last wallpaper when the rules allow putting it back. Without any of those the host shows
    /// its own still. Non-null is an exit code: what was asked for cannot be played.
    /// </summary>
    internal static int? ChooseStartupContent(HostOptions options, LiveState state)
    {
        bool contentGiven = options.ImagePath != null || options.VideoPath != null || options.WebSource != null;
        if (contentGiven) return null;

        WallpaperLibrary library = state.library;
        if (options.PlayId is { } playId)
        {
            LibraryItem? item = library.Find(playId);
            if (item == null)
            {
                Console.Error.WriteLine($"no library item '{playId}' (--library lists them)");
                return 1;
            }
            if (LibraryCommands.ContentFor(library, item) is not { } content)
            {
                Console.Error.WriteLine($"'{item.Title}' cannot be played: its file is missing: {library.PathOf(item)}");
                return 1;
            }
            state.startupItem = item;
            UseAtStartup(state, content);
            return null;
        }

        if ((options.PlaylistName ?? state.settings.ActivePlaylist) is { } name)
        {
            state.playlistName = name;
            state.playlist = state.settings.Playlists.FirstOrDefault(state.IsChosenPlaylist);
            if (state.playlist == null)
            {
                if (options.PlaylistName != null)
                {
                    Console.Error.WriteLine($"no playlist '{name}' in {state.settingsPath}");
                    return 1;
                }
                Log($"WARNING: the active playlist '{name}' is not in the settings");
            }
            else if (StartPlaylist(state) is { } first && LibraryCommands.ContentFor(library, first) is { } content)
            {
                Log($"playlist {state.playlist.Name} -> {first.Title}");
                state.startupItem = first;
                UseAtStartup(state, content);
                return null;
            }
        }

        LastWallpaper? last = state.settings.LastWallpaper;
        if (last == null) return null;
        LibraryItem? lastItem = RestoreDecision.ItemFor(last, library.Find, library.FindByPath);
        FlashingPath? remembered = FlashingPath.Find(state.settings.FlashingPaths, last.Path);
        if (!RestoreDecision.ShouldRestore(lastItem, remembered, state.access))
        {
            state.setAsideTitle = lastItem?.Title ?? Path.GetFileName(last.Path);
            Log(RestoreDecision.Explain(state.setAsideTitle,
                lastItem?.FlashPeakPerSecond ?? remembered?.PeakFlashesPerSecond ?? 0, lastItem != null));
            return null;
        }

        // The sound travels with what was last up.
        state.muted = last.Muted;
        state.volume = last.Volume;
        if (lastItem != null && LibraryCommands.ContentFor(library, lastItem) is { } itemContent)
        {
            state.startupItem = lastItem;
            UseAtStartup(state, itemContent);
        }
        else if (last.Kind is WallpaperKind.Image or WallpaperKind.Video && !File.Exists(last.Path))
        {
            Log("the last wallpaper's file is gone: " + last.Path);
        }
        else
        {
            UseAtStartup(state, ScreensaverPlanner.FromBarePath(last));
        }
        return null;
    }

    /// <summary>
    /// Starts the chosen playlist the way the app's "playlist" request does. Returns its first
    /// item, or null (and no playlist) when it has nothing playable.
    /// </summary>
    static LibraryItem? StartPlaylist(LiveState state)
    {
        if (state.StartOf(state.playlist!, state.access) is not { CurrentId: not null } started)
        {
            Log($"WARNING: playlist {state.playlist!.Name} has no playable items");
            state.playlist = null;
            return null;
        }
        state.playlistState = started;
        return state.library.Find(started.CurrentId);
    }

    /// <summary>Hands content to the startup wallpaper through the field its kind is read from.</summary>
    static void UseAtStartup(LiveState state, WallpaperContent content)
    {
        switch (content.Kind)
        {
            case WallpaperKind.Image:
                state.imagePath = content.Path;
                state.fit = content.Fit;
                break;
            case WallpaperKind.Video:
                state.videoPath = content.Path;
                break;
            case WallpaperKind.Web:
                state.webSource = content.Path;
                state.allowNetwork = content.AllowNetwork;
                break;
            default:
                return;
        }
        state.startupContent = content;
    }

    /// <summary>
    /// The wallpaper itself: attach to the desktop, put the startup content up, answer the app
    /// and the tray, and run the loop until something ends it.
    /// </summary>
    static int RunWallpaper(HostOptions options, LiveState state)
    {
        WallpaperSession.ConfigureDpiAwareness();
        using var session = new WallpaperSession
        {
            GpuPreference = state.power!.Gpu,
            FlashGuardEnabled = state.access.FlashGuard,
            WebMonitors = options.WebMonitors ?? state.settings.Web.Monitors,
            GpuImageScaling = !options.CpuImages,
        };
        state.session = session;
        session.VideoFailed += message => Log("VIDEO ERROR: " + message);
        session.WebFailed += message => Log("WEB ERROR: " + message);
        session.TransitionNote += Log;
        session.FlashDetected += state.OnFlashTrip;

        SessionStartResult start = session.StartWithRetry(TimeSpan.FromSeconds(options.AttachTimeoutSeconds), Log);
        if (!start.Success)
        {
            Console.Error.WriteLine("Could not attach to the desktop: " + start.Message);
            return 2;
        }
        state.gfx = session.Graphics;
        Log($"GPU in use: {state.gfx?.Adapter}; {session.Monitors.Count} monitor(s)");
        using var meter = new CostMeter(state.PresentCount);
        state.meter = meter;

        session.SetAppearance(state.access.Dim, state.access.Saturation);
        // --resampler and --sharpen set the enhance for this run only; the settings keep theirs.
        Enhance enhance = options.Resampler == null && options.Sharpen <= 0
            ? state.settings.Enhance.ToEnhance()
            : new Enhance(Enhance.ParseResampler(options.Resampler ?? state.settings.Enhance.Resampler),
                options.Sharpen, state.settings.Enhance.Threshold).Sanitised();
        if (!session.SetEnhance(enhance)) Log("WARNING: enhance: " + session.LastRenderError);
        state.ApplyTransitions();

        // The self-tests draw their own picture; the benches put the startup wallpaper up
        // themselves when it is not up yet.
        if (RunSessionTest(options, state) is int tested) return tested;
        // Only what the command line asked for ends the host when it cannot be shown.
        if (!state.ApplyStartupWallpaper(options.ImagePath != null || options.VideoPath != null
                || options.WebSource != null || options.PlayId != null || options.PlaylistName != null)) return 1;
        state.currentItem = state.startupItem;
        state.ScheduleThumbnailFor(state.startupItem);
        // A screen the app gave its own wallpaper keeps it across a restart of the host.
        foreach (MonitorInfo monitor in session.Monitors)
        {
            if (MonitorAssignments.EffectiveFor(state.settings.MonitorWallpapers, session.Monitors, monitor)?.ItemId is { } id
                && state.library.Find(id) is { } item && LibraryCommands.ContentFor(state.library, item) is { } content)
                session.SwitchTo(content, Log, monitor.StableId);
        }

        SystemWatcher watcher = state.watcher!;
        watcher.SetOwnWindows(session.Surfaces.Select(s => s.Handle));
        watcher.SetScreenShareApps(state.access.ScreenShareApps);
        watcher.StartWatchingPowerMode();

        using var control = new ControlWindow("Alvemex", quitOnClose: true);
        control.Signal += state.HandleSignal;
        control.DisplayOff += state.SetDisplayOff;
        Console.CancelKeyPress += state.OnCancelKeyPress;
        using var ipc = new HostIpcServer(state.HandleIpc);
        state.ipc = ipc;
        ipc.Start();
        Log($"running (pid {Environment.ProcessId})");
        try
        {
            Loop(options, state, control);
        }
        finally
        {
            Console.CancelKeyPress -= state.OnCancelKeyPress;
        }
        Log("exiting");
        return 0;
    }

    /// <summary>One turn per frame, paced to the frame rate cap the rules allow.</summary>
    static void Loop(HostOptions options, LiveState state, ControlWindow control)
    {
        WallpaperSession session = state.session;
        using var pacer = new FramePacer();
        DateTime started = DateTime.UtcNow, probeAt = DateTime.MinValue, updatesAt = started;
        int fpsCap = state.power!.FpsCap;
        CostSample? metered = null;
        Guid? desktop = VirtualDesktops.Current();
        Task<ToolUpdateResult>? toolUpdate = null;
        DateTime? toolTried = null, appTried = null;

        while (state.running)
        {
            DateTime now = DateTime.UtcNow;
            if (!ControlWindow.PumpOnce())
            {
                Log("the message loop was ended");
                break;
            }
            MainThreadContext.Instance.Drain();
            state.PumpIpc();

            FinishSwitch(state, now);
            AdvancePlaylist(state);
            if (state.thumbItem is { } thumbFor && now >= state.thumbDue && !state.SwitchInFlight())
                TakeThumbnail(state, thumbFor, now);
            if (state.reattachRequested && !state.SwitchInFlight()) Reattach(state);

            if (now >= probeAt)
            {
                // The next probe is set first, so a slow probe does not bring the next one forward.
                probeAt = now + ProbeEvery;
                NoticeScreensaverGone(state);
                state.watcher!.ContentFlashes = session.FlashViolated;
                PlaybackDecision decision = PlaybackPolicy.Evaluate(state.power!, state.access,
                    state.watcher.Probe(session.Monitors));
                if (!decision.SameAs(state.applied))
                {
                    Log("playback: " + decision.Describe());
                    session.ApplyPlayback(decision, Log);
                    state.applied = decision;
                    fpsCap = decision.FpsCap;
                }
                control.SetTray(state.TrayTitle(), state.IsPaused(), state.HasPlaylist(), state.IsScreenShareSafe());
                desktop = FollowVirtualDesktop(state, desktop);
            }

            session.RenderFrame();

            // Only the video on the primary screen is watched, and only while it may move.
            WallpaperContent shown = session.CurrentContent;
            bool video = shown.Kind == WallpaperKind.Video;
            bool shouldMove = video && !session.IsSwitching
                && session.Surfaces.FirstOrDefault(s => s.Monitor.IsPrimary) is { IsRunning: true };
            if (state.stallWatch!.Observe(video ? shown.SourceKey : null, session.VideoPosition, shouldMove, now))
                Log("STALL: " + VideoStallWatch.Problem);

            if (options.Meter && state.meter!.Latest is { } sample && !ReferenceEquals(sample, metered))
            {
                metered = sample;
                Log("cost: " + sample.Describe(state.gfx is { } device ? new Func<long, string>(device.AdapterName) : null));
            }

            // A finished app check is done with; its result is in the log and the staged update.
            if (state.appUpdate is { IsCompleted: true }) state.appUpdate = null;
            if (toolUpdate is { IsCompleted: true }) toolUpdate = null;
            if (now >= updatesAt)
            {
                updatesAt = now + UpdatesEvery;
                // The attempt's own time stands in for a stamp a failed check did not write, so a
                // check that fails is tried again the next day, not the next minute.
                if (toolUpdate == null && ToolUpdate.ShouldCheck(state.settings.Tools.AutoUpdateDownloader,
                        Later(ToolUpdater.LastCheck(ToolBinary.UpdateDirectory), toolTried), now, started))
                {
                    toolTried = now;
                    toolUpdate = Task.Run(() => ToolUpdater.RunAsync());
                }
                // The app's own switch; "never set" is not yes.
                if (state.appUpdate == null && state.settings.Tools.AutoUpdateApp == true
                    && ToolUpdate.ShouldCheck(true, Later(AppUpdater.LastCheck(AppUpdater.Directory), appTried), now, started))
                {
                    appTried = now;
                    state.appUpdate = state.CheckForAppUpdateAsync();
                }
            }

            if (options.HoldSeconds > 0 && now - started >= TimeSpan.FromSeconds(options.HoldSeconds))
            {
                Log($"held for {options.HoldSeconds}s");
                state.running = false;
            }
            pacer.EndFrame(now, fpsCap, session.DecoderMode == PlaybackMode.Running);
        }
    }

    static DateTime? Later(DateTime? a, DateTime? b) => a is { } x && b is { } y ? (x > y ? x : y) : a ?? b;

    /// <summary>
    /// A switch that has finished: its completion runs here, on the loop's thread, after the
    /// pending fields are cleared so the completion may start another.
    /// </summary>
    static void FinishSwitch(LiveState state, DateTime now)
    {
        if (state.pendingSwitch is not { } pending) return;
        if (!pending.IsCompleted)
        {
            if (!state.pendingSlowLogged && now - state.pendingSince > SlowSwitch)
            {
                state.pendingSlowLogged = true;
                Log($"still switching after {(now - state.pendingSince).TotalSeconds:0}s: {state.pendingWhat}");
            }
            return;
        }
        bool ok = pending.Status == TaskStatus.RanToCompletion && pending.Result;
        Action<bool>? done = state.pendingDone;
        Log(ok
            ? $"{state.pendingWhat}: done in {(now - state.pendingSince).TotalSeconds:0.0}s"
            : $"{state.pendingWhat}: failed: {pending.Exception?.GetBaseException().Message ?? state.session.LastRenderError ?? "no reason given"}");
        state.pendingSwitch = null;
        state.pendingWhat = null;
        state.pendingDone = null;
        done?.Invoke(ok);
    }

    /// <summary>
    /// Moves the playlist on as the screensaver does, unless a switch is running or a virtual
    /// desktop's own wallpaper is up.
    /// </summary>
    static void AdvancePlaylist(LiveState state)
    {
        if (state.playlist is not { } playlist || state.SwitchInFlight() || state.vdOverride) return;
        if (ScreensaverRunner.Advance(playlist, ref state.playlistState, state.access, state.library) is (var item, var content))
        {
            state.StartSwitch(content, "playlist -> " + item.Title, ok =>
            {
                if (!ok) return;
                state.currentItem = item;
                state.ScheduleThumbnailFor(item);
            });
        }
    }

    /// <summary>
    /// Saves a still of the video or web wallpaper now on screen as its library thumbnail; tries
    /// again each second until it has one or the deadline passes.
    /// </summary>
    static void TakeThumbnail(LiveState state, LibraryItem item, DateTime now)
    {
        WallpaperSession session = state.session;
        if (now > state.thumbDeadline)
        {
            Log($"no thumbnail for '{item.Title}': nothing could be captured in time");
            state.ScheduleThumbnailFor(null);
            return;
        }
        string path = state.library.ThumbnailPathOf(item);
        bool saved;
        if (item.Kind == WallpaperKind.Video)
        {
            // A frame taken before the first one arrived would be black.
            saved = session.VideoHasRenderedAFrame
                && session.CapturePrimaryFrame(out int width, out int height, out int stride) is { } frame
                && ThumbnailWriter.SaveBgra(frame, width, height, stride, path);
        }
        else if (state.webThumbCapture == null)
        {
            // The page is asked once it has loaded; the answer is picked up on a later turn.
            if (session.WebIsReady) state.webThumbCapture = session.CaptureWebPreviewAsync();
            return;
        }
        else if (state.webThumbCapture.IsCompleted)
        {
            Task<byte[]?> capture = state.webThumbCapture;
            state.webThumbCapture = null;
            saved = capture.Status == TaskStatus.RanToCompletion && capture.Result is { } image
                && ThumbnailWriter.SaveEncoded(image, path);
        }
        else return;

        if (saved)
        {
            Log($"thumbnail saved for '{item.Title}'");
            state.ScheduleThumbnailFor(null);
        }
        else
        {
            state.thumbDue = now.AddSeconds(1);
        }
    }

    /// <summary>
    /// After a signal that can move or drop the desktop windows: hang the wallpaper again when
    /// the layout changed or it came loose, otherwise only put it back behind the icons.
    /// </summary>
    static void Reattach(LiveState state)
    {
        WallpaperSession session = state.session;
        state.reattachRequested = false;
        if (session.DisplayLayoutChanged() || !session.IsStillAttached())
        {
            Log(session.Reattach(Log) ? "reattached" : "reattach failed: " + session.LastRenderError);
            state.gfx = session.Graphics;
            state.watcher!.SetOwnWindows(session.Surfaces.Select(s => s.Handle));
            // The new surfaces start from scratch; the rules are applied to them afresh.
            state.applied = null;
        }
        else
        {
            session.RepairDesktopZOrder(Log);
        }
    }

    /// <summary>
    /// A screensaver that ended without sending its end notice (killed, crashed) would keep the
    /// desktop paused for good; its process is looked for instead.
    /// </summary>
    static void NoticeScreensaverGone(LiveState state)
    {
        if (state.watcher!.ScreensaverPid is not int pid) return;
        try
        {
            using var saver = Process.GetProcessById(pid);
            if (!saver.HasExited) return;
        }
        catch (ArgumentException)
        {
            // No such process any more.
        }
        Log($"the screensaver (pid {pid}) has gone without saying so; resuming");
        state.watcher.ScreensaverPid = null;
        state.applied = null;
    }

    /// <summary>
    /// Follows the virtual desktop in front: a desktop with its own wallpaper puts it up, and
    /// leaving for one without brings back what was up before. Returns the desktop now seen; a
    /// change met while a switch runs is picked up after it.
    /// </summary>
    static Guid? FollowVirtualDesktop(LiveState state, Guid? seen)
    {
        if (state.SwitchInFlight()) return seen;
        Guid? now = VirtualDesktops.Current();
        if (now is not { } current || now == seen) return seen;
        if (state.ResolveVirtualDesktopAssignment(current) is { } id && state.library.Find(id) is { } item
            && LibraryCommands.ContentFor(state.library, item) is { } content)
        {
            // What was up before the first desktop of a run of them, to come back to.
            state.vdDefault ??= state.session.CurrentContent;
            Log("virtual desktop changed; it has its own wallpaper: " + item.Title);
            state.StartSwitch(content, "desktop -> " + item.Title, ok =>
            {
                if (!ok) return;
                state.vdOverride = true;
                state.currentItem = item;
            });
        }
        else if (state.vdOverride)
        {
            Log("virtual desktop changed; back to the usual wallpaper");
            state.HandleVirtualDesktopChange();
        }
        return now;
    }
}
