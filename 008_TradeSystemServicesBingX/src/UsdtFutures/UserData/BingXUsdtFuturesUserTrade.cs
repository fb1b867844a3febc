/*
 * An immutable user trade built from a BingX futures fill DTO. FromDto is the only way to create
 * one: it parses the decimal strings and picks fallbacks for fields the DTO may carry under
 * different names.
 */
using TradeSystem.Core.UserData;
using TradeSystem.Services.BingX.UsdtFutures.UserData.Dto;

namespace TradeSystem.Services.BingX.UsdtFutures.UserData;

public sealed class BingXUsdtFuturesUserTrade : IUserTrade
{
    public string Symbol { get; }
    public long TradeId { get; }
    public long OrderId { get; }
    public OrderSide Side { get; }
    public decimal Price { get; }
    public decimal Quantity { get; }
    public decimal RealizedPnl { get; }     
    public decimal Commission { get; }     
    public string CommissionAsset { get; }
    public long Time { get; }
    /// <summary>
    /// Always false, since the fill DTO carries no maker flag.
    /// </summary>
    public bool IsMaker => false;
    public string? PositionSide { get; }

    private BingXUsdtFuturesUserTrade(
        string symbol,
        long tradeId,
        long orderId,
        OrderSide side,
        decimal price,
        decimal quantity,
        decimal realizedPnl,
        decimal commission,
        string commissionAsset,
        long time,
        string? positionSide)
    {
        Symbol = symbol;
        TradeId = tradeId;
        OrderId = orderId;
        Side = side;
        Price = price;
        Quantity = quantity;
        RealizedPnl = realizedPnl;
        Commission = commission;
        CommissionAsset = commissionAsset;
        Time = time;
        PositionSide = positionSide;
    }

    public static BingXUsdtFuturesUserTrade? FromDto(BingXUsdtFuturesFillDto dto)
    {
        // Fills with no symbol or with a non-positive trade id are dropped by returning null, so
        // callers must handle null.
        if (string.IsNullOrEmpty(dto.Symbol) || dto.TradeId <= 0)
            return null;

        // Only "SELL", in any case, maps to Sell; null or any other value becomes Buy.
        var side = string.Equals(dto.Side, "SELL", StringComparison.OrdinalIgnoreCase)
            ? OrderSide.Sell
            : OrderSide.Buy;

        // The fee is stored as a magnitude, so "-0.0123" becomes 0.0123. The asset falls back from
        // commissionAsset to currency to "USDT".
        return new BingXUsdtFuturesUserTrade(
            dto.Symbol,
            dto.TradeId,
            dto.OrderId,
            side,
            Parse(dto.Price),
            Parse(dto.Qty),
            Parse(dto.EffectiveRealizedPnl),
            Math.Abs(Parse(dto.EffectiveFee)), 
            !string.IsNullOrEmpty(dto.CommissionAsset) ? dto.CommissionAsset
                : !string.IsNullOrEmpty(dto.Currency) ? dto.Currency
                : "USDT",
            dto.EffectiveTimeMs,
            dto.PositionSide);
    }

    /// <summary>
    /// Null, empty or unparsable text yields 0 instead of failing, so a missing price or qty shows
    /// up as zero.
    /// </summary>
    private static decimal Parse(string? value)
    {
        return decimal.TryParse(value, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var r)
            ? r : 0m;
    }
}
