namespace Alvemex.Core;

/// <summary>What a wallpaper is made of. None is what an unreadable library entry falls back to.</summary>
public enum WallpaperKind
{
    None,
    Solid,
    Image,
    Video,
    Web,
}
