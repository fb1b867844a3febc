/*
 * Reads signed position snapshots over REST and turns each element of the JSON array into an
 * AsterFuturesPosition. GetPositions returns every parsed entry. GetPosition reduces that list to
 * a single position for callers that need one.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.Aster.Common;
using TradeSystem.Services.Aster.UsdtFutures.Account;
using TradeSystem.Services.Flip;

namespace TradeSystem.Services.Aster.UsdtFutures.Position;

/// <summary>
/// REST-снапшот позиции через /fapi/v3/positionRisk (signed).
/// Разбор полей — общий <see cref="AsterFuturesAccountInfoService.ParsePosition"/>,
/// чтобы форматы позиции в account-info и positionRisk не расходились.
/// </summary>
public sealed class AsterFuturesPositionRestService
{
    private const string Path = "/fapi/v3/positionRisk";

    private readonly AsterAuthenticatedHttpService _http;
    private readonly ILogger _logger;

    public AsterFuturesPositionRestService(
        AsterAuthenticatedHttpService http,
        ILogger logger)
    {
        _http = http;
        _logger = logger;
    }

    public async Task<AsterFuturesPosition?> GetPosition(
        string? symbol,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        var positions = await GetPositions(symbol, credentials, cancellationToken).ConfigureAwait(false);

        // Takes the first entry with a non-zero amount. Failing that, it takes the one whose side
        // is "BOTH", ignoring case, and otherwise null. For example, [LONG 0, BOTH 0] yields the
        // BOTH entry, and an empty list yields null.
        return positions.FirstOrDefault(p => p.PositionAmt != 0m) ??
               positions.FirstOrDefault(p => string.Equals(p.PositionSide, "BOTH", StringComparison.OrdinalIgnoreCase));
    }

    public async Task<IReadOnlyList<AsterFuturesPosition>> GetPositions(
        string? symbol,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        // A null symbol sends the request with no parameters, so no symbol filter is applied.
        Dictionary<string, string>? parameters = null;
        if (symbol != null)
            parameters = new Dictionary<string, string> { ["symbol"] = symbol };

        // The JsonDocument is disposed when the method returns, after every entry has been parsed.
        using var document = await _http.GetAsync(Path, parameters, credentials, cancellationToken).ConfigureAwait(false);
        var root = document.RootElement;
        // A non-array response is logged and gives an empty list instead of an exception, so
        // GetPosition then returns null.
        if (root.ValueKind != JsonValueKind.Array)
        {
            _logger.LogWarning("[Service] [Aster] [Futures] [Position] positionRisk: неожиданная форма ответа {Kind}", root.ValueKind);
            return Array.Empty<AsterFuturesPosition>();
        }

        var result = new List<AsterFuturesPosition>();
        foreach (var entry in root.EnumerateArray())
            result.Add(AsterFuturesAccountInfoService.ParsePosition(entry));

        return result;
    }
}
