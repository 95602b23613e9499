using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;
using Alvemex.Core.App;
using Alvemex.Core.Diagnostics;
using Alvemex.Core.Library;
using Alvemex.Core.Playback;
using Alvemex.Core.Screensaver;

namespace Alvemex.App;

public partial class MainWindow : Window
{
    private const int DefaultScreensaverWait = 10;

    private bool _exiting;
    private bool _reopenedDuringTrayNotice;
    private CancellationTokenSource? _linkCts;
    private LibraryItem? _detailLibraryItem;
    private int _cardClicks;
    private bool _hostPaused;
    private bool _loadingSettingsUi;
    private bool _echoingUi;

    private const string ContrastControlUnreadable =
        "contrast self-test: this line must be reported";

    private const string ContrastControlReadable =
        "contrast self-test: this line must not be";

    private const string ContrastControlSibling =
        "contrast self-test: the pill behind this must be seen";

    private const int WorkshopImportTab = 0;
    private const int WorkshopBrowseTab = 1;

    private const int WM_GETMINMAXINFO = 0x0024;
    private const uint MONITOR_DEFAULTTONEAREST = 2;
    private const uint ABM_GETSTATE = 4;
    private const uint ABM_GETTASKBARPOS = 5;
    private const int ABS_AUTOHIDE = 1;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint window, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfoW(nint monitor, ref NativeMonitorInfo info);

    [DllImport("shell32.dll")]
    private static extern nint SHAppBarMessage(uint message, ref AppBarData data);

    [DllImport("user32.dll")]
    private static extern uint GetDoubleClickTime();

    private static string ScreensaverPath
    {
        get
        {
            return Path.Combine(AppContext.BaseDirectory, "Alvemex.scr");
        }
    }

