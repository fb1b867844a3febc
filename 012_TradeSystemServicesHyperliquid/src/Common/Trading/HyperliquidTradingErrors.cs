using TradeSystem.Core.Trading;
using TradeSystem.Services.Hyperliquid.Common.Private;

namespace TradeSystem.Services.Hyperliquid.Common.Trading;

/// <summary>
/// Сырые ошибки биржи → ключ локализованного сообщения (<see cref="TradingError"/>).
/// </summary>
public static class HyperliquidTradingErrors
{
    /// <summary>Ключ сообщения: ордер меньше минимальной стоимости биржи.</summary>
    public const string BelowMinNotionalKey = "Trading.Error.BelowMinNotional";
    private const string ExchangeLabel = "Hyperliquid";

    /// <summary>Ордер уже исполнен/снят — отмена/правка не нужна.</summary>
    public static bool IsOrderGone(string? error)
        => error is not null
           && (error.Contains("never placed", StringComparison.OrdinalIgnoreCase)
               || error.Contains("already canceled", StringComparison.OrdinalIgnoreCase));

    /// <summary>Post-only лимит пересёк стакан и отклонён биржей.</summary>
    public static bool IsPostOnlyRejected(string? error)
        => error is not null && error.Contains("Post only order would have immediately matched", StringComparison.OrdinalIgnoreCase);

    /// <summary>Биржа отклонила триггерный ордер на споте.</summary>
    public static bool IsSpotTriggerUnsupported(string? error)
        => error is not null && error.Contains("not enabled on spot", StringComparison.OrdinalIgnoreCase);

    /// <summary>Сырая строка ошибки → ключ сообщения для <see cref="TradingError"/>; для нераспознанных —
    /// <paramref name="fallbackKey"/> с биржевым текстом, урезанным до 160 знаков.</summary>
    public static string ToMessage(string? error, string fallbackKey)
    {
        string raw = error ?? string.Empty;
        // Check order matters: the first matching substring decides the key. Funds, minimum value
        // and post-only are tested before the broader substrings further down.
        if (raw.Contains("Insufficient margin", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("insufficient spot balance", StringComparison.OrdinalIgnoreCase))
        {
            // У перпа «Insufficient margin», на споте «Insufficient spot balance» — одна причина:
            // не хватает свободных средств.
            return "Trading.Error.InsufficientFunds";
        }

        if (raw.Contains("minimum value", StringComparison.OrdinalIgnoreCase))
        {
            return BelowMinNotionalKey;
        }

        if (IsPostOnlyRejected(raw))
        {
            return "Trading.Error.LimitMakerWouldMatch";
        }

        if (raw.Contains("Invalid TP/SL price", StringComparison.OrdinalIgnoreCase))
        {
            return "Trading.Error.StopWouldTrigger";
        }

        // This is tested before "does not exist", so order-gone texts are never reported as
        // missing credentials.
        if (IsOrderGone(raw))
        {
            return "Trading.Error.OrderAlreadyDone";
        }

        if (raw.Contains("does not exist", StringComparison.OrdinalIgnoreCase))
        {
            return TradingError.Key("Trading.Error.CredentialsMissing", ExchangeLabel);
        }

        if (raw.Contains("Must deposit", StringComparison.OrdinalIgnoreCase))
        {
            return TradingError.Key("Trading.Error.DepositRequired", ExchangeLabel);
        }

        // A plain "429" anywhere in the text also counts, even when it is not an HTTP status.
        if (raw.Contains("Too many", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("429", StringComparison.Ordinal))
        {
            return "Trading.Error.ExchangeBusy";
        }

        // Спот не поддерживает триггерные ордера (SL/TP «not enabled on spot»).
        if (IsSpotTriggerUnsupported(raw))
        {
            return TradingError.Key("Trading.Error.OrderTypeUnsupported", "Stop/Take", "Hyperliquid Spot");
        }

        // Unrecognized errors keep the exchange text, which is trimmed so the localized message
        // stays short.
        return TradingError.Key(fallbackKey, Trim(raw));
    }

    /// <summary>HTTP 429 → «биржа занята»; иначе разбор по тексту исключения.</summary>
    public static string ToMessage(HyperliquidApiException ex, string fallbackKey)
    {
        // The status code check runs first, so a 429 maps to ExchangeBusy whatever the exception
        // message says.
        if (ex.Kind == "http" && ex.HttpStatus == 429)
        {
            return "Trading.Error.ExchangeBusy";
        }

        return ToMessage(ex.Message, fallbackKey);
    }

    private static string Trim(string text)
    {
        // Обрезаем по " asset=" и ограничиваем строку 160 символами.
        int sentenceEnd = text.IndexOf(" asset=", StringComparison.Ordinal);
        // The check is "> 0" rather than ">= 0", so a text that starts with " asset=" is kept
        // whole instead of becoming empty.
        string clean = sentenceEnd > 0 ? text[..sentenceEnd] : text;
        // The result is at most 160 characters plus one ellipsis character.
        return clean.Length > 160 ? clean[..160] + "…" : clean;
    }
}
