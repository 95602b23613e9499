using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using Alvemex.Core.Interop;

namespace Alvemex.Core.App;

/// <summary>One app per user, contacted with its own arguments.
///
/// Two instances of a wallpaper engine would fight over the same streams and windows. One instance
/// keeps the whole model (playlists, sessions, media) in one place.
///
/// Transport is a per-user named pipe: the winner needs the losers' command line, and a pipe makes
/// the loser→winner hop a round-trip (the loser waits for an acknowledgement before exiting), so the
/// winner's activation is not a lost race. The pipe is <see cref="PipeOptions.CurrentUserOnly"/>.</summary>
public sealed class SingleInstance : IDisposable
{
    /// <summary>Whoever owns the presenter and window: gets the losers' arguments (including a bare
    /// activation, an empty array) on the listener thread. Must marshal before touching UI.</summary>
    public event Action<string[]>? SecondInstance;

    public static readonly string DefaultName = Ipc.ForThisUser("alvemex-app");

    private readonly Semaphore _claim;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _stop = new();
    private Thread? _listener;

    /// <summary>True for the instance that may run.</summary>
    public bool IsFirst { get; }

    private SingleInstance(string name)
    {
        _pipeName = name;
        // A named kernel semaphore (SemaphoreSlim is process-local). WaitOne(0) takes the count
        // without blocking, so exactly one of two simultaneous launches gets it. The name is Local,
        // scoped to the logon session.
        _claim = new Semaphore(1, 1, $@"Local\{name}-claim");
        // The result is fixed for the object's lifetime; a loser never becomes first later, even
        // after the winner exits.
        IsFirst = _claim.WaitOne(0);
    }

    /// <summary>Tries to claim the slot; see <see cref="IsFirst"/>. An instance that didn't get it
    /// should <see cref="Signal"/> the first one and exit.</summary>
    public static SingleInstance Acquire(string? name = null) => new(name ?? DefaultName);

    /// <summary>Only the first instance listens. A request that arrives with no subscriber on
    /// <see cref="SecondInstance"/> is dropped, so subscribe, then start.</summary>
    public void StartListening()
    {
        if (!IsFirst) throw new InvalidOperationException("only the first instance listens");
        // A second call is a no-op, so only one listener thread ever exists.
        if (_listener is not null) return;
        _listener = new Thread(Listen) { IsBackground = true, Name = "alvemex-single-instance" };
        _listener.Start();
    }

    private void Listen()
    {
        // One instance per pipe at a time: a second client waits in the pipe queue while
        // we process this one, which serialises loser requests naturally.
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // The pipe is created anew each loop with a limit of one instance, so while one
                // request is handled a second client waits in Connect until the next loop.
                using var pipe = new NamedPipeServerStream(
                    _pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                // Dispose cancels this token, and the OperationCanceledException then ends the
                // loop.
                pipe.WaitForConnectionAsync(_stop.Token).GetAwaiter().GetResult();

                using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
                using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true)
                {
                    AutoFlush = true,
                };

                var line = Ipc.ReadRequestLine(reader, _stop.Token);
                // A null line means the client sent nothing usable or the wait was stopped; it
                // gets no ack and no event.
                if (line is null) continue;
                var args = Array.Empty<string>();
                // Malformed JSON still raises SecondInstance with an empty array, which reads as a
                // bare activation.
                try { args = JsonSerializer.Deserialize<string[]>(line) ?? Array.Empty<string>(); }
                catch (JsonException) { /* bad client → empty request */ }

                // Ack first so the loser can exit knowing the winner has the request; the handler
                // runs after the ack.
                try { writer.WriteLine("ok"); }
                catch (IOException) { /* client gone; request may still have been delivered */ }

                // Raised on this background thread after the ack; a handler exception of a type
                // not caught below ends the thread and kills the process.
                SecondInstance?.Invoke(args);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (IOException) { /* client disconnected mid-write; keep listening */ }
        }
    }

    /// <summary>Losers: post the raw command line and wait briefly for the ack. Best effort: if the
    /// winner is mid-startup or the pipe can't be reached we still exit so we don't linger unheard.</summary>
    public static bool Signal(string[] args, string? name = null, int timeoutMs = 4000)
    {
        try
        {
            // Let the running instance bring its window to the foreground (ASFW_ANY).
            Win32.AllowSetForegroundWindow(-1);
            using var pipe = new NamedPipeClientStream(".", name ?? DefaultName,
                PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            // Throws TimeoutException if the winner is not listening within timeoutMs, for example
            // while it is still starting up.
            pipe.Connect(timeoutMs);

            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true)
            {
                AutoFlush = true,
            };
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
            // Escape-safe request line (array JSON). Empty array: a bare activation (double-click).
            var request = JsonSerializer.Serialize(args);
            writer.WriteLine(request);

            // A winner that closes without replying gives null, so Signal returns false.
            var reply = reader.ReadLine();
            return reply == "ok";
        }
        catch (TimeoutException) { return false; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    public void Dispose()
    {
        // Cancel first so the listener loop sees the stop flag once the wake-up connection below
        // unblocks it.
        _stop.Cancel();
        // Wake the listener out of WaitForConnection with a throwaway client so the thread can exit.
        if (_listener is not null && _listener.IsAlive)
        {
            try
            {
                using var wake = new NamedPipeClientStream(".", _pipeName,
                    PipeDirection.InOut, PipeOptions.CurrentUserOnly);
                // 200 ms is enough to unblock WaitForConnection; failure is ignored because
                // cancellation alone also ends the wait.
                wake.Connect(200);
            }
            catch (TimeoutException) { }
            catch (IOException) { }
        }

        // Only the winner holds a count; releasing from a loser would raise the count above its
        // maximum.
        if (IsFirst)
        {
            try { _claim.Release(); /* kernel count back to 1 */ }
            catch (SemaphoreFullException) { /* disposed without a matching release */ }
        }
        _claim.Dispose();
        _stop.Dispose();
    }
}
