namespace Alvemex.Core.Playback;

/// <summary>
/// The flash guard's four settings, in the order the settings combo lists them (its index is cast
/// to this). Preview is no setting: it stands for "nothing chosen yet" and writes as Pause.
/// </summary>
public enum FlashGuardChoice
{
    Off,
    Warn,
    Skip,
    Pause,
    Preview,
}
