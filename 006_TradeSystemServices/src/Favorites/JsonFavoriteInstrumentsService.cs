using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Favorites;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Favorites;

/// <summary>
/// JSON에 저장되는 즐겨찾기 종목 서비스 구현.
/// trading_data.json의 Favorites 로우에서 즐겨찾기 목록을 조회하고,
/// 즐겨찾기 추가/삭제 시 자동으로 저장합니다.
/// </summary>
/// <remarks>
/// 로드된 즐겨찾기 목록은 메모리에 캐싱됩니다.
/// 외부에서 파일을 직접 수정한 경우 프로그램 재시작 전까지 반영되지 않습니다.
/// </remarks>
public sealed class JsonFavoriteInstrumentsService : IFavoriteInstrumentsService
{
    private readonly ITradingDataStorage _tradingDataStorage;
    private readonly ILogger<JsonFavoriteInstrumentsService> _logger;
    /// <summary>
    /// Single-slot semaphore that serialises loading and every change to the cached set, including
    /// the save that follows a change.
    /// </summary>
    private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// 로드된 즐겨찾기 목록 캐시.
    /// null이면 아직 로드되지 않은 상태입니다.
    /// </summary>
    private HashSet<Instrument>? _favorites;

    /// <summary>
    /// <see cref="JsonFavoriteInstrumentsService"/>의 새 인스턴스를 초기화합니다.
    /// </summary>
    // ReSharper disable once ContextualLoggerProblem
    public JsonFavoriteInstrumentsService(
        ITradingDataStorage tradingDataStorage,
        ILogger<JsonFavoriteInstrumentsService> logger)
    {
        _tradingDataStorage = tradingDataStorage;
        _logger = logger;
    }

    /// <summary>
    /// 즐겨찾기 목록을 로드합니다.
    /// 최초 호출 시 ITradingDataStorage에서 즐겨찾기를 읽어옵니다.
    /// 이후 호출 시 캐시된 값을 반환합니다.
    /// </summary>
    public async Task<IReadOnlySet<Instrument>> Load()
    {
        // SemaphoreSlim is not re-entrant, so nothing called while this is held may wait on it
        // again.
        await _lock.WaitAsync();
        try
        {
            // After the first successful load, this same set instance is returned every time, so
            // callers see later Add and Remove changes through it.
            if (_favorites != null)
            {
                return _favorites;
            }

            TradingData data = await _tradingDataStorage.Load();

            // Converting to a HashSet drops duplicate stored entries, so a list holding the same
            // instrument twice loads as one.
            _favorites = data.Favorites.Select(static x => x.ToInstrument()).ToHashSet();

            _logger.LogDebug("즐겨찾기 로드됨: {Count}개", _favorites.Count);

            return _favorites;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// 즐겨찾기에 종목을 추가하고 파일에 저장합니다.
    /// 동일한 종목이 이미 존재하는 경우 저장을 수행하지 않습니다.
    /// </summary>
    public async Task Add(Instrument instrument)
    {
        await _lock.WaitAsync();
        try
        {
            // The lock is released before calling Load, because Load waits on the same
            // non-re-entrant semaphore and would block forever if it were still held.
            if (_favorites == null)
            {
                _lock.Release();
                try
                {
                    _ = await Load();
                }
                finally
                {
                    await _lock.WaitAsync();
                }
            }

            // HashSet.Add returns false for an instrument already present, so a duplicate add
            // neither writes storage nor logs.
            if (_favorites!.Add(instrument))
            {
                await Save();
                _logger.LogDebug("즐겨찾기 추가됨: {DisplayName}", instrument.DisplayName);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// 즐겨찾기에서 종목을 제거하고 파일에 저장합니다.
    /// </summary>
    public async Task Remove(Instrument instrument)
    {
        await _lock.WaitAsync();
        try
        {
            // Same release-and-reacquire step as in Add, because Load takes the lock itself.
            if (_favorites == null)
            {
                _lock.Release();
                try
                {
                    _ = await Load();
                }
                finally
                {
                    await _lock.WaitAsync();
                }
            }

            // Removing an instrument that is not present returns false, so nothing is saved.
            if (_favorites!.Remove(instrument))
            {
                await Save();
                _logger.LogDebug("즐겨찾기 제거됨: {DisplayName}", instrument.DisplayName);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// 해당 종목이 즐겨찾기 목록에 있는지 확인합니다.
    /// </summary>
    public async Task<bool> Contains(Instrument instrument)
    {
        IReadOnlySet<Instrument> favorites = await Load();
        return favorites.Contains(instrument);
    }

    /// <summary>
    /// Called from Add and Remove while they hold the lock. The whole Favorites list in the shared
    /// current data is replaced from the set before the full data is saved.
    /// </summary>
    private async Task Save()
    {
        TradingData data = _tradingDataStorage.CurrentData;
        data.Favorites = _favorites!.Select(FavoriteInstrument.FromInstrument).ToList();
        await _tradingDataStorage.Save(data);
        _logger.LogDebug("즐겨찾기 저장됨: {Count}개", _favorites!.Count);
    }
}
