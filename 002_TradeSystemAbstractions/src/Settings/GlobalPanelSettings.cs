namespace TradeSystem.Abstractions.Settings
{
    /// <summary>
    /// Общие настройки панелей инструментов Orderbook и Clusters.
    /// Применяются ко всем панелям обоих типов одновременно.
    /// </summary>
    public sealed class GlobalPanelSettings
    {
        // ═══════════════════════════════════════════════
        // Общее: стакан и кластеры
        // ═══════════════════════════════════════════════

        /// <summary>Подсветка объёмов на всю строку.</summary>
        public bool VolumeHighlightFullRow { get; set; }

        /// <summary>
        /// Десятичных знаков для объёмов (стакан + кластеры). -1 = авто.
        /// </summary>
        public int OrderBookVolumeDecimalPlaces { get; set; } = -1;


        // ═══════════════════════════════════════════════
        // Стакан: отображение
        // ═══════════════════════════════════════════════

        /// <summary>Глубина стакана.</summary>
        public string OrderBookDepthMode { get; set; } = "Unlimited";

        /// <summary>Автоцентрирование при открытии панели.</summary>
        public bool AutoCenterEnabled { get; set; } = true;

        // ═══════════════════════════════════════════════
        // Стакан: подсветка объёмов
        // ═══════════════════════════════════════════════

        /// <summary>Подсветка объёмов в стакане.</summary>
        public bool VolumeHighlightEnabled { get; set; } = true;

        // ═══════════════════════════════════════════════
        // Стакан: плотности вне экрана
        // ═══════════════════════════════════════════════

        /// <summary>Показывать подписи плотностей вне экрана.</summary>
        public bool OffScreenDensityEnabled { get; set; } = true;

        /// <summary>Способ фильтрации плотностей: AbsoluteThreshold | ScaleFraction | AverageMultiple.</summary>
        public string OffScreenDensityThresholdMode { get; set; } = "ScaleFraction";

        /// <summary>Порог плотностей вне экрана в процентах (ScaleFraction).</summary>
        public decimal OffScreenDensityScaleFractionPercent { get; set; } = 25m;

        /// <summary>Порог плотностей как кратность (AverageMultiple).</summary>
        public decimal OffScreenDensityAverageMultiplier { get; set; } = 5m;

        /// <summary>Максимум подписей плотностей выше и ниже текущей цены.</summary>
        public int OffScreenDensityMaxPerSide { get; set; } = 3;

        /// <summary>Способ вывода расстояния.</summary>
        public string OffScreenDensityDistanceUnit { get; set; } = "Percent";

        /// <summary>Выводить цену в подписи плотностей вне экрана.</summary>
        public bool OffScreenDensityShowPrice { get; set; } = true;

        /// <summary>Выводить расстояние до уровня в подписи плотностей вне экрана.</summary>
        public bool OffScreenDensityShowDistance { get; set; } = true;


        /// <summary>Scan range %: как далеко искать уровни за пределами видимости.</summary>
        public decimal OffScreenDensityScanRangePercent { get; set; }

        /// <summary>Период агрегации тиков, мс.</summary>
        public int TickAggregationPeriodMs { get; set; }

        // ═══════════════════════════════════════════════
        // Кластеры
        // ═══════════════════════════════════════════════

        /// <summary>Десятичных знаков для объёмов в кластерах (-1 = авто).</summary>
        public int ClusterVolumeDecimalPlaces { get; set; } = -1;

        /// <summary>Подсветка объёмов в кластерах.</summary>
        public bool ClusterVolumeHighlightEnabled { get; set; } = true;

        // ═══════════════════════════════════════════════
        // Лента сделок
        // ═══════════════════════════════════════════════

        /// <summary>Десятичные знаки для объёмов в ленте сделок (-1 = авто).</summary>
        public int TradesVolumeDecimalPlaces { get; set; } = -1;

        /// <summary>Подсветка объёмов в ленте сделок.</summary>
        public bool TradesVolumeHighlightEnabled { get; set; } = true;

        // ═══════════════════════════════════════════════
        // Фильтрация тиков
        // ═══════════════════════════════════════════════

        /// <summary>
        /// Minimum trade value in USD; trades below this value are hidden.
        /// </summary>
        public decimal TickHideValueBelowUsd { get; set; }

        /// <summary>
        /// Абсолютный порог плотностей вне экрана (AbsoluteThreshold).
        /// </summary>
        public decimal OffScreenDensityAbsoluteThreshold { get; set; }

        /// <summary>
        /// Минимальный нотионал тика в USD, ниже которого тик скрывается.
        /// </summary>
        public decimal TickHideBelowUsd { get; set; }

        /// <summary>
        /// Minimum trade notional value in USD.
        /// </summary>
        public decimal TickMinVolumeUsd { get; set; }

        /// <summary>
        /// Включить оповещение при превышении тиком сделки порога в долларах.
        /// </summary>
        public bool LargeVolumeNotificationEnabled { get; set; }

        /// <summary>
        /// Порог долларового объёма тика сделки для оповещения.
        /// </summary>
        public decimal LargeVolumeNotificationThresholdUsd { get; set; }

        // ═══════════════════════════════════════════════
        // Factory
        // ═══════════════════════════════════════════════

        public static GlobalPanelSettings Default => new();

        /// <summary>
        /// Default builds a new instance on every read, so callers can edit it without affecting
        /// one another. Clone is shallow, but every property here is a bool, int, decimal or
        /// string. Strings are immutable, so the copy shares no mutable state with the source.
        /// Adding a list, array or other reference-type property would make the copy share that
        /// object with the original.
        /// </summary>
        public GlobalPanelSettings Clone()
        {
            // MemberwiseClone copies every field, including any field added later, so new
            // value-type settings need no change here.
            return (GlobalPanelSettings)MemberwiseClone();
        }
    }
}
