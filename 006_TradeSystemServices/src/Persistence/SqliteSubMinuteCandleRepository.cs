/*
 * Stores and reads one-second candles in a local SQLite file, using SQL text and parameter names
 * that all come from c.mj. Initialize must run first: it executes three setup commands and starts
 * an hourly timer whose callback deletes rows older than 24 hours. Upsert writes each batch in one
 * transaction under a single-slot semaphore. Get reads a time range back into Candle objects.
 * Prices and volume round-trip as invariant-culture text. Each operation opens its own connection,
 * and Dispose stops the timer and makes later Upsert calls and timer ticks do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Data.Sqlite;
using TradeSystem.Abstractions.Persistence;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Persistence;

/// <summary>
/// 秒足以下（1秒足）のローソク足データをSQLiteに永続化するリポジトリ実装。
/// 保存期間は最新24時間のみ。
/// バックグラウンドタスクで24時間より古いデータを1時間ごとにクリーンアップする。
/// </summary>
public sealed class SqliteSubMinuteCandleRepository : ISubMinuteCandleRepository, IDisposable
{
    /// <summary>
    /// Built once in the constructor from a c.mj prefix plus the absolute database path, and shared
    /// by every method.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<SqliteSubMinuteCandleRepository>? _logger;

    // データ保存期間（24時間）。
    private static readonly TimeSpan RetentionPeriod = TimeSpan.FromHours(24);

    /// <summary>
    /// Only Upsert waits on this, so at most one batch write runs at a time. Reads and deletes do
    /// not take it.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Stays null until Initialize runs, so no cleanup happens on an uninitialized repository.
    /// </summary>
    private Timer? _cleanupTimer;
    private bool _disposed;

    public int BaseFrameSeconds => 1;

    public SqliteSubMinuteCandleRepository(ILoggerFactory? loggerFactory = null)
    {
        _logger = loggerFactory?.CreateLogger<SqliteSubMinuteCandleRepository>();

        // Directory.CreateDirectory does nothing if the folder already exists, so constructing the
        // repository repeatedly is harmless.
        var appDataPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), c.mj.dsn());
        Directory.CreateDirectory(appDataPath);

        var dbPath = Path.Combine(appDataPath, c.mj.edv());
        _connectionString = c.mj.edj() + dbPath;

        _logger?.LogInformation(c.mj.edw(), dbPath);
    }

    /// <summary>
    /// データベースを初期化する（テーブル作成）。
    /// </summary>
    public async Task Initialize()
    {
        try
        {
            // The connection is disposed when the try block exits, even if one of the three
            // commands throws.
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            using (var command = connection.CreateCommand())
            {
                command.CommandText = c.mj.fad();
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            using (var command = connection.CreateCommand())
            {
                command.CommandText = c.mj.fae();
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            using (var command = connection.CreateCommand())
            {
                command.CommandText = c.mj.fbb();
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            // バックグラウンドクリーンアップタスクを起動（1時間に1回）
            _cleanupTimer = new Timer(OnCleanupTimer, null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));

            _logger?.LogInformation(c.mj.fbc());
        }
        catch (System.Exception ex)
        {
            _logger?.LogError(ex, c.mj.fbd());
            // Unlike the other methods, setup failures are rethrown, so the caller learns that the
            // database is unusable.
            throw;
        }
    }

    /// <summary>
    /// ローソク足を保存・更新する（Upsert操作）。
    /// </summary>
    public async Task Upsert(
        string exchangeId,
        MarketType marketType,
        Symbol symbol,
        IReadOnlyList<Candle> candles)
    {
        // An empty batch returns before taking the lock or opening a connection.
        if (_disposed || candles.Count == 0)
            return;

        await _writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            // All candles in the batch are committed together. If any row fails, the transaction
            // is disposed without Commit and rolled back, so none of the batch is kept.
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = c.mj.fbe();

            command.Parameters.AddWithValue(c.mj.ezm(), exchangeId);
            command.Parameters.AddWithValue(c.mj.ezn(), marketType.ToString());
            command.Parameters.AddWithValue(c.mj.ezo(), symbol.Value);

            // The per-candle parameters are created and prepared once. The loop only swaps their
            // values, which reuses one compiled statement for the whole batch.
            var openTimeParam = command.Parameters.Add(c.mj.fbf(), Microsoft.Data.Sqlite.SqliteType.Integer);
            var openParam = command.Parameters.Add(c.mj.fbg(), Microsoft.Data.Sqlite.SqliteType.Text);
            var highParam = command.Parameters.Add(c.mj.fbh(), Microsoft.Data.Sqlite.SqliteType.Text);
            var lowParam = command.Parameters.Add(c.mj.fbi(), Microsoft.Data.Sqlite.SqliteType.Text);
            var closeParam = command.Parameters.Add(c.mj.fbj(), Microsoft.Data.Sqlite.SqliteType.Text);
            var volumeParam = command.Parameters.Add(c.mj.fbk(), Microsoft.Data.Sqlite.SqliteType.Text);

            command.Prepare();

            foreach (var candle in candles)
            {
                openTimeParam.Value = candle.OpenTime;
                // Invariant culture keeps the decimal exact and parseable by Get on any machine.
                // For example, 1234.5 is stored as "1234.5" even where the system culture would
                // write "1234,5".
                openParam.Value = candle.Open.ToString(System.Globalization.CultureInfo.InvariantCulture);
                highParam.Value = candle.High.ToString(System.Globalization.CultureInfo.InvariantCulture);
                lowParam.Value = candle.Low.ToString(System.Globalization.CultureInfo.InvariantCulture);
                closeParam.Value = candle.Close.ToString(System.Globalization.CultureInfo.InvariantCulture);
                volumeParam.Value = candle.Volume.ToString(System.Globalization.CultureInfo.InvariantCulture);

                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            transaction.Commit();
            _logger?.LogDebug(c.mj.fbl(), candles.Count, exchangeId, marketType, symbol.Value);
        }
        catch (System.Exception ex)
        {
            // The error is logged and swallowed, so the caller cannot tell that the batch was not
            // saved.
            _logger?.LogError(ex, c.mj.fbm(), exchangeId, marketType, symbol.Value);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// ローソク足を取得する。
    /// </summary>
    public async Task<IReadOnlyList<Candle>> Get(
        string exchangeId,
        MarketType marketType,
        Symbol symbol,
        long fromSec,
        long toSec)
    {
        var candles = new List<Candle>();

        try
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            using var command = connection.CreateCommand();
            command.CommandText = c.mj.faz();

            command.Parameters.AddWithValue(c.mj.ezm(), exchangeId);
            command.Parameters.AddWithValue(c.mj.ezn(), marketType.ToString());
            command.Parameters.AddWithValue(c.mj.ezo(), symbol.Value);
            command.Parameters.AddWithValue(c.mj.ezz(), fromSec);
            command.Parameters.AddWithValue(c.mj.faa(), toSec);

            // Columns are read by position, so the query must return open time, open, high, low,
            // close and volume in that order.
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // Parsing with InvariantCulture mirrors the formatting in Upsert, so stored values
                // come back unchanged.
                candles.Add(new Candle(
                    reader.GetInt64(0),
                    decimal.Parse(reader.GetString(1), System.Globalization.CultureInfo.InvariantCulture),
                    decimal.Parse(reader.GetString(2), System.Globalization.CultureInfo.InvariantCulture),
                    decimal.Parse(reader.GetString(3), System.Globalization.CultureInfo.InvariantCulture),
                    decimal.Parse(reader.GetString(4), System.Globalization.CultureInfo.InvariantCulture),
                    decimal.Parse(reader.GetString(5), System.Globalization.CultureInfo.InvariantCulture),
                    IsCompleted: true)); // CONTRACT: Sub-minute candles loaded from database are considered completed.
            }
        }
        catch (System.Exception ex)
        {
            // On failure the method returns whatever rows were read before the error, which may be
            // an empty list.
            _logger?.LogError(ex, c.mj.fba(), exchangeId, marketType, symbol.Value);
        }

        return candles;
    }

    /// <summary>
    /// 指定時刻より古いローソク足を削除する。
    /// </summary>
    public async Task<int> DeleteOlderThan(System.DateTimeOffset cutoffTime)
    {
        try
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            using var command = connection.CreateCommand();
            command.CommandText = c.mj.faw();
            // The cutoff is passed as whole Unix seconds, and any fractional part is dropped.
            command.Parameters.AddWithValue(c.mj.ezc(), cutoffTime.ToUnixTimeSeconds());

            var rowsAffected = await command.ExecuteNonQueryAsync().ConfigureAwait(false);

            _logger?.LogInformation(c.mj.fax(), rowsAffected, cutoffTime);
            return rowsAffected;
        }
        catch (System.Exception ex)
        {
            _logger?.LogError(ex, c.mj.fay());
            // Returning 0 on failure looks the same to the caller as a run that deleted nothing.
            return 0;
        }
    }

    /// <summary>
    /// バックグラウンドクリーンアップタスク。
    /// </summary>
    private void OnCleanupTimer(object? state)
    {
        if (_disposed)
            return;

        // 24時間前より古いデータを削除
        _ = DeleteOlderThan(System.DateTimeOffset.Now - RetentionPeriod);
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // The flag is set before anything is disposed, so Upsert calls and timer ticks that check
        // it afterwards return early.
        _disposed = true;
        _cleanupTimer?.Dispose();
        _writeLock?.Dispose();
    }
}
