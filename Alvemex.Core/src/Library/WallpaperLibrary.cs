using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Alvemex.Core.Rendering;

namespace Alvemex.Core.Library;

/// <summary>
/// A wallpaper that Alvemex owns: a folder under the library directory holding a copy of the
/// source. For a web wallpaper that folder holds an index.html and everything it references,
/// because those lose their meaning the moment they leave their folder.
/// </summary>
public sealed record LibraryItem
{
    public required string Id { get; init; }
    public required WallpaperKind Kind { get; init; }

    /// <summary>Path to the wallpaper relative to the library root — relative so moving the library moves everything.</summary>
    public required string RelativePath { get; init; }

    public required string Title { get; init; }

    /// <summary>SHA-256 of the copied content, so identical imports dedupe.</summary>
    public required string Sha256 { get; init; }

    public long SizeBytes { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public DateTime AddedUtc { get; init; }

    /// <summary>Where it came from — "local" or a provider id — so metadata and updates work later.</summary>
    public string Source { get; init; } = "local";
    public string? SourceUrl { get; init; }
    public string? Author { get; init; }
    public string? AuthorUrl { get; init; }
    public string? Licence { get; init; }
    public IReadOnlyList<string> Tags { get; init; } = [];
    public bool AiGenerated { get; init; }

    /// <summary>Whether an HTML wallpaper may fetch remote resources.</summary>
    public bool AllowNetwork { get; init; }

    /// <summary>Default fit for images and video (Web ignores it).</summary>
    public FitMode Fit { get; init; }

    /// <summary>
    /// Manual crop as a fraction of the source image — null means the whole image. One crop for
    /// the whole wallpaper.
    /// </summary>
    public CropRect? Crop { get; init; }

    /// <summary>
    /// One crop per monitor, keyed by the monitor's name. A monitor without an entry uses
    /// <see cref="Crop"/>.
    /// </summary>
    public IReadOnlyDictionary<string, CropRect> CropByMonitor { get; init; }
        = new Dictionary<string, CropRect>();

    /// <summary>Mirror the source horizontally / vertically when placing it.</summary>
    public bool MirrorHorizontal { get; init; }
    public bool MirrorVertical { get; init; }

    /// <summary>Whether the wallpaper is upscaled. Off by default.</summary>
    public bool UpscaleEnabled { get; init; }

    /// <summary>
    /// The enhancement parameters, as the user last set them; both null means no enhancement was
    /// ever asked for. Use <see cref="Enhance"/> for the sanitised value.
    /// </summary>
    public string? EnhanceResampler { get; init; }

    public double? EnhanceSharpness { get; init; }

    /// <summary>
    /// The enhancement, or null when none applies. Sanitised on the way out rather than when
    /// <see cref="EnhanceResampler"/> is set.
    /// </summary>
    [JsonIgnore]
    public Enhance? Enhance => EnhanceResampler is null && EnhanceSharpness is null
        ? null
        : (new Enhance(Rendering.Enhance.ParseResampler(EnhanceResampler), EnhanceSharpness ?? 0, 0).Sanitised());

    /// <summary>Id of the transition played instead of cutting, or null for a cut.</summary>
    public string? TransitionId { get; init; }

    /// <summary>
    /// Ping-pong (bounce forward and backward, no discontinuity) — for video/GIF loops.
    /// Off by default.
    /// </summary>
    public bool PingPongEnabled { get; init; }

    /// <summary>
    /// Path of the bounced copy, relative to the library root. May be null.
    /// </summary>
    public string? PingPongRelativePath { get; init; }

    /// <summary>
    /// Trim the clip to a playback range — null ends mean the clip's start or end.
    /// </summary>
    public double? TrimStart { get; init; }
    public double? TrimEnd { get; init; }

    public DateTime? FlashedAt { get; init; }

    public int FlashPeakPerSecond { get; init; }

    /// <summary>Whether this wallpaper has been seen to flash; cleared with <see cref="FlashedAt"/>.</summary>
    [JsonIgnore]
    public bool KnownToFlash => FlashedAt is not null;

    /// <summary>
    /// Whether the file this entry points at has been seen missing. Set by the verify pass so
    /// the library can show what is gone before the user tries to apply it.
    /// </summary>
    public bool Missing { get; init; }

    /// <summary>The playback range, with open ends filled in as the clip's start and end.</summary>
    [JsonIgnore]
    public TrimRange Trim => new(TrimStart ?? 0, TrimEnd ?? double.PositiveInfinity);

    /// <summary>
    /// Identity is the id plus the content hash only. Two entries with the same id and hash compare
    /// equal even when their fit, crop, trim or other settings differ.
    /// </summary>
    public bool Equals(LibraryItem? other) => other is not null && Id == other.Id && Sha256 == other.Sha256;
    public override int GetHashCode() => HashCode.Combine(Id, Sha256);
}

/// <summary>
/// Owns the wallpapers: copies them in, assigns ids, keeps the index, and deduplicates.
///
/// Importing a web wallpaper copies the whole folder, not just index.html — a page referencing
/// ../other.js or a sibling image breaks the moment it is separated from the folder it is in.
/// Files that the library rules reject are left behind.
/// </summary>
public sealed partial class WallpaperLibrary
{
    /// <summary>
    /// These options are used both to read and to write the index, so any change to them also
    /// changes what older index files can still be read from.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        // Every enum that is saved without this abandons the whole index the first time a newer
        // build names a value this one does not — *not* the one value it does not know. The loss
        // is silent in the worst way: nothing is quarantined (the index itself is valid JSON),
        // and the next save writes an empty library over every entry in it.
        Converters =
        {
            new LenientEnumConverter<WallpaperKind>(WallpaperKind.None),
            new LenientEnumConverter<FitMode>(FitMode.Fill),
        },
    };

