namespace Alvemex.Core.Screensaver;

/// <summary>Decides whether the mouse movement this instant is meant to dismiss.</summary>
/// <remarks>
/// The first reading is taken to be the mouse resting where it was, so this cannot
/// be answered by comparing one reading with the previous one: just starting the
/// saver moves the mouse, which would close it before it opened.
///
/// Measured from the first reading rather than stepwise, so a mouse that creeps
/// along does not dismiss the saver any more than one that jumps the same distance.
/// </remarks>
public sealed class ScreensaverInput(int threshold = 12)
{
    private bool _haveBaseline;
    private int _x, _y;

    public bool MouseMovedEnough(int x, int y)
    {
        // The first call only records where the mouse rests and never dismisses.
        if (!_haveBaseline)
        {
            _haveBaseline = true;
            _x = x;
            _y = y;
            return false;
        }

        // Compared with the first reading, not the last one, so with threshold 12 a move to 13
        // pixels on either axis dismisses, while 12 on both does not.
        return Math.Abs(x - _x) > threshold || Math.Abs(y - _y) > threshold;
    }
}
