namespace TradeSystem.UseCases.Clusters;

using TradeSystem.Core.Market;

/// <summary>
/// ローリングウィンドウ方式の Trade リングバッファ。
/// 直近 Retention 分間の Trade を時刻順に保持する。
/// 既定値は Retention=24h、MaxCount=500,000。
/// スレッドセーフ: 全操作は内部ロックで保護。
/// </summary>
public sealed class TradeRingBuffer
{
    /// <summary>
    /// LinkedList gives O(1) removal from the front, which Prune relies on when trimming the oldest
    /// trades.
    /// </summary>
    private readonly LinkedList<Trade> _buffer = new();
    private readonly object _lock = new();
    private readonly TimeSpan _retention;
    private readonly int _maxCount;

    /// <param name="retention">リングバッファに保持する最大期間（デフォルト: 24時間）</param>
    /// <param name="maxCount">リングバッファに保持する最大件数（デフォルト: 500,000件）</param>
    public TradeRingBuffer(TimeSpan? retention = null, int maxCount = 500_000)
    {
        _retention = retention ?? TimeSpan.FromHours(24);
        _maxCount = maxCount;
    }

    /// <summary>現在の件数</summary>
    public int Count
    {
        get { lock (_lock) return _buffer.Count; }
    }

    /// <summary>
    /// リングバッファに Trade を追加する。
    /// 追加後に Retention 超過の古いデータと MaxCount 超過分を削除する。
    /// </summary>
    public void Add(Trade trade)
    {
        if (trade == null) return;
        lock (_lock)
        {
            _buffer.AddLast(trade);
            // Pruning is measured from the newest trade's time, not the wall clock, so an idle
            // buffer keeps its old trades until the next Add.
            Prune(trade.TradeTime);
        }
    }

    /// <summary>
    /// 初期ロード時に一括追加する（追加後、Retention を超えた古いデータは削除）。
    /// trades は時刻昇順でソート済みであることを前提とする。
    /// </summary>
    public void LoadBulk(IReadOnlyList<Trade> trades)
    {
        if (trades == null || trades.Count == 0) return;
        lock (_lock)
        {
            // Trades are appended after any existing entries without merging, so a bulk load older
            // than the current contents breaks the time order that Prune assumes.
            foreach (var t in trades) _buffer.AddLast(t);
            var latest = trades[trades.Count - 1].TradeTime;
            Prune(latest);
        }
    }

    /// <summary>
    /// 現在のバッファを読み取り専用リストのスナップショットで返す。
    /// 全 Trade を返す（フィルタリングしない）。
    /// </summary>
    public IReadOnlyList<Trade> Snapshot()
    {
        lock (_lock)
        {
            if (_buffer.Count == 0) return Array.Empty<Trade>();
            var arr = new Trade[_buffer.Count];
            var i = 0;
            foreach (var t in _buffer) arr[i++] = t;
            return arr;
        }
    }

    /// <summary>バッファをクリアする</summary>
    public void Clear()
    {
        lock (_lock) _buffer.Clear();
    }

    /// <summary>
    /// Retention を超えた古い Trade を削除する。
    /// MaxCount の上限も同時に適用する。
    /// </summary>
    private void Prune(DateTimeOffset latest)
    {
        var cutoff = latest - _retention;
        // This loop stops at the first trade that is not expired, so out-of-order older trades
        // further back survive the cutoff.
        while (_buffer.First is not null && _buffer.First.Value.TradeTime < cutoff)
            _buffer.RemoveFirst();
        // The count limit is applied after the time limit; with maxCount 0 or less every trade is
        // removed, including the one just added.
        while (_buffer.Count > _maxCount)
            _buffer.RemoveFirst();
    }
}
