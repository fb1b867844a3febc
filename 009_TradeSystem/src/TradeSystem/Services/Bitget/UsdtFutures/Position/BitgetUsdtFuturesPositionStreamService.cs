/*
 * Turns Bitget USDT-futures position pushes into IPosition streams, either for one symbol or for
 * all symbols. Both subscribe methods share one item subject and one WebSocket channel
 * subscription, and every subscription adds to a single count guarded by _gate. The first
 * subscriber opens the channel through EnsureWsSubscribed, and the last one to release completes
 * the subject and closes the channel. OnWsMessage parses each frame and fans its items out to the
 * subject. The per-symbol stream also sends a REST snapshot when it starts, and after each filled
 * execution report for that symbol it queries REST again.
 */
using System.Collections.Concurrent;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.PositionStream;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Account;
using TradeSystem.Core.Common;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Bitget.Common;
using TradeSystem.Services.Bitget.UsdtFutures.Dto;
using TradeSystem.Services.Bitget.UsdtFutures.Position.Dto;

namespace TradeSystem.Services.Bitget.UsdtFutures.Position;

/// <summary>
/// Bitget USDT Futures positions channel + user-data trigger + REST snapshot on order/execution.
/// </summary>
public sealed class BitgetUsdtFuturesPositionStreamService : IPositionStreamService, IDisposable
{
    /// <summary>
    /// Key handed to the private WebSocket client; one channel subscription serves every subscriber
    /// of this service.
    /// </summary>
    private const string PositionChannelKey = "USDT-FUTURES:positions:default";

    private readonly BitgetPrivateWebSocketClient _wsClient;
    private readonly BitgetUsdtFuturesPositionRestService _restService;
    private readonly IUserDataStreamService _userDataStream;
    private readonly ICredentialStorage _credentialStorage;
    private readonly ILogger<BitgetUsdtFuturesPositionStreamService> _logger;

    /// <summary>
    /// Created lazily by the first subscriber, then completed and cleared when the count reaches
    /// zero, so a later subscriber gets a fresh subject.
    /// </summary>
    private System.Reactive.Subjects.Subject<BitgetUsdtFuturesPositionWsItem>? _itemSubject;
    private IDisposable? _wsSubscription;
    /// <summary>
    /// Counts live subscriptions of both kinds, per-symbol as well as all-symbol, and is read and
    /// changed only under _gate.
    /// </summary>
    private int _allRefCount;

    private readonly object _gate = new();
    /// <summary>
    /// Once set by Dispose, EnsureWsSubscribed no longer opens the channel.
    /// </summary>
    private bool _disposed;

    public bool SupportsPositions => true;

    public BitgetUsdtFuturesPositionStreamService(
        BitgetPrivateWebSocketClient wsClient,
        BitgetUsdtFuturesPositionRestService restService,
        IUserDataStreamService userDataStream,
        ICredentialStorage credentialStorage,
        ILogger<BitgetUsdtFuturesPositionStreamService> logger)
    {
        _wsClient = wsClient;
        _restService = restService;
        _userDataStream = userDataStream;
        _credentialStorage = credentialStorage;
        _logger = logger;
        _logger.LogInformation("=== Position Stream Service 初始化（Bitget USDT-FUTURES）===");
    }

