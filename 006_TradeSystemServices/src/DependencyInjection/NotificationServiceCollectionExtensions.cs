/*
 * Registers ConnectionStatusNotifier once as a singleton and makes IConnectionStatusNotifier
 * resolve to that same object.
 */
using Microsoft.Extensions.DependencyInjection;
using TradeSystem.Abstractions.Notifications;
using TradeSystem.Services.Notifications;

namespace TradeSystem.Services.DependencyInjection;

public static class NotificationServiceCollectionExtensions
{
    public static IServiceCollection AddNotifications(this IServiceCollection services)
    {
        services.AddSingleton<ConnectionStatusNotifier>();
        // Forwarding through the concrete registration means consumers of the class and of the
        // interface share one notifier; a second plain singleton registration would create a
        // separate instance.
        services.AddSingleton<IConnectionStatusNotifier>(sp => sp.GetRequiredService<ConnectionStatusNotifier>());
        return services;
    }
}
