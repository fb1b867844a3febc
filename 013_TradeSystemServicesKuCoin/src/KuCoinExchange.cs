/*
 * Shared constants for KuCoin: the exchange id used for credential lookup, REST and WebSocket base
 * addresses, and trade-type names.
 */
namespace TradeSystem.Services.KuCoin;

public static class KuCoinExchange
{
    public const string Id = "KuCoin";
    public const string BaseRestUrl = "https://api.kucoin.com";
    public const string SpotWsUrl = "wss://x-push-spot.kucoin.com";
    public const string FuturesWsUrl = "wss://x-push-futures.kucoin.com";

    public const string SpotTradeType = "SPOT";
    public const string FuturesTradeType = "FUTURES";
}
