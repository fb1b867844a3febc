using TradeSystem.Abstractions.Settings;
using TradeSystem.Core.Account;

namespace TradeSystem.Tests;

/// <summary>Small helpers shared by the service and use-case tests (Services/*.cs).</summary>
internal static class ServiceTestSupport
{
    /// <summary>Waits until <paramref name="condition"/> holds, polling every 20 ms; fails after the timeout.</summary>
    public static async Task Eventually(Func<bool> condition, string what, double seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"Not within {seconds}s: {what}");
            await Task.Delay(20);
        }
    }

    /// <summary>Waits for an async condition the same way.</summary>
    public static async Task Eventually(Func<Task<bool>> condition, string what, double seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"Not within {seconds}s: {what}");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// What the composition's first running part does for the settings files: load the trading data and the user
    /// preferences, which the settings services then read through their CurrentData/CurrentPreferences.
    /// </summary>
    public static async Task LoadSettings(TestHost host)
    {
        await host.Get<ITradingDataStorage>().Load();
        await host.Get<IUserPreferencesStorage>().Load();
    }

    /// <summary>A unique symbol for a test whose data lands in the files shared by the whole run.</summary>
    public static string UniqueSymbol(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
}

/// <summary>An open position as the position streams report it (long when the amount is positive).</summary>
internal sealed record TestPosition(string Symbol, decimal EntryPrice, decimal PositionAmt, decimal UnrealizedProfit = 0m) : IPosition
{
    public bool HasPosition => PositionAmt != 0m;
}

/// <summary>A composition for a synchronous test, disposed at its end.</summary>
internal sealed class SyncHost : IDisposable
{
    public TestHost Host { get; } = TestHost.Create();
    public void Dispose() => Host.DisposeAsync().AsTask().GetAwaiter().GetResult();
}
