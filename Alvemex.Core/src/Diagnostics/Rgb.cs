namespace Alvemex.Core.Diagnostics;

/// <summary>One colour sample, 0-255 per channel (GDI COLORREF convention).</summary>
public readonly record struct Rgb(int R, int G, int B)
{
    /// <summary>
    /// Straight Euclidean distance in RGB. Black to white is about 441.7, so the default tolerances
    /// elsewhere are small fractions of that.
    /// </summary>
    public double DistanceTo(Rgb other)
    {
        double dr = R - other.R, dg = G - other.G, db = B - other.B;
        return Math.Sqrt((dr * dr) + (dg * dg) + (db * db));
    }

    public override string ToString() => $"({R},{G},{B})";
}
