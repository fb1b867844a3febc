using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.Chart;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.Position;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;
using TradeSystem.Services.Bybit;
using TradeSystem.Services.Bybit.Common;
using TradeSystem.Services.Bybit.Common.Account;
using TradeSystem.Services.Bybit.Common.Trading;
using TradeSystem.Services.Bybit.Linear.MarketData;
using TradeSystem.Services.Bybit.Linear.UserData;
using TradeSystem.Services.Bybit.Spot.MarketData;
using TradeSystem.Services.Bybit.Spot.Trading;
using TradeSystem.Services.Bybit.Spot.UserData;

namespace TradeSystem;

public sealed partial class Composition
{
    /// <summary>
    /// Bybit V5: spot (category=spot, "bybit.spot.rest") and USDT perpetual (category=linear, "bybit.futures.rest"),
    /// both on one REST host unless the table points them apart; one unified account. Signed requests use the clock
    /// offset of <see cref="BybitServerTimeSynchronizer"/>. The public streams (trades, order book, klines, tickers,
    /// top of book) and the private streams (user data, positions) are not wired: their protocol, mappers and
    /// user-data services read hidden strings and stay out of the build (README).
    /// </summary>
    partial void AddBybit(IServiceCollection services)
    {
        var spotHttp = new HttpClient { BaseAddress = new Uri(Endpoints["bybit.spot.rest"]) };
        // One client per REST host: both markets share it unless the table points them apart.
        var futuresHttp = string.Equals(Endpoints["bybit.futures.rest"], Endpoints["bybit.spot.rest"], StringComparison.OrdinalIgnoreCase)
            ? spotHttp
            : new HttpClient { BaseAddress = new Uri(Endpoints["bybit.futures.rest"]) };

        services.AddSingleton(sp => new BybitServerTimeSynchronizer(futuresHttp, sp.GetRequiredService<ILogger<BybitServerTimeSynchronizer>>()));
        services.AddSingleton(sp => new BybitCommodityAgreementService(
            futuresHttp, sp.GetRequiredService<ILogger<BybitCommodityAgreementService>>(), sp.GetRequiredService<BybitServerTimeSynchronizer>()));

        // Spot: instruments, klines, tickers, trading, open orders, trade history.
        services.AddSingleton(sp => new BybitSpotInstrumentService(spotHttp, sp.GetRequiredService<ILogger<BybitSpotInstrumentService>>()));
        services.AddSingleton(sp => new BybitSpotKlineRestService(spotHttp, sp.GetRequiredService<ILogger<BybitSpotKlineRestService>>()));
        services.AddSingleton(sp => new BybitSpotTickerService(spotHttp, sp.GetRequiredService<ILogger<BybitSpotTickerService>>()));
        // No private socket is handed over: nothing in the build subscribes to it, so it would never authenticate
        // and the service would refuse every order.
        services.AddKeyedSingleton(MarketType.Spot, (sp, _) => new BybitOrderExecutionService(
            spotHttp, "spot", MarketType.Spot, sp.GetRequiredService<ICredentialStorage>(), sp.GetService<IOrderBookStateProvider>(),
            sp.GetRequiredService<ILogger<BybitOrderExecutionService>>(), sp.GetRequiredService<BybitServerTimeSynchronizer>()));
        services.AddSingleton(sp => new BybitSpotOpenOrdersLoader(
            spotHttp, sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<ILogger<BybitSpotOpenOrdersLoader>>(),
            sp.GetRequiredService<BybitServerTimeSynchronizer>()));
        services.AddSingleton(sp => new BybitSpotUserTradeHistoryService(
            spotHttp, sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<ILogger<BybitSpotUserTradeHistoryService>>(),
            sp.GetRequiredService<BybitServerTimeSynchronizer>()));

        // USDT perpetual: instruments (commodity symbols registered for the agreement), klines, tickers, trading,
        // trade history, closed PnL.
        services.AddSingleton(sp => new BybitLinearInstrumentService(
            futuresHttp, sp.GetRequiredService<ILogger<BybitLinearInstrumentService>>(), sp.GetRequiredService<BybitCommodityAgreementService>()));
        services.AddSingleton(sp => new BybitLinearKlineRestService(futuresHttp, sp.GetRequiredService<ILogger<BybitLinearKlineRestService>>()));
        services.AddSingleton(sp => new BybitLinearTickerService(futuresHttp, sp.GetRequiredService<ILogger<BybitLinearTickerService>>()));
        services.AddKeyedSingleton(MarketType.Futures, (sp, _) => new BybitOrderExecutionService(
            futuresHttp, "linear", MarketType.Futures, sp.GetRequiredService<ICredentialStorage>(), sp.GetService<IOrderBookStateProvider>(),
            sp.GetRequiredService<ILogger<BybitOrderExecutionService>>(), sp.GetRequiredService<BybitServerTimeSynchronizer>(),
            commodityAgreementService: sp.GetRequiredService<BybitCommodityAgreementService>()));
        services.AddSingleton(sp => new BybitLinearUserTradeHistoryService(
            futuresHttp, sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<ILogger<BybitLinearUserTradeHistoryService>>(),
            sp.GetRequiredService<BybitServerTimeSynchronizer>()));
        services.AddSingleton(sp => new BybitLinearClosedPnlService(
            futuresHttp, sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<ILogger<BybitLinearClosedPnlService>>(),
            sp.GetRequiredService<BybitServerTimeSynchronizer>()));

        // The unified account (wallet balance); Bybit's factory serves it for the futures market.
        services.AddSingleton(sp => new BybitAccountInfoService(
            futuresHttp, sp.GetRequiredService<ILogger<BybitAccountInfoService>>(), sp.GetRequiredService<BybitServerTimeSynchronizer>()));

        // Bybit's per-exchange factories, found by the composite factories that take them all.
        services.AddSingleton<IInstrumentServiceFactory>(sp => new BybitInstrumentServiceFactory(
            sp.GetRequiredService<BybitSpotInstrumentService>(), sp.GetRequiredService<BybitLinearInstrumentService>()));
        services.AddSingleton<IKlineRestServiceFactory>(sp => new BybitKlineRestServiceFactory(
            sp.GetRequiredService<BybitSpotKlineRestService>(), sp.GetRequiredService<BybitLinearKlineRestService>()));
        services.AddSingleton<ITickerServiceFactory>(sp => new BybitTickerServiceFactory(
            sp.GetRequiredService<BybitSpotTickerService>(), sp.GetRequiredService<BybitLinearTickerService>()));
        services.AddSingleton<IAccountInfoServiceFactory>(sp => new BybitAccountInfoServiceFactory(
            sp.GetRequiredService<BybitAccountInfoService>()));
        services.AddSingleton<IUserTradeHistoryServiceFactory>(sp => new BybitUserTradeHistoryServiceFactory(
            sp.GetRequiredService<BybitSpotUserTradeHistoryService>(), sp.GetRequiredService<BybitLinearUserTradeHistoryService>()));
        services.AddSingleton<IClosedPnlServiceFactory>(sp => new BybitClosedPnlServiceFactory(
            sp.GetRequiredService<BybitLinearClosedPnlService>()));

        // Services and loaders that the registries take as a list.
        services.AddSingleton<IOrderExecutionService>(sp => sp.GetRequiredKeyedService<BybitOrderExecutionService>(MarketType.Spot));
        services.AddSingleton<IOrderExecutionService>(sp => sp.GetRequiredKeyedService<BybitOrderExecutionService>(MarketType.Futures));
        services.AddSingleton<IOpenOrdersLoader>(sp => sp.GetRequiredService<BybitSpotOpenOrdersLoader>());

        // The clock offset for signed requests is measured once at the start (then kept fresh by the synchronizer).
        Runs(cancellationToken => _provider.GetRequiredService<BybitServerTimeSynchronizer>().Synchronize(cancellationToken),
            () => Task.CompletedTask);
    }
}
