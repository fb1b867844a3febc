namespace TradeSystem.Core.UserData;

/// <summary>
/// Direction of a completed trade, as written to <see cref="CompletedTrade.Direction"/>.
/// </summary>
public static class TradingDirection
{
    public const string Long = "Long";
    public const string Short = "Short";
}
