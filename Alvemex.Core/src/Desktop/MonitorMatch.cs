namespace Alvemex.Core.Desktop;

/// <summary>How well a monitor was matched to a saved key.</summary>
public enum MonitorMatch
{
    None,
    Exact,
    SameDevice,
}
