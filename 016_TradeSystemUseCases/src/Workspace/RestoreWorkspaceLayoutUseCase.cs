/*
 * Rebuilds the saved workspace from the object returned by the layout service's Load and reports
 * what the caller still has to apply. ExecuteWithWindows chooses one of two paths: the tab-group
 * path for layouts of version 6 or newer, or the flat tab list for older ones. Each saved panel
 * goes through RestorePanel, which creates a tab under its saved id and then copies the panel's
 * settings and instrument onto it. Dock layout XML, extra windows and the main window position are
 * not applied here. They are handed back in a RestoreLayoutResult so the caller can apply them
 * once the tabs exist.
 */
using System.Text.Json;
using TradeSystem.Abstractions.Navigation;
using TradeSystem.Abstractions.Workspace;
using TradeSystem.Core.Common;
using Microsoft.Extensions.Logging;
using CommonInstrument = TradeSystem.Core.Common.Instrument;
using WorkspaceWindowLayoutInfo = TradeSystem.Abstractions.Workspace.WindowLayoutInfo;
using WorkspaceWindowPositionInfo = TradeSystem.Abstractions.Workspace.WindowPositionInfo;

namespace TradeSystem.UseCases.Workspace;

/// <summary>
/// Результат восстановления лейаута с информацией об окнах.
/// </summary>
public sealed class RestoreLayoutResult
{
    /// <summary>
    /// Были ли восстановлены вкладки.
    /// </summary>
    public bool MainWindowRestored { get; }

    /// <summary>
    /// Дополнительные окна для открытия.
    /// </summary>
    public IReadOnlyList<WorkspaceWindowLayoutInfo> AdditionalWindows { get; }

    /// <summary>
    /// Словарь TabGroupId → DockLayoutXml для восстановления </summary>
    public IReadOnlyDictionary<string, string> TabGroupDockLayouts { get; }

    /// <summary>
    /// Позиция главного окна для восстановления.
    /// </summary>
    public WorkspaceWindowPositionInfo? MainWindowPosition { get; }

    /// <summary>
    /// Создаёт экземпляр <see cref="RestoreLayoutResult"/>.
    /// </summary>
    public RestoreLayoutResult(
        bool mainWindowRestored,
        IReadOnlyList<WorkspaceWindowLayoutInfo> additionalWindows)
        : this(mainWindowRestored, additionalWindows, new Dictionary<string, string>())
    {
    }

    /// <summary>
    /// Создаёт экземпляр RestoreLayoutResult
    /// </summary>
    public RestoreLayoutResult(
        bool mainWindowRestored,
        IReadOnlyList<WorkspaceWindowLayoutInfo> additionalWindows,
        IReadOnlyDictionary<string, string> tabGroupDockLayouts,
        WorkspaceWindowPositionInfo? mainWindowPosition = null)
    {
        // Each argument is stored by reference as given, so the result shares the caller's list
        // and dictionary; the shorter constructor passes an empty dictionary and no window
        // position.
        MainWindowRestored = mainWindowRestored;
        AdditionalWindows = additionalWindows;
        TabGroupDockLayouts = tabGroupDockLayouts;
        MainWindowPosition = mainWindowPosition;
    }
}

/// <summary>
/// Coordinates the tab service and the layout service to restore a session; every failure is logged
/// and turned into a false result instead of being thrown to the caller.
/// </summary>
public sealed class RestoreWorkspaceLayoutUseCase
{
    private readonly ITabService _tabService;
    private readonly IWorkspaceLayoutService _layoutService;
    private readonly ILogger<RestoreWorkspaceLayoutUseCase> _logger;

    public RestoreWorkspaceLayoutUseCase(
        ITabService tabService,
        IWorkspaceLayoutService layoutService,
        ILogger<RestoreWorkspaceLayoutUseCase> logger)
    {
        _tabService = tabService;
        _layoutService = layoutService;
        _logger = logger;
    }

    /// <summary>
    /// Восстанавливает сохранённый лейаут. Возвращает true, если вкладки восстановлены.
    /// </summary>
    public async Task<bool> Execute()
    {
        // Drops the windows, dock layouts and main window position, so callers that need those
        // must call ExecuteWithWindows instead.
        var result = await ExecuteWithWindows();
        return result.MainWindowRestored;
    }

