using System.Reactive.Subjects;
using System.Text.Json;
using System.Text.Json.Serialization;
using Balances;
using Microsoft.Extensions.Logging;
using TradeSystem.Core.Common;
using TradeSystem.Core.OrderBook;

namespace TradeSystem.Services.Bitget.Common;

/// <summary>
/// Keeps the Bitget order book of one symbol from the "books" channel: a frame with
/// <c>action="snapshot"</c> replaces the book, a frame with <c>action="update"</c> is applied only when
/// its <c>pseq</c> equals the previous <c>seq</c>. On a gap the book is cleared and the channel is
/// subscribed again (the server then sends a fresh snapshot). The whole book is kept; at most
/// <see cref="SetMaxLevels"/> levels per side are published.
/// </summary>
internal sealed class OrderBookSynchronizer
{
    private readonly Symbol _symbol;
    private readonly Subject<OrderBookUpdate> _subject;
    private readonly Action _onNeedsReconnect;
    private readonly ILogger _logger;
    private readonly string _marketTypeLabel;
    private readonly object _sync = new();
    private readonly SortedDictionary<Price, Quantity> _bids = new(Comparer<Price>.Create(static (x, y) => y.CompareTo(x)));
    private readonly SortedDictionary<Price, Quantity> _asks = new();
    private long _lastSeq;
    private long? _lastEventTimeMs;
    private bool _initialized;
    // Bitget's largest book depth (OrderBookDepthConstants, Unlimited) until SetMaxLevels is called.
    private int _maxLevels = 200;

    public OrderBookSynchronizer(
        Symbol symbol,
        Subject<OrderBookUpdate> subject,
        Action onNeedsReconnect,
        ILogger logger,
        string marketTypeLabel)
    {
        _symbol = symbol;
        _subject = subject;
        _onNeedsReconnect = onNeedsReconnect;
        _logger = logger;
        _marketTypeLabel = marketTypeLabel;
    }

    public void SetMaxLevels(int levels)
    {
        if (levels > 0) _maxLevels = levels;
    }

    /// <summary>Handles one frame <c>{"action","arg","data":[{"asks","bids","seq","pseq","ts"}]}</c>.</summary>
    public void ProcessMessage(string json)
    {
        var resync = false;
        try
        {
            var message = JsonSerializer.Deserialize<BooksMessage>(json);
            if (message?.Data is not { Count: > 0 })
                return;

            var snapshot = string.Equals(message.Action, "snapshot", StringComparison.OrdinalIgnoreCase);
            lock (_sync)
            {
                foreach (var data in message.Data)
                {
                    if (snapshot)
                    {
                        _bids.Clear();
                        _asks.Clear();
                        _initialized = true;
                    }
                    else if (!_initialized)
                    {
                        // Updates before the first snapshot have nothing to apply to.
                        return;
                    }
                    else if (data.Seq.HasValue && data.PrevSeq.HasValue && data.PrevSeq.Value != _lastSeq)
                    {
                        _logger.LogWarning(
                            "Bitget {MarketType} [{Symbol}] order book gap: expected pseq={Expected}, got {Got}; resubscribing",
                            _marketTypeLabel, _symbol.Value, _lastSeq, data.PrevSeq.Value);
                        ClearBook();
                        resync = true;
                        break;
                    }

                    Apply(_bids, OrderBookMapper.MapOrderBookLevels(data.Bids));
                    Apply(_asks, OrderBookMapper.MapOrderBookLevels(data.Asks));
                    if (data.Seq.HasValue) _lastSeq = data.Seq.Value;
                    if (long.TryParse(data.Ts, out var ts) && ts > 0) _lastEventTimeMs = ts;
                }

                if (!resync)
                    Emit();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Bitget {MarketType} [{Symbol}] order book message failed: {Preview}",
                _marketTypeLabel, _symbol.Value, json.Length > 300 ? json[..300] : json);
            return;
        }

        // The resubscription runs outside the lock, because it goes back to the coordinator.
        if (resync) _onNeedsReconnect();
    }

    public void Reset()
    {
        lock (_sync)
        {
            ClearBook();
        }
    }

    private void ClearBook()
    {
        _bids.Clear();
        _asks.Clear();
        _initialized = false;
        _lastSeq = 0;
    }

    /// <summary>A zero quantity removes the level, any other replaces it.</summary>
    private static void Apply(SortedDictionary<Price, Quantity> side, IReadOnlyList<OrderBookLevel> levels)
    {
        foreach (var level in levels)
        {
            if (level.Quantity.Value == 0) side.Remove(level.Price);
            else side[level.Price] = level.Quantity;
        }
    }

    private void Emit()
    {
        var bids = new List<OrderBookLevel>(Math.Min(_bids.Count, _maxLevels));
        foreach (var kvp in _bids)
        {
            if (bids.Count >= _maxLevels) break;
            bids.Add(new OrderBookLevel(kvp.Key, kvp.Value));
        }
        var asks = new List<OrderBookLevel>(Math.Min(_asks.Count, _maxLevels));
        foreach (var kvp in _asks)
        {
            if (asks.Count >= _maxLevels) break;
            asks.Add(new OrderBookLevel(kvp.Key, kvp.Value));
        }
        // Asks are collected lowest price first, then reversed, as the other synchronizers publish them.
        asks.Reverse();
        _subject.OnNext(new OrderBookUpdate(_symbol, bids, asks, _lastSeq, _lastSeq, _lastEventTimeMs));
    }

    private sealed class BooksMessage
    {
        [JsonPropertyName("action")]
        public string? Action { get; set; }

        [JsonPropertyName("data")]
        public List<BooksData>? Data { get; set; }
    }

    private sealed class BooksData
    {
        [JsonPropertyName("asks")]
        public List<List<string>>? Asks { get; set; }

        [JsonPropertyName("bids")]
        public List<List<string>>? Bids { get; set; }

        [JsonPropertyName("seq")]
        public long? Seq { get; set; }

        [JsonPropertyName("pseq")]
        public long? PrevSeq { get; set; }

        [JsonPropertyName("ts")]
        public string? Ts { get; set; }
    }
}
