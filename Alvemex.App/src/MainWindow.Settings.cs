using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Alvemex.Core.App;
using Alvemex.Core.Diagnostics;
using Alvemex.Core.Playback;
using Alvemex.Core.Rendering;
using Alvemex.Core.Rendering.Transitions;
using Alvemex.Core.Desktop;
using Alvemex.Core.Library;

namespace Alvemex.App;

/// <summary>Putting the saved settings back on screen when a tab is opened — and the settings shortcut the banners use to jump to a specific tab.</summary>
public partial class MainWindow
{
    private void LoadSettingsIntoUi()
    {
        // Every change handler on this page returns early while this flag is set, so filling the
        // controls here does not trigger saves or auto-start changes. The flag is cleared again at
        // the end of this method.
        _loadingSettingsUi = true;
        var (settings, note) = Settings.Load();
        _settings = settings;

        // Show the note from loading if there is one, otherwise where the settings file lives.
        SettingsNote.Text = note ?? $"Settings file: {Settings.DefaultPath}";

        var power = settings.Power;
        // The order here must match the _ruleCombos indices used in SaveSettings_Click (0 =
        // fullscreen … 8 = display off). Reordering either side swaps which rule each combo edits.
        var actions = new[] {
            power.OnFullscreen, power.OnMaximized, power.OnFocused, power.OnOccluded,
            power.OnBattery, power.OnPowerSaving, power.OnLocked, power.OnRemoteDesktop, power.OnDisplayOff,
        };
        // Word turns each stored action into the item the combo holds. Index i of actions pairs
        // with combo i.
        for (var i = 0; i < actions.Length; i++) _ruleCombos[i].SelectedItem = Word(actions[i]);

        PerMonitor.IsChecked = power.PerMonitor;
        var transitionChoices = TransitionRegistry.All
            .Select(item => new ItemChoice { Id = item.Id, Label = item.DisplayName }).ToList();
        TransitionEffect.ItemsSource = transitionChoices;
        // The sanitised copy is shown, so out-of-range values saved on disk appear corrected in
        // the controls. They are only written back on the next save.
        var transitions = settings.Transitions.Sanitised();
        TransitionsEnabled.IsChecked = transitions.Enabled;
        TransitionEffect.SelectedValue = transitions.DefaultId;
        TransitionSeconds.Value = transitions.Seconds;
        TransitionSecondsText.Text = $"{transitions.Seconds:0.0}s";

        // This map is rebuilt from the file on each load. Screens whose assignment has no item id
        // are left out rather than stored as empty.
        _screenAssignments.Clear();
        foreach (var (screen, assignment) in settings.MonitorWallpapers)
        {
            var itemId = assignment.ItemId;
            if (!string.IsNullOrEmpty(itemId)) _screenAssignments[screen] = itemId;
        }

        ShowChecked(AutoUpdateDownloader, settings.Tools.AutoUpdateDownloader);
        // A missing choice (null) for app updates is shown as unchecked.
        ShowChecked(AutoUpdateApp, settings.Tools.AutoUpdateApp ?? false);
        ShowDownloaderState();
        LoadImportResolution(settings.Import.PreferredHeight);
        ShowChecked(ImportAudio, settings.Import.IncludeAudio);

        SetFpsSelector(FpsPreset, FpsCustom, power.FpsCap, battery: false);
        SetFpsSelector(FpsBatteryPreset, FpsBatteryCustom, power.FpsCapOnBattery, battery: true);
        // Index mapping: 0 = Integrated, 1 = Discrete, anything else = Auto. SaveSettings_Click
        // uses the same mapping in reverse, so the combo order is fixed by both.
        Gpu.SelectedIndex = power.Gpu == GpuPreference.Integrated ? 0
            : power.Gpu == GpuPreference.Discrete ? 1 : 2;

        var access = settings.Accessibility;
        var accessActions = new[] { access.OnReducedMotion, access.OnScreenShare };
        for (var i = 0; i < accessActions.Length; i++) _accessCombos[i].SelectedItem = Word(accessActions[i]);
        Motion.Value = access.MotionScale;
        Dim.Value = access.Dim;
        Saturation.Value = access.Saturation;
        // The enum value returned by FlashGuardChoices.Read is used directly as the combo index.
        // The combo items must follow the enum order.
        FlashChoice.SelectedIndex = (int)FlashGuardChoices.Read(access);
        UpdateFlashChoiceNote();
        ShowSetAsideFiles();
        FlashChoice.SelectionChanged += (_, _) => UpdateFlashChoiceNote();
        Motion.ValueChanged += (_, _) => MotionText.Text = $"{Motion.Value:P0}";
        Dim.ValueChanged += (_, _) => DimText.Text = $"{Dim.Value:P0}";
        Saturation.ValueChanged += (_, _) => SaturationText.Text = $"{Saturation.Value:P0}";
        MotionText.Text = $"{access.MotionScale:P0}";
        DimText.Text = $"{access.Dim:P0}";
        SaturationText.Text = $"{access.Saturation:P0}";

        EnhanceSharpness.Value = settings.Enhance.Sharpness;
        // IndexOf returns -1 when the parsed resampler is not in SettingsOrder. Max(0, …) then
        // selects the first entry instead of leaving nothing selected.
        EnhanceResampler.SelectedIndex = Math.Max(0,
            Enhance.SettingsOrder.ToList().IndexOf(Enhance.ParseResampler(settings.Enhance.Resampler)));
        EnhanceSharpness.ValueChanged += (_, _) =>
            EnhanceSharpnessText.Text = EnhanceSharpness.Value <= 0 ? "off" : $"{EnhanceSharpness.Value:P0}";
        EnhanceSharpnessText.Text = settings.Enhance.Sharpness <= 0 ? "off" : $"{settings.Enhance.Sharpness:P0}";

        // Index 1 is Primary. Every other value, including All, maps to index 0.
        WebMonitors.SelectedIndex = settings.Web.Monitors == Alvemex.Core.Playback.WebMonitors.Primary ? 1 : 0;

        ShowVirtualDesktops();

        ShowChecked(StartWithWindows, AutoStart.IsEnabled());
        Browser.UseVideoRequested += Browser_UseVideoRequested;
        ThemeModeCombo.SelectedIndex = settings.Appearance.Theme switch
        {
            AppThemeMode.Light => 1,
            AppThemeMode.Dark => 2,
            _ => 0,
        };
        _loadingSettingsUi = false;
    }

