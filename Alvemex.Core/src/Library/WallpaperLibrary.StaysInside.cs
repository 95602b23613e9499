namespace Alvemex.Core.Library;

public sealed partial class WallpaperLibrary
{
    /// <summary>
    /// Whether an index entry's path resolves to somewhere under the library root. An absolute
    /// path or one climbing out with ".." does not, so a tampered index cannot point the host at
    /// any file on the disk.
    /// </summary>
    private bool StaysInside(LibraryItem item)
    {
        if (string.IsNullOrWhiteSpace(item.RelativePath) || Path.IsPathRooted(item.RelativePath))
        {
            return false;
        }

        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Root)) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, item.RelativePath));
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
}
