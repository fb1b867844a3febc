using Microsoft.Extensions.DependencyInjection;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Services.Settings;

namespace TradeSystem.Services.DependencyInjection;

/// <summary>
/// Расширения для регистрации сервисов настроек в DI контейнере
/// </summary>
public static class SettingsServiceCollectionExtensions
{
    /// <summary>
    /// Each call adds new registrations. After a repeat call, resolving one service returns the
    /// last registration, and IEnumerable returns both.
    /// </summary>
    public static IServiceCollection AddSettingsServices(
        this IServiceCollection services)
    {
        // Storage для настроек (Singleton)
        services.AddSingleton<IPriceStepMultiplierStorage, JsonPriceStepMultiplierStorage>();
        services.AddSingleton<IHotkeyStorage, JsonHotkeyStorage>();

        // HotkeyService (Singleton)
        services.AddSingleton<IHotkeyService, HotkeyService>();

        return services;
    }
}