    public IObservable<IPosition> SubscribePosition(Instrument instrument)
    {
        var symbol = instrument.Symbol.Value;
        _logger.LogInformation("订阅单交易对 Position，symbol: {Symbol}", symbol);

        return Observable.Create<IPosition>(async (observer, ct) =>
        {
            Subject<BitgetUsdtFuturesPositionWsItem> subject;
            lock (_gate)
            {
                _allRefCount++;
                subject = _itemSubject ??= new Subject<BitgetUsdtFuturesPositionWsItem>();
            }

            // The feed is opened after the reference is taken, so a last subscriber leaving in
            // between cannot close it under this one.
            EnsureWsSubscribed();

            // These apply to this subscriber only and decide whether the REST snapshot may still
            // be sent after feed pushes start.
            var liveGate = new object();
            var liveSeen = false;

            // Symbol matching ignores case, so each per-symbol subscriber filters the full feed
            // itself and drops items for other symbols.
            var innerSub = subject
                .Where(item => string.Equals(item.InstId, symbol, StringComparison.OrdinalIgnoreCase))
                .Select(item => (IPosition)BitgetUsdtFuturesPosition.FromWsItem(item))
                .Subscribe(
                    p =>
                    {
                        _logger.LogInformation(
                            "Position 推送，symbol: {Symbol}，数量: {PositionAmt}，开仓均价: {EntryPrice}，未实现盈亏: {UnrealizedProfit}",
                            p.Symbol, p.PositionAmt, p.EntryPrice, p.UnrealizedProfit);
                        // liveSeen is set under the same lock the snapshot checks, so the snapshot
                        // is either sent before the first feed item or not at all.
                        lock (liveGate)
                        {
                            liveSeen = true;
                            observer.OnNext(p);
                        }
                    },
                    observer.OnError,
                    observer.OnCompleted);

            // Only Filled reports for this symbol start a REST check, and other statuses are
            // ignored. The task is not awaited; RefreshOnFillAsync catches and logs its own
            // errors.
            var trigger = _userDataStream.SubscribeExecutionReports()
                .Where(r => string.Equals(r.Symbol, symbol, StringComparison.OrdinalIgnoreCase)
                         && r.OrderStatus == OrderStatus.Filled)
                .Subscribe(report => _ = RefreshOnFillAsync(symbol, observer, ct));

            // The initial snapshot is awaited before the disposable is returned, so the caller
            // gets a REST value even if the feed stays quiet; it is skipped once a feed update has
            // been delivered, so an older value never follows a newer one.
            await RefreshSymbolAsync(symbol, Observer.Create<IPosition>(p =>
            {
                lock (liveGate)
                {
                    if (!liveSeen)
                        observer.OnNext(p);
                }
            }), ct);

            // Forwarding and the fill trigger stop first, then the reference is released, which
            // closes the channel if this was the last subscriber.
            return Disposable.Create(() =>
            {
                _logger.LogInformation("单交易对 Position 订阅已取消，symbol: {Symbol}", symbol);
                innerSub.Dispose();
                trigger.Dispose();
                ReleaseAllSubscriber();
            });
        });
    }

    public IObservable<IPosition> SubscribeAllPositions()
    {
        _logger.LogInformation("订阅全品种 Position");

        // Unlike the per-symbol stream, this one has no REST snapshot and no fill trigger; it
        // shows only what the feed pushes after the channel opens.
        return Observable.Create<IPosition>(observer =>
        {
            Subject<BitgetUsdtFuturesPositionWsItem> subject;
            lock (_gate)
            {
                _allRefCount++;
                subject = _itemSubject ??= new Subject<BitgetUsdtFuturesPositionWsItem>();
            }

            EnsureWsSubscribed();

            var subscription = subject
                .Select(item => BitgetUsdtFuturesPosition.FromWsItem(item))
                .Subscribe(observer);

            return Disposable.Create(() =>
            {
                subscription.Dispose();
                ReleaseAllSubscriber();
            });
        });
    }

    /// <summary>
    /// Opens the channel at most once: it does nothing after Dispose or while a channel
    /// subscription already exists.
    /// </summary>
    private void EnsureWsSubscribed()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            if (_wsSubscription != null)
                return;

