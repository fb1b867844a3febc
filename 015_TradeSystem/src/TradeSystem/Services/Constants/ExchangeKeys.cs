namespace TradeSystem.Services.Constants;

/// <summary>
/// Keys and values of exchange payloads shared by the OKX parsers.
/// </summary>
internal static class ExchangeKeys
{
    /// <summary>The "data" array of a push or REST envelope.</summary>
    public const string Data = "data";

    /// <summary>Buy side as sent by the exchange ("buy").</summary>
    public const string Buy = "buy";
}
