using System;
using System.Collections.Generic;
using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.Settings;

/// <summary>
/// Persisted trading state. Version holds the schema number, and a fresh instance starts at
/// CurrentVersion.
/// </summary>
public sealed class TradingData
{
    public int Version { get; set; } = CurrentVersion;
    public const int CurrentVersion = 1;

    public static TradingData Default => new();

    public List<FavoriteInstrument> Favorites { get; set; } = [];

    /// <summary>
    /// Keys and values are opaque strings here; their format is set by the code that writes them.
    /// </summary>
    public Dictionary<string, int> PriceStepMultipliers { get; set; } = [];

    public Dictionary<string, InstrumentSettingsEntry> InstrumentSettings { get; set; } = [];

    public List<string> FavoriteChartShapes { get; set; } = [];

    /// <summary>
    /// Intended quote-volume amount per open order (OrderId → IntendedQuoteAmount).
    /// </summary>
    public Dictionary<string, decimal> OrderIntendedQuoteAmounts { get; set; } = [];

    /// <summary>
    /// These exchange-specific maps are stored as plain strings, and nothing here checks their
    /// contents.
    /// </summary>
    public Dictionary<string, string> MexcProtectiveOrderKinds { get; set; } = [];

    public Dictionary<string, string> BinanceSpotPendingStopOrders { get; set; } = [];

    /// <summary>
    /// A set, so adding the same symbol twice keeps one entry.
    /// </summary>
    public HashSet<string> BitgetSpotKnownSymbols { get; set; } = [];

    /// <summary>
    /// Глобальные стили инструментов рисования (линии, прямоугольники, лучи и т.д.).
    /// </summary>
    public GlobalChartDrawingSettings GlobalChartDrawing { get; set; } = new();

    /// <summary>
    /// Глобальные настройки торговли по умолчанию.
    /// </summary>
    public GlobalTradingSettings GlobalTrading { get; set; } = new();

    /// <summary>
    /// Роли условных ордеров Gate.io по ордеру (ключ «рынок:символ:id» → ActiveOrderKind).
    /// </summary>
    public Dictionary<string, string> GateIoConditionalOrderKinds { get; set; } = [];
}

public sealed class FavoriteInstrument
{
    public string ExchangeId { get; set; } = string.Empty;
    public string Symbol { get; set; } = string.Empty;
    public string MarketType { get; set; } = string.Empty;

    /// <summary>
    /// MarketType is stored by enum name, which is the form ToInstrument parses back.
    /// </summary>
    public static FavoriteInstrument FromInstrument(Instrument instrument) => new()
    {
        ExchangeId = instrument.ExchangeId,
        Symbol = instrument.Symbol.Value,
        MarketType = instrument.MarketType.ToString(),
    };

    public Instrument ToInstrument()
    {
        // An unknown or empty market-type name falls back to the enum default instead of throwing.
        var marketType = Enum.TryParse<MarketType>(MarketType, out var mt) ? mt : default;
        // Only ExchangeId, Symbol and MarketType are restored. Precision, assets and contract size
        // get fixed placeholder values (2 decimal places, size 1, not pre-launch), so real metadata
        // must come from elsewhere.
        return new Instrument(
            exchangeId: ExchangeId,
            symbol: Symbol,
            marketType: marketType,
            pricePrecision: 2,
            quantityPrecision: 2,
            baseAsset: "",
            quoteAsset: "",
            isPreLaunch: false,
            contractSize: 1m);
    }
}

public sealed class InstrumentSettingsEntry
{
    // --- Ценовые уровни ---
    public List<decimal> PriceLevels { get; set; } = [];
    /// <summary>
    /// Signal levels default to direction "Above" and type "hline".
    /// </summary>
    public List<SignalLevelEntry> SignalLevels { get; set; } = [];
    public bool AutoCenterEnabled { get; set; } = true;
    public bool AutoDeleteSignalLevels { get; set; }
    /// <summary>
    /// Keyed by price as a string, so the key format must match the one PriceLevelDrawingTypes
    /// uses.
    /// </summary>
    public Dictionary<string, string> PriceLevelColors { get; set; } = new();
    public string? SignalLevelColor { get; set; }
    public string? PriceLevelColor { get; set; }

