using System.Globalization;

namespace Alvemex.Core;

/// <summary>
/// The wallpaper's own sound, as one explainable decision per monitor.
///
/// This is not the same as muting a wallpaper's audio by hand. A wallpaper can be held quiet by a rule —
/// watching a fullscreen app, being covered, being in the background, running on a battery — and such a
/// rule is kept apart from the user's own mute and volume, so that lifting the rule never changes what
/// the user chose.
///
/// So the rules are carried <em>as</em> rules. Policy says what it demands; the application derives
/// what actually reaches the surface from that and from the state it has recorded as its own.
/// </summary>
public static class Sound
{
    /// <summary>Why nothing is playing when it is neither muted nor at zero — the one case worth reading on a tooltip.</summary>
    public const string HeldQuietExplanation = "A power or accessibility rule is keeping the wallpaper silent";

    /// <summary>Clamp a volume to 0..1, treating NaN as silence rather than propagating it.</summary>
    public static double Clamp(double volume) => double.IsNaN(volume) ? 0.0 : Math.Clamp(volume, 0.0, 1.0);

    /// <summary>Whether anything reaching the audio device has to be silenced.</summary>
    public static bool IsSilent(bool userMuted, bool policyMuted, double volume = 1.0)
        => userMuted || policyMuted || Clamp(volume) <= 0.0;

    /// <summary>
    /// What a newly arriving wallpaper's sound becomes, given the one on screen.
    ///
    /// A wallpaper comes from somewhere else — a file path, a tray item, a profile — that has no opinion
    /// about any of this, so it would be unmuted and at full volume by construction. Carrying the
    /// current sound state forward is what keeps something silent in a meeting silent when the next
    /// profile arrives.
    ///
    /// The one exception is nothing at all, because there is nothing current to speak of.
    /// </summary>
    public static WallpaperContent Carry(WallpaperContent incoming, WallpaperContent current)
        => current.Kind == WallpaperKind.None
            ? incoming
            : incoming with { Muted = current.Muted, Volume = current.Volume };

    /// <summary>Parse a 0-100 percentage; a value that cannot be read keeps the current level.</summary>
    public static double ParsePercent(string percent, double current)
        => double.TryParse(percent, NumberStyles.Float, CultureInfo.InvariantCulture, out var p) && double.IsFinite(p)
            ? Clamp(p / 100.0)
            : Clamp(current);

    /// <summary>A 0-1 volume as the percentage the bridge speaks.</summary>
    public static int ToPercent(double volume) => (int)Math.Round(Clamp(volume) * 100.0);

    /// <summary>The effective volume once the mute has been applied.</summary>
    public static double Effective(bool userMuted, bool policyMuted, double volume)
        => IsSilent(userMuted, policyMuted, volume) ? 0.0 : Clamp(volume);

    /// <summary>
    /// The result of the mute button.
    ///
    /// Unmuting from silence has to give back something audible — otherwise it is not unmuted at all.
    /// The level is kept, and only restored to a reasonable level when it was zero to begin with.
    /// </summary>
    public static (bool Muted, double Volume) Toggled(bool muted, double volume)
    {
        var level = Clamp(volume);
        // Only unmuting from a zero level raises it, to 0.5; muting keeps the level as it was, so
        // unmuting later restores it. Unmuted at 0.3 gives (true, 0.3); muted at 0 gives (false,
        // 0.5).
        return (!muted, muted && level <= 0.0 ? 0.5 : level);
    }

    /// <summary>
    /// The result of a slider moving.
    ///
    /// Moving it off zero unmutes — the slider is a declaration of intent — but reaching zero does not
    /// mute, because the two are different things.
    /// </summary>
    public static (bool Muted, double Volume) Slid(bool muted, double to)
    {
        var level = Clamp(to);
        // Mute survives only while the slider sits at zero, and sliding to zero never sets it.
        // Muted and moved to 0.4 gives (false, 0.4); unmuted and moved to 0 gives (false, 0).
        return (muted && level <= 0.0, level);
    }

    /// <summary>The wallpaper is at zero through nothing anyone did.</summary>
    public static bool IsHeldQuiet(bool userMuted, bool audible, double volume)
        => !userMuted && !audible && Clamp(volume) > 0.0;

    /// <summary>
    /// What the sound button says: "off" when the user muted it, "quiet" when a rule holds it quiet,
    /// and otherwise the volume as a percentage.
    /// </summary>
    public static string Label(bool userMuted, bool audible, double volume)
        => userMuted ? "off" : IsHeldQuiet(userMuted, audible, volume) ? "quiet" : ToPercent(volume).ToString(CultureInfo.InvariantCulture) + "%";
}
