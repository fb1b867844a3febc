/*
 * Immutable best bid and ask for one symbol, with quantities, the exchange timestamp and the local
 * receive timestamp.
 */
namespace TradeSystem.Core.Flip;

public readonly struct TopOfBookQuote
{
    public string Symbol { get; }
    public decimal Bid { get; }
    public decimal Ask { get; }
    public decimal BidQuantity { get; }
    public decimal AskQuantity { get; }

    // находится в миллисекундах
    public long ExchangeTimeMs { get; }
    public long ReceivedTimeMs { get; }

    public TopOfBookQuote(
        string symbol,
        decimal bid,
        decimal ask,
        decimal bidQuantity,
        decimal askQuantity,
        long exchangeTimeMs,
        long receivedTimeMs)
    {
        Symbol = symbol;
        Bid = bid;
        Ask = ask;
        BidQuantity = bidQuantity;
        AskQuantity = askQuantity;
        ExchangeTimeMs = exchangeTimeMs;
        ReceivedTimeMs = receivedTimeMs;
    }

    /// <summary>
    /// Averages bid and ask, so 100 and 102 give 101. If one side is zero, the result is half of
    /// the other side: bid 0 and ask 102 give 51.
    /// </summary>
    public decimal Mid => (Bid + Ask) / 2m;
}
