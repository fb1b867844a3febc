using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.Hyperliquid.Common.Private;

/// <summary>
/// История сделок. Без начала интервала окно <c>userFillsByTime</c> берётся за последние 30 суток.
/// </summary>
public sealed class HyperliquidUserTradeHistoryService : IUserTradeHistoryService
{
    private static readonly TimeSpan DefaultWindow = TimeSpan.FromDays(30);
    private const int PageLimit = 2000;
    private const int MaxPages = 6;

    private readonly HyperliquidUserInfoClient _info;
    private readonly ICredentialStorage _credentialStorage;
    private readonly MarketType _marketType;
    private readonly ILogger<HyperliquidUserTradeHistoryService> _logger;

    public string ExchangeId => "Hyperliquid";
    public MarketType MarketType => _marketType;
    public bool RequiresSymbol => false;

    public HyperliquidUserTradeHistoryService(
        HyperliquidUserInfoClient info,
        ICredentialStorage credentialStorage,
        MarketType marketType,
        ILogger<HyperliquidUserTradeHistoryService> logger)
    {
        _info = info;
        _credentialStorage = credentialStorage;
        _marketType = marketType;
        _logger = logger;
    }

    /// <inheritdoc />
    /// <summary>
    /// Без начала интервала — окно <i>за 30 дней</i> (<c>userFillsByTime</c>, страница до 2000).
    /// С интервалом — от его начала. Пагинируется до потолка страниц; фильтруется по символу (если задан).
    /// </summary>
    public async Task<IReadOnlyList<IUserTrade>> GetTradeHistory(
        string? symbol = null,
        long? startTime = null,
        long? endTime = null,
        int limit = 500)
    {
        var user = await UserAsync().ConfigureAwait(false);
        if (user == null)
            return [];

        // The catalog must be loaded before Map, because TrySymbol skips every fill whose coin the
        // catalog does not yet know.
        await _info.Catalog.GetAsync(_marketType, CancellationToken.None).ConfigureAwait(false);
        var start = startTime ?? DateTimeOffset.UtcNow.Add(-DefaultWindow).ToUnixTimeMilliseconds();

        var trades = await LoadWindowAsync(user, start, endTime, symbol, limit, CancellationToken.None)
            .ConfigureAwait(false);
        _logger.LogInformation(Tag + " История сделок {Symbol}: {Count}", symbol ?? "*", trades.Count);
        return trades;
    }

    /// <inheritdoc />
    /// <summary>
    /// Постраничный вариант: курсор — <c>startTime</c> следующей страницы (миллисекунда последней
    /// сделки в текущей; перекрытие снимается дедупом по TradeId). Без курсора — с начала истории.
    /// </summary>
    public async Task<(IReadOnlyList<IUserTrade> Trades, string NextCursor)> GetTradeHistoryByCursor(
        string? symbol, string? cursor, int limit)
    {
        var user = await UserAsync().ConfigureAwait(false);
        if (user == null)
            return ([], null);

        await _info.Catalog.GetAsync(_marketType, CancellationToken.None).ConfigureAwait(false);
        // A missing or unparsable cursor restarts from time 0, the start of the history.
        var start = cursor != null && long.TryParse(cursor, out var c) ? c : 0;
        var raw = await _info.UserFillsByTimeAsync(user, start, null, CancellationToken.None)
            .ConfigureAwait(false);
        var trades = Map(raw, symbol).OrderBy(t => t.Time).ThenBy(t => t.TradeId).ToList();
        // Only a full page of PageLimit fills yields a next cursor: for example, 2000 fills whose
        // latest time is 1000 give cursor "1000", so fills sharing that millisecond beyond the page
        // are read again; a page all within the cursor's millisecond moves on by one.
        var next = raw.Count >= PageLimit ? Math.Max(raw.Max(f => f.Time), start + 1).ToString() : null;
        return (trades, next);
    }

    private async Task<List<IUserTrade>> LoadWindowAsync(
        string user, long start, long? end, string? symbol, int limit, CancellationToken cancellationToken)
    {
        // Pages may overlap on trade ids, so keying by Tid keeps each trade once, with the later
        // copy winning.
        var byTid = new Dictionary<long, IUserTrade>();
        var cursor = start;
        // At most MaxPages pages of 2000 fills, so about 12000 fills per window, are read;
        // anything later is not fetched.
        for (var page = 0; page < MaxPages; page++)
        {
            var raw = await _info.UserFillsByTimeAsync(user, cursor, end, cancellationToken).ConfigureAwait(false);
            foreach (var t in Map(raw, symbol))
                byTid[t.TradeId] = t;

            // Страница не полная — дальше нечего тянуть.
            if (raw.Count < PageLimit)
                break;
            var max = raw.Max(f => f.Time);
            // Время не продвинулось вперёд — выход, чтобы не запрашивать ту же страницу.
            if (max <= cursor)
                break;
            // The next page starts at the newest fill's millisecond of this page; overlaps dedup by Tid.
            cursor = max;
        }
        // Newest trades come first, and a limit of zero or less still returns one trade.
        return byTid.Values.OrderByDescending(t => t.Time).ThenByDescending(t => t.TradeId).Take(Math.Max(limit, 1)).ToList();
    }

    private IEnumerable<IUserTrade> Map(IReadOnlyList<HyperliquidFill> fills, string? symbolFilter)
    {
        foreach (var f in fills)
        {
            // Both spot and perpetual fills come in one response; each service instance keeps only
            // its own market type.
            if (HyperliquidUserInfoClient.MarketTypeOf(f.Coin) != _marketType)
                continue;
            // Fills whose coin is not in the catalog are silently dropped, unlike positions, which
            // keep the raw coin.
            var symbol = _info.TrySymbol(f.Coin);
            if (symbol == null)
                continue;
            if (symbolFilter != null && !string.Equals(symbol, symbolFilter, StringComparison.OrdinalIgnoreCase))
                continue;

            yield return ToTrade(f, symbol);
        }
    }

    /// <summary>Fill Hyperliquid ⇒ единый <see cref="HyperliquidUserTrade"/>.</summary>
    public static HyperliquidUserTrade ToTrade(HyperliquidFill fill, string symbol)
        => new(
            symbol: symbol,
            tradeId: fill.Tid,
            orderId: fill.Oid,
            side: fill.Side,
            price: fill.Px,
            quantity: fill.Sz,
            realizedPnl: fill.ClosedPnl,
            commission: fill.Fee,
            commissionAsset: fill.FeeToken,
            time: fill.Time,
            isMaker: !fill.Crossed,
            cloid: fill.Cloid);

    private async Task<string?> UserAsync()
    {
        // Only valid stored credentials count; their wallet address is the account queried.
        if (await _credentialStorage.Get("Hyperliquid").ConfigureAwait(false) is HyperliquidCredentials { IsValid: true } cred)
            return cred.WalletAddress;
        _logger.LogWarning(Tag + " Учётные данные не найдены — история сделок пропущена");
        return null;
    }

    private string Tag => $"[Service] [Hyperliquid] [{HyperliquidCatalog.Label(_marketType)}] [History]";
}
