/*
 * Builds a WorkspaceLayout snapshot from the tab service's current tab groups and saves it through
 * the layout service. The three Execute overloads chain down to the fullest one. The shorter ones
 * fill in an empty window list and a dock-layout callback that returns null. The full overload
 * flattens every group's panels into one tab list and builds a per-group record carrying the
 * callback's XML. It reads the active tab id, wraps everything with schema version 7, saves and
 * logs the counts; any exception is logged and rethrown. CollectTabInfos turns each tab into a
 * TabLayoutInfo in one of three shapes chosen by content type. Two helpers merge a tab's current
 * drawings into its per-symbol drawing dictionary before serializing it to JSON.
 */
using Microsoft.Extensions.Logging;
using System.Text.Json;
using TradeSystem.Abstractions.Navigation;
using TradeSystem.Abstractions.Workspace;
using TradeSystem.Core.Common;

namespace TradeSystem.UseCases.Workspace;

/// <summary>
/// UseCase для сохранения раскладки рабочей области.
/// Читает состояние из ITabService и делегирует IWorkspaceLayoutService.
/// </summary>
public sealed class SaveWorkspaceLayoutUseCase
{
    /// <summary>
    /// The tab service is only read, for its groups and active tab; saving itself is delegated to
    /// the layout service.
    /// </summary>
    private readonly ITabService _tabService;
    private readonly IWorkspaceLayoutService _layoutService;
    private readonly ILogger<SaveWorkspaceLayoutUseCase> _logger;

    public SaveWorkspaceLayoutUseCase(
        ITabService tabService,
        IWorkspaceLayoutService layoutService,
        ILogger<SaveWorkspaceLayoutUseCase> logger)
    {
        _tabService = tabService;
        _layoutService = layoutService;
        _logger = logger;
    }

    /// <summary>
    /// Сохраняет текущую раскладку рабочей области.
    /// </summary>
    public async Task Execute()
    {
        // Passes an empty collection, so the saved layout holds no additional windows and the log
        // reports 0 windows.
        await Execute([]);
    }

    /// <summary>
    /// Сохраняет текущую раскладку рабочей области с информацией об окнах.
    /// </summary>
    /// <param name="additionalWindows">Список дополнительных окон для сохранения.</param>
    public async Task Execute(IReadOnlyList<WindowLayoutInfo> additionalWindows)
    {
        // The callback returns null for every group id, so each group is saved without dock layout
        // XML, the same result as the one-argument CollectTabGroupInfos.
        await Execute(additionalWindows, _ => null);
    }

