/*
 * Computes how long remains until the clip's playable end, scaled by playback rate, and whether a
 * transition of a given length should start now.
 */
using Alvemex.Core.Rendering;

namespace Alvemex.Core.Playback;

public static class EndOfClip
{
	public static double SecondsRemaining(double position, double duration, TrimRange trim, double rate)
	{
		if (!double.IsFinite(duration) || duration <= 0.0)
		{
			return double.PositiveInfinity;
		}
		// For example, a trim end of 12 on a 10 s clip is capped to 10, so position 8 at rate 2
		// gives (10−8)/2 = 1 s.
		double end = (trim.IsUsable ? Math.Min(trim.End, duration) : duration);
		double ahead = end - position;
		if (!double.IsFinite(ahead) || ahead <= 0.0)
		{
			return 0.0;
		}
		double speed = (double.IsFinite(rate) && rate > 0.0) ? rate : 1.0;
		return ahead / speed;
	}

	public static bool Due(double position, double duration, TrimRange trim, double transitionSeconds, double rate)
	{
		if (transitionSeconds <= 0.0)
		{
			return false;
		}
		return SecondsRemaining(position, duration, trim, rate) <= transitionSeconds;
	}
}
