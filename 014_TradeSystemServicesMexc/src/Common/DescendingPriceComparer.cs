/*
 * Reverses Price.CompareTo by swapping its arguments; the shared Instance orders the bid side.
 */
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Mexc.Common;

public sealed class DescendingPriceComparer : IComparer<Price>
{
    public static readonly DescendingPriceComparer Instance = new();
    public int Compare(Price x, Price y) => y.CompareTo(x);
}
