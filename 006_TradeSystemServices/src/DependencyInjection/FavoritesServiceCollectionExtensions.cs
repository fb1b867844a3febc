/*
 * Registers JsonFavoriteInstrumentsService as the one shared IFavoriteInstrumentsService for the
 * container, then returns the collection so calls can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using TradeSystem.Abstractions.Favorites;
using TradeSystem.Services.Favorites;

namespace TradeSystem.Services.DependencyInjection;

public static class FavoritesServiceCollectionExtensions
{
    public static IServiceCollection AddFavoritesServices(this IServiceCollection services)
    {
        services.AddSingleton<IFavoriteInstrumentsService, JsonFavoriteInstrumentsService>();

        return services;
    }
}
