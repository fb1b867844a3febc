/*
 * Stores flip signals and lead-win counts per symbol and exchange in a SQLite file under the
 * user's local application data folder, and reads them back. Every method opens its own
 * short-lived connection from the connection string built in the constructor. The writing methods
 * (AddLeadWins, Upsert, PruneOlderThan, Clear) take one shared semaphore, so only one write from
 * this instance runs at a time, while the loaders read without it. Decimals are stored as
 * invariant-culture text and timestamps as Unix milliseconds, so Upsert and LoadSince must agree
 * on column order and on both encodings.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using TradeSystem.Abstractions.Flip;
using TradeSystem.Core.Common;
using TradeSystem.Core.Flip;

namespace TradeSystem.Services.Flip;

public sealed class SqliteFlipHistoryStorage : IFlipHistoryStorage
{
    private readonly string connectionString;
    /// <summary>
    /// Every writing method takes this lock and releases it in a finally block. It orders writes
    /// within this one instance only, not across other instances or processes that open the same
    /// file.
    /// </summary>
    private readonly SemaphoreSlim writeLock = new(1, 1);

    public SqliteFlipHistoryStorage()
    {
        // The folder is created if it is absent, so the database file has a directory when a
        // connection first opens it; CreateDirectory does nothing when the folder already exists.
        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            c.mj.dsn());
        Directory.CreateDirectory(dir);
        // The connection string is a fixed prefix followed by the full path of the database file
        // inside that folder.
        connectionString = c.mj.edj() + Path.Combine(dir, c.mj.ejh());
    }

    public async Task Initialize()
    {
        using SqliteConnection conn = new(connectionString);
        // Runs one parameterless statement on a fresh connection, outside the write lock.
        await conn.OpenAsync().ConfigureAwait(false);

        using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText = c.mj.fiz();
        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    public async Task AddLeadWins(IReadOnlyList<FlipLeadWin> wins)
    {
        // An empty batch returns before taking the lock or opening a connection.
        if (wins.Count == 0) return;
        await writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            using SqliteConnection conn = new(connectionString);
            await conn.OpenAsync().ConfigureAwait(false);
            using SqliteTransaction tx = conn.BeginTransaction();
            using SqliteCommand cmd = conn.CreateCommand();
            // Microsoft.Data.Sqlite refuses to execute a command on a connection with a pending
            // transaction unless the command is enlisted in it.
            cmd.Transaction = tx;
            cmd.CommandText = c.mj.fiw();
            // The three parameters are created once, and only their values change for each win, so
            // one command serves the whole batch.
            SqliteParameter p_Symbol = cmd.Parameters.Add(c.mj.fib(), SqliteType.Text);
            SqliteParameter p_Exchange = cmd.Parameters.Add(c.mj.fhz(), SqliteType.Text);
            SqliteParameter p_Wins = cmd.Parameters.Add(c.mj.fix(), SqliteType.Integer);
            foreach (FlipLeadWin w in wins)
            {
                p_Symbol.Value = w.Symbol;
                p_Exchange.Value = w.ExchangeId;
                p_Wins.Value = w.Wins;
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            // All rows become visible together at commit. If any execution throws, the transaction
            // is disposed uncommitted and rolls back, so the batch is all or nothing.
            await tx.CommitAsync().ConfigureAwait(false);
        }
        finally { writeLock.Release(); }
    }

    public async Task<IReadOnlyList<FlipLeadWin>> LoadLeadStats()
    {
        using SqliteConnection conn = new(connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText = c.mj.fja();
        using SqliteDataReader reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);

        var result = new List<FlipLeadWin>();
        // Columns are read by position: the first two as text and the third as a 32-bit integer,
        // passed to FlipLeadWin in that order, so the query's select order must match.
        while (await reader.ReadAsync().ConfigureAwait(false))
            result.Add(new FlipLeadWin(reader.GetString(0), reader.GetString(1), reader.GetInt32(2)));
        return result;
    }

    public async Task Upsert(IReadOnlyList<FlipSignal> signals)
    {
        if (signals.Count == 0)
            return;

        await writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            using SqliteConnection conn = new(connectionString);
            await conn.OpenAsync().ConfigureAwait(false);

            using SqliteTransaction tx = conn.BeginTransaction();
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = c.mj.fjd();

            // All 27 parameters are created once and refilled for each signal. Their order here
            // has no effect, but LoadSince reads the stored columns by position.
            SqliteParameter pKey = cmd.Parameters.Add(c.mj.fhm(), SqliteType.Text);
            SqliteParameter pDisplay = cmd.Parameters.Add(c.mj.fib(), SqliteType.Text);
            SqliteParameter pLeaderEx = cmd.Parameters.Add(c.mj.fje(), SqliteType.Text);
            SqliteParameter pLeaderSym = cmd.Parameters.Add(c.mj.fjf(), SqliteType.Text);
            SqliteParameter pFollowerEx = cmd.Parameters.Add(c.mj.fjg(), SqliteType.Text);
            SqliteParameter pFollowerSym = cmd.Parameters.Add(c.mj.fjh(), SqliteType.Text);
            SqliteParameter pMult = cmd.Parameters.Add(c.mj.fji(), SqliteType.Text);
            SqliteParameter pDir = cmd.Parameters.Add(c.mj.fho(), SqliteType.Integer);
            SqliteParameter pStatus = cmd.Parameters.Add(c.mj.fjj(), SqliteType.Integer);
            SqliteParameter pDetected = cmd.Parameters.Add(c.mj.fjk(), SqliteType.Integer);
            SqliteParameter pMove = cmd.Parameters.Add(c.mj.fii(), SqliteType.Text);
            SqliteParameter pWindowMs = cmd.Parameters.Add(c.mj.fjl(), SqliteType.Integer);
            SqliteParameter pBasis = cmd.Parameters.Add(c.mj.fjm(), SqliteType.Text);
            SqliteParameter pDeviation = cmd.Parameters.Add(c.mj.fjn(), SqliteType.Text);
            SqliteParameter pMaxDeviation = cmd.Parameters.Add(c.mj.fjo(), SqliteType.Text);
            SqliteParameter pEdge = cmd.Parameters.Add(c.mj.fjp(), SqliteType.Text);
            SqliteParameter pMaxEdge = cmd.Parameters.Add(c.mj.fjq(), SqliteType.Text);
            SqliteParameter pLeaderPrice = cmd.Parameters.Add(c.mj.fjr(), SqliteType.Text);
            SqliteParameter pFollowerPrice = cmd.Parameters.Add(c.mj.fjs(), SqliteType.Text);
            SqliteParameter pTopLiq = cmd.Parameters.Add(c.mj.fjt(), SqliteType.Text);
            SqliteParameter pLag = cmd.Parameters.Add(c.mj.fju(), SqliteType.Integer);
            SqliteParameter pConvStart = cmd.Parameters.Add(c.mj.fjv(), SqliteType.Integer);
            SqliteParameter pClosed = cmd.Parameters.Add(c.mj.fjw(), SqliteType.Integer);
            SqliteParameter pLeaderDelay = cmd.Parameters.Add(c.mj.fjx(), SqliteType.Integer);
            SqliteParameter pFollowerDelay = cmd.Parameters.Add(c.mj.fjy(), SqliteType.Integer);
            SqliteParameter pUnreliable = cmd.Parameters.Add(c.mj.fjz(), SqliteType.Integer);
            SqliteParameter pUpdates = cmd.Parameters.Add(c.mj.fka(), SqliteType.Integer);

            foreach (FlipSignal s in signals)
            {
                // LoadSince never reads column 0, so this key is not restored when signals are
                // loaded.
                pKey.Value = s.HistoryKey;
                pDisplay.Value = s.Pair.DisplaySymbol;
                pLeaderEx.Value = s.Pair.Leader.ExchangeId;
                pLeaderSym.Value = s.Pair.Leader.Symbol.Value;
                pFollowerEx.Value = s.Pair.Follower.ExchangeId;
                pFollowerSym.Value = s.Pair.Follower.Symbol.Value;
                pMult.Value = ToText(s.Pair.LeaderPriceMultiplier);
                // Enums are stored as their integer values, so renumbering FlipDirection or
                // FlipSignalStatus changes how rows that are already stored will load.
                pDir.Value = (int)s.Direction;
                pStatus.Value = (int)s.Status;
                pDetected.Value = ToUnixMs(s.DetectedAtUtc);
                pMove.Value = ToText(s.LeaderMovePercent);
                pWindowMs.Value = s.MoveWindowMs;
                pBasis.Value = ToText(s.BasisPercent);
                pDeviation.Value = ToText(s.DeviationPercent);
                pMaxDeviation.Value = ToText(s.MaxDeviationPercent);
                pEdge.Value = ToText(s.EdgePercent);
                pMaxEdge.Value = ToText(s.MaxEdgePercent);
                pLeaderPrice.Value = ToText(s.LeaderPrice);
                pFollowerPrice.Value = ToText(s.FollowerEntryPrice);
                pTopLiq.Value = ToText(s.FollowerTopLiquidityUsd);
                pLag.Value = s.LagMs;
                // Missing times are written as DBNull, and LoadSince turns them back into null
                // through IsDBNull.
                pConvStart.Value = s.ConvergenceStartUtc.HasValue ? ToUnixMs(s.ConvergenceStartUtc.Value) : DBNull.Value;
                pClosed.Value = s.ClosedAtUtc.HasValue ? ToUnixMs(s.ClosedAtUtc.Value) : DBNull.Value;
                pLeaderDelay.Value = s.LeaderDataDelayMs;
                pFollowerDelay.Value = s.FollowerDataDelayMs;
                // The flag is stored as 1 or 0, and loading treats any nonzero value as true.
                pUnreliable.Value = s.IsUnreliable ? 1 : 0;
                pUpdates.Value = s.FollowerUpdates;

                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            await tx.CommitAsync().ConfigureAwait(false);
        }
        finally
        {
            writeLock.Release();
        }
    }

    public async Task<IReadOnlyList<FlipSignal>> LoadSince(DateTime fromUtc)
    {
        using SqliteConnection conn = new(connectionString);
        await conn.OpenAsync().ConfigureAwait(false);

        using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText = c.mj.fjb();
        // The lower bound is passed as Unix milliseconds, the same encoding Upsert uses for the
        // detection time.
        cmd.Parameters.AddWithValue(c.mj.fit(), ToUnixMs(fromUtc));

        // Caches one FlipInstrumentPair per leader/follower combination, so rows for the same
        // combination share a single instance.
        var instruments = new Dictionary<string, FlipInstrumentPair>(StringComparer.Ordinal);
        var result = new List<FlipSignal>();
        // Loaded signals get negative ids counting down in read order (first row -1, second -2).
        // They are unique only within one call.
        long syntheticId = 0;

        using SqliteDataReader reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            string leaderEx = reader.GetString(2);
            string leaderSym = reader.GetString(3);
            string followerEx = reader.GetString(4);
            string followerSym = reader.GetString(5);
            // The key joins the two exchange ids and the two symbols with separators, and the
            // ordinal comparer makes the lookup case-sensitive.
            string pairKey = $"{leaderEx}{c.mj.dux()}{leaderSym}{c.mj.enb()}{followerEx}{c.mj.dux()}{followerSym}";
            if (!instruments.TryGetValue(pairKey, out FlipInstrumentPair? pair))
            {
                // The pair is rebuilt as two Spot instruments with fixed arguments. Its multiplier
                // (column 6) and display symbol (column 1) come from the first row seen for this
                // key, and later rows reuse them even if their own values differ.
                pair = new FlipInstrumentPair(
                    new Instrument(leaderEx, leaderSym, MarketType.Spot, 2, 2,
                        c.mj.dvt(), c.mj.dvt()),
                    new Instrument(followerEx, followerSym, MarketType.Spot, 2, 2,
                        c.mj.dvt(), c.mj.dvt()),
                    ParseDecimal(reader.GetString(6)),
                    reader.GetString(1));
                instruments[pairKey] = pair;
            }

            // Columns 7 to 26 follow the same order in which Upsert binds its parameters. Any
            // decimal text that fails to parse loads as 0.
            result.Add(new FlipSignal(
                OriginalId: --syntheticId,
                Pair: pair,
                Direction: (FlipDirection)reader.GetInt32(7),
                Status: (FlipSignalStatus)reader.GetInt32(8),
                DetectedAtUtc: FromUnixMs(reader.GetInt64(9)),
                LeaderMovePercent: ParseDecimal(reader.GetString(10)),
                MoveWindowMs: reader.GetInt32(11),
                BasisPercent: ParseDecimal(reader.GetString(12)),
                DeviationPercent: ParseDecimal(reader.GetString(13)),
                MaxDeviationPercent: ParseDecimal(reader.GetString(14)),
                EdgePercent: ParseDecimal(reader.GetString(15)),
                MaxEdgePercent: ParseDecimal(reader.GetString(16)),
                LeaderPrice: ParseDecimal(reader.GetString(17)),
                FollowerEntryPrice: ParseDecimal(reader.GetString(18)),
                FollowerTopLiquidityUsd: ParseDecimal(reader.GetString(19)),
                LagMs: reader.GetInt64(20),
                ConvergenceStartUtc: reader.IsDBNull(21) ? null : FromUnixMs(reader.GetInt64(21)),
                ClosedAtUtc: reader.IsDBNull(22) ? null : FromUnixMs(reader.GetInt64(22)),
                LeaderDataDelayMs: reader.GetInt32(23),
                FollowerDataDelayMs: reader.GetInt32(24),
                IsUnreliable: reader.GetInt32(25) != 0,
                FollowerUpdates: reader.GetInt32(26)));
        }
        return result;
    }

    public async Task<int> PruneOlderThan(DateTime cutoffUtc)
    {
        await writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            using SqliteConnection conn = new(connectionString);
            await conn.OpenAsync().ConfigureAwait(false);

            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = c.mj.fjc();
            cmd.Parameters.AddWithValue(c.mj.fiv(), ToUnixMs(cutoffUtc));
            // Returns the number of rows the statement changed, as reported by
            // ExecuteNonQueryAsync.
            return await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
        finally
        {
            writeLock.Release();
        }
    }

    public async Task Clear()
    {
        await writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            using SqliteConnection conn = new(connectionString);
            await conn.OpenAsync().ConfigureAwait(false);

            using SqliteCommand cmd = conn.CreateCommand();
            // Runs under the write lock, so it cannot interleave with an Upsert or AddLeadWins
            // batch from this instance.
            cmd.CommandText = c.mj.fiy();
            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
        finally
        {
            writeLock.Release();
        }
    }

    /// <summary>
    /// Invariant culture keeps the decimal separator a dot whatever the machine locale. For
    /// example, 1.25m is written as "1.25", and 1.50m keeps its trailing zero as "1.50".
    /// </summary>
    private static string ToText(decimal value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// NumberStyles.Any also accepts thousands separators and exponents. Text that still fails to
    /// parse becomes 0m instead of throwing.
    /// </summary>
    private static decimal ParseDecimal(string text) => decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal v) ? v : 0m;
    /// <summary>
    /// The value is treated as UTC: Utc and Unspecified kinds convert directly (1970-01-01 00:00:01
    /// gives 1000), while a Local value throws unless the local offset is zero.
    /// </summary>
    private static long ToUnixMs(DateTime value) => new DateTimeOffset(value, TimeSpan.Zero).ToUnixTimeMilliseconds();
    /// <summary>
    /// Returns a DateTime of Utc kind. A round trip through ToUnixMs keeps the instant but drops
    /// any ticks below a millisecond.
    /// </summary>
    private static DateTime FromUnixMs(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;
}
