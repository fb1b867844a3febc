/*
 * Describes a leader/follower instrument pairing, with a decimal multiplier for the leader price
 * and a display label. It derives a composite key and a readable description from these.
 */
using TradeSystem.Core.Common;

namespace TradeSystem.Core.Flip;

public sealed class FlipInstrumentPair
{
    public FlipInstrumentPair(Instrument leader, Instrument follower, decimal leaderPriceMultiplier, string displaySymbol)
    {
        Leader = leader;
        Follower = follower;
        LeaderPriceMultiplier = leaderPriceMultiplier;
        DisplaySymbol = displaySymbol;
    }

    public Instrument Leader { get; }
    public Instrument Follower { get; }
    public decimal LeaderPriceMultiplier { get; }
    public string DisplaySymbol { get; }

    /// <summary>
    /// Concatenates Leader.Key, the string from a.q.adh() and Follower.Key, so swapping leader and
    /// follower gives a different key.
    /// </summary>
    public string Key => Leader.Key + a.q.adh() + Follower.Key;
    public override string ToString() => $"{DisplaySymbol}: {Leader.ExchangeId}:{Leader.Symbol.Value} -> {Follower.ExchangeId}:{Follower.Symbol.Value}";
}