    /// <summary>
    /// Free-text mode stored as a string. An unexpected value is not rejected here.
    /// </summary>
    public string PriceMode { get; set; } = "Price";

    /// <summary>
    /// Формат отображения PnL: "Percent", "Currency" или "Both" (через запятую).
    /// </summary>
    public string PnlDisplayModes { get; set; } = "Currency";

    /// <summary>
    /// Основной формат PnL для сортировки и первого отображения: "Percent" или "Currency".
    /// </summary>
    public string PnlPrimaryMode { get; set; } = "Currency";

    /// <summary>Сохранённые графические примитивы (JSON).</summary>
    public string? ChartDrawingsJson { get; set; }
    /// <summary>Per-PriceLevel drawing type: Price → DrawingType.</summary>
    public Dictionary<string, string> PriceLevelDrawingTypes { get; set; } = new();

    /// <summary>
    /// Количество знаков после запятой для объёма в кластерах.
    /// -1 = авто.
    /// </summary>
    public int ClusterVolumeDecimalPlaces { get; set; } = -1;

    /// <summary>
    /// Количество знаков после запятой для объёма в исполнениях.
    /// -1 = авто.
    /// </summary>
    public int TradesVolumeDecimalPlaces { get; set; } = -1;

    // --- Правая линейка ---
    public string RulerDisplayMode { get; set; } = "Percent";

    // --- Выделение объёма в стакане ---
    public bool VolumeHighlightEnabled { get; set; } = true;
    /// <summary>
    /// Null means no custom density was set.
    /// </summary>
    public decimal? CustomDensity { get; set; }
    /// <summary>
    /// Colors are #RRGGBBAA text. The trailing 50 sets partial alpha.
    /// </summary>
    public string VolumeHighlightColor1 { get; set; } = "#FFD70050";
    public string VolumeHighlightColor2 { get; set; } = "#8A2BE250";
    /// <summary>
    /// Null means no volumes were saved for the instrument.
    /// </summary>
    public decimal[]? Volumes { get; set; }
    public decimal[]? VolumesInQuote { get; set; }

    /// <summary>
    /// Глубина стакана: "Unlimited", "Medium", "Minimal" (хранится как строка Enum).
    /// </summary>
    public string OrderBookDepthMode { get; set; } = "Unlimited";

    // --- Пороги выделения строки в стакане (для каждого инструмента) ---
    public decimal VolumeHighlightThreshold1 { get; set; }
    /// <summary>
    /// Separate base and quote thresholds. The UserEdited flags record whether the user changed
    /// each set.
    /// </summary>
    public decimal VolumeHighlightThreshold2 { get; set; }
    public decimal VolumeHighlightThreshold1Quote { get; set; }
    public decimal VolumeHighlightThreshold2Quote { get; set; }
    public bool VolumeHighlightUserEditedBase { get; set; }
    public bool VolumeHighlightUserEditedQuote { get; set; }
    public bool VolumeHighlightFullRow { get; set; }
    /// <summary>
    /// Zero by default.
    /// </summary>
    public int VolumeDensityLevels { get; set; }

    // --- Выделение кластеров (всплески объёма в таблице исполнений) ---
    public bool ClusterVolumeHighlightEnabled { get; set; } = true;
    /// <summary>
    /// Mirrors the order-book highlight fields above, but applies to clusters in the trades table.
    /// </summary>
    public decimal? ClusterCustomDensity { get; set; }
    public string ClusterVolumeHighlightColor1 { get; set; } = "#FFD70050";
    public string ClusterVolumeHighlightColor2 { get; set; } = "#8A2BE250";
    public decimal ClusterVolumeHighlightThreshold1 { get; set; }
    public decimal ClusterVolumeHighlightThreshold2 { get; set; }
    public decimal ClusterVolumeHighlightThreshold1Quote { get; set; }
    public decimal ClusterVolumeHighlightThreshold2Quote { get; set; }
    public bool ClusterVolumeHighlightUserEditedBase { get; set; }
    public bool ClusterVolumeHighlightUserEditedQuote { get; set; }

