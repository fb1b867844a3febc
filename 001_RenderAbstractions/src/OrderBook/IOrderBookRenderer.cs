using Render.Abstractions.Common.Models;
using Render.Abstractions.OrderBook.Models;

namespace Render.Abstractions.OrderBook;

/// <summary>
/// Универсальный интерфейс рендерера таблицы стакана (глубины рынка).
/// Абстрагируется от конкретной технологии рендеринга (AvaloniaUI, WinForms и т.д.).
/// </summary>
public interface IOrderBookRenderer : IDisposable
{
    /// <summary>
    /// Инициализировать рендерер с областью и настройками
    /// </summary>
    /// <param name="area">Область рендеринга</param>
    /// <param name="settings">Настройки рендеринга</param>
    void Initialize(RenderArea area, OrderBookRenderSettings settings);

    /// <summary>
    /// Обновить данные для отображения.
    /// Автоматически вызывает Render() если рендерер инициализирован.
    /// </summary>
    /// <param name="data">Новые данные</param>
    void Update(OrderBookRenderData data);

    /// <summary>
    /// Обновить данные без вызова Render() (быстрый поток).
    /// Использовать для потоков OnOrderBookUpdate1ms где Dispatcher.Post(Render) уже обрабатывается.
    /// </summary>
    /// <param name="data">Новые данные</param>
    void UpdateWithoutRender(OrderBookRenderData data);

    /// <summary>
    /// Обработать изменение размера области
    /// </summary>
    /// <param name="newArea">Новая область рендеринга</param>
    void Resize(RenderArea newArea);

    /// <summary>
    /// Обновить настройки
    /// </summary>
    /// <param name="settings">Новые настройки</param>
    void UpdateSettings(OrderBookRenderSettings settings);

    /// <summary>
    /// Выполнить рендеринг текущего состояния
    /// </summary>
    void Render();

    /// <summary>
    /// Очистить рендерер
    /// </summary>
    void Clear();

    // ========================================
    // Обработчики событий мыши
    // ========================================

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
    /// Обработчик события колесика мыши для прокрутки OrderBook.
    /// Вызывается из C#, прокрутка обрабатывается нативно без отправки в AvaloniaUI.
    /// </summary>
    /// <param name="delta">Значение прокрутки (положительное - вверх, отрицательное - вниз)</param>
    void OnMouseWheel(int delta);

    /// <summary>
    /// Обработчик клика мыши по области рендерера.
    /// Определяет область клика (цена, количество, индикатор объёма) и вызывает событие LevelClicked.
    /// Вызывается из C#, обработка полностью нативная.
    /// </summary>
    /// <param name="x">X координата курсора</param>
    /// <param name="y">Y координата курсора</param>
    /// <returns>Аргументы события клика или null если клик не попал в активную область</returns>
    OrderBookClickEventArgs? OnMouseClick(int x, int y);

    /// <summary>
    /// Событие клика по уровню цены стакана.
    /// Вызывается при клике по цене, количеству или области индикатора объёма.
    /// </summary>
    event EventHandler<OrderBookClickEventArgs> LevelClicked;

    /// <summary>
    /// Обновить цветовую схему.
    /// Вызывается при смене темы (тёмная/светлая).
    /// Переинициализирует шрифты и кисти с новыми цветами.
    /// </summary>
    /// <param name="colorScheme">Новая цветовая схема</param>
    void UpdateColorScheme(OrderBookColorScheme colorScheme);

    /// <summary>
    /// Получить Y-позиции лучших цен bid и ask.
    /// Используется кластером для позиционирования независимо от ценового шага.
    /// </summary>
    /// <returns>Кортеж (BestBidY, BestAskY, RowHeight): Y для лучшего bid, Y для лучшего ask, высота строки (шаг Y), или (null, null, 0) если нет данных</returns>
    (int? BestBidY, int? BestAskY, int RowHeight) GetBestPriceRowPositions();

    /// <summary>
    /// Получить минимальную ширину OrderBook, необходимую для отображения всех индикаторов.
    /// Используется родительским окном для корректного задания границ прокрутки.
    /// </summary>
    /// <returns>Минимальная ширина в пикселях</returns>
    int GetRequiredMinWidth();

