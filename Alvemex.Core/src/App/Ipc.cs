using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alvemex.Core.App;

public sealed record IpcResponse(bool Ok, string Message, JsonElement? Data = null)
{
    /// <summary>
    /// Data is serialized with the shared options, so its property names are camel-cased like the
    /// rest of the message.
    /// </summary>
    public static IpcResponse Success(string message = "ok", object? data = null) =>
        new(true, message, data is null ? null : JsonSerializer.SerializeToElement(data, Ipc.Json));

    public static IpcResponse Failure(string message) => new(false, message);
}

/// <summary>
/// The wire format and the helpers both ends of the pipe share.
/// </summary>
public static class Ipc
{
    /// <summary>
    /// Per user, so two users' hosts never share a pipe. Must match what every client computes.
    /// </summary>
    public static readonly string DefaultPipeName = ForThisUser("alvemex-host");

    public static string ForThisUser(string baseName)
    {
        using var identity = WindowsIdentity.GetCurrent();
        // Falls back to the user name when the identity has no SID, so both ends still derive the
        // same name.
        return baseName + "-" + (identity.User?.Value ?? Environment.UserName);
    }

    /// <summary>
    /// ReadLineAsync has no deadline of its own, so one peer that connects and says nothing would
    /// hold the pipe forever.
    /// </summary>
    public static readonly TimeSpan RequestReadTimeout = TimeSpan.FromSeconds(5);

    /// <summary>One line of JSON in each direction.</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Read one request line within <see cref="RequestReadTimeout"/>. Host's shutdown wins over the
    /// timeout, so quitting still quits while somebody holds a connection open.
    /// </summary>
    public static string? ReadRequestLine(StreamReader reader, CancellationToken stop)
    {
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(stop);
        bounded.CancelAfter(RequestReadTimeout);
        try { return reader.ReadLineAsync(bounded.Token).AsTask().GetAwaiter().GetResult(); }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested) { return null; }
    }

    public static string Serialize(IpcRequest r) => JsonSerializer.Serialize(r, Json);
    public static string Serialize(IpcResponse r) => JsonSerializer.Serialize(r, Json);
    /// <summary>
    /// Any parse error yields null, and the caller turns null into a "malformed" failure instead of
    /// throwing.
    /// </summary>
    public static IpcRequest? ParseRequest(string line) { try { return JsonSerializer.Deserialize<IpcRequest>(line, Json); } catch { return null; } }
    public static IpcResponse? ParseResponse(string line) { try { return JsonSerializer.Deserialize<IpcResponse>(line, Json); } catch { return null; } }
}

/// <summary>The long-lived end: one per host, publishing for as long as it is alive.</summary>
public sealed class HostIpcServer : IDisposable
{
    private readonly string _pipeName;
    private readonly Func<IpcRequest, IpcResponse> _handler;
    private readonly ConcurrentQueue<(IpcRequest Request, TaskCompletionSource<IpcResponse> Done)> _queue = new();
    private readonly CancellationTokenSource _stop = new();
    private Thread? _thread;

    public HostIpcServer(Func<IpcRequest, IpcResponse> handler, string? pipeName = null)
    {
        _handler = handler;
        _pipeName = pipeName ?? Ipc.DefaultPipeName;
    }

    public void Start()
    {
        _thread = new Thread(Listen) { IsBackground = true, Name = "Alvemex IPC" };
        _thread.Start();
    }

    /// <summary>Run every queued request on the calling thread. Returns how many ran.</summary>
    public int Pump()
    {
        var ran = 0;
        while (_queue.TryDequeue(out var item))
        {
            IpcResponse reply;
            // A throwing handler becomes a failed reply, so one bad request never stops the rest
            // of the queue or leaves its client waiting.
            try { reply = _handler(item.Request); }
            catch (Exception ex) { reply = IpcResponse.Failure(ex.GetType().Name + ": " + ex.Message); }
            item.Done.TrySetResult(reply);
            ran++;
        }
        return ran;
    }

    private void Listen()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // CurrentUserOnly restricts the pipe to the current user.
                using var pipe = new NamedPipeServerStream(
                    _pipeName, PipeDirection.InOut, 4, PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

                // Only shutdown cancels this wait; a cancelled wait raises
                // OperationCanceledException, which ends the loop.
                pipe.WaitForConnectionAsync(_stop.Token).GetAwaiter().GetResult();

                using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
                // No BOM, or the peer has to skip it before the JSON dialect accepts the line.
                using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };

                var line = Ipc.ReadRequestLine(reader, _stop.Token);
                // A silent or timed-out peer gets no reply; disposing the pipe drops it and the
                // loop opens a fresh instance.
                if (line is null) continue;

                var request = Ipc.ParseRequest(line);
                IpcResponse reply;
                if (request is null) reply = IpcResponse.Failure("malformed request");
                else
                {
                    // Continuations run asynchronously so that TrySetResult inside Pump never runs
                    // listener code on the main thread.
                    var done = new TaskCompletionSource<IpcResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
                    _queue.Enqueue((request, done));
                    // Waits at most 30 seconds for the main thread's Pump; after that the client
                    // gets "host busy" while the request stays queued and may still run later with
                    // nobody reading the reply.
                    reply = done.Task.Wait(TimeSpan.FromSeconds(30)) ? done.Task.Result : IpcResponse.Failure("host busy");
                }

                writer.WriteLine(Ipc.Serialize(reply));
                // Without this Dispose can drop a flushed-looking reply before the client has read it.
                pipe.WaitForPipeDrain();
            }
            catch (OperationCanceledException) { break; }
            catch { Thread.Sleep(100); }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // The join is bounded, so disposal returns within about a second even if the listener is
        // stuck in a blocking step.
        _thread?.Join(TimeSpan.FromSeconds(1));
    }
}

/// <summary>The one-shot end. Always connects to what is already there; it runs nothing itself.</summary>
public static class HostIpcClient
{
    public static bool IsHostRunning(string? pipeName = null)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", pipeName ?? Ipc.DefaultPipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            // A successful connect occupies one server instance briefly; the host sees an empty
            // request and drops it.
            pipe.Connect(200);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Send one request and wait for its reply. Never throws: a dead host is an answer, not an error.</summary>
    public static IpcResponse Send(IpcRequest request, int timeoutMs = 5000, string? pipeName = null)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", pipeName ?? Ipc.DefaultPipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            pipe.Connect(timeoutMs);

            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);

            writer.WriteLine(Ipc.Serialize(request));
            var read = reader.ReadLineAsync();
            // The same timeout bounds connecting and answering, so the total wait can reach twice
            // timeoutMs.
            if (!read.Wait(timeoutMs)) return IpcResponse.Failure("host did not answer in time");
            var line = read.Result;
            return (line is null ? null : Ipc.ParseResponse(line)) ?? IpcResponse.Failure("malformed reply");
        }
        catch (TimeoutException)
        {
            return IpcResponse.Failure("Alvemex host is not running");
        }
        catch (Exception ex)
        {
            return IpcResponse.Failure(ex.Message);
        }
    }
}
