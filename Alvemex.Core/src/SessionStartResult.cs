using Alvemex.Core.Desktop;

namespace Alvemex.Core;

/// <summary>
/// Outcome of starting a single monitor's wallpaper session.
/// </summary>
/// <remarks>
/// <see cref="WindowHandles"/> may be empty even on success; <see cref="Topology"/>
/// is optional.
/// </remarks>
public sealed record SessionStartResult(
    bool Success,
    string? Message,
    ShellTopology? Topology = null,
    IReadOnlyList<nint>? WindowHandles = null,
    IReadOnlyList<MonitorInfo>? Monitors = null)
{
    /// <summary>First window handle, or zero when there is none.</summary>
    public nint PrimaryWindowHandle =>
        WindowHandles is { Count: > 0 } list ? list[0] : IntPtr.Zero;
}
