using System.Globalization;

namespace Alvemex.Host;

/// <summary>
/// What the wallpaper cost over one metering interval: the process and the helpers it started
/// (the browser processes behind a web wallpaper among them).
/// </summary>
/// <param name="RamBytes">Working set of the whole process tree.</param>
/// <param name="CpuPercent">Share of the whole machine's CPU time, all cores counted as 100%.</param>
/// <param name="GpuPercentByAdapter">Busiest engine's share on each adapter the tree used, by adapter LUID.</param>
/// <param name="Fps">Frames presented per second.</param>
/// <param name="Processes">How many processes the tree held.</param>
internal sealed record CostSample(
    long RamBytes,
    double CpuPercent,
    IReadOnlyDictionary<long, double> GpuPercentByAdapter,
    double Fps,
    int Processes)
{
    /// <summary>
    /// One line, e.g. "RAM 182 MB in 3 processes, CPU 1.4%, GPU 3.0% on Intel(R) UHD Graphics 630, 30.0 fps".
    /// Adapters are named through <paramref name="adapterName"/> when given, else by LUID.
    /// </summary>
    public string Describe(Func<long, string>? adapterName)
    {
        var culture = CultureInfo.InvariantCulture;
        var gpu = GpuPercentByAdapter.Count == 0
            ? "GPU idle"
            : string.Join(", ", GpuPercentByAdapter.OrderByDescending(g => g.Value).Select(g =>
                string.Format(culture, "GPU {0:0.0}% on {1}", g.Value, adapterName?.Invoke(g.Key) ?? $"adapter {g.Key:X}")));
        return string.Format(culture, "RAM {0:0} MB in {1} process{2}, CPU {3:0.0}%, {4}, {5:0.0} fps",
            RamBytes / (1024.0 * 1024.0), Processes, Processes == 1 ? "" : "es", CpuPercent, gpu, Fps);
    }
}
