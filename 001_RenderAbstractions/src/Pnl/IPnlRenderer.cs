using Render.Abstractions.Common.Models;
using Render.Abstractions.Pnl.Models;

namespace Render.Abstractions.Pnl;

/// <summary>
/// Универсальный интерфейс рендерера панели PnL.
/// </summary>
public interface IPnlRenderer : IDisposable
{
    /// <summary>
    /// Инициализировать рендерер с областью и настройками
    /// </summary>
    /// <param name="area">Область рендеринга</param>
    /// <param name="settings">Настройки рендеринга</param>
    void Initialize(RenderArea area, PnlRenderSettings settings);

    /// <summary>
    /// Обновить данные для отображения
    /// </summary>
    /// <param name="data">Новые данные</param>
    void Update(PnlRenderData data);

    /// <summary>
    /// Обновить данные без вызова Render()
    /// </summary>
    /// <param name="data">Новые данные</param>
    void UpdateWithoutRender(PnlRenderData data);

    /// <summary>
    /// Обработать изменение размера области
    /// </summary>
    /// <param name="newArea">Новая область рендеринга</param>
    void Resize(RenderArea newArea);

    /// <summary>
    /// Обновить настройки
    /// </summary>
    /// <param name="settings">Новые настройки</param>
    void UpdateSettings(PnlRenderSettings settings);

    /// <summary>
    /// Выполнить рендеринг текущего состояния
    /// </summary>
    void Render();

    /// <summary>
    /// Очистить рендерер
    /// </summary>
    void Clear();

    /// <summary>
    /// Обновить цветовую схему
    /// </summary>
    /// <param name="colorScheme">Новая цветовая схема</param>
    void UpdateColorScheme(PnlColorScheme colorScheme);

    /// <summary>
    /// Переключить режим отображения объёма на котировочный (true) или базовый (false).
    /// </summary>
    /// <param name="enabled">true = котировочный объём, false = базовый объём</param>
    void SetQuoteVolumeMode(bool enabled);

    /// <summary>
    /// Проверить, попадает ли X-координата в зону объёма
    /// </summary>
    /// <param name="x">X координата курсора</param>
    bool IsVolumeZoneHit(int x);

    /// <summary>
    /// Видима ли панель
    /// </summary>
    bool IsVisible { get; }

    /// <summary>
    /// Текущая высота панели в пикселях
    /// </summary>
    int CurrentHeight { get; }

    /// <summary>
    /// Событие изменения видимости панели
    /// </summary>
    event Action<bool> VisibilityChanged;
}
