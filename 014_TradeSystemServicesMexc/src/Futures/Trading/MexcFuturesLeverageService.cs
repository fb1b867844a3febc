/*
 * Reads, caches and changes per-symbol futures leverage through signed HTTP calls. GetMaxLeverage,
 * GetCurrentLeverage and ChangeLeverage first await a shared per-symbol query that reads the
 * leverage endpoint and fills the leverage and margin-mode caches, and the getters then answer
 * from those caches. ChangeLeverage needs that query to have stored the symbol's margin mode,
 * sends it with the change request, and writes the resulting leverage back into the leverage
 * cache. Query failures are logged and swallowed, so callers see only cache misses, while change
 * failures become failed results.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using App.Strings;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.Mexc.Common;
using TradeSystem.Services.Mexc.Futures.Trading.Dto;

namespace TradeSystem.Services.Mexc.Futures.Trading;

/// <summary>
/// MEXC 合约杠杆服务实现。
/// <para>
/// 设计要点：
/// 1) 查询当前杠杆/杠杆上限前先拉取一次 /account/leverage 并填充缓存；
/// 2) 同一 symbol 的并发查询以 per-symbol Task 协调；
/// 3) 变更杠杆用 change_leverage，成功后以服务端返回的杠杆（缺省为请求值）写入缓存；
/// 4) 变更失败时 LeverageChangeResult.Failed 携带异常 message。
/// </para>
/// </summary>
public sealed class MexcFuturesLeverageService : BaseMexcFuturesSignedHttpService, ILeverageService
{
    /// <summary>
    /// Compared with open types to choose log text, used to pick the preferred query item by
    /// position type, and sent as the position type of every change request.
    /// </summary>
    private const int IsolatedMode = 1;

    private readonly ICredentialStorage credentialStorage;
    private readonly MexcFuturesMarginModeCache marginModeCache;
    private readonly MexcFuturesLeverageCache leverageCache;
    private readonly MexcFuturesContractMetadataCache metadataCache;

    /// <summary>
    /// Holds the running query task for each symbol, matched case-insensitively, so concurrent
    /// callers for one symbol share one request. Each entry is removed when its query finishes, so
    /// a later call starts a fresh query.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task> symbolLeverageQueryInFlight =
        new(StringComparer.OrdinalIgnoreCase);

    public MexcFuturesLeverageService(
        HttpClient            httpClient,
        ICredentialStorage    credentialStorage,
        MexcFuturesMarginModeCache marginModeCache,
        MexcFuturesLeverageCache   leverageCache,
        MexcFuturesContractMetadataCache metadataCache,
        ILogger<MexcFuturesLeverageService> logger,
        IServerTimeSynchronizer    timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
        this.credentialStorage = credentialStorage;
        this.marginModeCache   = marginModeCache;
        this.leverageCache     = leverageCache;
        this.metadataCache     = metadataCache;
    }

    protected override string MarketTypeLabel => StringTable.GetString510();
    public string ExchangeId => StringTable.GetString1();
    public Core.Common.MarketType MarketType => Core.Common.MarketType.Futures;

    // =================================================================
    // 杠杆天花板（先查询填充缓存，未命中时回退到合约详情缓存）
    // =================================================================

    public async Task<int?> GetMaxLeverage(string symbol, CancellationToken cancellationToken = default)
    {
        // Makes the method return to its caller before the query starts.
        await Task.Yield();
        await AwaitLeverageQueryAsync(symbol, cancellationToken).ConfigureAwait(false);

        // The ceiling stored by the leverage query wins. For example, if the query stored a
        // maximum of 200, that value is returned even when the contract details hold another one.
        if (leverageCache.TryGetMax(symbol, out int cached)) return cached;

        // This is the fallback when the query stored no maximum, such as with no credentials, no
        // positive view or a failed call. A contract maximum of 0 or less yields null, and 125
        // yields 125.
        MexcFuturesContractMetadata metadata = metadataCache.GetOrDefault(symbol);
        return metadata.MaxLeverage > 0 ? metadata.MaxLeverage : null;
    }

    // =================================================================
    // 当前杠杆查询
    // =================================================================

    public async Task<int?> GetCurrentLeverage(string symbol, CancellationToken cancellationToken = default)
    {
        await Task.Yield();
        await AwaitLeverageQueryAsync(symbol, cancellationToken).ConfigureAwait(false);

        // Null means no query has ever stored a positive leverage for the symbol.
        return leverageCache.TryGet(symbol, out int resolved) ? resolved : null;
    }

    // =================================================================
    // 变更杠杆
    // =================================================================

    public async Task<LeverageChangeResult> ChangeLeverage(string symbol, int leverage, CancellationToken cancellationToken = default)
    {
        // Input checks run before any network call, so a blank symbol or a leverage of 0 or less
        // fails without touching the caches.
        if (string.IsNullOrWhiteSpace(symbol))
            return LeverageChangeResult.Failed(StringTable.GetString689());

        if (leverage < 1)
            return LeverageChangeResult.Failed($"{StringTable.GetString690()}{leverage}");

        // The query is awaited first because it is the only code here that stores the margin mode
        // read below.
        await AwaitLeverageQueryAsync(symbol, cancellationToken).ConfigureAwait(false);

        // With no cached open type there is nothing to send, so the change is refused instead of
        // guessed.
        if (!marginModeCache.TryGet(symbol, out int openType))
            return LeverageChangeResult.Failed(StringTable.GetString691());

        Logger.LogInformation(
            StringTable.GetString692(),
            symbol, leverage, openType, openType == IsolatedMode ? StringTable.GetString694() : StringTable.GetString693());

        // Both catch branches turn exceptions into failed results, so ChangeLeverage does not
        // throw for request errors. HTTP errors also pass their message text to the log.
        try
        {
            return await ChangeLeverageInternalAsync(symbol, leverage, openType, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            Logger.LogError(ex, StringTable.GetString698(), ex.Message);
            return LeverageChangeResult.Failed(ex.Message);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, StringTable.GetString699());
            return LeverageChangeResult.Failed(ex.Message);
        }
    }

    // =================================================================
    // 内部：同一 symbol 的查询共用一个 Task
    // =================================================================

    private Task AwaitLeverageQueryAsync(string symbol, CancellationToken cancellationToken)
    {
        // The factory runs only when no query for the symbol is in flight. Callers that find an
        // existing entry reuse its task, including the token the first caller passed.
        return symbolLeverageQueryInFlight.GetOrAdd(symbol, key => RunPendingRequestAsync(key, cancellationToken));
    }

    private async Task RunPendingRequestAsync(string symbol, CancellationToken cancellationToken)
    {
        try
        {
            await QueryLeverageInternalAsync(symbol, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Removal in finally also runs after an exception, so the next call queries again
            // instead of reusing a completed task.
            symbolLeverageQueryInFlight.TryRemove(symbol, out _);
        }
    }

    // =================================================================
    // 内部：Query /account/leverage 并填充缓存
    // =================================================================

    private async Task QueryLeverageInternalAsync(string symbol, CancellationToken cancellationToken)
    {
        try
        {
            ExchangeCredentials? credentials = await credentialStorage.Get(StringTable.GetString1())
                .ConfigureAwait(false);
            // Missing or invalid credentials end the query quietly, and the caches keep whatever
            // they held before.
            if (credentials is null || !credentials.IsValid)
            {
                Logger.LogDebug(
                    StringTable.CachedString700());
                return;
            }

            MexcFuturesLeverageQueryResponse? response = await GetSigned<MexcFuturesLeverageQueryResponse>(
                    StringTable.CachedString701(),
                    $"{StringTable.GetString639()}{symbol}",
                    credentials,
                    cancellationToken)
                .ConfigureAwait(false);

            // Takes the item whose position type equals IsolatedMode, or else the first item. With
            // no items, item is null.
            MexcFuturesLeverageQueryItem? item = response.Items
                                 .FirstOrDefault(x => x.PositionType == IsolatedMode)
                             ?? response.Items.FirstOrDefault();

            // A leverage of zero or less counts as no data, so neither cache is touched.
            if (item is null || item.Leverage <= 0)
            {
                Logger.LogDebug(
                    StringTable.CachedString702(),
                    symbol);
                return;
            }

            // The maximum is overwritten only when positive, so a zero view keeps any earlier
            // ceiling.
            leverageCache.Set(symbol, item.Leverage);
            if (item.MaxLeverageView > 0) leverageCache.SetMax(symbol, item.MaxLeverageView);

            // Only open types 1 and 2 are stored. Any other value leaves the margin-mode cache as
            // it was, so ChangeLeverage fails for a symbol never seen with 1 or 2.
            if (item.OpenType is IsolatedMode or 2)
                marginModeCache.Set(symbol, item.OpenType);

            Logger.LogInformation(
                StringTable.CachedString703(),
                symbol, item.Leverage, item.MaxLeverageView, item.OpenType,
                item.OpenType == IsolatedMode ? StringTable.GetString694() : StringTable.GetString693());
        }
        catch (Exception ex)
        {
            // All query errors, cancellation included, are logged as warnings and swallowed, so
            // the shared task completes normally for every waiter.
            Logger.LogWarning(ex, StringTable.CachedString704(), symbol);
        }
    }

    // =================================================================
    // 内部：change_leverage 实际请求
    // =================================================================

    private async Task<LeverageChangeResult> ChangeLeverageInternalAsync(
        string symbol,
        int leverage,
        int openType,
        CancellationToken cancellationToken)
    {
        ExchangeCredentials? credentials = await credentialStorage.Get(StringTable.GetString1())
            .ConfigureAwait(false);
        // Credentials are read again here. When they are missing or invalid, the change returns a
        // failure instead of being skipped silently as the query is.
        if (credentials is null || !credentials.IsValid)
        {
            return LeverageChangeResult.Failed(
                StringTable.GetString695());
        }

        // The open type comes from the cache filled by the query, while the position type is
        // always IsolatedMode.
        MexcFuturesChangeLeverageRequest requestDto = new MexcFuturesChangeLeverageRequest
        {
            Symbol       = symbol,
            Leverage     = leverage,
            OpenType     = openType,
            PositionType = IsolatedMode
        };

        string jsonBody = System.Text.Json.JsonSerializer.Serialize(requestDto);

        MexcFuturesLeverageResponseDto response = await PostSigned<MexcFuturesLeverageResponseDto>(
                StringTable.GetString696(),
                jsonBody,
                credentials,
                cancellationToken)
            .ConfigureAwait(false);

        // A response leverage of zero or less falls back to the requested value. Asking for 20
        // with a response of 0 caches and returns 20, while a response of 15 caches 15.
        int finalLeverage = response.Leverage > 0 ? response.Leverage : leverage;
        leverageCache.Set(symbol, finalLeverage);

        Logger.LogInformation(
            StringTable.GetString697(),
            symbol, finalLeverage);

        // The second value passed to Succeeded is always zero here.
        return LeverageChangeResult.Succeeded(finalLeverage, decimal.Zero);
    }
}
