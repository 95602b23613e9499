using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text.Json;
using Vortice.Direct3D11;
using Alvemex.Core;
using Alvemex.Core.App;
using Alvemex.Core.Desktop;
using Alvemex.Core.Diagnostics;
using Alvemex.Core.Library;
using Alvemex.Core.Playback;
using Alvemex.Core.Rendering;

// The wallpaper process. Everything the person sees as a wallpaper happens here;
// the app may be closed, crashed, updating or restarting.
static partial class Program
{
    // The wallpaper process stays a background host: it has no UI of its own. When a
    // developer or the tray asks it to describe itself it borrows the spawning console;
    // when the app spawns it there is no console and these calls are no-ops.
    const int AttachParentProcess = -1;

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool AttachConsole(int processId);

    static void AttachParentConsole()
    {
        // Only touch console streams when not redirected; otherwise Console.Out throws.
        if (Console.IsOutputRedirected || Console.IsErrorRedirected) return;
        // Fails when there is no parent console, as when the app spawns the host; the streams are
        // then left as they were.
        if (!AttachConsole(AttachParentProcess)) return;

        try
        {
            // After attaching, the existing Console writers still point at the old handles, so
            // fresh auto-flushing writers are made over the attached streams.
            var stdout = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
            var stderr = new StreamWriter(Console.OpenStandardError()) { AutoFlush = true };
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
        catch (IOException)
        {
            // Non-console redirects can fail even after a successful attach request.
        }
    }

    [STAThread]
    static int Main(string[] args)
    {
        AttachParentConsole();
        // Install the main-thread sync context before any code reads it.
        SynchronizationContext.SetSynchronizationContext(MainThreadContext.Instance);
        // The main-thread context is installed before Run, so awaits inside Run resume on this
        // thread.
        return Run(args);
    }

    static void Log(string message)
    {
        Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {message}");
        DiagnosticLog.Write(message);
    }

    /// <summary>
    /// Returns the upper middle for an even count, e.g. [1,2,3,4] gives 3; sorts a copy so the
    /// caller's list keeps its order, and throws on an empty list.
    /// </summary>
    static double Med(List<double> xs)
    {
        var s = xs.ToList();
        s.Sort();
        return s[s.Count / 2];
    }

    /// <summary>
    /// Paths that cannot be normalised come back unchanged so comparisons still run; null stays
    /// null.
    /// </summary>
    static string? Full(string? p) { try { return p == null ? null : Path.GetFullPath(p); } catch { return p; } }

    /// <summary>
    /// Put the library window in front of whatever the person is looking at.
    /// It raises the already-running window over their screen; if the window is
    /// somehow not running, the app is started again.
    /// </summary>
    static void ShowInterface()
    {
        try
        {
            // Signalling the running interface is tried first so a second copy of the app is never
            // started when one is already up.
            if (SingleInstance.Signal(Array.Empty<string>())) { Log("opened existing Alvemex interface from tray"); return; }

            string appExe = Path.Combine(AppContext.BaseDirectory, "Alvemex.App.exe");
            if (!File.Exists(appExe)) { Log("could not open interface: app not found at " + appExe); return; }

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(appExe)
            {
                UseShellExecute = true,
                WorkingDirectory = AppContext.BaseDirectory
            });
            Log("started Alvemex interface from tray");
        }
        catch (Exception e) { Log("could not open interface: " + e.Message); }
    }
}
