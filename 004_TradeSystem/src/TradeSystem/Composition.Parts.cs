/*
 * Fills the service collection in four steps and wires the connectors once the provider is built.
 * AddServices, AddUseCases and AddRenderers register singletons. AddComposites then takes every
 * plain registration of each connector factory interface out of the collection and puts back one
 * composite that builds them all. It therefore picks up only parts that were registered before it
 * runs. JoinConnectors works on the built provider: it hands order-execution, leverage, open-order
 * and per-market user-data parts to their registries and names the private sockets the connection
 * check tracks. AddRunningParts pairs each background part with a start step and a stop step.
 */
using DesktopUi;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Render.Abstractions.Cluster;
using Render.Abstractions.OrderBook;
using Render.Abstractions.Pnl;
using Render.Abstractions.Theme;
using Render.Abstractions.Trades;
using Render.Wpf.Cluster;
using Render.Wpf.Common;
using Render.Wpf.OrderBook;
using Render.Wpf.Pnl;
using Render.Wpf.Trades;
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.Chart;
using TradeSystem.Abstractions.Cluster;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.ExternalScreener;
using TradeSystem.Abstractions.Flip;
using TradeSystem.Abstractions.Levels;
using TradeSystem.Abstractions.Listings;
using TradeSystem.Abstractions.Lk;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.Navigation;
using TradeSystem.Abstractions.Notifications;
using TradeSystem.Abstractions.Persistence;
using TradeSystem.Abstractions.Position;
using TradeSystem.Abstractions.Security;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Abstractions.Sound;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Abstractions.Workspace;
using TradeSystem.Core.Common;
using TradeSystem.Services.BingX;
using TradeSystem.Services.Cluster;
using TradeSystem.Services.Common.Streams;
using TradeSystem.Services.Credentials;
using TradeSystem.Services.DependencyInjection;
using TradeSystem.Services.Diagnostics;
using TradeSystem.Services.Exchange;
using TradeSystem.Services.ExternalScreener;
using TradeSystem.Services.Flip;
using TradeSystem.Services.GateIo;
using TradeSystem.Services.Hyperliquid;
using TradeSystem.Services.KuCoin;
using TradeSystem.Services.Levels;
using TradeSystem.Services.Listings;
using TradeSystem.Services.Lk;
using TradeSystem.Services.Notifications;
using TradeSystem.Services.Persistence;
using TradeSystem.Services.Security;
using TradeSystem.Services.Settings;
using TradeSystem.Services.Trading;
using TradeSystem.Services.UserData;
using TradeSystem.UseCases.Account;
using TradeSystem.UseCases.Chart;
using TradeSystem.UseCases.Exchange;
using TradeSystem.UseCases.Favorites;
using TradeSystem.UseCases.Levels;
using TradeSystem.UseCases.Listings;
using TradeSystem.UseCases.MarketData;
using TradeSystem.UseCases.Notifications;
using TradeSystem.UseCases.Position;
using TradeSystem.UseCases.Rendering;
using TradeSystem.UseCases.Screener;
using TradeSystem.UseCases.Settings;
using TradeSystem.UseCases.Trading;
using TradeSystem.UseCases.UserData;
using TradeSystem.UseCases.Workspace;

namespace TradeSystem;

