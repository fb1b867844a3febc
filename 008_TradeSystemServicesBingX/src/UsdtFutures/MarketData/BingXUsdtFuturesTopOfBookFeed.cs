/*
 * Produces best bid/ask quotes for BingX USDT-M futures symbols from the @bookTicker stream. The
 * base feed gets the per-symbol stream key from here. Given a raw payload, TryParse returns false
 * instead of a quote when the data object, a positive bid or a positive ask is missing.
 */
using System;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Flip;
using TradeSystem.Services.Flip;

namespace TradeSystem.Services.BingX.UsdtFutures.MarketData;

/// Best bid/ask via @bookTicker on swap data-stream.
/// Payload: {"symbol","b":"bestBid","B":"bidQty","a":"bestAsk","A":"askQty","T":ms|0,"E":ms}
public sealed class BingXUsdtFuturesTopOfBookFeed : TopOfBookFeedBase
{
    public BingXUsdtFuturesTopOfBookFeed(
        IExchangeStreamCoordinator coordinator,
        ILogger<BingXUsdtFuturesTopOfBookFeed> logger)
        : base(coordinator, logger, false)
    {
    }

    public override string ExchangeId => "BingX";
    public override MarketType MarketType => MarketType.Futures;

    protected override string BuildStreamKey(string symbol) => $"{symbol}@bookTicker";

    protected override bool TryParse(string symbol, string payload, long receivedMs, out TopOfBookQuote quote)
    {
        quote = default;
        // Malformed JSON makes Parse throw; that exception is not caught here and goes to the
        // caller.
        using var doc = JsonDocument.Parse(payload);
        if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
            return false;
        if (!data.TryGetProperty("b", out var bidEl) || !TopOfBookJson.TryReadNumber(bidEl, out var bid) || bid <= 0m)
            return false;
        if (!data.TryGetProperty("a", out var askEl) || !TopOfBookJson.TryReadNumber(askEl, out var ask) || ask <= 0m)
            return false;

        // Sizes are optional: when B or A is absent the quote carries 0 for that side, and the
        // result of TryReadNumber is ignored.
        decimal bidQty = 0m, askQty = 0m;
        if (data.TryGetProperty("B", out var bidQtyEl)) TopOfBookJson.TryReadNumber(bidQtyEl, out bidQty);
        if (data.TryGetProperty("A", out var askQtyEl)) TopOfBookJson.TryReadNumber(askQtyEl, out askQty);

        // The timestamp comes from T only when it is a number above 0, else from E with receivedMs
        // as its fallback, else from receivedMs. For example, "T":0 with "E":5000 gives 5000.
        var exchTs = data.TryGetProperty("T", out var tEl) && tEl.ValueKind == JsonValueKind.Number && tEl.GetInt64() > 0
            ? tEl.GetInt64()
            : data.TryGetProperty("E", out var eEl) ? TopOfBookJson.ReadUnixMs(eEl, receivedMs) : receivedMs;

        quote = new TopOfBookQuote(symbol, bid, ask, bidQty, askQty, exchTs, receivedMs);
        return true;
    }
}
