/*
 * Keeps per-price execution entries in a local SQLite file, keyed by exchange, market type, symbol
 * and price. The constructor builds the database path under local application data, and Initialize
 * creates and migrates the table, so it has to run before Load, Save or Delete can find the table.
 * Each operation opens and disposes its own connection; the only shared state is the connection
 * string. Decimals are written as invariant-culture text and parsed back the same way, so values
 * keep their exact digits whatever the machine's culture.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Persistence;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;

namespace TradeSystem.Services.Persistence;

public sealed class SqliteExecutionBadgeStorage : IExecutionBadgeStorage
{
    private readonly string _connectionString;
    private readonly ILogger<SqliteExecutionBadgeStorage>? _logger;

    public SqliteExecutionBadgeStorage(ILoggerFactory? loggerFactory = null)
    {
        // The logger is optional; every log call below uses null-conditional access, so a missing
        // factory just silences logging.
        _logger = loggerFactory?.CreateLogger<SqliteExecutionBadgeStorage>();
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AppInfo.DataDirectoryName);
        // The directory is created at construction so that SQLite can create the database file
        // there on the first open.
        Directory.CreateDirectory(dir);
        var dbPath = Path.Combine(dir, AppInfo.DatabaseFileName);
        _connectionString = $"Data Source={dbPath}";
    }

    public async Task Initialize()
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Price is part of the primary key and is stored as TEXT, so key equality is string
        // equality: a row saved with 1.50m (text "1.50") is a different row from one saved with
        // 1.5m (text "1.5").
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS execution_badges (
                exchange_id        TEXT    NOT NULL,
                market_type        INTEGER NOT NULL,
                symbol             TEXT    NOT NULL,
                price              TEXT    NOT NULL,
                net_quantity_lots  TEXT    NOT NULL DEFAULT '0',
                net_quantity_quote TEXT    NOT NULL DEFAULT '0',
                is_quote_mode      INTEGER NOT NULL DEFAULT 0,
                sequence           INTEGER NOT NULL,
                PRIMARY KEY (exchange_id, market_type, symbol, price)
            )
            """;
        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);

        // Migrate from old column name if needed; a table without the old column fails the rename, which is
        // expected and ignored.
        try
        {
            await using var alterCmd = conn.CreateCommand();
            // This runs after CREATE TABLE IF NOT EXISTS, which leaves an existing older table
            // unchanged, so the rename only applies to a table built with the earlier column name.
            alterCmd.CommandText = "ALTER TABLE execution_badges RENAME COLUMN net_quantity TO net_quantity_lots";
            await alterCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
        catch (SqliteException)
        {
            // No old column
        }

        try
        {
            await using var addColumnCmd = conn.CreateCommand();
            // On a table just created above, the column already exists and the statement throws;
            // it only succeeds on an older table that lacks the column. Existing rows then read as
            // '0'.
            addColumnCmd.CommandText = "ALTER TABLE execution_badges ADD COLUMN net_quantity_quote TEXT NOT NULL DEFAULT '0'";
            await addColumnCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
        catch (SqliteException)
        {
            // Column already exists
        }

        _logger?.LogInformation("ExecutionBadgeStorage table initialized");
    }

    public async Task<IReadOnlyList<ExecutionEntry>> Load(
        string exchangeId,
        MarketType marketType,
        string symbol)
    {
        var result = new List<ExecutionEntry>();

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Rows come back ordered by sequence, not by price, so callers see entries in their saved
        // sequence order.
        cmd.CommandText = """
            SELECT price, net_quantity_lots, net_quantity_quote, is_quote_mode, sequence
            FROM execution_badges
            WHERE exchange_id = @ex AND market_type = @mt AND symbol = @sym
            ORDER BY sequence ASC
            """;
        cmd.Parameters.AddWithValue("@ex", exchangeId);
        cmd.Parameters.AddWithValue("@mt", (int)marketType);
        cmd.Parameters.AddWithValue("@sym", symbol);

        await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            // decimal.Parse throws FormatException if a stored value is not numeric text, which
            // aborts the whole Load.
            var price = decimal.Parse(reader.GetString(0), CultureInfo.InvariantCulture);
            var lots = decimal.Parse(reader.GetString(1), CultureInfo.InvariantCulture);
            var quote = decimal.Parse(reader.GetString(2), CultureInfo.InvariantCulture);
            // Any nonzero stored value counts as quote mode.
            var isQuoteMode = reader.GetInt32(3) != 0;
            var sequence = reader.GetInt64(4);
            result.Add(new ExecutionEntry(price, lots, quote, isQuoteMode, sequence));
        }

        _logger?.LogDebug("Loaded {Count} execution badges for {Symbol}", result.Count, symbol);
        return result;
    }

    public async Task Save(
        string exchangeId,
        MarketType marketType,
        string symbol,
        ExecutionEntry entry)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // INSERT OR REPLACE overwrites the whole row for an existing key, so saving the same price
        // again also replaces its quantities and sequence.
        cmd.CommandText = """
            INSERT OR REPLACE INTO execution_badges
                (exchange_id, market_type, symbol, price, net_quantity_lots, net_quantity_quote, is_quote_mode, sequence)
            VALUES (@ex, @mt, @sym, @pr, @ql, @qq, @qm, @seq)
            """;
        cmd.Parameters.AddWithValue("@ex", exchangeId);
        cmd.Parameters.AddWithValue("@mt", (int)marketType);
        cmd.Parameters.AddWithValue("@sym", symbol);
        cmd.Parameters.AddWithValue("@pr", entry.Price.ToString(CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("@ql", entry.NetQuantityLots.ToString(CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("@qq", entry.NetQuantityQuote.ToString(CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("@qm", entry.IsQuoteMode ? 1 : 0);
        cmd.Parameters.AddWithValue("@seq", entry.Sequence);

        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    public async Task Delete(
        string exchangeId,
        MarketType marketType,
        string symbol,
        decimal price)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync().ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            DELETE FROM execution_badges
            WHERE exchange_id = @ex AND market_type = @mt AND symbol = @sym AND price = @pr
            """;
        cmd.Parameters.AddWithValue("@ex", exchangeId);
        cmd.Parameters.AddWithValue("@mt", (int)marketType);
        cmd.Parameters.AddWithValue("@sym", symbol);
        // The price is formatted exactly as in Save, so a row is deleted only if the text matches:
        // deleting 1.5m leaves a row saved as "1.50". A call that matches no row deletes nothing
        // and raises no error.
        cmd.Parameters.AddWithValue("@pr", price.ToString(CultureInfo.InvariantCulture));
        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    public Task DeleteByPrice(
        string exchangeId,
        MarketType marketType,
        string symbol,
        decimal price)
    {
        // This forwards to Delete unchanged, so both methods behave identically.
        return Delete(exchangeId, marketType, symbol, price);
    }
}
