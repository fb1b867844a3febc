/*
 * Turns Hyperliquid perp bbo messages into TopOfBookQuote values for TopOfBookFeedBase.
 * BuildStreamKey maps each symbol through the catalog to its coin and picks the stream key.
 * TryParse then reads each payload into a best bid and ask, their sizes and the exchange time, and
 * rejects malformed or one-sided messages.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Flip;
using TradeSystem.Services.Flip;
using TradeSystem.Services.Hyperliquid.Common;
using TradeSystem.Services.Hyperliquid.Common.Private;
using TradeSystem.Services.Hyperliquid.Streams;

namespace TradeSystem.Services.Hyperliquid.Perp.MarketData;

/// <summary>
/// Top-of-book Hyperliquid perp через канал <c>bbo</c>: он шлёт только верх стакана (без глубины).
/// Формат bbo: {coin, time, bbo:[bidLevel, askLevel]}.
/// </summary>
public sealed class HyperliquidPerpTopOfBookFeed : TopOfBookFeedBase
{
    private readonly HyperliquidCatalog _catalog;

    public HyperliquidPerpTopOfBookFeed(
        IExchangeStreamCoordinator coordinator,
        HyperliquidCatalog catalog,
        ILogger<HyperliquidPerpTopOfBookFeed> logger) : base(coordinator, logger, false)
    {
        _catalog = catalog;
    }

    public override string ExchangeId => "Hyperliquid";

    public override MarketType MarketType => MarketType.Futures;

    protected override string BuildStreamKey(string symbol)
    {
        var market = _catalog.TryResolve(new Symbol(symbol), MarketType.Futures);
        // A symbol the catalog cannot resolve as a futures market gets a key from
        // HyperliquidStreamKeys.Skip instead of a bbo key for a coin.
        return market != null ? HyperliquidStreamKeys.Bbo(market.Coin) : HyperliquidStreamKeys.Skip(symbol);
    }

    protected override bool TryParse(string symbol, string payload, long receivedMs, out TopOfBookQuote quote)
    {
        quote = default;
        using var document = JsonDocument.Parse(payload);
        var root = document.RootElement;
        // Index 0 of bbo is read as the bid level and index 1 as the ask level, so fewer than two
        // entries cannot form a quote.
        if (!root.TryGetProperty("bbo", out var bbo)
            || bbo.ValueKind != JsonValueKind.Array
            || bbo.GetArrayLength() < 2)
        {
            return false;
        }

        var bidLevel = HyperliquidJson.ReadDecimal(bbo[0], "px");
        var askLevel = HyperliquidJson.ReadDecimal(bbo[1], "px");
        // A missing or non-positive price on either side drops the whole message; a quote with
        // only one side is never produced.
        if (!bidLevel.HasValue || bidLevel.Value <= 0m || !askLevel.HasValue || askLevel.Value <= 0m)
        {
            return false;
        }

        // Missing sizes become 0, so the quote is still emitted with both prices.
        var bidSize = HyperliquidJson.ReadDecimal(bbo[0], "sz") ?? 0m;
        var askSize = HyperliquidJson.ReadDecimal(bbo[1], "sz") ?? 0m;
        // receivedMs is passed as the fallback for the "time" field, so the quote always carries
        // some timestamp.
        var tsMs = HyperliquidJson.ReadInt64(root, "time", receivedMs);

        quote = new TopOfBookQuote(symbol, bidLevel.Value, askLevel.Value, bidSize, askSize, tsMs, receivedMs);
        return true;
    }
}
