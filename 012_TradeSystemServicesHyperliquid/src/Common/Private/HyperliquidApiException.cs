using TradeSystem.Abstractions.Exchange;

namespace TradeSystem.Services.Hyperliquid.Common.Private;

/// <summary>
/// Ошибка запроса к Hyperliquid: <c>Kind</c> — «exchange» (ответ <c>{"status":"err"}</c>) или
/// «http» (статус вне 2xx, он в <c>HttpStatus</c>).
/// </summary>
public sealed class HyperliquidApiException : ExchangeApiException
{
    /// <summary>Вид ошибки: <c>exchange</c> или <c>http</c>; он же ErrorCode базового класса.</summary>
    public string Kind => ErrorCode;

    /// <summary>HTTP-статус ответа (0, если ответ пришёл с 2xx).</summary>
    public int HttpStatus { get; }

    public HyperliquidApiException(string kind, string message, int httpStatus = 0)
        : base(kind, message)
    {
        HttpStatus = httpStatus;
    }
}
