namespace TradeSystem.Core.Trading;

/// <summary>
/// Trade history column settings and exchange market visibility/order.
/// </summary>
public sealed class TradeHistorySettings
{
    /// <summary>Column visibility (key: column name, value: visible)</summary>
    public Dictionary<string, bool> ColumnVisibility { get; set; } = new();

    /// <summary>Market visibility and order per exchange (key: exchange name, value: ordered list of visible MarketType indices)</summary>
    public Dictionary<string, List<int>> ExchangeMarkets { get; set; }

    /// <summary>Whether completed trades are shown in the history viewer</summary>
    public bool ShowCompletedTrades { get; set; } = false;

    /// <summary>Number of trade records to show per page (pagination size)</summary>
    public int PageSize { get; set; } = 50;

    /// <summary>List of base symbols traded per exchange-market (used for symbol autocomplete)</summary>
    public Dictionary<string, List<string>> TradedSymbols { get; set; } = new();
}
