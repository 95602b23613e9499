namespace Alvemex.App;

/// <summary>
/// The window's pages, in the order of the tabs across its top.
/// </summary>
public enum Nav
{
    Workshop,
    Library,
    Screens,
    Settings,
}
