// Stand-in for the desktop UI's tab (ITabItem): the desktop UI is not part of this repository.
// A plain property bag; the tab service sets the instrument.
using TradeSystem.Abstractions.Navigation;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;

namespace DesktopUi;

/// <summary>One tab: an id, an optional instrument and the tab settings the workspace layout saves and restores.</summary>
public sealed class InMemoryTabItem : ITabItem
{
    public InMemoryTabItem(string id)
    {
        Id = id;
    }

    public string Id { get; }
    public string Header => Instrument?.Symbol.Value ?? Id;
    public object Content => this;
    public bool CanClose => true;
    public Instrument? Instrument { get; set; }
    public bool HasInstrument => Instrument.HasValue;
    public string? ContentId => Id;
    public IDictionary<string, string> PerSymbolChartDrawings { get; } = new Dictionary<string, string>();
    public IDictionary<string, string> PerSymbolPersonalChartDrawings { get; } = new Dictionary<string, string>();
    public bool IsSelected { get; set; }
    public MarketType? PreferredMarketType { get; set; }
    public double? ClustersWidth { get; set; }
    public bool ClustersExpanded { get; set; }
    public double? TradesWidth { get; set; }
    public double? OrderBookWidth { get; set; }
    public decimal[]? Volumes { get; set; }
    public decimal[]? VolumesInQuote { get; set; }
    public string? VolumeMode { get; set; }
    public int? SelectedVolumeIndex { get; set; }
    public int? PriceStepMultiplier { get; set; }
    public TabContentType? ContentType { get; set; }
    public ScreenerChannel LinkChannel { get; set; }
    public string? ScreenerSettingsJson { get; set; }
    public int? ChartBarsCount { get; set; }
    public int? ChartScrollOffset { get; set; }
    public ChartTimeFrame? ChartTimeFrame { get; set; }
    public string? ChartType { get; set; }
    public string? ChartDrawings { get; set; }
    public bool ShowTradesOnChart { get; set; }
    public string? PersonalChartDrawings { get; set; }
    public string? ExecutionMode { get; set; }
    public string? PriceMode { get; set; }
    public string? PnlDisplayModes { get; set; }
    public string? PnlPrimaryMode { get; set; }
    public bool? PnlQuoteVolumeMode { get; set; }
    public bool? OrderBookQuoteVolumeMode { get; set; }
    public decimal? CustomDensity { get; set; }
    public int? VolumeDensityLevels { get; set; }
    public string? OrderBookDepthMode { get; set; }
    public string? RulerDisplayMode { get; set; }
    public int? ClusterVolumeDecimalPlaces { get; set; }
    public int? TradesVolumeDecimalPlaces { get; set; }
    public bool? VolumeHighlightEnabled { get; set; }
    public decimal? VolumeHighlightThreshold1 { get; set; }
    public decimal? VolumeHighlightThreshold2 { get; set; }
    public decimal? VolumeHighlightThreshold1Quote { get; set; }
    public decimal? VolumeHighlightThreshold2Quote { get; set; }
    public bool? VolumeHighlightUserEditedBase { get; set; }
    public bool? VolumeHighlightUserEditedQuote { get; set; }
    public string? VolumeHighlightColor1 { get; set; }
    public string? VolumeHighlightColor2 { get; set; }
    public bool? VolumeHighlightFullRow { get; set; }
    public bool? AutoDeleteSignalLevels { get; set; }
    public bool? AutoCenterEnabled { get; set; }
    public string? SignalLevelColor { get; set; }
    public string? PriceLevelColor { get; set; }
    public bool? AutoTakeProfitEnabled { get; set; }
    public bool? AutoStopLossEnabled { get; set; }
    public string? AutoTakeProfitMode { get; set; }
    public string? AutoStopLossMode { get; set; }
    public decimal? AutoTakeProfitValue { get; set; }
    public decimal? AutoStopLossValue { get; set; }
    public decimal? ClusterCustomDensity { get; set; }
    public bool? ClusterVolumeHighlightEnabled { get; set; }
    public decimal? ClusterVolumeHighlightThreshold1 { get; set; }
    public decimal? ClusterVolumeHighlightThreshold2 { get; set; }
    public decimal? ClusterVolumeHighlightThreshold1Quote { get; set; }
    public decimal? ClusterVolumeHighlightThreshold2Quote { get; set; }
    public bool? ClusterVolumeHighlightUserEditedBase { get; set; }
    public bool? ClusterVolumeHighlightUserEditedQuote { get; set; }
    public string? ClusterVolumeHighlightColor1 { get; set; }
    public string? ClusterVolumeHighlightColor2 { get; set; }
    public bool? LimitOrderRangeEnabled { get; set; }
    public string? LimitOrderRangeMode { get; set; }
    public decimal? LimitOrderRangeValue { get; set; }
    public int? Leverage { get; set; }
    public int? TickAggregationPeriodMs { get; set; }
    public decimal? TickMinVolumeUsd { get; set; }
    public decimal? TickMinVolumeCoin { get; set; }
    public bool? LargeVolumeNotificationEnabled { get; set; }
    public decimal? LargeVolumeNotificationThresholdUsd { get; set; }
}
