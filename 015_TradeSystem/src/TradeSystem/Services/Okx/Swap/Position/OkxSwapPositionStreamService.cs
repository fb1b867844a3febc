/*
 * Shares one private WebSocket channel subscription among any number of position observers. Each
 * subscription made through SubscribePosition or SubscribeAllPositions raises a count under _lock
 * and creates the shared Subject and channel subscription if they are missing. Disposing an
 * observer lowers the count, and the channel subscription is dropped when it reaches zero.
 * Incoming messages are deserialized, reduced to one record per instrument id and pushed through
 * the Subject, where each observer converts them to OkxPosition values scaled by contract size.
 */
namespace TradeSystem.Services.Okx.Swap.Position;

using System.Globalization;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using AlgoOrderModels;
using App.Strings;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.PositionStream;
using TradeSystem.Core.Account;
using TradeSystem.Core.Common;
using TradeSystem.Services.Okx.Common;
using TradeSystem.Services.Okx.Common.UserData;
using TradeSystem.Services.Okx.Swap.MarketData;

/// <summary>
/// OKX 永续合约 WebSocket 持仓推送实现。
/// </summary>
public sealed class OkxSwapPositionStreamService : IPositionStreamService, IDisposable
{
    private readonly OkxPrivateWebSocketClient _wsClient;
    private readonly OkxSwapInstrumentService _instrumentService;
    private readonly ILogger _logger;
    private readonly object _lock = new();
    /// <summary>
    /// Created on the first subscribe and kept after the count drops to zero, so later subscribers
    /// reuse it; only Dispose disposes it.
    /// </summary>
    private Subject<PositionRecord>? _subject;
    private IDisposable? _subscription;
    /// <summary>
    /// Number of live observers; each EnsureConnected must be matched by one Release.
    /// </summary>
    private int _subscriberCount;

    public OkxSwapPositionStreamService(OkxPrivateWebSocketClient wsClient, OkxSwapInstrumentService instrumentService, ILogger<OkxSwapPositionStreamService> logger)
    {
        _wsClient = wsClient;
        _instrumentService = instrumentService;
        _logger = logger;
    }

    public bool SupportsPositions => true;

    public IObservable<IPosition> SubscribePosition(Instrument instrument)
    {
        var symbol = instrument.Symbol.Value;
        return Observable.Create<IPosition>(observer =>
        {
            // Observable.Create runs this per Subscribe call, so every observer adds one to the
            // count and is released once by the disposable below.
            EnsureConnected();
            var subscription = _subject!
                .Where(d => string.Equals(d.InstId, symbol, StringComparison.OrdinalIgnoreCase))
                .Select(d => (IPosition)ConvertPosition(d))
                .Subscribe(observer);
            return Disposable.Create(() =>
            {
                subscription.Dispose();
                Release();
            });
        });
    }

    public IObservable<IPosition> SubscribeAllPositions()
    {
        return Observable.Create<IPosition>(observer =>
        {
            EnsureConnected();
            var subscription = _subject!
                .Select(d => (IPosition)ConvertPosition(d))
                .Subscribe(observer);
            return Disposable.Create(() =>
            {
                subscription.Dispose();
                Release();
            });
        });
    }

    private void EnsureConnected()
    {
        lock (_lock)
        {
            _subscriberCount++;
            _subject ??= new Subject<PositionRecord>();
            // Runs under the lock, so concurrent first subscribers open only one channel
            // subscription.
            if (_subscription == null)
            {
                _logger.LogInformation(StringTable.GetString47());
                _subscription = _wsClient.Subscribe(StringTable.GetString48(), HandleMessage);
            }
        }
    }

    private void Release()
    {
        lock (_lock)
        {
            _subscriberCount--;
            // Clamping to zero keeps an extra Release from leaving a negative count that would
            // delay the next teardown.
            if (_subscriberCount <= 0)
            {
                _subscriberCount = 0;
                _subscription?.Dispose();
                _subscription = null;
                _logger.LogInformation(StringTable.GetString49());
            }
        }
    }

    private void HandleMessage(string json)
    {
        try
        {
            var envelope = JsonSerializer.Deserialize<PositionListResponse>(json);
            if (envelope?.Data == null)
                return;

            // Keyed by InstId with the default ordinal comparer, so if a message lists one id
            // twice only the later record is pushed, e.g. two records for the same id yield one
            // OnNext with the second. Records with null or empty ids are dropped.
            var byInstId = new Dictionary<string, PositionRecord>();
            foreach (var p in envelope.Data)
            {
                if (!string.IsNullOrEmpty(p.InstId))
                    byInstId[p.InstId] = p;
            }

            foreach (var p in byInstId.Values)
                _subject?.OnNext(p);
        }
        catch (Exception ex)
        {
            // Bad messages are logged and swallowed so the Subject is never faulted and observers
            // keep receiving later pushes.
            _logger.LogError(ex, StringTable.GetString50());
        }
    }

    private OkxPosition ConvertPosition(PositionRecord p)
    {
        // A failed parse leaves zero, so a null or malformed Pos gives 0 contracts and a quantity
        // of 0.
        decimal.TryParse(p.Pos, NumberStyles.Any, CultureInfo.InvariantCulture, out var contracts);
        decimal.TryParse(p.AvgPx, NumberStyles.Any, CultureInfo.InvariantCulture, out var entryPrice);
        decimal.TryParse(p.Upl, NumberStyles.Any, CultureInfo.InvariantCulture, out var unrealizedPnL);
        var instId = p.InstId ?? string.Empty;
        var contractSize = _instrumentService.GetContractSizeOrDefault(instId);
        // Contracts are turned into base quantity, e.g. 3 contracts with a contract size of 0.01
        // give 0.03.
        var quantity = contracts * contractSize;

        int.TryParse(p.Lever, NumberStyles.Any, CultureInfo.InvariantCulture, out var leverage);
        var isCrossMargin = string.Equals(p.MgnMode, StringTable.GetString51(), StringComparison.OrdinalIgnoreCase);

        string side;
        // An explicit position side wins; otherwise the sign of contracts decides, and a zero
        // position falls to the GetString52 side.
        var posSide = p.PosSide?.ToUpperInvariant();
        if (posSide == StringTable.GetString52())
            side = StringTable.GetString52();
        else if (posSide == StringTable.GetString53())
            side = StringTable.GetString53();
        else
            side = contracts >= 0 ? StringTable.GetString52() : StringTable.GetString53();

        return new OkxPosition(instId, entryPrice, quantity, unrealizedPnL, leverage, side, isCrossMargin);
    }

    public void Dispose()
    {
        // Leaves _subscription and the count as they are.
        _subscription?.Dispose();
        _subject?.Dispose();
    }
}