    /// <summary>
    /// Получить текущий оффсет прокрутки в пикселях.
    /// Используется для передачи в DualRender для выравнивания позиций.
    /// </summary>
    /// <returns>Оффсет прокрутки в пикселях</returns>
    int GetScrollOffsetPixels();

    /// <summary>
    /// Установить текущий тик-сайз от ChartWindow.
    /// Используется для использования выбранного пользователем шага цены вместо SymbolInfo.PriceStep.
    /// </summary>
    /// <param name="tickSize">Тик-сайз для текущего инструмента</param>
    void SetTickSize(decimal tickSize);

    /// <summary>
    /// Установить множитель шага цены из ChartControl.
    /// Всегда >= 1 (шаг = tickSize * multiplier, минимум tickSize).
    /// При изменении также обновляет LevelsAggregator для корректной агрегации.
    /// </summary>
    /// <param name="multiplier">Множитель шага тика (>= 1)</param>
    void SetPriceStepMultiplier(int multiplier);

    /// <summary>
    /// Получить текущий множитель шага цены.
    /// Всегда >= 1 (шаг цены = _tickSize * multiplier).
    /// Используется для корректного отображения агрегированных цен в бейджах.
    /// </summary>
    /// <returns>Множитель шага тика</returns>
    int GetPriceStepMultiplier();

    /// <summary>
    /// Получить Y-координату для указанной цены.
    /// Используется для позиционирования линий Stop/Take на ценовой сетке.
    /// </summary>
    /// <param name="price">Цена для поиска Y-координаты</param>
    /// <param name="isBidSide">true = искать в bids, false = искать в asks</param>
    /// <returns>Y-координата в пикселях или null если цена не найдена</returns>
    int? GetYForPrice(decimal price, bool isBidSide);

    /// <summary>
    /// Событие: минимальная ширина изменилась. Параметр — минимальная ширина в пикселях.
    /// Используется родительским окном для пересчета границ прокрутки.
    /// </summary>
    event Action<int> MinWidthChanged;

    /// <summary>
    /// Событие изменения состояния синхронизации (видимость процентов/дельты).
    /// </summary>
    event Action<RenderSyncState> SyncStateUpdated;

    /// <summary>
    /// Обновить бейджи активных ордеров.
    /// </summary>
    /// <param name="badges">Активные ордера</param>
    void UpdateOrderBadges(IReadOnlyList<OrderBadge> badges);

    /// <summary>
    /// Установить символ для отображения
    /// </summary>
    /// <param name="symbol">Тикер</param>
    void SetSymbol(string symbol);

    /// <summary>
    /// Событие нажатия кнопки отмены на бейдже ордера (после активации).
    /// </summary>
    event EventHandler<OrderBadgeCancelClickEventArgs>? BadgeCancelClicked;

    // ========================================
    // Подсветка позиции в стакане
    // ========================================

    /// <summary>
    /// Обновить подсвеченные уровни позиции в стакане.
    /// При null — убирает подсветку и связанные элементы (кнопку закрытия и стоп-линии).
    /// </summary>
    /// <param name="highlightInfo">Информация о подсветке или null для сброса</param>
    void UpdatePositionHighlight(PositionHighlightInfo? highlightInfo);

    /// <summary>
    /// Обновить стоп-линии позиции в стакане.
    /// При null — убирает стоп-линии.
    /// </summary>
    /// <param name="lineInfo">Информация о стоп-линиях или null для сброса</param>
    void UpdateStopTakeLines(StopTakeLineInfo? lineInfo);

    /// <summary>
    /// Обновить кэш цен уровней (список цен из LevelsAggregator.GetSortedLevels()).
    /// Вызывается раз во фрейме из DrawOrderBook() перед рендерингом.
    /// Используется для быстрого бинарного поиска при OnMouseClick и OnPointerMoved.
    /// </summary>
    /// <param name="levelPrices">Отсортированные цены уровней (от высшей к низшей)</param>
    void UpdateLevelPrices(IReadOnlyList<decimal> levelPrices);

