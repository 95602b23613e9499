namespace Alvemex.Core.Desktop;

using System;
using System.Collections.Generic;
using System.Linq;

public readonly record struct MonitorBinding(MonitorInfo Monitor, string? SavedKey, MonitorMatch Quality)
{
    public bool Found { get => Quality != MonitorMatch.None; }

    /// <summary>
    /// Only connector fallbacks carry a note; exact and unfound bindings give null.
    /// </summary>
    public string? Note { get => Quality == MonitorMatch.SameDevice ? Monitor.DeviceName + " changed size or orientation since its wallpaper was saved; the wallpaper followed it" : null; }
}

public static class MonitorIdentity
{
    /// <summary>The connector prefix of a saved identity ("DISPLAY2|2560x1440" to "DISPLAY2"),
    /// or null when the key has no size suffix to strip.</summary>
    public static string? DeviceNameOf(string stableId)
    {
        if (string.IsNullOrEmpty(stableId)) return null;
        var split = stableId.IndexOf('|');
        // A '|' at index 0 is treated like no separator, so "|800x600" yields null, not an empty
        // name.
        return split > 0 ? stableId[..split] : null;
    }

    /// <summary>Binds present monitors to saved identity keys. A monitor whose exact device|size
    /// key is saved matches exactly; failing that, one whose connector was saved under a
    /// different size matches by connector, marked SameDevice so the shell can say so. Anything
    /// else stays unfound. Keys are consumed as used, so two monitors can never claim one
    /// identity.</summary>
    public static IReadOnlyList<MonitorBinding> Resolve(IReadOnlyCollection<string> savedKeys, IReadOnlyList<MonitorInfo> present)
    {
        // Every monitor starts unfound so the result keeps the order and count of present; keys
        // are copied so removals never touch the caller's collection.
        var bound = present.Select(m => new MonitorBinding(m, null, MonitorMatch.None)).ToArray();
        var remaining = new List<string>(savedKeys);

        // Exact matches run first over all monitors, so a connector fallback can never take a key
        // another monitor owns exactly.
        for (var i = 0; i < bound.Length; i++)
        {
            var monitor = bound[i].Monitor;
            var key = monitor.StableId;
            // Remove drops a single occurrence, so a duplicated saved key can bind at most as many
            // monitors as it appears.
            if (!remaining.Remove(key)) continue;
            bound[i] = bound[i] with { SavedKey = key, Quality = MonitorMatch.Exact };
        }

        for (var i = 0; i < bound.Length; i++)
        {
            if (bound[i].Found) continue;
            var monitor = bound[i].Monitor;
            var device = monitor.DeviceName;
            // Keys without a '|' give a null connector and so never match here.
            var candidates = remaining.Where(k => DeviceNameOf(k) == device).ToList();
            // Only an unambiguous match: two saved sizes under one connector is a
            // same-connector swap (M1 and M2 exchanging sizes), and guessing there can
            // transplant one monitor's wallpaper onto the other, so that case stays unfound.
            if (candidates.Count != 1) continue;
            remaining.Remove(candidates[0]);
            bound[i] = bound[i] with { SavedKey = candidates[0], Quality = MonitorMatch.SameDevice };
        }

        return bound;
    }

    /// <summary>Value saved for a present monitor under its exact key, else its connector key.</summary>
    public static bool TryValue<T>(IReadOnlyDictionary<string, T> saved, IReadOnlyList<MonitorInfo> present, MonitorInfo monitor, out T value)
    {
        // A monitor with no binding leaves value at its default and returns false.
        value = default!;
        if (saved.Count == 0) return false;
        // Monitors are matched on connector and size rather than by index, since Resolve is rerun
        // here against the whole present list.
        var binding = Resolve(saved.Keys.ToList(), present).FirstOrDefault(b => b.Monitor.DeviceName == monitor.DeviceName && b.Monitor.StableId == monitor.StableId);
        return binding.SavedKey is not null && saved.TryGetValue(binding.SavedKey, out value!);
    }
}
