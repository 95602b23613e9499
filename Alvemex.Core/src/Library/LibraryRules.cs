/*
 * Judges library candidates from strings and flags alone, keeping no state beyond the fixed
 * extension sets. Every path rule routes through LastComponent and FileExtension, so a change to
 * their separator or dot handling moves kinds, titles, store paths and blocking together.
 * DecideImport chains existence, entrypoint, kind and hash checks into one ImportOutcome. Both
 * duplicate detection and cache removal compare SHA strings ignoring case, so hex digests in
 * either case match.
 */
using Alvemex.Core.Rendering;

namespace Alvemex.Core.Library;

/// <summary>
/// The pure rules of the local library: which files may become wallpapers, what
/// a fresh item is named and how it starts, and how a pick or drop resolves to a
/// verdict. Everything here is a pure function over its inputs.
/// </summary>
/// <remarks>
/// Nothing in this module runs a command, spawns a process, or touches the file
/// system; it only judges the values it is handed.
/// </remarks>
public static class LibraryRules {
    /// <summary>Recognised video containers.</summary>
    public static readonly IReadOnlySet<string> VideoExtensions = new HashSet<string> {
        "mp4", "m4v", "mov", "webm", "mkv", "avi", "wmv"
    };
    /// <summary>Recognised still images.</summary>
    public static readonly IReadOnlySet<string> ImageExtensions = new HashSet<string> {
        "jpg", "jpeg", "png", "bmp", "gif", "webp", "tif", "tiff", "heic", "heif", "avif"
    };
    /// <summary>Recognised web documents.</summary>
    public static readonly IReadOnlySet<string> WebExtensions = new HashSet<string> { "html", "htm" };
    /// <summary>
    /// Extensions the library refuses in any path component: executables,
    /// libraries, installers and scripts are never stored as wallpapers.
    /// </summary>
    public static readonly IReadOnlySet<string> BlockedExtensions = new HashSet<string> {
        "exe", "dll", "scr", "bat", "cmd", "ps1", "psm1", "vbs", "msi", "com", "cpl", "hta", "jar",
        "app", "workflow", "sh", "zsh", "bash", "command", "scpt", "applescript", "pkg", "dmg", "dylib", "so"
    };

    /// <summary>
    /// The kind a picked file would become, judged by its extension alone --
    /// cheap enough to run over many dropped files before any inspection of
    /// bytes. <see cref="WallpaperKind.None"/> means unsupported.
    /// </summary>
    public static WallpaperKind KindOf(string path) {
        // Only the text after the final dot of the final component counts, lowercased, so
        // "Clip.MP4" is Video and "notes.tar.webm" is Video too.
        string extension = FileExtension(LastComponent(path));
        if (VideoExtensions.Contains(extension)) {
            return WallpaperKind.Video;
        }
        if (ImageExtensions.Contains(extension)) {
            return WallpaperKind.Image;
        }
        if (WebExtensions.Contains(extension)) {
            return WallpaperKind.Web;
        }
        return WallpaperKind.None;
    }

