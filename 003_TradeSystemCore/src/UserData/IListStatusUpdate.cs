namespace TradeSystem.Core.UserData;

/// <summary>
/// OCO (One-Cancels-the-Other) order list status
/// </summary>
public interface IListStatusUpdate : IUserDataEvent
{
    /// <summary>
    /// Symbol name
    /// </summary>
    string Symbol { get; }

    /// <summary>
    /// Order list ID
    /// </summary>
    long OrderListId { get; }

    /// <summary>
    /// Contingency type (usually "OCO")
    /// </summary>
    string ContingencyType { get; }

    /// <summary>
    /// Status type of the list
    /// </summary>
    ListStatusType ListStatusType { get; }

    /// <summary>
    /// Overall status of the list order
    /// </summary>
    ListOrderStatus ListOrderStatus { get; }

    /// <summary>
    /// Reject reason if applicable
    /// </summary>
    string RejectReason { get; }

    /// <summary>
    /// List client order ID
    /// </summary>
    string ListClientOrderId { get; }

    /// <summary>
    /// Transaction timestamp
    /// </summary>
    long TransactionTime { get; }

    /// <summary>
    /// Orders in the list
    /// </summary>
    IReadOnlyList<IListOrder> Orders { get; }
}
