/*
 * Carries a BingX error code and message through the shared exchange API exception base unchanged.
 */
using TradeSystem.Abstractions.Exchange;

namespace TradeSystem.Services.BingX.Common;

/// <summary>Ошибка API BingX (ненулевой <c>code</c> ответа).</summary>
public sealed class BingXApiException : ExchangeApiException
{
    public BingXApiException(string errorCode, string message)
        : base(errorCode, message)
    {
    }
}
