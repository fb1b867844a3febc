/*
 * Routes leverage requests for an instrument to a service that an injected factory picks by
 * exchange and market type. Each operation first rejects market-type values outside the enum's
 * named members, then asks the factory for a service and stops if none comes back. Execute reports
 * both of those stops as failed results and logs the outcome of the service call, while the two
 * read methods answer null instead. No state is kept between calls beyond the injected factory and
 * logger.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.UseCases;

namespace TradeSystem.UseCases.Trading;

/// <summary>
/// Use case for changing leverage on an exchange.
/// </summary>
public sealed class ChangeLeverageUseCase
{
    private readonly ILeverageServiceFactory _leverageServiceFactory;
    private readonly ILogger<ChangeLeverageUseCase> _logger;

    public ChangeLeverageUseCase(
        ILeverageServiceFactory leverageServiceFactory,
        ILogger<ChangeLeverageUseCase> logger)
    {
        _leverageServiceFactory = leverageServiceFactory;
        _logger = logger;
    }

    /// <summary>
    /// Executes the leverage change for the specified instrument.
    /// </summary>
    /// <param name="instrument">The instrument (symbol + exchange + market type) for which to change leverage.</param>
    /// <param name="leverage">The target leverage value.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Result of the leverage change operation.</returns>
    public async Task<LeverageChangeResult> Execute(
        Instrument instrument,
        int leverage,
        CancellationToken cancellationToken = default)
    {
        // Enum.IsDefined catches values cast from integers that match no named member, so the
        // factory is only queried with a real market type.
        if (!Enum.IsDefined(instrument.MarketType))
        {
            return LeverageChangeResult.Failed(Strings.ChangeLeverageUseCase.CannotExecuteForUnknownMarketType);
        }

        var service = _leverageServiceFactory.GetService(instrument.ExchangeId, instrument.MarketType);
        if (service is null)
        {
            _logger.LogWarning(Strings.ChangeLeverageUseCase.ServiceNotFound, instrument.ExchangeId, instrument.MarketType);
            // The failure message appends exchange and market type as "exchange/market" after the
            // fixed prefix, while the warning above passes them as structured log arguments.
            return LeverageChangeResult.Failed($"{Strings.ChangeLeverageUseCase.ServiceNotFoundFor}{instrument.ExchangeId}/{instrument.MarketType}");
        }

        _logger.LogInformation(Strings.ChangeLeverageUseCase.StartingLeverageChange, instrument.Symbol.Value, instrument.ExchangeId, instrument.MarketType, leverage);

        // The symbol is passed as its raw string value, and the service's result is returned
        // unchanged whether it succeeded or failed.
        var result = await service.ChangeLeverage(instrument.Symbol.Value, leverage, cancellationToken);

        if (result.Success)
        {
            _logger.LogInformation(Strings.ChangeLeverageUseCase.LeverageChangeSuccess, instrument.Symbol.Value, result.Leverage, result.MaxNotionalValue);
        }
        else
        {
            _logger.LogWarning(Strings.ChangeLeverageUseCase.LeverageChangeFailed, instrument.Symbol.Value, result.ErrorMessage);
        }

        return result;
    }

    /// <summary>
    /// Gets the maximum leverage allowed for the symbol.
    /// </summary>
    public async Task<int?> GetMaxLeverage(
        Instrument instrument,
        CancellationToken cancellationToken = default)
    {
        // Unlike Execute, an unknown market type or a missing service yields null here and is not
        // logged.
        if (!Enum.IsDefined(instrument.MarketType))
            return null;

        var service = _leverageServiceFactory.GetService(instrument.ExchangeId, instrument.MarketType);
        if (service is null)
            return null;

        return await service.GetMaxLeverage(instrument.Symbol.Value, cancellationToken);
    }

    /// <summary>
    /// Gets the current leverage for the symbol.
    /// </summary>
    public async Task<int?> GetCurrentLeverage(
        Instrument instrument,
        CancellationToken cancellationToken = default)
    {
        // Same guard order as GetMaxLeverage; only the service method called at the end differs.
        if (!Enum.IsDefined(instrument.MarketType))
            return null;

        var service = _leverageServiceFactory.GetService(instrument.ExchangeId, instrument.MarketType);
        if (service is null)
            return null;

        return await service.GetCurrentLeverage(instrument.Symbol.Value, cancellationToken);
    }
}
