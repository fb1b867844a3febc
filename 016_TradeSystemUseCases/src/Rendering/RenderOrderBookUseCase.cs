using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Render.Abstractions.Common.Models;
using Render.Abstractions.OrderBook;
using Render.Abstractions.OrderBook.Models;
using TradeSystem.Core.OrderBook;

namespace TradeSystem.UseCases.Rendering;

/// <summary>
/// ь╜ШэЕМьКдэК╕ ьШды▓Ды╢Б ыаМыНФызБ UseCase
/// Orderbook Chart Render UseCase.
///
/// <para><b>ыаИьЭ┤ьЦ┤</b>: Core.UseCases (ыаМыНФызБ ьДЬы╣ДьКд ыаИьЭ┤ьЦ┤)</para>
/// <para><b>ьЭШьб┤ьД▒</b>: Render.Abstractions (ьЭ╕эД░эОШьЭ┤ьКд)</para>
///
/// <para><b>ць░ъ▓░ ы░йьЛЭ</b>:</para>
/// <list type="bullet">
/// <item>Constructor Injection (ъ│╡ьЛЭ DI эМиэД┤)</item>
/// <item>Call IOrderBookRenderFactory (factory with tuple, standard method usage)</item>
/// </list>
///
/// <para><b>ъ┤Аыжм ыМАьГБ</b>: IOrderBookRenderer ьЭ╕ьКдэД┤ьКд ьзБьаС ьЖМьЬа ьХИэХи
/// - (Microsoft эМиэД┤ ьдАьИШ)</para>
/// </summary>
/// <remarks>
/// Initializes a new instance of <see cref="RenderOrderBookUseCase"/>.
/// </remarks>
/// <param name="renderFactory">The factory for creating renderer and context pairs.</param>
/// <param name="logger">The logger.</param>
public sealed class RenderOrderBookUseCase(
    IOrderBookRenderFactory renderFactory,
    ILogger<RenderOrderBookUseCase> logger)
{
    /// <summary>
    /// Creates a new render session with a renderer and context pair.
    /// </summary>
    /// <returns>A new render session containing the renderer and context.</returns>
    public OrderBookRenderSession CreateRenderSession() {
        logger.LogDebug("CreateRenderSession called");

        var (renderer, context) = renderFactory.CreateRenderer();
        // Automatically create volume reference calculator for each session
        var volumeCalculator = new VolumeReferenceCalculator();
        return new OrderBookRenderSession(renderer, context, volumeCalculator, logger);
    }
}

