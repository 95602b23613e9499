namespace Alvemex.Core.Playback;

/// <summary>What happens when the wallpaper on screen is seen to flash.</summary>
public enum FlashOutcome
{
    Pause,
    SkipToNext,
}
