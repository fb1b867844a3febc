/*
 * Bundles the order-badge and execution-badge use cases into one object: both arrive through the
 * constructor, are stored unchanged, and are exposed through read-only properties.
 */
using Microsoft.Extensions.Logging;

namespace TradeSystem.UseCases.Trading;

public sealed class BadgeUseCases
{
    private readonly GetOrderBadgesUseCase _orderBadges;
    private readonly ExecutionBadgesUseCase _executionBadges;

    public GetOrderBadgesUseCase OrderBadges => _orderBadges;
    public ExecutionBadgesUseCase ExecutionBadges => _executionBadges;


    public BadgeUseCases(GetOrderBadgesUseCase orderBadges, ExecutionBadgesUseCase executionBadges)
    {
        _orderBadges = orderBadges;
        _executionBadges = executionBadges;
    }
}
