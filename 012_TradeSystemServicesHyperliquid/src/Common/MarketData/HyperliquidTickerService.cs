/*
 * Builds a one-off screener ticker list for one market type by mapping every market in the shared
 * catalog snapshot to a ticker. Markets with no usable price are counted rather than returned.
 * Failures are logged with the elapsed time and rethrown to the caller.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;
using TradeSystem.Services.Hyperliquid.Common.Mapping;

namespace TradeSystem.Services.Hyperliquid.Common.MarketData;

public sealed class HyperliquidTickerService : ITickerService {
    private readonly HyperliquidCatalog _catalog;
    private readonly ILogger _logger;

    /// <summary>Catalog pull fires only when nobody kept a fresh snapshot.</summary>
    private static readonly TimeSpan FreshSnapshotAge = TimeSpan.FromSeconds(3);

    public string ExchangeId => "Hyperliquid";
    public MarketType MarketType { get; }

    public HyperliquidTickerService(
        HyperliquidCatalog catalog,
        MarketType marketType,
        ILogger logger) {
        this._catalog = catalog;
        MarketType = marketType;
        this._logger = logger;
    }

    public async Task<IReadOnlyList<TickerData>> GetTickers(CancellationToken cancellationToken = default) {
        // The stopwatch covers both the catalog fetch and the mapping, and its time appears in
        // both log messages.
        var sw = Stopwatch.StartNew();
        try {
            // A catalog snapshot younger than FreshSnapshotAge is handed back
            // without a pull.
            var snapshot = await _catalog
                .GetAsync(MarketType, cancellationToken, maxAge: FreshSnapshotAge)
                .ConfigureAwait(false);

            // The list is sized for every market, even though priceless markets are skipped.
            var list = new List<TickerData>(snapshot.Markets.Count);
            var skipped = 0;
            foreach (var market in snapshot.Markets) {
                // Map returns null when the price is missing or not positive; such markets only
                // raise the skipped count in the log.
                var ticker = HyperliquidTickerMapper.Map(market);
                if (ticker != null) {
                    list.Add(ticker);
                } else {
                    skipped++;
                }
            }

            _logger.LogInformation(
                "[Service] [Screener] [Hyperliquid] [{MarketType}] Готово: {Count} тикеров (без цены {Skipped}) за {Ms} мс",
                HyperliquidCatalog.Label(MarketType), list.Count, skipped, sw.ElapsedMilliseconds);

            return list;
        } catch (Exception ex) {
            _logger.LogError(ex,
                "[Service] [Screener] [Hyperliquid] [{MarketType}] Ошибка загрузки тикеров за {Ms} мс",
                HyperliquidCatalog.Label(MarketType), sw.ElapsedMilliseconds);
            // Rethrowing passes the failure to the caller; nothing is cached or returned on error.
            throw;
        }
    }
}
