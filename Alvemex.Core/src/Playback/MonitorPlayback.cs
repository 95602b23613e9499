/*
 * ToString joins MonitorId, the lowercased mode, an optional "muted" and any reason in
 * parentheses.
 */
namespace Alvemex.Core.Playback;

public readonly record struct MonitorPlayback(string MonitorId, PlaybackMode Mode, bool Muted, string? Reason = null)
{
	public override string ToString()
	{
		return MonitorId + ": " + Mode.ToString().ToLowerInvariant() + (Muted ? " muted" : "") + ((Reason == null) ? "" : (" (" + Reason + ")"));
	}
}
