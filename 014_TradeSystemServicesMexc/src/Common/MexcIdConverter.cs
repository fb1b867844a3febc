/*
 * Turns an order id string into a long: blank gives 0, numeric text parses directly, and anything
 * else is hashed with 64-bit FNV-1a over its UTF-16 chars.
 */
namespace TradeSystem.Services.Mexc.Common;

public static class MexcIdConverter
{
    public static long ParseOrderId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return 0;

        if (long.TryParse(value, out var numeric))
            return numeric;

        return Fnv1a64(value);
    }

    private static long Fnv1a64(string s)
    {
        ulong hash = 14695981039346656037UL;
        const ulong prime = 1099511628211UL;
        foreach (var c in s)
        {
            hash ^= c;
            hash *= prime;
        }
        // Clearing the sign bit keeps hashed ids non-negative.
        return (long)(hash & 0x7FFFFFFFFFFFFFFF);
    }
}
