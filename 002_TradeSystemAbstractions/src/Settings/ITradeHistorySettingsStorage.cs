using System.Threading.Tasks;
using TradeSystem.Core.Trading;

namespace TradeSystem.Abstractions.Settings;

/// <summary>
/// Сервис для работы с настройками истории торговых операций
/// </summary>
public interface ITradeHistorySettingsStorage
{
    /// <summary>
    /// Загрузить настройки
    /// </summary>
    Task<TradeHistorySettings> Load();
    
    /// <summary>
    /// Сохранить настройки
    /// </summary>
    Task Save(TradeHistorySettings settings);
}
