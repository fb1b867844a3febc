using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TradeSystem.Services.BingX.Common;

/// <summary>
/// Конвертер для BingX JSON: поля-строки приходят как число или строка.
/// Читает любой токен как строку; числа форматирует в инвариантной культуре.
/// </summary>
public sealed class BingXFlexibleStringConverter : JsonConverter<string?>
{
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString(),
            JsonTokenType.Number => reader.GetDecimal().ToString(System.Globalization.CultureInfo.InvariantCulture),
            JsonTokenType.True => "true",
            JsonTokenType.False => "false",
            JsonTokenType.Null => null,
            _ => throw new JsonException($"Неожиданный токен {reader.TokenType} для строкового поля BingX")
        };
    }

    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value);
    }
}
