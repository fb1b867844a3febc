using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.Favorites;

/// <summary>
/// Сервис для работы с избранными инструментами
/// </summary>
public interface IFavoriteInstrumentsService
{
    /// <summary>
    /// Получить сохраненные инструменты из избранного
    /// </summary>
    Task<IReadOnlySet<Instrument>> Load();

    /// <summary>
    /// Добавить инструмент в избранное
    /// </summary>
    /// <param name="instrument">Инструмент для добавления</param>
    Task Add(Instrument instrument);

    /// <summary>
    /// Удалить инструмент из избранного
    /// </summary>
    /// <param name="instrument">Инструмент для удаления</param>
    Task Remove(Instrument instrument);

    /// <summary>
    /// Проверить, находится ли инструмент в избранном
    /// </summary>
    /// <param name="instrument">Инструмент для проверки</param>
    /// <returns>True, если инструмент в избранном</returns>
    Task<bool> Contains(Instrument instrument);
}
