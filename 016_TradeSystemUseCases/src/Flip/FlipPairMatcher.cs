/*
 * Pairs leader-exchange spot instruments with follower-exchange instruments that share a base
 * asset. Match first filters followers through IsLeaderSpotCandidate and buckets them by base
 * asset after NormalizePerpetualBaseAlias strips a numeric or "k" prefix. It then filters each
 * leader the same way and looks up that leader's bucket. SelectFollower picks at most one follower
 * per leader. The ratio of the two prefix multipliers becomes the pair's price scale, so quotes
 * for contracts denominated in different units can be compared.
 */
using System.Globalization;
using TradeSystem.Core.Common;
using TradeSystem.Core.Flip;

namespace TradeSystem.UseCases.Flip;

/// <summary>
/// Builds comparable instrument pairs between leader and follower exchanges, matched on the
/// normalized base asset. Only instruments passing <see cref="IsLeaderSpotCandidate"/> take part:
/// spot, not pre-launch, quoted in USDT (USDC on Hyperliquid).
/// </summary>
public static class FlipPairMatcher
{
    /// <summary>
    /// Also appended to the stripped base to form each pair's display symbol, e.g. "PEPE" becomes
    /// "PEPEUSDT".
    /// </summary>
    private const string UsdT = "USDT";
    private const string HyperliquidExchangeId = "Hyperliquid";
    private const string HyperliquidQuote = "USDC";

    public static IReadOnlyList<FlipInstrumentPair> Match(
        IReadOnlyCollection<Instrument> leaderInstruments,
        IReadOnlyCollection<Instrument> followerInstruments)
    {
        // Keys are case-insensitive, so "pepe" and "PEPE" bases land in one bucket. A bucket holds
        // several followers when more than one instrument shares a base.
        Dictionary<string, List<Instrument>> followerById = new(StringComparer.OrdinalIgnoreCase);
        foreach (Instrument instrument in followerInstruments)
        {
            if (!IsLeaderSpotCandidate(instrument))
                continue;
            string normalized = GetBaseAsset(instrument);
            decimal _;
            // Only the stripped name matters here. The follower's multiplier is recomputed at
            // pairing time from whichever bucket entry is chosen.
            normalized = NormalizePerpetualBaseAlias(normalized, out _);
            if (!followerById.TryGetValue(normalized, out List<Instrument>? list))
            {
                list = new List<Instrument>(1);
                followerById[normalized] = list;
            }
            list.Add(instrument);
        }

        List<FlipInstrumentPair> pairs = new();
        foreach (Instrument leader in leaderInstruments)
        {
            // Leaders face the same filter as followers, so a leader that is not a spot instrument
            // with an accepted quote never yields a pair.
            if (!IsLeaderSpotCandidate(leader))
                continue;
            string normalized = GetBaseAsset(leader);
            decimal leaderMultiplier;
            normalized = NormalizePerpetualBaseAlias(normalized, out leaderMultiplier);
            // Leaders with no follower of the same base are skipped. The output holds at most one
            // pair per leader, in leader order, while one follower may be paired with several
            // leaders.
            if (!followerById.TryGetValue(normalized, out List<Instrument>? bucket))
                continue;
            Instrument? follower = SelectFollower(leader, bucket);
            if (!follower.HasValue)
                continue;
            decimal followerMultiplier;
            NormalizePerpetualBaseAlias(GetBaseAsset(follower.Value), out followerMultiplier);
            // Example: leader base "kPEPE" gives multiplier 1000 and follower base "PEPE" gives 1,
            // so priceScale is 1 / 1000 = 0.001. Every multiplier NormalizePerpetualBaseAlias
            // returns is 1 or a positive power of ten, so the division is never by zero.
            decimal priceScale = followerMultiplier / leaderMultiplier;
            pairs.Add(new FlipInstrumentPair(leader, follower.Value, priceScale, normalized + UsdT));
        }
        return pairs;
    }

