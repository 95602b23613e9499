/*
 * LiveState holds the wallpaper host's mutable state and acts on it: it starts the wallpaper at
 * launch, switches content through the WallpaperSession, answers requests from the app, reacts to
 * system signals, flash trips and virtual desktop changes, and persists what it must. Every switch
 * goes through StartSwitch, which records the in-flight task and its completion callback in the
 * pending fields and refuses a second switch while one is in flight. Playlist changes are
 * requested by moving playlistState.ChangedAt back to DateTime.MinValue rather than by switching
 * directly. The settings field is the in-memory copy: RememberLast writes one field onto the copy
 * on disk, while the flash and enhance paths save the whole in-memory settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Alvemex.Core;
using Alvemex.Core.App;
using Alvemex.Core.Desktop;
using Alvemex.Core.Diagnostics;
using Alvemex.Core.Library;
using Alvemex.Core.Playback;
using Alvemex.Core.Rendering;
using Alvemex.Host;

partial class Program {
    internal sealed class LiveState
    {
        /// <summary>
        /// Graphics device whose adapter LUID IsOtherHardwareAdapter compares against; it is
        /// dereferenced with the null-forgiving operator, so it must be set before that call.
        /// </summary>
        public GraphicsDevice? gfx;
        /// <summary>
        /// Name that IsChosenPlaylist matches case-insensitively; when it is null, no playlist
        /// matches.
        /// </summary>
        public string? playlistName;
        /// <summary>
        /// Task from session.SwitchToAsync for the switch StartSwitch last began; while it is
        /// non-null, SwitchInFlight reports busy.
        /// </summary>
        public Task<bool>? pendingSwitch;
        public WallpaperSession session;
        /// <summary>
        /// pendingWhat, pendingSince, pendingSlowLogged and pendingDone are all reset together by
        /// StartSwitch, so they always describe the same switch as pendingSwitch.
        /// </summary>
        public string? pendingWhat;
        /// <summary>
        /// UTC time at which the pending switch was started.
        /// </summary>
        public DateTime pendingSince;
        public bool pendingSlowLogged;
        /// <summary>
        /// Callback that receives the switch's success flag; commands use it to update currentItem
        /// and the virtual desktop state only after the new content really shows.
        /// </summary>
        public Action<bool>? pendingDone;

        public LibraryItem? thumbItem;            // what just became the wallpaper, awaiting a still
        public Task<byte[]?>? webThumbCapture;    // an in-flight send to a WebView2 wallpaper
        /// <summary>
        /// Earliest UTC time to take the still: 1.5 s after scheduling. DateTime.MaxValue while
        /// nothing is scheduled.
        /// </summary>
        public DateTime thumbDue;
        /// <summary>
        /// Latest UTC time to keep trying for the still: 20 s after scheduling, or
        /// DateTime.MaxValue while nothing is scheduled.
        /// </summary>
        public DateTime thumbDeadline;
        /// <summary>
        /// Startup sources, with webSource, videoPath and imagePath checked in that order by
        /// ApplyStartupWallpaper. Its fallback path sets all three to null.
        /// </summary>
        public string? webSource;
        public bool allowNetwork;
        public bool muted;
        public double volume;
        public FitMode fit;
        public WallpaperLibrary library;
        /// <summary>
        /// Library item behind the startup content. Its fit, crop, trim, mirror and transition are
        /// used when startupContent does not supply them, and its id is stored with the remembered
        /// wallpaper.
        /// </summary>
        public LibraryItem? startupItem;
        public string? videoPath;
        /// <summary>
        /// Explicit startup content. For video it takes precedence over both startupItem and the
        /// remembered wallpaper.
        /// </summary>
        public WallpaperContent? startupContent;
        public string? imagePath;
        /// <summary>
        /// Title of a wallpaper that was set aside; it picks the message and hint of the built-in
        /// still, and null selects the "no wallpaper set" wording.
        /// </summary>
        public string? setAsideTitle;
        /// <summary>
        /// In-memory settings. The reload and playlist commands replace them with what is on disk;
        /// RememberLast, OnFlashTrip and the enhance command change them here.
        /// </summary>
        public AlvemexSettings settings;
        public string settingsPath;
        public LibraryItem? currentItem;        // the library item on screen; kept unless the reason changes

        /// <summary>
        /// Accessibility settings as of the last reload command. The playlist command instead
        /// passes the freshly loaded ones to StartOf.
        /// </summary>
        public AccessibilitySettings access;
        /// <summary>
        /// System watcher that holds the manual pause, screen-share safe and screensaver state. It
        /// is dereferenced without null checks by the commands and signal handling below.
        /// </summary>
        public SystemWatcher? watcher;
        /// <summary>
        /// Running playlist. It is set to null whenever a whole-desktop wallpaper is chosen by
        /// hand.
        /// </summary>
        public Playlist? playlist;
        /// <summary>
        /// Position in the running playlist. The screensaver reply reports it only while playlist
        /// is non-null.
        /// </summary>
        public PlaylistState playlistState;
        public PlaybackDecision? applied;     // what is currently applied; null until the first decision

        /// <summary>
        /// Cleared by the exit signal, the exit and update-install commands, and Ctrl+C.
        /// </summary>
        public bool running;

        /// <summary>
        /// Set by display, Explorer, DPI, resume and unlock signals to ask for the surfaces to be
        /// reattached.
        /// </summary>
        public bool reattachRequested;

        // The virtual desktop override state. vdOverride is true while the current
        // desktop's assigned wallpaper is on screen (persistent, not a preview) and
        // the host must not advance the playlist or restore on switch-away.
        // vdDefault is what the host set before the first override on a given
        // switch-away streak, so returning to a desktop without an assignment can
        // restore it.
        public bool vdOverride;
        public WallpaperContent? vdDefault;

        /// <summary>
        /// Read by the status command without a null check.
        /// </summary>
        public VideoStallWatch? stallWatch;
        public CostMeter? meter;

        /// <summary>
        /// Update check started by the update-check command. A non-null, unfinished task means a
        /// check is already running.
        /// </summary>
        public Task<string?>? appUpdate;

        /// <summary>
        /// Power settings, replaced by the reload command.
        /// </summary>
        public PowerSettings? power;

        /// <summary>
        /// updateFeed and updatePrefix are passed unchanged to AppUpdater.RunAsync by both
        /// update-check paths.
        /// </summary>
        public string? updateFeed;
        public string? updatePrefix;

        public HostIpcServer ipc;

        /// <summary>
        /// True for a hardware adapter other than the one gfx renders on. The LUID comparison
        /// excludes the current adapter, and IsSoftware excludes software rasterizers.
        /// </summary>
        public bool IsOtherHardwareAdapter(AdapterInfo adapter) =>
            adapter.Luid != gfx!.Adapter.Luid && !adapter.IsSoftware;

        /// <summary>
        /// String.Equals with a null argument returns false, so a null playlistName matches no
        /// playlist.
        /// </summary>
        public bool IsChosenPlaylist(Playlist p) =>
            p.Name.Equals(playlistName, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Playable test for the playlist scheduler: the id must exist in the library and its file
        /// must not be marked missing.
        /// </summary>
        public bool CanSwitchTo(string id)
        {
            LibraryItem? item = library.Find(id);
            return item != null && !item.Missing;
        }

        /// <summary>
        /// Same as CanSwitchTo, but also rejects items already flagged as known to flash.
        /// </summary>
        public bool CanSafelySwitchTo(string id)
        {
            LibraryItem? item = library.Find(id);
            return item != null && !item.Missing && !item.KnownToFlash;
        }

        /// <summary>
        /// Where <paramref name="chosen"/> starts, skipping items known to flash when
        /// <paramref name="access"/> asks for that; null when it has no playable item.
        /// </summary>
        public PlaylistState? StartOf(Playlist chosen, AccessibilitySettings access)
        {
            // Flashing items are skipped only when both the flash guard and the skip option are
            // on; with either off, every existing item counts as playable.
            bool skipFlashing = access.FlashGuard && access.SkipFlashingWallpaper;
            // The scheduler gets the current local time, the tick count and a predicate it uses to
            // decide which ids may become current.
            PlaylistState state = PlaylistScheduler.Start(chosen, DateTime.Now, Environment.TickCount,
                skipFlashing ? new Func<string, bool>(CanSafelySwitchTo) : CanSwitchTo);
            // When the flash filter left nothing, for example in a playlist whose three items are
            // all flagged, the start is retried without the filter so that the playlist still
            // plays.
            if (state.CurrentId == null && skipFlashing)
            {
                Log("every wallpaper in this playlist is known to flash; starting anyway");
                state = PlaylistScheduler.Start(chosen, DateTime.Now, Environment.TickCount, CanSwitchTo);
            }
            // A null result means that not even the unfiltered start found an existing item. The
            // playlist command turns that into "no playable items".
            return state.CurrentId == null ? null : state;
        }

        /// <summary>
        /// A switch counts as in flight when this class has started one that has not yet been
        /// cleared, or when the session is switching on its own.
        /// </summary>
        public bool SwitchInFlight() => pendingSwitch != null || session.IsSwitching;

        public bool StartSwitch(WallpaperContent content, string what, Action<bool>? done = null,
            string? screen = null)
        {
            // A second switch is refused rather than queued; callers turn the false result into a
            // "busy" reply.
            if (SwitchInFlight()) return false;
            pendingWhat = what;
            pendingSince = DateTime.UtcNow;
            pendingSlowLogged = false;
            pendingDone = done;
            // The task is stored, not awaited, so this returns at once. The success flag later
            // reaches the callback kept in pendingDone.
            pendingSwitch = session.SwitchToAsync(content, Log, screen);
            return true;
        }

        /// <summary>
        /// Work out which monitor a command means, or say why it cannot be worked out.
        ///
        /// Null means "none given", which every command already treats as the
        /// primary monitor. Naming a screen that is not connected is an error
        /// rather than a silent fallback, because a wallpaper appearing on the
        /// WRONG screen reads as the feature being broken.
        /// </summary>
        public (string? screen, string? error) ResolveMonitor(string? asked)
        {
            // Null, empty or whitespace input yields no screen and no error, which callers treat
            // as the whole desktop or primary monitor.
            if (string.IsNullOrWhiteSpace(asked)) return (null, null);

            var known = session.Monitors;

            // A screen is accepted by its StableId, by its operating-system name, or by
            // the monitor number that the error message below offers.
            var byId = known.FirstOrDefault(m => m.StableId == asked);
            // The monitor entries are values, so a failed FirstOrDefault returns a default entry
            // with a null DeviceName; that null is the "not found" test for each lookup here.
            // StableId is compared exactly, including case.
            if (byId.DeviceName != null) return (byId.StableId, null);

            // Device names compare ignoring case, so upper- and lower-case spellings of the same
            // name both match.
            var byName = known.FirstOrDefault(m => string.Equals(m.DeviceName, asked,
                StringComparison.OrdinalIgnoreCase));
            if (byName.DeviceName != null) return (byName.StableId, null);

            // The number is tried last. For "2", with no StableId or device name equal to "2", the
            // monitor whose Number is 2 is found and its StableId returned.
            if (int.TryParse(asked, out int number))
            {
                var byNumber = known.FirstOrDefault(m => m.Number == number);
                if (byNumber.DeviceName != null) return (byNumber.StableId, null);
            }

            // The error lists each monitor as number=device name, joined by ", ", which is the
            // form the number lookup above accepts.
            return (null,
                "no screen '" + asked + "'. Known: "
                + string.Join(", ", known.Select(m => $"{m.Number}={m.DeviceName}")));
        }

        /// <summary>
        /// Arrange for a still of a video or web wallpaper that has none yet, once it
        /// has had a moment to show something.
        /// </summary>
        public void ScheduleThumbnailFor(LibraryItem? forItem)
        {
            // The previous schedule and any in-flight web capture are dropped first, so even a
            // call that schedules nothing cancels an older still request.
            thumbItem = null;
            webThumbCapture = null;
            thumbDue = thumbDeadline = DateTime.MaxValue;
            // Images get no scheduled still; only video and web items are captured.
            if (forItem == null || forItem.Kind is not (WallpaperKind.Video or WallpaperKind.Web)) return;
            // An existing thumbnail file ends the call with nothing scheduled.
            if (File.Exists(library.ThumbnailPathOf(forItem))) return;
            thumbItem = forItem;
            // Scheduling at time t gives a due time of t + 1.5 s and a deadline of t + 20 s, so
            // the capture has an 18.5 s window.
            thumbDue = DateTime.UtcNow.AddMilliseconds(1500);
            thumbDeadline = DateTime.UtcNow.AddSeconds(20);
        }

        /// <summary>
        /// Show the wallpaper this process was started with, or the built-in still. Only content
        /// that was asked for fails the start; a remembered one that no longer plays gives way to
        /// the still, so the host stays up for the app to choose another.
        /// </summary>
        public bool ApplyStartupWallpaper(bool asked = true)
        {
            // When the content was asked for, the reason goes to standard error and the start
            // fails. Otherwise every startup source is cleared and the method calls itself with
            // asked = true. All three paths are then null, so that call takes the built-in still
            // branch, and the recursion stops after one level.
            bool Failed(string why)
            {
                if (asked)
                {
                    Console.Error.WriteLine(why);
                    return false;
                }
                Log("WARNING: " + why + "; showing the Alvemex still instead");
                webSource = videoPath = imagePath = null;
                startupItem = null;
                return ApplyStartupWallpaper();
            }

            try
            {
                // Precedence is web, then video, then image, then the built-in still.
                if (webSource != null)
                {
                    // A local file becomes an absolute file URI; any other string is passed on as
                    // given.
                    string url = File.Exists(webSource) ? new Uri(Path.GetFullPath(webSource)).AbsoluteUri : webSource;
                    Log($"web: {url} (network {(allowNetwork ? "ALLOWED" : "denied")})");
                    Task<bool> started = session.StartWebAsync(url, allowNetwork, Log, false, muted, volume);
                    // The 20 s wait is bounded. Because of short-circuiting, Result is read only
                    // after the task has completed, so the read does not block. A timeout and a
                    // false result both fail, and the error text falls back to "timed out".
                    if (!WallpaperSession.RunUntilComplete(started, TimeSpan.FromSeconds(20)) || !started.Result)
                    {
                        return Failed("Could not start web wallpaper: " + (session.WebLastError ?? "timed out"));
                    }
                    Log("WebView2 " + session.WebBrowserVersion + "; " + (session.WebMonitors == WebMonitors.Primary
                        ? "one browser on the primary monitor only"
                        : $"one browser per monitor ({session.Monitors.Count})"));
                    // The URL is remembered, not the original path. Mirroring is stored as off and
                    // the transition as none.
                    RememberLast(new LastWallpaper(WallpaperKind.Web, url, fit, muted, false, false, null, volume, startupItem?.Id));
                }
                else if (videoPath != null)
                {
                    Log($"video: {Path.GetFileName(videoPath)} (muted {muted})");
                    // Each video setting takes the first non-null of startupContent, startupItem,
                    // then a host default: the host fit, the remembered wallpaper for mirrors and
                    // transition, or an untrimmed 0 to +infinity range.
                    WallpaperContent? saved = startupContent;
                    FitMode videoFit = saved?.Fit ?? startupItem?.Fit ?? fit;
                    CropRect? crop = saved?.Crop ?? startupItem?.Crop;
                    IReadOnlyDictionary<string, CropRect>? cropByMonitor = saved?.CropByMonitor ?? startupItem?.CropByMonitor;
                    double trimStart = saved?.TrimStart ?? startupItem?.TrimStart ?? 0;
                    double trimEnd = saved?.TrimEnd ?? startupItem?.TrimEnd ?? double.PositiveInfinity;
                    bool mirrorH = saved?.MirrorHorizontal ?? startupItem?.MirrorHorizontal
                        ?? settings.LastWallpaper?.MirrorHorizontal ?? false;
                    bool mirrorV = saved?.MirrorVertical ?? startupItem?.MirrorVertical
                        ?? settings.LastWallpaper?.MirrorVertical ?? false;
                    string? transition = saved?.TransitionId ?? startupItem?.TransitionId
                        ?? settings.LastWallpaper?.TransitionId;
                    // The video is started directly rather than through StartSwitch, so no pending
                    // switch is recorded at startup.
                    if (!session.StartVideo(videoPath, true, muted, videoFit, crop, cropByMonitor, trimStart, trimEnd,
                            null, mirrorH, mirrorV, transition, volume, saved?.EnhanceOverride))
                    {
                        return Failed("Could not start video: " + session.LastRenderError);
                    }
                    // Pumping for 1.2 s gives the engine time to open the video before its
                    // readiness and native size are logged.
                    WallpaperSession.Pump(TimeSpan.FromMilliseconds(1200));
                    Log($"engine ready={session.VideoReadyState} " +
                        $"native={session.VideoNativeSize.W}x{session.VideoNativeSize.H}");
                    // The resolution is assessed before ResolutionWarnings is read, so the
                    // warnings describe this video.
                    session.AssessVideoResolution();
                    foreach (string warning in session.ResolutionWarnings) Log("QUALITY: " + warning);
                    // Mirrors, transition and volume are remembered from what the session reports
                    // as shown, while the fit remembered is the one computed above.
                    WallpaperContent shown = session.CurrentContent;
                    RememberLast(new LastWallpaper(WallpaperKind.Video, videoPath, videoFit, muted, shown.MirrorHorizontal,
                        shown.MirrorVertical, shown.TransitionId, shown.Volume, startupItem?.Id));
                }
                else if (imagePath != null)
                {
                    Log($"image: {Path.GetFileName(imagePath)} (fit {fit})");
                    // Images take mirrors from the startup item, then from the remembered
                    // wallpaper, then default to off; no crop is passed.
                    bool mirrorH = startupItem?.MirrorHorizontal ?? settings.LastWallpaper?.MirrorHorizontal ?? false;
                    bool mirrorV = startupItem?.MirrorVertical ?? settings.LastWallpaper?.MirrorVertical ?? false;
                    if (!session.ShowImage(imagePath, startupItem?.Fit ?? fit, null, mirrorH, mirrorV, startupContent?.EnhanceOverride))
                    {
                        return Failed("Present failed: " + session.LastRenderError);
                    }
                    Log(session.ImageIsAnimated
                        ? $"animated: {session.AnimatedFrameCount} frames, loop {session.AnimatedLoopDuration.TotalSeconds:F1}s, " +
                          $"scaling on {(session.AnimatedOnGpu ? "the GPU" : "the CPU")}"
                        : "still image");
                    // The note is logged only when the session has one.
                    if (session.ContentNote is string note) Log("NOTE: " + note);
                    foreach (string warning in session.ResolutionWarnings) Log("QUALITY: " + warning);
                    RememberLast(new LastWallpaper(WallpaperKind.Image, imagePath, startupItem?.Fit ?? fit, muted, mirrorH, mirrorV, null, volume, startupItem?.Id));
                }
                else
                {
                    // The built-in still is shown when no startup source is set, which also covers
                    // the retry made by Failed.
                    Log("nothing to play; showing the Alvemex still (" +
                        (setAsideTitle == null ? "no wallpaper set" : "a wallpaper was set aside") + ")");
                    session.ShowFallback(FallbackWallpaper.MessageFor(setAsideTitle),
                        FallbackWallpaper.HintFor(setAsideTitle), null);
                }
                // Reached by all four branches, including the built-in still.
                return true;
            }
            catch (Exception e)
            {
                return Failed("Could not apply wallpaper: " + e.Message);
            }
        }

        /// <summary>
        /// Remember what is now on screen, so the next start can show the same
        /// wallpaper behind its own spinner rather than falling back.
        ///
        /// Called only after a wallpaper was really presented; a failed set is not
        /// recorded, otherwise one bad image would become the thing that refuses to
        /// load next time too.
        /// </summary>
        public void RememberLast(LastWallpaper wallpaper)
        {
            // Equality here is value equality, so remembering the same wallpaper twice skips the
            // disk read and write.
            if (settings.LastWallpaper == wallpaper) return;
            // The in-memory copy is updated before the disk write, so it holds the new value even
            // if the save fails.
            settings = settings with { LastWallpaper = wallpaper };
            // Only this field is written, onto the settings as they are on disk: what the app saved
            // since the host loaded them stays.
            AlvemexSettings current = Settings.Load(settingsPath).Settings;
            string? error = Settings.TrySave(current with { LastWallpaper = wallpaper }, settingsPath);
            // A failed save is only logged; the wallpaper that is showing is not affected.
            if (error != null) Log("WARNING: " + error);
        }

        public void ApplyTransitions()
        {
            // Values are sanitised before use. When transitions are disabled, the duration is set
            // to 0, while the id and the concurrency limit are still passed on.
            TransitionSettings t = settings.Transitions.Sanitised();
            session.TransitionSeconds = t.Enabled ? t.Seconds : 0;
            session.TransitionId = t.DefaultId;
            session.MaxConcurrentTransitions = t.MaxConcurrent;
            // The "0.##" format drops trailing zeros, so 2.0 s logs as "2s" and 1.25 s as "1.25s".
            Log(t.Enabled
                ? $"transitions: {t.DefaultId} over {t.Seconds:0.##}s, up to {t.MaxConcurrent} screen(s) at once"
                : "transitions: off");
        }

        public void RenderFor(TimeSpan t)
        {
            // Each pass pumps messages for up to 30 ms and then renders one frame until the
            // deadline. A zero or negative span renders nothing, and the last pass can run past
            // the deadline.
            DateTime until = DateTime.UtcNow + t;
            while (DateTime.UtcNow < until)
            {
                WallpaperSession.Pump(TimeSpan.FromMilliseconds(30));
                session.RenderFrame();
            }
        }

        /// <summary>Which library item shows this content, if any.</summary>
        public LibraryItem? FindItemFor(WallpaperContent content)
        {
            // Paths are compared in absolute form. Full returns null for a null path, which ends
            // the search, and keeps the raw path if it cannot be made absolute.
            string? wanted = Full(content.Path);
            if (wanted == null) return null;

            // An item matches when the content built from it has a path equal to the wanted one,
            // ignoring case.
            bool Shows(LibraryItem item) =>
                LibraryCommands.ContentFor(library, item) is { Path: string path } &&
                string.Equals(Full(path), wanted, StringComparison.OrdinalIgnoreCase);

            // The item on screen is tried first, so when two library items share a path, the
            // current one wins; otherwise the first match in library order is returned.
            if (currentItem != null && Shows(currentItem)) return currentItem;
            return library.Items.FirstOrDefault(Shows);
        }

        /// <summary>A wallpaper was caught flashing: warn, remember it, and apply the rule.</summary>
        public void OnFlashTrip(FlashTrip trip)
        {
            // The warning is logged in every case, and it says whether the flashing rule will be
            // applied.
            Log($"FLASH WARNING: '{Path.GetFileName(trip.Content.Path)}' on {trip.DeviceName} exceeds 3 flashes/s " +
                $"(peak {trip.PeakFlashesPerSecond}/s) - WCAG 2.3.1 seizure risk. " +
                (access.FlashGuard && access.OnFlashing != PauseAction.KeepRunning
                    ? "Applying the 'flashing' rule. Set accessibility.onFlashing to keepRunning to override."
                    : "Rule is keep: continuing."));
            // With the guard off or the rule set to keep running, nothing is recorded and nothing
            // changes.
            if (!access.FlashGuard || access.OnFlashing == PauseAction.KeepRunning) return;

            LibraryItem? item = FindItemFor(trip.Content);
            // A library item not yet flagged gets the time and peak stamped on it. currentItem is
            // replaced only when the library accepts the update, so the cached copy stays in step
            // with the library.
            if (item != null && !item.KnownToFlash)
            {
                LibraryItem flagged = item with { FlashedAt = DateTime.Now, FlashPeakPerSecond = trip.PeakFlashesPerSecond };
                if (library.Update(flagged))
                {
                    if (currentItem?.Id == flagged.Id) currentItem = flagged;
                    Log("remembered that '" + flagged.Title + "' flashes");
                }
            }
            else if (item == null)
            {
                string? path = trip.Content.Path;
                if (path != null && FlashingPath.Find(settings.FlashingPaths, path) == null)
                {
                    settings = settings with
                    {
                        FlashingPaths = FlashingPath.Remember(settings.FlashingPaths, path, DateTime.Now,
                            trip.PeakFlashesPerSecond, 50)
                    };
                    // The whole in-memory settings are saved here, unlike RememberLast, which
                    // writes only its own field.
                    string? error = Settings.TrySave(settings, settingsPath);
                    Log(error == null
                        ? "remembered that '" + Path.GetFileName(path) + "' flashes"
                        : "WARNING: could not remember that '" + Path.GetFileName(path) + "' flashes: " + error);
                }
            }

            // The plan depends only on the skip option and on whether a playlist runs. Every
            // outcome other than SkipToNext just logs the plan's message.
            var (outcome, message) = FlashResponsePlan.Decide(access.SkipFlashingWallpaper, playlist != null);
            Log(message);
            if (outcome != FlashOutcome.SkipToNext) return;

            // Moving the change time to the earliest value is the same request for an advance that
            // the next command and the ChangeWallpaper signal make.
            playlistState = playlistState with { ChangedAt = DateTime.MinValue };
        }

        public bool IsPaused() => watcher.ManuallyPaused;

        public bool HasPlaylist() => playlist != null;

        public bool IsScreenShareSafe() => watcher.ScreenShareSafe;

        /// <summary>
        /// Shows only the bare title until a playback decision has been applied.
        /// </summary>
        public string TrayTitle() => applied == null ? "Alvemex" : "Alvemex - " + applied.Describe();

        public void SetDisplayOff(bool off)
        {
            watcher.SetDisplayOff(off);
            Log("display " + (off ? "off" : "on"));
        }

        /// <summary>Act on one signal that did arrive.</summary>
        public void HandleSignal(SystemSignal signal)
        {
            // The watcher sees every signal before the host acts on it, so the toggles below read
            // and flip its state after Apply.
            watcher.Apply(signal);
            switch (signal)
            {
                // Exit also asks the running interface to exit through the single-instance
                // channel, then clears running.
                case SystemSignal.Exit:
                    Log("exit requested");
                    if (SingleInstance.Signal(new[] { "--exit" })) Log("asked the interface to exit");
                    running = false;
                    break;

                // These four signals share one response: log and request a reattach.
                case SystemSignal.ExplorerRestarted:
                case SystemSignal.DisplayChanged:
                case SystemSignal.DpiChanged:
                case SystemSignal.ResumedFromSleep:
                    Log($"{signal} - scheduling reattach");
                    reattachRequested = true;
                    break;

                // Unlocking also requests a reattach; it differs from the four above only in its
                // log text.
                case SystemSignal.SessionUnlocked:
                    Log("session unlocked");
                    reattachRequested = true;
                    break;

                case SystemSignal.PauseToggled:
                    watcher.ManuallyPaused = !watcher.ManuallyPaused;
                    Log(watcher.ManuallyPaused ? "paused from tray" : "resumed from tray");
                    break;

                case SystemSignal.OpenInterface:
                    ShowInterface();
                    break;

                case SystemSignal.ScreenShareSafeToggled:
                    watcher.ScreenShareSafe = !watcher.ScreenShareSafe;
                    Log(watcher.ScreenShareSafe ? "screen-share safe mode ON (wallpaper paused)" : "screen-share safe mode off");
                    break;

                // Without a running playlist the signal is ignored, with no log.
                case SystemSignal.ChangeWallpaper:
                    if (playlist != null) { playlistState = playlistState with { ChangedAt = DateTime.MinValue }; }
                    break;

                case SystemSignal.OpenSettings:
                    try
                    {
                        // The settings file is opened through the shell, so whatever program the
                        // system associates with its type opens it; a failure is logged instead of
                        // thrown.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(settingsPath) { UseShellExecute = true });
                    }
                    catch (Exception e) { Log("could not open settings: " + e.Message); }
                    break;

                // Signals with no action here are only logged by name.
                default:
                    Log($"{signal}");
                    break;
            }
        }

        public long PresentCount() => session.PresentCount;

        public bool StartSwitch(LibraryItem item, string? screen = null)
        {
            // An item whose content cannot be built is refused before any state changes.
            WallpaperContent? built = LibraryCommands.ContentFor(library, item);
            if (built is not { } content) return false;
            // Explicitly choosing one wallpaper takes a screen out of its playlist: the
            // chosen wallpaper stays on that screen instead of being replaced by the next
            // playlist item when the playlist advances. Scoped (one screen) leaves every
            // other screen's playlist running.
            if (SwitchInFlight()) return false;
            // The busy check runs before the playlist is cleared, so a refused switch leaves the
            // playlist running. Only a whole-desktop choice stops it.
            if (screen == null) playlist = null;
            Log($"app -> play {item.Id}{(screen == null ? "" : " on " + screen)}: {item.Title}");
            // QUALITY warnings are logged whether or not the switch worked. On success, only a
            // whole-desktop play updates currentItem, the remembered wallpaper and the thumbnail
            // schedule, while the virtual desktop fields are cleared for either scope.
            return StartSwitch(content, $"play {item.Title}", ok =>
            {
                foreach (string warning in session.ResolutionWarnings) Log("QUALITY: " + warning);
                if (!ok) return;
                if (screen == null)
                {
                    currentItem = item;
                    RememberLast(new LastWallpaper(content.Kind, content.Path, content.Fit,
                        content.Muted, content.MirrorHorizontal, content.MirrorVertical, content.TransitionId,
                        content.Volume, item.Id));
                    ScheduleThumbnailFor(item);
                }
                // The wallpaper the person chose is now a deliberate override of this
                // desktop, so the virtual desktop monitor must not treat it as a
                // temporary change and advance the playlist or restore on switch-away.
                vdOverride = false;
                vdDefault = null;
            }, screen);
        }

        /// <summary>
        /// Returns null when the request has no arguments or lacks the key, unlike request.Arg(key,
        /// ""), so callers can tell "not given" apart from a given value.
        /// </summary>
        static string? OptionalArg(IpcRequest request, string key) => request.Args?.GetValueOrDefault(key);

        /// <summary>Answer one request from the app.</summary>
        public IpcResponse HandleIpc(IpcRequest request)
        {
            // Commands are matched exactly, including case; anything unknown gets a failure naming
            // it.
            switch (request.Command)
            {
                case "status":
                {
                    WallpaperContent content = session.CurrentContent;
                    var native = session.VideoNativeSize;
                    PendingUpdate? pending = AppUpdater.Pending(AppUpdater.Directory, AppUpdater.RunningVersion);
                    // The status reply is one snapshot. Crop is printed with up to three decimals,
                    // trim only when usable, native size only when its width is positive, and
                    // position and duration rounded to two places or null when negative. When no
                    // decision has been applied yet, true is passed as the rule's mute for
                    // audible.
                    return IpcResponse.Success("running", new
                    {
                        kind = content.Kind.ToString().ToLowerInvariant(),
                        note = session.ContentNote,
                        path = content.Path,
                        fit = content.Fit.ToString(),
                        crop = content.Crop is { } c ? $"{c.X:0.###},{c.Y:0.###},{c.Width:0.###},{c.Height:0.###}" : null,
                        trim = content.Trim.IsUsable ? $"{content.TrimStart:0.##}-{content.TrimEnd:0.##}" : null,
                        mirrorH = content.MirrorHorizontal,
                        mirrorV = content.MirrorVertical,
                        nativeSize = native.W > 0 ? $"{native.W}x{native.H}" : null,
                        position = session.VideoPosition >= 0 ? Math.Round(session.VideoPosition, 2) : (double?)null,
                        duration = session.VideoDuration >= 0 ? Math.Round(session.VideoDuration, 2) : (double?)null,
                        currentId = currentItem?.Id,
                        itemTitle = currentItem?.Title,
                        enhance = session.Enhance.Describe(),
                        enhanceNote = session.EnhanceNote,
                        enhanced = !session.Enhance.IsIdentity,
                        decision = applied?.Describe() ?? "starting",
                        stoppedBecause = applied?.StoppedBecause,
                        stall = stallWatch.Current,
                        decoder = session.DecoderMode.ToString().ToLowerInvariant(),
                        paused = watcher.ManuallyPaused,
                        muted = content.Muted,
                        volume = Sound.ToPercent(content.Volume),
                        audible = !Sound.IsSilent(content.Muted, applied?.Muted ?? true, content.Volume),
                        screenShareSafe = watcher.ScreenShareSafe,
                        playlist = playlist?.Name,
                        switching = session.IsSwitching,
                        switchingTo = session.SwitchingTo is { } to
                            ? (to.Kind.ToString().ToLowerInvariant() + " " + (to.Path == null ? "" : Path.GetFileName(to.Path))).Trim()
                            : null,
                        monitors = session.Monitors.Select(m => m.ToString()).ToList(),
                        adapter = session.Graphics?.Adapter.ToString(),
                        cost = meter.Latest is { } sample
                            ? sample.Describe(session.Graphics is { } device ? new Func<long, string>(device.AdapterName) : null)
                            : null,
                        webBlocked = session.WebBlockedRequests,
                        webCsp = session.WebCspDocuments,
                        webMapped = session.WebMappedRequestsSeen,
                        flashViolated = session.FlashViolated,
                        version = AppUpdater.RunningVersion,
                        update = pending != null ? new { version = pending.Version, notes = pending.Notes } : null,
                        updateChecking = appUpdate != null && !appUpdate.IsCompleted,
                        pid = Environment.ProcessId
                    });
                }

                case "edit":
                {
                    // Adjusting the picture the person is already looking at.
                    CropRect? crop = null;
                    // A crop is built only when all four values parse with the invariant culture;
                    // "0.5" parses and "0,5" does not. If any value is missing or malformed, no
                    // crop is passed.
                    if (double.TryParse(request.Arg("cropX", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double cx) &&
                        double.TryParse(request.Arg("cropY", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double cy) &&
                        double.TryParse(request.Arg("cropW", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double cw) &&
                        double.TryParse(request.Arg("cropH", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double ch))
                        crop = new CropRect((float)cx, (float)cy, (float)cw, (float)ch).Sanitised();

                    // Missing or malformed trim values become 0 and +infinity, the same untrimmed
                    // range the startup path uses.
                    double start = double.TryParse(request.Arg("trimStart", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double ts) ? ts : 0;
                    double end = double.TryParse(request.Arg("trimEnd", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double te)
                        ? te : double.PositiveInfinity;

                    // The mirror arguments are three-way: absent passes null, "true" passes true,
                    // and anything else passes false. Because the comparison is case-sensitive,
                    // "True" turns mirroring off.
                    string? h = OptionalArg(request, "mirrorH");
                    string? v = OptionalArg(request, "mirrorV");
                    session.ApplyEdit(crop, null, start, end,
                        h == null ? null : h == "true",
                        v == null ? null : v == "true");
                    return IpcResponse.Success("edit applied", null);
                }

                case "play":
                {
                    // The busy check comes first, before the library is reloaded or the arguments
                    // are read.
                    if (SwitchInFlight()) return IpcResponse.Failure("busy switching wallpaper; try again in a moment");
                    // The library is reloaded before the lookup so that items the app added since
                    // the last load can be found.
                    library.Reload();
                    LibraryItem? item = library.Find(request.Arg("id", ""));
                    if (item == null) return IpcResponse.Failure("no library item '" + request.Arg("id", "") + "'");
                    // An unknown screen is reported as an error and nothing is switched.
                    var (screen, error) = ResolveMonitor(OptionalArg(request, "screen"));
                    if (error != null) return IpcResponse.Failure(error);
                    if (!StartSwitch(item, screen)) return IpcResponse.Failure(session.LastRenderError ?? "could not start");
                    return IpcResponse.Success("setting " + item.Title + (screen == null ? "" : " on that screen"), null);
                }

                case "play-path":
                {
                    if (SwitchInFlight()) return IpcResponse.Failure("busy switching wallpaper; try again in a moment");
                    string path = request.Arg("path", "");
                    // The kind is decided from the path alone. Video starts untrimmed with default
                    // fit; a local web file becomes a file URI, and network access is granted only
                    // when allowNetwork is exactly "true".
                    WallpaperContent? content = WallpaperLibrary.KindOf(path) switch
                    {
                        WallpaperKind.Video => WallpaperContent.Video(path, true, true, default(FitMode), null, null,
                            0, double.PositiveInfinity),
                        WallpaperKind.Image => WallpaperContent.Image(path, default(FitMode)),
                        WallpaperKind.Web => WallpaperContent.Web(
                            File.Exists(path) ? new Uri(Path.GetFullPath(path)).AbsoluteUri : path,
                            request.Arg("allowNetwork", "") == "true", true),
                        _ => null
                    };
                    if (content == null) return IpcResponse.Failure("not a supported wallpaper");
                    if (SwitchInFlight()) return IpcResponse.Failure("busy switching wallpaper; try again in a moment");
                    var (onScreen, error) = ResolveMonitor(OptionalArg(request, "screen"));
                    if (error != null) return IpcResponse.Failure(error);
                    // As with play, only a whole-desktop choice stops the playlist.
                    if (onScreen == null) playlist = null;
                    // Any pending still is cancelled, since no library item stands behind a bare
                    // path.
                    ScheduleThumbnailFor(null);
                    if (!StartSwitch(content.Value, "play " + Path.GetFileName(path), ok =>
                        {
                            if (!ok) return;
                            // A bare path has no library item, so a successful whole-desktop
                            // switch leaves currentItem null.
                            if (onScreen == null) currentItem = null;
                            vdOverride = false;
                            vdDefault = null;
                        }, onScreen))
                        return IpcResponse.Failure(session.LastRenderError ?? "could not start");
                    return IpcResponse.Success("setting wallpaper", null);
                }

                case "resume":
                case "pause":
                {
                    // One case serves both commands; the command name sets the direction.
                    bool pause = request.Command == "pause";
                    var (screen, error) = ResolveMonitor(OptionalArg(request, "screen"));
                    if (error != null) return IpcResponse.Failure(error);
                    // Without a screen, the watcher's global manual pause is set. With one, the
                    // pause applies to that surface through the session, and the command fails if
                    // the screen has no surface.
                    if (screen == null)
                    {
                        watcher.ManuallyPaused = pause;
                        return IpcResponse.Success(pause ? "paused" : "resumed", null);
                    }
                    if (!session.SetUserPaused(screen, pause)) return IpcResponse.Failure("that screen has no surface");
                    return IpcResponse.Success(pause ? "paused that screen" : "resumed that screen", null);
                }

                case "screen-share-safe":
                    // Any value other than "true", including a missing one, turns safe mode off.
                    watcher.ScreenShareSafe = request.Arg("on", "") == "true";
                    return IpcResponse.Success(watcher.ScreenShareSafe ? "on" : "off", null);

                case "enhance":
                {
                    Enhance was = session.Enhance;
                    string? resampler = OptionalArg(request, "resampler");
                    string? sharpness = OptionalArg(request, "sharpness");
                    string? threshold = OptionalArg(request, "threshold");
                    // Each part keeps its current value when it is not given, and sharpness and
                    // threshold also keep theirs when they do not parse. A request with only
                    // sharpness=0.4 changes sharpness alone.
                    var wanted = new Enhance(
                        resampler != null ? Enhance.ParseResampler(resampler) : was.Resampler,
                        sharpness != null && double.TryParse(sharpness, NumberStyles.Float, CultureInfo.InvariantCulture,
                            out double sharp) ? sharp : was.Sharpness,
                        threshold != null && double.TryParse(threshold, NumberStyles.Float, CultureInfo.InvariantCulture,
                            out double limit) ? limit : was.Threshold);
                    if (!session.SetEnhance(wanted)) return IpcResponse.Failure(session.LastRenderError ?? "could not apply");
                    // The resampler name is saved as sent, while sharpness and threshold are saved
                    // from what the session ended up using after SetEnhance.
                    settings = settings with
                    {
                        Enhance = new EnhanceSettings
                        {
                            Resampler = OptionalArg(request, "resampler") ?? settings.Enhance.Resampler,
                            Sharpness = session.Enhance.Sharpness,
                            Threshold = session.Enhance.Threshold
                        }.Sanitised()
                    };
                    string? error = Settings.TrySave(settings, settingsPath);
                    // The picture has already changed when saving fails, so the failure reply says
                    // it was applied but not saved.
                    if (error != null) return IpcResponse.Failure("enhance applied but not saved: " + error);
                    return IpcResponse.Success("enhance " + session.Enhance.Describe(), null);
                }

                case "mirror":
                {
                    var (screen, error) = ResolveMonitor(OptionalArg(request, "screen"));
                    if (error != null) return IpcResponse.Failure(error);
                    // The shown content is the starting point, so an axis that is not given keeps
                    // its current state. h=true alone mirrors horizontally and leaves vertical as
                    // shown.
                    WallpaperContent shown = screen == null ? session.CurrentContent : session.ContentOn(screen);
                    string? h = OptionalArg(request, "h");
                    bool horizontal = h != null ? h == "true" : shown.MirrorHorizontal;
                    string? v = OptionalArg(request, "v");
                    bool vertical = v != null ? v == "true" : shown.MirrorVertical;
                    if (!session.SetMirror(horizontal, vertical, screen)) return IpcResponse.Failure("nothing to mirror");
                    // Only a whole-desktop mirror of a library item is written back to the library
                    // and the remembered wallpaper; a per-screen mirror is not persisted.
                    if (screen == null && currentItem != null)
                    {
                        LibraryItem mirrored = currentItem with { MirrorHorizontal = horizontal, MirrorVertical = vertical };
                        library.Update(mirrored);
                        currentItem = mirrored;
                        RememberLast(new LastWallpaper(shown.Kind, shown.Path, shown.Fit, shown.Muted, horizontal, vertical,
                            shown.TransitionId, shown.Volume, mirrored.Id));
                    }
                    return IpcResponse.Success($"mirror h={horizontal} v={vertical}", null);
                }

                case "sound":
                {
                    WallpaperContent playing = session.CurrentContent;
                    // Mute follows the same three-way rule as mirroring, and a missing or
                    // unparsable volume keeps the level currently playing.
                    string? m = OptionalArg(request, "muted");
                    bool mute = m != null ? m == "true" : playing.Muted;
                    double level = Sound.ParsePercent(OptionalArg(request, "volume"), playing.Volume);
                    if (!session.SetSound(mute, level, null)) return IpcResponse.Failure("nothing playing");
                    RememberLast(new LastWallpaper(playing.Kind, playing.Path, playing.Fit, mute, playing.MirrorHorizontal,
                        playing.MirrorVertical, playing.TransitionId, level, currentItem?.Id));
                    bool audible = !Sound.IsSilent(mute, applied?.Muted ?? true, level);
                    // The reply has three forms. When the wallpaper is unmuted but IsSilent still
                    // reports silence, the reply says a rule holds it silent.
                    string said = mute
                        ? "muted"
                        : audible
                            ? $"on at {Sound.ToPercent(level)}%"
                            : $"on at {Sound.ToPercent(level)}%, held silent by a rule";
                    return IpcResponse.Success("sound " + said, null);
                }

                case "screens":
                    // One entry per surface, with its monitor geometry, content, mode, pause state
                    // and video position.
                    return IpcResponse.Success($"{session.Surfaces.Count} screen(s)", new
                    {
                        screens = session.Surfaces.Select(x => new
                        {
                            number = x.Monitor.Number,
                            id = x.Monitor.StableId,
                            deviceName = x.Monitor.DeviceName,
                            width = x.Monitor.Width,
                            height = x.Monitor.Height,
                            x = x.Monitor.X,
                            y = x.Monitor.Y,
                            portrait = x.Monitor.IsPortrait,
                            primary = x.Monitor.IsPrimary,
                            dpi = x.Monitor.Dpi,
                            kind = x.Player.Content.Kind.ToString(),
                            path = x.Player.Content.Path,
                            mode = x.Mode.ToString(),
                            userPaused = x.UserPaused,
                            position = session.VideoPositionOn(x.Monitor.StableId)
                        }).ToList(),
                        decoders = session.LiveDecoderCount,
                        perScreen = session.HasPerScreenWallpapers
                    });

                case "next":
                {
                    // A scheduled playlist is refused, because it changes only at its set times.
                    if (playlist == null) return IpcResponse.Failure("no playlist running");
                    if (playlist.IsScheduled)
                        return IpcResponse.Failure("this playlist follows a time-of-day schedule; it changes at its set times");
                    playlistState = playlistState with { ChangedAt = DateTime.MinValue };
                    return IpcResponse.Success("advancing", null);
                }

                case "playlist":
                {
                    // Settings are reloaded from disk and adopted before the lookup, so a playlist
                    // the app has just saved can be found.
                    if (SwitchInFlight()) return IpcResponse.Failure("busy switching wallpaper; try again in a moment");
                    AlvemexSettings loaded = Settings.Load(settingsPath).Settings;
                    settings = loaded;
                    library.Reload();
                    // The library is reloaded and verified before StartOf reads the item state it
                    // uses to pick a playable start.
                    library.Verify();
                    string name = request.Arg("name", "");
                    Playlist? chosen = settings.Playlists.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (chosen == null) return IpcResponse.Failure("no playlist '" + name + "'");
                    // Requires a start with a current id. StartOf already returns null otherwise,
                    // so this pattern covers both cases.
                    if (StartOf(chosen, loaded.Accessibility) is not { CurrentId: not null } state) return IpcResponse.Failure("playlist has no playable items");
                    // The playlist and its state are set before the first switch. If the first
                    // item cannot be found or built, the playlist is still reported as started and
                    // no switch is made.
                    playlist = chosen;
                    playlistState = state;
                    LibraryItem? first = library.Find(state.CurrentId);
                    if (first != null && LibraryCommands.ContentFor(library, first) is { } content)
                    {
                        Log("playlist -> " + first.Id + ": " + first.Title);
                        if (!StartSwitch(content, "playlist " + chosen.Name + " -> " + first.Title, ok =>
                            {
                                if (!ok) return;
                                currentItem = first;
                                ScheduleThumbnailFor(first);
                                vdOverride = false;
                                vdDefault = null;
                            }))
                            return IpcResponse.Failure(session.LastRenderError ?? "could not start the first item");
                    }
                    return IpcResponse.Success("playlist " + chosen.Name + " started", null);
                }

                case "reload":
                {
                    // A load problem is returned as-is, and no state changes.
                    var (reloaded, problem) = Settings.Load(settingsPath);
                    if (problem != null) return IpcResponse.Failure(problem);
                    settings = reloaded;
                    power = reloaded.Power;
                    access = reloaded.Accessibility;
                    watcher.SetScreenShareApps(access.ScreenShareApps);
                    session.FlashGuardEnabled = access.FlashGuard;
                    session.WebMonitors = reloaded.Web.Monitors;
                    session.SetAppearance(access.Dim, access.Saturation);
                    session.SetEnhance(reloaded.Enhance.ToEnhance());
                    ApplyTransitions();
                    // Clearing the applied decision makes status report "starting" until a new
                    // decision is made.
                    applied = null;
                    library.Reload();
                    Log("settings reloaded at the app's request");
                    return IpcResponse.Success("reloaded", null);
                }

                case "capture":
                {
                    string dir = request.Arg("dir", "");
                    // An empty directory is refused; the file prefix defaults to "desktop".
                    if (dir.Length == 0) return IpcResponse.Failure("dir required");
                    int captured = session.CaptureScreens(dir, request.Arg("prefix", "desktop"));
                    if (captured <= 0) return IpcResponse.Failure(session.LastRenderError ?? "nothing captured");
                    return IpcResponse.Success($"captured {captured} screen(s)", null);
                }

                case "screensaver":
                {
                    // The reply carries the current item and the playlist position, with ChangedAt
                    // in round-trip "o" format, so the caller receives the state the host had when
                    // the screensaver began.
                    if (!int.TryParse(request.Arg("pid", ""), out int pid)) return IpcResponse.Failure("pid required");
                    watcher.ScreensaverPid = pid;
                    applied = null;
                    Log($"screensaver started (pid {pid}); pausing the desktop underneath it");
                    return IpcResponse.Success("pausing", new
                    {
                        currentId = currentItem?.Id,
                        playlist = playlist?.Name,
                        playlistCurrent = playlist == null ? null : playlistState.CurrentId,
                        playlistChangedAt = playlist == null ? null : playlistState.ChangedAt.ToString("o"),
                        playlistPosition = playlist == null ? (int?)null : playlistState.Position,
                        playlistOrder = playlist == null ? null : playlistState.Order
                    });
                }

                case "screensaver-end":
                {
                    // If a pid is given and the host is waiting on a different one, the request
                    // succeeds but changes nothing. For example, waiting on 100 and ending 200 is
                    // ignored, while ending 100, or ending with no pid, clears the wait.
                    if (int.TryParse(request.Arg("pid", ""), out int ended) &&
                        watcher.ScreensaverPid is int waited && waited != ended)
                        return IpcResponse.Success("that is not the screensaver being waited on", null);
                    watcher.ScreensaverPid = null;
                    applied = null;
                    Log("screensaver ended; resuming");
                    return IpcResponse.Success("resuming", null);
                }

                case "update-check":
                    // Only one check runs at a time; a new check starts only after the previous
                    // task has completed.
                    if (appUpdate != null && !appUpdate.IsCompleted) return IpcResponse.Success("already checking", null);
                    // The check runs on the thread pool, so the command replies at once. The
                    // result is reported later through status.
                    appUpdate = Task.Run(() => UpdateAppAsync());
                    return IpcResponse.Success("checking for a newer Alvemex", null);

                case "update-skip":
                {
                    // The pending update is looked up again for each request, not cached.
                    PendingUpdate? pending = AppUpdater.Pending(AppUpdater.Directory, AppUpdater.RunningVersion);
                    if (pending == null) return IpcResponse.Failure("no update is waiting");
                    AppUpdater.Skip(AppUpdater.Directory, pending.Version);
                    Log("app update: " + pending.Version + " skipped at the person's request");
                    return IpcResponse.Success(pending.Version + " will not be offered again", null);
                }

                case "update-install":
                {
                    PendingUpdate? pending = AppUpdater.Pending(AppUpdater.Directory, AppUpdater.RunningVersion);
                    if (pending == null) return IpcResponse.Failure("no update is waiting");
                    // Launch returns either the installer process or a reason. The host stops
                    // running only once an installer has started.
                    var (installer, why) = AppUpdater.Launch(pending);
                    if (installer == null)
                    {
                        Log("app update: not installed: " + why);
                        return IpcResponse.Failure(why ?? "the update could not be started");
                    }
                    Log($"app update: installing {pending.Version} (installer pid {installer.Id}); exiting");
                    running = false;
                    return IpcResponse.Success("installing " + pending.Version, null);
                }

                case "exit":
                    // Same effect as the Exit signal, but it also sends a reply to the app.
                    if (SingleInstance.Signal(new[] { "--exit" })) Log("asked the interface to exit");
                    running = false;
                    return IpcResponse.Success("exiting", null);

                default:
                    return IpcResponse.Failure("unknown command '" + request.Command + "'");
            }
        }

        async Task<string?> UpdateAppAsync() =>
            await AppUpdater.RunAsync(updateFeed, updatePrefix);

        public void PumpIpc() => ipc.Pump();

        public void OnCancelKeyPress(object? sender, ConsoleCancelEventArgs e)
        {
            // Cancelling the event stops the runtime from ending the process on Ctrl+C, so the
            // host shuts down by clearing running instead.
            e.Cancel = true;
            running = false;
        }

        /// <summary>
        /// Revert the wallpaper to whatever the current virtual desktop has,
        /// or to what the playlist would have been playing.
        /// </summary>
        public void HandleVirtualDesktopChange()
        {
            // The override ends on any desktop change, even when nothing is switched below.
            vdOverride = false;
            // A running playlist takes priority: its current item is switched back in. The method
            // returns even when StartSwitch refuses because a switch is busy.
            if (playlist != null)
            {
                string? playlistId = playlistState.CurrentId;
                LibraryItem? playlistItem = playlistId == null ? null : library.Find(playlistId);
                if (playlistItem != null && LibraryCommands.ContentFor(library, playlistItem) is WallpaperContent pc)
                {
                    StartSwitch(pc, "desktop default -> " + playlistItem.Title, ok =>
                    {
                        if (ok) currentItem = playlistItem;
                    });
                    return;
                }
            }
            // Without a playlist item, the wallpaper saved before the override is restored, if
            // there is one and it is not None; otherwise nothing changes.
            if (vdDefault is { } dw && dw.Kind != WallpaperKind.None)
                StartSwitch(dw, "desktop default", ok =>
                {
                    if (ok) currentItem = null;
                });
        }
        /// <summary>Check for a newer Alvemex off the calling thread.</summary>
        public Task<string?> CheckForAppUpdateAsync() =>
            AppUpdater.RunAsync(updateFeed, updatePrefix);
        /// <summary>Look up the wallpaper assigned to one Windows 11 virtual desktop.</summary>
        public string? ResolveVirtualDesktopAssignment(Guid desktop)
        {
            // The key is the GUID in "D" form, 32 lowercase hex digits with hyphens. Stored keys
            // must use that form unless the dictionary's comparer ignores case; the stored item id
            // is returned, or null when the desktop has no assignment.
            if (!settings.VirtualDesktopWallpapers.TryGetValue(desktop.ToString("D"),
                    out string? itemId))
            {
                return null;
            }

            return itemId;
        }
    }
}
