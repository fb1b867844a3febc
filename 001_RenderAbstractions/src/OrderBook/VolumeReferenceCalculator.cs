using System.Runtime.CompilerServices;

namespace Render.Abstractions.OrderBook;

/// <summary>
/// Утилита для расчета долговременной референции на максимальный объем в стакане.
/// Используется для масштабирования визуализации, чтобы глаз успол привыкал
/// к фиксированному масштабу вместо постоянной перестройки относительно текущего
/// максимума.
/// </summary>
public sealed class VolumeReferenceCalculator : IVolumeReferenceCalculator
{
    /// <summary>
    /// Reading the clock only every 64th call keeps the usual path cheap. The mask of 63 in the
    /// update method depends on this being a power of two.
    /// </summary>
    private const int TimeCheckInterval = 64;

    private readonly long _updateIntervalMs;
    private readonly double _spikeThreshold;
    private readonly double _decayFloor;

    private double _referenceMax;
    private long _lastUpdateTicks;
    private double _periodMax;
    private int _callCount;
    private bool _initialized;
    private DateTimeOffset _initTime;

    /// <summary>
    /// Конструктор с настройками по умолчанию.
    /// </summary>
    public VolumeReferenceCalculator() : this(
        updateInterval: TimeSpan.FromMinutes(30),
        spikeThreshold: 1.2m,
        decayFloor: 0.3m) { }

    /// <summary>
    /// Конструктор с настраиваемыми параметрами.
    /// </summary>
    /// <param name="updateInterval">Период обновления референции.</param>
    /// <param name="spikeThreshold">Порог резкого скачка объема (например 1.2 = 120% от reference).</param>
    /// <param name="decayFloor">Минимум для пола при обновлении интервала (0.1-0.9, например 0.3).</param>
    public VolumeReferenceCalculator(TimeSpan updateInterval, decimal spikeThreshold, decimal decayFloor)
    {
        _updateIntervalMs = (long)updateInterval.TotalMilliseconds;
        _spikeThreshold = (double)spikeThreshold;
        // The floor is clamped to the range 0.1 to 0.9, so an interval update never drops the
        // reference to zero or keeps it fully fixed.
        _decayFloor = Math.Clamp((double)decayFloor, 0.1, 0.9);
        _referenceMax = 0;
        _periodMax = 0;
        _lastUpdateTicks = 0;
        _callCount = 0;
        _initialized = false;
        _initTime = DateTimeOffset.MinValue;
    }

    /// <summary>Текущая референция для визуализации.</summary>
    public decimal CurrentReference => (decimal)_referenceMax;

    /// <summary>Время последнего обновления.</summary>
    public DateTimeOffset LastUpdateTime => _initialized
        ? DateTimeOffset.UtcNow.AddMilliseconds(-(Environment.TickCount64 - _lastUpdateTicks))
        : DateTimeOffset.MinValue;

    /// <summary>
    /// Обновить референцию с новым максимальным объемом и получить текущий референс.
    /// Если текущий объем больше резко (> spikeThreshold × reference), резко изменить.
    /// Если текущий объем меньше, уменьшить референцию только при обновлении периода.
    /// </summary>
    /// <param name="currentMaxVolume">Текущий максимальный объем (bid или ask).</param>
    /// <returns>Актуальный референс для визуализации.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public decimal UpdateAndGetReference(decimal currentMaxVolume)
    {
        // When the volume is zero or negative, the method returns the current reference, or 1
        // before any real volume has been seen. This keeps scale division away from zero.
        var curr = (double)currentMaxVolume;

        // Fast path: нулевая или отрицательная очередь - возвращаем текущее reference.
        if (curr <= 0) return (decimal)(_referenceMax > 0 ? _referenceMax : 1);

        if (!_initialized)
            return Initialize(curr);

        // The period maximum is updated before the spike check, so a spike still leaves it
        // correct.
        if (curr > _periodMax)
            _periodMax = curr;

        // For example, with a reference of 100 and a threshold of 1.2, a volume of 130 replaces
        // the reference at once, while 115 does not.
        var refMax = _referenceMax;

        // Резкий скачок объема — обновляем немедленно.
        if (curr > refMax * _spikeThreshold)
            return HandleSpike(curr);

        // Периодическая проверка времени (каждые 64 вызова) — обновление по интервалу.
        if ((++_callCount & 63) == 0)
        {
            var now = Environment.TickCount64;
            // Environment.TickCount64 counts milliseconds since system start, so this check is not
            // affected by wall-clock changes.
            if (now - _lastUpdateTicks >= _updateIntervalMs)
                return HandleIntervalUpdate(curr, now);
        }

        // Fast path: просто возвращаем максимум из текущего объема и reference.
        return (decimal)(curr > refMax ? curr : refMax);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private decimal Initialize(double currentMaxVolume)
    {
        // Первое обновление, инициализируем резкой установкой.
        _referenceMax = currentMaxVolume;
        _periodMax = currentMaxVolume;
        // The interval is timed from the first real volume, not from construction.
        _lastUpdateTicks = Environment.TickCount64;
        _initTime = DateTimeOffset.UtcNow;
        _initialized = true;
        return (decimal)currentMaxVolume;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private decimal HandleSpike(double currentMaxVolume)
    {
        // Резкий скачок объема - обновляем немедленно.
        _referenceMax = currentMaxVolume;
        _periodMax = currentMaxVolume;
        // A spike restarts the interval timer, so the next decay comes a full interval later.
        _lastUpdateTicks = Environment.TickCount64;
        return (decimal)currentMaxVolume;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private decimal HandleIntervalUpdate(double currentMaxVolume, long now)
    {
        // Обновление по интервалу: пол = доля decayFloor от reference.
        var floor = _referenceMax * _decayFloor;
        // The new reference is the largest of the period's volumes, but not below the floor. For
        // example, with a reference of 100, a floor share of 0.3 and a period maximum of 40, the
        // floor is 30 and the new reference is 40. If the period maximum were 20, the new
        // reference would be 30.
        var decayed = _periodMax > floor ? _periodMax : floor;
        _referenceMax = decayed;
        // The new period starts from the current volume, so its first value is not lost.
        _periodMax = currentMaxVolume;
        _lastUpdateTicks = now;
        return (decimal)(currentMaxVolume > decayed ? currentMaxVolume : decayed);
    }

    /// <summary>Сбросить всю статистику.</summary>
    public void Reset()
    {
        _referenceMax = 0;
        _periodMax = 0;
        _lastUpdateTicks = 0;
        _callCount = 0;
        // After a reset, the next positive volume sets the reference directly, just as at startup.
        _initialized = false;
        _initTime = DateTimeOffset.MinValue;
    }
} // VolumeReferenceCalculator
