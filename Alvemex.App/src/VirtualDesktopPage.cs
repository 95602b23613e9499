using Alvemex.Core.Desktop;
using Alvemex.Core.Library;

namespace Alvemex.App;

/// <summary>
/// The gridless view’s pure parts: which virtual desktops it lists and what they are called.
/// </summary>
/// <remarks>
/// Kept off the windows so it is testable without a WPF host, the same way LibraryPageViewModel holds the library page’s pure parts.
/// </remarks>
public static class VirtualDesktopPage
{
    /// <summary>The first row, the one that keeps the ordinary wallpaper and playlist.</summary>
    public const string NormalWallpaper = "(normal wallpaper / playlist)";

    /// <summary>
    /// One row per virtual desktop, in the order Windows lists them, with the saved pick for each, and any still showing a deleted wallpaper.
    /// </summary>
    /// <param name="desktops">The virtual desktops, in the order Windows lists them.</param>
    /// <param name="items">The library items still there to be picked.</param>
    /// <param name="saved">What is saved for each desktop, by id.</param>
    /// <param name="shown">The rows the panel is currently showing, so a pick not yet saved survives a refresh.</param>
    public static List<VdRowVm> Rows(
        IReadOnlyList<VirtualDesktopInfo> desktops,
        IReadOnlyList<LibraryItem> items,
        IReadOnlyDictionary<string, string> saved,
        IEnumerable<VdRowVm>? shown)
    {
        // Saved picks are copied with case-insensitive keys, then overwritten by what the panel
        // shows, so an unsaved pick survives a refresh. A null pick becomes "".
        var picks = new Dictionary<string, string>(saved, StringComparer.OrdinalIgnoreCase);
        foreach (var row in shown ?? []) picks[row.DesktopId] = row.ItemId ?? "";

        // The empty id comes first and stands for keeping the normal wallpaper or playlist.
        var choices = new List<ItemChoice> { new() { Id = "", Label = NormalWallpaper } };
        choices.AddRange(items.Select(i => new ItemChoice { Id = i.Id, Label = $"{i.Title}  ({i.Kind})" }));
        // A saved wallpaper may have been deleted or removed; the row still has to name it rather than show it as nothing.
        foreach (var id in picks.Values.Where(id => id.Length > 0).Distinct().Where(id => choices.All(c => c.Id != id)))
            choices.Add(new() { Id = id, Label = id + "  (missing)" });

        return desktops.Select(d =>
        {
            // Desktop ids are keyed in the hyphenated "D" form. A saved key in another form does
            // not match and leaves the row on "".
            var id = d.Id.ToString("D");
            // Every row shares the same choices list instance.
            return new VdRowVm { DesktopId = id, Name = d.Name, Choices = choices, ItemId = picks.TryGetValue(id, out var pick) ? pick : "" };
        }).ToList();
    }

    /// <summary>
    /// What to say above the rows.
    /// </summary>
    public static string Hint(int desktops, int wallpapers)
    {
        // Desktops are checked first, so with one desktop and an empty library the desktop hint is
        // shown.
        if (desktops <= 1)
            return "You have one virtual desktop. Press Win+Ctrl+D to make another; it is listed here when you come back to this page.";
        if (wallpapers == 0)
            return "Your library is empty. Add a wallpaper in Library first, and it is offered here for each desktop.";
        return "Pick a wallpaper for each desktop, then press Save and apply. It plays when you switch to that desktop.";
    }

    /// <summary>
    /// Everything the panel shows, as one string, so a refresh can tell whether anything changed and skip binding it all again.
    /// </summary>
    public static string Signature(IReadOnlyList<VirtualDesktopInfo> desktops, IReadOnlyList<LibraryItem> items) =>
        string.Join("\n", desktops.Select(d => $"{d.Id:N} {d.Name}"))
        + "\n--\n"
        + string.Join("\n", items.Select(i => $"{i.Id} {i.Kind} {i.Title}"));
}
