using Vortice.MediaFoundation;

namespace Alvemex.Core.Rendering;

/// <summary>
/// Media Foundation is started once per process and left running: the video players and the
/// codec probe all need it, and none of them owns its lifetime.
/// </summary>
public static class MediaFoundationRuntime
{
    private static readonly object Lock = new();
    private static bool _started;

    /// <summary>
    /// Calls MFStartup the first time; later calls return at once. A failed start throws and is
    /// tried again by the next caller.
    /// </summary>
    public static void EnsureStarted()
    {
        lock (Lock)
        {
            if (_started) return;
            MediaFactory.MFStartup(true).CheckError();
            _started = true;
        }
    }
}
