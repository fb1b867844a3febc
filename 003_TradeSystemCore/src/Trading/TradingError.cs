/*
 * Builds, recognizes and splits the string error keys that trading code returns instead of
 * human-readable text. A key is one of the constants below, optionally followed by arguments, each
 * preceded by Separator. Key assembles such a string, IsKey tells a key from raw exchange text by
 * its prefix, and Parse reverses Key. Used as a pair, Parse(Key(k, a, b)) yields k together with
 * the invariant-culture strings of a and b, in order.
 */
using System;
using System.Globalization;
using System.Linq;

namespace TradeSystem.Core.Trading
{
    /// <summary>
    /// Стабильные ключи пользовательских ошибок торговли. Бэкенд передает ключ и аргументы,
    /// а интерфейс локализует их и формирует короткое сообщение.
    ///
    /// <para>
    /// Формат ключа (разделитель аргументов — <see cref="Separator"/>): `Trading.Error.X` или
    /// `Trading.Error.Mexc.{code}` (код ошибки MEXC). Аргументы подставляются в порядке {0},{1}.
    /// </para>
    /// </summary>
    public static class TradingError
    {
        /// <summary>
        /// A single char placed before each argument; any argument whose text contains this char
        /// will be split into extra parts by Parse, so callers must keep it out of arguments.
        /// </summary>
        public const char Separator = '\u001F';
        /// <summary>
        /// IsKey tests only this prefix, so every constant here passes, as does every key built
        /// from MexcCodePrefix and any other text that happens to start with it.
        /// </summary>
        private const string Prefix = "Trading.";

        /// <summary>
        /// Each value is the bare key that Parse returns as Key and that the interface localizes,
        /// so changing a value changes which key the interface receives.
        /// </summary>
        public const string Unknown = "Trading.Error.Unknown";
        public const string PlaceFailed = "Trading.Error.PlaceFailed";
        public const string CancelFailed = "Trading.Error.CancelFailed";
        public const string ModifyFailed = "Trading.Error.ModifyFailed";
        public const string StopTakeFailed = "Trading.Error.StopTakeFailed";
        public const string OcoFailed = "Trading.Error.OcoFailed";
        public const string OcoUnsupported = "Trading.Error.OcoUnsupported";
        public const string EmptyResponse = "Trading.Error.EmptyResponse";
        public const string SymbolMissing = "Trading.Error.SymbolMissing";
        public const string OrderIdMissing = "Trading.Error.OrderIdMissing";
        public const string CredentialsMissing = "Trading.Error.CredentialsMissing";
        public const string CredentialsInactiveFutures = "Trading.Error.CredentialsInactiveFutures";
        public const string LeverageMin = "Trading.Error.LeverageMin";
        public const string LeverageError = "Trading.Error.LeverageError";
        public const string VolumeTooSmall = "Trading.Error.VolumeTooSmall";
        public const string VolumeZero = "Trading.Error.VolumeZero";
        public const string PriceZero = "Trading.Error.PriceZero";
        public const string TriggerPriceZero = "Trading.Error.TriggerPriceZero";
        public const string OrderTypeUnsupported = "Trading.Error.OrderTypeUnsupported";
        public const string ModifyUnsupported = "Trading.Error.ModifyUnsupported";
        public const string OrderNotFound = "Trading.Error.OrderNotFound";
        public const string OrderNotActive = "Trading.Error.OrderNotActive";
        public const string OrderFilled = "Trading.Error.OrderFilled";
        public const string ModifyInProgress = "Trading.Error.ModifyInProgress";
        public const string ModifyRejected = "Trading.Error.ModifyRejected";
        public const string ModifyCancelFailed = "Trading.Error.ModifyCancelFailed";
        public const string ModifyRestored = "Trading.Error.ModifyRestored";
        public const string ModifyOrphan = "Trading.Error.ModifyOrphan";
        public const string ExchangeBusy = "Trading.Error.ExchangeBusy";
        public const string InsufficientFunds = "Trading.Error.InsufficientFunds";
        public const string FundsLocked = "Trading.Error.FundsLocked";
        public const string TimeSync = "Trading.Error.TimeSync";
        public const string OrderAlreadyDone = "Trading.Error.OrderAlreadyDone";
        public const string LimitMakerWouldMatch = "Trading.Error.LimitMakerWouldMatch";
        public const string UnknownSymbol = "Trading.Error.UnknownSymbol";
        public const string HedgeModeSwitchFailed = "Trading.Error.HedgeModeSwitchFailed";
        public const string HedgeModeRetry = "Trading.Error.HedgeModeRetry";
        public const string SwitchRetryTooSoon = "Trading.Error.SwitchRetryTooSoon";
        public const string StopFallbackImpossible = "Trading.Error.StopFallbackImpossible";
        public const string StopWouldTrigger = "Trading.Error.StopWouldTrigger";
        public const string SettingsLoadFailed = "Trading.Error.SettingsLoadFailed";
        public const string PlanBuyRequiresAmount = "Trading.Error.PlanBuyRequiresAmount";
        public const string PrivateWsNotAuthenticated = "Trading.Error.PrivateWsNotAuthenticated";
        public const string HedgeModeManual = "Trading.Error.HedgeModeManual";
        public const string FuturesWalletMissing = "Trading.Error.FuturesWalletMissing";
        public const string QuoteAmountRequired = "Trading.Error.QuoteAmountRequired";

        /// <summary>Префикс кодов ошибок MEXC: <c>Trading.Error.Mexc.{code}</c>.</summary>
        public const string MexcCodePrefix = "Trading.Error.Mexc.";

        /// <summary>Собирает ключ с аргументами: <c>Trading.Error.X</c> или
        /// <c>Trading.Error.X\u001Farg0\u001Farg1</c> (аргументы форматируются инвариантно).</summary>
        public static string Key(string key, params object[] args)
        {
            // With no arguments (null or an empty array), the key is returned unchanged, so
            // Key(PriceZero) still compares equal to the constant PriceZero.
            if (args == null || args.Length == 0)
                return key;
            // Each argument is converted with invariant culture, and a null argument becomes an
            // empty string so later arguments keep their positions. For example,
            // Key(VolumeTooSmall, 0.5m, null, 3) gives VolumeTooSmall, Separator, "0.5",
            // Separator, Separator, "3" joined into one string.
            return key + Separator + string.Join(Separator, args.Select(a =>
                a != null ? Convert.ToString(a, CultureInfo.InvariantCulture) : string.Empty));
        }

        /// <summary>True, если строка — стабильный ключ (начинается с <c>Trading.</c>), а не
        /// текст ошибки биржи.</summary>
        public static bool IsKey(string message) =>
            message != null && message.StartsWith(Prefix, StringComparison.Ordinal);

        /// <summary>Разбивает ключ с аргументами на (ключ, аргументы).</summary>
        public static (string Key, string[] Args) Parse(string message)
        {
            // message must not be null. A string with no Separator yields one part, so plain text
            // comes back as its own key with an empty argument array.
            var parts = message.Split(Separator);
            // The first part is the key and the rest are the arguments as strings; an empty
            // argument produced from a null in Key stays an empty string.
            return (parts[0], parts.Skip(1).ToArray());
        }
    }
}
