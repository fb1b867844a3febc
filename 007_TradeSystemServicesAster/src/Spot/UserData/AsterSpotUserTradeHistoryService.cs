/*
 * Fetches the account's spot trade history from Aster's user trades endpoint, either over an
 * optional time window or onward from a trade id. Both public methods check credentials, build a
 * query dictionary with the limit capped at MaxLimit, and call QueryAsync. QueryAsync sends the
 * authenticated GET, deserializes an array response into DTOs, sorts them by trade id and maps
 * them. Missing credentials give an empty list, while request exceptions are not caught here and
 * reach the caller.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Aster.Common;

namespace TradeSystem.Services.Aster.Spot.UserData;

public sealed class AsterSpotUserTradeHistoryService : IUserTradeHistoryService
{
    public string ExchangeId => "Aster";
    public MarketType MarketType => MarketType.Spot;
    public bool RequiresSymbol => true;

    private const string Path = "/api/v3/userTrades";
    /// <summary>
    /// Upper bound applied to every request: asking for 5000 sends limit=1000. Values at or below
    /// it, including zero or negatives, are sent unchanged.
    /// </summary>
    private const int MaxLimit = 1000;

    private readonly AsterAuthenticatedHttpService _http;
    private readonly ICredentialStorage _credentialStorage;
    private readonly ILogger<AsterSpotUserTradeHistoryService> _logger;

    public AsterSpotUserTradeHistoryService(
        AsterAuthenticatedHttpService http,
        ICredentialStorage credentialStorage,
        ILogger<AsterSpotUserTradeHistoryService> logger)
    {
        _http = http;
        _credentialStorage = credentialStorage;
        _logger = logger;
    }

    public async Task<IReadOnlyList<IUserTrade>> GetTradeHistory(
        string? symbol = null,
        long? startTime = null,
        long? endTime = null,
        int limit = 500)
    {
        var credentials = await _credentialStorage.Get("Aster").ConfigureAwait(false);
        if (credentials is null || !credentials.IsValid)
        {
            _logger.LogWarning("[Service] [Aster] [Spot] Учётные данные не найдены — история сделок пропущена");
            return Array.Empty<IUserTrade>();
        }

        var qs = new Dictionary<string, string>
        {
            ["limit"] = Math.Min(limit, MaxLimit).ToString()
        };
        // Symbol and time bounds are only added when supplied; an empty symbol is omitted.
        if (!string.IsNullOrEmpty(symbol)) qs["symbol"] = symbol;
        if (startTime.HasValue) qs["startTime"] = startTime.Value.ToString();
        if (endTime.HasValue) qs["endTime"] = endTime.Value.ToString();

        IReadOnlyList<IUserTrade> trades = await QueryAsync(qs, credentials).ConfigureAwait(false);
        _logger.LogInformation(
            "[Service] [Aster] [Spot] История сделок {Symbol}: {Count}",
            symbol ?? "ALL", trades.Count);

        return trades;
    }

    /// <summary>
    /// Continues from a known trade id for one symbol. It skips silently when credentials are
    /// missing and logs nothing on success.
    /// </summary>
    public async Task<IReadOnlyList<IUserTrade>> GetTradeHistoryFromId(string symbol, long fromId, int limit)
    {
        var credentials = await _credentialStorage.Get("Aster").ConfigureAwait(false);
        if (credentials is null || !credentials.IsValid)
            return Array.Empty<IUserTrade>();

        var qs = new Dictionary<string, string>
        {
            ["symbol"] = symbol,
            ["fromId"] = fromId.ToString(),
            ["limit"] = Math.Min(limit, MaxLimit).ToString()
        };

        return await QueryAsync(qs, credentials).ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<IUserTrade>> QueryAsync(
        Dictionary<string, string> parameters,
        Core.Credentials.ExchangeCredentials credentials)
    {
        using var doc = await _http.GetAsync(Path, parameters, credentials).ConfigureAwait(false);

        // A root that is not an array, such as an error object, yields an empty list.
        var dtos = doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array
            ? System.Text.Json.JsonSerializer.Deserialize<List<AsterSpotUserTradeDto>>(doc.RootElement)
            : null;

        return dtos is null
            ? Array.Empty<IUserTrade>()
            : AsterSpotUserDataMapper.MapTrades(dtos.OrderBy(t => t.Id));
    }
}
