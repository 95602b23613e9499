using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Alvemex.Core;
using Alvemex.Core.App;
using Alvemex.Core.Desktop;
using Alvemex.Core.Library;
using Alvemex.Core.Rendering;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace Alvemex.App;

public partial class MainWindow
{
    /// <summary>
    /// Both flips are saved together and, if this wallpaper is the one
    /// playing, sent to the host straight away.
    /// </summary>
    private async void DetailMirror_Changed(object sender, RoutedEventArgs e)
    {
        // _echoingUi is set while the panel writes values into its own controls, so a checkbox
        // changed by code is not saved back as if the person had clicked it.
        if (_echoingUi || _detailLibraryItem is not { } item) return;
        bool h = DetailMirrorH.IsChecked == true;
        bool v = DetailMirrorV.IsChecked == true;
        var updated = item with { MirrorHorizontal = h, MirrorVertical = v };
        if (!_library.Update(updated)) { Status("The flip could not be saved"); return; }
        _detailLibraryItem = updated;

        // The flip is stored on the library card whether or not it plays. The host is told only
        // when this card is the one it reports as current, otherwise another wallpaper would be
        // flipped.
        var status = await HostLink.SendAsync("status");
        if (HostLink.Str(status.Data, "currentId") == item.Id)
        {
            await HostLink.SendAsync("mirror", HostLink.Args(("h", h ? "true" : "false"), ("v", v ? "true" : "false")));
        }
        Status(h || v ? $"Mirrored '{updated.Title}'" : $"'{updated.Title}' is back the right way round");
    }
    private void FillDetailTags(IEnumerable<string> tags)
    {
        DetailTags.Children.Clear();
        // Duplicates are dropped ignoring case, and the first spelling seen is the one shown. At
        // most 8 chips are drawn, counted after blanks and duplicates are removed.
        var unique = tags
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8);
        foreach (string tag in unique)
        {
            var text = new TextBlock { Text = tag, FontSize = 10, Foreground = (Brush)FindResource("Muted") };
            DetailTags.Children.Add(new Border
            {
                Background = (Brush)FindResource("AccentSoft"),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(9, 4, 9, 4),
                Margin = new Thickness(0, 0, 7, 7),
                Child = text,
            });
        }
    }
    private void SyncDetailAppearance()
    {
        // _loadingSettingsUi stays set while the three sliders are filled, so their change
        // handlers treat these as display updates rather than edits to save.
        _loadingSettingsUi = true;
        DetailMotion.Value = _settings.Accessibility.MotionScale;
        DetailDim.Value = _settings.Accessibility.Dim;
        DetailSaturation.Value = _settings.Accessibility.Saturation;
        _loadingSettingsUi = false;
        // The labels are refreshed once at the end. The handler never reads its event arguments,
        // so passing null is harmless here.
        DetailSlider_Changed(this, null!);
    }

    private void DetailSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire while the XAML is still loading, before the other named elements
        // exist, so the handler returns until all six are in place.
        if (DetailMotionText is null || DetailDimText is null || DetailSaturationText is null
            || DetailMotion is null || DetailDim is null || DetailSaturation is null) return;
        // P0 turns a fraction into a whole percentage, e.g. 0.75 shows as 75 %, spaced as the
        // current culture formats it.
        DetailMotionText.Text = $"{DetailMotion.Value:P0}";
        DetailDimText.Text = $"{DetailDim.Value:P0}";
        DetailSaturationText.Text = $"{DetailSaturation.Value:P0}";
    }
    private void CloseDetail_Click(object sender, RoutedEventArgs e) => CloseDetail();

    private void CloseDetail()
    {
        DetailOverlay.Visibility = Visibility.Collapsed;
        UpdateBrowserVisibility();
        // The open item is cleared last, and every detail handler returns early on null, so a late
        // event cannot write to a card that is no longer shown.
        _detailLibraryItem = null;
    }
    private void DetailApply_Click(object sender, RoutedEventArgs e)
    {
        if (_detailLibraryItem is { } item) Play(item.Id);
    }

    private void DetailRemove_Click(object sender, RoutedEventArgs e)
    {
        if (_detailLibraryItem is not { } item) return;
        if (MessageBox.Show(this, $"Remove '{item.Title}' from the library? The copied file is deleted.",
                "Alvemex", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;

        // The title is read from the local copy, which stays valid after the card is removed and
        // the panel is closed.
        _library.Remove(item.Id);
        RefreshLibrary();
        CloseDetail();
        Status($"Removed '{item.Title}'");
    }
    private void DetailSource_Click(object sender, RoutedEventArgs e)
    {
        if (_detailLibraryItem?.SourceUrl is { } url) OpenUrl(url);
    }

    private void DetailClearFlash_Click(object sender, RoutedEventArgs e)
    {
        if (_detailLibraryItem is not { } item) return;
        // Clearing both fields together makes the card look never checked, so the next play
        // measures the flashing again.
        var updated = item with { FlashedAt = null, FlashPeakPerSecond = 0 };
        if (!_library.Update(updated)) { Status("Could not update the library"); return; }
        _detailLibraryItem = updated;
        // The panel is reopened from the saved id so every field is redrawn from the updated card.
        OpenLibraryDetail(updated.Id);
        RefreshLibrary();
        Status($"'{updated.Title}' will be checked again the next time it plays");
    }
    private void DetailEditClip_Click(object sender, RoutedEventArgs e)
    {
        if (_detailLibraryItem is not { Kind: WallpaperKind.Video } item) return;

        // Hand the editor the current screen list, so that "Fill (crop)" on a
        // card whose clip has SizeToScreen set is cropping for the screen it
        // will actually play on
        var editor = new ClipEditor(this, _library, item, Monitors.Enumerate());
        editor.ShowDialog();
        if (!editor.Saved) return;

        // The editor saves through the library on its own. Reload brings those changes into this
        // copy before Find reads the card back.
        _library.Reload();
        RefreshLibrary();
        var updated = _library.Find(item.Id);
        if (updated is not null)
        {
            _detailLibraryItem = updated;
            Status($"Saved the crop and trim for '{updated.Title}'");
            // Sync the ping-pong panel and apply the new trim right away, then
            // look at whether the reversed copy has to be rebuilt
            SyncPingPong(updated);
            // This is started and not awaited, so an exception in it is never observed by this
            // handler.
            _ = AfterClipEditAsync(updated);
        }
    }
    /// <summary>
    /// Applies the new trim, then deals with the reversed copy: what was
    /// built was built from the old trim, so it no longer belongs at the end
    /// of the new one.
    /// </summary>
    private async Task AfterClipEditAsync(LibraryItem item)
    {
        await ApplyItemAsync(item.Id);
        await FollowTrimWithPingPongAsync(item);
    }

    private async Task FollowTrimWithPingPongAsync(LibraryItem item)
    {
        if (item.Kind != WallpaperKind.Video || !item.PingPongEnabled) return;

        string source = _library.PathOf(item);
        // This looks for a reversed copy that fits the trim now on the card. A missing TrimEnd is
        // read as running to the end of the file.
        bool hadCache = PingPongBuilder.FindUsable(
            PingPongCacheRoot, source, item.Sha256,
            item.TrimStart ?? 0, item.TrimEnd ?? double.PositiveInfinity) is not null;
        double kept = KeptSeconds(item);
        long originalBytes = new FileInfo(source).Length;

        // The choice depends on the kept length, the size of the file and the threshold under
        // which a rebuild happens without asking.
        switch (PingPong.WhatToDoAfterEdit(item.PingPongEnabled, hadCache, kept, originalBytes, RebuildWithoutAskingSeconds))
        {
            case PingPong.AfterEdit.Nothing:
                return;

            case PingPong.AfterEdit.RebuildNow:
                await BuildPingPongAsync(item);
                return;

            case PingPong.AfterEdit.OfferRebuild:
                // Not a dialog, because a dialog opening over the editor the
                // person has open is exactly the thing this app does not do
                DetailPingPongNote.Text = "The trim changed, so the reversed copy no longer fits. "
                    + PingPong.Cost(kept, originalBytes).Describe();
                DetailPingPongRebuild.Visibility = Visibility.Visible;
                return;

            // Any other outcome just redraws the ping-pong panel from the card.
            default:
                SyncPingPong(item);
                return;
        }
    }
    private static double KeptSeconds(LibraryItem item)
    {
        double start = item.TrimStart ?? 0;
        double end = item.TrimEnd ?? double.PositiveInfinity;
        // With TrimStart 2 and TrimEnd 12 this gives 10 seconds. With no TrimEnd it gives 0 rather
        // than the clip's length, and an end before the start clamps to 0.
        return double.IsInfinity(end) ? 0 : Math.Max(0, end - start);
    }

    private async void DetailPingPongRebuild_Click(object sender, RoutedEventArgs e)
    {
        if (_detailLibraryItem is not { Kind: WallpaperKind.Video } item) return;
        // The button is hidden before the build starts, so a second click cannot start another
        // build.
        DetailPingPongRebuild.Visibility = Visibility.Collapsed;
        await BuildPingPongAsync(item);
    }

    private async Task ApplyItemAsync(string id)
    {
        var response = await HostLink.SendAsync("play", HostLink.Args(("id", id)));
        if (!response.Ok) Status(response.Message);
        RefreshStatus();
    }

    // ------------------------------------------------------------------
    // Sharpening and AI upscaling for imported and browsed wallpapers.

    private void SyncDetailEnhance(LibraryItem item)
    {
        // "Follow the global setting" is the absence of both fields, which
        // reads exactly as it means and leaves a global change to reach every
        // wallpaper that was never given its own opinion.
        bool own = item.EnhanceSharpness is not null || item.EnhanceResampler is not null;
        // With no own value, the global sharpness is both shown on the slider and used for the
        // label.
        double sharpness = item.EnhanceSharpness ?? _settings.Enhance.Sharpness;
        ShowChecked(DetailEnhanceOwn, own);
        ShowSlider(DetailEnhanceSharpness, sharpness);
        // The slider is locked unless the card has its own value, so it cannot be moved while
        // following the global setting.
        DetailEnhanceSharpness.IsEnabled = own;
        DetailEnhanceText.Text = own
            ? sharpness <= 0 ? "off for this wallpaper" : $"{sharpness:P0}"
            : sharpness <= 0 ? "following the global setting (off)" : $"following the global setting ({sharpness:P0})";
    }

    private void DetailEnhance_Changed(object sender, RoutedEventArgs e)
    {
        if (_echoingUi || _detailLibraryItem is not { } item) return;

        // Both branches leave EnhanceResampler null, so only the sharpness is ever given a
        // per-card value here.
        var updated = DetailEnhanceOwn.IsChecked != true
            ? item with { EnhanceSharpness = null, EnhanceResampler = null }
            : item with { EnhanceSharpness = DetailEnhanceSharpness.Value, EnhanceResampler = null };

        if (!_library.Update(updated)) { Status("The sharpening could not be saved"); return; }
        _detailLibraryItem = updated;
        SyncDetailEnhance(updated);
        ApplyDetailEnhance(updated);
    }

    private void DetailEnhanceSharpness_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_echoingUi || _detailLibraryItem is not { } item) return;
        // Slider moves are ignored unless the card has its own setting. Otherwise, dragging it
        // would quietly give the card one.
        if (DetailEnhanceOwn.IsChecked != true) return;

        var updated = item with { EnhanceSharpness = DetailEnhanceSharpness.Value };
        if (!_library.Update(updated)) { Status("The sharpening could not be saved"); return; }
        _detailLibraryItem = updated;
        // A value of 0 or less reads as off rather than as 0 %.
        DetailEnhanceText.Text = updated.EnhanceSharpness <= 0 ? "off for this wallpaper" : $"{updated.EnhanceSharpness:P0}";
        ApplyDetailEnhance(updated);
    }

    /// <summary>
    /// The host only reads the sharpening from settings when it starts a
    /// wallpaper, so this starts it again if it is the one playing.
    /// </summary>
    private async void ApplyDetailEnhance(LibraryItem item)
    {
        var status = await HostLink.SendAsync("status");
        // Only the wallpaper that is playing is restarted. Other cards pick the change up the next
        // time they start.
        if (HostLink.Str(status.Data, "currentId") == item.Id) Play(item.Id);
    }
    /// <summary>
    /// Upscaled copies are kept under the per-user local app data folder.
    /// </summary>
    private static string UpscaleCacheRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alvemex");

    private void SyncUpscale(LibraryItem item)
    {
        bool isImage = item.Kind == WallpaperKind.Image;
        DetailUpscalePanel.Visibility = isImage ? Visibility.Visible : Visibility.Collapsed;
        if (!isImage) return;
        ShowChecked(DetailUpscale, item.UpscaleEnabled);
        DetailUpscaleProgress.Visibility = Visibility.Collapsed;
        DetailUpscaleCancel.Visibility = Visibility.Collapsed;

        bool toolStaged = UpscalerBinary.Locate() is not null;
        if (!toolStaged)
        {
            DetailUpscale.IsEnabled = false;
            DetailUpscaleNote.Text = "The AI upscaler is not installed. You can add it from the Alvemex installer, or it can be downloaded the first time you use it.";
            return;
        }

        // Asking for screen sizes goes to the host, so it happens once and the
        // answer is kept rather than asked again every time a card is opened
        var screens = ScreenSizes();
        if (!Upscale.IsWorthDoing(item.Width, item.Height, screens, out string whyNot))
        {
            // When upscaling is not worth doing, the switch stays usable only if it is already on,
            // so it can still be turned off but not on.
            DetailUpscale.IsEnabled = item.UpscaleEnabled;
            DetailUpscaleNote.Text = whyNot;
            return;
        }

        DetailUpscale.IsEnabled = true;
        int scale = ScaleFor(item, screens);
        DetailUpscaleNote.Text = item.UpscaleEnabled
            ? "Playing the larger copy."
            : "Rebuilds this wallpaper once, at " + Upscale.Estimate(item.Width, item.Height, scale, Upscale.MeasuredOutputPixelsPerSecond);
    }

    /// <summary>
    /// The sizes of the screens as the host last reported them, or the
    /// primary screen's until it has.
    /// </summary>
    private IReadOnlyList<(int Width, int Height)> ScreenSizes()
    {
        // SystemParameters reports the primary screen in device-independent units, so on a scaled
        // display this fallback is smaller than the real pixel size.
        return _screenSizes.Count > 0
            ? _screenSizes
            : [(
                (int)SystemParameters.PrimaryScreenWidth,
                (int)SystemParameters.PrimaryScreenHeight)];
    }

    private async Task RefreshScreenSizesAsync()
    {
        try
        {
            var response = await HostLink.SendAsync("screens");
            if (!response.Ok || response.Data is not { } data
                || !data.TryGetProperty("screens", out var screens)) return;

            var sizes = new List<(int Width, int Height)>();
            foreach (var screen in screens.EnumerateArray())
            {
                int width = HostLink.Int(screen, "width");
                int height = HostLink.Int(screen, "height");
                // Entries with a missing or zero size are skipped.
                if (width > 0 && height > 0) sizes.Add((width, height));
            }
            // An empty answer keeps the earlier list instead of wiping it. The open card is
            // redrawn so its estimate uses the new sizes.
            if (sizes.Count > 0)
            {
                _screenSizes = sizes;
                if (_detailLibraryItem is { } open) SyncUpscale(open);
            }
        }
        catch { /* an estimate, and the one thing asked for is not required */ }
    }
    private static int ScaleFor(LibraryItem item, IReadOnlyList<(int Width, int Height)> screens)
        => Upscale.ScaleForScreens(item.Width, item.Height, screens);

    private async void DetailUpscale_Changed(object sender, RoutedEventArgs e)
    {
        if (_echoingUi) return;
        if (_detailLibraryItem is not { } item || item.Kind != WallpaperKind.Image) return;

        bool on = DetailUpscale.IsChecked == true;
        if (!on)
        {
            // Putting it back is the part that has to be obvious, so it never
            // does anything but flip the switch
            var off = item with { UpscaleEnabled = false };
            // If the save fails, the old card stays and the panel is redrawn from it. The host is
            // still told to play the card.
            if (_library.Update(off)) _detailLibraryItem = off;
            SyncUpscale(_detailLibraryItem!);
            await ApplyItemAsync(item.Id);
            return;
        }

        string source = _library.PathOf(item);
        var screens = ScreenSizes();
        int scale = ScaleFor(item, screens);

        // Already built: switching to it is instant and uses no time at all
        bool cached = Upscale.ScalesLargestFirst
            .Any(s => Upscaler.FindUsable(UpscaleCacheRoot, source, item.Sha256, Upscale.DefaultModel, s) is not null);
        if (cached)
        {
            var done = item with { UpscaleEnabled = true };
            if (_library.Update(done)) _detailLibraryItem = done;
            SyncUpscale(_detailLibraryItem!);
            await ApplyItemAsync(item.Id);
            return;
        }

        if (!Upscale.IsWorthDoing(item.Width, item.Height, screens, out string whyNot))
        {
            DetailUpscaleNote.Text = whyNot;
            ShowChecked(DetailUpscale, false);
            return;
        }

        // A build already running is cancelled before its token is replaced, so only one build at
        // a time can update the panel.
        _upscaleCancel?.Cancel();
        _upscaleCancel = new CancellationTokenSource();
        var cancel = _upscaleCancel;
        DetailUpscaleProgress.Visibility = Visibility.Visible;
        DetailUpscaleCancel.Visibility = Visibility.Visible;
        DetailUpscaleProgress.Value = 0;
        // The switch is locked during the build. The finally block of the newest build unlocks it.
        DetailUpscale.IsEnabled = false;
        DetailUpscaleNote.Text = "Building a larger copy: " + Upscale.Estimate(item.Width, item.Height, scale, Upscale.MeasuredOutputPixelsPerSecond);

        // Progress is created on the UI thread, so updates come back on it. A fraction from 0 to 1
        // is shown as 0 to 100.
        var progress = new Progress<double>(p => DetailUpscaleProgress.Value = p * 100);

        try
        {
            // No callback here on purpose: committing the switch is a settings
            // write plus an IPC round trip, and that is exactly what did the
            // damage when it was allowed to share this call with the render
            var result = await Upscaler.BuildAsync(
                UpscaleCacheRoot, source, item.Sha256, scale, Upscale.DefaultModel, null, progress, _upscaleCancel.Token);

            if (!result.Ok)
            {
                DetailUpscaleNote.Text = result.Message;
                ShowChecked(DetailUpscale, false);
                return;
            }

            var done = item with { UpscaleEnabled = true };
            // If the save fails the built copy stays in the cache, and the switch is set back by
            // the SyncUpscale in finally.
            if (!_library.Update(done))
            {
                DetailUpscaleNote.Text = "The larger copy could not be saved.";
                return;
            }
            // The open card is only replaced when it is still this one, not a card opened since.
            if (_detailLibraryItem?.Id == item.Id) _detailLibraryItem = done;
            // The cache is trimmed only after a successful save, and the new output is passed in
            // so it is not the file removed.
            Upscaler.TrimCache(UpscaleCacheRoot, UpscaleCacheBudgetBytes, result.OutputPath);
            DetailUpscaleNote.Text = result.Message;
            await ApplyItemAsync(item.Id);
        }
        catch (OperationCanceledException)
        {
            DetailUpscaleNote.Text = "Cancelled. Alvemex is still showing the original.";
            ShowChecked(DetailUpscale, false);
        }
        finally
        {
            // Each build disposes its own source on every path. Only the build whose source is still
            // the current one clears it, so a late Cancel click finds null and does nothing, and puts
            // the panel back; a build started since owns both until it ends.
            cancel.Dispose();
            if (_upscaleCancel == cancel)
            {
                _upscaleCancel = null;
                DetailUpscale.IsEnabled = true;
                DetailUpscaleProgress.Visibility = Visibility.Collapsed;
                DetailUpscaleCancel.Visibility = Visibility.Collapsed;
                // SyncUpscale writes the card's usual note; on this build's own card the note it
                // left (why it failed, that it was cancelled, or what it built) is kept.
                var note = DetailUpscaleNote.Text;
                if (_detailLibraryItem is { } current) SyncUpscale(current);
                if (_detailLibraryItem?.Id == item.Id) DetailUpscaleNote.Text = note;
            }
        }
    }

    private void DetailUpscaleCancel_Click(object sender, RoutedEventArgs e)
        => _upscaleCancel?.Cancel();
    private void DetailSaveFit_Click(object sender, RoutedEventArgs e)
    {
        if (_detailLibraryItem is not { } item || DetailFit.SelectedIndex < 0) return;
        if (item.Kind is not (WallpaperKind.Image or WallpaperKind.Video)) return;

        // The selected index is cast straight to FitMode, so the order of the combo box items has
        // to match the order of the enum.
        var updated = item with { Fit = (FitMode)DetailFit.SelectedIndex };
        if (!_library.Update(updated))
        {
            Status("Fit mode could not be saved");
            return;
        }

        _detailLibraryItem = updated;
        RefreshLibrary();
        // Apply the new fit mode right away.
        Play(updated.Id);
        Status($"Saved {updated.Fit} fit for '{updated.Title}'");
    }

    // ------------------------------------------------------------------
    // Screens

    /// <summary>
    /// Which screen the panel is about, or null while nothing is chosen.
    /// </summary>
    private string? SelectedScreenId => ScreenMapView.SelectedId;

    private async Task RefreshScreensAsync()
    {
        var monitors = Monitors.Enumerate();
        ScreenMapView.Show(monitors);

        var response = await HostLink.SendAsync("screens");
        var data = response.Ok ? response.Data : null;

        // _fillingScreens keeps the selection handlers quiet while their item lists are replaced
        // and reselected.
        _fillingScreens = true;
        try
        {
            // An empty Id stands for following the shared wallpaper. The change handler checks for
            // it by length.
            var choices = new List<ItemChoice> { new ItemChoice { Id = "", Label = "Same as all screens" } };
            // Cards whose file is missing cannot be assigned to a screen.
            choices.AddRange(_library.Items
                .Where(i => !i.Missing)
                .OrderBy(i => i.Title)
                .Select(i => new ItemChoice { Id = i.Id, Label = i.Title }));
            ScreenWallpaper.ItemsSource = choices;

            ScreenPlaylist.ItemsSource = new List<string> { "Follow the main playlist" }
                .Concat(_settings.Playlists.Select(pl => pl.Name)).ToList();

            SyncSelectedScreen(data);
        }
        finally { _fillingScreens = false; }

        // On a laptop that is walked between desks, this is where the second
        // screen shows up
        string how = monitors.Count == 1
            ? "One screen. Plug in another and it appears here."
            : $"{monitors.Count} screens.";
        ScreenNote.Text = data is null
            ? how + " Alvemex is still starting, so what each one is playing is not known yet."
            : monitors.Count == 1
                ? how
                : $"{how} {(HostLink.Bool(data, "perScreen") ? "They are showing different wallpapers." : "They are all showing the same wallpaper.")}";
    }

    private void SyncSelectedScreen(JsonElement? data)
    {
        if (ScreenMapView.Selected is not { } screen) return;

        // A Number of 0 or less falls back to the device name.
        ScreenHeading.Text = screen.Number > 0 ? $"Screen {screen.Number}" : screen.DeviceName;

        // Scan once rather than twice: find this screen's entry, read both
        // fields off it while it is already in hand
        bool paused = false;
        string? path = null;
        if (data is { } d && d.TryGetProperty("screens", out var screens))
        {
            foreach (var s in screens.EnumerateArray())
            {
                // Entries are matched on StableId, the same key used for the saved assignments.
                if (!s.TryGetProperty("id", out var idEl) || idEl.GetString() != screen.StableId) continue;
                paused = s.TryGetProperty("userPaused", out var p) && p.ValueKind == JsonValueKind.True;
                path = s.TryGetProperty("path", out var pth) ? pth.GetString() : null;
                break;
            }
        }
        ScreenPause.Content = paused ? "Resume this screen" : "Pause this screen";

        // Match the file the screen is playing back to a library card
        var item = path is null ? null : _library.Items.FirstOrDefault(i => _library.PathOf(i) == path);

        // A screen with no assignment selects the empty "Same as all screens" entry.
        ScreenWallpaper.SelectedValue = _screenAssignments.TryGetValue(screen.StableId, out var assigned) ? assigned : "";
        ShowChecked(ScreenMirrorH, item?.MirrorHorizontal == true);
        ShowChecked(ScreenMirrorV, item?.MirrorVertical == true);

        // One playlist can run every screen, and giving each screen its own is a
        // different and considerably larger job - the host would have to draw several
        // at once and follow several clocks. Saying so beats building a control that
        // looks like it works and quietly does not
        ScreenPlaylist.SelectedIndex = 0;
    }

    private async void ScreenWallpaper_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_fillingScreens || SelectedScreenId is not { } screen) return;
        string? wallpaper = ScreenWallpaper.SelectedValue as string;
        // Null means nothing is selected, which happens while the list is being replaced.
        if (wallpaper is null) return;

        if (wallpaper.Length == 0)
        {
            await PutScreenBackOnTheSharedWallpaperAsync(screen);
            return;
        }

        // The assignment is saved before the host is asked, so it survives even if the play
        // request fails.
        _screenAssignments[screen] = wallpaper;
        SaveScreenAssignments();

        var response = await HostLink.SendAsync("play", HostLink.Args(("id", wallpaper), ("screen", screen)));
        Status(response.Ok ? response.Message : $"That screen could not be set: {response.Message}");
        await RefreshScreensAsync();
    }

    /// <summary>
    /// A screen with its own wallpaper stops following the rest, so "follow
    /// again" has to knock the override off it first and only then restart
    /// what the others are on - otherwise the shared one gets written back
    /// onto the very screen being changed.
    /// </summary>
    private async Task PutScreenBackOnTheSharedWallpaperAsync(string screen)
    {
        // The override is removed and saved before any play request, so the restarts below do not
        // reapply it.
        _screenAssignments.Remove(screen);
        SaveScreenAssignments();

        var status = await HostLink.SendAsync("status");
        string? currentId = HostLink.Str(status.Data, "currentId");
        if (currentId is { Length: > 0 })
        {
            // Playing the same thing with no screen named is what puts the whole
            // desktop back on one programme
            await HostLink.SendAsync("play", HostLink.Args(("id", currentId)));
        }

        // Whatever the other screens are on has to be asked for again, because the
        // restart above only knows about the file that was current
        foreach (var (otherScreen, id) in _screenAssignments.ToList())
        {
            await WaitForSwitchAsync();
            await HostLink.SendAsync("play", HostLink.Args(("id", id), ("screen", otherScreen)));
        }

        await RefreshScreensAsync();
    }

    /// <summary>The host refuses a play while a switch runs, so this polls its status until none
    /// does, for up to 20 s.</summary>
    private static async Task WaitForSwitchAsync()
    {
        for (var tries = 0; tries < 80 && HostLink.Bool((await HostLink.SendAsync("status")).Data, "switching"); tries++)
            await Task.Delay(250);
    }

    private void SaveScreenAssignments()
    {
        var wallpapers = _settings.MonitorWallpapers;
        // Keys from both sides are walked, so screens that were removed from the assignments are
        // also dropped from the settings.
        foreach (string screen in _screenAssignments.Keys.Concat(wallpapers.Keys).Distinct().ToList())
        {
            wallpapers = _screenAssignments.TryGetValue(screen, out string? id)
                ? MonitorAssignments.With(wallpapers, screen, new MonitorAssignment(id))
                : MonitorAssignments.Without(wallpapers, screen);
        }
        _settings = _settings with { MonitorWallpapers = wallpapers };
        // Assigning one screen's wallpaper is an edit like any other, so it has
        // to survive the next launch rather than only the host's current life
        SaveSettingsAsync("screen wallpapers saved");
    }

    private async void ScreenPlaylist_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_fillingScreens || SelectedScreenId is null) return;
        // The choice is reset to index 0 with _fillingScreens set, so the reset does not run this
        // handler again.
        if (ScreenPlaylist.SelectedIndex > 0)
        {
            Status("A playlist per screen is not built yet - this screen follows the main one.");
            _fillingScreens = true;
            ScreenPlaylist.SelectedIndex = 0;
            _fillingScreens = false;
        }
        await Task.CompletedTask;
    }
}
