/*
 * Registers the trading services, the active order store, a stop/take manager and a latency
 * metrics service as singletons in the dependency injection container, so each interface resolves
 * to one shared instance for the container's lifetime.
 */
using Microsoft.Extensions.DependencyInjection;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Abstractions.Metrics;
using TradeSystem.Services.Trading;
using TradeSystem.Services.Metrics;

namespace TradeSystem.Services.DependencyInjection;

/// <summary>
/// Extension methods для регистрации сервисов торговли в DI контейнере
/// </summary>
public static class TradingServiceCollectionExtensions
{
    /// <summary>
    /// Регистрировать все сервисы торговли (TradingIntentService, OrderExecutionService)
    /// </summary>
    /// <param name="services">IServiceCollection</param>
    /// <returns>IServiceCollection для chaining</returns>
    public static IServiceCollection AddTradingServices(this IServiceCollection services)
    {
        // Core trading services
        services.AddSingleton<TradeSystem.Abstractions.Trading.ITradingIntentService,
                             TradeSystem.Services.Trading.TradingIntentService>();

        // The factory itself is a single shared instance; the lifetime of whatever it creates is
        // set by its own code, not by this registration.
        services.AddSingleton<TradeSystem.Abstractions.Trading.IOrderExecutionServiceFactory,
                             TradeSystem.Services.Trading.OrderExecutionServiceFactory>();

        // A singleton store means every consumer resolved from this container sees the same set of
        // active orders.
        services.AddSingleton<TradeSystem.Abstractions.Trading.IActiveOrderStore,
                             TradeSystem.Services.Trading.ActiveOrderStore>();

        services.AddSingleton<TradeSystem.Abstractions.Metrics.ILatencyMetricsService,
                             TradeSystem.Services.Metrics.LatencyMetricsService>();

        services.AddSingleton<TradeSystem.Abstractions.Trading.IStopTakeManager,
                             TradeSystem.Services.Trading.StopTakeManager>();

        // Returning the same collection lets callers chain further registrations.
        return services;
    }
}
