namespace TradeSystem.Services.Lk;

/// <summary>
/// Коды площадок дневника трейдера в API личного кабинета.
/// </summary>
public static class LkExchangeCodes
{
    public const string Crypto = "crypto";
    public const string Stock = "stock";
}
