using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Alvemex.Core.App;

namespace Alvemex.App;

/// <summary>
/// How the UI reaches the per-session Host. Here we only talk to it, and best-effort start it if it's down.
/// </summary>
public static class HostLink
{
    public static string HostExePath => Path.Combine(AppContext.BaseDirectory, "Alvemex.Host.exe");

    /// <summary>The library the app was started on with --library-root, handed on to a host it starts; null for the default.</summary>
    public static string? LibraryRoot { get; set; }

    public static bool IsRunning => HostIpcClient.IsHostRunning();

    public static bool ProcessExists()
    {
        var foundProcesses = Process.GetProcessesByName("Alvemex.Host");
        foreach (var process in foundProcesses)
        {
            process.Dispose();
        }

        // The array length is still valid after each Process object is disposed.
        return foundProcesses.Length > 0;
    }

    /// <summary>
    /// Make sure a host is up: start it if no host process exists, then wait for it to answer.
    /// </summary>
    public static string EnsureRunning()
    {
        if (IsRunning)
        {
            return "host running";
        }

        // Never spawn a second one over one that's present but not answering.
        if (!ProcessExists())
        {
            if (!File.Exists(HostExePath))
            {
                return $"host not found: {HostExePath}";
            }

            try
            {
                var start = new ProcessStartInfo(HostExePath)
                {
                    UseShellExecute = false,
                    CreateNoWindow  = true,
                    WindowStyle     = ProcessWindowStyle.Hidden,
                    WorkingDirectory = AppContext.BaseDirectory,
                };
                if (LibraryRoot is not null)
                {
                    start.ArgumentList.Add("--library-root");
                    start.ArgumentList.Add(LibraryRoot);
                }
                // Only the handle is released; the host keeps running.
                Process.Start(start)?.Dispose();
            }
            catch (Exception ex)
            {
                return $"could not start host: {ex.Message}";
            }
        }

        // Polls every 250 ms for up to 40 s, which blocks the calling thread for that long.
        var deadline = DateTime.UtcNow.AddSeconds(40);
        while (DateTime.UtcNow < deadline)
        {
            if (IsRunning)
            {
                return "host started";
            }

            Thread.Sleep(250);
        }

        // Host may still be loading and attaching; the pipe appears shortly after.
        return "host did not come up (attach can take a while after logon; try again)";
    }

    public static Task<IpcResponse> SendAsync(string command, Dictionary<string, string>? args = null)
    {
        // Runs on the thread pool so the blocking IPC send stays off the UI thread.
        return Task.Run(() =>
        {
            // Checks only that a process exists, not that it answers, so a present but hung host
            // still gets the request.
            if (!ProcessExists())
            {
                return IpcResponse.Failure("Alvemex host is not running");
            }

            return HostIpcClient.Send(new IpcRequest(command, args));
        });
    }

    public static Dictionary<string, string> Args(params (string Key, string Value)[] pairs)
    {
        // ToDictionary throws on a repeated key.
        return pairs.ToDictionary(p => p.Key, p => p.Value);
    }

    public static string? Str(JsonElement? data, string name)
    {
        if (data is { } d && d.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null)
        {
            // ToString gives the raw JSON text for numbers, booleans, objects and arrays.
            return v.ToString();
        }

        return null;
    }

    public static int Int(JsonElement? data, string name, int fallback = 0)
    {
        if (data is not { } d || !d.TryGetProperty(name, out var v))
        {
            return fallback;
        }

        return v.ValueKind switch
        {
            JsonValueKind.Number => v.TryGetInt32(out var n) ? n : fallback,
            JsonValueKind.String => int.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback,
            _ => fallback,
        };
    }

    public static bool Bool(JsonElement? data, string name)
    {
        if (data is not { } d || !d.TryGetProperty(name, out var v))
        {
            return false;
        }

        return v.ValueKind switch
        {
            JsonValueKind.True   => true,
            JsonValueKind.False  => false,
            JsonValueKind.String => bool.TryParse(v.GetString(), out var parsed) && parsed,
            _ => false,
        };
    }
}

/// <summary>
/// Paces restarts of the Host: attempt now if never, attempt again only after the cool-down for the
/// failures seen, back off on each failure, reset on success.
/// </summary>
public sealed class HostRestartGate
{
    private static readonly TimeSpan[] Backoff =
    {
        TimeSpan.Zero, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(60),
    };

    /// <summary>
    /// MinValue makes the first check pass, since the elapsed time is far larger than any gap.
    /// </summary>
    private DateTime _lastAttempt = DateTime.MinValue;
    private int _failures;

    /// <summary>True if a restart should be attempted now.</summary>
    public bool ShouldAttempt(DateTime nowUtc)
    {
        // The index is clamped to the last entry, so any failure count past the table keeps
        // waiting 60 s.
        var gap = Backoff[Math.Min(_failures, Backoff.Length - 1)];
        if (nowUtc - _lastAttempt < gap)
        {
            return false;
        }

        _lastAttempt = nowUtc;
        // Counted when the attempt is granted, so a restart that never calls Succeeded still
        // lengthens the next wait; the first attempt waits 0, then 5 s, 15 s, and 60 s from the
        // fourth failure on.
        _failures++;
        return true;
    }

    public void Succeeded()
    {
        _failures    = 0;
        // Clearing the timestamp as well lets the next failure be retried at once.
        _lastAttempt = DateTime.MinValue;
    }
}
