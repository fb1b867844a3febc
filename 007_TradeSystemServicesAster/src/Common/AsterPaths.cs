using TradeSystem.Core.Common;

namespace TradeSystem.Services.Aster.Common;

/// <summary>
/// Public REST path prefixes and log labels of the Aster markets. Prefixes are paths only: the host
/// comes from the HttpClient's BaseAddress (spot and futures live on different hosts).
/// </summary>
public static class AsterPaths
{
    public const string SpotPrefix = "/api/v3";
    public const string FuturesPrefix = "/fapi/v3";

    /// <summary>"/api/v3" for spot, "/fapi/v3" for USDT-M futures.</summary>
    public static string Prefix(MarketType marketType)
        => marketType == MarketType.Spot ? SpotPrefix : FuturesPrefix;

    /// <summary>Market label used in log lines.</summary>
    public static string Label(MarketType marketType)
        => marketType == MarketType.Spot ? "Spot" : "Futures";
}
