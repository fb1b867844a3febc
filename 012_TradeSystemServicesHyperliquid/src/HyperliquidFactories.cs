using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.Chart;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Hyperliquid;

// Factory classes wiring Hyperliquid services into SystemBootstrap-owned factories. One service
// set per market type (Spot + Perp); each factory routes by (exchangeId, marketType).

/// <summary>
/// Routes <see cref="ITickerService"/> requests by (Hyperliquid, marketType). Spot for spot,
/// perp for futures.
/// </summary>
public sealed class HyperliquidTickerServiceFactory : ITickerServiceFactory
{
    private readonly ITickerService _spot;
    private readonly ITickerService _futures;

    /// <summary>
    /// Each factory is given exactly one spot and one perp instance and keeps them for its
    /// lifetime; every request for the same market type gets the same instance.
    /// </summary>
    public HyperliquidTickerServiceFactory(ITickerService spot, ITickerService futures)
    {
        _spot = spot;
        _futures = futures;
    }

    /// <summary>
    /// Returns null for any exchange id other than Hyperliquid (compared ignoring case) and for
    /// market types other than Spot and Futures.
    /// </summary>
    public ITickerService? GetService(string exchangeId, MarketType marketType) =>
        HyperliquidFactoryHelper.Pick(exchangeId, marketType, _spot, _futures);

    public IReadOnlyList<string> GetSupportedExchanges() =>
        HyperliquidFactoryHelper.SupportedExchanges;

    /// <summary>
    /// Yields Spot and Futures for "hyperliquid" in any casing, and an empty list for every other
    /// id.
    /// </summary>
    public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId) =>
        HyperliquidFactoryHelper.SupportedMarketTypes(exchangeId);
}

/// <summary>
/// Routes <see cref="ITickerStreamService"/> requests by (Hyperliquid, marketType).
/// </summary>
public sealed class HyperliquidTickerStreamServiceFactory : ITickerStreamServiceFactory
{
    private readonly ITickerStreamService _spot;
    private readonly ITickerStreamService _futures;

    public HyperliquidTickerStreamServiceFactory(
        ITickerStreamService spot,
        ITickerStreamService futures)
    {
        _spot = spot;
        _futures = futures;
    }

    /// <summary>
    /// This factory and the kline factories expose no supported-exchange lists, only routing.
    /// </summary>
    public ITickerStreamService? GetService(string exchangeId, MarketType marketType) =>
        HyperliquidFactoryHelper.Pick(exchangeId, marketType, _spot, _futures);
}

/// <summary>
/// Routes <see cref="IKlineStreamService"/> requests by (Hyperliquid, marketType).
/// </summary>
public sealed class HyperliquidKlineStreamServiceFactory : IKlineStreamServiceFactory
{
    private readonly IKlineStreamService _spot;
    private readonly IKlineStreamService _futures;

    public HyperliquidKlineStreamServiceFactory(
        IKlineStreamService spot,
        IKlineStreamService futures)
    {
        _spot = spot;
        _futures = futures;
    }

    public IKlineStreamService? GetService(string exchangeId, MarketType marketType) =>
        HyperliquidFactoryHelper.Pick(exchangeId, marketType, _spot, _futures);
}

/// <summary>
/// Routes <see cref="IInstrumentService"/> requests by (Hyperliquid, marketType). Spot for spot,
/// perp for futures.
/// </summary>
public sealed class HyperliquidInstrumentServiceFactory : IInstrumentServiceFactory
{
    private readonly IInstrumentService _spot;
    private readonly IInstrumentService _futures;

    public HyperliquidInstrumentServiceFactory(
        IInstrumentService spot,
        IInstrumentService futures)
    {
        _spot = spot;
        _futures = futures;
    }

    public IInstrumentService? GetService(string exchangeId, MarketType marketType) =>
        HyperliquidFactoryHelper.Pick(exchangeId, marketType, _spot, _futures);

    public IReadOnlyList<string> GetSupportedExchanges() =>
        HyperliquidFactoryHelper.SupportedExchanges;

    public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId) =>
        HyperliquidFactoryHelper.SupportedMarketTypes(exchangeId);
}

