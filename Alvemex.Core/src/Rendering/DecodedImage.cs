namespace Alvemex.Core.Rendering;

/// <summary>
/// A decoded picture as the surfaces upload it: B8 G8 R8 A8 per pixel, top row first,
/// <paramref name="Stride"/> bytes from one row to the next.
/// </summary>
public sealed record DecodedImage(byte[] Bgra, int Width, int Height, int Stride);
