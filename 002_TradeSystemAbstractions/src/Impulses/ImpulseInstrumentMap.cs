namespace TradeSystem.Abstractions.Impulses;

/// <summary>
/// Instruments named by an impulse poll response, keyed by the name used in the posts.
/// </summary>
public sealed class ImpulseInstrumentMap : Dictionary<string, string>
{
}
