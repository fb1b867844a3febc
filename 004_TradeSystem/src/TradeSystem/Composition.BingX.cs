/*
 * Registers every BingX spot and USDT-M perpetual service into the container as singletons, then
 * queues two start/stop actions through Runs. Data flows from the REST clients and the per-market
 * public coordinators and private sockets, through the market, account, trading and user-data
 * services, into per-exchange factories and interface lists. Those factories and lists resolve the
 * same concrete singletons rather than new ones. All signed services share one
 * BingXServerTimeSynchronizer. The start actions resolve from _provider, so they can only work
 * once the provider has been built; the stop action disposes the helpers that the start action
 * created.
 */
using Microsoft.Extensions.DependencyInjection;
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
using TradeSystem.Services.BingX;
using TradeSystem.Services.BingX.Common;
using TradeSystem.Services.BingX.Common.MarketData;
using TradeSystem.Services.BingX.Common.UserData;
using TradeSystem.Services.BingX.Listings;
using TradeSystem.Services.BingX.Spot.Account;
using TradeSystem.Services.BingX.Spot.MarketData;
using TradeSystem.Services.BingX.Spot.Position;
using TradeSystem.Services.BingX.Spot.Trading;
using TradeSystem.Services.BingX.Spot.UserData;
using TradeSystem.Services.BingX.Streams;
using TradeSystem.Services.BingX.UsdtFutures.Account;
using TradeSystem.Services.BingX.UsdtFutures.MarketData;
using TradeSystem.Services.BingX.UsdtFutures.Position;
using TradeSystem.Services.BingX.UsdtFutures.Trading;
using TradeSystem.Services.BingX.UsdtFutures.UserData;
using TradeSystem.Services.Common.Streams;

namespace TradeSystem;

