/*
 * Turns connection status notifications into per-exchange resyncs after a private stream
 * reconnects. Each known service name maps to an exchange key. A reconnect (not the first connect)
 * schedules a run for that key after a debounce, and a newer reconnect for the same key replaces
 * the pending delay. When the delay ends and no connection switch is running, runs take a
 * single-slot semaphore one at a time. Each run resets the position-stream resetters, reloads open
 * orders over REST, then raises Resynced, and the pending map and seen-name set are shared with
 * Dispose under one lock.
 */
using System.Reactive.Disposables;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.Notifications;
using TradeSystem.Abstractions.PositionStream;
using TradeSystem.Abstractions.UserData;

namespace TradeSystem.UseCases.Account;

/// <summary>
/// 制御用プライベート WS（user data / position stream / position risk）の DISCONNECTED→CONNECTED 遷移を
/// 既存の ConnectionStatus 通知 (notification ch04) から検知し、取引所単位で 1 回デバウンスした上で
/// 公開 REST による完全な重複排除 (AGR4 = UDS reconcile) を走らせ、成功後に Resynced を発火する。
///
/// レジストリ常駐 (ch02) として登録する。各アダプタは IActiveConnectionAwareReset 経由で
/// リコネクト時の状態リセットを担う (REST ベースの AccountDataReconcileService は対象外)。
///
/// アクティブ接続切替（ch02 Path 1）は不発と規定：register に ExchangeName を渡さない限り
/// ConnectionStatusInfo.ServiceName は lifecycle 規約のサービス名 (= ExchangeName) になる。
/// 切替直後の傍受リセット/逆引き無効化は ReloadOpenOrdersForExchangeAsync 契約どおり Path 2 の責務。
/// 切替未完了中の再接続は種別ごとのガードで捨てる（リセットしない＝prev 優先）。
/// </summary>
public sealed class PrivateStreamResyncCoordinator : IDisposable
{
    /// <summary>サービス名 → resync キー（取引所名）。リストア/ノーマライザを一切含まない。</summary>
    private static readonly Dictionary<string, string> ResyncKeyByServiceName = new(StringComparer.OrdinalIgnoreCase)
    {
        [BinanceConnectionServiceNames.WebSocketStreams] = nameof(ExchangeType.Binance),
        [BinanceConnectionServiceNames.UserData] = nameof(ExchangeType.Binance),
        [BinanceConnectionServiceNames.PositionStream] = BinancePositionStreamService.ExchangeNameValue,
        [BinancePositionStreamService.ExchangeNameValue] = BinancePositionStreamService.ExchangeNameValue,
        [BinanceConnectionServiceNames.PositionRisk] = nameof(ExchangeType.Binance),
        [BinancePositionRiskHydrator.ExchangeNameValue] = nameof(ExchangeType.Binance),
        [BybitConnectionServiceNames.WebSocketStreams] = nameof(ExchangeType.Bybit),
        [BybitConnectionServiceNames.UserData] = nameof(ExchangeType.Bybit),
        [BybitConnectionServiceNames.PositionStream] = BybitPositionStreamService.ExchangeNameValue,
        [BybitPositionStreamService.ExchangeNameValue] = BybitPositionStreamService.ExchangeNameValue,
        [BybitConnectionServiceNames.PositionRisk] = nameof(ExchangeType.Bybit),
        [BybitPositionRiskHydrator.ExchangeNameValue] = nameof(ExchangeType.Bybit),
        [MexcConnectionServiceNames.PositionStream] = MexcPositionStreamService.ExchangeNameValue,
        [MexcPositionStreamService.ExchangeNameValue] = MexcPositionStreamService.ExchangeNameValue,
        [GateIoConnectionServiceNames.PositionStream] = GateIoPositionStreamService.ExchangeNameValue,
        [GateIoPositionStreamService.ExchangeNameValue] = GateIoPositionStreamService.ExchangeNameValue,
        [OkxConnectionServiceNames.Private] = nameof(ExchangeType.Okx),
        [OkxConnectionServiceNames.PositionRisk] = nameof(ExchangeType.Okx),
        [OkxPositionRiskHydrator.ExchangeNameValue] = nameof(ExchangeType.Okx),
    };

