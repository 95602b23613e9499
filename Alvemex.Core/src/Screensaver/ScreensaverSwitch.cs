namespace Alvemex.Core.Screensaver;

/// <summary>
/// Makes Alvemex the Screensaver instead of Windows' leftover one, for people who want
/// their wallpapers to double as a screen they can walk away from.
///
/// The switch is the registration Windows itself reads: the screensaver path, the wait,
/// the "active" flag and whether sign-in is required when it ends. The previous values are
/// returned when we switch on, so they can be written back when the user switches us off.
/// </summary>
public static class ScreensaverSwitch
{
    /// <summary>
    /// Bounds the wait in the UI. The registry won't stop any other number; these are only
    /// the endpoints of the UI's control. One to sixty minutes covers "while I am
    /// reading" through "while I am away from the desk".
    /// </summary>
    public const int MinMinutes = 1;
    /// <summary>
    /// Sixty minutes is stored as 3600 seconds; ToSeconds clamps every wait into this range before
    /// writing.
    /// </summary>
    public const int MaxMinutes = 60;

    /// <summary>Whether Windows is running our .scr as the screensaver right now.</summary>
    public static bool IsOurs(ScreensaverRegistration r, string scrPath)
        => r.Path.Length > 0
           && string.Equals(Normalise(r.Path), Normalise(scrPath),
               StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Point the Screensaver at Alvemex and return what was there before, so
    /// <see cref="TurnOff"/> can put it back. Re-enabling with a new timeout keeps the
    /// recorded "previous" — otherwise the first value would be lost to the second.
    /// </summary>
    public static ScreensaverRegistration TurnOn(IScreensaverRegistry reg, string scrPath,
        int minutes, bool secure, ScreensaverRegistration? previous)
    {
        // Read before any write, so the catch below can put back exactly what was there.
        var current = reg.Read();
        // If we're already it, the real "previous" is the one we saved — not ourselves.
        var before = IsOurs(current, scrPath)
            ? previous ?? new ScreensaverRegistration("", current.Active, current.TimeoutSeconds, false)
            : current;

        // Apply writes all four values then reads them back, so a partial or silently ignored
        // write throws here too.
        try { Apply(reg, new ScreensaverRegistration(scrPath, true, ToSeconds(minutes), secure)); }
        catch
        {
            // Half a switch is worse than none. Put every value back exactly as it was
            // before the first write; the rethrow tells the caller it didn't stick.
            try { reg.Write(current); }
            catch { /* nothing more we can do — the values are still readable */ }
            // The rethrow keeps the original exception, not one from the restore attempt.
            throw;
        }
        // When we were already the screensaver, this is the saved previous (or an empty-path
        // placeholder), never our own path.
        return before;
    }

    /// <summary>Put the Screensaver back to what it was before we took it.</summary>
    public static void TurnOff(IScreensaverRegistry reg, ScreensaverRegistration? previous)
    {
        // Without a saved previous, the current Active and timeout are kept and only the path and
        // Secure are cleared.
        var current = reg.Read();
        Apply(reg, previous ?? new ScreensaverRegistration("", current.Active,
            current.TimeoutSeconds, false));
    }

    /// <summary>
    /// Undo the switch if — and only if — Windows is still pointing at us. If the user has
    /// already moved the Screensaver tab to something else, restoring our saved value would
    /// silently overwrite their choice, so we leave it alone and say so.
    /// </summary>
    public static bool RestoreIfOurs(IScreensaverRegistry reg, string scrPath,
        ScreensaverRegistration? previous)
    {
        // A blank path or one pointing elsewhere means the user changed it, so nothing is written.
        if (!IsOurs(reg.Read(), scrPath)) return false;
        TurnOff(reg, previous);
        return true;
    }

    /// <summary>
    /// Only the timeout changes; path, Active and Secure are read back and rewritten as they are.
    /// </summary>
    public static void SetWait(IScreensaverRegistry reg, int minutes)
        => Apply(reg, reg.Read() with { TimeoutSeconds = ToSeconds(minutes) });

    /// <summary>
    /// Only Secure changes; the rest of the current registration is rewritten unchanged.
    /// </summary>
    public static void SetSecure(IScreensaverRegistry reg, bool secure)
        => Apply(reg, reg.Read() with { Secure = secure });

    /// <summary>The wait we'd show in the UI, snapped to whole minutes and clamped.</summary>
    public static int WaitMinutes(ScreensaverRegistration r)
        => Math.Clamp((int)Math.Round(r.TimeoutSeconds / 60d), MinMinutes, MaxMinutes);

    /// <summary>
    /// Write the whole registration and prove it. If the values that end up in the registry
    /// aren't the ones we wrote, <see cref="ScreensaverNotAppliedException"/> is thrown.
    ///
    /// The check happens after the write rather than trusting it, so it covers writes that
    /// didn't throw but didn't stick.
    /// </summary>
    private static void Apply(IScreensaverRegistry reg, ScreensaverRegistration wanted)
    {
        reg.Write(wanted);
        var now = reg.Read();

        // Name the field that missed so the message is actionable.
        if (!string.Equals(now.Path, wanted.Path, StringComparison.OrdinalIgnoreCase))
            throw new ScreensaverNotAppliedException("Windows did not take the new screensaver.");
        // Path is compared case-insensitively, the other fields exactly.
        if (now.Active != wanted.Active)
            throw new ScreensaverNotAppliedException("Windows did not switch the screensaver " +
                              (wanted.Active ? "on" : "off") + ".");
        if (now.TimeoutSeconds != wanted.TimeoutSeconds)
            throw new ScreensaverNotAppliedException($"Windows kept the old wait ({FormatWait(now.TimeoutSeconds)})" +
                              $" instead of {FormatWait(wanted.TimeoutSeconds)}.");
        if (now.Secure != wanted.Secure)
            throw new ScreensaverNotAppliedException("Windows did not change sign-in when the screensaver ends " +
                              $"(still {(now.Secure ? "on" : "off")}).");
    }

    /// <summary>
    /// 300 gives "5 min"; 90 gives "90 s".
    /// </summary>
    private static string FormatWait(int seconds)
        => seconds % 60 == 0 ? $"{seconds / 60} min" : $"{seconds} s";

    /// <summary>
    /// 0 becomes 60 and 90 becomes 3600, so the registry never gets a wait outside 1..60 minutes.
    /// </summary>
    private static int ToSeconds(int minutes)
        => Math.Clamp(minutes, MinMinutes, MaxMinutes) * 60;

    /// <summary>Normalise for comparison only — never written back in this form.</summary>
    private static string Normalise(string path)
    {
        // Quotes and spaces are stripped before resolving; a path GetFullPath rejects falls back
        // to the trimmed text.
        try { return Path.GetFullPath(path.Trim().Trim('"')); }
        catch { return path.Trim(); }
    }
}
