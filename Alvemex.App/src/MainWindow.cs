/*
 * Part of the main window: fixed tables for the settings page's rule rows, a builder that turns
 * those tables into label-and-dropdown grids, a tally for contrast checks, the import of a video
 * from a pasted link, and plain structs laid out for Win32 calls. The link import runs in order:
 * identify the link, describe the video, confirm long videos, pick a resolution (asking when the
 * decision says so), fetch into a temporary folder, add the file to the library, then reset the
 * link controls. It shares _linkCts, _settings and _library with the rest of the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Alvemex.Core.App;
using Alvemex.Core.Desktop;
using Alvemex.Core.Diagnostics;
using Alvemex.Core.Library;
using Alvemex.Core.Rendering;
using Alvemex.Core.Rendering.Transitions;

namespace Alvemex.App
{
    public partial class MainWindow : Window
    {
        static readonly int[] ScreensaverWaits = { 1, 2, 3, 5, 10, 15, 20, 30, 45, 60 };

        /// <summary>
        /// Parallel to PowerLabels: entry i here is the trigger whose row shows label i, so both
        /// arrays hold nine entries and must keep the same order.
        /// </summary>
        static readonly string[] PowerTriggers =
        {
            "fullscreen", "maximized", "focused", "occluded", "battery",
            "power-saving", "locked", "rdp", "display-off",
        };
        static readonly string[] PowerLabels =
        {
            "A fullscreen app is running", "A maximized window is on the monitor",
            "Any app is in the foreground", "The monitor is mostly covered", "On battery",
            "Windows is saving power", "Session is locked", "Remote desktop session",
            "Display is off",
        };

        /// <summary>
        /// Parallel to AccessLabels in the same way, two entries each.
        /// </summary>
        static readonly string[] AccessTriggers = { "reduced-motion", "screen-share" };
        static readonly string[] AccessLabels =
        {
            "Windows 'Animation effects' is off (reduced motion)",
            "A meeting app has a window open",
        };

        /// <summary>
        /// Each rule dropdown lists these in this order, so a dropdown's SelectedIndex is an index
        /// into this array, with 0 meaning "Keep".
        /// </summary>
        static readonly string[] Actions = { "Keep", "Mute", "Pause", "Stop" };

        // The heights an import can be fetched at, and the page's words for them.
        static readonly (int Height, string Label)[] ImportHeights =
        {
            (0, "Ask every time"),
            (720, "Up to 720p"), (1080, "Up to 1080p"), (1440, "Up to 1440p"),
            (2160, "Up to 2160p (4K)"),
        };

        /// <summary>
        /// Appends two columns and one row per label, with rows numbered from 0, so the grid should
        /// start empty or new rows will land on existing ones. Dropdowns are appended to combos in
        /// label order, so combos[i] matches labels[i] when the list starts empty.
        /// </summary>
        internal static void BuildRuleGrid(Grid grid, string[] labels, List<ComboBox> combos)
        {
            // Fixed 330-unit label column keeps every dropdown lined up in one column.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (int i = 0; i < labels.Length; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var label = new TextBlock { Text = labels[i], VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 3, 0, 3) };
                Grid.SetRow(label, i);
                grid.Children.Add(label);

                var combo = new ComboBox { Margin = new Thickness(0, 2, 0, 2) };
                // The row names it, but a control that knows its own name is the one that
                // gets announced when focus arrives on it.
                AutomationProperties.SetName(combo, labels[i]);
                foreach (string action in Actions) combo.Items.Add(action);
                Grid.SetRow(combo, i);
                Grid.SetColumn(combo, 1);
                grid.Children.Add(combo);

                combos.Add(combo);
            }
        }

        /// <summary>
        /// BeginInvoke queues the work on the window's dispatcher and returns at once, so this can
        /// be called from a thread other than the UI thread.
        /// </summary>
        void OnSecondLaunch(string[] args)
        {
            Dispatcher.BeginInvoke(new Action(() => OpenForSecondLaunch(args)));
        }

        // What the contrast passes have found so far, over every screen they have looked at.
        private struct ContrastTally
        {
            /// <summary>
            /// Neither list is created by the struct; a default tally has null lists, and
            /// InspectContrast would fail until both are set.
            /// </summary>
            public List<ContrastCheck.Finding> Failures;
            public List<string> OverArtwork;
            public int CheckedCount;
            public int Screens;
        }

        /// <summary>
        /// The tally is taken by ref so the caller's copy gains the findings; passed by value, the
        /// additions to the counts would be lost on return.
        /// </summary>
        private void InspectContrast(string where, ref ContrastTally tally)
        {
            // Forces a layout pass first so the check sees current sizes and positions rather than
            // stale ones.
            UpdateLayout();
            var report = ContrastCheck.Inspect(this, where);
            tally.Failures.AddRange(report.Failures);
            tally.OverArtwork.AddRange(report.OverArtwork);
            tally.CheckedCount += report.Checked;
            tally.Screens++;
        }

        private void ShowLinkProgress(DownloadProgress p)
        {
            // Byte counts are divided by 1048576 (2^20), so 5242880 bytes shows as "5.0 MB"; with
            // a known total of 10485760 it reads "5.0 / 10.0 MB".
            LinkBytesText.Text = p.TotalBytes is { } total
                ? $"{p.DownloadedBytes / 1048576d:F1} / {total / 1048576d:F1} MB"
                : $"{p.DownloadedBytes / 1048576d:F1} MB";
            LinkProgress.IsIndeterminate = p.TotalBytes is null;
            // With no total the bar spins; a known total of 0 makes it determinate but leaves its
            // value unchanged rather than dividing by zero.
            if (p.TotalBytes is { } t && t > 0) LinkProgress.Value = 100d * p.DownloadedBytes / t;
        }

        private async Task FetchLinkAsync(string url)
        {
            var reference = VideoImport.Identify(url);
            if (reference.Origin == VideoOrigin.Unsupported)
            {
                LinkTrouble(reference.Problem ?? "that cannot be fetched");
                return;
            }
            // A fresh folder per fetch, named with the first 8 hex digits of a GUID, so parallel
            // or leftover folders do not clash; the finally block removes it.
            string dir = Path.Combine(Path.GetTempPath(),
                "alvemex-link-" + Guid.NewGuid().ToString("N")[..8]);

            // Held in a field so the token can be cancelled from outside this method while it
            // awaits; it is disposed and cleared in the finally block.
            _linkCts = new CancellationTokenSource();
            LinkBusy(true);
            try
            {
                LinkStatusText.Text = "Looking at the link…";
                LinkProgress.IsIndeterminate = true;
                LinkBytesText.Text = "";
                Status("Looking at the link…");

                var (description, describeError) = await VideoFetcher.DescribeAsync(reference, _linkCts.Token);
                // Cancellation is checked after each await because a cancelled call may still
                // return a result instead of throwing.
                if (_linkCts.IsCancellationRequested) { LinkCancelled(); return; }

                if (description is null)
                {
                    LinkTrouble(describeError ?? "that video could not be read");
                    return;
                }

                var metadata = description.Metadata;
                // Over 600 seconds (ten minutes) asks first; 754 seconds is shown as 0:12:34. A
                // missing duration skips the question.
                if (metadata.DurationSeconds is { } seconds && seconds > 600)
                {
                    var length = TimeSpan.FromSeconds(seconds);
                    var answer = MessageBox.Show(this,
                        $"'{metadata.Title}' runs {length:h\\:mm\\:ss}. Wallpapers are usually a few seconds long, " +
                        "and a video this long will be a large file. Fetch it anyway?",
                        "Alvemex", MessageBoxButton.OKCancel, MessageBoxImage.Question);
                    if (answer != MessageBoxResult.OK) { LinkCancelled(); return; }
                }

                LinkStatusText.Text = $"Fetching {metadata.Title}";
                Status($"Fetching {metadata.Title}…");

                // Created on the UI thread, so each report is posted back to it and may touch the
                // controls directly; the formatting matches ShowLinkProgress.
                var progress = new Progress<DownloadProgress>(p =>
                {
                    LinkBytesText.Text = p.TotalBytes is { } total
                        ? $"{p.DownloadedBytes / 1048576d:F1} / {total / 1048576d:F1} MB"
                        : $"{p.DownloadedBytes / 1048576d:F1} MB";
                    LinkProgress.IsIndeterminate = p.TotalBytes is null;
                    if (p.TotalBytes is { } t && t > 0)
                    {
                        LinkProgress.Value = 100d * p.DownloadedBytes / t;
                    }
                });

                int heightCap = VideoImport.HeightCapFor(MonitorHeights());
                var codecs = DecoderProbe.Detect();
                var options = VideoFormats.Options(description.Formats, codecs.Playable);
                var screens = Screens();
                // With no screens reported, 1080 stands in as the tallest height for the
                // resolution decision.
                int tallest = screens.Count > 0 ? screens.Max(s => s.Height) : 1080;
                var decision = ResolutionChoice.Resolve(options, _settings.Import.PreferredHeight,
                    _settings.Import.AskWhenUnavailable, tallest);
                DiagnosticLog.Write(
                    $"resolutions: {options.Count} on offer ({string.Join(", ", options.Select(o => o.Format.Label))}), "
                    + $"preference {_settings.Import.PreferredHeight}, ask={decision.MustAsk}");

                var chosen = decision.Chosen;
                if (decision.MustAsk)
                {
                    LinkStatusText.Text = "Choose a resolution…";
                    var picker = new ResolutionPicker(this, metadata.Title, options, decision.Chosen, codecs,
                        screens, description.FormatListMayBeIncomplete, decision.Reason);
                    // If the fetch is cancelled while the modal picker is open, the callback
                    // closes it through the dispatcher because the callback may run on another
                    // thread; disposing the registration after ShowDialog stops a later cancel
                    // from touching a closed window.
                    using (_linkCts.Token.Register(() => Dispatcher.Invoke(picker.Close)))
                    {
                        picker.ShowDialog();
                    }

                    if (_linkCts.IsCancellationRequested) { LinkCancelled(); return; }
                    // Closing the picker without a choice counts as a cancel, not an error.
                    if (picker.Chosen is null) { LinkCancelled(); return; }

                    chosen = picker.Chosen;
                    // Remembering replaces the immutable settings with a copy holding the new
                    // preferred height, saves it, and updates the page's resolution control to
                    // match.
                    if (picker.Remember)
                    {
                        _settings = _settings with { Import = _settings.Import with { PreferredHeight = chosen.Height } };
                        await SaveSettingsAsync($"{chosen.Height}p from now on");
                        LoadImportResolution(chosen.Height);
                    }
                }
                else if (!string.IsNullOrWhiteSpace(decision.Reason))
                {
                    // When no question is needed, the decision's reason is shown under the link so
                    // the user still sees why that resolution was used.
                    LinkNote.Text = decision.Reason;
                    LinkNote.Visibility = Visibility.Visible;
                }

                if (chosen is not null)
                {
                    LinkStatusText.Text = $"Fetching {metadata.Title} at {chosen.Format.Label}";
                    Status($"Fetching {metadata.Title} at {chosen.Format.Label}…");
                }

                // A null chosen passes no format id, leaving the choice to the fetcher within
                // heightCap.
                var (fetched, fetchError) = await VideoFetcher.FetchAsync(reference, metadata, dir, heightCap,
                    chosen?.Format.FormatId, codecs, progress, _linkCts.Token, _settings.Import.IncludeAudio);
                if (_linkCts.IsCancellationRequested) { LinkCancelled(); return; }

                if (fetched is null)
                {
                    LinkTrouble(fetchError ?? "that video could not be fetched");
                    return;
                }

                var item = _library.Import(fetched.FilePath, metadata.Provider, metadata.Title, metadata.SourceUrl,
                    metadata.Author, metadata.AuthorUrl, metadata.Licence, null, false);
                // A null item means the library refused the file; its LastError, if any, becomes
                // the message.
                if (item is null)
                {
                    LinkTrouble(_library.LastError ?? "the library would not take that file");
                    return;
                }

                RefreshLibrary();
                LinkProgress.IsIndeterminate = false;
                LinkProgress.Value = 100;
                LinkStatusText.Text = $"Added {item.Title}";
                LinkNote.Visibility = Visibility.Collapsed;
                LinkUrl.Text = "";
                Status($"Added '{item.Title}' to the library");
            }
            catch (OperationCanceledException)
            {
                // Reached when an awaited call throws on the token instead of returning, and
                // reported the same way as the explicit checks.
                LinkCancelled();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Error("link import failed", ex);
                LinkTrouble(ex.Message);
            }
            finally
            {
                // Runs on every exit path, so the busy state is always cleared and the token
                // source never outlives one fetch.
                _linkCts?.Dispose();
                _linkCts = null;
                LinkBusy(false);
                try
                {
                    // Deletion errors are swallowed so cleanup cannot replace the outcome already
                    // reported; the library import has finished by this point.
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Fields are in Win32 APPBARDATA order; the layout is marshalled by position, so
        /// reordering fields breaks the call.
        /// </summary>
        private struct AppBarData
        {
            public int Size;
            public nint Wnd;
            public uint CallbackMessage;
            public uint Edge;
            public NativeRect Rect;
            public int LParam;
        }

        /// <summary>
        /// Mirrors Win32 MINMAXINFO field for field; each point holds a width or position in its X
        /// and Y.
        /// </summary>
        private struct MinMaxInfo
        {
            public NativePoint Reserved;
            public NativePoint MaxSize;
            public NativePoint MaxPosition;
            public NativePoint MinTrackSize;
            public NativePoint MaxTrackSize;
        }

        /// <summary>
        /// Mirrors Win32 MONITORINFO; Size must be set to the struct's size before the call fills
        /// Monitor and Work.
        /// </summary>
        private struct NativeMonitorInfo
        {
            public int Size;
            public NativeRect Monitor;
            public NativeRect Work;
            public uint Flags;
        }

        private struct NativePoint
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Edges, not width and height: width is Right minus Left and height is Bottom minus Top.
        /// </summary>
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
