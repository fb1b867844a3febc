using TradeSystem.Core.Trading;

namespace TradeSystem.Abstractions.Settings;

/// <summary>
/// Хранилище настроек инструментов
/// </summary>
public interface IInstrumentSettingsStorage
{
    #region Stop-Take execution mode

    /// <summary>
    /// Получить режим исполнения стоп-тейка для инструмента
    /// </summary>
    StopTakeExecutionMode GetExecutionMode(string instrumentKey);

    /// <summary>
    /// Сохранить режим исполнения стоп-тейка для инструмента
    /// </summary>
    Task SaveExecutionMode(string instrumentKey, StopTakeExecutionMode mode);

    #endregion

    #region Stop-Take price mode

    /// <summary>
    /// Получить режим цен для стоп-тейков инструмента
    /// </summary>
    StopTakePriceMode GetPriceMode(string instrumentKey);

    /// <summary>
    /// Сохранить режим цен для стоп-тейков инструмента
    /// </summary>
    Task SavePriceMode(string instrumentKey, StopTakePriceMode mode);

    #endregion

    #region PnL display modes

    /// <summary>
    /// Получить флаги видимости режимов PnL для инструмента
    /// </summary>
    PnlDisplayMode GetPnlDisplayModes(string instrumentKey);

    /// <summary>
    /// Получить основной режим PnL
    /// </summary>
    PnlDisplayMode GetPnlPrimaryMode(string instrumentKey);

    /// <summary>
    /// Сохранить флаги видимости режимов PnL для инструмента
    /// </summary>
    Task SavePnlDisplayModes(string instrumentKey, PnlDisplayMode modes);

    /// <summary>
    /// Сохранить основной режим PnL
    /// </summary>
    Task SavePnlPrimaryMode(string instrumentKey, PnlDisplayMode primaryMode);

    #endregion

    #region Signal Levels

    /// <summary>
    /// Получить настройку авто-удаления сигнальных уровней для инструмента
    /// </summary>
    bool GetAutoDeleteSignalLevels(string instrumentKey);

    /// <summary>
    /// Сохранить настройку авто-удаления сигнальных уровней для инструмента
    /// </summary>
    Task SaveAutoDeleteSignalLevels(string instrumentKey, bool value);

    #endregion

    #region Auto-Center

    /// <summary>
    /// Получить настройку авто-выравнивания спреда для инструмента
    /// </summary>
    bool GetAutoCenterEnabled(string instrumentKey);

    /// <summary>
    /// Сохранить настройку авто-выравнивания спреда для инструмента
    /// </summary>
    Task SaveAutoCenterEnabled(string instrumentKey, bool value);

    #endregion

    #region Signal level chart color

    /// <summary>
    /// Получить цвет ценовой метки сигнального уровня на графике экрана стакана
    /// </summary>
    string GetSignalLevelColor(string instrumentKey);

    /// <summary>
    /// Сохранить цвет ценовой метки сигнального уровня на графике экрана стакана
    /// </summary>
    Task SaveSignalLevelColor(string instrumentKey, string color);

    #endregion

    #region Price level chart color

    /// <summary>
    /// Получить собственный цвет ценовой метки обычного уровня
    /// </summary>
    string GetPriceLevelColor(string instrumentKey);

    /// <summary>
    /// Сохранить собственный цвет ценовой метки обычного уровня
    /// </summary>
    Task SavePriceLevelColor(string instrumentKey, string color);

    /// <summary>
    /// Получить индивидуальный цвет для ценового уровня
    /// </summary>
    string? GetPriceLevelIndividualColor(string instrumentKey, decimal price);

    /// <summary>
    /// Сохранить индивидуальный цвет для ценового уровня
    /// </summary>
    Task SavePriceLevelIndividualColor(string instrumentKey, decimal price, string color);

    /// <summary>
    /// Удалить индивидуальный цвет при удалении уровня
    /// </summary>
    Task RemovePriceLevelIndividualColor(string instrumentKey, decimal price);

    #endregion

    #region Cluster chart display parameters

    /// <summary>Десятичные места ячеек кластера</summary>
    int GetClusterVolumeDecimalPlaces(string instrumentKey);

    /// <summary>Сохранить десятичные места ячеек кластера</summary>
    Task SaveClusterVolumeDecimalPlaces(string instrumentKey, int value);

    /// <summary>Десятичные места ячеек окна лент</summary>
    int GetTradesVolumeDecimalPlaces(string instrumentKey);

    /// <summary>Сохранить десятичные места ячеек окна лент</summary>
    Task SaveTradesVolumeDecimalPlaces(string instrumentKey, int value);

    /// <summary>Пользовательский порог плотности объёма кластера (null = авто)</summary>
    decimal? GetCustomDensity(string instrumentKey);

    /// <summary>Сохранить пользовательский порог плотности объёма кластера</summary>
    Task SaveCustomDensity(string instrumentKey, decimal? value);

    /// <summary>
    /// Режим отображения линейки измерений графика кластеров списка объёмов
    /// </summary>
    string GetRulerDisplayMode(string instrumentKey);

    /// <summary>Сохранить режим отображения линейки измерений</summary>
    Task SaveRulerDisplayMode(string instrumentKey, string mode);

    /// <summary>
    /// Настройки подсветок цветом ячеек кластеров
    /// </summary>
    VolumeHighlightSettingsDto GetVolumeHighlightSettings(string instrumentKey);

    /// <summary>Сохранить настройки подсветок цветом ячеек кластеров</summary>
    Task SaveVolumeHighlightSettings(string instrumentKey, VolumeHighlightSettingsDto settings);

