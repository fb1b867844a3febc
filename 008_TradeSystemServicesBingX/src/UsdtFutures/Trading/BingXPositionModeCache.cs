/*
 * Caches whether the BingX swap account runs in hedge (dual-side) mode, and can switch it to
 * one-way. InitializeAsync and RefreshIfStaleAsync both go through FetchAsync, which stores the
 * parsed flag and the fetch time. RefreshIfStaleAsync skips the request while the last fetch is
 * under 30 seconds old, and Invalidate forces the next one. TryChangeToOneWayAsync acts on the
 * cached flag: it posts the switch only when hedge mode is confirmed. It records failures, so
 * retries within 30 seconds return the stored error without calling the exchange.
 */
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Text.Json;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Trading;
using TradeSystem.Services.BingX.Common;
using TradeSystem.Services.BingX.Common.Dto;

namespace TradeSystem.Services.BingX.UsdtFutures.Trading;

public sealed class BingXPositionModeCache : BingXAuthenticatedHttpService
{
    /// <summary>
    /// The same path serves both the signed GET that reads the mode and the signed POST that
    /// changes it.
    /// </summary>
    private const string PositionModeEndpoint = "/openApi/swap/v1/positionSide/dual";

    private static readonly TimeSpan RefreshTtl = TimeSpan.FromSeconds(30);

    private static readonly TimeSpan SwitchRetryCooldown = TimeSpan.FromSeconds(30);

    private readonly ICredentialStorage _credentialStorage;
    /// <summary>
    /// _gate lets only one switch attempt run at a time and can be awaited across the HTTP call.
    /// _sync is a plain lock that guards the four fields below for short reads and writes, and it
    /// is never held across an await.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _sync = new();
    /// <summary>
    /// Null means unknown: never fetched, first fetch failed, or invalidated. Only true makes
    /// IsHedgeConfirmed true and lets a switch be attempted.
    /// </summary>
    private bool? _isHedge;
    private DateTimeOffset _lastFetchAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastSwitchFailAt = DateTimeOffset.MinValue;
    private string? _lastSwitchError;

    public BingXPositionModeCache(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        ILogger<BingXPositionModeCache> logger,
        IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
        _credentialStorage = credentialStorage;
    }

    protected override string MarketTypeLabel => "Swap";

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Errors are logged and swallowed, leaving _isHedge null, so IsHedgeConfirmed stays false
        // until a later fetch succeeds.
        try
        {
            await FetchAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[Service] [BingX] [Swap] [PositionMode] Первичный fetch режима не удался");
        }
    }

    public async Task RefreshIfStaleAsync(CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            // Example: with the last fetch at 10:00:00 and a call at 10:00:20, 20 s is under 30 s,
            // so no request is made. After Invalidate the gap from MinValue always exceeds the
            // TTL.
            if (DateTimeOffset.UtcNow - _lastFetchAt < RefreshTtl)
                return;
        }

        try
        {
            await FetchAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[Service] [BingX] [Swap] [PositionMode] Не удалось прочитать режим позиции (fail-open)");
        }
    }

    public bool IsHedgeConfirmed
    {
        get
        {
            lock (_sync)
                return _isHedge == true;
        }
    }

    public void Invalidate()
    {
        lock (_sync)
        {
            _isHedge = null;
            _lastFetchAt = DateTimeOffset.MinValue;
        }
    }

    public async Task<(bool Ok, string? Error)> TryChangeToOneWayAsync(
        CancellationToken cancellationToken = default)
    {
        // Acquired outside the try, so a cancelled wait never reaches the finally and releases a
        // slot it did not take.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            lock (_sync)
            {
                // Unknown or one-way mode is reported as success with no request, so a missing or
                // failed fetch never triggers a switch.
                if (_isHedge != true)
                    return (true, null);
                // After a rejected or failed switch, calls within 30 seconds return the stored
                // error, or the retry-too-soon key if none was kept, without contacting the
                // exchange.
                if (DateTimeOffset.UtcNow - _lastSwitchFailAt < SwitchRetryCooldown)
                    return (false, _lastSwitchError ?? "Trading.Error.SwitchRetryTooSoon");
            }

            var credentials = await _credentialStorage.Get("BingX");
            if (credentials == null || !credentials.IsValid)
                return (false, TradingError.Key("Trading.Error.CredentialsMissing", "BingX"));

            Logger.LogInformation("[Service] [BingX] [Swap] [PositionMode] Аккаунт в Hedge Mode — авто-переключение в One-Way...");

            var parameters = new Dictionary<string, string>
            {
                ["dualSidePosition"] = "false"
            };

            try
            {
                // The response body is not inspected; getting past this call without an exception
                // counts as success. The cache is then set to one-way with a fresh fetch time, so
                // RefreshIfStaleAsync won't re-read for 30 seconds.
                await PostSigned<JsonElement>(PositionModeEndpoint, parameters, credentials, cancellationToken);
                lock (_sync)
                {
                    _isHedge = false;
                    _lastFetchAt = DateTimeOffset.UtcNow;
                }

                Logger.LogInformation("[Service] [BingX] [Swap] [PositionMode] Аккаунт переключён в One-Way");
                return (true, null);
            }
            catch (BingXApiException apiEx)
            {
                // Exchange rejections start the retry cooldown and hand the exchange message back
                // to the caller.
                lock (_sync)
                {
                    _lastSwitchFailAt = DateTimeOffset.UtcNow;
                    _lastSwitchError = apiEx.Message;
                }

                Logger.LogWarning("[Service] [BingX] [Swap] [PositionMode] Переключение отклонено биржей: code={Code}, msg={Msg}",
                    apiEx.ErrorCode, apiEx.Message);
                return (false, apiEx.Message);
            }
        }
        catch (Exception ex)
        {
            // Any other failure also starts the cooldown and returns the exception message,
            // including failures from the credential lookup or the transport.
            lock (_sync)
            {
                _lastSwitchFailAt = DateTimeOffset.UtcNow;
                _lastSwitchError = ex.Message;
            }

            Logger.LogError(ex, "[Service] [BingX] [Swap] [PositionMode] Ошибка переключения режима");
            return (false, ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task FetchAsync(CancellationToken cancellationToken)
    {
        // Missing or invalid credentials return quietly without touching the cache, so
        // _lastFetchAt stays old and the next refresh retries.
        var credentials = await _credentialStorage.Get("BingX");
        if (credentials == null || !credentials.IsValid)
            return;

        var response = await GetSigned<JsonElement>(PositionModeEndpoint, null, credentials, cancellationToken);

        // Defaults to one-way: a non-object payload or a missing dualSidePosition stores false,
        // not null. Hedge is accepted as JSON true or the string "true" in any case, such as
        // "True"; any other value yields one-way.
        var isHedge = false;
        if (response.Data.ValueKind == JsonValueKind.Object)
        {
            if (response.Data.TryGetProperty("dualSidePosition", out var dualEl))
            {
                isHedge = dualEl.ValueKind == JsonValueKind.True
                          || (dualEl.ValueKind == JsonValueKind.String
                              && string.Equals(dualEl.GetString(), "true", StringComparison.OrdinalIgnoreCase));
            }
        }

        lock (_sync)
        {
            _isHedge = isHedge;
            _lastFetchAt = DateTimeOffset.UtcNow;
        }

        Logger.LogInformation("[Service] [BingX] [Swap] [PositionMode] Режим позиции: {Mode}",
            isHedge ? "Hedge" : "One-Way");
    }
}
