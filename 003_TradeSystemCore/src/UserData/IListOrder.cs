namespace TradeSystem.Core.UserData;

/// <summary>
/// Individual order information within an OCO list
/// </summary>
public interface IListOrder
{
    /// <summary>
    /// Symbol name
    /// </summary>
    string Symbol { get; }

    /// <summary>
    /// Order ID
    /// </summary>
    long OrderId { get; }

    /// <summary>
    /// Client order ID
    /// </summary>
    string ClientOrderId { get; }
}
