using System;

namespace TradeSystem.Abstractions.Exchange;

/// <summary>
/// Ошибка, возвращённая API биржи, с кодом ошибки биржи.
/// </summary>
public class ExchangeApiException : Exception
{
    /// <summary>
    /// The exchange's own error code, kept apart from the message so callers can branch on it.
    /// </summary>
    public string ErrorCode { get; }

    public ExchangeApiException(string errorCode, string message)
        : base(message)
    {
        ErrorCode = errorCode;
    }

    public ExchangeApiException(string errorCode, string message, Exception innerException)
        : base(message, innerException)
    {
        ErrorCode = errorCode;
    }
}
