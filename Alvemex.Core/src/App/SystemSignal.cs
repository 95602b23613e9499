namespace Alvemex.Core.App;

/// <summary>
/// Something the system or the person told the control window: a Windows message that matters to
/// the wallpaper, or a choice made from the tray menu.
/// </summary>
public enum SystemSignal
{
    /// <summary>Exit, from the tray menu.</summary>
    Exit,

    /// <summary>The taskbar was created again, which means explorer.exe restarted and the desktop
    /// windows the wallpaper hangs from were rebuilt.</summary>
    ExplorerRestarted,

    /// <summary>A monitor was added, removed or changed resolution (WM_DISPLAYCHANGE).</summary>
    DisplayChanged,

    /// <summary>The scale changed (WM_DPICHANGED).</summary>
    DpiChanged,

    /// <summary>The machine woke from sleep or hibernation.</summary>
    ResumedFromSleep,

    /// <summary>The person unlocked the session.</summary>
    SessionUnlocked,

    /// <summary>Pause or resume, from the tray menu.</summary>
    PauseToggled,

    /// <summary>Open the library window, from the tray icon or its menu.</summary>
    OpenInterface,

    /// <summary>Screen-share safe mode on or off, from the tray menu.</summary>
    ScreenShareSafeToggled,

    /// <summary>Move the playlist on, from the tray menu.</summary>
    ChangeWallpaper,

    /// <summary>Open the settings file, from the tray menu.</summary>
    OpenSettings,
}
