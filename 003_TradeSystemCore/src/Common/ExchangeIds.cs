namespace TradeSystem.Core.Common;

/// <summary>
/// Exchange identifiers, equal to the <c>ExchangeId</c> that each connector reports.
/// </summary>
public static class ExchangeIds
{
    public const string Aster = "Aster";
    public const string Binance = "Binance";
    public const string Bitget = "Bitget";
    public const string Bybit = "Bybit";
    public const string Hyperliquid = "Hyperliquid";
    public const string Mexc = "mexc";
    public const string Okx = "OKX";
}