    /// <summary>
    /// Событие нажатия на кнопку Stop-Take
    /// </summary>
    event EventHandler<StopTakeButtonClickEventArgs> StopTakeButtonClicked;

    /// <summary>
    /// Активировать режим размещения стоп/тейк ордера.
    /// При клике по цене рендерер вызывает StopTakeOrderPlacementRequested вместо LevelClicked.
    /// </summary>
    /// <param name="active">true — активировать режим, false — деактивировать</param>
    void SetStopTakePlacementMode(bool active);

    /// <summary>
    /// Активировать режим размещения отложенного ордера.
    /// При клике по цене рендерер вызывает PendingOrderPlacementRequested вместо LevelClicked.
    /// </summary>
    /// <param name="active">true — активировать режим, false — деактивировать</param>
    void SetPendingOrderPlacementMode(bool active);

    /// <summary>
    /// Проверить, находится ли курсор над бейджем ордера
    /// </summary>
    /// <returns>true если курсор над бейджем</returns>
    bool IsHoveringBadge { get; }

    /// <summary>
    /// Проверить, находится ли курсор над крестиком отмены бейджа (для смены курсора).
    /// </summary>
    bool IsHoveringBadgeCancelX { get; }

    /// <summary>
    /// Активировать/деактивировать режим клика для закрытия позиции по лимитной цене.
    /// Когда active=true, клик по ценовому уровню вызывает ClosePositionLimitClickRequested
    /// вместо PendingOrderPlacementRequested.
    /// </summary>
    void SetClosePositionLimitMode(bool active);

    /// <summary>
    /// Начать перетаскивание бейджа (вызывается из ChartControl при захвате бейджа).
    /// Эмитит OrderMoveStarted.
    /// </summary>
    /// <param name="x">X координата курсора для захвата бейджа</param>
    /// <param name="y">Y координата курсора для захвата бейджа</param>
    /// <returns>True если перетаскивание начато</returns>
    bool StartBadgeDrag(int x, int y);

    /// <summary>
    /// Обновить перетаскивание бейджа (оптимистичный UI в OnPointerMoved).
    /// </summary>
    /// <param name="x">X координата курсора</param>
    /// <param name="y">Y координата курсора</param>
    bool UpdateBadgeDrag(int x, int y);

    /// <summary>
    /// Завершить перетаскивание бейджа.
    /// </summary>
    /// <param name="x">X координата финальной позиции</param>
    /// <param name="y">Y координата финальной позиции</param>
    /// <returns>Результат перетаскивания с новой ценой</returns>
    OrderMoveRequestedEventArgs EndBadgeDrag(int x, int y);

    /// <summary>
    /// Отменить перетаскивание бейджа (ESC).
    /// </summary>
    void CancelBadgeDrag();

    /// <summary>
    /// Событие запроса перемещения ордера по цене.
    /// </summary>
    event EventHandler<OrderMoveRequestedEventArgs> OrderMoveRequested;

    /// <summary>
    /// Начать перетаскивание стоп/тейк бейджа.
    /// </summary>
    bool StartStopTakeBadgeDrag(int x, int y);

    /// <summary>
    /// Обновить перетаскивание стоп/тейк бейджа.
    /// </summary>
    bool UpdateStopTakeBadgeDrag(int x, int y);

    /// <summary>
    /// Завершить перетаскивание стоп/тейк бейджа.
    /// </summary>
    StopTakeMoveRequestedEventArgs EndStopTakeBadgeDrag(int x, int y);

    /// <summary>
    /// Отменить перетаскивание стоп/тейк бейджа.
    /// </summary>
    void CancelStopTakeBadgeDrag();

    /// <summary>
    /// Есть активное перетаскивание стоп/тейк бейджа.
    /// </summary>
    bool IsStopTakeDragActive { get; }

    /// <summary>
    /// Курсор над стоп/тейк бейджем.
    /// </summary>
    bool IsHoveringStopTakeBadge { get; }

