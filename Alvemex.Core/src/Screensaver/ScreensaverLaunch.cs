namespace Alvemex.Core.Screensaver;

/// <summary>How Windows started the program, read from its command line.</summary>
public enum ScreensaverLaunch
{
    NotScreensaver,
    Configure,
    Run,
    Preview,
}
