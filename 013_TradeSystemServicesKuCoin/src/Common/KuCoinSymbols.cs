namespace TradeSystem.Services.KuCoin.Common;

/// <summary>
/// Символы KuCoin: спот — "BTC-USDT" (база-котировка через дефис), фьючерсы — "XBTUSDTM",
/// где биткоин называется XBT.
/// </summary>
public static class KuCoinSymbols
{
    /// <summary>Котируемые валюты для символов без дефиса, длинные раньше коротких.</summary>
    private static readonly string[] QuoteAssets = { "USDT", "USDC", "TUSD", "BTC", "ETH", "KCS", "EUR", "TRX", "DAI" };

    /// <summary>Делит спотовый символ на базу и котировку; false, если символ не разобрать.</summary>
    public static bool TrySplitSpot(string? symbol, out string baseAsset, out string quoteAsset)
    {
        baseAsset = string.Empty;
        quoteAsset = string.Empty;
        if (string.IsNullOrEmpty(symbol))
            return false;

        var dash = symbol.IndexOf('-');
        if (dash > 0 && dash < symbol.Length - 1)
        {
            baseAsset = symbol[..dash];
            quoteAsset = symbol[(dash + 1)..];
            return true;
        }

        foreach (var quote in QuoteAssets)
        {
            if (symbol.Length > quote.Length && symbol.EndsWith(quote, StringComparison.OrdinalIgnoreCase))
            {
                baseAsset = symbol[..^quote.Length];
                quoteAsset = symbol[^quote.Length..];
                return true;
            }
        }

        return false;
    }

    /// <summary>Базовый актив в общем написании: фьючерсный XBT — это BTC.</summary>
    public static string NormalizeBaseAsset(string baseAsset) =>
        string.Equals(baseAsset, "XBT", StringComparison.OrdinalIgnoreCase) ? "BTC" : baseAsset;
}
