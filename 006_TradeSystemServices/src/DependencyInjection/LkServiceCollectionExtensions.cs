using Microsoft.Extensions.DependencyInjection;
using TradeSystem.Abstractions.Lk;
using TradeSystem.Services.Lk;

namespace TradeSystem.Services.DependencyInjection;

/// <summary>
/// DI wiring for the Lk session and credentials store services.
/// </summary>
public static class LkServiceCollectionExtensions
{
    /// <summary>
    /// Both services are registered as singletons, so every consumer in the container shares one
    /// session and one credentials store.
    /// </summary>
    public static IServiceCollection AddLkServices(this IServiceCollection services)
    {
        services.AddSingleton<ILkSession, LkSession>();
        services.AddSingleton<ILkCredentialsStore, DpapiLkCredentialsStore>();
        return services;
    }
}
