using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Interop;
using System.IO;
using System.Linq;
using System.Text.Json;
using Alvemex.Core.App;
using Alvemex.Core.Library;
using Alvemex.Core.Playback;

namespace Alvemex.App;

public partial class MainWindow : Window
{
    private async void ScreenPause_Click(object sender, RoutedEventArgs e)
    {
        var screen = SelectedScreenId;
        if (screen is null) return;
        // The button label decides the command, so it must read exactly "Pause this screen"
        // whenever the screen is playing; any other text sends "resume".
        var response = await HostLink.SendAsync(ScreenPause.Content as string == "Pause this screen" ? "pause" : "resume",
            HostLink.Args(("screen", screen)));
        if (!response.Ok) Status(response.Message);
        // Screens are refreshed even after a failure so the button and state match what the host
        // reports.
        await RefreshScreensAsync();
    }

    private async void ScreenSameAsAll_Click(object sender, RoutedEventArgs e)
    {
        var screen = SelectedScreenId;
        if (screen is null) return;
        await PutScreenBackOnTheSharedWallpaperAsync(screen);
    }

    /// <summary>Mirror flipped: tells the host which way the selected screen
    /// is mirrored.</summary>
    private async void ScreenMirror_Changed(object sender, RoutedEventArgs e)
    {
        // Skipped while the UI is echoing host state or the screen list is being filled, so
        // programmatic toggles do not send commands back to the host.
        if (_echoingUi || _fillingScreens || SelectedScreenId is not { } screen) return;
        var response = await HostLink.SendAsync("mirror", HostLink.Args(
            ("screen", screen),
            ("h", ScreenMirrorH.IsChecked == true ? "true" : "false"),
            ("v", ScreenMirrorV.IsChecked == true ? "true" : "false")));
        if (!response.Ok) Status(response.Message);
    }

    /// <summary>"Apply now" on the Global appearance page: stores the detail
    /// sliders in the settings, copies them onto the main sliders and saves.</summary>
    private void DetailApplySettings_Click(object sender, RoutedEventArgs e)
    {
        // The values are passed through Sanitised before they are stored; the main sliders take
        // the raw detail values.
        _settings = _settings with
        {
            Accessibility = (_settings.Accessibility with
            {
                MotionScale = DetailMotion.Value,
                Dim = DetailDim.Value,
                Saturation = DetailSaturation.Value
            }).Sanitised()
        };
        Motion.Value = DetailMotion.Value;
        Dim.Value = DetailDim.Value;
        Saturation.Value = DetailSaturation.Value;
        SaveSettingsAsync("global appearance applied");
    }

    private void LoadPlaylists()
    {
        var selectedName = (PlaylistList.SelectedItem as Playlist)?.Name;
        _playlists.Clear();
        foreach (var playlist in _settings.Playlists) _playlists.Add(playlist);
        PlaylistList.ItemsSource = _playlists;
        // Reselection is by name, ignoring case, because the list is rebuilt from fresh Playlist
        // objects; if the old name is gone, the first playlist is picked.
        PlaylistList.SelectedItem = _playlists.FirstOrDefault(p =>
            string.Equals(p.Name, selectedName, StringComparison.OrdinalIgnoreCase)) ?? _playlists.FirstOrDefault();
        // With no playlists the selection is null and SelectionChanged may not fire, so the editor
        // is disabled here as well.
        if (PlaylistList.SelectedItem is null) SetEditorEnabled(false);
    }

