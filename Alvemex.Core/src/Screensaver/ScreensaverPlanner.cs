using Alvemex.Core.App;
using Alvemex.Core.Desktop;
using Alvemex.Core.Library;

namespace Alvemex.Core.Screensaver;

/// <summary>What is on the desktop now, for the saver to carry on from.</summary>
/// <remarks>
/// null means Alvemex is not driving this session (its tray is off, or it does
/// not own the desktop): the saver then starts everything from scratch rather
/// than inheriting state that may not match what is on screen.
/// </remarks>
public sealed record DesktopReport(
    string? CurrentItemId,
    string? PlaylistName,
    PlaylistState? PlaylistState);

/// <summary>What the saver will show for a session, decided before playback is wired up.</summary>
/// <remarks>
/// Pure so the decision can be checked without Windows, the GPU or a library file:
/// the screensaver process has no tray, so it reads its answers from the settings
/// file and cannot ask the running desktop renderer what it is showing.
/// </remarks>
public sealed record ScreensaverPlan(
    WallpaperContent? Shared,
    IReadOnlyDictionary<string, WallpaperContent> PerScreen,
    Playlist? Playlist,
    PlaylistState PlaylistState,
    IReadOnlyList<string> Notes);

public static class ScreensaverPlanner
{
    /// <param name="find">        Look up a library item by id; null means it is gone.</param>
    /// <param name="contentFor">  Turn a library item into something a renderer will play.</param>
    /// <param name="seed">
    /// Anything deterministic; only used to start a playlist nobody recorded starting.
    /// </param>
    /// <remarks>
    /// With Settings.Screensaver.PlaySound off, everything the plan holds is muted.
    /// </remarks>
    public static ScreensaverPlan Decide(
        AlvemexSettings settings,
        DesktopReport? desktop,
        IReadOnlyList<MonitorInfo> monitors,
        Func<string, LibraryItem?> find,
        Func<LibraryItem, WallpaperContent?> contentFor,
        DateTime now,
        int seed)
    {
        var notes = new List<string>();
        bool muted = !settings.Screensaver.PlaySound;
        // Applied to every item the plan holds, so a muted plan never plays sound from any screen.
        WallpaperContent Mute(WallpaperContent content) => content with { Muted = muted };
        // Collects a note and returns null instead of throwing, so one missing item leaves the
        // rest of the plan intact.
        WallpaperContent? Resolve(string itemId, string what)
        {
            var item = find(itemId);
            if (item is null || item.Missing)
            {
                notes.Add($"{what}: wallpaper '{itemId}' is no longer in the library");
                return null;
            }
            var loaded = contentFor(item);
            if (loaded is null) notes.Add($"{what}: '{item.Title}' cannot be played");
            return loaded is { } c ? Mute(c) : null;
        }

        var perScreen = new Dictionary<string, WallpaperContent>();

        // The preview said to show this one wallpaper. No playlist, regardless of
        // which one the renderer was running at the time.
        if (settings.Screensaver.ItemId is { Length: > 0 } chosen)
            return new(Resolve(chosen, "chosen wallpaper"), perScreen, null,
                default, notes);

        // ---- the playlist ------------------------------------------------
        Playlist? playlist = null;
        PlaylistState playlistState = default;
        string? shared = desktop?.CurrentItemId;

        // A reporting desktop is taken at its word even when it names no playlist; the saved
        // active playlist is used only when nothing reports.
        var playlistName = desktop is not null ? desktop.PlaylistName : settings.ActivePlaylist;
        if (playlistName is not null)
        {
            var found = settings.Playlists.FirstOrDefault(p =>
                p.Name.Equals(playlistName, StringComparison.OrdinalIgnoreCase));
            if (found is not null)
            {
                playlist = found;

                // Carry on from what the desktop plays. A cursor of its own would
                // restart the rotation every time the saver appears.
                if (desktop?.PlaylistState is { } reported)
                {
                    // A reported cursor is kept even if its current item has since gone missing;
                    // Resolve then notes it and leaves the shared picture empty.
                    playlistState = reported;
                }
                else
                {
                    // Only items still in the library and not missing count as playable for the
                    // start.
                    playlistState = PlaylistScheduler.Start(found, now, seed,
                        id => find(id) is { Missing: false });
                    if (playlistState.CurrentId is null)
                    {
                        // Dropped so the saver does not rotate through a playlist with nothing it
                        // can show.
                        playlist = null;
                        notes.Add($"playlist '{found.Name}' has nothing playable");
                    }
                }

                // Falls back to the desktop's reported item when the playlist has no current one.
                shared = playlistState.CurrentId ?? shared;
            }
        }

        // ---- the desktop wallpaper --------------------------------------
        WallpaperContent? sharedContent = null;
        // A known current item wins over the last wallpaper, even if it then fails to resolve.
        if (shared is not null)
            sharedContent = Resolve(shared, "desktop wallpaper");
        else if (settings.LastWallpaper is { } last)
        {
            if (last.ItemId is { Length: > 0 } lastId)
                sharedContent = Resolve(lastId, "last wallpaper");
            else if (last.Path is { Length: > 0 })
                sharedContent = Mute(FromBarePath(last));
        }

        // ---- per-screen wallpapers --------------------------------------
        // A screen only gets its own picture if one was saved for it; otherwise
        // it shows the shared one.
        if (settings.MonitorWallpapers.Count > 0)
        {
            // Matches saved keys to the monitors now attached; a saved screen that is absent
            // yields no binding with a key and is skipped.
            var bindings = MonitorIdentity.Resolve(settings.MonitorWallpapers.Keys.ToList(), monitors);
            foreach (var binding in bindings)
            {
                if (binding.SavedKey is not { } key) continue;
                var itemId = settings.MonitorWallpapers[key].ItemId;
                if (itemId is not { Length: > 0 }) continue;
                // The device name labels notes, but results are keyed by StableId, so the renderer
                // must look them up by StableId.
                if (Resolve(itemId, binding.Monitor.DeviceName) is { } c)
                    perScreen[binding.Monitor.StableId] = c;
            }
        }

        // When a chosen item, playlist and last wallpaper all fail, Shared is null and Notes says
        // why.
        return new(sharedContent, perScreen, playlist, playlistState, notes);
    }

    /// <summary>
    /// The last wallpaper when it was a bare file rather than a library item.
    /// </summary>
    public static WallpaperContent FromBarePath(LastWallpaper last) => (last.Kind switch
    {
        WallpaperKind.Image => WallpaperContent.Image(last.Path, last.Fit),
        WallpaperKind.Web => WallpaperContent.Web(last.Path, allowNetwork: false),
        _ => WallpaperContent.Video(last.Path, loop: true, muted: last.Muted, fit: last.Fit),
    }) with
    {
        MirrorHorizontal = last.MirrorHorizontal,
        MirrorVertical = last.MirrorVertical,
        Volume = last.Volume,
        TransitionId = last.TransitionId,
    };
}
