using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.KuCoin.Common.Trading;

/// <summary>
/// clientOid ордеров KuCoin: двухбуквенный префикс вида (<b>PS</b> — отложенный стоп,
/// <b>SL</b> — стоп позиции, <b>TP</b> — тейк позиции, пусто — обычный ордер) и хвост из guid.
/// По префиксу вид ордера читается обратно (<see cref="KindFromPrefix"/>).
/// </summary>
internal static class KuCoinOrderIds
{
    /// <summary> Длина хвоста-guid после префикса (clientOid KuCoin — до 40 символов). </summary>
    private const int GuidChars = 24;

    /// <summary> clientOid с префиксом по типу ордера и источнику намерения. </summary>
    public static string NewClientOrderId(OrderType type, OrderIntentSource source) =>
        NewClientOrderId(PrefixFor(type, source));

    /// <summary> clientOid с явным префиксом. </summary>
    public static string NewClientOrderId(string prefix) =>
        prefix + Guid.NewGuid().ToString("N")[..GuidChars];

    /// <summary> Префикс по типу и источнику: стопы — <b>PS</b> от ручного ввода, иначе <b>SL</b>;
    /// тейк-профиты — <b>TP</b>; прочие — без префикса. </summary>
    public static string PrefixFor(OrderType type, OrderIntentSource source) =>
        type switch
        {
            OrderType.StopLoss or OrderType.StopLossLimit => source == OrderIntentSource.Algorithm ? "SL" : "PS",
            OrderType.TakeProfit or OrderType.TakeProfitLimit => source == OrderIntentSource.Algorithm ? "TP" : "PS",
            _ => string.Empty,
        };

    /// <summary> Префикс по виду активного ордера. </summary>
    public static string PrefixFor(ActiveOrderKind kind) => kind switch
    {
        ActiveOrderKind.PendingStop => "PS",
        ActiveOrderKind.StopLoss => "SL",
        ActiveOrderKind.TakeProfit => "TP",
        _ => string.Empty,
    };

    /// <summary> Префикс из clientOid; пусто для чужого/пустого id. </summary>
    public static string ExtractPrefix(string? clientOrderId)
    {
        if (string.IsNullOrEmpty(clientOrderId) || clientOrderId.Length < 2)
            return string.Empty;
        var prefix = clientOrderId[..2];
        return prefix is "PS" or "SL" or "TP" ? prefix : string.Empty;
    }

    /// <summary> Вид ордера из префикса; <c>null</c> для чужого id. </summary>
    public static ActiveOrderKind? KindFromPrefix(string? clientOrderId) =>
        ExtractPrefix(clientOrderId) switch
        {
            "PS" => ActiveOrderKind.PendingStop,
            "SL" => ActiveOrderKind.StopLoss,
            "TP" => ActiveOrderKind.TakeProfit,
            _ => null,
        };
}
