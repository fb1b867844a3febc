/*
 * Converts raw stream payloads into top-of-book quotes for futures symbols, building on
 * TopOfBookFeedBase, which calls BuildStreamKey to name each symbol's stream and TryParse for each
 * incoming message. TryParse reads only the last row of an array property on the root, takes one
 * bid level and one ask level from it, and picks a provider timestamp.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Flip;
using TradeSystem.Services.Flip;

namespace TradeSystem.Services.Bitget.UsdtFutures.MarketData;

/// <summary>
/// Streams USDT-margined futures top-of-book via the Bitget perpetual <c>books1</c> channel through
/// <see cref="IExchangeStreamCoordinator"/>.
/// </summary>
public sealed class BitgetUsdtFuturesTopOfBookFeed : TopOfBookFeedBase
{
    private const string ProductType = "USDT-FUTURES";
    private const string Channel = "books1";

    public BitgetUsdtFuturesTopOfBookFeed(
        IExchangeStreamCoordinator coordinator,
        ILogger<BitgetUsdtFuturesTopOfBookFeed> logger)
        : base(coordinator, logger, false)
    {
    }

    public override string ExchangeId => a.fa.bpq();

    public override MarketType MarketType => MarketType.Futures;

    protected override string BuildStreamKey(string symbol) => $"{a.fa.bre()}{a.fa.brt()}{a.fa.bru()}{a.fa.brt()}{symbol}";

    protected override bool TryParse(string symbol, string payload, long receivedMs, out TopOfBookQuote quote)
    {
        // Out parameters must be assigned before any early false return.
        quote = default;
        using JsonDocument document = JsonDocument.Parse(payload);
        JsonElement root = document.RootElement;
        // A missing, non-array or empty array gives false; JSON that is not well formed still
        // makes Parse throw.
        if (!root.TryGetProperty(a.fa.brv(), out JsonElement data)
            || data.ValueKind != JsonValueKind.Array
            || data.GetArrayLength() == 0)
        {
            return false;
        }

        // Only the final row is used; with three rows, index 2 is read.
        JsonElement row = data[data.GetArrayLength() - 1];
        if (!TopOfBookJson.TryReadTopLevel(row, a.fa.brw(), out decimal bid, out decimal bidQuantity)
            || !TopOfBookJson.TryReadTopLevel(row, a.fa.brx(), out decimal ask, out decimal askQuantity))
        {
            return false;
        }

        // Fallback order: the row's timestamp, then the root's, then receivedMs, which ReadUnixMs
        // is also given.
        long providerMs = row.TryGetProperty(a.fa.bry(), out JsonElement ts)
            ? TopOfBookJson.ReadUnixMs(ts, receivedMs)
            : root.TryGetProperty(a.fa.bry(), out ts)
                ? TopOfBookJson.ReadUnixMs(ts, receivedMs)
                : receivedMs;

        quote = new TopOfBookQuote(symbol, bid, ask, bidQuantity, askQuantity, providerMs, receivedMs);
        return true;
    }
}
