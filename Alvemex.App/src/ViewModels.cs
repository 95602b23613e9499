using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;
using Alvemex.Core;
using Alvemex.Core.Library;

namespace Alvemex.App;

/// <summary>
/// One fixed-width card placed in the scrolling view.
/// </summary>
/// <remarks>
/// It is not itself UI, so it is testable without a WPF host and stays stable while the thumbnail is added next to it.
/// </remarks>
public sealed class LibraryCard : INotifyPropertyChanged
{
    /// <summary>The library entry this card stands for.</summary>
    public required LibraryItem Item { get; init; }

    public string Id => Item.Id;

    public string Title => Item.Title;

    /// <summary>
    /// The decoded thumbnail, set by <see cref="ThumbnailCache"/> once it has had a chance to decode the file.
    /// </summary>
    /// <remarks>
    /// Null until the file has been decoded, and when there is no usable thumbnail: the grid binds here rather than building an image around the
    /// thumbnail path.
    /// </remarks>
    public BitmapImage? Thumb
    {
        get;
        set
        {
            // Every set notifies, even with the same value. KindLabelVisibility is derived from
            // Thumb, so its binding has to hear about the change too.
            field = value;
            PropertyChanged?.Invoke(this, new(nameof(Thumb)));
            PropertyChanged?.Invoke(this, new(nameof(KindLabelVisibility)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The kind name, for the thumbnail badge.
    /// </summary>
    /// <remarks>
    /// The badge names the KIND rather than the state of the file, so a card whose thumbnail will not decode shows which kind of wallpaper it is instead of an
    /// empty picture.
    /// </remarks>
    public string KindLabel => Item.Kind switch
    {
        WallpaperKind.Video => "▶ Video",
        WallpaperKind.Web => "</> Web",
        WallpaperKind.Image => "Image",
        _ => "?",
    };

    /// <summary>
    /// The badge is redundant once there is a picture, so it steps aside rather than covering it.
    /// </summary>
    public Visibility KindLabelVisibility => Thumb is null ? Visibility.Visible : Visibility.Collapsed;

    public Visibility AiVisibility => Item.AiGenerated ? Visibility.Visible : Visibility.Collapsed;

    public Visibility MissingVisibility => Item.Missing ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Capitalise the first letter.
    /// </summary>
    /// <param name="key">Key.</param>
    private static string ProviderName(string key)
    {
        // Empty or blank keys become an empty string, which also keeps key[0] from going out of
        // range. A one-letter key works: "a" gives "A".
        if (string.IsNullOrWhiteSpace(key)) return "";
        return char.ToUpperInvariant(key[0]) + key[1..];
    }

    /// <summary>
    /// Null and empty parts are dropped. Width 1920, Height 1080, Source "local" and no author
    /// gives "1920x1080 · Local". A zero width drops the size, and a blank source its name.
    /// </summary>
    public string Subtitle => string.Join(" · ", new[]
    {
        Item.Width > 0 ? $"{Item.Width}x{Item.Height}" : null,
        ProviderName(Item.Source),
        Item.Author is null ? null : "by " + Item.Author,
   }.Where(s => !string.IsNullOrEmpty(s)));

    /// <summary>
    /// Size is in units of 1,048,576 bytes: 5,242,880 bytes shows "5.0 MB". The licence line
    /// appears only when a licence is set.
    /// </summary>
    public string Tooltip => $"{Item.Title}\n" +
                     $"{Item.Kind} · {Item.SizeBytes / 1_048_576.0:F1} MB · added {Item.AddedUtc:yyyy-MM-dd}\n" +
                     $"{(Item.Licence is null ? "" : "Licence: " + Item.Licence + "\n")}" +
                     $"{Item.SourceUrl}";
}

/// <summary>
/// Rows of cards, so the view has a fixed number of columns and never has to measure against a frozen width.
/// </summary>
public sealed class CardRow
{
    public required IReadOnlyList<LibraryCard> Cards { get; init; }
}

/// <summary>
/// Turns the flat sorted card list and an available width into tray rows.
/// </summary>
public static class CardRows
{
    /// <summary>The card column width.</summary>
    public const double CardWidth = 244;

    /// <summary>The gap between cards.</summary>
    public const double CardGap = 12;

    /// <summary>
    /// How many whole cards fit in an available width. Never less than one, so the view never degenerates while it is being sized.
    /// </summary>
    public static int ColumnsFor(double availableWidth)
    {
        // Layout can report NaN or zero before the view is measured. Either gives one column.
        if (double.IsNaN(availableWidth) || availableWidth <= 0) return 1;
        var stride = CardWidth + CardGap;
        // The last card in a row needs no gap after it, so n cards take n × 256 − 12. A width of
        // 500 gives (500 + 12) / 256 = 2 columns. A width of 499 gives 1.
        return Math.Max(1, (int)((availableWidth + CardGap) / stride));
    }

    /// <summary>
    /// The flat list broken into fixed-size rows, in order.
    /// </summary>
    public static IReadOnlyList<CardRow> Chunk(IReadOnlyList<LibraryCard> cards, int columns)
    {
        // Keeps the loop step positive and the capacity division away from zero.
        columns = Math.Max(1, columns);
        // The row count rounds up: 10 cards in 4 columns make 3 rows, and the last row holds 2.
        var rows = new List<CardRow>((cards.Count + columns - 1) / columns);
        for (var i = 0; i < cards.Count; i += columns)
        {
            var take = Math.Min(columns, cards.Count - i);
            var slice = new LibraryCard[take];
            // Each row gets its own array, so rows do not change if the source list does.
            for (var c = 0; c < take; c++) slice[c] = cards[i + c];
            rows.Add(new CardRow { Cards = slice });
        }
        return rows;
    }
}

/// <summary>
/// The pure half of the library page: filtering. Testable without a WPF host.
/// </summary>
public static class LibraryPageViewModel
{
    /// <summary>
    /// Filter by a case-insensitive substring match over title, author and tags, and by kind.
    /// </summary>
    /// <param name="cards">The cards.</param>
    /// <param name="query">The query.</param>
    /// <param name="kindIndex">The kind index.</param>
    public static IReadOnlyList<LibraryCard> Filter(IEnumerable<LibraryCard> cards, string query, int kindIndex)
    {
        // A null query counts as empty. Trimming makes a query of only spaces match everything.
        query = query?.Trim() ?? "";
        return cards.Where(card =>
        {
            // A card with no author simply does not match on author.
            if (query.Length > 0 &&
          !card.Item.Title.Contains(query, StringComparison.OrdinalIgnoreCase) &&
          !(card.Item.Author?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) &&
          !card.Item.Tags.Any(tag => tag.Contains(query, StringComparison.OrdinalIgnoreCase)))
                return false;
            // 0 is all kinds, 1 Image, 2 Video, 3 Web. Any other index, negative included, filters
            // out every card.
            return kindIndex switch
            {
                0 => true,
                1 => card.Item.Kind == WallpaperKind.Image,
                2 => card.Item.Kind == WallpaperKind.Video,
                3 => card.Item.Kind == WallpaperKind.Web,
                _ => false,
            };
        }).ToList();
    }
}

/// <summary>
/// One wallpaper in the playlist editor, bindable.
/// </summary>
public sealed class PlaylistRow : INotifyPropertyChanged
{
    /// <summary>The item id.</summary>
    public required string Id { get; init; }

    /// <summary>The display string.</summary>
    public required string Label { get; init; }

    private bool _included;

    /// <summary>Whether this item is in the playlist.</summary>
    public bool Included
    {
        get => _included;
        // Notifies on every set, even when the value is unchanged.
        set { _included = value; PropertyChanged?.Invoke(this, new(nameof(Included))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// One library item, for the per-desktop pickers and the schedule’s rows.
/// </summary>
public sealed class ItemChoice
{
    /// <summary>The library item id; the empty one is “no fixed wallpaper”.</summary>
    public required string Id { get; init; }

    /// <summary>The display string.</summary>
    public required string Label { get; init; }

    /// <summary>ToString</summary>
    public override string ToString() => Label;
}

/// <summary>
/// One virtual desktop row in the panel, with the item picked for it.
/// </summary>
public sealed class VdRowVm : INotifyPropertyChanged
{
    /// <summary>The id.</summary>
    public required string DesktopId { get; init; }

    /// <summary>The name.</summary>
    public required string Name { get; init; }

    /// <summary>The choices.</summary>
    public required IReadOnlyList<ItemChoice> Choices { get; init; }

    private string _itemId = "";

    /// <summary>The item id.</summary>
    public string ItemId
    {
        get => _itemId;
        set { _itemId = value; PropertyChanged?.Invoke(this, new(nameof(ItemId))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// Bindable rows for the schedule editor: a wallpaper and the local time it is wanted from.
/// </summary>
public sealed class ScheduleRowVm : INotifyPropertyChanged
{
    /// <summary>The items a row may pick from: what is in the library right now.</summary>
    public required IReadOnlyList<ItemChoice> Choices { get; init; }

    /// <summary>
    /// Starts empty. The hh:mm form is not checked here, and any string is stored.
    /// </summary>
    private string _time = "";

    /// <summary>The local start time, hh:mm.</summary>
    public string Time
    {
        get => _time;
        // Notifies on every set, even when the value is unchanged.
        set { _time = value; PropertyChanged?.Invoke(this, new(nameof(Time))); }
    }

    private string? _itemId;

    /// <summary>The library item this row is wanted on; null while the library offers nothing to pick.</summary>
    public string? ItemId
    {
        get => _itemId;
        set { _itemId = value; PropertyChanged?.Invoke(this, new(nameof(ItemId))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// A set-aside file, bindable: where it is, named, and offered to be checked again.
/// </summary>
public sealed class SetAsideRowVm
{
    /// <summary>Where the file is now.</summary>
    public required string Path { get; init; }

    /// <summary>
    /// Its name, with why.
    /// </summary>
    public required string Label { get; init; }

    /// <summary>The text of the action that checks it again.</summary>
    public string ForgetName => "Check " + Label + " again";
}
