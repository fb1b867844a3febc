namespace TradeSystem.Services.GateIo.Streams;

/// <summary>
/// Ключ активной подписки GateIo = "&lt;channel&gt;|&lt;arg&gt;". Один helper на канал, общий для
/// spot(<c>spot.*</c>) и futures(<c>futures.*</c>) — префикс передаётся снаружи.
/// </summary>
public static class GateIoStreamKeys
{
    public const char Separator = '|';

    public const string OrderBookChannel = "obu";      // channel suffix после <prefix>.
    public const string TradesChannel = "trades";
    public const string TickersChannel = "tickers";
    public const string BookTickerChannel = "book_ticker";
    public const string CandlesticksChannel = "candlesticks";

    public static string Build(string channel, string arg) => channel + Separator + arg;

    /// <summary>
    /// The order book argument has the form "ob.{symbol}.{level}", for example "ob.BTC_USDT.50".
    /// </summary>
    public static string OrderBook(string prefix, string symbol, int level)
        => Build($"{prefix}.{OrderBookChannel}", $"ob.{symbol}.{level}");

    public static string Trades(string prefix, string symbol)
        => Build($"{prefix}.{TradesChannel}", symbol);

    public static string Tickers(string prefix, string symbol)
        => Build($"{prefix}.{TickersChannel}", symbol);

    public static string BookTicker(string prefix, string symbol)
        => Build($"{prefix}.{BookTickerChannel}", symbol);

    /// <summary>
    /// The argument joins interval and symbol, for example "1m_BTC_USDT".
    /// </summary>
    public static string Candlesticks(string prefix, string interval, string symbol)
        => Build($"{prefix}.{CandlesticksChannel}", $"{interval}_{symbol}");

    public static bool TryParse(string key, out string channel, out string arg)
    {
        // The first separator splits the key, so an argument may itself contain '|'; an empty
        // channel or empty argument is rejected.
        var sep = key.IndexOf(Separator);
        if (sep <= 0 || sep >= key.Length - 1)
        {
            channel = string.Empty;
            arg = string.Empty;
            return false;
        }

        channel = key[..sep];
        arg = key[(sep + 1)..];
        return true;
    }

    /// <summary>«spot.obu» → «obu»; «futures.trades» → «trades». Используется в
    /// <see cref="GateIoExchangeProtocol"/> для выбора формата subscribe-сообщения по типу канала (payload по
    /// «одной валюте» для <c>trades</c>/<c>tickers</c>/<c>book_ticker</c> vs. «интервал+валюта»
    /// для <c>candlesticks</c>), независимо от префикса рынка.</summary>
    public static string ChannelSuffix(string channel)
    {
        // The split is at the first dot, so "futures.book_ticker" gives "book_ticker"; a name
        // without a dot is returned unchanged.
        var dot = channel.IndexOf('.');
        return dot < 0 ? channel : channel[(dot + 1)..];
    }

    /// <summary>GateIo <c>candlesticks</c> arg = <c>{interval}_{symbol}</c> («1m_BTC_USDT») — обратная операция
    /// к <see cref="Candlesticks"/>, парсит первый <c>_</c> как границу интервала/символа.</summary>
    public static bool TrySplitCandleArg(string arg, out string interval, out string symbol)
    {
        // The first underscore splits the argument, because symbols such as "BTC_USDT" contain
        // their own underscore.
        var sep = arg.IndexOf('_');
        if (sep <= 0 || sep >= arg.Length - 1)
        {
            interval = string.Empty;
            symbol = string.Empty;
            return false;
        }

        interval = arg[..sep];
        symbol = arg[(sep + 1)..];
        return true;
    }
}
