namespace TradeSystem.Core.Screener;

/// <summary>
/// Screener filter for filtering tickers.
/// Min/max ranges for each filtered metric. Null means no constraint.
/// </summary>
public sealed class ScreenerFilter
{
    /// <summary>Minimum price change (percent) — interpreted relative to <see cref="ChangeTimeFrame"/></summary>
    public decimal? MinChangePercent { get; set; }
    
    /// <summary>Maximum price change (percent) — interpreted relative to <see cref="ChangeTimeFrame"/></summary>
    public decimal? MaxChangePercent { get; set; }

    /// <summary>Minimum trade count — interpreted relative to <see cref="TradesTimeFrame"/></summary>
    public long? MinTradeCount { get; set; }

    /// <summary>Maximum trade count — interpreted relative to <see cref="TradesTimeFrame"/></summary>
    public long? MaxTradeCount { get; set; }

    /// <summary>Minimum quote volume — interpreted relative to <see cref="VolumeTimeFrame"/>. Compared as raw decimal (no unit scaling).</summary>
    public decimal? MinQuoteVolume { get; set; }

    /// <summary>Maximum quote volume — interpreted relative to <see cref="VolumeTimeFrame"/></summary>
    public decimal? MaxQuoteVolume { get; set; }

    /// <summary>Minimum spread percent (always current spread; not time-frame dependent)</summary>
    public decimal? MinSpreadPercent { get; set; }

    /// <summary>Maximum spread percent</summary>
    public decimal? MaxSpreadPercent { get; set; }

    /// <summary>Quote currency filter (null = all)</summary>
    public string? QuoteCurrency { get; set; }
    
    /// <summary>Minimum NATR percent over candles — interpreted relative to <see cref="NatrTimeFrame"/></summary>
    public decimal? MinNatrPercent { get; set; }

    /// <summary>Maximum NATR percent — interpreted relative to <see cref="NatrTimeFrame"/></summary>
    public decimal? MaxNatrPercent { get; set; }

    /// <summary>Which time-frame the change filter applies to.</summary>
    public ScreenerTimeFrame ChangeTimeFrame { get; set; }

    /// <summary>Which time-frame the NATR filter applies to.</summary>
    public ScreenerTimeFrame NatrTimeFrame { get; set; }

    /// <summary>Which time-frame the trade-count filter applies to.</summary>
    public ScreenerTimeFrame TradesTimeFrame { get; set; }

    /// <summary>Which time-frame the quote-volume filter applies to.</summary>
    public ScreenerTimeFrame VolumeTimeFrame { get; set; }

    /// <summary>
    /// Returns the distinct non-24h timeframes referenced by active filters (min/max set on that metric).
    /// Empty means all filters are either null or 24h.
    /// </summary>
    public IReadOnlyList<ScreenerTimeFrame> GetActiveFilterTimeFrames()
    {
        // The set deduplicates, so change and volume both on the same timeframe yield one entry.
        // Order of the result follows hash-set enumeration and is not guaranteed.
        var set = new HashSet<ScreenerTimeFrame>();
        if (ChangeTimeFrame != ScreenerTimeFrame.H24 && (MinChangePercent.HasValue || MaxChangePercent.HasValue))
            set.Add(ChangeTimeFrame);
        if (NatrTimeFrame != ScreenerTimeFrame.H24 && (MinNatrPercent.HasValue || MaxNatrPercent.HasValue))
            set.Add(NatrTimeFrame);
        if (TradesTimeFrame != ScreenerTimeFrame.H24 && (MinTradeCount.HasValue || MaxTradeCount.HasValue))
            set.Add(TradesTimeFrame);
        if (VolumeTimeFrame != ScreenerTimeFrame.H24 && (MinQuoteVolume.HasValue || MaxQuoteVolume.HasValue))
            set.Add(VolumeTimeFrame);
        // Returns the shared empty array when nothing qualifies, so callers cannot rely on getting
        // a fresh list.
        return set.Count == 0 ? Array.Empty<ScreenerTimeFrame>() : [.. set];
    }

    /// <summary>
    /// Returns the distinct non-24h timeframes of metrics that have no active filtering
    /// (null bounds on that metric).
    /// </summary>
    public IReadOnlyList<ScreenerTimeFrame> GetDisplayOnlyTimeFrames()
    {
        // Mirror of GetActiveFilterTimeFrames for metrics with no bounds. The same timeframe can
        // appear in both lists when one metric on it is filtered and another is not.
        var set = new HashSet<ScreenerTimeFrame>();
        if (ChangeTimeFrame != ScreenerTimeFrame.H24 && !MinChangePercent.HasValue && !MaxChangePercent.HasValue)
            set.Add(ChangeTimeFrame);
        if (NatrTimeFrame != ScreenerTimeFrame.H24 && !MinNatrPercent.HasValue && !MaxNatrPercent.HasValue)
            set.Add(NatrTimeFrame);
        if (TradesTimeFrame != ScreenerTimeFrame.H24 && !MinTradeCount.HasValue && !MaxTradeCount.HasValue)
            set.Add(TradesTimeFrame);
        if (VolumeTimeFrame != ScreenerTimeFrame.H24 && !MinQuoteVolume.HasValue && !MaxQuoteVolume.HasValue)
            set.Add(VolumeTimeFrame);
        return set.Count == 0 ? Array.Empty<ScreenerTimeFrame>() : [.. set];
    }

