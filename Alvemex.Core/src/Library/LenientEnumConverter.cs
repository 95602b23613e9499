using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alvemex.Core.Library;

/// <summary>
/// Reads an enum by name (case-insensitive) and falls back to a fixed value for anything it does
/// not recognise, instead of failing the whole document. Writes the name in camelCase.
/// </summary>
public sealed class LenientEnumConverter<T> : JsonConverter<T> where T : struct, Enum
{
    private T _fallback;

    public LenientEnumConverter(T fallback)
    {
        _fallback = fallback;
    }

    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A whole object or array is skipped, so the reader moves past it and the rest of the
        // document still parses.
        if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
        {
            reader.Skip();
            return _fallback;
        }

        // Null, numbers and unknown names all give the fallback. A numeric string that TryParse
        // accepts is still taken as a value when it is a defined member.
        if (reader.TokenType != JsonTokenType.String || !Enum.TryParse<T>(reader.GetString(), true, out var value)
            || !Enum.IsDefined(value))
        {
            return _fallback;
        }

        return value;
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        => writer.WriteStringValue(JsonNamingPolicy.CamelCase.ConvertName(value.ToString()));
}
