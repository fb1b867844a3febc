namespace TradeSystem.UseCases.Clusters;

/// <summary>
/// 공유 REST 요청경로의 제한 실행기 — 동시 요청 수 한도와 최소 요청 간격을 지킨다.
/// <para>비유: 공유 매표소(동시 한도) + 창구 간격(최소 요청 간격).</para>
/// </summary>
public sealed class RestThrottle
{
    public static readonly RestThrottle Shared = new(
        maxConcurrent: 3,
        minGapMs: 60);

    private readonly SemaphoreSlim _gate;
    private readonly int _minGapMs;
    private long _lastGrantTicks;
    private readonly object _gapLock = new();

    public RestThrottle(int maxConcurrent, int minGapMs)
    {
        _gate = new SemaphoreSlim(Math.Max(1, maxConcurrent));
        _minGapMs = Math.Max(0, minGapMs);
    }

    /// <summary>제한 슬롯을 얻은 뒤 <paramref name="request"/>를 실행한다(완료까지 슬롯 보유).</summary>
    public async Task<T> Run<T>(Func<Task<T>> request)
    {
        // The slot is held through pacing and the whole request, so at most three requests from
        // the shared path are in flight together.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await PaceAsync().ConfigureAwait(false);
            return await request().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task PaceAsync()
    {
        if (_minGapMs == 0) return;
        int waitMs;
        var now = Environment.TickCount64;
        lock (_gapLock)
        {
            var since = now - _lastGrantTicks;
            // Zero marks that no request has been granted yet, so the first request never waits.
            waitMs = _lastGrantTicks != 0 && since < _minGapMs ? (int)(_minGapMs - since) : 0;
            // Reserving the grant time as now plus wait spaces concurrent callers in series: with
            // a 60 ms gap, three callers at the same instant wait 0, 60 and 120 ms.
            _lastGrantTicks = now + waitMs; // 다음 허가 시각을 예약(직렬 간격 보장)
        }
        if (waitMs > 0) await Task.Delay(waitMs).ConfigureAwait(false);
    }
}