    /// <summary>
    /// Восстанавливает сохраненный layout с поддержкой вторичных окон
    /// </summary>
    public async Task<RestoreLayoutResult> ExecuteWithWindows()
    {
        try
        {
            var layout = await _layoutService.Load();
            if (layout == null)
            {
                _logger.LogInformation(RestoreWorkspaceLayoutLogMessages.NoLayoutFound);
                return new RestoreLayoutResult(false, Array.Empty<WorkspaceWindowLayoutInfo>());
            }

            // Tab groups are used only from version 6 onward; a version 5 layout that carries 2
            // groups and 3 tabs ignores the groups and restores the 3 tabs through the legacy
            // path.
            var hasTabGroups = layout.Version >= 6 && layout.TabGroups.Count > 0;
            var hasTabs = layout.Tabs.Count > 0;

            // A layout holding only additional windows still continues, so those windows are
            // returned even though no tabs are restored and the result stays false.
            if (!hasTabGroups && !hasTabs && layout.AdditionalWindows.Count == 0)
            {
                _logger.LogInformation(RestoreWorkspaceLayoutLogMessages.NoTabsInLayout);
                return new RestoreLayoutResult(false, Array.Empty<WorkspaceWindowLayoutInfo>());
            }

            _logger.LogInformation(
                RestoreWorkspaceLayoutLogMessages.RestoringLayout,
                layout.Version,
                layout.TabGroups.Count,
                layout.Tabs.Count,
                layout.AdditionalWindows.Count);

            // Словарь для хранения восстановленных DockLayoutXml по TabGroupId
            var tabGroupDockLayouts = new Dictionary<string, string>();

            // Stays false when neither branch runs, which happens when the layout has only
            // additional windows.
            var restored = false;

            // The two paths are exclusive, so when tab groups are present any flat Tabs list in
            // the same layout is not restored.
            if (hasTabGroups)
            {
                restored = RestoreTabGroupsFromLayout(layout.TabGroups, tabGroupDockLayouts);
            }
            else if (hasTabs)
            {
                restored = RestoreLegacyLayout(layout.Tabs);
            }

            // Runs after either restore path, so it overrides the first-tab selection made by the
            // legacy path; the lookup guard skips saved ids whose panel was not recreated.
            if (layout.ActiveTabId != null && _tabService.FindTabByContentId(layout.ActiveTabId) != null)
            {
                _tabService.SelectTab(layout.ActiveTabId);
            }

            _logger.LogInformation(
                RestoreWorkspaceLayoutLogMessages.FinalRestoreState,
                _tabService.TabGroups.Count,
                layout.AdditionalWindows.Count);

            // The additional windows come straight from the loaded layout, while the dock layouts
            // contain only groups that the group path actually visited.
            return new RestoreLayoutResult(restored, layout.AdditionalWindows, tabGroupDockLayouts, layout.MainWindowPosition);
        }
        catch (Exception ex)
        {
            // Any exception throws away the collected dock layouts and windows; tabs the service
            // already created before the failure are not removed here.
            _logger.LogError(ex, RestoreWorkspaceLayoutLogMessages.RestoreFailed);
            return new RestoreLayoutResult(false, Array.Empty<WorkspaceWindowLayoutInfo>());
        }
    }

    // --- TabGroup-based restore (Version 6) ---

