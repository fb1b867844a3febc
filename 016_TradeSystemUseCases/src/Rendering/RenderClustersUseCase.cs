/*
 * Wraps a factory-made cluster renderer and its context in a session that also keeps a rolling
 * window of chart intervals for rendering. AddCluster and SetCapacity/Clear change the window
 * under a write lock, and ToRenderData reads it under a read lock. The newest cluster stays
 * pending and uncommitted, so repeated updates for the same time interval replace it rather than
 * append. A pending cluster is converted and committed only when one for a different interval
 * arrives. A cached largest level volume over committed intervals avoids rescanning every interval
 * each frame.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Render.Abstractions.Cluster;
using Render.Abstractions.Cluster.Models;
using TradeSystem.Core.Cluster;

namespace TradeSystem.UseCases.Rendering;

/// <summary>
/// эБ┤ыЯмьКдэД░ ьлМьШИ ыаМыНФызБ UseCase
/// Cluster Chart Render UseCase.
///
/// <para><b>ыаИьЭ┤ьЦ┤</b>: Core.UseCases (ыаМыНФызБ ьДЬы╣ДьКд ыаИьЭ┤ьЦ┤)</para>
/// <para><b>ьЭШьб┤ьД▒</b>: Render.Abstractions (ьЭ╕эД░эОШьЭ┤ьКд)</para>
///
/// <para><b>ць░ъ▓░ ы░йьЛЭ</b>:</para>
/// <list type="bullet">
/// <item>Constructor Injection (ъ│╡ьЛЭ DI эМиэД┤)</item>
/// <item>IClusterRenderFactory call (эМйэЖаыжм эСЬьдА ыйФьДЬыУЬ ьВмьЪй)</item>
/// </list>
///
/// <para><b>ъ┤Аыжм ыМАьГБ</b>: IClusterRenderer ьЭ╕ьКдэД┤ьКд ьзБьаС ьЖМьЬа ьХИэХи
/// - (Microsoft эМиэД┤ ьдАьИШ)</para>
/// </summary>
public sealed class RenderClustersUseCase
{
    private readonly IClusterRenderFactory _renderFactory;
    private readonly ILogger<RenderClustersUseCase> _logger;

    public RenderClustersUseCase(
        IClusterRenderFactory renderFactory,
        ILogger<RenderClustersUseCase> logger)
    {
        _renderFactory = renderFactory;
        _logger = logger;
    }

    public ClusterRenderSession CreateRenderSession()
    {
        _logger.LogDebug("CreateRenderSession called");

        // The factory returns both objects together, and the session owns them from here on,
        // disposing both in Dispose.
        var (renderer, context) = _renderFactory.CreateRenderer();
        return new ClusterRenderSession(renderer, context);
    }
}

public sealed class ClusterRenderSession : IDisposable
{
    private const int DefaultCapacity = 50;

    private readonly IClusterRenderer _renderer;
    private readonly IClusterRenderContext _context;
    private bool _disposed;
    /// <summary>
    /// Together with the pending cluster, the window shows at most this many intervals. Committed
    /// intervals top out at _capacity - 1.
    /// </summary>
    private int _capacity = DefaultCapacity;
    private BoundedList<ClusterRenderInterval> _renderIntervals = new(DefaultCapacity);
    /// <summary>
    /// Parallel to _renderIntervals by position: entry i is the largest buy+sell level volume of
    /// interval i, so evicting the oldest interval also evicts its maximum.
    /// </summary>
    private BoundedList<decimal> _intervalMaxVolumes = new(DefaultCapacity);
    /// <summary>
    /// Covers committed intervals only; the pending cluster's maximum is folded in per call in
    /// ToRenderData.
    /// </summary>
    private decimal _cachedMaxClusterVolume;
    private ClusterData? _pendingUpdate;
    private decimal _currentBaseTickSize;

    private readonly System.Threading.ReaderWriterLockSlim _renderLock = new();

    public ClusterRenderSession(IClusterRenderer renderer, IClusterRenderContext context)
    {
        _renderer = renderer;
        _context = context;
    }

    public IClusterRenderer Renderer => _renderer;
    public IClusterRenderContext Context => _context;

    public int VisibleIntervalCount { get; set; } = 10;

    public void Initialize(Render.Abstractions.Common.Models.RenderArea area, ClusterRenderSettings settings) => _renderer.Initialize(area, settings);

    public void SetBaseTickSize(decimal baseTickSize) => _currentBaseTickSize = baseTickSize;

    public void AddCluster(ClusterData clusterData)
    {
        _renderLock.EnterWriteLock();
        try
        {
            if (_pendingUpdate != null)
            {
                // Same start and end means a newer snapshot of the in-progress interval. It
                // replaces the pending one only if its summed volume is not smaller, so a
                // lower-volume update for the same interval is dropped.
                if (_pendingUpdate.TimeInterval.Start == clusterData.TimeInterval.Start &&
                    _pendingUpdate.TimeInterval.End == clusterData.TimeInterval.End)
                {
                    var oldSum = CalculateVolumeSum(_pendingUpdate);
                    var newSum = CalculateVolumeSum(clusterData);
                    if (newSum >= oldSum)
                        _pendingUpdate = clusterData;
                    return;
                }
                // A different interval closes the previous one, which is converted once and frozen
                // into the buffer.
                CommitPendingToBuffer();
            }

            _pendingUpdate = clusterData;

            // After the commit the count can reach _capacity, and the +1 reserves room for the new
            // pending cluster. With capacity 50 and 49 committed, the commit makes 50, then 51 >
            // 50 evicts the oldest, leaving 49 plus pending. This also keeps BoundedList.Add from
            // ever writing past a full buffer.
            if (_renderIntervals.Count + 1 > _capacity)
            {
                var removedMax = _intervalMaxVolumes[0];
                _renderIntervals.RemoveFirst();
                _intervalMaxVolumes.RemoveFirst();

                // Only evicting an interval that held the cached maximum can lower it. In that
                // case the rescan finds the new largest value among those left.
                if (removedMax >= _cachedMaxClusterVolume)
                    RecalculateMaxClusterVolume();
            }
        }
        finally
        {
            _renderLock.ExitWriteLock();
        }
    }

    public ClusterRenderData ToRenderData()
    {
        // Acquire read lock to ensure thread-safe access to _renderIntervals
        // This prevents race condition if AddCluster is called from another thread
        _renderLock.EnterReadLock();
        try
        {
            bool hasCommittedData = _renderIntervals.Count > 0;
            bool hasPendingData = _pendingUpdate != null;

            if (!hasCommittedData && !hasPendingData)
            {
                return ClusterRenderData.Empty();
            }

            // Committed intervals are already converted and are copied as-is. Only the pending
            // cluster is converted on each call, so its latest replacement always shows.
            int count = _renderIntervals.Count + (hasPendingData ? 1 : 0);
            var intervals = new List<ClusterRenderInterval>(count);
            var dataMaxVolume = _cachedMaxClusterVolume;

            for (int i = 0; i < _renderIntervals.Count; i++)
            {
                intervals.Add(_renderIntervals[i]);
            }

            if (hasPendingData)
            {
                var pendingInterval = ConvertToRenderInterval(_pendingUpdate!, out var pendingMax);
                intervals.Add(pendingInterval);
                // The reported maximum is the larger of the committed cache and the pending
                // interval's own maximum. This field is not updated from pending data.
                if (pendingMax > dataMaxVolume) dataMaxVolume = pendingMax;
            }

            // The base tick size set through SetBaseTickSize is passed along unchanged with every
            // result.
            return new ClusterRenderData(intervals, dataMaxVolume, DateTimeOffset.Now, _currentBaseTickSize);
        }
        finally
        {
            _renderLock.ExitReadLock();
        }
    }

    public void Update(ClusterRenderData data) => _renderer.Update(data);

    public void UpdateWithoutRender(ClusterRenderData data) => _renderer.UpdateWithoutRender(data);

    public void Render() => _renderer.Render();

    public void Resize(Render.Abstractions.Common.Models.RenderArea newArea) => _renderer.Resize(newArea);

    public void UpdateSettings(ClusterRenderSettings settings) => _renderer.UpdateSettings(settings);

    public void SyncWithPrices(Func<decimal, int?> priceToYProvider, int scrollOffset, decimal effectiveTickSize)
        => _renderer.SyncWithPrices(priceToYProvider, scrollOffset, effectiveTickSize);

    public void Clear()
    {
        _renderLock.EnterWriteLock();
        try
        {
            _renderIntervals.Clear();
            _intervalMaxVolumes.Clear();
            _cachedMaxClusterVolume = 0m;
            _pendingUpdate = null;
        }
        finally
        {
            _renderLock.ExitWriteLock();
        }
        // The renderer is cleared after the write lock is released, so the lock guards only the
        // session's own fields.
        _renderer.Clear();
    }

    public void SetCapacity(int maxIntervals)
    {
        // Zero or negative input falls back to 50. An unchanged capacity returns early and keeps
        // the buffered data.
        if (maxIntervals <= 0) maxIntervals = DefaultCapacity;
        _renderLock.EnterWriteLock();
        try
        {
            if (_capacity == maxIntervals) return;
            _capacity = maxIntervals;
            // Changing capacity discards all committed intervals and the pending cluster rather
            // than copying them into the new buffers. Unlike Clear, it leaves the renderer
            // untouched.
            _renderIntervals = new BoundedList<ClusterRenderInterval>(maxIntervals);
            _intervalMaxVolumes = new BoundedList<decimal>(maxIntervals);
            _cachedMaxClusterVolume = 0m;
            _pendingUpdate = null;
        }
        finally
        {
            _renderLock.ExitWriteLock();
        }
    }


    public void Dispose()
    {
        // A second Dispose call returns here, so the lock, renderer and context are each disposed
        // once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _renderLock.Dispose();
        _renderer.Dispose();
        _context.Dispose();
    }

    private void CommitPendingToBuffer()
    {
        // Callers invoke this only after checking _pendingUpdate for null, and the fixed window
        // size leaves room for this Add.
        var renderInterval = ConvertToRenderInterval(_pendingUpdate!, out var intervalMax);
        _renderIntervals.Add(renderInterval);
        _intervalMaxVolumes.Add(intervalMax);
        if (intervalMax > _cachedMaxClusterVolume) _cachedMaxClusterVolume = intervalMax;
    }

    private static ClusterRenderInterval ConvertToRenderInterval(ClusterData data, out decimal maxVolume)
    {
        var clusterLevels = data.Levels;
        var levels = new List<ClusterRenderLevel>(clusterLevels.Count);
        decimal totalBuy = 0m;
        decimal totalSell = 0m;
        decimal weightedBuySum = 0m;
        decimal weightedSellSum = 0m;
        // maxVolume is the largest single-level buy+sell total. For levels (buy 3, sell 2) and
        // (buy 1, sell 6) it is 7, with totalBuy 4 and totalSell 8.
        maxVolume = 0m;

        foreach (var level in clusterLevels)
        {
            var price = level.Price.Value;
            var buyVol = level.BuyVolume.Value;
            var sellVol = level.SellVolume.Value;
            levels.Add(new ClusterRenderLevel(price, buyVol, sellVol));

            totalBuy += buyVol;
            totalSell += sellVol;
            // Price-times-volume sums go to the render interval as they are; no division happens
            // here, so an interval with no volume adds no zero divisor.
            weightedBuySum += price * buyVol;
            weightedSellSum += price * sellVol;

            var total = buyVol + sellVol;
            if (total > maxVolume) maxVolume = total;
        }

        // Converts between the core and render enum types by underlying numeric value, so their
        // members must share values.
        var direction = (Render.Abstractions.Cluster.Models.ClusterDirection)data.Direction;
        return new ClusterRenderInterval(
            data.TimeInterval.Start,
            data.TimeInterval.End,
            levels,
            direction,
            totalBuy,
            totalSell,
            weightedBuySum,
            weightedSellSum);
    }

    private void RecalculateMaxClusterVolume()
    {
        decimal max = 0m;
        for (int i = 0; i < _intervalMaxVolumes.Count; i++)
        {
            if (_intervalMaxVolumes[i] > max) max = _intervalMaxVolumes[i];
        }
        _cachedMaxClusterVolume = max;
    }

    private static decimal CalculateVolumeSum(ClusterData data)
    {
        decimal sum = 0m;
        var levels = data.Levels;
        for (int i = 0; i < levels.Count; i++)
        {
            // The sum of TotalVolume across levels is used only to choose between two snapshots of
            // the same interval.
            sum += levels[i].TotalVolume;
        }
        return sum;
    }

    /// <summary>
    /// Bounded list using circular buffer for O(1) add/remove operations
    /// </summary>
    private sealed class BoundedList<T>
    {
        private readonly T[] _buffer;
        private int _head;
        private int _count;

        public BoundedList(int capacity)
        {
            _buffer = new T[capacity];
        }

        public int Count => _count;

        /// <summary>
        /// Logical index is offset from _head and wrapped: with capacity 4 and _head 3, index 1
        /// reads slot (3+1)%4 = 0.
        /// </summary>
        public T this[int index] => _buffer[(_head + index) % _buffer.Length];

        public void Add(T item)
        {
            // No full check is done here; the caller's eviction in AddCluster keeps _count below
            // the array length before each Add.
            _buffer[(_head + _count) % _buffer.Length] = item;
            _count++;
        }

        public void RemoveFirst()
        {
            // Clearing the vacated slot drops its reference so an evicted interval is not kept
            // alive by the array.
            _buffer[_head] = default!;
            _head = (_head + 1) % _buffer.Length;
            _count--;
        }

        public void Clear()
        {
            Array.Clear(_buffer, 0, _buffer.Length);
            _head = 0;
            _count = 0;
        }
    }
}
