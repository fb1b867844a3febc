// Stand-in for the desktop UI's order-book state (IOrderBookStateProvider): the desktop UI is not part of this repository.
// Keeps the best bid and ask last given for each symbol; nothing here reads a book.
using System.Collections.Concurrent;
using TradeSystem.Abstractions.MarketData;

namespace DesktopUi;

/// <summary>The best prices per symbol, as the order book view last gave them; unknown symbols have none.</summary>
public sealed class InMemoryOrderBookStateProvider : IOrderBookStateProvider
{
    private readonly ConcurrentDictionary<string, (decimal? BestBidPrice, decimal? BestAskPrice)> _bestPrices = new();

    public void UpdateBestPrices(string symbol, decimal? bestBidPrice, decimal? bestAskPrice) =>
        _bestPrices[symbol] = (bestBidPrice, bestAskPrice);

    public (decimal? BestBidPrice, decimal? BestAskPrice) GetBestPrices(string symbol) =>
        _bestPrices.TryGetValue(symbol, out var prices) ? prices : default;
}