            _logger.LogInformation("连接 Bitget 私有频道 {Channel}", PositionChannelKey);
            _wsSubscription = _wsClient.Subscribe(PositionChannelKey, OnWsMessage);
        }
    }

    /// <summary>
    /// Malformed JSON, and any exception thrown by a subscriber's OnNext during the loop, is caught
    /// and logged with the payload cut to 300 characters.
    /// </summary>
    private void OnWsMessage(string text)
    {
        try
        {
            var message = JsonSerializer.Deserialize<BitgetUsdtFuturesPositionWsMessage>(text);
            if (message?.Data == null || message.Data.Count == 0)
                return;

            // The subject is read under the lock but pushed to outside it, so subscriber callbacks
            // never run while _gate is held.
            Subject<BitgetUsdtFuturesPositionWsItem>? subject;
            lock (_gate)
            {
                subject = _itemSubject;
            }

            if (subject == null)
                return;

            foreach (var item in message.Data)
            {
                // Items without an instrument id are skipped, since the per-symbol filter matches
                // on that field.
                if (string.IsNullOrEmpty(item.InstId))
                    continue;
                subject.OnNext(item);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "解析 Bitget Position 推送失败，payload: {Payload}",
                text.Length > 300 ? text[..300] + "..." : text);
        }
    }

    /// <summary>
    /// Runs on each disposal. With two subscribers, the first leaving takes the count from 2 to 1
    /// and the channel stays open; the second takes it from 1 to 0 and everything is torn down.
    /// </summary>
    private void ReleaseAllSubscriber()
    {
        lock (_gate)
        {
            _allRefCount--;
            _logger.LogDebug("Position 全品种订阅减少，当前计数: {Count}", _allRefCount);

            if (_allRefCount <= 0)
            {
                _wsSubscription?.Dispose();
                _wsSubscription = null;
                _itemSubject?.OnCompleted();
                _itemSubject?.Dispose();
                _itemSubject = null;
            }
        }
    }

    public void Dispose()
    {
        // The unlocked check is only a fast path; the flag is then set under the lock.
        if (_disposed) return;

        lock (_gate)
        {
            _disposed = true;
            _logger.LogInformation("Position Stream Service 释放资源");

            _wsSubscription?.Dispose();
            _wsSubscription = null;
            // Completing the subject sends OnCompleted to every open subscriber of either kind.
            _itemSubject?.OnCompleted();
            _itemSubject?.Dispose();
            _itemSubject = null;
        }
    }

    // ==================== REST trigger ====================

    private async Task RefreshSymbolAsync(string symbol, IObserver<IPosition> observer, CancellationToken ct)
    {
        try
        {
            // Missing or invalid credentials skip the snapshot with only a debug log, and the
            // subscriber then waits for the feed.
            var credentials = await _credentialStorage.Get(ExchangeIds.Bitget);
            if (credentials == null || !credentials.IsValid)
            {
                _logger.LogDebug("Bitget 凭证无效，跳过 Position 刷新，symbol: {Symbol}", symbol);
                return;
            }

            var dto = await _restService.GetPosition(symbol, credentials, ct);
            // A null result from the REST service is treated as no position and is sent as an
            // empty position for the symbol.
            if (dto == null)
            {
                _logger.LogInformation("Bitget 无持仓记录，返回空仓，symbol: {Symbol}", symbol);
                observer.OnNext(BitgetUsdtFuturesPosition.Empty(symbol));
                return;
            }

            _logger.LogInformation("Bitget Position 刷新成功，symbol: {Symbol}", symbol,
                dto.HoldSide, dto.Total, dto.OpenPriceAvg, dto.MarkPrice, dto.UnrealizedPL);
            observer.OnNext(BitgetUsdtFuturesPosition.FromRestDto(dto));
        }
        catch (Exception ex)
        {
            // Failures are logged but never passed to OnError, so the subscription stays alive.
            _logger.LogError(ex, "Bitget Position 刷新失败，symbol: {Symbol}", symbol);
        }
    }

    private async Task RefreshOnFillAsync(string symbol, IObserver<IPosition> observer, CancellationToken ct)
    {
        // Emits only when REST reports no position after a fill, and then sends an empty position;
        // when a position remains, the feed is left to supply its details.
        try
        {
            var credentials = await _credentialStorage.Get(ExchangeIds.Bitget);
            if (credentials == null || !credentials.IsValid)
                return;

            var dto = await _restService.GetPosition(symbol, credentials, ct);
            // The result is dropped if the subscription was disposed while the request was in
            // flight.
            if (ct.IsCancellationRequested)
                return;

            if (dto == null)
            {
                _logger.LogInformation("成交后 Bitget 无持仓记录，推送空仓，symbol: {Symbol}", symbol);
                observer.OnNext(BitgetUsdtFuturesPosition.Empty(symbol));
            }
            else
            {
                _logger.LogDebug("成交后 Bitget 仍有持仓，symbol: {Symbol}，数量: {Total}", symbol, dto.Total);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "成交后 Bitget Position 刷新失败，symbol: {Symbol}", symbol);
        }
    }
}
