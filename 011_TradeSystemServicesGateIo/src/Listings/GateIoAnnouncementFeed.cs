/*
 * Fetches the newest 50 announcements from the listings section and turns each into a
 * GateIoAnnouncement. Parse keeps only titles that name a listing or delisting and carry a ticker
 * in parentheses. The parsed list is cached for one minute and shared by all callers. A
 * single-permit semaphore lets only one fetch run at a time. When a fetch fails, callers receive
 * the last list that loaded successfully.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

using Microsoft.Extensions.Logging;

using TradeSystem.Services.GateIo.Common;

namespace TradeSystem.Services.GateIo.Listings;

/// <summary>
/// Лента объявлений Gate.io: список объявлений раздела листингов (JSON), из заголовков выбираются
/// спот-листинги, листинги USDT-перпетуалов и делистинги с тикерами в скобках; ответ кэшируется на 1 минуту.
/// Базовый адрес задаётся у переданного <see cref="HttpClient"/>.
/// </summary>
public sealed class GateIoAnnouncementFeed
{
    /// <summary>
    /// Serves as the cache lifetime; a response with an unexpected shape also resets this clock.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(1);

    /// <summary>Relative path of the announcement list, newest first.</summary>
    private const string Path = "/api/v4/announcements?type=newlisted&limit=50";

    /// <summary>Tickers in parentheses, 2 to 20 letters or digits, e.g. "Gate Will List Foo (FOO)".</summary>
    private static readonly Regex TickerRegex = new(@"\(([A-Z0-9]{2,20})\)", RegexOptions.Compiled);
    /// <summary>
    /// Matches a yyyy-MM-dd date followed by an H:mm or HH:mm time and the word UTC, with optional
    /// parentheses and any letter case; groups 1 to 5 hold year, month, day, hour and minute.
    /// </summary>
    private static readonly Regex TradingTimeRegex = new(@"(\d{4})-(\d{2})-(\d{2})\s+(\d{1,2}):(\d{2})\s*\(?UTC\)?", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly HttpClient _httpClient;
    private readonly ILogger<GateIoAnnouncementFeed> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Starts empty with a MinValue stamp, so the first call always fetches.
    /// </summary>
    private IReadOnlyList<GateIoAnnouncement> _cached = Array.Empty<GateIoAnnouncement>();
    private DateTime _cachedAtUtc = DateTime.MinValue;

    public GateIoAnnouncementFeed(HttpClient httpClient, ILogger<GateIoAnnouncementFeed> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>
    /// Актуальные объявления; если ответ свежее минуты или загрузка сломалась — последнее успешно
    /// полученное (возможно пустое).
    /// </summary>
    public async Task<IReadOnlyList<GateIoAnnouncement>> GetAsync(CancellationToken cancellationToken)
    {
        // The age is checked again after the semaphore is taken, so callers that waited behind a
        // fetch return its result instead of fetching again.
        if (DateTime.UtcNow - _cachedAtUtc < PollInterval)
            return _cached;

        // WaitAsync sits outside the try, so a cancelled wait never reaches the Release in
        // finally.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (DateTime.UtcNow - _cachedAtUtc < PollInterval)
                return _cached;

            using var response = await _httpClient.GetAsync(Path, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));

            var items = document.RootElement;
            // Accepts a bare array, an object with a data array, or an object with data.list.
            if (items.ValueKind == JsonValueKind.Object && items.TryGetProperty("data", out var data))
                items = data.ValueKind == JsonValueKind.Object && data.TryGetProperty("list", out var list) ? list : data;
            if (items.ValueKind != JsonValueKind.Array)
            {
                _logger.LogWarning("[Service] [GateIo] [Listings] [Feed] Неожиданный ответ ({Kind})", items.ValueKind);
                // The old list is kept, but the stamp is refreshed, so the next attempt comes only
                // after a full minute.
                _cachedAtUtc = DateTime.UtcNow;
                return _cached;
            }

            var result = new List<GateIoAnnouncement>();
            foreach (var item in items.EnumerateArray())
                if (Parse(item) is { } announcement)
                    result.Add(announcement);

            // The cache is replaced even when every item was filtered out, so an empty list is a
            // valid cached result.
            _cached = result;
            _cachedAtUtc = DateTime.UtcNow;
            return result;
        }
        catch (OperationCanceledException)
        {
            // Every OperationCanceledException propagates here, not only one caused by the
            // caller's token.
            throw;
        }
        catch (Exception e)
        {
            // The stamp is left unchanged, so the next call tries the fetch again at once.
            _logger.LogWarning(e, "[Service] [GateIo] [Listings] [Feed] Не удалось получить ленту объявлений");
            return _cached;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Объявление из элемента ленты (<c>title</c>, время публикации в секундах или мс), либо null.</summary>
    public static GateIoAnnouncement? Parse(JsonElement item)
    {
        var title = GateIoJson.ReadString(item, "title") ?? string.Empty;
        if (title.Length == 0)
            return null;

        GateIoAnnouncementKind kind;
        // Order matters: a title with Delist also contains List, and a perpetual listing title
        // usually contains List as well. Both are checked first so neither is classed as a spot
        // listing.
        if (title.Contains("Delist", StringComparison.OrdinalIgnoreCase))
            kind = GateIoAnnouncementKind.Delisting;
        else if (title.Contains("Perpetual", StringComparison.OrdinalIgnoreCase) || title.Contains("Futures", StringComparison.OrdinalIgnoreCase))
            kind = GateIoAnnouncementKind.FuturesListing;
        else if (title.Contains("List", StringComparison.OrdinalIgnoreCase))
            kind = GateIoAnnouncementKind.SpotListing;
        else
            return null;

        // The pattern is case-sensitive and matches only uppercase tickers; "Gate Will List Foo
        // (FOO) and (FOO)" yields a single FOO.
        var assets = TickerRegex.Matches(title).Select(m => m.Groups[1].Value.ToUpperInvariant()).Distinct().ToList();
        if (assets.Count == 0)
            return null;

        // release_time is preferred and created_at is the fallback; an item with neither is
        // dropped.
        if (!GateIoJson.ReadUnixMs(item, "release_time", out var publishedMs)
            && !GateIoJson.ReadUnixMs(item, "created_at", out publishedMs))
            return null;

        // content is used before brief; with neither, the empty text yields no trading time.
        var text = GateIoJson.ReadString(item, "content") ?? GateIoJson.ReadString(item, "brief") ?? string.Empty;
        return new GateIoAnnouncement(kind, assets, DateTimeOffset.FromUnixTimeMilliseconds(publishedMs).UtcDateTime,
            ParseTradingTime(text), title);
    }

    /// <summary>Момент начала торгов из текста вида "2026-03-26 08:00 (UTC)"; иначе null.</summary>
    public static DateTime? ParseTradingTime(string text)
    {
        var match = TradingTimeRegex.Match(text);
        if (!match.Success)
            return null;

        // The parts are rebuilt into one string so a one-digit hour such as 9:05 parses. An
        // impossible value such as month 13 makes TryParseExact fail and yields null, and a
        // success is returned with Kind Utc.
        var value = $"{match.Groups[1].Value}-{match.Groups[2].Value}-{match.Groups[3].Value} {match.Groups[4].Value}:{match.Groups[5].Value}";
        return DateTime.TryParseExact(value, "yyyy-MM-dd H:mm", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var tradingTime)
            ? tradingTime
            : null;
    }
}
