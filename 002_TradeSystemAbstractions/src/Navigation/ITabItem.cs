using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.Navigation;

/// <summary>
/// Абстракция для любой вкладки в рабочей области.
/// </summary>
public interface ITabItem
{
    /// <summary>
    /// Everything below is persisted per tab; most members are nullable so that null means "never
    /// set, use the default" rather than a stored zero or false.
    /// </summary>
    string Id { get; }
    string Header { get; }
    object Content { get; }
    bool IsSelected { get; set; }
    bool CanClose { get; }

    Instrument? Instrument { get; }
    MarketType? PreferredMarketType { get; set; }
    bool HasInstrument { get; }

    string? ContentId { get; }

    /// <summary>
    /// Width is null until the user resizes the panel; callers fall back to their own default
    /// width.
    /// </summary>
    double? ClustersWidth { get; set; }
    bool   ClustersExpanded { get; set; }

    double? TradesWidth { get; set; }
    double? OrderBookWidth { get; set; }

    /// <summary>
    /// Суммарные объёмы в контрактах, введённые пользователем в picker'е объёмов.
    /// Одна запись = один объём. <c>null</c> означает «picker не заполнен», в этом случае
    /// клик по стакану/макслевелу шлёт одну <c>OrderRequest</c> с дефолтным <c>Volume</c>.
    /// </summary>
    decimal[]? Volumes { get; set; }

    /// <summary>
    /// Объёмы в валюте котировки (USDT) для режимов Binance/ByBit — пары к <see cref="Volumes"/>.
    /// Запись в этом массиве хранит USDT-цену ордера; в <see cref="Volumes"/> параллельно
    /// содержится контрактный объём, рассчитанный от lastPrice в момент ввода.
    /// Для остальных бирж массив не используется и остаётся <c>null</c>.
    /// </summary>
    decimal[]? VolumesInQuote { get; set; }

    /// <summary>
    /// Строковый идентификатор режима объёмов вкладки. Хранится в формате enum'а
    /// <c>VolumeMode</c> (CounterUnit | DepositPercent | FuturesLeverage). Для бирж
    /// без поддержки режимов или для Spot-рынка на Bybit/Gate остаётся
    /// <c>CounterUnit</c>. Использует строку, чтобы не тащить реализацию виджетов
    /// выбора режима в Abstractions.
    /// </summary>
    string? VolumeMode { get; set; }

    /// <summary>
    /// Индекс выбранного пресета в picker'е объёмов (0 / 1 / 2). <c>null</c> —
    /// ничего не выбрано. Текстбоксы не сохраняются и заполняются пустыми.
    /// </summary>
    int? SelectedVolumeIndex { get; set; }

    /// <summary>
    /// Множитель шага цены в ladder-пространстве (1/2/3/5/10). <c>null</c> означает
    /// «не задано» — caller должен трактовать это как 1.
    /// </summary>
    int? PriceStepMultiplier { get; set; }

    /// <summary>
    /// Nullable so a tab restored without a content type can still be told apart from one with an
    /// explicit type.
    /// </summary>
    TabContentType? ContentType { get; set; }
    ScreenerChannel LinkChannel { get; set; }

    /// <summary>
    /// Сырой JSON с пользовательскими настройками экранного окна. <c>null</c> или
    /// пусто = «взять дефолты от <c>ScreenerSettings</c>». Хост (App) парсит в свой тип,
    /// Abstractions только пробрасывает строку сквозь вкладку без привязки к платформенному классу.
    /// </summary>
    string? ScreenerSettingsJson { get; set; }

    int? ChartBarsCount { get; set; }
    int? ChartScrollOffset { get; set; }

    ChartTimeFrame? ChartTimeFrame { get; set; }

    string? ChartType { get; set; }

    string? ChartDrawings { get; set; }

    bool ShowTradesOnChart { get; set; }

    /// <summary>
    /// Keyed by MakeChartSymbolKey, so each exchange, symbol and market type keeps its own drawings
    /// even when the tab switches instrument.
    /// </summary>
    System.Collections.Generic.IDictionary<string, string> PerSymbolChartDrawings { get; }

    string? PersonalChartDrawings { get; set; }

    System.Collections.Generic.IDictionary<string, string> PerSymbolPersonalChartDrawings { get; }

    /// <summary>
    /// These modes are kept as strings so Abstractions does not depend on UI enums; an unknown or
    /// null value has to be treated as the default by the host.
    /// </summary>
    string? ExecutionMode { get; set; }
    string? PriceMode { get; set; }
    string? PnlDisplayModes { get; set; }
    string? PnlPrimaryMode { get; set; }