/// <summary>
/// The services (006), the use cases (016), the renderers (017) and the desktop UI's stand-ins, and how the
/// connectors' parts are handed to the composites and registries that the use cases look them up in.
/// </summary>
public sealed partial class Composition
{
    private static void AddServices(IServiceCollection services)
    {
        // Resolution is lazy, so registrations here can depend on services added anywhere in the
        // collection, including the IActiveOrderStore and IStopTakeManager used below.
        services.AddNotifications();
        services.AddTradingServices();
        services.AddWorkspaceServices();
        services.AddFavoritesServices();
        services.AddLkServices();
        services.AddChartServices();

        // Files under the local application-data folder.
        services.AddSingleton<IPersistencePathResolver>(_ => new PersistencePathResolver());
        services.AddSingleton<ITradingDataStorage, JsonTradingDataStorage>();
        services.AddSingleton<IPriceStepMultiplierStorage, JsonPriceStepMultiplierStorage>();
        services.AddSingleton<IHotkeyStorage, JsonHotkeyStorage>();
        services.AddSingleton<IInstrumentSettingsStorage, JsonInstrumentSettingsStorage>();
        services.AddSingleton<IScreenerSettingsStorage, JsonScreenerSettingsStorage>();
        services.AddSingleton<IScreenerFavoritesStorage, JsonScreenerFavoritesStorage>();
        services.AddSingleton<ITradeHistorySettingsStorage, JsonTradeHistorySettingsStorage>();
        services.AddSingleton<IUserPreferencesStorage, JsonUserPreferencesStorage>();
        services.AddSingleton<IGlobalPanelSettingsService, GlobalPanelSettingsService>();
        services.AddSingleton<IGlobalTradingSettingsService, GlobalTradingSettingsService>();
        services.AddSingleton<ICustomThemeStorage, JsonCustomThemeStorage>();
        services.AddSingleton<ThemeSharingService>();
        services.AddSingleton<ICredentialStorage, DpapiCredentialStorage>();
        services.AddSingleton<IPinEncryptionService, PinEncryptionService>();
        services.AddSingleton<INamedConnectionStorage, JsonNamedConnectionStorage>();

        // Levels, alerts, clusters and badges.
        services.AddSingleton<ILevelService, LevelService>();
        services.AddSingleton<IChartDrawingService, ChartDrawingService>();
        services.AddSingleton<ISignalLevelService, SignalLevelService>();
        services.AddSingleton<ISignalLevelTriggerNotifier, SignalLevelTriggerNotifier>();
        // AddRunningParts casts this back to SqliteSignalLevelHistoryStorage to call Initialize,
        // so any other implementation would fail that cast at startup.
        services.AddSingleton<ISignalLevelHistoryStorage>(_ => new SqliteSignalLevelHistoryStorage());
        services.AddSingleton<IClusterAggregatorFactory, ClusterAggregatorFactory>();
        services.AddSingleton<IClusterHistoricalAggregator, ClusterHistoricalAggregator>();
        // Also cast to its concrete SQLite type in AddRunningParts for Initialize, as is the badge
        // storage on the next line.
        services.AddSingleton<IClusterRepository, SqliteClusterRepository>();
        services.AddSingleton<IExecutionBadgeStorage, SqliteExecutionBadgeStorage>();

        // Listings.
        services.AddSingleton<IListingRepository>(_ => new SqliteListingRepository());
        services.AddSingleton<IListingAnnouncementSourceFactory, CompositeListingAnnouncementSourceFactory>();
        services.AddSingleton<ListingsCoordinator>();
        // Forwarding to the concrete registration gives both names the same instance, which is
        // what AddRunningParts starts and disposes.
        services.AddSingleton<IListingsCoordinator>(sp => sp.GetRequiredService<ListingsCoordinator>());

        // Streams, connection status and the registries that each connector's parts are handed to.
        services.AddSingleton<IGlobalConnectionRateCoordinator>(sp => new GlobalConnectionRateCoordinator(
            new Dictionary<string, ExchangeConnectLimit>(), sp.GetRequiredService<ILogger<GlobalConnectionRateCoordinator>>()));
        services.AddSingleton<CompositePrivateConnectionCheck>();
        // Forwarded so that JoinConnectors, which asks for the concrete type, tracks services on
        // the same instance that IPrivateConnectionCheck consumers query.
        services.AddSingleton<IPrivateConnectionCheck>(sp => sp.GetRequiredService<CompositePrivateConnectionCheck>());
        services.AddSingleton<IPrivateAuthErrorNotifier, PrivateAuthErrorNotifier>();
        // Several registrations share IActiveConnectionAwareReset, and asking for all of them
        // returns each shared instance, AccountSnapshotCache included. The casts require
        // IActiveOrderStore to resolve to ActiveOrderStore and IStopTakeManager to
        // StopTakeManager; otherwise resolving throws an invalid cast.
        services.AddSingleton<IActiveConnectionAwareReset>(sp => (ActiveOrderStore)sp.GetRequiredService<IActiveOrderStore>());
        services.AddSingleton<IActiveConnectionAwareReset>(sp => (StopTakeManager)sp.GetRequiredService<IStopTakeManager>());
        services.AddSingleton<ILeverageServiceFactory, CompositeLeverageServiceFactory>();
        services.AddSingleton<ITopOfBookFeedFactory, CompositeTopOfBookFeedFactory>();
        services.AddSingleton<IRecentTradesRestServiceFactory, RecentTradesRestServiceFactory>();
        // The factory receives SyncActiveOrdersUseCase.ProcessExecutionReport as a delegate it can
        // call with execution reports, so resolving the factory also builds that use case and its
        // dependencies.
        services.AddSingleton<IUserDataSyncServiceFactory>(sp => new UserDataSyncServiceFactory(
            sp.GetRequiredService<IActiveOrderStore>(),
            sp.GetRequiredService<SyncActiveOrdersUseCase>().ProcessExecutionReport,
            sp.GetRequiredService<ILogger<UserDataSyncServiceFactory>>()));

        // The personal-account server.
        services.AddSingleton<ILkAuthClient>(sp => new StrapiLkAuthClient(
            sp.GetRequiredService<LkHttpClient>().Client, sp.GetRequiredService<ILogger<StrapiLkAuthClient>>()));
        // Both personal-account clients share the single HttpClient held by LkHttpClient; the
        // diary client also takes the ILkSession.
        services.AddSingleton<ITraderDiaryClient>(sp => new StrapiTraderDiaryClient(
            sp.GetRequiredService<LkHttpClient>().Client, sp.GetRequiredService<ILkSession>(),
            sp.GetRequiredService<ILogger<StrapiTraderDiaryClient>>()));
        // Registered after the clients that use it, which is fine because factories run only when
        // first resolved, not in registration order.
        services.AddSingleton(sp => new LkHttpClient(sp.GetRequiredService<ExchangeEndpoints>()));

        // Outside callers and diagnostics.
        services.AddSingleton<ExternalScreenerListener>();
        // AddRunningParts resolves it at start so the singleton is constructed, and disposes it at
        // stop.
        services.AddSingleton<DiagnosticsCollector>();

        // The desktop UI's services, which the UI is not here to give: plain stand-ins (stubs/DesktopUi).
        services.AddSingleton<ITabService, InMemoryTabService>();
        services.AddSingleton<ISoundService, LoggingSoundService>();
        services.AddSingleton<IExternalScreenerHandler, LoggingExternalScreenerHandler>();
        services.AddSingleton<IOrderBookStateProvider, InMemoryOrderBookStateProvider>();
    }

