using Render.Abstractions.Cluster.Models;
using Render.Abstractions.Common.Models;
using Render.Abstractions.OrderBook.Models;

namespace Render.Abstractions.Cluster;

/// <summary>
/// Универсальный интерфейс рендерера кластерных хитмапов.
/// Абстрагируется от конкретной технологии рендеринга (AvaloniaUI, WinForms и т.д.).
/// </summary>
public interface IClusterRenderer : IDisposable
{
    /// <summary>
    /// Инициализировать рендерер с областью и настройками
    /// </summary>
    /// <param name="area">Область рендеринга</param>
    /// <param name="settings">Настройки рендеринга</param>
    void Initialize(RenderArea area, ClusterRenderSettings settings);

    /// <summary>
    /// Обновить данные для отображения.
    /// Автоматически вызывает Render() если рендерер инициализирован.
    /// </summary>
    /// <param name="data">Новые данные</param>
    void Update(ClusterRenderData data);

    /// <summary>
    /// Обновить данные без вызова Render() (быстрый поток).
    /// Использовать для потоков OnSwap где Dispatcher.Post(Render) уже обрабатывается.
    /// </summary>
    /// <param name="data">Новые данные</param>
    void UpdateWithoutRender(ClusterRenderData data);

    /// <summary>
    /// Обработать изменение размера области
    /// </summary>
    /// <param name="newArea">Новая область рендеринга</param>
    void Resize(RenderArea newArea);

    /// <summary>
    /// Обновить настройки
    /// </summary>
    /// <param name="settings">Новые настройки</param>
    void UpdateSettings(ClusterRenderSettings settings);

    /// <summary>
    /// Выполнить рендеринг текущего состояния
    /// </summary>
    void Render();

    /// <summary>
    /// Очистить рендерер
    /// </summary>
    void Clear();

    /// <summary>
    /// Обработчик входа курсора в область рендерера.
    /// Используется для показа кнопки скрытия при наведении.
    /// </summary>
    void OnMouseEnter();

    /// <summary>
    /// Обработчик выхода курсора из области рендерера.
    /// Используется для скрытия кнопки скрытия.
    /// </summary>
    void OnMouseLeave();

    /// <summary>
    /// Обработчик движения мыши над областью рендерера.
    /// Используется для обновления состояния наведения кнопки скрытия.
    /// </summary>
    /// <param name="x">X координата курсора</param>
    /// <param name="y">Y координата курсора</param>
    /// <returns>true, если курсор наведён на кнопку скрытия</returns>
    bool OnMouseMove(int x, int y);

    /// <summary>
    /// Синхронизировать позиции с OrderBook и ценовой шкалой через прямое обращение к API.
    /// Вызывается из C# слоя.
    /// </summary>
    /// <param name="priceToYProvider">Функция возврата ClusterY для цены (null если цена не видна)</param>
    /// <param name="scrollOffset">Фактический оффсет прокрутки OrderBook в пикселях (predicted + correction)</param>
    /// <param name="effectiveTickSize">Действующий шаг цены</param>
    void SyncWithPrices(Func<decimal, int?>? priceToYProvider, int scrollOffset, decimal effectiveTickSize);

    /// <summary>
    /// Получить Y-координату для цены (для позиционирования существующих линий Stop/Take).
    /// </summary>
    /// <param name="price">Цена</param>
    /// <returns>Y-координата в пикселях или null если цена не видна</returns>
    int? GetYForPrice(decimal price);

    /// <summary>
    /// Установить количество отображаемых интервалов (ширина колонок растянется).
    /// </summary>
    /// <param name="count">Количество интервалов для отображения</param>
    void SetVisibleIntervalCount(int count);

    /// <summary>
    /// Увеличить (delta > 0) или уменьшить (delta < 0) количество отображаемых интервалов.
    /// </summary>
    /// <param name="delta">положительное — увеличить, отрицательное — уменьшить</param>
    void Zoom(int delta);

    /// <summary>
    /// Переключить режим отображения объёма/дельты на котировочный (true) или базовый (false).
    /// </summary>
    /// <param name="enabled">true = котировочный объём, false = базовый объём</param>
    void SetQuoteVolumeMode(bool enabled);

    /// <summary>
    /// Установить кастомную плотность тиков. null = автоматический режим.
    /// </summary>
    /// <param name="value">значение плотности или null для автоматического режима</param>
    void SetCustomDensity(decimal? value);

    /// <summary>
    /// Синхронизировать настройки подсветки выдающихся значений объёмов/дельт.
    /// Вызывается при изменении настроек через VolumeHighlightStore.OnChanged.
    /// </summary>
    /// <param name="settings">Настройки подсветки</param>
    void SetVolumeHighlightSettings(VolumeHighlightSettings settings);
}
