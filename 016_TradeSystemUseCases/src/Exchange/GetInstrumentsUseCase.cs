/*
 * Loads and caches exchange instrument lists, getting a service for each exchange id and market
 * type from the factory. Execute fetches one market directly and caches nothing. ExecuteAll merges
 * futures and spot into one sorted list. It serves that list from a process-wide memory cache
 * first, then from a JSON file under LocalApplicationData, then from the upstream services, with
 * one semaphore per exchange id. A disk hit is returned at once, and a background task refetches
 * the list and overwrites both caches. The lookup methods only read the memory cache, so they find
 * nothing for an exchange until ExecuteAll has filled its entry.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Common;

namespace TradeSystem.UseCases.Exchange;

/// <summary>
/// 合約/商品資訊服務層（factory-based 架構）
///
/// 關鍵行為：
///   1. <b>磁碟持久化快取</b>：%LocalAppData%\TradeSystem\instruments\{exchangeId}.json
///      下次冷啟動直接讀檔
///   2. <b>in-flight 去重</b>：兩個 caller 同時要同一交易所的清單，只打一次上游 API
///   3. <b>stale-while-revalidate</b>：磁碟有舊資料 → 先回給 caller，背景刷最新
/// </summary>
public sealed class GetInstrumentsUseCase
{
    // Memory cache: exchangeId + 全市場後綴 → in-memory snapshot
    private static readonly ConcurrentDictionary<string, IReadOnlyCollection<Instrument>> s_memCache = new();

    // In-flight dedup: exchangeId → SemaphoreSlim(1,1)
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> s_inflight = new();

    /// <summary>
    /// These two constants form the one memory-cache key used by ExecuteAll and by every cached
    /// lookup, for example "Binance|all". Each place builds the key with the same interpolation, so
    /// any change here must keep all of them matching.
    /// </summary>
    private const string CacheKeySeparator = "|";
    private const string AllMarketsCacheKeySuffix = "all";

    /// <summary>
    /// The factory returns a null service for an unsupported exchange and market pair. Execute
    /// treats null as an error, while FetchAnyMarketAsync treats it as an empty market.
    /// </summary>
    private readonly IInstrumentServiceFactory _serviceFactory;
    private readonly ILogger<GetInstrumentsUseCase> _logger;

    public GetInstrumentsUseCase(
        IInstrumentServiceFactory serviceFactory,
        ILogger<GetInstrumentsUseCase> logger)
    {
        _serviceFactory = serviceFactory;
        _logger = logger;
    }

    /// <summary>
    /// 取得合約清單。到 factory 取得服務實例並呼叫。
    /// </summary>
    /// <param name="exchangeId">交易所 ID，如 "Binance"、"OKX"、"Bybit"。</param>
    /// <param name="marketType">市場類型（永續或現貨）。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <returns>指定交易所與市場類型的合約清單。</returns>
    public async Task<IReadOnlyCollection<Instrument>> Execute(
        string exchangeId,
        MarketType marketType,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("GetInstrumentsUseCase.Execute 開始：{ExchangeId}, {MarketType}", exchangeId, marketType);

        try
        {
            var service = _serviceFactory.GetService(exchangeId, marketType);
            // The InvalidOperationException thrown here is also caught by the catch below, so an
            // unsupported pair is logged as an error before it reaches the caller.
            if (service is null)
            {
                throw new InvalidOperationException(
                    $"不支援的交易所: {exchangeId}, 市場類型: {marketType}");
            }

            // Every call goes to the service. Results from this path never enter the memory or
            // disk cache that ExecuteAll uses.
            var result = await service.GetInstruments(cancellationToken);
            _logger.LogInformation(
                "GetInstrumentsUseCase.Execute 完成：返回 {Count} 個合約（{ExchangeId}, {MarketType}）",
                result.Count, exchangeId, marketType);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "GetInstrumentsUseCase.Execute 失敗：{ExchangeId}, {MarketType}",
                exchangeId, marketType);
            throw; // 重新拋出，讓 caller 決定如何處理
        }
    }

    // ════════════════════════════════════════════════════════════════
    //  跨交易所用例：雙市場（永續 + 現貨）併發載入與各交易所快取查詢。
    // ════════════════════════════════════════════════════════════════

    /// <summary>
    /// 雙市場合併、依合約代號排序的完整清單（永續 + 現貨）。
    ///
    /// 載入分三層（stale-while-revalidate）：
    ///   1. 記憶體快取命中 → 即時回傳
    ///   2. 磁碟持久化快取命中 → 回傳舊資料、背景刷新（使用者秒看到上次資料）
    ///   3. 兩層都沒 → 同步呼叫上游 API，成功後寫回兩層快取
    ///
    /// in-flight 去重（每個交易所一個 SemaphoreSlim）讓連續數次載入只對上游呼叫一次。
    /// </summary>
    /// <param name="exchangeId">交易所ID。</param>
    /// <param name="cancellationToken">取消權杖。</param>
    /// <returns>該交易所的完整合約清單。</returns>
    public async Task<IReadOnlyCollection<Instrument>> ExecuteAll(
        string exchangeId,
        CancellationToken cancellationToken = default)
    {
        // ── 層 1：記憶體快取命中 ──
        var memKey = $"{exchangeId}{CacheKeySeparator}{AllMarketsCacheKeySuffix}";
        // This fast path skips the gate. ConcurrentDictionary reads are thread-safe, and entries
        // are only ever replaced, never removed, so a hit always returns a whole snapshot.
        if (s_memCache.TryGetValue(memKey, out var memCached))
        {
            _logger.LogDebug("GetInstrumentsUseCase.ExecuteAll 記憶體快取命中：{Count} 筆（{ExchangeId}）",
                memCached.Count, exchangeId);
            return memCached;
        }

        // ── 同一交易所併發呼叫去重（in-flight dedup）──
        // 每個交易所一個 SemaphoreSlim(1,1)：只有第一顆請求會走下方層 2/3 真正讀磁碟/打 API，
        // 其它併發請求在等鎖期間快取可能已由先前那顆填好 → 進來後再檢查一次可大幅減少上游流量。
        var gate = s_inflight.GetOrAdd(exchangeId, _ => new SemaphoreSlim(1, 1));
        // The wait sits outside the try, so a cancelled wait throws without running the finally
        // and never releases a gate it did not take. The gate stays held through the whole layer 3
        // upstream fetch.
        await gate.WaitAsync(cancellationToken);
        try
        {
            // 雙重檢查：等鎖期間可能同一交易所的另一條併發請求已載入並寫入快取。
            if (s_memCache.TryGetValue(memKey, out var dcCached))
            {
                _logger.LogDebug("GetInstrumentsUseCase.ExecuteAll 記憶體快取命中：{Count} 筆（{ExchangeId}）",
                    dcCached.Count, exchangeId);
                return dcCached;
            }
            // ── 層 2：磁碟持久化快取命中 ──
            var diskCached = TryLoadFromDisk(exchangeId);
            // TryLoadFromDisk returns null for a missing file, unreadable JSON or an empty list.
            // Each of those falls through to a full upstream fetch.
            if (diskCached is { Count: > 0 })
            {
                _logger.LogInformation(
                    "GetInstrumentsUseCase.ExecuteAll 磁碟快取命中：{Count} 筆（{ExchangeId}），背景刷新",
                    diskCached.Count, exchangeId);

                // SWR：先把舊資料丟進記憶體快取讓 caller 即時可用
                s_memCache[memKey] = diskCached;

                // 背景去刷新（fire-and-forget，不阻塞 caller）
                _ = Task.Run(() => RefreshDiskAndMemoryAsync(exchangeId, memKey));

                return diskCached;
            }

            // ── 層 3：兩層都沒 → 上游 API 抓取 ──
            var fetched = await FetchFromUpstreamAsync(exchangeId, cancellationToken);
            // An empty result (both markets failed) is not cached, so the next call asks the
            // exchange again. A cancelled call throws here and caches nothing.
            if (fetched.Count > 0) s_memCache[memKey] = fetched;
            // The disk write does not depend on the Count check, so an empty result is written as
            // an empty JSON array. TryLoadFromDisk reads that array back as null, so it counts as
            // a miss on the next cold start.
            _ = Task.Run(() => WriteToDiskSafe(exchangeId, fetched));

            return fetched;
        }
        finally
        {
            // The gate is released on every path out of the try, including a failed or cancelled
            // fetch. Waiting callers then go on, and if they find no cache they try the fetch
            // themselves.
            gate.Release();
        }
    }

    /// <summary>
    /// 從磁碟快取讀合約清單，檔案不存在、內容為空或反序列化失敗時回 null。
    /// </summary>
    private List<Instrument>? TryLoadFromDisk(string exchangeId)
    {
        try
        {
            var path = GetCacheFilePath(exchangeId);
            // A missing file is the normal first-run case and returns null without a warning; only
            // exceptions below are logged.
            if (!File.Exists(path)) return null;

            var json = File.ReadAllText(path);
            // The same options that wrote the file also read it, so MarketType, which
            // JsonStringEnumConverter stores as its enum name, reads back. A stored name that no
            // longer matches the enum throws and is treated as a miss by the catch.
            var dtos = JsonSerializer.Deserialize<List<InstrumentCacheDto>>(json, s_jsonWriteOptions);
            if (dtos is null || dtos.Count == 0) return null;

            var instruments = new List<Instrument>(dtos.Count);
            foreach (var dto in dtos)
            {
                // Instruments rebuilt from disk carry only the fields stored in the DTO. They stay
                // that way until the background refresh replaces them.
                instruments.Add(new Instrument(
                    exchangeId: dto.ExchangeId,
                    symbol: dto.Symbol,
                    marketType: dto.MarketType,
                    pricePrecision: dto.PricePrecision,
                    quantityPrecision: dto.QuantityPrecision,
                    baseAsset: dto.BaseAsset,
                    quoteAsset: dto.QuoteAsset
                ));
            }
            return instruments;
        }
        catch (Exception ex)
        {
            // Any I/O or JSON error is logged and treated as a cache miss, so ExecuteAll goes on
            // to the upstream fetch instead of failing.
            _logger.LogWarning(ex, "磁碟快取讀取失敗，fallback 到 API：{ExchangeId}", exchangeId);
            return null;
        }
    }

    /// <summary>
    /// 背景刷新磁碟 + 記憶體快取（背景 task，fire-and-forget）。
    /// 上游回傳空清單時保留原有快取。
    /// </summary>
    private async Task RefreshDiskAndMemoryAsync(string exchangeId, string memKey)
    {
        try
        {
            var fresh = await FetchFromUpstreamAsync(exchangeId, CancellationToken.None);
            // Only a non-empty result replaces the caches. An empty list, which is what comes back
            // when both markets fail, leaves the stale copy in memory and on disk.
            if (fresh.Count > 0)
            {
                s_memCache[memKey] = fresh;
                // The disk write is synchronous here because this method already runs on a
                // background task.
                WriteToDiskSafe(exchangeId, fresh);
                _logger.LogInformation("背景刷新完成：{Count} 筆合約（{ExchangeId}）", fresh.Count, exchangeId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "背景更新 {ExchangeId} 合約快取失敗", exchangeId);
        }
    }

    /// <summary>
    /// 從上游 API 併發拉取永續與現貨合約，合併後依合約代號、市場類型排序。
    /// 單一市場的失敗由 <see cref="FetchAnyMarketAsync"/> 吸收並以空清單代替。
    /// </summary>
    private async Task<List<Instrument>> FetchFromUpstreamAsync(
        string exchangeId,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("GetInstrumentsUseCase.ExecuteAll 開始：{ExchangeId}（雙市場）", exchangeId);

        var t = FetchAnyMarketAsync(exchangeId, MarketType.Futures, cancellationToken);
        var s = FetchAnyMarketAsync(exchangeId, MarketType.Spot, cancellationToken);
        // Both tasks are started before the await, so the two markets load at the same time.
        // FetchAnyMarketAsync throws only when the caller cancels, which WhenAll passes on;
        // otherwise reading Result afterwards does not block.
        await Task.WhenAll(t, s);

        var linearList = t.Result;
        var spotList = s.Result;

        var all = new List<Instrument>(linearList.Count + spotList.Count);
        all.AddRange(linearList);
        all.AddRange(spotList);
        // The comparison is ordinal, so case matters; "BTCUSDT" sorts before "ETHUSDT" because 'B'
        // < 'E'. A symbol listed in both markets gives two adjacent entries, ordered by their
        // MarketType enum values.
        all.Sort(static (a, b) =>
        {
            var cmp = string.Compare(a.Symbol.Value, b.Symbol.Value, StringComparison.Ordinal);
            return cmp != 0 ? cmp : a.MarketType.CompareTo(b.MarketType);
        });

        _logger.LogInformation(
            "GetInstrumentsUseCase.ExecuteAll 完成：返回 {Total} 個合約（{ExchangeId}）— 永續：{Linear}, 現貨：{Spot}",
            all.Count, exchangeId, linearList.Count, spotList.Count);

        return all;
    }

    /// <summary>
    /// 取得單一市場的合約清單；交易所不支援該市場或載入失敗時回傳空集合，不拋例外。
    /// A load stopped by the caller's cancellation is not a failure: it throws, so a cancelled
    /// call is not returned or cached as a list.
    /// </summary>
    private async Task<IReadOnlyCollection<Instrument>> FetchAnyMarketAsync(
        string exchangeId,
        MarketType marketType,
        CancellationToken cancellationToken)
    {
        try
        {
            // An unsupported market for this exchange is an expected case and returns an empty
            // list without logging a warning.
            var service = _serviceFactory.GetService(exchangeId, marketType);
            if (service is null)
            {
                return Array.Empty<Instrument>();
            }

            var result = await service.GetInstruments(cancellationToken);
            _logger.LogInformation(
                "GetInstrumentsUseCase.Execute 完成：返回 {Count} 個合約（{ExchangeId}, {MarketType}）",
                result.Count, exchangeId, marketType);
            return result;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter above lets any exception through once the caller's token is cancelled,
            // even one the cancellation did not cause. Every other exception becomes an empty
            // list, so the other market's result is still used.
            _logger.LogWarning(ex,
                "合約載入失敗，以空清單代替：{ExchangeId}, {MarketType}",
                exchangeId, marketType);
            return Array.Empty<Instrument>();
        }
    }

    /// <summary>
    /// 寫磁碟快取，失敗只記 warning log 不影響主流程。
    /// </summary>
    private void WriteToDiskSafe(string exchangeId, IReadOnlyCollection<Instrument> instruments)
    {
        try
        {
            var path = GetCacheFilePath(exchangeId);
            var dir = Path.GetDirectoryName(path);
            // This creates the instruments folder on the first write; CreateDirectory does nothing
            // if the folder already exists.
            if (dir is not null) Directory.CreateDirectory(dir);

            var dtos = new List<InstrumentCacheDto>(instruments.Count);
            foreach (var inst in instruments)
            {
                dtos.Add(new InstrumentCacheDto
                {
                    ExchangeId = inst.ExchangeId,
                    Symbol = inst.Symbol.Value,
                    MarketType = inst.MarketType,
                    PricePrecision = inst.PricePrecision,
                    QuantityPrecision = inst.QuantityPrecision,
                    BaseAsset = inst.BaseAsset,
                    QuoteAsset = inst.QuoteAsset,
                });
            }

            var json = JsonSerializer.Serialize(dtos, s_jsonWriteOptions);
            // WriteAllText replaces any earlier file for this exchange in full, so the file always
            // holds the last list written.
            File.WriteAllText(path, json);
            _logger.LogDebug("合約清單已寫入磁碟快取：{Count} 筆 → {ExchangeId}",
                instruments.Count, exchangeId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "磁碟快取寫入失敗：{ExchangeId}", exchangeId);
        }
    }

    private static string GetCacheFilePath(string exchangeId)
    {
        var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // 檔名小寫化，避免大小寫衝突
        var fileName = $"{exchangeId.ToLowerInvariant()}.json";
        return Path.Combine(localApp, Path.Combine("TradeSystem", "instruments"), fileName);
    }

    // 磁碟快取用 DTO（精簡欄位，不含 nav 屬性）
    private sealed class InstrumentCacheDto
    {
        /// <summary>
        /// The properties are plain and settable so System.Text.Json can build the DTO through the
        /// parameterless constructor. The string defaults keep fields non-null when a stored entry
        /// lacks them.
        /// </summary>
        public string ExchangeId { get; set; } = string.Empty;
        public string Symbol { get; set; } = string.Empty;
        public MarketType MarketType { get; set; }
        public int PricePrecision { get; set; }
        public int QuantityPrecision { get; set; }
        public string BaseAsset { get; set; } = string.Empty;
        public string QuoteAsset { get; set; } = string.Empty;
    }

    /// <summary>
    /// Static field initializers run before any member of the class is used, so these options are
    /// ready for TryLoadFromDisk even though they are declared below it.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonWriteOptions = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// 跨交易所比對用快取查詢：依「交易所ID + 市場（永續/現貨）+ 合約代號」取得命中的那一筆。
    /// 不觸發任何載入；快取尚未就緒時回傳 <c>null</c>。
    ///
    /// 合約代號比對忽略大小寫（不同交易所字串大小寫可能略有差異）。
    /// </summary>
    /// <param name="exchangeId">目標交易所ID（下單帳戶所屬交易所）。</param>
    /// <param name="symbol">行情合約的統一代號字串（如 "BTCUSDT"）。</param>
    /// <param name="marketType">行情合約的市場類型。</param>
    /// <returns>命中的 <see cref="Instrument"/>；快取尚未就緒回傳 <c>null</c>。</returns>
    public Instrument? TryFindCached(string exchangeId, string symbol, MarketType marketType)
    {
        var key = $"{exchangeId}{CacheKeySeparator}{AllMarketsCacheKeySuffix}";
        // This scans the whole cached list on each call. The Cast to Instrument? lets
        // FirstOrDefault return null, so an unloaded cache and a list with no match both give
        // null.
        return s_memCache.TryGetValue(key, out var cached)
            ? cached.Where(s =>
                s.Symbol.Value.Equals(symbol, StringComparison.OrdinalIgnoreCase) &&
                s.MarketType == marketType).Cast<Instrument?>().FirstOrDefault()
            : null;
    }

    /// <summary>
    /// 取得目前所有<b>已註冊的交易所ID</b>（與合約清單快取無關——快取惰性載入，未載入不代表不可用）。
    /// </summary>
    /// <returns>所有 exchange provider 註冊的交易所ID清單。</returns>
    public IReadOnlyList<string> GetSupportedExchanges() =>
        _serviceFactory.GetSupportedExchanges();

    /// <summary>
    /// 不觸發載入，直接回傳某交易所<b>目前快取中</b>的合約清單。快取尚未就緒時回傳空集合。
    ///
    /// 用途：跨交易所比對時逐一遍歷各交易所<b>當下</b>的快取，應每次重新呼叫
    /// 以拿到最新快取內容。
    /// </summary>
    /// <param name="exchangeId">交易所ID。</param>
    /// <returns>該交易所目前快取中的合約清單；未載入則為空。</returns>
    public IReadOnlyCollection<Instrument> GetCachedForExchange(string exchangeId)
    {
        // 鍵比照 ExecuteAll 的全市場快取鍵。
        var key = $"{exchangeId}{CacheKeySeparator}{AllMarketsCacheKeySuffix}";
        // This returns the stored collection itself. ExecuteAll and the refresh replace the
        // dictionary entry with a new list rather than changing the old one, so a caller holding
        // an earlier result keeps that older snapshot.
        return s_memCache.TryGetValue(key, out var cached)
            ? cached
            : Array.Empty<Instrument>();
    }

    /// <summary>
    /// 依<b>交易所ID + 合約代號規格（已正規化）+ 市場類型</b>，在指定交易所的快取中查找
    /// 對應合約。不觸發任何載入；該交易所快取尚未就緒則回傳 <c>null</c>。
    ///
    /// 與 <see cref="TryFindCached(string,string,MarketType)"/> 的差別：後者傳入「交易所自己
    /// 字串格式的代號」比較；本方法改比較<b>正規化後</b>的代號
    /// （<see cref="Symbol.NormalizeForCrossExchangeMatch"/>），使「換交易所找合約」能比對
    /// 各交易所格式迥異的代號。
    /// </summary>
    /// <param name="exchangeId">要在哪個交易所快取內查找（換交易所時為目標交易所）。</param>
    /// <param name="normalizedSymbol">已正規化的合約代號
    ///   （見 <see cref="Symbol.NormalizeForCrossExchangeMatch"/>）。呼叫端只需正規化一次，
    ///   再用同一個來源符號逐一指定交易所查找，避免對每個交易所重複正規化。</param>
    /// <param name="marketType">行情合約的市場類型。</param>
    /// <returns>命中的 <see cref="Instrument"/>；該交易所快取未就緒或無對應合約回 <c>null</c>。</returns>
    public Instrument? TryFindCachedByNormalizedSymbol(
        string exchangeId,
        string normalizedSymbol,
        MarketType marketType)
    {
        // Every cached symbol in the same market is normalized on each call, so the caller only
        // has to normalize the search side once. The first match in the cached list's order wins.
        foreach (var instrument in GetCachedForExchange(exchangeId))
        {
            // 先比市場（便宜），同市場才做代號比對。
            if (instrument.MarketType != marketType) continue;
            if (Symbol.NormalizeForCrossExchangeMatch(instrument.Symbol.Value) != normalizedSymbol) continue;
            return instrument;
        }

        return null;
    }

    /// <summary>
    /// 依<b>已正規化代號 + 市場類型</b>，在所有已載入交易所快取中尋找第一個命中的合約。
    ///
    /// 查找順序：優先交易所（若有提供）排首位，其餘依註冊順序接續，重複或空白的交易所ID略過。
    /// 只在同市場內比對，絕不以另一市場（永續/現貨）代替。每次查找的嘗試過程會記錄於 log。
    /// </summary>
    /// <param name="preferredExchangeId">優先交易所；為 <c>null</c> 或空字串時只依註冊順序。</param>
    /// <param name="normalizedSymbol">已正規化的合約代號規格
    ///   （見 <see cref="Symbol.NormalizeForCrossExchangeMatch"/>）。</param>
    /// <param name="marketType">要尋找的市場類型。</param>
    /// <returns>命中的 <see cref="Instrument"/>；全快取皆未命中或資料尚未載入時回傳 <c>null</c>。</returns>
    public Instrument? TryFindCachedByNormalizedSymbolAcrossExchanges(
        string? preferredExchangeId,
        string normalizedSymbol,
        MarketType marketType)
    {
        // 優先交易所第一、其餘依註冊順序接著。
        var supported = _serviceFactory.GetSupportedExchanges();
        // Example: preferred "OKX" with supported ["Binance", "OKX"] gives ["OKX", "Binance",
        // "OKX"]. The visited set below skips the second "OKX".
        var ordered = new List<string>(supported.Count + 1);
        if (!string.IsNullOrEmpty(preferredExchangeId))
        {
            ordered.Add(preferredExchangeId);
        }
        foreach (var exchangeId in supported)
        {
            ordered.Add(exchangeId);
        }

        var visited = new HashSet<string>();
        var triedForLog = new List<string>();

        foreach (var exchangeId in ordered)
        {
            // The HashSet uses the default case-sensitive comparer, so "okx" and "OKX" would both
            // be tried.
            if (string.IsNullOrEmpty(exchangeId) || !visited.Add(exchangeId)) continue;

            // 若該市場該所快取沒有，直接換下一個交易所「同市場」——絕不退而求其次拿該所的另一市場。
            if (TryFindCachedByNormalizedSymbol(exchangeId, normalizedSymbol, marketType) is { } instrument)
            {
                triedForLog.Add($"{exchangeId}:{instrument.Symbol.Value}（命中）");
                _logger.LogInformation(
                    "合約代號換交易所：{SymbolLow}（{Market}）嘗試過程：{Results} → {Pick}:{PickVal}",
                    normalizedSymbol, marketType,
                    string.Join(", ", triedForLog), exchangeId, instrument.Symbol.Value);
                return instrument;
            }
            // Misses are recorded only for the log line. An exchange whose cache is not loaded yet
            // looks the same here as one that lacks the symbol.
            triedForLog.Add($"{exchangeId}:該市場快取無此合約");
        }

        _logger.LogInformation(
            "合約代號換交易所：{SymbolLow}（{Market}）嘗試過程：{Results} → 全部未命中",
            normalizedSymbol, marketType,
            string.Join(", ", triedForLog));
        return null;
    }

    /// <summary>
    /// 在<b>所有已註冊交易所的快取</b>中，找出與 <paramref name="source"/> 同商品、同市場類型的合約。
    ///
    /// 先以 <see cref="Symbol.NormalizeForCrossExchangeMatch"/> 把 source 的代號正規化，
    /// 再逐一交易所以 <see cref="TryFindCachedByNormalizedSymbol"/> 查找。
    /// 只讀各所快取，不觸發任何 API 載入。
    /// </summary>
    /// <param name="source">用來尋找同商品對應合約的來源合約。</param>
    /// <returns>各交易所快取中與 source 同商品、同市場的合約；無則為空清單。</returns>
    public List<Instrument> FindSameSymbolAcrossExchanges(Instrument source)
    {
        // The source symbol is normalized once here and reused for every exchange below.
        var normalized = Symbol.NormalizeForCrossExchangeMatch(source.Symbol.Value);

        var matches = new List<Instrument>();
        // The source's own exchange is not skipped, so any entry it has cached with the same
        // normalized symbol and market is included too. Result order follows the registration
        // order the factory returns.
        foreach (var exchangeId in GetSupportedExchanges())
        {
            if (TryFindCachedByNormalizedSymbol(exchangeId, normalized, source.MarketType) is { } match)
            {
                matches.Add(match);
            }
        }

        return matches;
    }
}