    private bool RestoreTabGroupsFromLayout(
        IReadOnlyList<TabGroupLayoutInfo> tabGroups,
        Dictionary<string, string> dockLayouts)
    {
        foreach (var tg in tabGroups)
        {
            // The group is created under its saved id so that the DockLayoutXml stored under the
            // same key can later be matched back to it.
            _tabService.CreateTabGroupWithId(tg.TabGroupId, tg.Name);

            // Создаём все панели внутри группы с правильным PanelTabId
            _tabService.SwitchToTabGroup(tg.TabGroupId);

            // The panels are created in whichever group is current, so the switch above must run
            // before this loop or the panels land in the previous group.
            foreach (var panelInfo in tg.Panels)
            {
                RestorePanel(panelInfo);
            }

            // Сохраняем DockLayoutXml для последующего применения при синхронизации
            dockLayouts[tg.TabGroupId] = tg.DockLayoutXml;
        }

        // Активируем группу, которая была активна при сохранении
        var activeGroup = tabGroups.FirstOrDefault(g => g.IsActive) ?? tabGroups.FirstOrDefault();
        // Falls back to the first group when none is flagged active; this is never null here
        // because the caller only comes here with a non-empty list.
        if (activeGroup != null)
        {
            _tabService.SwitchToTabGroup(activeGroup.TabGroupId);
        }

        // Counts every group the tab service holds after the restore, not only the ones created in
        // this call.
        return _tabService.TabGroups.Count > 0;
    }

    // --- Legacy restore (Versions 1-5) ---

    private bool RestoreLegacyLayout(IReadOnlyList<TabLayoutInfo> tabs)
    {
        // Older layouts have no groups, so every saved tab goes into one newly created group named
        // by a constant, under an id generated by the service.
        var groupId = _tabService.CreateTabGroup(RestoreWorkspaceLayoutLogMessages.MainGroupName);
        _tabService.SwitchToTabGroup(groupId);

        foreach (var tabInfo in tabs)
        {
            RestorePanel(tabInfo);
        }

        // Выбираем первую вкладку
        if (_tabService.Tabs.Count > 0)
        {
            // This is only the default selection; ExecuteWithWindows replaces it afterwards when
            // the saved ActiveTabId matches a restored tab.
            _tabService.SelectTab(_tabService.Tabs[0].Id);
        }

        return _tabService.Tabs.Count > 0;
    }

    // --- Unified panel restore ---

