/*
 * Turns OKX swap best-bid/offer stream messages into top-of-book quotes for the shared feed base.
 * BuildStreamKey forms each symbol's key on the bbo-tbt channel, and TryParse takes raw payloads,
 * finds the newest entry and lets ParseItem build the quote. Payloads that fit neither accepted
 * shape yield false.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Flip;
using TradeSystem.Services.Flip;
using TradeSystem.Services.Okx.Streams;

namespace TradeSystem.Services.Okx.Swap.MarketData;

public sealed class OkxSwapTopOfBookFeed : TopOfBookFeedBase
{
    private const string BboChannel = "bbo-tbt";

    public OkxSwapTopOfBookFeed(IExchangeStreamCoordinator coordinator, ILogger<OkxSwapTopOfBookFeed> logger)
        : base(coordinator, logger, false) { }

    public override string ExchangeId => OkxExchangeProtocol.Instance.ExchangeId;
    public override MarketType MarketType => MarketType.Futures;

    protected override string BuildStreamKey(string symbol) =>
        OkxExchangeProtocol.BuildStreamKey(BboChannel, symbol);

    /// <summary>
    /// Accepts either a bare array of entries or an object whose data field is a non-empty array.
    /// Only the last entry is used, so a batch of three entries yields one quote from the third.
    /// Malformed JSON throws JsonException from Parse rather than returning false.
    /// </summary>
    protected override bool TryParse(string symbol, string payload, long receivedMs, out TopOfBookQuote quote)
    {
        quote = default;

        using var doc = JsonDocument.Parse(payload);
        var root = doc.RootElement;

        if (root.ValueKind == JsonValueKind.Array)
        {
            if (root.GetArrayLength() == 0)
            {
                return false;
            }
            var item = root[root.GetArrayLength() - 1];
            return ParseItem(symbol, item, receivedMs, out quote);
        }

        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty(OkxWireField.Data, out var dataElement)
            && dataElement.ValueKind == JsonValueKind.Array
            && dataElement.GetArrayLength() > 0)
        {
            var item = dataElement[dataElement.GetArrayLength() - 1];
            return ParseItem(symbol, item, receivedMs, out quote);
        }

        return false;
    }

    /// <summary>
    /// Both the bid and the ask level must read successfully, or no quote is produced.
    /// </summary>
    private static bool ParseItem(string symbol, JsonElement item, long receivedMs, out TopOfBookQuote quote)
    {
        quote = default;

        if (!TopOfBookJson.TryReadTopLevel(item, OkxWireField.BidPx, out var bid, out var bidSize))
        {
            return false;
        }

        if (!TopOfBookJson.TryReadTopLevel(item, OkxWireField.AskPx, out var ask, out var askSize))
        {
            return false;
        }

        // Without a ts field this value falls back to receivedMs, so both timestamp arguments of
        // the quote are equal.
        var receivedTimeProperty = item.TryGetProperty(OkxWireField.Ts, out var tsElement)
            ? TopOfBookJson.ReadUnixMs(tsElement, receivedMs)
            : receivedMs;

        quote = new TopOfBookQuote(symbol, bid, ask, bidSize, askSize, receivedTimeProperty, receivedMs);
        return true;
    }
}
