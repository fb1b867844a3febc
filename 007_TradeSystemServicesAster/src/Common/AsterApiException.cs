using TradeSystem.Abstractions.Exchange;

namespace TradeSystem.Services.Aster.Common;

/// <summary>
/// Exception for the Aster API. The base class
/// <see cref="ExchangeApiException"/> receives <c>(Code.ToString(), Message)</c>;
/// the HTTP status and typed accessors are extra values for callers (logging,
/// retries, behavior branching).
/// </summary>
public sealed class AsterApiException : ExchangeApiException
{
    public int HttpStatus { get; }
    public int Code { get; }

    /// <summary>Signature rejected by the exchange (code -1022).</summary>
    public bool IsSignatureInvalid => Code == -1022;

    /// <summary>Nonce or timestamp rejected (codes -4225, -1021).</summary>
    public bool IsNonceInvalid => Code is -4225 or -1021;

    /// <summary>Deposit required (code -5050).</summary>
    public bool IsDepositRequired => Code == -5050;

    /// <summary>
    /// Codes -2013 and -2011 both count as order-not-found, so callers can treat either one the
    /// same way.
    /// </summary>
    public bool IsOrderNotFound => Code is -2013 or -2011;

    public AsterApiException(int code, string message, int httpStatus)
        : base(code.ToString(), message)
    {
        Code = code;
        HttpStatus = httpStatus;
    }
}