    /// <summary>Apply the theme immediately, then persist it.</summary>
    private void ThemeMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 while the combo has no selection. In that case nothing is applied or
        // saved.
        if (_loadingSettingsUi || ThemeModeCombo.SelectedIndex < 0) return;
        var mode = ThemeModeCombo.SelectedIndex switch
        {
            1 => AppThemeMode.Light,
            2 => AppThemeMode.Dark,
            _ => AppThemeMode.System,
        };
        // Only the theme is replaced here. The rest of _settings is saved as it stands in memory,
        // including edits not yet confirmed with Save.
        _settings = _settings with { Appearance = new AppAppearanceSettings { Theme = mode } };
        Theme.Apply(Application.Current.Resources, Theme.Resolve(mode));
        ApplyTitleBarTheme();
        // Builds "system theme applied", "light theme applied" or "dark theme applied".
        _ = SaveSettingsAsync((mode == AppThemeMode.System ? "system" : mode.ToString().ToLowerInvariant()) + " theme applied");
    }

    private void TransitionSeconds_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider can raise ValueChanged while the window is still being built, before the text
        // block exists. The null check covers that.
        if (TransitionSecondsText is not null)
            TransitionSecondsText.Text = $"{TransitionSeconds.Value:0.0}s";
    }

    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        if (!TryReadFpsSelector(FpsPreset, FpsCustom, battery: false, out var fpsCap))
        {
            // The range 1–144 matches the check in TryReadFpsSelector. Returning here saves
            // nothing.
            Status("Custom FPS must be between 1 and 144.");
            FpsCustom.Focus();
            return;
        }
        if (!TryReadFpsSelector(FpsBatteryPreset, FpsBatteryCustom, battery: true, out var batteryCap))
        {
            Status("Custom battery FPS must be between 1 and 144.");
            FpsBatteryCustom.Focus();
            return;
        }
        // A fresh PowerSettings is built, so any power field not listed here is reset to its
        // default on every save. That is why OccludedCoverage is copied across explicitly.
        var power = new PowerSettings
        {
            OnFullscreen = Action(_ruleCombos[0]),
            OnMaximized = Action(_ruleCombos[1]),
            OnFocused = Action(_ruleCombos[2]),
            OnOccluded = Action(_ruleCombos[3]),
            OnBattery = Action(_ruleCombos[4]),
            OnPowerSaving = Action(_ruleCombos[5]),
            OnLocked = Action(_ruleCombos[6]),
            OnRemoteDesktop = Action(_ruleCombos[7]),
            OnDisplayOff = Action(_ruleCombos[8]),
            PerMonitor = PerMonitor.IsChecked == true,
            FpsCap = fpsCap,
            FpsCapOnBattery = batteryCap,
            Gpu = Gpu.SelectedIndex switch { 0 => GpuPreference.Integrated,
                1 => GpuPreference.Discrete, _ => GpuPreference.Auto },
                    // The guard's limit is not a setting that could reach this page — it would
                    // silently turn someone's calmer preference back into the default on every save.
                    OccludedCoverage = _settings.Power.OccludedCoverage,
        }.Sanitised();
        // Starting from the existing accessibility record with `with` keeps fields this page does
        // not show, such as FlashGuard unless Write changes it.
        var access = FlashGuardChoices.Write(
            _settings.Accessibility with
            {
                OnReducedMotion = Action(_accessCombos[0]),
                OnScreenShare = Action(_accessCombos[1]),
                MotionScale = Motion.Value,
                Dim = Dim.Value,
                Saturation = Saturation.Value,
            },
            SelectedFlashChoice()).Sanitised();
        var enhance = new EnhanceSettings
        {
            Resampler = Enhance.NameOf(EnhanceResampler.SelectedIndex >= 0 && EnhanceResampler.SelectedIndex < Enhance.SettingsOrder.Count
                ? Enhance.SettingsOrder[EnhanceResampler.SelectedIndex] : default(Resampler)),
            Sharpness = EnhanceSharpness.Value,
            Threshold = _settings.Enhance.Threshold,
        }.Sanitised();
        var updated = _settings with
        {
            Enhance = enhance,
            Appearance = new AppAppearanceSettings
            {
                Theme = ThemeModeCombo.SelectedIndex switch
                {
                    1 => AppThemeMode.Light,
                    2 => AppThemeMode.Dark,
                    _ => AppThemeMode.System,
                },
            },
            Power = power,
            Transitions = new TransitionSettings
            {
                Enabled = TransitionsEnabled.IsChecked == true,
                DefaultId = TransitionEffect.SelectedValue as string ?? "crossBlend",
                Seconds = TransitionSeconds.Value,
                MaxConcurrent = _settings.Transitions.MaxConcurrent,
            }.Sanitised(),
            Accessibility = access,
            Import = _settings.Import with { PreferredHeight = ChosenImportHeight, IncludeAudio = ImportAudio.IsChecked == true },
            Web = new WebSettings
            {
                Monitors = WebMonitors.SelectedIndex == 1 ? Alvemex.Core.Playback.WebMonitors.Primary
                    : Alvemex.Core.Playback.WebMonitors.All,
            },
            VirtualDesktopWallpapers = VdList.ItemsSource is IEnumerable<VdRowVm> rows
                ? rows.Where(r => !string.IsNullOrEmpty(r.ItemId)).ToDictionary(r => r.DesktopId, r => r.ItemId)
                : _settings.VirtualDesktopWallpapers,
        };
        _settings = updated;
        _ = SaveSettingsAsync("settings saved and applied");
    }

    /// <summary>The number field only shows while the Custom entry (the last one) is picked.</summary>
    private void FpsPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender == FpsPreset && FpsCustom is not null)
        {
            // There are five main presets, so index 5 is Custom. The battery list has six, so its
            // Custom entry is index 6.
            FpsCustom.Visibility = FpsPreset.SelectedIndex == 5 ? Visibility.Visible : Visibility.Collapsed;
            return;
        }
        if (sender == FpsBatteryPreset && FpsBatteryCustom is not null)
            FpsBatteryCustom.Visibility = FpsBatteryPreset.SelectedIndex == 6 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>A preset combo with a separate number field — the combo is how you usually
    /// pick, the field is there because a small, specific cap occasionally matters.</summary>
    private static void SetFpsSelector(ComboBox preset, TextBox custom, int value, bool battery)
    {
        // Example: a stored cap of 45 is in neither list, so index = -1. The combo then selects
        // presets.Length (the Custom entry) and the field shows 45.
        var presets = battery ? new[] { 15, 30, 60, 90, 120, 144 } : new[] { 30, 60, 90, 120, 144 };
        var index = Array.IndexOf(presets, value);
        preset.SelectedIndex = index >= 0 ? index : presets.Length;     // the Custom entry
        custom.Text = value.ToString();
        custom.Visibility = index >= 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private static bool TryReadFpsSelector(ComboBox preset, TextBox custom, bool battery, out int value)
    {
        var presets = battery ? new[] { 15, 30, 60, 90, 120, 144 } : new[] { 30, 60, 90, 120, 144 };
        // Any index past the presets, or -1, falls through to the custom field.
        if (preset.SelectedIndex >= 0 && preset.SelectedIndex < presets.Length)
        {
            value = presets[preset.SelectedIndex];
            return true;
        }
        // The Custom entry is last — parse the field; anything unparseable or out of range
        // is reported rather than silently replaced with the default.
        return int.TryParse(custom.Text, out value) && value is >= PowerSettings.MinimumFpsCap and <= PowerSettings.MaximumFpsCap;
    }

    /// <summary>Write the settings to disk, then ask the host to reload them.</summary>
    private async Task SaveSettingsAsync(string message)
    {
        // The last wallpaper may have changed on disk since this page loaded; keep the file's value.
        var latest = Settings.Load().Settings;
        // LastWallpaper is taken from the file, and so are the screensaver and tool choices, which
        // their own switches save to disk the moment they change. Every other field comes from
        // this page's copy and overwrites what is on disk.
        _settings = _settings with { LastWallpaper = latest.LastWallpaper, Screensaver = latest.Screensaver, Tools = latest.Tools };
        var error = Settings.TrySave(_settings);
        // If the write fails, the host is not asked to reload, so it never runs settings that were
        // not persisted.
        if (error is not null) { Status(error); return; }
        var reply = await HostLink.SendAsync("reload");
        // A save that worked but a reload that failed still reports the save, with the host's
        // message appended.
        Status(reply.Ok ? message : message + "; host: " + reply.Message);
    }

    private async void ExportDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        ExportDiagnostics.IsEnabled = false;
        try
        {
            var status = await HostLink.SendAsync("status");
            // If the host is not reachable, the bundle is still written, just without the host's
            // status.
            var raw = status.Ok ? status.Data?.ToString() : null;
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var written = await Task.Run(() => DiagnosticBundle.Write(desktop, raw));
            Status($"Diagnostics saved to {Path.GetFileName(written)} on your desktop");
            // The "/select," argument opens Explorer with the new file highlighted.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{written}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            DiagnosticLog.Error("could not write the diagnostics bundle", ex);
            Status($"Could not save diagnostics: {ex.Message}");
        }
        finally
        {
            // The button is re-enabled even when writing fails, so a second attempt is possible.
            ExportDiagnostics.IsEnabled = true;
        }
    }

    /// <summary>The Playback tab's line about why nothing is moving — what the host reported, or
    /// what the active wallpaper's recorded file problem is. Cleared with no reason AND no problem.</summary>
    private void ShowStoppedReason(string? reason, bool guardShowing, string? videoProblem = null)
    {
        _stoppedReason = reason;
        // The rule banner is the place for EVERY plain-language "why is this not playing", and
        // it needs the Settings shortcut too — pointing at the Playback page's own status line
        // helps nobody who is already on that page.
        if (guardShowing || (reason is null && videoProblem is null))
            RuleBar.Visibility = Visibility.Collapsed;
        else
        {
            // In this branch at least one of the two is non-null, so when reason is null,
            // videoProblem holds the text.
            RuleText.Text = reason is not null ? Explain(reason) : videoProblem!;
            // The Change button appears only for host-reported reasons, because only those map to
            // a setting.
            RuleChange.Visibility = reason is not null ? Visibility.Visible : Visibility.Collapsed;
            RuleBar.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Reasons not listed here are still shown, wrapped as "Paused: &lt;reason&gt;.".
    /// </summary>
    private static string Explain(string reason) => reason switch
    {
        "meeting app running" => "Paused: a meeting app (Teams, Zoom, Webex or Skype) has a window open, so the wallpaper will not appear in anything you share.",
        "screen-share safe mode" => "Paused: you turned on “Safe to screen-share”.",
        "reduced motion" => "Paused: Windows has animation effects turned off.",
        "fullscreen" => "Paused: an app is running fullscreen.",
        "maximized" => "Paused: a maximized window is covering the wallpaper.",
        "focused" => "Paused: another app is in the foreground.",
        "occluded" => "Paused: the wallpaper is almost entirely covered.",
        "on battery" => "Paused: this machine is on battery.",
        "power saving" => "Paused: Windows is saving power (Energy saver or the power-efficiency mode).",
        "locked" => "Paused: the session is locked.",
        "remote desktop" => "Paused: this is a remote desktop session.",
        "display off" => "Paused: the display is off.",
        _ => $"Paused: {reason}.",
    };

    private void RuleChange_Click(object sender, RoutedEventArgs e)
    {
        // The accessibility rules live under Settings ▸ Accessibility, the power ones under
        // Settings ▸ Playback — name the page we are about to open.
        var accessibility = _stoppedReason is "meeting app running" or "reduced motion"
            or "screen-share safe mode" or "content flashes (WCAG 2.3.1)";
        Navigate(Nav.Settings);
        SelectSettingsTab(accessibility ? "Accessibility" : "Playback");
    }

    private void GuardDismiss_Click(object sender, RoutedEventArgs e)
    {
        // This window's confirmation — for this wallpaper, until Library changes what is active.
        _guardDismissed = true;
        GuardBar.Visibility = Visibility.Collapsed;
    }

    private async void GuardPlayAnyway_Click(object sender, RoutedEventArgs e)
    {
        // A different flavour of "play anyway": this one turns the protection off entirely, for
        // someone who has decided they want it gone rather than for this wallpaper. It is a
        // setting, and it is reversible with two clicks.
        var current = Settings.Load().Settings;
        var error = Settings.TrySave(
            current with { Accessibility = current.Accessibility with { FlashGuard = false } });
        if (error is not null) { Status(error); return; }
        ShowFlashGuardOff();
        var reply = await HostLink.SendAsync("reload");
        // The setting is saved even when the reload fails; only the message differs.
        Status(reply.Ok ? "flash guard turned off — Settings ▸ Accessibility turns it back on" : "flash guard setting saved, but the host did not reload");
        GuardBar.Visibility = Visibility.Collapsed;
        RefreshStatus();
    }

    /// <summary>The flash guard is off on disk (here or in the clip editor): the window's copy and
    /// the combo follow, so the next save from any page keeps it off.</summary>
    internal void ShowFlashGuardOff()
    {
        _settings = _settings with { Accessibility = _settings.Accessibility with { FlashGuard = false } };
        FlashChoice.SelectedIndex = (int)FlashGuardChoice.Off;
    }

    // ---- app tools --------------------------------------------------------------------------

    private void StartWithWindows_Changed(object sender, RoutedEventArgs e)
    {
        if (_echoingUi || _loadingSettingsUi) return;
        // The result is read back with IsEnabled rather than trusting the checkbox, so the status
        // reflects what actually took effect.
        AutoStart.SetEnabled(StartWithWindows.IsChecked == true, HostLink.HostExePath);
        Status(AutoStart.IsEnabled() ? "Alvemex will start with Windows" : "Alvemex will not start with Windows");
    }

    private void AutoUpdateDownloader_Changed(object sender, RoutedEventArgs e)
    {
        if (_echoingUi || _loadingSettingsUi) return;
        var on = AutoUpdateDownloader.IsChecked == true;
        // Only this flag is changed, on the settings as they are on disk. Other pending edits on
        // the page stay unsaved.
        var current = Settings.Load().Settings;
        var error = Settings.TrySave(
            current with { Tools = current.Tools with { AutoUpdateDownloader = on } });
        if (error is not null)
        {
            Status(error);
            // If the write fails, the checkbox is put back so it matches the stored value.
            ShowChecked(AutoUpdateDownloader, !on);
            return;
        }
        _ = HostLink.SendAsync("reload");
        Status(on ? "Alvemex will check for a newer downloader once a day" : "Alvemex will not check for a newer downloader");
        ShowDownloaderState();
    }

    /// <summary>What the updates page should say the app is and whether it already has the next
    /// version — both read from the host's own status, so the page and the prompt agree.</summary>
    private void ShowUpdate(JsonElement? d)
    {
        var current = HostLink.Str(d, "version");
        string? update = null, notes = null;
        // The "update" field counts only when it is a JSON object. Any other kind leaves update
        // and notes null.
        if (d is { } element && element.TryGetProperty("update", out var item) && item.ValueKind == JsonValueKind.Object)
        { update = HostLink.Str(item, "version"); notes = HostLink.Str(item, "notes"); }
        var checking = HostLink.Bool(d, "updateChecking");

        _updateShowing = update;
        var guardShowing = GuardBar.Visibility == Visibility.Visible;
        // The banner stays hidden when the person has already chosen "later" for this version, or
        // while the guard banner is showing.
        UpdateBar.Visibility = update is not null && update != _updateLater && !guardShowing
            ? Visibility.Visible : Visibility.Collapsed;
        if (update is not null) UpdateText.Text = AppUpdate.ReadySentence(update) + (string.IsNullOrWhiteSpace(notes) ? "" : $" {notes}");

        var lastCheck = AppUpdater.LastCheck(AppUpdater.Directory);
        // Example output: " Last checked 3 Mar 2025, 14:05.", in local time.
        var lastText = lastCheck is { } last ? $" Last checked {last.ToLocalTime():d MMM yyyy, HH:mm}." : " Not checked yet.";
        UpdateNote.Text = (current is null ? "" : $"This is Alvemex {current}.") +
            (checking ? " Checking now…" : update is not null ? $" {update} is downloaded and ready." : lastText);
    }

    private void AutoUpdateApp_Changed(object sender, RoutedEventArgs e)
    {
        if (_echoingUi || _loadingSettingsUi) return;
        var on = AutoUpdateApp.IsChecked == true;
        var current = Settings.Load().Settings;
        var error = Settings.TrySave(
            current with { Tools = current.Tools with { AutoUpdateApp = on } });
        if (error is not null)
        {
            Status(error);
            ShowChecked(AutoUpdateApp, !on);
            return;
        }
        // The host reads this flag on its next check — ask it to check now if it is running,
        // and clear the prompt if the person has just taken the decision away.
        _ = HostLink.SendAsync("reload");
        AskUpdatesBar.Visibility = Visibility.Collapsed;
        Status(on ? "Alvemex will look for a newer version once a day" : "Alvemex will not look for newer versions");
    }

    private void AskUpdatesYes_Click(object sender, RoutedEventArgs e) => AnswerUpdates(true);
    private void AskUpdatesNo_Click(object sender, RoutedEventArgs e) => AnswerUpdates(false);

    private async void UpdateInstall_Click(object sender, RoutedEventArgs e)
    {
        var reply = await HostLink.SendAsync("update-install");
        Status(reply.Message);
        // The host has exited so the installer can replace its files; the status timer would start it again.
        if (reply.Ok) _statusTimer.Stop();
    }

    private void UpdateLater_Click(object sender, RoutedEventArgs e)
    {
        _updateLater = _updateShowing;
        UpdateBar.Visibility = Visibility.Collapsed;
    }

    private async void UpdateSkip_Click(object sender, RoutedEventArgs e)
    {
        var reply = await HostLink.SendAsync("update-skip");
        Status(reply.Message);
        RefreshStatus();
    }
}
