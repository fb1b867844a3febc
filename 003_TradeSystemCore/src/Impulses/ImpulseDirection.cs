/*
 * Direction filter for impulses: both ways, up only or down only.
 */
namespace TradeSystem.Core.Impulses;

public enum ImpulseDirection
{
    Both,
    Up,
    Down,
}
