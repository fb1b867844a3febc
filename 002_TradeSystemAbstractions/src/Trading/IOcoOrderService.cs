using System.Threading;
using System.Threading.Tasks;
using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.Trading;

/// <summary>
/// Сервис для размещения OCO ордеров (One-Cancels-Other).
/// OCO состоит из двух ордеров: лимитный Above и stop-limit Below, 
/// которые существуют вместе - при исполнении одного второй автоматически отменяется.
/// </summary>
public interface IOcoOrderService
{
    /// <summary>
    /// Проверяет поддержку OCO для данной биржи и типа рынка.
    /// </summary>
    bool SupportsOco(string exchangeId, MarketType marketType);

    /// <summary>
    /// Размещает OCO ордер.
    /// </summary>
    /// <param name="request">Запрос OCO.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Результат размещения OCO.</returns>
    Task<OcoOrderResult> PlaceOco(OcoOrderRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Отменяет OCO ордер (список по OrderListId).
    /// </summary>
    /// <param name="symbol">Символ.</param>
    /// <param name="orderListId">ID списка OCO ордеров.</param>
    /// <param name="exchangeId">ID биржи.</param>
    /// <param name="marketType">Тип рынка (spot/futures).</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Результат отмены.</returns>
    Task<OrderCancelResult> CancelOcoList(
        string symbol, 
        long orderListId, 
        string exchangeId, 
        MarketType marketType,
        CancellationToken cancellationToken = default);
}
