using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Alvemex.App;

/// <summary>
/// Tests every line of text on screen against the colour it is painted over.
///
/// <para>
/// Text contrast needs a number and that number's formula was settled in 2008
/// (WCAG 2.x). What can still be argued about is which colour each piece of text
/// is really sitting on, and that is resolved by walking the tree the way the GPU
/// composites it: every ancestor and earlier sibling that paints a solid fill, in
/// order, nearest first, then the window itself.
/// </para>
/// </summary>
public static class ContrastCheck
{
    /// <summary>Every visible line of text on screen, with the number behind it.</summary>
    public static Report Inspect(DependencyObject root, string where)
    {
        var findings = new List<Finding>();
        var overArtwork = new List<string>();
        var checkedCount = 0;
        var skipped = 0;

        // Only TextBlocks. TextBox's text carries its own mouse-over and focus
        // brushes (and its watermark has its own inset), so its contrast against
        // "the background" is not a number this analysis can produce.
        foreach (var text in Descendants(root).OfType<TextBlock>())
        {
            // Blank, hidden and zero-sized text is skipped without being counted as either checked
            // or skipped.
            if (string.IsNullOrWhiteSpace(text.Text) || !text.IsVisible ||
                text.ActualWidth <= 0 || text.ActualHeight <= 0 ||
                CollapsedByAnAncestor(text))
            {
                continue;
            }

            var foreground = Opaque(text.Foreground);
            if (foreground is not { } fore)
            {
                // A foreground that is not a solid brush, or one that is fully transparent, cannot
                // be measured. It is counted as skipped.
                skipped++;
                continue;
            }

            // A picture behind a line of text is not a colour the luminance formula
            // can measure, so it is listed for a person to judge instead.
            if (DrawnOver(text) is { } artwork)
            {
                overArtwork.Add($"[{where}] {Trim(text.Text)}   (over {artwork})");
                continue;
            }

            if (BackgroundBehind(text) is not { } backdrop)
            {
                // Text with no colour found behind it is counted as skipped rather than reported
                // as a failure.
                skipped++;
                continue;
            }

            checkedCount++;
            // A translucent foreground is first blended over the backdrop, and the blended colour
            // is what gets measured. White text at alpha 128 over black becomes #808080, which
            // gives about 5.3:1 rather than 21:1.
            var ratio = Ratio(Flatten(fore, backdrop), backdrop);
            // Large text only has to reach 3:1; all other text has to reach 4.5:1.
            var required = IsLargeText(text) ? 3.0 : 4.5;

            // Exactly 4.50 reads as 4.50. A number that agrees with the law is not a
            // failure; rounding must not be able to turn it into one.
            if (ratio + 0.005 < required)
            {
                findings.Add(new Finding(
                    Trim(text.Text), where, ratio, required, fore, backdrop,
                    ForegroundOrigin(text)));
            }
        }

        return new Report(findings, overArtwork, checkedCount, skipped);
    }

    /// <summary>
    /// A picture drawn behind this text by a sibling painted before it or before
    /// one of its ancestors, or null when there is none.
    ///
    /// The walk stops at the first element that paints its whole bounds opaquely,
    /// because nothing behind that can show through.
    /// </summary>
    private static string? DrawnOver(TextBlock text)
    {
        if (Window.GetWindow(text) is not { } window)
        {
            return null;
        }

        Rect measured;
        try
        {
            // TransformToAncestor throws when the window is not an ancestor of the text in the
            // visual tree. That text is then treated as not being over artwork.
            measured = text.TransformToAncestor(window).TransformBounds(new Rect(text.RenderSize));
        }
        catch (InvalidOperationException)
        {
            return null;
        }

        DependencyObject node = text;
        while (true)
        {
            if (PaintsOpaquely(node))
            {
                return null; // something between this and the window already filled it
            }

            // A border or panel that paints a gradient or picture as its own background lies under
            // everything inside it. Artwork checks the element itself first, so it names that one.
            if (node is Panel { Background: not (null or SolidColorBrush) }
                or Border { Background: not (null or SolidColorBrush) })
            {
                return Artwork(node);
            }

            if (VisualTreeHelper.GetParent(node) is not { } parent)
            {
                return null;
            }

            // Siblings painted before this subtree sit underneath it; only the part
            // of them inside the parent's bounds, measured against the window, counts.
            var frame = Bounds(parent as UIElement, window);
            // IndexOf returns -1 when the node is not one of the parent's visual children, so no
            // siblings are examined.
            var index = IndexOf(parent, node);
            for (var i = 0; i < index; i++)
            {
                if (VisualTreeHelper.GetChild(parent, i) is not UIElement { IsVisible: true } sibling)
                {
                    continue;
                }

                // A picture anywhere in the sibling's tree counts, not just a
                // Border painted directly on it.
                if (Artwork(sibling) is not { } work)
                {
                    continue;
                }

                // A sibling only counts where it lies inside the parent's bounds and also overlaps
                // the text's bounds, both measured in window space.
                var shape = Rect.Intersect(Bounds(sibling, window), frame);
                if (!shape.IsEmpty && shape.IntersectsWith(measured))
                {
                    return work;
                }
            }

            node = parent;
        }
    }

