/*
 * Snapshot of flip-engine diagnostics: a pair count, per-exchange delay entries, average and
 * maximum calculation time, queue depth and three signal counters. All values are passed to the
 * constructor and exposed through get-only properties.
 */
namespace TradeSystem.Core.Flip;

public sealed class FlipEngineDiagnostics
{
    public FlipEngineDiagnostics(int pairsCount, IReadOnlyList<FlipExchangeDelay> exchanges,
        double calculationAverageMicros, double calculationMaxMicros, int queueDepth,
        long signalsOpened, long signalsClosed, long signalsExpired)
    {
        PairsCount = pairsCount;
        // Keeps the caller's list reference as passed; no copy is made here.
        Exchanges = exchanges;
        CalculationAverageMicros = calculationAverageMicros;
        CalculationMaxMicros = calculationMaxMicros;
        QueueDepth = queueDepth;
        SignalsOpened = signalsOpened;
        SignalsClosed = signalsClosed;
        SignalsExpired = signalsExpired;
    }

    public int PairsCount { get; }
    public IReadOnlyList<FlipExchangeDelay> Exchanges { get; }
    public double CalculationAverageMicros { get; }
    public double CalculationMaxMicros { get; }
    public int QueueDepth { get; }
    public long SignalsOpened { get; }
    public long SignalsClosed { get; }
    public long SignalsExpired { get; }
}
