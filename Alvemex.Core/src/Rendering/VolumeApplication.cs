namespace Alvemex.Core.Rendering;

/// <summary>
/// What volume and mute were last applied to a browser's audio sessions, so the same values are
/// not pushed through every process again. An application that reached no session is not
/// remembered as done: the page may not have opened its audio yet.
/// </summary>
public sealed class VolumeApplication
{
    private bool _recorded;
    private double _volume;
    private bool _muted;
    private int _sessions;

    /// <summary>Whether these values differ from the last ones that reached a session.</summary>
    public bool ShouldApply(double volume, bool muted)
        => !_recorded || _sessions == 0 || volume != _volume || muted != _muted;

    /// <summary>Records an application and how many sessions it reached.</summary>
    public void Record(double volume, bool muted, int sessions)
    {
        _recorded = true;
        _volume = volume;
        _muted = muted;
        _sessions = sessions;
    }

    /// <summary>Forgets the last application, so the next one always goes through.</summary>
    public void Forget()
    {
        _recorded = false;
        _sessions = 0;
    }
}
