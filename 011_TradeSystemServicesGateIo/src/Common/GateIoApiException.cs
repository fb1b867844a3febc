using System;
using TradeSystem.Abstractions.Exchange;

namespace TradeSystem.Services.GateIo.Common;

/// <summary>
/// Ошибка Gate.io API, распарсенная из тела ответа: <c>ErrorCode</c> — бизнес-метка
/// (<c>label</c>), <c>ErrorMessage</c> — человекочитаемое сообщение (<c>message</c>), <c>HttpStatus</c>.
/// </summary>
public sealed class GateIoApiException : ExchangeApiException
{
    public int HttpStatus { get; }

    /// <summary>На фьючерсной торговле профиль без открытого фьючерсного счёта (до первой сделки) — USER_NOT_FOUND.</summary>
    public bool IsFuturesAccountMissing =>
        string.Equals(ErrorCode, "USER_NOT_FOUND", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The label becomes ErrorCode in the base class; callers match on it, not on the message.
    /// </summary>
    public GateIoApiException(string label, string message, int httpStatus)
        : base(label, message)
    {
        HttpStatus = httpStatus;
    }
}
