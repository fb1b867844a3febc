using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using TradeSystem.Abstractions.Impulses;
using TradeSystem.Core.Common;
using TradeSystem.Core.Impulses;

namespace TradeSystem.Services.Impulses;

/// <summary>
/// История импульсов на диске: SQLite-БД в LocalApplicationData с forensic-записями
/// событий. Живет независимо от 24ч-«реальности» свежести
/// (расследование НЕ должно исчезать при протухании свежести).
///
/// Каждая операция открывает собственное соединение, делает дело и закрывает его:
/// короткоживущие соединения устойчивее против «забытого» long-lived connection после исключений.
/// Запись, очистка и удаление старых записей сериализуются через <see cref="SemaphoreSlim"/>.
///
/// Схема хранит цены и объемы как TEXT-инвариантные строки decimal — без потерь точности
/// на round-trip (пары с большим числом знаков после запятой).
/// </summary>
public sealed class SqliteImpulseHistoryStorage : IImpulseHistoryStorage
{
    private readonly string _connectionString;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Создает хранилище в папке приложения внутри LocalApplicationData (папка создается
    /// при отсутствии). Конструктор не открывает БД: схему готовит <see cref="Initialize"/>,
    /// который оркестратор вызывает явно на старте.
    /// </summary>
    public SqliteImpulseHistoryStorage()
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            c.mj.dsn());

        // CreateDirectory does nothing if the folder already exists, so constructing the storage
        // repeatedly is fine; it throws if the path cannot be created.
        Directory.CreateDirectory(directory);

