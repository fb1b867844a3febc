using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.GateIo.Common.Trading;

/// <summary>
/// Опознавательная метка, которую провайдер вшивает в <c>t-{id}</c> своих создаваемых
/// ордеров Gate.
/// </summary>
/// <remarks>
/// <para>Клиентский id — двухбуквенный префикс роли (<b>PS</b>, <b>SL</b> или <b>TP</b>)
/// и хвост из guid. <see cref="ExtractPrefix"/>/<see cref="KindFromPrefix"/> читают
/// роль обратно из id.</para>
/// <para>Наши id: 2+24=26 символов, в тексте с <c>t-</c> — 28.</para>
/// </remarks>
internal static class GateIoOrderText
{
    /// <summary> Длина хвоста-guid после двухбуквенного префикса. </summary>
    private const int GuidChars = 24;

    /// <summary> Клиентский id с префиксом по типу ордера и источнику намерения
    /// (см. <see cref="PrefixFor(OrderType, OrderIntentSource)"/>). </summary>
    public static string NewClientOrderId(OrderType type, OrderIntentSource source) =>
        NewClientOrderId(PrefixFor(type, source));

    /// <summary> Клиентский id с явным префиксом. </summary>
    public static string NewClientOrderId(string prefix) =>
        prefix + Guid.NewGuid().ToString("N")[..GuidChars];

    /// <summary> <c>text</c>, уходящий в Gate: id обязан начинаться с префикса <c>t-</c>. </summary>
    public static string ToText(string clientOrderId) => "t-" + clientOrderId;

    /// <summary> Префикс по типу и источнику намерения: стоп-ордера — <b>PS</b> для источника
    /// по умолчанию, иначе <b>SL</b>; тейк-профиты — <b>TP</b>; прочие — без префикса. </summary>
    public static string PrefixFor(OrderType type, OrderIntentSource source) =>
        type switch
        {
            OrderType.StopLossLimit or OrderType.StopLoss => source == default
                ? "PS"
                : "SL",
            OrderType.TakeProfitLimit or OrderType.TakeProfit => "TP",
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

    /// <summary> Префикс из клиентского id; пусто для чужого/пустого id. </summary>
    public static string ExtractPrefix(string clientOrderId)
    {
        // The length check alone would cover the empty case; ids shorter than two characters carry
        // no prefix.
        if (string.IsNullOrEmpty(clientOrderId) || clientOrderId.Length < 2)
            return string.Empty;
        var prefix = clientOrderId[..2];
        // Only the three known roles are accepted, so an id from another source that happens to
        // start with other letters gives an empty prefix.
        return prefix is "PS" or "SL" or "TP" ? prefix : string.Empty;
    }

    /// <summary> Вид ордера из префикса; <c>null</c> для чужого id. </summary>
    public static ActiveOrderKind? KindFromPrefix(string clientOrderId) =>
        ExtractPrefix(clientOrderId) switch
        {
            "PS" => ActiveOrderKind.PendingStop,
            "SL" => ActiveOrderKind.StopLoss,
            "TP" => ActiveOrderKind.TakeProfit,
            _ => null,
        };

    /// <summary> Метка ордера вида <c>{PS|SL|TP}#{id}</c>. </summary>
    public static string Marker(ActiveOrderKind kind, long id) => PrefixFor(kind) + "#" + id;

    /// <summary> Вид своего ордера по его тексту (<c>t-{id}</c>). </summary>
    public static ActiveOrderKind? KindFromText(string? text) =>
        KindFromPrefix(TradeSystem.Services.GateIo.Common.UserData.Mapping.GateIoUserDataMapping
            .ClientOrderIdFromText(text));
}
