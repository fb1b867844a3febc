/*
 * Registers nothing and returns the same collection, so the call can be chained with other
 * registrations.
 */
using Microsoft.Extensions.DependencyInjection;

namespace TradeSystem.Services.DependencyInjection;

public static class ChartServiceCollectionExtensions
{
    public static IServiceCollection AddChartServices(this IServiceCollection services)
    {
        return services;
    }
}
