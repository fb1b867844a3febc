/*
 * Declares a synchronous read and an asynchronous update of GlobalTradingSettings, with a
 * SettingsChanged event that carries a settings value.
 */
using System;
using System.Threading.Tasks;

namespace TradeSystem.Abstractions.Settings;

public interface IGlobalTradingSettingsService
{
    GlobalTradingSettings Get();
    Task Update(GlobalTradingSettings settings);
    event EventHandler<GlobalTradingSettings> SettingsChanged;
}
