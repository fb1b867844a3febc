using TradeSystem.Core.Account;

namespace TradeSystem.Services.Common.Spot.Position;

/// <summary>
/// 현물 포지션 정보 (IPosition 구현체)
/// Futures의 PositionAmt에 대응하도록 설계
/// UI 추상화 지원: Spot UI에서도 포지션 인터페이스 사용 가능
/// </summary>
public sealed class SpotPosition : IPosition
{
    private readonly string _symbol;
    private readonly decimal _entryPrice;
    private readonly decimal _positionAmt;
    private readonly decimal _unrealizedProfit;

    /// <summary>
    /// 포지션 심볼 (예: BTCUSDT)
    /// </summary>
    public string Symbol => _symbol;

    /// <summary>
    /// 평균 진입가
    /// </summary>
    public decimal EntryPrice => _entryPrice;

    /// <summary>
    /// 포지션 수량
    /// </summary>
    public decimal PositionAmt => _positionAmt;

    /// <summary>
    /// 미실현 손익 (현재가 기준 계산 필요)
    /// </summary>
    public decimal UnrealizedProfit => _unrealizedProfit;

    /// <summary>
    /// 포지션 존재 여부 (BTC 잔고 > 0)
    /// </summary>
    public bool HasPosition => PositionAmt > 0;

    public SpotPosition(
        string symbol,
        decimal entryPrice,
        decimal positionAmt,
        decimal unrealizedProfit)
    {
        // Only the symbol is validated. Prices and amounts are stored as given, including zero or
        // negative values.
        _symbol = symbol ?? throw new ArgumentNullException(nameof(symbol));
        _entryPrice = entryPrice;
        _positionAmt = positionAmt;
        _unrealizedProfit = unrealizedProfit;
    }

    /// <summary>
    /// SpotPositionTracker로부터 생성
    /// </summary>
    public static SpotPosition FromTracker(SpotPositionTracker tracker, decimal currentPrice)
    {
        // Each tracker property takes the lock separately. Values read here can come from
        // different moments if a trade is processed in between.
        var unrealizedPnl = tracker.CalculateUnrealizedPnl(currentPrice);

        return new SpotPosition(
            symbol: tracker.Symbol,
            entryPrice: tracker.EntryPrice,
            positionAmt: tracker.Quantity,
            unrealizedProfit: unrealizedPnl
        );
    }

    /// <summary>
    /// 빈 포지션 생성 (포지션 없음)
    /// </summary>
    public static SpotPosition Empty(string symbol)
    {
        // All zero values make HasPosition false and report no profit.
        return new SpotPosition(
            symbol: symbol,
            entryPrice: 0,
            positionAmt: 0,
            unrealizedProfit: 0
        );
    }
}
