/*
 * Limits which signal sides are allowed: both, long only or short only.
 */
namespace TradeSystem.Core.Flip;

public enum FlipDirectionFilter
{
    All,
    LongOnly,
    ShortOnly
}
