namespace TradeSystem.Services.Hyperliquid.Common.Trading;

/// <summary>Результат выставления/отмены ордера Hyperliquid (для одного ордера из пакета).</summary>
/// <param name="Status">Статус ответа биржи: <c>resting</c> | <c>filled</c> | <c>waitingForTrigger</c> | <c>waitingForFill</c> | <c>success</c> (отмена) | <c>error</c>.</param>
/// <param name="Oid">Биржевой идентификатор ордера (0, если биржа не вернула).</param>
/// <param name="TotalSz">Итого заполнено (только для <c>filled</c>).</param>
/// <param name="AvgPx">Средняя цена исполнения (только для <c>filled</c>).</param>
/// <param name="Error">Текст ошибки биржи (только для <c>error</c>).</param>
public sealed record HyperliquidOrderResult(
    string Status,
    long Oid,
    decimal TotalSz,
    decimal AvgPx,
    string? Error)
{
    /// <summary>Биржа отвергла ордер/операцию.</summary>
    public bool IsError => Error is not null;

    /// <summary>Ордер исполнен полностью немедленно.</summary>
    public bool IsFilled => Status == "filled";
}
