/*
 * Keeps a case-insensitive table from endpoint name to URL, seeded from fixed defaults. Parse
 * turns a "name=url;name=url" setting into an override dictionary and passes it to the
 * constructor, which copies the defaults and replaces only names already in them, so an override
 * can never add a new endpoint. FromEnvironment feeds Parse from the environment variable, and the
 * indexer and All then serve lookups. No member here writes to the table after construction.
 */
namespace TradeSystem;

/// <summary>
/// Every REST base address and WebSocket URL that the composition hands to a connector. The defaults are the
/// exchanges' real addresses; the setting <see cref="SettingName"/> ("name=url;name=url") overrides entries, so a run
/// or a test can point them at a stand-in on this machine.
/// </summary>
public sealed class ExchangeEndpoints
{
    public const string SettingName = "TRADESYSTEM_ENDPOINTS";

    /// <summary>
    /// The key set is the full list of names an override may use, and keys compare ignoring case,
    /// so "OKX.Spot.Rest" and "okx.spot.rest" are one entry.
    /// </summary>
    private static readonly Dictionary<string, string> Defaults = new(StringComparer.OrdinalIgnoreCase)
    {
        // The personal-account server: no address in the code, so none until the setting gives one.
        ["lk.rest"] = "",
        ["bingx.spot.rest"] = Services.BingX.BingXExchange.BaseRestUrl,
        ["bingx.spot.ws"] = Services.BingX.BingXExchange.SpotWsUrl,
        ["bingx.spot.privatews"] = Services.BingX.BingXExchange.SpotWsUrl,
        ["bingx.futures.rest"] = Services.BingX.BingXExchange.BaseRestUrl,
        ["bingx.futures.ws"] = Services.BingX.BingXExchange.SwapWsUrl,
        ["bingx.futures.privatews"] = Services.BingX.BingXExchange.SwapWsUrl,
        ["aster.spot.rest"] = "https://sapi.asterdex.com",
        ["aster.spot.ws"] = "wss://sstream.asterdex.com/stream",
        ["aster.spot.privatews"] = "wss://sstream.asterdex.com/ws",
        ["aster.futures.rest"] = "https://fapi.asterdex.com",
        ["aster.futures.ws"] = "wss://fstream.asterdex.com/stream",
        ["aster.futures.privatews"] = "wss://fstream.asterdex.com/ws",
        ["kucoin.spot.rest"] = Services.KuCoin.KuCoinExchange.BaseRestUrl,
        ["kucoin.spot.ws"] = Services.KuCoin.KuCoinExchange.SpotWsUrl,
        ["kucoin.futures.rest"] = "https://api-futures.kucoin.com",
        ["kucoin.futures.ws"] = Services.KuCoin.KuCoinExchange.FuturesWsUrl,
        ["hyperliquid.all.rest"] = Services.Hyperliquid.HyperliquidExchange.RestUrl,
        ["hyperliquid.all.ws"] = Services.Hyperliquid.HyperliquidExchange.WsUrl,
        ["hyperliquid.all.privatews"] = Services.Hyperliquid.HyperliquidExchange.WsUrl,
        ["gateio.spot.rest"] = Services.GateIo.GateIoExchange.BaseRestUrl,
        ["gateio.spot.ws"] = Services.GateIo.GateIoExchange.SpotWsUrl,
        ["gateio.futures.rest"] = Services.GateIo.GateIoExchange.BaseRestUrl,
        ["gateio.futures.ws"] = Services.GateIo.GateIoExchange.FuturesWsUrl,
        ["gateio.announcements.rest"] = "https://www.gate.io",
        // MEXC futures paths are both root-relative (/api/v1/...) and relative (contract/...): the base ends in /api/v1/.
        ["mexc.spot.rest"] = "https://api.mexc.com",
        ["mexc.spot.ws"] = "wss://wbs-api.mexc.com/ws",
        ["mexc.spot.privatews"] = "wss://wbs-api.mexc.com/ws",
        ["mexc.futures.rest"] = "https://contract.mexc.com/api/v1/",
        ["mexc.futures.ws"] = "wss://contract.mexc.com/edge",
        ["bybit.spot.rest"] = "https://api.bybit.com",
        ["bybit.futures.rest"] = "https://api.bybit.com",
        ["okx.spot.rest"] = "https://www.okx.com",
        ["okx.spot.ws"] = "wss://ws.okx.com:8443/ws/v5/public",
        ["okx.spot.businessws"] = "wss://ws.okx.com:8443/ws/v5/business",
        ["okx.futures.rest"] = "https://www.okx.com",
        ["okx.futures.ws"] = "wss://ws.okx.com:8443/ws/v5/public",
        ["okx.futures.businessws"] = "wss://ws.okx.com:8443/ws/v5/business",
        ["bitget.spot.rest"] = "https://api.bitget.com",
        ["bitget.futures.rest"] = "https://api.bitget.com",
        ["bitget.spot.ws"] = "wss://ws.bitget.com/v2/ws/public",
        ["bitget.futures.ws"] = "wss://ws.bitget.com/v2/ws/public",
        ["bitget.all.privatews"] = "wss://ws.bitget.com/v2/ws/private",
    };

    private readonly Dictionary<string, string> _urls;

    public ExchangeEndpoints(IReadOnlyDictionary<string, string>? overrides = null)
    {
        // Each instance gets its own copy, so overrides never touch the shared static table. The
        // comparer is passed again because this copy constructor does not take it from the source.
        _urls = new Dictionary<string, string>(Defaults, StringComparer.OrdinalIgnoreCase);
        if (overrides is null) return;
        foreach (var (name, url) in overrides)
        {
            // An unknown name fails at once and lists every known name, so a misspelt key stops
            // construction instead of being ignored.
            if (!_urls.ContainsKey(name))
                throw new ArgumentException($"Unknown endpoint '{name}'. Known: {string.Join(", ", _urls.Keys)}");
            // The value is stored as given; nothing here checks that it is a well-formed URL.
            _urls[name] = url;
        }
    }

    /// <summary>Reads the overrides from the environment variable <see cref="SettingName"/>.</summary>
    public static ExchangeEndpoints FromEnvironment() => Parse(Environment.GetEnvironmentVariable(SettingName));

    public static ExchangeEndpoints Parse(string? setting)
    {
        var overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A null or blank setting yields no overrides and therefore the plain defaults. Empty and
        // whitespace-only pieces are dropped, so "a=x;;b=y;" gives two entries.
        foreach (var entry in (setting ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var eq = entry.IndexOf('=');
            // The check eq <= 0 rejects both a missing '=' (-1) and an empty name ("=url", 0).
            // Only the first '=' splits, so "x=u?a=b" gives name "x" and value "u?a=b".
            if (eq <= 0) throw new FormatException($"{SettingName}: '{entry}' is not name=url");
            // If a name appears twice, ignoring case, the later entry replaces the earlier one.
            overrides[entry[..eq].Trim()] = entry[(eq + 1)..].Trim();
        }
        return new ExchangeEndpoints(overrides);
    }

    /// <summary>
    /// A name that is not in the table throws KeyNotFoundException.
    /// </summary>
    public string this[string name] => _urls[name];

    public IReadOnlyDictionary<string, string> All => _urls;
}
