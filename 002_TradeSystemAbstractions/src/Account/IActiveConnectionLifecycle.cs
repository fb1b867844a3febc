using System;
using System.Threading.Tasks;

namespace TradeSystem.Abstractions.Account;

/// <summary>
/// Состояние жизненного цикла активного подключения — что сейчас происходит с
/// переключением и какая биржа в данный момент затронута. Свойства — payload
/// для биндингов UI: индикатор «busy», disabled-кнопки, custom-вьюхи. Обязан быть
/// <see cref="System.ComponentModel.INotifyPropertyChanged"/> — иначе UI не подхватит смену состояния.
/// </summary>
public interface IActiveConnectionLifecycle : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Both members raise PropertyChanged; SwitchingExchangeId is only meaningful while IsSwitching
    /// is true.
    /// </summary>
    bool IsSwitching { get; }
    string? SwitchingExchangeId { get; }
    /// <summary>
    /// An asynchronous event: RaiseSwitchedAsync awaits the handlers with the given token.
    /// </summary>
    event Func<string, CancellationToken, Task>? Switched;
    /// <summary>
    /// Raised after a private stream has reconnected and its state was reloaded over REST.
    /// </summary>
    event Func<string, CancellationToken, Task>? Resynced;
}

/// <summary>
/// Мутационная половина lifecycle'а.
/// Внешним потребителям выдаётся <see cref="IActiveConnectionLifecycle"/> —
/// так открытое на чтение свойство остаётся, а мутация закрыта этим интерфейсом.
/// </summary>
public interface IActiveConnectionLifecycleController : IActiveConnectionLifecycle
{
    /// <summary>
    /// Expected order is BeginSwitch, then RaiseSwitchedAsync, then EndSwitch, which clears the
    /// busy state.
    /// </summary>
    void BeginSwitch(string exchangeId);
    Task RaiseSwitchedAsync(string exchangeId, CancellationToken cancellationToken);
    Task RaiseResyncedAsync(string exchangeId, CancellationToken cancellationToken);
    void EndSwitch();
}
