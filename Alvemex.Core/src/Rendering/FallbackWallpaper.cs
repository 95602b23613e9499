using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Alvemex.Core.Rendering;

/// <summary>
/// What an arrangement that cannot be shown draws in its place: a plain field with a
/// red crane and a short message. Never empty, because empty reads as failure.
/// </summary>
public static class FallbackWallpaper
{
    /// <summary>
    /// Ink fills the wings and head of the drawn crane.
    /// </summary>
    private static readonly Color Ink = Color.FromArgb(225, 43, 36);
    private static readonly Color Background = Color.FromArgb(20, 20, 22);
    private static readonly Color Text = Color.FromArgb(236, 236, 240);
    private static readonly Color Muted = Color.FromArgb(154, 154, 166);

    /// <summary>Cached: the crane image is loaded once.</summary>
    private static Bitmap? _crane;
    /// <summary>
    /// Set before the load is tried, so a missing or unreadable file is looked for only once and
    /// later calls return null without going to disk.
    /// </summary>
    private static bool _craneLooked;

    /// The headline: a plea to set a wallpaper, or why the chosen one was set aside.
    public static string MessageFor(string? setAside) =>
        string.IsNullOrWhiteSpace(setAside)
            ? "Please set a wallpaper"
            : $"“{setAside}” was set aside because it flashes";

    public static string? HintFor(string? setAside) =>
        string.IsNullOrWhiteSpace(setAside)
            ? "Open Alvemex and choose one from your library"
            : "Choose another, or crop and trim past the flashing part";

    public static DecodedImage Render(int width, int height, string message, string? hint = null)
    {
        // A zero or negative size becomes 1, so the Bitmap below is always given a size of at
        // least 1x1.
        width = Math.Max(1, width);
        height = Math.Max(1, height);

        using var canvas = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(canvas))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.Clear(Background);

            // At 1920x1080 the shorter side is 1080, so the crane is 237.6 px tall, the headline
            // font is 34.56 px and the detail font is 22.68 px.
            var min = Math.Min(width, height);
            var craneSize = min * 0.22f;
            var cx = width / 2f;
            // The crane's top sits 0.85 crane-heights above the vertical centre. At a height of
            // 1080 that is 540 - 201.96 = 338.04.
            var craneTop = height / 2f - craneSize * 0.85f;

            if (LoadCrane() is { } crane)
            {
                // Drawn at the image's own aspect, never stretched.
                var craneWidth = craneSize * ((float)crane.Width / crane.Height);
                g.DrawImage(
                    crane, cx - craneWidth / 2f, craneTop, craneWidth, craneSize);
            }
            else
                DrawCrane(g, cx, craneTop, craneSize);

            using var headline = new Font("Segoe UI", min * 0.032f, FontStyle.Regular, GraphicsUnit.Pixel);
            using var detail = new Font("Segoe UI", min * 0.021f, FontStyle.Regular, GraphicsUnit.Pixel);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near };
            using var headlineBrush = new SolidBrush(Text);
            using var detailBrush = new SolidBrush(Muted);

            var wrapTo = width * 0.8f;
            // Text starts a quarter crane-height below the crane's bottom edge. With the numbers
            // above that is 338.04 + 297 = 635.04.
            var textTop = craneTop + craneSize * 1.25f;
            message = Shorten(message, 90);
            var messageRect = new RectangleF(width * 0.1f, textTop, wrapTo, min * 0.3f);
            g.DrawString(message, headline, headlineBrush, messageRect, format);

            if (!string.IsNullOrWhiteSpace(hint))
            {
                // The headline is measured with the same width, box and format it was drawn with.
                // A headline that wraps onto two lines therefore pushes the hint down, and a gap
                // of 0.022 of the shorter side is kept between them.
                var messageSize = g.MeasureString(message, headline, new SizeF(wrapTo, min * 0.3f), format);
                var hintRect = new RectangleF(width * 0.1f, messageRect.Top + messageSize.Height + min * 0.022f, wrapTo, min * 0.2f);
                g.DrawString(hint, detail, detailBrush, hintRect, format);
            }
        }
        return ToBgra(canvas);
    }

    /// <summary>
    /// The red crane drawn by hand when the image is missing: two wings swept up from the
    /// shoulders, a darker body between them, and the head on the left.
    /// </summary>
    private static void DrawCrane(Graphics g, float cx, float top, float size)
    {
        using var brush = new SolidBrush(Ink);
        using var neck = new SolidBrush(Color.FromArgb(160, 24, 20)); // a darker red for the body

        var w = size;
        var h = size * 0.82f;
        var bottom = top + h;
        var shoulder = top + h * 0.55f;

        var leftWing = new[] { new PointF(cx - w * 0.5f, shoulder - h * 0.18f), new PointF(cx - w * 0.06f, shoulder), new PointF(cx - w * 0.22f, bottom) };
        var rightWing = new[] { new PointF(cx + w * 0.5f, shoulder - h * 0.18f), new PointF(cx + w * 0.06f, shoulder), new PointF(cx + w * 0.22f, bottom) };
        g.FillPolygon(brush, leftWing);
        g.FillPolygon(brush, rightWing);

        var neckPts = new[] { new PointF(cx, shoulder - h * 0.62f), new PointF(cx + w * 0.13f, bottom), new PointF(cx - w * 0.13f, bottom) };
        g.FillPolygon(neck, neckPts);

        var head = new[]
        {
            new PointF(cx - w * 0.34f, shoulder - h * 0.42f),
            new PointF(cx - w * 0.05f, shoulder - h * 0.05f),
            new PointF(cx - w * 0.13f, shoulder + h * 0.06f),
            new PointF(cx - w * 0.4f, shoulder - h * 0.34f),
        };
        g.FillPolygon(brush, head);
    }

    private static Bitmap? LoadCrane()
    {
        if (_craneLooked)
            return _crane;
        // Once this flag is set, a failed load is never retried for the life of the process.
        _craneLooked = true;
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "alvemex-crane.png");
            if (File.Exists(path))
                _crane = new Bitmap(path);
        }
        catch
        {
            _crane = null;
        }
        return _crane;
    }

    private static string Shorten(string text, int max) =>
        text.Length <= max ? text : text[..(max - 1)].TrimEnd() + "…";

    /// <summary>BGRA8 with straight alpha, as the canvas holds it; the fallback is opaque.</summary>
    private static DecodedImage ToBgra(Bitmap canvas)
    {
        var rect = new Rectangle(0, 0, canvas.Width, canvas.Height);
        var data = canvas.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            // Rows are copied whole, including any stride padding, and the stride is handed on so
            // readers step rows by it.
            var pixels = new byte[data.Stride * canvas.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            return new DecodedImage(pixels, canvas.Width, canvas.Height, data.Stride);
        }
        finally
        {
            // Unlocking happens in finally, so the bitmap is released even if the copy throws. The
            // caller's using then disposes the canvas.
            canvas.UnlockBits(data);
        }
    }
}
