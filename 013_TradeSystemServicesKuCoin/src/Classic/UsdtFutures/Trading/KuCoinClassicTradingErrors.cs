using System.Globalization;
using TradeSystem.Core.Trading;
using TradeSystem.Services.KuCoin.Common;

namespace TradeSystem.Services.KuCoin.Classic.UsdtFutures.Trading;

/// <summary>
/// Разбор кодов ошибок KuCoin для торговли: распознавание исчезнувшего ордера, несовпадения режима и перевод кода в ключ сообщения терминала.
/// </summary>
internal static class KuCoinClassicTradingErrors
{
    /// <summary>Ордер уже исполнен или отменён (`100001`, `100004`) либо SPOT-ордер не найден.</summary>
    public static bool IsOrderGone(KuCoinApiException ex) => ex.ErrorCode is "100001" or "100004" || IsSpotOrderGone(ex);

    /// <summary>
    /// Отсутствие SPOT-ордера: код `400100` или `400400`, а сообщение содержит «exist» и «order». Сообщение читается поиском, а не сверкой
    /// равенства: KuCoin встраивает в текст идентификатор ордера.
    /// </summary>
    public static bool IsSpotOrderGone(KuCoinApiException ex) => ex.ErrorCode is "400100" or "400400"

                                                               && ex.Message.Contains("exist", StringComparison.OrdinalIgnoreCase)

                                                               && ex.Message.Contains("order", StringComparison.OrdinalIgnoreCase);

    /// <summary>Коды несовпадения режима: `330005`, `330006`, `330011`, `330012`.</summary>
    public static bool IsModeMismatch(KuCoinApiException ex) => ex.ErrorCode is "330005" or "330006" or "330011" or "330012";

    /// <summary>Код ошибки числом; `null`, если код не число.</summary>
    public static int? NumericCode(KuCoinApiException ex)
    {
        // Returns null for non-numeric codes such as an empty or alphabetic ErrorCode; leading
        // sign and surrounding whitespace are accepted by NumberStyles.Integer.
        return int.TryParse(ex.ErrorCode, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code) ? code : null;
    }

    /// <summary>
    /// Maps a KuCoin error code to a terminal message key; unlisted codes use fallbackKey with
    /// "code: message" as the argument, so the raw exchange text stays visible.
    /// </summary>
    public static string ToMessage(KuCoinApiException ex, string fallbackKey, string exchangeLabel = "KuCoin")
    {
        return ex.ErrorCode switch
        {
            "300003" or "300018" or "330008" or "200004" => "Trading.Error.InsufficientFunds",
            "100004" or "100001" => "Trading.Error.OrderAlreadyDone",
            "300012" or "300017" => "Trading.Error.VolumeTooSmall",
            "429001" or "300002" or "429000" => TradingError.Key("Trading.Error.ExchangeBusy", ex.Message),
            "400002" => "Trading.Error.TimeSync",
            "400003" or
            "400004" or
            "400001" or
            "400007" or
            "400005" or
            "400006" => TradingError.Key("Trading.Error.CredentialsMissing", exchangeLabel),
            _ => TradingError.Key(fallbackKey, $"{ex.ErrorCode}: {ex.Message}")
        };
    }
}
