/*
 * Read-only value type holding a win count for one symbol on one exchange.
 */
namespace TradeSystem.Core.Flip;

public readonly struct FlipLeadWin
{
    public FlipLeadWin(string symbol, string exchangeId, int wins)
    {
        Symbol = symbol;
        ExchangeId = exchangeId;
        Wins = wins;
    }

    public string Symbol { get; }
    public string ExchangeId { get; }
    public int Wins { get; }
}
