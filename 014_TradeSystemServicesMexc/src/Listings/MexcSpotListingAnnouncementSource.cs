using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Listings;
using TradeSystem.Core.Common;
using TradeSystem.Core.Listings;

namespace TradeSystem.Services.Mexc.Listings;

/// <summary>
/// MEXC 현물 거래 가능 종목 기반 <see cref="IListingAnnouncementSource"/> 구현.
/// <para>
/// MEXC 현물은 다가올 상장을 미리 알리는 API 를 제공하지 않으므로 본 소스는 UPCOMING 을
/// emit 하지 않고, 거래소 REST 의 거래 가능 여부(status == TRADING ∧ isSpotTradingAllowed)를
/// 기준으로 LIVE 종목을 보고한다.
/// </para>
/// <para>
/// polling 방식: 거래소 종목 정보(exchangeInfo)를 1분 주기로 조회해 직전 스냅샷과 비교하고
/// ADDED/CHANGED/REMOVED 변경을 emit 한다.
/// </para>
/// </summary>
public sealed class MexcSpotListingAnnouncementSource : IListingAnnouncementSource, IDisposable
{
    // 폴링 주기(1분).
    private static readonly TimeSpan NewListingWindow = TimeSpan.FromMinutes(1);

    // openingTime 이 30일보다 오래된 종목은 조회 결과에서 제외한다.
    private static readonly TimeSpan DelistingWindow = TimeSpan.FromDays(30);

    private readonly HttpClient _httpClient;
    private readonly ILogger<MexcSpotListingAnnouncementSource> _logger;

    /// <summary>
    /// Keyed by symbol with case-insensitive comparison, so symbols differing only in case share
    /// one entry in both the snapshot and the removal check.
    /// </summary>
    private readonly Dictionary<string, Listing> _currentListings =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _snapshotLock = new();
    private readonly CancellationTokenSource _cts = new();

    private Timer? _pollTimer;

    // 폴링 타이머는 GetCurrentAsync 최초 호출 때 한 번만 시작한다.
    private bool _isFreshStart;
    private bool _isDisposed;

    public MexcSpotListingAnnouncementSource(
        HttpClient httpClient,
        ILogger<MexcSpotListingAnnouncementSource> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <inheritdoc />
    public string ExchangeId => Exchanges.MexcId;

    /// <inheritdoc />
    public MarketType MarketType => MarketType.Spot;

    /// <inheritdoc />
    public bool SupportsUpcoming => false;

    /// <inheritdoc />
    public IObservable<ListingChange> Changes => _changesSubject;

    private readonly System.Reactive.Subjects.Subject<ListingChange> _changesSubject = new();

    /// <inheritdoc />
    public async Task<IReadOnlyList<Listing>> GetCurrentAsync(CancellationToken cancellationToken)
    {
        var listings = await FetchListingsAsync(cancellationToken).ConfigureAwait(false);
        lock (_snapshotLock)
        {
            _currentListings.Clear();
            foreach (var listing in listings)
            {
                _currentListings[listing.Symbol.Value] = listing;
            }

            // The first call only seeds the snapshot and emits nothing; later calls replace the
            // snapshot again but never start a second timer.
            if (!_isFreshStart)
            {
                _isFreshStart = true;
                // The first tick fires one interval after the first load, so the first diff runs
                // about a minute after GetCurrentAsync returns.
                _pollTimer = new Timer(OnPollTick, null, NewListingWindow, NewListingWindow);
                _logger.LogInformation(
                    "MEXC 현물 상장 폴링 시작 (주기 {Interval}).",
                    (int)NewListingWindow.TotalSeconds);
            }
        }

        return listings;
    }

    private void OnPollTick(object? state)
    {
        if (_isDisposed)
        {
            return;
        }

        // Fire-and-forget: the timer does not wait for the previous poll, so a slow fetch can
        // overlap the next tick; the snapshot lock keeps each diff whole.
        _ = PollAndEmitAsync();
    }

    private async Task PollAndEmitAsync()
    {
        try
        {
            // Uses the source's own token, so Dispose cancels an in-flight fetch and it ends in
            // the OperationCanceledException branch without a warning.
            var latest = await FetchListingsAsync(_cts.Token).ConfigureAwait(false);
            DiffAndEmit(latest);
        }
        catch (OperationCanceledException)
        {
            // 정상 중단
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "MEXC 현물 상장 폴링 실패.");
        }
    }

