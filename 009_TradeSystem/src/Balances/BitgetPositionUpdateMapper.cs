/*
 * Converts an account-channel push message into a position update that holds one balance snapshot
 * per entry with a margin coin, and keeps the message timestamp. It returns null when no entry can
 * be reported.
 */
using System.Globalization;
using TradeSystem.Services.Bitget.UsdtFutures.UserData;
using TradeSystem.Services.Bitget.UsdtFutures.UserData.Dto;

namespace Balances;

/// <summary>
/// account channel 推送转持仓更新（投影为通用 IPositionUpdate）
/// </summary>
internal static class BitgetPositionUpdateMapper
{
    public static BitgetUsdtFuturesAccountPositionUpdate? BuildPositionUpdate(BitgetUsdtFuturesAccountWsMessage msg)
    {
        if (msg.Data == null || msg.Data.Count == 0) return null;

        var balances = new List<TradeSystem.Core.Account.IBalance>(msg.Data.Count);
        foreach (var item in msg.Data)
        {
            if (string.IsNullOrEmpty(item.MarginCoin)) continue;

            var available = ParseDecimal(item.Available);
            // Locked and Frozen are added into one frozen amount, so "2.5" and "1" give 3.5.
            var frozen = ParseDecimal(item.Locked) + ParseDecimal(item.Frozen);
            var total = ParseDecimal(item.Equity);

            balances.Add(new BalanceSnapshot(item.MarginCoin, available, frozen, total));
        }

        // If every entry lacked a margin coin, null is returned rather than an empty update.
        if (balances.Count == 0) return null;

        return new BitgetUsdtFuturesAccountPositionUpdate(msg.Ts, balances);
    }

    private static decimal ParseDecimal(string? s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        // Text that cannot be parsed reads as 0, so a bad field shows up as a zero balance.
        return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0m;
    }
}
