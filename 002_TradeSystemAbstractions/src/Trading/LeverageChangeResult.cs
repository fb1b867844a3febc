namespace TradeSystem.Abstractions.Trading
{
    /// <summary>
    /// Результат попытки изменить торговое плечо и получить соответствующий максимальный notional value.
    /// Не содержит бизнес-логики — только сигнал и достигнутые параметры.
    /// </summary>
    public sealed class LeverageChangeResult
    {
        /// <summary>
        /// Признак успешного ответа биржи (плечо установлено).
        /// </summary>
        public bool Success { get; }

        /// <summary>
        /// Фактически установленное плечо (Leverage), если Success = true.
        /// </summary>
        public int Leverage { get; }

        /// <summary>
        /// Максимально допустимый notional value при этом плече, если Success = true.
        /// </summary>
        public decimal MaxNotionalValue { get; }

        /// <summary>
        /// Сообщение об ошибке, если Success = false.
        /// </summary>
        public string? ErrorMessage { get; }

        /// <summary>
        /// Private constructor, so instances only come from Succeeded or Failed and the Success
        /// flag always matches which fields are filled.
        /// </summary>
        private LeverageChangeResult(bool success, int leverage, decimal maxNotionalValue, string? errorMessage)
        {
            Success = success;
            Leverage = leverage;
            MaxNotionalValue = maxNotionalValue;
            ErrorMessage = errorMessage;
        }

        public static LeverageChangeResult Succeeded(int leverage, decimal maxNotionalValue) =>
            new(success: true, leverage, maxNotionalValue, errorMessage: null);

        /// <summary>
        /// On failure, Leverage is 0 and MaxNotionalValue is 0m. These are placeholders and must
        /// not be read as exchange values.
        /// </summary>
        public static LeverageChangeResult Failed(string errorMessage) =>
            new(success: false, leverage: 0, maxNotionalValue: 0m, errorMessage);
    }
}
