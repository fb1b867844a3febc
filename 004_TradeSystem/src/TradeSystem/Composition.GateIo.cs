/*
 * Registers Gate.io's services for spot and USDT perpetuals in the container, then adds start-up
 * hooks. Three HttpClients are built up front: spot, futures and announcements. Every signed REST
 * client and private socket shares one clock-offset synchronizer, and the private sockets also
 * share one user-id provider. Most spot and futures services are concrete singletons, built once
 * and then forwarded to the per-exchange factories and interface lists, so every lookup of a
 * service reaches the same instance. Before use, the provider must be built so that the
 * conditional-order registry can attach to trading-data storage. The synchronizer's start hook
 * also reads the built provider.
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
using TradeSystem.Abstractions.Settings;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Services.Common.Streams;
using TradeSystem.Services.GateIo;
using TradeSystem.Services.GateIo.Common;
using TradeSystem.Services.GateIo.Common.MarketData;
using TradeSystem.Services.GateIo.Common.Trading;
using TradeSystem.Services.GateIo.Common.UserData;
using TradeSystem.Services.GateIo.Listings;
using TradeSystem.Services.GateIo.Spot.Account;
using TradeSystem.Services.GateIo.Spot.MarketData;
using TradeSystem.Services.GateIo.Spot.Position;
using TradeSystem.Services.GateIo.Spot.Trading;
using TradeSystem.Services.GateIo.Spot.UserData;
using TradeSystem.Services.GateIo.Streams;
using TradeSystem.Services.GateIo.UsdtFutures.Account;
using TradeSystem.Services.GateIo.UsdtFutures.MarketData;
using TradeSystem.Services.GateIo.UsdtFutures.Position;
using TradeSystem.Services.GateIo.UsdtFutures.Trading;
using TradeSystem.Services.GateIo.UsdtFutures.UserData;
using TradeSystem.Services.Notifications;

namespace TradeSystem;

public sealed partial class Composition
{
    /// <summary>
    /// Prefix of the string keys for the two public stream coordinators; joined with a MarketType
    /// it gives "GateIoSpot" or "GateIoFutures", which differ from the plain MarketType keys used
    /// for the signed REST clients and private sockets.
    /// </summary>
    private const string GateIoCoordinatorKey = "GateIo";

    /// <summary>
    /// Gate.io: spot ("gateio.spot.*") and USDT perpetuals ("gateio.futures.*"). One HttpClient per REST entry (both
    /// markets live on one host by default), one stream coordinator per market for the public channels and one private
    /// socket per market on the same WebSocket address, signed with the server-clock offset. The announcement feed of
    /// the listing sources has its own entry ("gateio.announcements.rest").
    /// </summary>
    partial void AddGateIo(IServiceCollection services)
    {
        // These clients are created at registration time and passed into the factories; they are
        // not registered as services themselves, so the container does not dispose them. Each
        // client is shared by every service of its market.
        var spotHttp = new HttpClient { BaseAddress = new Uri(Endpoints["gateio.spot.rest"]) };
        var futuresHttp = new HttpClient { BaseAddress = new Uri(Endpoints["gateio.futures.rest"]) };
        // Used only by the announcement feed, so the listing sources can read announcements from a
        // host other than the trading REST API.
        var announcementsHttp = new HttpClient { BaseAddress = new Uri(Endpoints["gateio.announcements.rest"]) };
        // The same WebSocket address serves both the market's public coordinator and its private
        // socket.
        var spotWsUrl = Endpoints["gateio.spot.ws"];
        var futuresWsUrl = Endpoints["gateio.futures.ws"];

        // Shared Gate.io parts: clock offset, signed REST clients, contract sizes, conditional-order roles, user id.
        services.AddSingleton(sp => new GateIoServerTimeSynchronizer(spotHttp, sp.GetRequiredService<ILogger<GateIoServerTimeSynchronizer>>()));
        // Signed REST client for spot, keyed by MarketType.Spot. The spot account, trade history,
        // open orders, execution and user-id services resolve it by that key.
        services.AddKeyedSingleton(MarketType.Spot, (sp, _) => new GateIoAuthenticatedHttpService(
            spotHttp, GateIoLogger(sp), sp.GetRequiredService<GateIoServerTimeSynchronizer>()));
        // Futures twin of the spot signed client. The clock offset still comes from the single
        // synchronizer, which measures against the spot host.
        services.AddKeyedSingleton(MarketType.Futures, (sp, _) => new GateIoAuthenticatedHttpService(
            futuresHttp, GateIoLogger(sp), sp.GetRequiredService<GateIoServerTimeSynchronizer>()));
        // Contract sizes read over plain futures REST. The futures instrument, position, account,
        // trade-history, open-order, execution and user-data services all share this cache.
        services.AddSingleton(sp => new GateIoContractSizeCache(futuresHttp, sp.GetRequiredService<ILogger<GateIoContractSizeCache>>()));
        // A single registry for both markets. The open-order loaders, execution services and
        // user-data streams all read or write conditional-order roles through it, and it is later
        // attached to trading-data storage.
        services.AddSingleton(sp => new GateIoConditionalOrderRegistry(sp.GetRequiredService<ILogger<GateIoConditionalOrderRegistry>>()));
        // Reads the user id through the spot signed client. Both private sockets take this
        // provider, so a futures socket depends on spot REST.
        services.AddSingleton(sp => new GateIoUserIdProvider(
            sp.GetRequiredKeyedService<GateIoAuthenticatedHttpService>(MarketType.Spot), sp.GetRequiredService<ICredentialStorage>(),
            sp.GetRequiredService<ILogger<GateIoUserIdProvider>>()));

        // Each tuple deconstructs into fresh per-iteration variables, so every lambda registered
        // in the loop captures its own market, URL, protocol and label rather than the last
        // iteration's.
        foreach (var (market, wsUrl, protocol, label) in new[]
                 {
                     (MarketType.Spot, spotWsUrl, GateIoExchangeProtocol.Spot, "Spot"),
                     (MarketType.Futures, futuresWsUrl, GateIoExchangeProtocol.Futures, "Futures"),
                 })
        {
            // Picks the REST client by market: MarketType.Spot gets spotHttp, and any other value
            // gets futuresHttp.
            var http = market == MarketType.Spot ? spotHttp : futuresHttp;
            // The connection-status notifier is resolved with GetService here, so the coordinator
            // is built with null if none is registered. The private socket below requires one.
            services.AddKeyedSingleton<IExchangeStreamCoordinator>(GateIoCoordinatorKey + market, (sp, _) => new ExchangeStreamCoordinator(
                wsUrl, "GateIo " + label, market, protocol,
                sp.GetRequiredService<IGlobalConnectionRateCoordinator>(), sp.GetRequiredService<ILogger<ExchangeStreamCoordinator>>(),
                "GateIo " + label + " WebSocket Streams", sp.GetService<IConnectionStatusNotifier>()));
            // Keyed by the bare MarketType. The user-data streams and the futures position stream
            // fetch their market's socket with that key.
            services.AddKeyedSingleton(market, (sp, _) => new GateIoPrivateWebSocketClient(
                // The futures socket publishes under the exchange name, the service name PrivateStreamResyncCoordinator
                // resyncs Gate.io by.
                wsUrl, label, protocol, market == MarketType.Futures
                    ? TradeSystem.UseCases.Account.GateIoPositionStreamService.ExchangeNameValue
                    : "GateIo " + label + " User Data",
                sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<GateIoServerTimeSynchronizer>(),
                sp.GetRequiredService<GateIoUserIdProvider>(), sp.GetRequiredService<IConnectionStatusNotifier>(),
                sp.GetRequiredService<ILogger<GateIoPrivateWebSocketClient>>()));

            // These kline and ticker services log under the shared Gate.io category returned by
            // GateIoLogger, not under a logger typed to their class.
            services.AddKeyedSingleton(market, (sp, _) => new GateIoKlineRestService(http, market, GateIoLogger(sp)));
            services.AddKeyedSingleton(market, (sp, _) => new GateIoTickerService(http, market, GateIoLogger(sp)));
            // The kline stream, the ticker stream and the market's data-stream service resolve the
            // same keyed coordinator, so they go through one coordinator per market.
            services.AddKeyedSingleton(market, (sp, _) => new GateIoKlineStreamService(
                sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(GateIoCoordinatorKey + market), market,
                sp.GetRequiredService<ILogger<GateIoKlineStreamService>>()));
            // Uses the same coordinator key as the kline stream above. For example, Futures
            // resolves "GateIoFutures".
            services.AddKeyedSingleton(market, (sp, _) => new GateIoTickerStreamService(
                sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(GateIoCoordinatorKey + market), market,
                sp.GetRequiredService<ILogger<GateIoTickerStreamService>>()));

            // The REST kline service also serves recent trades (RecentTradesRestServiceFactory takes them all).
            services.AddSingleton<IRecentTradesRestService>(sp => sp.GetRequiredKeyedService<GateIoKlineRestService>(market));
        }

        // Spot: market data, account, trading, user data, position, listings.
        services.AddSingleton(sp => new GateIoSpotInstrumentService(spotHttp, sp.GetRequiredService<ILogger<GateIoSpotInstrumentService>>()));
        // Third consumer of the spot coordinator, next to the spot kline and ticker streams.
        services.AddSingleton(sp => new GateIoSpotMarketDataStreamService(
            sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(GateIoCoordinatorKey + MarketType.Spot),
            sp.GetRequiredService<ILogger<GateIoSpotMarketDataStreamService>>()));
        // The spot account reads balances over the signed spot client only. Unlike the futures
        // account, it uses no position or contract-size data.
        services.AddSingleton(sp => new GateIoSpotAccountInfoService(
            sp.GetRequiredKeyedService<GateIoAuthenticatedHttpService>(MarketType.Spot), sp.GetRequiredService<ILogger<GateIoSpotAccountInfoService>>()));
        // Also feeds the spot position stream below, which combines it with the user-data stream.
        services.AddSingleton(sp => new GateIoSpotUserTradeHistoryService(
            sp.GetRequiredKeyedService<GateIoAuthenticatedHttpService>(MarketType.Spot), sp.GetRequiredService<ICredentialStorage>(),
            sp.GetRequiredService<ILogger<GateIoSpotUserTradeHistoryService>>()));
        // Takes the conditional-order registry so that loaded conditional orders can be matched to
        // their recorded roles.
        services.AddSingleton(sp => new GateIoSpotOpenOrdersLoader(
            sp.GetRequiredKeyedService<GateIoAuthenticatedHttpService>(MarketType.Spot), sp.GetRequiredService<ICredentialStorage>(),
            sp.GetRequiredService<GateIoConditionalOrderRegistry>(), sp.GetRequiredService<ILogger<GateIoSpotOpenOrdersLoader>>()));
        // Writes roles into the same registry that the loader and the spot user-data stream read.
        services.AddSingleton(sp => new GateIoSpotOrderExecutionService(
            sp.GetRequiredKeyedService<GateIoAuthenticatedHttpService>(MarketType.Spot), sp.GetRequiredService<ICredentialStorage>(),
            sp.GetRequiredService<GateIoConditionalOrderRegistry>(), sp.GetRequiredService<ILogger<GateIoSpotOrderExecutionService>>()));
        // Built on the spot private socket. It is registered below as a user-data stream, as a
        // reconnectable stream and under the MarketType.Spot key.
        services.AddSingleton(sp => new GateIoSpotUserDataStreamService(
            sp.GetRequiredKeyedService<GateIoPrivateWebSocketClient>(MarketType.Spot), sp.GetRequiredService<GateIoConditionalOrderRegistry>(),
            sp.GetRequiredService<ILogger<GateIoSpotUserDataStreamService>>()));
        // Spot positions come from the user-data stream plus trade history; no spot position REST
        // service is registered.
        services.AddSingleton(sp => new GateIoSpotPositionStreamService(
            sp.GetRequiredService<GateIoSpotUserDataStreamService>(), sp.GetRequiredService<GateIoSpotUserTradeHistoryService>(),
            sp.GetRequiredService<ILogger<GateIoSpotPositionStreamService>>()));
        // One feed instance is shared by both listing sources, so announcements come from a single
        // client on the announcements host.
        services.AddSingleton(sp => new GateIoAnnouncementFeed(announcementsHttp, sp.GetRequiredService<ILogger<GateIoAnnouncementFeed>>()));
        // Also takes the spot REST client alongside the shared feed.
        services.AddSingleton(sp => new GateIoSpotListingAnnouncementSource(
            spotHttp, sp.GetRequiredService<GateIoAnnouncementFeed>(), sp.GetRequiredService<ILogger<GateIoSpotListingAnnouncementSource>>()));

        // USDT perpetuals: market data, account, trading, leverage, user data, position, listings, top of book.
        services.AddSingleton(sp => new GateIoUsdtFuturesInstrumentService(
            futuresHttp, sp.GetRequiredService<ILogger<GateIoUsdtFuturesInstrumentService>>(), sp.GetRequiredService<GateIoContractSizeCache>()));
        // Shares the futures coordinator with the futures kline and ticker streams and with the
        // top-of-book feed below.
        services.AddSingleton(sp => new GateIoUsdtFuturesMarketDataStreamService(
            sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(GateIoCoordinatorKey + MarketType.Futures),
            sp.GetRequiredService<ILogger<GateIoUsdtFuturesMarketDataStreamService>>()));
        // Futures positions over signed REST. Both the account service and the position stream
        // take this same instance.
        services.AddSingleton(sp => new GateIoUsdtFuturesPositionRestService(
            sp.GetRequiredKeyedService<GateIoAuthenticatedHttpService>(MarketType.Futures), sp.GetRequiredService<GateIoContractSizeCache>(),
            sp.GetRequiredService<ILogger<GateIoUsdtFuturesPositionRestService>>()));
        // The futures account combines signed REST, positions and contract sizes.
        services.AddSingleton(sp => new GateIoUsdtFuturesAccountInfoService(
            sp.GetRequiredKeyedService<GateIoAuthenticatedHttpService>(MarketType.Futures), sp.GetRequiredService<GateIoUsdtFuturesPositionRestService>(),
            sp.GetRequiredService<GateIoContractSizeCache>(), sp.GetRequiredService<ILogger<GateIoUsdtFuturesAccountInfoService>>()));
        // Takes contract sizes along with signed REST and credentials.
        services.AddSingleton(sp => new GateIoUsdtFuturesUserTradeHistoryService(
            sp.GetRequiredKeyedService<GateIoAuthenticatedHttpService>(MarketType.Futures), sp.GetRequiredService<ICredentialStorage>(),
            sp.GetRequiredService<GateIoContractSizeCache>(), sp.GetRequiredService<ILogger<GateIoUsdtFuturesUserTradeHistoryService>>()));
        // Takes both the conditional-order registry and the contract sizes.
        services.AddSingleton(sp => new GateIoUsdtFuturesOpenOrdersLoader(
            sp.GetRequiredKeyedService<GateIoAuthenticatedHttpService>(MarketType.Futures), sp.GetRequiredService<ICredentialStorage>(),
            sp.GetRequiredService<GateIoConditionalOrderRegistry>(), sp.GetRequiredService<GateIoContractSizeCache>(),
            sp.GetRequiredService<ILogger<GateIoUsdtFuturesOpenOrdersLoader>>()));
        // Only the futures execution service takes this cache.
        services.AddSingleton(sp => new GateIoUsdtFuturesAccountModeCache(
            sp.GetRequiredKeyedService<GateIoAuthenticatedHttpService>(MarketType.Futures), sp.GetRequiredService<ICredentialStorage>(),
            sp.GetRequiredService<ILogger<GateIoUsdtFuturesAccountModeCache>>()));
        // Needs the registry, contract sizes and account-mode cache, so all three are built before
        // the first futures order.
        services.AddSingleton(sp => new GateIoUsdtFuturesOrderExecutionService(
            sp.GetRequiredKeyedService<GateIoAuthenticatedHttpService>(MarketType.Futures), sp.GetRequiredService<ICredentialStorage>(),
            sp.GetRequiredService<GateIoConditionalOrderRegistry>(), sp.GetRequiredService<GateIoContractSizeCache>(),
            sp.GetRequiredService<GateIoUsdtFuturesAccountModeCache>(), sp.GetRequiredService<ILogger<GateIoUsdtFuturesOrderExecutionService>>()));
        // Takes both the signed futures client and the plain futuresHttp.
        services.AddSingleton(sp => new GateIoUsdtFuturesLeverageService(
            sp.GetRequiredKeyedService<GateIoAuthenticatedHttpService>(MarketType.Futures), futuresHttp, sp.GetRequiredService<ICredentialStorage>(),
            sp.GetRequiredService<ILogger<GateIoUsdtFuturesLeverageService>>()));
        // Futures user data reads the futures private socket and reports through the shared
        // registry and contract sizes.
        services.AddSingleton(sp => new GateIoUsdtFuturesUserDataStreamService(
            sp.GetRequiredKeyedService<GateIoPrivateWebSocketClient>(MarketType.Futures), sp.GetRequiredService<GateIoContractSizeCache>(),
            sp.GetRequiredService<GateIoConditionalOrderRegistry>(), sp.GetRequiredService<ILogger<GateIoUsdtFuturesUserDataStreamService>>()));
        // Reads the futures private socket directly and also goes through the user-data stream and
        // position REST service; all of them are the same singletons used elsewhere.
        services.AddSingleton(sp => new GateIoUsdtFuturesPositionStreamService(
            sp.GetRequiredKeyedService<GateIoPrivateWebSocketClient>(MarketType.Futures), sp.GetRequiredService<GateIoUsdtFuturesPositionRestService>(),
            sp.GetRequiredService<GateIoUsdtFuturesUserDataStreamService>(), sp.GetRequiredService<ICredentialStorage>(),
            sp.GetRequiredService<GateIoContractSizeCache>(), sp.GetRequiredService<ILogger<GateIoUsdtFuturesPositionStreamService>>()));
        // Second listing source on the shared announcement feed, paired with plain futures REST.
        services.AddSingleton(sp => new GateIoUsdtFuturesListingAnnouncementSource(
            futuresHttp, sp.GetRequiredService<GateIoAnnouncementFeed>(), sp.GetRequiredService<ILogger<GateIoUsdtFuturesListingAnnouncementSource>>()));

        // Gate.io's per-exchange factories, found by the composite factories that take them all.
        services.AddSingleton<IMarketDataStreamServiceFactory>(sp => new GateIoMarketDataStreamServiceFactory(
            sp.GetRequiredService<GateIoSpotMarketDataStreamService>(), sp.GetRequiredService<GateIoUsdtFuturesMarketDataStreamService>()));
        // Each Gate.io factory pairs the spot instance with its futures counterpart, in that
        // order.
        services.AddSingleton<IInstrumentServiceFactory>(sp => new GateIoInstrumentServiceFactory(
            sp.GetRequiredService<GateIoSpotInstrumentService>(), sp.GetRequiredService<GateIoUsdtFuturesInstrumentService>()));
        // The REST kline factory, like the ones below, resolves the keyed instances registered in
        // the loop, one per MarketType.
        services.AddSingleton<IKlineRestServiceFactory>(sp => new GateIoKlineRestServiceFactory(
            sp.GetRequiredKeyedService<GateIoKlineRestService>(MarketType.Spot), sp.GetRequiredKeyedService<GateIoKlineRestService>(MarketType.Futures)));
        // Stream factories resolve the loop's keyed stream services, so they wrap the same
        // coordinators as the market-data stream services.
        services.AddSingleton<IKlineStreamServiceFactory>(sp => new GateIoKlineStreamServiceFactory(
            sp.GetRequiredKeyedService<GateIoKlineStreamService>(MarketType.Spot), sp.GetRequiredKeyedService<GateIoKlineStreamService>(MarketType.Futures)));
        // REST ticker factory over the two loop-registered ticker services.
        services.AddSingleton<ITickerServiceFactory>(sp => new GateIoTickerServiceFactory(
            sp.GetRequiredKeyedService<GateIoTickerService>(MarketType.Spot), sp.GetRequiredKeyedService<GateIoTickerService>(MarketType.Futures)));
        // Ticker-stream factory over the two coordinator-backed ticker streams.
        services.AddSingleton<ITickerStreamServiceFactory>(sp => new GateIoTickerStreamServiceFactory(
            sp.GetRequiredKeyedService<GateIoTickerStreamService>(MarketType.Spot), sp.GetRequiredKeyedService<GateIoTickerStreamService>(MarketType.Futures)));
        // Pairs the spot and futures account services into one factory.
        services.AddSingleton<IAccountInfoServiceFactory>(sp => new GateIoAccountInfoServiceFactory(
            sp.GetRequiredService<GateIoSpotAccountInfoService>(), sp.GetRequiredService<GateIoUsdtFuturesAccountInfoService>()));
        // Pairs the spot and futures trade-history services into one factory.
        services.AddSingleton<IUserTradeHistoryServiceFactory>(sp => new GateIoUserTradeHistoryServiceFactory(
            sp.GetRequiredService<GateIoSpotUserTradeHistoryService>(), sp.GetRequiredService<GateIoUsdtFuturesUserTradeHistoryService>()));

        // Services, loaders, streams, sources and feeds that the composites and registries take as a list
        // (the user-data streams also keyed by market, for the user-data sync).
        services.AddSingleton<IOrderExecutionService>(sp => sp.GetRequiredService<GateIoSpotOrderExecutionService>());
        // Adding a second registration of the same interface extends the list that GetServices
        // returns. A single GetService call returns only the last one registered.
        services.AddSingleton<IOrderExecutionService>(sp => sp.GetRequiredService<GateIoUsdtFuturesOrderExecutionService>());
        // Only futures has a leverage service.
        services.AddSingleton<ILeverageService>(sp => sp.GetRequiredService<GateIoUsdtFuturesLeverageService>());
        // Each loader is forwarded, not rebuilt, so the list entry and the concrete singleton are
        // the same object.
        services.AddSingleton<IOpenOrdersLoader>(sp => sp.GetRequiredService<GateIoSpotOpenOrdersLoader>());
        // Futures loader, forwarded in the same way as the spot loader above.
        services.AddSingleton<IOpenOrdersLoader>(sp => sp.GetRequiredService<GateIoUsdtFuturesOpenOrdersLoader>());
        // The list entries and the keyed entries below resolve to the same two stream instances.
        services.AddSingleton<IUserDataStreamService>(sp => sp.GetRequiredService<GateIoSpotUserDataStreamService>());
        // Futures stream added to the same list.
        services.AddSingleton<IUserDataStreamService>(sp => sp.GetRequiredService<GateIoUsdtFuturesUserDataStreamService>());
        // The key is the MarketType value itself, so a lookup with MarketType.Spot reaches the
        // spot stream instance that is also in the list.
        services.AddKeyedSingleton<IUserDataStreamService>(MarketType.Spot, (sp, _) => sp.GetRequiredService<GateIoSpotUserDataStreamService>());
        // Futures twin of the keyed spot entry.
        services.AddKeyedSingleton<IUserDataStreamService>(MarketType.Futures, (sp, _) => sp.GetRequiredService<GateIoUsdtFuturesUserDataStreamService>());
        // Both user-data streams are also listed as reconnectable streams.
        services.AddSingleton<IReconnectableUserDataStream>(sp => sp.GetRequiredService<GateIoSpotUserDataStreamService>());
        // Futures stream added to the reconnectable list.
        services.AddSingleton<IReconnectableUserDataStream>(sp => sp.GetRequiredService<GateIoUsdtFuturesUserDataStreamService>());
        // Both position streams are listed for connection-aware reset.
        services.AddSingleton<IActiveConnectionAwareReset>(sp => sp.GetRequiredService<GateIoSpotPositionStreamService>());
        // Futures position stream added to the reset list.
        services.AddSingleton<IActiveConnectionAwareReset>(sp => sp.GetRequiredService<GateIoUsdtFuturesPositionStreamService>());
        // Both listing sources join the list, and both share the single announcement feed.
        services.AddSingleton<IListingAnnouncementSource>(sp => sp.GetRequiredService<GateIoSpotListingAnnouncementSource>());
        // Futures listing source added to the list.
        services.AddSingleton<IListingAnnouncementSource>(sp => sp.GetRequiredService<GateIoUsdtFuturesListingAnnouncementSource>());
        // Registered once, as the feed only: the container disposes it once (its Dispose may not run twice).
        services.AddSingleton<ITopOfBookFeed>(sp => new GateIoUsdtFuturesTopOfBookFeed(
            sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(GateIoCoordinatorKey + MarketType.Futures),
            sp.GetRequiredService<ILogger<GateIoUsdtFuturesTopOfBookFeed>>()));

        // The roles of conditional orders (PS/SL/TP) are kept in the trading-data storage, joined once the provider
        // is built; the position streams stand as themselves (PositionStreamServiceFactory is out of 006's build).
        Join(sp => sp.GetRequiredService<GateIoConditionalOrderRegistry>().Attach(sp.GetRequiredService<ITradingDataStorage>()));

        // Self-running: the server-clock offset that signs REST requests and private subscriptions.
        Runs(cancellationToken => _provider.GetRequiredService<GateIoServerTimeSynchronizer>().Synchronize(cancellationToken),
            () => Task.CompletedTask);
    }

    /// <summary>
    /// Builds a logger with one fixed category name; every service given this logger writes under
    /// that category.
    /// </summary>
    private static ILogger GateIoLogger(IServiceProvider sp)
        => sp.GetRequiredService<ILoggerFactory>().CreateLogger("TradeSystem.Services.GateIo");
}
