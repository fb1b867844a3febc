/*
 * Builds the FLIP list of leader→follower instrument pairs from exchange instrument lists,
 * follower spot ticker volumes and, in auto-leader mode, stored lead-win history. Build walks each
 * follower exchange and matches its instruments against each candidate leader through
 * FlipPairMatcher. It then picks one leader per symbol, filters the picks by follower quote volume
 * and keeps the highest-volume ones. Instrument lists are cached for one Build call, so an
 * exchange shared by several followers is fetched once, and ranking history is read once up front.
 * Load failures are logged, and the affected exchange or data is skipped rather than failing the
 * whole build.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Flip;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Flip;
using TradeSystem.UseCases.Exchange;

namespace TradeSystem.UseCases.Flip;

/// <summary>
/// Строит общий инструментарий FLIP: общие инструменты бирж, обороты follower-бирж и отбор пар.
/// </summary>
public sealed class FlipUniverseBuilder
{
    private readonly GetInstrumentsUseCase _instruments;
    private readonly ITickerServiceFactory _tickerServiceFactory;
    private readonly IFlipHistoryStorage _historyStorage;
    private readonly ILogger<FlipUniverseBuilder> _logger;

    public FlipUniverseBuilder(
        GetInstrumentsUseCase instruments,
        ITickerServiceFactory tickerServiceFactory,
        IFlipHistoryStorage historyStorage,
        ILogger<FlipUniverseBuilder> logger)
    {
        _instruments = instruments;
        _tickerServiceFactory = tickerServiceFactory;
        _historyStorage = historyStorage;
        _logger = logger;
    }

    /// <summary>
    /// Минимальное суммарное число выигрышей по символу, чтобы учитывать рейтинг бирж на нём.
    /// </summary>
    public const int MinRacesForAutoLeader = 5;

    /// <summary>
    /// Строит пары лидер→последователь по выбранному режиму: обычный (одна биржа-лидер) или авто-лидер (лучший
    /// лидер на символе по накопленной истории).
    /// </summary>
    public async Task<IReadOnlyList<FlipInstrumentPair>> Build(
        FlipSettings settings,
        IReadOnlyList<string> availableExchangeIds,
        IReadOnlyList<string> followerExchangeIds,
        CancellationToken cancellationToken)
    {
        var autoLeader = settings.AutoLeader;
        // In auto mode every available exchange may lead; otherwise only the configured leader is
        // tried, so a follower gets at most one leader's pairs.
        IReadOnlyList<string> participants = autoLeader ? availableExchangeIds : [settings.LeaderExchangeId];
        var rankings = autoLeader
            ? await LoadExchangeRankings().ConfigureAwait(false)
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Local to this call, so instrument lists are reused across followers but fetched again on
        // the next Build.
        var instrumentsCache = new Dictionary<string, IReadOnlyCollection<Instrument>>(StringComparer.OrdinalIgnoreCase);
        var pairs = new List<FlipInstrumentPair>();
        // Цикл по follower-биржам: для каждой собираются пары со всеми возможными лидерами.
        foreach (var followerId in followerExchangeIds)
        {
            // Non-auto only: a follower that is itself the configured leader has no other leader
            // to pair with.
            if (!autoLeader && string.Equals(followerId, settings.LeaderExchangeId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var followerInstruments = await GetInstrumentsList(followerId, instrumentsCache, cancellationToken).ConfigureAwait(false);
            if (followerInstruments == null)
            {
                continue;
            }

            // Keyed by leader id, then by display symbol. An entry exists for each leader whose
            // instruments loaded, even when its map is empty.
            var pairsByLeader = new Dictionary<string, Dictionary<string, FlipInstrumentPair>>(StringComparer.OrdinalIgnoreCase);
            foreach (var leaderId in participants)
            {
                if (string.Equals(leaderId, followerId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var leaderInstruments = await GetInstrumentsList(leaderId, instrumentsCache, cancellationToken).ConfigureAwait(false);
                if (leaderInstruments == null)
                {
                    continue;
                }

                var map = new Dictionary<string, FlipInstrumentPair>(StringComparer.OrdinalIgnoreCase);
                foreach (var candidate in FlipPairMatcher.Match(leaderInstruments, followerInstruments))
                {
                    // If the matcher yields several candidates with the same display symbol, the
                    // last one wins.
                    map[candidate.DisplaySymbol] = candidate;
                }

                pairsByLeader[leaderId] = map;
            }

            // Reached when every leader failed to load or equals the follower.
            if (pairsByLeader.Count == 0)
            {
                continue;
            }

            Dictionary<string, FlipInstrumentPair> selection;
            var selectedCount = 0;
            if (autoLeader)
            {
                selection = new Dictionary<string, FlipInstrumentPair>(StringComparer.OrdinalIgnoreCase);
                var overridden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Collects every display symbol offered by any leader, so each symbol is decided
                // once.
                foreach (var map in pairsByLeader.Values)
                {
                    overridden.UnionWith(map.Keys);
                }

                foreach (var market in overridden)
                {
                    FlipInstrumentPair? pair = null;
                    // The ranked leader is used only when it is not the follower itself and
                    // actually has a matched pair for this symbol. Otherwise, including when the
                    // symbol is unranked, the configured leader's pair is tried, and the symbol is
                    // dropped if that leader has none either. Example: the ranking names B for BTC
                    // and the follower is B, so the configured leader's BTC pair is used.
                    if (rankings.TryGetValue(market, out var topLeader)
                        && !string.Equals(topLeader, followerId, StringComparison.OrdinalIgnoreCase)
                        && pairsByLeader.TryGetValue(topLeader, out var topPairs)
                        && topPairs.TryGetValue(market, out pair))
                    {
                        // Биржа-лидер по истории выигрышей забирает пару.
                        selectedCount++;
                    }
                    else if (pairsByLeader.TryGetValue(settings.LeaderExchangeId, out var priorityPairs))
                    {
                        // Нет выигравшей — берётся биржа-лидер из настроек.
                        priorityPairs.TryGetValue(market, out pair);
                    }

                    if (pair != null)
                    {
                        selection[market] = pair;
                    }
                }
            }
            else
            {
                selection = pairsByLeader.TryGetValue(settings.LeaderExchangeId, out var own)
                    ? own
                    : new Dictionary<string, FlipInstrumentPair>(StringComparer.OrdinalIgnoreCase);
            }

            // Turnover always comes from the follower's spot tickers, looked up by the follower
            // instrument's symbol.
            var tickers = await GetTickerList(followerId, cancellationToken).ConfigureAwait(false);
            var followerPrices = new List<(FlipInstrumentPair candidate, decimal price)>(selection.Count);
            var filteredNoPrice = 0;
            var filteredTurnover = 0;
            foreach (var candidate in selection.Values)
            {
                if (!tickers.TryGetValue(candidate.Follower.Symbol.Value, out var price))
                {
                    filteredNoPrice++;
                    continue;
                }

                // Candidates below the minimum are dropped without being counted in
                // filteredTurnover.
                if (price < settings.MinFollowerTurnoverUsd)
                {
                    continue;
                }

                // Верхняя граница оборота follower-биржи. 0 (по умолчанию) — без ограничения.
                if (settings.MaxFollowerTurnoverUsd > decimal.Zero && price > settings.MaxFollowerTurnoverUsd)
                {
                    filteredTurnover++;
                    continue;
                }

                followerPrices.Add((candidate, price));
            }

            // Sorted by quote volume in descending order, so the cap below keeps the most traded
            // pairs.
            followerPrices.Sort((a, b) => b.price.CompareTo(a.price));
            // A MaxPairs of zero or less means no cap. Example: MaxPairs 3 with 5 eligible keeps
            // the top three; MaxPairs 0 keeps all five.
            var limit = settings.MaxPairs > 0 ? Math.Min(settings.MaxPairs, followerPrices.Count) : followerPrices.Count;
            for (var index = 0; index < limit; index++)
            {
                pairs.Add(followerPrices[index].candidate);
            }

            // Shared is the symbol count chosen before price filtering, OwnZone is the number of
            // symbols taken by the ranked leader, and Selected is how many pairs were added.
            _logger.LogInformation(
                "FLIP instruments: leader {Leader}, follower {Follower}: shared {Shared}, own-zone {OwnZone}, no price {Missing}, turnover>{MaxTurnover} {Filtered}, turnover<{MinTurnover}, eligible {Eligible}, selected {Selected}/{Cap}",
                autoLeader ? "auto" : settings.LeaderExchangeId,
                followerId,
                selection.Count,
                selectedCount,
                filteredNoPrice,
                settings.MaxFollowerTurnoverUsd,
                filteredTurnover,
                settings.MinFollowerTurnoverUsd,
                followerPrices.Count,
                limit,
                settings.MaxPairs);
        }

        return pairs;
    }

    /// <summary>
    /// Рейтинг «символ → биржа с максимумом выигрышей» по истории лидерства.
    /// </summary>
    private async Task<Dictionary<string, string>> LoadExchangeRankings()
    {
        var rankings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Any failure here or in the loop is logged and the map built so far is returned, so
            // auto mode uses the configured leader for symbols left unranked.
            var leadWins = await _historyStorage.LoadLeadStats().ConfigureAwait(false);
            // Grouping is case-insensitive, matching the case-insensitive lookup in Build.
            foreach (var bySymbol in leadWins.GroupBy(item => item.Symbol, StringComparer.OrdinalIgnoreCase))
            {
                var totalRaces = 0;
                var best = default(FlipLeadWin);
                foreach (var item in bySymbol)
                {
                    totalRaces += item.Wins;
                    // The comparison is strict, so on a tie the first exchange seen keeps the top
                    // spot.
                    if (item.Wins > best.Wins)
                    {
                        best = item;
                    }
                }

                // Example: wins A=3 and B=2 give a total of 5, so A ranks. Wins A=2 and B=2 give
                // 4, which is below MinRacesForAutoLeader, so the symbol stays unranked.
                if (totalRaces >= MinRacesForAutoLeader && best.Wins > 0)
                {
                    rankings[bySymbol.Key] = best.ExchangeId;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load FLIP lead history.");
        }

        return rankings;
    }

    /// <summary>
    /// Загружает инструменты биржи с кешированием; при ошибке загрузки возвращает null.
    /// </summary>
    private async Task<IReadOnlyCollection<Instrument>?> GetInstrumentsList(
        string exchangeId,
        Dictionary<string, IReadOnlyCollection<Instrument>> cache,
        CancellationToken cancellationToken)
    {
        // Only successful loads are cached, so a failed exchange is retried the next time it is
        // asked for within the same Build.
        if (cache.TryGetValue(exchangeId, out var cached))
        {
            return cached;
        }

        try
        {
            var instruments = await _instruments.ExecuteAll(exchangeId, cancellationToken).ConfigureAwait(false);
            cache[exchangeId] = instruments;
            return instruments;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded from the filter and propagates. Other errors yield null,
            // which Build treats as a signal to skip this exchange.
            _logger.LogWarning(ex, "FLIP universe: failed to load instruments for {ExchangeId}", exchangeId);
            return null;
        }
    }

    /// <summary>
    /// Обороты (объём в котируемой валюте) по символам спот-тикеров биржи.
    /// </summary>
    private async Task<Dictionary<string, decimal>> GetTickerList(
        string exchangeId,
        CancellationToken cancellationToken)
    {
        var prices = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        var service = _tickerServiceFactory.GetService(exchangeId, MarketType.Spot);
        // With no service, the empty map makes every candidate count as "no price" in Build.
        if (service == null)
        {
            _logger.LogWarning("FLIP universe: spot ticker service is unavailable for leader {ExchangeId}", exchangeId);
            return prices;
        }
        try
        {
            var tickers = await service.GetTickers(cancellationToken).ConfigureAwait(false);
            foreach (var ticker in tickers)
            {
                // The stored value is the ticker's QuoteVolume, which Build compares against the
                // turnover limits. A later ticker with the same symbol overwrites an earlier one.
                prices[ticker.Symbol] = ticker.QuoteVolume;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // If enumeration fails partway, the entries added so far are kept and returned.
            _logger.LogWarning(ex, "FLIP universe: failed to load spot tickers for leader {ExchangeId}", exchangeId);
        }

        return prices;
    }
}
