using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Alvemex.Core.Library;
using Alvemex.Core.Rendering;

namespace Alvemex.App;

/// <summary>
/// Asks which resolution of a linked video to fetch. It lists the options
/// <see cref="VideoFormats.Options"/> made, one per height, tallest first, with the one
/// <see cref="ResolutionChoice"/> settled on already selected: the dialog confirms a guess,
/// it does not start from nothing. Options Windows cannot decode stay in the list, marked, so
/// the reason the guess went elsewhere can be read.
/// </summary>
public partial class ResolutionPicker : Window
{
    private readonly CodecSupport _codecs;
    private readonly int _tallestScreen;

    /// <summary>The resolution the user confirmed, or null when the dialog was cancelled or
    /// closed.</summary>
    public ResolutionOption? Chosen { get; private set; }

    /// <summary>True when the user asked for the chosen height to be used from now on
    /// without asking. Only meaningful when <see cref="Chosen"/> is set.</summary>
    public bool Remember { get; private set; }

    /// <param name="owner">The window the dialog centres on.</param>
    /// <param name="title">The video's title, shown at the top.</param>
    /// <param name="options">One option per height, tallest first.</param>
    /// <param name="preselected">The option selected on opening; null selects nothing.</param>
    /// <param name="codecs">What this machine decodes, to explain the options it cannot play.</param>
    /// <param name="screens">Every attached screen's size, to mark options taller than all of them.</param>
    /// <param name="formatListMayBeIncomplete">True when the site may not have listed every format.</param>
    /// <param name="reason">Why the user is asked (<see cref="ResolutionDecision.Reason"/>); empty for none.</param>
    public ResolutionPicker(Window owner,
        string? title,
        IReadOnlyList<ResolutionOption> options,
        ResolutionOption? preselected,
        CodecSupport codecs,
        IReadOnlyList<(int Width, int Height)> screens,
        bool formatListMayBeIncomplete,
        string reason)
    {
        InitializeComponent();
        Owner = owner;
        _codecs = codecs;
        _tallestScreen = screens.Count > 0 ? screens.Max(s => s.Height) : 0;

        VideoTitle.Text = string.IsNullOrWhiteSpace(title) ? "This video" : title;
        if (!string.IsNullOrWhiteSpace(reason))
        {
            // The reasons are sentence fragments ("this video has no 1440p"), so they are given a
            // capital and a full stop here.
            ReasonText.Text = char.ToUpperInvariant(reason[0]) + reason[1..] + ".";
            ReasonText.Visibility = Visibility.Visible;
        }
        ScreensNote.Text = screens.Count == 0
            ? "No screen sizes are known."
            : (screens.Count == 1 ? "Your screen: " : "Your screens: ")
              + string.Join(", ", screens.Select(s => $"{s.Width}×{s.Height}")) + ".";
        IncompleteNote.Visibility = formatListMayBeIncomplete ? Visibility.Visible : Visibility.Collapsed;
        CodecNote.Visibility = codecs.Trustworthy ? Visibility.Collapsed : Visibility.Visible;

        foreach (var option in options)
        {
            var heading = option.Format.Label + (option.Playable ? "" : " — does not play on this PC");
            var detail = Detail(option);
            var row = new StackPanel { Margin = new Thickness(2, 3, 2, 3) };
            row.Children.Add(new TextBlock { Text = heading, FontWeight = FontWeights.SemiBold });
            // The list keeps the system's own colours, so the second line is dimmed by opacity
            // rather than drawn in the theme's muted brush.
            row.Children.Add(new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap, Opacity = 0.75 });

            var item = new ListBoxItem { Content = row, Tag = option };
            AutomationProperties.SetName(item, heading + ", " + detail);
            OptionList.Items.Add(item);
            if (preselected is not null && option == preselected) OptionList.SelectedItem = item;
        }
        ShowSelection();
    }

    /// <summary>
    /// The second line of a row: pixel size, codec, file size, and whether it is taller than
    /// every screen. Frame rate and HDR are already in the label.
    /// </summary>
    private string Detail(ResolutionOption option)
    {
        var f = option.Format;
        var parts = new List<string>();
        if (f.Width > 0) parts.Add($"{f.Width}×{f.Height}");
        parts.Add(f.CodecLabel);
        // 1048576 bytes make one MB; from 1024 MB on the size shows in GB.
        if (f.Bytes is { } bytes && bytes > 0)
            parts.Add(bytes >= 1024L * 1048576
                ? $"about {bytes / (1024d * 1048576):F1} GB"
                : $"about {bytes / 1048576d:F0} MB");
        if (_tallestScreen > 0 && option.Height > _tallestScreen)
            parts.Add("taller than your screens");
        return string.Join(" · ", parts);
    }

    private ResolutionOption? Selected => (OptionList.SelectedItem as ListBoxItem)?.Tag as ResolutionOption;

    private void OptionList_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowSelection();

    /// <summary>Follows the selection: the warning of an option Windows cannot decode, the
    /// height the Remember box would keep, and whether Fetch can be pressed.</summary>
    private void ShowSelection()
    {
        var option = Selected;
        FetchButton.IsEnabled = option is not null;
        RememberBox.IsEnabled = option is not null;
        RememberBox.Content = option is null
            ? "Use this resolution from now on"
            : $"Use {option.Height}p from now on, without asking, when a video has it";

        var whyNot = option is null || option.Playable ? null : _codecs.WhyNot(option.Format.Codec);
        ChoiceWarning.Text = whyNot ?? "";
        ChoiceWarning.Visibility = whyNot is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Fetch_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } option) return;
        Chosen = option;
        Remember = RememberBox.IsChecked == true;
        DialogResult = true;
    }
}
