using TradeSystem.Core.Trading;

namespace TradeSystem.Services.GateIo.Common.Trading;

/// <summary>
/// Перевод кодов ошибок API шлюза в ключи ошибок <c>Trading.Error.*</c> и
/// признак «ордера уже нет».
/// </summary>
internal static class GateIoTradingErrors
{
    /// <summary> Ордера уже нет на бирже: HTTP 404 или код «не найден/закрыт/отменён/исполнен». </summary>
    public static bool IsOrderGone(GateIoApiException ex)
    {
        // A null code is treated as empty, so only the HTTP 404 check can still mark the order as
        // gone.
        var code = ex.ErrorCode ?? string.Empty;
        // NOT_FOUND is a substring test, so CLIENT_ID_NOT_FOUND and CONTRACT_NOT_FOUND also count
        // as a gone order.
        return ex.HttpStatus == 404
               || code.Contains("NOT_FOUND", StringComparison.OrdinalIgnoreCase)
               || code.Equals("ORDER_CLOSED", StringComparison.OrdinalIgnoreCase)
               || code.Equals("ORDER_CANCELLED", StringComparison.OrdinalIgnoreCase)
               || code.Equals("ORDER_FINISHED", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ключ ошибки по коду ответа шлюза; для неизвестного кода — <paramref name="fallbackKey"/>
    /// с кодом и текстом ошибки.
    /// </summary>
    public static string ToMessage(
        GateIoApiException ex,
        string fallbackKey,
        string exchangeLabel = "Gate")
    {
        var code = ex.ErrorCode ?? string.Empty;
        // Codes are upper-cased first, so the comparison is case-insensitive, matching
        // IsOrderGone.
        switch (code.ToUpperInvariant())
        {
            // Коды шлюза переводятся в ключи Trading.Error.*
            case "BALANCE_NOT_ENOUGH" or "INSUFFICIENT_AVAILABLE" or "FUTURES_BALANCE_NOT_ENOUGH"
                or "MARGIN_BALANCE_NOT_ENOUGH":
                return "Trading.Error.InsufficientFunds";
            case "ORDER_NOT_FOUND" or "ORDER_CANCELLED" or "ORDER_CLOSED" or "ORDER_FINISHED"
                or "CLIENT_ID_NOT_FOUND":
                return "Trading.Error.OrderAlreadyDone";
            case "SERVER_ERROR" or "TOO_FAST" or "TOO_BUSY":
                // The busy key carries the exchange message as its argument, while most other keys
                // take no argument.
                return TradingError.Key("Trading.Error.ExchangeBusy", ex.Message);
            case "REQUEST_EXPIRED":
                return "Trading.Error.TimeSync";
            case "IP_FORBIDDEN" or "INVALID_CREDENTIALS" or "INVALID_KEY" or "INVALID_SIGNATURE"
                or "READ_ONLY" or "FORBIDDEN":
                return TradingError.Key("Trading.Error.CredentialsMissing", exchangeLabel);
            case "ORDER_POC_IMMEDIATE" or "POC_FILL_IMMEDIATELY":
                return "Trading.Error.LimitMakerWouldMatch";
            case "CONTRACT_NOT_FOUND" or "INVALID_CURRENCY_PAIR":
                return "Trading.Error.UnknownSymbol";
            case "SIZE_TOO_SMALL" or "AMOUNT_TOO_LITTLE":
                return "Trading.Error.VolumeTooSmall";
            case "USER_NOT_FOUND":
                return TradingError.Key("Trading.Error.FuturesWalletMissing", exchangeLabel);
            default:
                // An unknown code keeps the raw code and message, for example "SOME_CODE: text",
                // so the error can still be diagnosed.
                return TradingError.Key(fallbackKey, $"{code}: {ex.Message}");
        }
    }
}
