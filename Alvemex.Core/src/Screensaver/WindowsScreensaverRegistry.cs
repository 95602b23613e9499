using Alvemex.Core.Interop;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Alvemex.Core.Screensaver;

/// <summary>What the active screensaver is and when it starts.</summary>
public sealed record ScreensaverRegistration(string Path, bool Active, int TimeoutSeconds,
                                             bool Secure);

/// <summary>Windows refused to hold the screensaver's settings as given.</summary>
public sealed class ScreensaverNotAppliedException(string message) : Exception(message);

/// <summary>
/// Reads and writes the screensaver settings in HKCU\Control Panel\Desktop, the
/// ones the Settings Screen Saver page uses.
/// </summary>
public sealed class WindowsScreensaverRegistry : IScreensaverRegistry
{
    private const string Key = @"Control Panel\Desktop";

    [DllImport("user32.dll", EntryPoint = "SendNotifyMessageW", SetLastError = true)]
    private static extern bool SendNotifyMessageW(nint hwnd, uint msg,
        nint wParam, nint lParam);

    private static readonly nint HWND_BROADCAST = new(0xFFFF);
    private const uint SPI_SETSCREENSAVETIMEOUT = 0x000F;
    private const uint SPI_SETSCREENSAVEACTIVE = 0x0011;
    private const uint SPI_SETSCREENSAVESECURE = 0x0077;
    private const uint SPIF_UPDATEINIFILE = 0x0001;
    private const uint WM_SETTINGCHANGE = 0x001A;

    // Returned while the setting is busy; the call is then tried again until
    // BusyRetry has passed.
    private const int ERROR_OPERATION_IN_PROGRESS = 329;
    public static readonly TimeSpan BusyRetry = TimeSpan.FromSeconds(3);

    public ScreensaverRegistration Read()
    {
        using var key = Registry.CurrentUser.OpenSubKey(Key);
        var path = key?.GetValue("SCRNSAVE.EXE") as string ?? "";
        // Windows' own defaults when a value is absent: on, ten minutes, not
        // secure.
        var active = ReadFlag(key, "ScreenSaveActive", fallback: true);
        // A missing or non-numeric timeout gives 600 seconds.
        var seconds = int.TryParse(key?.GetValue("ScreenSaveTimeOut") as string,
            out var parsed) ? parsed : 600;
        var secure = ReadFlag(key, "ScreenSaverIsSecure", fallback: false);

        return new(path, active, seconds, secure);
    }

    public void Write(ScreensaverRegistration r)
    {
        // Each setting is retried while busy, so one busy moment does not drop
        // the new value; ScreensaverNotAppliedException says what was never applied.
        using (var key = Registry.CurrentUser.CreateSubKey(Key))
            key!.SetValue("SCRNSAVE.EXE", r.Path, RegistryValueKind.String);

        // The on/off, wait and sign-in settings go through SystemParametersInfo so the running
        // session picks them up, not just the registry.
        Set(SPI_SETSCREENSAVEACTIVE, (uint)(r.Active ? 1 : 0), "on/off setting");
        // A zero or negative wait is raised to 1 second before the cast, so it never wraps to a
        // huge unsigned value.
        Set(SPI_SETSCREENSAVETIMEOUT, (uint)Math.Max(1, r.TimeoutSeconds), "wait");
        Set(SPI_SETSCREENSAVESECURE, (uint)(r.Secure ? 1 : 0), "sign-in setting");

        // Broadcast without waiting, so a hung window cannot block the write; wParam names the
        // timeout action.
        SendNotifyMessageW(HWND_BROADCAST, WM_SETTINGCHANGE, (nint)SPI_SETSCREENSAVETIMEOUT, 0);
    }

    private static void Set(uint action, uint value, string what)
    {
        // One deadline per setting, so three busy settings can take up to about nine seconds in
        // all.
        var deadline = DateTime.UtcNow + BusyRetry;
        while (true)
        {
            // These actions take their value in the param argument; the pointer only fills the
            // signature.
            int ignored = (int)value;
            if (Win32.SystemParametersInfoW(action, value, ref ignored, SPIF_UPDATEINIFILE))
                return;

            var error = Marshal.GetLastWin32Error();
            // Any error other than busy is thrown at once; busy is thrown only after the deadline.
            if (error != ERROR_OPERATION_IN_PROGRESS || DateTime.UtcNow >= deadline)
                throw new ScreensaverNotAppliedException(
                    $"Windows refused to change the screensaver's {what} (error {error}).");

            Thread.Sleep(250);
        }
    }

    /// <summary>
    /// The value is read whether it is stored as a string or as a DWORD; any other kind, or a
    /// missing value, gives the fallback.
    /// </summary>
    private static bool ReadFlag(RegistryKey? key, string name, bool fallback) =>
        key?.GetValue(name) switch
        {
            string s => s.Trim() != "0",
            int n => n != 0,
            _ => fallback,
        };
}
