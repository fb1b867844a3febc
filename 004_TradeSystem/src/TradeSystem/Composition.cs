using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TradeSystem;

/// <summary>
/// The program's wiring, used alike by <see cref="Program.Main"/>, the tests and any run: it calls the services'
/// Add*Services extensions, registers what they leave out (storages, composite factories, the connectors, the use
/// cases, the renderers) and starts and stops the parts that run by themselves.
/// </summary>
public sealed partial class Composition : IAsyncDisposable
{
    private readonly ServiceProvider _provider;
    private readonly List<Func<CancellationToken, Task>> _starts = new();
    private readonly List<Func<Task>> _stops = new();
    private readonly List<Action<IServiceProvider>> _joins = new();
    private bool _started;

    public Composition(ExchangeEndpoints endpoints, Action<ILoggingBuilder>? logging = null)
    {
        Endpoints = endpoints;
        var services = new ServiceCollection();
        services.AddLogging(logging ?? (builder => builder
            .AddSimpleConsole(options => { options.SingleLine = true; options.TimestampFormat = "HH:mm:ss "; })
            .SetMinimumLevel(LogLevel.Information)));
        services.AddSingleton(endpoints);

        AddServices(services);
        AddUseCases(services);
        AddRenderers(services);

        AddAster(services);
        AddBingX(services);
        AddGateIo(services);
        AddHyperliquid(services);
        AddKuCoin(services);
        AddMexc(services);
        AddBitget(services);
        AddBybit(services);
        AddOkx(services);

        AddComposites(services);
        _provider = services.BuildServiceProvider();
        foreach (var join in _joins)
            join(_provider);
        JoinConnectors(_provider);
        AddRunningParts();
    }

    // Each connector's wiring, in its own file of this class (Composition.<Connector>.cs).
    partial void AddAster(IServiceCollection services);
    partial void AddBingX(IServiceCollection services);
    partial void AddGateIo(IServiceCollection services);
    partial void AddHyperliquid(IServiceCollection services);
    partial void AddKuCoin(IServiceCollection services);
    partial void AddMexc(IServiceCollection services);
    partial void AddBitget(IServiceCollection services);
    partial void AddBybit(IServiceCollection services);
    partial void AddOkx(IServiceCollection services);

    public ExchangeEndpoints Endpoints { get; }

    public IServiceProvider Services => _provider;

    /// <summary>Starts the parts that run by themselves, in the order they were added.</summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_started) return;
        _started = true;
        foreach (var start in _starts)
            await start(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Stops what <see cref="StartAsync"/> started, in reverse order.</summary>
    public async Task StopAsync()
    {
        if (!_started) return;
        _started = false;
        for (var i = _stops.Count - 1; i >= 0; i--)
            await _stops[i]().ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        await _provider.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>Hands a part to another once the provider is built (a registry's Register call, say).</summary>
    private void Join(Action<IServiceProvider> join) => _joins.Add(join);

    /// <summary>Adds a part that runs by itself: how it starts and how it stops.</summary>
    private void Runs(Func<CancellationToken, Task> start, Func<Task> stop)
    {
        _starts.Add(start);
        _stops.Add(stop);
    }
}