    /// <summary>
    /// A spot instrument that is not pre-launch and is quoted in USDT (USDC on Hyperliquid).
    /// Without a quote asset, the normalized symbol must end in USDT.
    /// </summary>
    private static bool IsLeaderSpotCandidate(Instrument instrument)
    {
        if (instrument.MarketType != MarketType.Spot || instrument.IsPreLaunch)
            return false;
        string quote = instrument.QuoteAsset;
        if (string.IsNullOrEmpty(quote))
            return Symbol.NormalizeForCrossExchangeMatch(instrument.Symbol.Value).EndsWith(UsdT, StringComparison.OrdinalIgnoreCase);
        // Hyperliquid is tested before the generic USDT rule, so a Hyperliquid instrument quoted
        // in USDT is rejected.
        if (string.Equals(instrument.ExchangeId, HyperliquidExchangeId, StringComparison.OrdinalIgnoreCase))
            return string.Equals(quote, HyperliquidQuote, StringComparison.OrdinalIgnoreCase);
        return string.Equals(quote, UsdT, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prefers the instrument's explicit base asset. Otherwise it strips one trailing USDT from the
    /// cross-exchange-normalized symbol, e.g. "BTCUSDT" gives "BTC". A symbol without that suffix
    /// is returned whole.
    /// </summary>
    private static string GetBaseAsset(Instrument instrument)
    {
        if (!string.IsNullOrEmpty(instrument.BaseAsset))
            return instrument.BaseAsset;
        string normalized = Symbol.NormalizeForCrossExchangeMatch(instrument.Symbol.Value);
        return normalized.EndsWith(UsdT, StringComparison.OrdinalIgnoreCase)
            ? normalized.Substring(0, normalized.Length - UsdT.Length)
            : normalized;
    }

    /// <summary>
    /// A lone candidate is returned without comparing symbols. With several, the first whose
    /// normalized symbol equals the leader's wins. If none matches, the null result makes Match
    /// drop the leader.
    /// </summary>
    private static Instrument? SelectFollower(Instrument leader, List<Instrument> candidates)
    {
        if (candidates.Count == 1)
            return candidates[0];
        string normalizedLeader = Symbol.NormalizeForCrossExchangeMatch(leader.Symbol.Value);
        foreach (Instrument candidate in candidates)
        {
            if (Symbol.NormalizeForCrossExchangeMatch(candidate.Symbol.Value).Equals(normalizedLeader, StringComparison.OrdinalIgnoreCase))
                return candidate;
        }
        return null;
    }

    /// <summary>
    /// Normalises the perpetual-contract naming variants that refer to the same underlying base
    /// asset (a "k" prefix or a power-of-ten numeric prefix) and returns the multiplier the prefix
    /// stands for.
    /// </summary>
    internal static string NormalizePerpetualBaseAlias(string normalizedBase, out decimal multiplier)
    {
        multiplier = decimal.One;
        int digitEnd;
        string lexPart;
        if (normalizedBase.StartsWith("1000", StringComparison.Ordinal) && normalizedBase.Length > 2 && !char.IsDigit(normalizedBase[2]))
        {
            multiplier = 1000000m;
            return normalizedBase.Substring(2);
        }
        // A lowercase 'k' followed by an uppercase letter, e.g. "kPEPE", gives "PEPE" with
        // multiplier 1000. The test is case-sensitive, so "KAVA" stays unchanged.
        if (normalizedBase.Length > 1 && normalizedBase[0] == 'k' && char.IsUpper(normalizedBase[1]))
        {
            multiplier = 1000m;
            return normalizedBase.Substring(1);
        }
        // General numeric prefix: count the leading digits.
        digitEnd = 0;
        while (digitEnd < normalizedBase.Length && char.IsDigit(normalizedBase[digitEnd]))
            digitEnd++;
        // At least two leading digits and a non-digit remainder are required, so "1INCH" (one
        // digit) and an all-digit base stay unchanged.
        if (digitEnd < 2 || digitEnd == normalizedBase.Length)
            return normalizedBase;
        lexPart = normalizedBase.Substring(0, digitEnd);
        // Only a 1 followed solely by zeros counts as a multiplier. "1000PEPE" gives "PEPE" with
        // 1000, while "1500X" and "2000X" stay unchanged with multiplier 1.
        if (lexPart[0] != '1')
            return normalizedBase;
        for (int i = 1; i < lexPart.Length; i++)
        {
            if (lexPart[i] != '0')
                return normalizedBase;
        }
        multiplier = decimal.Parse(lexPart, NumberStyles.None, CultureInfo.InvariantCulture);
        return normalizedBase.Substring(digitEnd);
    }
}
