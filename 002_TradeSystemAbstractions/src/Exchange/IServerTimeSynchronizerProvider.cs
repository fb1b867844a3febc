/*
 * Returns the server time synchronizer for a given exchange id.
 */
namespace TradeSystem.Abstractions.Exchange;

public interface IServerTimeSynchronizerProvider
{
    IServerTimeSynchronizer Get(string exchangeId);
}
