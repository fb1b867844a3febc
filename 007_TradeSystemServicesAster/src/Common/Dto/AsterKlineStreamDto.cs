/*
 * Describes the JSON shape of one kline stream event: an outer envelope with event type, event
 * time and symbol, and a nested candle body under "k". Prices and volumes stay strings, so
 * converting them to numbers is left to whatever reads the DTO.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Aster.Common.Dto;

/// <summary>Событие стрима <c>@kline_{interval}</c>.</summary>
internal sealed class AsterKlineStreamDto
{
    [JsonPropertyName("e")]
    public string EventType { get; set; } = string.Empty;

    [JsonPropertyName("E")]
    public long EventTime { get; set; }

    [JsonPropertyName("s")]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so an event without a "k" object still deserializes, with Kline null, and readers
    /// must check it before use.
    /// </summary>
    [JsonPropertyName("k")]
    public AsterKlineDataDto? Kline { get; set; }
}

/// <summary>Тело свечи <c>k</c>: цены и объёмы строками.</summary>
internal sealed class AsterKlineDataDto
{
    [JsonPropertyName("t")]
    public long StartTime { get; set; }

    [JsonPropertyName("T")]
    public long CloseTime { get; set; }

    [JsonPropertyName("i")]
    public string Interval { get; set; } = string.Empty;

    [JsonPropertyName("o")]
    public string Open { get; set; } = string.Empty;

    [JsonPropertyName("c")]
    public string Close { get; set; } = string.Empty;

    [JsonPropertyName("h")]
    public string High { get; set; } = string.Empty;

    [JsonPropertyName("l")]
    public string Low { get; set; } = string.Empty;

    [JsonPropertyName("v")]
    public string Volume { get; set; } = string.Empty;

    [JsonPropertyName("q")]
    public string QuoteVolume { get; set; } = string.Empty;

    /// <summary>
    /// Unlike the prices, the trade count and both times arrive as JSON numbers, and each defaults
    /// to 0 when its key is absent.
    /// </summary>
    [JsonPropertyName("n")]
    public long TradeCount { get; set; }

    [JsonPropertyName("x")]
    public bool IsClosed { get; set; }
}
