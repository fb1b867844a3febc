/*
 * Fans one open-orders request out to every wrapped loader at once and concatenates their results
 * into a single list, reported under the market type passed in. Loader calls run concurrently
 * through Task.WhenAll, and the combined list keeps the loaders' order, with each loader's orders
 * in one block and no duplicates removed.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;

namespace TradeSystem.Services.UserData;

public sealed class CompositeOpenOrdersLoader : IOpenOrdersLoader
{
    private readonly IReadOnlyList<IOpenOrdersLoader> _loaders;
    private readonly ILogger<CompositeOpenOrdersLoader> _logger;

    public CompositeOpenOrdersLoader(
        MarketType marketType,
        IReadOnlyList<IOpenOrdersLoader> loaders,
        ILogger<CompositeOpenOrdersLoader> logger)
    {
        MarketType = marketType;
        _loaders = loaders;
        _logger = logger;
    }

    public MarketType MarketType { get; }

    public async Task<IReadOnlyList<ActiveOrder>> LoadOpenOrders(
        string? symbol = null,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(MessageCatalog.I21001, MarketType, _loaders.Count);

        // If any loader faults, awaiting WhenAll rethrows and no partial list is returned; an
        // empty loader list yields an empty result.
        var results = await Task.WhenAll(
            _loaders.Select(loader => loader.LoadOpenOrders(symbol, cancellationToken)));

        var combined = new List<ActiveOrder>();
        foreach (var result in results)
        {
            combined.AddRange(result);
        }

        _logger.LogInformation(MessageCatalog.I21002, MarketType, combined.Count);
        return combined;
    }
}
