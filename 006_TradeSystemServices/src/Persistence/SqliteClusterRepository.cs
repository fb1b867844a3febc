/*
 * Stores order-flow clusters in a SQLite file under the local application data folder and reads
 * them back by symbol, interval and time range. SaveCluster only flattens a cluster into a row and
 * puts it on a queue. The row holds Unix-millisecond times, invariant-culture price strings and a
 * hand-built JSON array of levels. The queue is written to the table in one transaction per batch
 * by a 2-second timer, by GetClusters before it reads, and by Dispose. A single-permit semaphore
 * keeps those batch writes from overlapping. Initialize must run first: it creates the schema and
 * starts the write timer and a 6-hour cleanup timer that deletes rows more than 10 days old.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Persistence;
using TradeSystem.Core.Cluster;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Persistence;

/// <summary>
/// SQLite 기반 클러스터 저장소
/// </summary>
public sealed class SqliteClusterRepository : IClusterRepository, IDisposable
{
    private readonly string _connectionString;
    private readonly ILogger<SqliteClusterRepository>? _logger;
    /// <summary>
    /// Filled by SaveCluster on any thread without locking and emptied only by ProcessWriteQueue.
    /// </summary>
    private readonly ConcurrentQueue<ClusterWriteRequest> _writeQueue = new();
    /// <summary>
    /// One permit, so at most one batch transaction is open at a time, whether the timer,
    /// GetClusters or Dispose started it.
    /// </summary>
    private readonly SemaphoreSlim _writeSemaphore = new(1, 1);
    private Timer? _writeTimer;
    private Timer? _cleanupTimer;
    /// <summary>
    /// Set by Dispose; after that SaveCluster and both timer callbacks do nothing.
    /// </summary>
    private bool _disposed;

    private static readonly CultureInfo InvariantCulture = CultureInfo.InvariantCulture;
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// CleanupCallback deletes every row whose IntervalStart is earlier than the current time minus
    /// this span.
    /// </summary>
    private static readonly TimeSpan DefaultRetentionPeriod = TimeSpan.FromDays(10);

    public SqliteClusterRepository(ILoggerFactory? loggerFactory = null)
    {
        _logger = loggerFactory?.CreateLogger<SqliteClusterRepository>();

        // 데이터베이스 경로 설정 (앱 데이터 폴더)
        var appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TradeSystem");
        // CreateDirectory does nothing when the folder already exists; SQLite creates the file
        // itself on first open.
        Directory.CreateDirectory(appDataPath);
        var dbPath = Path.Combine(appDataPath, "clusters.db");
        // No connection is held; every operation opens its own short-lived connection from this
        // string.
        _connectionString = $"Data Source={dbPath}";

        _logger?.LogInformation("SqliteClusterRepository 초기화: {Path}", dbPath);
    }

    /// <summary>
    /// 데이터베이스 초기화
    /// </summary>
    public async Task Initialize()
    {
        try
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            // 테이블 생성
            var createTableSql = @"
                CREATE TABLE IF NOT EXISTS Clusters (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Symbol TEXT NOT NULL,
                    IntervalMinutes INTEGER NOT NULL,
                    IntervalStart INTEGER NOT NULL,
                    IntervalEnd INTEGER NOT NULL,
                    OpenPrice TEXT NOT NULL,
                    ClosePrice TEXT NOT NULL,
                    Direction INTEGER NOT NULL,
                    LevelsJson TEXT NOT NULL
                )";
            using var createTableCommand = connection.CreateCommand();
            createTableCommand.CommandText = createTableSql;
            // IF NOT EXISTS lets Initialize run against an existing file. Prices are TEXT so
            // decimal values round-trip exactly, and times are INTEGER milliseconds.
            await createTableCommand.ExecuteNonQueryAsync().ConfigureAwait(false);

            // 인덱스 생성
            var createIndexSql = @"
                CREATE INDEX IF NOT EXISTS idx_clusters_symbol_interval_start
                ON Clusters (Symbol, IntervalMinutes, IntervalStart)";
            using var createIndexCommand = connection.CreateCommand();
            createIndexCommand.CommandText = createIndexSql;
            // Column order matches the GetClusters filter: equality on Symbol and IntervalMinutes,
            // then a range on IntervalStart.
            await createIndexCommand.ExecuteNonQueryAsync().ConfigureAwait(false);

            // 백그라운드 쓰기 루프 시작 (2초마다)
            _writeTimer = new Timer(ProcessWriteQueueCallback, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));

            // 백그라운드 정리 루프 시작 (6시간마다)
            _cleanupTimer = new Timer(CleanupCallback, null, TimeSpan.FromHours(6), TimeSpan.FromHours(6));

            _logger?.LogInformation("클러스터 DB 테이블 및 인덱스 초기화 완료");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "클러스터 DB 초기화 실패");
            // Rethrown so the caller knows the schema is not ready; in that case the timers are
            // never started.
            throw;
        }
    }

    /// <summary>
    /// 클러스터 저장 (비동기 큐에 적재)
    /// </summary>
    public void SaveCluster(Symbol symbol, int intervalMinutes, ClusterData cluster)
    {
        // Once disposed, saves are dropped, because nothing would drain the queue any more.
        if (_disposed)
            return;

        // Conversion happens on the caller's thread, so the queued item holds only strings and
        // numbers. A missing open or close price is stored as "0". A price of 101.25 becomes
        // "101.25" whatever the current culture is.
        var request = new ClusterWriteRequest
        {
            Symbol = symbol.Value,
            IntervalMinutes = intervalMinutes,
            IntervalStart = cluster.TimeInterval.Start.ToUnixTimeMilliseconds(),
            IntervalEnd = cluster.TimeInterval.End.ToUnixTimeMilliseconds(),
            OpenPrice = cluster.OpenPrice?.Value.ToString(InvariantCulture) ?? "0",
            ClosePrice = cluster.ClosePrice?.Value.ToString(InvariantCulture) ?? "0",
            Direction = (int)cluster.Direction,
            LevelsJson = SerializeLevels(cluster.Levels)
        };

        // Returns at once; the row becomes visible on the next timer tick or the next GetClusters
        // call.
        _writeQueue.Enqueue(request);
    }

    /// <summary>
    /// 클러스터 조회 (시간 범위로 필터링)
    /// </summary>
    public async Task<IReadOnlyList<ClusterData>> GetClusters(
        Symbol symbol,
        int intervalMinutes,
        DateTimeOffset from,
        DateTimeOffset to)
    {
        // 대기 중인 쓰기 먼저 반영
        await ProcessWriteQueue().ConfigureAwait(false);

        var results = new List<ClusterData>();

        try
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            // The range is half-open on IntervalStart. With from 10:00, to 11:00 and a 5-minute
            // interval, starts 10:00 through 10:55 match, and a cluster starting at 11:00 does
            // not. There is no unique constraint, so a cluster saved twice yields two rows and
            // both are returned.
            var sql = @"
                SELECT IntervalStart, IntervalEnd, OpenPrice, ClosePrice, Direction, LevelsJson
                FROM Clusters
                WHERE Symbol = @Symbol
                  AND IntervalMinutes = @IntervalMinutes
                  AND IntervalStart >= @From
                  AND IntervalStart < @To
                ORDER BY IntervalStart ASC";

            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Parameters.AddWithValue("@Symbol", symbol.Value);
            command.Parameters.AddWithValue("@IntervalMinutes", intervalMinutes);
            command.Parameters.AddWithValue("@From", from.ToUnixTimeMilliseconds());
            command.Parameters.AddWithValue("@To", to.ToUnixTimeMilliseconds());

            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // Rows that fail to parse come back as null and are skipped, so one bad row does
                // not hide the others.
                var cluster = ReadClusterFromReader(reader, symbol);
                if (cluster != null)
                {
                    results.Add(cluster);
                }
            }

            _logger?.LogInformation(
                "클러스터 DB에서 로드: {Count}개 | Symbol={Symbol}, Interval={Interval}, Range=[{From}, {To}]",
                results.Count, symbol.Value, intervalMinutes, from, to);
        }
        catch (Exception ex)
        {
            // Swallowed; the caller receives the rows read before the failure, possibly none.
            _logger?.LogError(ex, "클러스터 조회 실패: {Symbol}", symbol.Value);
        }

        return results;
    }

    /// <summary>
    /// 오래된 클러스터 삭제
    /// </summary>
    public async Task<int> DeleteClustersOlderThan(DateTimeOffset cutoffTime)
    {
        try
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            // The cutoff applies to all symbols and intervals alike.
            var sql = "DELETE FROM Clusters WHERE IntervalStart < @CutoffTime";
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Parameters.AddWithValue("@CutoffTime", cutoffTime.ToUnixTimeMilliseconds());

            var deleted = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            if (deleted > 0)
            {
                _logger?.LogInformation("오래된 클러스터 삭제: {Count}개", deleted);
            }

            return deleted;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "클러스터 삭제 실패");
            // A failure returns 0, the same as when nothing was old enough to delete.
            return 0;
        }
    }

    /// <summary>
    /// 쓰기 큐 처리
    /// </summary>
    private async Task ProcessWriteQueue()
    {
        // Fast path that skips the semaphore, since most 2-second ticks find the queue empty.
        if (_writeQueue.IsEmpty)
            return;

        await _writeSemaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            try
            {
                // Checked again after acquiring the permit, because a drain that held it may
                // already have emptied the queue.
                if (_writeQueue.IsEmpty)
                    return;

                var batch = new List<ClusterWriteRequest>();
                // Takes everything present, including items enqueued while the loop runs; anything
                // added after it ends waits for the next drain.
                while (_writeQueue.TryDequeue(out var request))
                {
                    batch.Add(request);
                }

                if (batch.Count == 0)
                    return;

                using var connection = new SqliteConnection(_connectionString);
                await connection.OpenAsync().ConfigureAwait(false);

                // One transaction per batch, so the rows commit together with a single commit
                // instead of one per insert.
                using var transaction = connection.BeginTransaction();
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                var sql = @"INSERT INTO Clusters
                            (Symbol, IntervalMinutes, IntervalStart, IntervalEnd, OpenPrice, ClosePrice, Direction, LevelsJson)
                            VALUES (@Symbol, @IntervalMinutes, @IntervalStart, @IntervalEnd, @OpenPrice, @ClosePrice, @Direction, @LevelsJson)";
                command.CommandText = sql;

                var pSymbol = command.Parameters.Add("@Symbol", SqliteType.Text);
                var pIntervalMinutes = command.Parameters.Add("@IntervalMinutes", SqliteType.Integer);
                var pStart = command.Parameters.Add("@IntervalStart", SqliteType.Integer);
                var pEnd = command.Parameters.Add("@IntervalEnd", SqliteType.Integer);
                var pOpen = command.Parameters.Add("@OpenPrice", SqliteType.Text);
                var pClose = command.Parameters.Add("@ClosePrice", SqliteType.Text);
                var pDirection = command.Parameters.Add("@Direction", SqliteType.Integer);
                var pLevels = command.Parameters.Add("@LevelsJson", SqliteType.Text);
                // The parameters are created and prepared once; only their values change for each
                // row in the loop.
                command.Prepare();

                foreach (var req in batch)
                {
                    pSymbol.Value = req.Symbol;
                    pIntervalMinutes.Value = req.IntervalMinutes;
                    pStart.Value = req.IntervalStart;
                    pEnd.Value = req.IntervalEnd;
                    pOpen.Value = req.OpenPrice;
                    pClose.Value = req.ClosePrice;
                    pDirection.Value = req.Direction;
                    pLevels.Value = req.LevelsJson;

                    command.ExecuteNonQuery();
                }

                transaction.Commit();
                _logger?.LogDebug("클러스터 DB 배치 저장 완료: {Count}개", batch.Count);
            }
            catch (Exception ex)
            {
                // The dequeued batch is not put back, so on failure those rows are lost and only
                // logged.
                _logger?.LogError(ex, "클러스터 배치 저장 실패");
            }
        }
        finally
        {
            // Released in the outer finally, so the early returns on an empty queue also free the
            // permit.
            _writeSemaphore.Release();
        }
    }

    /// <summary>
    /// 백그라운드 쓰기 콜백
    /// </summary>
    private void ProcessWriteQueueCallback(object? state)
    {
        if (_disposed || _writeQueue.IsEmpty)
            return;

        // The task is discarded; write errors are caught and logged inside ProcessWriteQueue.
        _ = ProcessWriteQueue();
    }

    /// <summary>
    /// 백그라운드 정리 콜백
    /// </summary>
    private void CleanupCallback(object? state)
    {
        if (_disposed)
            return;

        // Stored times are UTC milliseconds and the cutoff is converted the same way, so the local
        // offset of Now does not shift the comparison.
        var cutoffTime = DateTimeOffset.Now - DefaultRetentionPeriod;
        // Discarded; DeleteClustersOlderThan logs its own errors and returns 0.
        _ = DeleteClustersOlderThan(cutoffTime);
    }

    /// <summary>
    /// DataReader에서 ClusterData 읽기
    /// </summary>
    private ClusterData? ReadClusterFromReader(SqliteDataReader reader, Symbol symbol)
    {
        try
        {
            // The ordinals follow the column order of the SELECT in GetClusters; changing that
            // query means changing these reads.
            var start = reader.GetInt64(0);
            var end = reader.GetInt64(1);
            var openStr = reader.GetString(2);
            var closeStr = reader.GetString(3);
            var direction = reader.GetInt32(4);
            var levelsJson = reader.GetString(5);

            var startOffset = DateTimeOffset.FromUnixTimeMilliseconds(start);
            var endOffset = DateTimeOffset.FromUnixTimeMilliseconds(end);
            var interval = new ClusterTimeInterval(startOffset, endOffset);

            var openPrice = decimal.Parse(openStr, InvariantCulture);
            var closePrice = decimal.Parse(closeStr, InvariantCulture);

            var levels = DeserializeLevels(levelsJson);

            return new ClusterData(
                symbol,
                interval,
                levels,
                endOffset,
                new Price(openPrice),
                new Price(closePrice)
            );
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "클러스터 레벨 읽기 실패");
            // Null signals GetClusters to skip this row.
            return null;
        }
    }

    /// <summary>
    /// ClusterLevel 리스트를 JSON으로 직렬화
    /// </summary>
    private static string SerializeLevels(IReadOnlyList<ClusterLevel> levels)
    {
        // The capacity is a rough 40 characters per level. One level with price 100.5, buy 2 and
        // sell 3 gives [{"Price":"100.5","BuyVolume":"2","SellVolume":"3"}], and an empty list
        // gives [].
        var sb = new StringBuilder(levels.Count * 40);
        sb.Append('[');
        for (int i = 0; i < levels.Count; i++)
        {
            if (i > 0) sb.Append(',');
            var l = levels[i];
            // No escaping is needed because invariant decimal strings contain only digits, a minus
            // sign and a point. Numbers are quoted so no JSON reader turns them into doubles.
            sb.Append("{\"Price\":\"");
            sb.Append(l.Price.Value.ToString(InvariantCulture));
            sb.Append("\",\"BuyVolume\":\"");
            sb.Append(l.BuyVolume.Value.ToString(InvariantCulture));
            sb.Append("\",\"SellVolume\":\"");
            sb.Append(l.SellVolume.Value.ToString(InvariantCulture));
            sb.Append("\"}");
        }
        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>
    /// JSON을 ClusterLevel 리스트로 역직렬화
    /// </summary>
    private static IReadOnlyList<ClusterLevel> DeserializeLevels(string json)
    {
        var list = new List<ClusterLevel>();
        // Expects exactly the shape SerializeLevels writes: PascalCase keys with string values.
        // Property lookup is case-sensitive, and any parse error goes up to ReadClusterFromReader,
        // which drops the row.
        using var doc = JsonDocument.Parse(json);
        foreach (var p in doc.RootElement.EnumerateArray())
        {
            var price = decimal.Parse(p.GetProperty("Price").GetString()!, InvariantCulture);
            var buy = decimal.Parse(p.GetProperty("BuyVolume").GetString()!, InvariantCulture);
            var sell = decimal.Parse(p.GetProperty("SellVolume").GetString()!, InvariantCulture);
            list.Add(new ClusterLevel(
                new Price(price),
                new Quantity(buy),
                new Quantity(sell)));
        }
        return list;
    }

    /// <summary>
    /// 리소스 해제
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        // Set before the final drain, so saves arriving during shutdown are refused instead of
        // left in the queue.
        _disposed = true;

        // The timers stop first so no new tick starts a drain; a drain already running holds the
        // permit, and the final flush waits for it.
        _writeTimer?.Dispose();
        _cleanupTimer?.Dispose();

        // 남은 큐 처리
        ProcessWriteQueue().GetAwaiter().GetResult();

        // Disposed only after the final drain has returned and released the permit.
        _writeSemaphore.Dispose();
        _logger?.LogInformation("SqliteClusterRepository 종료");
    }

    /// <summary>
    /// 쓰기 요청 (내부 전용)
    /// </summary>
    private sealed class ClusterWriteRequest
    {
        /// <summary>
        /// Values are already in column form, so the drain only binds them to parameters.
        /// </summary>
        public required string Symbol { get; init; }
        public required int IntervalMinutes { get; init; }
        public required long IntervalStart { get; init; }
        public required long IntervalEnd { get; init; }
        public required string OpenPrice { get; init; }
        public required string ClosePrice { get; init; }
        public required int Direction { get; init; }
        public required string LevelsJson { get; init; }
    }
}
