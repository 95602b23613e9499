using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Win32;
using Alvemex.Core.App;
using Alvemex.Core.Diagnostics;
using Alvemex.Core.Library;

namespace Alvemex.App;

/// <summary>The window itself: its status line, its start arguments, its title bar and maximize,
/// keeping the host alive, the pages, and the banners the host's status drives.</summary>
public partial class MainWindow
{
    /// <summary>The DWM attribute that gives a window dark caption colours (Windows 10 20H1 on).</summary>
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    // Which edge SHAppBarMessage reports the taskbar on.
    private const uint ABE_LEFT = 0;
    private const uint ABE_TOP = 1;
    private const uint ABE_RIGHT = 2;

    /// <summary>The one line at the foot of the window that says what just happened. It goes to the log too.</summary>
    private void Status(string message)
    {
        StatusText.Text = message;
        DiagnosticLog.Write("status: " + message);
    }

    /// <summary>
    /// Asks the host how it is and puts the answer on the banners. A host that is gone is started
    /// again, paced by <see cref="HostRestartGate"/> so a host that keeps dying is not restarted
    /// in a loop.
    /// </summary>
    private async void RefreshStatus()
    {
        // One request at a time: the timer and the refresh after each action do not pile up
        // while the host is slow to answer.
        if (_refreshing || _exiting) return;
        _refreshing = true;
        try
        {
            var response = await HostLink.SendAsync("status");
            if (!response.Ok)
            {
                await RestartHostIfGoneAsync(response.Message);
                return;
            }
            _hostSilent = false;
            _restartGate.Succeeded();
            ShowHostStatus(response.Data);
        }
        finally
        {
            _refreshing = false;
        }
    }

    private async Task RestartHostIfGoneAsync(string problem)
    {
        bool wasAnswering = !_hostSilent;
        _hostSilent = true;
        // A host process that is there but not answering is left alone; starting a second one
        // over it is what EnsureRunning refuses too.
        if (HostLink.ProcessExists())
        {
            if (wasAnswering) Status("Alvemex's background part is not answering: " + problem);
            return;
        }
        if (_restarting || !_restartGate.ShouldAttempt(DateTime.UtcNow)) return;
        _restarting = true;
        try
        {
            Status(wasAnswering ? "Alvemex's background part stopped; starting it again…" : "Starting Alvemex's background part…");
            // The start waits up to 40 s for the pipe, so it runs off the UI thread.
            Status(await Task.Run(HostLink.EnsureRunning));
        }
        finally
        {
            _restarting = false;
        }
    }

    /// <summary>What the host's status reply means for the window: the banners, and the screens after a switch.</summary>
    private void ShowHostStatus(JsonElement? data)
    {
        _hostPaused = HostLink.Bool(data, "paused");
        _contentNote = HostLink.Str(data, "note");

        bool switching = HostLink.Bool(data, "switching");
        // A switch that has just finished has changed what the screens show.
        if (_wasSwitching && !switching) _ = RefreshScreensAsync();
        _wasSwitching = switching;

        bool flashing = HostLink.Bool(data, "flashViolated");
        // A dismissal holds while the host keeps reporting the same trip; once it stops (another
        // wallpaper, or the guard cleared), the next trip is shown again.
        if (!flashing) _guardDismissed = false;
        GuardBar.Visibility = flashing && !_guardDismissed ? Visibility.Visible : Visibility.Collapsed;

        ShowStoppedReason(HostLink.Str(data, "stoppedBecause"), GuardBar.Visibility == Visibility.Visible, _contentNote);
        ShowUpdate(data);
    }

    /// <summary>
    /// Acts on a command line: this process's own at start, or one a second launch handed over.
    /// <c>--library-root</c> was read when the library was opened. <c>--exit</c> never reaches
    /// here: a second launch's is handled by OpenForSecondLaunch, and a first launch with it is
    /// ended by App before any window opens.
    /// </summary>
    private void ApplyArguments(string[] args, bool atStart)
    {
        int root = Array.IndexOf(args, "--library-root");
        if (root >= 0 && root + 1 < args.Length)
        {
            // The host this window starts is handed the same library, or a wallpaper added here
            // is one the host cannot find.
            if (atStart) HostLink.LibraryRoot = _library.Root;
            else if (!string.Equals(Path.GetFullPath(args[root + 1]), Path.GetFullPath(_library.Root), StringComparison.OrdinalIgnoreCase))
                Status($"Alvemex is already open on the library at {_library.Root}; close it to open another.");
        }

        int tab = Array.IndexOf(args, "--tab");
        // The screensaver's Settings button in Windows opens Alvemex this way.
        if (tab >= 0 && tab + 1 < args.Length && string.Equals(args[tab + 1], "screensaver", StringComparison.OrdinalIgnoreCase))
        {
            Navigate(Nav.Settings);
            SelectSettingsTab("Screensaver");
        }

        // The picker is modal, so it is opened after the start has gone on, not inside it.
        if (Array.IndexOf(args, "--resolution-picker") >= 0)
            Dispatcher.BeginInvoke(new Action(ShowSampleResolutionPicker));
    }