    private void ScreensaverPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true)
        {
            ShowScreensaverSettings();
        }
    }

    // The panel is filled from the register and from the library, every time
    // it is looked at. Changing it changes both, so no copy can outlive them.
    private void ShowScreensaverSettings()
    {
        // The previous flag is saved and put back rather than cleared, so a call made while
        // another update already holds the guard does not release it early.
        bool echoing = _echoingUi;
        // Filling the controls below raises their Changed handlers. The guard makes those handlers
        // return, so showing the stored state never writes it back.
        _echoingUi = true;
        try
        {
            ScreensaverRegistration registration = _screensaverRegistry.Read();
            bool ours = ScreensaverSwitch.IsOurs(registration, ScreensaverPath);
            bool alvemexIsTheScreensaver = ours && registration.Active;
            AlvemexSettings settings = Settings.Load().Settings;

            ScreensaverOn.IsChecked = alvemexIsTheScreensaver;

            if (ScreensaverWait.Items.Count == 0)
            {
                foreach (int minutes in ScreensaverWaits)
                {
                    ScreensaverWait.Items.Add(minutes == 1 ? "1 minute" : $"{minutes} minutes");
                }
            }
            // The wait stored in Windows is shown only while Alvemex is the active screensaver.
            // Otherwise the page offers the default of 10 minutes.
            int minutesWaited = alvemexIsTheScreensaver
                ? ScreensaverSwitch.WaitMinutes(registration)
                : DefaultScreensaverWait;
            ScreensaverWait.SelectedIndex = NearestWait(minutesWaited);
            // Sign-in starts checked unless Alvemex is already the screensaver, where the stored
            // choice is shown.
            ScreensaverSecure.IsChecked = alvemexIsTheScreensaver ? registration.Secure : true;

            var choices = new List<ItemChoice>
            {
                new ItemChoice { Id = "", Label = "Same as my desktop" },
            };
            choices.AddRange(_library.Items.Select(i => new ItemChoice
            {
                Id = i.Id,
                Label = $"{i.Title}  ({i.Kind})",
            }));
            string picked = settings.Screensaver.ItemId;
            // A saved pick that is no longer in the library stays in the list, so opening the page
            // neither drops nor silently replaces it.
            if (!string.IsNullOrEmpty(picked) && choices.All(c => c.Id != picked))
            {
                // A picture stays put even when the library no longer knows it.
                choices.Add(new ItemChoice { Id = picked, Label = picked + "  (missing)" });
            }
            ScreensaverWhat.ItemsSource = choices;
            ScreensaverWhat.SelectedValue = settings.Screensaver.ItemId ?? "";

            ScreensaverSound.IsChecked = settings.Screensaver.PlaySound;

            // Without the .scr file, turning on and previewing are disabled, because both point
            // Windows at that path.
            bool filePresent = File.Exists(ScreensaverPath);
            ScreensaverOn.IsEnabled = filePresent;
            ScreensaverPreview.IsEnabled = filePresent;
            ScreensaverNote.Text = !filePresent
                ? "The screensaver file is missing from " + AppContext.BaseDirectory
                    + ". Reinstalling Alvemex puts it back."
                : alvemexIsTheScreensaver
                    ? $"On. Windows will start it after {ScreensaverSwitch.WaitMinutes(registration)} minute(s) without input."
                    : registration.Path.Length > 0
                        ? "Windows is using " + Path.GetFileNameWithoutExtension(registration.Path) + " now."
                        : "";
        }
        finally
        {
            _echoingUi = echoing;
        }
    }

    // The nearest of the offered waits, so a wait chosen in Windows
    // that is not in the list still shows.
    private static int NearestWait(int minutes)
    {
        // Ties keep the earlier entry, since only a strictly smaller distance moves the pick. For
        // example, with offered waits of 5 and 15, a wait of 10 shows as 5.
        int best = 0;
        for (int i = 1; i < ScreensaverWaits.Length; i++)
        {
            if (Math.Abs(ScreensaverWaits[i] - minutes) < Math.Abs(ScreensaverWaits[best] - minutes))
            {
                best = i;
            }
        }
        return best;
    }

    private int ChosenWait
    {
        get
        {
            int index = ScreensaverWait.SelectedIndex;
            // Any index outside the list, including -1 for no selection, falls back to the default
            // of 10 minutes.
            return index >= 0 && index < ScreensaverWaits.Length ? ScreensaverWaits[index] : DefaultScreensaverWait;
        }
    }

    private void ScreensaverOn_Changed(object sender, RoutedEventArgs e)
    {
        // Changes made by the page itself, or while settings load, are not user choices and must
        // not touch the registry.
        if (_echoingUi || _loadingSettingsUi)
        {
            return;
        }
        bool on = ScreensaverOn.IsChecked == true;
        try
        {
            AlvemexSettings settings = Settings.Load().Settings;
            if (on)
            {
                // The previous preference is written down the instant it is
                // read, so a Alvemex that stops here did not lose it.
                ScreensaverRegistration previous = ScreensaverSwitch.TurnOn(
                    _screensaverRegistry,
                    ScreensaverPath,
                    ChosenWait,
                    ScreensaverSecure.IsChecked == true,
                    settings.Screensaver.Previous);
                var recorded = settings with
                {
                    Screensaver = settings.Screensaver with { Previous = previous },
                };
                // If the record cannot be saved, Windows is switched back at once. Otherwise
                // Alvemex would be the screensaver with nothing saved to restore when it is
                // turned off.
                if (Settings.TrySave(recorded) is { } trouble)
                {
                    ScreensaverSwitch.TurnOff(_screensaverRegistry, previous);
                    Status(trouble);
                }
                else
                {
                    Status("Alvemex is now your screensaver");
                }
            }
            else
            {
                // Turning off restores the preference recorded when Alvemex was turned on, if
                // there is one.
                ScreensaverSwitch.TurnOff(_screensaverRegistry, settings.Screensaver.Previous);
                string put = settings.Screensaver.Previous?.Path is { Length: > 0 } back
                    ? "Screensaver put back to " + Path.GetFileNameWithoutExtension(back)
                    : "Screensaver turned off";
                Status(put);
            }
        }
        catch (Exception error)
        {
            Status("Could not change the screensaver: " + error.Message);
        }
        // The page is read again from the registry and settings, so after a failure the switch
        // shows what actually happened rather than what was clicked.
        ShowScreensaverSettings();
    }

    private void ScreensaverWait_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_echoingUi || _loadingSettingsUi)
        {
            return;
        }
        // The wait is written only while the registered screensaver is Alvemex. Otherwise the
        // choice here would overwrite another screensaver's setting.
        if (!ScreensaverSwitch.IsOurs(_screensaverRegistry.Read(), ScreensaverPath))
        {
            return;
        }
        try
        {
            ScreensaverSwitch.SetWait(_screensaverRegistry, ChosenWait);
            Status($"Screensaver starts after {ChosenWait} minute(s)");
        }
        catch (Exception error)
        {
            Status("Could not change the wait: " + error.Message);
        }
    }

    private void ScreensaverSecure_Changed(object sender, RoutedEventArgs e)
    {
        if (_echoingUi || _loadingSettingsUi)
        {
            return;
        }
        // Same rule as the wait: sign-in is changed only on Alvemex's own registration.
        if (!ScreensaverSwitch.IsOurs(_screensaverRegistry.Read(), ScreensaverPath))
        {
            return;
        }
        try
        {
            bool secure = ScreensaverSecure.IsChecked == true;
            ScreensaverSwitch.SetSecure(_screensaverRegistry, secure);
            Status(secure
                ? "You will be asked to sign in when the screensaver ends"
                : "The screensaver will return straight to the desktop");
        }
        catch (Exception error)
        {
            Status("Could not change sign-in: " + error.Message);
        }
    }

    private void ScreensaverWhat_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_echoingUi || _loadingSettingsUi)
        {
            return;
        }
        string? chosen = ScreensaverWhat.SelectedValue as string;
        // The empty "same as my desktop" Id is stored as null.
        string? itemId = chosen is { Length: > 0 } ? chosen : null;
        AlvemexSettings settings = Settings.Load().Settings;
        var updated = settings with
        {
            Screensaver = settings.Screensaver with { ItemId = itemId },
        };
        if (Settings.TrySave(updated) is { } trouble)
        {
            Status(trouble);
            // A failed save re-reads the page, so the list falls back to the saved choice.
            ShowScreensaverSettings();
            return;
        }
        Status(itemId == null
            ? "The screensaver plays your desktop wallpaper"
            : "The screensaver plays the wallpaper you picked");
    }

    private void ScreensaverSound_Changed(object sender, RoutedEventArgs e)
    {
        if (_echoingUi || _loadingSettingsUi)
        {
            return;
        }
        bool sound = ScreensaverSound.IsChecked == true;
        AlvemexSettings settings = Settings.Load().Settings;
        var updated = settings with
        {
            Screensaver = settings.Screensaver with { PlaySound = sound },
        };
        if (Settings.TrySave(updated) is { } trouble)
        {
            Status(trouble);
            // A failed save flips the box back through the guard, so the revert does not trigger
            // another save.
            ShowChecked(ScreensaverSound, !sound);
            return;
        }
        Status(sound ? "The screensaver plays sound" : "The screensaver is silent");
    }

    private void ScreensaverPreview_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // /s is the Windows argument that runs a screensaver full screen, the same way Windows
            // starts it.
            var start = new ProcessStartInfo(ScreensaverPath, "/s")
            {
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            // Only the handle is released; the preview keeps running.
            Process.Start(start)?.Dispose();
            Status("Previewing the screensaver. Press any key to end it.");
        }
        catch (Exception error)
        {
            Status("Could not start the preview: " + error.Message);
        }
    }

    // Reflecting the truth is not a change of the truth; the guard is what
    // keeps a change from echoing.
    private void ShowChecked(CheckBox box, bool on)
    {
        // Same save-and-restore of the guard as in ShowScreensaverSettings, so nesting is
        // harmless.
        bool echoing = _echoingUi;
        _echoingUi = true;
        box.IsChecked = on;
        _echoingUi = echoing;
    }

    private void ShowSlider(Slider slider, double value)
    {
        bool echoing = _echoingUi;
        _echoingUi = true;
        slider.Value = value;
        _echoingUi = echoing;
    }
    // Two stores, each with its own registrations and bookkeeping. The app
    // and the host are handed the same root, or a picked folder is shown by
    // one and played by nothing.
    private static string LibraryRootFromCommandLine()
    {
        string[] args = Environment.GetCommandLineArgs();
        int index = Array.IndexOf(args, "--library-root");
        // If the flag is missing, or is the last argument with no value after it, the default root
        // is used. A relative root is made full, as the host started from the app's folder and
        // the thumbnails' file URIs need it so.
        return index >= 0 && index + 1 < args.Length ? Path.GetFullPath(args[index + 1]) : WallpaperLibrary.DefaultRoot;
    }

    private readonly IScreensaverRegistry _screensaverRegistry = new WindowsScreensaverRegistry();

    private readonly WallpaperLibrary _library =
        new WallpaperLibrary(LibraryRootFromCommandLine());

    private AlvemexSettings _settings = new AlvemexSettings();
    private readonly DispatcherTimer _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
    private readonly ThumbnailCache _thumbs = new ThumbnailCache();

    private readonly DispatcherTimer _filterDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
    private readonly List<ComboBox> _ruleCombos = new List<ComboBox>();
    private readonly List<ComboBox> _accessCombos = new List<ComboBox>();
    private readonly ObservableCollection<Playlist> _playlists = new ObservableCollection<Playlist>();

    private List<LibraryCard> _libraryCards = new List<LibraryCard>();
    private IReadOnlyList<LibraryCard> _libraryFiltered = [];
    private IReadOnlyList<LibraryCard> _downloadCards = [];
    private readonly Dictionary<string, int> _columnsShown = new Dictionary<string, int>();
    private readonly HostRestartGate _restartGate = new HostRestartGate();
    private bool _refreshing;
    private bool _restarting;
    private bool _hostSilent = true;
    private string? _contentNote;
    private double _wantedVolume = 1.0;
    private bool _wantedMuted = true;
    private bool _wasSwitching;
    private DispatcherTimer _volumeSend;
    private CancellationTokenSource? _pingPongCancel;
    private const double RebuildWithoutAskingSeconds = 120;

    private CancellationTokenSource? _upscaleCancel;
    private const long UpscaleCacheBudgetBytes = 4L * 1024 * 1024 * 1024;
    private IReadOnlyList<(int Width, int Height)> _screenSizes = [];
    private readonly Dictionary<string, string?> _screenAssignments = new Dictionary<string, string?>();
    private bool _fillingScreens;
    private string? _stoppedReason;
    private bool _guardDismissed;
    private string? _updateLater;
    private string? _updateShowing;
    private readonly ObservableCollection<ScheduleRowVm> _scheduleRows = new ObservableCollection<ScheduleRowVm>();
    private IReadOnlyList<ItemChoice> _scheduleChoices = [];

    public MainWindow()
    {
        BootTrace.Mark("MainWindow ctor entry");
        InitializeComponent();
        BootTrace.Mark("MainWindow InitializeComponent");
        BuildRuleGrids();
        BootTrace.Mark("BuildRuleGrids");
        // The saved settings are on the page before the window has a handle, so the title bar
        // and every control start from them.
        LoadSettingsIntoUi();
        BootTrace.Mark("LoadSettingsIntoUi");
        // The timer is stopped on its first tick, so a burst of typing within 150 ms filters once.
        _filterDebounce.Tick += (_, _) => { _filterDebounce.Stop(); ApplyLibraryFilter(); };
        ContentRendered += (_, _) => BootTrace.Dump();
        // The title bar and maximize handling need a window handle, which exists only from
        // SourceInitialized on.
        SourceInitialized += (_, _) =>
        {
            BootTrace.Mark("SourceInitialized -- HWND exists");
            ApplyTitleBarTheme();
            KeepMaximizeInsideTheWorkArea();
        };
        // When the theme is forced, system theme changes are ignored.
        if (!App.ThemeForced)
        {
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
            // SystemEvents is static and keeps handlers alive, so the subscription is removed when
            // the window closes.
            Closed += (_, _) => SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        }

        SingleInstance? instance = App.Instance;
        // Only the first instance listens for later launches; those hand their arguments to it.
        if (instance is not null && instance.IsFirst)
        {
            instance.SecondInstance += OnSecondLaunch;
            // The handler is removed on close, so the instance no longer calls into a closed
            // window.
            Closed += (_, _) => instance.SecondInstance -= OnSecondLaunch;
        }

        Loaded += async (_, _) =>
        {
            BootTrace.Mark("Loaded");
            // true marks the arguments of this process's own start, as opposed to those forwarded
            // from a second launch.
            ApplyArguments(Environment.GetCommandLineArgs(), true);
            RefreshLibrary();
            // Asked once: until the person has answered, whether Alvemex updates itself is unset.
            AskUpdatesBar.Visibility = _settings.Tools.AutoUpdateApp is null ? Visibility.Visible : Visibility.Collapsed;
            // Starting the host runs off the UI thread, so the window stays responsive while it
            // waits.
            string hostStatus = await Task.Run(HostLink.EnsureRunning);
            Status(hostStatus);
            RefreshStatus();
            // The periodic refresh starts only after the first one, so its ticks do not run ahead
            // of the host start.
            _statusTimer.Tick += (_, _) => RefreshStatus();
            _statusTimer.Start();
            await RefreshScreensAsync();
            // Switching to the Screens tab must never show stale pixels.
            ScreenMapView.IsVisibleChanged += (_, e) =>
            {
                if (e.NewValue is true) { _ = RefreshScreensAsync(); }
            };
            ScreenMapView.SelectionChanged += screen => _ = RefreshScreensAsync();
        };
        BootTrace.Mark("MainWindow ctor done");
    }

    private void OpenForSecondLaunch(string[] args)
    {
        // A second launch with --exit closes this instance instead of showing it.
        if (Array.IndexOf(args, "--exit") >= 0)
        {
            ExitApplication();
            return;
        }
        // Set before Show, so code handling the tray notice sees that the window was reopened.
        _reopenedDuringTrayNotice = true;
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Show();
        ControlWindow.RestoreAndActivate(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        // false marks arguments forwarded from another launch.
        ApplyArguments(args, false);
    }
}