    /// <summary>
    /// True when every metric uses the 24h ticker time-frame.
    /// </summary>
    public bool IsAllH24 =>
        ChangeTimeFrame == ScreenerTimeFrame.H24 &&
        NatrTimeFrame == ScreenerTimeFrame.H24 &&
        TradesTimeFrame == ScreenerTimeFrame.H24 &&
        VolumeTimeFrame == ScreenerTimeFrame.H24;

    /// <summary>
    /// Checks whether a ticker matches the quote currency, spread % and every metric whose time-frame is 24h.
    /// Metrics on other time-frames are skipped here and evaluated in <see cref="MatchesWithOverlay"/>.
    /// </summary>
    public bool MatchesH24FieldsOnly(TickerData ticker)
    {
        // A ticker with a null or empty QuoteAsset passes the currency filter rather than being
        // rejected. The comparison ignores case, so "usdt" matches "USDT".
        if (QuoteCurrency != null && !string.IsNullOrEmpty(ticker.QuoteAsset) &&
            !string.Equals(ticker.QuoteAsset, QuoteCurrency, StringComparison.OrdinalIgnoreCase))
            return false;

        // Spread is always read from the ticker, whatever the metric timeframes are.
        if (MinSpreadPercent.HasValue && ticker.SpreadPercent < MinSpreadPercent.Value)
            return false;
        if (MaxSpreadPercent.HasValue && ticker.SpreadPercent > MaxSpreadPercent.Value)
            return false;

        // Change% only when its time-frame is 24h
        if (ChangeTimeFrame == ScreenerTimeFrame.H24)
        {
            // All bounds are inclusive: a value equal to Min or Max passes.
            if (MinChangePercent.HasValue && ticker.PriceChangePercent < MinChangePercent.Value) return false;
            if (MaxChangePercent.HasValue && ticker.PriceChangePercent > MaxChangePercent.Value) return false;
        }

        // NATR only when its time-frame is 24h
        if (NatrTimeFrame == ScreenerTimeFrame.H24)
        {
            if (MinNatrPercent.HasValue && ticker.NatrPercent < MinNatrPercent.Value) return false;
            if (MaxNatrPercent.HasValue && ticker.NatrPercent > MaxNatrPercent.Value) return false;
        }

        // Trade count only when its time-frame is 24h
        if (TradesTimeFrame == ScreenerTimeFrame.H24)
        {
            if (MinTradeCount.HasValue && ticker.TradeCount < MinTradeCount.Value) return false;
            if (MaxTradeCount.HasValue && ticker.TradeCount > MaxTradeCount.Value) return false;
        }

        // Quote volume only when its time-frame is 24h
        if (VolumeTimeFrame == ScreenerTimeFrame.H24)
        {
            if (MinQuoteVolume.HasValue && ticker.QuoteVolume < MinQuoteVolume.Value) return false;
            if (MaxQuoteVolume.HasValue && ticker.QuoteVolume > MaxQuoteVolume.Value) return false;
        }

        return true;
    }

    /// <summary>
    /// Check if ticker matches the filter (all set ranges must include the ticker value).
    /// Fields: QuoteAsset, PriceChangePercent, TradeCount, QuoteVolume, SpreadPercent, NatrPercent.
    /// </summary>
    public bool Matches(TickerData ticker)
    {
        // This overload ignores every timeframe property and compares the ticker's own fields for
        // all metrics. Use MatchesWithOverlay when any metric is set to a non-24h timeframe.
        if (QuoteCurrency != null && !string.IsNullOrEmpty(ticker.QuoteAsset) &&
            !string.Equals(ticker.QuoteAsset, QuoteCurrency, StringComparison.OrdinalIgnoreCase))
            return false;

        if (MinChangePercent.HasValue && ticker.PriceChangePercent < MinChangePercent.Value)
            return false;
        if (MaxChangePercent.HasValue && ticker.PriceChangePercent > MaxChangePercent.Value)
            return false;

        if (MinTradeCount.HasValue && ticker.TradeCount < MinTradeCount.Value)
            return false;
        if (MaxTradeCount.HasValue && ticker.TradeCount > MaxTradeCount.Value)
            return false;

        if (MinQuoteVolume.HasValue && ticker.QuoteVolume < MinQuoteVolume.Value)
            return false;
        if (MaxQuoteVolume.HasValue && ticker.QuoteVolume > MaxQuoteVolume.Value)
            return false;

        if (MinSpreadPercent.HasValue && ticker.SpreadPercent < MinSpreadPercent.Value)
            return false;
        if (MaxSpreadPercent.HasValue && ticker.SpreadPercent > MaxSpreadPercent.Value)
            return false;

        if (MinNatrPercent.HasValue && ticker.NatrPercent < MinNatrPercent.Value)
            return false;
        if (MaxNatrPercent.HasValue && ticker.NatrPercent > MaxNatrPercent.Value)
            return false;

        return true;
    }

