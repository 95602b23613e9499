using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Alvemex.Core.App;

namespace Alvemex.App;

/// <summary>
/// The app's two colour schemes and which of them a theme mode means right now. The
/// brushes live in the application's resources under fixed keys, so everything that
/// refers to them dynamically follows a change at once.
/// </summary>
public static class Theme
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>
    /// Light or Dark: a fixed choice stands, and System becomes whatever Windows uses for
    /// apps at this moment.
    /// </summary>
    public static AppThemeMode Resolve(AppThemeMode mode)
    {
        if (mode != AppThemeMode.System) return mode;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            // 0 means Windows asks apps to be dark; a missing value is the light default.
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0 ? AppThemeMode.Dark : AppThemeMode.Light;
        }
        catch
        {
            return AppThemeMode.Light;
        }
    }

    /// <summary>
    /// Puts the scheme's brushes into <paramref name="resources"/>. Anything other than Dark
    /// is drawn light.
    /// </summary>
    public static void Apply(ResourceDictionary resources, AppThemeMode resolved)
    {
        bool dark = resolved == AppThemeMode.Dark;
        Set(resources, "Surface", dark ? 0x1F1F1F : 0xFFFFFF);
        Set(resources, "Text", dark ? 0xF2F2F2 : 0x1B1B1B);
        Set(resources, "Muted", dark ? 0xABABAB : 0x5F5F5F);
        Set(resources, "Accent", dark ? 0x4CC2FF : 0x0063B1);
        Set(resources, "AccentSoft", dark ? 0x1F3A52 : 0xE5F0FA);
        Set(resources, "Warn", dark ? 0xFF99A4 : 0xA4262C);
        Set(resources, "Track", dark ? 0x4A4A4A : 0xD0D0D0);
    }

    private static void Set(ResourceDictionary resources, string key, int rgb)
    {
        var brush = new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        // Frozen brushes can be shared across windows and threads without copying.
        brush.Freeze();
        resources[key] = brush;
    }
}
