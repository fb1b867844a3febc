/*
 * Holds an optional spot and an optional futures trade-history service, and hands out either the
 * one for a given market type or all that were supplied. Both are fixed at construction, so the
 * results never change afterwards.
 */
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Bitget;

/// <summary>
/// Bitget用のユーザー取引履歴取得サービスのファクトリー
/// </summary>
public sealed class BitgetUserTradeHistoryServiceFactory : IUserTradeHistoryServiceFactory
{
    private readonly IUserTradeHistoryService? _spotService;
    private readonly IUserTradeHistoryService? _futuresService;
    private readonly List<IUserTradeHistoryService> _availableServices;

    public BitgetUserTradeHistoryServiceFactory(
        IUserTradeHistoryService? spotService = null,
        IUserTradeHistoryService? futuresService = null)
    {
        _spotService = spotService;
        _futuresService = futuresService;
        _availableServices = new List<IUserTradeHistoryService>();
        // Spot is added before futures, so the available list keeps that order and holds zero, one
        // or two entries.
        if (_spotService != null) _availableServices.Add(_spotService);
        if (_futuresService != null) _availableServices.Add(_futuresService);
    }

    /// <summary>
    /// マーケットタイプに応じて、適切なサービスを返す。
    /// </summary>
    /// <param name="marketType">Spot または Futures</param>
    /// <returns>該当するサービスのインスタンス。</returns>
    public IUserTradeHistoryService? GetService(MarketType marketType)
    {
        // A market type whose service was not supplied, or any other enum value, yields null, so
        // callers must check the result.
        return marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _futuresService,
            _ => null
        };
    }

    public IReadOnlyList<IUserTradeHistoryService> GetAvailableServices()
    {
        return _availableServices;
    }
}
