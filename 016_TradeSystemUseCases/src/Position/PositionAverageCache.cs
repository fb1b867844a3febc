using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;

namespace TradeSystem.UseCases.Position;

/// <summary>
/// 포지션 평균가(현재 손익분기점)의 in-memory 캐시.
///
/// - 한 (거래소, 마켓, 종목, 방식) 계산이 끝나면 결과를 캐시하고 UI에 알림.
/// - 포지션 수량이 바뀌면(Request) 다시 계산을 예약한다.
/// - 요청이 몰리면 키당 최신 요청 1건으로 합친다 — 동기화 중 요청이 밀려도
///   DB 쿼리가 포화하지 않게.
/// </summary>
public sealed class PositionAverageCache
{
    // 입력 안정화 대기 — 미실현 손익처럼 poll 주기로 값을 갱신하면 계산 중에 입력이
    // 바뀌어 결과도 흔들린다(지속 변경). 이 창 동안 Request가 다시 오면 타이머만
    // 리셋되므로, 입력이 멈춘 뒤 값으로 한 번만 계산한다.
    private const int DebounceMs = 700;

    /// <summary>
    /// Returns the cached result only when the stored side (sign of quantity) matches positionSide,
    /// so a long result is never shown for a short position; null otherwise.
    /// </summary>
    public PositionAverageResult? Get(string exchangeId, MarketType market, string symbol,
        AverageCostMethod method, int positionSide)
    {
        var key = BuildKey(exchangeId, market, symbol, method);
        lock (_lock)
            return _cache.TryGetValue(key, out var entry) && entry.Side == positionSide
                ? entry.Result : null;
    }

