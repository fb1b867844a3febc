using System.Collections.Generic;
using TradeSystem.Abstractions.Localization;
using TradeSystem.Abstractions.Theme;

namespace TradeSystem.Abstractions.Settings;

/// <summary>
/// Persisted UI preferences. Version holds the schema number, and a fresh instance starts at
/// CurrentVersion.
/// </summary>
public sealed class UserPreferences
{
    public int Version { get; set; } = CurrentVersion;
    public const int CurrentVersion = 1;

    public static UserPreferences Default => new();

    /// <summary>
    /// Theme defaults to Dark. Language and AutoChartPosition take their enum defaults.
    /// </summary>
    public AppTheme Theme { get; set; } = AppTheme.Dark;
    public string? RenderThemeId { get; set; }
    public AppLanguage Language { get; set; }
    public bool PairedOpeningEnabled { get; set; } = false;
    public bool OpenOnAllExchangesEnabled { get; set; } = false;
    public ChartPosition AutoChartPosition { get; set; }
    public bool AutoCreateChartWithOrderBook { get; set; } = true;
    /// <summary>
    /// Timestamps are stored as long. The key format is set by the code that writes them.
    /// </summary>
    public Dictionary<string, long> ClearedTradeTimestamps { get; set; } = [];

    /// <summary>
    /// Market types are stored as ints, so changing the enum values would remap saved data.
    /// </summary>
    public Dictionary<string, List<int>> FinResExchangeMarkets { get; set; } = [];

    public string FontFamily { get; set; } = "Verdana";
    public int FontSize { get; set; } = 11;

    // --- Стакан ---
    public int RowVerticalPadding { get; set; } = 0;
    /// <summary>
    /// Padding in pixels, and the number of rows scrolled per wheel notch (5).
    /// </summary>
    public int OrderBookRightPadding { get; set; } = 15;
    public int OrderBookScrollRowsPerWheelClick { get; set; } = 5;

    /// <summary>Режим отображения сетки в стакане: 0=все, 1=нечетные, 2=четные.</summary>
    public int RoundLevelGridStep { get; set; } = 0;

    /// <summary>Включить/выключить фоновую сетку стакана заявок.</summary>
    public bool ShowOrderBookGrid { get; set; } = true;

    /// <summary>Показывать границу интервала кластеров.</summary>
    public bool ShowClusterIntervalBorder { get; set; } = true;

    /// <summary>Акцептованная версия EULA (0 = не принято).</summary>
    public int AcceptedEulaVersion { get; set; } = 0;

    /// <summary>Режим закрепления главного окна поверх остальных.</summary>
    public bool IsPinEnabled { get; set; } = true;

    /// <summary>Часовой пояс часов главного окна.</summary>
    public ClockTimeZone MainWindowClockTimeZone { get; set; } = ClockTimeZone.Local;

    // --- Звуки ---
    public SoundSettings Sound { get; set; } = new();

    /// <summary>Режим отображения объёмов в таблице позиций.</summary>
    public PositionsVolumeDisplayMode PositionsTableVolumeMode { get; set; }

    /// <summary>Режим отображения PnL в позициях: Currency (USDT) или Percent (%).</summary>
    public PnlDisplayMode PositionsTablePnlMode { get; set; } = PnlDisplayMode.Currency;

    /// <summary>Отменять лимитные ордера при закрытии всех позиций.</summary>
    public bool CancelLimitOrdersOnPositionClose { get; set; } = false;

    /// <summary>Глобальная видимость колонок таблицы позиций (по ключу).</summary>
    public Dictionary<string, bool> PositionsTableColumnVisibility { get; set; } = new();

    /// <summary>Глобальные ширины колонок таблицы позиций (по ключу).</summary>
    public Dictionary<string, double> PositionsTableColumnWidths { get; set; } = new();

    /// <summary>Пресеты объёмов пользователя (ключ — назначение, значение — массив объёмов).</summary>
    public Dictionary<string, decimal[]> VolumePresets { get; set; } = new();

    /// <summary>Настройки панелей по умолчанию.</summary>
    public GlobalPanelSettings PanelDefaults { get; set; } = new();

