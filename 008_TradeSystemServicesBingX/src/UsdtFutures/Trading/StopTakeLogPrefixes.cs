namespace TradeSystem.Services.BingX.UsdtFutures.Trading;

/// <summary>Префиксы логов линий стоп/тейк BingX.</summary>
internal static class StopTakeLogPrefixes
{
    public const string BingXRebind = "[Service] [BingX] [Swap] [StopTakeRebind]";
}