    /// <summary>
    /// 신규 스냅샷을 직전 스냅샷과 비교해 ADDED/CHANGED/REMOVED 를 emit 한다.
    /// <para>
    /// 예정 상장 시각(ScheduledLaunchAt)이 바뀌면 CHANGED, 이번 스냅샷에 없는 종목은
    /// REMOVED 로 다룬다.
    /// </para>
    /// </summary>
    private void DiffAndEmit(IReadOnlyList<Listing> latest)
    {
        List<ListingChange> changes = [];

        lock (_snapshotLock)
        {
            // latest 를 HashSet 으로 한 번만 만들어 제거 판정에 쓴다.
            HashSet<string> latestKeys = new(
                latest.Select(x => x.Symbol.Value),
                StringComparer.OrdinalIgnoreCase);

            foreach (var listing in latest)
            {
                var key = listing.Symbol.Value;
                if (_currentListings.TryGetValue(key, out var previous))
                {
                    // Only a ScheduledLaunchAt change counts as CHANGED; other field differences
                    // leave the stored entry as it was.
                    if (previous.ScheduledLaunchAt != listing.ScheduledLaunchAt)
                    {
                        // 최초 LIVE 관찰 시각은 직전 값을 우선 이어받는다.
                        var changedListing = listing with
                        {
                            FirstSeenLiveAt = previous.FirstSeenLiveAt
                                ?? listing.FirstSeenLiveAt,
                        };

                        _currentListings[key] = changedListing;
                        changes.Add(new ListingChange(
                            ListingChangeKind.ScheduleChanged,
                            changedListing,
                            null));
                    }

                    // Unchanged symbols keep their previous Listing, including its earlier
                    // observation time.
                    continue;
                }

                // 신규 항목 — 최초 LIVE 관찰 시각이 없으면 지금 시각을 대입한다.
                var firstSeenAddedListing = listing.FirstSeenLiveAt is null
                    ? listing with { FirstSeenLiveAt = DateTime.UtcNow }
                    : listing;

                _currentListings[key] = firstSeenAddedListing;
                changes.Add(new ListingChange(
                    ListingChangeKind.Added,
                    firstSeenAddedListing,
                    null));
            }

            // 스냅샷에서 사라진 종목 → 제거.
            foreach (var key in _currentListings.Keys.Where(x => !latestKeys.Contains(x)).ToList())
            {
                var removed = _currentListings[key];
                _currentListings.Remove(key);
                changes.Add(new ListingChange(
                    ListingChangeKind.Removed,
                    removed,
                    removed.Status));
            }
        }

        // Events are raised after the lock is released, so subscribers can call back into this
        // source without deadlocking.
        foreach (var change in changes)
        {
            _changesSubject.OnNext(change);
        }
    }

    /// <summary>
    /// 거래소 종목 정보를 조회해 <see cref="Listing"/> 목록으로 매핑한다.
    /// 연결/파싱 실패 시 호출자에게 예외를 올린다 — 호출부(초기 로딩/폴링 틱)가 판단한다.
    /// </summary>
    private async Task<IReadOnlyList<Listing>> FetchListingsAsync(
        CancellationToken cancellationToken)
    {
        using var response = await _httpClient
            .GetAsync(MexcSpotExchangeInfoEndpoint.CreateExchangeInfoRelativeUrl(), cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var parsed = JsonSerializer.Deserialize<MexcExchangeInfoResponse>(json);
        if (parsed?.Symbols is null)
        {
            _logger.LogWarning("MEXC exchangeInfo 응답에 symbols 배열이 없다.");
            // Raised to the caller so the snapshot is left as it was.
            throw new InvalidOperationException("MEXC exchangeInfo 응답에 symbols 배열이 없다.");
        }

        List<Listing> listings = [];
        var now = DateTime.UtcNow;
        var delistingCutoff = now - DelistingWindow;

        foreach (var item in parsed.Symbols)
        {
            if (string.IsNullOrEmpty(item.Symbol))
            {
                continue;
            }

            // 거래 가능(TRADING + isSpotTradingAllowed)하고 최초 개장 시각이 있는 종목만 LIVE 로 본다.
            if (!string.Equals(item.Status, MexcSpotExchangeInfoEndpoint.TradingStatus, StringComparison.OrdinalIgnoreCase)
                || !item.IsSpotTradingAllowed
                || item.FirstOpenTime <= 0)
            {
                continue;
            }

            var openedAt = DateTimeOffset.FromUnixTimeMilliseconds(item.FirstOpenTime).UtcDateTime;
            // Example: with now at day 40, a symbol opened on day 9 is older than the 30-day
            // cutoff and is dropped, so it drops out of the snapshot and the next diff reports it
            // as REMOVED.
            if (openedAt < delistingCutoff)
            {
                continue;
            }

            listings.Add(new Listing(
                Exchanges.MexcId,
                new Symbol(item.Symbol),
                MarketType.Spot,
                item.BaseAsset ?? string.Empty,
                item.QuoteAsset ?? string.Empty,
                ListingStatus.Live,
                ListingSource.OfficialExchangeApi,
                openedAt,
                openedAt,
                now));
        }

        // Logged on every fetch, both the first load and each poll tick.
        _logger.LogInformation(
            "MEXC 현물 상장 초기 로딩 완료: LIVE {Live} 건 / 전체 {Total} 건.",
            listings.Count,
            parsed.Symbols.Count);

        return listings;
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        // Set before the timer is disposed, so a tick that is already queued returns in OnPollTick
        // instead of starting a poll.
        _isDisposed = true;
        _pollTimer?.Dispose();
        _cts.Cancel();
        _cts.Dispose();
        // OnCompleted comes before Dispose, so subscribers get the end signal before the subject
        // is disposed.
        _changesSubject.OnCompleted();
        _changesSubject.Dispose();
    }
}
