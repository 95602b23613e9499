using System.Net.Http;
using System.Security.Cryptography;

namespace Alvemex.Core.Library;

/// <summary>
/// What a check did, so the user hears it instead of finding out later.
/// </summary>
/// <param name="Installed">True when a new build was put in place.</param>
/// <param name="Version">The version on disk after the check: the new one when
/// one was installed, the one already there when the check found it current.</param>
/// <param name="Problem">Why it failed, when it did.</param>
/// <param name="AlreadyCurrent">True when the installed build was the newest one,
/// which is the common answer and is not a failure.</param>
public sealed record ToolUpdateResult(bool Installed, string? Version, string? Problem, bool AlreadyCurrent = false)
{
    /// <summary>A new build is in place.</summary>
    public static ToolUpdateResult Ok(string version) => new(true, version, null);

    /// <summary>
    /// The installed build stayed where it was. <paramref name="problem"/> is why
    /// the check failed.
    /// </summary>
    public static ToolUpdateResult No(string? problem) => new(false, null, problem);

    /// <summary>The newest build was already in place.</summary>
    public static ToolUpdateResult Current(string version) => new(false, version, null, AlreadyCurrent: true);

    /// <summary>Whether this result reports a real failure rather than success.</summary>
    public bool Failed => !Installed && !AlreadyCurrent;

    /// <summary>
    /// Installed is tested first, so a result that is both installed and current reads as updated.
    /// </summary>
    public override string ToString() => Installed
        ? $"downloader updated to {Version}"
        : AlreadyCurrent
            ? $"downloader is already current ({Version})"
            : $"downloader not updated: {Problem}";
}

/// <summary>
/// Keeps the downloader current, in the background, and only when the download
/// verifies.
/// </summary>
/// <remarks>
/// <para>
/// yt-dlp has to be as fresh as YouTube, because YouTube changes the last
/// thing to change and breaks downloads until the extractors catch up. The
/// binary the app ships is whatever was newest when the app was built, so a
/// quiet update from here is the difference between downloads working and not.
/// </para>
/// <para>
/// Nothing is downloaded until the release is known, and nothing is trusted
/// until it verifies. The verification is the release's published SHA2-256SUMS
/// file and its signature: the RSA signature is checked against the key pinned
/// in this program, and then the executable is hashed and compared with what the
/// signed file says. The download alone is not trusted.
/// </para>
/// </remarks>
public static class ToolUpdater
{
    /// <summary>
    /// The most bytes one download may amount to. yt-dlp.exe, the largest thing
    /// fetched, is about 20 MB; 200 MB is far above that and far below what would
    /// fill a disk.
    /// </summary>
    public const long MaxDownloadBytes = 200L * 1024 * 1024;

    /// <summary>
    /// The file the executable is fetched into before anything moves it over the
    /// one in use, so a half-done download cannot be what the app starts on.
    /// </summary>
    const string IncomingFileName = "yt-dlp.exe.incoming";

    /// <summary>The release's signed checksum list, fetched beside the download.</summary>
    const string SumsFileName = "SHA2-256SUMS.incoming";

    /// <summary>Its RSA signature.</summary>
    const string SignatureFileName = "SHA2-256SUMS.sig.incoming";

    /// <summary>
    /// When the downloader was last checked against the network, or null when it
    /// never has been. Read straight off the stamp file, with no network.
    /// </summary>
    public static DateTime? LastCheck(string updateDirectory)
    {
        try
        {
            var path = Path.Combine(updateDirectory, ToolUpdate.StampFileName);
            // A file that exists but cannot be parsed is left to ReadStamp; any exception from
            // reading it ends as null below.
            return File.Exists(path) ? ToolUpdate.ReadStamp(File.ReadAllText(path)) : null;
        }
        catch
        {
            // Null means overdue, so a stamp that cannot be read leads to a check rather than to
            // skipping one.
            return null;
        }
    }