    /// <summary>Показывать уведомления об изменении статуса подключения.</summary>
    public bool ShowConnectionStatusNotifications { get; set; } = true;

    /// <summary>Показывать всплывающие подсказки (ToolTip) при наведении.</summary>
    public bool ShowTooltips { get; set; } = true;

    /// <summary>Автоматически удалять ценовые уровни сигналов при срабатывании.</summary>
    public bool AutoDeleteSignalLevels { get; set; }

    /// <summary>Время автоматического закрытия toast при срабатывании уровня (сек).</summary>
    public int SignalLevelToastDurationSeconds { get; set; } = 30;

    /// <summary>Закрывать уведомления уровней сигналов только вручную (крестиком).</summary>
    public bool SignalLevelToastCloseOnlyManually { get; set; } = false;

    // ---- Правая линейка ----
    /// <summary>Показывать строку тиков на правой линейке.</summary>
    public bool RulerShowTicks { get; set; } = true;

    /// <summary>Показывать строку процентов на правой линейке.</summary>
    public bool RulerShowPercent { get; set; } = true;

    /// <summary>Показывать строку PnL на правой линейке.</summary>
    public bool RulerShowPnl { get; set; } = false;

    /// <summary>Показывать строку суммы объёмов на правой линейке.</summary>
    public bool RulerShowVolumeSum { get; set; } = false;

    // ---- Правая линейка при наведении курсора (hover) ----
    /// <summary>Показывать строку тиков в hover-линейке.</summary>
    public bool HoverRulerShowTicks { get; set; } = false;

    /// <summary>Показывать строку процентов в hover-линейке.</summary>
    public bool HoverRulerShowPercent { get; set; } = true;

    /// <summary>Показывать строку PnL в hover-линейке.</summary>
    public bool HoverRulerShowPnl { get; set; } = false;

    /// <summary>Показывать строку суммы объёмов в hover-линейке.</summary>
    public bool HoverRulerShowVolumeSum { get; set; } = false;
}

/// <summary>
/// Per-event sound switches. Volume is 0.0 to 1.0. A null built-in sound name means the default
/// sound is used.
/// </summary>
public sealed class SoundSettings
{
    /// <summary>Громкость: 0.0 – 1.0.</summary>
    public float Volume { get; set; } = 0.7f;

    /// <summary>
    /// Order placed, order filled and signal level alerts are off by default. Close-by-limit alerts
    /// are on.
    /// </summary>
    public bool IsOrderPlacedEnabled { get; set; }
    /// <summary>Встроенный звук для успешного выставления заявки или null — по умолчанию.</summary>
    public string? OrderPlacedBuiltInSound { get; set; }

    public bool IsOrderFilledEnabled { get; set; }
    /// <summary>Встроенный звук для исполнения/частичного исполнения заявки или null — по умолчанию.</summary>
    public string? OrderFilledBuiltInSound { get; set; }

    /// <summary>
    /// Large-volume sound has no switch here; LargeVolumeNotificationEnabled on each instrument
    /// enables it.
    /// </summary>
    public bool IsSignalLevelEnabled { get; set; }
    /// <summary>Встроенный звук для срабатывания ценового уровня или null — по умолчанию.</summary>
    public string? SignalLevelBuiltInSound { get; set; }

    /// <summary>Встроенный звук для крупной сделки или null — по умолчанию.</summary>
    public string? LargeVolumeBuiltInSound { get; set; }

    /// <summary>Включить звуковое оповещение при закрытии заявки по лимиту.</summary>
    public bool IsOrderCloseLimitEnabled { get; set; } = true;
    /// <summary>Встроенный звук для закрытия заявки по лимиту или null — по умолчанию.</summary>
    public string? OrderCloseLimitBuiltInSound { get; set; }

    /// <summary>Включить звуковое оповещение при совпадении инструмента в скринере.</summary>
    public bool IsScreenerInstrumentMatchedEnabled { get; set; }
    /// <summary>Встроенный звук для совпадения в скринере или null — по умолчанию.</summary>
    public string? ScreenerInstrumentMatchedBuiltInSound { get; set; }
}