/// <summary>
/// Routes <see cref="IKlineRestService"/> requests by (Hyperliquid, marketType).
/// </summary>
public sealed class HyperliquidKlineRestServiceFactory : IKlineRestServiceFactory
{
    private readonly IKlineRestService _spot;
    private readonly IKlineRestService _futures;

    public HyperliquidKlineRestServiceFactory(
        IKlineRestService spot,
        IKlineRestService futures)
    {
        _spot = spot;
        _futures = futures;
    }

    public IKlineRestService? GetService(string exchangeId, MarketType marketType) =>
        HyperliquidFactoryHelper.Pick(exchangeId, marketType, _spot, _futures);
}

/// <summary>
/// Routes <see cref="IMarketDataStreamService"/> requests by (Hyperliquid, marketType).
/// </summary>
public sealed class HyperliquidMarketDataStreamServiceFactory : IMarketDataStreamServiceFactory
{
    private readonly IMarketDataStreamService _spot;
    private readonly IMarketDataStreamService _futures;

    public HyperliquidMarketDataStreamServiceFactory(
        IMarketDataStreamService spot,
        IMarketDataStreamService futures)
    {
        _spot = spot;
        _futures = futures;
    }

    public IMarketDataStreamService? GetService(string exchangeId, MarketType marketType) =>
        HyperliquidFactoryHelper.Pick(exchangeId, marketType, _spot, _futures);

    public IReadOnlyList<string> GetSupportedExchanges() =>
        HyperliquidFactoryHelper.SupportedExchanges;

    public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId) =>
        HyperliquidFactoryHelper.SupportedMarketTypes(exchangeId);
}

/// <summary>
/// Hyperliquid account info factory. Routes by (Hyperliquid, MarketType) — each market type
/// gets its own account-info service.
/// </summary>
public sealed class HyperliquidAccountInfoServiceFactory : IAccountInfoServiceFactory
{
    private readonly IAccountInfoService _spot;
    private readonly IAccountInfoService _perp;

    public HyperliquidAccountInfoServiceFactory(
        IAccountInfoService spot,
        IAccountInfoService perp)
    {
        _spot = spot;
        _perp = perp;
    }

    /// <summary>
    /// Routes the same way as HyperliquidFactoryHelper.Pick; keep both in step if a market type is
    /// added.
    /// </summary>
    public IAccountInfoService? GetService(string exchangeId, MarketType marketType)
    {
        if (!string.Equals(exchangeId, HyperliquidExchange.Id, StringComparison.OrdinalIgnoreCase))
            return null;

        return marketType switch
        {
            MarketType.Spot => _spot,
            MarketType.Futures => _perp,
            _ => null,
        };
    }

    /// <summary>
    /// Returns a new array on every call, unlike the shared list that the other factories return.
    /// </summary>
    public IReadOnlyList<string> GetSupportedExchanges() => new[] { HyperliquidExchange.Id };

    public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId)
    {
        if (!string.Equals(exchangeId, HyperliquidExchange.Id, StringComparison.OrdinalIgnoreCase))
            return Array.Empty<MarketType>();

        return new[] { MarketType.Spot, MarketType.Futures };
    }
}

/// <summary>
/// Hyperliquid user-trade-history factory. Routes by MarketType — Spot maps to
/// the HL spot service, Futures to the HL perp service.
/// </summary>
public sealed class HyperliquidUserTradeHistoryServiceFactory : IUserTradeHistoryServiceFactory
{
    private readonly IUserTradeHistoryService _spot;
    private readonly IUserTradeHistoryService _perp;

    public HyperliquidUserTradeHistoryServiceFactory(
        IUserTradeHistoryService spot,
        IUserTradeHistoryService perp)
    {
        _spot = spot;
        _perp = perp;
    }

    /// <summary>Returns the HL service for the given marketType, or null.</summary>
    public IUserTradeHistoryService? GetService(MarketType marketType) => marketType switch
    {
        MarketType.Spot => _spot,
        MarketType.Futures => _perp,
        _ => null,
    };

    /// <inheritdoc/>
    public IReadOnlyList<IUserTradeHistoryService> GetAvailableServices() =>
        new IUserTradeHistoryService[] { _spot, _perp };
}
