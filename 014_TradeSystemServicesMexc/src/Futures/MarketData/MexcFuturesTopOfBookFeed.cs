/*
 * Supplies the shared top-of-book feed base with a per-symbol depth stream key and a parser that
 * turns one full-depth push frame into a best bid/ask quote. The quote keeps two times: the
 * frame's own timestamp when it has one, and the local receive time. A frame without an
 * object-valued data section, or without a readable top bids or asks level, yields false with no
 * quote.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Flip;
using TradeSystem.Services.Flip;
using TradeSystem.Services.Mexc.Streams;

namespace TradeSystem.Services.Mexc.Futures.MarketData;

/// <summary>
/// MEXC 무기한 선물 최우선 호가 피드 — `push.depth.full` 채널 WebSocket 구독.
/// <para>
/// 프레임의 거래소 시각(timestamp)이 숫자로 오면 그것을, 없으면 수신 시각을 호가 시각으로 쓰고,
/// data 의 bids/asks 최상위 레벨에서 최우선 매수/매도 호가와 수량을 읽는다.
/// </para>
/// </summary>
public sealed class MexcFuturesTopOfBookFeed : TopOfBookFeedBase
{
    public MexcFuturesTopOfBookFeed(
        IExchangeStreamCoordinator coordinator,
        ILogger<MexcFuturesTopOfBookFeed> logger,
        bool delayDiagnostics = false)
        : base(coordinator, logger, delayDiagnostics)
    {
    }

    /// <inheritdoc />
    public override string ExchangeId => Exchanges.MexcId;

    /// <inheritdoc />
    public override MarketType MarketType => MarketType.Futures;

    protected override string BuildStreamKey(string symbol) =>
        MexcFuturesExchangeProtocol.BuildDepthFullStreamKey(symbol);

    protected override bool TryParse(string symbol, string payload, long receivedMs, out TopOfBookQuote quote)
    {
        quote = default;

        // The document is disposed by the using declaration. Malformed JSON makes Parse throw a
        // JsonException; it does not make TryParse return false.
        using var doc = JsonDocument.Parse(payload);
        var root = doc.RootElement;

        // If the timestamp field is absent or not a JSON number (for example a quoted string),
        // receivedMs is used. The quote's server and received times are then equal.
        long serverTimestampMs = root.TryGetProperty(MexcFuturesExchangeProtocol.PushDepthFullTimestampFieldName, out var ts)
            && ts.ValueKind == JsonValueKind.Number
                ? ts.GetInt64()
                : receivedMs;

        // The bid and ask levels live inside data, so a missing or non-object data ends parsing
        // here. The quote stays at its default value.
        if (!root.TryGetProperty(MexcFuturesExchangeProtocol.PushDepthFullDataFieldName, out var data)
            || data.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // Bids are read before asks. If either side's top level cannot be read, the result is
        // false, so a one-sided book never produces a quote.
        if (!TopOfBookJson.TryReadTopLevel(
                data,
                MexcFuturesExchangeProtocol.PushDepthFullBidsFieldName,
                out var bestBid,
                out var bestBidQuantity))
        {
            return false;
        }

        if (!TopOfBookJson.TryReadTopLevel(
                data,
                MexcFuturesExchangeProtocol.PushDepthFullAsksFieldName,
                out var bestAsk,
                out var bestAskQuantity))
        {
            return false;
        }

        quote = new TopOfBookQuote(
            symbol,
            bestBid,
            bestAsk,
            bestBidQuantity,
            bestAskQuantity,
            serverTimestampMs,
            receivedMs);
        return true;
    }
}