    /// <summary>The solid colour a bordered thing paints, or null when it paints none.</summary>
    private static Color? SolidFill(DependencyObject node)
    {
        var brush = node switch
        {
            Panel panel => panel.Background,
            Border border => border.Background,
            _ => null
        };
        if (brush is not SolidColorBrush solid)
        {
            return null;
        }

        var fill = WithOpacity(solid);
        // A fill that ends up fully transparent counts as no fill at all.
        return fill.A > 0 ? fill : null;
    }

    /// <summary>
    /// Is <paramref name="sibling"/> underneath <paramref name="text"/> in the same
    /// panel? It is when the sibling's bounds hold the centre of the text, both
    /// measured in the parent's space.
    /// </summary>
    private static bool Behind(UIElement sibling, UIElement text, DependencyObject parent)
    {
        if (parent is not Visual ancestor)
        {
            return false;
        }

        var there = BoundsIn(sibling, ancestor);
        var here = BoundsIn(text, ancestor);
        if (there.IsEmpty || here.IsEmpty)
        {
            return false;
        }

        return there.Contains(new Point(here.Left + here.Width / 2, here.Top + here.Height / 2));
    }

    private static Rect BoundsIn(UIElement e, Visual ancestor)
    {
        try
        {
            return e.TransformToAncestor(ancestor).TransformBounds(new Rect(e.RenderSize));
        }
        catch (InvalidOperationException)
        {
            return Rect.Empty;
        }
    }

    private static int IndexOf(DependencyObject parent, DependencyObject child)
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            if (ReferenceEquals(VisualTreeHelper.GetChild(parent, i), child))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Does this element paint its whole bounds with an opaque solid fill? If it
    /// does, nothing behind it can survive. A Border or Panel without a Background
    /// paints nothing.
    /// </summary>
    private static bool PaintsOpaquely(DependencyObject node)
    {
        var brush = node switch
        {
            Panel p => p.Background,
            Border b => b.Background,
            _ => null
        };
        // Only a fully opaque solid fill can hide what lies behind it. Gradients, pictures and any
        // alpha below 255 never end the walk.
        return brush is SolidColorBrush solid && WithOpacity(solid).A >= 255;
    }

    /// <summary>What kind of picture this element draws, for the caveat; null when it draws none.</summary>
    private static string? Artwork(DependencyObject node)
    {
        static string Name(Brush p) => p switch
        {
            GradientBrush => "a gradient",
            ImageBrush => "a picture",
            _ => "a pattern"
        };

        // The element itself is checked first, then its whole subtree in depth-first order. The
        // first picture found names the kind reported.
        foreach (var candidate in new[] { node }.Concat(Descendants(node)))
        {
            if (candidate is UIElement { IsVisible: false })
            {
                continue;
            }

            var name = candidate switch
            {
                Image { Source: not null } => "a picture",
                Panel { Background: { } p } when p is not SolidColorBrush => Name(p),
                Border { Background: { } b } when b is not SolidColorBrush => Name(b),
                _ => null
            };
            if (name is not null)
            {
                return name;
            }
        }
        return null;
    }

    /// <summary>
    /// Where this text's foreground came from, and when it is inherited, from
    /// which element.
    /// </summary>
    private static string ForegroundOrigin(TextBlock text)
    {
        var source = DependencyPropertyHelper
            .GetValueSource(text, TextBlock.ForegroundProperty).BaseValueSource;
        if (source != BaseValueSource.Inherited)
        {
            return source.ToString();
        }

        for (DependencyObject? node = InheritanceParent(text); node is not null; node = InheritanceParent(node))
        {
            var held = DependencyPropertyHelper
                .GetValueSource(node, TextElement.ForegroundProperty).BaseValueSource;
            // BaseValueSource values above Inherited are local, style or template sources. The
            // first ancestor holding one of these is reported as the source of the inherited
            // value.
            if (held > BaseValueSource.Inherited)
            {
                var name = node is FrameworkElement fe && fe.Name is { Length: > 0 }
                    ? $"{node.GetType().Name} '{fe.Name}'"
                    : node.GetType().Name;
                return $"inherited from {name} ({held})";
            }
        }
        return "inherited, no ancestor holds a value";
    }

