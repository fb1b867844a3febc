/*
 * Default hotkey layout, grouped into workspace, chart, order book and trading sections and stored
 * with a version number. Each binding is built either with a key name or empty, which means
 * unassigned. Trading actions also carry enable and confirmation flags. Default returns a new
 * instance on every access, so a caller can change what it gets without affecting later defaults.
 */
namespace TradeSystem.Abstractions.Settings;

public sealed class HotkeySettings
{
    /// <summary>
    /// Version starts from this constant, so every instance created here reports 3.
    /// </summary>
    public const int CurrentVersion = 3;

    public int Version { get; set; } = CurrentVersion;

    public static HotkeySettings Default => new();

    public WorkspaceHotkeys Workspace { get; set; } = new();
    public ChartHotkeys     Chart     { get; set; } = new();
    public OrderBookHotkeys OrderBook { get; set; } = new();
    public TradingHotkeys   Trading   { get; set; } = new();
}

public sealed class WorkspaceHotkeys
{
    public HotkeyBinding OpenChart       { get; set; } = new("F8");
    public HotkeyBinding NextTabGroup    { get; set; } = new("Tab");
    public HotkeyBinding CreateTabGroup  { get; set; } = new();               // не назначено
    public HotkeyBinding ToggleMarketType { get; set; } = new("F7");
}

public sealed class ChartHotkeys
{
    /// <summary>
    /// F is also the default for the order book's EqualizerMode, and E is also the default for
    /// EditCompressionStep. Nothing here stops one key from appearing in several groups.
    /// </summary>
    public HotkeyBinding ChartFullscreen    { get; set; } = new("F");
    public HotkeyBinding ChartScrollToEnd   { get; set; } = new("Right");
    public HotkeyBinding ChartScrollToStart { get; set; } = new("Left");
    public HotkeyBinding ShowTradesOnChart  { get; set; } = new("E");
    public HotkeyBinding DrawLine           { get; set; } = new();             // не назначено
    public HotkeyBinding DrawRect           { get; set; } = new();             // не назначено
    public HotkeyBinding DrawRay            { get; set; } = new();             // не назначено
    public HotkeyBinding DrawHLine          { get; set; } = new();             // не назначено
    public HotkeyBinding DrawHRay           { get; set; } = new();             // не назначено
}

public sealed class OrderBookHotkeys
{
    /// <summary>
    /// Key names such as LeftShift, OemPlus and OemMinus are kept as plain strings, and nothing in
    /// this file checks them against a key enumeration.
    /// </summary>
    public HotkeyBinding CenterOnSpread          { get; set; } = new("LeftShift");
    public HotkeyBinding EditCompressionStep     { get; set; } = new("E");
    public HotkeyBinding CompressOrderBook       { get; set; } = new("OemPlus");
    public HotkeyBinding DecompressOrderBook     { get; set; } = new("OemMinus");
    public HotkeyBinding RulerMeasurementMode    { get; set; } = new("R");
    public HotkeyBinding EqualizerMode           { get; set; } = new("F");
}

public sealed class TradingHotkeys
{
    /// <summary>
    /// By default Space cancels all limit orders, enabled and without confirmation.
    /// CloseAllPositions is unassigned but requires confirmation when it is bound.
    /// </summary>
    public HotkeyBinding CancelAllLimitOrders    { get; set; } = new("Space");
    public bool IsCancelAllLimitOrdersEnabled     { get; set; } = true;
    public bool IsCancelAllLimitOrdersConfirmationRequired { get; set; } = false;
    public HotkeyBinding BuyMarket               { get; set; } = new("Q");
    public HotkeyBinding SellMarket              { get; set; } = new("W");
    public bool IsBuyMarketEnabled               { get; set; } = true;
    public bool IsSellMarketEnabled              { get; set; } = true;
    public HotkeyBinding BuyAtBestBid            { get; set; } = new("A");
    public bool IsBuyAtBestBidEnabled            { get; set; } = true;
    /// <summary>
    /// BuyBeforeBestBid and SellBeforeBestAsk start unassigned yet enabled. An enabled flag alone
    /// therefore doesn't mean a key is bound, and the binding's IsAssigned has to be checked as
    /// well.
    /// </summary>
    public HotkeyBinding BuyBeforeBestBid        { get; set; } = new();
    public bool IsBuyBeforeBestBidEnabled        { get; set; } = true;
    public HotkeyBinding SellAtBestAsk           { get; set; } = new("S");
    public bool IsSellAtBestAskEnabled           { get; set; } = true;
    public HotkeyBinding SellBeforeBestAsk       { get; set; } = new();
    public bool IsSellBeforeBestAskEnabled       { get; set; } = true;
    public HotkeyBinding CloseAllPositions       { get; set; } = new();
    public bool IsCloseAllPositionsEnabled        { get; set; } = true;
    public bool IsCloseAllPositionsConfirmationRequired { get; set; } = true;
    public HotkeyBinding StopTakePlacementMode   { get; set; } = new("Z");
    public bool IsStopTakePlacementModeEnabled    { get; set; } = true;
    public HotkeyBinding PendingOrderPlacementMode { get; set; } = new("V");
    public bool IsPendingOrderPlacementModeEnabled { get; set; } = true;
    /// <summary>
    /// Level actions have no enable flags. AddLevel (L) and AddSignalLevel (K) have keys, while
    /// both clear actions are unassigned.
    /// </summary>
    public HotkeyBinding AddLevel                { get; set; } = new("L");
    public HotkeyBinding ClearAllLevels          { get; set; } = new();
    public HotkeyBinding AddSignalLevel          { get; set; } = new("K");
    public HotkeyBinding ClearAllSignalLevels    { get; set; } = new();
    public HotkeyBinding ClosePositionLimitMode  { get; set; } = new("LeftAlt");
}
