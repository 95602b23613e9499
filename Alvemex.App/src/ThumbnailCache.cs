using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Alvemex.App;

/// <summary>
/// Decoded thumbnails for library cards, and the reason a grid of sixty of them does not run two hundred image loads at once.
/// Every card used to get its own Image whose source was the thumbnail URI, so each one was a fresh load on the UI thread: the grid shimmered and took a
/// visible moment to settle each time it was rebuilt. Now a card's Image is bound to its Thumb, which is null until
/// this cache has an answer, and the cache decodes each file once, shares the frozen result among every card for that path, and keys on the file rather
/// than on where the card sits, so a rebuild that only reorders hands back bitmaps instead of decoding them again.
/// </summary>
/// <remarks>
/// All of this lives on the UI thread. The decodes themselves run off it: there is no reason a WebP decode, which is what the grid is full of, should take
/// the window down while it happens.
/// </remarks>
public sealed class ThumbnailCache
{
    /// <summary>
    /// Both must match for a cached bitmap to be reused, so a file rewritten with the same size but
    /// a new write time still counts as changed.
    /// </summary>
    private readonly record struct Stamp(long WrittenTicks, long Length);

    /// <summary>
    /// Keys ignore case, so two spellings of one Windows path share one entry and one decode.
    /// </summary>
    private readonly Dictionary<string, (Stamp Stamp, BitmapImage Thumb)> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _inFlight = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Bumped by Reset. A decode started before a reset must not write into an entry that belongs to the next library.
    /// </summary>
    private int _generation;

    /// <summary>
    /// Drop entries for files that are no longer in any card.
    /// </summary>
    /// <param name="currentThumbnailPaths">Every thumbnail the library — or the filtered view of it — still refers to.</param>
    public void Reset(IEnumerable<string> currentThumbnailPaths)
    {
        // Bumping the generation first makes every decode still running find itself stale and
        // write nothing. Clearing the in-flight set lets the next Request start those paths again
        // instead of waiting on answers that will be dropped.
        _generation++;
        _inFlight.Clear();
        var wanted = new HashSet<string>(currentThumbnailPaths, StringComparer.OrdinalIgnoreCase);
        // The keys are copied first because removing from a Dictionary while enumerating its Keys
        // throws.
        foreach (var path in _entries.Keys.Where(k => !wanted.Contains(k)).ToList()) _entries.Remove(path);
    }

    /// <summary>
    /// Give each card its thumbnail, cached if there is one and decoded off the UI thread if not. Cards whose path has no usable thumbnail are left
    /// null: the glyph goes back and the name is visible again, instead of an empty card.
    /// </summary>
    /// <param name="cards">The cards to give thumbnails to.</param>
    /// <param name="thumbPathOf">Where a card's thumbnail file is.</param>
    /// <param name="dispatcher">The dispatcher the finished decodes are written back on.</param>
    public void Request(IReadOnlyList<LibraryCard> cards, Func<LibraryCard, string> thumbPathOf, Dispatcher dispatcher)
    {
        // Captured now so the write-back can tell whether a Reset happened while the decodes ran.
        var generation = _generation;
        var toDecode = new List<(LibraryCard Card, string Path, Stamp Stamp)>();
        foreach (var card in cards)
        {
            var path = thumbPathOf(card);
            var stamp = StampOf(path);
            // A missing or unreadable file is neither cached nor decoded, and the card falls back
            // to its glyph.
            if (stamp is null) { card.Thumb = null; continue; }
            // A changed stamp falls through to a fresh decode, whose write-back replaces the stale
            // entry.
            if (_entries.TryGetValue(path, out var cached) && cached.Stamp == stamp.Value) { card.Thumb = cached.Thumb; continue; }
            // A second card for the same file while the first decode is still running waits and picks up that decode’s answer next rebuild: decoding the
            // same file twice side by side is the cost this cache exists to avoid.
            if (_inFlight.Add(path))
                toDecode.Add((card, path, stamp.Value));
        }

        if (toDecode.Count == 0) return;
        _ = Task.Run(() =>
        {
            var decoded = new (LibraryCard Card, string Path, Stamp Stamp, BitmapImage? Bitmap)[toDecode.Count];
            // Each iteration writes only its own slot of the array, so the parallel decodes need
            // no lock.
            Parallel.For(0, toDecode.Count, i =>
            {
                (var card, var path, var stamp) = toDecode[i];
                decoded[i] = (card, path, stamp, Decode(path));
            });
            // The cache's collections and the cards are touched only here, on the UI thread.
            // Background priority lets input and rendering go first.
            dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                foreach (var item in decoded)
                {
                    _inFlight.Remove(item.Path);
                    // A decode from before the last Reset is dropped without touching the cache or
                    // the card.
                    if (generation != _generation) continue;
                    _entries[item.Path] = (item.Stamp, item.Bitmap!);
                    item.Card.Thumb = item.Bitmap;
                }
            }));
        });
    }

    /// <summary>
    /// One thumbnail, loadable and shareable. A file that does not decode is null, not a crash: the caller falls back to the glyph, which is what a card with
    /// no thumbnail has always looked like.
    /// </summary>
    /// <param name="path">The image file.</param>
    public static BitmapImage? Decode(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(path);
            // OnLoad reads the whole file inside EndInit, so the bitmap no longer needs the file.
            // IgnoreImageCache stops WPF handing back an older image it cached for the same URI.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bitmap.EndInit();
            // Freezing is what lets a bitmap made on a pool thread be used and shared on the UI
            // thread.
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            // A corrupt, unsupported or locked file ends here, as null.
            return null;
        }
    }

    /// <summary>
    /// When this file was last written and how long it is, which is what decides whether a decoded thumbnail is stale.
    /// </summary>
    /// <param name="path">The image file.</param>
    private static Stamp? StampOf(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A missing file gives null, the same as a failure to read it.
            return info.Exists ? new Stamp(info.LastWriteTimeUtc.Ticks, info.Length) : null;
        }
        catch
        {
            return null;
        }
    }
}