public sealed partial class Composition
{
    /// <summary>
    /// BingX: spot and USDT-M perpetual (swap) on one REST host ("bingx.spot.rest", "bingx.futures.rest"), the public
    /// market sockets ("bingx.*.ws") and the private user-data sockets ("bingx.*.privatews", with ?listenKey=…).
    /// Signed requests use the clock offset of <see cref="BingXServerTimeSynchronizer"/>.
    /// </summary>
    partial void AddBingX(IServiceCollection services)
    {
        // The REST endpoints are read here, during registration, while the ws and privatews
        // entries are read only when their singleton is first resolved. These clients are captured
        // by closures and never registered, so the container does not dispose them.
        var spotHttp = new HttpClient { BaseAddress = new Uri(Endpoints["bingx.spot.rest"]) };
        // One client per REST host: both markets share it unless the table points them apart.
        var futuresHttp = string.Equals(Endpoints["bingx.futures.rest"], Endpoints["bingx.spot.rest"], StringComparison.OrdinalIgnoreCase)
            ? spotHttp
            : new HttpClient { BaseAddress = new Uri(Endpoints["bingx.futures.rest"]) };
        // Lets the keyed loop pick a client by market; when the two endpoints match apart from
        // case, both entries hold the same HttpClient instance.
        var http = new Dictionary<MarketType, HttpClient> { [MarketType.Spot] = spotHttp, [MarketType.Futures] = futuresHttp };

        // Uses futuresHttp for the time calls. When the hosts match, that is the spot client too.
        // The one synchronizer instance serves every signed request of both markets and both
        // private sockets' listen-key services.
        services.AddSingleton(sp => new BingXServerTimeSynchronizer(futuresHttp, sp.GetRequiredService<ILogger<BingXServerTimeSynchronizer>>()));

        // Per market: public socket coordinator, listen key and private socket, tickers and klines.
        foreach (var market in new[] { MarketType.Spot, MarketType.Futures })
        {
            // Service key for every market-keyed registration in this iteration; the lambdas below
            // capture it and resolve their keyed dependencies with it.
            var key = market;
            var isSpot = market == MarketType.Spot;
            // Builds the endpoint table keys, e.g. Spot gives "bingx.spot.ws" and
            // "bingx.spot.privatews", Futures gives "bingx.futures.ws" and
            // "bingx.futures.privatews".
            var name = isSpot ? "spot" : "futures";
            // Futures is labelled "Swap", so the socket names and the listen-key and
            // private-socket labels say "Swap" while the table keys say "futures".
            var label = isSpot ? "Spot" : "Swap";

            // Keyed by BingXExchange.Id combined with the market, not by the market alone. Every
            // lookup below builds that same expression, so the two forms must stay identical. The
            // status notifier is optional here (GetService), unlike for the private socket.
            services.AddKeyedSingleton<IExchangeStreamCoordinator>(BingXExchange.Id + key, (sp, _) => new ExchangeStreamCoordinator(
                Endpoints[$"bingx.{name}.ws"], "BingX " + label, market, BingXExchangeProtocol.Instance,
                sp.GetRequiredService<IGlobalConnectionRateCoordinator>(), sp.GetRequiredService<ILogger<ExchangeStreamCoordinator>>(),
                "BingX " + label + " WebSocket Streams", sp.GetService<IConnectionStatusNotifier>()));
            // Keyed by the bare market value. Each market gets its own listen-key service on its
            // own REST client, and the private socket of that market resolves it with the same
            // key.
            services.AddKeyedSingleton(key, (sp, _) => new BingXListenKeyService(
                http[key], sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<BingXServerTimeSynchronizer>(),
                sp.GetRequiredService<ILogger<BingXListenKeyService>>(), label));
            // The spot private socket needs "sub" frames for its topics; the swap one pushes every event unasked.
            services.AddKeyedSingleton(key, (sp, _) => new BingXPrivateWebSocketClient(
                Endpoints[$"bingx.{name}.privatews"], label, isSpot, "BingX " + label + " User Data",
                sp.GetRequiredKeyedService<BingXListenKeyService>(key), sp.GetRequiredService<ICredentialStorage>(),
                sp.GetRequiredService<IConnectionStatusNotifier>(), sp.GetRequiredService<ILogger<BingXPrivateWebSocketClient>>()));

            // The REST ticker path is the only per-market difference besides client, market and
            // label: spot uses the 24hr ticker, swap uses the v2 quote ticker.
            services.AddKeyedSingleton(key, (sp, _) => new BingXTickerService(
                http[key], market, isSpot ? "/openApi/spot/v1/ticker/24hr" : "/openApi/swap/v2/quote/ticker", label, BingXLogger(sp)));
            // Shares the market's public coordinator with the kline stream and that market's
            // market-data stream service, and for futures also with the top-of-book feed.
            services.AddKeyedSingleton(key, (sp, _) => new BingXTickerStreamService(
                sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(BingXExchange.Id + key), market,
                sp.GetRequiredService<ILogger<BingXTickerStreamService>>()));
            // BingXLogger gives all these keyed services one shared log category instead of a
            // per-type logger.
            services.AddKeyedSingleton(key, (sp, _) => new BingXKlineRestService(http[key], market, BingXLogger(sp)));
            services.AddKeyedSingleton(key, (sp, _) => new BingXKlineStreamService(
                sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(BingXExchange.Id + key), market, BingXLogger(sp)));
        }

        // Spot: market data, account, trading, user data, position, listings.
        services.AddSingleton(sp => new BingXSpotInstrumentService(spotHttp, sp.GetRequiredService<ILogger<BingXSpotInstrumentService>>()));
        // Resolves the spot coordinator through the same Id-plus-market key used in the loop.
        services.AddSingleton(sp => new BingXSpotMarketDataStreamService(
            sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(BingXExchange.Id + MarketType.Spot),
            sp.GetRequiredService<ILogger<BingXSpotMarketDataStreamService>>()));
        services.AddSingleton(sp => new BingXSpotAccountInfoService(
            spotHttp, sp.GetRequiredService<ILogger<BingXSpotAccountInfoService>>(), sp.GetRequiredService<BingXServerTimeSynchronizer>()));
        // Spot user data reads the spot-keyed private socket; the futures user-data stream reads
        // the futures-keyed one.
        services.AddSingleton(sp => new BingXSpotUserDataStreamService(
            sp.GetRequiredKeyedService<BingXPrivateWebSocketClient>(MarketType.Spot), sp.GetRequiredService<ILogger<BingXSpotUserDataStreamService>>()));
        // Reports the exchange never pushes (a replaced or vanished conditional order) go out through the spot user-data stream.
        services.AddSingleton(sp => new BingXSpotOrderExecutionService(
            spotHttp, sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<ILogger<BingXSpotOrderExecutionService>>(),
            sp.GetRequiredService<BingXServerTimeSynchronizer>(), sp.GetRequiredService<BingXSpotUserDataStreamService>().EmitSyntheticReport));
        // Signed REST loaders take credentials from ICredentialStorage and the shared clock
        // offset.
        services.AddSingleton(sp => new BingXSpotOpenOrdersLoader(
            spotHttp, sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<ILogger<BingXSpotOpenOrdersLoader>>(),
            sp.GetRequiredService<BingXServerTimeSynchronizer>()));
        services.AddSingleton(sp => new BingXSpotUserTradeHistoryService(
            spotHttp, sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<ILogger<BingXSpotUserTradeHistoryService>>(),
            sp.GetRequiredService<BingXServerTimeSynchronizer>()));
        // Built from the spot user-data stream and spot trade history, so resolving it also
        // creates both of those singletons.
        services.AddSingleton(sp => new BingXSpotPositionStreamService(
            sp.GetRequiredService<BingXSpotUserDataStreamService>(), sp.GetRequiredService<BingXSpotUserTradeHistoryService>(),
            sp.GetRequiredService<ILogger<BingXSpotPositionStreamService>>()));
        services.AddSingleton(sp => new BingXSpotListingAnnouncementSource(spotHttp, sp.GetRequiredService<ILogger<BingXSpotListingAnnouncementSource>>()));

        // USDT-M perpetual: market data, account, trading, leverage, user data, position, listings (top of book below).
        services.AddSingleton(sp => new BingXUsdtFuturesInstrumentService(futuresHttp, sp.GetRequiredService<ILogger<BingXUsdtFuturesInstrumentService>>()));
        // Resolves the futures coordinator, which is shared with the futures ticker, kline streams
        // and the top-of-book feed.
        services.AddSingleton(sp => new BingXUsdtFuturesMarketDataStreamService(
            sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(BingXExchange.Id + MarketType.Futures),
            sp.GetRequiredService<ILogger<BingXUsdtFuturesMarketDataStreamService>>()));
        services.AddSingleton(sp => new BingXUsdtFuturesAccountInfoService(
            futuresHttp, sp.GetRequiredService<ILogger<BingXUsdtFuturesAccountInfoService>>(), sp.GetRequiredService<BingXServerTimeSynchronizer>()));
        // One cache instance, shared by every futures order execution, since both are singletons.
        services.AddSingleton(sp => new BingXPositionModeCache(
            futuresHttp, sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<ILogger<BingXPositionModeCache>>(),
            sp.GetRequiredService<BingXServerTimeSynchronizer>()));
        // Order execution consults the position-mode cache, so the cache is built before the first
        // order service resolves.
        services.AddSingleton(sp => new BingXUsdtFuturesOrderExecutionService(
            futuresHttp, sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<BingXPositionModeCache>(),
            sp.GetRequiredService<ILogger<BingXUsdtFuturesOrderExecutionService>>(), sp.GetRequiredService<BingXServerTimeSynchronizer>()));
        // Futures only; spot has no leverage service.
        services.AddSingleton(sp => new BingXUsdtFuturesLeverageService(
            futuresHttp, sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<ILogger<BingXUsdtFuturesLeverageService>>(),
            sp.GetRequiredService<BingXServerTimeSynchronizer>()));
        services.AddSingleton(sp => new BingXUsdtFuturesOpenOrdersLoader(
            futuresHttp, sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<ILogger<BingXUsdtFuturesOpenOrdersLoader>>(),
            sp.GetRequiredService<BingXServerTimeSynchronizer>()));
        services.AddSingleton(sp => new BingXUsdtFuturesUserTradeHistoryService(
            futuresHttp, sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<ILogger<BingXUsdtFuturesUserTradeHistoryService>>(),
            sp.GetRequiredService<BingXServerTimeSynchronizer>()));
        // Takes the futures private socket that the futures position stream also reads directly,
        // so one socket feeds two consumers.
        services.AddSingleton(sp => new BingXUsdtFuturesUserDataStreamService(
            sp.GetRequiredKeyedService<BingXPrivateWebSocketClient>(MarketType.Futures), sp.GetRequiredService<ILogger<BingXUsdtFuturesUserDataStreamService>>()));
        // REST position reads take no ICredentialStorage here, unlike the loaders above.
        services.AddSingleton(sp => new BingXUsdtFuturesPositionRestService(
            futuresHttp, sp.GetRequiredService<ILogger<BingXUsdtFuturesPositionRestService>>(), sp.GetRequiredService<BingXServerTimeSynchronizer>()));
        // Combines the private socket, the REST position service and the user-data stream. The
        // REST service is probably used to seed positions before socket events arrive, though that
        // code is not shown.
        services.AddSingleton(sp => new BingXUsdtFuturesPositionStreamService(
            sp.GetRequiredKeyedService<BingXPrivateWebSocketClient>(MarketType.Futures), sp.GetRequiredService<BingXUsdtFuturesPositionRestService>(),
            sp.GetRequiredService<BingXUsdtFuturesUserDataStreamService>(), sp.GetRequiredService<ICredentialStorage>(),
            sp.GetRequiredService<ILogger<BingXUsdtFuturesPositionStreamService>>()));
        // Listing sources take the market's REST client and no credentials.
        services.AddSingleton(sp => new BingXUsdtFuturesListingAnnouncementSource(
            futuresHttp, sp.GetRequiredService<ILogger<BingXUsdtFuturesListingAnnouncementSource>>()));

        // BingX's per-exchange factories, found by the composite factories that take them all.
        services.AddSingleton<IMarketDataStreamServiceFactory>(sp => new BingXMarketDataStreamServiceFactory(
            sp.GetRequiredService<BingXSpotMarketDataStreamService>(), sp.GetRequiredService<BingXUsdtFuturesMarketDataStreamService>()));
        // Each per-exchange factory receives the spot instance first and the futures instance
        // second.
        services.AddSingleton<IInstrumentServiceFactory>(sp => new BingXInstrumentServiceFactory(
            sp.GetRequiredService<BingXSpotInstrumentService>(), sp.GetRequiredService<BingXUsdtFuturesInstrumentService>()));
        // Kline, ticker and ticker-stream factories look up the keyed instances from the loop with
        // the bare market value.
        services.AddSingleton<IKlineRestServiceFactory>(sp => new BingXKlineRestServiceFactory(
            sp.GetRequiredKeyedService<BingXKlineRestService>(MarketType.Spot), sp.GetRequiredKeyedService<BingXKlineRestService>(MarketType.Futures)));
        services.AddSingleton<IKlineStreamServiceFactory>(sp => new BingXKlineStreamServiceFactory(
            sp.GetRequiredKeyedService<BingXKlineStreamService>(MarketType.Spot), sp.GetRequiredKeyedService<BingXKlineStreamService>(MarketType.Futures)));
        services.AddSingleton<ITickerServiceFactory>(sp => new BingXTickerServiceFactory(
            sp.GetRequiredKeyedService<BingXTickerService>(MarketType.Spot), sp.GetRequiredKeyedService<BingXTickerService>(MarketType.Futures)));
        services.AddSingleton<ITickerStreamServiceFactory>(sp => new BingXTickerStreamServiceFactory(
            sp.GetRequiredKeyedService<BingXTickerStreamService>(MarketType.Spot), sp.GetRequiredKeyedService<BingXTickerStreamService>(MarketType.Futures)));
        // Account info and trade history factories use the unkeyed singletons registered above.
        services.AddSingleton<IAccountInfoServiceFactory>(sp => new BingXAccountInfoServiceFactory(
            sp.GetRequiredService<BingXSpotAccountInfoService>(), sp.GetRequiredService<BingXUsdtFuturesAccountInfoService>()));
        services.AddSingleton<IUserTradeHistoryServiceFactory>(sp => new BingXUserTradeHistoryServiceFactory(
            sp.GetRequiredService<BingXSpotUserTradeHistoryService>(), sp.GetRequiredService<BingXUsdtFuturesUserTradeHistoryService>()));

        // Services, loaders, streams, sources and feeds that the composites and registries take as a list
        // (the user-data streams also keyed by market, for the user-data sync).
        services.AddSingleton<IOrderExecutionService>(sp => sp.GetRequiredService<BingXSpotOrderExecutionService>());
        // Each interface registration forwards to the concrete singleton, so the list and the
        // concrete type share one instance. With several registrations, a list resolve returns
        // both, and a single resolve returns the last one registered, here futures.
        services.AddSingleton<IOrderExecutionService>(sp => sp.GetRequiredService<BingXUsdtFuturesOrderExecutionService>());
        // Only the futures market adds a leverage entry.
        services.AddSingleton<ILeverageService>(sp => sp.GetRequiredService<BingXUsdtFuturesLeverageService>());
        // The open-order loaders go into the list as the same instances the helper pollers resolve
        // later.
        services.AddSingleton<IOpenOrdersLoader>(sp => sp.GetRequiredService<BingXSpotOpenOrdersLoader>());
        services.AddSingleton<IOpenOrdersLoader>(sp => sp.GetRequiredService<BingXUsdtFuturesOpenOrdersLoader>());
        // Added to the plain list and, just below, keyed by market. All three routes return the
        // same instance.
        services.AddSingleton<IUserDataStreamService>(sp => sp.GetRequiredService<BingXSpotUserDataStreamService>());
        services.AddSingleton<IUserDataStreamService>(sp => sp.GetRequiredService<BingXUsdtFuturesUserDataStreamService>());
        // Uses the same market keys as the private sockets and listen-key services, but for a
        // different service type, so they do not collide.
        services.AddKeyedSingleton<IUserDataStreamService>(MarketType.Spot, (sp, _) => sp.GetRequiredService<BingXSpotUserDataStreamService>());
        services.AddKeyedSingleton<IUserDataStreamService>(MarketType.Futures, (sp, _) => sp.GetRequiredService<BingXUsdtFuturesUserDataStreamService>());
        // Both listing sources join the shared IListingAnnouncementSource list.
        services.AddSingleton<IListingAnnouncementSource>(sp => sp.GetRequiredService<BingXSpotListingAnnouncementSource>());
        services.AddSingleton<IListingAnnouncementSource>(sp => sp.GetRequiredService<BingXUsdtFuturesListingAnnouncementSource>());
        // Registered once, as the feed only: the container disposes it once (its Dispose may not run twice).
        services.AddSingleton<ITopOfBookFeed>(sp => new BingXUsdtFuturesTopOfBookFeed(
            sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(BingXExchange.Id + MarketType.Futures),
            sp.GetRequiredService<ILogger<BingXUsdtFuturesTopOfBookFeed>>()));

        // Account switching: the private streams reconnect and the spot position trackers reset. The two position streams
        // (BingXSpotPositionStreamService, BingXUsdtFuturesPositionStreamService) stand as themselves while
        // PositionStreamServiceFactory is out of the services' build.
        services.AddSingleton<IReconnectableUserDataStream>(sp => sp.GetRequiredService<BingXSpotUserDataStreamService>());
        // Both user-data streams reconnect on account switch; only the spot position stream is
        // added as a reset target.
        services.AddSingleton<IReconnectableUserDataStream>(sp => sp.GetRequiredService<BingXUsdtFuturesUserDataStreamService>());
        // The futures position stream has no reset registration here.
        services.AddSingleton<IActiveConnectionAwareReset>(sp => sp.GetRequiredService<BingXSpotPositionStreamService>());

        // The clock offset for signed requests is measured once at the start.
        Runs(cancellationToken => _provider.GetRequiredService<BingXServerTimeSynchronizer>().Synchronize(cancellationToken),
            () => Task.CompletedTask);

        // Stop/take helpers run by themselves once built: the spot conditional-order poller, the futures rebinder of
        // stops placed outside the program and the futures trigger-price poller.
        var helpers = new List<IDisposable>();
        // Creates the helpers with new rather than through the container, so the container never
        // disposes them; the stop delegate below is their only disposal. The list is captured by
        // both delegates.
        Runs(_ =>
        {
            // One stop/take manager, resolved once and shared by all three helpers.
            var stopTake = _provider.GetRequiredService<IStopTakeManager>();
            // Passes the same EmitSyntheticReport method as the spot order execution service.
            // Synthetic reports from the poller and from order execution therefore go out through
            // one spot user-data stream instance.
            helpers.Add(new BingXSpotOrderSyncPoller(
                _provider.GetRequiredService<BingXSpotOpenOrdersLoader>(), stopTake, _provider.GetRequiredService<IActiveOrderStore>(),
                _provider.GetRequiredService<BingXSpotUserDataStreamService>().EmitSyntheticReport,
                _provider.GetRequiredService<ILogger<BingXSpotOrderSyncPoller>>()));
            // The rebinder reads the futures user-data stream; it does not poll REST.
            helpers.Add(new BingXStopTakeRebinder(
                _provider.GetRequiredService<BingXUsdtFuturesUserDataStreamService>(), stopTake,
                _provider.GetRequiredService<ILogger<BingXStopTakeRebinder>>()));
            // The trigger poller reads futures open orders through the loader registered above.
            helpers.Add(new BingXStopTakeTriggerPoller(
                _provider.GetRequiredService<BingXUsdtFuturesOpenOrdersLoader>(), stopTake,
                _provider.GetRequiredService<ILogger<BingXStopTakeTriggerPoller>>()));
            // All helper construction is synchronous, so a completed task is returned.
            return Task.CompletedTask;
        }, () =>
        {
            // Disposes each helper in creation order.
            foreach (var helper in helpers)
                helper.Dispose();
            // Emptying the list means a repeated stop call disposes nothing a second time.
            helpers.Clear();
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Creates a logger from ILoggerFactory on each call, all under one fixed category, so BingX
    /// ticker and kline services log together.
    /// </summary>
    private static ILogger BingXLogger(IServiceProvider sp)
        => sp.GetRequiredService<ILoggerFactory>().CreateLogger("TradeSystem.Services.BingX");
}
