using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Flip;
using TradeSystem.Services.Flip;

namespace TradeSystem.Services.Bybit.Linear.MarketData;

/// <summary>
/// Bybit linear top-of-book tape over the orderbook.1 stream. Tracks the best bid and
/// ask per symbol from the <c>data.b</c>/<c>data.a</c> levels of every push.
/// </summary>
public sealed class BybitLinearTopOfBookFeed : TopOfBookFeedBase
{
    // orderbook.1 is a snapshot-then-delta stream in which either side may be omitted when
    // unchanged; carrying the last seen levels forward keeps the reported book whole.
    private readonly ConcurrentDictionary<string, (decimal BestBid, decimal BestBidAmount,
        decimal BestAsk, decimal BestAskAmount)> _last =
        new(StringComparer.OrdinalIgnoreCase);

    public BybitLinearTopOfBookFeed(
        IExchangeStreamCoordinator coordinator,
        ILogger<BybitLinearTopOfBookFeed> logger)
        : base(coordinator, logger, delayDiagnostics: false)
    {
    }

    public override string ExchangeId => BybitLinearConstants.ExchangeId;

    public override MarketType MarketType => MarketType.Futures;

    protected override string BuildStreamKey(string symbol) =>
        BybitLinearConstants.TopOfBookChannel + symbol;

    protected override bool TryParse(string symbol, string payload, long receivedMs, out TopOfBookQuote quote)
    {
        quote = default;

        // A malformed payload throws out of JsonDocument.Parse rather than returning false.
        using var doc = JsonDocument.Parse(payload);
        var root = doc.RootElement;

        if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
        {
            // Frame without a book — subscribe ack or heartbeat.
            return false;
        }

        // The exchange's cts is preferred over the push ts, and the local receive time is used
        // when neither is present or readable.
        long timestamp = root.TryGetProperty("cts", out var cts)
            ? TopOfBookJson.ReadUnixMs(cts, receivedMs)
            : root.TryGetProperty("ts", out var ts)
                ? TopOfBookJson.ReadUnixMs(ts, receivedMs)
                : receivedMs;

        // Resume from the last seen book so a delta frame carrying only one side still yields
        // a complete quote.
        _last.TryGetValue(symbol, out var current);

        // A delta that omits a side leaves the carried-forward level in place.
        if (TopOfBookJson.TryReadTopLevel(data, "b", out var bestBid, out var bestBidAmount))
        {
            current.BestBid = bestBid;
            current.BestBidAmount = bestBidAmount;
        }

        if (TopOfBookJson.TryReadTopLevel(data, "a", out var bestAsk, out var bestAskAmount))
        {
            current.BestAsk = bestAsk;
            current.BestAskAmount = bestAskAmount;
        }

        // Either side stays zero until a frame has carried it, so a symbol yields no quote until
        // both sides have been seen at a positive price; nothing is stored before that.
        if (current.BestBid <= 0 || current.BestAsk <= 0)
        {
            return false;
        }

        // Only complete books are remembered, so a later one-sided delta always merges into a book
        // that has both sides.
        _last[symbol] = current;
        quote = new TopOfBookQuote(
            symbol,
            current.BestBid,
            current.BestAsk,
            current.BestBidAmount,
            current.BestAskAmount,
            timestamp,
            receivedMs);
        return true;
    }
}
