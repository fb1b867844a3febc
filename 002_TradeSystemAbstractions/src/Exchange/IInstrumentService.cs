/*
 * Fetches the instrument collection asynchronously; the cancellation token can abort it.
 */
using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.Exchange;

public interface IInstrumentService
{
    Task<IReadOnlyCollection<Instrument>> GetInstruments(CancellationToken cancellationToken);
}
