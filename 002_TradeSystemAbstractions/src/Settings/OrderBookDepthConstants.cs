/*
 * Maps an order-book depth mode to a number of levels per side. Bybit, OKX and Bitget have their
 * own tables, matched ignoring case, and every other exchange gets larger counts. The class also
 * picks a default mode per exchange and parses stored mode strings.
 */
using System;

namespace TradeSystem.Abstractions.Settings;

public static class OrderBookDepthConstants
{
    /// <summary>
    /// Example: Medium gives 200 on "okx", 100 on Bitget and 500 on any other exchange. A mode
    /// value outside the three named ones falls back to the Unlimited numbers.
    /// </summary>
    public static int GetLevelsPerSide(OrderBookDepthMode mode, string exchangeId)
    {
        var isBybit = exchangeId.Equals("Bybit", StringComparison.OrdinalIgnoreCase);
        var isOkx   = exchangeId.Equals("OKX",    StringComparison.OrdinalIgnoreCase);
        var isBitget = exchangeId.Equals("Bitget", StringComparison.OrdinalIgnoreCase);
        return mode switch
        {
            OrderBookDepthMode.Unlimited => isBitget ? 200 : (isBybit ? 200 : (isOkx ? 400 : 1000)),
            OrderBookDepthMode.Medium    => isBitget ? 100 : (isBybit ? 100 : (isOkx ? 200 : 500)),
            OrderBookDepthMode.Minimal   => isBitget ? 50  : (isBybit ? 50  : (isOkx ? 50  : 100)),
            _                            => isBitget ? 200 : (isBybit ? 200 : (isOkx ? 400 : 1000)),
        };
    }

    [Obsolete("Используйте GetLevelsPerSide(mode, exchangeId)")]
    public static int GetLevelsPerSide(OrderBookDepthMode mode) => mode switch
    {
        OrderBookDepthMode.Unlimited => 1000,
        OrderBookDepthMode.Medium    => 500,
        OrderBookDepthMode.Minimal   => 100,
        _                            => 1000,
    };

    public static OrderBookDepthMode GetDefaultMode(string exchangeId)
    {
        var isBybit = exchangeId.Equals("Bybit", StringComparison.OrdinalIgnoreCase);
        var isOkx   = exchangeId.Equals("OKX",    StringComparison.OrdinalIgnoreCase);
        var isBitget = exchangeId.Equals("Bitget", StringComparison.OrdinalIgnoreCase);
        // Bybit, OKX and Bitget default to Unlimited, and every other exchange id, including an
        // empty one, defaults to Medium.
        return (isBybit || isOkx || isBitget)
            ? OrderBookDepthMode.Unlimited
            : OrderBookDepthMode.Medium;
    }

    /// <summary>
    /// The parse is case-sensitive, so "medium" fails, and any string that doesn't parse falls back
    /// to Unlimited.
    /// </summary>
    public static OrderBookDepthMode Parse(string value)
        => Enum.TryParse<OrderBookDepthMode>(value, out var mode)
            ? mode
            : OrderBookDepthMode.Unlimited;
}