    private static void AddUseCases(IServiceCollection services)
    {
        // Trading.
        services.AddSingleton<PlaceOrderUseCase>();
        services.AddSingleton<PlacePendingOrderUseCase>();
        services.AddSingleton<ExecuteOrderUseCase>();
        services.AddSingleton<CancelOrderUseCase>();
        services.AddSingleton<CancelAllLimitOrdersUseCase>();
        services.AddSingleton<ModifyOrderUseCase>();
        services.AddSingleton<StopTakeUseCase>();
        services.AddSingleton<TradingUseCases>();
        services.AddSingleton<ChangeLeverageUseCase>();
        services.AddSingleton<HandleOrderBookClickUseCase>();
        // Also resolved by the IUserDataSyncServiceFactory registration, which takes its
        // ProcessExecutionReport method.
        services.AddSingleton<SyncActiveOrdersUseCase>();
        services.AddSingleton<GetOrderBadgesUseCase>();
        services.AddSingleton<ExecutionBadgesUseCase>();
        services.AddSingleton<BadgeUseCases>();

        // Market data.
        services.AddSingleton<SubscribeToTradesUseCase>();
        services.AddSingleton<SubscribeToOrderBookUseCase>();
        services.AddSingleton<ChangeOrderBookDepthUseCase>();
        services.AddSingleton<MarketDataUseCases>();
        services.AddSingleton<ChartDataUseCase>();
        services.AddSingleton<GetInstrumentsUseCase>();
        services.AddSingleton<ScreenerUseCase>();
        services.AddSingleton<MonitorUpcomingInstrumentUseCase>();
        services.AddSingleton<GetListingsUseCase>();
        services.AddSingleton<SubscribeToListingsUseCase>();

        // Account and user data.
        services.AddSingleton<ActiveConnectionLifecycle>();
        // Both interfaces forward to one ActiveConnectionLifecycle. Writing
        // AddSingleton<Interface, ActiveConnectionLifecycle> for each instead would create
        // separate instances.
        services.AddSingleton<IActiveConnectionLifecycleController>(sp => sp.GetRequiredService<ActiveConnectionLifecycle>());
        services.AddSingleton<IActiveConnectionLifecycle>(sp => sp.GetRequiredService<ActiveConnectionLifecycle>());
        services.AddSingleton<GetAccountInfoUseCase>();
        services.AddSingleton<ManageCredentialsUseCase>();
        services.AddSingleton<AccountSnapshotCache>();
        // Joins the IActiveConnectionAwareReset set, next to the order store and the stop-take
        // manager.
        services.AddSingleton<IActiveConnectionAwareReset>(sp => sp.GetRequiredService<AccountSnapshotCache>());
        services.AddSingleton<ManageNamedConnectionsUseCase>();
        // Resolved at start by AddRunningParts so it gets constructed, and disposed at stop.
        services.AddSingleton<PrivateStreamResyncCoordinator>();
        services.AddSingleton<ObserveConnectionStatusUseCase>();
        services.AddSingleton<SubscribeToUserDataUseCase>();
        services.AddSingleton<ComputePositionAverageUseCase>();
        services.AddSingleton<PositionAverageCache>();
        services.AddSingleton<GetUserTradeHistoryUseCase>();
        services.AddSingleton<GetClosedPnlUseCase>();
        services.AddSingleton<GetCompletedTradesForChartUseCase>();

        // Settings and workspace.
        services.AddSingleton<FavoriteInstrumentsUseCase>();
        services.AddSingleton<PriceStepMultiplierUseCase>();
        services.AddSingleton<SaveWorkspaceLayoutUseCase>();
        services.AddSingleton<RestoreWorkspaceLayoutUseCase>();
        // Started and disposed by AddRunningParts.
        services.AddSingleton<SignalLevelMonitoringService>();

        // Rendering.
        services.AddSingleton<RenderOrderBookUseCase>();
        services.AddSingleton<RenderTradesUseCase>();
        services.AddSingleton<RenderClustersUseCase>();
        services.AddSingleton<RenderPnlUseCase>();
        services.AddSingleton<RenderUseCases>();
    }

