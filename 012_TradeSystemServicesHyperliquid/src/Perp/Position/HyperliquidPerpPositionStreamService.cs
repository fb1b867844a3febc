/*
 * Streams the perp position for one instrument by combining three sources: live accountPositions
 * updates, a REST clearinghouseState resync after fills on that symbol, and an initial REST
 * snapshot. Each subscriber gets its own resolved coin, dedup state and pair of stream
 * subscriptions. Only the live path is deduplicated by fingerprint; REST results are always
 * emitted. SubscribeAllPositions forwards raw account updates without filtering or dedup.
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
using TradeSystem.Services.Hyperliquid.Common.Private;

namespace TradeSystem.Services.Hyperliquid.Perp.Position;

/// <summary>
/// Позиции Hyperliquid perp: REST clearinghouseState на старте + живой обновитель,
/// который выводится из приватных стримов:
/// <list type="bullet">
/// <item><c>accountPositions</c> — любое изменение позиции → сразу шлём позицию из payload;</item>
/// <item>execution report FILLED — дополнительно ресинкаем REST после исполнения
/// (throttle 400 мс — несколько филлов подряд схлопываем).</item>
/// </list>
/// Дедуп живых обновлений: шлём только при фактическом изменении позиции (fingerprint).
/// </summary>
public sealed class HyperliquidPerpPositionStreamService : IPositionStreamService, IActiveConnectionAwareReset
{
    /// <summary>
    /// Prefix on every log message, so this service's lines can be filtered.
    /// </summary>
    private const string Tag = "[Service] [Hyperliquid] [Perp] [Position]";

    private readonly IUserDataStreamService _userDataStream;
    private readonly HyperliquidUserInfoClient _info;
    private readonly ICredentialStorage _credentialStorage;
    private readonly ILogger<HyperliquidPerpPositionStreamService> _logger;

    public bool SupportsPositions => true;

    public HyperliquidPerpPositionStreamService(
        IUserDataStreamService userDataStream,
        HyperliquidUserInfoClient info,
        ICredentialStorage credentialStorage,
        ILogger<HyperliquidPerpPositionStreamService> logger)
    {
        _userDataStream = userDataStream;
        _info = info;
        _credentialStorage = credentialStorage;
        _logger = logger;
    }

    public IObservable<IPosition> SubscribePosition(Instrument instrument)
    {
        var symbol = instrument.Symbol.Value;
        _logger.LogInformation($"{Tag} Подписка на позицию: {{Symbol}}", symbol);

        return Observable.Create<IPosition>(async (observer, cancellationToken) =>
        {
            var market = await _info.Catalog.ResolveAsync(instrument.Symbol, MarketType.Futures, cancellationToken).ConfigureAwait(false);
            // If the catalog has no market, BaseAsset stands in as the coin. Live updates are
            // matched by symbol, case-insensitively. REST results are matched by coin, ordinally.
            var coin = market?.Coin ?? instrument.BaseAsset;
            // Only the live path reads and writes this value. A REST emission does not update it,
            // so a later live update equal to that REST value is still emitted.
            string? lastEmitted = null;

            // 1) живой: изменение позиции из приватного канала (accountPositions)
            var liveSubscription = _userDataStream.SubscribeAccountPositions().Subscribe(
                update =>
                {
                    // When the update has no entry for this symbol, an empty position is emitted,
                    // so a closed position shows as flat.
                    var position = update.Positions.FirstOrDefault(p => string.Equals(p.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                                   ?? HyperliquidPerpPosition.Empty(symbol, coin);
                    var fingerprint = Fingerprint(position);
                    // For example, two updates with the same amount, entry, PnL, leverage, margin
                    // mode, liquidation price and margin used yield one emission. A change in PnL
                    // alone emits again.
                    if (fingerprint == lastEmitted)
                    {
                        return;
                    }
                    lastEmitted = fingerprint;
                    _logger.LogInformation($"{Tag} Обновление позиции: {{Symbol}} Amt={{Amt}}, Entry={{Entry}}, PnL={{PnL}}",
                        position.Symbol, position.PositionAmt, position.EntryPrice, position.UnrealizedProfit);
                    observer.OnNext(position);
                },
                observer.OnError);

            // 2) дополнительно: resync после исполнений по этому символу
            // Важно: дебаунс ПОСЛЕ фильтра — иначе поток исполнений по другим инструментам сбрасывает
            // таймер и дебаунс этого символа не срабатывает.
            var execSubscription = _userDataStream.SubscribeExecutionReports()
                .Where(r => string.Equals(r.Symbol, symbol, StringComparison.OrdinalIgnoreCase)
                            && r.OrderStatus == OrderStatus.Filled)
                .Throttle(TimeSpan.FromMilliseconds(400))
                .Subscribe(_ => ResyncAsync(symbol, coin, observer, cancellationToken).ConfigureAwait(false));

            // 3) первичный REST-снапшот.
            await LoadAsync(symbol, coin, observer, cancellationToken, initial: true).ConfigureAwait(false);

            // The live and fill subscriptions are created before the snapshot is awaited, so
            // changes during the REST call are not lost. The snapshot can therefore arrive after
            // newer live values. Disposal stops only these two subscriptions. An in-flight REST
            // load is stopped through the Create cancellation token.
            return Disposable.Create(() =>
            {
                _logger.LogInformation($"{Tag} Отписка от позиции: {{Symbol}}", symbol);
                liveSubscription.Dispose();
                execSubscription.Dispose();
            });
        });
    }

    /// <summary>
    /// Emits every position of every update, including unchanged ones and other symbols.
    /// </summary>
    public IObservable<IPosition> SubscribeAllPositions() =>
        _userDataStream.SubscribeAccountPositions().SelectMany(update => update.Positions);

    /// <summary>
    /// There is nothing to reset here, because all per-subscription state lives in the closures of
    /// SubscribePosition.
    /// </summary>
    public Task ResetForExchangeAsync(string exchangeId, CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Сигнатура позиции: строка меняется, если меняется объём, цена входа, PnL,
    /// а для позиций Hyperliquid также плечо, режим маржи, цена ликвидации или использованная маржа.
    /// </summary>
    private static string Fingerprint(IPosition position) =>
        position is HyperliquidPerpPosition h
            ? $"{h.PositionAmt}|{h.EntryPrice}|{h.UnrealizedProfit}|{h.Leverage}|{h.Isolated}|{h.LiquidationPrice}|{h.MarginUsed}"
            : $"{position.PositionAmt}|{position.EntryPrice}|{position.UnrealizedProfit}";

    /// <summary>
    /// Called from the throttled fill stream. For example, fills at 0, 100 and 300 ms give one call
    /// about 400 ms after the last. The task is not awaited, so LoadAsync handles its own errors.
    /// </summary>
    private Task ResyncAsync(string symbol, string coin, IObserver<IPosition> observer, CancellationToken cancellationToken) =>
        LoadAsync(symbol, coin, observer, cancellationToken, initial: false);

    private async Task LoadAsync(string symbol, string coin, IObserver<IPosition> observer, CancellationToken cancellationToken, bool initial)
    {
        try
        {
            // Missing or invalid credentials, or an already cancelled token, end the load without
            // emitting anything. Only the initial load logs this, which keeps repeated resyncs
            // quiet.
            if (await _credentialStorage.Get("Hyperliquid").ConfigureAwait(false) is not HyperliquidCredentials { IsValid: true } credentials
                || cancellationToken.IsCancellationRequested)
            {
                if (initial)
                {
                    _logger.LogDebug($"{Tag} Нет ключей, REST-снапшот пропущен: {{Symbol}}", symbol);
                }
                return;
            }

            var state = await _info.ClearinghouseStateAsync(credentials.WalletAddress, cancellationToken).ConfigureAwait(false);
            // Checked again after the network call, so nothing is pushed to a subscriber that has
            // already unsubscribed.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var position = state.Positions.FirstOrDefault(p => string.Equals(p.Coin, coin, StringComparison.Ordinal));
            _logger.LogInformation($"{Tag} REST {{Kind}}: {{Symbol}} Amt={{Amt}}, Entry={{Entry}}, Lev={{Lev}}, Isolated={{Iso}}",
                initial ? "начальная позиция" : "ресинк после исполнения", symbol, position?.PositionAmt ?? 0m, position?.EntryPrice ?? 0m,
                position?.Leverage ?? 0, position?.Isolated ?? false);

            // This bypasses the fingerprint check, so a resync can repeat a value that the live
            // path already emitted.
            observer.OnNext(position ?? HyperliquidPerpPosition.Empty(symbol, coin));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed. The observer never receives OnError from REST, so
            // the live stream keeps running after a failed snapshot or resync.
            _logger.LogError(ex, $"{Tag} Ошибка REST {{Kind}}: {{Symbol}}", initial ? "снапшота" : "ресинка", symbol);
        }
    }
}
