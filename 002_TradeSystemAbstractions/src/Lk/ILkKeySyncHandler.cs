/*
 * Declares a handler that processes an LkKeySyncPayload asynchronously and reports one of four
 * outcomes.
 */
using System.Threading.Tasks;

namespace TradeSystem.Abstractions.Lk;

public enum LkKeySyncOutcome
{
    Confirmed,
    Cancelled,
    Duplicate,
    Busy
}

public interface ILkKeySyncHandler
{
    Task<LkKeySyncOutcome> HandleAsync(LkKeySyncPayload payload);
}