    /// <summary>
    /// Whether a staged file may be promoted into the library: not flagged as
    /// executable, and no component of its relative path carries a blocked
    /// extension.
    /// </summary>
    public static bool EntersLibrary(string relativePath, bool isExecutable) {
        if (isExecutable) {
            return false;
        }
        // Splitting on both separators checks every directory name as well, so
        // "site/tool.exe/index.html" is refused at its middle component; an empty component from a
        // doubled slash yields an empty extension, which is not blocked.
        foreach (string component in relativePath.Split('/', '\\')) {
            if (BlockedExtensions.Contains(FileExtension(component))) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The fit a fresh entry starts with: landscape or square media, and media
    /// of unknown dimensions (zero or negative), start at
    /// <see cref="FitMode.Fill"/>; portrait media starts at <see cref="FitMode.Fit"/>.
    /// </summary>
    public static FitMode DefaultFit(int width, int height) =>
        width <= 0 || height <= 0 || height <= width ? FitMode.Fill : FitMode.Fit;

    /// <summary>
    /// The display name a fresh item starts with: the picked file's or folder's
    /// own name, minus the extension on a file. <paramref name="given"/> wins
    /// when present.
    /// </summary>
    public static string TitleFor(string source, bool isFolder, string? given = null) {
        if (given is not null) {
            return given;
        }
        // For a folder, trailing separators are already dropped, so "walls/site/" titles as
        // "site".
        string component = LastComponent(source);
        if (isFolder) {
            return component;
        }
        // The slice removes the extension plus its dot from the original text, keeping its casing:
        // "Beach.Sunset.JPG" gives extension "jpg", drops four characters and yields
        // "Beach.Sunset"; ".env" has no extension and stays whole.
        string extension = FileExtension(component);
        return extension.Length == 0
            ? component
            : component[..^(extension.Length + 1)];
    }

    /// <summary>
    /// The store-relative path a promoted entry lives at: a file keeps its own
    /// name at <c>items/&lt;id&gt;/&lt;name&gt;</c>; a folder's entrypoint is
    /// always <c>index.html</c>.
    /// </summary>
    public static IReadOnlyList<string> RelativePathFor(string id, string source, bool isFolder) =>
        ["items", id, isFolder ? "index.html" : LastComponent(source)];

    /// <summary>
    /// Resolves one candidate to its verdict, in a fixed order: a candidate that
    /// does not exist or has no entrypoint is rejected before its name is ever
    /// judged; an unsupported type is rejected; a match against something already
    /// held is a duplicate; everything else is imported.
    /// </summary>
    /// <param name="exists">Whether the source exists at all.</param>
    /// <param name="isFolder">Folder or file: which entrypoint rule applies.</param>
    /// <param name="hasIndexHtml">For a folder: whether it carries an <c>index.html</c>.</param>
    /// <param name="file">
    /// The file (or folder) as named, kept whole so a rejection can say which
    /// extension it refused.
    /// </param>
    /// <param name="hash">The candidate's content hash, when it has one.</param>
    /// <param name="held">
    /// What is already in the library, as id/hash pairs, compared
    /// case-insensitively against <paramref name="hash"/>.
    /// </param>
    public static ImportOutcome DecideImport(
        bool exists,
        bool isFolder,
        bool hasIndexHtml = false,
        string file = "",
        string? hash = null,
        IReadOnlyList<(string Id, string Hash)>? held = null) {
        // A missing folder and a folder without index.html share one reason, so a folder that does
        // not exist is also reported as lacking index.html.
        if (isFolder) {
            if (!exists || !hasIndexHtml) {
                return new ImportOutcome(ImportVerdict.Rejected, "folder has no index.html");
            }
        } else if (!exists) {
            // Existence is settled before the name is judged, so a missing "virus.exe" reports
            // "file not found", not an unsupported type.
            return new ImportOutcome(ImportVerdict.Rejected, "file not found");
        }

        // Folders skip the kind check because their entrypoint is always index.html, whatever the
        // folder is named.
        if (!isFolder && KindOf(file) == WallpaperKind.None) {
            string extension = FileExtension(LastComponent(file));
            // The shown extension keeps its dot only when present: "clip.EXE" reports '.exe',
            // while "README" reports '' with nothing between the quotes.
            string shown = extension.Length == 0 ? "" : "." + extension;
            return new ImportOutcome(
                ImportVerdict.Rejected,
                $"'{shown}' is not a supported wallpaper type");
        }

        // Without both a hash and a held list the duplicate check is skipped and the candidate is
        // imported; when several held entries share the hash, the first in list order becomes
        // ExistingId.
        if (hash is not null && held is not null) {
            foreach ((string id, string heldHash) in held) {
                if (string.Equals(heldHash, hash, StringComparison.OrdinalIgnoreCase)) {
                    return new ImportOutcome(ImportVerdict.Duplicate, ExistingId: id);
                }
            }
        }

        // Reaching here means the candidate exists, has a supported kind or an index.html, and
        // matched no held hash.
        return new ImportOutcome(ImportVerdict.Imported);
    }

    /// <summary>
    /// Whether a removal's derived cache may go with it: only when no surviving
    /// entry references the same bytes, so removing one of two copies never
    /// strands its twin. The caller passes the surviving entries' hashes.
    /// Compared case-insensitively.
    /// </summary>
    public static bool ForgetDerivedCache(string removedSha256, IReadOnlyList<string> remainingSha256) =>
        !remainingSha256.Any(other =>
            string.Equals(other, removedSha256, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The final path component: the file name, or a folder's own name when the
    /// value names one (trailing separators dropped, so a trailing backslash does
    /// not strand an empty name).
    /// </summary>
    public static string LastComponent(string path) {
        // Trailing separators are trimmed first: for "a/b/" end falls from 4 to 3, then start
        // walks back to 2, returning "b"; input made only of separators returns the empty string.
        int end = path.Length;
        while (end > 0 && (path[end - 1] == '/' || path[end - 1] == '\\')) {
            end--;
        }
        int start = end;
        // The backward walk stops at either separator kind, so mixed paths like
        // "C:\walls/clip.mp4" still yield "clip.mp4".
        while (start > 0 && path[start - 1] != '/' && path[start - 1] != '\\') {
            start--;
        }
        return path[start..end];
    }

    /// <summary>The lowercased extension after a component's last dot, or the empty string.</summary>
    /// <remarks>
    /// A leading dot is a hidden file's, not an extension: <c>.env</c> has no
    /// extension.
    /// </remarks>
    public static string FileExtension(string component) {
        // Requiring dot > 0 treats a leading dot as part of a hidden file's name; a trailing dot,
        // as in "name.", slices to an empty extension.
        int dot = component.LastIndexOf('.');
        return dot > 0 ? component[(dot + 1)..].ToLowerInvariant() : "";
    }
}
