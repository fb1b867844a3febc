using Render.Abstractions.Common.Models;
using Render.Abstractions.Trades.Models;

namespace Render.Abstractions.Trades;

/// <summary>
/// Универсальный интерфейс рендерера ленты сделок.
/// Отвечает исключительно за отрисовку тиков и текста на абстрактном холсте.
/// </summary>
public interface ITradesRenderer : IDisposable
{
    /// <summary>
    /// Инициализировать рендерер с областью и настройками
    /// </summary>
    /// <param name="area">Область рендеринга</param>
    /// <param name="settings">Настройки рендеринга</param>
    void Initialize(RenderArea area, TradesRenderSettings settings);

    /// <summary>
    /// Добавить новый тик в ленту
    /// </summary>
    /// <param name="tick">Тик для добавления</param>
    void AddTick(TradeRenderTick tick);

    /// <summary>
    /// Добавить тик сразу в буфер без перерисовок (для холодного старта).
    /// Используется для быстрой загрузки истории одним батчем.
    /// </summary>
    /// <param name="tick">Тик для добавления</param>
    void AddTickInternal(TradeRenderTick tick);

    /// <summary>
    /// Установить состояние синхронизации
    /// </summary>
    /// <param name="syncState">Состояние синхронизации</param>
    void SetSyncState(RenderSyncState syncState);

    /// <summary>
    /// Обработать изменение размера области
    /// </summary>
    /// <param name="newArea">Новая область рендеринга</param>
    void Resize(RenderArea newArea);

    /// <summary>
    /// Обновить настройки
    /// </summary>
    /// <param name="settings">Новые настройки</param>
    void UpdateSettings(TradesRenderSettings settings);

    /// <summary>
    /// Выполнить рендеринг текущего состояния
    /// </summary>
    void Render();

    /// <summary>
    /// Очистить рендерер
    /// </summary>
    void Clear();

    /// <summary>
    /// Обновить цветовую схему.
    /// Вызывается при смене темы (тёмная/светлая).
    /// Переинициализирует шрифты и кисти с новыми цветами.
    /// </summary>
    /// <param name="colorScheme">Новая цветовая схема</param>
    void UpdateColorScheme(TradesColorScheme colorScheme);

    /// <summary>
    /// Обновить уровни цен для ценовой сетки (горизонтальные линии).
    /// Вызывается из ScreeningTape.UpdateLevels для синхронизации с Trades и OrderBook.
    /// </summary>
    /// <param name="priceLevels">Уровни цен для отображения как горизонтальные линии</param>
    void UpdateLevels(IReadOnlyList<PriceRenderLevel> priceLevels);

    /// <summary>
    /// Получить подсвеченный уровень цены по Y-координате курсора
    /// </summary>
    /// <param name="y">Y-координата курсора мыши</param>
    /// <param name="tolerance">Допуск в пикселях</param>
    /// <returns>Цена подсвеченного уровня или null</returns>
    decimal? GetLevelAtY(int y, int tolerance = 4);

    /// <summary>
    /// Установить текущий hover-уровень для визуальной обратной связи
    /// </summary>
    /// <param name="price">Цена активного уровня или null для сброса</param>
    void SetHoveredLevel(decimal? price);

    /// <summary>
    /// Преобразовать Y-координату в цену (обратное преобразование)
    /// </summary>
    /// <param name="y">Y-координата в пикселях</param>
    /// <returns>Цена или null если конвертация невозможна</returns>
    decimal? ConvertYToPrice(int y);

    /// <summary>
    /// Обновить уровни для отображения сигналов (триггерные линии)
    /// </summary>
    /// <param name="signalLevels">Уровни с ценой, направлением и флагом активности</param>
    void UpdateSignalLevels(IReadOnlyList<SignalRenderLevel> signalLevels);

    /// <summary>
    /// Получить сигнальный уровень цены по Y-координате курсора
    /// </summary>
    /// <param name="y">Y-координата курсора мыши</param>
    /// <param name="tolerance">Допуск в пикселях</param>
    /// <returns>Цена сигнального уровня или null</returns>
    decimal? GetSignalLevelAtY(int y, int tolerance = 4);

    /// <summary>
    /// Установить текущий hover-уровень для сигналов (визуальная обратная связь)
    /// </summary>
    /// <param name="price">Цена активного уровня или null для сброса</param>
    void SetHoveredSignalLevel(decimal? price);

    /// <summary>
    /// Установить цвет отображения сигнальных уровней
    /// </summary>
    void SetSignalLevelColor(RenderColor color);

    /// <summary>
    /// Установить preview-уровень при hover на кнопке сигнала (до регистрации)
    /// </summary>
    void SetLevelPreview(decimal? price, RenderColor color, int width, bool dashed);

    /// <summary>
    /// Получить Y-координату для цены (из маппинга столбцов)
    /// </summary>
    int? GetYForLevelPrice(decimal price);

    /// <summary>
    /// Получить позиции сигнальных уровней (для позиционирования кнопок)
    /// </summary>
    IReadOnlyList<(decimal Price, int Y, RenderColor? Color)> GetSignalLevelPositions();

    /// <summary>
    /// Инициировать анимацию мигания сигнального уровня по цене
    /// </summary>
    void TriggerSignalLevel(decimal price);

    /// <summary>
    /// Есть ли активная анимация мигания сигнала
    /// </summary>
    bool HasActiveSignalAnimation { get; }

    /// <summary>
    /// Установить данные линейки измерения для отрисовки плавающего окна
    /// </summary>
    void SetRulerDisplayData(RulerDisplayData? data);

    /// <summary>
    /// Переключить режим отображения объёма на котировочный (true) или базовый (false).
    /// </summary>
    /// <param name="enabled">true = котировочный объём, false = базовый объём</param>
    void SetQuoteVolumeMode(bool enabled);

    /// <summary>
    /// Установить шаг сетки круглых уровней.
    /// </summary>
    void SetRoundLevelGridStep(int step);
}