    private void RestorePanel(TabLayoutInfo tabInfo)
    {
        // The catch below keeps one bad panel from stopping the rest, so the callers' loops always
        // continue with the next panel.
        try
        {
            // Для инструментов без MarketType
            if (tabInfo.ContentType == TabContentType.Screener)
            {
                // Screener tabs take this branch and return early, so they never reach the
                // instrument parsing below; the link channel is copied only when the stored number
                // is a defined ScreenerChannel value, otherwise the tab keeps its default.
                var tabId = _tabService.CreateTabWithId(tabInfo.TabId);
                var tab = _tabService.FindTabByContentId(tabId);
                if (tab is not null)
                {
                    tab.ContentType = TabContentType.Screener;
                    if (Enum.IsDefined(typeof(ScreenerChannel), tabInfo.LinkChannel))
                        tab.LinkChannel = (ScreenerChannel)tabInfo.LinkChannel;
                    tab.ScreenerSettingsJson = tabInfo.ScreenerSettingsJson;
                }
                _logger.LogDebug(RestoreWorkspaceLayoutLogMessages.CustomerTabRestored, tabId);
                return;
            }

            // Для вкладок без инструмента (FinRes, Screener, Trades, Orders, Positions)
            if (tabInfo.ContentType is TabContentType.FinRes
                or TabContentType.Screener
                or TabContentType.Trades
                or TabContentType.Orders
                or TabContentType.Positions)
            {
                // These content types need no instrument, so only the tab and its content type are
                // restored and the market-type check below is never reached.
                var tabId = _tabService.CreateTabWithId(tabInfo.TabId);
                var tab = _tabService.FindTabByContentId(tabId);
                if (tab is not null)
                {
                    tab.ContentType = tabInfo.ContentType;
                }
                _logger.LogDebug(RestoreWorkspaceLayoutLogMessages.NoInstrumentTabRestored, tabInfo.ContentType, tabId);
                return;
            }

            // Парсим MarketType
            if (!Enum.TryParse<MarketType>(tabInfo.MarketType, out var marketType))
            {
                // An unparsable or null MarketType skips the panel before any tab is created, so
                // the layout loses that panel rather than getting a tab with no instrument.
                _logger.LogWarning(RestoreWorkspaceLayoutLogMessages.InvalidMarketType, tabInfo.MarketType, tabInfo.TabId);
                return;
            }

            // Создаём Instrument
            var instrument = CreateInstrument(tabInfo, marketType);

            // Создаём вкладку с правильным PanelTabId
            var panelTabId = _tabService.CreateTabWithId(tabInfo.TabId);

            // Настраиваем свойства вкладки
            var panelTab = _tabService.FindTabByContentId(panelTabId);
            // If the lookup fails, all settings are skipped, but the instrument is still assigned
            // below using the id returned by CreateTabWithId.
            if (panelTab is not null)
            {
                panelTab.ClustersWidth = tabInfo.ClustersWidth;
                panelTab.TradesWidth = tabInfo.TradesWidth;
                panelTab.OrderBookWidth = tabInfo.OrderBookWidth;
                panelTab.Volumes = tabInfo.Volumes;
                panelTab.VolumesInQuote = tabInfo.VolumesInQuote;
                panelTab.VolumeMode = tabInfo.VolumeMode;
                panelTab.SelectedVolumeIndex = tabInfo.SelectedVolumeIndex;
                panelTab.PriceStepMultiplier = tabInfo.PriceStepMultiplier;
                panelTab.ChartBarsCount = tabInfo.ChartBarsCount;
                panelTab.ChartScrollOffset = tabInfo.ChartScrollOffset;
                panelTab.ChartTimeFrame = tabInfo.ChartTimeFrame;
                panelTab.ChartType = tabInfo.ChartTypeName;
                panelTab.ChartDrawings = tabInfo.ChartDrawingsJson;
                // A layout that does not store this flag turns trades off on the chart.
                panelTab.ShowTradesOnChart = tabInfo.ShowTradesOnChart ?? false;
                // The base drawings are set on the line above and the per-symbol map is filled
                // separately from its own JSON string; personal drawings below follow the same
                // pattern.
                RestorePerSymbolChartDrawings(panelTab, tabInfo.PerSymbolChartDrawingsJson);
                
                panelTab.PersonalChartDrawings = tabInfo.PersonalChartDrawingsJson; 
                
                RestorePerSymbolPersonalDrawings(panelTab, tabInfo.PerSymbolPersonalChartDrawingsJson);
                panelTab.ExecutionMode = tabInfo.ExecutionMode;
                panelTab.PriceMode = tabInfo.PriceMode;
                panelTab.PnlDisplayModes = tabInfo.PnlDisplayModes;
                panelTab.PnlPrimaryMode = tabInfo.PnlPrimaryMode;
                panelTab.OrderBookQuoteVolumeMode = tabInfo.OrderBookQuoteVolumeMode;
                panelTab.CustomDensity = tabInfo.CustomDensity;
                panelTab.VolumeDensityLevels = tabInfo.VolumeDensityLevels;
                panelTab.OrderBookDepthMode = tabInfo.OrderBookDepthMode;
                panelTab.RulerDisplayMode = tabInfo.RulerDisplayMode;
                panelTab.ClusterVolumeDecimalPlaces = tabInfo.ClusterVolumeDecimalPlaces;
                panelTab.ClusterVolumeHighlightEnabled = tabInfo.ClusterVolumeHighlightEnabled;
                panelTab.ClusterVolumeHighlightThreshold1 = tabInfo.ClusterVolumeHighlightThreshold1;
                panelTab.ClusterVolumeHighlightThreshold2 = tabInfo.ClusterVolumeHighlightThreshold2;
                panelTab.ClusterVolumeHighlightThreshold1Quote = tabInfo.ClusterVolumeHighlightThreshold1Quote;
                panelTab.ClusterVolumeHighlightThreshold2Quote = tabInfo.ClusterVolumeHighlightThreshold2Quote;
                panelTab.ClusterVolumeHighlightUserEditedBase = tabInfo.ClusterVolumeHighlightUserEditedBase;
                panelTab.ClusterVolumeHighlightUserEditedQuote = tabInfo.ClusterVolumeHighlightUserEditedQuote;
                panelTab.ClusterVolumeHighlightColor1 = tabInfo.ClusterVolumeHighlightColor1;
                panelTab.ClusterVolumeHighlightColor2 = tabInfo.ClusterVolumeHighlightColor2;
                panelTab.TradesVolumeDecimalPlaces = tabInfo.TradesVolumeDecimalPlaces;
                panelTab.VolumeHighlightEnabled = tabInfo.VolumeHighlightEnabled;
                panelTab.VolumeHighlightThreshold1 = tabInfo.VolumeHighlightThreshold1;
                panelTab.VolumeHighlightThreshold2 = tabInfo.VolumeHighlightThreshold2;
                panelTab.VolumeHighlightThreshold1Quote = tabInfo.VolumeHighlightThreshold1Quote;
                panelTab.VolumeHighlightThreshold2Quote = tabInfo.VolumeHighlightThreshold2Quote;
                panelTab.VolumeHighlightUserEditedBase = tabInfo.VolumeHighlightUserEditedBase;
                panelTab.VolumeHighlightUserEditedQuote = tabInfo.VolumeHighlightUserEditedQuote;
                panelTab.VolumeHighlightColor1 = tabInfo.VolumeHighlightColor1;
                panelTab.VolumeHighlightColor2 = tabInfo.VolumeHighlightColor2;
                panelTab.VolumeHighlightFullRow = tabInfo.VolumeHighlightFullRow;
                panelTab.AutoDeleteSignalLevels = tabInfo.AutoDeleteSignalLevels;
                panelTab.AutoCenterEnabled = tabInfo.AutoCenterEnabled;
                panelTab.SignalLevelColor = tabInfo.SignalLevelColor;
                panelTab.PriceLevelColor = tabInfo.PriceLevelColor;
                // Same guard as the screener branch: an out-of-range stored channel number leaves
                // the tab's current channel in place.
                if (Enum.IsDefined(typeof(ScreenerChannel), tabInfo.LinkChannel))
                    panelTab.LinkChannel = (ScreenerChannel)tabInfo.LinkChannel;
            }

            // Назначаем инструмент
            if (tabInfo.ContentType == TabContentType.Chart)
            {
                // Chart panels use a separate assign call from the other instrument panels, so the
                // saved ContentType decides how the service binds the instrument.
                _tabService.AssignChart(panelTabId, instrument);
            }
            else
            {
                _tabService.AssignInstrument(panelTabId, instrument);
            }

            // Восстанавливаем PreferredMarketType
            MarketType? preferredMarketType = null;
            string marketTypeKind;

            // A saved preference wins only when it parses; a missing or unparsable value falls
            // back to the panel's own market type.
            if (tabInfo.PreferredMarketType != null && 
                Enum.TryParse<MarketType>(tabInfo.PreferredMarketType, out var savedPreferred))
            {
                preferredMarketType = savedPreferred;
                marketTypeKind = RestoreWorkspaceLayoutLogMessages.DeserializedPreferredMarketTypeLabel;
            }
            else
            {
                // По умолчанию = текущий MarketType панели
                preferredMarketType = marketType;
                marketTypeKind = RestoreWorkspaceLayoutLogMessages.DefaultedPreferredMarketTypeLabel;
            }

            var addedTab = _tabService.FindTabByContentId(panelTabId);
            // Both branches above always give preferredMarketType a value, so the warning branch
            // is reached only when the tab cannot be found by its id.
            if (addedTab is not null && preferredMarketType is MarketType pmt)
            {
                addedTab.PreferredMarketType = pmt;
                _logger.LogInformation(
                    RestoreWorkspaceLayoutLogMessages.PreferredMarketTypeSet,
                    panelTabId, instrument.DisplayName, pmt, marketTypeKind);
            }
            else
            {
                _logger.LogWarning(
                    RestoreWorkspaceLayoutLogMessages.PreferredMarketTypeSkipped,
                    panelTabId, addedTab is not null, preferredMarketType);
            }

            _logger.LogDebug(
                RestoreWorkspaceLayoutLogMessages.InstrumentTabRestored,
                panelTabId, instrument.DisplayName, instrument.PricePrecision);
        }
        catch (Exception ex)
        {
            // The panel's id and symbol are logged; steps that already ran, such as creating the
            // tab, stay in place.
            _logger.LogWarning(ex, RestoreWorkspaceLayoutLogMessages.RestoreTabFailed, tabInfo.TabId, tabInfo.Symbol);
        }
    }

