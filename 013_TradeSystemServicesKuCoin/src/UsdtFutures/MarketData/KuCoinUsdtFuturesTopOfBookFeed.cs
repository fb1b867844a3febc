using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Flip;
using TradeSystem.Services.Flip;
using TradeSystem.Services.KuCoin.Common;
using TradeSystem.Services.KuCoin.Streams;

namespace TradeSystem.Services.KuCoin.UsdtFutures.MarketData;

/// <summary>
/// Best bid/ask feed for KuCoin USDT-margined perpetual contracts, read from the order book
/// stream. The <c>b</c>/<c>a</c> arrays are ordered best-first, so the top of book is
/// element 0 of each.
/// </summary>
public sealed class KuCoinUsdtFuturesTopOfBookFeed : TopOfBookFeedBase
{
    /// <summary>
    /// Creates the feed against the shared stream coordinator.
    /// </summary>
    public KuCoinUsdtFuturesTopOfBookFeed(
        IExchangeStreamCoordinator coordinator,
        ILogger<KuCoinUsdtFuturesTopOfBookFeed> logger)
        : base(coordinator, logger, delayDiagnostics: false)
    {
    }

    /// <summary>
    /// The exchange this feed reads from.
    /// </summary>
    public override string ExchangeId => "KuCoin";

    /// <summary>
    /// The market type this feed covers.
    /// </summary>
    public override MarketType MarketType => MarketType.Futures;

    /// <summary>
    /// Builds the order book stream key for a contract.
    /// </summary>
    protected override string BuildStreamKey(string symbol)
        => KuCoinStreamKeys.OrderBook(symbol, "1");

    /// <summary>
    /// Extracts the best bid/ask from an order book message.
    /// </summary>
    protected override bool TryParse(string symbol, string payload, long receivedMs, out TopOfBookQuote quote)
    {
        // Assigned first so every false return leaves a default quote.
        quote = default;
        // Malformed JSON throws from Parse rather than returning false.
        using var document = JsonDocument.Parse(payload);
        // Messages without an object under "d", such as control frames, are ignored.
        if (!document.RootElement.TryGetProperty("d", out var tick) || tick.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // A missing, empty or zero-priced best bid rejects the whole message, so no one-sided
        // quote is emitted.
        if (!TryReadBest(tick, "b", out var bidPrice, out var bidQuantity) || bidPrice <= 0m)
        {
            return false;
        }
        if (!TryReadBest(tick, "a", out var askPrice, out var askQuantity) || askPrice <= 0m)
        {
            return false;
        }

        // Uses the exchange timestamp "M" when readable, else the receive time, so eventMs is
        // never left empty.
        var eventMs = KuCoinJson.ReadUnixMs(tick, "M", out var ms) ? ms : receivedMs;
        quote = new TopOfBookQuote(symbol, bidPrice, askPrice, bidQuantity, askQuantity, eventMs, receivedMs);
        return true;
    }

    private static bool TryReadBest(JsonElement tick, string side, out decimal price, out decimal quantity)
    {
        price = 0m;
        quantity = 0m;
        // Needs a non-empty array; only level 0 is read because the levels are ordered best-first.
        if (!tick.TryGetProperty(side, out var levels) || levels.ValueKind != JsonValueKind.Array || levels.GetArrayLength() == 0)
        {
            return false;
        }

        var top = levels[0];
        // Each level must hold at least price and quantity; extra elements are ignored.
        if (top.ValueKind != JsonValueKind.Array || top.GetArrayLength() < 2)
        {
            return false;
        }

        return KuCoinJson.TryReadDecimal(top[0], out price) && KuCoinJson.TryReadDecimal(top[1], out quantity);
    }
}
