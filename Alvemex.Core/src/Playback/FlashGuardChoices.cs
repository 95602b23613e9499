/*
 * Maps the three stored accessibility fields to one user-facing flash choice and back, and
 * supplies the texts shown for it. For Off, Warn, Pause and Skip, Read returns the choice that
 * Write stored. Note describes a Skip with no playlist running as falling back to a pause.
 */
namespace Alvemex.Core.Playback;

public static class FlashGuardChoices
{
	public const string Question = "When a wallpaper flashes more than three times a second";

	public static string Label(FlashGuardChoice choice)
	{
		return choice switch
		{
			FlashGuardChoice.Off => "Don't check for flashing",
			FlashGuardChoice.Warn => "Warn me, keep playing",
			FlashGuardChoice.Skip => "Skip to the next wallpaper",
			_ => "Pause it and tell me",
		};
	}

	public static FlashGuardChoice Read(AccessibilitySettings a)
	{
		// Checks run in priority order: a disabled guard reads as Off whatever the other fields
		// hold, and Warn wins over a set skip flag.
		if (!a.FlashGuard)
		{
			return FlashGuardChoice.Off;
		}
		if (a.OnFlashing == PauseAction.Warn)
		{
			return FlashGuardChoice.Warn;
		}
		if (!a.SkipFlashingWallpaper)
		{
			return FlashGuardChoice.Pause;
		}
		return FlashGuardChoice.Skip;
	}

	public static AccessibilitySettings Write(AccessibilitySettings a, FlashGuardChoice choice)
	{
		// Skip stores OnFlashing as Pause, which matches the pause fallback used when no playlist
		// is running.
		return a with
		{
			FlashGuard = (choice != FlashGuardChoice.Off),
			OnFlashing = ((choice == FlashGuardChoice.Warn) ? PauseAction.Warn : PauseAction.Pause),
			SkipFlashingWallpaper = (choice == FlashGuardChoice.Skip)
		};
	}

	public static string Note(FlashGuardChoice choice, bool playlistRunning)
	{
		return choice switch
		{
			FlashGuardChoice.Off => "Flashing content will play like anything else. Nothing will warn you.", 
			FlashGuardChoice.Warn => "The wallpaper keeps playing; the warning appears above the player.", 
			FlashGuardChoice.Skip => playlistRunning ? "The next wallpaper in the playlist takes over." : "No playlist is running, so there is nothing to skip to — it will pause instead and tell you.", 
			_ => "Playback stops on the last frame and the warning appears above the player.", 
		};
	}

	public static string Warning(bool stillPlaying)
	{
		// A true stillPlaying picks the warn-only text; false gives the stopped-playback text,
		// which names trimming or playing anyway as options.
		if (!stillPlaying)
		{
			return "Playback stopped: this wallpaper flashes more than three times a second (WCAG 2.3.1). Trim past the flashing part, or play it anyway.";
		}
		return "This wallpaper flashes more than three times a second (WCAG 2.3.1). It is still playing, because Settings is set to warn only.";
	}
}
