/*
 * Keeps a local table of listings, one row per exchange, market type and symbol, and serves
 * filtered reads, upserts and several kinds of deletion over it. Every method opens its own
 * connection through OpenAsync and disposes it before returning, so no connection is shared
 * between calls. InitializeAsync creates the table and has to run first, since the other methods
 * fail on a missing table. Enums are stored as their names and times as fixed-width UTC text from
 * ToText. Read turns them back into values through Enum.Parse and FromText.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using TradeSystem.Abstractions.Listings;
using TradeSystem.Core.Common;
using TradeSystem.Core.Listings;

namespace TradeSystem.Services.Listings;

/// <summary>
/// SQLite cache of listings in %LocalAppData%\TradeSystem\listings.sqlite: one row per
/// (exchange, market type, symbol). Each call opens its own connection; every value goes in as a
/// parameter.
/// </summary>
public sealed class SqliteListingRepository : IListingRepository
{
    /// <summary>
    /// Points at listings.sqlite under the local application-data folder; Dispose also uses it to
    /// find the pool to clear.
    /// </summary>
    private readonly string _connectionString;

    public SqliteListingRepository()
    {
        var dataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TradeSystem");
        // Creates the folder if it is absent and does nothing if it exists; the SQLite file itself
        // is created on first open.
        Directory.CreateDirectory(dataDir);
        _connectionString = $"Data Source={Path.Combine(dataDir, "listings.sqlite")}";
    }

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = connection.CreateCommand();
        // IF NOT EXISTS makes repeated calls harmless; the composite primary key is what INSERT OR
        // REPLACE in UpsertAsync matches on.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS listings (
                exchange_id TEXT NOT NULL,
                market_type TEXT NOT NULL,
                symbol TEXT NOT NULL,
                base_asset TEXT NOT NULL,
                quote_asset TEXT NOT NULL,
                status TEXT NOT NULL,
                source TEXT NOT NULL,
                scheduled_launch_at TEXT NULL,
                first_seen_live_at TEXT NULL,
                observed_at TEXT NOT NULL,
                PRIMARY KEY (exchange_id, market_type, symbol)
            );
            """;
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<Listing>> GetAllAsync(ListingFilter filter, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = connection.CreateCommand();
        // Each filter that is set adds one condition, and all are joined with AND; with no filter
        // set the query returns every row.
        var where = new List<string>();
        if (filter.MarketType is { } marketType)
        {
            where.Add("market_type = $market_type");
            // Market type and status are compared by enum name, which matches how UpsertAsync
            // stores them.
            cmd.Parameters.AddWithValue("$market_type", marketType.ToString());
        }
        if (filter.Status is { } status)
        {
            where.Add("status = $status");
            cmd.Parameters.AddWithValue("$status", status.ToString());
        }
        // Case-insensitive substring match: both sides go through lower and instr finds the
        // position. Example: "btc" matches BTCUSDT. SQLite's built-in lower folds only ASCII
        // letters.
        if (!string.IsNullOrEmpty(filter.SymbolContains))
        {
            where.Add("instr(lower(symbol), lower($symbol_part)) > 0");
            cmd.Parameters.AddWithValue("$symbol_part", filter.SymbolContains);
        }
        // An empty exchange list is treated as no filter. Example: two exchanges give exchange_id
        // IN ($exchange0, $exchange1), with one parameter each.
        if (filter.Exchanges is { Count: > 0 } exchanges)
        {
            var names = new List<string>();
            for (var i = 0; i < exchanges.Count; i++)
            {
                names.Add($"$exchange{i}");
                cmd.Parameters.AddWithValue($"$exchange{i}", exchanges[i]);
            }
            where.Add($"exchange_id IN ({string.Join(", ", names)})");
        }

        // Newest observation first. Text order equals time order because ToText writes fixed-width
        // UTC.
        cmd.CommandText = "SELECT * FROM listings"
            + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : string.Empty)
            + " ORDER BY observed_at DESC";

        var result = new List<Listing>();
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            result.Add(Read(reader));
        return result;
    }

    /// <summary>Returns null when no row has the key.</summary>
    public async Task<Listing> GetAsync(string exchangeId, Symbol symbol, MarketType marketType, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM listings WHERE exchange_id = $exchange_id AND market_type = $market_type AND symbol = $symbol";
        cmd.Parameters.AddWithValue("$exchange_id", exchangeId);
        cmd.Parameters.AddWithValue("$market_type", marketType.ToString());
        cmd.Parameters.AddWithValue("$symbol", symbol.Value);

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // Only the first row is read; the primary key allows at most one.
        return await reader.ReadAsync(cancellationToken).ConfigureAwait(false) ? Read(reader) : null!;
    }

    public async Task UpsertAsync(IReadOnlyList<Listing> listings, CancellationToken cancellationToken)
    {
        // Empty input returns without opening a connection.
        if (listings.Count == 0)
            return;

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The whole batch runs in one transaction: if any insert throws, the transaction is
        // disposed uncommitted and none of the rows are written.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        foreach (var listing in listings)
        {
            await using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            // INSERT OR REPLACE rewrites the whole row when the key exists, so every column takes
            // the new listing's value, including nulls for the two launch times.
            cmd.CommandText = """
                INSERT OR REPLACE INTO listings (exchange_id, market_type, symbol, base_asset, quote_asset, status, source,
                    scheduled_launch_at, first_seen_live_at, observed_at)
                VALUES ($exchange_id, $market_type, $symbol, $base_asset, $quote_asset, $status, $source,
                    $scheduled_launch_at, $first_seen_live_at, $observed_at)
                """;
            cmd.Parameters.AddWithValue("$exchange_id", listing.ExchangeId);
            cmd.Parameters.AddWithValue("$market_type", listing.MarketType.ToString());
            cmd.Parameters.AddWithValue("$symbol", listing.Symbol.Value);
            // The asset columns are NOT NULL, so null assets are stored, and later read back, as
            // empty strings.
            cmd.Parameters.AddWithValue("$base_asset", listing.BaseAsset ?? string.Empty);
            cmd.Parameters.AddWithValue("$quote_asset", listing.QuoteAsset ?? string.Empty);
            cmd.Parameters.AddWithValue("$status", listing.Status.ToString());
            cmd.Parameters.AddWithValue("$source", listing.Source.ToString());
            // Null times become DBNull, which FromText turns back into null.
            cmd.Parameters.AddWithValue("$scheduled_launch_at", (object?)ToText(listing.ScheduledLaunchAt) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$first_seen_live_at", (object?)ToText(listing.FirstSeenLiveAt) ?? DBNull.Value);
            // Compared as text by PruneOlderThanAsync and used for ordering in GetAllAsync.
            cmd.Parameters.AddWithValue("$observed_at", ToText(listing.ObservedAt)!);
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<int> PruneOlderThanAsync(DateTime cutoffUtc, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = connection.CreateCommand();
        // Lexical comparison of two ToText strings. A cutoff of unspecified kind is treated as
        // local time by ToUniversalTime before formatting.
        cmd.CommandText = "DELETE FROM listings WHERE observed_at < $cutoff";
        cmd.Parameters.AddWithValue("$cutoff", ToText(cutoffUtc)!);
        return await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<int> PurgeExchangesNotInAsync(IReadOnlyList<string> supportedExchangeIds, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = connection.CreateCommand();
        var names = new List<string>();
        for (var i = 0; i < supportedExchangeIds.Count; i++)
        {
            names.Add($"$exchange{i}");
            cmd.Parameters.AddWithValue($"$exchange{i}", supportedExchangeIds[i]);
        }
        // An empty list deletes every row; otherwise the rows of exchanges outside the list go.
        // Example: a list of a and b keeps only rows whose exchange_id is a or b.
        cmd.CommandText = names.Count == 0
            ? "DELETE FROM listings"
            : $"DELETE FROM listings WHERE exchange_id NOT IN ({string.Join(", ", names)})";
        return await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(string exchangeId, Symbol symbol, MarketType marketType, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM listings WHERE exchange_id = $exchange_id AND market_type = $market_type AND symbol = $symbol";
        cmd.Parameters.AddWithValue("$exchange_id", exchangeId);
        cmd.Parameters.AddWithValue("$market_type", marketType.ToString());
        cmd.Parameters.AddWithValue("$symbol", symbol.Value);
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<int> DeleteMissingForExchangeMarketAsync(string exchangeId, MarketType marketType, IReadOnlyCollection<string> presentSymbols, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = connection.CreateCommand();
        cmd.Parameters.AddWithValue("$exchange_id", exchangeId);
        cmd.Parameters.AddWithValue("$market_type", marketType.ToString());
        var names = new List<string>();
        var i = 0;
        foreach (var symbol in presentSymbols)
        {
            names.Add($"$symbol{i}");
            cmd.Parameters.AddWithValue($"$symbol{i}", symbol);
            i++;
        }
        // With no present symbols, every row of that exchange and market is deleted; otherwise
        // only the rows whose symbol is absent from the set.
        cmd.CommandText = "DELETE FROM listings WHERE exchange_id = $exchange_id AND market_type = $market_type"
            + (names.Count > 0 ? $" AND symbol NOT IN ({string.Join(", ", names)})" : string.Empty);
        return await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Connections are per call; the pool keeps the file open until it is cleared.
        SqliteConnection.ClearPool(new SqliteConnection(_connectionString));
    }

    /// <summary>
    /// The caller owns the returned open connection and disposes it with await using.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    /// <summary>UTC round-trip text, so string order is time order.</summary>
    private static string? ToText(DateTime? value)
        => value?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);

    /// <summary>
    /// DBNull or any other non-string value gives null; parsed text comes back with kind Utc.
    /// </summary>
    private static DateTime? FromText(object value)
        => value is string text
            ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)
            : null;

    /// <summary>
    /// Columns are found by name, so the column order of SELECT * does not matter. An unknown enum
    /// name in a row makes Enum.Parse throw. observed_at is NOT NULL, so FromText yields a value
    /// for it.
    /// </summary>
    private static Listing Read(SqliteDataReader reader) => new(
        reader.GetString(reader.GetOrdinal("exchange_id")),
        new Symbol(reader.GetString(reader.GetOrdinal("symbol"))),
        Enum.Parse<MarketType>(reader.GetString(reader.GetOrdinal("market_type"))),
        reader.GetString(reader.GetOrdinal("base_asset")),
        reader.GetString(reader.GetOrdinal("quote_asset")),
        Enum.Parse<ListingStatus>(reader.GetString(reader.GetOrdinal("status"))),
        Enum.Parse<ListingSource>(reader.GetString(reader.GetOrdinal("source"))),
        FromText(reader.GetValue(reader.GetOrdinal("scheduled_launch_at"))),
        FromText(reader.GetValue(reader.GetOrdinal("first_seen_live_at"))),
        FromText(reader.GetValue(reader.GetOrdinal("observed_at")))!.Value);
}
