using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.ExternalScreener;

/// <summary>Request from an external screener to open an instrument tab.</summary>
public sealed class ExternalScreenerOpenRequest
{
    /// <summary>Exchange id, if given.</summary>
    public string? ExchangeId { get; init; }

    /// <summary>Instrument symbol, e.g. BTCUSDT.</summary>
    public required string Symbol { get; init; }

    /// <summary>Market of the instrument.</summary>
    public required MarketType MarketType { get; init; }
}

/// <summary>
/// Unavailable is distinct from InstrumentNotFound: the symbol may exist even though the handler
/// could not open it.
/// </summary>
public enum ExternalScreenerOutcome
{
    Opened,
    InstrumentNotFound,
    Unavailable
}
