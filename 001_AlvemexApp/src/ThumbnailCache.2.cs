using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Alvemex.Core.Library;

namespace Alvemex.App;

/// <summary>
/// Decode-once thumbnail cache, keyed by thumb path rather than item id, so cards
/// that point at the same file share one decoded image.
///
/// Every request re-stats the thumb file; an entry is reused only while its last
/// write time and size still match.
/// </summary>
public sealed class ThumbnailCache
{
    /// <summary>
    /// An entry keeps the stamp it was decoded against, so a rewritten thumb file at the same path
    /// is noticed and decoded again.
    /// </summary>
    private readonly Dictionary<string, (Stamp Stamp, BitmapImage Image)> _entries =
        new(StringComparer.OrdinalIgnoreCase);

    // Decodes already running — a redraw mid-decode must not start a second.
    private readonly HashSet<string> _inFlight = new(StringComparer.OrdinalIgnoreCase);

    private int _generation;

    /// <summary>Called when the library is rebuilt. Forgets every entry whose path is
    /// no longer wanted, and discards the results of decodes still running.</summary>
    public void Reset(IEnumerable<string> currentThumbnailPaths)
    {
        // Bumping the generation is what makes callbacks from decodes started before this reset
        // drop their results instead of repopulating the cache.
        _generation++;
        // Cleared so the next request for a path can start a fresh decode even while an older one
        // is still running.
        _inFlight.Clear();
        var wanted = new HashSet<string>(currentThumbnailPaths, StringComparer.OrdinalIgnoreCase);
        foreach (var key in _entries.Keys.Where(k => !wanted.Contains(k)).ToList())
            _entries.Remove(key);
    }

    public void Request(IReadOnlyList<LibraryCard> cards, Func<LibraryCard, string?> thumbPathOf,
        Dispatcher dispatcher)
    {
        // Captured now and compared on the dispatcher later; a Reset in between makes this batch's
        // results stale.
        var generation = _generation;
        List<(LibraryCard Card, string Path, Stamp Stamp)>? work = null;
        foreach (var card in cards)
        {
            var path = thumbPathOf(card);
            var stamp = StampOf(path);
            // A missing or unreadable thumb clears the card so the kind label shows instead of an
            // old image.
            if (stamp is not { } s) { card.Thumb = null; continue; }
            // Reused only when both write time and size match the stat just taken.
            if (_entries.TryGetValue(path, out var entry) && entry.Stamp == s)
                card.Thumb = entry.Image;
            else if (_inFlight.Add(path))
                (work ??= []).Add((card, path, s));
        }
        // Nothing needed decoding, so no background task is started.
        if (work is null) return;

        // Decode in parallel off the UI thread, then hand the results back to the
        // dispatcher at background priority.
        Task.Run(() =>
        {
            // One slot per work item, so the parallel loop writes by index and needs no lock.
            var decoded = new (LibraryCard Card, string Path, Stamp Stamp, BitmapImage? Bitmap)[work.Count];
            System.Threading.Tasks.Parallel.For(0, work.Count, i =>
            {
                var (card, path, stamp) = work[i];
                decoded[i] = (card, path, stamp, Decode(path));
            });
            // The cache dictionaries are only touched on the dispatcher thread, which is why
            // results are applied here rather than inside the parallel loop.
            dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                foreach (var (card, path, stamp, bitmap) in decoded)
                {
                    // Removed even for a stale generation, so the path is not left marked as in
                    // flight.
                    _inFlight.Remove(path);
                    if (generation != _generation) continue;
                    // A failed decode stores null here under a matching stamp, so the same
                    // unchanged file is not decoded again.
                    _entries[path] = (stamp, bitmap!);
                    card.Thumb = bitmap;
                }
            });
        });
    }

    public static BitmapImage? Decode(string path)
    {
        if (!System.IO.File.Exists(path)) return null;
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri(path);
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bi.EndInit();
            // Frozen so the image, built on a worker thread, can be used on the UI thread.
            bi.Freeze();
            return bi;
        }
        catch { return null; }
    }

    /// <summary>Last write time + size; null when the file is missing or cannot be read.</summary>
    private static Stamp? StampOf(string path)
    {
        try
        {
            var fi = new System.IO.FileInfo(path);
            // Ticks plus length, e.g. (638000000000000000, 48213), is compared as one value.
            return fi.Exists ? new Stamp(fi.LastWriteTimeUtc.Ticks, fi.Length) : null;
        }
        catch { return null; }
    }

    private readonly record struct Stamp(long WrittenTicks, long Length);
}
