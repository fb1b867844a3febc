/*
 * Loads a symbol's fill history from the service matching the requested exchange and market, and
 * packages it for a chart as fills, completed round-trip trades and a per-fill mapping array. Spot
 * fills come back with no completed trades, while futures fills are grouped by
 * FuturesTradeAggregator.AggregateWithMapping. A missing service, an empty history or any failure
 * other than cancellation yields an empty payload, so callers get a payload in every case except
 * cancellation.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Position;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;
using TradeSystem.Core.UserData;

namespace TradeSystem.UseCases.UserData;

/// <summary>
/// 차트 트레이드 뷰를 위한 거래 데이터 로딩 UseCase입니다.
/// 현물은 개별 체결(fills)을, 선물은 집계된 왕복 거래(CompletedTrades)를 반환합니다.
/// </summary>
public sealed class GetCompletedTradesForChartUseCase
{
    /// <summary>
    /// Source of the exchange-specific history services that FindHistoryService searches.
    /// </summary>
    private readonly IUserTradeHistoryServiceFactory _historyFactory;
    private readonly IClosedPnlServiceFactory? _closedPnlFactory;
    private readonly ILogger<GetCompletedTradesForChartUseCase> _logger;

    public GetCompletedTradesForChartUseCase(
        IUserTradeHistoryServiceFactory historyFactory,
        ILogger<GetCompletedTradesForChartUseCase> logger,
        IClosedPnlServiceFactory? closedPnlFactory = null)
    {
        _historyFactory = historyFactory;
        _logger = logger;
        _closedPnlFactory = closedPnlFactory;
    }

    /// <summary>
    /// 특정 심볼의 체결 내역과 차트 표시용 Completed Trade 스냅샷을 가져옵니다.
    /// </summary>
    public async Task<ChartTradesPayload> LoadFillsAndTradesSnapshot(
        string exchangeId,
        MarketType marketType,
        string symbol,
        CancellationToken ct = default)
    {
        // The lookup matches both market type and exchange id. A null result means no registered
        // service matches, and the call ends with an empty payload rather than an error.
        var service = FindHistoryService(exchangeId, marketType);
        if (service == null)
        {
            _logger.LogDebug("LoadFillsAndTradesSnapshot: 거래소 {Exchange} {MarketType} 서비스 없음", exchangeId, marketType);
            return CreateEmptyPayload();
        }

        try
        {
            // Requests at most 500 fills. The token is not passed in, so cancellation is only
            // observed after this call returns, at the next line.
            var trades = await service.GetTradeHistory(symbol, limit: 500);
            ct.ThrowIfCancellationRequested();

            if (trades.Count == 0)
                return CreateEmptyPayload();

            // 현물인 경우 개별 체결 데이터만 반환
            if (marketType == MarketType.Spot)
            {
                // Holds one slot per fill, as in the futures case. Every slot is -1 because there
                // are no completed trades to point at; for example, 3 fills give [-1, -1, -1].
                var emptyMappings = new int[trades.Count];
                Array.Fill(emptyMappings, -1);
                return new ChartTradesPayload(trades, Array.Empty<CompletedTrade>(), emptyMappings);
            }

            // This flag is passed to the aggregator with the exchange id. It is true only when
            // exchangeId equals the ExchangeIds constant, ignoring case.
            bool isBinance = IsBinanceExchange(exchangeId);
            
            // 구간별 매핑 정보를 포함한 결과 수신
            var (completedTrades, mappings) = FuturesTradeAggregator.AggregateWithMapping(
                trades, exchangeId, isBinance);

            _logger.LogInformation(
                "거래 차트 데이터 로드 완료: {Exchange} {MarketType} {Symbol}, 원본체결 {FillCount}건 → 왕복거래 {TradeCount}건 (매핑 완료)",
                exchangeId, marketType, symbol, trades.Count, completedTrades.Count);

            return new ChartTradesPayload(trades, completedTrades, mappings);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the general handler below cannot turn cancellation into an empty
            // payload.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "LoadFillsAndTradesSnapshot 실패 {Exchange} {MarketType} {Symbol}",
                exchangeId, marketType, symbol);
            return CreateEmptyPayload();
        }
    }

    /// <summary>
    /// All three collections are empty, including the mapping array, so its length still matches
    /// the fill count of zero.
    /// </summary>
    private static ChartTradesPayload CreateEmptyPayload()
    {
        return new ChartTradesPayload(
            Array.Empty<IUserTrade>(),
            Array.Empty<CompletedTrade>(),
            Array.Empty<int>());
    }

    private IUserTradeHistoryService? FindHistoryService(string exchangeId, MarketType marketType)
    {
        // Returns the first service, in the factory's order, whose market type matches and whose
        // exchange id matches ignoring case. For example, an id of "ex" selects a service that
        // reports "EX".
        foreach (var svc in _historyFactory.GetAvailableServices())
        {
            if (svc.MarketType == marketType &&
                string.Equals(svc.ExchangeId, exchangeId, StringComparison.OrdinalIgnoreCase))
                return svc;
        }
        return null;
    }

    private static bool IsBinanceExchange(string exchangeId) =>
        string.Equals(exchangeId, ExchangeIds.Binance, StringComparison.OrdinalIgnoreCase);
}
