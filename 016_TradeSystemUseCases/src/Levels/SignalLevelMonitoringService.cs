/*
 * Watches live trades for every instrument that has signal levels, and when a level fires it plays
 * a sound, writes a history entry and sends a notification, except for instruments currently shown
 * in a tab. Start hooks level-change and tab events, records the instruments of tabs already open,
 * then opens one trade subscription per instrument that has levels. Later level changes start or
 * stop those subscriptions. _lock guards the subscription map, the open-instrument set and the
 * start/dispose flags, while each subscription's pending-removal timers are guarded by locking
 * their own dictionary. When the auto-delete preference is on, a fired level is removed three
 * seconds later unless StopMonitoring or Dispose cancels it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Levels;
using TradeSystem.Abstractions.Navigation;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Abstractions.Sound;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;
using TradeSystem.UseCases.MarketData;

namespace TradeSystem.UseCases.Levels;

/// <summary>
/// SignalLevel のグローバル監視サービス
/// アプリケーション起動時から全 SignalLevel の発火を監視し、
/// 発火時に履歴追加・通知を行う
/// </summary>
public sealed class SignalLevelMonitoringService : IDisposable
{
    private readonly ISignalLevelService _signalLevelService;
    private readonly ITradingDataStorage _tradingDataStorage;
    private readonly SubscribeToTradesUseCase _subscribeToTrades;
    private readonly ISignalLevelHistoryStorage _historyStorage;
    private readonly ISoundService _soundService;
    private readonly ISignalLevelTriggerNotifier _notifier;
    private readonly IUserPreferencesStorage _preferencesStorage;
    private readonly ITabService _tabService;
    private readonly ILogger<SignalLevelMonitoringService> _logger;

    /// <summary>
    /// Guards _subscriptions, _openInstrumentKeys, _isStarted and _isDisposed; StartMonitoring also
    /// holds it across the call that opens the trade stream.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by the "Exchange:Symbol:MarketType" instrument key; an entry here means the instrument
    /// is being monitored, and OnTrade drops trades whose key has no entry.
    /// </summary>
    private readonly Dictionary<string, SymbolSubscription> _subscriptions = new();
    /// <summary>
    /// Keys of instruments shown in at least one tab; trades for these still update LastTradePrice
    /// but raise no alert.
    /// </summary>
    private readonly HashSet<string> _openInstrumentKeys = new();
    /// <summary>
    /// Makes Start run its setup once, and _isDisposed makes both Start and StartMonitoring do
    /// nothing after Dispose.
    /// </summary>
    private bool _isStarted;
    private bool _isDisposed;

    /// <summary>
    /// 各銘柄の購読状態を管理するクラス
    /// </summary>
    private sealed class SymbolSubscription
    {
        /// <summary>
        /// Handle from SubscribeToTradesUseCase.Execute, stays null if Execute throws, in which
        /// case StartMonitoring removes the whole entry again.
        /// </summary>
        public IDisposable? Subscription { get; set; }
        /// <summary>
        /// Written on every trade before the suppression check, so tab-open instruments keep it
        /// current too.
        /// </summary>
        public decimal? LastTradePrice { get; set; }
        // 発火中のライン価格（再発火防止）
        public HashSet<decimal> ActiveTriggers { get; } = new();
        // スナップ削除遅延用のタイマー管理
        public Dictionary<decimal, CancellationTokenSource> AutoDeleteTimers { get; } = new();
    }

    public SignalLevelMonitoringService(
        ISignalLevelService signalLevelService,
        ITradingDataStorage tradingDataStorage,
        SubscribeToTradesUseCase subscribeToTrades,
        ISignalLevelHistoryStorage historyStorage,
        ISoundService soundService,
        ISignalLevelTriggerNotifier notifier,
        IUserPreferencesStorage preferencesStorage,
        ITabService tabService,
        ILogger<SignalLevelMonitoringService> logger)
    {
        _signalLevelService = signalLevelService;
        _tradingDataStorage = tradingDataStorage;
        _subscribeToTrades = subscribeToTrades;
        _historyStorage = historyStorage;
        _soundService = soundService;
        _notifier = notifier;
        _preferencesStorage = preferencesStorage;
        _tabService = tabService;
        _logger = logger;
    }

    /// <summary>
    /// 監視を開始する
    /// </summary>
    public void Start()
    {
        // Flags are checked and set under the lock so concurrent Start calls attach the event
        // handlers only once.
        lock (_lock)
        {
            if (_isStarted || _isDisposed) return;
            _isStarted = true;
        }

        // SignalLevel 変更イベントを購読
        _signalLevelService.SignalLevelsChanged += OnSignalLevelsChanged;
        // Tab handlers are attached before the existing tabs are scanned, so a tab opened during
        // the scan is still recorded.
        _tabService.TabOpened += OnTabOpened;
        _tabService.TabClosed += OnTabClosed;
        _tabService.InstrumentAssigned += OnInstrumentAssigned;

        // 既に開かれているタブの銘柄を収集
        foreach (var tabGroup in _tabService.TabGroups)
        {
            foreach (var tabItem in tabGroup.Panels)
            {
                if (tabItem.Instrument.HasValue)
                {
                    lock (_lock)
                    {
                        _openInstrumentKeys.Add(ToInstrumentKey(tabItem.Instrument.Value));
                    }
                }
            }
        }

        var data = _tradingDataStorage.CurrentData;
        var activeSymbols = 0;

        // Only instruments that already hold levels are subscribed now; the rest begin later
        // through OnSignalLevelsChanged.
        foreach (var (instrumentKey, settings) in data.InstrumentSettings)
        {
            // SignalLevel がある銘柄のみ購読
            if (settings.SignalLevels.Count > 0)
            {
                StartMonitoring(instrumentKey);
                activeSymbols++;
            }
        }

        _logger.LogInformation(
            "SignalLevelMonitoringService started for {SymbolCount} symbols with SignalLevels ({OpenTabCount} open tabs)",
            activeSymbols, _openInstrumentKeys.Count);
    }

    /// <summary>
    /// TabOpened 時 → 開いている銘柄として記録する
    /// 銘柄未設定（Instrument == null）の場合は何もしない
    /// </summary>
    private void OnTabOpened(object? sender, ITabItem tabItem)
    {
        if (!tabItem.Instrument.HasValue) return;

        var key = ToInstrumentKey(tabItem.Instrument.Value);
        lock (_lock)
        {
            _openInstrumentKeys.Add(key);
        }
    }

    /// <summary>
    /// InstrumentAssigned 時 → 開いている銘柄として記録する
    /// 銘柄未設定（Instrument == null）の場合は何もしない
    /// </summary>
    private void OnInstrumentAssigned(object? sender, ITabItem tabItem)
    {
        if (!tabItem.Instrument.HasValue) return;

        var key = ToInstrumentKey(tabItem.Instrument.Value);
        lock (_lock)
        {
            _openInstrumentKeys.Add(key);
        }
    }

    /// <summary>
    /// TabClosed 時 → 他のタブに同じ銘柄が残っていなければ
    /// 開いている銘柄から除外する
    /// </summary>
    private void OnTabClosed(object? sender, ITabItem tabItem)
    {
        if (!tabItem.Instrument.HasValue)
        {
            return;
        }

        var key = ToInstrumentKey(tabItem.Instrument.Value);

        // 他のタブにまだ同じ銘柄があるか確認
        var stillOpen = false;
        // Looks for another tab showing the same key; the closing tab is skipped by reference so
        // it does not count itself if it is still listed in TabGroups. Example: two tabs on
        // "Binance:BTC_USDT:Spot", closing one finds the other, so the key stays and alerts stay
        // suppressed.
        foreach (var tabGroup in _tabService.TabGroups)
        {
            foreach (var tab in tabGroup.Panels)
            {
                if (ReferenceEquals(tab, tabItem)) continue;
                if (!tab.Instrument.HasValue) continue;
                if (ToInstrumentKey(tab.Instrument.Value) == key)
                {
                    stillOpen = true;
                    break;
                }
            }
            // Leaves the outer loop as soon as any group has a match.
            if (stillOpen) break;
        }

        // 他にタブがなければ開いている銘柄から除外
        if (!stillOpen)
        {
            lock (_lock)
            {
                _openInstrumentKeys.Remove(key);
            }
        }
    }

    /// <summary>
    /// SignalLevel が変更された時 → 監視開始/停止
    /// </summary>
    private void OnSignalLevelsChanged(object? sender, SignalLevelsChangedEventArgs e)
    {
        // A non-empty list starts monitoring (a no-op if already subscribed); an empty list stops
        // it and cancels pending removals.
        if (e.Levels.Count > 0)
        {
            // 設定あり → 未監視なら開始
            StartMonitoring(e.InstrumentKey);
        }
        else
        {
            // 設定なし → 監視中なら停止
            StopMonitoring(e.InstrumentKey);
        }
    }

    /// <summary>
    /// 指定銘柄の監視を開始する
    /// </summary>
    private void StartMonitoring(string instrumentKey)
    {
        lock (_lock)
        {
            if (_isDisposed) return;
            if (_subscriptions.ContainsKey(instrumentKey)) return;

            Instrument instrument;
            // The key must split into exactly three parts with a parsable market type; otherwise
            // only a warning is logged and no entry is created.
            if (!TryGetInstrument(instrumentKey, out instrument))
            {
                _logger.LogWarning(
                    "SignalLevelMonitoringService: Cannot parse instrument key: {Key}",
                    instrumentKey);
                return;
            }

            var symbolSubscription = new SymbolSubscription();
            // The entry is stored before subscribing so a trade delivered during Execute already
            // finds it; if Execute throws, the catch removes it so a later level change can try
            // again.
            _subscriptions[instrumentKey] = symbolSubscription;

            try
            {
                // The session id is built from the key, e.g. "monitoring_Binance:BTC_USDT:Spot".
                // Stream errors are only logged and the entry stays in _subscriptions.
                symbolSubscription.Subscription = _subscribeToTrades.Execute(
                    instrument,
                    sessionId: $"monitoring_{instrumentKey}",
                    onTrade: trade => OnTrade(instrumentKey, trade),
                    onError: ex => _logger.LogError(ex,
                        "SignalLevelMonitoringService: Error monitoring {Key}",
                        instrumentKey));

                _logger.LogInformation(
                    "SignalLevelMonitoringService: Started monitoring {Key}",
                    instrumentKey);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "SignalLevelMonitoringService: Failed to start monitoring {Key}",
                    instrumentKey);
                _subscriptions.Remove(instrumentKey);
            }
        }
    }

    /// <summary>
    /// 指定銘柄の監視を停止する
    /// </summary>
    private void StopMonitoring(string instrumentKey)
    {
        SymbolSubscription? symbolSubscription;
        // The entry is removed under _lock, and the stream and timers are disposed after the lock
        // is released.
        lock (_lock)
        {
            if (!_subscriptions.TryGetValue(instrumentKey, out symbolSubscription)) return;
            _subscriptions.Remove(instrumentKey);
        }

        symbolSubscription.Subscription?.Dispose();

        // スナップ削除タイマーをキャンセル
        lock (symbolSubscription.AutoDeleteTimers)
        {
            // Cancelling each token makes its pending Task.Delay finish as cancelled, so the
            // continuation in ScheduleSnapRemoval sees IsCanceled and keeps the level.
            foreach (var cts in symbolSubscription.AutoDeleteTimers.Values)
            {
                cts.Cancel();
                cts.Dispose();
            }
        }

        _logger.LogInformation(
            "SignalLevelMonitoringService: Stopped monitoring {Key}",
            instrumentKey);
    }

    /// <summary>
    /// 約定データ受信 → SignalLevel の発火判定
    /// タブで開いている銘柄は通知しない
    /// </summary>
    private void OnTrade(string instrumentKey, Trade trade)
    {
        SymbolSubscription? symbolSubscription;
        bool suppressAlert;

        lock (_lock)
        {
            // Trades arriving after StopMonitoring or Dispose find no entry and are dropped; the
            // open-tab check is read under the same lock.
            if (!_subscriptions.TryGetValue(instrumentKey, out symbolSubscription)) return;
            suppressAlert = _openInstrumentKeys.Contains(instrumentKey);
        }

        var currentPrice = trade.Price.Value;

        // 最新の約定価格を記録
        symbolSubscription.LastTradePrice = currentPrice;

        // タブで開いている銘柄は通知しない
        if (suppressAlert) return;

        // Levels are fetched on every trade, so edits made since the subscription started apply at
        // once.
        var levels = _signalLevelService.GetSignalLevels(instrumentKey);
        if (levels.Count == 0) return;

        // The evaluator gets this instrument's ActiveTriggers set together with the levels and the
        // trade price.
        var events = SignalLevelTriggerEvaluator.Evaluate(
            levels,
            currentPrice,
            symbolSubscription.ActiveTriggers);

        foreach (var ev in events)
        {
            // 発火を予約（既に予約済みならスキップ）
            if (!_historyStorage.TryReserveTrigger(instrumentKey, ev.Price, ev.Direction))
            {
                continue;
            }

            // サウンド & 通知
            _soundService.Play(SoundEventType.SignalLevelTriggered);

            // 履歴に追加
            var historyEntry = new SignalLevelHistoryEntry
            {
                InstrumentKey = instrumentKey,
                Price = ev.Price,
                Direction = ev.Direction,
                TriggerTime = DateTime.UtcNow,
                TriggerCurrentPrice = ev.CurrentPrice
            };

            _historyStorage.AddEntry(historyEntry);

            _logger.LogInformation(
                "SignalLevel monitoring fired: {InstrumentKey} @ {Price} ({Direction}) - current: {CurrentPrice}",
                instrumentKey, ev.Price, ev.Direction, currentPrice);

            // 通知
            _notifier.Notify(instrumentKey, ev.Price, ev.Direction, ev.CurrentPrice);

            // The preference is read for each fired event, so toggling it applies to the next
            // trigger.
            if (_preferencesStorage.CurrentPreferences.AutoDeleteSignalLevels)
            {
                ScheduleSnapRemoval(symbolSubscription, instrumentKey, ev.Price);
            }
        }
    }

    /// <summary>
    /// スナップ削除: 発火したラインを 3 秒後に削除する
    /// </summary>
    void ScheduleSnapRemoval(SymbolSubscription subscription, string instrumentKey, decimal price)
    {
        // One token per fired price, stored under that price; a second fire at the same price
        // replaces the stored entry.
        var cts = new CancellationTokenSource();
        lock (subscription.AutoDeleteTimers) subscription.AutoDeleteTimers[price] = cts;

        // The continuation runs whether the delay completes or is cancelled, so it must check
        // IsCanceled itself; TaskScheduler.Default runs it on the thread pool.
        Task.Delay(3000, cts.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled)
            {
                // This continuation runs on the thread pool, so AutoDeleteTimers is locked as in
                // StopMonitoring and Dispose.
                lock (subscription.AutoDeleteTimers) subscription.AutoDeleteTimers.Remove(price);
                // Runs only when the 3000 ms delay completed without cancellation.
                _signalLevelService.RemoveSignalLevel(instrumentKey, price);
            }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// タブの Instrument を InstrumentKey の形（"Exchange:Symbol:MarketType"）にする。
    /// </summary>
    private static string ToInstrumentKey(Instrument instrument)
        => $"{instrument.ExchangeId}:{instrument.Symbol.Value}:{instrument.MarketType}";

    /// <summary>
    /// InstrumentKey（例: "Binance:BTC_USDT:Spot"）から Instrument を復元する。
    /// </summary>
    private static bool TryGetInstrument(string key, out Instrument instrument)
    {
        // Example: "Binance:BTC_USDT:Spot" splits into three parts; a key with any other number of
        // colon-separated parts returns false.
        instrument = default;
        var parts = key.Split(':');
        if (parts.Length != 3) return false;

        // The market type is parsed case-insensitively, so "spot" and "Spot" both succeed.
        if (!Enum.TryParse<MarketType>(parts[2], ignoreCase: true, out var marketType))
        {
            return false;
        }

        instrument = new Instrument(
            exchangeId: parts[0],
            symbol: parts[1],
            marketType: marketType,
            pricePrecision: 2,        // 復元用のダミー値
            quantityPrecision: 2,
            baseAsset: "",
            quoteAsset: "",
            isPreLaunch: false,
            contractSize: 1m);    // 復元用のダミー値

        return true;
    }

    public void Dispose()
    {
        // Only the first Dispose call goes on; later calls return at once.
        lock (_lock)
        {
            if (_isDisposed) return;
            _isDisposed = true;
        }

        // Handlers are detached first, and StartMonitoring also checks _isDisposed, so a level
        // change that is already running cannot add a new subscription.
        _signalLevelService.SignalLevelsChanged -= OnSignalLevelsChanged;
        _tabService.TabOpened -= OnTabOpened;
        _tabService.TabClosed -= OnTabClosed;
        _tabService.InstrumentAssigned -= OnInstrumentAssigned;

        // 全購読を停止
        List<SymbolSubscription> subscriptionsToDispose;
        lock (_lock)
        {
            // The map is copied and cleared under the lock, then each stream is disposed outside
            // it; any OnTrade still running finds no entry and returns.
            subscriptionsToDispose = _subscriptions.Values.ToList();
            _subscriptions.Clear();
        }

        foreach (var symbolSubscription in subscriptionsToDispose)
        {
            symbolSubscription.Subscription?.Dispose();

            // スナップ削除タイマーをキャンセル
            lock (symbolSubscription.AutoDeleteTimers)
            {
                // Pending auto-removals are cancelled so no level is deleted after the service is
                // disposed.
                foreach (var cts in symbolSubscription.AutoDeleteTimers.Values)
                {
                    cts.Cancel();
                    cts.Dispose();
                }
            }
        }
    }
}
