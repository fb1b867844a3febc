namespace Bybit.Payloads;

/// <summary>
/// Turns Bybit's string ids (order, execution) into the long ids the shared models carry. A numeric
/// id is parsed as it is; any other id (UUIDs of linear orders) is hashed with 64-bit FNV-1a, so the
/// same id always gives the same value, though two distinct ids could collide. Null or empty gives 0.
/// </summary>
internal static class SymbolIdHasher
{
    public static long ParseSymbolId(string? id)
    {
        if (string.IsNullOrEmpty(id))
            return 0;

        if (long.TryParse(id, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var numeric))
            return numeric;

        unchecked
        {
            ulong hash = 14695981039346656037UL;
            foreach (var c in id)
            {
                hash ^= c;
                hash *= 1099511628211UL;
            }

            return (long)(hash & long.MaxValue);
        }
    }
}
