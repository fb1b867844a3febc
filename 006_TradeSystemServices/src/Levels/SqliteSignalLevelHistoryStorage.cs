/*
 * Stores triggered signal-level history entries in a SQLite file under the user's local
 * application data folder, keeping at most 100 rows per instrument key. Initialize creates the
 * table, so it has to run before the other calls touch the database. Each operation opens its own
 * connection, and the writes (AddEntry, DeleteEntry, ClearAll) are serialized by one semaphore.
 * Two in-memory concurrent sets of (instrument, price, direction) keys gate repeats: one is
 * checked by AddEntry, the other by TryReserveTrigger. The ResetDeduplication overloads remove
 * keys from both sets, so the same level can be recorded or reserved again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Data.Sqlite;

using TradeSystem.Abstractions.Levels;
using TradeSystem.Core.Market;

namespace TradeSystem.Services.Levels;

/// <summary>
/// SQLite-реализация хранилища истории триггеров уровней сигналов.
/// </summary>
public sealed class SqliteSignalLevelHistoryStorage : ISignalLevelHistoryStorage
{
    /// <summary>
    /// Built once in the constructor; every method opens a fresh connection from it.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Enforced after each insert in AddEntry by deleting the older rows of the same instrument.
    /// </summary>
    private const int MaxEntriesPerInstrument = 100;
    /// <summary>
    /// Single-slot semaphore; GetRecent reads without taking it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    // Дедупликация: предотвращает сохранение нескольких записей за одно пересечение
    private readonly ConcurrentDictionary<(string InstrumentKey, decimal Price, SignalLevelDirection Direction), byte> _recentTriggersAbove
        = new();
    /// <summary>
    /// Filled only by TryReserveTrigger; the byte value is ignored, so the dictionary acts as a
    /// concurrent set.
    /// </summary>
    private readonly ConcurrentDictionary<(string InstrumentKey, decimal Price, SignalLevelDirection Direction), byte> _recentTriggersBelow
        = new();

    /// <summary>
    /// The constructor only prepares the folder and path; no database I/O happens here.
    /// </summary>
    public SqliteSignalLevelHistoryStorage()
    {
        var dataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TradeSystem");
        // CreateDirectory does nothing if the folder exists; SQLite creates a missing database
        // file on open but not a missing folder.
        Directory.CreateDirectory(dataDir);
        var dbPath = Path.Combine(dataDir, "signal-level-history.sqlite");
        _connectionString = $"Data Source={dbPath}";
    }

    /// <summary>
    /// Инициализировать БД (создать таблицу при необходимости).
    /// </summary>
    public async Task Initialize()
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync().ConfigureAwait(false);

        using var cmd = connection.CreateCommand();
        // Prices are TEXT so decimals keep their exact digits, and times are integer Unix
        // milliseconds so ORDER BY sorts them chronologically.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS signal_level_history (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                instrument_key TEXT NOT NULL,
                price TEXT NOT NULL,
                direction TEXT NOT NULL,
                trigger_time_ms INTEGER NOT NULL,
                trigger_price TEXT NOT NULL
            );
            """;
        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    public async Task AddEntry(SignalLevelHistoryEntry entry)
    {
        // Дедупликация: не записывать повторные триггеры для одного уровня за одно пересечение
        var key = (entry.InstrumentKey, entry.Price, entry.Direction);
        // TryAdd fails when the key is present, so a repeat for the same instrument, price and
        // direction is dropped silently until a reset. The key is added before the insert, so if
        // the insert throws, the level stays blocked.
        if (!_recentTriggersAbove.TryAdd(key, 0))
            return;

        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            // Вставка
            using (var insertCmd = connection.CreateCommand())
            {
                insertCmd.CommandText = """
                    INSERT INTO signal_level_history
                        (instrument_key, price, direction, trigger_time_ms, trigger_price)
                    VALUES
                        (@inst, @price, @dir, @time, @curPrice);
                    """;
                insertCmd.Parameters.AddWithValue("@inst", entry.InstrumentKey);
                // Invariant culture writes "1.5" rather than "1,5"; GetRecent parses with the same
                // culture.
                insertCmd.Parameters.AddWithValue("@price", entry.Price.ToString(CultureInfo.InvariantCulture));
                insertCmd.Parameters.AddWithValue("@dir", entry.Direction.ToString());
                // TriggerTime is taken as UTC: 1970-01-01 00:00:01 becomes 1000. A Local-kind
                // value throws here unless the machine's offset is zero.
                insertCmd.Parameters.AddWithValue("@time", new DateTimeOffset(entry.TriggerTime, TimeSpan.Zero).ToUnixTimeMilliseconds());
                insertCmd.Parameters.AddWithValue("@curPrice", entry.TriggerCurrentPrice.ToString(CultureInfo.InvariantCulture));
                await insertCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            // Удаление старых записей сверх лимита для данного инструмента
            using (var deleteCmd = connection.CreateCommand())
            {
                // Keeps the 100 newest rows of this instrument by trigger_time_ms. On the 101st
                // insert the oldest row goes, which can be the new row itself if its time is older
                // than all the others.
                deleteCmd.CommandText = """
                    DELETE FROM signal_level_history
                    WHERE instrument_key = @inst
                      AND id NOT IN (
                        SELECT id FROM signal_level_history
                        WHERE instrument_key = @inst
                        ORDER BY trigger_time_ms DESC
                        LIMIT @limit
                      );
                    """;
                deleteCmd.Parameters.AddWithValue("@inst", entry.InstrumentKey);
                deleteCmd.Parameters.AddWithValue("@limit", MaxEntriesPerInstrument);
                await deleteCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Returns rows newest first. A negative maxCount makes SQLite apply no limit.
    /// </summary>
    public async Task<IReadOnlyList<SignalLevelHistoryEntry>> GetRecent(string instrumentKey, int maxCount = 100)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync().ConfigureAwait(false);

        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT id, price, direction, trigger_time_ms, trigger_price
            FROM signal_level_history
            WHERE instrument_key = @inst
            ORDER BY trigger_time_ms DESC
            LIMIT @limit;
            """;
        cmd.Parameters.AddWithValue("@inst", instrumentKey);
        cmd.Parameters.AddWithValue("@limit", maxCount);

        var results = new List<SignalLevelHistoryEntry>();
        using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            // InstrumentKey comes from the argument because the query does not select that column.
            results.Add(new SignalLevelHistoryEntry
            {
                Id = reader.GetInt64(0),
                InstrumentKey = instrumentKey,
                Price = decimal.Parse(reader.GetString(1), CultureInfo.InvariantCulture),
                Direction = Enum.Parse<SignalLevelDirection>(reader.GetString(2)),
                TriggerTime = DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(3)).UtcDateTime,
                TriggerCurrentPrice = decimal.Parse(reader.GetString(4), CultureInfo.InvariantCulture),
            });
        }

        return results;
    }

    /// <summary>
    /// An unknown id deletes nothing. The deduplication sets are not touched, so that level stays
    /// blocked for AddEntry.
    /// </summary>
    public async Task DeleteEntry(long id)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            using var cmd = connection.CreateCommand();
            cmd.CommandText = "DELETE FROM signal_level_history WHERE id = @id";
            cmd.Parameters.AddWithValue("@id", id);
            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task ClearAll(string instrumentKey)
    {
        // The keys are cleared before the rows are deleted, so a level can be recorded again for
        // this instrument.
        ResetDeduplication(instrumentKey);
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            using var cmd = connection.CreateCommand();
            cmd.CommandText = "DELETE FROM signal_level_history WHERE instrument_key = @inst";
            cmd.Parameters.AddWithValue("@inst", instrumentKey);
            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Returns true only the first time for a key. The set is separate from AddEntry's, so a
    /// reservation does not block AddEntry.
    /// </summary>
    public bool TryReserveTrigger(string instrumentKey, decimal price, SignalLevelDirection direction)
    {
        return _recentTriggersBelow.TryAdd((instrumentKey, price, direction), 0);
    }

    /// <summary>
    /// Clears both directions of one price in both sets.
    /// </summary>
    public void ResetDeduplication(string instrumentKey, decimal price)
    {
        _recentTriggersAbove.TryRemove((instrumentKey, price, SignalLevelDirection.Above), out _);
        _recentTriggersAbove.TryRemove((instrumentKey, price, SignalLevelDirection.Below), out _);
        _recentTriggersBelow.TryRemove((instrumentKey, price, SignalLevelDirection.Above), out _);
        _recentTriggersBelow.TryRemove((instrumentKey, price, SignalLevelDirection.Below), out _);
    }

    public void ResetDeduplication(string instrumentKey)
    {
        // The matching keys are copied to a list first and then removed one by one.
        foreach (var key in _recentTriggersAbove.Keys.Where(k => k.InstrumentKey == instrumentKey).ToList())
        {
            _recentTriggersAbove.TryRemove(key, out _);
        }

        foreach (var key in _recentTriggersBelow.Keys.Where(k => k.InstrumentKey == instrumentKey).ToList())
        {
            _recentTriggersBelow.TryRemove(key, out _);
        }
    }
}
