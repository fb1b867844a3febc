// Stand-in for the desktop UI's handler of external-screener open requests (IExternalScreenerHandler): the desktop UI
// is not part of this repository. Opens no window: each request is logged, kept, and answered as opened.
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.ExternalScreener;

namespace DesktopUi;

/// <summary>Logs each open request, keeps it in <see cref="Requests"/> and answers Opened.</summary>
public sealed class LoggingExternalScreenerHandler(ILogger<LoggingExternalScreenerHandler> logger) : IExternalScreenerHandler
{
    private readonly List<ExternalScreenerOpenRequest> _requests = new();

    public IReadOnlyList<ExternalScreenerOpenRequest> Requests
    {
        get { lock (_requests) return _requests.ToList(); }
    }

    public Task<ExternalScreenerOutcome> OpenAsync(ExternalScreenerOpenRequest request)
    {
        lock (_requests) _requests.Add(request);
        logger.LogInformation("External screener open: {ExchangeId} {MarketType} {Symbol}", request.ExchangeId, request.MarketType, request.Symbol);
        return Task.FromResult(ExternalScreenerOutcome.Opened);
    }
}