/// <summary>
/// Rendering session (Renderer + Context pair management).
///
/// <para><b>Consistency guarantee</b>: By providing RenderPair together,
/// ensures Renderer and Context originate from the same implementation.</para>
///
/// <example>
/// Usage example:
/// <code>
/// // Initialize
/// using var session = useCase.CreateRenderSession();
/// session.Initialize(renderArea, settings);
///
/// // Convert and process data
/// var data = session.ToRenderData(orderBookUpdate);
/// session.Update(data);
/// session.Render();
/// </code>
/// </example>
/// </summary>
/// <remarks>
/// Initializes a new instance of <see cref="OrderBookRenderSession"/>.
/// </remarks>
/// <param name="renderer">The renderer to manage.</param>
/// <param name="context">The context to manage.</param>
/// <param name="volumeCalculator">The volume reference calculator.</param>
/// <param name="logger">The logger, or null to disable logging.</param>
public sealed class OrderBookRenderSession(
    IOrderBookRenderer renderer,
    IOrderBookRenderContext context,
    IVolumeReferenceCalculator volumeCalculator,
    ILogger<RenderOrderBookUseCase>? logger = null) : IDisposable {
    /// <summary>
    /// Every session gets its own VolumeReferenceCalculator, so calling ResetVolumeReference on one
    /// chart does not affect another.
    /// </summary>
    private bool _disposed;

    // 500ms throttle for debug logs.
    private static readonly TimeSpan s_debugThrottle = TimeSpan.FromMilliseconds(500);

    private DateTime _lastDebugLog = DateTime.MinValue;
    /// <summary>
    /// These reusable lists and the snapshot arrays make ToRenderData allocation-free in the steady
    /// state. As a result, the session must not be called from more than one thread at a time.
    /// </summary>
    private readonly List<OrderBookRenderLevel> _tempBidLevels = new(256);
    private readonly List<OrderBookRenderLevel> _tempAskLevels = new(256);

    /// <summary>
    /// Custom base volume set by user.
    /// If set, this value replaces the raw max volume as the normalization base.
    /// If null, the raw max volume of the update is used.
    /// </summary>
    public decimal? CustomBaseVolume { get; set; }

    /// <summary>
    /// Base volume used for the last update (for debugging/logging).
    /// </summary>
    public decimal LastBaseVolume { get; private set; }

    /// <summary>
    /// Raw maximum volume of the last update (for debugging).
    /// </summary>
    public decimal LastMaxVolume { get; private set; }

    /// <summary>
    /// Managed cache of the last input. Allows regenerating a render that
    /// reflects the latest fixed base volume without a fresh API fetch.
    /// </summary>
    private OrderBookUpdate? _lastInput;

    /// <summary>
    /// Once the first non-empty orderbook update arrives, the session
    /// invokes <see cref="FirstNonEmptyDataArrived"/> exactly once.
    /// </summary>
    private bool _firstNonEmptyDataSeen;

    /// <summary>
    /// Invoked once when the first non-empty orderbook update has been
    /// processed.
    /// </summary>
    public event Action? FirstNonEmptyDataArrived;

    /// <summary>
    /// Resets the first-data trigger. Called when the active symbol
    /// changes so the next symbol also gets its trigger once.
    /// </summary>
    public void ResetFirstDataTrigger() {
        _firstNonEmptyDataSeen = false;
    }

    /// <summary>
    /// Recomputes render data from the cached last input.
    /// Returns null when no input has been processed yet.
    /// </summary>
    public OrderBookRenderData? RecomputeWithLastInput() {
        return !_lastInput.HasValue ? null : ToRenderData(_lastInput.Value);
    }

    /// <summary>
    /// Converts CustomBaseVolume for the new absolute/quote mode.
    ///
    /// In quote mode the bucket "volume" = Price*Qty, so an absolute base is
    /// in USDT. In absolute mode it is in coin. On a mode change the user's
    /// CustomBaseVolume is converted using a reference price of the
    /// cached book.
    ///
    /// coinBase = quoteBase / price   (mode -> absolute)
    /// quoteBase = coinBase * price   (mode -> quote)
    ///
    /// Returns true if CustomBaseVolume was actually converted (caller should
    /// re-render and re-persist). No-op without a cached input (nothing to
    /// regenerate yet) or without a base (nothing to convert).
    /// </summary>
    public bool ConvertCustomBaseForModeChange(bool oldQuoteMode, bool newQuoteMode) {
        if (oldQuoteMode == newQuoteMode) {
            return false;
        }

        // Null, zero and negative bases are all left alone, so no conversion is possible without a
        // positive base.
        if (CustomBaseVolume is not > 0m) {
            return false;
        }

        if (!_lastInput.HasValue) {
            return false;
        }

        var update = _lastInput.Value;
        // Pick the best bid price as the conversion reference, falling back
        // to the last ask level. An empty book leaves the base untouched
        // rather than dividing by zero.
        decimal referencePrice = update.Bids.Count > 0 ? update.Bids[0].Price.Value : 0m;
        if (referencePrice <= 0m && update.Asks.Count > 0) {
            referencePrice = update.Asks[update.Asks.Count - 1].Price.Value;
        }

        if (referencePrice <= 0m) {
            return false;
        }

        var current = CustomBaseVolume.Value;
        // For example, a base of 2 coins at a reference price of 50,000 becomes 100,000 in quote
        // mode; switching back divides it by the same price.
        CustomBaseVolume = newQuoteMode
            ? current * referencePrice
            : current / referencePrice;
        return true;
    }

    /// <summary>
    /// Limits the max-volume search to the first N levels per side (0 = all).
    /// </summary>
    public int VolumeDensityLevels { get; set; }

    /// <summary>
    /// Caps the number of levels per side converted for rendering (0 = all).
    /// </summary>
    public int MaxRenderLevels { get; set; }
    /// <summary>
    /// Both sides share one flip index, which chooses between the A and B arrays. The previous
    /// result stays readable until the call after next overwrites it.
    /// </summary>
    private int _snapshotBufferFlip;
    private OrderBookRenderLevel[] _bidSnapshotA = new OrderBookRenderLevel[256];
    private OrderBookRenderLevel[] _bidSnapshotB = new OrderBookRenderLevel[256];
    private OrderBookRenderLevel[] _askSnapshotA = new OrderBookRenderLevel[256];
    private OrderBookRenderLevel[] _askSnapshotB = new OrderBookRenderLevel[256];

    /// <summary>
    /// Gets the renderer instance.
    /// </summary>
    public IOrderBookRenderer Renderer => renderer;

    /// <summary>
    /// Gets the context instance.
    /// </summary>
    public IOrderBookRenderContext Context => context;

    /// <summary>
    /// Gets the volume reference calculator instance.
    /// </summary>
    public IVolumeReferenceCalculator VolumeCalculator => volumeCalculator;

    /// <summary>
    /// Initializes the render area and settings.
    /// </summary>
    /// <param name="area">The render area.</param>
    /// <param name="settings">The render settings.</param>
    public void Initialize(RenderArea area, OrderBookRenderSettings settings) {
        renderer.Initialize(area, settings);
    }

    /// <summary>
    /// Converts the update into render data for UI.
    /// </summary>
    /// <param name="update">The order book update.</param>
    /// <returns>The converted render data.</returns>
    public OrderBookRenderData ToRenderData(OrderBookUpdate update) {
        // Cache the input as-is so CustomBaseVolume changes can re-render
        // without a fresh API fetch.
        _lastInput = update;

        _tempBidLevels.Clear();
        _tempAskLevels.Clear();

        var isQuoteMode = renderer.GetQuoteVolumeMode();
        decimal maxLevelPrice = 0m;
        decimal rawMax = 0m;
        var maxIndex = -1; // index in respective source side
        var maxSide = '-'; // 'B' bid, 'A' ask

        // Raw max search on each side (index tracking for log)
        var bids = update.Bids;
        // VolumeDensityLevels only limits the max search. Every level is still normalized against
        // the result, so levels beyond the window can get a NormalizedVolume above 1.
        var bidCount = VolumeDensityLevels > 0 ? Math.Min(VolumeDensityLevels, bids.Count) : bids.Count;
        for (var i = 0; i < bidCount; i++) {
            var bqty = bids[i].Quantity.Value;
            var bidLevel = bids[i];
            var bprice = bidLevel.Price.Value;
            // In quote mode the metric is notional (price times quantity), so bids and asks are
            // compared in quote currency. In absolute mode raw quantity is compared.
            var bmetric = isQuoteMode ? bprice * bqty : bqty;
            if (bmetric > rawMax) {
                rawMax = bmetric;
                // The price of the max-metric level is used only in the log output.
                maxLevelPrice = bprice;
                maxIndex = i;
                maxSide = 'B';
            }
        }

        var asks = update.Asks;
        var askCount = VolumeDensityLevels > 0 ? Math.Min(VolumeDensityLevels, asks.Count) : asks.Count;
        for (var i = 0; i < askCount; i++) {
            var aqty = asks[i].Quantity.Value;
            var askLevel = asks[i];
            var aprice = askLevel.Price.Value;
            var ametric = isQuoteMode ? aprice * aqty : aqty;
            if (ametric > rawMax) {
                rawMax = ametric;
                maxLevelPrice = aprice;
                maxIndex = i;
                maxSide = 'A';
            }
        }


        // CustomBaseVolume, when set, replaces the raw max as the normalization base.
        var baseVolume = CustomBaseVolume ?? rawMax;
        LastBaseVolume = baseVolume;
        LastMaxVolume = rawMax;

        // Raise the first-non-empty event once.
        if (!_firstNonEmptyDataSeen && rawMax > 0) {
            _firstNonEmptyDataSeen = true;
            FirstNonEmptyDataArrived?.Invoke();
        }

        // Throttle: diagnostics allocate a formatted string each time, so
        // gate to once per 500 ms via a DateTime stamp (no allocation on skip).
        var nowUtc = DateTime.UtcNow;
        if (logger is not null && nowUtc - _lastDebugLog >= s_debugThrottle) {
            _lastDebugLog = nowUtc;
            var bestBid = update.Bids.Count > 0 ? update.Bids[0].Price.Value : 0m;
            var bestAsk = update.Asks.Count > 0 ? update.Asks[0].Price.Value : 0m;
            var bestBidQty = update.Bids.Count > 0 ? update.Bids[0].Quantity.Value : 0m;
            var bestAskQty = update.Asks.Count > 0 ? update.Asks[0].Quantity.Value : 0m;
            // These ratios always divide raw quantity by the base, even in quote mode, so they are
            // log-only diagnostics and do not match NormalizedVolume.
            var baseRatioBid = baseVolume > 0 ? (float)(bestBidQty / baseVolume) : 0f;
            var baseRatioAsk = baseVolume > 0 ? (float)(bestAskQty / baseVolume) : 0f;

            // deltaToBestBid shows the distance between the max-volume price and the best bid/ask.
            logger.LogInformation(
                "RenderOrderBookUseCase.ToRenderData CustomBase session={Session} bids={BidCount} asks={AskCount} density={Density} maxVol={MaxVol} maxPrice={MaxPrice} side={Side} idx={Idx} deltaToBestBid={DeltaBid} bestBid={BestBid} bestAsk={BestAsk} base={CustomBase} baseApplied={BaseApplied} bestBidQty={BidQty} baseRatioBid={BidRatio}% bestAskQty={AskQty} baseRatioAsk={AskRatio}%",
                renderer.GetHashCode(),
                update.Bids.Count, update.Asks.Count, VolumeDensityLevels,
                rawMax, maxLevelPrice, maxSide, maxIndex,
                maxSide == 'B' ? bestBid - maxLevelPrice : maxSide == 'A' ? maxLevelPrice - bestAsk : 0m,
                bestBid, bestAsk,
                CustomBaseVolume is decimal d ? d.ToString() : "(null)",
                baseVolume,
                bestBidQty, baseRatioBid,
                bestAskQty, baseRatioAsk);
        }

        // MaxRenderLevels caps the number of converted levels per side.
        var renderBidCount = MaxRenderLevels > 0 ? Math.Min(MaxRenderLevels, update.Bids.Count) : update.Bids.Count;
        for (var i = 0; i < renderBidCount; i++) {
            var bid = update.Bids[i];
            var metric = isQuoteMode
                ? bid.Price.Value * bid.Quantity.Value
                : bid.Quantity.Value;
            // A zero base (an empty book with no custom base) makes every level 0 instead of
            // dividing by zero.
            var normVol = baseVolume > 0 ? (float)(metric / baseVolume) : 0f;
            // quantity keeps the raw quantity in both modes; only volumePercentage follows the
            // quote/absolute metric.
            _tempBidLevels.Add(new(
                price: bid.Price.Value,
                quantity: bid.Quantity.Value,
                side: OrderBookSide.Bid,
                volumePercentage: normVol
            ));
        }

        var renderAskCount = MaxRenderLevels > 0 ? Math.Min(MaxRenderLevels, update.Asks.Count) : update.Asks.Count;
        for (var i = 0; i < renderAskCount; i++) {
            var ask = update.Asks[i];
            var metric = isQuoteMode
                ? ask.Price.Value * ask.Quantity.Value
                : ask.Quantity.Value;
            var normVol = baseVolume > 0 ? (float)(metric / baseVolume) : 0f;
            _tempAskLevels.Add(new(
                price: ask.Price.Value,
                quantity: ask.Quantity.Value,
                side: OrderBookSide.Ask,
                volumePercentage: normVol
            ));
        }

        // Alternate between two snapshot buffers per side so the previously
        // returned data is not overwritten by this update.
        var skip = _snapshotBufferFlip;
        _snapshotBufferFlip = 1 - _snapshotBufferFlip;

        var bidSnapshot = skip == 0 ? _bidSnapshotA : _bidSnapshotB;
        var askSnapshot = skip == 0 ? _askSnapshotA : _askSnapshotB;
        // Arrays grow to the exact level count and never shrink. Readers must use the count passed
        // alongside each array, not its Length.
        if (bidSnapshot.Length < _tempBidLevels.Count) {
            if (skip == 0) {
                bidSnapshot = _bidSnapshotA = new OrderBookRenderLevel[_tempBidLevels.Count];
            } else {
                bidSnapshot = _bidSnapshotB = new OrderBookRenderLevel[_tempBidLevels.Count];
            }
        }
        if (askSnapshot.Length < _tempAskLevels.Count) {
            if (skip == 0) {
                askSnapshot = _askSnapshotA = new OrderBookRenderLevel[_tempAskLevels.Count];
            } else {
                askSnapshot = _askSnapshotB = new OrderBookRenderLevel[_tempAskLevels.Count];
            }
        }

        // List.CopyTo needs the destination to be at least Count long, which the resizing above
        // guarantees.
        _tempBidLevels.CopyTo(bidSnapshot);
        _tempAskLevels.CopyTo(askSnapshot);

        return new OrderBookRenderData(
            bidSnapshot,
            _tempBidLevels.Count,
            askSnapshot,
            _tempAskLevels.Count,
            rawMax,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Updates only the render data.
    /// Used when only data is updated in a complex layout (heatmap + volume profile together).
    /// </summary>
    /// <param name="data">The render data.</param>
    public void Update(OrderBookRenderData data) {
        renderer.Update(data);
    }

    /// <summary>
    /// Updates render data without triggering a render pass.
    /// </summary>
    public void UpdateWithoutRender(OrderBookRenderData data) {
        renderer.UpdateWithoutRender(data);
    }

    /// <summary>
    /// Performs an explicit render.
    /// </summary>
    public void Render() {
        renderer.Render();
    }

    /// <summary>
    /// Resizes the render area.
    /// </summary>
    /// <param name="newArea">The new render area.</param>
    public void Resize(RenderArea newArea) {
        renderer.Resize(newArea);
    }

    /// <summary>
    /// Updates the render settings.
    /// </summary>
    /// <param name="settings">The new settings.</param>
    public void UpdateSettings(OrderBookRenderSettings settings) {
        renderer.UpdateSettings(settings);
    }

    /// <summary>
    /// Sets the tick size (delegated to Renderer).
    /// </summary>
    /// <param name="tickSize">The tick size.</param>
    public void SetTickSize(decimal tickSize) {
        renderer.SetTickSize(tickSize);
    }

    /// <summary>
    /// Updates the color scheme.
    /// </summary>
    /// <param name="colorScheme">The new color scheme.</param>
    public void UpdateColorScheme(OrderBookColorScheme colorScheme) {
        renderer.UpdateColorScheme(colorScheme);
    }

    /// <summary>
    /// Updates position highlighting.
    /// </summary>
    /// <param name="highlightInfo">The highlight information, or null to clear.</param>
    public void UpdatePositionHighlight(PositionHighlightInfo? highlightInfo) {
        renderer.UpdatePositionHighlight(highlightInfo);
    }

    /// <summary>
    /// Event raised when a synchronization state should be updated.
    /// </summary>
    public event Action<RenderSyncState>? SyncStateUpdated {
        add => renderer.SyncStateUpdated += value;
        remove => renderer.SyncStateUpdated -= value;
    }

    /// <summary>
    /// Event raised when the ruler display data changes.
    /// </summary>
    public event Action<RulerDisplayData?>? RulerDisplayDataChanged {
        add => renderer.RulerDisplayDataChanged += value;
        remove => renderer.RulerDisplayDataChanged -= value;
    }

    /// <summary>
    /// Gets the scroll offset in pixels.
    /// </summary>
    /// <returns>The scroll offset in pixels.</returns>
    public int GetScrollOffsetPixels() {
        return renderer.GetScrollOffsetPixels();
    }

    /// <summary>
    /// Resets the volume reference.
    ///
    /// <para><b>Purpose</b>:</para>
    /// <list type="bullet">
    /// <item>Smooth transition to a new volume base on account switch</item>
    /// <item>Smooth transition to a new volume base on symbol switch</item>
    /// <item>Keeps a high reference caused by temporary spikes from lingering</item>
    /// </list>
    /// </summary>
    public void ResetVolumeReference() {
        // Only the per-session calculator is reset; CustomBaseVolume and the cached input are left
        // unchanged.
        volumeCalculator.Reset();
    }

    /// <summary>
    /// Disposes resources.
    /// </summary>
    public void Dispose() {
        if (_disposed) {
            return;
        }

        _disposed = true;
        // The session disposes the renderer and context it was given, but it does not dispose the
        // volume calculator.
        renderer.Dispose();
        context.Dispose();
    }
}
