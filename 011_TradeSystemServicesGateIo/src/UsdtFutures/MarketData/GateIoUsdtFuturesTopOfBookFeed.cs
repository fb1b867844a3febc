/*
 * Supplies the best bid and ask for GateIo USDT futures. It builds each symbol's
 * futures.book_ticker stream key for the base feed, then parses each payload into a
 * TopOfBookQuote. A payload is accepted only when its result object holds a positive bid and a
 * positive ask. The sizes default to 0, and the exchange time falls back to the receive time.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Flip;
using TradeSystem.Services.Flip;
using TradeSystem.Services.GateIo.Streams;

namespace TradeSystem.Services.GateIo.UsdtFutures.MarketData;

/// <summary>
/// Лучший bid/ask GateIo фьючерсов из выделенного best-bid/ask канала <c>futures.book_ticker</c>.
/// </summary>
public sealed class GateIoUsdtFuturesTopOfBookFeed : TopOfBookFeedBase
{
    public GateIoUsdtFuturesTopOfBookFeed(
        IExchangeStreamCoordinator coordinator,
        ILogger<GateIoUsdtFuturesTopOfBookFeed> logger)
        : base(coordinator, logger, delayDiagnostics: false)
    {
    }

    /// <inheritdoc />
    public override string ExchangeId => "GateIo";

    /// <inheritdoc />
    public override MarketType MarketType => MarketType.Futures;

    /// <inheritdoc />
    protected override string BuildStreamKey(string symbol) => GateIoStreamKeys.BookTicker("futures", symbol);

    /// <summary>
    /// Формат futures.book_ticker:
    /// {"channel":"futures.book_ticker","event":"update","time_ms":1776277847640,
    ///  "result":{"t":1776277847640,"u":112930375762,"s":"BTC_USDT",
    ///            "b":"77653.2","B":34,"bc":21,"a":"77653.3","A":114,"ac":153}}
    /// Ключевые поля: b = лучший bid, a = лучший ask, B/A = видимый объём на каждом уровне.
    /// </summary>
    protected override bool TryParse(string symbol, string payload, long receivedMs, out TopOfBookQuote quote)
    {
        quote = default;
        // Invalid JSON makes Parse throw out of this method instead of returning false.
        using var doc = JsonDocument.Parse(payload);
        if (!doc.RootElement.TryGetProperty("result", out var result) || result.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // A missing, unreadable, zero or negative price on either side rejects the whole quote.
        if (!result.TryGetProperty("b", out var bidEl) || !TopOfBookJson.TryReadNumber(bidEl, out var bid) || bid <= 0
            || !result.TryGetProperty("a", out var askEl) || !TopOfBookJson.TryReadNumber(askEl, out var ask) || ask <= 0)
        {
            return false;
        }

        // Sizes are optional: when B or A is absent the quantity stays 0, and the result of
        // TryReadNumber is ignored.
        var bidQty = 0m;
        var askQty = 0m;
        if (result.TryGetProperty("B", out var bidQtyEl))
        {
            TopOfBookJson.TryReadNumber(bidQtyEl, out bidQty);
        }
        if (result.TryGetProperty("A", out var askQtyEl))
        {
            TopOfBookJson.TryReadNumber(askQtyEl, out askQty);
        }

        // A missing t uses the receive time; when t is present, ReadUnixMs gets receivedMs as its
        // fallback.
        var serverTime = result.TryGetProperty("t", out var tEl)
            ? TopOfBookJson.ReadUnixMs(tEl, receivedMs)
            : receivedMs;

        quote = new TopOfBookQuote(symbol, bid, ask, bidQty, askQty, exchangeTimeMs: serverTime, receivedTimeMs: receivedMs);
        return true;
    }
}
