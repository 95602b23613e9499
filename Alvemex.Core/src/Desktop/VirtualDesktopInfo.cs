namespace Alvemex.Core.Desktop;

/// <summary>One Windows virtual desktop: its identity and the name Task View shows for it.</summary>
public sealed record VirtualDesktopInfo
{
    /// <summary>The desktop's identity, stable for as long as the desktop exists.</summary>
    public required Guid Id { get; init; }

    /// <summary>The name the person gave it, or "Desktop n" as Windows calls an unnamed one.</summary>
    public required string Name { get; init; }
}