    /// <summary>
    /// Reparse points are skipped, so a link inside a web wallpaper folder is never followed out of
    /// it. Because IgnoreInaccessible is false, an unreadable file or folder throws, and the import
    /// that triggered it fails as a whole.
    /// </summary>
    private static readonly EnumerationOptions NoLinks = new()
    {
        RecurseSubdirectories = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
        IgnoreInaccessible = false,
    };

    public string Root { get; }
    public string IndexPath => Path.Combine(Root, "library.json");

    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alvemex", "Library");

    private readonly List<LibraryItem> _items = [];
    public IReadOnlyList<LibraryItem> Items => _items;

    public string? LastError { get; private set; }

    /// <summary>
    /// Whether a video is fragmented and should be repackaged on import. Seam for tests: the real
    /// implementation looks at the file (<see cref="VideoRepackager.IsFragmented"/>).
    /// </summary>
    public Func<string, bool> IsFragmented { get; init; } = VideoRepackager.IsFragmented;

    /// <summary>
    /// Rebuild one video into another without re-encoding — exists so that a test can stand a
    /// fake in for the packager.
    /// </summary>
    public Func<string, string, bool> Repackage { get; init; } = VideoRepackager.Repackage;

    public WallpaperLibrary(string root)
    {
        Root = root;
        // Both subfolders exist before Load, so later imports and thumbnail writes can assume
        // them.
        Directory.CreateDirectory(Path.Combine(Root, "items"));
        Directory.CreateDirectory(Path.Combine(Root, "thumbs"));
        Load();
    }

    /// <summary>Reload the index from disk — call when another process may have changed it.</summary>
    public void Reload() => Load();

    public string PathOf(LibraryItem item) => Path.Combine(Root, item.RelativePath);

    public string ThumbnailPathOf(LibraryItem item) => Path.Combine(Root, "thumbs", item.Id + ".jpg");

    public LibraryItem? Find(string id) => _items.FirstOrDefault(i => i.Id == id);

    /// <summary>Resolve a wallpaper registry value (a local absolute path) to its library entry.</summary>
    public LibraryItem? FindByPath(string path)
    {
        var wanted = LocalFullPath(path);
        if (wanted is null)
        {
            return null;
        }

        // The comparison ignores case, so two paths that differ only in letter case resolve to the
        // same entry.
        return _items.FirstOrDefault(item => string.Equals(LocalFullPath(PathOf(item)), wanted, StringComparison.OrdinalIgnoreCase));
    }

