namespace Alvemex.Core.Library;

/// <summary>
/// A newer Alvemex, downloaded, verified and waiting in <see cref="AppUpdater.Directory"/>
/// for the person to install it.
/// </summary>
/// <param name="Version">The version it installs.</param>
/// <param name="Notes">What the release says about itself, when it says anything.</param>
/// <param name="InstallerPath">The staged installer.</param>
/// <param name="Sha256">The installer's sha256 as the feed gave it, checked again before it is started.</param>
public sealed record PendingUpdate(string Version, string? Notes, string InstallerPath, string Sha256);