    private void PlaylistList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PlaylistList.SelectedItem is not Playlist playlist)
        {
            SetEditorEnabled(false);
            return;
        }
        SetEditorEnabled(true);
        PlName.Text = playlist.Name;
        PlInterval.Text = playlist.IntervalMinutes.ToString();
        PlShuffle.IsChecked = playlist.Shuffle;
        PlActive.IsChecked = string.Equals(_settings.ActivePlaylist, playlist.Name, StringComparison.OrdinalIgnoreCase);

        var rows = _library.Items.Select(item => new PlaylistRow
        {
            Id = item.Id,
            Label = $"{item.Title}  ({item.Kind})",
            Included = playlist.ItemIds.Contains(item.Id)
        }).ToList();
        PlItems.ItemsSource = rows;

        var choices = _library.Items.Select(item => new ItemChoice
        {
            Id = item.Id,
            Label = $"{item.Title}  ({item.Kind})"
        }).ToList();
        foreach (var id in playlist.Schedule.Select(s => s.ItemId).Distinct()
                     .Where(id => choices.All(c => c.Id != id)))
            // Keep showing an entry whose item is no longer in the library
            // rather than silently dropping it -- that would also delete the
            // entry the next time this list is saved.
            choices.Add(new ItemChoice { Id = id, Label = $"{id}  (missing)" });
        _scheduleChoices = choices;

        _scheduleRows.Clear();
        // Rows are shown in time order whatever order the schedule was stored in.
        foreach (var entry in playlist.Schedule.OrderBy(s => s.From))
            _scheduleRows.Add(new ScheduleRowVm { Choices = choices, Time = entry.From.ToString("HH\\:mm"), ItemId = entry.ItemId });
        // The collection is assigned only once and afterwards refreshed in place, so later
        // selections update the same bound list.
        PlSchedule.ItemsSource ??= _scheduleRows;
    }

    private void AddScheduleRow_Click(object sender, RoutedEventArgs e)
    {
        if (PlaylistList.SelectedItem is not Playlist) return;
        // Start a new row an hour after the last one, on a wallpaper already in
        // the playlist, so it is correct (or one click away from being so)
        // rather than an empty line that only fails later.
        var time = "08:00";
        // The new time wraps past midnight, so after a row at 23:30 the next starts at 00:30; a
        // row with an unreadable time falls back to 08:00.
        if (_scheduleRows.Count > 0 && ScheduleEditing.TryParseTime(_scheduleRows[^1].Time, out var last))
            time = last.AddHours(1).ToString("HH\\:mm");
        // The first ticked wallpaper wins; with none ticked the first schedule choice is used, and
        // on an empty library the item stays null.
        var itemId = (PlItems.ItemsSource as IEnumerable<PlaylistRow>)?.FirstOrDefault(r => r.Included)?.Id
                     ?? _scheduleChoices.FirstOrDefault()?.Id;
        _scheduleRows.Add(new ScheduleRowVm { Choices = _scheduleChoices, Time = time, ItemId = itemId });
    }

    private void RemoveScheduleRow_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is ScheduleRowVm row) _scheduleRows.Remove(row);
    }

    private void SetEditorEnabled(bool on)
    {
        PlaylistEditor.Opacity = on ? 1 : 0.35;
        PlaylistEditor.IsHitTestVisible = on;

        // The guidance slot holds two different jobs: when there are no
        // playlists at all it keeps saying "nothing to set up yet", otherwise
        // it asks for a playlist to be picked.
        var any = _playlists.Count > 0;
        PlaylistsEmpty.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        PlaylistEditorBody.Visibility = on || any ? Visibility.Visible : Visibility.Hidden;
        PlaylistEditorHint.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        PlaylistEditorHint.Text = any
            ? "Pick a playlist on the left to edit it."
            : "Nothing to set up yet — New, on the left, starts a playlist.";
    }

    private void NewPlaylist_Click(object sender, RoutedEventArgs e)
    {
        // The default name counts the current list, so after a deletion it can repeat a name
        // already in use.
        var playlist = new Playlist($"playlist {_playlists.Count + 1}", Array.Empty<string>());
        _playlists.Add(playlist);
        PlaylistList.SelectedItem = playlist;
    }

    private void DeletePlaylist_Click(object sender, RoutedEventArgs e)
    {
        if (PlaylistList.SelectedItem is not Playlist playlist) return;
        _playlists.Remove(playlist);
        // Deleting the active playlist clears the active name so nothing points at a playlist that
        // no longer exists.
        _settings = _settings with
        {
            Playlists = _playlists.ToList(),
            ActivePlaylist = string.Equals(_settings.ActivePlaylist, playlist.Name, StringComparison.OrdinalIgnoreCase) ? null : _settings.ActivePlaylist
        };
        SaveSettingsAsync("playlist deleted");
    }

    private Playlist? BuildPlaylistFromEditor()
    {
        if (PlaylistList.SelectedItem is not Playlist current) return null;
        int.TryParse(PlInterval.Text, out var interval);
        var ids = ((IEnumerable<PlaylistRow>?)PlItems.ItemsSource ?? [])
            .Where(r => r.Included)
            .Select(r => r.Id).ToList();

        // Everything in the schedule has to be in the rotation too, or it
        // silently does nothing.
        var rows = _scheduleRows.Select(r => (r.Time, r.ItemId)).ToList();
        var (entries, scheduleError) = ScheduleEditing.Build(rows);
        // A schedule that does not build leaves the list, the selection and the settings
        // untouched; nothing is saved and the editor keeps the rows as typed.
        if (entries is null)
        {
            Status("Schedule not saved: " + scheduleError);
            return null;
        }
        // Schedule items missing from the rotation are appended after the ticked ones, so a
        // playlist saved with only schedule entries still holds those items.
        foreach (var id in entries.Select(s => s.ItemId).Where(id => !ids.Contains(id)))
            ids.Add(id);

        // A blank name keeps the old one; an interval left empty or unparsable reads as 0 and
        // becomes 30, then any value is held to 1..1440 minutes, so "0" gives 30 and "5000" gives
        // 1440.
        var playlist = new Playlist(PlName.Text.Trim().Length == 0 ? current.Name : PlName.Text.Trim(), ids)
        {
            IntervalMinutes = Math.Clamp(interval == 0 ? 30 : interval, 1, 1440),
            Shuffle = PlShuffle.IsChecked == true,
            Schedule = entries
        };
        // The edited copy replaces the original in the same slot, so the list order is kept and
        // the reselect below lands on it.
        var index = _playlists.IndexOf(current);
        _playlists[index] = playlist;
        // The active playlist follows a rename, otherwise renaming the one that
        // was playing left Alvemex playing a name that no longer exists.
        _settings = _settings with
        {
            Playlists = _playlists.ToList(),
            ActivePlaylist = PlActive.IsChecked == true ? playlist.Name :
                string.Equals(_settings.ActivePlaylist, current.Name, StringComparison.OrdinalIgnoreCase) ? null : _settings.ActivePlaylist
        };
        PlaylistList.SelectedItem = playlist;
        return playlist;
    }

    private void SavePlaylist_Click(object sender, RoutedEventArgs e)
    {
        if (BuildPlaylistFromEditor() is null) return;
        SaveSettingsAsync("playlist saved");
    }

    private async void RunPlaylist_Click(object sender, RoutedEventArgs e)
    {
        // Apply saves the edits first, then asks the host to play the playlist.
        var playlist = BuildPlaylistFromEditor();
        if (playlist is null) return;
        await SaveSettingsAsync("playlist saved");
        var response = await HostLink.SendAsync("playlist", HostLink.Args(("name", playlist.Name)));
        Status(response.Message);
        RefreshStatus();
    }

    private async void NextItem_Click(object sender, RoutedEventArgs e)
    {
        var response = await HostLink.SendAsync("next", null);
        Status(response.Message);
        RefreshStatus();
    }

    private void ShowSetAsideFiles()
    {
        var rows = _settings.FlashingPaths
            .Select(f => new SetAsideRowVm { Path = f.Path, Label = Path.GetFileName(f.Path) })
            .ToList();
        SetAsideList.ItemsSource = rows;
        SetAsidePanel.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void ForgetSetAside_Click(object sender, RoutedEventArgs e)
    {
        // Removal matches paths ignoring case, so every entry for that file is dropped, including
        // duplicates that differ only in case.
        if (((FrameworkElement)sender).Tag is not string path) return;
        _settings = _settings with
        {
            FlashingPaths = _settings.FlashingPaths
                .Where(f => !string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase)).ToList()
        };
        // SaveSettingsAsync keeps what other switches saved since and asks the host to reload; the
        // list is redrawn from the settings whether or not saving failed.
        await SaveSettingsAsync($"Alvemex will check '{Path.GetFileName(path)}' for flashing again.");
        ShowSetAsideFiles();
    }

    /// <summary>Describes the selected flash choice in words, so the choice
    /// is readable and not just configurable.</summary>
    private void UpdateFlashChoiceNote()
    {
        FlashChoiceNote.Text = FlashGuardChoices.Note(SelectedFlashChoice(), _settings.ActivePlaylist is not null);
    }

    private FlashGuardChoice SelectedFlashChoice()
    {
        var index = FlashChoice.SelectedIndex;
        // Only indexes 0 to 3 map onto the enum; no selection or an unexpected index falls back to
        // Preview.
        return index is < 0 or > 3 ? FlashGuardChoice.Preview : (FlashGuardChoice)FlashChoice.SelectedIndex;
    }

    /// <summary>One combo per state, generated rather than hand-written: the
    /// rows are identical except for the state each names.</summary>
    private void BuildRuleGrids()
    {
        BuildRuleGrid(RulesGrid, PowerLabels, _ruleCombos);
        BuildRuleGrid(AccessGrid, AccessLabels, _accessCombos);
    }

    private static string Word(PauseAction action) => action switch
    {
        PauseAction.KeepRunning => "Keep",
        PauseAction.Mute => "Mute",
        PauseAction.Pause => "Pause",
        _ => "Stop"
    };

    /// <summary>
    /// An empty selection is parsed as "keep", and anything the parser rejects also becomes Keep.
    /// </summary>
    private static PauseAction Action(ComboBox combo) =>
        PowerRuleParser.TryParseAction(combo.SelectedItem as string ?? "keep", out var action)
            ? action
            : PauseAction.KeepRunning;

    /// <summary>Selects the settings page with the given header, or the first
    /// page when none matches.</summary>
    private void SelectSettingsTab(string header)
    {
        foreach (var item in SettingsTabs.Items.OfType<TabItem>())
        {
            if (item.Header as string == header)
            {
                SettingsTabs.SelectedItem = item;
                return;
            }
        }
        // An unknown header opens the first page instead of leaving the previous one selected.
        SettingsTabs.SelectedIndex = 0;
    }
}
