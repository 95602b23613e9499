using Alvemex.Core.Desktop;

namespace Alvemex.Core;

/// <summary>
/// What is on the desktop right now: a default, plus one wallpaper per monitor that asked for its own.
///
/// Which one a monitor shows is worked out against the monitors that are actually plugged in — see
/// <see cref="Bind"/>. A monitor with no wallpaper of its own plays <see cref="Shared"/>.
///
/// The saved keys stay in here whether or not their monitors are plugged in, so a monitor that comes
/// back gets its own wallpaper again. Identity is resolved against the whole arrangement and not the
/// individual monitor — see <see cref="MonitorIdentity"/>.
/// </summary>
public readonly record struct SessionContent(
    WallpaperContent Shared,
    IReadOnlyDictionary<string, WallpaperContent>? ByMonitor = null)
{
    public static readonly SessionContent None = new(WallpaperContent.None);

    public SessionContent With(string stableId, WallpaperContent content)
    {
        // The map is copied instead of mutated, so earlier values of this record keep their own
        // overrides.
        var next = ByMonitor == null
            ? new Dictionary<string, WallpaperContent>()
            : new Dictionary<string, WallpaperContent>(ByMonitor);
        next[stableId] = content;
        return this with { ByMonitor = next };
    }

    public SessionContent Without(string stableId)
    {
        if (ByMonitor == null || !ByMonitor.ContainsKey(stableId)) return this;
        var next = new Dictionary<string, WallpaperContent>(ByMonitor);
        next.Remove(stableId);
        // The map goes back to null once empty, so Bind takes its no-override path again.
        return this with { ByMonitor = next.Count == 0 ? null : next };
    }

    /// <summary>Replaces the default wallpaper; the per-monitor overrides stay.</summary>
    public SessionContent WithShared(WallpaperContent content) => this with { Shared = content };

    /// <summary>
    /// Which wallpaper each plugged-in monitor shows, keyed by its stable id — the same key the saved
    /// overrides use, so nothing maps one for the other.
    ///
    /// The saved keys are resolved against the monitors that are there now (see
    /// <see cref="MonitorIdentity.Resolve"/>), because a current monitor must never be lent a
    /// wallpaper assigned to another one.
    /// </summary>
    public IReadOnlyDictionary<string, WallpaperContent> Bind(IReadOnlyList<MonitorInfo> present)
    {
        var result = new Dictionary<string, WallpaperContent>(present.Count);
        // With no overrides every monitor takes the shared wallpaper and identity resolution is
        // skipped entirely.
        if (ByMonitor == null || ByMonitor.Count == 0)
        {
            foreach (var monitor in present) result[monitor.StableId] = Shared;
            return result;
        }

        // Saved keys are resolved against the whole present arrangement at once, so every present
        // monitor gets a binding even when no saved key is matched to it.
        foreach (var binding in MonitorIdentity.Resolve(ByMonitor.Keys.ToList(), present))
        {
            // A monitor with no matched key, or a key that has no entry, falls back to the shared
            // wallpaper, so every present monitor always gets a value.
            result[binding.Monitor.StableId] =
                binding.SavedKey != null && ByMonitor.TryGetValue(binding.SavedKey, out var chosen)
                    ? chosen : Shared;
        }

        return result;
    }

    /// <summary>True when every plugged-in monitor shows the same thing, so one shared playback can drive them all.</summary>
    public bool IsUniform(IReadOnlyList<MonitorInfo> present)
    {
        var bound = Bind(present);
        // Zero or one bound monitor is uniform by definition.
        if (bound.Count <= 1) return true;

        WallpaperContent? first = null;
        foreach (var content in bound.Values)
        {
            if (first == null) first = content;
            else if (!first.Value.Equals(content)) return false;
        }
        return true;
    }

    /// <summary>The distinct wallpapers among the plugged-in monitors, in monitor order.</summary>
    public IReadOnlyList<WallpaperContent> Distinct(IReadOnlyList<MonitorInfo> present)
    {
        var bound = Bind(present);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<WallpaperContent>();
        foreach (var monitor in present)
        {
            if (!bound.TryGetValue(monitor.StableId, out var content)) continue;
            // Duplicates are judged by source key alone, so two monitors showing the same source
            // with different sound settings count once, and the first in monitor order wins.
            if (seen.Add(content.SourceKey)) list.Add(content);
        }
        return list;
    }
}
