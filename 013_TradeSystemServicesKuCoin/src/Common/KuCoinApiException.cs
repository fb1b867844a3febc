using TradeSystem.Abstractions.Exchange;

namespace TradeSystem.Services.KuCoin.Common;

/// <summary>
/// KuCoin-specific API error carrying the exchange code and the HTTP status.
/// </summary>
public sealed class KuCoinApiException : ExchangeApiException
{
    public int HttpStatus { get; }

    /// <summary>
    /// code is the exchange error code passed to the base class and read back as ErrorCode by the
    /// checks below.
    /// </summary>
    public KuCoinApiException(string code, string message, int httpStatus)
        : base(code, message)
    {
        HttpStatus = httpStatus;
    }

    // --- Error-kind classification (KuCoin spot + futures) ---

    /// <summary>
    /// The account is not a "unified account".
    /// </summary>
    public const string AccountNotUnifiedCode = "KUCOIN_ACCOUNT_NOT_UNIFIED";

    public bool IsAccountNotUnified => IsAccountNotUnifiedCode(ErrorCode);

    /// <summary>
    /// Static so a raw code can be classified without building an exception; a null code matches
    /// nothing and returns false.
    /// </summary>
    public static bool IsAccountNotUnifiedCode(string? code) => code is
        "116104" or "166114" or "163000" or "163520" or "166601" or AccountNotUnifiedCode;

    /// <summary>
    /// "Order not found / already closed" codes.
    /// </summary>
    public bool IsOrderNotFound => ErrorCode is
        "110179" or "116052" or "116101" or "116102" or "100001" or "100004";

    /// <summary>
    /// Auth/credential invalidity codes.
    /// </summary>
    public bool IsAuthError => ErrorCode is
        "400001" or "400003" or "400004" or "400005" or "400006" or "400007";

    /// <summary>
    /// Signature timestamp outside KuCoin's accepted window.
    /// </summary>
    public bool IsTimestampInvalid => ErrorCode == "400002";
}
