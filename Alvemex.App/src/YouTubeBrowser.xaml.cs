using System;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Alvemex.Core.Diagnostics;
using Alvemex.Core.Library;
using Alvemex.Core.Rendering;

namespace Alvemex.App;

/// <summary>
/// An embedded YouTube browser built on WebView2. The engine is created on a button and
/// destroyed on a button; while it does not exist only the dormant control remains.
/// </summary>
public partial class YouTubeBrowser : IDisposable
{
    private Microsoft.Web.WebView2.Wpf.WebView2? _view;
    private bool _starting;

    /// <summary>Asked to use the page now open. The argument is the canonical watch URL.</summary>
    public event EventHandler<string>? UseVideoRequested;

    public YouTubeBrowser() => InitializeComponent();

    public bool IsOpen => _view is not null;

    public void SetVisible(bool visible)
        => Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    private async void OpenBrowser_Click(object sender, RoutedEventArgs e) => await EnsureReadyAsync();

    /// <summary>Starts the browser if it is not running yet. Safe to call repeatedly; while
    /// the browser is starting or running, a call returns at once.</summary>
    public async Task EnsureReadyAsync()
    {
        // The _starting flag covers the awaits below, so a second click during startup does not
        // create a second engine.
        if (_view is not null || _starting) return;
        _starting = true;
        try
        {
            OpenBrowserButton.IsEnabled = false;
            BrowserStatus.Text = "Starting the browser…";
            Toolbar.Visibility = Visibility.Visible;

            var view = new Microsoft.Web.WebView2.Wpf.WebView2();
            // The control is placed in the visual tree before the environment is created and the
            // core is initialised.
            BrowserHost.Child = view;
            BrowserHost.Visibility = Visibility.Visible;

            // Shares the user data folder with WebWallpaper, so both use the same browser profile.
            var environment = await CoreWebView2Environment.CreateAsync(
                userDataFolder: WebWallpaper.BrowserUserDataFolder,
                options: new CoreWebView2EnvironmentOptions
                {
                    AdditionalBrowserArguments =
                        "--disable-background-networking --disable-component-update " +
                        "--disable-features=msSmartScreenProtection,msEdgeAutofill",
                });
            await view.EnsureCoreWebView2Async(environment);

            var core = view.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;

            // This is a YouTube viewer, not a web browser. A page leaving YouTube —
            // including Google's sign-in, which cannot work in an embedded browser — is
            // refused rather than followed.
            core.NavigationStarting += (_, args) =>
            {
                if (YouTubeLinks.IsAllowed(args.Uri)) return;
                args.Cancel = true;
                BrowserStatus.Text = args.Uri.Contains("accounts.google", StringComparison.OrdinalIgnoreCase)
                    ? "Signing in does not work in an embedded browser, so Alvemex does not offer it."
                    : "Alvemex's browser stays on YouTube.";
            };
            // Every popup is suppressed; an allowed target opens in this same view instead.
            core.NewWindowRequested += (_, args) =>
            {
                args.Handled = true;
                if (YouTubeLinks.IsAllowed(args.Uri)) core.Navigate(args.Uri);
            };
            core.SourceChanged += (_, _) => UpdateForCurrentPage();
            core.HistoryChanged += (_, _) => UpdateForCurrentPage();

            // Set only after setup succeeds, so IsOpen stays false while starting and after a
            // failed start.
            _view = view;
            core.Navigate("https://www.youtube.com/");
            Placeholder.Visibility = Visibility.Collapsed;
            UpdateForCurrentPage();
        }
        catch (Exception error)
        {
            DiagnosticLog.Error("the built-in browser would not start", error);
            BrowserStatus.Text = "The browser would not start: " + error.Message;
            OpenBrowserButton.IsEnabled = true;
            // Release returns at once when _view was never set, so the half-built view is taken out
            // of BrowserHost and disposed here first; the message above stays in view.
            if (_view is null && BrowserHost.Child is IDisposable halfBuilt)
            {
                BrowserHost.Child = null;
                halfBuilt.Dispose();
            }
            Release();
        }
        finally
        {
            _starting = false;
        }
    }

    private void UpdateForCurrentPage()
    {
        // Re-derived from the current source on every navigation, so the button tracks back and
        // forward too.
        var page = YouTubeLinks.VideoUrl(_view?.CoreWebView2?.Source);
        UseVideoButton.IsEnabled = page is not null;
        BrowserStatus.Text = page is not null
            ? "Ready to import this video."
            : "Find a video, then use the button on the right.";
    }

    private void UseVideo_Click(object sender, RoutedEventArgs e)
    {
        var page = YouTubeLinks.VideoUrl(_view?.CoreWebView2?.Source);
        if (page is not null) UseVideoRequested?.Invoke(this, page);
    }

    private void Home_Click(object sender, RoutedEventArgs e) => _view?.CoreWebView2?.Navigate("https://www.youtube.com/");

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (_view?.CoreWebView2 is { CanGoBack: true } core) core.GoBack();
    }

    private void CloseBrowser_Click(object sender, RoutedEventArgs e) => Release();

    /// <summary>Destroys the engine. The control itself can be shown again later.</summary>
    public void Release()
    {
        if (_view is null) return;
        try
        {
            BrowserHost.Child = null;
            // Detached from the host before disposal; a failure is logged and the state below is
            // still reset so the control can be reopened.
            _view.Dispose();
        }
        catch (Exception error) { DiagnosticLog.Error("could not close the built-in browser", error); }
        _view = null;
        BrowserHost.Visibility = Visibility.Collapsed;
        Toolbar.Visibility = Visibility.Collapsed;
        Placeholder.Visibility = Visibility.Visible;
        OpenBrowserButton.IsEnabled = true;
    }

    public void Dispose()
    {
        Release();
        GC.SuppressFinalize(this);
    }
}