    /// <summary>
    /// Time-frame-aware filter evaluation. <paramref name="statsLookup"/> returns the overlay row for
    /// the timeframe or <c>null</c> when there is none.
    ///
    /// Missing-row behavior: if a min/max bound is set for a metric on a non-24h timeframe and the lookup returns
    /// <c>null</c>, the symbol is rejected.
    ///
    /// Spread is always ticker-based.
    /// </summary>
    public bool MatchesWithOverlay(TickerData ticker, Func<ScreenerTimeFrame, TimeframeStats?> statsLookup)
    {
        // Same currency rule as the other match methods: a missing QuoteAsset is not rejected.
        if (QuoteCurrency != null && !string.IsNullOrEmpty(ticker.QuoteAsset) &&
            !string.Equals(ticker.QuoteAsset, QuoteCurrency, StringComparison.OrdinalIgnoreCase))
            return false;

        if (MinSpreadPercent.HasValue && ticker.SpreadPercent < MinSpreadPercent.Value) return false;
        if (MaxSpreadPercent.HasValue && ticker.SpreadPercent > MaxSpreadPercent.Value) return false;

        // Change% with selected timeframe
        if (MinChangePercent.HasValue || MaxChangePercent.HasValue)
        {
            // Null comes back only when the timeframe is not 24h and the lookup has no row. A
            // missing row rejects the ticker, while a metric with no bounds never triggers the
            // lookup.
            decimal? val = ResolveDecimal(ChangeTimeFrame, ticker.PriceChangePercent, statsLookup, s => s.PriceChangePercent);
            if (val is null) return false;
            if (MinChangePercent.HasValue && val < MinChangePercent.Value) return false;
            if (MaxChangePercent.HasValue && val > MaxChangePercent.Value) return false;
        }

        // NATR with selected timeframe
        if (MinNatrPercent.HasValue || MaxNatrPercent.HasValue)
        {
            decimal? val = ResolveDecimal(NatrTimeFrame, ticker.NatrPercent, statsLookup, s => s.NatrPercent);
            if (val is null) return false;
            if (MinNatrPercent.HasValue && val < MinNatrPercent.Value) return false;
            if (MaxNatrPercent.HasValue && val > MaxNatrPercent.Value) return false;
        }

        // Trade count with selected timeframe
        if (MinTradeCount.HasValue || MaxTradeCount.HasValue)
        {
            // Handled inline rather than through ResolveDecimal because the overlay trade count is
            // itself nullable. Both a missing row and a row with no count reject the ticker.
            long? val = null;
            if (TradesTimeFrame == ScreenerTimeFrame.H24)
                val = ticker.TradeCount;
            else
            {
                var s = statsLookup(TradesTimeFrame);
                if (s is null) return false;
                val = s.TradeCount;
                if (val is null) return false;
            }
            // Bounds are inclusive here too. With val known non-null, the lifted comparison
            // behaves like a plain long comparison.
            if (MinTradeCount.HasValue && val < MinTradeCount.Value) return false;
            if (MaxTradeCount.HasValue && val > MaxTradeCount.Value) return false;
        }

        // Quote volume with selected timeframe
        if (MinQuoteVolume.HasValue || MaxQuoteVolume.HasValue)
        {
            decimal? val = ResolveDecimal(VolumeTimeFrame, ticker.QuoteVolume, statsLookup, s => s.QuoteVolume);
            if (val is null) return false;
            if (MinQuoteVolume.HasValue && val < MinQuoteVolume.Value) return false;
            if (MaxQuoteVolume.HasValue && val > MaxQuoteVolume.Value) return false;
        }

        return true;
    }

    /// <summary>
    /// Picks the 24h ticker value or the overlay value for the timeframe. The lookup is called only
    /// for non-24h timeframes, so a 24h metric never depends on overlay data.
    /// </summary>
    private static decimal? ResolveDecimal(ScreenerTimeFrame tf,
                                           decimal currentValue,
                                           Func<ScreenerTimeFrame, TimeframeStats?> statsLookup,
                                           Func<TimeframeStats, decimal> picker)
    {
        if (tf == ScreenerTimeFrame.H24) return currentValue;
        var s = statsLookup(tf);
        // A row that exists always yields a value through the picker. Null means only that no row
        // was found.
        return s is null ? default(decimal?) : picker(s);
    }
}