    private static void AddRenderers(IServiceCollection services)
    {
        // One font provider is shared by all four render factories.
        services.AddSingleton(_ => new SharedFontProvider());
        services.AddSingleton<IOrderBookRenderFactory>(sp => new OrderBookRenderFactory(
            sp.GetRequiredService<SharedFontProvider>(), sp.GetRequiredService<ILoggerFactory>()));
        services.AddSingleton<ITradesRenderFactory>(sp => new TradesRenderFactory(
            sp.GetRequiredService<SharedFontProvider>(), sp.GetRequiredService<ILoggerFactory>()));
        // Unlike the other three, the cluster factory takes a logger typed for ClusterRenderer
        // rather than the logger factory.
        services.AddSingleton<IClusterRenderFactory>(sp => new ClusterRenderFactory(
            sp.GetRequiredService<SharedFontProvider>(), sp.GetRequiredService<ILogger<ClusterRenderer>>()));
        services.AddSingleton<IPnlRenderFactory>(sp => new PnlRenderFactory(
            sp.GetRequiredService<SharedFontProvider>(), sp.GetRequiredService<ILoggerFactory>()));
    }

    /// <summary>
    /// The composite factories take every connector's part registered under the same interface: those registrations
    /// are taken out and handed to the composite, which then stands under the interface alone.
    /// </summary>
    private static void AddComposites(IServiceCollection services)
    {
        // Each line swaps the plain registrations of one interface for its composite; an interface
        // with no registered parts still gets a composite, built over an empty list.
        Compose<IMarketDataStreamServiceFactory>(services, parts => new CompositeMarketDataStreamServiceFactory(parts));
        Compose<IInstrumentServiceFactory>(services, parts => new CompositeInstrumentServiceFactory(parts));
        Compose<IKlineRestServiceFactory>(services, parts => new CompositeKlineRestServiceFactory(parts));
        Compose<IKlineStreamServiceFactory>(services, parts => new CompositeKlineStreamServiceFactory(parts));
        Compose<ITickerServiceFactory>(services, parts => new CompositeTickerServiceFactory(parts));
        Compose<ITickerStreamServiceFactory>(services, parts => new CompositeTickerStreamServiceFactory(parts));
        Compose<IAccountInfoServiceFactory>(services, parts => new CompositeAccountInfoServiceFactory(parts));
        Compose<IUserTradeHistoryServiceFactory>(services, parts => new CompositeUserTradeHistoryServiceFactory(parts));
        Compose<IClosedPnlServiceFactory>(services, parts => new CompositeClosedPnlServiceFactory(parts));
        // The two-argument overload lets the composite also take a logger from the provider.
        Compose<IOcoOrderService>(services, (parts, sp) => new CompositeOcoOrderService(parts, sp.GetRequiredService<ILogger<CompositeOcoOrderService>>()));
        // The parts already arrive as a List; ToList hands the composite its own copy.
        Compose<IUserDataStreamService>(services, parts => new CompositeUserDataStreamService(parts.ToList()));
    }

