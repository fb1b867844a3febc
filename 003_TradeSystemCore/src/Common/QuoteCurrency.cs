namespace TradeSystem.Core.Common;

/// <summary>
/// Quote currencies of the instruments.
/// </summary>
public static class QuoteCurrency
{
    public const string USDT = "USDT";
}
