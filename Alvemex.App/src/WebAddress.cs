namespace Alvemex.App;

/// <summary>
/// Which addresses may be handed to the shell. The library keeps whatever a pasted link or
/// a downloaded page said; the shell opens anything it is given, programs and documents
/// included, so only web pages get through.
/// </summary>
public static class WebAddress
{
    /// <summary>True only for an absolute http or https address.</summary>
    public static bool IsOpenable(string? address)
    {
        if (string.IsNullOrWhiteSpace(address)) return false;
        // The caller opens the trimmed text, so the trimmed text is what is judged.
        return Uri.TryCreate(address.Trim(), UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
    }
}
