using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.Aster.Common.Trading;

/// <summary>
/// clientOrderId 커스텀 — ADR #18 §H-3.
/// <para>
/// ActiveOrders 동기화는 **clientOrderId 의 의도 prefix** 로만 stop/tp/ps 를
/// 구분 가능하므로 prefix 부여가 필수.
/// 형식은 prefix 2 자 + guid N 포맷(32 hex).
/// prefix 는 파싱 기준이므로 보존한다.
/// </para>
/// </summary>
internal static class AsterOrderIds
{
    /// <summary>
    /// Stop and take-profit orders get a two-letter intent prefix. Any other type gets an empty
    /// prefix, so its ID is a bare 32-hex guid and reads back as no kind.
    /// </summary>
    public static string NewClientOrderId(
        TradeSystem.Core.UserData.OrderType type,
        TradeSystem.Core.Trading.OrderIntentSource source) => NewClientOrderId(PrefixFor(type, source));

    /// <summary>
    /// The "N" format has no dashes, so the ID is exactly prefix length plus 32 hex characters.
    /// </summary>
    public static string NewClientOrderId(string prefix) =>
        prefix + Guid.NewGuid().ToString("N");

    /// <summary>
    /// A trailing stop maps to PS or SL just like a plain stop. The source decides which, so the
    /// intent stays readable after the order type changes.
    /// </summary>
    public static string PrefixFor(
        TradeSystem.Core.UserData.OrderType type,
        TradeSystem.Core.Trading.OrderIntentSource source) =>
        type switch
        {
            OrderType.StopLoss or OrderType.TrailingStopMarket =>
                source is OrderIntentSource.Manual ? "PS" : "SL",
            OrderType.TakeProfit => "TP",
            _ => string.Empty
        };

    /// <summary>
    /// 커스텀 ID 이면 프리픽스, 아니면 빈 문자열.
    /// 2 자 미만이거나 알려진 프리픽스가 아니면 빈 문자열을 돌려준다.
    /// </summary>
    public static string ExtractPrefix(string? clientOrderId)
    {
        // A null, empty or one-character ID returns empty here. This keeps the two-character slice
        // below from throwing.
        if (string.IsNullOrEmpty(clientOrderId) || clientOrderId.Length < 2)
            return string.Empty;
        // The match is case-sensitive, so lowercase "ps" is not taken as a prefix.
        var p = clientOrderId[..2];
        return p is "PS" or "SL" or "TP"
            ? p
            : string.Empty;
    }

    /// <summary>
    /// Null means the ID carries no known intent. Callers must handle that case rather than
    /// defaulting to a kind.
    /// </summary>
    public static ActiveOrderKind? KindFromPrefix(string? clientOrderId)
        => ExtractPrefix(clientOrderId) switch
        {
            "PS" => ActiveOrderKind.PendingStop,
            "SL" => ActiveOrderKind.StopLoss,
            "TP" => ActiveOrderKind.TakeProfit,
            _ => null
        };
}
