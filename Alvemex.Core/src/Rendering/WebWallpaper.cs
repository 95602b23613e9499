using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Vortice.DirectComposition;

namespace Alvemex.Core.Rendering;

/// <summary>
/// A Web/HTML wallpaper hosted in WebView2 through windowless DirectComposition visual mode.
/// The controller and web view are closed on dispose and the root visual RCW handed to the
/// controller is released. Environment data folders are per-user.
/// </summary>
public sealed class WebWallpaper : IDisposable
{
    private CoreWebView2Environment _env;
    private CoreWebView2CompositionController? _controller;
    private CoreWebView2? _web;
    private object? _rootVisualRcw;                // RCW we handed over (released on dispose)
    private bool _allowNetwork;

    // Arguments with no user-visible effect on an offline local wallpaper: background
    // networking, component updates, SmartScreen and autofill are switched off.
    public const string QuietArguments =
        "--disable-background-networking --disable-component-update " +
        "--disable-features=msSmartScreenProtection,msEdgeAutofill";

    public string? LastError { get; private set; }

    /// <summary>The root visual bound to the controller.</summary>
    public IDCompositionVisual2? Visual { get; private set; }

    public bool IsReady { get; private set; }

    /// <summary>The last main-frame navigation failed.</summary>
    public bool NavigationFailed { get; private set; }

    public int BlockedRequests { get; private set; }

    public int BlockedPopups { get; private set; }

    public string? BrowserVersion { get; private set; }

    public event Action<string>? Failed;

    /// <summary>
    /// Name of the mapped-folder host. It is not resolvable on a real network, so the CSP
    /// allowance for its own subresources cannot reach a network origin.
    /// </summary>
    public const string MappedHost = "wallpaper.alvemex.local";

