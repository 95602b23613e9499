namespace Alvemex.Core.Screensaver;

/// <summary>Reads the command line Windows gives a saver module.</summary>
/// <remarks>
/// The module is a .scr file and Windows can start one with `/p:<hwnd>` to draw
/// its preview inside the Settings window, with `/s` for a run and `/c` for the
/// picker's own Settings button. Only the first argument is meaningful; the HWND
/// may be separated by a colon or a space.
///
/// Windows also picks what to pass with no argument at all, so a user who has not
/// chosen a screensaver and clicks its Settings button still gets the module.
/// </remarks>
public static class ScreensaverArgs
{
    /// <summary>
    /// launchedAsScr matters only when there are no arguments; every other case is decided by the
    /// first argument alone.
    /// </summary>
    public static ScreensaverLaunch Parse(string[] args, bool launchedAsScr)
    {
        // A bare start of a .scr means the Settings button with nothing chosen, so it opens
        // configuration rather than running.
        if (args.Length == 0)
            return launchedAsScr ? ScreensaverLaunch.Configure : ScreensaverLaunch.NotScreensaver;

        // Lower-casing first makes "/S", "/s" and "-s" all match below; any later argument, such
        // as a separate HWND, is ignored.
        var arg = args[0].Trim().ToLowerInvariant();

        if (arg == "--screensaver")
            return ScreensaverLaunch.Run;

        if (arg.Length < 2 || arg[0] is not ('-' or '/'))
            return ScreensaverLaunch.NotScreensaver;
        // Long options like "--help" share the dash prefix but are not saver switches.
        if (arg.StartsWith("--", StringComparison.Ordinal))
            return ScreensaverLaunch.NotScreensaver;
        // "/plogs" is not the preview switch; "/p:12345" and "/c" are.
        if (arg.Length > 2 && arg[2] != ':')
            return ScreensaverLaunch.NotScreensaver;

        // Only the letter counts, so "/p" with or without ":<hwnd>" is Preview.
        return arg[1] switch
        {
            'p' => ScreensaverLaunch.Preview,
            'c' => ScreensaverLaunch.Configure,
            's' => ScreensaverLaunch.Run,
            _ => ScreensaverLaunch.NotScreensaver,
        };
    }
}
