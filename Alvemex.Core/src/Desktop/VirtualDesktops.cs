using System.Diagnostics;
using Microsoft.Win32;

namespace Alvemex.Core.Desktop;

/// <summary>
/// The Windows virtual desktops and which one is in front, read from what Explorer keeps in the
/// registry.
/// </summary>
/// <remarks>
/// Explorer writes every desktop's identity to <c>VirtualDesktopIDs</c> (16 bytes each, in Task
/// View order), the one in front to <c>CurrentVirtualDesktop</c>, and a name the person gave to
/// <c>Desktops\{id}\Name</c>. Windows 10 keeps the current one per logon session under
/// <c>SessionInfo\{session}</c> instead; both places are read. The COM interface behind Task View
/// changes between Windows builds, and the registry does not.
/// </remarks>
public static class VirtualDesktops
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Explorer\VirtualDesktops";
    private const string SessionKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\SessionInfo\{0}\VirtualDesktops";

    /// <summary>
    /// Every virtual desktop in Task View order. Empty when the person has never made a second
    /// desktop, because Explorer writes nothing until then.
    /// </summary>
    public static IReadOnlyList<VirtualDesktopInfo> List()
    {
        using var key = Registry.CurrentUser.OpenSubKey(Key);
        if (key?.GetValue("VirtualDesktopIDs") is not byte[] ids) return Array.Empty<VirtualDesktopInfo>();
        var desktops = new List<VirtualDesktopInfo>(ids.Length / 16);
        for (var i = 0; i + 16 <= ids.Length; i += 16)
        {
            var id = new Guid(ids.AsSpan(i, 16));
            // An unnamed desktop is shown by Windows as "Desktop" and its place in the list.
            using var named = key.OpenSubKey(@"Desktops\" + id.ToString("B"));
            var name = named?.GetValue("Name") as string;
            desktops.Add(new VirtualDesktopInfo
            {
                Id = id,
                Name = string.IsNullOrWhiteSpace(name) ? $"Desktop {desktops.Count + 1}" : name,
            });
        }
        return desktops;
    }

    /// <summary>
    /// The desktop in front now, or null when Windows has not recorded one (a single desktop that
    /// was never switched away from).
    /// </summary>
    public static Guid? Current()
    {
        using (var key = Registry.CurrentUser.OpenSubKey(Key))
        {
            if (key?.GetValue("CurrentVirtualDesktop") is byte[] { Length: 16 } current) return new Guid(current);
        }
        using var me = Process.GetCurrentProcess();
        using var session = Registry.CurrentUser.OpenSubKey(string.Format(SessionKey, me.SessionId));
        return session?.GetValue("CurrentVirtualDesktop") is byte[] { Length: 16 } older ? new Guid(older) : null;
    }
}
