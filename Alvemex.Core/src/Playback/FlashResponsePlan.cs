/*
 * Decides the response once flashing trips: it pauses unless a skip was requested and a playlist
 * is running, and returns an explanation string with each outcome.
 */
namespace Alvemex.Core.Playback;

public static class FlashResponsePlan
{
	public static (FlashOutcome Outcome, string Explanation) Decide(bool skipRequested, bool playlistRunning)
	{
		if (!skipRequested)
		{
			return (FlashOutcome.Pause, "content flashes beyond the WCAG limit; playback paused");
		}
		if (!playlistRunning)
		{
			return (FlashOutcome.Pause, "content flashes beyond the WCAG limit; there is no playlist to skip to, so playback paused instead");
		}
		return (FlashOutcome.SkipToNext, "content flashes beyond the WCAG limit; skipping to the next wallpaper");
	}
}
