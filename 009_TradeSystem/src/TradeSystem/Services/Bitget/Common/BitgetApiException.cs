/*
 * Carries a Bitget API error code and message, passing "code: message" to the base exception.
 */
using TradeSystem.Abstractions.Exchange;

namespace TradeSystem.Services.Bitget.Common;

public sealed class BitgetApiException(string errorCode, string apiMessage)
    : ExchangeApiException(errorCode, $"{errorCode}: {apiMessage}")
{
    /// <summary>
    /// Keeps the raw API message apart from the combined text given to the base class.
    /// </summary>
    public string ApiMessage { get; } = apiMessage;
}
