using System;
using System.Threading.Tasks;

namespace TradeSystem.Abstractions.Settings;

/// <summary>
/// Интерфейс для сервиса торговых данных (справочники и настройки с сервера)
/// </summary>
public interface ITradingDataStorage
{
    /// <summary>
    /// Загрузить торговые данные
    /// </summary>
    Task<TradingData> Load();
    
    /// <summary>
    /// Текущие данные
    /// </summary>
    TradingData CurrentData { get; }
    
    /// <summary>
    /// Сохранить данные
    /// </summary>
    Task Save();
    
    /// <summary>
    /// Сохранить конкретный объект данных
    /// </summary>
    Task Save(TradingData data);
    
    /// <summary>
    /// Событие при изменении данных
    /// </summary>
    event EventHandler<TradingData>? DataChanged;
}
