/*
 * Keeps a lock-guarded switching flag and the exchange id being switched to, and tells observers
 * about changes through PropertyChanged and two async notifications. A caller starts a switch with
 * BeginSwitch, announces progress with RaiseSwitchedAsync and RaiseResyncedAsync, and clears the
 * state with EndSwitch; the class does not enforce that order. Both fields change inside the lock,
 * and logging and PropertyChanged run after the lock is released.
 */
namespace TradeSystem.UseCases.Account;

using System.ComponentModel;
using System.Threading;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;

/// <summary>
/// アクティブ接続ライフサイクルコントローラ実装。
/// シングルトン。タイムフレームタスクが切替状態を監視するための状態機能。
/// </summary>
public sealed class ActiveConnectionLifecycle : IActiveConnectionLifecycleController
{
    private readonly ILogger<ActiveConnectionLifecycle> _logger;
    /// <summary>
    /// Guards _isSwitching and _switchingExchangeId so that each write of the pair happens as one
    /// step.
    /// </summary>
    private readonly object _lock = new();

    private bool _isSwitching;
    private string? _switchingExchangeId;
    private PropertyChangedEventHandler? _propertyChanged;
    /// <summary>
    /// Async handler chains. The raise methods call each subscriber in turn and await it, rather
    /// than invoking the combined delegate once and getting only the last task back.
    /// </summary>
    private Func<string, CancellationToken, Task>? _switched;
    private Func<string, CancellationToken, Task>? _resynced;

    public ActiveConnectionLifecycle(ILogger<ActiveConnectionLifecycle> logger)
    {
        _logger = logger;
    }

    public bool IsSwitching
    {
        get { lock (_lock) return _isSwitching; }
    }

    public string? SwitchingExchangeId
    {
        get { lock (_lock) return _switchingExchangeId; }
    }

    public event PropertyChangedEventHandler? PropertyChanged
    {
        add => _propertyChanged += value;
        remove => _propertyChanged -= value;
    }

    public event Func<string, CancellationToken, Task>? Switched
    {
        add => _switched += value;
        remove => _switched -= value;
    }

    public event Func<string, CancellationToken, Task>? Resynced
    {
        add => _resynced += value;
        remove => _resynced -= value;
    }

    public void BeginSwitch(string exchangeId)
    {
        bool changed;
        lock (_lock)
        {
            // Calling BeginSwitch again for the exchange already being switched to does nothing
            // and raises nothing. A different id during a switch replaces the id and notifies
            // again.
            if (_isSwitching && _switchingExchangeId == exchangeId)
                return;

            _isSwitching = true;
            _switchingExchangeId = exchangeId;
            changed = true;
        }

        if (changed)
        {
            _logger.LogInformation("BeginSwitch: {ExchangeId}", exchangeId);
            // Raised after the lock is released, so handlers run without holding _lock.
            RaisePropertyChanged(nameof(IsSwitching));
            RaisePropertyChanged(nameof(SwitchingExchangeId));
        }
    }

    public async Task RaiseSwitchedAsync(string exchangeId, CancellationToken cancellationToken)
    {
        // Reads the delegate field once, so the list being iterated stays the same even if
        // subscribers are added or removed during the awaits.
        var handler = _switched;
        if (handler == null) return;

        // Subscribers run one after another in subscription order, and each is awaited before the
        // next one starts.
        foreach (var subscriber in handler.GetInvocationList().Cast<Func<string, CancellationToken, Task>>())
        {
            try
            {
                await subscriber(exchangeId, cancellationToken);
            }
            catch (Exception ex)
            {
                // A subscriber that throws, including by cancellation, is logged and skipped, so
                // later subscribers are still notified.
                _logger.LogError(ex, "Switched 通知の例外: {ExchangeId}", exchangeId);
            }
        }
    }

    public async Task RaiseResyncedAsync(string exchangeId, CancellationToken cancellationToken)
    {
        var handler = _resynced;
        if (handler == null) return;

        foreach (var subscriber in handler.GetInvocationList().Cast<Func<string, CancellationToken, Task>>())
        {
            try
            {
                await subscriber(exchangeId, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Resynced 通知の例外: {ExchangeId}", exchangeId);
            }
        }
    }

    public void EndSwitch()
    {
        bool changed;
        lock (_lock)
        {
            // Calling EndSwitch when no switch is active raises nothing.
            if (!_isSwitching)
                return;

            _isSwitching = false;
            _switchingExchangeId = null;
            changed = true;
        }

        if (changed)
        {
            _logger.LogInformation("EndSwitch");
            RaisePropertyChanged(nameof(IsSwitching));
            RaisePropertyChanged(nameof(SwitchingExchangeId));
        }
    }

    private void RaisePropertyChanged(string propertyName)
    {
        _propertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
