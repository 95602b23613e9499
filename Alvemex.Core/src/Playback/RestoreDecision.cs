using Alvemex.Core.App;
using Alvemex.Core.Library;

namespace Alvemex.Core.Playback;

/// <summary>
/// What to do when Alvemex starts up (or a monitor reconnects) on a wallpaper the library
/// already knows the truth about.
///
/// <para>
/// Restoring unconditionally put a known-flashing file back up, and nothing stopped it from
/// drawing the viewer's first frame. The choice of what happens on <em>flashing</em>
/// never reached restore, because a restore never showed the viewer a warning dialog.
/// </para>
///
/// <para>
/// A brand-new file stays "let them choose": there is nothing known about it to act on, and
/// a first click of Play is already that decision. A <em>known</em> file is covered by
/// whichever setting the viewer chose.
/// </para>
///
/// Pure function, so the one thing that was being decided blind on every boot is pinned by a
/// test.
/// </summary>
public static class RestoreDecision
{
  /// <summary>
  /// Restore only when nothing is known about the file, the flash guard is off, or
  /// "let them choose" is on.
  /// </summary>
  /// <param name="item">The library entry being restored, or null when the path is not in
  /// the library at all.</param>
  /// <param name="remembered">The file's own record of what is known about its flashing,
  /// or null when there is none.</param>
  public static bool ShouldRestore(LibraryItem? item, FlashingPath? remembered, AccessibilitySettings accessibility)
  {
    // A file counts as known when either the library entry says it flashes or its own record
    // exists; a null item with no record is a path never seen, so it is put back up.
    if (item?.KnownToFlash != true && remembered is null) return true;
    // With the guard off, even a known-flashing file is restored.
    if (!accessibility.FlashGuard) return true;
    // Restore here hands the choice back the same way a first Play would.
    if (accessibility.OnFlashing == PauseAction.Warn) return true;
    return false;
  }

  /// <summary>
  /// Resolve what was last put up to the library item it refers to, the way restore, the
  /// tray's Play and the per-item menu must all agree (one rule for "is this safe to put
  /// up", not one per caller).
  ///
  /// <para>
  /// Matched on <see cref="LastWallpaper.ItemId"/> first, and that is not interchangeable
  /// with the path: a file that is staged into a different folder on every play has a
  /// per-run path, while the item id has not changed. Matching by path alone came up empty
  /// for every such file.
  /// </para>
  /// </summary>
  public static LibraryItem? ItemFor(LastWallpaper? last, Func<string, LibraryItem?> byId, Func<string, LibraryItem?> byPath)
  {
    // Nothing was last put up, so there is nothing to resolve.
    if (last is null) return null;
    if (!string.IsNullOrEmpty(last.ItemId))
    {
      // The id is tried first because a staged file's path changes each run while its id does not;
      // a null or empty id skips straight to the path.
      var item = byId(last.ItemId);
      if (item != null) return item;
    }
    // Falls back to the path only when the id lookup finds nothing, and returns null rather than
    // looking up an empty path.
    return string.IsNullOrEmpty(last.Path) ? null : byPath(last.Path);
  }

  /// <summary>What Alvemex says on startup when it does not restore a file known to flash.</summary>
  public static string Explain(string what, int peak, bool inLibrary)
    => $"not restoring '{what}': it is known to flash (peaked at {peak}/s). " +
       (inLibrary
         ? "Crop or trim past the flashing part, choose 'Check it again' on it, or "
         : "Import it into your library to crop or trim past the flashing part, or ") +
       "change what happens on flashing in Settings > Accessibility.";
}
