using System.Text.Json.Serialization;
using TradeSystem.Services.BingX.Common;

namespace TradeSystem.Services.BingX.Spot.UserData.Dto;

/// <summary>
/// Полезная нагрузка push-сообщения ордера в спотовом потоке BingX
/// (<c>data</c> в сообщении <c>e: "executionReport"</c>).
/// </summary>
public sealed class BingXSpotOrderWsData
{
    /// <summary>Тип события. "executionReport" для обновлений ордеров.</summary>
    [JsonPropertyName("e")]
    public string? EventType { get; set; }

    /// <summary>Unix-время события, мс.</summary>
    [JsonPropertyName("E")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public long EventTime { get; set; }

    /// <summary>Символ ордера, например "BTC-USDT".</summary>
    [JsonPropertyName("s")]
    public string? Symbol { get; set; }

    /// <summary>Сторона ордера: "BUY" или "SELL".</summary>
    [JsonPropertyName("S")]
    public string? Side { get; set; }

    /// <summary>
    /// Тип ордера: "MARKET" — рыночный. Для остальных типов (LIMIT_MAKER,
    /// TAKE_STOP_MARKET, TAKE_STOP_LIMIT, TRIGGER_MARKET, TRIGGER_LIMIT) следим
    /// по <see cref="ExecutionType"/> / <see cref="OrderStatus"/>.
    /// </summary>
    [JsonPropertyName("o")]
    public string? OrderType { get; set; }

    /// <summary>Запрошенное количество в монете (не в котируемой валюте).</summary>
    [JsonPropertyName("q")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? OriginalQuantity { get; set; }

    /// <summary>
    /// Цена ордера (<c>0</c> для рыночных; стоп-цена для TAKE_STOP_MARKET и
    /// подобных — см. <c>stopPrice</c>).
    /// </summary>
    [JsonPropertyName("p")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? Price { get; set; }

    /// <summary>
    /// Тип исполнения: NEW — ордер принят, TRADE — исполнение, CANCELED — отмена,
    /// TRIGGERED — условный сработал, FAIL — ошибка. Основное поле для определения
    /// перехода ордера.
    /// </summary>
    [JsonPropertyName("x")]
    public string? ExecutionType { get; set; }

    /// <summary>
    /// Статус ордера: PENDING — открыт, FILLED — полностью исполнен,
    /// PARTIALLY_FILLED — частичное исполнение, CANCELED — отменён, FAIL — ошибка,
    /// EXPIRED — истёк.
    /// </summary>
    [JsonPropertyName("X")]
    public string? OrderStatus { get; set; }

    /// <summary>Идентификатор ордера в BingX.</summary>
    [JsonPropertyName("i")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public long OrderId { get; set; }

    /// <summary>Количество, исполненное в последней сделке.</summary>
    [JsonPropertyName("l")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? LastExecutedQuantity { get; set; }

    /// <summary>Суммарное исполненное количество по ордеру.</summary>
    [JsonPropertyName("z")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? CumulativeFilledQuantity { get; set; }

    /// <summary>Цена последней сделки.</summary>
    [JsonPropertyName("L")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? LastExecutedPrice { get; set; }

    /// <summary>Комиссия последней сделки.</summary>
    [JsonPropertyName("n")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? Commission { get; set; }

    /// <summary>Валюта комиссии последней сделки.</summary>
    [JsonPropertyName("N")]
    public string? CommissionAsset { get; set; }

    /// <summary>Время сделки (0 — сделки не было), unix-мс.</summary>
    [JsonPropertyName("T")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public long TradeTime { get; set; }

    /// <summary>Суммарно исполнено в котируемой валюте.</summary>
    [JsonPropertyName("Z")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? CumulativeQuoteQuantity { get; set; }

    /// <summary>Сумма ордера в котируемой валюте (для рыночного ордера по сумме).</summary>
    [JsonPropertyName("Q")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? QuoteOrderQuantity { get; set; }

    /// <summary>True — сделка была на мейкере. Отсутствует при x != TRADE.</summary>
    [JsonPropertyName("m")]
    public bool? IsMaker { get; set; }

    /// <summary>Клиентский id ордера.</summary>
    [JsonPropertyName("C")]
    public string? ClientOrderId { get; set; }
}
