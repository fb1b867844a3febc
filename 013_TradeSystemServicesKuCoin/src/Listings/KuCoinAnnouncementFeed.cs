using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using TradeSystem.Services.KuCoin.Common;

namespace TradeSystem.Services.KuCoin.Listings
{
	/// <summary>
	/// Лента объявлений KuCoin: коннектор ходит к публичному официальному JSON-endpoint
	/// (/api/ua/v2/market/announcement — тот же, что лежит за страницей раздела "New Listings" Центра Поддержки),
	/// сам выбирает только листинги, парсит список токенов и дату торгов и кэширует ответ на 1 минуту.
	/// </summary>
	public sealed class KuCoinAnnouncementFeed
	{
		static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(1);

		/// <summary>
		/// Group 1 is the ticker in parentheses right before "Listed on KuCoin", 2 to 20 letters or
		/// digits.
		/// </summary>
		static readonly Regex TitleRegex = new (@"\(([A-Z0-9]{2,20})\)\s*(?:Gets\s+|Is\s+|Will\s+Be\s+)?Listed\s+on\s+KuCoin", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		static readonly Regex TradingTimeRegex = new (@"Trading:\s*(\d{1,2}):(\d{2})\s+on\s+([A-Za-z]+)\s+(\d{1,2}),\s*(\d{4})\s*\(UTC\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		readonly HttpClient _httpClient;
		readonly ILogger<KuCoinAnnouncementFeed> _logger;
		readonly SemaphoreSlim _gate = new (1, 1);

		IReadOnlyList<KuCoinListingAnnouncement> _cached = Array.Empty<KuCoinListingAnnouncement>();
		DateTime _cachedAtUtc = DateTime.MinValue;

		public KuCoinAnnouncementFeed(HttpClient httpClient, ILogger<KuCoinAnnouncementFeed> logger)
		{
			_httpClient = httpClient;
			_logger = logger;
		}

		/// <summary>
		/// Возвращает актуальные объявления о листинге; если ответ свежее минуты или загрузка сломалась —
		/// возвращает последнее успешно полученное (возможно пустое).
		/// </summary>
		public async Task<IReadOnlyList<KuCoinListingAnnouncement>> GetAsync(CancellationToken cancellationToken)
		{
			// Unlocked fast path: with _cachedAtUtc starting at MinValue, the first call always
			// falls through to a fetch.
			if ((DateTime.UtcNow - _cachedAtUtc) < PollInterval)
				return _cached;

			await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
			try
			{
				// Second check after taking the gate: callers that queued behind a running fetch
				// reuse its result instead of each issuing another request.
				if ((DateTime.UtcNow - _cachedAtUtc) < PollInterval)
					return _cached;

				const string url = "/api/ua/v2/market/announcement?type=new-listings&language=en_US&pageSize=50&pageNumber=1";

				using var response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
				response.EnsureSuccessStatusCode();

				var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

				using var document = JsonDocument.Parse(body);

				if (!KuCoinJson.TryGetData(document.RootElement, out var data, out var error) || !KuCoinJson.TryGetList(data, out var items))
				{
					_logger.LogWarning("[Service] [KuCoin] [Listings] [Feed] Неожиданный ответ ({Error})", error);

					// Stamping the time even on an unexpected shape keeps retries to one per
					// minute; callers keep the previous list meanwhile.
					_cachedAtUtc = DateTime.UtcNow;

					return _cached;
				}

				var result = new List<KuCoinListingAnnouncement>();

				foreach (var item in items.EnumerateArray())
					if (Parse(item) is { } announcement)
						result.Add(announcement);

				// Replaced only after a full successful parse, so a good but empty page does clear
				// the cache.
				_cached = result;
				_cachedAtUtc = DateTime.UtcNow;

				return result;
			}
			catch (Exception e)
			{
				_logger.LogWarning(e, "[Service] [KuCoin] [Listings] [Feed] Не удалось получить ленту объявлений");

				// Unlike the unexpected-shape branch, the timestamp is not updated here, so after
				// a failed request every later caller retries at once, one at a time through the
				// gate.
				return _cached;
			}
			finally
			{
				_gate.Release();
			}
		}

		/// <summary>
		/// Превращает экземпляр из ленты в объявление о листинге, либо null, если он не подходит.
		/// </summary>
		public static KuCoinListingAnnouncement? Parse(JsonElement item)
		{
			var title = KuCoinJson.ReadString(item, "title") ?? string.Empty;

			// фьючерсы живут в отдельной линейке — для спота нам они не нужны.
			if (title.Length == 0 || title.Contains("Futures", StringComparison.OrdinalIgnoreCase))
				return null;

			var match = TitleRegex.Match(title);

			if (!match.Success)
				return null;

			// Items without a readable releaseTime are dropped, not given a default time.
			if (!KuCoinJson.ReadUnixMs(item, "releaseTime", out var releaseTime))
				return null;

			var description = KuCoinJson.ReadString(item, "description") ?? string.Empty;

			return new KuCoinListingAnnouncement(
				Asset: match.Groups[1].Value.ToUpperInvariant(),
				PublishedAtUtc: DateTimeOffset.FromUnixTimeMilliseconds(releaseTime).UtcDateTime,
				ScheduledAtUtc: ParseTradingTime(description),
				Title: title
			);
		}

		/// <summary>
		/// Из текста вида "Trading: 08:00 on March 26, 2026 (UTC)" достаёт момент первой торговли; если не распарсилось — null.
		/// </summary>
		public static DateTime? ParseTradingTime(string description)
		{
			var match = TradingTimeRegex.Match(description);

			if (!match.Success)
				return null;

			// Rebuilt as "March 26, 2026 08:00" so the fixed formats below can parse it.
			var date = $"{match.Groups[3].Value} {match.Groups[4].Value}, {match.Groups[5].Value} {match.Groups[1].Value}:{match.Groups[2].Value}";

			var parsed = DateTime.TryParseExact(date,
				["MMMM d, yyyy H:mm", "MMM d, yyyy H:mm"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var tradingTime
			);

			return parsed ? tradingTime : null;
		}
	}
}
