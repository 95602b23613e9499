using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Alvemex.Core.Diagnostics;

namespace Alvemex.Host;

/// <summary>
/// Measures what the wallpaper costs every few seconds, off the render thread: RAM and CPU of this
/// process and every process it started, GPU engine time per adapter, and frames presented.
/// </summary>
/// <remarks>
/// The process tree is walked from one <see cref="ProcessTree.Snapshot"/> per sample, so browser
/// processes a web wallpaper starts are counted with the host. GPU time comes from the "GPU
/// Engine" performance counters, whose instance names carry the process id and the adapter LUID.
/// </remarks>
internal sealed class CostMeter : IDisposable
{
    /// <summary>How often a sample is taken.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    private readonly Func<long> _presentCount;
    private readonly Timer _timer;
    private readonly Dictionary<int, TimeSpan> _cpuBefore = new();
    private DateTime _before = DateTime.UtcNow;
    private long _presentsBefore;
    private nint _query, _gpuCounter;
    private int _sampling;
    private volatile CostSample? _latest;

    /// <summary>The most recent sample; null until the first interval has passed.</summary>
    public CostSample? Latest => _latest;

    /// <param name="presentCount">Frames presented so far; read from the timer's thread.</param>
    public CostMeter(Func<long> presentCount)
    {
        _presentCount = presentCount;
        _presentsBefore = presentCount();
        try
        {
            // A rate counter needs a first collection to measure the next one against.
            if (PdhOpenQueryW(null, 0, out _query) == 0
                && PdhAddEnglishCounterW(_query, @"\GPU Engine(*)\Utilization Percentage", 0, out _gpuCounter) == 0)
                PdhCollectQueryData(_query);
            else _gpuCounter = 0;
        }
        catch (DllNotFoundException)
        {
            _gpuCounter = 0;
        }
        Sample(first: true);
        _timer = new Timer(_ => Sample(first: false), null, Interval, Interval);
    }

    private void Sample(bool first)
    {
        // A slow sample is not doubled up by the next tick.
        if (Interlocked.Exchange(ref _sampling, 1) == 1) return;
        try
        {
            var now = DateTime.UtcNow;
            var tree = Tree();
            long ram = 0;
            var cpu = TimeSpan.Zero;
            var seen = new Dictionary<int, TimeSpan>();
            foreach (var pid in tree)
            {
                try
                {
                    using var process = Process.GetProcessById(pid);
                    ram += process.WorkingSet64;
                    var total = process.TotalProcessorTime;
                    seen[pid] = total;
                    // A process that appeared since the last sample is charged all its time.
                    cpu += total - _cpuBefore.GetValueOrDefault(pid, TimeSpan.Zero);
                }
                catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // Ended between the snapshot and this look.
                }
            }
            var gpu = Gpu(tree);
            var presents = _presentCount();
            var seconds = (now - _before).TotalSeconds;
            if (!first && seconds > 0)
            {
                _latest = new CostSample(ram,
                    Math.Max(0, cpu.TotalSeconds / seconds / Environment.ProcessorCount * 100),
                    gpu, (presents - _presentsBefore) / seconds, seen.Count);
            }
            _cpuBefore.Clear();
            foreach (var (pid, total) in seen) _cpuBefore[pid] = total;
            _before = now;
            _presentsBefore = presents;
        }
        finally
        {
            Volatile.Write(ref _sampling, 0);
        }
    }

    /// <summary>This process and everything descended from it.</summary>
    private static HashSet<int> Tree()
    {
        var tree = new HashSet<int> { Environment.ProcessId };
        var pairs = ProcessTree.Snapshot();
        // Repeated until nothing new joins, so grandchildren listed before their parents are found.
        bool grew;
        do
        {
            grew = false;
            foreach (var (pid, parent) in pairs)
                if (pid != parent && tree.Contains(parent) && tree.Add(pid)) grew = true;
        } while (grew);
        return tree;
    }

    /// <summary>
    /// Per adapter, the busiest engine (3D, video decode, copy…), its time summed over the tree's
    /// processes, which is how Task Manager reads a GPU's load.
    /// </summary>
    private Dictionary<long, double> Gpu(HashSet<int> tree)
    {
        var byAdapter = new Dictionary<long, double>();
        if (_gpuCounter == 0 || PdhCollectQueryData(_query) != 0) return byAdapter;
        uint size = 0;
        if (PdhGetFormattedCounterArrayW(_gpuCounter, PDH_FMT_DOUBLE, ref size, out _, 0) != PDH_MORE_DATA) return byAdapter;
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (PdhGetFormattedCounterArrayW(_gpuCounter, PDH_FMT_DOUBLE, ref size, out var count, buffer) != 0) return byAdapter;
            var byEngine = new Dictionary<(long Luid, string Engine), double>();
            var itemSize = Marshal.SizeOf<PDH_FMT_COUNTERVALUE_ITEM_W>();
            for (var i = 0; i < count; i++)
            {
                var item = Marshal.PtrToStructure<PDH_FMT_COUNTERVALUE_ITEM_W>(buffer + i * itemSize);
                if (item.CStatus != 0 || Marshal.PtrToStringUni(item.szName) is not { } name) continue;
                // e.g. pid_1234_luid_0x00000000_0x0000D1A5_phys_0_eng_3_engtype_VideoDecode
                var parts = name.Split('_');
                if (parts.Length < 11 || parts[0] != "pid" || !int.TryParse(parts[1], out var pid) || !tree.Contains(pid)) continue;
                if (!uint.TryParse(parts[3].AsSpan(2), NumberStyles.HexNumber, null, out var high)
                    || !uint.TryParse(parts[4].AsSpan(2), NumberStyles.HexNumber, null, out var low)) continue;
                var key = (((long)high << 32) | low, string.Join('_', parts[5..]));
                byEngine[key] = byEngine.GetValueOrDefault(key) + item.doubleValue;
            }
            foreach (var ((luid, _), load) in byEngine)
                byAdapter[luid] = Math.Max(byAdapter.GetValueOrDefault(luid), Math.Min(100, load));
            return byAdapter;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    public void Dispose()
    {
        _timer.Dispose();
        if (_query != 0) PdhCloseQuery(_query);
        _query = 0;
    }

    private const uint PDH_FMT_DOUBLE = 0x00000200;
    private const uint PDH_MORE_DATA = 0x800007D2;

    [StructLayout(LayoutKind.Sequential)]
    private struct PDH_FMT_COUNTERVALUE_ITEM_W
    {
        public nint szName;
        public uint CStatus;
        public double doubleValue;
    }

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQueryW(string? dataSource, nint userData, out nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhAddEnglishCounterW(nint query, string path, nint userData, out nint counter);

    [DllImport("pdh.dll")]
    private static extern uint PdhCollectQueryData(nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhGetFormattedCounterArrayW(nint counter, uint format, ref uint bufferSize, out uint itemCount, nint buffer);

    [DllImport("pdh.dll")]
    private static extern uint PdhCloseQuery(nint query);
}
