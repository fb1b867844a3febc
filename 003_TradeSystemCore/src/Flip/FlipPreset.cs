/*
 * Named set of flip settings; both properties start non-null, and the name starts empty.
 */
namespace TradeSystem.Core.Flip;

public sealed class FlipPreset
{
    public string Name { get; set; } = string.Empty;
    public FlipSettings Values { get; set; } = new();
}
