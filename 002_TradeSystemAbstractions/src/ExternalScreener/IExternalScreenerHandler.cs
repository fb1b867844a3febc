namespace TradeSystem.Abstractions.ExternalScreener;

/// <summary>Opens instrument tab(s) for an external screener request.</summary>
public interface IExternalScreenerHandler
{
    /// <summary>
    /// Reports the result as an outcome value rather than throwing for an unknown instrument.
    /// </summary>
    Task<ExternalScreenerOutcome> OpenAsync(ExternalScreenerOpenRequest request);
}
