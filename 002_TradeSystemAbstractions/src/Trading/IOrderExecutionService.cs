using System.Threading;
using System.Threading.Tasks;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;

namespace TradeSystem.Abstractions.Trading;

/// <summary>
/// Сервис исполнения торговых ордеров
/// </summary>
public interface IOrderExecutionService
{
    /// <summary>
    /// ID биржи
    /// </summary>
    string ExchangeId { get; }
    
    /// <summary>
    /// Тип рынка
    /// </summary>
    MarketType MarketType { get; }
    
    /// <summary>
    /// Исполнить ордер
    /// </summary>
    Task<OrderExecutionResult> Execute(
        OrderIntent intent,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Валидировать ордер без исполнения
    /// </summary>
    (bool IsValid, string? Error) Validate(OrderIntent intent);
    
    /// <summary>
    /// Отменить ордер
    /// </summary>
    Task<OrderCancelResult> Cancel(
        string symbol,
        long? orderId,
        string? clientOrderId,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Изменить цену ордера.
    /// Отменяет старый ордер и создаёт новый с той же стороной и количеством.
    /// </summary>
    /// <param name="symbol">Символ</param>
    /// <param name="orderId">ID ордера для отмены</param>
    /// <param name="clientOrderId">ClientOrderId ордера для отмены</param>
    /// <param name="newPrice">Новая цена ордера</param>
    /// <param name="quantity">Количество (в базовом активе)</param>
    /// <param name="side">Сторона ордера (Buy/Sell)</param>
    /// <param name="kind">Тип ордера (Limit или Stop)</param>
    /// <param name="cancellationToken">Токен отмены</param>
    Task<OrderModifyResult> Modify(
        string symbol,
        long? orderId,
        string? clientOrderId,
        decimal newPrice,
        decimal quantity,
        TradeSystem.Core.UserData.OrderSide side,
        ActiveOrderKind kind = ActiveOrderKind.Regular,
        CancellationToken cancellationToken = default);
}
