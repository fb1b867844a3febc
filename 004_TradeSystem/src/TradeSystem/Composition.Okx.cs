using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Chart;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Flip;
using TradeSystem.Abstractions.Listings;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.Notifications;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Services.Common.Streams;
using TradeSystem.Services.Okx;
using TradeSystem.Services.Okx.Common.MarketData;
using TradeSystem.Services.Okx.Listings;
using TradeSystem.Services.Okx.Streams;
using TradeSystem.Services.Okx.Swap.MarketData;

namespace TradeSystem;

public sealed partial class Composition
{
    /// <summary>
    /// OKX v5: spot (instType SPOT, "okx.spot.*") and perpetual swaps (instType SWAP, "okx.futures.*"), both on one
    /// REST host unless the table points them apart. Per market, one stream coordinator on the public socket
    /// (order books, tickers, top of book) and one on the business socket (trades, candles). Spot serves candle and
    /// ticker streams and listings; its instrument, kline-REST and market-data services read OKX's hidden-string table,
    /// which is absent, and stay out of the build (README), as do every signed service (account, orders, open orders,
    /// leverage, user data, positions, trade history, tickers over REST) for the same reason.
    /// </summary>
    partial void AddOkx(IServiceCollection services)
    {
        var spotHttp = new HttpClient { BaseAddress = new Uri(Endpoints["okx.spot.rest"]) };
        // One client per REST host: both markets share it unless the table points them apart.
        var futuresHttp = string.Equals(Endpoints["okx.futures.rest"], Endpoints["okx.spot.rest"], StringComparison.OrdinalIgnoreCase)
            ? spotHttp
            : new HttpClient { BaseAddress = new Uri(Endpoints["okx.futures.rest"]) };

        foreach (var (market, label, instType, http) in new[]
                 {
                     (MarketType.Spot, "spot", "SPOT", spotHttp),
                     (MarketType.Futures, "futures", "SWAP", futuresHttp),
                 })
        {
            var publicKey = "okx." + label + ".public";
            var businessKey = "okx." + label + ".business";
            var publicWsUrl = Endpoints["okx." + label + ".ws"];
            var businessWsUrl = Endpoints["okx." + label + ".businessws"];

            services.AddKeyedSingleton<IExchangeStreamCoordinator>(publicKey, (sp, _) => new ExchangeStreamCoordinator(
                publicWsUrl, "OKX " + label, market, OkxExchangeProtocol.Instance,
                sp.GetRequiredService<IGlobalConnectionRateCoordinator>(), sp.GetRequiredService<ILogger<ExchangeStreamCoordinator>>(),
                "OKX " + label + " WebSocket Streams", sp.GetService<IConnectionStatusNotifier>()));
            services.AddKeyedSingleton<IExchangeStreamCoordinator>(businessKey, (sp, _) => new ExchangeStreamCoordinator(
                businessWsUrl, "OKX " + label + " business", market, OkxExchangeProtocol.Instance,
                sp.GetRequiredService<IGlobalConnectionRateCoordinator>(), sp.GetRequiredService<ILogger<ExchangeStreamCoordinator>>(),
                "OKX " + label + " Business WebSocket Streams", sp.GetService<IConnectionStatusNotifier>()));

            // Candles are on the business socket, tickers on the public one.
            services.AddKeyedSingleton("okx." + label, (sp, _) => new OkxKlineStreamService(
                sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(businessKey), market,
                sp.GetRequiredService<ILogger<OkxKlineStreamService>>()));
            services.AddKeyedSingleton("okx." + label, (sp, _) => new OkxTickerStreamService(
                sp.GetRequiredKeyedService<IExchangeStreamCoordinator>(publicKey), market, market == MarketType.Futures ? "-SWAP" : string.Empty,
                sp.GetRequiredService<ILogger<OkxTickerStreamService>>()));

            // Listings poll /api/v5/public/instruments. No coordinator is handed over: the instruments channel
            // pushes an arg without instId, from which OkxExchangeProtocol builds no stream key.
            services.AddSingleton<IListingAnnouncementSource>(sp => new OkxListingAnnouncementSource(
                instType, market, null, http, sp.GetRequiredService<ILogger<OkxListingAnnouncementSource>>()));
        }

        // Perpetual swaps: instruments (with contract sizes), klines over REST, trades/order book/candles, top of book.
        services.AddSingleton(sp => new OkxSwapInstrumentService(futuresHttp, sp.GetRequiredService<ILogger<OkxSwapInstrumentService>>()));
        services.AddSingleton(sp => new OkxSwapKlineRestService(futuresHttp, sp.GetRequiredService<ILogger<OkxSwapKlineRestService>>()));
        services.AddSingleton(sp => new OkxSwapMarketDataStreamService(
            sp.GetRequiredKeyedService<IExchangeStreamCoordinator>("okx.futures.public"),
            sp.GetRequiredKeyedService<IExchangeStreamCoordinator>("okx.futures.business"),
            sp.GetRequiredService<ILogger<OkxSwapMarketDataStreamService>>()));
        // Registered once, as the feed only: the container disposes it once.
        services.AddSingleton<ITopOfBookFeed>(sp => new OkxSwapTopOfBookFeed(
            sp.GetRequiredKeyedService<IExchangeStreamCoordinator>("okx.futures.public"), sp.GetRequiredService<ILogger<OkxSwapTopOfBookFeed>>()));

        // OKX's per-exchange factories, found by the composite factories that take them all (no spot service where
        // the spot class is out of the build).
        services.AddSingleton<IMarketDataStreamServiceFactory>(sp => new OkxMarketDataStreamServiceFactory(
            null, sp.GetRequiredService<OkxSwapMarketDataStreamService>()));
        services.AddSingleton<IInstrumentServiceFactory>(sp => new OkxInstrumentServiceFactory(
            null, sp.GetRequiredService<OkxSwapInstrumentService>()));
        services.AddSingleton<IKlineRestServiceFactory>(sp => new OkxKlineRestServiceFactory(
            null, sp.GetRequiredService<OkxSwapKlineRestService>()));
        services.AddSingleton<IKlineStreamServiceFactory>(sp => new OkxKlineStreamServiceFactory(
            sp.GetRequiredKeyedService<OkxKlineStreamService>("okx.spot"), sp.GetRequiredKeyedService<OkxKlineStreamService>("okx.futures")));
        services.AddSingleton<ITickerStreamServiceFactory>(sp => new OkxTickerStreamServiceFactory(
            sp.GetRequiredKeyedService<OkxTickerStreamService>("okx.spot"), sp.GetRequiredKeyedService<OkxTickerStreamService>("okx.futures")));
    }
}