    /// <summary>
    /// Событие запроса перемещения стоп/тейк ордера.
    /// </summary>
    event EventHandler<StopTakeMoveRequestedEventArgs> StopTakeMoveRequested;

    /// <summary>
    /// Центрировать OrderBook по текущему спреду.
    /// </summary>
    void CenterOnSpread();

    /// <summary>
    /// Центрировать OrderBook по произвольной цене.
    /// </summary>
    void CenterOnPrice(decimal price);

    /// <summary>
    /// Обработать клик по полоске уровней.
    /// Возвращает true если клик попал в полоску.
    /// </summary>
    bool TryHandleStripClick(int x, int y);

    /// <summary>
    /// Проверить, находится ли курсор над полоской уровней.
    /// </summary>
    bool IsHoveringStrip(int x, int y);

    /// <summary>
    /// Переключить режим отображения объёма масштабной линейки на котировочный (true) или базовый (false).
    /// </summary>
    /// <param name="enabled">true = котировочный объём, false = базовый объём</param>
    void SetQuoteVolumeMode(bool enabled);

    /// <summary>
    /// Получить текущий режим отображения объёма линейки.
    /// </summary>
    /// <returns>true = котировочный, false = базовый</returns>
    bool GetQuoteVolumeMode();

    /// <summary>
    /// Установить режим отображения (шагов, процентов или PnL) из ChartWindow.
    /// Поддерживается одновременный вывод шагов, процентов и PnL.
    /// </summary>
    void SetRulerSettings(bool showTicks, bool showPercent, bool showPnl, bool showVolumeSum);

    /// <summary>
    /// Установить режим отображения линейки при наведении из ChartWindow.
    /// </summary>
    void SetHoverRulerSettings(bool showTicks, bool showPercent, bool showPnl, bool showVolumeSum);

    /// <summary>
    /// Установить нетто-объём для расчёта PnL в линейке.
    /// </summary>
    void SetRulerEntryVolume(decimal volume, bool isQuote);

    /// <summary>
    /// Установить настройки подсветки выдающихся значений объёмов/дельт.
    /// Вызывается из ChartWindow при изменении настроек.
    /// </summary>
    /// <param name="settings">Настройки подсветки</param>
    void SetVolumeHighlightSettings(VolumeHighlightSettings settings);

    /// <summary>
    /// Событие изменения данных для отображения в линейке (цена + объём).
    /// Подписчики — ChartWindow (Dispatcher.Post → UpdateRulerPriceDisplay).
    ///
    /// ЗАПРЕЩЕНО синхронно дёргать из этого события: GetHoveredPrice, SyncWithPrices,
    /// Render, любые вызовы рендерера. Несоблюдение → чёрный экран и фриз UI-потока.
    /// </summary>
    event Action<RulerDisplayData?>? RulerDisplayDataChanged;

    /// <summary>
    /// Обновить бейджи исполненных ордеров
    /// </summary>
    /// <param name="badges">Исполненные ордера</param>
    void UpdateExecutionBadges(IReadOnlyList<ExecutionBadge> badges);

    /// <summary>
    /// Событие скрытия бейджа исполнения по клику.
    /// </summary>
    event EventHandler<ExecutionBadgeDismissedEventArgs>? ExecutionBadgeDismissed;

    /// <summary>
    /// Включить/выключить режим измерения в линейке.
    /// Эмитит RulerDisplayDataChanged для немедленного обновления.
    /// </summary>
    void SetRulerMeasurementMode(bool active);

    /// <summary>
    /// Зафиксировать якорь измерения в линейке.
    /// Эмитит RulerDisplayDataChanged для немедленного обновления.
    /// </summary>
    void SetRulerAnchor(decimal anchorPrice);

    /// <summary>
    /// Сбросить якорь измерения.
    /// Эмитит RulerDisplayDataChanged для немедленного обновления.
    /// </summary>
    void ClearRulerAnchor();

    /// <summary>
    /// Цена, над которой сейчас находится курсор мыши в стакане/кластере.
    /// Null — курсор не над рендерером или не попал в уровень.
    /// </summary>
    decimal? GetHoveredPrice();
}
