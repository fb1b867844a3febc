using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlgoOrderModels;

/// <summary>
/// WebSocket push-сообщение OKX книги заявок
/// </summary>
internal sealed class OrderBookMessage
{
    /// <summary>
    /// Аргументы подписки или канал события
    /// </summary>
    [JsonPropertyName("arg")]
    public SubscriptionArg? Arg { get; set; }

    /// <summary>
    /// Тип действия: snapshot, update
    /// </summary>
    [JsonPropertyName("action")]
    public string? Action { get; set; }

    /// <summary>
    /// Полезная нагрузка OKX
    /// </summary>
    [JsonPropertyName("data")]
    public List<OrderBookData>? Data { get; set; }
}

/// <summary>
/// Аргументы подписки и канала WebSocket OKX
/// </summary>
internal sealed class SubscriptionArg
{
    /// <summary>
    /// Идентификатор канала: tickers, trades, books5, books, candles1m и другие
    /// </summary>
    [JsonPropertyName("channel")]
    public string? Channel { get; set; }

    /// <summary>
    /// Instrument ID: BTC-USDT, BTC-USDT-SWAP и другие
    /// </summary>
    [JsonPropertyName("instId")]
    public string? InstId { get; set; }

    /// <summary>
    /// Тип инструмента: SPOT, SWAP, FUTURES, OPTION (строка - для дезериализации JSON)
    /// </summary>
    [JsonPropertyName("instType")]
    public string? InstType { get; set; }
}

/// <summary>
/// Ответ REST OKX со списком инструментов
/// </summary>
internal sealed class InstrumentsResponse
{
    /// <summary>
    /// Код результата
    /// </summary>
    [JsonPropertyName("code")]
    public string? Code { get; set; }

    /// <summary>
    /// Сообщение
    /// </summary>
    [JsonPropertyName("msg")]
    public string? Msg { get; set; }

    /// <summary>
    /// Список инструментов
    /// </summary>
    [JsonPropertyName("data")]
    public List<InstrumentInfo>? Data { get; set; }
}

/// <summary>
/// Запись инструмента OKX REST
/// </summary>
internal sealed class InstrumentInfo
{
    /// <summary>
    /// Тип инструмента (строка для строгой совместимости с JSON API)
    /// </summary>
    [JsonPropertyName("instType")]
    public string? InstType { get; set; }

    /// <summary>
    /// Идентификатор инструмента
    /// </summary>
    [JsonPropertyName("instId")]
    public string? InstId { get; set; }

    /// <summary>
    /// Базовая валюта (Например BTC)
    /// </summary>
    [JsonPropertyName("baseCcy")]
    public string? BaseCcy { get; set; }

    /// <summary>
    /// Котируемая валюта (Например USDT)
    /// </summary>
    [JsonPropertyName("quoteCcy")]
    public string? QuoteCcy { get; set; }

    /// <summary>
    /// Валюта расчетов (для деривативов)
    /// </summary>
    [JsonPropertyName("settleCcy")]
    public string? SettleCcy { get; set; }

    /// <summary>
    /// Тип контракта для SWAP или FUTURES
    /// </summary>
    [JsonPropertyName("ctType")]
    public string? CtType { get; set; }

    /// <summary>
    /// Минимальный шаг цены (строка)
    /// </summary>
    [JsonPropertyName("tickSz")]
    public string? TickSz { get; set; }

    /// <summary>
    /// Минимальный шаг количества в заявке: контракты или монеты при спот
    /// </summary>
    [JsonPropertyName("lotSz")]
    public string? LotSz { get; set; }

    /// <summary>
    /// Минимальное количество в заявке
    /// </summary>
    [JsonPropertyName("minSz")]
    public string? MinSz { get; set; }

    /// <summary>
    /// Состояние: live, suspend, preopen, settlement
    /// </summary>
    [JsonPropertyName("state")]
    public string? State { get; set; }

    /// <summary>
    /// Номинал одного контракта в базовых монетах (для SWAP/FUTURES)
    /// </summary>
    [JsonPropertyName("ctVal")]
    public string? CtVal { get; set; }

    /// <summary>
    /// Плечо для деривативов
    /// </summary>
    [JsonPropertyName("lever")]
    public string? Lever { get; set; }
}

/// <summary>
/// Блок данных книги заявок в WebSocket push OKX
/// </summary>
internal sealed class OrderBookData
{
    /// <summary>
    /// Глубина: уровни продажи
    /// </summary>
    [JsonPropertyName("asks")]
    public List<List<string>>? Asks { get; set; }

    /// <summary>
    /// Глубина: уровни покупки
    /// </summary>
    [JsonPropertyName("bids")]
    public List<List<string>>? Bids { get; set; }

    /// <summary>
    /// OKX ms эпохи на сообщении
    /// </summary>
    [JsonPropertyName("ts")]
    public string? Ts { get; set; }

    /// <summary>
    /// Контрольная сумма книги заявок
    /// </summary>
    [JsonPropertyName("checksum")]
    public int Checksum { get; set; }

    /// <summary>
    /// prevSeqId для связи update
    /// </summary>
    [JsonPropertyName("prevSeqId")]
    public long PrevSeqId { get; set; }

    /// <summary>
    /// seqId последовательности
    /// </summary>
    [JsonPropertyName("seqId")]
    public long SeqId { get; set; }
}

/// <summary>
/// Событие канала свечей: push OKX может содержать массив rows
/// </summary>
internal sealed class CandleMessage
{
    /// <summary>
    /// WebSocket arg с каналом и инструментом
    /// </summary>
    [JsonPropertyName("arg")]
    public SubscriptionArg? Arg { get; set; }

    /// <summary>
    /// Массив строк свечей
    /// </summary>
    [JsonPropertyName("data")]
    public List<List<string>>? Data { get; set; }
}

/// <summary>
/// WebSocket push-сообщение OKX со сделками
/// </summary>
internal sealed class TradeMessage
{
    /// <summary>
    /// WebSocket arg с каналом и инструментом
    /// </summary>
    [JsonPropertyName("arg")]
    public SubscriptionArg? Arg { get; set; }

    /// <summary>
    /// Список сделок
    /// </summary>
    [JsonPropertyName("data")]
    public List<TradeFill>? Data { get; set; }
}
