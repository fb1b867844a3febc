/*
 * Pairs a text label with a decimal price as an immutable value set only through its constructor.
 */
namespace Render.Abstractions.OrderBook.Models;

/// <summary>A leader dot-line with its label.</summary>
public readonly struct LeaderReferenceInfo
{
    public string Label { get; }
    public decimal Price { get; }

    public LeaderReferenceInfo(string label, decimal price)
    {
        Label = label;
        Price = price;
    }
}
