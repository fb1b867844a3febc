/*
 * Fetches a user's trade history either for one market type, through the factory's service for it,
 * or for every service the factory lists, queried concurrently. The single-market path logs
 * failures and rethrows them. The all-markets path turns each service's failure into an empty
 * list, so one failing service does not fail the whole call.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;
using TradeSystem.Core.UserData;

namespace TradeSystem.UseCases.UserData;

/// <summary>
/// 사용자 거래 내역 조회 유스케이스
/// Application 계층의 비즈니스 로직 - 거래 내역 조회
/// </summary>
public sealed class GetUserTradeHistoryUseCase
{
    private readonly IUserTradeHistoryServiceFactory _factory;
    private readonly ILogger<GetUserTradeHistoryUseCase> _logger;

    public GetUserTradeHistoryUseCase(
        IUserTradeHistoryServiceFactory factory,
        ILogger<GetUserTradeHistoryUseCase> logger)
    {
        _factory = factory;
        _logger = logger;
    }

    public async Task<IReadOnlyList<IUserTrade>> Execute(
        MarketType marketType,
        string? symbol = null,
        long? startTime = null,
        long? endTime = null,
        int limit = 500)
    {
        _logger.LogInformation("Getting trade history for {MarketType}, Symbol: {Symbol}, Limit: {Limit}", 
            marketType, symbol ?? "All", limit);

        // A missing service yields an empty list, not an exception. Only failures from the service
        // call itself reach the catch below, where they are logged and rethrown.
        var service = _factory.GetService(marketType);
        if (service == null)
        {
            _logger.LogWarning("No trade history service available for {MarketType}", marketType);
            return Array.Empty<IUserTrade>();
        }

        try
        {
            var trades = await service.GetTradeHistory(symbol, startTime, endTime, limit);
            _logger.LogInformation("Retrieved {Count} trades for {MarketType}", trades.Count, marketType);
            return trades;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting trade history for {MarketType}", marketType);
            throw;
        }
    }

    public async Task<Dictionary<MarketType, IReadOnlyList<IUserTrade>>> ExecuteForAll(
        string? symbol = null,
        int limit = 500)
    {
        _logger.LogInformation("Getting trade history for all markets, Symbol: {Symbol}, Limit: {Limit}", 
            symbol ?? "All", limit);

        var result = new Dictionary<MarketType, IReadOnlyList<IUserTrade>>();
        var services = _factory.GetAvailableServices();

        // Every request starts before any is awaited, so the services are queried concurrently.
        // Because FetchTradesForService catches each service's exceptions, Task.WhenAll completes
        // with a result from every service.
        var tasks = new List<Task<(MarketType, IReadOnlyList<IUserTrade>)>>();
        foreach (var service in services)
        {
            tasks.Add(FetchTradesForService(service, symbol, limit));
        }

        var results = await Task.WhenAll(tasks);

        foreach (var (marketType, trades) in results)
        {
            // Results arrive in service order. If two services report the same market type, the
            // later one overwrites the earlier, so the logged count is the number of distinct
            // market types.
            result[marketType] = trades;
        }

        _logger.LogInformation("Retrieved trade history for {MarketCount} markets", result.Count);
        return result;
    }

    private async Task<(MarketType, IReadOnlyList<IUserTrade>)> FetchTradesForService(
        IUserTradeHistoryService service,
        string? symbol,
        int limit)
    {
        try
        {
            var trades = await service.GetTradeHistory(symbol, limit: limit);
            return (service.MarketType, trades);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting trade history for {MarketType}", service.MarketType);
            // The cast makes the empty array match the IReadOnlyList element of the tuple in the
            // declared return type.
            return (service.MarketType, (IReadOnlyList<IUserTrade>)Array.Empty<IUserTrade>());
        }
    }

    public IReadOnlyList<MarketType> GetAvailableMarketTypes()
    {
        // Gives one entry per available service with no de-duplication, so a market type appears
        // twice if two services report it.
        return _factory.GetAvailableServices().Select(s => s.MarketType).ToList();
    }
}
