using Alvemex.Core.Interop;

namespace Alvemex.Core.Desktop;

/// <summary>
/// Reparents our window into the Progman/WorkerW host and decides whether it
/// actually stayed there.
/// </summary>
public static class DesktopAttach
{
    public static bool Attach(nint hwnd, ShellTopology topology)
    {
        // Returns true only if the window ends up parented to the chosen host. The style is
        // changed before SetParent and is not restored on a later failure.
        if (hwnd == nint.Zero || !Win32.IsWindow(hwnd))
        {
            return false;
        }

        if (!topology.IsUsable)
        {
            return false;
        }

        // Must choose the same host as IsStillAttached, or a successful attach would later read as
        // detached.
        nint target = topology.IsRaisedDesktop ? topology.Progman : topology.WorkerW;
        if (target == nint.Zero)
        {
            return false;
        }

        long style = Win32.GetStyle(hwnd);

        // A child window cannot be activated and should not draw its own
        // frame - with WS_CAPTION still set, Windows paints a caption/border
        // inside this rect.
        Win32.SetWindowLongPtrW(
            hwnd,
            Win32.GWL_STYLE,
            (nint)((style & ~(Win32.WS_POPUP | Win32.WS_CAPTION)) | Win32.WS_CHILD));

        nint previous = Win32.SetParent(hwnd, target);

        // A zero return with an empty previous parent looks like failure but
        // is not: that is how SetParent reports a top-level window acquiring
        // its first parent. Treating all zeros as failure rejected a wallpaper
        // that was in fact attached.
        if (previous == nint.Zero && Win32.GetParent(hwnd) != target)
        {
            return false;
        }

        // Frames are composed into the virtual screen, and the window is positioned
        // relative to the true (negative-origin) virtual-screen origin. Never
        // assume 0,0.
        _ = Win32.SetWindowPos(
            hwnd,
            nint.Zero,
            topology.VirtualX,
            topology.VirtualY,
            topology.VirtualWidth,
            topology.VirtualHeight,
            Win32.SWP_SHOWWINDOW | Win32.SWP_NOACTIVATE | Win32.SWP_NOZORDER | Win32.SWP_FRAMECHANGED);

        // Placing hwnd after DefView in Z-order puts it directly below the icon layer.
        if (topology.IsRaisedDesktop && topology.DefView != nint.Zero)
        {
            // Keep our surface directly below the desktop icon layer.
            _ = Win32.SetWindowPos(hwnd, topology.DefView, 0, 0, 0, 0,
                Win32.SWP_NOACTIVATE | Win32.SWP_NOMOVE | Win32.SWP_NOSIZE);

            // The shell's WorkerW goes to the bottom so it cannot cover us.
            if (topology.WorkerW != nint.Zero)
            {
                _ = Win32.SetWindowPos(topology.WorkerW, Win32.HWND_BOTTOM, 0, 0, 0, 0,
                    Win32.SWP_NOACTIVATE | Win32.SWP_NOMOVE | Win32.SWP_NOSIZE);
            }
        }

        // Re-reads the parent, since shell activity between the calls can undo the reparent.
        return Win32.GetParent(hwnd) == target;
    }

    public static void Detach(nint hwnd)
    {
        if (hwnd == nint.Zero || !Win32.IsWindow(hwnd))
        {
            return;
        }

        _ = Win32.SetParent(hwnd, nint.Zero);
        // Back to the popup style Attach took away, so the window is top-level again.
        Win32.SetWindowLongPtrW(hwnd, Win32.GWL_STYLE, (nint)((Win32.GetStyle(hwnd) & ~Win32.WS_CHILD) | Win32.WS_POPUP));
    }

    /// <summary>
    /// Whether our surface is still attached to the expected host and still
    /// visible.
    /// </summary>
    public static bool IsStillAttached(nint hwnd, ShellTopology topology)
    {
        if (hwnd == nint.Zero || !Win32.IsWindow(hwnd))
        {
            return false;
        }

        nint expectedParent = topology.IsRaisedDesktop ? topology.Progman : topology.WorkerW;
        // Both conditions are required. Z-order displacement is not checked here; see
        // IsAboveDesktopLayer.
        return Win32.GetParent(hwnd) == expectedParent && Win32.IsWindowVisible(hwnd);
    }

    /// <summary>
    /// Whether our surface has been displaced above the desktop icon layer.
    ///
    /// "Attached" and "visible" both stay true while this happens, so neither
    /// of those checks can see it.
    ///
    /// The Z-order condition is unambiguous rather than approximate: walking
    /// Progman's children downward from the top, DefView must be reached before
    /// anything of ours is. GetTopWindow is deliberately not used - it reports
    /// the top of the whole thread and would attribute an unrelated window to
    /// DefView's layer. The walk is bounded, and reaching neither window reads
    /// as not displaced.
    /// </summary>
    public static bool IsAboveDesktopLayer(nint hwnd, ShellTopology topology)
    {
        // Only the raised-desktop layout places us alongside DefView under Progman; any other
        // layout always reads as not displaced.
        if (hwnd == nint.Zero || !topology.IsRaisedDesktop)
        {
            return false;
        }

        if (topology.Progman == nint.Zero || topology.DefView == nint.Zero)
        {
            return false;
        }

        nint current = Win32.GetWindow(topology.Progman, Win32.GW_CHILD);
        // Capped at 64 siblings, so a cyclic or very long chain cannot hang the check.
        for (int step = 0; current != nint.Zero && step < 64; current = Win32.GetWindow(current, Win32.GW_HWNDNEXT), step++)
        {
            if (current == hwnd)
            {
                return true;
            }

            if (current == topology.DefView)
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Puts our surface back below the desktop icon layer when it has been
    /// found above it.
    ///
    /// A no-op unless the problem is actually present.
    /// </summary>
    public static bool RepairZOrder(nint hwnd, ShellTopology topology)
    {
        // Returns true only when a repair was attempted; the SetWindowPos result is not checked.
        if (!IsAboveDesktopLayer(hwnd, topology))
        {
            return false;
        }

        // DefView is left in place: the icons are not the problem.
        _ = Win32.SetWindowPos(
            hwnd,
            topology.DefView,
            0,
            0,
            0,
            0,
            Win32.SWP_NOACTIVATE | Win32.SWP_NOMOVE | Win32.SWP_NOSIZE);

        return true;
    }

    /// <summary>
    /// Enumerates Progman's children from the top of Z-order, for diagnostics
    /// only.
    /// </summary>
    public static IReadOnlyList<WindowInfo> DescribeDesktopZOrder(ShellTopology topology, int max = 20)
    {
        List<WindowInfo> order = new();
        if (topology.Progman == nint.Zero)
        {
            return order;
        }

        // Stops at max entries, 20 by default, so a long sibling list cannot grow the output
        // without bound.
        for (nint current = Win32.GetWindow(topology.Progman, Win32.GW_CHILD);
            current != nint.Zero && order.Count < max;
            current = Win32.GetWindow(current, Win32.GW_HWNDNEXT))
        {
            order.Add(ShellTopology.Describe(current));
        }

        return order;
    }
}
