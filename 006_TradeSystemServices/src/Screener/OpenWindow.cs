namespace TradeSystem.Services.Screener;

/// <summary>
/// Агрегированное состояние текущего (открытого) бакета fixed-time-window
/// для одной (exchange, marketType, symbol, timeFrame).
/// </summary>
/// <remarks>
/// Нулевое значение (<see cref="Empty"/>) означает «нет данных»: не видели ни одной сделки.
/// </remarks>
public readonly struct OpenWindow {
    /// <summary>
    /// All-zero fields make IsEmpty true, so any window built with bucket start 0 and count 0 is
    /// treated as "no trades seen", and the next trade opens a fresh window.
    /// </summary>
    public static readonly OpenWindow Empty = new(0L, 0m, 0m, 0m, 0m, 0m, 0L);

    /// <summary>
    /// Начало bucket'а в UTC ms. Для empty = 0.
    /// </summary>
    public long BucketStartMs { get; }

    /// <summary>
    /// For Empty all four prices are 0, so a consumer must check IsEmpty before reading them as
    /// real prices.
    /// </summary>
    public decimal OpenPrice { get; }
    public decimal LastPrice { get; }
    public decimal HighPrice { get; }
    public decimal LowPrice { get; }

    /// <summary>
    /// Сумма объёма в котируемой валюте (price * quantity по каждой сделке).
    /// </summary>
    public decimal SumQuoteVolume { get; }

    /// <summary>
    /// Количество сделок в бакете.
    /// </summary>
    public long Count { get; }

    /// <summary>
    /// Both fields are checked, so a real window starting at epoch 0 still counts as non-empty
    /// because its Count is at least 1.
    /// </summary>
    public bool IsEmpty => BucketStartMs == 0L && Count == 0L;

    public OpenWindow(
        long bucketStartMs,
        decimal openPrice,
        decimal lastPrice,
        decimal highPrice,
        decimal lowPrice,
        decimal sumQuoteVolume,
        long count) {
        BucketStartMs = bucketStartMs;
        OpenPrice = openPrice;
        LastPrice = lastPrice;
        HighPrice = highPrice;
        LowPrice = lowPrice;
        SumQuoteVolume = sumQuoteVolume;
        Count = count;
    }
}