    /// <summary>
    /// Each reconnect restarts the wait for its exchange key, so reconnects at t=0s and t=2s give a
    /// single run near t=5s.
    /// </summary>
    private static readonly TimeSpan DebounceWindow = TimeSpan.FromSeconds(3);

    private readonly IActiveConnectionLifecycleController lifecycle;
    private readonly IUserDataSyncServiceFactory userDataSync;
    private readonly IReadOnlyList<IActiveConnectionAwareReset> resetables;
    private readonly ILogger<PrivateStreamResyncCoordinator> logger;
    /// <summary>
    /// Holds every service name seen in any handled state, so that only the first appearance of a
    /// Connected or Reconnected name is skipped.
    /// </summary>
    private readonly HashSet<string> everConnected = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps an exchange key to the token source of the delay now waiting for it; entries are added,
    /// replaced and removed only under the sync lock.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> pending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lets one resync body run at a time across all exchanges, so resets and REST reloads for
    /// different keys never overlap.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly object sync = new();
    private readonly IDisposable subscription;
    private bool disposed;

    public PrivateStreamResyncCoordinator(
        IConnectionStatusNotifier statusNotifier,
        IActiveConnectionLifecycleController lifecycle,
        IUserDataSyncServiceFactory userDataSync,
        IEnumerable<IActiveConnectionAwareReset> resetables,
        ILogger<PrivateStreamResyncCoordinator> logger)
    {
        this.lifecycle = lifecycle;
        this.userDataSync = userDataSync;
        // Only resetters that also implement IPositionStreamService are kept; any other injected
        // resetter is never called.
        this.resetables = resetables
            .Where(static r => r is IPositionStreamService)
            .ToList();
        this.logger = logger;
        // Subscribing last means every field is already assigned when the first notification
        // arrives.
        subscription = statusNotifier.StatusChanges.Subscribe(OnStatusChanged);
    }

    private void OnStatusChanged(ConnectionStatusInfo status)
    {
        // Services missing from the map are ignored entirely, including first-connect tracking.
        if (!ResyncKeyByServiceName.TryGetValue(status.ServiceName, out var key))
        {
            return;
        }

        switch (status.State)
        {
            case ConnectionState.Reconnected:
            case ConnectionState.Connected:
                lock (sync)
                {
                    // Add returns false once the name is known, and only that case falls through
                    // to schedule a resync.
                    if (everConnected.Add(status.ServiceName))
                    {
                        return; // 初回 Connected はスキップ（DISCONNECTED→CONNECTED 遷移のみ発火）
                    }
                }

                break;
            case ConnectionState.Reconnecting:
            case ConnectionState.Disconnected:
                lock (sync)
                {
                    // Recording the name here makes a later Connected count as a transition even
                    // if the service was first seen while down.
                    _ = everConnected.Add(status.ServiceName);
                }

                break;
            // Any other state neither tracks the name nor schedules work.
            default:
                return;
        }

        // A reconnect during a switch is dropped, not deferred; nothing here retries it once the
        // switch ends.
        if (lifecycle.IsSwitching)
        {
            logger.LogInformation(
                "REST 重複排除スキップ（アクティブ接続切替中・prev 優先）: サービス={ServiceName}",
                status.ServiceName);
            return;
        }

        logger.LogInformation(
            "プライベート WS 再接続を検知 → REST 重複排除を {Seconds} 秒デバウンス: サービス={ServiceName}、取引所={ExchangeName}",
            DebounceWindow.TotalSeconds,
            status.ServiceName,
            key);
        RunDebouncedResync(key);
    }

