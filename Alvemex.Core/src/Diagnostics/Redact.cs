using System.Text.RegularExpressions;

namespace Alvemex.Core.Diagnostics;

/// <summary>
/// Scrubs credentials out of text before it is written anywhere a person or an
/// upload might see it - diagnostics bundles above all, since those go to a
/// maintainer by design.
/// </summary>
public static partial class Redact
{
    // A credential is named, so a key that merely looks like one is left alone:
    // blind pattern-matching on 40-hex values would erase file paths and ids
    // that are genuinely needed to triage a report.
    //
    // The bounded value means a missing close quote cannot make the match run to
    // the end of the bundle and erase the diagnostics that follow it.
    [GeneratedRegex("\"(?<name>[A-Za-z0-9_]*(?:apikey|token|secret|password))\"\\s*:\\s*(?<value>\"(?:[^\"\\\\]|\\\\.)*\"|null)", RegexOptions.IgnoreCase)]
    private static partial Regex JsonCredential();

    /// <summary>
    /// Matches key=value query pairs only when the value has at least 8 token characters, so short
    /// ordinary values survive. Only the value is replaced; the name and its '=' are kept.
    /// </summary>
    [GeneratedRegex("(?<name>(?:api[_-]?key|key|token|secret|access[_-]?token)=)(?<value>[A-Za-z0-9._\\-]{8,})", RegexOptions.IgnoreCase)]
    private static partial Regex QueryCredential();

    /// <summary>
    /// Null and empty text come back unchanged. JSON fields are scrubbed first, then query-string
    /// credentials.
    /// </summary>
    public static string? Secrets(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        text = JsonCredential().Replace(
            text,
            m =>
            {
                // The matched value still includes its quotes, hence Length - 2 below. For
                // example, "abcd" reports 4 chars.
                string value = m.Groups["value"].Value;

                // Length is kept deliberately: it triages "is a key set at
                // all" and "does it look like a truncated paste" without the
                // value ever leaving the machine.
                string redacted = value.Equals("null", StringComparison.OrdinalIgnoreCase)
                    ? "null"
                    : $"\"<set, {value.Length - 2} chars>\"";
                // Spacing after the colon is normalised to a single space, so the output need not
                // match the input byte for byte.
                return "\"" + m.Groups["name"].Value + "\": " + redacted;
            });

        return QueryCredential().Replace(text, m => m.Groups["name"].Value + "<redacted>");
    }
}
