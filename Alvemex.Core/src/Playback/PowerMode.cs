/*
 * True only for modes 0 and 1; the unsigned cast makes negative modes false.
 */
namespace Alvemex.Core.Playback;

public static class PowerMode
{
	public static bool IsSavingPower(int mode)
	{
		return (uint)mode <= 1u;
	}
}
