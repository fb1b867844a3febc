/*
 * Fetches account balances for one exchange and market type, or for every exchange and market pair
 * the factory reports. Failures come back as null results or skipped entries rather than
 * exceptions. Execute loads credentials from storage; for Upbit it prefers a market-specific
 * linked entry. It then resolves a service from the factory, fetches, and logs each outcome.
 * ExecuteForAll runs Execute concurrently for every supported pair and keeps only the non-null
 * results.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Core.Account;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;

namespace TradeSystem.UseCases.Account;

/// <summary>
/// 잔고 조회 유스케이스.
/// </summary>
public sealed class GetAccountInfoUseCase
{
    /// <summary>
    /// The factory both resolves a service per exchange and market type and lists the supported
    /// exchanges and market types that ExecuteForAll iterates.
    /// </summary>
    private readonly IAccountInfoServiceFactory _serviceFactory;
    private readonly ICredentialStorage _credentialStorage;
    private readonly ILogger<GetAccountInfoUseCase> _logger;

    /// <summary>
    /// <see cref="GetAccountInfoUseCase"/> 인스턴스를 초기화한다.
    /// </summary>
    /// <param name="serviceFactory">거래소별 잔고 조회 서비스 팩토리.</param>
    /// <param name="credentialStorage">API 키 저장소.</param>
    /// <param name="logger">로거.</param>
    public GetAccountInfoUseCase(
        IAccountInfoServiceFactory serviceFactory,
        ICredentialStorage credentialStorage,
        ILogger<GetAccountInfoUseCase> logger)
    {
        _serviceFactory = serviceFactory;
        _credentialStorage = credentialStorage;
        _logger = logger;
    }

    /// <summary>
    /// 잔고를 조회한다. 비동기 작업을 수행한다.
    /// </summary>
    /// <param name="exchangeId">거래소 ID.</param>
    /// <param name="marketType">마켓 타입.</param>
    /// <param name="omitZeroBalances">0인 잔고 제외 여부.</param>
    /// <param name="cancellationToken">취소 토큰.</param>
    /// <returns>잔고 조회 결과.</returns>
    public async Task<IAccountInfo?> Execute(
        string exchangeId,
        MarketType marketType,
        bool omitZeroBalances = true,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Fetching account info for {ExchangeId} (MarketType: {MarketType})...", exchangeId, marketType);

        try
        {
            // Base credentials stored under the exchange ID itself; for Upbit they may be replaced
            // below.
            ExchangeCredentials? credentials = await _credentialStorage.Get(exchangeId);

            // For Upbit, a valid entry under "UpbitSpot" (Spot) or "UpbitFutures" (any other
            // market type) overrides the base credentials. For example, Futures with only a base
            // entry falls back to that base entry.
            if (exchangeId.Equals("Upbit", StringComparison.OrdinalIgnoreCase))
            {
                string linkedId = marketType == MarketType.Spot ? "UpbitSpot" : "UpbitFutures";
                ExchangeCredentials? linkedCreds = await _credentialStorage.Get(linkedId);
                if (linkedCreds is not null && linkedCreds.IsValid)
                {
                    credentials = linkedCreds;
                }
            }

            // Missing or invalid credentials end the call with a warning and null, so the service
            // is never called without usable keys.
            if (credentials is null || !credentials.IsValid)
            {
                _logger.LogWarning("API Keys not found or invalid for {ExchangeId}. Skipping fetch.", exchangeId);
                return null;
            }

            // The factory returns null for an unsupported exchange and market pair, which is
            // reported the same way as missing keys.
            IAccountInfoService? service = _serviceFactory.GetService(exchangeId, marketType);
            if (service is null)
            {
                _logger.LogWarning("Service not found for {ExchangeId} with market type {MarketType}.", exchangeId, marketType);
                return null;
            }

            // omitZeroBalances and the cancellation token are passed through unchanged to the
            // exchange service.
            var result = await service.GetAccountInfo(credentials, omitZeroBalances, cancellationToken);
            _logger.LogInformation("Successfully fetched account info for {ExchangeId} (MarketType: {MarketType}).", exchangeId, marketType);
            return result;
        }
        catch (Exception ex)
        {
            // Every exception from the try block, including cancellation, is logged and turned
            // into null. Callers therefore cannot tell a failed fetch from missing keys or a
            // missing service.
            _logger.LogError(ex, "Critical error occurred during account info fetch for {ExchangeId} (MarketType: {MarketType}).", exchangeId, marketType);
            return null;
        }
    }

    /// <summary>
    /// 등록된 모든 거래소의 잔고를 병렬로 조회한다.
    /// </summary>
    /// <param name="omitZeroBalances">0인 잔고 제외 여부.</param>
    /// <param name="cancellationToken">취소 토큰.</param>
    /// <returns>거래소별 잔고 조회 결과 목록.</returns>
    public async Task<IReadOnlyList<(string exchangeId, MarketType marketType, IAccountInfo accountInfo)>> ExecuteForAll(
        bool omitZeroBalances = true,
        CancellationToken cancellationToken = default)
    {
        var exchanges = _serviceFactory.GetSupportedExchanges();
        var tasks = new List<Task<(string exchangeId, MarketType marketType, IAccountInfo accountInfo)?>>();

        foreach (var exchangeId in exchanges)
        {
            var marketTypes = _serviceFactory.GetSupportedMarketTypes(exchangeId);
            foreach (var marketType in marketTypes)
            {
                // Each pair runs as its own task. Because Execute turns failures in its try block
                // into null, one failing exchange normally does not fault the WhenAll below.
                tasks.Add(Task.Run(async () =>
                {
                    var info = await Execute(exchangeId, marketType, omitZeroBalances, cancellationToken);
                    // The cast gives both branches the same nullable tuple type, so a skipped pair
                    // yields null instead of a partial tuple.
                    return info is not null ? (exchangeId, marketType, info) : ((string, MarketType, IAccountInfo)?)null;
                }));
            }
        }

        // WhenAll returns results in task order, that is exchange order and then market-type
        // order, regardless of completion order.
        var results = await Task.WhenAll(tasks);
        var list = new List<(string exchangeId, MarketType marketType, IAccountInfo accountInfo)>();

        // Null results are dropped. For example, three pairs with one lacking keys yield two
        // entries, and the list is empty when none succeed.
        foreach (var r in results)
        {
            if (r.HasValue)
            {
                list.Add(r.Value);
            }
        }

        return list;
    }
}
