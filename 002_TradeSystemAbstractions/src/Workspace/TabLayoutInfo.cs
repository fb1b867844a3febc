using TradeSystem.Abstractions.Navigation;
using TradeSystem.Core.Chart;

namespace TradeSystem.Abstractions.Workspace
{
    /// <summary>
    /// Информация о layout вкладки (для сохранения в DockLayoutManager).
    /// Используется только для serialize/deserialize, не является runtime state.
    /// </summary>
    public sealed class TabLayoutInfo
    {
        /// <summary>
        /// Идентификатор вкладки.
        /// </summary>
        public string TabId { get; }
        /// <summary>
        /// Exchange identifier the tab was bound to. It is stored as given, with no check against a
        /// known exchange list.
        /// </summary>
        public string ExchangeId { get; }

        /// <summary>
        /// Тикер вкладки.
        /// </summary>
        public string Symbol { get; }

        /// <summary>
        /// Тип рынка вкладки (Spot/Perpetual).
        /// </summary>
        public string MarketType { get; }

        /// <summary>
        /// Ширина панели Clusters (null = ширина по умолчанию).
        /// </summary>
        public double? ClustersWidth { get; }

        /// <summary>
        /// Развёрнута ли панель Clusters.
        /// </summary>
        public bool ClustersExpanded { get; set; }

        /// <summary>
        /// Ширина панели Trades (null = ширина по умолчанию).
        /// </summary>
        public double? TradesWidth { get; }

        /// <summary>
        /// Ширина панели OrderBook (null = ширина по умолчанию).
        /// </summary>
        public double? OrderBookWidth { get; }

        /// <summary>
        /// Объёмы фильтра для вкладки (интерпретация зависит от <see cref="VolumeMode"/>:
        /// в "Base" — в базовом активе, в "Quote" — в quote-активе).
        /// </summary>
        public decimal[]? Volumes { get; }

        /// <summary>
        /// Значения фильтра в quote-активе (для меню в «$»-варианте).
        /// null интерпретируется как «не пересчитано».
        /// </summary>
        public decimal[]? VolumesInQuote { get; }

        /// <summary>
        /// Режим фильтра пузырьков (базовый или котируемый актив).
        /// null/пустое → "Base".
        /// </summary>
        public string? VolumeMode { get; }

        /// <summary>
        /// Индекс выбранного элемента меню объёмов (null — ни один не выбран).
        /// </summary>
        public int? SelectedVolumeIndex { get; }

        /// <summary>
        /// Множитель шага цены кластеров (null = не задан, используется дефолт).
        /// </summary>
        public int? PriceStepMultiplier { get; }

        /// <summary>
        /// Тип контента вкладки (null = ChartTerminal по умолчанию для старых файлов).
        /// </summary>
        public TabContentType? ContentType { get; }

        /// <summary>
        /// Количество знаков после запятой для цены (null = не задано).
        /// </summary>
        public int? PricePrecision { get; }

        /// <summary>
        /// Количество знаков после запятой для количества (null = не задано).
        /// </summary>
        public int? QuantityPrecision { get; }

        /// <summary>
        /// Количество свечей графика (null = не задано, для Chart контента).
        /// </summary>
        public int? ChartBarsCount { get; }

        /// <summary>
        /// Индекс первой отображаемой свечи (scroll offset) для Chart контента.
        /// </summary>
        public int? ChartScrollOffset { get; }

        /// <summary>
        /// Таймфрейм графика (null = не задано, для Chart контента).
        /// </summary>
        public ChartTimeFrame? ChartTimeFrame { get; }

        /// <summary>
        /// Тип отображения графика (TimeFrame/Renko/Range) — имя <c>ChartType</c>.
        /// </summary>
        public string? ChartTypeName { get; }

        /// <summary>
        /// Сериализованные графические объекты (<c>ChartDrawing[]</c>) на графике вкладки.
        /// </summary>
        public string? ChartDrawingsJson { get; }

        /// <summary>
        /// Графические объекты графика по отдельным тикерам
        /// (ключ — тикер, значения — сериализованные <c>ChartDrawing[]</c>);
        /// null — настройка отключена или данных нет.
        /// </summary>
        public string? PerSymbolChartDrawingsJson { get; set; }

