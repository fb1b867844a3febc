using TradeSystem.Core.Common;

namespace TradeSystem.Core.Impulses;

/// <summary>
/// Обнаруженный импульс: резкий рост или падение цены инструмента.
/// </summary>
public sealed class ImpulseEvent
{
    /// <summary>Имя биржи (ключ провайдера данных).</summary>
    public string ExchangeId { get; }

    /// <summary>Спот/фьючерс.</summary>
    public MarketType MarketType { get; }

    /// <summary>Тикер инструмента.</summary>
    public string Symbol { get; }

    /// <summary>Таймфрейм бара, на котором выявлен импульс.</summary>
    public int TimeFrameMinutes { get; }

    /// <summary>Время открытия бара-зачинателя импульса.</summary>
    public DateTime OpenTimeUtc { get; }

    /// <summary>Цена открытия бара-зачинателя.</summary>
    public decimal Open { get; }

    /// <summary>Цена закрытия.</summary>
    public decimal Close { get; }

    /// <summary>Максимум движения.</summary>
    public decimal High { get; }

    /// <summary>Минимум движения.</summary>
    public decimal Low { get; }

    /// <summary>Размах движения в процентах (плюс — рост, минус — падение).</summary>
    public decimal MovePercent { get; }

    /// <summary>Объём в котируемой валюте (например, USDT).</summary>
    public decimal QuoteVolume { get; }

    /// <summary>Суточный объём рынка в котируемой валюте; null, если неизвестен.</summary>
    public decimal? DailyQuoteVolume { get; }

    /// <summary>Относительный объём бара; null, если неизвестен.</summary>
    public decimal? VolumeRatio { get; }

    /// <summary>Момент обнаружения импульса.</summary>
    public DateTime DetectedAtUtc { get; }

    /// <summary>
    /// No argument is checked, so null strings and non-UTC times are stored as given. Prices,
    /// volumes and the detection time are not part of DedupKey. Detecting the same bar again, even
    /// with different values, therefore yields a duplicate key.
    /// </summary>
    public ImpulseEvent(
        string exchangeId,
        MarketType marketType,
        string symbol,
        int timeFrameMinutes,
        DateTime openTimeUtc,
        decimal open,
        decimal close,
        decimal high,
        decimal low,
        decimal movePercent,
        decimal quoteVolume,
        decimal? dailyQuoteVolume,
        decimal? volumeRatio,
        DateTime detectedAtUtc)
    {
        ExchangeId = exchangeId;
        // MarketType enters DedupKey as its integer value, so renumbering the enum changes every
        // key and breaks matching against keys already stored.
        MarketType = marketType;
        Symbol = symbol;
        TimeFrameMinutes = timeFrameMinutes;
        // DedupKey uses only the Ticks of this time, so two times with equal ticks but a different
        // DateTimeKind give the same key.
        OpenTimeUtc = openTimeUtc;
        Open = open;
        Close = close;
        High = high;
        Low = low;
        MovePercent = movePercent;
        QuoteVolume = quoteVolume;
        DailyQuoteVolume = dailyQuoteVolume;
        VolumeRatio = volumeRatio;
        DetectedAtUtc = detectedAtUtc;
    }

    /// <summary>
    /// Ключ дедупликации: биржа, тип рынка, инструмент, таймфрейм и время открытия бара.
    /// </summary>
    public string DedupKey =>
        $"{ExchangeId}|{(int)MarketType}|{Symbol}|{TimeFrameMinutes}|{OpenTimeUtc.Ticks}";
}