    /// <summary>
    /// Сохраняет текущую раскладку рабочей области с информацией об окнах и DockingLayout.
    /// </summary>
    /// <param name="additionalWindows">Список дополнительных окон для сохранения.</param>
    /// <param name="getDockLayoutXml">Колбэк для получения DockingLayout XML по ID группы.</param>
    public async Task Execute(
        IReadOnlyList<WindowLayoutInfo> additionalWindows,
        Func<string, string?> getDockLayoutXml,
        WindowPositionInfo? mainWindowPosition = null)
    {
        // All collection, saving and logging sit inside one try, so a failure in any tab or in
        // Save is logged here before it reaches the caller.
        try
        {
            // Flat list of all tabs, built by concatenating each group's panels in group order.
            var tabInfos = new List<TabLayoutInfo>();
            foreach (var tabGroup in _tabService.TabGroups)
            {
                // Each group's panels are walked here and again inside CollectTabGroupInfos, so
                // the flat list and the grouped list hold separately built TabLayoutInfo objects.
                var groupTabInfos = CollectTabInfos(tabGroup.Panels);
                tabInfos.AddRange(groupTabInfos);
            }

            // Собираем информацию о группах вкладок.
            var tabGroupInfos = CollectTabGroupInfos(_tabService.TabGroups, getDockLayoutXml);

            // With no active tab the layout is saved with a null active tab id.
            var activeTabId = _tabService.ActiveTab?.Id;

            // SchemaVersion v7: добавляются PerSymbolChartDrawingsJson per-tab +
            // AutoCenterEnabled/SignalLevelColor/PriceLevelColor (v7) + RulerDisplayMode +
            // PerSymbolPersonalChartDrawingsJson per-tab + MainWindow + ExecutionMode per-tab (v6) +
            // ChartType per-tab (v5) + PnlPrimaryMode per-tab + OrderBookQuoteVolumeMode per-tab +
            // CustomDensityBase/Quote per-tab + VolumeDensity*/OB* per-tab (v4) + Trading per-tab:
            // ClusterVolumeDecimalPlaces/Highlight*, TradesVolumeDecimalPlaces/VolumeHighlight*,
            // AutoDeleteSignalLevels, AutoTakeProfit/StopLoss*, LimitOrderRange* (v3) +
            // VolumesInQuote/VolumeMode/SelectedVolumeIndex (v1) + PreferredMarketType + TabType.
            var layout = new WorkspaceLayout(
                7,
                tabInfos,
                activeTabId,
                additionalWindows,
                tabGroupInfos,
                mainWindowPosition);

            // Awaited before logging, so the information message appears only after Save completes
            // without throwing.
            await _layoutService.Save(layout);

            _logger.LogInformation(
                "Раскладка сохранена: {TabGroupCount} групп вкладок, {TabsCount} вкладок, {WindowCount} окон",
                tabGroupInfos.Count, tabInfos.Count, additionalWindows.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка сохранения раскладки");
            // A bare throw keeps the original stack trace; the caller still sees the failure after
            // it has been logged.
            throw;
        }
    }

    /// <summary>
    /// Собирает информацию о вкладках для сохранения.
    /// </summary>
    public static List<TabLayoutInfo> CollectTabInfos(IEnumerable<ITabItem> tabs)
    {
        // The result keeps the input order of tabs, minus market-data tabs that have no
        // instrument.
        var result = new List<TabLayoutInfo>();

        foreach (var tab in tabs)
        {
            // Screener-вкладки: особый формат с настройками сканера в последней колонке.
            if (tab.ContentType == TabContentType.Screener)
            {
                // Screener tabs carry no instrument: exchange, symbol and market type are empty
                // strings and all widths are null. Only the link channel, cast to int, and the
                // scanner settings JSON are kept.
                result.Add(new TabLayoutInfo(
                    tabId: tab.Id,
                    exchangeId: string.Empty,
                    symbol: string.Empty,
                    marketType: string.Empty,
                    clustersWidth: null, tradesWidth: null, orderBookWidth: null,
                    volumes: null, priceStepMultiplier: null,
                    contentType: TabContentType.Screener)
                {
                    LinkChannel = (int)tab.LinkChannel,
                    ScreenerSettingsJson = tab.ScreenerSettingsJson,
                });
                // Skips the instrument check below, which a screener tab would otherwise fail.
                continue;
            }

            // Вкладки FinRes, Trades, Orders и Positions: минимальный формат без стакана/графика.
            if (tab.ContentType is TabContentType.FinRes
                or TabContentType.Trades or TabContentType.Orders or TabContentType.Positions)
            {
                // Trades, Orders and Positions are stored the same way as FinRes: id and content
                // type only, with no link channel.
                result.Add(new TabLayoutInfo(
                    tabId: tab.Id,
                    exchangeId: string.Empty,
                    symbol: string.Empty,
                    marketType: string.Empty,
                    clustersWidth: null, tradesWidth: null, orderBookWidth: null,
                    volumes: null, priceStepMultiplier: null,
                    contentType: tab.ContentType));
                // Like the screener branch, this returns early so these tabs are kept even though
                // they have no instrument.
                continue;
            }

            // Обычные вкладки маркетдаты: сохраняются только при наличии инструмента.
            if (!tab.HasInstrument || !tab.Instrument.HasValue)
                continue;

            // Reached only when both HasInstrument is true and the nullable Instrument holds a
            // value; otherwise the tab is dropped from the saved layout.
            var instrument = tab.Instrument.Value;

            // Market type is stored as its ToString text. PreferredMarketType falls back to the
            // instrument's market type when the tab has no preference. For example, a null
            // preference with instrument market type X saves "X".
            var info = new TabLayoutInfo(
                tabId: tab.Id,
                exchangeId: instrument.ExchangeId,
                symbol: instrument.Symbol.Value,
                marketType: instrument.MarketType.ToString(),
                clustersWidth: tab.ClustersWidth,
                tradesWidth: tab.TradesWidth,
                orderBookWidth: tab.OrderBookWidth,
                volumes: tab.Volumes,
                priceStepMultiplier: tab.PriceStepMultiplier,
                contentType: tab.ContentType,
                pricePrecision: instrument.PricePrecision,
                quantityPrecision: instrument.QuantityPrecision,
                volumesInQuote: tab.VolumesInQuote,
                volumeMode: tab.VolumeMode,
                selectedVolumeIndex: tab.SelectedVolumeIndex,
                chartBarsCount: tab.ChartBarsCount,
                chartScrollOffset: tab.ChartScrollOffset,
                chartTimeFrame: tab.ChartTimeFrame,
                chartTypeName: tab.ChartType,
                chartDrawingsJson: tab.ChartDrawings)
            {
                BaseAsset = instrument.BaseAsset,
                QuoteAsset = instrument.QuoteAsset,
                ContractSize = instrument.ContractSize,
                QuotePrecision = instrument.QuotePrecision,
                PerSymbolChartDrawingsJson = SerializeChartDrawingsDict(tab, instrument),
                PersonalChartDrawingsJson = tab.PersonalChartDrawings,
                PerSymbolPersonalChartDrawingsJson = SerializePersonalChartDrawingsDict(tab, instrument),
                ExecutionMode = tab.ExecutionMode,
                PriceMode = tab.PriceMode,
                PnlDisplayModes = tab.PnlDisplayModes,
                PnlPrimaryMode = tab.PnlPrimaryMode,
                OrderBookQuoteVolumeMode = tab.OrderBookQuoteVolumeMode,
                CustomDensity = tab.CustomDensity,
                VolumeDensityLevels = tab.VolumeDensityLevels,
                OrderBookDepthMode = tab.OrderBookDepthMode,
                RulerDisplayMode = tab.RulerDisplayMode,
                ClusterVolumeDecimalPlaces = tab.ClusterVolumeDecimalPlaces,
                ClusterVolumeHighlightEnabled = tab.ClusterVolumeHighlightEnabled,
                ClusterVolumeHighlightThreshold1 = tab.ClusterVolumeHighlightThreshold1,
                ClusterVolumeHighlightThreshold2 = tab.ClusterVolumeHighlightThreshold2,
                ClusterVolumeHighlightThreshold1Quote = tab.ClusterVolumeHighlightThreshold1Quote,
                ClusterVolumeHighlightThreshold2Quote = tab.ClusterVolumeHighlightThreshold2Quote,
                ClusterVolumeHighlightUserEditedBase = tab.ClusterVolumeHighlightUserEditedBase,
                ClusterVolumeHighlightUserEditedQuote = tab.ClusterVolumeHighlightUserEditedQuote,
                ClusterVolumeHighlightColor1 = tab.ClusterVolumeHighlightColor1,
                ClusterVolumeHighlightColor2 = tab.ClusterVolumeHighlightColor2,
                TradesVolumeDecimalPlaces = tab.TradesVolumeDecimalPlaces,
                VolumeHighlightEnabled = tab.VolumeHighlightEnabled,
                VolumeHighlightThreshold1 = tab.VolumeHighlightThreshold1,
                VolumeHighlightThreshold2 = tab.VolumeHighlightThreshold2,
                VolumeHighlightThreshold1Quote = tab.VolumeHighlightThreshold1Quote,
                VolumeHighlightThreshold2Quote = tab.VolumeHighlightThreshold2Quote,
                VolumeHighlightUserEditedBase = tab.VolumeHighlightUserEditedBase,
                VolumeHighlightUserEditedQuote = tab.VolumeHighlightUserEditedQuote,
                VolumeHighlightColor1 = tab.VolumeHighlightColor1,
                VolumeHighlightColor2 = tab.VolumeHighlightColor2,
                VolumeHighlightFullRow = tab.VolumeHighlightFullRow,
                AutoDeleteSignalLevels = tab.AutoDeleteSignalLevels,
                AutoCenterEnabled = tab.AutoCenterEnabled,
                SignalLevelColor = tab.SignalLevelColor,
                PriceLevelColor = tab.PriceLevelColor,
                AutoTakeProfitEnabled = tab.AutoTakeProfitEnabled,
                AutoStopLossEnabled = tab.AutoStopLossEnabled,
                AutoTakeProfitMode = tab.AutoTakeProfitMode,
                AutoStopLossMode = tab.AutoStopLossMode,
                AutoTakeProfitValue = tab.AutoTakeProfitValue,
                AutoStopLossValue = tab.AutoStopLossValue,
                LimitOrderRangeEnabled = tab.LimitOrderRangeEnabled,
                LimitOrderRangeMode = tab.LimitOrderRangeMode,
                LimitOrderRangeValue = tab.LimitOrderRangeValue,
                ClustersExpanded = tab.ClustersExpanded,
                LinkChannel = (int)tab.LinkChannel,
                PreferredMarketType = (tab.PreferredMarketType ?? tab.Instrument?.MarketType)?.ToString(),
                ShowTradesOnChart = tab.ShowTradesOnChart,
            };
            // Only fully populated market-data tabs reach this point; the other tabs were added
            // earlier in the loop.
            result.Add(info);
        }

        // An empty input, or one where every tab lacks an instrument, yields an empty list rather
        // than null.
        return result;
    }

    /// <summary>
    /// Returns the tab's per-symbol drawings as JSON, with the current ChartDrawings stored under
    /// the key built from the instrument. Example: dictionary {A: "x"}, instrument key B,
    /// ChartDrawings "y" gives {A: "x", B: "y"}. If the key were A, "y" would replace "x". It
    /// returns null when both the dictionary and ChartDrawings are empty.
    /// </summary>
    private static string? SerializeChartDrawingsDict(
        ITabItem source,
        Instrument instrument)
    {
        Dictionary<string, string>? result = null;

        // Copies into a new dictionary so that the overwrite below does not change the tab's own
        // PerSymbolChartDrawings.
        if (source.PerSymbolChartDrawings.Count > 0)
            result = new Dictionary<string, string>(source.PerSymbolChartDrawings);

        if (!string.IsNullOrEmpty(source.ChartDrawings))
        {
            // Creates the dictionary lazily, so a tab with only current drawings still gets a
            // one-entry result.
            result ??= new Dictionary<string, string>();
            result[ITabItem.MakeChartSymbolKey(instrument)] = source.ChartDrawings;
        }

        // Null instead of "{}" when there is nothing to store.
        return (result is { Count: > 0 })
            ? JsonSerializer.Serialize(result)
            : null;
    }

    /// <summary>
    /// Сериализует dictionary личных (trader) объектов в JSON для persistence.
    /// </summary>
    private static string? SerializePersonalChartDrawingsDict(
        ITabItem source,
        Instrument instrument)
    {
        // Same merge as SerializeChartDrawingsDict, applied to PerSymbolPersonalChartDrawings and
        // PersonalChartDrawings; the current personal drawings win over a stored entry with the
        // same symbol key.
        Dictionary<string, string>? result = null;

        if (source.PerSymbolPersonalChartDrawings.Count > 0)
            result = new Dictionary<string, string>(source.PerSymbolPersonalChartDrawings);

        if (!string.IsNullOrEmpty(source.PersonalChartDrawings))
        {
            result ??= new Dictionary<string, string>();
            result[ITabItem.MakeChartSymbolKey(instrument)] = source.PersonalChartDrawings;
        }

        return (result is { Count: > 0 })
            ? JsonSerializer.Serialize(result)
            : null;
    }

    /// <summary>
    /// Собирает информацию о группах вкладок для сохранения (с колбэком для DockingLayout).
    /// </summary>
    public static List<TabGroupLayoutInfo> CollectTabGroupInfos(
        IEnumerable<ITab> tabGroups,
        Func<string, string?> getDockLayoutXml)
    {
        // One entry per group in input order; a group with no savable tabs still appears with an
        // empty panel list.
        var result = new List<TabGroupLayoutInfo>();

        foreach (var tabGroup in tabGroups)
        {
            var tabInfos = CollectTabInfos(tabGroup.Panels);
            // The callback is called once per group with the group id; a null result is stored as
            // is.
            var dockLayoutXml = getDockLayoutXml(tabGroup.Id);

            result.Add(new TabGroupLayoutInfo(
                tabGroupId: tabGroup.Id,
                name: tabGroup.Name,
                panels: tabInfos,
                dockLayoutXml: dockLayoutXml,
                isActive: tabGroup.IsActive));
        }

        return result;
    }

    /// <summary>
    /// Собирает информацию о группах вкладок для сохранения.
    /// </summary>
    public static List<TabGroupLayoutInfo> CollectTabGroupInfos(IEnumerable<ITab> tabGroups)
    {
        // Same as the callback overload, but dockLayoutXml is always null.
        var result = new List<TabGroupLayoutInfo>();

        foreach (var tabGroup in tabGroups)
        {
            var tabInfos = CollectTabInfos(tabGroup.Panels);
            result.Add(new TabGroupLayoutInfo(
                tabGroupId: tabGroup.Id,
                name: tabGroup.Name,
                panels: tabInfos,
                dockLayoutXml: null,
                isActive: tabGroup.IsActive));
        }

        return result;
    }
}
