using Microsoft.Win32;

namespace Alvemex.App;

/// <summary>
/// Whether Alvemex starts when the person signs in to Windows: one value under the
/// per-user Run key, so no administrator is needed and no other account is touched.
/// </summary>
public static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>The name of the value under the Run key.</summary>
    private const string ValueName = "Alvemex";

    /// <summary>True when the Run key holds a value for Alvemex.</summary>
    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Any non-empty value counts: the page reflects what Windows will do, not whether the
            // path is the one this copy would write.
            return key?.GetValue(ValueName) is string { Length: > 0 };
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes or removes the Run value. <paramref name="executable"/> is what Windows starts at
    /// sign-in, quoted so a path with spaces survives.
    /// </summary>
    public static void SetEnabled(bool on, string executable)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            if (on) key.SetValue(ValueName, "\"" + executable + "\"", RegistryValueKind.String);
            // A missing value is not an error: turning off what is already off is a no-op.
            else key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch
        {
            // The caller reads IsEnabled afterwards and reports what actually took effect.
        }
    }
}