    /// <summary>
    /// Checks for a new build and, when there is one that verifies, puts it where
    /// the next start will look first.
    /// </summary>
    /// <param name="updateDirectory">
    /// Where the replacement lives, beside the executable. It is looked in before
    /// the shipped copy, so a file here is what the app starts on.
    /// </param>
    /// <param name="latestVersion">
    /// The newest version, asked separately so the version check and the file
    /// can be proved to agree. Null when none could be said.
    /// </param>
    /// <param name="download">
    /// Fetches an address to a destination. Isolated as a delegate so the flow
    /// can be checked without the network.
    /// </param>
    /// <param name="probeVersion">
    /// Runs a yt-dlp and returns its exit code and output, so a download can
    /// announce its own version rather than have one assumed of it.
    /// </param>
    /// <param name="inUse">
    /// The build that would start right now, before any update, so an update of
    /// the same version is no more attractive than not updating. Null when there
    /// is none.
    /// </param>
    /// <param name="signingKey">
    /// The key the release's checksum list must be signed with. Left out, the
    /// pinned one is used; a test passes its own, because the test key is not the
    /// project's and cannot be in the source.
    /// </param>
    public static async Task<ToolUpdateResult> UpdateAsync(
        string updateDirectory,
        Func<CancellationToken, Task<string?>> latestVersion,
        Func<string, string, CancellationToken, Task> download,
        Func<string, CancellationToken, Task<(int Code, string Output)>> probeVersion,
        string? inUse = null,
        CancellationToken ct = default,
        RSAParameters? signingKey = null)
    {
        var inPlace = Path.Combine(updateDirectory, YtDlpBinary.ExecutableName);
        var incoming = Path.Combine(updateDirectory, IncomingFileName);
        var sums = Path.Combine(updateDirectory, SumsFileName);
        var signature = Path.Combine(updateDirectory, SignatureFileName);
        try
        {
            Directory.CreateDirectory(updateDirectory);

            string? latest;
            // Cancellation is let through to the caller, while any other failure becomes an
            // ordinary not-updated result.
            try { latest = await latestVersion(ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { return ToolUpdateResult.No(ex.Message); }
            if (latest is null)
            {
                // Without a version there is nothing to compare against or to fetch.
                return ToolUpdateResult.No("the releases page did not name a version");
            }

            // What would start right now, asked of the build itself rather than
            // believed of a file name: a download of the same version is no more
            // attractive than not downloading at all.
            string? current = null;
            // The build passed in is preferred to the update directory's copy, because the shipped
            // copy may be what actually starts when no update has been installed yet.
            var running = inUse ?? inPlace;
            if (File.Exists(running))
            {
                var probe = await probeVersion(running, ct).ConfigureAwait(false);
                // A probe that fails leaves current null, and a null current compares as older
                // than any version, so an unreadable build is treated as replaceable rather than
                // blocking updates.
                if (probe.Code == 0) current = probe.Output.Trim();
            }
            if (!ToolUpdate.IsNewer(latest, current))
            {
                // When the build in use could not be probed, the latest version stands in for the
                // one reported.
                return ToolUpdateResult.Current(current ?? latest);
            }

            // The checksum list and its signature are fetched first and checked
            // first, so a release that will not be believed is left undownloaded.
            try
            {
                await download(ToolUpdate.SumsUrlFor(latest), sums, ct).ConfigureAwait(false);
                await download(ToolUpdate.SignatureUrlFor(latest), signature, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { return ToolUpdateResult.No(ex.Message); }
            if (!File.Exists(sums) || !File.Exists(signature))
            {
                return ToolUpdateResult.No("the release's checksum list or its signature did not download");
            }

            var sumsBytes = File.ReadAllBytes(sums);
            if (!YtDlpSignature.Verify(sumsBytes, File.ReadAllBytes(signature), signingKey ?? YtDlpSignature.Key))
            {
                return ToolUpdateResult.No("the release's checksum list is not signed by yt-dlp's key (AC0CBBE6848D6A873464AF4E57CF65933B5A7581)");
            }
            // The expected hash comes only from the list whose signature just passed; reading it
            // before the check would let an unsigned list name any file as good.
            var expected = YtDlpSignature.HashFor(sumsBytes, "yt-dlp.exe");
            if (expected is null)
            {
                return ToolUpdateResult.No("the signed checksum list does not name yt-dlp.exe");
            }

            try { await download(ToolUpdate.DownloadUrlFor(latest), incoming, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { return ToolUpdateResult.No(ex.Message); }
            if (!File.Exists(incoming)) return ToolUpdateResult.No("the download produced no file");

            // What was fetched is hashed here and compared with the signed list.
            // Whether it is an executable at all is left to asking the build below.
            await using (var stream = File.OpenRead(incoming))
            {
                // Compared as lowercase hex, so the value from the signed list has to be in the
                // same form for an equal file to match.
                var actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
                if (actual != expected)
                {
                    return ToolUpdateResult.No("the download does not match the sha256 in yt-dlp's signed checksum list");
                }
            }

            var probeResult = await probeVersion(incoming, ct).ConfigureAwait(false);
            var announced = probeResult.Output.Trim();
            // The file's length and the probe's exit code and output are judged together; any one
            // of them failing rejects the download before the version is compared.
            var announceProblem = ToolUpdate.Accept(new FileInfo(incoming).Length, probeResult.Code, announced);
            if (announceProblem is not null) return ToolUpdateResult.No(announceProblem);
            // A probe that answers the same or an older version than the one in use is reported as
            // current, not installed, so a stale or replayed release can never replace a newer
            // build even when its hash verifies.
            if (!ToolUpdate.IsNewer(announced, current)) // it cannot move the app back
            {
                return ToolUpdateResult.Current(current ?? announced);
            }

            // Everything is proven. Only now does the update directory's copy change.
            File.Move(incoming, inPlace, overwrite: true);
            return ToolUpdateResult.Ok(announced);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return ToolUpdateResult.No(ex.Message);
        }
        finally
        {
            // Runs on every exit, including cancellation and each early return, so no partial
            // download, checksum list or signature is left to be mistaken for a verified file on a
            // later run.
            foreach (var path in new[] { incoming, sums, signature })
            {
                try { if (File.Exists(path)) File.Delete(path); } catch { /* nothing useful to do about a file the OS holds */ }
            }

            // Checked whatever the outcome, so the next check waits its turn.
            try { File.WriteAllText(Path.Combine(updateDirectory, ToolUpdate.StampFileName), ToolUpdate.FormatStamp(DateTime.UtcNow)); }
            catch { /* an unreadable stamp is an overdue one, which is the safe answer */ }
        }
    }

    /// <summary>
    /// Runs the check against the real network. Never throws.
    /// </summary>
    public static async Task<ToolUpdateResult> RunAsync(string? updateDirectory = null, CancellationToken ct = default)
    {
        ToolUpdateResult result = await UpdateAsync(
            updateDirectory ?? ToolBinary.UpdateDirectory,
            LatestVersionAsync,
            DownloadAsync,
            ProbeVersionAsync,
            YtDlpBinary.Locate(),
            ct).ConfigureAwait(false);
        // Every outcome is logged through ToString, whether it is an install, a current answer or
        // a failure.
        Diagnostics.DiagnosticLog.Write(result.ToString());
        return result;
    }

    /// <summary>
    /// The version the releases page names as newest, read off where it redirects.
    /// </summary>
    static async Task<string?> LatestVersionAsync(CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        using var request = new HttpRequestMessage(HttpMethod.Head,
            ToolUpdate.LatestUrl);
        // A HEAD request with only headers read is enough, since the version is taken from the
        // address the redirects end on, not from any body.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        // RequestUri on the response's request is the final address after redirects, for example a
        // URL ending in the release tag.
        return ToolUpdate.VersionFromLatestUrl(response.RequestMessage?.RequestUri);
    }

    /// <summary>
    /// Fetches a file, following the release's own redirect, and writes no more
    /// than <see cref="MaxDownloadBytes"/> of it.
    /// </summary>
    internal static async Task DownloadAsync(string url, string destination, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        // An error status throws here, before the destination file is created or truncated.
        response.EnsureSuccessStatusCode();
        await using var file = File.Create(destination);
        // The copy stops at MaxDownloadBytes, so a response that keeps sending cannot grow the
        // file past 200 MB.
        await AppUpdater.CopyBoundedAsync(
            await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false),
            file, MaxDownloadBytes, url, ct).ConfigureAwait(false);
    }

    /// <summary>Runs the downloader's own --version and returns its exit code and output.</summary>
    static async Task<(int Code, string Output)> ProbeVersionAsync(string exe, CancellationToken ct)
    {
        try
        {
            var info = new System.Diagnostics.ProcessStartInfo(exe, "--version")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var process = System.Diagnostics.Process.Start(info);
            // Start can return null without throwing; that case is reported as a non-zero exit so
            // it is never taken as a version.
            if (process is null) return (1, "");
            var stdout = process.StandardOutput.ReadToEndAsync(ct);
            var stderr = process.StandardError.ReadToEndAsync(ct);
            // Both streams are read at once, because a child that fills a redirected pipe nobody
            // reads can block and never exit.
            var output = await stdout.ConfigureAwait(false);
            await stderr.ConfigureAwait(false);
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            return (process.ExitCode, output);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A build that cannot be started is reported as exit code 1, which the callers treat
            // as no usable version.
            return (1, ex.Message);
        }
    }
}