    /// <summary>
    /// The wallpaper's own data directory. Networked and offline environments use different
    /// folders because their browser arguments differ.
    /// </summary>
    public static string UserDataFolder(bool allowNetwork) => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Alvemex",
        allowNetwork ? "WebView2-networked" : "WebView2-sandboxed");

    /// <summary>Data directory for a separate browser environment.</summary>
    public static string BrowserUserDataFolder => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Alvemex", "WebView2-browser");

    /// <summary>Page refused to freeze on hide (kept running rather than black-screening).</summary>
    public bool SuspendFailed { get; private set; }

    /// <summary>
    /// Default quiet set with autoplay allowed, plus — when the network is not allowed — host
    /// resolution that fails every name, a proxy pointing at an unroutable sink, and WebRTC
    /// restricted to proxied traffic.
    /// </summary>
    public static string BrowserArguments(bool allowNetwork) => allowNetwork
        ? QuietArguments + " --autoplay-policy=no-user-gesture-required"
        : QuietArguments + " --autoplay-policy=no-user-gesture-required" +
          " --host-resolver-rules=\"MAP * ~NOTFOUND\"" +
          " --proxy-server=127.0.0.1:1" +
          " --force-webrtc-ip-handling-policy=disable_non_proxied_udp";

    public async Task<bool> InitializeAsync(IntPtr parentHwnd, IDCompositionVisual2 visual,
                                            int width, int height, double rasterizationScale,
                                            string url, bool allowNetwork,
                                            bool startHidden = false)
    {
        // Stored before any request arrives, because OnResourceRequested and TryServeLocal read it
        // to choose blocking and the CSP header.
        _allowNetwork = allowNetwork;
        Visual = visual;
        try
        {
            var options = new CoreWebView2EnvironmentOptions { AdditionalBrowserArguments = BrowserArguments(allowNetwork) };
            // The options object lets this class control the arguments without mutating process state.
            _env = await CoreWebView2Environment.CreateAsync(null, UserDataFolder(allowNetwork), options);
            BrowserVersion = _env.BrowserVersionString;
            _controller = await _env.CreateCoreWebView2CompositionControllerAsync(parentHwnd);
            _web = _controller.CoreWebView2;

            // No DevTools, script dialogs, host objects, web message channel, or context menu.
            // A wallpaper is a surface, not a browser UI.
            var settings = _web.Settings;
            settings.AreDevToolsEnabled = false;
            settings.AreHostObjectsAllowed = false;
            settings.IsWebMessageEnabled = false;
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreDefaultScriptDialogsEnabled = false;
            settings.IsGeneralAutofillEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.IsPinchZoomEnabled = false;
            settings.IsSwipeNavigationEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.IsBuiltInErrorPageEnabled = false;
            settings.IsScriptEnabled = true;

            // Every request from every context is routed through OnResourceRequested; without this
            // filter the mapped host would not be served and the offline allow-list would not run.
            _web.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            _web.WebResourceRequested += OnResourceRequested;
            // Wallpapers must not be able to open browser windows/tabs/popups.
            _web.NewWindowRequested += (_, e) => { e.Handled = true; BlockedPopups++; };
            _web.ProcessFailed += (_, e) => { LastError = $"browser process failed: {e.ProcessFailedKind} ({e.Reason})"; Failed?.Invoke(LastError); };
            _web.NavigationCompleted += (_, e) =>
            {
                // IsReady gates CapturePngAsync; a failed navigation clears it again.
                IsReady = e.IsSuccess;
                NavigationFailed = !e.IsSuccess;
                if (!e.IsSuccess) { LastError = $"navigation failed: {e.WebErrorStatus}"; Failed?.Invoke(LastError); }
            };

            // The mute state may be set before initialization, so the stored request is applied to
            // the new web view here.
            _web.IsMuted = _muted;

            // Black background avoids a white flash before the page paints.
            _controller.DefaultBackgroundColor = Color.Black;
            _controller.RasterizationScale = rasterizationScale;
            _controller.Bounds = new Rectangle(0, 0, width, height);

            // Hand the controller a standard RCW for the visual; it is released on dispose.
            _rootVisualRcw = Marshal.GetObjectForIUnknown(visual.NativePointer);
            // The RCW is kept in a field so Dispose can release it; the controller is bound to
            // this object, not to the Vortice wrapper.
            _controller.RootVisualTarget = _rootVisualRcw;

            _controller.IsVisible = !startHidden;
            // For a local folder or file the navigation goes to the mapped host and the root is
            // remembered for TryServeLocal; other URLs are navigated unchanged with no root.
            var (navUrl, root) = TranslateSource(url);
            _mappedRoot = root;
            _web.Navigate(navUrl);
            return true;
        }
        catch (Exception ex) { LastError = ex.GetType().Name + ": " + ex.Message; return false; }
    }

    private void OnResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // Serve the mapped local folder first.
        if (TryServeLocal(e)) return;
        // file:// requests are always blocked; everything else passes only if allowed for
        // the current network mode.
        if (!IsFileRequest(e.Request.Uri) && IsAllowed(e.Request.Uri, _allowNetwork)) return;
        BlockedRequests++;
        e.Response = _env.CreateWebResourceResponse(null, 403, "Blocked by Alvemex", "Content-Type: text/plain");
    }

    public int CspDocumentsServed { get; private set; }

    /// <summary>
    /// Accepted local sources. A local folder or file is rendered from the mapped host with its
    /// folder as document root, so the wallpaper's relative scripts, styles, media and fetch
    /// requests go through <see cref="TryServeLocal"/>.
    /// </summary>
    /// <remarks>
    /// Returns the navigation URL and, for mapped sources, the root directory to serve from.
    /// Anything that is not a file URL is returned unchanged with no mapped folder.
    /// </remarks>
    public static (string Url, string? Root) TranslateSource(string url)
    {
        // Relative or unparsable inputs and non-file schemes fall through unchanged with no mapped
        // root.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.IsFile)
            return (url, null);
        var local = uri.LocalPath;
        if (Directory.Exists(local))
            return ($"https://{MappedHost}/index.html", local);
        // A file becomes its escaped name under the mapped host, with its own folder as root;
        // "C:\w\a b.html" maps to "/a%20b.html" with root "C:\w".
        var dir = Path.GetDirectoryName(local);
        return ($"https://{MappedHost}/{Uri.EscapeDataString(Path.GetFileName(local))}",
                string.IsNullOrEmpty(dir) ? local : dir);
    }

    /// <summary>
    /// Maps a request path under <paramref name="root"/>, refusing anything that escapes it.
    /// Pure so the containment rule is testable without a browser: the full resolved path
    /// must stay strictly under the root (so ..\ climbing, which .NET normalizes, is caught).
    /// </summary>
    public static string? ResolveWithinRoot(string root, string urlPath)
    {
        // An empty path, such as a request for "/", resolves to index.html.
        var rel = Uri.UnescapeDataString(urlPath).TrimStart('/');
        if (rel.Length == 0) rel = "index.html";
        string full;
        // Invalid path characters make GetFullPath throw; such a request is refused rather than
        // served.
        try { full = Path.GetFullPath(Path.Combine(root, rel)); }
        catch { return null; }
        // The trailing separator stops a sibling like "C:\w2" from matching the root "C:\w" as a
        // prefix.
        var baseDir = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)
                      + Path.DirectorySeparatorChar;
        // The root itself is never returned, because its full path lacks the trailing separator.
        return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    /// <summary>
    /// Every existing component of the path under <paramref name="root"/> must be free of
    /// reparse points, so junctions and symbolic links cannot lead outside the root.
    /// </summary>
    public static bool IsReparseFree(string root, string fullPath)
    {
        try
        {
            var baseDir = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            var current = Path.GetFullPath(fullPath);
            // Walks from the target up to the root, checking each existing component; a path that
            // never meets the root ends when GetDirectoryName returns null.
            while (current != null && !current.Equals(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                if ((File.Exists(current) || Directory.Exists(current)) &&
                    (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return false;
                current = Path.GetDirectoryName(current);
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>Requests observed under the mapped host (visible to headless tests).</summary>
    public int MappedRequestsSeen { get; private set; }

    public static string ContentTypeFor(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".html" or ".htm" => "text/html; charset=utf-8",
            ".mjs" or ".js" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".json" => "application/json; charset=utf-8",
            ".txt" => "text/plain; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".jpeg" or ".jpg" => "image/jpeg",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".ico" => "image/x-icon",
            ".mp4" or ".m4v" => "video/mp4",
            ".webm" => "video/webm",
            ".mp3" => "audio/mpeg",
            ".ogg" => "audio/ogg",
            ".wav" => "audio/wav",
            ".woff" => "font/woff",
            ".woff2" => "font/woff2",
            ".ttf" => "font/ttf",
            ".otf" => "font/otf",
            ".wasm" => "application/wasm",
            _ => "application/octet-stream"
        };

    /// <summary>Content Security Policy served with mapped files when the network is not allowed.</summary>
    public const string ContentSecurityPolicy =
        "default-src 'self' data: blob:; " +
        "script-src 'self' data: blob: 'unsafe-inline' 'unsafe-eval'; " +
        "style-src 'self' data: blob: 'unsafe-inline'; " +
        "img-src 'self' data: blob:; " +
        "media-src 'self' data: blob:; " +
        "font-src 'self' data: blob:; " +
        "connect-src 'self' data: blob:; " +
        "frame-src 'none'; object-src 'none'; base-uri 'self'; form-action 'none'";

    public static bool IsHtmlDocument(string path) =>
        path.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith(".htm", StringComparison.OrdinalIgnoreCase);

    private string? _mappedRoot;

    private bool TryServeLocal(CoreWebView2WebResourceRequestedEventArgs e)
    {
        // Without a mapped root (network URLs) nothing is served locally and the request goes on
        // to the allow-list.
        if (_mappedRoot == null || _env == null) return false;
        if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri)) return false;
        if (!uri.Host.Equals(MappedHost, StringComparison.OrdinalIgnoreCase)) return false;
        MappedRequestsSeen++;
        try
        {
            var p = ResolveWithinRoot(_mappedRoot, uri.AbsolutePath);
            // Escapes, links and junctions anywhere under the root are all refused.
            if (p != null && !IsReparseFree(_mappedRoot, p)) p = null;
            if (p == null)
            {
                BlockedRequests++;
                // Escaping paths and reparse points get 403 and count as blocked; a plain missing
                // file gets 404 below and is not counted.
                e.Response = _env.CreateWebResourceResponse(null, 403, "Blocked by Alvemex", "Content-Type: text/plain");
                return true;
            }
            if (!File.Exists(p))
            {
                e.Response = _env.CreateWebResourceResponse(null, 404, "Not Found", "Content-Type: text/plain");
                return true;
            }
            var headers = "Content-Type: " + ContentTypeFor(p);
            if (!_allowNetwork)
            {
                // Offline folders keep their subresources on the mapped host and may not open
                // frames, plugins or form posts; data:/blob: stay permitted. The network lane
                // is served without a CSP.
                headers += "\nContent-Security-Policy: " + ContentSecurityPolicy;
                if (IsHtmlDocument(p)) CspDocumentsServed++;
            }
            // The whole file is read into memory before the response is built, so large media is
            // fully loaded per request.
            var bytes = File.ReadAllBytes(p);
            e.Response = _env.CreateWebResourceResponse(new MemoryStream(bytes), 200, "OK", headers);
            return true;
        }
        catch (Exception ex)
        {
            LastError = "local serve failed: " + ex.Message;
            Failed?.Invoke(LastError);
            // A read failure still answers the request, with 500, so the page does not wait on it.
            e.Response = _env.CreateWebResourceResponse(null, 500, "Error", "Content-Type: text/plain");
            return true;
        }
    }

    public static bool IsFileRequest(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && parsed.Scheme == Uri.UriSchemeFile;

    public static bool IsAllowed(string uri, bool allowNetwork)
    {
        if (allowNetwork) return true;
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed)) return false;
        return parsed.Scheme is "data" or "file" or "about" or "blob" ||
               (parsed.Scheme is "http" or "https" && parsed.Host.EndsWith(".alvemex.local", StringComparison.OrdinalIgnoreCase)) ||
               (parsed.Scheme is "http" or "https" && parsed.Host.Equals("alvemex.local", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Requested mute state, applied to the web view and the browser processes.</summary>
    private bool _muted = true;

    public void SetMuted(bool muted)
    {
        _muted = muted;
        try { if (_web != null) _web.IsMuted = muted; }
        catch (Exception ex) { LastError = ex.Message; }
        ApplyVolume();
    }

    private double _volume = 1.0;
    private readonly VolumeApplication _volumeApplied = new();

    /// <summary>
    /// The wallpaper audio slider: the muted flag stops sound, this scales it once audible. Applied
    /// on every process WebView2 reports for this environment, since playback is done by renderers.
    /// </summary>
    public void SetVolume(double volume)
    {
        _volume = Sound.Clamp(volume);
        ApplyVolume();
    }

    /// <summary>
    /// Applies the current volume and mute state to the browser's processes, skipping the work
    /// when nothing changed since the last application.
    /// </summary>
    private void ApplyVolume()
    {
        // Skips process enumeration when volume and mute match the last recorded application.
        if (!_volumeApplied.ShouldApply(_volume, _muted)) return;
        int applied = ProcessVolume.Apply(BrowserProcessIds(), _volume, _muted);
        _volumeApplied.Record(_volume, _muted, applied);
    }

    private List<uint> BrowserProcessIds()
    {
        var ids = new List<uint>();
        try
        {
            if (_web != null) ids.Add(_web.BrowserProcessId);
            // Renderer and other helper processes are collected too, since audio plays in the
            // renderers; enumeration errors leave a partial list.
            if (_env != null) foreach (var p in _env.GetProcessInfos()) ids.Add((uint)p.ProcessId);
        }
        catch { }
        return ids;
    }

    public void SetActive(bool active)
    {
        if (_controller == null) return;
        try
        {
            _controller.IsVisible = active;
            if (active)
            {
                SuspendFailed = false;
                return;
            }
            // Freeze on hide; a page that refuses to suspend is reported through LastError
            // rather than silently burning CPU.
            var t = _web?.TrySuspendAsync();
            if (t == null) return;
            // The continuation runs on the captured synchronization context, so SetActive(false)
            // must be called on a thread that has one, or FromCurrentSynchronizationContext throws
            // and the error lands in LastError.
            t.ContinueWith(r =>
            {
                // A faulted task counts as refusal; r.Result is read only when the task did not
                // fault.
                SuspendFailed = r.IsFaulted || !r.Result;
                if (SuspendFailed) { LastError = "page refused to suspend while paused"; Failed?.Invoke(LastError); }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
        catch (Exception e) { LastError = e.Message; }
    }

    /// <summary>Live frame capture through WebView2's own preview pipeline, as PNG.</summary>
    public async Task<byte[]?> CapturePngAsync()
    {
        // Returns null before a successful navigation instead of capturing a blank frame.
        if (_web == null || !IsReady) return null;
        try
        {
            using var ms = new MemoryStream();
            await _web.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
            return ms.ToArray();
        }
        catch (Exception e) { LastError = "capture failed: " + e.Message; return null; }
    }

    public void Resize(int width, int height, double rasterizationScale)
    {
        if (_controller == null) return;
        _controller.RasterizationScale = rasterizationScale;
        _controller.Bounds = new Rectangle(0, 0, width, height);
    }

    public void Dispose()
    {
        // Close is attempted first; errors are ignored so the RCW below is always released.
        try { _controller?.Close(); } catch { }
        _controller = null;
        _volumeApplied.Forget();
        _web = null;
        if (_rootVisualRcw != null)
        {
            try { Marshal.ReleaseComObject(_rootVisualRcw); } catch { }
            _rootVisualRcw = null;
        }
        _env = null;
    }
}
