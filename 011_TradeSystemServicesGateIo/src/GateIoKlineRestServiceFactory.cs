using TradeSystem.Abstractions.Chart;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.GateIo;

/// <summary>
/// Фабрика GATE.IO-сервисов REST-свечей по рынку, как `IKlineRestServiceFactory`
/// и прочие (`IInstrumentServiceFactory`, `IAccountInfoServiceFactory`).
/// <c>GetService</c> → сервис рынка (Spot или USDT-M Futures).
/// </summary>
public sealed class GateIoKlineRestServiceFactory : IKlineRestServiceFactory
{
    private readonly IKlineRestService _spotService;
    private readonly IKlineRestService _futuresService;

    public GateIoKlineRestServiceFactory(IKlineRestService spotService, IKlineRestService futuresService)
    {
        _spotService = spotService;
        _futuresService = futuresService;
    }

    public IKlineRestService? GetService(string exchangeId, MarketType marketType)
    {
        // Case-insensitive match on the exchange id; an unknown id returns null rather than
        // throwing.
        if (!string.Equals(exchangeId, GateIoExchange.Id, StringComparison.OrdinalIgnoreCase))
            return null;

        // Markets other than Spot and Futures return null; this factory exposes no
        // supported-market list.
        return marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _futuresService,
            _ => null,
        };
    }
}