        /// <summary>
        /// Персональные объекты графика (хранятся внутри вкладки).
        /// <c>null</c> — поле отсутствует в старом layout.
        /// </summary>
        public string? PersonalChartDrawingsJson { get; set; }

        /// <summary>
        /// Персональные объекты графика по отдельным тикерам
        /// (ключ — тикер, значения — сериализованные <c>ChartDrawing[]</c>);
        /// null — опция «по тикерам» выключена или данных нет.
        /// </summary>
        public string? PerSymbolPersonalChartDrawingsJson { get; set; }

        /// <summary>
        /// Режим исполнения сделки вкладки: <c>Manual</c>/<c>OneClick</c> (null = ручной — совместимость со старыми layout).
        /// </summary>
        public string? ExecutionMode { get; set; }

        /// <summary>
        /// Режим цены вкладки
        /// (null = не задано — совместимость со старыми layout, вкладка наследует
        /// глобальную настройку при восстановлении).
        /// </summary>
        public string? PriceMode { get; set; }

        /// <summary>Режимы отображения PnL вкладки (строка с разделителем);
        /// null — не задано (совместимость со старыми layout).</summary>
        public string? PnlDisplayModes { get; set; }

        /// <summary>Основной режим отображения PnL вкладки
        /// (null — не задано, дефолт по <see cref="ExecutionMode"/>).</summary>
        public string? PnlPrimaryMode { get; set; }

        /// <summary>
        /// Флаг вкладки «% от объёма в котируемом активе»; null — не задано.
        /// </summary>
        public bool? PnlQuoteVolumeMode { get; set; }

        /// <summary>
        /// Order book counterpart of PnlQuoteVolumeMode. A null value means the layout predates the
        /// field or never set it, and restore code has to pick a default.
        /// </summary>
        public bool? OrderBookQuoteVolumeMode { get; set; }

        /// <summary>
        /// Общий индекс каналов связки вкладок: 0 — вне группы, иначе — общие
        /// биржа/тикер с другими вкладками канала.
        /// </summary>
        public int LinkChannel { get; set; }

        /// <summary>
        /// Порог плотности по Объёму (null = нет сохранённого значения, берёт дефолт
        /// или авто-режим).
        /// </summary>
        public decimal? CustomDensity { get; set; }

        /// <summary>
        /// Выбор режима «Порог плотности Объёма» (null = нет сохранённого значения).
        /// </summary>
        public int? VolumeDensityLevels { get; set; }

        /// <summary>
        /// Выбор глубины рынка в блоке стакана (null = нет сохранённого значения).
        /// Имя <c>OrderBookDepthMode</c>.
        /// </summary>
        public string? OrderBookDepthMode { get; set; }

        /// <summary>
        /// Выбор режима линейки (null = нет сохранённого значения).
        /// Имя <c>RulerDisplayMode</c>.
        /// </summary>
        public string? RulerDisplayMode { get; set; }

        /// <summary>
        /// Количество знаков после запятой для округления объёмов в кластерах.
        /// </summary>
        public int? ClusterVolumeDecimalPlaces { get; set; }

        /// <summary>
        /// Флаг включения подсветки объёмов в кластерах.
        /// </summary>
        public bool? ClusterVolumeHighlightEnabled { get; set; }

        /// <summary>
        /// Первый порог подсветки объёмов (базовый актив).
        /// </summary>
        public decimal? ClusterVolumeHighlightThreshold1 { get; set; }

        /// <summary>
        /// Второй порог подсветки объёмов (базовый актив).
        /// </summary>
        public decimal? ClusterVolumeHighlightThreshold2 { get; set; }

        /// <summary>
        /// Первый порог подсветки объёмов в quote-активе.
        /// </summary>
        public decimal? ClusterVolumeHighlightThreshold1Quote { get; set; }

        /// <summary>
        /// Второй порог подсветки объёмов в quote-активе.
        /// </summary>
        public decimal? ClusterVolumeHighlightThreshold2Quote { get; set; }

