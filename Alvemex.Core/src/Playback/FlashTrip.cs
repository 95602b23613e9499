/*
 * Records which monitor and content tripped the flash limit, with its peak rate.
 */
namespace Alvemex.Core.Playback;

public readonly record struct FlashTrip(string MonitorStableId, string DeviceName, WallpaperContent Content, int PeakFlashesPerSecond);
