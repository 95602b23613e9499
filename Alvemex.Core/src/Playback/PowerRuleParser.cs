/*
 * Converts between the text form of playback rules and PowerSettings. Apply splits one
 * trigger=action spec, parses the action with TryParseAction, then maps the trigger name,
 * including aliases, onto a copy of the settings made with a with-expression. A refused rule comes
 * back as null settings plus a message listing the accepted names from Triggers or Actions.
 * TryParseGpu reads the GPU choice the same way, and Describe writes settings back out using the
 * canonical trigger and action words.
 */
namespace Alvemex.Core.Playback;

/// <summary>
/// Reads and writes the playback rules in their text form.
/// </summary>
public static class PowerRuleParser
{
    /// <summary>The triggers a rule can name.</summary>
    public static readonly IReadOnlyList<string> Triggers =
    [
        "fullscreen",
        "maximized",
        "focused",
        "occluded",
        "battery",
        "power-saving",
        "locked",
        "rdp",
        "display-off",
    ];

    /// <summary>The actions a rule can name.</summary>
    public static readonly IReadOnlyList<string> Actions = ["keep", "mute", "pause", "stop"];

    /// <summary>
    /// Applies one <c>trigger=action</c> rule to <paramref name="settings"/>, copying
    /// rather than mutating it.
    /// </summary>
    /// <returns>The changed settings, or null with the reason it was refused.</returns>
    public static (PowerSettings? Settings, string? Error) Apply(PowerSettings settings, string spec)
    {
        // The limit of two keeps any later '=' in the action part, so "battery=pause=x" yields the
        // action "pause=x", which then fails to parse; TrimEntries lets "fullscreen = pause"
        // through.
        var parts = spec.Split('=', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
        {
            return (null, $"rule '{spec}' must look like trigger=action, e.g. fullscreen=pause");
        }
        // The action is checked before the trigger, so a spec that is wrong in both reports only
        // the bad action.
        if (!TryParseAction(parts[1], out var action))
        {
            return (null, $"unknown action '{parts[1]}' in '{spec}'; expected one of {string.Join(", ", Actions)}");
        }

        // Lower-casing and turning '_' into '-' makes "Power_Saving" match "power-saving"; several
        // aliases that are not in Triggers, such as "covered" or "lock", are also accepted.
        var updated = parts[0].ToLowerInvariant().Replace('_', '-') switch
        {
            "fullscreen" => settings with { OnFullscreen = action },
            "maximized" or "maximised" => settings with { OnMaximized = action },
            "focused" or "focus" => settings with { OnFocused = action },
            "covered" or "occluded" => settings with { OnOccluded = action },
            "battery" => settings with { OnBattery = action },
            "saver" or "power-saving" or "energy-saver" or "battery-saver" => settings with { OnPowerSaving = action },
            "locked" or "lock" => settings with { OnLocked = action },
            "remote" or "rdp" or "remote-desktop" => settings with { OnRemoteDesktop = action },
            "screen-off" or "display-off" or "monitor-off" => settings with { OnDisplayOff = action },
            _ => null,
        };
        // A null from the switch means no trigger name matched, and the message offers only the
        // canonical names.
        return updated is null
            ? (null, $"unknown trigger '{parts[0]}' in '{spec}'; expected one of {string.Join(", ", Triggers)}")
            : (updated, null);
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces; "free" is treated as Stop and "ignore" or
    /// "run" as KeepRunning.
    /// </summary>
    public static bool TryParseAction(string text, out PauseAction action)
    {
        switch (text.Trim().ToLowerInvariant())
        {
            case "keep" or "keeprunning" or "keep-running" or "run" or "ignore":
                action = PauseAction.KeepRunning;
                return true;
            case "mute":
                action = PauseAction.Mute;
                return true;
            case "pause":
                action = PauseAction.Pause;
                return true;
            case "stop" or "free":
                action = PauseAction.Stop;
                return true;
            default:
                // On failure the out value is still KeepRunning, so callers must check the return
                // value rather than the action.
                action = PauseAction.KeepRunning;
                return false;
        }
    }

    public static bool TryParseGpu(string text, out GpuPreference preference)
    {
        switch (text.Trim().ToLowerInvariant())
        {
            case "auto":
                preference = GpuPreference.Auto;
                return true;
            case "igpu" or "integrated" or "low-power" or "minimum-power":
                preference = GpuPreference.Integrated;
                return true;
            case "dgpu" or "discrete" or "high-performance":
                preference = GpuPreference.Discrete;
                return true;
            default:
                // On failure the out value is Integrated, the same as the PowerSettings default
                // Gpu.
                preference = GpuPreference.Integrated;
                return false;
        }
    }

    /// <summary>
    /// The coverage threshold is printed as a whole percentage through P0, and both fps caps appear
    /// as FpsCap/FpsCapOnBattery.
    /// </summary>
    public static string Describe(PowerSettings s)
        => $"fullscreen={Word(s.OnFullscreen)} maximized={Word(s.OnMaximized)} focused={Word(s.OnFocused)} " +
           $"occluded={Word(s.OnOccluded)}(>{s.OccludedCoverage:P0}) battery={Word(s.OnBattery)} " +
           $"power-saving={Word(s.OnPowerSaving)} locked={Word(s.OnLocked)} rdp={Word(s.OnRemoteDesktop)} " +
           $"display-off={Word(s.OnDisplayOff)} per-monitor={(s.PerMonitor ? "on" : "off")} " +
           $"fps={s.FpsCap}/{s.FpsCapOnBattery} on battery gpu={s.Gpu.ToString().ToLowerInvariant()}";

    /// <summary>
    /// Values outside the four named actions fall back to the enum's own name.
    /// </summary>
    private static string Word(PauseAction a) => a switch
    {
        PauseAction.KeepRunning => "keep",
        PauseAction.Mute => "mute",
        PauseAction.Pause => "pause",
        PauseAction.Stop => "stop",
        _ => a.ToString(),
    };
}
