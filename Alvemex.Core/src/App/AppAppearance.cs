namespace Alvemex.Core.App;

/// <summary>The window chrome's colour scheme: follow Windows, or hold light or dark regardless.</summary>
public enum AppThemeMode
{
    /// <summary>Follow Windows' own app-mode setting.</summary>
    System,
    /// <summary>Always the light scheme.</summary>
    Light,
    /// <summary>Always the dark scheme.</summary>
    Dark
}

/// <summary>
/// How the app's windows look to the eye – today just their colour scheme.
/// </summary>
public sealed record AppAppearanceSettings
{
    /// <summary>How the app's windows' colours are chosen.</summary>
    public AppThemeMode Theme { get; init; } = AppThemeMode.System;
}