    // --- TP/SL ---
    public bool AutoTakeProfitEnabled { get; set; } = false;
    /// <summary>
    /// Read according to AutoTakeProfitMode: a percent or an amount.
    /// </summary>
    public decimal AutoTakeProfitValue { get; set; }
    /// <summary>Режим TP: "Percent" или "Amount".</summary>
    public string AutoTakeProfitMode { get; set; } = "Percent";
    /// <summary>
    /// Take-profit and stop-loss are off by default, and their values start at 0.
    /// </summary>
    public bool AutoStopLossEnabled { get; set; } = false;
    public decimal AutoStopLossValue { get; set; }
    /// <summary>Режим SL: "Percent" или "Amount".</summary>
    public string AutoStopLossMode { get; set; } = "Percent";

    // --- Лимитные ордера: диапазон ---
    public bool LimitOrderRangeEnabled { get; set; } = false;
    /// <summary>
    /// Read according to LimitOrderRangeMode, which defaults to "Percent".
    /// </summary>
    public decimal LimitOrderRangeValue { get; set; }
    public string LimitOrderRangeMode { get; set; } = "Percent";

    // --- Торговля: плечо и исполнение ---
    /// <summary>Сохранённое плечо для инструмента.</summary>
    public int? Leverage { get; set; }
    /// <summary>Способ выполнения ордера (по умолчанию "Local").</summary>
    public string ExecutionMode { get; set; } = "Local";

    // --- Период агрегации публичных сделок (мс) ---
    /// <summary>
    /// Время жизни группы агрегации тиков в мс. 0 = группировка отключена (немедленный вывод).
    /// </summary>
    public int TickAggregationPeriodMs { get; set; }

    /// <summary>Минимальный объём тика в USDT для вывода (0 = без фильтра).</summary>
    public decimal TickMinVolumeUsd { get; set; }

    /// <summary>Минимальный объём тика в монетах для вывода (0 = без фильтра).</summary>
    public decimal TickMinVolumeCoin { get; set; }

    // -------------------------------------------------------
    // Оповещения о крупных сделках
    // -------------------------------------------------------
    /// <summary>Включены ли оповещения о крупных сделках по данному инструменту.</summary>
    public bool LargeVolumeNotificationEnabled { get; set; }

    /// <summary>Порог в USDT: сделка считается крупной, если её объём >= этого значения.</summary>
    public decimal LargeVolumeNotificationThresholdUsd { get; set; }
}

/// <summary>
/// Flat form of the TP/SL fields in InstrumentSettingsEntry, with the same defaults.
/// </summary>
public sealed class AutoStopTakeSettingsDto
{
    public bool TakeProfitEnabled { get; set; }
    public decimal TakeProfitValue { get; set; }
    public string TakeProfitMode { get; set; } = "Percent";
    public bool StopLossEnabled { get; set; }
    public decimal StopLossValue { get; set; }
    public string StopLossMode { get; set; } = "Percent";
}

/// <summary>
/// Flat form of the LimitOrderRange fields, with Mode defaulting to "Percent".
/// </summary>
public sealed class LimitOrderRangeSettingsDto
{
    public bool Enabled { get; set; }
    public decimal Value { get; set; }
    public string Mode { get; set; } = "Percent";
}

/// <summary>
/// Carries both a generic threshold pair and separate base and quote pairs. Colors match the
/// InstrumentSettingsEntry defaults.
/// </summary>
public sealed class VolumeHighlightSettingsDto
{
    public bool Enabled { get; set; } = true;
    public decimal Threshold1 { get; set; }
    public decimal Threshold2 { get; set; }
    public decimal Threshold1Base { get; set; }
    public decimal Threshold2Base { get; set; }
    public decimal Threshold1Quote { get; set; }
    public decimal Threshold2Quote { get; set; }
    public bool UserEditedBase { get; set; }
    public bool UserEditedQuote { get; set; }
    public bool HighlightFullRow { get; set; }
    public string Color1 { get; set; } = "#FFD70050";
    public string Color2 { get; set; } = "#8A2BE250";
}

/// <summary>
/// Direction, DrawingType and Color are strings. A null Color is kept as null.
/// </summary>
public sealed class SignalLevelEntry
{
    public string Direction { get; set; } = "Above";
    public decimal Price { get; set; }
    public string DrawingType { get; set; } = "hline";
    public string? Color { get; set; }
}