        /// <summary>
        /// Признак: пользователь вручную ввёл пороги в единицах базового актива.
        /// </summary>
        public bool? ClusterVolumeHighlightUserEditedBase { get; set; }

        /// <summary>
        /// Признак: пользователь вручную ввёл пороги в quote-активе.
        /// </summary>
        public bool? ClusterVolumeHighlightUserEditedQuote { get; set; }

        /// <summary>
        /// Цвет первого уровня подсветки объёмов.
        /// </summary>
        public string? ClusterVolumeHighlightColor1 { get; set; }

        /// <summary>
        /// Цвет второго уровня подсветки объёмов.
        /// </summary>
        public string? ClusterVolumeHighlightColor2 { get; set; }

        /// <summary>
        /// Количество знаков после запятой для округления объёмов/цен в Trades.
        /// </summary>
        public int? TradesVolumeDecimalPlaces { get; set; }

        /// <summary>
        /// Флаг включения подсветки объёмов в стакане (OrderBook).
        /// </summary>
        public bool? VolumeHighlightEnabled { get; set; }

        /// <summary>
        /// Первый порог подсветки объёмов (базовый актив).
        /// </summary>
        public decimal? VolumeHighlightThreshold1 { get; set; }

        /// <summary>
        /// Второй порог подсветки объёмов (базовый актив).
        /// </summary>
        public decimal? VolumeHighlightThreshold2 { get; set; }

        /// <summary>
        /// Первый порог подсветки объёмов в quote-активе.
        /// </summary>
        public decimal? VolumeHighlightThreshold1Quote { get; set; }

        /// <summary>
        /// Второй порог подсветки объёмов в quote-активе.
        /// </summary>
        public decimal? VolumeHighlightThreshold2Quote { get; set; }

        /// <summary>
        /// Признак: пользователь вручную ввёл пороги в единицах базового актива.
        /// </summary>
        public bool? VolumeHighlightUserEditedBase { get; set; }

        /// <summary>
        /// Признак: пользователь вручную ввёл пороги в quote-активе.
        /// </summary>
        public bool? VolumeHighlightUserEditedQuote { get; set; }

        /// <summary>
        /// Цвет первого уровня подсветки объёмов.
        /// </summary>
        public string? VolumeHighlightColor1 { get; set; }

        /// <summary>
        /// Цвет второго уровня подсветки объёмов.
        /// </summary>
        public string? VolumeHighlightColor2 { get; set; }

        /// <summary>
        /// Флаг подсветки всей строки (true) или только столбца объёма (false).
        /// </summary>
        public bool? VolumeHighlightFullRow { get; set; }

        /// <summary>
        /// Базовый актив инструмента вкладки (для фильтра Пузырьков в quote-режиме).
        /// </summary>
        public string? BaseAsset { get; set; }

        /// <summary>
        /// Котируемый актив инструмента вкладки (для фильтра Пузырьков в quote-режиме).
        /// </summary>
        public string? QuoteAsset { get; set; }

        /// <summary>
        /// Размер контракта фьючерса вкладки (null — не задан).
        /// </summary>
        public decimal? ContractSize { get; set; }

        /// <summary>
        /// Количество знаков после запятой котируемого актива (null — не задано).
        /// </summary>
        public int? QuotePrecision { get; set; }

        /// <summary>
        /// Автоудаление сигнальных уровней (null — не задано).
        /// </summary>
        public bool? AutoDeleteSignalLevels { get; set; }

        /// <summary>
        /// Автоцентрирование графика: null — старые layout, true — центрировать, false — выключить.
        /// </summary>
        public bool? AutoCenterEnabled { get; set; }

        /// <summary>
        /// Цвет сигнальных уровней «#RRGGBB» (null — дефолт).
        /// </summary>
        public string? SignalLevelColor { get; set; }

        /// <summary>
        /// Цвет ценовых уровней «#RRGGBB» (null — дефолт).
        /// </summary>
        public string? PriceLevelColor { get; set; }

