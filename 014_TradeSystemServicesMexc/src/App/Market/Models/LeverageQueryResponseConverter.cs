/*
 * Deserializes a leverage query reply that comes either as a JSON array of items or as a single
 * item object, and puts both forms into the response's Items list. Any other opening token raises
 * JsonException. Writing always emits Items as a JSON array, so a single-object input is written
 * back as a one-element array.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Strings;
using TradeSystem.Services.Mexc.Futures.Trading.Dto;

namespace App.Market.Models;

/// <summary>
/// Допускает обе формы ответа: объект одной записи или массив.
/// </summary>
internal sealed class LeverageQueryResponseConverter : JsonConverter<MexcFuturesLeverageQueryResponse>
{
    public override MexcFuturesLeverageQueryResponse? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var r = new MexcFuturesLeverageQueryResponse();

        if (reader.TokenType == JsonTokenType.StartArray)
        {
            // Deserializing through the passed reader moves it to the array's closing token, which
            // is where a converter's Read must leave it.
            List<MexcFuturesLeverageQueryItem>? list = JsonSerializer.Deserialize<List<MexcFuturesLeverageQueryItem>>(ref reader, options);
            if (list is not null)
            {
                r.Items = list;
            }
        }
        else if (reader.TokenType == JsonTokenType.StartObject)
        {
            MexcFuturesLeverageQueryItem? one = JsonSerializer.Deserialize<MexcFuturesLeverageQueryItem>(ref reader, options);
            if (one is not null)
            {
                r.Items.Add(one);
            }
        }
        else
        {
            throw new JsonException($"{StringTable.GetString308()}{reader.TokenType}{StringTable.GetString309()}");
        }

        return r;
    }

    public override void Write(Utf8JsonWriter writer, MexcFuturesLeverageQueryResponse value, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, value.Items, options);
    }
}