    /// <summary>가격 설정/제거·EA 포지션 갱신 등으로 입력이 바뀐 종목의 캐시·요청을 폐기.</summary>
    public void Invalidate(string exchangeId, MarketType market, string symbol)
    {
        lock (_lock)
        {
            foreach (AverageCostMethod method in Enum.GetValues<AverageCostMethod>())
            {
                var key = BuildKey(exchangeId, market, symbol, method);
                _cache.Remove(key);
                _pending.Remove(key);
                // Bumping the generation makes any compute already in flight for this key fail the
                // check in Complete, so its result is discarded instead of restoring a removed
                // entry.
                _gen[key] = _gen.TryGetValue(key, out var g) ? g + 1 : 1;
                // The timer is stopped, not disposed, so a later Request reuses it; with the
                // pending snapshot removed, a stray fire finds nothing and returns.
                if (_debounce.TryGetValue(key, out var timer))
                    timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }
    }

    /// <summary>
    /// 포지션 수량이 바뀌었을 때 호출 — 해당 종목의 다시 계산을 예약.
    /// 실제 계산은 약간의 조용한 기간(Debounce) 뒤에 시작 — 계산이 도는 중에
    /// 미실현 평가 등으로 입력이 바뀌어도 시작 시점의 값으로 한 번만 계산해
    /// 결과가 흔들리지 않는다.
    /// </summary>
    public void Request(string exchangeId, MarketType market, string symbol,
        string baseAsset, AverageCostMethod method, decimal positionQty, decimal contractSize = 1m)
    {
        // A method outside the defined ones means no costing, so nothing is scheduled and no timer is created.
        if (!Enum.IsDefined(method))
            return;

        var key = BuildKey(exchangeId, market, symbol, method);
        lock (_lock)
        {
            // 가장 최근 요청의 입력을 잡아둔다 — 타이머가 발화하면 이 스냅샷으로 계산한다.
            _pending[key] = new Pending(exchangeId, market, symbol, baseAsset, method, positionQty, contractSize);
            // One timer per key is created lazily and kept for reuse; repeated requests only reset
            // it.
            if (!_debounce.TryGetValue(key, out var timer))
            {
                timer = new Timer(_ => _ = Fire(key), null, Timeout.Infinite, Timeout.Infinite);
                _debounce[key] = timer;
            }
            // 타이머를 다시 감 = 입력이 들어옴 → 조용해진 뒤 DebounceMs 후 발화.
            timer.Change(DebounceMs, Timeout.Infinite);
        }
    }

    /// <summary>
    /// 현재값으로 즉시 계산해 캐시에 넣는다 — 체결 반영 등 "사용자 조작 직후"
    /// 표시가 바로 따라와야 할 때. Request의 Debounce 타이머를 거치지 않아 고아 타이머가
    /// 남지 않고, 호출부에 PositionAverageResult를 바로 돌려준다(UI가 Updated 구독 없이
    /// 같은 호출 체인에서 직접 받아 그릴 수 있게 — 이벤트 구독 시점/스레드 문제 회피).
    /// </summary>
    public async Task<PositionAverageResult?> ComputeNow(string exchangeId, MarketType market,
        string symbol, string baseAsset, AverageCostMethod method, decimal positionQty,
        decimal contractSize = 1m)
    {
        if (!Enum.IsDefined(method))
            return null;

        var key = BuildKey(exchangeId, market, symbol, method);
        int gen;
        lock (_lock)
        {
            // Taking a new generation here supersedes any debounced compute already running, so
            // the later of the two completions cannot overwrite this result.
            gen = _gen.TryGetValue(key, out var g) ? g + 1 : 1;
            _gen[key] = gen;
        }

        var result = await SafeCompute(exchangeId, market, symbol, baseAsset, method,
            positionQty, contractSize);
        // Side comes from the sign of the signed quantity: 5 gives 1, -5 gives -1, 0 gives 0.
        Complete(key, gen, Math.Sign(positionQty), result);
        return result;
    }

    private async Task Fire(string key)
    {
        Pending pending;
        int gen;
        lock (_lock)
        {
            // Missing when Invalidate ran after the timer was armed; nothing is computed then.
            if (!_pending.TryGetValue(key, out var p))
                return;
            pending = p;
            // The pending snapshot is left in place, so a later fire without a new Request
            // recomputes with the same inputs.
            gen = _gen.TryGetValue(key, out var g) ? g + 1 : 1;
            _gen[key] = gen;
        }

        var result = await SafeCompute(pending.ExchangeId, pending.Market, pending.Symbol,
            pending.BaseAsset, pending.Method, pending.PositionQty, pending.ContractSize);
        Complete(key, gen, Math.Sign(pending.PositionQty), result);
    }

    private void Complete(string key, int gen, int side, PositionAverageResult? result)
    {
        lock (_lock)
        {
            // 계산 도중 Invalidate가 왔으면 생성 번호가 바뀌므로 낡은 결과를 버린다.
            if (!_gen.TryGetValue(key, out var currentGen) || currentGen != gen)
                return;

            // A failed compute drops the entry rather than keeping a value that may be stale.
            if (result == null)
            {
                _cache.Remove(key);
            }
            else if (result.IsComplete)
            {
                // 완성 결과는 그대로 보관·표시한다.
                _cache[key] = new Entry(result, side);
            }
            else if (!_cache.TryGetValue(key, out var existing) || !existing.Result.IsComplete || existing.Side != side)
            {
                // 이 종목 캐시가 없거나 이전 방향이었으면 부분값으로라도 채운다.
                // 같은 방향의 완성 캐시는 부분값이 덮어쓰지 않는다.
                _cache[key] = new Entry(result, side);
            }
        }

        // Raised outside the lock so handlers can call Get without deadlocking; it also fires when
        // the entry was removed, and not when the result was discarded as stale.
        Updated?.Invoke(key);
    }

    /// <summary>
    /// 평균가 계산 — 실패하면 경고 로그만 남기고 null을 돌려준다.
    /// </summary>
    private async Task<PositionAverageResult?> SafeCompute(string exchangeId,
        MarketType market, string symbol, string baseAsset, AverageCostMethod method,
        decimal positionQty, decimal contractSize)
    {
        try
        {
            // The use case receives the absolute quantity; direction is tracked only through the
            // side stored with the entry.
            return await _useCase.Compute(exchangeId, market, symbol, baseAsset, method,
                Math.Abs(positionQty), contractSize, default);
        }
        catch (Exception ex)
        {
            // Exceptions are swallowed so a fire from the timer callback never faults unobserved;
            // callers see null.
            _logger.LogWarning(ex, "평균가 계산 실패 — {Key}", BuildKey(exchangeId, market, symbol, method));
            return null;
        }
    }

    public static string BuildKey(string exchangeId, MarketType market, string symbol, AverageCostMethod method)
        => $"{exchangeId}_{market}_{symbol}_{method}";

    private readonly ComputePositionAverageUseCase _useCase;
    private readonly ILogger<PositionAverageCache> _logger;
    private readonly object _lock = new();
    // Debounce 타이머는 키별 1개를 계속 재사용한다 — 사전이 쥐고 있어 GC로 사라지지 않는다.
    private readonly Dictionary<string, Entry> _cache = new();
    private readonly Dictionary<string, Timer> _debounce = new();
    private readonly Dictionary<string, int> _gen = new();
    private readonly Dictionary<string, Pending> _pending = new();

    public event Action<string>? Updated;

    public PositionAverageCache(ComputePositionAverageUseCase useCase, ILogger<PositionAverageCache> logger)
    {
        _useCase = useCase;
        _logger = logger;
    }

    private sealed record Entry(PositionAverageResult Result, int Side);

    private sealed record Pending(string ExchangeId, MarketType Market, string Symbol,
        string BaseAsset, AverageCostMethod Method, decimal PositionQty, decimal ContractSize);
}