    private static DependencyObject? InheritanceParent(DependencyObject node)
        => (node as FrameworkElement)?.Parent ?? VisualTreeHelper.GetParent(node);

    /// <summary>
    /// The colour a given element has composited behind it, or null when it has
    /// not got one yet.
    /// </summary>
    public static Color? BackgroundBehind(DependencyObject start)
    {
        Color? behind = null;
        var overText = start as UIElement;

        DependencyObject node = start;
        while (VisualTreeHelper.GetParent(node) is { } parent)
        {
            // Siblings that were painted before this subtree and sit underneath
            // the text. In WPF the later child paints later, so these are
            // backdrops and lifts.
            if (overText is not null)
            {
                // This walks the earlier siblings from nearest to farthest. Each newly found fill
                // lies under what has been gathered so far, so the gathered colour is flattened
                // over the new one and never the other way round.
                for (var i = IndexOf(parent, node) - 1; i >= 0; i--)
                {
                    if (VisualTreeHelper.GetChild(parent, i) is not UIElement sibling ||
                        sibling.Visibility != Visibility.Visible)
                    {
                        continue;
                    }

                    // A sibling only counts when it contains the centre of the text. A sibling
                    // that covers just an edge of the line is ignored.
                    if (SolidFill(sibling) is { } below && Behind(sibling, overText, parent))
                    {
                        behind = behind is { } b ? Flatten(b, below) : below;
                        // Once the gathered colour is fully opaque, nothing further down can show
                        // through, so the walk stops here.
                        if (behind.Value.A >= 255)
                        {
                            return behind;
                        }
                    }
                }
            }

            if (SolidFill(parent) is { } fill)
            {
                // Everything below, already resolved, shows through the alpha.
                behind = behind is { } b ? Flatten(b, fill) : fill;
                // An opaque ancestor fill ends the search in the same way an opaque sibling does.
                if (behind.Value.A >= 255)
                {
                    return behind;
                }
            }

            node = parent;
        }

        // The window's own background is the floor.
        if (Window.GetWindow(start) is { Background: SolidColorBrush wb } && WithOpacity(wb) is { A: > 0 } floor)
        {
            // The window background is the last layer. Whatever was gathered above it is flattened
            // onto it.
            return behind is { } b ? Flatten(b, floor) : floor;
        }

        // This can be null, or still translucent when the window has no solid background. Callers
        // treat null as "cannot measure".
        return behind;
    }

    /// <summary>
    /// Is any ancestor of this element laid out with no width or no height?
    ///
    /// Then every line in it is gone, not hidden behind something, and measuring
    /// it would report failures on text nobody can see.
    /// </summary>
    private static bool CollapsedByAnAncestor(DependencyObject start)
    {
        for (DependencyObject? node = VisualTreeHelper.GetParent(start); node is not null;
             node = VisualTreeHelper.GetParent(node))
        {
            // A zero width or height anywhere up the chain means the text is laid out out of
            // sight, even though its own size may be non-zero.
            if (node is FrameworkElement { ActualWidth: <= 0 } or FrameworkElement { ActualHeight: <= 0 })
            {
                return true;
            }
        }
        return false;
    }

    private static Color? Opaque(Brush? brush) => brush is SolidColorBrush solid && WithOpacity(solid).A > 0
        ? WithOpacity(solid)
        : null;

    private static Color WithOpacity(SolidColorBrush brush)
    {
        var c = brush.Color;
        // Brush opacity scales the colour's alpha. For example, A 255 at opacity 0.5 gives 127.5,
        // which rounds to 128. Opacity outside 0..1 is clamped first.
        var a = (byte)Math.Round(c.A * Math.Clamp(brush.Opacity, 0, 1));
        return Color.FromArgb(a, c.R, c.G, c.B);
    }

    /// <summary>
    /// Source-over compositing, which is what the GPU does with an alpha-blended
    /// Border. The result is opaque when the under colour is.
    /// </summary>
    private static Color Flatten(Color over, Color under)
    {
        var a = over.A / 255.0;
        // The under colour shows through by its own alpha, in the share the over colour leaves.
        var ua = under.A / 255.0 * (1 - a);
        // Each channel is (o·a + u·ua) / (a + ua), and the alpha is a + ua. White at A 128 over
        // opaque black gives a ≈ 0.502, ua ≈ 0.498 and a channel of 128, opaque. Over a
        // translucent colour the result stays translucent, so the layers below still count.
        static byte Channel(double o, double u, double am, double um)
            => (byte)Math.Round((o * am + u * um) / (am + um));
        return Color.FromArgb(
            (byte)Math.Round((a + ua) * 255),
            Channel(over.R, under.R, a, ua),
            Channel(over.G, under.G, a, ua),
            Channel(over.B, under.B, a, ua));
    }

