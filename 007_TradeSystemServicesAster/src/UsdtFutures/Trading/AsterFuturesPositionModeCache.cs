/*
 * Caches whether the account is in one-way position mode, read from a signed endpoint and reused
 * for five minutes. The lock guards only the two cached fields, and the HTTP call runs outside it.
 * Callers arriving on an expired cache may each fetch, and the last write wins. Invalidate forces
 * the next call to fetch again.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.Aster.Common;

namespace TradeSystem.Services.Aster.UsdtFutures.Trading;

public sealed class AsterFuturesPositionModeCache
{
    private const string Path = "/fapi/v3/positionSide/dual";
    private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(5);

    private readonly AsterAuthenticatedHttpService _http;
    private readonly ILogger<AsterFuturesPositionModeCache> _logger;
    private readonly object _sync = new();
    private bool? _oneWay;
    private DateTime _atUtc = DateTime.MinValue;

    public AsterFuturesPositionModeCache(
        AsterAuthenticatedHttpService http,
        ILogger<AsterFuturesPositionModeCache> logger)
    {
        _http = http;
        _logger = logger;
    }

    public async Task<bool?> IsOneWayAsync(
        ExchangeCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            // A value stored at minute 0 is served until just before minute 5, and a call at
            // minute 5 or later fetches again.
            if (_oneWay.HasValue && DateTime.UtcNow - _atUtc < Ttl)
                return _oneWay;
        }

        try
        {
            using var document = await _http.GetAsync(Path, null, credentials, cancellationToken).ConfigureAwait(false);
            var dual = AsterJson.ReadBool(document.RootElement, "dualSidePosition", false);
            // One-way mode is the inverse of the dualSidePosition flag, so true from the endpoint
            // means hedge mode.
            var oneWay = !dual;
            lock (_sync)
            {
                _oneWay = oneWay;
                _atUtc = DateTime.UtcNow;
            }

            if (dual)
                _logger.LogWarning("[Service] [Aster] [Futures] [Trading] Аккаунт в hedge-режиме (dualSidePosition=true) — торговля из терминала заблокирована");

            return oneWay;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Failures other than cancellation return null without touching the cache, so the next
            // call retries. Cancellation is rethrown to the caller.
            _logger.LogWarning(ex, "[Service] [Aster] [Futures] [Trading] Не удалось прочитать режим позиций");
            return null;
        }
    }

    public void Invalidate()
    {
        lock (_sync)
        {
            // Clearing the value alone is enough to miss the cache, and resetting the time keeps
            // both fields consistent.
            _oneWay = null;
            _atUtc = DateTime.MinValue;
        }
    }
}
