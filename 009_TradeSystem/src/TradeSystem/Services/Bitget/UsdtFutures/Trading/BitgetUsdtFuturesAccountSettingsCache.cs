/*
 * Keeps one margin mode, position mode and leverage record per symbol, fetched once from the
 * signed Bitget account endpoint and reused until cleared. GetOrLoadAsync checks the dictionary
 * under the lock and releases it for the HTTP call, so lookups never wait on the network. It then
 * takes the lock again to store the result. UpdateLeverage patches a stored record, and Clear
 * makes every symbol reload on its next request.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Credentials;
using TradeSystem.Services.Bitget.Common;
using TradeSystem.Services.Bitget.Common.Dto;
using TradeSystem.Services.Bitget.UsdtFutures.Dto;

namespace TradeSystem.Services.Bitget.UsdtFutures.Trading;

/// <summary>
/// 缓存 Bitget USDT 永续当前持仓侧合约设置，供开仓数量计算直接使用。
/// </summary>
public sealed class BitgetUsdtFuturesAccountSettingsCache : BitgetAuthenticatedHttpService
{
    private const string ProductType = "USDT-FUTURES";
    private const string MarginCoin = "USDT";
    private const int DefaultLeverage = 20;

    protected override string MarketTypeLabel => "永续";

    /// <summary>
    /// Keys ignore case, so "btcusdt" and "BTCUSDT" share one entry; every read and write goes
    /// through _lock.
    /// </summary>
    private readonly Dictionary<string, BitgetUsdtFuturesSettings> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    public BitgetUsdtFuturesAccountSettingsCache(
        HttpClient httpClient,
        ILogger<BitgetUsdtFuturesAccountSettingsCache> logger,
        IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
    }

    /// <summary>
    /// 获取指定交易对的持仓侧合约设置，若未缓存则调用接口查询。
    /// </summary>
    public async Task<BitgetUsdtFuturesSettings> GetOrLoadAsync(
        string symbol,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            if (_cache.TryGetValue(symbol, out var cached))
                return cached;
        }

        // Product type and margin coin are fixed, so this cache only serves USDT-margined
        // perpetual symbols.
        var query = $"symbol={symbol}&productType={ProductType}&marginCoin={MarginCoin}";
        var response = await GetSigned<BitgetUsdtFuturesAccountSettingsDto>(
            "/api/v2/mix/account/account", query, credentials, cancellationToken);

        var dto = response.Data;
        // The fallback built here is not stored, so the next call for the same symbol queries the
        // endpoint again.
        if (dto is null)
        {
            Logger.LogWarning("获取账户设置返回空结果: Symbol={Symbol}, 使用默认值 leverage={DefaultLeverage}",
                symbol, DefaultLeverage);
            return new BitgetUsdtFuturesSettings("crossed", "one_way_mode", DefaultLeverage);
        }

        // Null or empty fields fall back to cross margin and one-way mode, the same defaults as
        // the empty-response path.
        var marginMode = string.IsNullOrEmpty(dto.MarginMode) ? "crossed" : dto.MarginMode;
        var posMode = string.IsNullOrEmpty(dto.PosMode) ? "one_way_mode" : dto.PosMode;
        var leverage = GetPositionSideLeverage(dto, marginMode);

        var settings = new BitgetUsdtFuturesSettings(marginMode, posMode, leverage);

        lock (_lock)
        {
            // The indexer overwrites any entry, so if two callers miss at once, both fetch and the
            // later store wins.
            _cache[symbol] = settings;
        }

        Logger.LogInformation("已加载账户设置: Symbol={Symbol}, MarginMode={MarginMode}, PosMode={PosMode}, Leverage={Leverage}",
            symbol, marginMode, posMode, leverage);

        return settings;
    }

    /// <summary>
    /// 尝试获取已缓存的设置（不触发接口调用）。
    /// </summary>
    public BitgetUsdtFuturesSettings? TryGet(string symbol)
    {
        lock (_lock)
        {
            return _cache.TryGetValue(symbol, out var settings) ? settings : null;
        }
    }

    /// <summary>
    /// 更新缓存中指定交易对的杠杆值。
    /// </summary>
    public void UpdateLeverage(string symbol, int leverage)
    {
        lock (_lock)
        {
            // Symbols not yet cached are left untouched; their leverage is read from the exchange
            // on the next GetOrLoadAsync.
            if (_cache.TryGetValue(symbol, out var existing))
            {
                // The with expression copies the record, changing only Leverage and keeping margin
                // and position mode.
                _cache[symbol] = existing with { Leverage = leverage };
            }
        }
    }

    /// <summary>
    /// 清空所有缓存，强制下次重新加载。
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _cache.Clear();
        }

        Logger.LogInformation("账户设置缓存已清空");
    }

    /// <summary>
    /// 按当前保证金模式选择对应的杠杆字段，缺失时返回默认值。
    /// </summary>
    private static int GetPositionSideLeverage(BitgetUsdtFuturesAccountSettingsDto dto, string marginMode)
    {
        // The comparison ignores case; isolated mode reads the long-side field, and any other mode
        // reads the cross-margin field.
        var leverageStr = string.Equals(marginMode, "isolated", StringComparison.OrdinalIgnoreCase)
            ? dto.IsolatedLongLever
            : dto.CrossedMarginLeverage;

        // Null, zero or negative values give DefaultLeverage: 0 yields 20, while 15 yields 15.
        return leverageStr is > 0 ? leverageStr.Value : DefaultLeverage;
    }
}