    private static string? LocalFullPath(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        try
        {
            // A file: URI is turned into its local path first, so a URI and a plain path to the
            // same file match.
            if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.IsFile)
            {
                value = uri.LocalPath;
            }

            return Path.GetFullPath(value);
        }
        catch
        {
            // A value that cannot become a full path counts as "no path" rather than throwing to
            // the caller.
            return null;
        }
    }

    public static WallpaperKind KindOf(string path) => LibraryRules.KindOf(path);

    /// <summary>
    /// Import a wallpaper file, or a folder for a web wallpaper. Copies it into the library and
    /// returns the entry; returns the existing entry for a duplicate, or null on failure.
    /// </summary>
    public LibraryItem? Import(
        string sourcePath,
        string source = "local",
        string? title = null,
        string? sourceUrl = null,
        string? author = null,
        string? authorUrl = null,
        string? licence = null,
        IReadOnlyList<string>? tags = null,
        bool aiGenerated = false)
    {
        LastError = null;
        try
        {
            var isFolder = Directory.Exists(sourcePath);
            var entry = isFolder ? Path.Combine(sourcePath, "index.html") : sourcePath;
            // This first call has no hash yet. Only a Rejected verdict is acted on here, so a
            // missing or unsupported source is rejected before any hashing work is done.
            var verdict = LibraryRules.DecideImport(
                exists: isFolder ? Directory.Exists(sourcePath) : File.Exists(sourcePath),
                isFolder: isFolder,
                hasIndexHtml: File.Exists(entry),
                file: entry,
                hash: null,
                held: null);
            if (verdict.Verdict == ImportVerdict.Rejected)
            {
                LastError = verdict.Reason;
                return null;
            }

            var kind = KindOf(entry);
            // A folder is hashed by relative names plus contents, so the same web wallpaper found
            // in a different place still counts as a duplicate.
            var hash = isFolder ? HashFolder(sourcePath) : HashFile(entry);
            var existing = _items.Select(i => (i.Id, i.Sha256)).ToList();
            // By this point the source and its entry are known to exist, so true is passed for
            // both. Only the hash and the existing (id, hash) pairs can change the verdict.
            var decision = LibraryRules.DecideImport(true, isFolder, true, entry, hash, existing);
            if (decision.Verdict == ImportVerdict.Duplicate)
            {
                // A duplicate copies nothing and returns the entry already in the library, which
                // keeps the settings saved on it.
                return Find(decision.ExistingId!);
            }

            // The id is the first 12 hex characters of a 32-character GUID, which is 48 bits. The
            // same id also names the item folder and the thumbnail file.
            var id = Guid.NewGuid().ToString("N")[..12];
            var destination = Path.Combine(Root, "items", id);
            Directory.CreateDirectory(destination);

            var relative = Path.Combine(LibraryRules.RelativePathFor(id, sourcePath, isFolder).ToArray());
            if (isFolder)
            {
                CopyDirectory(sourcePath, destination);
            }
            else
            {
                var target = Path.Combine(destination, Path.GetFileName(entry));
                // A fragmented video is repackaged; if that is not possible the file is copied
                // as it is.
                if (kind != WallpaperKind.Video || !IsFragmented(entry) || !Repackage(entry, target))
                {
                    File.Copy(entry, target);
                }
            }

            // Every kind except Image keeps 0×0, and DefaultFit is given those zeros.
            var (width, height) = (0, 0);
            if (kind == WallpaperKind.Image)
            {
                // A size that cannot be read leaves 0×0 and does not fail the import.
                try
                {
                    (width, height) = ImageDecoder.ReadSize(entry);
                }
                catch
                {
                    // The renderer decodes it properly when it is applied; a missing size only
                    // affects the library grid.
                }
            }

            var item = new LibraryItem
            {
                Id = id,
                Kind = kind,
                RelativePath = relative,
                Title = LibraryRules.TitleFor(sourcePath, isFolder, title),
                Sha256 = hash,
                SizeBytes = isFolder ? DirectorySize(sourcePath) : new FileInfo(entry).Length,
                Width = width,
                Height = height,
                Fit = LibraryRules.DefaultFit(width, height),
                AddedUtc = DateTime.UtcNow,
                Source = source,
                SourceUrl = sourceUrl,
                Author = author,
                AuthorUrl = authorUrl,
                Licence = licence,
                Tags = tags ?? [],
                AiGenerated = aiGenerated,
            };
            // The thumbnail is made from the copy inside the library, so the copy has to be in
            // place by now.
            TryMakeThumbnail(item);
            _items.Add(item);
            // The item is added before Save because Save writes the whole of _items.
            Save();
            return item;
        }
        catch (Exception ex)
        {
            LastError = $"{ex.GetType().Name}: {ex.Message}";
            return null;
        }
    }

    public bool Remove(string id)
    {
        var item = Find(id);
        if (item is null)
        {
            return false;
        }

        try
        {
            var folder = Path.Combine(Root, "items", id);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }

            var thumb = ThumbnailPathOf(item);
            if (File.Exists(thumb))
            {
                File.Delete(thumb);
            }
        }
        catch (Exception ex)
        {
            // The index still loses the entry: a half-deleted wallpaper is worse than one the
            // user believes is already gone.
            LastError = ex.Message;
        }

        // The entry is dropped and saved even when deleting files failed above. LastError then
        // keeps the deletion message.
        _items.Remove(item);
        Save();

        // The derived caches are keyed by the source hash, so they are only dropped once no
        // remaining item shares it.
        var hash = item.Sha256;
        // These hashes are taken after the removal, so they cover only the entries that remain.
        List<string> fileHashes = [.. _items.Select(i => i.Sha256)];
        if (LibraryRules.ForgetDerivedCache(hash, fileHashes))
        {
            try
            {
                // The derived caches sit under the application data folder rather than under Root.
                // Moving the library therefore does not move them.
                var root = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alvemex");
                Upscaler.ForgetSource(root, item.Sha256);
                PingPong.ForgetSource(root, item.Sha256);
            }
            catch
            {
                // The wallpaper itself is already gone; a cache that cannot be cleared is left.
            }
        }

        return true;
    }

    /// <summary>
    /// Replace an existing entry wholesale and persist it. Keeps the original id and position.
    /// </summary>
    public bool Update(LibraryItem updated)
    {
        var index = _items.FindIndex(x => x.Id == updated.Id);
        if (index < 0)
        {
            return false;
        }

        // The whole record is swapped in at the same index, so the list order is kept and every
        // field comes from the caller.
        _items[index] = updated;
        Save();
        return true;
    }

    /// <summary>
    /// Re-check every entry against what is actually on disk, persisting any change.
    /// Returns the entries that are missing, so the caller can tell the user.
    /// </summary>
    public IReadOnlyList<LibraryItem> Verify()
    {
        List<LibraryItem> missing = [];
        var dirty = false;
        for (var i = 0; i < _items.Count; i++)
        {
            // Missing is only rewritten when it changes, so an unchanged library causes no index
            // write.
            var gone = !File.Exists(PathOf(_items[i]));
            if (gone != _items[i].Missing)
            {
                _items[i] = _items[i] with { Missing = gone };
                dirty = true;
            }

            if (gone)
            {
                missing.Add(_items[i]);
            }
        }

        if (dirty)
        {
            Save();
        }

        return missing;
    }

    private void Load()
    {
        // The list is cleared first. A missing or unreadable index leaves the library empty rather
        // than keeping stale entries from an earlier load.
        _items.Clear();
        if (!File.Exists(IndexPath))
        {
            return;
        }

        try
        {
            var loaded = JsonSerializer.Deserialize<List<LibraryItem>>(File.ReadAllText(IndexPath), Json);
            if (loaded is not null)
            {
                // Entries whose path leads outside the library are ignored.
                var accepted = loaded.Where(StaysInside).ToList();
                // LastError only reports how many entries were dropped. Those entries are left out
                // of the next Save.
                if (accepted.Count != loaded.Count)
                {
                    LastError = $"{loaded.Count - accepted.Count} library entries pointed outside the library and were ignored";
                }

                _items.AddRange(accepted);
            }
        }
        catch (Exception ex)
        {
            // Keep the broken file — silently overwriting it would discard whatever was savable.
            LastError = $"library index could not be read ({ex.Message}); it was left untouched";
            try
            {
                // This overwrites any earlier .broken copy, so only the latest unreadable index is
                // kept.
                File.Copy(IndexPath, IndexPath + ".broken", true);
            }
            catch
            {
                /* nothing to preserve it in; LastError still reports the failure */
            }
        }
    }

    /// <summary>How many times the index has been written.</summary>
    public int IndexWrites { get; private set; }

    private void Save()
    {
        IndexWrites++;
        // The index is written to a temporary file and then moved over the real one. A crash
        // mid-write leaves the previous library.json whole, never a truncated one.
        var temp = IndexPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(_items, Json));
        File.Move(temp, IndexPath, true);
    }

    public static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Hash a folder deterministically: paths in ordinal order, relative, with separators
    /// normalised — so the same wallpaper hashes identically on any machine or checkout.
    /// </summary>
    public static string HashFolder(string folder)
    {
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Relative paths are lowercased, use forward slashes and are sorted ordinally. A folder
        // that differs only in letter case, separator style or enumeration order gives the same
        // hash.
        foreach (var file in FolderFiles(folder)
                     .Select(f => Path.GetRelativePath(folder, f).Replace('\\', '/').ToLowerInvariant())
                     .Order(StringComparer.Ordinal))
        {
            // The name goes in before the bytes, so renaming or moving a file changes the hash
            // even when the contents stay the same.
            hasher.AppendData(System.Text.Encoding.UTF8.GetBytes(file));
            hasher.AppendData(File.ReadAllBytes(Path.Combine(folder, file)));
        }

        return Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Files under a folder, recursively, skipping reparse points so links that point out are
    /// not followed.
    /// </summary>
    private static IEnumerable<string> FolderFiles(string folder)
        => Directory.EnumerateFiles(folder, "*", NoLinks);

    private static void CopyDirectory(string from, string to)
    {
        // Directories are made first so that every file copy below has its parent folder,
        // including empty folders.
        foreach (var directory in Directory.EnumerateDirectories(from, "*", NoLinks))
        {
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, directory)));
        }

        foreach (var file in FolderFiles(from))
        {
            var relative = Path.GetRelativePath(from, file);
            // Files that the library rules reject are skipped. Files that are kept overwrite any
            // file of the same name already at the target.
            if (!LibraryRules.EntersLibrary(relative, false)) continue;
            File.Copy(file, Path.Combine(to, relative), true);
        }
    }

    private static long DirectorySize(string folder) =>
        FolderFiles(folder).Sum(f => new FileInfo(f).Length);

    /// <summary>
    /// A small thumbnail for the library grid. Failure is ignored: the grid shows a placeholder,
    /// and a missing thumbnail never blocks an import.
    /// </summary>
    private void TryMakeThumbnail(LibraryItem item)
    {
        // Only images get a thumbnail. Every other kind relies on the placeholder in the grid.
        if (item.Kind != WallpaperKind.Image)
        {
            return;
        }

        try
        {
            // The thumbnail is 320×180 using Fill, so a 1920×1080 source scales exactly and other
            // aspect ratios are fitted by Fill.
            var decoded = ImageDecoder.Decode(PathOf(item), ThumbnailWriter.ThumbWidth, ThumbnailWriter.ThumbHeight, FitMode.Fill);
            ThumbnailWriter.SaveBgra(decoded.Bgra, decoded.Width, decoded.Height, decoded.Stride, ThumbnailPathOf(item));
        }
        catch
        {
            // No thumbnail, nothing else
        }
    }
}
