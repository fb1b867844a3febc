/*
 * Deserialization shapes for the position-list reply: a return code and message, plus an optional
 * result whose optional list holds position items; either level may be null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using TradeSystem.Services.Bybit.Common.Dto;

namespace Bybit.Payloads;

/// <summary>Ответ запроса списка позиций.</summary>
internal sealed class BybitPositionResponse
{
    [JsonPropertyName("retCode")]
    public int RetCode { get; set; }

    [JsonPropertyName("retMsg")]
    public string? RetMsg { get; set; }

    [JsonPropertyName("result")]
    public BybitPositionListResult? Result { get; set; }
}

internal sealed class BybitPositionListResult
{
    [JsonPropertyName("list")]
    public List<BybitPositionItemDto>? List { get; set; }
}
