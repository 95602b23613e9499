namespace Alvemex.Core.Library;

/// <summary>
/// What the update feed says is the newest Alvemex: a small JSON document
/// <c>{"version", "installer", "sha256", "notes"}</c>, where <c>installer</c> is the address of
/// the installer and <c>sha256</c> its hash in hex.
/// </summary>
public sealed record AppRelease(string Version, string InstallerUrl, string Sha256, string? Notes);
