using TradeSystem.Core.Common;
using TradeSystem.Core.Market;

namespace App.Market.Models;

/// <summary>
/// Builds a <see cref="Trade"/> from a MEXC futures deal (price, volume, side T, time t).
/// </summary>
internal static class TradeFactory
{
    /// <summary>MEXC deal side: 1 buy (taker bought), 2 sell.</summary>
    public static Trade Create(string symbol, decimal price, decimal quantity, int side, long timeMs)
        => new(
            new Symbol(symbol),
            new Price(price),
            new Quantity(quantity),
            DateTimeOffset.FromUnixTimeMilliseconds(timeMs),
            side == 2 ? TradeSide.Sell : TradeSide.Buy,
            timeMs);
}
