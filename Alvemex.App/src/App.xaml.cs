using System.Windows;
using Alvemex.Core.App;
using Alvemex.Core.Diagnostics;

namespace Alvemex.App;

/// <summary>
/// The app's start: one window per user. A second launch hands its command line to the
/// first and quits; the first puts the saved colour scheme in place and opens the main
/// window.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// True when the saved theme is Light or Dark rather than following Windows, so a change
    /// of the Windows setting is not the window's business.
    /// </summary>
    public static bool ThemeForced { get; private set; }

    /// <summary>The claim on the one-window-per-user slot; set only in the instance that holds it.</summary>
    public static SingleInstance? Instance { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        BootTrace.Mark("App startup");
        var instance = SingleInstance.Acquire();
        if (!instance.IsFirst)
        {
            // The running window does what these arguments ask; this process has nothing left
            // to do, whether or not the hand-over was acknowledged.
            SingleInstance.Signal(e.Args);
            instance.Dispose();
            Shutdown();
            return;
        }
        if (Array.IndexOf(e.Args, "--exit") >= 0)
        {
            // Asked to close an Alvemex that is not running: there is nothing to do, and no window
            // or host is started for it.
            instance.Dispose();
            Shutdown();
            return;
        }
        Instance = instance;
        DiagnosticLog.Start("app", string.Join(' ', e.Args));
        DiagnosticLog.CatchCrashes();
        base.OnStartup(e);

        AppThemeMode theme = Settings.Load().Settings.Appearance.Theme;
        ThemeForced = theme != AppThemeMode.System;
        Theme.Apply(Resources, Theme.Resolve(theme));
        BootTrace.Mark("theme applied");

        // The window subscribes to later launches in its constructor, and the listener starts
        // only after that: a request that arrives with nobody subscribed is dropped.
        var window = new MainWindow();
        MainWindow = window;
        instance.StartListening();
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Gives the slot back, so the next launch is the first again.
        Instance?.Dispose();
        base.OnExit(e);
    }
}
