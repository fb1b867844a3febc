/*
 * Side of a flip signal, with two values: long or short.
 */
namespace TradeSystem.Core.Flip;

public enum FlipDirection
{
    Long,
    Short
}