    /// <summary>WCAG large text: 24 px, or 18.66 px (14 pt) where it is bold.</summary>
    private static bool IsLargeText(TextBlock t)
        => t.FontSize >= 24.0 || (t.FontSize >= 18.66 && t.FontWeight.ToOpenTypeWeight() >= 600);

    /// <summary>WCAG 2.x contrast ratio, 21:1 (black on white) through 1:1.</summary>
    public static double Ratio(Color a, Color b)
    {
        double La = Luminance(a), Lb = Luminance(b);
        (double lighter, double darker) = La >= Lb ? (La, Lb) : (Lb, La);
        // The 0.05 terms keep the division finite when black has luminance 0. Black on white gives
        // 1.05 / 0.05 = 21.
        return (lighter + 0.05) / (darker + 0.05);
    }

    /// <summary>
    /// The WCAG relative luminance. The 0.04045 knee is the sRGB transfer
    /// function's own; it is not a tuning constant chosen here, it is what the
    /// standard specifies.
    /// </summary>
    private static double Luminance(Color c)
    {
        static double Channel(byte v)
        {
            var srgb = v / 255.0;
            // 12.92, 0.055, 1.055 and 2.4 are the sRGB transfer function's constants, like the
            // knee.
            return srgb <= 0.04045 ? srgb / 12.92 : Math.Pow((srgb + 0.055) / 1.055, 2.4);
        }
        // These are the sRGB channel weights for relative luminance, and they add up to 1.
        return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
    }

    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            yield return child;
            foreach (var grandchild in Descendants(child))
            {
                yield return grandchild;
            }
        }
    }

    private static string Trim(string s)
    {
        // Splitting on an empty separator array splits on all whitespace. This turns newlines and
        // runs of spaces into single spaces.
        s = string.Join(' ', s.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));
        // The result is never longer than 58 characters: longer text is cut to 55 characters plus
        // "...".
        return s.Length <= 58 ? s : s[..55] + "...";
    }

    /// <summary>
    /// A human-readable account of the inspection, so any failure can be seen
    /// without a debugger: sorted worst first, carrying both colours.
    /// </summary>
    public static string Describe(
        IReadOnlyList<Finding> failures, IReadOnlyList<string> overArtwork, int checkedCount, int screens)
    {
        var report = new StringBuilder();
        report.AppendLine($"{checkedCount} pieces of text across {screens} screens");
        report.AppendLine();
        report.AppendLine("=== text below the readable contrast bar ===");
        if (failures.Count == 0)
        {
            report.AppendLine("  none");
        }
        // Failures are sorted lowest ratio first, so the worst contrast appears at the top.
        foreach (var f in failures.OrderBy(f => f.Ratio))
        {
            report.AppendLine(
                $"  {f.Ratio,5:N2}:1 (needs {f.Required:N1}) " +
                $"#{f.Foreground.R:X2}{f.Foreground.G:X2}{f.Foreground.B:X2} on " +
                $"#{f.Background.R:X2}{f.Background.G:X2}{f.Background.B:X2}  " +
                $"[{f.Where}] {f.Text}   (foreground from: {f.ForegroundCameFrom})");
        }

        report.AppendLine();
        report.AppendLine("=== text this check cannot judge, because it sits over a picture ===");
        if (overArtwork.Count == 0)
        {
            report.AppendLine("  none");
        }
        // Distinct removes exact repeats, so identical text over the same kind of picture on the
        // same screen is listed only once.
        foreach (var line in overArtwork.Distinct())
        {
            report.AppendLine($"  {line}");
        }
        return report.ToString();
    }

    /// <summary>
    /// One element's painted rectangle, measured in the window's own space, or
    /// an empty rectangle when there is no element or it cannot be measured.
    /// </summary>
    internal static Rect Bounds(UIElement? e, Window window)
    {
        if (e is null)
        {
            return Rect.Empty;
        }

        try
        {
            return e.TransformToAncestor(window).TransformBounds(new Rect(e.RenderSize));
        }
        catch (InvalidOperationException)
        {
            return Rect.Empty;
        }
    }

    /// <summary>
    /// A line of text that is below the bar, with the two numbers that made it
    /// so, because "fails" with no numbers attached is not something anyone can
    /// act on.
    /// </summary>
    public sealed record Finding(string Text, string Where, double Ratio, double Required,
        Color Foreground, Color Background, string ForegroundCameFrom);

    /// <summary>
    /// The whole inspection: every line that is below the bar, every line that
    /// sits over a picture and is left to a person, and how many lines were
    /// measured or skipped.
    /// </summary>
    public sealed record Report(
        IReadOnlyList<Finding> Failures, IReadOnlyList<string> OverArtwork, int Checked, int Skipped);
}
