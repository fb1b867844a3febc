/*
 * Turns each bookTicker message from an Aster USDT futures stream into a TopOfBookQuote.
 * BuildStreamKey names the stream to follow for a symbol. TryParse reads one raw payload together
 * with its local receive time. It rejects the message unless both bid and ask parse as positive
 * prices.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Flip;
using TradeSystem.Services.Aster.Common;
using TradeSystem.Services.Flip;

namespace TradeSystem.Services.Aster.UsdtFutures.MarketData;

/// <summary>
/// Поток bookTicker Aster USDT-M futures (поля b/B, a/A).
/// </summary>
public sealed class AsterUsdtFuturesTopOfBookFeed : TopOfBookFeedBase
{
    public AsterUsdtFuturesTopOfBookFeed(
        IExchangeStreamCoordinator coordinator,
        ILogger<AsterUsdtFuturesTopOfBookFeed> logger)
        : base(coordinator, logger, delayDiagnostics: false)
    {
    }

    public override string ExchangeId => "Aster";
    public override MarketType MarketType => MarketType.Futures;

    /// <summary>
    /// Lowercases the symbol before adding the suffix, so "BTCUSDT" becomes "btcusdt@bookTicker".
    /// </summary>
    protected override string BuildStreamKey(string symbol)
        => symbol.ToLowerInvariant() + "@bookTicker";

    protected override bool TryParse(string symbol, string payload, long receivedMs, out TopOfBookQuote quote)
    {
        quote = default;

        // Malformed JSON makes Deserialize throw, and this method does not catch it. A literal
        // null payload gives null and a false result.
        var dto = JsonSerializer.Deserialize<BookTickerDto>(payload);
        if (dto == null)
            return false;

        if (!AsterJson.TryParseDecimal(dto.BidPrice, out var bidPrice) ||
            !AsterJson.TryParseDecimal(dto.AskPrice, out var askPrice))
            return false;

        // A zero or negative price on either side means there is no usable quote.
        if (bidPrice <= 0m || askPrice <= 0m)
            return false;

        // The parse results for the sizes are ignored, so a missing or bad size never rejects a
        // quote whose prices passed.
        AsterJson.TryParseDecimal(dto.BidQuantity, out var bidQty);
        AsterJson.TryParseDecimal(dto.AskQuantity, out var askQty);

        // Prefers transaction time, then event time, then local receive time. Absent fields
        // deserialize to 0 and fall through, so T=0 and E=1700 gives 1700.
        var serverMs = dto.TransactionTime > 0
            ? dto.TransactionTime
            : dto.EventTime > 0 ? dto.EventTime : receivedMs;

        // The symbol from the payload wins over the requested one, which is used only when "s" is
        // absent.
        quote = new TopOfBookQuote(
            dto.Symbol ?? symbol,
            bidPrice,
            askPrice,
            bidQty,
            askQty,
            serverMs,
            receivedMs);
        return true;
    }

    /// <summary>
    /// System.Text.Json matches property names case-sensitively by default, which keeps "b"/"B" and
    /// "a"/"A" apart.
    /// </summary>
    private sealed class BookTickerDto
    {
        [JsonPropertyName("s")]
        public string? Symbol { get; set; }

        [JsonPropertyName("b")]
        public string? BidPrice { get; set; }

        [JsonPropertyName("B")]
        public string? BidQuantity { get; set; }

        [JsonPropertyName("a")]
        public string? AskPrice { get; set; }

        [JsonPropertyName("A")]
        public string? AskQuantity { get; set; }

        [JsonPropertyName("T")]
        public long TransactionTime { get; set; }

        [JsonPropertyName("E")]
        public long EventTime { get; set; }
    }
}