        var dbPath = Path.Combine(directory, c.mj.ejg());
        _connectionString = $"{c.mj.edj()}{dbPath}";
    }

    /// <summary>
    /// Подготовка БД: выполняет начальную команду, затем проверяет и при необходимости
    /// дополняет схему через <see cref="EnsureSchema"/>.
    /// </summary>
    public async Task Initialize()
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync().ConfigureAwait(false);

        using var command = connection.CreateCommand();
        // This command runs on every start before the schema check, so it must be safe to repeat
        // on an existing database.
        command.CommandText = c.mj.fir();
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);

        await EnsureSchema(connection).ConfigureAwait(false);
    }

    /// <summary>
    /// Читает описание схемы и ищет строку, во втором столбце которой стоит нужное имя
    /// (без учета регистра). Если такой строки нет — выполняет команду дополнения схемы.
    /// </summary>
    private static async Task EnsureSchema(SqliteConnection connection)
    {
        var schemaIsCurrent = false;

        using (var checkCommand = connection.CreateCommand())
        {
            checkCommand.CommandText = c.mj.fio();

            using var reader = await checkCommand.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // The match uses column 1 of each schema row, ignoring case; if no row matches,
                // the upgrade command runs once, and after that the check finds the name and
                // returns early.
                if (string.Equals(reader.GetString(1), c.mj.fip(), StringComparison.OrdinalIgnoreCase))
                {
                    schemaIsCurrent = true;
                    break;
                }
            }
        }

        if (schemaIsCurrent)
        {
            return;
        }

        using var command = connection.CreateCommand();
        command.CommandText = c.mj.fiq();
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Добавляет пакет событий одной транзакцией. Пустой пакет — no-op.
    /// </summary>
    public async Task AddRange(IReadOnlyList<ImpulseEvent> events)
    {
        // An empty batch returns before taking the gate or opening a connection.
        if (events.Count == 0)
        {
            return;
        }

        // The gate serializes writers within this instance only; another instance or process
        // opening the same file is not covered by it.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync().ConfigureAwait(false);
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = c.mj.fhy();

            var keyParameter = command.Parameters.Add(c.mj.fhm(), SqliteType.Text);
            var exchangeIdParameter = command.Parameters.Add(c.mj.fhz(), SqliteType.Text);
            var marketTypeParameter = command.Parameters.Add(c.mj.fia(), SqliteType.Integer);
            var symbolParameter = command.Parameters.Add(c.mj.fib(), SqliteType.Text);
            var timeFrameParameter = command.Parameters.Add(c.mj.fic(), SqliteType.Integer);
            var openTimeParameter = command.Parameters.Add(c.mj.fid(), SqliteType.Integer);
            var openParameter = command.Parameters.Add(c.mj.fie(), SqliteType.Text);
            var closeParameter = command.Parameters.Add(c.mj.fif(), SqliteType.Text);
            var highParameter = command.Parameters.Add(c.mj.fig(), SqliteType.Text);
            var lowParameter = command.Parameters.Add(c.mj.fih(), SqliteType.Text);
            var moveParameter = command.Parameters.Add(c.mj.fii(), SqliteType.Text);
            var quoteVolumeParameter = command.Parameters.Add(c.mj.fij(), SqliteType.Text);
            var dailyQuoteVolumeParameter = command.Parameters.Add(c.mj.fik(), SqliteType.Text);
            var volumeRatioParameter = command.Parameters.Add(c.mj.fil(), SqliteType.Text);
            var detectedAtParameter = command.Parameters.Add(c.mj.fim(), SqliteType.Integer);

            foreach (var impulseEvent in events)
            {
                // The one command and its parameter objects are reused for every event; only
                // values change per row, so each event needs all fifteen values set here or the
                // previous row's value would carry over.
                keyParameter.Value = impulseEvent.DedupKey;
                exchangeIdParameter.Value = impulseEvent.ExchangeId;
                marketTypeParameter.Value = (int)impulseEvent.MarketType;
                symbolParameter.Value = impulseEvent.Symbol;
                timeFrameParameter.Value = impulseEvent.TimeFrameMinutes;
                openTimeParameter.Value = ToUnixMs(impulseEvent.OpenTimeUtc);
                openParameter.Value = ToInvariantText(impulseEvent.Open);
                closeParameter.Value = ToInvariantText(impulseEvent.Close);
                highParameter.Value = ToInvariantText(impulseEvent.High);
                lowParameter.Value = ToInvariantText(impulseEvent.Low);
                moveParameter.Value = ToInvariantText(impulseEvent.MovePercent);
                quoteVolumeParameter.Value = ToInvariantText(impulseEvent.QuoteVolume);
                // A missing daily volume or ratio is stored as NULL rather than zero, so reading
                // back can tell "unknown" apart from a real zero value.
                dailyQuoteVolumeParameter.Value = impulseEvent.DailyQuoteVolume.HasValue
                    ? ToInvariantText(impulseEvent.DailyQuoteVolume.Value)
                    : DBNull.Value;
                volumeRatioParameter.Value = impulseEvent.VolumeRatio.HasValue
                    ? ToInvariantText(impulseEvent.VolumeRatio.Value)
                    : DBNull.Value;
                detectedAtParameter.Value = ToUnixMs(impulseEvent.DetectedAtUtc);

                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            // Nothing is written until this commit; if any insert throws, disposing the
            // uncommitted transaction rolls back the whole batch, so a batch is stored entirely or
            // not at all.
            await transaction.CommitAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Загружает все события не раньше заданного UTC-момента.
    /// </summary>
    public async Task<IReadOnlyList<ImpulseEvent>> LoadSince(DateTime fromUtc)
    {
        // Reads do not take the gate, so a load can run alongside a write, prune or clear and sees
        // whatever SQLite has committed at that moment.
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync().ConfigureAwait(false);

        using var command = connection.CreateCommand();
        command.CommandText = c.mj.fis();
        command.Parameters.AddWithValue(c.mj.fit(), ToUnixMs(fromUtc));

        // The pool lives only for this one read, so repeated exchange and symbol strings share one
        // instance per call and nothing is retained between calls.
        var stringPool = new Dictionary<string, string>(StringComparer.Ordinal);
        var result = new List<ImpulseEvent>();

        using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            result.Add(new ImpulseEvent(
                InternString(stringPool, reader.GetString(0)),
                (MarketType)reader.GetInt32(1),
                InternString(stringPool, reader.GetString(2)),
                reader.GetInt32(3),
                FromUnixMs(reader.GetInt64(4)),
                ParseInvariantText(reader.GetString(5)),
                ParseInvariantText(reader.GetString(6)),
                ParseInvariantText(reader.GetString(7)),
                ParseInvariantText(reader.GetString(8)),
                ParseInvariantText(reader.GetString(9)),
                ParseInvariantText(reader.GetString(10)),
                reader.IsDBNull(11) ? null : ParseInvariantText(reader.GetString(11)),
                reader.IsDBNull(12) ? null : ParseInvariantText(reader.GetString(12)),
                FromUnixMs(reader.GetInt64(13))));
        }

        return result;
    }

    /// <summary>
    /// Удаляет записи старше cutoff.
    /// Возвращает число удаленных строк.
    /// </summary>
    public async Task<int> PruneOlderThan(DateTime cutoffUtc)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            using var command = connection.CreateCommand();
            command.CommandText = c.mj.fiu();
            command.Parameters.AddWithValue(c.mj.fiv(), ToUnixMs(cutoffUtc));

            // The count returned is the number of rows the delete removed, 0 when nothing is older
            // than the cutoff.
            return await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Очищает таблицу импульсов (manual-reset на случай порчи или новой конфигурации).
    /// </summary>
    public async Task Clear()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            using var command = connection.CreateCommand();
            command.CommandText = c.mj.fin();
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    // --- value codec ---
    // exchangeId/symbol проходят при чтении через общий словарь интернирования: одни и те же
    // строки повторяются во множестве записей, без пула каждое чтение выделяло бы
    // эквивалентную строку заново.

    /// <summary>Intern через переданный per-read словарь: возвращает каноничный экземпляр строки.</summary>
    private static string InternString(Dictionary<string, string> pool, string value)
    {
        if (pool.TryGetValue(value, out var canonical))
        {
            return canonical;
        }

        // The first occurrence becomes the canonical instance returned for every later equal
        // string.
        pool[value] = value;
        return value;
    }

    /// <summary>Invariant-текст — round-trip без потерь точности, без экспоненты и разделителей.</summary>
    private static string ToInvariantText(decimal value) =>
        value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// NumberStyles.Any also accepts signs, thousands separators and exponents, so text edited by
    /// hand may still parse.
    /// </summary>
    private static decimal ParseInvariantText(string value) =>
        decimal.Parse(value, NumberStyles.Any, CultureInfo.InvariantCulture);

    /// <summary>
    /// Unix-ms от UTC-момента. Kind не «нормализуем» молча, а указываем явно как UTC.
    /// Точность ограничена миллисекундами.
    /// </summary>
    private static long ToUnixMs(DateTime value) =>
        new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    private static DateTime FromUnixMs(long value) =>
        DateTimeOffset.FromUnixTimeMilliseconds(value).UtcDateTime;
}
