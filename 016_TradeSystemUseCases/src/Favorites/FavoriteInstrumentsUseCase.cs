using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Favorites;
using TradeSystem.Core.Common;

namespace TradeSystem.UseCases.Favorites;

/// <summary>
/// Use case для управления избранными инструментами.
/// Предоставляет операции загрузки, добавления и удаления из избранного.
/// </summary>
public sealed class FavoriteInstrumentsUseCase
{
    private readonly IFavoriteInstrumentsService favoritesService;
    private readonly ILogger<FavoriteInstrumentsUseCase> logger;

    /// <summary>
    /// События об изменении избранного - для уведомления о изменении избранного подписчиков .
    /// </summary>
    public event Action<Instrument, bool>? FavoriteToggled;


    public FavoriteInstrumentsUseCase(
        IFavoriteInstrumentsService favoritesService,
        ILogger<FavoriteInstrumentsUseCase> logger)
    {
        this.favoritesService = favoritesService;
        this.logger = logger;
    }

    /// <summary>
    /// Загружает все избранные инструменты.
    /// Возвращает IReadOnlySet, но не создает копии.
    /// </summary>
    public async Task<IReadOnlySet<Instrument>> GetFavorites()
    {
        logger.LogDebug("FavoriteInstrumentsUseCase: Получение списка избранного");
        // Returns the set produced by Load as is; callers should not rely on it being a snapshot.
        return await favoritesService.Load();
    }

    /// <summary>
    /// Добавляет инструмент в избранное.
    /// Всегда делает операцию добавления - проверку существования выполняет вызывающий код.
    /// </summary>
    public async Task AddToFavorites(Instrument instrument)
    {
        logger.LogInformation("Добавление инструмента в избранное: {Instrument}", instrument.DisplayName);
        // No check is made for an existing entry and FavoriteToggled is not raised here, only in
        // ToggleFavorite.
        await favoritesService.Add(instrument);
    }

    /// <summary>
    /// Удаляет инструмент из избранного.
    /// Всегда делает операцию удаления - проверку существования выполняет вызывающий код.
    /// </summary>
    public async Task RemoveFromFavorites(Instrument instrument)
    {
        logger.LogInformation("Удаление инструмента из избранного: {Instrument}", instrument.DisplayName);
        // No check is made for an absent entry and FavoriteToggled is not raised here.
        await favoritesService.Remove(instrument);
    }

    /// <summary>
    /// Переключает статус избранного: если инструмент в избранном - удаляет, иначе - добавляет.
    /// Возвращает новое состояние (true - добавлен, false - удален).
    /// </summary>
    public async Task<bool> ToggleFavorite(Instrument instrument)
    {
        // The check and the following Add or Remove are two separate awaits with no lock, so a
        // concurrent change between them can make the returned state differ from what is stored.
        bool isFavorite = await favoritesService.Contains(instrument);
        if (isFavorite)
        {
            await favoritesService.Remove(instrument);
            logger.LogInformation("Удаление инструмента из избранного: {Instrument}", instrument.DisplayName);
            // Raised only after Remove completes; if it throws, no event fires and nothing is
            // logged. Subscribers run synchronously on this thread before the method returns.
            FavoriteToggled?.Invoke(instrument, false);
            return false;
        }
        else
        {
            await favoritesService.Add(instrument);
            logger.LogInformation("Добавление инструмента в избранное: {Instrument}", instrument.DisplayName);
            // The event argument matches the return value: true means the instrument is now a
            // favourite.
            FavoriteToggled?.Invoke(instrument, true);
            return true;
        }
    }

    /// <summary>
    /// Проверяет, находится ли инструмент в избранном.
    /// </summary>
    public async Task<bool> IsFavorite(Instrument instrument)
    {
        return await favoritesService.Contains(instrument);
    }
}
