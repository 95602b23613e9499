using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Alvemex.Core.Diagnostics;

/// <summary>
/// Writes a captured frame to disk for eyes-on triage of renderer failures.
/// A numeric "did pixels change" check proves nothing when the failure is that
/// the result looks wrong.
///
/// Scope, stated here once: this proves a VISUAL state existed (the shape was
/// somewhere other than where it began) or did not. It does NOT prove temporal
/// smoothness, seam-free motion, or absence of flicker - those are properties
/// of how the frames were produced, and must be established from the technique
/// and the code rather than asserted from an image.
/// </summary>
public static class FrameDump
{
    /// <summary>
    /// Copies a top-down BGRA buffer whose rows may be padded (stride at least width*4) into a
    /// bitmap and saves it as PNG. Returns false on bad dimensions, a short buffer, or any write
    /// failure, and never throws.
    /// </summary>
    public static unsafe bool SavePng(ReadOnlySpan<byte> bgra, int width, int height, int stride, string path)
    {
        if (width <= 0 || height <= 0 || stride < width * 4)
        {
            return false;
        }

        // The last row needs only width*4 bytes, not a full stride. For example, height 2, stride
        // 32, width 4 gives 1*32+16 = 48 bytes minimum. The long arithmetic keeps a large frame
        // from overflowing int.
        if (bgra.Length < ((long)(height - 1)) * stride + width * 4L)
        {
            return false;
        }

        try
        {
            // Format32bppRgb ignores the fourth byte, so garbage alpha in the capture cannot make
            // the PNG transparent.
            using (Bitmap bmp = new(width, height, PixelFormat.Format32bppRgb))
            {
                BitmapData data = bmp.LockBits(
                    new Rectangle(0, 0, width, height),
                    ImageLockMode.WriteOnly, bmp.PixelFormat);
                try
                {
                    fixed (byte* src = &MemoryMarshal.GetReference(bgra))
                    {
                        // Copies row by row because the source stride and the bitmap's own stride
                        // can differ. Only width*4 bytes go per row, so padding is never copied.
                        for (int y = 0; y < height; y++)
                        {
                            Buffer.MemoryCopy(
                                (void*)((nint)src + (nint)((long)y * stride)),
                                (void*)(data.Scan0 + (nint)((long)y * data.Stride)),
                                width * 4L, width * 4L);
                        }
                    }
                }
                finally
                {
                    // Unlocks before saving, since the bitmap cannot be saved while its bits are
                    // locked.
                    bmp.UnlockBits(data);
                }

                string? dir = Path.GetDirectoryName(path);
                // A bare file name has an empty directory part, which CreateDirectory would
                // reject.
                if (dir is { Length: > 0 })
                {
                    Directory.CreateDirectory(dir);
                }

                bmp.Save(path, ImageFormat.Png);
            }

            return true;
        }
        catch
        {
            // A refused write is "not verified", never a crash inside a
            // verification path.
            return false;
        }
    }
}
