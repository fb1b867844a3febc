namespace TradeSystem.UseCases;

/// <summary>
/// Localized texts read by key. Some entries are numeric format strings
/// (common.amountFormat, common.amtFormat, common.zero).
/// An unknown key returns the key itself.
/// </summary>
public static class Ti
{
    private static readonly IReadOnlyDictionary<string, string> Texts = new Dictionary<string, string>
    {
        ["common.dash"] = "—",
        ["common.amountFormat"] = "0.00",
        ["common.percent"] = "%",
        ["common.ticks"] = " ticks",
        ["common.zero"] = "0",
        ["common.amtFormat"] = "0.########",
        ["common.symDollar"] = "$",
        ["common.sym_plus"] = "+",
    };

    public static string L(string key) => Texts.TryGetValue(key, out var text) ? text : key;
}