        /// <summary>
        /// Автоматический тейк-профит включён.
        /// </summary>
        public bool? AutoTakeProfitEnabled { get; set; }
        /// <summary>
        /// These auto stop-loss and take-profit settings and the limit-order range settings are
        /// settable after construction, since no constructor takes them. Null on any of them means
        /// the layout did not save it. The Mode strings are stored raw, and pairing a Mode with its
        /// Value is left to the reader.
        /// </summary>
        public bool? AutoStopLossEnabled { get; set; }
        public string? AutoTakeProfitMode { get; set; }
        public string? AutoStopLossMode { get; set; }
        public decimal? AutoTakeProfitValue { get; set; }
        public decimal? AutoStopLossValue { get; set; }
        public bool? LimitOrderRangeEnabled { get; set; }
        public string? LimitOrderRangeMode { get; set; }
        public decimal? LimitOrderRangeValue { get; set; }

        /// <summary>
        /// Предпочитаемый тип рынка для вкладки (Spot/Perpetual).
        /// null = вкладка ещё не выбирала рынок.
        /// </summary>
        public string? PreferredMarketType { get; set; }

        /// <summary>
        /// Снапшот настроек фильтра скринера вкладки (сериализованный);
        /// null — не задано (компоновка без этого поля).
        /// </summary>
        public string? ScreenerSettingsJson { get; set; }

        /// <summary>
        /// Показывать ли трейды рынка на графике свечей; null — не задано
        /// (компоновка без этого поля).
        /// </summary>
        public bool? ShowTradesOnChart { get; set; }

        /// <summary>
        /// Minimal overload, identity only. Every optional layout value ends up null through the
        /// chain below.
        /// </summary>
        public TabLayoutInfo(string tabId, string exchangeId, string symbol, string marketType)
            : this(tabId, exchangeId, symbol, marketType, null, null, null, null, null, null, null, null)
        {
        }

        /// <summary>
        /// Each shorter overload fills the missing trailing arguments with null and forwards to the
        /// next longer one. That keeps construction calls written for older layout shapes
        /// compiling.
        /// </summary>
        public TabLayoutInfo(string tabId, string exchangeId, string symbol, string marketType, double? clustersWidth, double? tradesWidth, double? orderBookWidth)
            : this(tabId, exchangeId, symbol, marketType, clustersWidth, tradesWidth, orderBookWidth, null, null, null, null, null)
        {
        }

        public TabLayoutInfo(string tabId, string exchangeId, string symbol, string marketType, double? clustersWidth, double? tradesWidth, double? orderBookWidth, decimal[]? volumes)
            : this(tabId, exchangeId, symbol, marketType, clustersWidth, tradesWidth, orderBookWidth, volumes, null, null, null, null)
        {
        }

        public TabLayoutInfo(string tabId, string exchangeId, string symbol, string marketType, double? clustersWidth, double? tradesWidth, double? orderBookWidth, decimal[]? volumes, int? priceStepMultiplier)
            : this(tabId, exchangeId, symbol, marketType, clustersWidth, tradesWidth, orderBookWidth, volumes, priceStepMultiplier, null, null, null)
        {
        }

        public TabLayoutInfo(string tabId, string exchangeId, string symbol, string marketType, double? clustersWidth, double? tradesWidth, double? orderBookWidth, decimal[]? volumes, int? priceStepMultiplier, TabContentType? contentType)
            : this(tabId, exchangeId, symbol, marketType, clustersWidth, tradesWidth, orderBookWidth, volumes, priceStepMultiplier, contentType, null, null)
        {
        }

        /// <summary>
        /// Passes null for volumesInQuote, volumeMode and selectedVolumeIndex, so tabs built this
        /// way report the default volume mode.
        /// </summary>
        public TabLayoutInfo(string tabId, string exchangeId, string symbol, string marketType, double? clustersWidth, double? tradesWidth, double? orderBookWidth, decimal[]? volumes, int? priceStepMultiplier, TabContentType? contentType, int? pricePrecision, int? quantityPrecision)
            : this(tabId, exchangeId, symbol, marketType, clustersWidth, tradesWidth, orderBookWidth, volumes, priceStepMultiplier, contentType, pricePrecision, quantityPrecision, null, null, null)
        {
        }