    private void RunDebouncedResync(string key)
    {
        // The source is made outside the lock and disposed unused if the coordinator has already
        // been disposed.
        var cts = new CancellationTokenSource();
        lock (sync)
        {
            if (disposed)
            {
                cts.Dispose();
                return;
            }

            // 同一取引所の再接続が連続しても単一フローに収束（連続性を崩さないオーバーラップ再取得は AGR14）。
            if (pending.TryGetValue(key, out var previous))
            {
                previous.Cancel();
                previous.Dispose();
            }

            // The key is the mapped exchange name, so Binance UserData and WebSocketStreams
            // reconnects share one slot, while position stream services mapped to their own name
            // get a separate one.
            pending[key] = cts;
        }

        // Fire-and-forget: ExecuteAsync catches its own errors once past the delay.
        _ = ExecuteAsync(key, cts.Token);
    }

    private async Task ExecuteAsync(string key, CancellationToken token)
    {
        try
        {
            await Task.Delay(DebounceWindow, token).ConfigureAwait(false); // AGR17: 即時パージ等の往復時間を待ってから権威（公開 REST）を取る
        }
        catch (OperationCanceledException)
        {
            return; // 後続の再接続でキャンセル → 後勝ちの単一フローに収束済み
        }

        lock (sync)
        {
            // Clears the slot so that a later reconnect starts a fresh delay instead of cancelling
            // a run that is already past waiting.
            _ = pending.Remove(key);
        }

        if (disposed || token.IsCancellationRequested)
        {
            return;
        }

        // Checked again because a switch can begin while the delay is running.
        if (lifecycle.IsSwitching)
        {
            logger.LogInformation("REST 重複排除スキップ（デバウンス満了時に切替実行中）: 取引所={ExchangeName}", key);
            return;
        }

        // Waits without a token, so a run that passed the delay still executes after earlier runs
        // finish.
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            logger.LogInformation("REST 重複排除開始（プライベート WS 再接続リカバリ）: 取引所={ExchangeName}", key);

            foreach (var resetable in resetables)
            {
                try
                {
                    // A failing resetter is logged and the remaining resetters still run before
                    // the reload.
                    await resetable.ResetForExchangeAsync(key, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "プライベート WS 再接続時の状態リセットに失敗: 取引所={ExchangeName}、リセッター={ResetterType}", key, resetable.GetType().Name);
                }
            }

            try
            {
                // Reloads open orders for the key over REST; a failure is logged and the run
                // continues.
                await userDataSync.ReloadOpenOrdersForExchangeAsync(key, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "プライベート WS 再接続時の REST 重複排除に失敗（スナップショットと Resynced は引き続き発火）: 取引所={ExchangeName}", key);
            }

            // 失敗を含めて必ず発火する（WS レイヤは再接続で復旧済みのため。発火しないと消費側の検査で恒久停止する）。
            await lifecycle.RaiseResyncedAsync(key, CancellationToken.None).ConfigureAwait(false);
            logger.LogInformation("REST 重複排除完了 → Resynced を発火: 取引所={ExchangeName}", key);
        }
        catch (Exception ex)
        {
            // Reached only when raising Resynced throws, so the completion message is not logged
            // for that run.
            logger.LogError(ex, "REST 重複排除フローで予期しないエラー: 取引所={ExchangeName}", key);
        }
        finally
        {
            // Released in finally so that a failed run cannot block later runs.
            _ = gate.Release();
        }
    }

    /// <summary>
    /// Cancels and disposes every waiting delay under the lock, then stops the subscription and
    /// disposes the semaphore; a second call returns at once.
    /// </summary>
    public void Dispose()
    {
        lock (sync)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            foreach (var cts in pending.Values)
            {
                cts.Cancel();
                cts.Dispose();
            }

            pending.Clear();
        }

        subscription.Dispose();
        gate.Dispose();
    }
}