    /// <summary>
    /// For composites that need only their parts; forwards to the overload that also passes the
    /// provider.
    /// </summary>
    private static void Compose<T>(IServiceCollection services, Func<IEnumerable<T>, T> composite) where T : class =>
        Compose<T>(services, (parts, _) => composite(parts));

    private static void Compose<T>(IServiceCollection services, Func<IEnumerable<T>, IServiceProvider, T> composite) where T : class
    {
        // Descriptors are collected at call time. Keyed registrations stay in place, which keeps
        // the per-market IUserDataStreamService lookups in JoinConnectors working.
        var parts = services.Where(d => d.ServiceType == typeof(T) && !d.IsKeyedService).ToList();
        // After removal the composite is the only plain registration, so both
        // GetRequiredService<T> and GetServices<T> return it.
        foreach (var part in parts)
            services.Remove(part);
        // Parts are built inside the composite's factory, once, on first resolve, whatever
        // lifetime they were registered with. The captured list excludes this new registration, so
        // the composite never receives itself.
        services.AddSingleton(sp => composite(parts.Select(part => (T)Create(sp, part)).ToList(), sp));
    }

    /// <summary>
    /// Builds a removed part as its descriptor would have: a given instance first, then a factory,
    /// then constructor injection. Example: a part added with AddSingleton&lt;T, Impl&gt;() has
    /// only ImplementationType, so the last branch creates Impl with its dependencies taken from
    /// the provider.
    /// </summary>
    private static object Create(IServiceProvider sp, ServiceDescriptor descriptor) =>
        descriptor.ImplementationInstance
        ?? descriptor.ImplementationFactory?.Invoke(sp)
        ?? ActivatorUtilities.CreateInstance(sp, descriptor.ImplementationType!);

