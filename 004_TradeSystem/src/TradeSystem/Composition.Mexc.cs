/*
 * Registers the second exchange's connector as lazy singletons. Spot services take the spot
 * HttpClient and a shared server-time synchronizer directly, futures services use a separate
 * client, and two coordinators keyed by "mexc." plus the market carry the public push streams. The
 * concrete services are gathered into per-exchange factories, some of them with a null side, and
 * forwarded to list, keyed and reset interfaces. Two startup jobs are then handed to Runs. Order
 * execution, open orders, user data and position tracking are registered for spot only; futures
 * contributes tickers, klines, account info, trade history, listings and the top-of-book feed.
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
using TradeSystem.Services.Common.Streams;
using TradeSystem.Services.Mexc;
using TradeSystem.Services.Mexc.Common;
using TradeSystem.Services.Mexc.Futures.Account;
using TradeSystem.Services.Mexc.Futures.MarketData;
using TradeSystem.Services.Mexc.Futures.Trading;
using TradeSystem.Services.Mexc.Futures.UserData;
using TradeSystem.Services.Mexc.Listings;
using TradeSystem.Services.Mexc.Spot.Account;
using TradeSystem.Services.Mexc.Spot.MarketData;
using TradeSystem.Services.Mexc.Spot.Position;
using TradeSystem.Services.Mexc.Spot.Trading;
using TradeSystem.Services.Mexc.Spot.UserData;
using TradeSystem.Services.Mexc.Streams;

namespace TradeSystem;

public sealed partial class Composition
{
    /// <summary>
    /// Concatenated with the MarketType both where the coordinators are registered and where they
    /// are resolved, so every key in this method follows this one value.
    /// </summary>
    private const string MexcCoordinatorKey = "mexc.";

    /// <summary>
    /// MEXC: spot on "mexc.spot.rest" (signed v3 API, protobuf push on "mexc.spot.ws", the user-data socket on
    /// "mexc.spot.privatews" with a listen key), futures on "mexc.futures.rest" (a base ending in /api/v1/) and
    /// "mexc.futures.ws". What a hidden string keeps out of 014's build (the futures instruments, orders, leverage,
    /// positions and user data, the spot tickers and both order-book streams) is not created here.
    /// </summary>
    partial void AddMexc(IServiceCollection services)
    {
        // Both clients are created when the method runs, captured by the factory lambdas and never
        // disposed by the container. Under standard Uri rules, a relative path resolved against a
        // base without a trailing slash replaces the base's last segment, so the futures base must
        // keep its final slash.
        var spotHttp = new HttpClient { BaseAddress = new Uri(Endpoints["mexc.spot.rest"]) };
        var futuresHttp = new HttpClient { BaseAddress = new Uri(Endpoints["mexc.futures.rest"]) };
        var spotWsUrl = Endpoints["mexc.spot.ws"];
        // Passed only to the spot private socket client; no futures private socket is registered.
        var spotPrivateWsUrl = Endpoints["mexc.spot.privatews"];
        // The futures push URL goes only to the futures coordinator.
        var futuresWsUrl = Endpoints["mexc.futures.ws"];

        // Shared parts: clock offset for signed requests, timings, contract sizes.
        services.AddSingleton(sp => new MexcServerTimeSynchronizer(spotHttp, sp.GetRequiredService<ILogger<MexcServerTimeSynchronizer>>()));
        // Registered by type, so the container constructs it; the listen-key service is its only
        // consumer in this method.
        services.AddSingleton<MexcExchangeConfiguration>();
        // Built on futuresHttp. One instance is shared by the futures trade history and the
        // Refresh job at the end of the method.
        services.AddSingleton(sp => new MexcFuturesContractMetadataCache(futuresHttp, sp.GetRequiredService<ILogger<MexcFuturesContractMetadataCache>>()));
        // The spot coordinator is resolved only by the spot kline stream in this method.
        services.AddKeyedSingleton<IExchangeStreamCoordinator>(MexcCoordinatorKey + MarketType.Spot, (sp, _) => new ExchangeStreamCoordinator(
            spotWsUrl, "MEXC Spot", MarketType.Spot, MexcSpotExchangeProtocol.Instance,
            sp.GetRequiredService<IGlobalConnectionRateCoordinator>(), sp.GetRequiredService<ILogger<ExchangeStreamCoordinator>>(),
            "MEXC Spot WebSocket Streams", sp.GetService<IConnectionStatusNotifier>()));
        // Shared by the futures ticker stream, the futures kline stream and the top-of-book feed.
        services.AddKeyedSingleton<IExchangeStreamCoordinator>(MexcCoordinatorKey + MarketType.Futures, (sp, _) => new ExchangeStreamCoordinator(
            futuresWsUrl, "MEXC Futures", MarketType.Futures, MexcFuturesExchangeProtocol.Instance,
            sp.GetRequiredService<IGlobalConnectionRateCoordinator>(), sp.GetRequiredService<ILogger<ExchangeStreamCoordinator>>(),
            "MEXC Futures WebSocket Streams", sp.GetService<IConnectionStatusNotifier>()));

        // Spot.
        services.AddSingleton(sp => new MexcSpotInstrumentService(spotHttp, sp.GetRequiredService<ILogger<MexcSpotInstrumentService>>()));
        // The spot kline REST service takes only the client and a logger.
        services.AddSingleton(sp => new MexcSpotKlineRestService(spotHttp, sp.GetRequiredService<ILogger<MexcSpotKlineRestService>>()));
        // Resolves the spot coordinator through the same prefix-plus-market key.
        services.AddSingleton(sp => new MexcSpotKlineStreamService(
            sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(MexcCoordinatorKey + MarketType.Spot),
            sp.GetRequiredService<ILogger<MexcSpotKlineStreamService>>()));
        // Signed spot services each take spotHttp and the shared synchronizer directly instead of
        // a wrapping signed client; this one, unlike the three below, receives no
        // ICredentialStorage.
        services.AddSingleton(sp => new MexcSpotAccountInfoService(
            spotHttp, sp.GetRequiredService<ILogger<MexcSpotAccountInfoService>>(), sp.GetRequiredService<MexcServerTimeSynchronizer>()));
        // Becomes the only IOrderExecutionService registered by this method.
        services.AddSingleton(sp => new MexcSpotOrderExecutionService(
            spotHttp, sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<ILogger<MexcSpotOrderExecutionService>>(),
            sp.GetRequiredService<MexcServerTimeSynchronizer>()));
        // Also forwarded as the only IOpenOrdersLoader here.
        services.AddSingleton(sp => new MexcSpotOpenOrdersLoader(
            spotHttp, sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<ILogger<MexcSpotOpenOrdersLoader>>(),
            sp.GetRequiredService<MexcServerTimeSynchronizer>()));
        // Takes credentials and the synchronizer, like the other signed spot services.
        services.AddSingleton(sp => new MexcSpotUserTradeHistoryService(
            spotHttp, sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<ILogger<MexcSpotUserTradeHistoryService>>(),
            sp.GetRequiredService<MexcServerTimeSynchronizer>()));
        // Combines credentials, configuration and the synchronizer; the private socket below is
        // built from this service.
        services.AddSingleton(sp => new MexcSpotListenKeyService(
            spotHttp, sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<ILogger<MexcSpotListenKeyService>>(),
            sp.GetRequiredService<MexcExchangeConfiguration>(), sp.GetRequiredService<MexcServerTimeSynchronizer>()));
        // IConnectionStatusNotifier is required here, so resolution throws without a registration,
        // whereas the coordinators use GetService and accept null.
        services.AddSingleton(sp => new MexcSpotPrivateWebSocketClient(
            sp.GetRequiredService<MexcSpotListenKeyService>(), spotPrivateWsUrl, sp.GetRequiredService<IConnectionStatusNotifier>(),
            sp.GetRequiredService<ILogger<MexcSpotPrivateWebSocketClient>>()));
        // This single instance serves the unkeyed list, the Spot key, the reconnect list and the
        // spot position stream.
        services.AddSingleton(sp => new MexcSpotUserDataStreamService(
            sp.GetRequiredService<MexcSpotPrivateWebSocketClient>(), sp.GetRequiredService<ILogger<MexcSpotUserDataStreamService>>()));
        // Combines the spot user-data stream with the spot trade history.
        services.AddSingleton(sp => new MexcSpotPositionStreamService(
            sp.GetRequiredService<MexcSpotUserDataStreamService>(), sp.GetRequiredService<MexcSpotUserTradeHistoryService>(),
            sp.GetRequiredService<ILogger<MexcSpotPositionStreamService>>()));
        // The spot listing source reads spotHttp directly.
        services.AddSingleton(sp => new MexcSpotListingAnnouncementSource(spotHttp, sp.GetRequiredService<ILogger<MexcSpotListingAnnouncementSource>>()));

        // Futures.
        services.AddSingleton(sp => new MexcFuturesTickerService(futuresHttp, sp.GetRequiredService<ILogger<MexcFuturesTickerService>>()));
        // The ticker REST service above uses futuresHttp, while this stream goes through the
        // futures coordinator.
        services.AddSingleton(sp => new MexcFuturesTickerStreamService(
            sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(MexcCoordinatorKey + MarketType.Futures),
            sp.GetRequiredService<ILogger<MexcFuturesTickerStreamService>>()));
        // The futures kline REST service takes futuresHttp only.
        services.AddSingleton(sp => new MexcFuturesKlineRestService(futuresHttp, sp.GetRequiredService<ILogger<MexcFuturesKlineRestService>>()));
        // The futures kline stream shares the futures coordinator.
        services.AddSingleton(sp => new MexcFuturesKlineStreamService(
            sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(MexcCoordinatorKey + MarketType.Futures),
            sp.GetRequiredService<ILogger<MexcFuturesKlineStreamService>>()));
        // Uses the same synchronizer as spot, which was built on spotHttp, so futures signatures
        // rely on that one offset.
        services.AddSingleton(sp => new MexcFuturesAccountInfoService(
            futuresHttp, sp.GetRequiredService<ILogger<MexcFuturesAccountInfoService>>(), sp.GetRequiredService<MexcServerTimeSynchronizer>()));
        // Converts with the contract metadata cache that the Refresh job fills at the end of the
        // method.
        services.AddSingleton(sp => new MexcFuturesUserTradeHistoryService(
            futuresHttp, sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<MexcFuturesContractMetadataCache>(),
            sp.GetRequiredService<ILogger<MexcFuturesUserTradeHistoryService>>(), sp.GetRequiredService<MexcServerTimeSynchronizer>()));
        // Futures listings come from futuresHttp.
        services.AddSingleton(sp => new MexcFuturesListingAnnouncementSource(futuresHttp, sp.GetRequiredService<ILogger<MexcFuturesListingAnnouncementSource>>()));

        // MEXC's per-exchange factories, found by the composite factories that take them all (null: not built).
        services.AddSingleton<IInstrumentServiceFactory>(sp => new MexcInstrumentServiceFactory(
            sp.GetRequiredService<MexcSpotInstrumentService>(), null));
        // The spot argument is null here and the futures ticker service is the only one passed.
        services.AddSingleton<ITickerServiceFactory>(sp => new MexcTickerServiceFactory(
            null, sp.GetRequiredService<MexcFuturesTickerService>()));
        // The ticker stream factory follows the same pattern: spot null, futures stream present.
        services.AddSingleton<ITickerStreamServiceFactory>(sp => new MexcTickerStreamServiceFactory(
            null, sp.GetRequiredService<MexcFuturesTickerStreamService>()));
        // Kline REST is built for both markets, so neither argument is null.
        services.AddSingleton<IKlineRestServiceFactory>(sp => new MexcKlineRestServiceFactory(
            sp.GetRequiredService<MexcSpotKlineRestService>(), sp.GetRequiredService<MexcFuturesKlineRestService>()));
        // Both kline streams are present, each on its own coordinator.
        services.AddSingleton<IKlineStreamServiceFactory>(sp => new MexcKlineStreamServiceFactory(
            sp.GetRequiredService<MexcSpotKlineStreamService>(), sp.GetRequiredService<MexcFuturesKlineStreamService>()));
        // Both account-info services are signed through the shared synchronizer.
        services.AddSingleton<IAccountInfoServiceFactory>(sp => new MexcAccountInfoServiceFactory(
            sp.GetRequiredService<MexcSpotAccountInfoService>(), sp.GetRequiredService<MexcFuturesAccountInfoService>()));
        // The spot trade history reads its ExchangeId through a hidden string (StringTable.GetString1, no data), which
        // throws; the use cases that search every history service by ExchangeId would then fail for the exchanges
        // after MEXC too, so it is handed only to the spot position stream.
        services.AddSingleton<IUserTradeHistoryServiceFactory>(sp => new MexcUserTradeHistoryServiceFactory(
            null, sp.GetRequiredService<MexcFuturesUserTradeHistoryService>()));

        // Services, loaders, streams, sources and feeds that the composites and registries take as a list
        // (the user-data stream also keyed by market, for the user-data sync).
        services.AddSingleton<IOrderExecutionService>(sp => sp.GetRequiredService<MexcSpotOrderExecutionService>());
        // Spot only; no futures loader is registered in this method.
        services.AddSingleton<IOpenOrdersLoader>(sp => sp.GetRequiredService<MexcSpotOpenOrdersLoader>());
        // Spot only in the user-data list.
        services.AddSingleton<IUserDataStreamService>(sp => sp.GetRequiredService<MexcSpotUserDataStreamService>());
        // Only the Spot key is registered, so a lookup under the Futures key throws.
        services.AddKeyedSingleton<IUserDataStreamService>(MarketType.Spot, (sp, _) => sp.GetRequiredService<MexcSpotUserDataStreamService>());
        // The spot stream is the only one added to the reconnect list.
        services.AddSingleton<IReconnectableUserDataStream>(sp => sp.GetRequiredService<MexcSpotUserDataStreamService>());
        // The spot position stream is the only reset registered by this method.
        services.AddSingleton<IActiveConnectionAwareReset>(sp => sp.GetRequiredService<MexcSpotPositionStreamService>());
        // Two registrations of one interface: GetServices returns both, spot first.
        services.AddSingleton<IListingAnnouncementSource>(sp => sp.GetRequiredService<MexcSpotListingAnnouncementSource>());
        services.AddSingleton<IListingAnnouncementSource>(sp => sp.GetRequiredService<MexcFuturesListingAnnouncementSource>());
        // Registered once, as the feed only: the container disposes it once.
        services.AddSingleton<ITopOfBookFeed>(sp => new MexcFuturesTopOfBookFeed(
            sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(MexcCoordinatorKey + MarketType.Futures),
            sp.GetRequiredService<ILogger<MexcFuturesTopOfBookFeed>>()));

        // Self-running: the server-clock offset that signs REST requests, and the futures contract sizes that
        // turn contract volumes into base quantities.
        Runs(cancellationToken => _provider.GetRequiredService<MexcServerTimeSynchronizer>().Synchronize(cancellationToken),
            () => Task.CompletedTask);
        // Both jobs resolve their service from _provider only when invoked, so the provider must
        // be built by then; the second delegate of each Runs call does nothing, and nothing here
        // orders the refresh relative to the clock sync.
        Runs(cancellationToken => _provider.GetRequiredService<MexcFuturesContractMetadataCache>().Refresh(cancellationToken),
            () => Task.CompletedTask);
    }
}