    /// <summary>Dark caption colours while the window is dark, light ones otherwise.</summary>
    private void ApplyTitleBarTheme()
    {
        nint handle = new WindowInteropHelper(this).Handle;
        if (handle == 0) return;
        int dark = Theme.Resolve(_settings.Appearance.Theme) == AppThemeMode.Dark ? 1 : 0;
        DwmSetWindowAttribute(handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
    }

    /// <summary>
    /// A maximized window is kept to the work area of the screen it is on, so it never covers
    /// the taskbar, and leaves one pixel free over an auto-hidden taskbar so the mouse can still
    /// bring it up.
    /// </summary>
    private void KeepMaximizeInsideTheWorkArea()
    {
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WorkAreaHook);
    }

    private nint WorkAreaHook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message != WM_GETMINMAXINFO) return 0;
        nint monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        var info = new NativeMonitorInfo { Size = Marshal.SizeOf<NativeMonitorInfo>() };
        if (monitor == 0 || !GetMonitorInfoW(monitor, ref info)) return 0;

        var limits = Marshal.PtrToStructure<MinMaxInfo>(lParam);
        // The maximized position is relative to the monitor, the size is the work area's.
        limits.MaxPosition.X = info.Work.Left - info.Monitor.Left;
        limits.MaxPosition.Y = info.Work.Top - info.Monitor.Top;
        limits.MaxSize.X = info.Work.Right - info.Work.Left;
        limits.MaxSize.Y = info.Work.Bottom - info.Work.Top;

        // An auto-hidden taskbar leaves the work area the whole monitor; a window filling it
        // exactly would keep the taskbar from ever showing again.
        var bar = new AppBarData { Size = Marshal.SizeOf<AppBarData>() };
        bool wholeMonitor = info.Work.Left == info.Monitor.Left && info.Work.Top == info.Monitor.Top
            && info.Work.Right == info.Monitor.Right && info.Work.Bottom == info.Monitor.Bottom;
        if (wholeMonitor && (SHAppBarMessage(ABM_GETSTATE, ref bar) & ABS_AUTOHIDE) != 0
            && SHAppBarMessage(ABM_GETTASKBARPOS, ref bar) != 0)
        {
            switch (bar.Edge)
            {
                case ABE_LEFT: limits.MaxPosition.X += 1; limits.MaxSize.X -= 1; break;
                case ABE_TOP: limits.MaxPosition.Y += 1; limits.MaxSize.Y -= 1; break;
                case ABE_RIGHT: limits.MaxSize.X -= 1; break;
                default: limits.MaxSize.Y -= 1; break;
            }
        }
        Marshal.StructureToPtr(limits, lParam, true);
        handled = true;
        return 0;
    }

    /// <summary>Windows changed its light or dark setting: followed while the saved theme says System.</summary>
    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // The light/dark switch arrives as a General change, on a thread of SystemEvents' own.
        if (e.Category != UserPreferenceCategory.General) return;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_settings.Appearance.Theme != AppThemeMode.System) return;
            Theme.Apply(Application.Current.Resources, Theme.Resolve(AppThemeMode.System));
            ApplyTitleBarTheme();
        }));
    }

    /// <summary>
    /// Closes the app for good: work in flight is cancelled and the browser engine released. The
    /// host, which owns the wallpaper, keeps running.
    /// </summary>
    private void ExitApplication()
    {
        _exiting = true;
        _statusTimer.Stop();
        _linkCts?.Cancel();
        _pingPongCancel?.Cancel();
        _upscaleCancel?.Cancel();
        Browser.Release();
        Application.Current.Shutdown();
    }

    /// <summary>Brings one of the window's pages to the front.</summary>
    private void Navigate(Nav page) => Pages.SelectedIndex = (int)page;

    /// <summary>Where the video downloader is and when it was last checked for a newer build.</summary>
    private void ShowDownloaderState()
    {
        string? found = YtDlpBinary.Locate();
        if (found is null)
        {
            DownloaderNote.Text = "The video downloader (yt-dlp) was not found, so links cannot be imported.";
            return;
        }
        DateTime? last = ToolUpdater.LastCheck(YtDlpBinary.UpdateDirectory);
        DownloaderNote.Text = $"Video downloader: {found}."
            + (last is { } when ? $" Last checked {when.ToLocalTime():d MMM yyyy, HH:mm}." : " Not checked yet.");
    }

    /// <summary>
    /// Shows the height link imports are fetched at. A height remembered from the picker that the
    /// list does not offer is added to it, so saving the page does not replace it.
    /// </summary>
    private void LoadImportResolution(int height)
    {
        ImportResolution.Items.Clear();
        foreach (var (h, label) in ImportHeights)
            ImportResolution.Items.Add(new ComboBoxItem { Content = label, Tag = h });
        if (ImportHeights.All(o => o.Height != height))
            ImportResolution.Items.Add(new ComboBoxItem { Content = $"Up to {height}p", Tag = height });
        ImportResolution.SelectedItem = ImportResolution.Items.Cast<ComboBoxItem>().First(i => (int)i.Tag == height);
    }

    /// <summary>The height the import list has picked; 0 asks every time.</summary>
    private int ChosenImportHeight =>
        ImportResolution.SelectedItem is ComboBoxItem { Tag: int height } ? height : _settings.Import.PreferredHeight;

    /// <summary>The answer to "look for new versions?": stored, and the host told to read it.</summary>
    private void AnswerUpdates(bool yes)
    {
        var current = Settings.Load().Settings;
        var error = Settings.TrySave(current with { Tools = current.Tools with { AutoUpdateApp = yes } });
        if (error is not null) { Status(error); return; }
        _settings = _settings with { Tools = _settings.Tools with { AutoUpdateApp = yes } };
        ShowChecked(AutoUpdateApp, yes);
        AskUpdatesBar.Visibility = Visibility.Collapsed;
        _ = HostLink.SendAsync("reload");
        Status(yes ? "Alvemex will look for a newer version once a day"
                   : "Alvemex will not look for newer versions; Settings ▸ Updates changes this");
    }

    /// <summary>
    /// The browser is a native window drawn over everything WPF draws, so it steps aside while
    /// the detail panel covers the window.
    /// </summary>
    private void UpdateBrowserVisibility() =>
        Browser.SetVisible(DetailOverlay.Visibility != Visibility.Visible);

    /// <summary>What the virtual-desktop rows were last built from (<see cref="VirtualDesktopPage.Signature"/>).</summary>
    private string? _vdSignature;

    /// <summary>
    /// One row per desktop with its saved pick, and a wallpaper since removed kept selectable, so
    /// opening this page does not silently clear the mapping. The rows are built again only when a
    /// desktop or a wallpaper came or went; picks not yet saved stay.
    /// </summary>
    private void ShowVirtualDesktops()
    {
        var desktops = Alvemex.Core.Desktop.VirtualDesktops.List();
        string signature = VirtualDesktopPage.Signature(desktops, _library.Items);
        if (signature == _vdSignature) return;
        _vdSignature = signature;
        VdList.ItemsSource = VirtualDesktopPage.Rows(desktops, _library.Items, _settings.VirtualDesktopWallpapers,
            VdList.ItemsSource as IEnumerable<VdRowVm>);
        VdHint.Text = VirtualDesktopPage.Hint(desktops.Count, _library.Items.Count);
    }

    /// <summary>A desktop made while Alvemex was open is listed when the page is shown again.</summary>
    private void VirtualDesktopsPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true) ShowVirtualDesktops();
    }

    /// <summary>"Use this video" in the browser: fetched the way a pasted link is, on the Import tab where its progress shows.</summary>
    private async void Browser_UseVideoRequested(object? sender, string url)
    {
        WorkshopTabs.SelectedIndex = WorkshopImportTab;
        if (_linkCts != null) { Status("A link is already being fetched; cancel it first"); return; }
        LinkUrl.Text = url;
        await FetchLinkAsync(url);
    }
}