    /// <summary>
    /// Количество уровней цвета плотности кластеров на графике окна лент.
    /// </summary>
    int GetVolumeDensityLevels(string instrumentKey);

    /// <summary>
    /// Сохранить количество уровней цвета плотности
    /// </summary>
    Task SaveVolumeDensityLevels(string instrumentKey, int levels);

    #endregion

    #region Глубина стакана

    /// <summary>Получить режим глубины стакана для инструмента</summary>
    /// <param name="instrumentKey">Ключ инструмента</param>
    /// <param name="exchangeId">Идентификатор биржи (для значения по умолчанию, если запись отсутствует)</param>
    OrderBookDepthMode GetOrderBookDepthMode(string instrumentKey, string exchangeId = "");

    /// <summary>Сохранить режим глубины стакана</summary>
    Task SaveOrderBookDepthMode(string instrumentKey, OrderBookDepthMode mode);

    #endregion

    #region Cluster chart volume highlight

    /// <summary>
    /// Получить пользовательский порог плотности для списка объёмов
    /// </summary>
    decimal? GetClusterCustomDensity(string instrumentKey);

    /// <summary>
    /// Сохранить пользовательский порог плотности для списка объёмов
    /// </summary>
    Task SaveClusterCustomDensity(string instrumentKey, decimal? value);

    /// <summary>
    /// Получить настройки подсветок для списка объёмов
    /// </summary>
    VolumeHighlightSettingsDto GetClusterVolumeHighlightSettings(string instrumentKey);

    /// <summary>
    /// Сохранить настройки подсветок для списка объёмов
    /// </summary>
    Task SaveClusterVolumeHighlightSettings(string instrumentKey, VolumeHighlightSettingsDto settings);

    #endregion

    #region Диапазон лимитных заявок

    /// <summary>
    /// Получить настройки диапазона лимитных заявок для инструмента
    /// </summary>
    LimitOrderRangeSettingsDto GetLimitOrderRangeSettings(string instrumentKey);

    /// <summary>
    /// Сохранить настройки диапазона лимитных заявок
    /// </summary>
    Task SaveLimitOrderRangeSettings(string instrumentKey, LimitOrderRangeSettingsDto settings);

    #endregion

    #region AutoStopTake settings

    /// <summary>
    /// Получить автоматические настройки стоп-тейка для инструмента
    /// </summary>
    AutoStopTakeSettingsDto GetAutoStopTakeSettings(string instrumentKey);

    /// <summary>
    /// Сохранить автоматические настройки стоп-тейка для инструмента
    /// </summary>
    Task SaveAutoStopTakeSettings(string instrumentKey, AutoStopTakeSettingsDto settings);

    #endregion

    #region Leverage

    /// <summary>
    /// Получить кредитное плечо для инструмента.
    /// null означает «оставить как есть».
    /// </summary>
    int? GetLeverage(string instrumentKey);

    /// <summary>Сохранить кредитное плечо для инструмента. null = оставить существующее значение.</summary>
    Task SaveLeverage(string instrumentKey, int? value);

    #endregion

    #region Tick window (окно лент)

    /// <summary>Период агрегации лент инструмента (мс)</summary>
    int GetTickAggregationPeriodMs(string instrumentKey);

    /// <summary>Сохранить период агрегации лент инструмента (мс)</summary>
    Task SaveTickAggregationPeriodMs(string instrumentKey, int value);

    /// <summary>Минимальный объём сделки в котировочной валюте (USDT)</summary>
    decimal GetTickMinVolumeUsd(string instrumentKey);

    /// <summary>Сохранить минимальный объём сделки в котировочной валюте (USDT)</summary>
    Task SaveTickMinVolumeUsd(string instrumentKey, decimal value);

    /// <summary>Минимальный объём сделки в базовой валюте (монета)</summary>
    decimal GetTickMinVolumeCoin(string instrumentKey);

    /// <summary>Сохранить минимальный объём сделки в базовой валюте (монета)</summary>
    Task SaveTickMinVolumeCoin(string instrumentKey, decimal value);

    #endregion

    #region Large volume notification (окно лент)

    /// <summary>Включено ли звуковое уведомление о крупной сделке в окне лент</summary>
    bool GetLargeVolumeNotificationEnabled(string instrumentKey);

    /// <summary>Сохранить флаг уведомления о крупной сделке</summary>
    Task SaveLargeVolumeNotificationEnabled(string instrumentKey, bool value);

    /// <summary>Порог объёма в котировочной валюте (USDT), выше которого срабатывает уведомление</summary>
    decimal GetLargeVolumeNotificationThresholdUsd(string instrumentKey);

    /// <summary>Сохранить порог объёма уведомления о крупной сделке</summary>
    Task SaveLargeVolumeNotificationThresholdUsd(string instrumentKey, decimal value);

    #endregion

    #region Volumes (выбор набора объёмов по инструментам)

    /// <summary>Текущие объёмы инструмента (base currency)</summary>
    decimal[] GetVolumes(string instrumentKey);

    /// <summary>Сохранить текущие объёмы инструмента (base currency)</summary>
    Task SaveVolumes(string instrumentKey, decimal[] volumes);

    /// <summary>Текущие объёмы инструмента (quote currency)</summary>
    decimal[] GetVolumesInQuote(string instrumentKey);

    /// <summary>Сохранить текущие объёмы инструмента (quote currency)</summary>
    Task SaveVolumesInQuote(string instrumentKey, decimal[] volumes);

    #endregion

    /// <summary>
    /// Загрузить настройки из хранилища
    /// </summary>
    Task Load();
}
