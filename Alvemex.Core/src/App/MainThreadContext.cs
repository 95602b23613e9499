using System.Collections.Concurrent;

namespace Alvemex.Core.App;

/// <summary>
/// A <see cref="SynchronizationContext"/> whose posted work runs only when the owning loop calls
/// <see cref="Drain"/>, on that loop's thread.
/// </summary>
public sealed class MainThreadContext : SynchronizationContext
{
    public static readonly MainThreadContext Instance = new();

    private readonly ConcurrentQueue<(SendOrPostCallback Callback, object? State)> _queue = new();
    // Captured when the context is created, so Send can tell "this is the loop"
    // from "this is a stranger who needs to wait for the loop".
    private readonly int _threadId = Environment.CurrentManagedThreadId;

    public override void Post(SendOrPostCallback d, object? state) => _queue.Enqueue((d, state));

    public override void Send(SendOrPostCallback d, object? state)
    {
        // On the loop thread the callback runs inline; queuing and waiting there would deadlock,
        // since Drain could never run.
        if (Environment.CurrentManagedThreadId == _threadId) { d(state); return; }
        using var done = new ManualResetEventSlim();
        Exception? error = null;
        Post(_ => { try { d(state); } catch (Exception ex) { error = ex; } finally { done.Set(); } }, null);
        done.Wait();
        // An exception from the callback is rethrown on the waiting thread, as a plain Send would
        // do.
        if (error is not null) throw error;
    }

    public void Drain()
    {
        while (_queue.TryDequeue(out var item)) item.Callback(item.State);
    }

    /// <summary>
    /// Copies return the same instance, so every captured context feeds the one queue.
    /// </summary>
    public override SynchronizationContext CreateCopy() => this;
}
