using System.Text.Json;
using System.Text.Json.Serialization;
using TradeSystem.Core.Common;

namespace TradeSystem.Core.Common;

/// <summary>
/// Позволяет корректно сериализовать и десериализовать структуру Symbol,
/// сохраняя её в формате обычной строки.
/// </summary>
public sealed class SymbolJsonConverter : JsonConverter<Symbol>
{
    public override Symbol Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null becomes a Symbol over the empty string rather than failing; a non-string
        // token makes GetString throw.
        return new Symbol(reader.GetString() ?? string.Empty);
    }

    public override void Write(Utf8JsonWriter writer, Symbol value, JsonSerializerOptions options)
    {
        // Written as a bare JSON string, so Read can restore it.
        writer.WriteStringValue(value.Value);
    }
}
