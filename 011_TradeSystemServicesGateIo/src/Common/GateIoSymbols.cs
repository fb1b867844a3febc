namespace TradeSystem.Services.GateIo.Common;

/// <summary>
/// Символы Gate.io: пары и контракты пишутся через подчёркивание (<c>BTC_USDT</c>).
/// </summary>
public static class GateIoSymbols
{
    /// <summary>Делит <c>BASE_QUOTE</c> по последнему '_'; пустая база или котировка — false.</summary>
    public static bool TrySplit(string? symbol, out string baseAsset, out string quoteAsset)
    {
        baseAsset = string.Empty;
        quoteAsset = string.Empty;
        if (string.IsNullOrEmpty(symbol)) return false;

        var underscore = symbol.LastIndexOf('_');
        if (underscore <= 0 || underscore == symbol.Length - 1) return false;

        baseAsset = symbol[..underscore];
        quoteAsset = symbol[(underscore + 1)..];
        return true;
    }

    /// <summary>
    /// Плечевые ETF-токены Gate.io: база оканчивается на кратность и направление
    /// (<c>BTC3L</c>, <c>ETH5S</c>).
    /// </summary>
    public static bool IsLeveragedToken(string? baseAsset)
    {
        if (string.IsNullOrEmpty(baseAsset) || baseAsset.Length < 3) return false;
        var last = char.ToUpperInvariant(baseAsset[^1]);
        return (last == 'L' || last == 'S') && char.IsDigit(baseAsset[^2]);
    }
}
