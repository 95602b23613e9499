namespace Alvemex.Core.Desktop;

/// <summary>One window as diagnostics describe it: handle, class, title and visibility.</summary>
public readonly record struct WindowInfo(nint Handle, string ClassName, string Title, bool IsVisible)
{
    public override string ToString() =>
        $"0x{Handle:X} {ClassName}{(Title.Length > 0 ? $" \"{Title}\"" : "")}{(IsVisible ? "" : " (hidden)")}";
}