    bool? PnlQuoteVolumeMode { get; set; }
    bool? OrderBookQuoteVolumeMode { get; set; }
    decimal? CustomDensity { get; set; }
    int? VolumeDensityLevels { get; set; }
    string? OrderBookDepthMode { get; set; }
    string? RulerDisplayMode { get; set; }
    int? ClusterVolumeDecimalPlaces { get; set; }
    int? TradesVolumeDecimalPlaces { get; set; }

    bool? VolumeHighlightEnabled { get; set; }
    /// <summary>
    /// Base thresholds are in contracts and the Quote pair is in quote currency; the UserEdited
    /// flags tell which of the two sets the user changed by hand.
    /// </summary>
    decimal? VolumeHighlightThreshold1 { get; set; }
    decimal? VolumeHighlightThreshold2 { get; set; }
    decimal? VolumeHighlightThreshold1Quote { get; set; }
    decimal? VolumeHighlightThreshold2Quote { get; set; }
    bool? VolumeHighlightUserEditedBase { get; set; }
    bool? VolumeHighlightUserEditedQuote { get; set; }
    string? VolumeHighlightColor1 { get; set; }
    string? VolumeHighlightColor2 { get; set; }
    bool? VolumeHighlightFullRow { get; set; }

    /// <summary>Автоудаление сигнальных цен кликом по стакану / маркете.</summary>
    bool? AutoDeleteSignalLevels { get; set; }

    /// <summary>Автоцентровка стакана при изменении цены вывода.</summary>
    bool? AutoCenterEnabled { get; set; }

    /// <summary>Цвет персональных сигнальных уровней (hex без альфа-канала, напр. "#F0B90B").</summary>
    string? SignalLevelColor { get; set; }
    /// <summary>Цвет ценовых уровней (hex без альфа-канала, напр. "#E040FB"); применяется под/поверх стакана кластеров, трейдов, стакана и макслевелов.</summary>
    string? PriceLevelColor { get; set; }

    bool? AutoTakeProfitEnabled { get; set; }
    bool? AutoStopLossEnabled { get; set; }
    string? AutoTakeProfitMode { get; set; }
    string? AutoStopLossMode { get; set; }
    decimal? AutoTakeProfitValue { get; set; }
    decimal? AutoStopLossValue { get; set; }

    /// <summary>Плотность фильтра пустых строк только для вкладки "Кластера". null = данные CustomDensity.</summary>
    decimal? ClusterCustomDensity { get; set; }
    bool? ClusterVolumeHighlightEnabled { get; set; }
    /// <summary>
    /// The Cluster* thresholds mirror the order-book highlight set but apply only to the clusters
    /// panel.
    /// </summary>
    decimal? ClusterVolumeHighlightThreshold1 { get; set; }
    decimal? ClusterVolumeHighlightThreshold2 { get; set; }
    decimal? ClusterVolumeHighlightThreshold1Quote { get; set; }
    decimal? ClusterVolumeHighlightThreshold2Quote { get; set; }
    bool? ClusterVolumeHighlightUserEditedBase { get; set; }
    bool? ClusterVolumeHighlightUserEditedQuote { get; set; }
    string? ClusterVolumeHighlightColor1 { get; set; }
    string? ClusterVolumeHighlightColor2 { get; set; }

    bool? LimitOrderRangeEnabled { get; set; }
    string? LimitOrderRangeMode { get; set; }
    decimal? LimitOrderRangeValue { get; set; }

    /// <summary>Плечо ордеров для рынков с контрактами.</summary>
    int? Leverage { get; set; }

    /// <summary>Интервал агрегации котировок в миллисекундах. 0 — каждая котировка.</summary>
    int? TickAggregationPeriodMs { get; set; }

    /// <summary>Порог объёма в USDT для отображения тика. 0 — без фильтра.</summary>
    decimal? TickMinVolumeUsd { get; set; }

    /// <summary>Порог объёма в монетах для отображения тика. 0 — без фильтра.</summary>
    decimal? TickMinVolumeCoin { get; set; }

    /// <summary>Включение уведомлений о крупных ордерах вкладки Ticks.</summary>
    bool? LargeVolumeNotificationEnabled { get; set; }

    /// <summary>Порог крупного ордера в USDT вкладки Ticks.</summary>
    decimal? LargeVolumeNotificationThresholdUsd { get; set; }

    /// <summary>
    /// Ключ инструмента для словарей графических элементов по символу:
    /// биржа, символ и тип рынка через «|».
    /// </summary>
    public static string MakeChartSymbolKey(Instrument instrument)
        => $"{instrument.ExchangeId}|{instrument.Symbol.Value}|{instrument.MarketType}";
}
