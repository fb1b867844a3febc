/*
 * Registers Hyperliquid's services for spot and perp in the container, then adds a start/stop hook
 * pair. A single info client carries REST traffic; the exchange client, catalog, clock
 * synchronizer and user-info client all build on it. Each market gets its own string-keyed
 * instances of the per-market classes, and the factories, interface lists and MarketType-keyed
 * entries forward to those same instances. Both markets' user-data streams read the same private
 * socket. The start hook measures the clock offset first and only then creates the stop/take
 * rebinder, which the stop hook disposes.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.Chart;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Flip;
using TradeSystem.Abstractions.Listings;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.Notifications;
using TradeSystem.Abstractions.PositionStream;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Services.Common.Streams;
using TradeSystem.Services.Hyperliquid;
using TradeSystem.Services.Hyperliquid.Common;
using TradeSystem.Services.Hyperliquid.Common.MarketData;
using TradeSystem.Services.Hyperliquid.Common.Private;
using TradeSystem.Services.Hyperliquid.Common.Trading;
using TradeSystem.Services.Hyperliquid.Listings;
using TradeSystem.Services.Hyperliquid.Perp.MarketData;
using TradeSystem.Services.Hyperliquid.Perp.Position;
using TradeSystem.Services.Hyperliquid.Perp.Trading;
using TradeSystem.Services.Hyperliquid.Spot.Position;
using TradeSystem.Services.Hyperliquid.Streams;
using TradeSystem.Services.Notifications;

namespace TradeSystem;

/// <summary>
/// Hyperliquid: spot and perp on one venue. One REST host (<c>hyperliquid.all.rest</c>: POST /info and the signed
/// POST /exchange) shared by both markets, with one info client (its weight budget), one market catalog and one
/// private socket (<c>hyperliquid.all.privatews</c>); one public stream coordinator per market on
/// <c>hyperliquid.all.ws</c>. Spot and perp instances of one class are keyed "hyperliquid.spot" / "hyperliquid.futures".
/// </summary>
public sealed partial class Composition
{
    /// <summary>
    /// String keys for the per-market instances. They are distinct from the MarketType keys used at
    /// the end for the user-data sync.
    /// </summary>
    private const string HyperliquidSpot = "hyperliquid.spot";
    private const string HyperliquidFutures = "hyperliquid.futures";

    /// <summary>
    /// The REST URL is read here at registration time, while the WebSocket URLs are read inside
    /// factories or in the loop.
    /// </summary>
    partial void AddHyperliquid(IServiceCollection services)
    {
        // The host decides both the REST base address and the mainnet flag below. A host
        // containing "TESTNET", in any letter case, counts as testnet.
        var restUrl = Endpoints["hyperliquid.all.rest"];
        // The signature's source is "a" on mainnet and "b" on the testnet host.
        var isMainnet = !restUrl.Contains("testnet", StringComparison.OrdinalIgnoreCase);

        // The HttpClient is created inside the factory, so it exists only once the info client is
        // first resolved. Every REST path of this exchange goes through this single client.
        services.AddSingleton(sp => new HyperliquidInfoClient(
            new HttpClient { BaseAddress = new Uri(restUrl) }, sp.GetRequiredService<ILogger<HyperliquidInfoClient>>()));
        // Signed requests reuse the info client and carry the mainnet flag computed from the REST
        // URL.
        services.AddSingleton(sp => new HyperliquidExchangeClient(
            sp.GetRequiredService<HyperliquidInfoClient>(), isMainnet, sp.GetRequiredService<ILogger<HyperliquidExchangeClient>>()));
        // A single catalog serves both markets; the per-market services take a market argument to
        // choose their part of it.
        services.AddSingleton(sp => new HyperliquidCatalog(
            sp.GetRequiredService<HyperliquidInfoClient>(), sp.GetRequiredService<ILogger<HyperliquidCatalog>>()));
        // The clock offset is measured through the info client, so it shares that client's REST
        // budget.
        services.AddSingleton(sp => new HyperliquidServerTimeSynchronizer(
            sp.GetRequiredService<HyperliquidInfoClient>(), sp.GetRequiredService<ILogger<HyperliquidServerTimeSynchronizer>>()));
        // Account, history, user-data, open-order, execution, position and leverage services all
        // read through this one client.
        services.AddSingleton(sp => new HyperliquidUserInfoClient(
            sp.GetRequiredService<HyperliquidInfoClient>(), sp.GetRequiredService<HyperliquidCatalog>(), HyperliquidLogger(sp)));
        // A single socket for both markets; each market's user-data stream takes it and passes its
        // own market.
        services.AddSingleton(sp => new HyperliquidPrivateWebSocketClient(
            Endpoints["hyperliquid.all.privatews"], HyperliquidExchange.Id,
            sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<IConnectionStatusNotifier>(),
            sp.GetRequiredService<ILogger<HyperliquidPrivateWebSocketClient>>()));

        // Pairs each string key with its market. Every lambda in the body captures that
        // iteration's key and market.
        foreach (var (key, market) in new[] { (HyperliquidSpot, MarketType.Spot), (HyperliquidFutures, MarketType.Futures) })
        {
            // Label for this market, used in the coordinator's names.
            var label = HyperliquidCatalog.Label(market);
            // Both coordinators use the same WebSocket address but are separate keyed singletons.
            // Unlike Gate.io, the status notifier is required here.
            services.AddKeyedSingleton<IExchangeStreamCoordinator>(key, (sp, _) => new ExchangeStreamCoordinator(
                Endpoints["hyperliquid.all.ws"], "Hyperliquid " + label, market, HyperliquidExchangeProtocol.Instance,
                sp.GetRequiredService<IGlobalConnectionRateCoordinator>(),
                sp.GetRequiredService<ILogger<ExchangeStreamCoordinator>>(),
                "Hyperliquid " + label, sp.GetRequiredService<IConnectionStatusNotifier>()));

            // Instruments are served from the catalog, filtered by the market passed in.
            services.AddKeyedSingleton(key, (sp, _) => new HyperliquidInstrumentService(
                sp.GetRequiredService<HyperliquidCatalog>(), market, HyperliquidLogger(sp)));
            // The REST kline service uses the clock synchronizer. It is also listed below as a
            // recent-trades service.
            services.AddKeyedSingleton(key, (sp, _) => new HyperliquidKlineRestService(
                sp.GetRequiredService<HyperliquidInfoClient>(), sp.GetRequiredService<HyperliquidCatalog>(), market,
                HyperliquidLogger(sp), sp.GetRequiredService<HyperliquidServerTimeSynchronizer>()));
            // Tickers are also read from the catalog.
            services.AddKeyedSingleton(key, (sp, _) => new HyperliquidTickerService(
                sp.GetRequiredService<HyperliquidCatalog>(), market, HyperliquidLogger(sp)));
            // This stream, the kline stream and the ticker stream all resolve the coordinator
            // under this iteration's key.
            services.AddKeyedSingleton(key, (sp, _) => new HyperliquidMarketDataStreamService(
                sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(key), sp.GetRequiredService<HyperliquidCatalog>(), market,
                HyperliquidLogger(sp), sp.GetRequiredService<HyperliquidServerTimeSynchronizer>()));
            // Kline stream on this market's coordinator.
            services.AddKeyedSingleton(key, (sp, _) => new HyperliquidKlineStreamService(
                sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(key), sp.GetRequiredService<HyperliquidCatalog>(), market,
                HyperliquidLogger(sp)));
            // Ticker stream on this market's coordinator.
            services.AddKeyedSingleton(key, (sp, _) => new HyperliquidTickerStreamService(
                sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(key), sp.GetRequiredService<HyperliquidCatalog>(), market,
                HyperliquidLogger(sp)));

            // Account, history, user data, open orders and order execution: one instance per market.
            services.AddKeyedSingleton(key, (sp, _) => new HyperliquidAccountInfoService(
                sp.GetRequiredService<HyperliquidUserInfoClient>(), market, sp.GetRequiredService<ILogger<HyperliquidAccountInfoService>>()));
            // Trade history per market. The spot position stream below takes the spot instance.
            services.AddKeyedSingleton(key, (sp, _) => new HyperliquidUserTradeHistoryService(
                sp.GetRequiredService<HyperliquidUserInfoClient>(), sp.GetRequiredService<ICredentialStorage>(), market,
                sp.GetRequiredService<ILogger<HyperliquidUserTradeHistoryService>>()));
            // Takes the shared private socket and user-info client; the market argument separates
            // the two instances.
            services.AddKeyedSingleton(key, (sp, _) => new HyperliquidUserDataStreamService(
                sp.GetRequiredService<HyperliquidPrivateWebSocketClient>(), sp.GetRequiredService<HyperliquidUserInfoClient>(),
                sp.GetRequiredService<ICredentialStorage>(), market, sp.GetRequiredService<ILogger<HyperliquidUserDataStreamService>>()));
            // Resolves the user-data stream under the same key, so the loader and the stream
            // belong to the same market.
            services.AddKeyedSingleton(key, (sp, _) => new HyperliquidOpenOrdersLoader(
                sp.GetRequiredService<HyperliquidUserInfoClient>(), sp.GetRequiredKeyedService<HyperliquidUserDataStreamService>(key),
                sp.GetRequiredService<ICredentialStorage>(), market, sp.GetRequiredService<ILogger<HyperliquidOpenOrdersLoader>>()));
            // Execution also binds to its own market's user-data stream by key.
            services.AddKeyedSingleton(key, (sp, _) => new HyperliquidOrderExecutionService(
                sp.GetRequiredService<HyperliquidExchangeClient>(), sp.GetRequiredService<HyperliquidUserInfoClient>(),
                sp.GetRequiredKeyedService<HyperliquidUserDataStreamService>(key), sp.GetRequiredService<ICredentialStorage>(), market,
                sp.GetRequiredService<ILogger<HyperliquidOrderExecutionService>>()));

            // Lists that the composites take: recent trades, user-data streams and open-order loaders.
            services.AddSingleton<IRecentTradesRestService>(sp => sp.GetRequiredKeyedService<HyperliquidKlineRestService>(key));
            // Forwards to the keyed instance, so the list entry and the keyed lookup reach the
            // same object.
            services.AddSingleton<IUserDataStreamService>(sp => sp.GetRequiredKeyedService<HyperliquidUserDataStreamService>(key));
            // Open-order loader forwarded into the list.
            services.AddSingleton<IOpenOrdersLoader>(sp => sp.GetRequiredKeyedService<HyperliquidOpenOrdersLoader>(key));
            // The same stream instance is also listed as a reconnectable stream.
            services.AddSingleton<IReconnectableUserDataStream>(sp => sp.GetRequiredKeyedService<HyperliquidUserDataStreamService>(key));
        }

        // Positions and leverage.
        services.AddSingleton(sp => new HyperliquidSpotPositionStreamService(
            sp.GetRequiredKeyedService<HyperliquidUserDataStreamService>(HyperliquidSpot),
            sp.GetRequiredKeyedService<HyperliquidUserTradeHistoryService>(HyperliquidSpot),
            sp.GetRequiredService<ILogger<HyperliquidSpotPositionStreamService>>()));
        // Perp positions come from the futures user-data stream plus the user-info client, while
        // spot positions use trade history instead.
        services.AddSingleton(sp => new HyperliquidPerpPositionStreamService(
            sp.GetRequiredKeyedService<HyperliquidUserDataStreamService>(HyperliquidFutures),
            sp.GetRequiredService<HyperliquidUserInfoClient>(), sp.GetRequiredService<ICredentialStorage>(),
            sp.GetRequiredService<ILogger<HyperliquidPerpPositionStreamService>>()));
        // Both position services are listed for connection-aware reset.
        services.AddSingleton<IActiveConnectionAwareReset>(sp => sp.GetRequiredService<HyperliquidSpotPositionStreamService>());
        // Perp position service added to the reset list.
        services.AddSingleton<IActiveConnectionAwareReset>(sp => sp.GetRequiredService<HyperliquidPerpPositionStreamService>());
        // Leverage goes through the exchange client and is registered only for perp.
        services.AddSingleton(sp => new HyperliquidPerpLeverageService(
            sp.GetRequiredService<HyperliquidExchangeClient>(), sp.GetRequiredService<HyperliquidUserInfoClient>(),
            sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<ILogger<HyperliquidPerpLeverageService>>()));

        // Hyperliquid's per-exchange factories, found by the composite factories that take them all.
        services.AddSingleton<IMarketDataStreamServiceFactory>(sp => new HyperliquidMarketDataStreamServiceFactory(
            sp.GetRequiredKeyedService<HyperliquidMarketDataStreamService>(HyperliquidSpot),
            sp.GetRequiredKeyedService<HyperliquidMarketDataStreamService>(HyperliquidFutures)));
        // Each factory pairs the spot-keyed instance with the futures-keyed one, in that order.
        services.AddSingleton<IInstrumentServiceFactory>(sp => new HyperliquidInstrumentServiceFactory(
            sp.GetRequiredKeyedService<HyperliquidInstrumentService>(HyperliquidSpot),
            sp.GetRequiredKeyedService<HyperliquidInstrumentService>(HyperliquidFutures)));
        // REST kline factory over the two keyed instances.
        services.AddSingleton<IKlineRestServiceFactory>(sp => new HyperliquidKlineRestServiceFactory(
            sp.GetRequiredKeyedService<HyperliquidKlineRestService>(HyperliquidSpot),
            sp.GetRequiredKeyedService<HyperliquidKlineRestService>(HyperliquidFutures)));
        // Kline-stream factory over the two keyed instances.
        services.AddSingleton<IKlineStreamServiceFactory>(sp => new HyperliquidKlineStreamServiceFactory(
            sp.GetRequiredKeyedService<HyperliquidKlineStreamService>(HyperliquidSpot),
            sp.GetRequiredKeyedService<HyperliquidKlineStreamService>(HyperliquidFutures)));
        // Ticker factory over the two keyed instances.
        services.AddSingleton<ITickerServiceFactory>(sp => new HyperliquidTickerServiceFactory(
            sp.GetRequiredKeyedService<HyperliquidTickerService>(HyperliquidSpot),
            sp.GetRequiredKeyedService<HyperliquidTickerService>(HyperliquidFutures)));
        // Ticker-stream factory over the two keyed instances.
        services.AddSingleton<ITickerStreamServiceFactory>(sp => new HyperliquidTickerStreamServiceFactory(
            sp.GetRequiredKeyedService<HyperliquidTickerStreamService>(HyperliquidSpot),
            sp.GetRequiredKeyedService<HyperliquidTickerStreamService>(HyperliquidFutures)));
        // Account factory over the two keyed instances.
        services.AddSingleton<IAccountInfoServiceFactory>(sp => new HyperliquidAccountInfoServiceFactory(
            sp.GetRequiredKeyedService<HyperliquidAccountInfoService>(HyperliquidSpot),
            sp.GetRequiredKeyedService<HyperliquidAccountInfoService>(HyperliquidFutures)));
        // Trade-history factory over the two keyed instances.
        services.AddSingleton<IUserTradeHistoryServiceFactory>(sp => new HyperliquidUserTradeHistoryServiceFactory(
            sp.GetRequiredKeyedService<HyperliquidUserTradeHistoryService>(HyperliquidSpot),
            sp.GetRequiredKeyedService<HyperliquidUserTradeHistoryService>(HyperliquidFutures)));

        // Sources and feeds that their composites take as a list (registered once each, so each is disposed once).
        services.AddSingleton<IListingAnnouncementSource>(sp => new HyperliquidSpotListingAnnouncementSource(
            sp.GetRequiredService<HyperliquidInfoClient>(), sp.GetRequiredService<HyperliquidCatalog>(),
            sp.GetRequiredService<ILogger<HyperliquidSpotListingAnnouncementSource>>()));
        // Both listing sources read the shared info client and catalog.
        services.AddSingleton<IListingAnnouncementSource>(sp => new HyperliquidPerpListingAnnouncementSource(
            sp.GetRequiredService<HyperliquidInfoClient>(), sp.GetRequiredService<HyperliquidCatalog>(),
            sp.GetRequiredService<ILogger<HyperliquidPerpListingAnnouncementSource>>()));
        // The top-of-book feed uses the futures coordinator, so it shares the perp public stream
        // set-up.
        services.AddSingleton<ITopOfBookFeed>(sp => new HyperliquidPerpTopOfBookFeed(
            sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(HyperliquidFutures), sp.GetRequiredService<HyperliquidCatalog>(),
            sp.GetRequiredService<ILogger<HyperliquidPerpTopOfBookFeed>>()));

        // Parts that the registries take (JoinConnectors): execution and leverage services, and each market's
        // user-data stream keyed by its market type for the user-data sync.
        services.AddSingleton<IOrderExecutionService>(sp => sp.GetRequiredKeyedService<HyperliquidOrderExecutionService>(HyperliquidSpot));
        // Both execution services join the list; the spot one is registered first.
        services.AddSingleton<IOrderExecutionService>(sp => sp.GetRequiredKeyedService<HyperliquidOrderExecutionService>(HyperliquidFutures));
        // The perp leverage service is the only leverage entry.
        services.AddSingleton<ILeverageService>(sp => sp.GetRequiredService<HyperliquidPerpLeverageService>());
        // The key is the MarketType value, so a lookup with MarketType.Spot reaches the same
        // instance as the "hyperliquid.spot" key.
        services.AddKeyedSingleton<IUserDataStreamService>(MarketType.Spot, (sp, _) => sp.GetRequiredKeyedService<HyperliquidUserDataStreamService>(HyperliquidSpot));
        // Futures twin of the keyed spot entry.
        services.AddKeyedSingleton<IUserDataStreamService>(MarketType.Futures, (sp, _) => sp.GetRequiredKeyedService<HyperliquidUserDataStreamService>(HyperliquidFutures));
        // The position registry (006 PositionStreamServiceFactory) is out of 006's build: the two position services
        // above (Hyperliquid/Spot and Hyperliquid/Futures) wait for its Register call.

        // Self-running: the server-clock offset (three measurements, then a resync every minute) and the rebinder
        // that adopts stop/take orders placed outside.
        HyperliquidStopTakeRebinder? rebinder = null;
        // Both delegates capture the local rebinder, so the stop delegate sees what the start
        // delegate created.
        Runs(async cancellationToken =>
            {
                // The rebinder is created only after this first measurement completes. If the
                // measurement throws or is cancelled, no rebinder is created.
                await _provider.GetRequiredService<HyperliquidServerTimeSynchronizer>().Synchronize(cancellationToken).ConfigureAwait(false);
                // Built directly rather than by the container, so the container never disposes it;
                // the stop delegate does.
                rebinder = new HyperliquidStopTakeRebinder(
                    _provider.GetRequiredKeyedService<HyperliquidUserDataStreamService>(HyperliquidFutures),
                    _provider.GetRequiredService<IStopTakeManager>(),
                    _provider.GetRequiredService<ILogger<HyperliquidStopTakeRebinder>>());
            },
            () =>
            {
                // A stop before start, or after a failed start, finds null and skips Dispose.
                // Resetting to null turns a second stop into a no-op.
                rebinder?.Dispose();
                rebinder = null;
                return Task.CompletedTask;
            });
    }

    /// <summary>
    /// Builds a logger with one fixed category name for the Hyperliquid services that take a plain
    /// ILogger.
    /// </summary>
    private static ILogger HyperliquidLogger(IServiceProvider sp)
        => sp.GetRequiredService<ILoggerFactory>().CreateLogger("TradeSystem.Services.Hyperliquid");
}
