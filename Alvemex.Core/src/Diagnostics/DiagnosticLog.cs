using System.Text;

namespace Alvemex.Core.Diagnostics;

/// <summary>
/// The session log: one file per run under %LOCALAPPDATA%\Alvemex\logs, so what a process
/// did is still readable after it has gone, including from the screensaver, which Windows
/// never lets show anything.
/// </summary>
/// <remarks>
/// Nothing is written until <see cref="Start(string, string?)"/> has named the session: a
/// process that never starts a log (a library command, a test) leaves no file behind, and
/// <see cref="Write"/> before that is a no-op rather than an error. Every line goes through
/// <see cref="Redact.Secrets"/> first, and starting a session removes the logs that
/// <see cref="LogRetention"/> says have aged out. Safe to call from any thread.
/// </remarks>
public static class DiagnosticLog
{
    /// <summary>How many days a session log is kept after it was last written.</summary>
    public const int KeepDays = 14;

    private static readonly object Gate = new();
    private static StreamWriter? _writer;
    private static bool _catching;

    /// <summary>Beside settings.json and the library, under LocalApplicationData.</summary>
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alvemex", "logs");

    /// <summary>
    /// Opens a new log for this session, named after <paramref name="session"/> and the start
    /// time, and writes a first line saying what started, with <paramref name="detail"/> when
    /// given. A second call closes the first file and opens another. A log that cannot be
    /// opened leaves logging off; it never stops the caller.
    /// </summary>
    public static void Start(string session, string? detail = null)
    {
        lock (Gate)
        {
            try
            {
                _writer?.Dispose();
                _writer = null;
                Directory.CreateDirectory(Folder);
                RemoveExpired(DateTime.UtcNow);
                var path = Path.Combine(Folder,
                    $"{session}-{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");
                // Shared for reading, so a diagnostics bundle or a person can read the file while
                // this process still writes it; every line is flushed so a crash loses nothing.
                var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            }
            catch
            {
                // No log is a loss of diagnostics, not of the wallpaper.
                _writer = null;
            }
        }

        Write($"{session} started: {Environment.OSVersion}, .NET {Environment.Version}, pid {Environment.ProcessId}"
              + (string.IsNullOrWhiteSpace(detail) ? "" : ", " + detail));
    }

    /// <summary>
    /// Writes unhandled exceptions, and task exceptions nobody observed, to the log before the
    /// process goes. Hooked once however often it is called.
    /// </summary>
    public static void CatchCrashes()
    {
        lock (Gate)
        {
            if (_catching) return;
            _catching = true;
        }
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Write((e.IsTerminating ? "crash: " : "unhandled exception: ") + e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) =>
            Error("a background task failed and nobody looked", e.Exception);
    }

    /// <summary>One timestamped line, with credentials scrubbed. Nothing happens before Start.</summary>
    public static void Write(string message)
    {
        lock (Gate)
        {
            if (_writer is null) return;
            try
            {
                _writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.CurrentManagedThreadId}] {Redact.Secrets(message)}");
            }
            catch
            {
                // A full disk or a deleted folder must not turn logging into a failure.
            }
        }
    }

    /// <summary>What was being done when it failed, and the exception with its stack.</summary>
    public static void Error(string what, Exception error) => Write($"{what}: {error}");

    /// <summary>Deletes the session logs last written more than <see cref="KeepDays"/> ago.</summary>
    private static void RemoveExpired(DateTime nowUtc)
    {
        var logs = Directory.EnumerateFiles(Folder, "*.log")
            .Select(path => (path, File.GetLastWriteTimeUtc(path)))
            .ToList();
        foreach (var path in LogRetention.Expired(logs, KeepDays, nowUtc))
        {
            try { File.Delete(path); } catch { /* still open in another process; next start takes it */ }
        }
    }
}
