#pragma warning disable SA1402
#pragma warning disable SA1649
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Market.Models;

namespace TradeSystem.Services.Mexc.Futures.Trading.Dto;

/// <summary>
/// Запрос на изменение плеча по символу, маржинальному режиму и стороне позиции.
/// </summary>
public sealed class MexcFuturesChangeLeverageRequest
{
    /// <summary>Символ фьючерса.</summary>
    [JsonPropertyName("symbol")]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>Плечо.</summary>
    [JsonPropertyName("leverage")]
    public int Leverage { get; set; }

    /// <summary>Маржинальный режим.</summary>
    [JsonPropertyName("openType")]
    public int OpenType { get; set; }

    /// <summary>Сторона позиции.</summary>
    [JsonPropertyName("positionType")]
    public int PositionType { get; set; }
}

/// <summary>
/// Ответ на изменение плеча: плечо и символ.
/// </summary>
public sealed class MexcFuturesLeverageResponseDto
{
    /// <summary>Плечо после применения запроса.</summary>
    [JsonPropertyName("leverage")]
    public int Leverage { get; set; }

    /// <summary>Символ исходного запроса.</summary>
    [JsonPropertyName("symbol")]
    public string Symbol { get; set; }
}

/// <summary>
/// Запись о текущем плече и параметрах пары по маржинальному режиму и стороне позиции.
/// </summary>
public sealed class MexcFuturesLeverageQueryItem
{
    /// <summary>Символ фьючерса.</summary>
    [JsonPropertyName("symbol")]
    public string Symbol { get; set; }

    /// <summary>Текущее плечо.</summary>
    [JsonPropertyName("leverage")]
    public int Leverage { get; set; }

    /// <summary>Сторона позиции.</summary>
    [JsonPropertyName("positionType")]
    public int PositionType { get; set; }

    /// <summary>Маржинальный режим.</summary>
    [JsonPropertyName("openType")]
    public int OpenType { get; set; }

    /// <summary>Максимальное плечо, доступное пользователю.</summary>
    [JsonPropertyName("maxLeverageView")]
    public int MaxLeverageView { get; set; }
}

/// <summary>
/// Обёртка ответа с плечами. Биржа может вернуть либо массив объектов,
/// либо один объект — конвертер объединяет обе формы в общий список.
/// </summary>
[JsonConverter(typeof(LeverageQueryResponseConverter))]
public sealed class MexcFuturesLeverageQueryResponse
{
    /// <summary>Найденные записи (по символу).</summary>
    public List<MexcFuturesLeverageQueryItem> Items { get; set; } = [];
}

#pragma warning restore SA1402
#pragma warning restore SA1649
