using System;
using System.Threading.Tasks;

namespace TradeSystem.Abstractions.Settings;

public interface IGlobalPanelSettingsService
{
    GlobalPanelSettings Get();
    /// <summary>
    /// Update is asynchronous. SettingsChanged carries the new settings.
    /// </summary>
    Task Update(GlobalPanelSettings settings);
    event EventHandler<GlobalPanelSettings> SettingsChanged;

    /// <summary>
    /// Request for every open screener window to re-apply the current global settings.
    /// </summary>
    event EventHandler ApplyToAllRequested;
    /// <summary>
    /// This raises ApplyToAllRequested so that every open screener window re-applies the current
    /// settings.
    /// </summary>
    void RequestApplyToAll();
}
