/*
 * Registers the connector for one exchange's spot and USDT-futures markets as lazy singletons in
 * the dependency-injection container. The cross-cutting parts are registered first and injected
 * into the per-market services: a clock synchronizer, signed REST clients keyed by market, a
 * contract-size cache, an order-id registry, private sockets and two public stream coordinators.
 * The per-market services are then paired into spot/futures factories and forwarded to the list,
 * keyed and reset interfaces that the rest of the program collects. Every registration is a
 * factory lambda, so nothing is built until first resolved, and the order of the Add calls does
 * not decide construction order. The clock synchronization is handed to Runs last and resolves its
 * synchronizer from the built provider.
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
using TradeSystem.Abstractions.Trading;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Services.Common.Streams;
using TradeSystem.Services.KuCoin;
using TradeSystem.Services.KuCoin.Classic.Common;
using TradeSystem.Services.KuCoin.Classic.Spot.Account;
using TradeSystem.Services.KuCoin.Classic.Spot.Position;
using TradeSystem.Services.KuCoin.Classic.Spot.Trading;
using TradeSystem.Services.KuCoin.Classic.Spot.UserData;
using TradeSystem.Services.KuCoin.Classic.UsdtFutures.Account;
using TradeSystem.Services.KuCoin.Classic.UsdtFutures.Position;
using TradeSystem.Services.KuCoin.Classic.UsdtFutures.Trading;
using TradeSystem.Services.KuCoin.Classic.UsdtFutures.UserData;
using TradeSystem.Services.KuCoin.Common;
using TradeSystem.Services.KuCoin.Common.MarketData;
using TradeSystem.Services.KuCoin.Listings;
using TradeSystem.Services.KuCoin.Spot.MarketData;
using TradeSystem.Services.KuCoin.Streams;
using TradeSystem.Services.KuCoin.UsdtFutures.MarketData;
using TradeSystem.Services.Notifications;

namespace TradeSystem;

public sealed partial class Composition
{
    /// <summary>
    /// KuCoin: public market data through the UTA endpoints of the main host ("kucoin.spot.rest", both markets) and
    /// the two push hosts; private spot calls on the main host, private futures calls on the classic futures host
    /// ("kucoin.futures.rest"); the private sockets take their endpoint from bullet-private on each host.
    /// </summary>
    partial void AddKuCoin(IServiceCollection services)
    {
        // Both clients are created when this method runs, outside the container, and captured by
        // the factory lambdas below. Every service of one host therefore shares one client and its
        // BaseAddress, and the container neither owns nor disposes them. new Uri throws at startup
        // if an endpoint string is not an absolute URI.
        var spotHttp = new HttpClient { BaseAddress = new Uri(Endpoints["kucoin.spot.rest"]) };
        var futuresHttp = new HttpClient { BaseAddress = new Uri(Endpoints["kucoin.futures.rest"]) };
        // The push URLs are passed only to the two public stream coordinators; the private socket
        // clients receive no URL here.
        var spotWsUrl = Endpoints["kucoin.spot.ws"];
        var futuresWsUrl = Endpoints["kucoin.futures.ws"];

        // Shared parts: clock offset, signed REST clients (one per host), contract sizes, order-id registry.
        services.AddSingleton(sp => new KuCoinServerTimeSynchronizer(spotHttp, sp.GetRequiredService<ILogger<KuCoinServerTimeSynchronizer>>()));
        // One instance is shared by the spot and futures kline REST services, so both markets'
        // kline requests pass through the same throttle state instead of one each.
        services.AddSingleton(sp => new KuCoinRestThrottle(10, TimeSpan.FromSeconds(1)));
        // The signed client is registered under a MarketType key, so it resolves only through
        // GetRequiredKeyedService with that key, and a plain
        // GetRequiredService<KuCoinAuthenticatedHttpService> finds nothing. Both keyed instances
        // receive the one synchronizer, which was built on spotHttp.
        services.AddKeyedSingleton<KuCoinAuthenticatedHttpService>(MarketType.Spot, (sp, _) => new KuCoinAuthenticatedHttpService(
            spotHttp, sp.GetRequiredService<ILogger<KuCoinAuthenticatedHttpService>>(), sp.GetRequiredService<KuCoinServerTimeSynchronizer>()));
        // Same type under the Futures key, wrapping futuresHttp; every private futures service
        // below must ask for this key, since the Spot key would send its signed requests to the
        // main host.
        services.AddKeyedSingleton<KuCoinAuthenticatedHttpService>(MarketType.Futures, (sp, _) => new KuCoinAuthenticatedHttpService(
            futuresHttp, sp.GetRequiredService<ILogger<KuCoinAuthenticatedHttpService>>(), sp.GetRequiredService<KuCoinServerTimeSynchronizer>()));
        // Built on the main-host client. A single instance is shared by the futures instrument
        // service, position REST service, open-orders loader, trade history, user-data stream and
        // position stream, so all of them read the same cache.
        services.AddSingleton(sp => new KuCoinContractSizeCache(spotHttp, sp.GetRequiredService<ILogger<KuCoinContractSizeCache>>()));
        // Registered by type, so the container chooses its constructor. One instance serves both
        // markets' user-data streams, open-orders loaders and trade-history services as well as
        // the futures order execution, so an id recorded by one is visible to the others.
        services.AddSingleton<KuCoinClassicOrderRegistry>();
        // Each private socket takes the signed client of its own market. IConnectionStatusNotifier
        // is required here, so resolution throws if it has no registration, whereas the public
        // coordinators below use GetService and receive null in that case.
        services.AddKeyedSingleton<KuCoinClassicPrivateWebSocketClient>(MarketType.Spot, (sp, _) => new KuCoinClassicPrivateWebSocketClient(
            sp.GetRequiredKeyedService<KuCoinAuthenticatedHttpService>(MarketType.Spot), "Spot", "KuCoin Spot User Data",
            sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<IConnectionStatusNotifier>(),
            sp.GetRequiredService<ILogger<KuCoinClassicPrivateWebSocketClient>>()));
        // Built from the Futures-keyed signed client, so the private futures streams follow the
        // classic futures host; both sockets share the one ICredentialStorage.
        services.AddKeyedSingleton<KuCoinClassicPrivateWebSocketClient>(MarketType.Futures, (sp, _) => new KuCoinClassicPrivateWebSocketClient(
            sp.GetRequiredKeyedService<KuCoinAuthenticatedHttpService>(MarketType.Futures), "Futures", "KuCoin Futures User Data",
            sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<IConnectionStatusNotifier>(),
            sp.GetRequiredService<ILogger<KuCoinClassicPrivateWebSocketClient>>()));
        // The key is the exchange id concatenated with the market, and every lookup below repeats
        // the same expression; GetRequiredKeyedService throws if a lookup's key does not match a
        // registration. This instance is shared by the spot kline stream and the spot market-data
        // stream.
        services.AddKeyedSingleton<IExchangeStreamCoordinator>(KuCoinExchange.Id + MarketType.Spot, (sp, _) => new ExchangeStreamCoordinator(
            spotWsUrl, "KuCoin Spot", MarketType.Spot, KuCoinExchangeProtocol.Spot,
            sp.GetRequiredService<IGlobalConnectionRateCoordinator>(), sp.GetRequiredService<ILogger<ExchangeStreamCoordinator>>(),
            "KuCoin Spot WebSocket Streams", sp.GetService<IConnectionStatusNotifier>()));
        // The futures kline stream, futures market-data stream and top-of-book feed all receive
        // this one coordinator instance.
        services.AddKeyedSingleton<IExchangeStreamCoordinator>(KuCoinExchange.Id + MarketType.Futures, (sp, _) => new ExchangeStreamCoordinator(
            futuresWsUrl, "KuCoin Futures", MarketType.Futures, KuCoinExchangeProtocol.Futures,
            sp.GetRequiredService<IGlobalConnectionRateCoordinator>(), sp.GetRequiredService<ILogger<ExchangeStreamCoordinator>>(),
            "KuCoin Futures WebSocket Streams", sp.GetService<IConnectionStatusNotifier>()));

        // Spot.
        services.AddSingleton(sp => new KuCoinSpotInstrumentService(spotHttp, sp.GetRequiredService<ILogger<KuCoinSpotInstrumentService>>()));
        // The same concrete type is registered again under the Futures key, so both must be
        // resolved by key. Both instances use spotHttp and differ only in the MarketType argument.
        services.AddKeyedSingleton(MarketType.Spot, (sp, _) => new KuCoinTickerService(spotHttp, MarketType.Spot, sp.GetRequiredService<ILogger<KuCoinTickerService>>()));
        // The ticker stream wraps the keyed ticker REST service of its own market rather than a
        // stream coordinator, unlike the kline and market-data streams.
        services.AddKeyedSingleton(MarketType.Spot, (sp, _) => new KuCoinTickerStreamService(
            sp.GetRequiredKeyedService<KuCoinTickerService>(MarketType.Spot), sp.GetRequiredService<ILogger<KuCoinTickerStreamService>>()));
        // Also forwarded below as an IRecentTradesRestService; resolving it by the Spot key there
        // yields this same instance.
        services.AddKeyedSingleton(MarketType.Spot, (sp, _) => new KuCoinKlineRestService(
            spotHttp, MarketType.Spot, sp.GetRequiredService<KuCoinRestThrottle>(), sp.GetRequiredService<ILogger<KuCoinKlineRestService>>()));
        // The market appears both in the coordinator key and as an argument, and the two must
        // agree; otherwise a spot stream would be handed the futures coordinator.
        services.AddKeyedSingleton(MarketType.Spot, (sp, _) => new KuCoinKlineStreamService(
            sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(KuCoinExchange.Id + MarketType.Spot), MarketType.Spot,
            sp.GetRequiredService<ILogger<KuCoinKlineStreamService>>()));
        // Shares the spot coordinator with the spot kline stream.
        services.AddSingleton(sp => new KuCoinSpotMarketDataStreamService(
            sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(KuCoinExchange.Id + MarketType.Spot),
            sp.GetRequiredService<ILogger<KuCoinSpotMarketDataStreamService>>()));
        // Uses the Spot-keyed signed client. Spot has account info, trade history, open orders and
        // streams in this method, but no order execution or leverage.
        services.AddSingleton(sp => new KuCoinClassicSpotAccountInfoService(
            sp.GetRequiredKeyedService<KuCoinAuthenticatedHttpService>(MarketType.Spot), sp.GetRequiredService<ILogger<KuCoinClassicSpotAccountInfoService>>()));
        // Reads the spot private socket and records orders in the shared registry. This single
        // instance is also reached through three interface registrations below and is consumed by
        // the spot position stream.
        services.AddSingleton(sp => new KuCoinClassicSpotUserDataStreamService(
            sp.GetRequiredKeyedService<KuCoinClassicPrivateWebSocketClient>(MarketType.Spot), sp.GetRequiredService<KuCoinClassicOrderRegistry>(),
            sp.GetRequiredService<ILogger<KuCoinClassicSpotUserDataStreamService>>()));
        // Consumed both by the trade-history factory and by the spot position stream, so the two
        // share one instance.
        services.AddSingleton(sp => new KuCoinClassicSpotUserTradeHistoryService(
            sp.GetRequiredKeyedService<KuCoinAuthenticatedHttpService>(MarketType.Spot), sp.GetRequiredService<ICredentialStorage>(),
            sp.GetRequiredService<KuCoinClassicOrderRegistry>(), sp.GetRequiredService<ILogger<KuCoinClassicSpotUserTradeHistoryService>>()));
        // Takes credentials from ICredentialStorage and records the loaded orders in the shared
        // registry.
        services.AddSingleton(sp => new KuCoinClassicSpotOpenOrdersLoader(
            sp.GetRequiredKeyedService<KuCoinAuthenticatedHttpService>(MarketType.Spot), sp.GetRequiredService<ICredentialStorage>(),
            sp.GetRequiredService<KuCoinClassicOrderRegistry>(), sp.GetRequiredService<ILogger<KuCoinClassicSpotOpenOrdersLoader>>()));
        // Spot positions are built from the spot user-data stream plus the spot trade history. It
        // receives no private socket or position REST service, unlike the futures position stream,
        // and it is reset through IActiveConnectionAwareReset below.
        services.AddSingleton(sp => new KuCoinClassicSpotPositionStreamService(
            sp.GetRequiredService<KuCoinClassicSpotUserDataStreamService>(), sp.GetRequiredService<KuCoinClassicSpotUserTradeHistoryService>(),
            sp.GetRequiredService<ILogger<KuCoinClassicSpotPositionStreamService>>()));
        // The spot listing source is the only consumer of this feed in this method; the futures
        // listing source takes spotHttp without it.
        services.AddSingleton(sp => new KuCoinAnnouncementFeed(spotHttp, sp.GetRequiredService<ILogger<KuCoinAnnouncementFeed>>()));
        // Takes both the raw main-host client and the shared announcement feed.
        services.AddSingleton(sp => new KuCoinSpotListingAnnouncementSource(
            spotHttp, sp.GetRequiredService<KuCoinAnnouncementFeed>(), sp.GetRequiredService<ILogger<KuCoinSpotListingAnnouncementSource>>()));

        // USDT futures (market data through the UTA endpoints of the main host, private calls on the classic futures host).
        services.AddSingleton(sp => new KuCoinUsdtFuturesInstrumentService(
            spotHttp, sp.GetRequiredService<ILogger<KuCoinUsdtFuturesInstrumentService>>(), sp.GetRequiredService<KuCoinContractSizeCache>()));
        // The futures ticker REST service also runs on spotHttp, not futuresHttp; only the key and
        // the MarketType argument differ from the spot registration.
        services.AddKeyedSingleton(MarketType.Futures, (sp, _) => new KuCoinTickerService(spotHttp, MarketType.Futures, sp.GetRequiredService<ILogger<KuCoinTickerService>>()));
        services.AddKeyedSingleton(MarketType.Futures, (sp, _) => new KuCoinTickerStreamService(
            sp.GetRequiredKeyedService<KuCoinTickerService>(MarketType.Futures), sp.GetRequiredService<ILogger<KuCoinTickerStreamService>>()));
        // Shares the single throttle with the spot kline service and is forwarded as the second
        // IRecentTradesRestService.
        services.AddKeyedSingleton(MarketType.Futures, (sp, _) => new KuCoinKlineRestService(
            spotHttp, MarketType.Futures, sp.GetRequiredService<KuCoinRestThrottle>(), sp.GetRequiredService<ILogger<KuCoinKlineRestService>>()));
        // Resolves the Futures coordinator, so futures klines share the coordinator with the
        // market-data stream and the top-of-book feed.
        services.AddKeyedSingleton(MarketType.Futures, (sp, _) => new KuCoinKlineStreamService(
            sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(KuCoinExchange.Id + MarketType.Futures), MarketType.Futures,
            sp.GetRequiredService<ILogger<KuCoinKlineStreamService>>()));
        // Market-data stream for futures on the futures coordinator.
        services.AddSingleton(sp => new KuCoinUsdtFuturesMarketDataStreamService(
            sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(KuCoinExchange.Id + MarketType.Futures),
            sp.GetRequiredService<ILogger<KuCoinUsdtFuturesMarketDataStreamService>>()));
        // Combines the Futures-keyed signed client with the contract-size cache. The futures
        // account info and the futures position stream share this one instance.
        services.AddSingleton(sp => new KuCoinClassicFuturesPositionRestService(
            sp.GetRequiredKeyedService<KuCoinAuthenticatedHttpService>(MarketType.Futures), sp.GetRequiredService<KuCoinContractSizeCache>(),
            sp.GetRequiredService<ILogger<KuCoinClassicFuturesPositionRestService>>()));
        // Takes the position REST service as well as the signed client, so resolving it also
        // builds the position service and the contract-size cache.
        services.AddSingleton(sp => new KuCoinClassicFuturesAccountInfoService(
            sp.GetRequiredKeyedService<KuCoinAuthenticatedHttpService>(MarketType.Futures), sp.GetRequiredService<KuCoinClassicFuturesPositionRestService>(),
            sp.GetRequiredService<ILogger<KuCoinClassicFuturesAccountInfoService>>()));
        // Shared by the leverage service and the order execution service, so both read the same
        // cached per-symbol state.
        services.AddSingleton(sp => new KuCoinClassicFuturesSymbolModeCache(
            sp.GetRequiredKeyedService<KuCoinAuthenticatedHttpService>(MarketType.Futures), sp.GetRequiredService<ILogger<KuCoinClassicFuturesSymbolModeCache>>()));
        // Receives both the signed Futures client and the raw futuresHttp; both point at the
        // classic futures host.
        services.AddSingleton(sp => new KuCoinClassicFuturesLeverageService(
            sp.GetRequiredKeyedService<KuCoinAuthenticatedHttpService>(MarketType.Futures), futuresHttp, sp.GetRequiredService<ICredentialStorage>(),
            sp.GetRequiredService<KuCoinClassicFuturesSymbolModeCache>(), sp.GetRequiredService<ILogger<KuCoinClassicFuturesLeverageService>>()));
        // Resolving it builds the symbol-mode cache, the leverage service and the signed client
        // first if they do not exist yet. It is the only IOrderExecutionService registered in this
        // method.
        services.AddSingleton(sp => new KuCoinClassicFuturesOrderExecutionService(
            sp.GetRequiredKeyedService<KuCoinAuthenticatedHttpService>(MarketType.Futures), sp.GetRequiredService<ICredentialStorage>(),
            sp.GetRequiredService<KuCoinClassicOrderRegistry>(), sp.GetRequiredService<KuCoinClassicFuturesSymbolModeCache>(),
            sp.GetRequiredService<KuCoinClassicFuturesLeverageService>(), sp.GetRequiredService<ILogger<KuCoinClassicFuturesOrderExecutionService>>()));
        // Like the spot loader, it records orders in the shared registry, and it also takes the
        // contract-size cache.
        services.AddSingleton(sp => new KuCoinClassicFuturesOpenOrdersLoader(
            sp.GetRequiredKeyedService<KuCoinAuthenticatedHttpService>(MarketType.Futures), sp.GetRequiredService<ICredentialStorage>(),
            sp.GetRequiredService<KuCoinClassicOrderRegistry>(), sp.GetRequiredService<KuCoinContractSizeCache>(),
            sp.GetRequiredService<ILogger<KuCoinClassicFuturesOpenOrdersLoader>>()));
        // Combines credentials, the contract-size cache and the shared registry; it is handed to
        // the trade-history factory as the futures side.
        services.AddSingleton(sp => new KuCoinClassicFuturesUserTradeHistoryService(
            sp.GetRequiredKeyedService<KuCoinAuthenticatedHttpService>(MarketType.Futures), sp.GetRequiredService<ICredentialStorage>(),
            sp.GetRequiredService<KuCoinContractSizeCache>(), sp.GetRequiredService<KuCoinClassicOrderRegistry>(),
            sp.GetRequiredService<ILogger<KuCoinClassicFuturesUserTradeHistoryService>>()));
        // Reads the futures private socket, records orders in the shared registry and takes
        // contract sizes.
        services.AddSingleton(sp => new KuCoinClassicFuturesUserDataStreamService(
            sp.GetRequiredKeyedService<KuCoinClassicPrivateWebSocketClient>(MarketType.Futures), sp.GetRequiredService<KuCoinClassicOrderRegistry>(),
            sp.GetRequiredService<KuCoinContractSizeCache>(), sp.GetRequiredService<ILogger<KuCoinClassicFuturesUserDataStreamService>>()));
        // Takes the futures private socket directly, and also the futures user-data stream, which
        // holds that same socket instance, plus the position REST service. Resolving it builds all
        // of these.
        services.AddSingleton(sp => new KuCoinClassicFuturesPositionStreamService(
            sp.GetRequiredKeyedService<KuCoinClassicPrivateWebSocketClient>(MarketType.Futures), sp.GetRequiredService<KuCoinClassicFuturesPositionRestService>(),
            sp.GetRequiredService<KuCoinClassicFuturesUserDataStreamService>(), sp.GetRequiredService<ICredentialStorage>(),
            sp.GetRequiredService<KuCoinContractSizeCache>(), sp.GetRequiredService<ILogger<KuCoinClassicFuturesPositionStreamService>>()));
        // Takes only the main-host client and a logger.
        services.AddSingleton(sp => new KuCoinUsdtFuturesListingAnnouncementSource(
            spotHttp, sp.GetRequiredService<ILogger<KuCoinUsdtFuturesListingAnnouncementSource>>()));

        // The connector's factories (spot, futures) and services, as the 002 types that the 006 composites collect.
        services.AddSingleton<IInstrumentServiceFactory>(sp => new KuCoinInstrumentServiceFactory(
            sp.GetRequiredService<KuCoinSpotInstrumentService>(), sp.GetRequiredService<KuCoinUsdtFuturesInstrumentService>()));
        // In every factory here the spot instance is passed first and the futures instance second.
        services.AddSingleton<ITickerServiceFactory>(sp => new KuCoinTickerServiceFactory(
            sp.GetRequiredKeyedService<KuCoinTickerService>(MarketType.Spot), sp.GetRequiredKeyedService<KuCoinTickerService>(MarketType.Futures)));
        // Both ticker streams are resolved by key, so the factory holds the same two instances
        // that exist under the keys.
        services.AddSingleton<ITickerStreamServiceFactory>(sp => new KuCoinTickerStreamServiceFactory(
            sp.GetRequiredKeyedService<KuCoinTickerStreamService>(MarketType.Spot), sp.GetRequiredKeyedService<KuCoinTickerStreamService>(MarketType.Futures)));
        // Both kline REST instances are resolved by key, so this factory and the
        // IRecentTradesRestService registrations below hold the same two singletons.
        services.AddSingleton<IKlineRestServiceFactory>(sp => new KuCoinKlineRestServiceFactory(
            sp.GetRequiredKeyedService<KuCoinKlineRestService>(MarketType.Spot), sp.GetRequiredKeyedService<KuCoinKlineRestService>(MarketType.Futures)));
        // Kline stream pair, also resolved by key.
        services.AddSingleton<IKlineStreamServiceFactory>(sp => new KuCoinKlineStreamServiceFactory(
            sp.GetRequiredKeyedService<KuCoinKlineStreamService>(MarketType.Spot), sp.GetRequiredKeyedService<KuCoinKlineStreamService>(MarketType.Futures)));
        // Market-data streams are registered by concrete type, so no key is needed here.
        services.AddSingleton<IMarketDataStreamServiceFactory>(sp => new KuCoinMarketDataStreamServiceFactory(
            sp.GetRequiredService<KuCoinSpotMarketDataStreamService>(), sp.GetRequiredService<KuCoinUsdtFuturesMarketDataStreamService>()));
        // Both account-info services use signed clients, each keyed to its own host.
        services.AddSingleton<IAccountInfoServiceFactory>(sp => new KuCoinAccountInfoServiceFactory(
            sp.GetRequiredService<KuCoinClassicSpotAccountInfoService>(), sp.GetRequiredService<KuCoinClassicFuturesAccountInfoService>()));
        // The spot trade history passed here is the same instance that the spot position stream
        // consumes.
        services.AddSingleton<IUserTradeHistoryServiceFactory>(sp => new KuCoinUserTradeHistoryServiceFactory(
            sp.GetRequiredService<KuCoinClassicSpotUserTradeHistoryService>(), sp.GetRequiredService<KuCoinClassicFuturesUserTradeHistoryService>()));
        // The interface is registered twice: GetServices returns both instances in registration
        // order, while GetService returns only the last, the futures one.
        services.AddSingleton<IRecentTradesRestService>(sp => sp.GetRequiredKeyedService<KuCoinKlineRestService>(MarketType.Spot));
        services.AddSingleton<IRecentTradesRestService>(sp => sp.GetRequiredKeyedService<KuCoinKlineRestService>(MarketType.Futures));
        // Same list pattern for listing sources: spot first, futures second.
        services.AddSingleton<IListingAnnouncementSource>(sp => sp.GetRequiredService<KuCoinSpotListingAnnouncementSource>());
        services.AddSingleton<IListingAnnouncementSource>(sp => sp.GetRequiredService<KuCoinUsdtFuturesListingAnnouncementSource>());
        // Created directly inside the interface registration, so no concrete-type registration
        // exists and only ITopOfBookFeed resolves it.
        services.AddSingleton<ITopOfBookFeed>(sp => new KuCoinUsdtFuturesTopOfBookFeed(
            sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(KuCoinExchange.Id + MarketType.Futures),
            sp.GetRequiredService<ILogger<KuCoinUsdtFuturesTopOfBookFeed>>()));

        // Services, loaders and streams that the composites and registries take as a list (the user-data streams also
        // keyed by market, for the user-data sync). KuCoin has futures order execution and leverage only; its position
        // streams (KuCoinClassicSpotPositionStreamService, KuCoinClassicFuturesPositionStreamService) stand as themselves
        // while PositionStreamServiceFactory is out of the services' build.
        services.AddSingleton<IOrderExecutionService>(sp => sp.GetRequiredService<KuCoinClassicFuturesOrderExecutionService>());
        // Each forwarding registration resolves the concrete singleton, so the interface lookup
        // returns the same instance as the concrete type and not a second copy.
        services.AddSingleton<ILeverageService>(sp => sp.GetRequiredService<KuCoinClassicFuturesLeverageService>());
        // Both loaders join the IOpenOrdersLoader list, spot first.
        services.AddSingleton<IOpenOrdersLoader>(sp => sp.GetRequiredService<KuCoinClassicSpotOpenOrdersLoader>());
        services.AddSingleton<IOpenOrdersLoader>(sp => sp.GetRequiredService<KuCoinClassicFuturesOpenOrdersLoader>());
        // Unkeyed list registrations for both user-data streams.
        services.AddSingleton<IUserDataStreamService>(sp => sp.GetRequiredService<KuCoinClassicSpotUserDataStreamService>());
        services.AddSingleton<IUserDataStreamService>(sp => sp.GetRequiredService<KuCoinClassicFuturesUserDataStreamService>());
        // The keyed registrations let a caller pick one market's stream by key. They resolve to
        // the same instances as the unkeyed list above.
        services.AddKeyedSingleton<IUserDataStreamService>(MarketType.Spot, (sp, _) => sp.GetRequiredService<KuCoinClassicSpotUserDataStreamService>());
        services.AddKeyedSingleton<IUserDataStreamService>(MarketType.Futures, (sp, _) => sp.GetRequiredService<KuCoinClassicFuturesUserDataStreamService>());

        // Account switching: the private streams reconnect and the position trackers reset.
        services.AddSingleton<IReconnectableUserDataStream>(sp => sp.GetRequiredService<KuCoinClassicSpotUserDataStreamService>());
        // Both user-data streams join the reconnect list.
        services.AddSingleton<IReconnectableUserDataStream>(sp => sp.GetRequiredService<KuCoinClassicFuturesUserDataStreamService>());
        // Both position streams join the reset list, each forwarding to its concrete singleton.
        services.AddSingleton<IActiveConnectionAwareReset>(sp => sp.GetRequiredService<KuCoinClassicSpotPositionStreamService>());
        services.AddSingleton<IActiveConnectionAwareReset>(sp => sp.GetRequiredService<KuCoinClassicFuturesPositionStreamService>());

        // The clock offset for signed requests is measured once at the start.
        Runs(cancellationToken => _provider.GetRequiredService<KuCoinServerTimeSynchronizer>().Synchronize(cancellationToken),
            () => Task.CompletedTask);
    }
}
