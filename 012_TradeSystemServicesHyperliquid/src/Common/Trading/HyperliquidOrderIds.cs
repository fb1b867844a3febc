using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.Hyperliquid.Common.Trading;

/// <summary>
/// Идентификаторы ордеров Hyperliquid.
/// <para>
/// Поле cloid на Hyperliquid — строгое hex с обязательным «0x» и ровно 32 hex-символами (16 байт).
/// </para>
/// <para>
/// Наш внутренний id (префикс вида + hex, ClientOrderId) преобразуется в cloid на границе:
/// первые два hex-символа занимает цифровой код вида, по которому префикс восстанавливается обратно.
/// </para>
/// </summary>
public static class HyperliquidOrderIds
{
    private const string KindRegular = "00";
    private const string KindPendingStop = "01";
    private const string KindStopLoss = "02";
    private const string KindTakeProfit = "03";

    public static string NewClientOrderId(OrderType type, OrderIntentSource source)
    {
        string prefix = PrefixFor(type, source);
        // Thirty hex characters plus the two-character kind code give the 32 hex that ToCloid
        // needs after the prefix is removed.
        string hex = Guid.NewGuid().ToString("N")[..30]; // 2 символа уходят цифровому коду вида
        // The kind code repeats the prefix inside the hex, because the prefix letters are dropped
        // from the cloid and FromCloid restores them from this code.
        return prefix + KindCode(prefix) + hex;
    }

    /// <summary>Id с явным префиксом вида (PS/SL/TP или пусто).</summary>
    public static string NewClientOrderId(string prefix)
    {
        string hex = Guid.NewGuid().ToString("N")[..30];
        return prefix + KindCode(prefix) + hex;
    }

    /// <summary>Префикс вида ордера: стоп → SL (или PS для отложенного стопа), тейк → TP, остальные → пусто.</summary>
    public static string PrefixFor(OrderType type, OrderIntentSource source)
    {
        return type switch
        {
            OrderType.StopLoss or OrderType.StopLossLimit => source is OrderIntentSource.Manual
                ? "PS"
                : "SL",
            OrderType.TakeProfit or OrderType.TakeProfitLimit => "TP",
            _ => string.Empty,
        };
    }

    /// <summary>Префикс вида из внутреннего id («» — у ордера сделки префикса нет).</summary>
    public static string ExtractPrefix(string clientOrderId)
    {
        if (string.IsNullOrEmpty(clientOrderId) || clientOrderId.Length < 2)
        {
            return string.Empty;
        }

        // Only PS, SL and TP count as prefixes. A regular id starts with the hex code "00", so it
        // yields an empty prefix here.
        string head = clientOrderId[..2];
        return head is "PS" or "SL" or "TP" ? head : string.Empty;
    }

    /// <summary>Вид пользовательского ордера по префиксу его id: PS/SL/TP; для остальных — null.</summary>
    public static ActiveOrderKind? KindFromPrefix(string clientOrderId)
    {
        return ExtractPrefix(clientOrderId) switch
        {
            "PS" => ActiveOrderKind.PendingStop,
            "SL" => ActiveOrderKind.StopLoss,
            "TP" => ActiveOrderKind.TakeProfit,
            _ => null,
        };
    }

    /// <summary>Выводит hex-часть после префикса вида из внутреннего id (строка 0x + ровно 32 hex).</summary>
    public static string ToCloid(string clientOrderId)
    {
        // For "SL02…" only the letters are removed, leaving "02" plus 30 hex. For a regular id
        // nothing is removed, and "00" plus 30 hex is already 32 characters.
        string hex = clientOrderId[ExtractPrefix(clientOrderId).Length..];
        if (hex.Length != 32 || !hex.All(Uri.IsHexDigit))
        {
            throw new FormatException($"Hyperliquid cloid: внутренний id «{clientOrderId}» не содержит 32 hex.");
        }

        // Lower case makes the output match FromCloid, which lowercases before reading the kind
        // code.
        return "0x" + hex.ToLowerInvariant();
    }

    /// <summary>Обратная сторона <see cref="ToCloid"/>: по cloid восстанавливает внутренний id
    /// (префикс вида + hex). Пустой cloid или cloid не из 32 hex → пустая строка.</summary>
    public static string FromCloid(string cloid)
    {
        if (string.IsNullOrEmpty(cloid))
        {
            return string.Empty;
        }

        // The 0x prefix is optional here, and a bare 32-hex value is accepted as well.
        string hex = cloid.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? cloid[2..] : cloid;
        if (hex.Length != 32)
        {
            return string.Empty;
        }

        // The hex characters themselves are not validated. Any 32-character tail is accepted, and
        // only its first two characters pick the prefix.
        hex = hex.ToLowerInvariant();
        string prefix = hex[..2] switch
        {
            KindPendingStop => "PS",
            KindStopLoss => "SL",
            KindTakeProfit => "TP",
            _ => string.Empty,
        };
        // The kind code stays in the hex, so FromCloid(ToCloid(id)) returns the original id in
        // lower case.
        return prefix + hex;
    }

    private static string KindCode(string prefix)
    {
        // Any unknown prefix, including an empty one, maps to "00", so FromCloid restores it as an
        // id with no prefix.
        return prefix switch
        {
            "PS" => KindPendingStop,
            "SL" => KindStopLoss,
            "TP" => KindTakeProfit,
            _ => KindRegular,
        };
    }
}
