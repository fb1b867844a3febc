namespace TradeSystem.UseCases;

/// <summary>
/// Texts (log templates and result messages) of the use cases, one nested class per use case.
/// </summary>
public static class Strings
{
    public static class ChangeLeverageUseCase
    {
        public const string CannotExecuteForUnknownMarketType = "Cannot change leverage for an unknown market type";

        public const string ServiceNotFound = "Leverage service not found for {Exchange}/{Market}";

        public const string ServiceNotFoundFor = "Leverage service not found for ";

        public const string StartingLeverageChange = "Starting leverage change: Symbol={Symbol}, Exchange={Exchange}, Market={Market}, Leverage={Leverage}";

        public const string LeverageChangeSuccess = "Leverage changed: Symbol={Symbol}, Leverage={Leverage}, MaxNotionalValue={MaxNotionalValue}";

        public const string LeverageChangeFailed = "Leverage change failed: Symbol={Symbol}, Error={Error}";
    }
}
