using System.Diagnostics;
using System.Text;
using Alvemex.Core.Diagnostics;

namespace Alvemex.App;

/// <summary>
/// Where the time goes between launch and the first frame of the window. Each step marks
/// itself with the time since the process started; the whole list is written to the log
/// once, when the window has first drawn.
/// </summary>
public static class BootTrace
{
    private static readonly List<(string Step, double Milliseconds)> Marks = new();
    private static readonly object Gate = new();

    /// <summary>When Windows started this process, in local time as Process reports it.</summary>
    private static readonly DateTime Started = Process.GetCurrentProcess().StartTime;

    /// <summary>Records one step, timed from the start of the process.</summary>
    public static void Mark(string step)
    {
        double elapsed = (DateTime.Now - Started).TotalMilliseconds;
        lock (Gate) Marks.Add((step, elapsed));
    }

    /// <summary>
    /// Writes the steps marked so far as one log line and forgets them, so a second call
    /// writes nothing twice.
    /// </summary>
    public static void Dump()
    {
        List<(string Step, double Milliseconds)> marks;
        lock (Gate)
        {
            if (Marks.Count == 0) return;
            marks = new List<(string Step, double Milliseconds)>(Marks);
            Marks.Clear();
        }
        var line = new StringBuilder("boot:");
        foreach (var (step, ms) in marks) line.Append($" {step} +{ms:0}ms;");
        DiagnosticLog.Write(line.ToString().TrimEnd(';'));
    }
}
