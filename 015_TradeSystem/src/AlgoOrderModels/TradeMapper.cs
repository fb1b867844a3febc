using System;
using System.Globalization;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;
using TradeSystem.Services.Constants;

namespace AlgoOrderModels;

/// <summary>
/// Парсер сделки OKX
/// </summary>
internal static class TradeMapper
{
    /// <summary>
    /// Конвертирует сырое сообщение OKX в доменную модель сделки
    /// </summary>
    /// <param name="data">Сырые данные сделки</param>
    /// <param name="symbol">Тикер</param>
    /// <returns>Доменная модель сделки или null при ошибке</returns>
    public static Trade? ToTrade(TradeFill? data, Symbol symbol)
    {
        // Any missing or unparsable price, size or timestamp rejects the whole trade with null
        // rather than substituting zero.
        if (data == null)
        {
            return null;
        }

        if (!TryParseMoneyDecimal(data.Price, out var price))
        {
            return null;
        }

        if (!TryParseMoneyDecimal(data.Size, out var quantity))
        {
            return null;
        }

        if (!long.TryParse(data.Ts, NumberStyles.Integer, CultureInfo.InvariantCulture, out var timestampMs))
        {
            return null;
        }

        var time = DateTimeOffset.FromUnixTimeMilliseconds(timestampMs);
        // Any side value other than Buy, ignoring case, including null or unknown text, becomes
        // Sell.
        var side = string.Equals(data.Side, ExchangeKeys.Buy, StringComparison.OrdinalIgnoreCase)
            ? TradeSide.Buy
            : TradeSide.Sell;
        // The trade id is optional: a missing or non-numeric value leaves it at 0 without
        // rejecting the trade.
        long tradeId = 0;

        if (!string.IsNullOrEmpty(data.TradeId))
            _ = long.TryParse(data.TradeId, NumberStyles.Integer, CultureInfo.InvariantCulture, out tradeId);

        return new Trade(symbol, new Price(price), new Quantity(quantity), time, side, tradeId);
    }

    /// <summary>
    /// Разбирает цену-кол-во с учетом разделителей.
    /// </summary>
    /// <param name="raw">Сырой цена-количество.</param>
    /// <param name="value">Преобразованное значение.</param>
    /// <returns>Успешно или с ошибкой. </returns>
    private static bool TryParseMoneyDecimal(string raw, out decimal value)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            value = default;
            return false;
        }

        // Same rules as the order book parser: invariant culture, thousands separators, sign and
        // exponent allowed.
        return decimal.TryParse(
            raw,
            NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign |
            NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture,
            out value);
    }
}
