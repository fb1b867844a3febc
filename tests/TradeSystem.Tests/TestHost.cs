using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using StandInServer;
using TradeSystem.Abstractions.Exchange;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TradeSystem.Tests.NoStoredKeys]

namespace TradeSystem.Tests;

/// <summary>
/// The program's composition with its endpoints pointed at a stand-in server on 127.0.0.1, and its files in a
/// temporary folder (HOME and XDG_DATA_HOME are set for the whole test run; stored keys are removed before each test).
/// </summary>
internal sealed class TestHost : IAsyncDisposable
{
    public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "tradesystem-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void UseTemporaryFolders()
    {
        Directory.CreateDirectory(Path.Combine(DataFolder, "share"));
        Environment.SetEnvironmentVariable("HOME", DataFolder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(DataFolder, "share"));
    }

    private TestHost(LoopbackServer server, Composition composition)
    {
        Server = server;
        Composition = composition;
    }

    public LoopbackServer Server { get; }

    public Composition Composition { get; }

    /// <summary>
    /// Starts a stand-in and a composition whose endpoints all point at it, so that nothing leaves this machine: the
    /// stand-in's http:// address (ws:// for a name ending in "ws"), followed by the path that an entry "name=/path"
    /// gives.
    /// </summary>
    public static TestHost Create(params string[] endpoints)
    {
        var server = new LoopbackServer().Start();
        var paths = endpoints.Select(entry => entry.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "", StringComparer.OrdinalIgnoreCase);
        var overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in new ExchangeEndpoints().All.Keys)
            overrides[name] = (name.EndsWith("ws", StringComparison.OrdinalIgnoreCase) ? server.WsBaseUrl : server.BaseUrl)
                + paths.GetValueOrDefault(name, "");
        return new TestHost(server, new Composition(new ExchangeEndpoints(overrides), _ => { }));
    }

    public T Get<T>() where T : notnull => Composition.Services.GetRequiredService<T>();

    public async ValueTask DisposeAsync()
    {
        await Composition.DisposeAsync();
        await Server.DisposeAsync();
    }
}

internal static class CompositionTestExtensions
{
    /// <summary>
    /// Starts the composition and waits until a private socket of <paramref name="exchangeId"/> has reported its status:
    /// until then orders on that exchange are held back.
    /// </summary>
    public static async Task StartWithPrivateStream(this Composition composition, string exchangeId)
    {
        await composition.StartAsync();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!composition.Services.GetRequiredService<IPrivateConnectionCheck>().IsPrivateConnectionReady(exchangeId))
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"No private socket of {exchangeId} reported within 30 s.");
            await Task.Delay(20);
        }
    }
}

/// <summary>
/// Removes the stored exchange keys before each test, so that keys an earlier test saved for another exchange (whose
/// open-orders loader would then call a stand-in that does not answer it) are not seen.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class NoStoredKeysAttribute : BeforeAfterTestAttribute
{
    public override void Before(MethodInfo methodUnderTest)
    {
        var keys = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TradeSystem", "credentials.dat");
        if (File.Exists(keys))
            File.Delete(keys);
    }
}
