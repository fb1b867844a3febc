namespace TradeSystem.Abstractions.Settings
{
    /// <summary>
    /// Глобальные настройки торговли, применяемые ко всем активам.
    /// </summary>
    public sealed class GlobalTradingSettings
    {
        // ═══════════════════════════════════════════════
        // Режим и способ расчёта
        // ═══════════════════════════════════════════════

        /// <summary>Режим исполнения ордеров.</summary>
        public string ExecutionMode { get; set; } = "Exchange";

        // ═══════════════════════════════════════════════
        // Авто тейк-профит
        // ═══════════════════════════════════════════════

        /// <summary>Включён ли авто тейк-профит для лимитных ордеров.</summary>
        public bool AutoTakeProfitEnabled { get; set; }

        /// <summary>Способ расчёта авто тейк-профита: Percent, Ticks.</summary>
        public string AutoTakeProfitMode { get; set; } = "Percent";

        /// <summary>Значение авто тейк-профита: процент или количество тиков в зависимости от режима.</summary>
        public decimal AutoTakeProfitValue { get; set; }

        // ═══════════════════════════════════════════════
        // Авто стоп-лосс
        // ═══════════════════════════════════════════════

        /// <summary>Включён ли авто стоп-лосс для лимитных ордеров.</summary>
        public bool AutoStopLossEnabled { get; set; }

        /// <summary>Способ расчёта авто стоп-лосса: Percent, Ticks.</summary>
        public string AutoStopLossMode { get; set; } = "Percent";

        /// <summary>Значение авто стоп-лосса: процент или количество тиков в зависимости от режима.</summary>
        public decimal AutoStopLossValue { get; set; }

        // ═══════════════════════════════════════════════
        // Слежка цены
        // ═══════════════════════════════════════════════

        /// <summary>Включена ли слежка цены лимитного ордера за текущей биржевой ценой.</summary>
        public bool LimitOrderRangeEnabled { get; set; }

        /// <summary>Способ расчёта зоны слежки: Percent, Ticks.</summary>
        public string LimitOrderRangeMode { get; set; } = "Percent";

        /// <summary>Значение зоны слежки: процент или количество тиков в зависимости от режима.</summary>
        public decimal LimitOrderRangeValue { get; set; }
    }
}
