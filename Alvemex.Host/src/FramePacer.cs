using System.Runtime.InteropServices;

namespace Alvemex.Host;

/// <summary>
/// Holds the render loop to its frame rate cap by sleeping out what is left of each frame.
/// </summary>
/// <remarks>
/// Windows' default timer ticks every 15.6 ms, which would turn a 33 ms frame into 46 ms; the
/// pacer asks for 1 ms resolution for as long as it lives and gives it back when disposed.
/// </remarks>
internal sealed class FramePacer : IDisposable
{
    /// <summary>
    /// The rate the loop keeps while nothing on screen moves: enough to answer the tray, the app
    /// and a change of rules promptly, and far below anything that costs power.
    /// </summary>
    public const int IdleFps = 10;

    private bool _highResolution;

    public FramePacer()
    {
        try
        {
            _highResolution = timeBeginPeriod(1) == 0;
        }
        catch (DllNotFoundException)
        {
            // Without winmm the sleeps are only coarser.
        }
    }

    /// <summary>
    /// Sleeps until one frame at <paramref name="fpsCap"/> has passed since
    /// <paramref name="frameStart"/> (UTC), or at the idle rate when nothing is
    /// <paramref name="animating"/>. A frame that already overran returns at once.
    /// </summary>
    public void EndFrame(DateTime frameStart, int fpsCap, bool animating)
    {
        var fps = Math.Max(1, animating ? fpsCap : Math.Min(fpsCap, IdleFps));
        var left = frameStart + TimeSpan.FromSeconds(1.0 / fps) - DateTime.UtcNow;
        if (left > TimeSpan.Zero) Thread.Sleep(left);
    }

    public void Dispose()
    {
        if (!_highResolution) return;
        _highResolution = false;
        timeEndPeriod(1);
    }

    [DllImport("winmm.dll")]
    private static extern uint timeBeginPeriod(uint milliseconds);

    [DllImport("winmm.dll")]
    private static extern uint timeEndPeriod(uint milliseconds);
}
