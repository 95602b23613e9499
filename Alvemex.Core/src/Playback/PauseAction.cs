namespace Alvemex.Core.Playback;

/// <summary>
/// What a condition does to playback. <see cref="PlaybackPolicy"/> takes the strongest of the
/// actions in force, so the values rise from KeepRunning to Stop; Warn keeps playing and must
/// sort below Pause.
/// </summary>
public enum PauseAction
{
    KeepRunning,
    Warn,
    Mute,
    Pause,
    Stop,
}
