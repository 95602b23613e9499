/*
 * Keeps the library part of the main window in step with the library on disk. Imports from the
 * file picker, the folder picker or a drag-drop all go through Import, which adds each path and
 * then calls RefreshLibrary to rebuild the card grid, the workshop's recent strip and the
 * downloads list. Cards are chunked into rows whose column count follows each list's width, and
 * rows are rebuilt only when that count changes. A click on a card opens a detail overlay filled
 * from a freshly reloaded item, and its toggles save a changed copy of that item through
 * _library.Update and then re-apply it through the host. The ping-pong toggle either switches to a
 * reversed copy already cached or measures the clip on the host, assesses it and builds one, with
 * progress and cancel.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alvemex.Core;
using Alvemex.Core.App;
using Alvemex.Core.Diagnostics;
using Alvemex.Core.Library;
using Alvemex.Core.Rendering;

namespace Alvemex.App;

/// <summary>Importing, the card grid, link imports, detail, apply and remove.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Reloads and verifies the library, then orders the cards newest first, so the first six taken
    /// below are the six most recently added items.
    /// </summary>
    private void RefreshLibrary()
    {
        _library.Reload();
        _library.Verify();
        _libraryCards = _library.Items.OrderByDescending(i => i.AddedUtc).Select(i => new LibraryCard { Item = i }).ToList();
        // Reset is given every card's thumbnail path before the filter and the recent strip ask
        // for any thumbnails, so those requests run against the new set of paths.
        _thumbs.Reset(_libraryCards.Select(c => _library.ThumbnailPathOf(c.Item)));
        ApplyLibraryFilter();

        // the workshop's recent strip
        var recent = _libraryCards.Take(6).ToList();
        WorkshopRecent.ItemsSource = recent;
        // The strip is not chunked into rows, so its thumbnails are requested here directly; the
        // grids get theirs through CardRow_DataContextChanged as each row is bound.
        _thumbs.Request(recent, card => _library.ThumbnailPathOf(card.Item), Dispatcher);

        // the downloads list is the same library, filtered
        _downloadCards = _libraryCards.Where(c => !c.Item.Source.Equals("local", StringComparison.OrdinalIgnoreCase)).ToList();
        // The source test ignores case, so "Local" is left out too; every item added through
        // Import below has the source "local" and never shows in this list.
        LayoutCards(DownloadsList, _downloadCards);
        DownloadsEmpty.Visibility = _downloadCards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyLibraryFilter()
    {
        // Returns while LibraryList is null; a missing kind combo counts as index 0. The result is
        // kept in _libraryFiltered so a resize can re-chunk the same list without filtering again.
        if (LibraryList == null) return;
        int kind = LibraryKind?.SelectedIndex ?? 0;
        _libraryFiltered = LibraryPageViewModel.Filter(_libraryCards, LibraryQuery?.Text, kind);
        LayoutCards(LibraryList, _libraryFiltered);
        LibraryEmpty.Visibility = _libraryFiltered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Requests the thumbnails of a row's cards when the row gets its data.</summary>
    private void CardRow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Thumbnails are asked for one row at a time as rows receive their data, not for the whole
        // list at once.
        if (e.NewValue is CardRow row) _thumbs.Request(row.Cards, card => _library.ThumbnailPathOf(card.Item), Dispatcher);
    }

    /// <summary>Chunks a filtered list into as many columns as the list is wide.</summary>
    private void LayoutCards(ItemsControl list, IReadOnlyList<LibraryCard> cards)
    {
        // The column count is recorded per control name so CardList_SizeChanged can tell whether a
        // resize changed it.
        int columns = CardRows.ColumnsFor(list.ActualWidth);
        _columnsShown[list.Name] = columns;
        list.ItemsSource = CardRows.Chunk(cards, columns);
    }

    private void CardList_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is not ItemsControl list) return;
        int columns = CardRows.ColumnsFor(list.ActualWidth);
        // A resize that leaves ColumnsFor at the same value keeps the existing rows; a list with
        // no recorded count is always laid out.
        if (_columnsShown.TryGetValue(list.Name, out int shown) && shown == columns) return; // only a change of columns rebuilds
        // Any list other than DownloadsList is taken to be the library grid, so it is re-chunked
        // from _libraryFiltered.
        LayoutCards(list, ReferenceEquals(list, DownloadsList) ? _downloadCards : _libraryFiltered);
    }

    private void LibraryFilter_Changed(object sender, RoutedEventArgs e)
    {
        // Stop then Start restarts the debounce interval, so each keystroke in the query box
        // pushes the refilter back; changes from the kind combo filter at once.
        if (sender is TextBox)
        {
            _filterDebounce.Stop();
            _filterDebounce.Start();
        }
        else ApplyLibraryFilter();
    }

    private void LibraryTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.Source, LibraryTabs)) return; // selection changes of controls inside the tabs bubble up here too
        // Playlists load every time the second tab (index 1) is selected.
        if (LibraryTabs.SelectedIndex == 1) LoadPlaylists();
    }

    private void Import(IEnumerable<string> paths)
    {
        // Successes are counted but only the last failure is kept, so with three paths where the
        // second fails the status reads "imported 2; name: error".
        int imported = 0;
        string? failure = null;
        foreach (string path in paths)
        {
            // Each path is added with the source "local", every optional argument null and the
            // flag false.
            var item = _library.Import(path, "local", null, null, null, null, null, null, false);
            if (item != null) imported++;
            else failure = Path.GetFileName(path) + ": " + _library.LastError;
        }
        // The library is refreshed once after the whole batch, even when nothing was imported.
        RefreshLibrary();
        Status(failure == null ? $"imported {imported} item(s)" : $"imported {imported}; {failure}");
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Multiselect = true,
            Filter = "Wallpapers|*.mp4;*.m4v;*.mov;*.webm;*.mkv;*.avi;*.wmv;*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.tif;*.tiff;*.gif|All files|*.*"
        };
        // ShowDialog returns a nullable bool; only an explicit true imports.
        if (dialog.ShowDialog(this) == true) Import(dialog.FileNames);
    }

    private void ImportFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Pick a web wallpaper folder (contains index.html)" };
        // The picked folder goes through the same Import path as single files.
        if (dialog.ShowDialog(this) == true) Import([dialog.FolderName]);
    }

    private void LinkUrl_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marking Enter handled stops it routing further; the fetch then runs as if the fetch
        // button had been clicked.
        e.Handled = true;
        ImportLink_Click(sender, e);
    }

    /// <summary>
    /// Only signals a fetch already under way; with _linkCts null nothing happens.
    /// </summary>
    private void CancelLink_Click(object sender, RoutedEventArgs e) => _linkCts?.Cancel();

    private async void ImportLink_Click(object sender, RoutedEventArgs e)
    {
        // A non-null _linkCts is taken as a fetch already running, so another click or Enter
        // during it is ignored.
        if (_linkCts != null) return; // one at a time
        await FetchLinkAsync(LinkUrl.Text);
    }

    /// <summary>Shows the resolution picker on a sample video's formats (the --resolution-picker switch).</summary>
    private void ShowSampleResolutionPicker()
    {
        var codecs = new CodecSupport(true, false, true);
        // The inline JSON gives the picker four video-only formats, from 640×360 up to 3840×2160,
        // which are then narrowed by codecs.Playable.
        var options = VideoFormats.Options(VideoFormats.Parse(
            "{ \"formats\": [\n  {\"format_id\":\"299\",\"ext\":\"mp4\",\"protocol\":\"https\",\"width\":1920,\"height\":1080,\"fps\":60,\"vcodec\":\"avc1.64002a\",\"acodec\":\"none\",\"filesize\":165950262},\n  {\"format_id\":\"308\",\"ext\":\"webm\",\"protocol\":\"https\",\"width\":2560,\"height\":1440,\"fps\":60,\"vcodec\":\"vp9\",\"acodec\":\"none\",\"filesize\":367580380},\n  {\"format_id\":\"701\",\"ext\":\"mp4\",\"protocol\":\"https\",\"width\":3840,\"height\":2160,\"fps\":60,\"vcodec\":\"av01.0.13M.10\",\"acodec\":\"none\",\"filesize\":966132483,\"dynamic_range\":\"HDR10\"},\n  {\"format_id\":\"134\",\"ext\":\"mp4\",\"protocol\":\"https\",\"width\":640,\"height\":360,\"fps\":30,\"vcodec\":\"avc1.4d401e\",\"acodec\":\"none\",\"filesize\":11990000}\n] }"),
            codecs.Playable);
        var screens = Screens();
        // Preselection aims at the tallest attached screen, so 1080 and 1440 line monitors give
        // 1440; with no screens reported it uses 1080.
        int tallest = screens.Count > 0 ? screens.Max(s => s.Height) : 1080;
        Status("--resolution-picker: showing the picker on a sample video");
        try
        {
            // The picker's choice is not read afterwards; the dialog is only shown.
            new ResolutionPicker(this, "A sample 4K video", options, VideoFormats.Preselect(options, tallest), codecs, screens, false, "").ShowDialog();
        }
        catch (Exception ex)
        {
            // a sample picker that fails must not take the app down
            DiagnosticLog.Error("--resolution-picker could not open the picker", ex);
            Status("--resolution-picker failed: " + ex.Message);
        }
    }

    /// <summary>Every attached screen's size in whole pixels.</summary>
    private static IReadOnlyList<(int Width, int Height)> Screens() =>
        [.. Alvemex.Core.Desktop.Monitors.Enumerate().Select(m => (m.Width, m.Height))];

    /// <summary>
    /// Lazily yields heights, so every enumeration of the result enumerates the monitors again.
    /// </summary>
    private static IEnumerable<int> MonitorHeights()
    {
        foreach (var screen in Alvemex.Core.Desktop.Monitors.Enumerate()) yield return screen.Height;
    }

    private void LinkBusy(bool busy)
    {
        LinkFetchButton.IsEnabled = !busy;
        LinkUrl.IsEnabled = !busy;
        LinkCancelButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        LinkProgressPanel.Visibility = busy ? Visibility.Visible : LinkProgressPanel.Visibility; // stays until the finished/trouble branch
        // Starting a fetch hides any earlier note and sets the bar back to 0; ending one leaves
        // the note and the panel for LinkCancelled or LinkTrouble to set.
        if (busy) { LinkNote.Visibility = Visibility.Collapsed; LinkProgress.Value = 0; }
    }

    private void LinkCancelled()
    {
        // Hides the progress panel that LinkBusy(false) leaves showing.
        LinkProgressPanel.Visibility = Visibility.Collapsed;
        Status("Link import cancelled");
    }

    private void LinkTrouble(string problem)
    {
        // The problem is shown both under the link box and in the status bar.
        LinkProgressPanel.Visibility = Visibility.Collapsed;
        LinkNote.Text = problem;
        LinkNote.Visibility = Visibility.Visible;
        Status(problem);
    }

    private void OpenLibraryFolder_Click(object sender, RoutedEventArgs e)
    {
        // Root is taken to be set here; the shell opens the folder with its default handler.
        Process.Start(new ProcessStartInfo(_library.Root!) { UseShellExecute = true });
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops show the copy cursor, anything else shows no-drop; marking the event
        // handled keeps that effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        // Data that is not a string array of paths is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) Import(paths);
    }

    /// <summary>
    /// The button's Tag holds the item id.
    /// </summary>
    private void SetWallpaper_Click(object sender, RoutedEventArgs e) => Play((string)((FrameworkElement)sender).Tag);

    /// <summary>A click on a card opens its detail; a double-click sets it as the wallpaper.</summary>
    private async void LibraryCard_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is not string id) return;
        // Each mouse-down bumps the counter. If clicks 7 and 8 come within the delay, the wait for
        // click 7 ends seeing 8 and opens nothing, while click 8 has ClickCount 2 and plays at
        // once.
        var click = ++_cardClicks;
        if (e.ClickCount == 2) { Play(id); return; }
        // The detail covers the card, so it opens only once no second click has come within the
        // double-click time; a double-click sets the wallpaper and opens nothing.
        await Task.Delay((int)GetDoubleClickTime());
        if (click == _cardClicks && e.ClickCount == 1) OpenLibraryDetail(id);
    }

    private async void Play(string id)
    {
        Status("Setting wallpaper…");
        // Asks the host to play the id, shows its reply and then refreshes the status display.
        var response = await HostLink.SendAsync("play", HostLink.Args(("id", id)));
        Status(response.Message);
        RefreshStatus();
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        var id = (string)((FrameworkElement)sender).Tag;
        // Does nothing if the id is gone from the library, or unless the confirmation returns OK.
        var item = _library.Find(id);
        if (item == null) return;
        if (MessageBox.Show(this, $"Remove '{item.Title}' from the library? The copied file is deleted.", "Alvemex", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        _library.Remove(id);
        // Rebuilds the grid, the recent strip and the downloads list without the removed item.
        RefreshLibrary();
    }

    /// <summary>
    /// Both buttons pass their Tag to the same opener.
    /// </summary>
    private void OpenPage_Click(object sender, RoutedEventArgs e) => OpenUrl((string)((FrameworkElement)sender).Tag);

    private void OpenUrl_Click(object sender, RoutedEventArgs e) => OpenUrl((string)((FrameworkElement)sender).Tag);

    /// <summary>Opens only an address WebAddress allows — the library stores whatever a pasted link was, and the shell would run anything else.</summary>
    private static void OpenUrl(string? url)
    {
        // A rejected address is dropped without any message, and a failure to start the shell is
        // caught and ignored, so the click then has no visible effect.
        if (!WebAddress.IsOpenable(url)) return;
        try
        {
            // The address is trimmed before it reaches the shell.
            Process.Start(new ProcessStartInfo(url!.Trim()) { UseShellExecute = true });
        }
        catch
        {
        }
    }


    // ---- detail ----

    private void OpenLibraryDetail_Click(object sender, RoutedEventArgs e) => OpenLibraryDetail((string)((FrameworkElement)sender).Tag);

    /// <summary>Fills the detail overlay for one library item and shows it.</summary>
    private void OpenLibraryDetail(string id)
    {
        // Reloading first makes the overlay show what is on disk now rather than the card's
        // earlier copy.
        _library.Reload();
        var item = _library.Find(id);
        if (item == null) return;
        // The detail toggles below start from this item and replace it once a save succeeds.
        _detailLibraryItem = item;
        DetailTitle.Text = item.Title;
        // With no author only the source shows; with one it reads "by" the author, a middle dot,
        // then the source.
        DetailCredit.Text = item.Author == null ? item.Source : $"by {item.Author} · {item.Source}";
        DetailImage.Source = ThumbnailCache.Decode(_library.ThumbnailPathOf(item));
        // When no thumbnail decodes, the kind name in capitals stands in its place, for example
        // "VIDEO".
        DetailKindFallback.Text = DetailImage.Source == null ? item.Kind.ToString().ToUpperInvariant() : "";
        // A width of 0 or less shows "captured at playback"; sizes use 1048576-byte megabytes, so
        // 52428800 bytes shows "50.0 MB".
        DetailMetadata.Text = $"Type: {item.Kind}\nResolution: {(item.Width > 0 ? $"{item.Width} × {item.Height}" : "captured at playback")}\n" +
                              $"Size: {item.SizeBytes / 1048576.0:F1} MB\nAdded: {item.AddedUtc.ToLocalTime():D}\n" +
                              $"Licence: {item.Licence ?? "Your local file"}";
        DetailPerformance.Text = item.Kind switch
        {
            WallpaperKind.Video => "Hardware-decoded video. FPS and GPU selection follow global playback settings.",
            WallpaperKind.Web => "Sandboxed web wallpaper. Browser cost appears in live diagnostics.",
            _ => "Still and animated images are uploaded once and scaled on the GPU."
        };
        // Each Prepend puts its value in front, so the tags read source, then kind, then the
        // item's own tags.
        FillDetailTags(item.Tags.Prepend(item.Kind.ToString()).Prepend(item.Source));
        DetailApplyButton.Visibility = Visibility.Visible;
        DetailRemoveButton.Visibility = Visibility.Visible;
        DetailSourceButton.Visibility = item.SourceUrl == null ? Visibility.Collapsed : Visibility.Visible;
        // Fit and its save apply only to images and videos; clip editing only to videos.
        bool fits = item.Kind is WallpaperKind.Image or WallpaperKind.Video;
        DetailFit.IsEnabled = fits;
        DetailSaveFit.IsEnabled = fits;
        DetailEditClip.IsEnabled = item.Kind == WallpaperKind.Video;
        bool flashing = item.KnownToFlash;
        DetailFlashNote.Visibility = flashing ? Visibility.Visible : Visibility.Collapsed;
        DetailClearFlash.Visibility = flashing ? Visibility.Visible : Visibility.Collapsed;
        if (flashing) DetailFlashNote.Text = $"⚠ Seen to flash {item.FlashPeakPerSecond} times a second on {item.FlashedAt:d MMM}. Playlists step past it while skipping is on.";
        // The Fit value is used as the combo index, so the combo's entries must follow the enum's
        // order.
        DetailFit.SelectedIndex = (int)item.Fit;
        ShowChecked(DetailMirrorH, item.MirrorHorizontal);
        ShowChecked(DetailMirrorV, item.MirrorVertical);
        SyncDetailEnhance(item);
        SyncUpscale(item);
        // Not awaited, so the overlay becomes visible without waiting for the screen sizes.
        RefreshScreenSizesAsync();
        SyncPingPong(item);
        SyncNetwork(item);
        SyncDetailAppearance();
        DetailOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Whether a website wallpaper gets a network, with a note on what that allows.
    /// </summary>
    private void SyncNetwork(LibraryItem item)
    {
        bool web = item.Kind == WallpaperKind.Web;
        DetailNetworkPanel.Visibility = web ? Visibility.Visible : Visibility.Collapsed;
        // For anything other than a web wallpaper the panel is hidden and the box and note are
        // left as they were.
        if (!web) return;
        ShowChecked(DetailAllowNetwork, item.AllowNetwork);
        DetailNetworkNote.Text = item.AllowNetwork
            ? "It can load anything from the internet, and send anything to it. Turn this off unless the wallpaper needs live data."
            : "Only what is in its own folder can be loaded.";
        // The brush comes from a resource key chosen by the setting, so the note's colour follows
        // the theme.
        DetailNetworkNote.SetResourceReference(TextBlock.ForegroundProperty, item.AllowNetwork ? "Warn" : "Muted");
    }

    private async void DetailAllowNetwork_Changed(object sender, RoutedEventArgs e)
    {
        // Returns while _echoingUi is set, so a box set from code does not save, and when no item
        // is open in the detail.
        if (_echoingUi || _detailLibraryItem is not { } item) return;
        var updated = item with { AllowNetwork = DetailAllowNetwork.IsChecked == true };
        // On a failed save the panel is synced back to the old item, which undoes the tick.
        if (!_library.Update(updated)) { Status("The network setting could not be saved"); SyncNetwork(item); return; }
        _detailLibraryItem = updated;
        SyncNetwork(updated);
        // already on the desktop with the old answer: re-apply it rather than leave what is playing out of step with what was asked for
        var status = await HostLink.SendAsync("status");
        // Re-plays only when the host's current id is this item; otherwise the saved setting
        // applies the next time it plays.
        if (HostLink.Str(status.Data, "currentId") == item.Id) await HostLink.SendAsync("play", HostLink.Args(("id", item.Id)));
        Status(updated.AllowNetwork ? $"'{updated.Title}' may now use the network" : $"'{updated.Title}' is back in its sandbox, with no network");
    }

    /// <summary>Where the reversed copies are kept on disk.</summary>
    private static string PingPongCacheRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alvemex");

    /// <summary>
    /// The loop-without-a-seam box: shown for videos only, with a note on whether a reversed copy is ready for the current trim.
    /// </summary>
    private void SyncPingPong(LibraryItem item)
    {
        bool video = item.Kind == WallpaperKind.Video;
        DetailPingPongPanel.Visibility = video ? Visibility.Visible : Visibility.Collapsed;
        if (!video) return;
        // A missing trim reads as 0 and +∞, the whole clip; a copy counts only if FindUsable
        // matches this file, hash and trim.
        var cached = PingPongBuilder.FindUsable(PingPongCacheRoot, _library.PathOf(item), item.Sha256, item.TrimStart ?? 0, item.TrimEnd ?? double.PositiveInfinity);
        ShowChecked(DetailPingPong, item.PingPongEnabled);
        DetailPingPongProgress.Visibility = Visibility.Collapsed;
        DetailPingPongCancel.Visibility = Visibility.Collapsed;
        // Rebuild shows only while ping-pong is on and no usable copy exists, for example after
        // the trim changed.
        DetailPingPongRebuild.Visibility = item.PingPongEnabled && cached == null ? Visibility.Visible : Visibility.Collapsed;
        DetailPingPongNote.Text = item.PingPongEnabled
            ? cached != null
                ? $"Ready — {new FileInfo(cached).Length / 1048576} MB on disk. It is a re-encode, so it will not look quite as sharp as the original."
                : "This wallpaper is playing forwards only: the reversed copy does not cover the trim it has now, so it has to be built again."
            : "Builds a copy that plays forwards then backwards, so the loop has no seam. Clips up to 10 minutes; twice the disk, and the longer the clip the longer the build. The copy has no sound, because played backwards it would not be worth hearing.";
    }

    /// <summary>
    /// Unticking re-applies the wallpaper playing forwards only; ticking uses a reversed copy already on disk, or builds one.
    /// </summary>
    private async void DetailPingPong_Changed(object sender, RoutedEventArgs e)
    {
        // Returns while _echoingUi is set, when no item is open, or for any kind other than video.
        if (_echoingUi || _detailLibraryItem is not { } item || item.Kind != WallpaperKind.Video) return;
        if (DetailPingPong.IsChecked != true)
        {
            // The detail item changes only if the save succeeds; either way the box is synced to
            // it and the item is re-applied.
            if (_library.Update(item with { PingPongEnabled = false })) _detailLibraryItem = item with { PingPongEnabled = false };
            SyncPingPong(_detailLibraryItem);
            await ApplyItemAsync(item.Id);
            return;
        }
        // one already on disk and covering this trim takes no minutes: switch to it rather than building another
        if (PingPongBuilder.FindUsable(PingPongCacheRoot, _library.PathOf(item), item.Sha256, item.TrimStart ?? 0, item.TrimEnd ?? double.PositiveInfinity) != null)
        {
            // Same steps as unticking, with the flag set on.
            if (_library.Update(item with { PingPongEnabled = true })) _detailLibraryItem = item with { PingPongEnabled = true };
            SyncPingPong(_detailLibraryItem);
            await ApplyItemAsync(item.Id);
            return;
        }
        await BuildPingPongAsync(item);
    }

    /// <summary>Measure the clip's true length off the host (playing it there if needed), assess, then build with live progress. Cancel stops it.</summary>
    private async Task BuildPingPongAsync(LibraryItem item)
    {
        var source = _library.PathOf(item);
        // Rebuild stays hidden while measuring; ShowNotBuilt brings it back if nothing gets built.
        DetailPingPongRebuild.Visibility = Visibility.Collapsed;
        DetailPingPongNote.Text = "Measuring the clip…";
        double duration = await MeasureSourceOnHostAsync(item, source);
        // Zero means MeasureSourceOnHostAsync read no duration within its 20 seconds.
        if (duration <= 0)
        {
            DetailPingPongNote.Text = "Alvemex could not get this wallpaper playing to measure how long it is, so nothing was built. Try again in a moment.";
            ShowNotBuilt(item);
            return;
        }
        double start = item.TrimStart ?? 0, end = item.TrimEnd ?? double.PositiveInfinity;
        // With duration 30, start 5 and end 20 the span is 15; an end of +∞ clamps to 30, so start
        // 5 gives 25 unless ForwardIsWholeSource says the whole 30 is used.
        double clipSpan = PingPong.ForwardIsWholeSource(start, end, duration) ? duration : Math.Clamp(end, 0, duration) - Math.Clamp(start, 0, duration);
        var fit = PingPong.Assess(clipSpan, item.Width, item.Height, 30, PingPongBuilder.DefaultMemoryBudgetBytes, long.MaxValue, new FileInfo(source).Length, 0);
        // When Assess refuses the build, its reason is shown and nothing is started.
        if (!fit.Allowed)
        {
            DetailPingPongNote.Text = fit.Reason;
            ShowNotBuilt(item);
            return;
        }
        // Any build still tracked is cancelled before a new token replaces it; the Cancel button
        // signals this token.
        _pingPongCancel?.Cancel();
        _pingPongCancel = new CancellationTokenSource();
        DetailPingPongProgress.Visibility = Visibility.Visible;
        DetailPingPongCancel.Visibility = Visibility.Visible;
        DetailPingPongProgress.Value = 0;
        // The cost is estimated on the clip's share of the file, so a 100 MB file of 60 seconds
        // with a 15 second clip counts as 25 MB.
        DetailPingPongNote.Text = "Building the reversed copy… " + PingPong.Cost(clipSpan, (long)(new FileInfo(source).Length * (duration > 0 ? clipSpan / duration : 1))).Describe();
        // The box stays disabled for the whole build; the finally block enables it again.
        DetailPingPong.IsEnabled = false;
        // Progress created on the UI thread posts its reports back to that thread, so a report of
        // 0.5 sets the bar straight to 50.
        var progress = new Progress<double>(p => DetailPingPongProgress.Value = p * 100);
        try
        {
            var result = await PingPongBuilder.BuildAsync(source, item.Sha256, start, end, duration, item.Width, item.Height, 30, PingPongCacheRoot, progress, _pingPongCancel.Token, PingPongBuilder.DefaultMemoryBudgetBytes, null);
            if (!result.Ok)
            {
                DetailPingPongNote.Text = result.Problem ?? "It could not be built.";
                ShowNotBuilt(item);
                return;
            }
            // The built copy's path is stored on the item with the flag on; the detail item
            // changes only if that save works.
            var updated = item with { PingPongEnabled = true, PingPongRelativePath = result.OutputPath };
            if (_library.Update(updated)) _detailLibraryItem = updated;
            // keep the cached copies within their budget
            PingPongBuilder.TrimCache(PingPongCacheRoot, UpscaleCacheBudgetBytes);
            SyncPingPong(_detailLibraryItem);
            Status($"'{item.Title}' now loops forwards and backwards");
            // Re-applying makes the host switch to the new reversed copy.
            await ApplyItemAsync(item.Id);
        }
        finally
        {
            // Runs whether the build succeeded, failed or threw.
            DetailPingPong.IsEnabled = true;
            DetailPingPongProgress.Visibility = Visibility.Collapsed;
            DetailPingPongCancel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Used after a failed measure, a refused assessment or a failed build.
    /// </summary>
    private void ShowNotBuilt(LibraryItem item)
    {
        // it was asked for but the copy did not cover it: show the Rebuild button so it can be re-tried; otherwise leave the tick off
        if (item.PingPongEnabled) DetailPingPongRebuild.Visibility = Visibility.Visible;
        else ShowChecked(DetailPingPong, false);
    }

    /// <summary>
    /// Polls the host's status for up to 20 s until it reports this wallpaper's duration, asking it once to play the wallpaper if it needs to. Returns 0 if no duration was read.
    /// </summary>
    private async Task<double> MeasureSourceOnHostAsync(LibraryItem item, string source)
    {
        // Keeps the host from being asked to play more than once per measurement.
        bool askedToPlay = false;
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < deadline)
        {
            var status = await HostLink.SendAsync("status");
            // Parsed with the invariant culture, so "12.5" reads the same in every locale; an
            // unreadable value gives 0.
            double duration = double.TryParse(HostLink.Str(status.Data, "duration"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
            // ReadSourceLength decides from the current id, path, switching flag and duration
            // whether the host's reading belongs to this source.
            var (state, length) = PingPong.ReadSourceLength(item.Id, source, HostLink.Str(status.Data, "currentId"), HostLink.Str(status.Data, "path"), HostLink.Bool(status.Data, "switching"), duration);
            if (state == PingPong.HostReading.Ready) return length;
            if (state == PingPong.HostReading.PlayIt && !askedToPlay)
            {
                askedToPlay = true;
                await ApplyItemAsync(item.Id);
            }
            // Polls every 250 ms, about 80 tries in 20 seconds not counting each round trip.
            await Task.Delay(250);
        }
        return 0;
    }

    /// <summary>
    /// Only signals the build's token; with no build tracked nothing happens.
    /// </summary>
    private void DetailPingPongCancel_Click(object sender, RoutedEventArgs e) => _pingPongCancel?.Cancel();
}
