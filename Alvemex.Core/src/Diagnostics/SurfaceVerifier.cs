using System.Runtime.InteropServices;

namespace Alvemex.Core.Diagnostics;

/// <summary>
/// Samples the composited screen directly.
///
/// This exists because several renderer defects were invisible to every other
/// check this project had. Pipeline telemetry reported a clean, attached,
/// zero-latency wallpaper while the desktop was plainly black - the surface was
/// present and almost empty. Only looking at pixels ranked the failure
/// correctly. DirectComposition flip surfaces bypass the software present path,
/// so there is no bitmap to fold telemetry into even when that path had been
/// wired, which it never was.
///
/// Sampling the screen rather than the window's own back buffer is deliberate:
/// it is what the user sees, and it cannot be fooled by a renderer that is
/// drawing frames into a buffer nothing is presenting. The cost is that the
/// composited result includes anything above the wallpaper, so callers that
/// need to attribute what they see must also look at Win32 state.
/// </summary>
public static class SurfaceVerifier
{
    private const uint WM_COMMAND = 0x0111;

    // Shell tray commands: minimise every window, and undo that.
    private const int MIN_ALL = 0x1A3;
    private const int MIN_ALL_UNDO = 0x1A0;

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint hwnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hwnd, nint hdc);

    [DllImport("gdi32.dll")]
    private static extern uint GetPixel(nint hdc, int x, int y);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessageW(nint hwnd, uint msg, nint wParam, nint lParam);

    /// <summary>One screen pixel, or (-1,-1,-1) if the DC could not be read.</summary>
    public static Rgb SamplePixel(int x, int y)
    {
        // GetDC(0) is the whole screen's DC, so it reads the composited desktop in virtual-screen
        // coordinates.
        nint hdc = GetDC(nint.Zero);
        if (hdc == nint.Zero)
        {
            return new Rgb(-1, -1, -1);
        }

        try
        {
            // A point outside the DC's clip region also returns CLR_INVALID and is reported as
            // unreadable.
            uint colour = GetPixel(hdc, x, y);

            // CLR_INVALID. A valid black is 0x00000000.
            return colour == 0xFFFFFFFF ? new Rgb(-1, -1, -1) : new Rgb((int)(colour & 0xFF), (int)((colour >> 8) & 0xFF), (int)((colour >> 16) & 0xFF));
        }
        finally
        {
            _ = ReleaseDC(nint.Zero, hdc);
        }
    }

    /// <summary>
    /// Samples a small grid inside a region rather than a single pixel. One
    /// coincidental black pixel should not be able to sink a whole-wallpaper
    /// check, and one non-black one should not be needed to pass it.
    /// Unreadable pixels stay in the list as (-1,-1,-1).
    /// </summary>
    public static IReadOnlyList<Rgb> SampleGrid(int x, int y, int width, int height, int steps = 3)
    {
        List<Rgb> samples = new();
        for (int ix = 1; ix <= steps; ix++)
        {
            for (int iy = 1; iy <= steps; iy++)
            {
                // Samples at interior fractions only, never the region's edges. steps 3 over width
                // 400 gives x offsets 100, 200 and 300, for 9 samples in all. steps 0 or less
                // yields an empty list.
                int sx = x + (width * ix / (steps + 1));
                int sy = y + (height * iy / (steps + 1));
                samples.Add(SamplePixel(sx, sy));
            }
        }

        return samples;
    }

    /// <summary>
    /// Sampling over a desktop nobody can see. Minimising every window leaves
    /// the wallpaper layer bare, so the colour sample cannot pass on the
    /// strength of anything it had not earned. It does not defeat a renderer
    /// that redraws on schedule and never learns that its layer went away, so
    /// callers still observe afterwards that their own surface is marked
    /// visible rather than trusting the sample alone.
    /// </summary>
    public static IReadOnlyList<Rgb> SampleWithDesktopExposed(int x, int y, int width, int height, int steps = 3, int settleMs = 1200)
    {
        nint tray = Alvemex.Core.Interop.Win32.FindWindowExW(nint.Zero, nint.Zero, "Shell_TrayWnd", null);
        // Tracks whether the minimise was sent, so the undo is issued only for a minimise this
        // call caused.
        bool exposed = false;
        try
        {
            if (tray != nint.Zero)
            {
                // If the taskbar window is not found, sampling still proceeds, over whatever is on
                // screen.
                _ = SendMessageW(tray, WM_COMMAND, MIN_ALL, nint.Zero);
                exposed = true;

                // The shell animates the minimise; sampling mid-animation
                // reads half-hidden windows and passes for the wrong reason.
                Thread.Sleep(settleMs);
            }

            return SampleGrid(x, y, width, height, steps);
        }
        finally
        {
            // Restores the windows even when sampling throws.
            if (exposed && tray != nint.Zero)
            {
                _ = SendMessageW(tray, WM_COMMAND, MIN_ALL_UNDO, nint.Zero);
            }
        }
    }

    /// <summary>
    /// Whether every sample is close to one expected colour.
    ///
    /// A white surface and an unpainted surface both read as non-black, so a
    /// plain "not black" check passes on a scene that was never drawn.
    /// Comparing near a known value closes that hole. Unreadable samples
    /// never count as a match.
    ///
    /// Requires most samples, not all, because the desktop can show through at
    /// a non-fullscreen composition border and one miss should not sink a pass.
    /// </summary>
    public static bool MatchesColour(IReadOnlyList<Rgb> samples, Rgb expected, double tolerance = 30, double requiredFraction = 0.6)
    {
        if (samples.Count == 0)
        {
            return false;
        }

        // The R >= 0 check excludes the (-1,-1,-1) unreadable marker.
        double near = samples.Count(s => s.R >= 0 && s.DistanceTo(expected) <= tolerance);
        // With 9 samples and 0.6, at least 6 must be near the expected colour (5/9 is about 0.56).
        return near / samples.Count >= requiredFraction;
    }

    /// <summary>
    /// Whether two sample sets differ - "something moved on screen". This is the
    /// check that catches a render path that has fallen behind but went on
    /// presenting the last frame it had: every process is alive, every surface
    /// is attached, and the only symptom is that nothing animates. Spotting it
    /// needs two readings of the same place, which is why single-shot checks
    /// never caught it.
    ///
    /// The sample sets must be the same length and from the same positions; a
    /// mismatch is "not comparable" and reads as no change.
    /// </summary>
    public static bool DiffersFrom(IReadOnlyList<Rgb> samples, IReadOnlyList<Rgb> reference, double minAverageDistance = 25)
    {
        // Compares index by index, so the two lists must come from the same grid call with the
        // same arguments.
        if (samples.Count == 0 || samples.Count != reference.Count)
        {
            return false;
        }

        double total = 0;
        for (int i = 0; i < samples.Count; i++)
        {
            total += samples[i].DistanceTo(reference[i]);
        }

        // Uses the average over all samples: one heavily changed pixel among 9 needs a distance of
        // 225 or more on its own to pass the default 25.
        return total / samples.Count >= minAverageDistance;
    }
}
