/*
 * Registers the Aster services for spot and USDT-M futures in the dependency-injection container.
 * A loop first adds per-market infrastructure as keyed singletons: an HttpClient, a signed-request
 * service over it, a public stream coordinator, a listen-key private socket, and the market-data
 * services built on those. Account, trading, user-data and position services follow, one concrete
 * class per market, each resolving its own market's keyed infrastructure. Factories then pair each
 * spot instance with its futures instance, and interface registrations forward to the concrete
 * singletons. Every registration is a factory lambda, so endpoint lookups and construction happen
 * on first resolution.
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
using TradeSystem.Services.Aster;
using TradeSystem.Services.Aster.Common;
using TradeSystem.Services.Aster.Common.MarketData;
using TradeSystem.Services.Aster.Common.UserData;
using TradeSystem.Services.Aster.Listings;
using TradeSystem.Services.Aster.Spot.Account;
using TradeSystem.Services.Aster.Spot.Position;
using TradeSystem.Services.Aster.Spot.Trading;
using TradeSystem.Services.Aster.Spot.UserData;
using TradeSystem.Services.Aster.Streams;
using TradeSystem.Services.Aster.UsdtFutures.Account;
using TradeSystem.Services.Aster.UsdtFutures.MarketData;
using TradeSystem.Services.Aster.UsdtFutures.Position;
using TradeSystem.Services.Aster.UsdtFutures.Trading;
using TradeSystem.Services.Aster.UsdtFutures.UserData;
using TradeSystem.Services.Common.Streams;
using TradeSystem.Services.Notifications;
using TradeSystem.Services.Trading;

namespace TradeSystem;

/// <summary>
/// Aster: spot (<c>aster.spot.*</c>) and USDT-M futures (<c>aster.futures.*</c>). One HttpClient per REST host,
/// one stream coordinator per market for the public streams, one listen-key socket per market for the private
/// streams. Spot and futures instances of one class are keyed "aster.spot" / "aster.futures", the prefixes of
/// their endpoint names.
/// </summary>
public sealed partial class Composition
{
    /// <summary>
    /// Serves both as the DI key and as the prefix of endpoint names, so the futures REST host is
    /// read from Endpoints["aster.futures.rest"], its public socket from "aster.futures.ws" and its
    /// private socket from "aster.futures.privatews".
    /// </summary>
    private const string AsterSpot = "aster.spot";
    private const string AsterFutures = "aster.futures";

    /// <summary>
    /// Keyed lookups match on both service type and key, so the many types registered under the
    /// same "aster.spot" key do not collide.
    /// </summary>
    partial void AddAster(IServiceCollection services)
    {
        // Each iteration gets fresh key, market and label variables, so every lambda captures its
        // own market's values rather than the last one's.
        foreach (var (key, market) in new[] { (AsterSpot, MarketType.Spot), (AsterFutures, MarketType.Futures) })
        {
            var label = AsterPaths.Label(market);
            // Each market gets its own client, whose base address is that market's REST endpoint;
            // the services below pass relative paths against it.
            services.AddKeyedSingleton(key, (_, _) => new HttpClient { BaseAddress = new Uri(Endpoints[$"{key}.rest"]) });
            // Wraps the market's own HttpClient, so spot requests never go to the futures host;
            // label is the market text from AsterPaths.Label.
            services.AddKeyedSingleton(key, (sp, _) => new AsterAuthenticatedHttpService(
                sp.GetRequiredKeyedService<HttpClient>(key), AsterLogger(sp), label));
            // Registered under the interface type, so consumers must resolve
            // IExchangeStreamCoordinator with the key; resolving the concrete
            // ExchangeStreamCoordinator type would not find it.
            services.AddKeyedSingleton<IExchangeStreamCoordinator>(key, (sp, _) => new ExchangeStreamCoordinator(
                Endpoints[$"{key}.ws"], "Aster " + label, market, AsterExchangeProtocol.Instance,
                sp.GetRequiredService<IGlobalConnectionRateCoordinator>(),
                sp.GetRequiredService<ILogger<ExchangeStreamCoordinator>>(),
                "Aster " + label, sp.GetRequiredService<IConnectionStatusNotifier>()));
            // The listen-key path is the market's REST prefix plus "/listenKey", and requests for
            // it go through the same market's signed-request service.
            services.AddKeyedSingleton(key, (sp, _) => new AsterPrivateWebSocketClient(
                Endpoints[$"{key}.privatews"], AsterPaths.Prefix(market) + "/listenKey", label, "Aster " + label + " Private",
                sp.GetRequiredKeyedService<AsterAuthenticatedHttpService>(key),
                sp.GetRequiredService<ICredentialStorage>(),
                sp.GetRequiredService<IConnectionStatusNotifier>(),
                sp.GetRequiredService<ILogger<AsterPrivateWebSocketClient>>()));

            // This and the services below share the market's single HttpClient and the common
            // "TradeSystem.Services.Aster" logger category.
            services.AddKeyedSingleton(key, (sp, _) => new AsterInstrumentService(
                sp.GetRequiredKeyedService<HttpClient>(key), market, AsterLogger(sp)));
            services.AddKeyedSingleton(key, (sp, _) => new AsterKlineRestService(
                sp.GetRequiredKeyedService<HttpClient>(key), market, AsterLogger(sp)));
            services.AddKeyedSingleton(key, (sp, _) => new AsterTickerService(
                sp.GetRequiredKeyedService<HttpClient>(key), market, AsterLogger(sp)));
            // The snapshot provider is built inline and not registered, so each market's stream
            // service owns a provider nobody else can resolve.
            services.AddKeyedSingleton(key, (sp, _) => new AsterMarketDataStreamService(
                sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(key),
                new AsterOrderBookSnapshotProvider(sp.GetRequiredKeyedService<HttpClient>(key), market, AsterLogger(sp)),
                market, AsterLogger(sp)));
            services.AddKeyedSingleton(key, (sp, _) => new AsterKlineStreamService(
                sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(key), market, AsterLogger(sp)));
            // Needs both the stream coordinator and the REST client, unlike the kline stream
            // service.
            services.AddKeyedSingleton(key, (sp, _) => new AsterTickerStreamService(
                sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(key), sp.GetRequiredKeyedService<HttpClient>(key),
                market, AsterLogger(sp)));

            // The REST kline service also serves recent trades (RecentTradesRestServiceFactory takes them all).
            services.AddSingleton<IRecentTradesRestService>(sp => sp.GetRequiredKeyedService<AsterKlineRestService>(key));
        }

        // Spot account, trading, user data and position.
        services.AddSingleton(sp => new AsterSpotAccountInfoService(
            sp.GetRequiredKeyedService<AsterAuthenticatedHttpService>(AsterSpot), sp.GetRequiredService<ILogger<AsterSpotAccountInfoService>>()));
        // Like the loader and execution service below, it receives credential storage besides the
        // spot signed-request service.
        services.AddSingleton(sp => new AsterSpotUserTradeHistoryService(
            sp.GetRequiredKeyedService<AsterAuthenticatedHttpService>(AsterSpot), sp.GetRequiredService<ICredentialStorage>(),
            sp.GetRequiredService<ILogger<AsterSpotUserTradeHistoryService>>()));
        // Registered by concrete type here; the IOpenOrdersLoader entry further down forwards to
        // this instance.
        services.AddSingleton(sp => new AsterSpotOpenOrdersLoader(
            sp.GetRequiredKeyedService<AsterAuthenticatedHttpService>(AsterSpot), sp.GetRequiredService<ICredentialStorage>(),
            sp.GetRequiredService<ILogger<AsterSpotOpenOrdersLoader>>()));
        services.AddSingleton(sp => new AsterSpotOrderExecutionService(
            sp.GetRequiredKeyedService<AsterAuthenticatedHttpService>(AsterSpot), sp.GetRequiredService<ICredentialStorage>(),
            sp.GetRequiredService<ILogger<AsterSpotOrderExecutionService>>()));
        services.AddSingleton(sp => new AsterSpotUserDataStreamService(
            sp.GetRequiredKeyedService<AsterPrivateWebSocketClient>(AsterSpot), sp.GetRequiredService<ILogger<AsterSpotUserDataStreamService>>()));
        // Resolves the spot user-data stream and trade history by concrete type, so it shares the
        // singletons registered just above.
        services.AddSingleton(sp => new AsterSpotPositionStreamService(
            sp.GetRequiredService<AsterSpotUserDataStreamService>(), sp.GetRequiredService<AsterSpotUserTradeHistoryService>(),
            sp.GetRequiredService<ILogger<AsterSpotPositionStreamService>>()));

        // Futures account, trading, user data, position and leverage.
        services.AddSingleton(sp => new AsterFuturesAccountInfoService(
            sp.GetRequiredKeyedService<AsterAuthenticatedHttpService>(AsterFutures), sp.GetRequiredService<ILogger<AsterFuturesAccountInfoService>>()));
        // Mirrors the spot registrations, taking the futures signed-request service instead.
        services.AddSingleton(sp => new AsterFuturesUserTradeHistoryService(
            sp.GetRequiredKeyedService<AsterAuthenticatedHttpService>(AsterFutures), sp.GetRequiredService<ICredentialStorage>(),
            sp.GetRequiredService<ILogger<AsterFuturesUserTradeHistoryService>>()));
        services.AddSingleton(sp => new AsterFuturesOpenOrdersLoader(
            sp.GetRequiredKeyedService<AsterAuthenticatedHttpService>(AsterFutures), sp.GetRequiredService<ICredentialStorage>(),
            sp.GetRequiredService<ILogger<AsterFuturesOpenOrdersLoader>>()));
        // The position-mode cache is built inline over the futures signed-request service and goes
        // only to this execution service.
        services.AddSingleton(sp => new AsterFuturesOrderExecutionService(
            sp.GetRequiredKeyedService<AsterAuthenticatedHttpService>(AsterFutures), sp.GetRequiredService<ICredentialStorage>(),
            new AsterFuturesPositionModeCache(sp.GetRequiredKeyedService<AsterAuthenticatedHttpService>(AsterFutures),
                sp.GetRequiredService<ILogger<AsterFuturesPositionModeCache>>()),
            sp.GetRequiredService<ILogger<AsterFuturesOrderExecutionService>>()));
        // Reads the futures private socket, the same instance that the futures user-data stream is
        // keyed to.
        services.AddSingleton(sp => new AsterFuturesUserDataStreamService(
            sp.GetRequiredKeyedService<AsterPrivateWebSocketClient>(AsterFutures), sp.GetRequiredService<ILogger<AsterFuturesUserDataStreamService>>()));
        // One REST position service is shared by the position stream and the leverage service
        // below.
        services.AddSingleton(sp => new AsterFuturesPositionRestService(
            sp.GetRequiredKeyedService<AsterAuthenticatedHttpService>(AsterFutures), AsterLogger(sp)));
        // Combines the futures user-data stream, the REST position service and credential storage,
        // all resolved as singletons.
        services.AddSingleton(sp => new AsterFuturesPositionStreamService(
            sp.GetRequiredService<AsterFuturesUserDataStreamService>(), sp.GetRequiredService<AsterFuturesPositionRestService>(),
            sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<ILogger<AsterFuturesPositionStreamService>>()));
        // Leverage is registered only for futures; the spot side has no such service.
        services.AddSingleton(sp => new AsterFuturesLeverageService(
            sp.GetRequiredKeyedService<AsterAuthenticatedHttpService>(AsterFutures), sp.GetRequiredService<AsterFuturesPositionRestService>(),
            sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<ILogger<AsterFuturesLeverageService>>()));

        // Aster's per-exchange factories, found by the composite factories that take them all.
        services.AddSingleton<IMarketDataStreamServiceFactory>(sp => new AsterMarketDataStreamServiceFactory(
            sp.GetRequiredKeyedService<AsterMarketDataStreamService>(AsterSpot), sp.GetRequiredKeyedService<AsterMarketDataStreamService>(AsterFutures)));
        // Each factory takes the spot instance first and the futures instance second, matching the
        // keys.
        services.AddSingleton<IInstrumentServiceFactory>(sp => new AsterInstrumentServiceFactory(
            sp.GetRequiredKeyedService<AsterInstrumentService>(AsterSpot), sp.GetRequiredKeyedService<AsterInstrumentService>(AsterFutures)));
        // The same keyed kline REST instances also back the IRecentTradesRestService entries added
        // in the loop.
        services.AddSingleton<IKlineRestServiceFactory>(sp => new AsterKlineRestServiceFactory(
            sp.GetRequiredKeyedService<AsterKlineRestService>(AsterSpot), sp.GetRequiredKeyedService<AsterKlineRestService>(AsterFutures)));
        services.AddSingleton<IKlineStreamServiceFactory>(sp => new AsterKlineStreamServiceFactory(
            sp.GetRequiredKeyedService<AsterKlineStreamService>(AsterSpot), sp.GetRequiredKeyedService<AsterKlineStreamService>(AsterFutures)));
        services.AddSingleton<ITickerServiceFactory>(sp => new AsterTickerServiceFactory(
            sp.GetRequiredKeyedService<AsterTickerService>(AsterSpot), sp.GetRequiredKeyedService<AsterTickerService>(AsterFutures)));
        services.AddSingleton<ITickerStreamServiceFactory>(sp => new AsterTickerStreamServiceFactory(
            sp.GetRequiredKeyedService<AsterTickerStreamService>(AsterSpot), sp.GetRequiredKeyedService<AsterTickerStreamService>(AsterFutures)));
        // Account-level factories take the concrete unkeyed singletons, since those classes exist
        // once per market.
        services.AddSingleton<IAccountInfoServiceFactory>(sp => new AsterAccountInfoServiceFactory(
            sp.GetRequiredService<AsterSpotAccountInfoService>(), sp.GetRequiredService<AsterFuturesAccountInfoService>()));
        // The trade history services here are the same instances the position stream and spot
        // loaders use.
        services.AddSingleton<IUserTradeHistoryServiceFactory>(sp => new AsterUserTradeHistoryServiceFactory(
            sp.GetRequiredService<AsterSpotUserTradeHistoryService>(), sp.GetRequiredService<AsterFuturesUserTradeHistoryService>()));

        // Sources and feeds that their composites take as a list (registered once, so the container disposes them once).
        services.AddSingleton<IListingAnnouncementSource>(sp => new AsterSpotListingAnnouncementSource(
            sp.GetRequiredKeyedService<HttpClient>(AsterSpot), sp.GetRequiredService<ILogger<AsterSpotListingAnnouncementSource>>()));
        // Listing sources use the plain keyed HttpClient, not the signed-request service.
        services.AddSingleton<IListingAnnouncementSource>(sp => new AsterUsdtFuturesListingAnnouncementSource(
            sp.GetRequiredKeyedService<HttpClient>(AsterFutures), sp.GetRequiredService<ILogger<AsterUsdtFuturesListingAnnouncementSource>>()));
        // Only the futures market gets a top-of-book feed, fed by the futures stream coordinator.
        services.AddSingleton<ITopOfBookFeed>(sp => new AsterUsdtFuturesTopOfBookFeed(
            sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(AsterFutures), sp.GetRequiredService<ILogger<AsterUsdtFuturesTopOfBookFeed>>()));

        // Open-order loaders and user-data streams that the user-data sync and its composite take as a list (the
        // streams also keyed by market, for the user-data sync).
        services.AddSingleton<IOpenOrdersLoader>(sp => sp.GetRequiredService<AsterSpotOpenOrdersLoader>());
        // Forwarding lambdas return the concrete singleton, so the list entry and the concrete
        // type yield the same object.
        services.AddSingleton<IOpenOrdersLoader>(sp => sp.GetRequiredService<AsterFuturesOpenOrdersLoader>());
        services.AddSingleton<IUserDataStreamService>(sp => sp.GetRequiredService<AsterSpotUserDataStreamService>());
        // Each stream is added twice as IUserDataStreamService: unkeyed for the list and keyed by
        // market below.
        services.AddSingleton<IUserDataStreamService>(sp => sp.GetRequiredService<AsterFuturesUserDataStreamService>());
        // The key here is the MarketType value, not the "aster.spot" string, so lookups must use
        // MarketType.Spot.
        services.AddKeyedSingleton<IUserDataStreamService>(MarketType.Spot, (sp, _) => sp.GetRequiredService<AsterSpotUserDataStreamService>());
        // Resolves to the same futures stream instance as the unkeyed list entry above.
        services.AddKeyedSingleton<IUserDataStreamService>(MarketType.Futures, (sp, _) => sp.GetRequiredService<AsterFuturesUserDataStreamService>());

        // Account switching: the private streams reconnect and the position trackers reset.
        services.AddSingleton<IReconnectableUserDataStream>(sp => sp.GetRequiredService<AsterSpotUserDataStreamService>());
        // Both markets' private streams appear in the IReconnectableUserDataStream list.
        services.AddSingleton<IReconnectableUserDataStream>(sp => sp.GetRequiredService<AsterFuturesUserDataStreamService>());
        // The position stream services, not the user-data streams, are the
        // IActiveConnectionAwareReset entries.
        services.AddSingleton<IActiveConnectionAwareReset>(sp => sp.GetRequiredService<AsterSpotPositionStreamService>());
        // Resolves the futures position stream singleton registered earlier.
        services.AddSingleton<IActiveConnectionAwareReset>(sp => sp.GetRequiredService<AsterFuturesPositionStreamService>());

        // Execution and leverage services, which the composition registers with their factories.
        services.AddSingleton<IOrderExecutionService>(sp => sp.GetRequiredService<AsterSpotOrderExecutionService>());
        // Forwards to the futures execution service, which holds the inline position-mode cache.
        services.AddSingleton<IOrderExecutionService>(sp => sp.GetRequiredService<AsterFuturesOrderExecutionService>());
        // Only the futures leverage service is added to ILeverageService.
        services.AddSingleton<ILeverageService>(sp => sp.GetRequiredService<AsterFuturesLeverageService>());
    }

    /// <summary>
    /// Builds a logger with the fixed category "TradeSystem.Services.Aster" from the registered
    /// ILoggerFactory, for the services that take a plain ILogger rather than ILogger&lt;T&gt;.
    /// </summary>
    private static ILogger AsterLogger(IServiceProvider sp)
        => sp.GetRequiredService<ILoggerFactory>().CreateLogger("TradeSystem.Services.Aster");
}
