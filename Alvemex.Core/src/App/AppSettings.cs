using System.Text.Json;
using System.Text.Json.Serialization;
using Alvemex.Core.Library;
using Alvemex.Core.Rendering;
using Alvemex.Core.Rendering.Transitions;
using Alvemex.Core.Screensaver;

namespace Alvemex.Core.App;

/// <summary>
/// Whether the app keeps its helper tools and itself up to date.
/// </summary>
public sealed record ToolSettings
{
    /// <summary>Keep Alvemex's helper tools updated.</summary>
    public bool AutoUpdateDownloader { get; init; } = true;

    /// <summary>Whether Alvemex updates itself; null when never set.</summary>
    public bool? AutoUpdateApp { get; init; }
}

/// <summary>
/// The import dialog's remembered choices.
/// </summary>
public sealed record ImportSettings
{
    /// <summary>
    /// The height a video import asks for, in pixels. Best available when it is 0.
    /// </summary>
    public int PreferredHeight { get; init; }

    /// <summary>Whether a video import keeps the soundtrack.</summary>
    public bool IncludeAudio { get; init; }

    /// <summary>Whether to ask when something is unavailable.</summary>
    public bool AskWhenUnavailable { get; init; } = true;

    /// <summary>
    /// Which browser's cookies the downloader uses, or "off" for none.
    /// </summary>
    /// <remarks>Lenient: a value of the wrong type converts to null.</remarks>
    [JsonConverter(typeof(LenientStringConverter))]
    public string SignInBrowser { get; init; } = "off";

    /// <summary>Normalises the sign-in browser and clamps the height to 144–4320, keeping 0 as best available.</summary>
    public ImportSettings Sanitised()
    {
        // The browser is normalised first, and the height switch then works on the copy. Both
        // steps can apply in one call.
        var sanitised = this with { SignInBrowser = VideoImport.SignInSetting(SignInBrowser) };
        // Worked cases: -5 and 0 become 0 (best available), 100 becomes 144, 720 is kept, and 8000
        // becomes 4320.
        return PreferredHeight switch
        {
            <= 0 => sanitised with { PreferredHeight = 0 },
            < 144 => sanitised with { PreferredHeight = 144 },
            > 4320 => sanitised with { PreferredHeight = 4320 },
            _ => sanitised
        };
    }
}

/// <summary>
/// Reads a JSON string as-is and turns anything else into null: a settings file is hand-editable, and one
/// value of the wrong type must not reject the record's other fields.
/// </summary>
public sealed class LenientStringConverter : JsonConverter<string>
{
    /// <summary>
    /// A null returned here reaches SignInBrowser even though the property is declared
    /// non-nullable. Sanitised hands that value on to VideoImport.SignInSetting.
    /// </summary>
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Only a JSON string token is accepted. Numbers, booleans, objects and arrays all fall
        // through to the skip below.
        if (reader.TokenType == JsonTokenType.String)
            return reader.GetString();
        // Skip moves the reader past the whole value, including any nested object or array. A
        // converter must leave the reader on the value's last token. Without this, the serializer
        // throws and the record's other fields are lost.
        reader.Skip();
        return null;
    }

    /// <summary>
    /// A null value is written as the JSON null literal, so reading the file back takes the lenient
    /// path above.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value);
}

/// <summary>
/// How one video changes into the next.
/// </summary>
public sealed record TransitionSettings
{
    /// <summary>Transitions between videos, off by default.</summary>
    public bool Enabled { get; init; }

    /// <summary>The default's id — resolved against the known transitions when sanitised.</summary>
    public string DefaultId { get; init; } = "crossBlend";

    /// <summary>The length, in seconds.</summary>
    public double Seconds { get; init; } = 1.2;

    /// <summary>How many transitions may run at once.</summary>
    public int MaxConcurrent { get; init; } = 1;

    /// <summary>Clamps the length to 0.2–5 seconds and the concurrency to 1–8, and resolves the id.</summary>
    public TransitionSettings Sanitised() => this with
    {
        // A non-finite length falls back to the default.
        Seconds = double.IsFinite(Seconds) ? Math.Clamp(Seconds, 0.2, 5d) : 1.2,
        MaxConcurrent = Math.Clamp(MaxConcurrent, 1, 8),
        DefaultId = TransitionRegistry.FindOrDefault(DefaultId).Id
    };
}

/// <summary>
/// How the picture is resampled and sharpened.
/// </summary>
public sealed record EnhanceSettings
{
    /// <summary>
    /// The picture's resampler, by name.
    /// </summary>
    public string Resampler { get; init; } = "default";

    /// <summary>The sharpening's strength.</summary>
    public double Sharpness { get; init; }

    /// <summary>The sharpening's threshold.</summary>
    public double Threshold { get; init; }

    /// <summary>The stage as the render wants it, sanitised.</summary>
    public Rendering.Enhance ToEnhance() =>
        new Rendering.Enhance(Rendering.Enhance.ParseResampler(Resampler), Sharpness, Threshold).Sanitised();

    /// <summary>The values as the render's own rules leave them.</summary>
    public EnhanceSettings Sanitised()
    {
        // The settings go through the render's own Enhance type, so the stored values are exactly
        // the ones the render will use after its sanitising.
        var picked = ToEnhance();
        // The resampler is stored back under its canonical name from NameOf, so an unrecognised or
        // differently spelt name is saved as what ParseResampler picked.
        return new EnhanceSettings
        {
            Resampler = Rendering.Enhance.NameOf(picked.Resampler),
            Sharpness = picked.Sharpness,
            Threshold = picked.Threshold
        };
    }
}

/// <summary>
/// The screensaver's standing choices — which item it plays and whether sound plays with it.
/// </summary>
public sealed record ScreensaverSettings
{
    /// <summary>The library item id to play, or <see langword="null"/> for the default.</summary>
    public string ItemId { get; init; }

    /// <summary>Whether sound plays.</summary>
    public bool PlaySound { get; init; }

    /// <summary>
    /// The screensaver that was registered before this one.
    /// </summary>
    public ScreensaverRegistration? Previous { get; init; }
}
