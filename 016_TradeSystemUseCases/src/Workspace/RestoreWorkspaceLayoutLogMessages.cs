/*
 * Holds the log message templates and fixed strings used while restoring a workspace layout, as
 * constants with no logic. Text in braces marks a named placeholder, so an edited template must
 * keep each placeholder that the logging call passes an argument for, in the same order.
 */
namespace TradeSystem.UseCases.Workspace;

/// <summary>
/// Шаблоны логов и строки восстановления лейаута (RestoreWorkspaceLayoutUseCase).
/// </summary>
internal static class RestoreWorkspaceLayoutLogMessages
{
    public const string NoLayoutFound = "Workspace layout: no saved layout found";

    public const string NoTabsInLayout = "Workspace layout: saved layout has no tabs";

    /// <summary>
    /// Takes four values in this order: layout version, tab group count, tab count and additional
    /// window count.
    /// </summary>
    public const string RestoringLayout = "Workspace layout: restoring version {Version}, tab groups {TabGroupCount}, tabs {TabCount}, additional windows {AdditionalWindowCount}";

    public const string FinalRestoreState = "Workspace layout: restored, tab groups {TabGroupCount}, additional windows {AdditionalWindowCount}";

    public const string RestoreFailed = "Workspace layout: restore failed";

    /// <summary>
    /// A plain name rather than a log template, so it carries no placeholders.
    /// </summary>
    public const string MainGroupName = "Main";

    public const string CustomerTabRestored = "Workspace layout: screener tab restored {TabId}";

    public const string NoInstrumentTabRestored = "Workspace layout: {ContentType} tab restored {TabId}";

    public const string InvalidMarketType = "Workspace layout: invalid market type {MarketType} in tab {TabId}, tab skipped";

    public const string DeserializedPreferredMarketTypeLabel = "saved";

    public const string DefaultedPreferredMarketTypeLabel = "default";

    public const string PreferredMarketTypeSet = "Workspace layout: tab {TabId} ({Instrument}) preferred market type {PreferredMarketType} ({Source})";

    /// <summary>
    /// Unlike PreferredMarketTypeSet, this template has no {Instrument} or {Source}, so its
    /// arguments are TabId, TabFound and PreferredMarketType.
    /// </summary>
    public const string PreferredMarketTypeSkipped = "Workspace layout: preferred market type not set for tab {TabId} (tab found: {TabFound}), value {PreferredMarketType}";

    public const string InstrumentTabRestored = "Workspace layout: instrument tab restored {TabId} ({Instrument}), price precision {PricePrecision}";

    /// <summary>
    /// Names the tab by {Symbol}, where the restored-tab templates use {Instrument}.
    /// </summary>
    public const string RestoreTabFailed = "Workspace layout: tab {TabId} ({Symbol}) could not be restored";

    public const string PerSymbolChartDrawingsParseFailed = "Workspace layout: per-symbol chart drawings of tab {TabId} could not be read";

    public const string PerSymbolPersonalChartDrawingsParseFailed = "Workspace layout: per-symbol personal chart drawings of tab {TabId} could not be read";

    public const string DefaultInstrumentAsset = "";
}
