using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Alvemex.Core;
using Alvemex.Core.Library;

namespace Alvemex.App;

/// <summary>A library card's view-side state.</summary>
public sealed class LibraryCard : INotifyPropertyChanged
{
    public required LibraryItem Item { get; init; }

    public string Id => Item.Id;
    public string Title => Item.Title;

    private BitmapImage? _thumb;
    public BitmapImage? Thumb
    {
        get => _thumb;
        set
        {
            _thumb = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumb)));
            // Raised too because the kind label's visibility is derived from whether a thumb is
            // present.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(KindLabelVisibility)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string KindLabel => Item.Kind switch
    {
        WallpaperKind.Video   => "▶ Video",
        WallpaperKind.Web     => "</> Web",
        WallpaperKind.Picture => "Image",
        _                     => "?",
    };

    /// <summary>
    /// The kind label stands in for the picture only while no thumb is loaded.
    /// </summary>
    public Visibility KindLabelVisibility => Thumb is null ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AiVisibility => Item.AiGenerated ? Visibility.Visible : Visibility.Collapsed;
    public Visibility MissingVisibility => Item.Missing ? Visibility.Visible : Visibility.Collapsed;

    private static string ProviderName(string key)
        => string.IsNullOrWhiteSpace(key) ? "" : char.ToUpperInvariant(key[0]) + key[1..];

    /// <summary>
    /// Null parts are dropped before joining, e.g. 1920x1080 · Unsplash · by Ann, or just
    /// "Unsplash" with no size or author.
    /// </summary>
    public string Subtitle => string.Join(" · ", new[]
    {
        Item.Width > 0 ? $"{Item.Width}x{Item.Height}" : null,
        ProviderName(Item.Source),
        Item.Author is not null ? "by " + Item.Author : null,
    }.Where(s => s is not null));

    public string Tooltip =>
        $"{Item.Title}\n{Item.Kind} · {Item.SizeBytes / 1048576.0:F1} MB · " +
        $"added {Item.AddedUtc:yyyy-MM-dd}" + "\n" +
        (Item.Licence is not null ? "Licence: " + Item.Licence + "\n" : "") +
        (Item.SourceUrl ?? "");
}

/// <summary>One row holding up to a column count of cards.</summary>
public sealed class CardRow
{
    public required IReadOnlyList<LibraryCard> Cards { get; init; }
}

/// <summary>Shared card layout constants and the slicing of cards into rows.</summary>
public static class CardRows
{
    /// <summary>Width of one card.</summary>
    public const double CardWidth = 244;

    /// <summary>Gap between neighbouring cards.</summary>
    public const double CardGap = 12;

    /// <summary>How many cards fit side by side in the given width; at least one.</summary>
    public static int ColumnsFor(double availableWidth)
    {
        // Zero, negative or NaN width happens before layout; one column keeps the list usable.
        if (double.IsNaN(availableWidth) || availableWidth <= 0) return 1;
        // Adding one gap counts the last card, which needs no trailing gap: 500 px fits (512 /
        // 256) = 2 columns.
        return Math.Max(1, (int)((availableWidth + CardGap) / (CardWidth + CardGap)));
    }

    /// <summary>Slices cards into rows of `columns`, keeping their order.</summary>
    public static IReadOnlyList<CardRow> Chunk(IReadOnlyList<LibraryCard> cards, int columns)
    {
        // Guards against division by zero in the capacity and an endless loop below.
        columns = Math.Max(1, columns);
        // Ceiling division, e.g. 10 cards at 4 columns reserves 3 rows.
        var rows = new List<CardRow>((cards.Count + columns - 1) / columns);
        for (var i = 0; i < cards.Count; i += columns)
        {
            // The last row may be shorter, e.g. 10 cards at 4 columns gives rows of 4, 4 and 2.
            var n = Math.Min(columns, cards.Count - i);
            var row = new LibraryCard[n];
            for (var j = 0; j < n; j++) row[j] = cards[i + j];
            rows.Add(new CardRow { Cards = row });
        }
        return rows;
    }
}

/// <summary>The library card filter: a text query over title, author and tags, and a
/// kind index.</summary>
public static class LibraryPageViewModel
{
    public static IReadOnlyList<LibraryCard> Filter(IEnumerable<LibraryCard> cards, string query, int kindIndex)
    {
        // A null query is treated as empty, which matches every card.
        query = query?.Trim() ?? "";
        return cards.Where(card =>
        {
            // A card passes the text test if any of title, author or a tag contains the query; an
            // empty query skips the test.
            if (query.Length > 0 &&
                !card.Item.Title.Contains(query, StringComparison.OrdinalIgnoreCase) &&
                !(card.Item.Author?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) &&
                !card.Item.Tags.Any(tag => tag.Contains(query, StringComparison.OrdinalIgnoreCase)))
                return false;
            // Index order follows the kind picker; any other index shows nothing.
            return kindIndex switch
            {
                0 => true,                                    // All
                1 => card.Item.Kind == WallpaperKind.Picture, // Picture
                2 => card.Item.Kind == WallpaperKind.Video,   // Video
                3 => card.Item.Kind == WallpaperKind.Web,     // Web
                _ => false,
            };
        }).ToList();
    }
}

/// <summary>A playlist row: an item and whether it is included.</summary>
public sealed class PlaylistRow : INotifyPropertyChanged
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    private bool _included;
    public bool Included
    {
        get => _included;
        set { _included = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Included")); }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>An item choice for the VD rows and the Schedule rows.</summary>
public sealed class ItemChoice
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public override string ToString() => Label;
}

/// <summary>A virtual desktop row and the item chosen for it.</summary>
public sealed class VdRowVm : INotifyPropertyChanged
{
    public required string DesktopId { get; init; }
    public required string Name { get; init; }
    public required IReadOnlyList<ItemChoice> Choices { get; init; }
    private string _itemId = "";
    public string ItemId
    {
        get => _itemId;
        set { _itemId = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ItemId")); }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>A Schedule row's editable time and chosen item.</summary>
public sealed class ScheduleRowVm : INotifyPropertyChanged
{
    public required IReadOnlyList<ItemChoice> Choices { get; init; }
    private string _time = "";
    public string Time
    {
        get => _time;
        set { _time = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Time")); }
    }
    private string? _itemId;
    public string? ItemId
    {
        get => _itemId;
        set { _itemId = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ItemId")); }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>A set-aside file row.</summary>
public sealed class SetAsideRowVm
{
    public required string Path { get; init; }
    public required string Label { get; init; }
    public string ForgetName => "Check " + Label + " again";
}
