using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.Notifications;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Services.Bitget;
using TradeSystem.Services.Bitget.Common;
using TradeSystem.Services.Bitget.Common.MarketData;
using TradeSystem.Services.Bitget.Spot.Trading;
using TradeSystem.Services.Bitget.Spot.UserData;
using TradeSystem.Services.Bitget.Streams;
using TradeSystem.Services.Bitget.UsdtFutures.Account;
using TradeSystem.Services.Bitget.UsdtFutures.MarketData;
using TradeSystem.Services.Bitget.UsdtFutures.Trading;
using TradeSystem.Services.Bitget.UsdtFutures.UserData;
using TradeSystem.Services.Common.Streams;

namespace TradeSystem;

public sealed partial class Composition
{
    /// <summary>
    /// Bitget (API v2): spot and USDT futures on one REST host unless the table points them apart ("bitget.*.rest"),
    /// one public socket per market ("bitget.*.ws", instType SPOT / USDT-FUTURES) and one private socket
    /// ("bitget.all.privatews"). Signed requests use the clock offset of <see cref="BitgetServerTimeSynchronizer"/>.
    /// Parts whose construction reads the hidden-string table (the futures market data stream, the spot user-data
    /// stream) are registered on their own and created on first use only, never inside a list that other exchanges
    /// share; the futures trading, open orders, positions and top of book stay out of the build (README).
    /// </summary>
    partial void AddBitget(IServiceCollection services)
    {
        var spotHttp = new HttpClient { BaseAddress = new Uri(Endpoints["bitget.spot.rest"]) };
        // One client per REST host: both markets share it unless the table points them apart.
        var futuresHttp = string.Equals(Endpoints["bitget.futures.rest"], Endpoints["bitget.spot.rest"], StringComparison.OrdinalIgnoreCase)
            ? spotHttp
            : new HttpClient { BaseAddress = new Uri(Endpoints["bitget.futures.rest"]) };

        services.AddSingleton(sp => new BitgetServerTimeSynchronizer(futuresHttp, sp.GetRequiredService<ILogger<BitgetServerTimeSynchronizer>>()));

        // Public sockets, one coordinator per market.
        services.AddKeyedSingleton<IExchangeStreamCoordinator>("bitget.spot", (sp, _) => new ExchangeStreamCoordinator(
            Endpoints["bitget.spot.ws"], "Bitget Spot", MarketType.Spot, BitgetExchangeProtocol.Instance,
            sp.GetRequiredService<IGlobalConnectionRateCoordinator>(), sp.GetRequiredService<ILogger<ExchangeStreamCoordinator>>(),
            "Bitget Spot WebSocket Streams", sp.GetService<IConnectionStatusNotifier>()));
        services.AddKeyedSingleton<IExchangeStreamCoordinator>("bitget.futures", (sp, _) => new ExchangeStreamCoordinator(
            Endpoints["bitget.futures.ws"], "Bitget USDT-FUTURES", MarketType.Futures, BitgetExchangeProtocol.Instance,
            sp.GetRequiredService<IGlobalConnectionRateCoordinator>(), sp.GetRequiredService<ILogger<ExchangeStreamCoordinator>>(),
            "Bitget USDT-FUTURES WebSocket Streams", sp.GetService<IConnectionStatusNotifier>()));

        // Private socket (login with key, passphrase and signature), shared by the user-data streams.
        services.AddSingleton(sp => new BitgetPrivateWebSocketClient(
            sp.GetRequiredService<ICredentialStorage>(), Endpoints["bitget.all.privatews"], sp.GetRequiredService<IConnectionStatusNotifier>(),
            sp.GetRequiredService<BitgetServerTimeSynchronizer>(), sp.GetRequiredService<ILogger<BitgetPrivateWebSocketClient>>()));

        // Tickers (REST; the streams are made with their factory below) for both markets; the screener kline stream for
        // USDT futures.
        services.AddKeyedSingleton("bitget.spot", (sp, _) => new BitgetTickerService(
            spotHttp, MarketType.Spot, "/api/v2/spot/market/tickers", "BitgetSpot", BitgetLogger(sp)));
        services.AddKeyedSingleton("bitget.futures", (sp, _) => new BitgetTickerService(
            futuresHttp, MarketType.Futures, "/api/v2/mix/market/tickers?productType=USDT-FUTURES", "BitgetUsdtFutures", BitgetLogger(sp)));
        services.AddSingleton(sp => new BitgetKlineStreamService(
            sp.GetRequiredKeyedService<IExchangeStreamCoordinator>("bitget.futures"), MarketType.Futures, "USDT-FUTURES",
            sp.GetRequiredService<ILogger<BitgetKlineStreamService>>()));
        services.AddSingleton(sp => new BitgetUsdtFuturesMarketDataStreamService(
            sp.GetRequiredKeyedService<IExchangeStreamCoordinator>("bitget.futures"),
            sp.GetRequiredService<ILogger<BitgetUsdtFuturesMarketDataStreamService>>()));

        // Spot: trading, user data, trade history.
        services.AddSingleton(sp => new BitgetSpotOrderExecutionService(
            spotHttp, sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<ILogger<BitgetSpotOrderExecutionService>>(),
            sp.GetRequiredService<BitgetServerTimeSynchronizer>()));
        services.AddSingleton(sp => new BitgetSpotUserDataStreamService(
            sp.GetRequiredService<BitgetPrivateWebSocketClient>(), sp.GetRequiredService<ILogger<BitgetSpotUserDataStreamService>>()));
        services.AddSingleton(sp => new BitgetSpotUserTradeHistoryService(
            spotHttp, sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<ILogger<BitgetSpotUserTradeHistoryService>>(),
            sp.GetRequiredService<BitgetServerTimeSynchronizer>()));

        // USDT futures: account, leverage (with its account-settings cache), trade history.
        services.AddSingleton(sp => new BitgetUsdtFuturesAccountInfoService(
            futuresHttp, sp.GetRequiredService<ILogger<BitgetUsdtFuturesAccountInfoService>>(), sp.GetRequiredService<BitgetServerTimeSynchronizer>()));
        services.AddSingleton(sp => new BitgetUsdtFuturesAccountSettingsCache(
            futuresHttp, sp.GetRequiredService<ILogger<BitgetUsdtFuturesAccountSettingsCache>>(), sp.GetRequiredService<BitgetServerTimeSynchronizer>()));
        services.AddSingleton(sp => new BitgetUsdtFuturesLeverageService(
            futuresHttp, sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<BitgetUsdtFuturesAccountSettingsCache>(),
            sp.GetRequiredService<ILogger<BitgetUsdtFuturesLeverageService>>(), sp.GetRequiredService<BitgetServerTimeSynchronizer>()));
        services.AddSingleton(sp => new BitgetUsdtFuturesUserTradeHistoryService(
            futuresHttp, sp.GetRequiredService<ICredentialStorage>(), sp.GetRequiredService<ILogger<BitgetUsdtFuturesUserTradeHistoryService>>(),
            sp.GetRequiredService<BitgetServerTimeSynchronizer>()));

        // Bitget's per-exchange factories, found by the composite factories that take them all.
        services.AddSingleton<IMarketDataStreamServiceFactory>(sp => new BitgetMarketDataStreamServiceFactory(
            new Lazy<IMarketDataStreamService>(() => sp.GetRequiredService<BitgetUsdtFuturesMarketDataStreamService>())));
        services.AddSingleton<ITickerServiceFactory>(sp => new BitgetTickerServiceFactory(
            sp.GetRequiredKeyedService<BitgetTickerService>("bitget.spot"), sp.GetRequiredKeyedService<BitgetTickerService>("bitget.futures")));
        // The ticker streams are made here rather than registered: their Dispose reads the hidden-string table, and
        // the container would abort its own disposal on it.
        services.AddSingleton<ITickerStreamServiceFactory>(sp => new BitgetTickerStreamServiceFactory(
            new BitgetTickerStreamService(sp.GetRequiredKeyedService<IExchangeStreamCoordinator>("bitget.spot"), MarketType.Spot, "SPOT",
                sp.GetRequiredService<ILogger<BitgetTickerStreamService>>()),
            new BitgetTickerStreamService(sp.GetRequiredKeyedService<IExchangeStreamCoordinator>("bitget.futures"), MarketType.Futures, "USDT-FUTURES",
                sp.GetRequiredService<ILogger<BitgetTickerStreamService>>())));
        services.AddSingleton<IKlineStreamServiceFactory>(sp => new BitgetKlineStreamServiceFactory(sp.GetRequiredService<BitgetKlineStreamService>()));
        services.AddSingleton<IAccountInfoServiceFactory>(sp => new BitgetAccountInfoServiceFactory(sp.GetRequiredService<BitgetUsdtFuturesAccountInfoService>()));
        services.AddSingleton<IUserTradeHistoryServiceFactory>(sp => new BitgetUserTradeHistoryServiceFactory(
            sp.GetRequiredService<BitgetSpotUserTradeHistoryService>(), sp.GetRequiredService<BitgetUsdtFuturesUserTradeHistoryService>()));

        // Trading parts that the registries take (JoinConnectors hands them over once the provider is built).
        services.AddSingleton<IOrderExecutionService>(sp => sp.GetRequiredService<BitgetSpotOrderExecutionService>());
        services.AddSingleton<ILeverageService>(sp => sp.GetRequiredService<BitgetUsdtFuturesLeverageService>());
    }

    private static ILogger BitgetLogger(IServiceProvider sp)
        => sp.GetRequiredService<ILoggerFactory>().CreateLogger("TradeSystem.Services.Bitget");
}
