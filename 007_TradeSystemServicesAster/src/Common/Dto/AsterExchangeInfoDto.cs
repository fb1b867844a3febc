using System.Text.Json.Serialization;

namespace TradeSystem.Services.Aster.Common.Dto;

/// <summary>Ответ <c>exchangeInfo</c> (spot и futures): список символов.</summary>
internal sealed class AsterExchangeInfoDto
{
    [JsonPropertyName("symbols")]
    public List<AsterSymbolDto> Symbols { get; set; } = new();
}

/// <summary>
/// Один символ из <c>exchangeInfo</c>. Поля фьючерсов (contractType, onboardDate, deliveryDate,
/// underlyingSubType) в споте отсутствуют и остаются пустыми.
/// </summary>
public sealed class AsterSymbolDto
{
    [JsonPropertyName("symbol")]
    public string Symbol { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("contractType")]
    public string? ContractType { get; set; }

    [JsonPropertyName("baseAsset")]
    public string BaseAsset { get; set; } = string.Empty;

    [JsonPropertyName("quoteAsset")]
    public string QuoteAsset { get; set; } = string.Empty;

    [JsonPropertyName("quotePrecision")]
    public int QuotePrecision { get; set; }

    [JsonPropertyName("pricePrecision")]
    public int PricePrecision { get; set; }

    [JsonPropertyName("quantityPrecision")]
    public int QuantityPrecision { get; set; }

    [JsonPropertyName("filters")]
    public List<AsterSymbolFilterDto>? Filters { get; set; }

    [JsonPropertyName("underlyingSubType")]
    public List<string>? UnderlyingSubType { get; set; }

    /// <summary>Время листинга спотовой пары (мс).</summary>
    [JsonPropertyName("listingTime")]
    public long? ListingTime { get; set; }

    /// <summary>Время запуска фьючерсного контракта (мс).</summary>
    [JsonPropertyName("onboardDate")]
    public long? OnboardDate { get; set; }

    /// <summary>Дата расчёта фьючерсного контракта (мс).</summary>
    [JsonPropertyName("deliveryDate")]
    public long? DeliveryDate { get; set; }
}

/// <summary>Фильтр символа (PRICE_FILTER, LOT_SIZE, MIN_NOTIONAL…); числа приходят строками.</summary>
public sealed class AsterSymbolFilterDto
{
    [JsonPropertyName("filterType")]
    public string FilterType { get; set; } = string.Empty;

    [JsonPropertyName("tickSize")]
    public string? TickSize { get; set; }

    [JsonPropertyName("stepSize")]
    public string? StepSize { get; set; }

    [JsonPropertyName("minQty")]
    public string? MinQty { get; set; }

    [JsonPropertyName("notional")]
    public string? Notional { get; set; }

    [JsonPropertyName("minNotional")]
    public string? MinNotional { get; set; }
}
