/*
 * Lets two response DTOs accept more than one JSON shape by attaching a custom System.Text.Json
 * converter to each type. A leverage query body may be an array of items or one bare item; either
 * way it ends up as a list. An order-acceptance body may be a string, a number or an object
 * holding orderId; all of these reduce to one long. Because the converters are bound through
 * JsonConverter attributes, any serializer call on these types goes through them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TradeSystem.Services.Mexc.Common;

namespace TradeSystem.Services.Mexc.Futures.Trading.Dto;

/// <summary>
/// 선물 레버리지 조회 응답 데이터: 포지션 타입별 항목 리스트.
/// <para>배열 응답과 단일 객체 응답을 모두 허용한다.</para>
/// </summary>
[JsonConverter(typeof(MexcFuturesLeverageQueryResponseConverter))]
public sealed class MexcFuturesLeverageQueryResponse
{
    public List<MexcFuturesLeverageQueryItem> Items { get; set; } = [];
}

/// <summary>
/// 배열 또는 단일 객체 형태 역직렬화
/// </summary>
public sealed class MexcFuturesLeverageQueryResponseConverter : JsonConverter<MexcFuturesLeverageQueryResponse>
{
    public override MexcFuturesLeverageQueryResponse? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Items starts as an empty list, so a deserialized response never has null Items.
        var response = new MexcFuturesLeverageQueryResponse();

        // An array fills Items directly. A single object becomes a one-item list. Any other
        // starting token throws.
        if (reader.TokenType == JsonTokenType.StartArray)
        {
            var list = JsonSerializer.Deserialize<List<MexcFuturesLeverageQueryItem>>(ref reader, options);
            if (list is not null)
            {
                response.Items = list;
            }
        }
        else if (reader.TokenType == JsonTokenType.StartObject)
        {
            // 하위 호환: 단일 객체 형태
            var single = JsonSerializer.Deserialize<MexcFuturesLeverageQueryItem>(ref reader, options);
            if (single is not null)
            {
                response.Items.Add(single);
            }
        }
        else
        {
            throw new JsonException($"예상치 못한 JSON 토큰 상태입니다. 현재 토큰: {reader.TokenType}");
        }

        return response;
    }

    /// <summary>
    /// Write always emits a bare array, so a response read from a single object is written back as
    /// a one-element array.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, MexcFuturesLeverageQueryResponse value, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, value.Items, options);
    }
}

/// <summary>
/// 주문 접수 응답 data. 문자열 주문번호와 숫자 주문번호를 같은 DTO 로 수용한다.
/// </summary>
[JsonConverter(typeof(MexcFuturesOrderResponseDtoConverter))]
public sealed class MexcFuturesOrderResponseDto
{
    public long OrderId { get; set; }
}

/// <summary>
/// 문자열 또는 숫자 형태 주문번호 역직렬화
/// </summary>
public sealed class MexcFuturesOrderResponseDtoConverter : JsonConverter<MexcFuturesOrderResponseDto>
{
    public override MexcFuturesOrderResponseDto? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The current token decides the shape. A string goes through ParseOrderId, a number is
        // read with GetInt64 (which throws on a fractional or out-of-range value), and an object
        // is scanned for its orderId property.
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                return new MexcFuturesOrderResponseDto { OrderId = MexcIdConverter.ParseOrderId(reader.GetString()) };
            case JsonTokenType.Number:
                return new MexcFuturesOrderResponseDto { OrderId = reader.GetInt64() };
            case JsonTokenType.StartObject:
                return ReadObject(ref reader);
            default:
                throw new JsonException($"예상치 못한 JSON 토큰 상태입니다. 현재 토큰: {reader.TokenType}");
        }
    }

    /// <summary>
    /// {"orderId":102146996853084160} / {"orderId":"..."} 다형 응답 수용
    /// </summary>
    private static MexcFuturesOrderResponseDto ReadObject(ref Utf8JsonReader reader)
    {
        // Stays 0 if the object has no orderId property. If the property appears more than once,
        // the last value wins.
        long orderId = 0;

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
            {
                break;
            }

            if (reader.TokenType == JsonTokenType.PropertyName)
            {
                // The name must be checked before Read moves the reader off the property-name
                // token onto its value.
                bool isOrderId = reader.ValueTextEquals(MexcFuturesJsonProperty.OrderIdName);
                reader.Read();

                if (!isOrderId)
                {
                    // Skip jumps past a nested object or array to its matching end token, so a
                    // nested EndObject is not taken for this object's end. The loop stops on this
                    // object's own EndObject, which is where a converter must leave the reader.
                    reader.Skip();
                    continue;
                }

                orderId = reader.TokenType switch
                {
                    JsonTokenType.String => MexcIdConverter.ParseOrderId(reader.GetString()),
                    JsonTokenType.Number => reader.GetInt64(),
                    _ => throw new JsonException($"예상치 못한 JSON 토큰 상태입니다. 현재 토큰: {reader.TokenType}"),
                };
            }
        }

        return new MexcFuturesOrderResponseDto { OrderId = orderId };
    }

    /// <summary>
    /// Always writes the object form with a numeric orderId, so an id that arrived as a string or
    /// bare number is written back as a number inside an object.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, MexcFuturesOrderResponseDto value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteNumber(MexcFuturesJsonProperty.OrderIdName, value.OrderId);
        writer.WriteEndObject();
    }
}