    // --- Per-symbol drawings restore ---

    private void RestorePerSymbolChartDrawings(TradeSystem.Abstractions.Navigation.ITabItem panelTab, string? json)
    {
        // A null or empty string leaves the tab's existing per-symbol map untouched instead of
        // clearing it.
        if (string.IsNullOrEmpty(json))
            return;

        try
        {
            // The JSON must be an object of string to string; the literal null gives a null
            // dictionary and also leaves the map untouched.
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (dict is not null)
            {
                // The map is cleared only after parsing succeeds, so malformed JSON never wipes
                // the drawings already on the tab.
                panelTab.PerSymbolChartDrawings.Clear();
                foreach (var kv in dict)
                {
                    // Entries with an empty key or value are dropped; for example {"A":"x","B":""}
                    // keeps only A.
                    if (!string.IsNullOrEmpty(kv.Key) && !string.IsNullOrEmpty(kv.Value))
                        panelTab.PerSymbolChartDrawings[kv.Key] = kv.Value;
                }
            }
        }
        catch (JsonException ex)
        {
            // Only JSON errors are handled here; any other exception reaches the catch in
            // RestorePanel and ends that panel's restore.
            _logger.LogWarning(
                ex,
                RestoreWorkspaceLayoutLogMessages.PerSymbolChartDrawingsParseFailed,
                panelTab.Id);
        }
    }