    /// <summary>
    /// The connectors' private user-data sockets that report their status: the exchange id and the service name the
    /// socket reports (the connection check takes the exchange id from the name's first word). Bybit and OKX register
    /// no private socket; Bitget's is started by nothing (its user-data stream reads the hidden-string table) and MEXC's
    /// never connects (its listen key is asked for under a hidden string): tracked, they would hold every order back.
    /// </summary>
    private static readonly (string ExchangeId, string ServiceName)[] PrivateStatusServices =
    {
        (ExchangeIds.Aster, "Aster Spot Private"), (ExchangeIds.Aster, "Aster Futures Private"),
        (BingXExchange.Id, "BingX Spot User Data"), (BingXExchange.Id, "BingX Swap User Data"),
        (GateIoExchange.Id, "GateIo Spot User Data"), (GateIoExchange.Id, GateIoPositionStreamService.ExchangeNameValue),
        (ExchangeIds.Hyperliquid, HyperliquidExchange.Id),
        (KuCoinExchange.Id, "KuCoin Spot User Data"), (KuCoinExchange.Id, "KuCoin Futures User Data"),
    };

    /// <summary>
    /// Hands the connectors' trading parts to the registries: execution and leverage services, open-order loaders
    /// and the user-data streams of each market; orders on an exchange wait until one of its private sockets has
    /// reported.
    /// </summary>
    private static void JoinConnectors(IServiceProvider sp)
    {
        // The casts require the registered factories to be these concrete types. Every
        // IOrderExecutionService the connectors registered is added to the one execution factory.
        var execution = (OrderExecutionServiceFactory)sp.GetRequiredService<IOrderExecutionServiceFactory>();
        foreach (var service in sp.GetServices<IOrderExecutionService>())
            execution.Register(service);

        // Same pattern for leverage: each connector's ILeverageService goes into the composite
        // factory registered in AddServices.
        var leverage = (CompositeLeverageServiceFactory)sp.GetRequiredService<ILeverageServiceFactory>();
        foreach (var service in sp.GetServices<ILeverageService>())
            leverage.Register(service);

        // Resolving this also builds SyncActiveOrdersUseCase, through the delegate its
        // registration passes.
        var userDataSync = sp.GetRequiredService<IUserDataSyncServiceFactory>();
        var loggers = sp.GetRequiredService<ILoggerFactory>();
        // Loaders are grouped by market, and each market gets one CompositeOpenOrdersLoader over
        // all of its loaders. Example: two spot loaders and one futures loader give a two-part
        // spot composite and a one-part futures composite.
        foreach (var market in sp.GetServices<IOpenOrdersLoader>().GroupBy(loader => loader.MarketType))
            userDataSync.RegisterOpenOrdersLoader(market.Key, new CompositeOpenOrdersLoader(
                market.Key, market.ToList(), loggers.CreateLogger<CompositeOpenOrdersLoader>()));
        // Streams are looked up as keyed registrations under each MarketType value; a market with
        // none registers nothing.
        foreach (var market in Enum.GetValues<MarketType>())
            foreach (var stream in sp.GetKeyedServices<IUserDataStreamService>(market))
                userDataSync.Register(market, stream);

        // Tracking goes to the concrete check, which is the same instance behind
        // IPrivateConnectionCheck.
        var privateCheck = sp.GetRequiredService<CompositePrivateConnectionCheck>();
        foreach (var (exchangeId, serviceName) in PrivateStatusServices)
            privateCheck.TrackService(exchangeId, serviceName);
    }

