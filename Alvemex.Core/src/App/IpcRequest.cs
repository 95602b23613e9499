namespace Alvemex.Core.App;

/// <summary>One request to the host: a command and its string arguments, sent as one JSON line.</summary>
public sealed record IpcRequest(string Command, Dictionary<string, string>? Args = null)
{
    /// <summary>The argument named <paramref name="key"/>, or <paramref name="fallback"/> when it was not sent.</summary>
    public string Arg(string key, string fallback) => Args?.GetValueOrDefault(key) ?? fallback;
}
