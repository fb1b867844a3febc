using Microsoft.Extensions.Logging;

using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;

namespace TradeSystem.UseCases.Trading;

/// <summary>
/// Use-case для отмены всех активных (не исполненных полностью) лимитных ордеров по
/// символу инструмента.
///
/// Обработка:
///  1. Через <see cref="IActiveOrderStore"/> находим все активные ордера по (marketType,
///     exchangeId). Если задано <c>regularKindOnly</c>=true — оставляем только
///     Regular kind (TP/SL не трогаем).
///  2. Параллельно отменяем каждый через существующий <see cref="CancelOrderUseCase"/>
///     (он сам убирает ордер из store).
///  3. Возвращаем агрегированный отчёт: успешно отменено, ошибки, already processed.
/// </summary>
public sealed class CancelAllLimitOrdersUseCase
{
    private readonly CancelOrderUseCase _cancelOrderUseCase;
    private readonly IActiveOrderStore _activeOrderStore;
    private readonly ILogger<CancelAllLimitOrdersUseCase> _logger;


    /// <summary>
    /// Конструктор — зависимости через DI.
    /// </summary>
    public CancelAllLimitOrdersUseCase(
        CancelOrderUseCase cancelOrderUseCase,
        IActiveOrderStore activeOrderStore,
        ILogger<CancelAllLimitOrdersUseCase> logger)
    {
        _cancelOrderUseCase = cancelOrderUseCase;
        _activeOrderStore = activeOrderStore;
        _logger = logger;
    }


    /// <summary>
    /// Выполнить отмену всех активных лимитных ордеров на бирже.
    /// </summary>
    /// <param name="exchangeId">Идентификатор биржи (ExchangeId).</param>
    /// <param name="marketType">Рынок (Spot / UsdtFutures и т.д.).</param>
    /// <param name="symbol">Символ инструмента (например "BTC/USDT").</param>
    /// <param name="regularKindOnly">
    /// Если true — отменяются только ордера типа Regular (limit/market), без TP/SL.
    /// </param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Агрегированный результат с числом успешных, ошибочных и «already processed».</returns>
    public async Task<CancelAllLimitOrdersResult> Execute(
        string exchangeId,
        MarketType marketType,
        string symbol,
        bool regularKindOnly = false,
        CancellationToken cancellationToken = default)
    {
        // One timestamp is taken before any cancel starts and shared by every cancel, so each
        // published latency also includes the time spent queuing behind the other parallel
        // cancels.
        var nowUtc = DateTimeOffset.UtcNow;

        // The store is queried by symbol only, so market, exchange, activity and kind are filtered
        // here; an order on the same symbol but another exchange or market is never touched.
        var candidates = _activeOrderStore.GetBySymbol(symbol);
        var toCancel = new List<ActiveOrder>();
        foreach (var candidate in candidates)
        {
            if (candidate.MarketType != marketType) { continue; }
            if (candidate.ExchangeId != exchangeId) { continue; }
            if (!candidate.IsActive) { continue; }
            // With regularKindOnly set, every non-Regular kind is skipped, so take-profit and
            // stop-loss orders survive a bulk cancel.
            if (regularKindOnly && candidate.Kind != ActiveOrderKind.Regular) { continue; }
            toCancel.Add(candidate);
        }

        // An empty list returns early with all counts zero, so WasEmpty is true and no exchange
        // call is made.
        if (toCancel.Count == 0)
        {
            _logger.LogInformation(
                "Отмена всех лимитных ордеров: пустой кандидат-лист для {Exchange}/{Market}/{Symbol}",
                exchangeId, marketType, symbol);
            return CancelAllLimitOrdersResult.NothingToCancel();
        }

        _logger.LogInformation(
            "Отмена всех лимитных ордеров для {Exchange}/{Market}/{Symbol}: {Count} ({Ids})",
            exchangeId, marketType, symbol, toCancel.Count,
            string.Join(", ", toCancel.Select(static s => $"{s.OrderId}/{s.Kind}")));

        // Запускаем все отмены параллельно. CancelOrderUseCase сам ловит исключения и
        // возвращает CancelOrderResult.Failed — Task.WhenAll не должно бросать.
        var tasks = new Task<CancelOrderResult>[toCancel.Count];
        // Every cancel is started before any is awaited, so they run concurrently; tasks[i]
        // matches toCancel[i], which the error text below relies on.
        for (int i = 0; i < toCancel.Count; i++)
        {
            var order = toCancel[i];
            tasks[i] = _cancelOrderUseCase.Execute(
                exchangeId,
                marketType,
                symbol,
                order.OrderId,
                order.ClientOrderId,
                nowUtc,
                cancellationToken);
        }

        // WhenAll is expected not to throw because CancelOrderUseCase.Execute catches exceptions
        // from the exchange call and turns them into a Failed result.
        var outcomes = await Task.WhenAll(tasks).ConfigureAwait(false);

        // Агрегируем результат
        int success = 0;
        int failed = 0;
        int alreadyProcessed = 0;
        var errors = new List<string>();

        for (int i = 0; i < outcomes.Length; i++)
        {
            var res = outcomes[i];
            if (res.Success)
            {
                success++;
                // Already-processed results are counted inside success too, so for example 5
                // candidates with 3 cancelled, 1 already processed and 1 failed give success=4,
                // already processed=1, failed=1.
                if (res.WasAlreadyProcessed)
                {
                    alreadyProcessed++;
                }
            }
            else
            {
                failed++;
                // A failure without a message still counts in failed but adds no entry, so Errors
                // may be shorter than FailedCount.
                if (res.ErrorMessage != null)
                {
                    errors.Add($"#{toCancel[i].OrderId}: {res.ErrorMessage}");
                }
            }
        }

        // The "{Errors}" placeholder is appended only when there are errors; otherwise the last
        // argument has no placeholder and is passed as an empty string.
        _logger.LogInformation(
            "Отмена всех лимитных ордеров ({Exchange}/{Market}/{Symbol}) завершена: " +
            "total={Total}, success={Ok}, failed={Failed}, already processed={Already}" +
            (errors.Count > 0 ? " ({Errors})" : string.Empty),
            exchangeId, marketType, symbol, toCancel.Count, success, failed, alreadyProcessed,
            errors.Count > 0 ? string.Join("; ", errors) : string.Empty);

        return new CancelAllLimitOrdersResult(toCancel.Count, success, failed, alreadyProcessed, errors);
    }
}


