using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.Common.Spot.Position;

/// <summary>
/// 현물 거래에서 FIFO 방식으로 평균 매수가를 추적하는 포지션 관리자
/// Futures의 EntryPrice와 동일한 개념으로 현물 보유에 대한 평균 매수가 계산
/// </summary>
public sealed class SpotPositionTracker
{
    private readonly string _symbol;
    private readonly string _baseAsset;
    private readonly string _quoteAsset;
    private readonly ILogger _logger;
    /// <summary>
    /// Every mutable field, including the trade ID set, is read and written only under this lock.
    /// EntryPrice is re-entered while the lock is held, which Monitor allows.
    /// </summary>
    private readonly object _lock = new();

    private decimal _quantity;
    private decimal _totalCost;
    private decimal _realizedPnl;
    private bool _initialized;

    /// <summary>
    /// 처리된 거래 ID 집합 (중복 처리 방지)
    /// </summary>
    private readonly HashSet<long> _processedTradeIds = [];

    public SpotPositionTracker(string symbol, string baseAsset, string quoteAsset, ILogger logger)
    {
        _symbol = symbol ?? throw new ArgumentNullException(nameof(symbol));
        _baseAsset = baseAsset ?? throw new ArgumentNullException(nameof(baseAsset));
        _quoteAsset = quoteAsset ?? throw new ArgumentNullException(nameof(quoteAsset));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string Symbol => _symbol;

    /// <summary>
    /// 기초 자산 (예: BTC in BTCUSDT)
    /// </summary>
    public string BaseAsset => _baseAsset;

    /// <summary>
    /// 보유 수량 (기초 자산)
    /// </summary>
    public decimal Quantity
    {
        get
        {
            lock (_lock)
            {
                return _quantity;
            }
        }
    }

    /// <summary>
    /// 총 매입 비용 (수수료 포함)
    /// </summary>
    public decimal TotalCost
    {
        get
        {
            lock (_lock)
            {
                return _totalCost;
            }
        }
    }

    /// <summary>
    /// 평균 매수가 (Average Entry Price)
    /// Position이 있을 때만 의미 있는 값
    /// </summary>
    public decimal EntryPrice
    {
        get
        {
            lock (_lock)
            {
                // An empty position returns 0 instead of dividing by zero.
                return _quantity > 0 ? _totalCost / _quantity : 0;
            }
        }
    }

    /// <summary>
    /// 실현 손익 (매도 시 평균가 대비 차익)
    /// </summary>
    public decimal RealizedPnl
    {
        get
        {
            lock (_lock)
            {
                return _realizedPnl;
            }
        }
    }

    /// <summary>
    /// 포지션 보유 여부
    /// </summary>
    public bool HasPosition
    {
        get
        {
            lock (_lock)
            {
                return _quantity > 0;
            }
        }
    }

    /// <summary>
    /// 초기화 완료 여부 (거래내역 로드 완료 후 true)
    /// </summary>
    public bool IsInitialized
    {
        get
        {
            lock (_lock)
            {
                return _initialized;
            }
        }
    }

    /// <summary>
    /// 거래내역 목록으로부터 초기화
    /// 시간순 정렬된 거래내역을 FIFO 방식으로 처리하여 현재 포지션 계산
    /// </summary>
    public void InitializeFromTrades(IEnumerable<IUserTrade> trades)
    {
        lock (_lock)
        {
            // State is cleared before replay. Trades must be in time order, because each sell is
            // costed at the average in force at that moment.
            _quantity = 0;
            _totalCost = 0;
            _realizedPnl = 0;
            _processedTradeIds.Clear();

            foreach (var trade in trades)
            {
                // Trades with an ID of zero or below are never recorded, so they are never treated
                // as duplicates.
                if (trade.TradeId > 0)
                {
                    _processedTradeIds.Add(trade.TradeId);
                }

                ApplyTrade(trade);
            }

            _initialized = true;

            _logger.LogInformation(
                "[PosTracker] {Symbol}: Initialized from trades | " +
                "Qty={Qty:F8}, AvgPrice={AvgPrice:F2}, RealizedPnL={RealizedPnl:F4}",
                _symbol, _quantity, EntryPrice, _realizedPnl);
        }
    }

    /// <summary>
    /// 실시간 체결 처리 (중복 처리 안전 장치 포함)
    /// </summary>
    /// <returns>처리 여부 (중복이면 false)</returns>
    public bool ProcessTrade(IUserTrade trade)
    {
        lock (_lock)
        {
            // HashSet.Add returns false for an ID already seen, whether it came from
            // initialization or from live processing.
            if (trade.TradeId > 0 && !_processedTradeIds.Add(trade.TradeId))
            {
                _logger.LogDebug("[PosTracker] {Symbol}: Skipping duplicate trade {TradeId}",
                    _symbol, trade.TradeId);
                return false;
            }

            ApplyTrade(trade);
            return true;
        }
    }

    /// <summary>
    /// 미실현 손익 계산
    /// </summary>
    /// <param name="currentPrice">현재가</param>
    /// <returns>(현재가 - 평균가) × 보유수량</returns>
    public decimal CalculateUnrealizedPnl(decimal currentPrice)
    {
        lock (_lock)
        {
            if (_quantity <= 0) return 0;

            var avgPrice = _totalCost / _quantity;
            // For example, quantity 2 with total cost 60000 gives an average of 30000. At price
            // 31000 this returns (31000 - 30000) × 2 = 2000.
            return (currentPrice - avgPrice) * _quantity;
        }
    }

    /// <summary>
    /// 실제 잔고와 동기화 검증
    /// IBalance와 오차가 있으면 보정 로그 및 보정 수행
    /// </summary>
    public void SyncWithBalance(decimal actualBalance)
    {
        lock (_lock)
        {
            var tolerance = 0.00000001m; // 소수점 8자리 허용 오차
            // Differences up to 1e-8 are ignored so rounding noise does not trigger an adjustment.
            if (Math.Abs(_quantity - actualBalance) > tolerance)
            {
                _logger.LogWarning(
                    "[PosTracker] {Symbol}: Position mismatch. Tracker={TrackerQty}, Actual={ActualQty}. Adjusting tracker.",
                    _symbol, _quantity, actualBalance);

                // Extra units are priced at the current average, which leaves the average
                // unchanged. For example, quantity 1 with cost 30000 and an actual balance of 1.5
                // gives cost 45000, still an average of 30000.
                if (actualBalance > _quantity && _quantity > 0)
                {
                    // 차이만큼 평단가 가중평균으로 보정 (근사치)
                    // (새로 입금/이전된 자산은 현재 트래커 평단가에 매수한 것으로 간주)
                    var additionalQty = actualBalance - _quantity;
                    var currentAvgPrice = _totalCost / _quantity;
                    _totalCost += additionalQty * currentAvgPrice;
                    _quantity = actualBalance;
                }
                else if (actualBalance < _quantity)
                {
                    // 수수료 등에 의해 차감된 경우 비율에 따라 총원가 축소
                    if (_quantity > 0)
                    {
                        // Scaling cost by the ratio keeps the average. For example, quantity 2
                        // with cost 60000 and an actual balance of 1.5 gives ratio 0.75, cost
                        // 45000 and average 30000.
                        var ratio = actualBalance / _quantity;
                        _totalCost *= ratio;
                    }
                    _quantity = actualBalance;
                }
                else
                {
                    // 트래커에 보유 수량이 없던 경우 (원가 정보 없음)
                    _quantity = actualBalance;
                    // Reached when the tracker held nothing. Without a known cost the entry price
                    // then reads as 0.
                    _totalCost = 0;
                }
            }
        }
    }

    /// <summary>
    /// 상태 초기화
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            _quantity = 0;
            _totalCost = 0;
            _realizedPnl = 0;
            _processedTradeIds.Clear();
            _initialized = false;
        }
    }

    /// <summary>
    /// 단일 거래 처리 (FIFO 로직)
    /// </summary>
    private void ApplyTrade(IUserTrade trade)
    {
        var oldQty = _quantity;
        var oldAvg = _quantity > 0 ? _totalCost / _quantity : 0;

        var commission = trade.Commission;
        var netQty = trade.Quantity;

        // A commission paid in the base asset reduces the units received on a buy and the units
        // counted on a sell. For example, buying 1 at 30000 with a 0.001 base fee gives quantity
        // 0.999, cost 30000 and an average of about 30030.03.
        if (string.Equals(trade.CommissionAsset, _baseAsset, StringComparison.OrdinalIgnoreCase))
        {
            netQty -= commission;
        }

        // Cost uses the gross quantity. A commission paid in the quote asset is added to cost,
        // which raises the average entry price.
        var cost = trade.Price * trade.Quantity;

        if (!string.IsNullOrEmpty(_quoteAsset) && string.Equals(trade.CommissionAsset, _quoteAsset, StringComparison.OrdinalIgnoreCase))
        {
            cost += commission;
        }

        // Any side other than Buy is treated as a sell.
        if (trade.Side == OrderSide.Buy)
        {
            _quantity += netQty;
            _totalCost += cost;

            var newAvg = _quantity > 0 ? _totalCost / _quantity : 0;

            _logger.LogInformation(
                "[PosTracker] {Symbol}: BUY {Qty:F8} @ {Price:F2} " +
                "(net={NetQty:F8}, cost={Cost:F4}, comm={Comm:F8} {CommAsset}) | " +
                "Qty: {OldQty:F8} → {NewQty:F8}, AvgPrice: {OldAvg:F2} → {NewAvg:F2}",
                _symbol, trade.Quantity, trade.Price, netQty, cost, commission, trade.CommissionAsset, oldQty, _quantity, oldAvg, newAvg);

            _logger.LogDebug(
                "[PosTracker] {Symbol}: AvgPrice calculated. " +
                "Qty={Qty}, Price={Price}, OldAvg={OldAvg}, NewAvg={NewAvg}, " +
                "OldPos={OldPos}, NewPos={NewPos}, TotalCost={TotalCost}",
                _symbol, trade.Quantity, trade.Price, oldAvg, newAvg, oldQty, _quantity, _totalCost);
        }
        else
        {
            if (_quantity > 0)
            {
                var avgPrice = _totalCost / _quantity;
                // A sale larger than the holdings is capped at the holdings, and the excess
                // affects neither profit nor cost.
                var soldQty = Math.Min(netQty, _quantity);

                var proceeds = trade.Price * soldQty;
                var costOfSold = avgPrice * soldQty;
                var pnl = proceeds - costOfSold;
                _realizedPnl += pnl;

                // Cost is removed at the average price, so sells never change the average. For
                // example, with 2 held at cost 60000, selling 0.5 at 32000 gives profit 1000 and
                // leaves 1.5 at cost 45000.
                _totalCost -= costOfSold;
                _quantity -= soldQty;

                // Leftover dust below 1e-8 is cleared along with its cost, so no tiny remainder is
                // left with a distorted average.
                if (_quantity < 0.00000001m)
                {
                    _quantity = 0;
                    _totalCost = 0;
                }

                var newAvg = _quantity > 0 ? _totalCost / _quantity : 0;

                _logger.LogInformation(
                    "[PosTracker] {Symbol}: SELL {Qty:F8} @ {Price:F2} (sold={SoldQty:F8}) | " +
                    "Proceeds={Proceeds:F4}, CostOfSold={CostOfSold:F4}, " +
                    "RealizedPnL={RealizedPnl:F4} | " +
                    "Qty: {OldQty:F8} → {NewQty:F8}, AvgPrice: {OldAvg:F2} → {NewAvg:F2}, " +
                    "TotalRealizedPnL={TotalPnl:F4}",
                    _symbol, trade.Quantity, trade.Price, soldQty, proceeds, costOfSold, pnl, oldQty, _quantity, oldAvg, newAvg, _realizedPnl);

                _logger.LogDebug(
                    "[PosTracker] {Symbol}: RealizedPnL calculated. " +
                    "Qty={Qty}, SellPrice={SellPrice}, OldAvg={OldAvg}, NewAvg={NewAvg}, " +
                    "OldPos={OldPos}, NewPos={NewPos}, PnL={PnL}",
                    _symbol, soldQty, trade.Price, oldAvg, newAvg, oldQty, _quantity, pnl);
            }
            else
            {
                _logger.LogWarning(
                    "[PosTracker] {Symbol}: SELL {Qty:F8} @ {Price:F2} but Qty=0. " +
                    "Possible missed buy trades. RealizedPnL calculation skipped.",
                    _symbol, trade.Quantity, trade.Price);
            }
        }
    }
}
