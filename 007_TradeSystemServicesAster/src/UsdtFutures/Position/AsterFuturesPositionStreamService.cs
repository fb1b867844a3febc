/*
 * Exposes a per-symbol position observable that merges live account-position updates with REST
 * snapshots. On subscribe it first attaches to the live position feed and to filled execution
 * reports. Only then does it await an initial REST load, so updates arriving during that load are
 * not lost. Each burst of fills triggers a throttled REST resync that pushes a fresh position.
 * Disposing the returned handle detaches both live subscriptions.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.PositionStream;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Account;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Aster.UsdtFutures.Account;

namespace TradeSystem.Services.Aster.UsdtFutures.Position;

/// <summary>
/// Потоки позиции Aster futures USDT: live из <see cref="IUserDataStreamService.SubscribeAccountPositions"/>
/// + REST начально/ресинк после исполнений по символу.
/// </summary>
public sealed class AsterFuturesPositionStreamService : IPositionStreamService, IActiveConnectionAwareReset
{
    private readonly IUserDataStreamService _userDataStream;
    private readonly AsterFuturesPositionRestService _restService;
    private readonly ICredentialStorage _credentialStorage;
    private readonly ILogger<AsterFuturesPositionStreamService> _logger;

    public bool SupportsPositions => true;

    public AsterFuturesPositionStreamService(
        IUserDataStreamService userDataStream,
        AsterFuturesPositionRestService restService,
        ICredentialStorage credentialStorage,
        ILogger<AsterFuturesPositionStreamService> logger)
    {
        _userDataStream = userDataStream;
        _restService = restService;
        _credentialStorage = credentialStorage;
        _logger = logger;
    }

    public IObservable<IPosition> SubscribePosition(Instrument instrument)
    {
        var symbol = instrument.Symbol.Value;
        _logger.LogInformation("[Service] [Aster] [Futures] [Position] Подписка на позицию: {Symbol}", symbol);

        // In this async overload of Observable.Create, Rx cancels the token when the subscriber
        // disposes. The REST calls use that token to stop late emissions.
        return Observable.Create<IPosition>(async (observer, cancellationToken) =>
        {
            // Flattens each account update into its positions and keeps only this symbol, compared
            // case-insensitively. Errors are forwarded, but completion of the source is not.
            var liveSubscription = _userDataStream.SubscribeAccountPositions()
                .SelectMany(update => update.Positions)
                .Where(p => string.Equals(p.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                .Subscribe(
                    position =>
                    {
                        _logger.LogInformation(
                            "[Service] [Aster] [Futures] [Position] Обновление позиции: {Symbol} Amt={Amt}, Entry={Entry}, PnL={PnL}",
                            position.Symbol, position.PositionAmt, position.EntryPrice, position.UnrealizedProfit);
                        observer.OnNext(position);
                    },
                    ex => observer.OnError(ex));

            // Throttle emits only after 400 ms with no further fill, so fills at 0, 100 and 300 ms
            // cause one resync at about 700 ms. The Task from ResyncAsync is discarded, and its
            // errors are handled inside it.
            var execSubscription = _userDataStream.SubscribeExecutionReports()
                .Where(r => string.Equals(r.Symbol, symbol, StringComparison.OrdinalIgnoreCase)
                            && r.OrderStatus == OrderStatus.Filled)
                .Throttle(TimeSpan.FromMilliseconds(400))
                .Subscribe(_ => ResyncAsync(symbol, observer, cancellationToken));

            // Runs after both subscriptions exist, so a live update can reach the observer before
            // the REST snapshot does.
            await LoadInitialAsync(symbol, observer, cancellationToken).ConfigureAwait(false);

            // The disposal handle is returned only once the initial load has finished or failed.
            return Disposable.Create(() =>
            {
                _logger.LogInformation("[Service] [Aster] [Futures] [Position] Отписка от позиции: {Symbol}", symbol);
                liveSubscription.Dispose();
                execSubscription.Dispose();
            });
        });
    }

    /// <summary>
    /// Unlike SubscribePosition, this gives every symbol's live updates with no REST snapshot and
    /// no resync.
    /// </summary>
    public IObservable<IPosition> SubscribeAllPositions()
    {
        return _userDataStream.SubscribeAccountPositions().SelectMany(update => update.Positions);
    }

    /// <summary>
    /// Does nothing here, because this service holds no per-exchange state to clear.
    /// </summary>
    public Task ResetForExchangeAsync(
        string exchangeId,
        CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    private async Task LoadInitialAsync(
        string symbol,
        IObserver<IPosition> observer,
        CancellationToken cancellationToken)
    {
        try
        {
            var credentials = await _credentialStorage.Get("Aster").ConfigureAwait(false);
            if (credentials == null || !credentials.IsValid)
            {
                // Without valid keys nothing is emitted, and the subscriber waits for live updates
                // only.
                _logger.LogDebug("[Service] [Aster] [Futures] [Position] Нет ключей, REST-снапшот пропущен: {Symbol}", symbol);
                return;
            }

            var position = await _restService.GetPosition(symbol, credentials, cancellationToken).ConfigureAwait(false);
            if (position != null)
            {
                _logger.LogInformation(
                    "[Service] [Aster] [Futures] [Position] REST начальная позиция: {Symbol} Amt={Amt}, Entry={Entry}, Lev={Lev}, Isolated={Iso}",
                    symbol, position.PositionAmt, position.EntryPrice, position.Leverage, position.Isolated);
                observer.OnNext(position);
                return;
            }

            // An empty placeholder is emitted when REST returns no position, so the subscriber
            // still gets a definite flat state.
            observer.OnNext(AsterFuturesPosition.Empty(symbol));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors are logged but not passed to OnError, so a failed snapshot leaves the live
            // stream running.
            _logger.LogError(ex, "[Service] [Aster] [Futures] [Position] Ошибка REST-снапшота: {Symbol}", symbol);
        }
    }

    private async Task ResyncAsync(
        string symbol,
        IObserver<IPosition> observer,
        CancellationToken cancellationToken)
    {
        try
        {
            var credentials = await _credentialStorage.Get("Aster").ConfigureAwait(false);
            // Cancellation is checked before and after the REST call so that a disposed subscriber
            // gets no late resync.
            if (credentials == null || !credentials.IsValid || cancellationToken.IsCancellationRequested)
                return;

            var position = await _restService.GetPosition(symbol, credentials, cancellationToken).ConfigureAwait(false);
            if (cancellationToken.IsCancellationRequested)
                return;

            _logger.LogInformation(
                "[Service] [Aster] [Futures] [Position] REST-ресинк после исполнения: {Symbol} Amt={Amt}",
                symbol, position?.PositionAmt ?? 0m);
            // Unlike the initial load, a resync always emits, using an empty position when REST
            // finds none.
            observer.OnNext(position ?? AsterFuturesPosition.Empty(symbol));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [Aster] [Futures] [Position] Ошибка REST-ресинка: {Symbol}", symbol);
        }
    }
}
