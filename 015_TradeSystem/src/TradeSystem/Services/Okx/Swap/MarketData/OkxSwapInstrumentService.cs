/*
 * Fetches the OKX perpetual swap instrument list over REST, turns each live or pre-open entry into
 * an immutable Instrument, and caches each contract's face value keyed by instrument id.
 * GetInstruments does the fetch, the filtering and the cache filling. GetContractSize runs that
 * fetch lazily on first use under a one-slot semaphore and then reads the shared
 * ConcurrentDictionary. GetContractSizeOrDefault only reads the cache. Both lookups fall back to
 * 1.0 for symbols that are not cached.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using AlgoOrderModels;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Okx.Swap.MarketData;

/// <summary>
/// OKX 永续合约交易工具服务
/// 通过 REST API 获取永续合约列表，并缓存合约面值信息
/// <para><b>重构要点：</b></para>
/// <list type="bullet">
/// <item>使用 TradeSystem.Core.Common.Instrument（不可变记录类型）</item>
/// <item>添加线程安全的首次加载保护</item>
/// <item>内部缓存合约面值（ctVal）</item>
/// </list>
/// </summary>
public sealed class OkxSwapInstrumentService : IInstrumentService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<OkxSwapInstrumentService> _logger;
    
    // 线程安全的首次加载保护（仅锁内部加载，不锁缓存读取）
    private readonly SemaphoreSlim _loadLock = new SemaphoreSlim(1, 1);
    
    // 首次加载标志
    private bool _hasLoadedOnce;
    
    // 内部缓存：合约符号到面值的映射（使用 ConcurrentDictionary 无需锁保护）
    private readonly ConcurrentDictionary<string, decimal> _contractSizeCache = new();
    
    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="httpClient">已配置的 HttpClient（由 DI 容器注入）</param>
    /// <param name="logger">日志记录器</param>
    public OkxSwapInstrumentService(HttpClient httpClient, ILogger<OkxSwapInstrumentService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }
    
    /// <summary>
    /// 获取合约面值
    /// 如果缓存未加载，会自动触发合约列表加载
    /// </summary>
    /// <param name="symbol">合约符号，如 "BTC-USDT-SWAP"</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>合约面值（如 BTC 合约为 0.01 表示 1 张合约 = 0.01 BTC）</returns>
    public async Task<decimal> GetContractSize(
        string symbol,
        CancellationToken cancellationToken = default)
    {
        // 如果未加载过，先加载
        if (!_hasLoadedOnce)
        {
            await _loadLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Checked again after the wait, so callers that queued behind the first load skip
                // a second request once it has succeeded.
                if (!_hasLoadedOnce)
                {
                    var loaded = await GetInstruments(cancellationToken).ConfigureAwait(false);
                    // Only set when the load returned instruments; if it throws or returns an empty
                    // list, the flag stays false and the next call retries.
                    if (loaded.Count > 0)
                        _hasLoadedOnce = true;
                }
            }
            finally
            {
                // Released in finally so that a thrown or cancelled load does not leave later
                // callers blocked on the semaphore.
                _loadLock.Release();
            }
        }
        
        // 从缓存读取（ConcurrentDictionary 读取无需锁）
        return _contractSizeCache.TryGetValue(symbol, out var size) ? size : 1.0m;
    }
    
    /// <summary>
    /// 获取合约面值（同步版本，只读缓存）
    /// 适用于已确认合约已加载的场景
    /// </summary>
    /// <param name="symbol">合约符号</param>
    /// <returns>合约面值，如果未缓存则返回 1.0（保守处理）</returns>
    public decimal GetContractSizeOrDefault(string symbol)
    {
        // Never triggers a load: until GetInstruments or GetContractSize has filled the cache,
        // every symbol yields 1.0.
        return _contractSizeCache.TryGetValue(symbol, out var size) ? size : 1.0m;
    }
    
    // ==========================================
    // 公共方法
    // ==========================================
    
    /// <summary>
    /// 获取永续合约交易工具列表
    /// </summary>
    /// <param name="cancellationToken">取消令牌</param>
    public async Task<IReadOnlyCollection<Instrument>> GetInstruments(CancellationToken cancellationToken)
    {
        // 构建请求 URL（固定路径）
        var requestUrl = "/api/v5/public/instruments?instType=SWAP";
        
        // The path is relative, so it only resolves if the injected HttpClient has a BaseAddress
        // set.
        _logger.LogInformation("请求 URL: {Url}", requestUrl);
        
        try
        {
            // 发送 HTTP 请求
            using var response = await _httpClient.GetAsync(requestUrl, cancellationToken);
            response.EnsureSuccessStatusCode();
            
            // 读取响应内容
            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            
            // 反序列化响应
            var apiResponse = JsonSerializer.Deserialize<InstrumentsResponse>(content);
            
            // A code other than "0" or a missing data array is logged and returned as an empty
            // collection instead of being thrown.
            if (apiResponse == null || apiResponse.Code != "0" || apiResponse.Data == null)
            {
                _logger.LogWarning("API 返回错误: code={Code}, msg={Msg}",
                    apiResponse?.Code,
                    apiResponse?.Msg);
                return Array.Empty<Instrument>();
            }
            
            // 转换为领域模型
            var instruments = new List<Instrument>();
            foreach (var item in apiResponse.Data)
            {
                // 验证必需字段
                if (string.IsNullOrEmpty(item.InstId))
                    continue;

                // 过滤掉已下线和暂停交易的合约
                // 仅保留在线交易（live）和预上线（preopen）的合约
                if (!string.Equals(item.State, "live", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(item.State, "preopen", StringComparison.OrdinalIgnoreCase))
                {
                    // 已下线（offline）、暂停交易（suspend）等状态都过滤掉
                    continue;
                }

                // 计算小数位数
                int pricePrecision = CountDecimalPlaces(item.TickSz);
                // Example: tickSz "0.1" gives a price precision of 1, and lotSz "1" gives a
                // quantity precision of 0.
                int sizePrecision = CountDecimalPlaces(item.LotSz);

                // 判断是否活跃
                bool isActive = string.Equals(item.State, "live", StringComparison.OrdinalIgnoreCase);

                // 从 InstId 解析基础货币和计价货币
                // 格式: BTC-USDT-SWAP
                string baseCcy = string.Empty;
                // Example: "BTC-USDT-SWAP" splits into BTC, USDT and SWAP, giving base BTC and
                // quote USDT; an id without a hyphen leaves the base empty and keeps settleCcy as
                // the quote.
                string quoteCcy = item.SettleCcy ?? string.Empty;
                var parts = item.InstId.Split('-');
                if (parts.Length >= 2)
                {
                    baseCcy = parts[0];
                    quoteCcy = parts[1];
                }

                // 解析合约面值（正确处理）
                decimal contractSize = ParseContractSize(item.CtVal);

                // 缓存合约面值
                _contractSizeCache[item.InstId] = contractSize;

                // The state filter above only admits live and preopen, so isPreLaunch is true
                // exactly for preopen instruments.
                var instrument = new Instrument(
                    exchangeId: ExchangeIds.Okx,
                    symbol: item.InstId,
                    marketType: Core.Common.MarketType.Futures,
                    pricePrecision: pricePrecision,
                    quantityPrecision: sizePrecision,
                    baseAsset: baseCcy,
                    quoteAsset: quoteCcy,
                    isPreLaunch: !isActive,
                    contractSize: contractSize);

                instruments.Add(instrument);
            }
            
            // 按名称排序
            instruments.Sort((a, b) => string.Compare(a.Symbol.Value, b.Symbol.Value, StringComparison.Ordinal));
            
            _hasLoadedOnce = true;
            
            _logger.LogInformation("成功获取 {Count} 个合约面值，已缓存 {CacheCount} 个", 
                instruments.Count, _contractSizeCache.Count);
            
            return instruments;
        }
        catch (Exception ex)
        {
            // Every failure is logged here and rethrown unchanged, including HTTP status errors
            // from EnsureSuccessStatusCode, JSON errors and cancellation.
            _logger.LogError(ex, "获取合约面值列表失败");
            throw;
        }
    }
    
    /// <summary>
    /// 解析合约面值字符串
    /// OKX 合约面值格式不固定（如 "0.01"、"1"），使用 InvariantCulture 确保解析正确
    /// </summary>
    /// <param name="ctValStr">合约面值字符串</param>
    /// <returns>合约面值数值（如 "0.01" 表示 1 张合约 = 0.01 BTC）</returns>
    private static decimal ParseContractSize(string ctValStr)
    {
        if (string.IsNullOrWhiteSpace(ctValStr))
            return 1.0m;

        // NumberStyles.Any with the invariant culture accepts forms such as "0.01", "1e-2" or a
        // leading sign, whatever the machine's locale is.
        if (!decimal.TryParse(ctValStr, NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
        {
            // 解析失败时返回默认值 1.0
            return 1.0m;
        }

        // Zero or negative results fall back to 1.0, so the cached face value is always positive;
        // "0" becomes 1.0, while "0.001" stays 0.001.
        return result > 0 ? result : 1.0m;
    }
    
    
    /// <summary>
    /// 计算数值字符串的小数位数
    /// </summary>
    private static int CountDecimalPlaces(string value)
    {
        if (string.IsNullOrEmpty(value))
            return 2; // 默认 2 位小数
        
        // 去除尾部的零
        var trimmed = value.TrimEnd('0');
        // Example: "0.0100" trims to "0.01", where the dot is at index 1 and the length is 4,
        // giving 4 - 1 - 1 = 2; "10" trims to "1", has no dot and returns 0.
        var decimalIndex = trimmed.IndexOf('.');
        
        if (decimalIndex < 0)
            return 0; // 整数
        
        // A value such as "0.0" trims to "0.", so nothing follows the dot and the result is 0.
        return trimmed.Length - decimalIndex - 1;
    }
}
