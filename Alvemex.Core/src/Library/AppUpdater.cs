using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace Alvemex.Core.Library;

/// <summary>
/// Keeps Alvemex itself current: asks the update feed for the newest release, downloads its
/// installer into <see cref="Directory"/> only when it is newer and verifies, and starts that
/// installer when the person says so. The rules are <see cref="AppUpdate"/>'s.
/// </summary>
/// <remarks>
/// Nothing is trusted until it verifies: the feed must give the installer's sha256, and a
/// download that does not hash to it is deleted, never staged. The staged file is hashed again
/// before it is started, since anything could have replaced it in the meantime.
/// </remarks>
public static class AppUpdater
{
    /// <summary>The most the feed document may amount to; a real one is a few hundred bytes.</summary>
    private const long MaxFeedBytes = 1024 * 1024;

    private const string PendingFileName = "pending.json";
    private const string SkippedFileName = "skipped";
    private const string StampFileName = "app.checked";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>Where updates are staged: %LOCALAPPDATA%\Alvemex\updates.</summary>
    public static string Directory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alvemex", "updates");

    /// <summary>The version of this Alvemex, as its build names it ("1.4.2"), without any source suffix.</summary>
    public static string RunningVersion
    {
        get
        {
            var assembly = typeof(AppUpdater).Assembly;
            var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational)) return informational.Split('+')[0];
            return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        }
    }

    /// <summary>
    /// The update waiting in <paramref name="directory"/>: newer than <paramref name="runningVersion"/>,
    /// not skipped, and its installer still there. Null otherwise. Reads two small files; no network.
    /// </summary>
    public static PendingUpdate? Pending(string directory, string runningVersion)
    {
        try
        {
            var path = Path.Combine(directory, PendingFileName);
            if (!File.Exists(path)) return null;
            var pending = JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(path), Json);
            if (pending is null || !AppUpdate.ShouldOffer(pending.Version, runningVersion, Skipped(directory))) return null;
            return File.Exists(pending.InstallerPath) ? pending : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Never offer <paramref name="version"/> again. Its staged installer is removed; a later
    /// version is offered as usual.
    /// </summary>
    public static void Skip(string directory, string version)
    {
        System.IO.Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, SkippedFileName), version.Trim());
        try
        {
            var path = Path.Combine(directory, PendingFileName);
            if (File.Exists(path) && JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(path), Json) is { } pending
                && pending.Version == version)
            {
                File.Delete(pending.InstallerPath);
                File.Delete(path);
            }
        }
        catch { /* a file still held is removed by the next check */ }
    }

    /// <summary>
    /// Starts the staged installer once it hashes again to what the feed promised. The process,
    /// or null and why it was not started.
    /// </summary>
    public static (Process? Installer, string? Why) Launch(PendingUpdate update)
    {
        try
        {
            if (!File.Exists(update.InstallerPath)) return (null, "the downloaded installer is gone; check for updates again");
            if (WallpaperLibrary.HashFile(update.InstallerPath) != update.Sha256.ToLowerInvariant())
            {
                File.Delete(update.InstallerPath);
                return (null, "the downloaded installer has changed since it was checked, so it was deleted; check for updates again");
            }
            var installer = Process.Start(new ProcessStartInfo(update.InstallerPath)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(update.InstallerPath)!,
            });
            return installer is null ? (null, "the installer did not start") : (installer, null);
        }
        catch (Exception e)
        {
            return (null, "the installer could not be started: " + e.Message);
        }
    }

    /// <summary>
    /// When the feed was last asked, or null when it never has been. Read off the stamp file,
    /// with no network.
    /// </summary>
    public static DateTime? LastCheck(string directory)
    {
        try
        {
            var path = Path.Combine(directory, StampFileName);
            return File.Exists(path) ? ToolUpdate.ReadStamp(File.ReadAllText(path)) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Asks <paramref name="feed"/> for the newest release and, when it is newer than this one,
    /// not skipped and verifies, stages its installer. Returns the version now waiting to be
    /// installed, staged by this check or an earlier one, or null when there is none. Every
    /// outcome is logged; never throws.
    /// </summary>
    /// <param name="feed">The feed's address (the host's <c>--update-feed</c>). Without one nothing is asked.</param>
    /// <param name="prefix">
    /// The address the installer must be fetched from begins with this. Null: the folder the feed is in.
    /// </param>
    public static async Task<string?> RunAsync(string? feed, string? prefix)
    {
        if (string.IsNullOrWhiteSpace(feed))
            return Log(null, "app update: no update feed is set, so nothing was checked");

        var directory = Directory;
        var incoming = "";
        try
        {
            System.IO.Directory.CreateDirectory(directory);
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

            string text;
            using (var response = await http.GetAsync(feed, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                using var buffer = new MemoryStream();
                await CopyBoundedAsync(await response.Content.ReadAsStreamAsync().ConfigureAwait(false), buffer, MaxFeedBytes, feed, default).ConfigureAwait(false);
                text = System.Text.Encoding.UTF8.GetString(buffer.ToArray());
            }

            var release = AppUpdate.ReadRelease(text);
            if (release is null) return Log(null, "app update: the feed at " + feed + " could not be read");
            if (AppUpdate.Refusal(release, feed, prefix) is { } refusal) return Log(null, "app update: refused: " + refusal);
            if (!AppUpdate.ShouldOffer(release.Version, RunningVersion, Skipped(directory)))
                return Log(null, $"app update: nothing to offer (running {RunningVersion}, newest {release.Version})");

            var installer = Path.Combine(directory, AppUpdate.InstallerFileName(release.Version));
            if (Pending(directory, RunningVersion) is { } waiting && waiting.Version == release.Version
                && WallpaperLibrary.HashFile(waiting.InstallerPath) == release.Sha256)
                return Log(release.Version, "app update: " + release.Version + " is already downloaded");

            incoming = installer + ".incoming";
            await ToolUpdater.DownloadAsync(release.InstallerUrl, incoming, default).ConfigureAwait(false);
            if (WallpaperLibrary.HashFile(incoming) != release.Sha256)
                return Log(null, "app update: the installer does not match the sha256 the feed gave, so it was deleted");

            // Verified: only now does it become the staged installer, and older ones go.
            File.Move(incoming, installer, overwrite: true);
            foreach (var old in System.IO.Directory.EnumerateFiles(directory, "Alvemex-*-setup.exe"))
            {
                if (!string.Equals(old, installer, StringComparison.OrdinalIgnoreCase))
                    try { File.Delete(old); } catch { }
            }
            var pending = new PendingUpdate(release.Version, release.Notes, installer, release.Sha256);
            var pendingPath = Path.Combine(directory, PendingFileName);
            File.WriteAllText(pendingPath + ".tmp", JsonSerializer.Serialize(pending, Json));
            File.Move(pendingPath + ".tmp", pendingPath, overwrite: true);
            return Log(release.Version, "app update: " + AppUpdate.ReadySentence(release.Version));
        }
        catch (Exception e)
        {
            return Log(null, "app update: not checked: " + e.Message);
        }
        finally
        {
            try { if (incoming.Length > 0 && File.Exists(incoming)) File.Delete(incoming); } catch { }
            // Checked whatever the outcome, so the next check waits its turn.
            try { File.WriteAllText(Path.Combine(directory, StampFileName), ToolUpdate.FormatStamp(DateTime.UtcNow)); } catch { }
        }
    }

    /// <summary>
    /// Copies <paramref name="source"/> to <paramref name="destination"/> and refuses (throws
    /// <see cref="InvalidDataException"/>) once more than <paramref name="maxBytes"/> would be
    /// written, so a response that keeps sending cannot fill the disk. Nothing past the bound is written.
    /// </summary>
    public static async Task CopyBoundedAsync(Stream source, Stream destination, long maxBytes, string url, CancellationToken ct)
    {
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            total += read;
            if (total > maxBytes)
                throw new InvalidDataException($"{url} sent more than {maxBytes} bytes, more than it can be");
            await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
        }
    }

    /// <summary>The version the person said not to offer again, or null.</summary>
    private static string? Skipped(string directory)
    {
        var path = Path.Combine(directory, SkippedFileName);
        return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }

    /// <summary>Logs why, and answers <paramref name="result"/> or, without one, the update an earlier check left waiting.</summary>
    private static string? Log(string? result, string message)
    {
        Diagnostics.DiagnosticLog.Write(message);
        return result ?? Pending(Directory, RunningVersion)?.Version;
    }
}
