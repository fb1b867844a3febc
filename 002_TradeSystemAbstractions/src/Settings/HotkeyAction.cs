/*
 * Lists the commands a hotkey can trigger, covering order book view, orders at market or best
 * price, placement modes, tab groups, levels, chart navigation and drawing.
 */
namespace TradeSystem.Abstractions.Settings;

/// <summary>
/// Действия, доступные для горячих клавиш в окнах стакана книги ордеров.
/// </summary>
public enum HotkeyAction
{
    /// <summary>
    /// Members carry implicit numbers from zero in declaration order, so inserting one shifts the
    /// value of every later member.
    /// </summary>
    OpenChart,
    CenterOnSpread,
    EditCompressionStep,
    CompressOrderBook,
    DecompressOrderBook,
    CancelAllLimitOrders,
    BuyMarket,
    SellMarket,
    BuyAtBestBid,
    BuyBeforeBestBid,
    SellAtBestAsk,
    SellBeforeBestAsk,
    CloseAllPositions,
    StopTakePlacementMode,
    PendingOrderPlacementMode,
    NextTabGroup,
    CreateTabGroup,
    AddLevel,
    ClearAllLevels,
    AddSignalLevel,
    ClearAllSignalLevels,
    RulerMeasurementMode,
    ClosePositionLimitMode,
    ChartFullscreen,
    EqualizerMode,
    ChartScrollToEnd,
    ChartScrollToStart,
    ShowTradesOnChart,
    DrawLine,
    DrawRect,
    DrawRay,
    DrawHLine,
    DrawHRay
}
