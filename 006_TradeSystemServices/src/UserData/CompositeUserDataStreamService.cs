/*
 * Presents several user-data stream services as one by merging, for each event kind, the
 * observables each service returns into a single stream, and all four subscribe methods follow
 * that same pattern.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.UserData;

public sealed class CompositeUserDataStreamService : IUserDataStreamService
{
    private readonly IReadOnlyList<IUserDataStreamService> _services;

    public CompositeUserDataStreamService(IReadOnlyList<IUserDataStreamService> services)
    {
        _services = services;
    }

    public IObservable<IExecutionReport> SubscribeExecutionReports()
    {
        // Merge interleaves events in arrival order, ends with an error as soon as any source
        // errors, and completes only after every source completes; with no services it completes
        // at once.
        return _services
            .Select(service => service.SubscribeExecutionReports())
            .Merge();
    }

    public IObservable<IAccountPositionUpdate> SubscribeAccountPositions()
    {
        return _services
            .Select(service => service.SubscribeAccountPositions())
            .Merge();
    }

    public IObservable<IBalanceUpdate> SubscribeBalanceUpdates()
    {
        return _services
            .Select(service => service.SubscribeBalanceUpdates())
            .Merge();
    }

    public IObservable<IListStatusUpdate> SubscribeListStatus()
    {
        return _services
            .Select(service => service.SubscribeListStatus())
            .Merge();
    }
}