    /// <summary>
    /// Works like RestorePerSymbolChartDrawings but fills the personal drawings map, with the same
    /// rules for empty input, clearing and dropped entries.
    /// </summary>
    private void RestorePerSymbolPersonalDrawings(TradeSystem.Abstractions.Navigation.ITabItem panelTab, string? json)
    {
        if (string.IsNullOrEmpty(json))
            return;

        try
        {
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (dict is not null)
            {
                panelTab.PerSymbolPersonalChartDrawings.Clear();
                foreach (var kv in dict)
                {
                    if (!string.IsNullOrEmpty(kv.Key) && !string.IsNullOrEmpty(kv.Value))
                        panelTab.PerSymbolPersonalChartDrawings[kv.Key] = kv.Value;
                }
            }
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(
                ex,
                RestoreWorkspaceLayoutLogMessages.PerSymbolPersonalChartDrawingsParseFailed,
                panelTab.Id);
        }
    }

    // --- Instrument creation ---

    public CommonInstrument? ResolveInstrument(TabLayoutInfo tabInfo)
    {
        // Gives callers the same instrument a restore would build, or null where RestorePanel
        // would skip the panel because the market type does not parse.
        if (!Enum.TryParse<MarketType>(tabInfo.MarketType, out var marketType))
            return null;

        return CreateInstrument(tabInfo, marketType);
    }

    // --- Private restore methods ---

    private CommonInstrument CreateInstrument(TabLayoutInfo tabInfo, MarketType marketType)
    {
        // Дефолтные значения для обратной совместимости
        const int DefaultPricePrecision = 2;
        const int DefaultQuantityPrecision = 2;

        // Missing values take defaults, so a tab saved with PricePrecision null and
        // QuantityPrecision 8 gives precisions 2 and 8 and a contract size of 1.
        var pricePrecision = tabInfo.PricePrecision ?? DefaultPricePrecision;
        var quantityPrecision = tabInfo.QuantityPrecision ?? DefaultQuantityPrecision;
        var contractSize = tabInfo.ContractSize ?? 1m;

        // isPreLaunch is always false for restored instruments, and QuotePrecision is passed
        // through without a default, so it may be null.
        return new CommonInstrument(
            exchangeId: tabInfo.ExchangeId,
            symbol: tabInfo.Symbol,
            marketType: marketType,
            pricePrecision: pricePrecision,
            quantityPrecision: quantityPrecision,
            baseAsset: tabInfo.BaseAsset ?? RestoreWorkspaceLayoutLogMessages.DefaultInstrumentAsset,
            quoteAsset: tabInfo.QuoteAsset ?? RestoreWorkspaceLayoutLogMessages.DefaultInstrumentAsset,
            isPreLaunch: false,
            contractSize: contractSize,
            quotePrecision: tabInfo.QuotePrecision);
    }
}
