using TradeSystem.Abstractions.Position;
using TradeSystem.Core.UserData;

namespace TradeSystem.UseCases.UserData;

/// <summary>
/// Маппинг доменного IClosedPnl → CompletedTrade (use-case слой).
/// Доменный IClosedPnl остаётся чистым: не знает про UserData.
/// </summary>
public static class ClosedPnlToCompletedTradeMapper
{
    /// <summary>
    /// CreatedTime используется и как время входа, и как время выхода.
    /// exchangeId нужен, чтобы CompletedTrade.ExchangeId не оставался пустым.
    /// </summary>
    public static CompletedTrade Map(IClosedPnl src, string exchangeId, string commissionAsset = "USDT")
    {
        // Any side other than "Buy" in any letter case, including an empty string, becomes
        // "Short".
        var direction = string.Equals(src.Side, "Buy", StringComparison.OrdinalIgnoreCase) ? "Long" : "Short";
        return new CompletedTrade
        {
            Symbol = src.Symbol,
            ExchangeId = exchangeId,
            Direction = direction,
            AvgEntryPrice = src.AvgEntryPrice,
            AvgExitPrice = src.AvgExitPrice,
            Quantity = src.ClosedSize,
            RealizedPnl = src.ClosedPnl,
            TotalCommission = src.OpenFee + src.CloseFee,
            CommissionAsset = commissionAsset,
            EntryTime = src.CreatedTime,
            ExitTime = src.CreatedTime,
            FillCount = 0,
        };
    }
}