        public TabLayoutInfo(string tabId, string exchangeId, string symbol, string marketType, double? clustersWidth, double? tradesWidth, double? orderBookWidth, decimal[]? volumes, int? priceStepMultiplier, TabContentType? contentType, int? pricePrecision, int? quantityPrecision, decimal[]? volumesInQuote, string? volumeMode, int? selectedVolumeIndex)
            : this(tabId, exchangeId, symbol, marketType, clustersWidth, tradesWidth, orderBookWidth, volumes, priceStepMultiplier, contentType, pricePrecision, quantityPrecision, volumesInQuote, volumeMode, selectedVolumeIndex, null)
        {
        }

        public TabLayoutInfo(string tabId, string exchangeId, string symbol, string marketType, double? clustersWidth, double? tradesWidth, double? orderBookWidth, decimal[]? volumes, int? priceStepMultiplier, TabContentType? contentType, int? pricePrecision, int? quantityPrecision, decimal[]? volumesInQuote, string? volumeMode, int? selectedVolumeIndex, int? chartBarsCount)
            : this(tabId, exchangeId, symbol, marketType, clustersWidth, tradesWidth, orderBookWidth, volumes, priceStepMultiplier, contentType, pricePrecision, quantityPrecision, volumesInQuote, volumeMode, selectedVolumeIndex, chartBarsCount, null, null)
        {
        }

        /// <summary>
        /// ChartScrollOffset is passed as null here, because it sits before chartTimeFrame in the
        /// full signature. Changing the order of these nulls would shift values into the wrong
        /// parameters.
        /// </summary>
        public TabLayoutInfo(string tabId, string exchangeId, string symbol, string marketType, double? clustersWidth, double? tradesWidth, double? orderBookWidth, decimal[]? volumes, int? priceStepMultiplier, TabContentType? contentType, int? pricePrecision, int? quantityPrecision, decimal[]? volumesInQuote, string? volumeMode, int? selectedVolumeIndex, int? chartBarsCount, ChartTimeFrame? chartTimeFrame, string? chartTypeName)
            : this(tabId, exchangeId, symbol, marketType, clustersWidth, tradesWidth, orderBookWidth, volumes, priceStepMultiplier, contentType, pricePrecision, quantityPrecision, volumesInQuote, volumeMode, selectedVolumeIndex, chartBarsCount, null, chartTimeFrame, chartTypeName, null)
        {
        }

        /// <summary>
        /// This is the only constructor that assigns the get-only properties. All properties with
        /// setters are filled afterwards by the caller, typically in an object initializer.
        /// </summary>
        public TabLayoutInfo(string tabId, string exchangeId, string symbol, string marketType, double? clustersWidth, double? tradesWidth, double? orderBookWidth, decimal[]? volumes, int? priceStepMultiplier, TabContentType? contentType, int? pricePrecision, int? quantityPrecision, decimal[]? volumesInQuote, string? volumeMode, int? selectedVolumeIndex, int? chartBarsCount, int? chartScrollOffset, ChartTimeFrame? chartTimeFrame, string? chartTypeName, string? chartDrawingsJson)
        {
            TabId = tabId;
            ExchangeId = exchangeId;
            Symbol = symbol;
            MarketType = marketType;
            ClustersWidth = clustersWidth;
            TradesWidth = tradesWidth;
            OrderBookWidth = orderBookWidth;
            // Both arrays are kept by reference rather than copied, so mutating the caller's array
            // changes what gets saved.
            Volumes = volumes;
            VolumesInQuote = volumesInQuote;
            VolumeMode = volumeMode;
            SelectedVolumeIndex = selectedVolumeIndex;
            PriceStepMultiplier = priceStepMultiplier;
            ContentType = contentType;
            PricePrecision = pricePrecision;
            QuantityPrecision = quantityPrecision;
            ChartBarsCount = chartBarsCount;
            ChartScrollOffset = chartScrollOffset;
            ChartTimeFrame = chartTimeFrame;
            ChartTypeName = chartTypeName;
            ChartDrawingsJson = chartDrawingsJson;
        }
    }
}