/// <summary>
/// Результат массовой отмены лимитных ордеров.
/// </summary>
public readonly struct CancelAllLimitOrdersResult
{
    /// <summary>
    /// Сколько ордеров было выбрано-кандидатов (и попыток отмены).
    /// </summary>
    public int TotalCount { get; }

    /// <summary>
    /// Сколько из них успешно отменено (включая "already processed").
    /// </summary>
    public int SuccessCount { get; }

    /// <summary>
    /// Сколько не отменилось (биржа ошибка или service unavailable).
    /// </summary>
    public int FailedCount { get; }

    /// <summary>
    /// Сколько возвращено в "already processed" (биржа знала, что ордер уже исполнен/отменён).
    /// </summary>
    public int AlreadyProcessedCount { get; }

    /// <summary>
    /// Сообщения по ошибочным отменам для диагностики.
    /// </summary>
    public IReadOnlyList<string> Errors { get; }


    /// <summary>
    /// True если все кандидаты были обработаны без сбоев (включая AlreadyProcessed).
    /// </summary>
    public bool AllSucceeded => FailedCount == 0;


    /// <summary>
    /// True если кандидатов не было — нечего было отменять.
    /// </summary>
    public bool WasEmpty => TotalCount == 0;


    /// <summary>
    /// Counts are stored as given; the type does not check that success plus failed equals total.
    /// </summary>
    public CancelAllLimitOrdersResult(
        int totalCount,
        int successCount,
        int failedCount,
        int alreadyProcessedCount,
        IReadOnlyList<string> errors)
    {
        TotalCount = totalCount;
        SuccessCount = successCount;
        FailedCount = failedCount;
        AlreadyProcessedCount = alreadyProcessedCount;
        Errors = errors;
    }


    /// <summary>
    /// Создать результат «нечего отменять».
    /// </summary>
    public static CancelAllLimitOrdersResult NothingToCancel()
    {
        return new CancelAllLimitOrdersResult(0, 0, 0, 0, Array.Empty<string>());
    }
}
