using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Alvemex.Core.Library;
using Xunit;

namespace Alvemex.Tests;

/// <summary>
/// The rules the host's one-shot update and install commands rest on, run against a release
/// server on 127.0.0.1. They run alone, as one of them points the user's data folder at its own.
/// </summary>
[Collection(nameof(OneShotTests))]
[CollectionDefinition(nameof(OneShotTests), DisableParallelization = true)]
public sealed class OneShotTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("alvemex-oneshot-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_dir, recursive: true); } catch { }
    }

    /// <summary>
    /// A release whose checksum list is not signed with yt-dlp's key is refused before the
    /// executable is fetched: nothing is installed, nothing half-downloaded is left, and the check
    /// is stamped so the next one waits its turn.
    /// </summary>
    [Fact]
    public async Task Downloader_update_from_a_release_not_signed_by_ytdlp_is_refused()
    {
        const string tag = "2099.01.01";
        var exe = new byte[1_500_000];
        var sums = Encoding.ASCII.GetBytes(
            Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(exe)) + "  yt-dlp.exe\n");
        var release = "/yt-dlp/yt-dlp/releases/";
        using var server = new LoopbackServer(new()
        {
            [release + "latest"] = (302, Encoding.ASCII.GetBytes(release + "tag/" + tag)),
            [release + "tag/" + tag] = (200, "<html></html>"u8.ToArray()),
            [release + "download/" + tag + "/SHA2-256SUMS"] = (200, sums),
            // An OpenPGP signature packet header with nothing a key could check behind it.
            [release + "download/" + tag + "/SHA2-256SUMS.sig"] = (200, [0x89, 0x01, 0x0c, 0x04, 0x00, 0x01, 0x08]),
            [release + "download/" + tag + "/yt-dlp.exe"] = (200, exe),
        });
        using var http = new HttpClient();

        // The code's own addresses, answered by the loopback server at the same paths.
        var result = await ToolUpdater.UpdateAsync(
            _dir,
            async ct =>
            {
                using var head = new HttpRequestMessage(HttpMethod.Head, server.At(ToolUpdate.LatestUrl));
                using var response = await http.SendAsync(head, ct);
                return ToolUpdate.VersionFromLatestUrl(response.RequestMessage?.RequestUri);
            },
            async (url, destination, ct) =>
            {
                using var response = await http.GetAsync(server.At(url), ct);
                response.EnsureSuccessStatusCode();
                await File.WriteAllBytesAsync(destination, await response.Content.ReadAsByteArrayAsync(ct), ct);
            },
            (_, _) => Task.FromResult((0, tag)));

        Assert.True(result.Failed);
        Assert.Contains("not signed by yt-dlp's key", result.ToString());
        Assert.DoesNotContain(release + "download/" + tag + "/yt-dlp.exe", server.Requested);
        Assert.Equal(["yt-dlp.checked"], Directory.GetFiles(_dir).Select(Path.GetFileName));
    }

    /// <summary>
    /// The host's update check of the --update-feed feed: a newer release whose installer matches
    /// the feed's sha256 is staged as the pending update; one that does not match stages nothing.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task App_update_from_the_feed_is_staged_only_when_the_installer_matches(bool matches)
    {
        var installer = "an installer"u8.ToArray();
        var sha = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(matches ? installer : [0]));
        var routes = new Dictionary<string, (int Status, byte[] Body)>();
        using var server = new LoopbackServer(routes);
        routes["/feed/setup.exe"] = (200, installer);
        routes["/feed/alvemex.json"] = (200, Encoding.UTF8.GetBytes(
            $$"""{"version":"99.0","installer":"{{server.Base}}feed/setup.exe","sha256":"{{sha}}","notes":"n"}"""));
        var was = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
        try
        {
            Assert.Equal(matches ? "99.0" : null, await AppUpdater.RunAsync(server.Base + "feed/alvemex.json", null));
            Assert.Equal(matches ? "99.0" : null, AppUpdater.Pending(AppUpdater.Directory, AppUpdater.RunningVersion)?.Version);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", was);
        }
    }

    /// <summary>
    /// The upscaler is installed from its release archive: the executable and the library beside
    /// it into the install folder, the model files into its models folder, wherever the archive
    /// keeps them.
    /// </summary>
    [Fact]
    public async Task Upscaler_installs_from_the_release_archive()
    {
        var archive = Zip(("realesrgan-ncnn-vulkan.exe", 4096), ("vcomp140.dll", 64), ("input.jpg", 10),
            ("models/realesrgan-x4plus.bin", 512), ("models/realesrgan-x4plus.param", 32),
            ("models/realesr-animevideov3-x2.bin", 16));
        using var server = new LoopbackServer(new() { ["/release.zip"] = (200, File.ReadAllBytes(archive)) });
        var install = Path.Combine(_dir, "bin");

        var result = await UpscalerInstaller.RunAsync(install, server.Base + "release.zip");

        Assert.True(result.Installed, result.ToString());
        Assert.Equal(Path.Combine(install, UpscalerBinary.ExecutableName), result.Executable);
        Assert.Equal(["realesrgan-ncnn-vulkan.exe", "vcomp140.dll"],
            Directory.GetFiles(install).Select(Path.GetFileName).Order());
        Assert.Equal(["realesrgan-x4plus.bin", "realesrgan-x4plus.param"],
            Directory.GetFiles(UpscalerInstaller.ModelDirectory(install)).Select(Path.GetFileName).Order());
        Assert.Equal(512, new FileInfo(Path.Combine(install, "models", "realesrgan-x4plus.bin")).Length);
    }

    /// <summary>
    /// An archive that lacks a file the upscaler needs, or holds an empty one, installs nothing,
    /// and the copy already in place stays as it was.
    /// </summary>
    [Theory]
    [InlineData("models/realesrgan-x4plus.param", -1, "the archive holds no realesrgan-x4plus.param")]
    [InlineData("realesrgan-ncnn-vulkan.exe", -1, "the archive holds no realesrgan-ncnn-vulkan.exe")]
    [InlineData("models/realesrgan-x4plus.bin", 0, "realesrgan-x4plus.bin in the archive is empty")]
    public void Upscaler_archive_short_of_a_needed_file_installs_nothing(string file, int size, string problem)
    {
        const string top = "realesrgan-ncnn-vulkan-20220424-windows/";
        var entries = new List<(string, int)>
        {
            (top + "realesrgan-ncnn-vulkan.exe", 4096),
            (top + "models/realesrgan-x4plus.bin", 512),
            (top + "models/realesrgan-x4plus.param", 32),
        };
        // -1 leaves the file out; any other size replaces it.
        entries.RemoveAll(e => e.Item1 == top + file);
        if (size >= 0) entries.Add((top + file, size));
        var install = Path.Combine(_dir, "bin");
        Directory.CreateDirectory(install);
        var inPlace = Path.Combine(install, UpscalerBinary.ExecutableName);
        File.WriteAllText(inPlace, "the working copy");

        var result = UpscalerInstaller.Extract(Zip([.. entries]), install, Upscale.DefaultModel);

        Assert.False(result.Installed);
        Assert.Equal(problem, result.Problem);
        Assert.Equal("the working copy", File.ReadAllText(inPlace));
        Assert.Equal([inPlace], Directory.GetFiles(install, "*", SearchOption.AllDirectories));
    }

    /// <summary>A download that fails or is not an archive ends in its report and leaves nothing behind.</summary>
    [Theory]
    [InlineData(404, "404")]
    [InlineData(200, "the download is not a zip archive")]
    public async Task Upscaler_download_that_is_no_archive_is_reported(int status, string problem)
    {
        using var server = new LoopbackServer(new() { ["/release.zip"] = (status, "<html>not here</html>"u8.ToArray()) });
        var install = Path.Combine(_dir, "bin");

        var result = await UpscalerInstaller.RunAsync(install, server.Base + "release.zip");

        Assert.False(result.Installed);
        Assert.Contains(problem, result.Problem);
        Assert.Empty(Directory.GetFileSystemEntries(install));
    }

    /// <summary>A zip of the named entries, each that many bytes of one repeated value.</summary>
    string Zip(params (string Name, int Bytes)[] entries)
    {
        var path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, bytes) in entries)
        {
            using var stream = zip.CreateEntry(name).Open();
            stream.Write(Enumerable.Repeat((byte)'x', bytes).ToArray());
        }
        return path;
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 answering fixed paths: a 302 takes its body as the Location.
    /// </summary>
    sealed class LoopbackServer : IDisposable
    {
        readonly HttpListener _listener = new();
        readonly Dictionary<string, (int Status, byte[] Body)> _routes;

        public List<string> Requested { get; } = [];
        public string Base { get; }

        public LoopbackServer(Dictionary<string, (int Status, byte[] Body)> routes)
        {
            _routes = routes;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Base = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Base);
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        /// <summary>The same path and query on this server.</summary>
        public string At(string url) => Base + new Uri(url).PathAndQuery.TrimStart('/');

        async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                var path = context.Request.Url!.AbsolutePath;
                lock (Requested) Requested.Add(path);
                var (status, body) = _routes.TryGetValue(path, out var route) ? route : (404, []);
                context.Response.StatusCode = status;
                if (status == 302) context.Response.RedirectLocation = Encoding.ASCII.GetString(body);
                else if (context.Request.HttpMethod != "HEAD") context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