    /// <summary>The parts that run by themselves.</summary>
    private void AddRunningParts()
    {
        // The start and stop lambdas capture this local copy of the built provider; _provider must
        // already be set when this runs, or every lambda fails.
        var sp = _provider;
        Runs(async _ =>
        {
            // The first pair loads the trading data and user preferences, then initializes the
            // three SQLite stores, each cast to its concrete type. Its stop step does nothing.
            await sp.GetRequiredService<ITradingDataStorage>().Load().ConfigureAwait(false);
            await sp.GetRequiredService<IUserPreferencesStorage>().Load().ConfigureAwait(false);
            await ((SqliteSignalLevelHistoryStorage)sp.GetRequiredService<ISignalLevelHistoryStorage>()).Initialize().ConfigureAwait(false);
            await ((SqliteExecutionBadgeStorage)sp.GetRequiredService<IExecutionBadgeStorage>()).Initialize().ConfigureAwait(false);
            await ((SqliteClusterRepository)sp.GetRequiredService<IClusterRepository>()).Initialize().ConfigureAwait(false);
        }, () => Task.CompletedTask);
        // Resolving the singleton constructs it; nothing else is called until the stop step
        // disposes the same instance.
        Runs(_ => { sp.GetRequiredService<DiagnosticsCollector>(); return Task.CompletedTask; },
            () => { sp.GetRequiredService<DiagnosticsCollector>().Dispose(); return Task.CompletedTask; });
        // Auto execution is switched on and off explicitly on the shared use case.
        Runs(_ => { sp.GetRequiredService<ExecuteOrderUseCase>().StartAutoExecution(); return Task.CompletedTask; },
            () => { sp.GetRequiredService<ExecuteOrderUseCase>().StopAutoExecution(); return Task.CompletedTask; });
        // Like the diagnostics collector: constructed by resolving at start, disposed at stop.
        Runs(_ => { sp.GetRequiredService<PrivateStreamResyncCoordinator>(); return Task.CompletedTask; },
            () => { sp.GetRequiredService<PrivateStreamResyncCoordinator>().Dispose(); return Task.CompletedTask; });
        // Only this start and the listings coordinator's receive the cancellation token; the sync
        // factory is stopped with StopAll.
        Runs(ct => sp.GetRequiredService<IUserDataSyncServiceFactory>().Start(ct),
            () => { sp.GetRequiredService<IUserDataSyncServiceFactory>().StopAll(); return Task.CompletedTask; });
        Runs(ct => sp.GetRequiredService<ListingsCoordinator>().StartAsync(ct),
            () => { sp.GetRequiredService<ListingsCoordinator>().Dispose(); return Task.CompletedTask; });
        // Started explicitly and disposed at stop.
        Runs(_ => { sp.GetRequiredService<SignalLevelMonitoringService>().Start(); return Task.CompletedTask; },
            () => { sp.GetRequiredService<SignalLevelMonitoringService>().Dispose(); return Task.CompletedTask; });
        // The listener is stopped rather than disposed.
        Runs(_ => { sp.GetRequiredService<ExternalScreenerListener>().Start(); return Task.CompletedTask; },
            () => { sp.GetRequiredService<ExternalScreenerListener>().Stop(); return Task.CompletedTask; });
    }

    /// <summary>The personal-account server's client, its base address from the endpoint table.</summary>
    private sealed class LkHttpClient(ExchangeEndpoints endpoints)
    {
        /// <summary>
        /// With no value for the key the client has no base address, and requests must use absolute
        /// URIs. A value that is not an absolute URI makes new Uri throw when the client is first
        /// built.
        /// </summary>
        public HttpClient Client { get; } = string.IsNullOrEmpty(endpoints[LkEndpoint])
            ? new HttpClient()
            : new HttpClient { BaseAddress = new Uri(endpoints[LkEndpoint]) };
    }

    /// <summary>
    /// Key looked up in the endpoint table.
    /// </summary>
    private const string LkEndpoint = "lk.rest";
}
