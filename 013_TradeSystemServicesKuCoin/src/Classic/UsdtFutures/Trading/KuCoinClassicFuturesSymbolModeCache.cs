/*
 * Caches each symbol's margin settings and the account-wide position mode read from KuCoin futures
 * REST, so trading code can check them without a request every time. GetSymbolModeAsync serves a
 * per-symbol entry younger than 30 seconds, otherwise fetches /api/v1/position and stores the
 * result. IsOneWayAsync does the same for the account's one-way or hedge flag with a 60-second
 * lifetime. ConfirmMarginMode records a mode the caller has just set, and Invalidate drops one
 * symbol or everything. Failures other than cancellation are logged and returned as null, and a
 * null is never cached, so the next call fetches again.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.KuCoin.Common;

namespace TradeSystem.Services.KuCoin.Classic.UsdtFutures.Trading;

/// <summary>
/// Кэш режимов KuCoin для символа: margin mode (`marginMode`/`crossMode`), плечо и открытая позиция (REST `/api/v1/position`),
/// а также режим позиций аккаунта (one-way/hedge).
/// Если `marginMode` в ответе нет, `crossMode=false` означает ISOLATED.
/// </summary>
public sealed class KuCoinClassicFuturesSymbolModeCache
{
    /// <summary>
    /// Margin mode, плечо символа и признак открытой позиции.
    /// </summary>
    public sealed record SymbolMode(bool Isolated, int Leverage, bool HasPosition);

    private const string PositionPath = "/api/v1/position";
    private const string PositionModePath = "/api/v2/position/getPositionMode";

    private static readonly TimeSpan MarginTtl = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan PositionModeTtl = TimeSpan.FromSeconds(60);

    private readonly KuCoinAuthenticatedHttpService _http;
    private readonly ILogger<KuCoinClassicFuturesSymbolModeCache> _logger;
    /// <summary>
    /// Each entry pairs the mode with the UTC time its lifetime counts from; keys compare
    /// ordinally, so symbol case matters.
    /// </summary>
    private readonly ConcurrentDictionary<string, (SymbolMode Mode, DateTime FetchedAt)> _modes = new(StringComparer.Ordinal);

    /// <summary>
    /// A null OneWay means nothing is cached, so the lifetime check in IsOneWayAsync fails until a
    /// read succeeds.
    /// </summary>
    private (bool? OneWay, DateTime FetchedAt) _positionMode = (null, DateTime.MinValue);

    public KuCoinClassicFuturesSymbolModeCache(KuCoinAuthenticatedHttpService http, ILogger<KuCoinClassicFuturesSymbolModeCache> logger)
    {
        _http = http;
        _logger = logger;
    }

    /// <summary>
    /// Режим маржи и плечо символа (`GET /api/v1/position`). `null` при ошибке чтения. Если `leverage` не больше нуля, берётся `realLeverage`.
    /// </summary>
    public async Task<SymbolMode?> GetSymbolModeAsync(string symbol,
                                                      ExchangeCredentials credentials,
                                                      CancellationToken cancellationToken = default)
    {
        // An entry stamped in the future by ConfirmMarginMode has a negative age, so it keeps
        // passing until ten minutes and 30 seconds after the confirmation.
        if (_modes.TryGetValue(symbol, out var cached) && DateTime.UtcNow - cached.FetchedAt < MarginTtl)
        {
            return cached.Mode;
        }

        try
        {
            var query = new Dictionary<string, string> { ["symbol"] = symbol };
            using var doc = await _http.GetAsync(PositionPath, query, credentials, cancellationToken).ConfigureAwait(false);
            var item = doc.RootElement;
            // Any root other than an object returns null without caching or logging.
            if (item.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var marginMode = KuCoinJson.ReadString(item, "marginMode");
            var isolated = !string.IsNullOrEmpty(marginMode)
                ? string.Equals(marginMode, "ISOLATED", StringComparison.OrdinalIgnoreCase)
                : !KuCoinJson.ReadBool(item, "crossMode");

            var leverage = KuCoinJson.ReadDecimalOrDefault(item, "leverage");
            if (leverage <= 0)
            {
                leverage = KuCoinJson.ReadDecimalOrDefault(item, "realLeverage");
            }

            var hasPosition = KuCoinJson.ReadDecimalOrDefault(item, "currentQty") != 0m;
            // Leverage is truncated here but rounded in the position's FromJson, so 2.7 gives 2
            // here and 3 there.
            var mode = new SymbolMode(isolated, (int)decimal.Truncate(leverage), hasPosition);

            // Stored only after a full parse; two concurrent callers can both fetch, and the later
            // write wins.
            _modes[symbol] = (mode, DateTime.UtcNow);
            return mode;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that cancellation is not logged and turned into null like other
            // failures.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Service] [KuCoin] [Futures] [Trading] Не удалось прочитать режим маржи {Symbol}", symbol);
            return null;
        }
    }

    /// <summary>
    /// Режим позиций аккаунта: `true` — one-way, `false` — hedge, `null` при ошибке чтения.
    /// </summary>
    public async Task<bool?> IsOneWayAsync(ExchangeCredentials credentials, CancellationToken cancellationToken = default)
    {
        // Copied to a local so the check and the returned value come from one snapshot.
        var cached = _positionMode;
        if (cached.OneWay.HasValue && DateTime.UtcNow - cached.FetchedAt < PositionModeTtl)
        {
            return cached.OneWay;
        }

        try
        {
            using var doc = await _http.GetAsync(PositionModePath, query: null, credentials, cancellationToken).ConfigureAwait(false);

            var mode = KuCoinJson.ReadDecimalOrDefault(doc.RootElement, "positionMode");

            //0 — one-way, иначе hedge
            var oneWay = mode == 0m;
            // Both answers are cached: a hedge result is served for 60 seconds, and the warning
            // below is logged only on each fresh fetch.
            _positionMode = (oneWay, DateTime.UtcNow);

            if (!oneWay)
            {
                _logger.LogWarning("[Service] [KuCoin] [Futures] [Trading] Аккаунт в hedge-режиме (positionMode={Mode}) — торговля из терминала заблокирована", mode);
            }

            return oneWay;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Service] [KuCoin] [Futures] [Trading] Не удалось прочитать режим позиций");
            return null;
        }
    }

    public void ConfirmMarginMode(string symbol, bool isolated)
    {
        // With no cached entry, a placeholder with leverage 0 and no position is built, and
        // GetSymbolModeAsync returns that leverage until the stamp expires.
        var current = _modes.TryGetValue(symbol, out var cached) ? cached.Mode : new SymbolMode(isolated, 0, HasPosition: false);

        //Подтверждённый режим держится дольше `MarginTtl`: метка времени сдвинута на 10 мин вперёд.
        _modes[symbol] = (current with { Isolated = isolated }, DateTime.UtcNow.AddMinutes(10));
    }

    /// <summary>
    /// Null clears every symbol and the account position mode; a given symbol removes only its
    /// entry and leaves the position mode cached.
    /// </summary>
    public void Invalidate(string? symbol = null)
    {
        if (symbol is null)
        {
            _modes.Clear();
            _positionMode = (null, DateTime.MinValue);
            return;
        }

        _modes.TryRemove(symbol, out _);
    }
}
