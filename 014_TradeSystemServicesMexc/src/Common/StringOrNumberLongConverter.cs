using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Mexc.Common;

/// <summary>
/// Reads a long that MEXC sends either as a JSON number or as a string; writes a number.
/// An empty string or null reads as 0.
/// </summary>
public sealed class StringOrNumberLongConverter : JsonConverter<long>
{
    public override long Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType switch
        {
            JsonTokenType.Number => reader.GetInt64(),
            JsonTokenType.String => long.TryParse(reader.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0,
            JsonTokenType.Null => 0,
            _ => throw new JsonException($"Expected a number or a string, got {reader.TokenType}"),
        };

    public override void Write(Utf8JsonWriter writer, long value, JsonSerializerOptions options)
        => writer.WriteNumberValue(value);
}
